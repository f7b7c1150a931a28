/*
 * SocketServer accepts TCP connections on a given address and port and wraps each one in a
 * SocketClient kept in a locked list. It relays each client's log, progress and disconnect events
 * to subscribers through the UI dispatcher. Each accept callback arms the next accept, so the
 * server keeps taking new clients. Callers start with StartListening, can send raw text to a
 * client found by its remote address and port, and stop with StopListening. A static helper finds
 * the local IPv4 address the OS would use for outgoing traffic.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Windows.Threading;

namespace BelbeVan.Library
{
    public delegate void OnDisconnectedSocketClientHandler(SocketClient socketClient);

    public class SocketServer
    {
        /// <summary>
        /// Dispatcher of the UI thread; every event this class raises is posted there, so handlers
        /// may touch UI objects.
        /// </summary>
        protected Dispatcher _uiDispatcher;
        private TcpListener _tcpListener;
        /// <summary>
        /// The accept, disconnect and send paths use this list from different threads, so every
        /// access takes a lock on it.
        /// </summary>
        private List<SocketClient> _socketClients = new List<SocketClient>();
        private ISettings _settings;

        public event LogMessageHandler OnLogMessage;
        public event OnDisconnectedSocketClientHandler OnDisconnectedSocketClient;
        public event ReceiveFileProgressHandler ReceiveFileProgress;

        public SocketServer(Dispatcher uiDispatcher, ISettings settings)
        {
            _uiDispatcher = uiDispatcher;
            _settings = settings;
        }

        /// <summary>
        /// Parses the address, starts the listener and arms the first asynchronous accept. If
        /// parsing or binding fails, it logs the error and returns false.
        /// </summary>
        public bool StartListening(string ipAddress, int portNumber)
        {
            try
            {
                IPAddress localIpAddress = IPAddress.Parse(ipAddress);
                _tcpListener = new TcpListener(localIpAddress, portNumber);
                _tcpListener.Start();
                _tcpListener.BeginAcceptTcpClient(OnAcceptTcpClient, _tcpListener);
                LogMessage(string.Format("Waiting for remote client to connect @{0}:{1}", ipAddress, portNumber));
                return true;
            }
            catch (Exception exception)
            {
                LogMessage(string.Format("Error listening @{0}:{1}: {2}", ipAddress, portNumber, exception.Message));
                return false;
            }
        }

        /// <summary>
        /// The next accept is armed right after this one completes and before the client is set up,
        /// so further connections can be accepted in the meantime. If EndAcceptTcpClient throws,
        /// for example after StopListening, no new accept is armed and accepting stops. The client
        /// starts reading only after its events are wired and it is in the list.
        /// </summary>
        private void OnAcceptTcpClient(IAsyncResult result)
        {
            try
            {
                TcpListener tcpListener = (TcpListener)result.AsyncState;
                TcpClient tcpClient = tcpListener.EndAcceptTcpClient(result);
                tcpListener.BeginAcceptTcpClient(OnAcceptTcpClient, tcpListener);
                SocketClient socketClient = new SocketClient(tcpClient, _settings);
                AddSocketClient(socketClient);
                LogMessage(string.Format("Remote client connected ({0}:{1})", socketClient.IpAddress, socketClient.PortNumber));
                socketClient.StartReading();
            }
            catch (Exception exception)
            {
                LogMessage("Error connecting remote client: " + exception.Message);
             }
        }

        /// <summary>
        /// Runs on the client's read thread: it removes the client at once, then posts the event to
        /// the UI thread.
        /// </summary>
        void socketClient_Disconnected(SocketClient socketClient)
        {
            RemoveSocketClient(socketClient);
            if (OnDisconnectedSocketClient != null)
            {
                _uiDispatcher.BeginInvoke(DispatcherPriority.Normal, OnDisconnectedSocketClient, socketClient);
            }
        }

        /// <summary>
        /// Subscribes to the client's events before adding it to the list; RemoveSocketClient
        /// undoes both steps.
        /// </summary>
        private void AddSocketClient(SocketClient socketClient)
        {
            socketClient.LogMessage += socketClient_OnLogMessage;
            socketClient.Disconnected += socketClient_Disconnected;
            socketClient.ReceiveFileProgress += SocketClient_ReceiveFileProgress;
            lock (_socketClients) _socketClients.Add(socketClient);
        }

        private void RemoveSocketClient(SocketClient socketClient)
        {
            socketClient.LogMessage -= socketClient_OnLogMessage;
            socketClient.Disconnected -= socketClient_Disconnected;
            socketClient.ReceiveFileProgress -= SocketClient_ReceiveFileProgress;
            lock (_socketClients) _socketClients.Remove(socketClient);
        }

        private void socketClient_OnLogMessage(string message)
        {
            if (OnLogMessage != null)
            {
                _uiDispatcher.BeginInvoke(DispatcherPriority.Normal, OnLogMessage, message);
            }
        }

        private void SocketClient_ReceiveFileProgress(FileProgress fileProgress)
        {
            if (ReceiveFileProgress != null)
            {
                _uiDispatcher.BeginInvoke(DispatcherPriority.Normal, ReceiveFileProgress, fileProgress);
            }
        }

        /// <summary>
        /// Stops accepting new connections; clients already connected stay open.
        /// </summary>
        public void StopListening()
        {
            try
            {
                if (_tcpListener != null)
                {
                    _tcpListener.Stop();
                }
            }
            catch (Exception exception)
            {
                LogMessage("Error stopping listening: " + exception.Message);
            }
          }

        /// <summary>
        /// Sends raw text to the first listed client whose remote address and port match. It
        /// returns false when no client matches or the send fails to start.
        /// </summary>
        public bool SendMessage(string message, string ipAddress, int portNumber)
        {
            lock (_socketClients)
            {
                foreach (SocketClient socketClient in _socketClients)
                {
                    if ((socketClient.IpAddress == ipAddress) && (socketClient.PortNumber == portNumber))
                    {
                        return socketClient.SendMessage(message);
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Connecting a datagram socket sends no packet but makes the OS choose the local interface
        /// for that route, whose address is then read back. Any failure, such as having no route,
        /// returns an empty string.
        /// </summary>
        public static string GetLocalIpAddress()
        {
          string localIpAddress = "";
          try
          {
              // Create a socket connection with the specified server and port.
              using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP))
              {
                  socket.Connect("10.0.2.4", 65530);
                  localIpAddress = (socket.LocalEndPoint as IPEndPoint).Address.ToString();
              }

          }
          catch (Exception)
          {
          }
          return localIpAddress;
        }

        /// <summary>
        /// BeginInvoke queues the handler on the UI thread and returns without waiting, and nothing
        /// is logged when no handler is attached.
        /// </summary>
        private void LogMessage(string message)
        {
            if (OnLogMessage != null)
            {
                _uiDispatcher.BeginInvoke(DispatcherPriority.Normal, OnLogMessage, message);
            }
        }

    }
}
