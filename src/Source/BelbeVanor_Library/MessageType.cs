/*
 * Numeric codes carried in the header's type field; the decoder rejects Unknown (-1) and any
 * undefined number.
 */
namespace BelbeVan.Library
{
    public enum MessageType
    {
        Unknown = -1,
        ProtocolVersion=0,
        TextMessage=1,
        GetFilenames=2,
        SendFilenames=3,
        GetFile=4,
        SendFile=5,
        ReceivedFile=6,
        DeleteFile=7,
        DeletedFile=8,
        Error=9
    }
}
