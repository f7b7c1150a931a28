/*
 * Callback signature carrying the protocol version number decoded from a peer's version message.
 */
namespace BelbeVan.Library
{
    public delegate void ReceivedProtocolVersionHandler(int protocolVersion);
}
