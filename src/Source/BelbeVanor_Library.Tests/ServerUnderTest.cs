/*
 * Sets up one isolated SocketServer per test: a fresh import directory, a port the operating
 * system reported free, and a Dispatcher on a background thread. The Dispatcher is started and
 * captured before the server is built. Every log line, FileProgress and disconnected SocketClient
 * goes through Record into one locked list, which WaitFor polls from the test thread. Dispose
 * stops listening, queues the dispatcher's shutdown, waits for its thread to end and deletes the
 * directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Threading;

namespace BelbeVan.Library.Tests
{
    internal class TestSettings : ISettings
    {
        public string ImportDirectory { get; set; }
        public int LocalPortNumber { get; set; }
    }

    // A SocketServer listening on a free port, with a Dispatcher running on a thread of its own,
    // that records what its events bring and counts those that arrive on another thread.
    internal sealed class ServerUnderTest : IDisposable
    {
        public readonly TestSettings Settings = new TestSettings();
        public readonly SocketServer Server;
        public readonly bool Started;
        /// <summary>
        /// A public field so Interlocked.Increment can take it by reference; tests read it after
        /// their waits.
        /// </summary>
        public int EventsOffDispatcherThread;
        private readonly List<object> _events = new List<object>();
        private readonly Thread _dispatcherThread;
        private Dispatcher _dispatcher;
        private readonly string _temporaryDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public ServerUnderTest(string ipAddress = "127.0.0.1")
        {
            Settings.ImportDirectory = Directory.CreateDirectory(_temporaryDirectory).FullName;
            // Port 0 lets the operating system choose a free port; the listener is stopped at once
            // to free that port for SocketServer.
            TcpListener freePort = new TcpListener(IPAddress.Loopback, 0);
            freePort.Start();
            Settings.LocalPortNumber = ((IPEndPoint)freePort.LocalEndpoint).Port;
            freePort.Stop();

            ManualResetEvent dispatcherStarted = new ManualResetEvent(false);
            _dispatcherThread = new Thread(() =>
            {
                // Taken inside the thread because CurrentDispatcher is tied to the thread that
                // asks; WaitOne below holds the constructor until the field is set.
                _dispatcher = Dispatcher.CurrentDispatcher;
                dispatcherStarted.Set();
                Dispatcher.Run();
            });
            _dispatcherThread.IsBackground = true;
            _dispatcherThread.Start();
            dispatcherStarted.WaitOne();

            Server = new SocketServer(_dispatcher, Settings);
            Server.OnLogMessage += Record;
            Server.ReceiveFileProgress += Record;
            Server.OnDisconnectedSocketClient += Record;
            // Handlers are attached first so the log line StartListening writes is recorded; the
            // result is false for an address that does not parse.
            Started = Server.StartListening(ipAddress, Settings.LocalPortNumber);
        }

        public int Port
        {
            get { return Settings.LocalPortNumber; }
        }

        private void Record(object item)
        {
            if (Thread.CurrentThread != _dispatcherThread) Interlocked.Increment(ref EventsOffDispatcherThread);
            // Locked because events are added on the dispatcher thread while WaitFor reads on the
            // test thread.
            lock (_events) _events.Add(item);
        }

        /// <summary>
        /// Polls up to 300 times, 100 ms apart (about 30 seconds), for the earliest recorded T that
        /// matches. Events stay in the list, so a match can be an event that an earlier wait
        /// already found.
        /// </summary>
        public T WaitFor<T>(Func<T, bool> match)
        {
            for (int i = 0; i < 300; i++)
            {
                lock (_events)
                {
                    T found = _events.OfType<T>().FirstOrDefault(match);
                    if (found != null) return found;
                }
                Thread.Sleep(100);
            }
            lock (_events) throw new TimeoutException("Not seen; events: " + string.Join(" | ", _events));
        }

        public string WaitForLog(string start)
        {
            return WaitFor<string>(line => line.StartsWith(start));
        }

        // A device connected, once the server has logged it.
        public TcpClient Connect()
        {
            TcpClient device = new TcpClient();
            device.Connect(IPAddress.Loopback, Port);
            device.ReceiveTimeout = 30000;
            // The log line carries the client's own local port, so the wait ends only once the
            // server has accepted this very connection; the 30-second ReceiveTimeout makes reads
            // fail rather than hang.
            WaitForLog(string.Format("Remote client connected (127.0.0.1:{0})", LocalPort(device)));
            return device;
        }

        /// <summary>
        /// The device's local port, by which the server names it in its logs and finds it in
        /// SendMessage.
        /// </summary>
        public static int LocalPort(TcpClient device)
        {
            return ((IPEndPoint)device.Client.LocalEndPoint).Port;
        }

        public void Dispose()
        {
            Server.StopListening();
            _dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(_dispatcher.InvokeShutdown));
            _dispatcherThread.Join();
            Directory.Delete(_temporaryDirectory, true);
        }
    }
}
