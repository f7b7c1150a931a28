/*
 * Callback signature for plain-text status lines passed up from the decoder, client and server.
 */
namespace BelbeVan.Library
{
    public delegate void LogMessageHandler(string message);
}
