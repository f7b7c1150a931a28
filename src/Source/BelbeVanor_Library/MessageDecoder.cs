/*
 * MessageDecoder rebuilds framed messages from a TCP byte stream that may arrive in chunks of any
 * size. Each chunk is appended to a carried-over buffer. A resumable state machine then scans for
 * a four-'Z' marker, checks the length and type fields against their ones' complements, decodes
 * the payload, and compares a running byte-sum checksum before raising the matching event. Text
 * and version payloads wait until they are fully buffered, while file payloads are streamed to
 * disc in pieces as they arrive, with progress raised after each piece. Framing, checksum and disc
 * errors are reported through Error and return the decoder to searching for the next marker. All
 * work, including disc writes and retry waits, runs on the thread that calls Decode.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace BelbeVan.Library
{
    internal class MessageDecoder
    {
        // Protocol version is 4 bytes
        // 00 00 00 01 present version

        public static int CURRENT_PROTOCOL_VERSION = 1;

        private ISettings _settings;

        /// <summary>
        /// Read position in _byteBuffer. Bytes before it are consumed and are dropped by the trim
        /// at the end of each Decode pass, which also resets it to 0.
        /// </summary>
        private int _currentIndex;

        // Decoding message
        private int _dataLength;
        private int _notDataLength;
        private int _intMessageType;
        private int _notIntMessageType;
        private MessageType _messageType;

        /// <summary>
        /// Holds unconsumed bytes between Decode calls, so a message split across several network
        /// reads can be completed later.
        /// </summary>
        private byte[] _byteBuffer = new byte[0];
        private int _protocolVersion;

        private string _messageText = "";

        private int _fileIndex;
        private int _fileCount;
        private int _allFilesSizeInKb;
        private int _fileNameLength;
        private string _fileSavePath = "";
        /// <summary>
        /// Bytes of file content still expected for the current SendFile message; it counts down as
        /// chunks are written.
        /// </summary>
        private int _remainingFileByteCount;

        /// <summary>
        /// Running sum of the payload bytes of the current message. It is reset only when a new
        /// marker search begins, never by the header or checksum reads.
        /// </summary>
        private int _calculatedCheckSum;

        /// <summary>
        /// The states run in this order within one Decode pass. A stage that lacks bytes leaves the
        /// state unchanged, so the next call resumes at that stage.
        /// </summary>
        enum DecodeState {LookingForMessageStart, DecodingMessageHeader, DecodingMessageData, DecodingCheckSum }
        private DecodeState _decodeState = DecodeState.LookingForMessageStart;

        /// <summary>
        /// Sub-states for SendFile payloads, which let a file arrive across many reads.
        /// </summary>
        enum DecodeFileState { DecodingFileHeader, DecodingFileName, DecodingFileData}
        private DecodeFileState _decodeFileState = DecodeFileState.DecodingFileHeader;
        /// <summary>
        /// Cumulative file bytes across a multi-file batch, reset when file index 1 arrives. It
        /// feeds the progress percentage.
        /// </summary>
        private long _receivedByteCount;
        /// <summary>
        /// Number of open attempts before giving up on a file, with one second between attempts.
        /// </summary>
        private const int MAX_NUMBER_OF_OPEN_RETRIES = 10;

        public event ReceivedProtocolVersionHandler ReceivedProtocolVersion;
        public event ReceivedTextMessageHandler ReceivedTextMessage;
        public event ReceivedFileHandler ReceivedFile;
        public event ErrorHandler Error;
        public event LogMessageHandler LogMessage;
        public event ReceiveFileProgressHandler ReceiveFileProgress;

        public MessageDecoder(ISettings settings)
        {
            _settings = settings;
        }

        /// <summary>
        /// Appends only the first receivedByteCount bytes, because the socket passes its whole
        /// fixed-size read buffer, then runs the state machine.
        /// </summary>
        public void Decode(byte[] receivedBytes, int receivedByteCount)
        {
            _byteBuffer = CombineBuffers(_byteBuffer, receivedBytes, receivedByteCount);
            Decode();
        }

        /// <summary>
        /// Each stage returns false when it needs more bytes or hits an error, and the state checks
        /// then skip the later stages. An error resets the state to searching, while a shortage
        /// keeps the state, so the next call resumes where this one stopped.
        /// </summary>
        private void Decode()
        {
            if (_decodeState == DecodeState.LookingForMessageStart)
            {
                // A new message starts here, so the checksum and the file sub-state are reset,
                // including after an error in the middle of a file.
                _calculatedCheckSum = 0;
                _decodeFileState = DecodeFileState.DecodingFileHeader;
                if (FindMessageStart())
                {
                    _decodeState = DecodeState.DecodingMessageHeader;
                }
            }

            if (_decodeState == DecodeState.DecodingMessageHeader)
            {
                if (DecodeMessageHeader())
                {
                    _decodeState = DecodeState.DecodingMessageData;
                }
            }
            
            if (_decodeState == DecodeState.DecodingMessageData)
            {
                if (DecodeMessageData())
                {
                    _decodeState = DecodeState.DecodingCheckSum;
                }
            }

            if (_decodeState == DecodeState.DecodingCheckSum)
            {
                if (VerifyCheckSum())
                {
                    _decodeState = DecodeState.LookingForMessageStart;
                    OnReceivedMessage();
                }
            }

            // Drops consumed bytes before returning, so the buffer holds only unread data starting
            // at index 0.
            RemoveAllBytesUpToCurrentIndex();

            // Another pass runs only while searching and only when at least four bytes remain,
            // enough for a marker. For example, two back-to-back messages in one read are both
            // decoded here.
            if ((_decodeState == DecodeState.LookingForMessageStart) && (GetRemainingBufferByteCount() > 3))
            {
                Decode();
            }
        }

        /// <summary>
        /// Scans for four consecutive 'Z' bytes and leaves the index just past them. Without a
        /// match, the index ends on the last byte, which is kept only if it is a 'Z', so the trim
        /// drops everything scanned before it.
        /// </summary>
        private bool FindMessageStart()
        {
            for (int i = _currentIndex; i < _byteBuffer.Length; i++)
            {
                _currentIndex = i;
                if (i < _byteBuffer.Length - 3)
                {
                    if ((_byteBuffer[i] == 'Z') && (_byteBuffer[i+1] == 'Z') && (_byteBuffer[i+2] == 'Z') && (_byteBuffer[i+3] == 'Z'))
                    {
                        _currentIndex = i + 4;
                        return true;
                    }
                }
                if (_byteBuffer[i] != 'Z')
                {
                    _currentIndex = i + 1;
                }
            }
            return false;
        }

        private void OnError(ErrorType type, string message)
        {
            if (Error != null) Error(new ErrorInfo(type, message));
        }

        /// <summary>
        /// Waits for all four header dwords (16 bytes) before reading any of them. Length and type
        /// are each followed by their ones' complement, so a length of 4 must be followed by
        /// 0xfffffffb. A mismatch or an undefined type raises Error and returns to searching, and
        /// the bytes read so far are discarded. These dwords are not added to the checksum.
        /// </summary>
        private bool DecodeMessageHeader()
        {
            if (GetRemainingBufferByteCount() < 16)
            {
                return false;
            }

            _dataLength = ReadNextDword();
            _notDataLength = ReadNextDword();

            if (_dataLength != ~_notDataLength)
            {
                _decodeState = DecodeState.LookingForMessageStart;
                OnError(
                    ErrorType.BadMessagelength,
                    string.Format("Bad message length (0x{0} ~0x{1})", _dataLength.ToString("x8"), _notDataLength.ToString("x8")));
                return false;
            }

            _intMessageType = ReadNextDword();
            _notIntMessageType = ReadNextDword();
            if (_intMessageType != ~_notIntMessageType)
            {
                _decodeState = DecodeState.LookingForMessageStart;
                OnError(ErrorType.BadMessageType,
                        string.Format("Bad message type (0x{0} ~0x{1})", _intMessageType.ToString("x8"),_notIntMessageType.ToString("x8")));
                return false;
            }

            _messageType = IntToMessageType(_intMessageType);
            if (_messageType == MessageType.Unknown)
            {
                _decodeState = DecodeState.LookingForMessageStart;
                OnError(ErrorType.UnknownMessageType,
                        string.Format("Unknown message type ({0} (0x{1}))", _intMessageType.ToString(), _intMessageType.ToString("x8")));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Enum.IsDefined maps any number outside the enum to Unknown, and -1 is Unknown itself.
        /// </summary>
        private MessageType IntToMessageType(int integer)
        {
            if (Enum.IsDefined(typeof(MessageType), integer))
            {
                return (MessageType) integer;
            }
            return MessageType.Unknown;
        }

        /// <summary>
        /// SendFile data is written to disc as it arrives, so it skips the wait for the full
        /// payload that the other types need.
        /// </summary>
        private bool DecodeMessageData()
        {
            if (_messageType == MessageType.SendFile)
            {
                return DecodeSendFile();
            }

            if (GetRemainingBufferByteCount() < _dataLength)
            {
                return false;
            }

            switch (_messageType)
            {
                case MessageType.ProtocolVersion:
                    return DecodeProtocolVersion();

                case MessageType.TextMessage:
                    return DecodeTextMessage();

                // Other defined types are not decoded. The state returns to searching without
                // raising Error, and their data bytes are then scanned as ordinary input.
                default:
                    _decodeState = DecodeState.LookingForMessageStart;
                    return false;
            }
        }

        /// <summary>
        /// Called only after the checksum matches, so events fire only for verified messages.
        /// </summary>
        private void OnReceivedMessage()
        {
            switch (_messageType)
            {
                case MessageType.ProtocolVersion:
                    if (ReceivedProtocolVersion != null) ReceivedProtocolVersion(_protocolVersion);
                    break;

                case MessageType.TextMessage:
                    if (ReceivedTextMessage != null) ReceivedTextMessage(_messageText);
                    break;

                case MessageType.SendFile:
                    // The file size excludes the 16-byte file header and the name. A data length
                    // of 1040 with a 24-byte name gives 1000.
                    if (ReceivedFile != null) ReceivedFile(new FileDetails(){FileIndex = _fileIndex, FileCount =  _fileCount, FileName = _fileSavePath, FileSizeInBytes = _dataLength -_fileNameLength - 16}); // 16 remove header data
                    break;
            }
        }
        
        /// <summary>
        /// Reads one 4-byte payload value and adds its bytes to the checksum.
        /// </summary>
        private bool DecodeProtocolVersion()
        {
            _protocolVersion = ReadNextDword(true);
            return true;
        }

        /// <summary>
        /// Each byte becomes one char with the same numeric value, and every byte counts toward the
        /// checksum.
        /// </summary>
        private bool DecodeTextMessage()
        {
            _messageText = ReadString(_dataLength);
            return true;
        }

        /// <summary>
        /// Uses the same fall-through pattern as Decode. It returns true only once the last content
        /// byte is written, and then resets the sub-state for the next file.
        /// </summary>
        private bool DecodeSendFile()
        {
            if (_decodeFileState == DecodeFileState.DecodingFileHeader)
            {
                if (DecodeFileHeader())
                {
                    _decodeFileState = DecodeFileState.DecodingFileName;
                }
            }

            if (_decodeFileState == DecodeFileState.DecodingFileName)
            {
                if (DecodeFileName())
                {
                    _decodeFileState = DecodeFileState.DecodingFileData;
                }
            }

            if (_decodeFileState == DecodeFileState.DecodingFileData)
            {
                if (DecodeFileData())
                {
                    _decodeFileState = DecodeFileState.DecodingFileHeader;
                    return true;
                }
            }
            
            return false;
        }

        /// <summary>
        /// The file header is four little-endian dwords: index, count, batch size in KB and name
        /// length, all added to the checksum. The remaining content is the data length minus those
        /// 16 bytes and the name, e.g. 1040 − 16 − 24 = 1000.
        /// </summary>
        private bool DecodeFileHeader()
        {
            if (GetRemainingBufferByteCount() < 16)
            {
                return false;
            }
            _fileIndex = ReadNextDword(true);
            _fileCount = ReadNextDword(true);
            _allFilesSizeInKb = ReadNextDword(true);
            _fileNameLength = ReadNextDword(true);
            _remainingFileByteCount = _dataLength - 16 - _fileNameLength;
            if (_fileIndex == 1) // first file in a new files send
            {
                _receivedByteCount = 0;
            }
            return true;
        }

        /// <summary>
        /// Waits until the whole name is buffered. Path.GetFileName drops any directory part, so
        /// "a/b/report.txt" is saved as report.txt under ImportDirectory. An existing file with
        /// that name is deleted first because content is later opened in append mode.
        /// </summary>
        private bool DecodeFileName()
        {
            if (GetRemainingBufferByteCount() < _fileNameLength)
            {
                return false;
            }
            string fileName = ReadString(_fileNameLength);

            _fileSavePath = Path.Combine(_settings.ImportDirectory, Path.GetFileName(fileName));
            // DeleteFileIfItExists has already raised Error by the time this branch runs.
            if (!DeleteFileIfItExists(_fileSavePath))
            {
                // error deleting previous file
                _decodeState = DecodeState.LookingForMessageStart;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes as many content bytes as are buffered, up to what remains. With 1000 remaining
        /// and 300 buffered, it writes 300, leaves 700 and returns false, and a later read
        /// continues the file. The file is reopened in append mode for each chunk, and progress is
        /// raised after every write.
        /// </summary>
        private bool DecodeFileData()
        {
            FileStream file = OpenFileStream(_fileSavePath);
            if (file == null)
            {
                _decodeState = DecodeState.LookingForMessageStart;
                return false;
            }
            using (file)
            {
                // calculate how many bytes to write
                int bytesToRead = Math.Min(_remainingFileByteCount, GetRemainingBufferByteCount());
                // write those bytes to disc
                file.Write(_byteBuffer, _currentIndex, bytesToRead);
                file.Close();
                file.Dispose();
                // add to checksum and advance file index
                for (int i = 0; i < bytesToRead; i++)
                {
                    _calculatedCheckSum += _byteBuffer[_currentIndex++];
                }
                // subtract this byte amount from remaining byte count
                _remainingFileByteCount -= bytesToRead;
                _receivedByteCount += bytesToRead;
                if (ReceiveFileProgress != null) ReceiveFileProgress(new FileProgress(_fileIndex, _fileCount, _receivedByteCount, _allFilesSizeInKb));
                // return if there are still some bytes to read yet
                return _remainingFileByteCount == 0;
            }
        }

        /// <summary>
        /// Tries to open the file up to ten times, sleeping one second after each failure, so a
        /// locked file can block the calling thread for about ten seconds. It then raises Error
        /// with the last exception's message and returns null.
        /// </summary>
        private FileStream OpenFileStream(string path)
        {
            string errorText = "";
            int i = 0;
            while (i++ < MAX_NUMBER_OF_OPEN_RETRIES)
            {
                try
                {
                    return new FileStream(_fileSavePath, FileMode.Append, FileAccess.Write, FileShare.Read);
                }
                catch (Exception e)
                {
                    Sleep(1);
                    errorText = e.Message;
                }
            }
            OnError(ErrorType.ErrorWritingFileToDisc, string.Format("Error opening file ({0}) to write to disc. ({1})", _fileSavePath, errorText));
            return null;
        }

        private void Sleep(int seconds)
        {
            Thread.Sleep(TimeSpan.FromSeconds(seconds));
        }
        
        /// <summary>
        /// Reads the trailing dword without adding it to the sum and compares it with the sum of
        /// all payload bytes. A mismatch raises Error and returns to searching.
        /// </summary>
        private bool VerifyCheckSum()
        {
            if (GetRemainingBufferByteCount() < 4)
            {
                return false;
            }

            int readCheckSum = ReadNextDword();
            if (_calculatedCheckSum == readCheckSum)
            {
                return true;
            }
            OnError(ErrorType.BadCheckSum, 
                string.Format("Bad checksum (calculated: 0x{0} specified: 0x{1})", _calculatedCheckSum.ToString("x8"), readCheckSum.ToString("x8")));
            _decodeState = DecodeState.LookingForMessageStart;
            return false;
        }

        /// <summary>
        /// Reads little-endian, with the first byte least significant: bytes 01 00 00 00 give 1,
        /// and 00 01 00 00 give 256. Callers must already have checked that four bytes are
        /// buffered.
        /// </summary>
        private int ReadNextDword(bool addToCheckSum = false)
        {
            int value = 0;
            for (int i = 0; i < 4; i++)
            {
                byte nextByte = _byteBuffer[_currentIndex++];
                if (addToCheckSum) _calculatedCheckSum += nextByte;
                value += nextByte << (i *8);
            }
            return value;
        }

        /// <summary>
        /// Callers must already have checked that length bytes are buffered.
        /// </summary>
        private string ReadString(int length)
        {

            char[] chars = new char[length];
            for (int i = 0; i < length; i++)
            {
                byte nextByte = _byteBuffer[_currentIndex++];
                _calculatedCheckSum += nextByte;
                chars[i] = (char) nextByte;
            }
            return new string(chars);
        }

        /// <summary>
        /// Returns true when no file exists or the file was deleted. On failure it raises Error and
        /// returns false.
        /// </summary>
        private bool DeleteFileIfItExists(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
                return true;
            }
            catch (Exception e)
            {
                OnError(ErrorType.ErrorWritingFileToDisc, string.Format("Error deleting previous file ({0}). ({1})", filePath, e.Message));
                return false;
            }
        }

        private void OnLogMessage(string message)
        {
            if (LogMessage != null)
            {
                LogMessage(message);
            }
        }

        /// <summary>
        /// For example, 10 leftover bytes plus a 200-byte read give a new 210-byte array, with the
        /// leftover bytes first.
        /// </summary>
        private byte[] CombineBuffers(byte[] firstBuffer, byte[] secondBuffer, int secondBufferLength)
        {
            byte[] combinedBuffer = new byte[firstBuffer.Length + secondBufferLength];
            System.Buffer.BlockCopy(firstBuffer, 0, combinedBuffer, 0, firstBuffer.Length);
            System.Buffer.BlockCopy(secondBuffer, 0, combinedBuffer, firstBuffer.Length, secondBufferLength);
            return combinedBuffer;
        }

        private void RemoveAllBytesUpToCurrentIndex()
        {
            _byteBuffer = TrimBuffer(_byteBuffer, _currentIndex);
            _currentIndex = 0;
        }

        /// <summary>
        /// Copies from startIndex to the end; when everything has been consumed, it returns an
        /// empty array.
        /// </summary>
        private byte[] TrimBuffer(byte[] buffer, int startIndex)
        {
            byte[] trimmedBuffer = new byte[buffer.Length - startIndex];
            Buffer.BlockCopy(buffer, startIndex, trimmedBuffer, 0, trimmedBuffer.Length);
            return trimmedBuffer;
        }

        /// <summary>
        /// Counts the unconsumed bytes from the read index to the end; every stage checks this
        /// before reading.
        /// </summary>
        private int GetRemainingBufferByteCount()
        {
            return _byteBuffer.Length - _currentIndex;
        }
    }
}
