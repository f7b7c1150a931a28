/*
 * SocketClient wraps one accepted TCP connection. It reads continuously with asynchronous reads
 * into a 131072-byte buffer and feeds each chunk to a MessageDecoder. It answers decoded events
 * through a MessageEncoder: it replies with the local protocol version, acknowledges received
 * files by name, and sends decoder errors back to the peer. Log text, file progress and
 * disconnection are raised as its own events. A zero-byte read or any exception in the read
 * callback counts as a disconnect. Writes are asynchronous, so a send that returns true only means
 * the write was started.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace BelbeVan.Library
{
    public delegate void DisconnectedHandler(SocketClient socketClient);

    public class SocketClient
    {
        private TcpClient _tcpClient;
        private NetworkStream _networkStream;

        /// <summary>
        /// The decoder uses only the number of bytes actually read, not the whole buffer length.
        /// </summary>
        private const int READ_BUFFER_SIZE = 131072;
        private byte[] _readBuffer = new byte[READ_BUFFER_SIZE];

        private MessageDecoder _messageDecoder;
        private MessageEncoder _messageEncoder;

        public event LogMessageHandler LogMessage;
        public event DisconnectedHandler Disconnected;
        public event ReceiveFileProgressHandler ReceiveFileProgress;

        public string IpAddress { get; set; }
        public int PortNumber { get; set; }
        public string SipAddress { get; set; }


        /// <summary>
        /// The remote address and port are copied from the endpoint and stay unset if it is not an
        /// IP endpoint. SocketServer.SendMessage finds clients by these two values.
        /// </summary>
        public SocketClient(TcpClient tcpClient, ISettings settings)
        {
            _tcpClient = tcpClient;
            _networkStream = _tcpClient.GetStream();
            IPEndPoint iPEndPoint = _tcpClient.Client.RemoteEndPoint as IPEndPoint;
            if (iPEndPoint != null)
            {
                IpAddress = iPEndPoint.Address.ToString();
                PortNumber = iPEndPoint.Port;
            }
            _messageDecoder = new MessageDecoder(settings);
            _messageDecoder.ReceivedTextMessage += _messageDecoder_ReceivedTextMessage;
            _messageDecoder.ReceivedProtocolVersion += _messageDecoder_ReceivedProtocolVersion;
            _messageDecoder.ReceivedFile += _messageDecoder_ReceivedFile;
            _messageDecoder.Error += _messageDecoder_Error;
            _messageDecoder.LogMessage += OnLogMessage;
            _messageDecoder.ReceiveFileProgress += _messageDecoder_ReceiveFileProgress;
            _messageEncoder = new MessageEncoder();
        }

        /// <summary>
        /// Closes the stream and then the client, ignoring any exception so that closing an already
        /// broken connection does not throw.
        /// </summary>
        public void Close()
        {
            try
            {
                if (_networkStream != null) _networkStream.Close();
                if (_tcpClient != null) _tcpClient.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Starts the read loop; each completion arms the next read in OnRead.
        /// </summary>
        public void StartReading()
        {
            _networkStream.BeginRead(_readBuffer, 0, _readBuffer.Length, OnRead, null); 
        }

        /// <summary>
        /// Decoding runs before the next read is issued, so chunks from one client are decoded one
        /// at a time and in order. A zero-byte read means the peer closed the connection. Any
        /// exception, including one from decoding or disc access, is treated as a disconnect and
        /// ends the loop.
        /// </summary>
        private void OnRead(IAsyncResult result)
        {
            try
            {
                int bytesRead = _networkStream.EndRead(result);
                if (bytesRead <= 0)
                {
                    OnDisconnected("no bytes read");
                    return;
                }

                _messageDecoder.Decode(_readBuffer, bytesRead);

                Array.Clear(_readBuffer,0,_readBuffer.Length);
                _networkStream.BeginRead(_readBuffer, 0, _readBuffer.Length, OnRead, null);
            }
            catch (Exception e)
            {
                OnDisconnected(e.Message);
            }
        }

        /// <summary>
        /// Raises Disconnected with this instance so the owner can unsubscribe and remove it.
        /// </summary>
        private void OnDisconnected(string message)
        {
            OnLogMessage(string.Format("Remote client ({0}:{1}) disconnected.", IpAddress, PortNumber));
            if (Disconnected != null)
            {
                Disconnected(this);
            }
        }

        /// <summary>
        /// Each version message received is answered with the local protocol version.
        /// </summary>
        void _messageDecoder_ReceivedProtocolVersion(int protocolVersion)
        {
            OnLogMessage(string.Format("Version: {0}", protocolVersion));
            SendProtocolVersionMessage(MessageDecoder.CURRENT_PROTOCOL_VERSION);
        }

        private void _messageDecoder_ReceivedTextMessage(string text)
        {
            OnLogMessage(string.Format("Received text message: {0}", text));
        }
        
        /// <summary>
        /// Acknowledges with the bare file name, without the import directory.
        /// </summary>
        private void _messageDecoder_ReceivedFile(FileDetails fileDetails)
        {
            OnLogMessage(string.Format("Received file {0} of {1}: {2} [{3} MB]",fileDetails.FileIndex, fileDetails.FileCount,  fileDetails.FileName, fileDetails.FileSizeInMb.ToString("0.0")));
            SendReceivedFileMessage(System.IO.Path.GetFileName(fileDetails.FileName));
        }

        /// <summary>
        /// Decoder errors are logged and also reported to the peer as an Error message.
        /// </summary>
        private void _messageDecoder_Error(ErrorInfo errorInfo)
        {
            OnLogMessage(string.Format("{0}", errorInfo.Message));
            SendErrorMessage(errorInfo);
        }

        private void _messageDecoder_ReceiveFileProgress(FileProgress fileProgress)
        {
            if (ReceiveFileProgress != null)
            {
                ReceiveFileProgress(fileProgress);
            }
        }

        /// <summary>
        /// These senders build a framed message with the shared encoder, which clears its byte list
        /// for each new message.
        /// </summary>
        private bool SendProtocolVersionMessage(int protocolVersion)
        {
            byte[] bytes = _messageEncoder.CreateProtocolVersionMessage(protocolVersion);
            return SendMessage(bytes);
        }

        private bool SendReceivedFileMessage(string fileName)
        {
            byte[] bytes = _messageEncoder.CreateReceivedFileMessage(fileName);
            return SendMessage(bytes);
        }

        private bool SendErrorMessage(ErrorInfo errorInfo)
        {
            byte[] bytes = _messageEncoder.CreateErrorMessage(errorInfo);
            return SendMessage(bytes);
        }

        /// <summary>
        /// Public text is sent as raw ASCII bytes with no marker, header or checksum, and
        /// characters outside ASCII become '?'.
        /// </summary>
        public bool SendMessage(string message)
        {
            byte[] messageBytes = System.Text.Encoding.ASCII.GetBytes(message);
            return SendMessage(messageBytes);
        }

        /// <summary>
        /// Returns true once the asynchronous write has started; completion or failure is known
        /// only in OnWrite.
        /// </summary>
        private bool SendMessage(byte[] bytes)
        {
            try
            {
                if ((_tcpClient == null) || (!_tcpClient.Connected))
                {
                    OnLogMessage(string.Format("Remote client ({0}:{1}) not connected, message not sent.", IpAddress, PortNumber));
                    return false;
                }
                _networkStream.BeginWrite(bytes, 0, bytes.Length, OnWrite, null); 
                return true;
            }
            catch (Exception e)
            {
                OnLogMessage(string.Format("Error sending bytes to {0}:{1}: {2}", IpAddress, PortNumber, e.Message));
                return false;
            }
        }

        /// <summary>
        /// Write failures are only logged, because the caller has already received true.
        /// </summary>
        private void OnWrite(IAsyncResult result)
        {
            try
            {
                _networkStream.EndWrite(result);
            }
            catch (Exception e)
            {
                OnLogMessage(string.Format("Error sending message to {0}:{1}: {2}", IpAddress, PortNumber, e.Message));
            }
        }

        private void OnLogMessage(string message)
        {
            if (LogMessage != null)
            {
                LogMessage(message);
            }
        }
    }
}
