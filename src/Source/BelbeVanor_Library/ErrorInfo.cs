/*
 * ErrorType lists the kinds of failure that can occur while decoding messages or writing received
 * files to disc. ErrorInfo pairs one of these kinds with readable text; the decoder raises it, and
 * the client also sends it back to the peer.
 */
namespace BelbeVan.Library
{
    public enum ErrorType
    {
        BadMessagelength,
        BadMessageType,
        UnknownMessageType,
        BadCheckSum,
        ErrorWritingFileToDisc,
        ErrorDeletingFile
    }
    
    public class ErrorInfo
    {
        public ErrorType Type { get; set; }
        public string Message { get; set; }

        public ErrorInfo(ErrorType type, string message)
        {
            Type = type;
            Message = message;
        }
    }
}
