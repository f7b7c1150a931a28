using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BelbeVan.Library
{
    /// <summary>
    /// Builds framed messages in a shared list. Every Create call first clears _bytes and
    /// _checkSum, so calls must not overlap; each returned array is a separate copy.
    /// </summary>
    internal class MessageEncoder
    {
        // Protocol version is 4 bytes
        // 00 00 00 01 present version

        private List<byte> _bytes = new List<byte>();

        private int _checkSum;

        // Message structure
        //  MESSAGE
        //
        //      ZZZZ                        +
        //      data length                 +
        //      not data length             +
        //      message type                +  HEADER
        //      not message type            +
        //      
        //      data ...                    DATA
        //
        //      checksum                    CHECK SUM - of the message data
        //
        //
        // Header Contents:
        //      ZZZZ                secret message identifier - used to determine start of message
        //      data length         byte length of message data
        //      not data length     4 bytes of ones complement of data length field for checking
        //      message type        for deciding how to message is structured
        //      not message type    one's complement of message type - used for checking
        // Data contents:
        //      depends on message type
        // Check sum contents:
        //      sum of the message data bytes

        public byte[] CreateProtocolVersionMessage(int protocolVersion)
        {
            CreateMessageHeader(4, (int)MessageType.ProtocolVersion);
            AddDword(protocolVersion, true);
            // The checksum dword itself is not summed.
            AddDword(_checkSum);
            return _bytes.ToArray();
        }

        public byte[] CreateReceivedFileMessage(string fileName)
        {
            // Length is counted in chars, and AddString writes one ASCII byte per char.
            CreateMessageHeader(fileName.Length, (int)MessageType.ReceivedFile);
            AddString(fileName);
            AddDword(_checkSum);
            return _bytes.ToArray();
        }

        public byte[] CreateErrorMessage(ErrorInfo errorInfo)
        {
            // Error info structure
            //      error id   (dword - error type)
            //      error text     (string)
            CreateMessageHeader(4 + errorInfo.Message.Length, (int)MessageType.Error);
            AddDword((int)errorInfo.Type, true);
            AddString(errorInfo.Message);
            AddDword(_checkSum);
            return _bytes.ToArray();
        }

        private void CreateMessageHeader(int length, int messageType)
        {

            _bytes.Clear();
            _checkSum = 0;
            // 0x5a is 'Z', so this writes the four 'Z' bytes MessageDecoder searches for.
            int intMessageSecret = 0x5a5a5a5a; // ZZZZ
            // Check value: a length of 4 is sent as 0xfffffffb.
            int notLength = ~length;
            int notMessageType = ~messageType;
            AddDword(intMessageSecret);
            AddDword(length);
            AddDword(notLength);
            AddDword(messageType);
            AddDword(notMessageType);
        }

        private void AddDword(int dWord, bool addToCheckSum=false)
        {
            for (int i = 0; i < 4; i++)
            {
                // Low byte first: 0x01020304 goes out as 04 03 02 01, matching ReadNextDword.
                byte b = (byte)(dWord >> ((i * 8)));
                AddByte(b, addToCheckSum);
            }
        }

        private void AddString(string text)
        {
            foreach (byte b in Encoding.ASCII.GetBytes(text))
            {
                AddByte(b, addToCheckSum: true);
            }
        }

        private void AddByte(byte byteToAdd, bool addToCheckSum = false)
        {
            if (addToCheckSum) _checkSum += byteToAdd;
            _bytes.Add(byteToAdd);
        }
    }
}
