/*
 * Callback signature carrying the text decoded from a text message, one character per received
 * byte.
 */
namespace BelbeVan.Library
{
    public delegate void ReceivedTextMessageHandler(string text);
}
