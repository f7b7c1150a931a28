/*
 * Drives a real SocketServer over loopback. Each test builds a ServerUnderTest, and most connect
 * TcpClients that act as devices. These write frames built with RemotePeer.Frame and SendFileData
 * and read the server's framed answers with RemotePeer.ReadMessage. Tests then wait for the log
 * lines or event objects the server raises. Answers are read in the order sent, so a test reads
 * one answer for each message that gets one before going on; text messages get none.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;
using Peer = BelbeVan.RemotePeer.RemotePeer;

namespace BelbeVan.Library.Tests
{
    public class SocketServerTests
    {
        private static readonly byte[] VersionMessage = Peer.Frame(MessageType.ProtocolVersion, BitConverter.GetBytes(1));

        private static byte[] TextMessage(string text)
        {
            return Peer.Frame(MessageType.TextMessage, Encoding.ASCII.GetBytes(text));
        }

        /// <summary>
        /// Reads one whole answer frame, checks its type and returns its data; on a device from
        /// Connect it fails after 30 seconds without data.
        /// </summary>
        private static byte[] Read(TcpClient device, MessageType expectedType)
        {
            MessageType messageType;
            byte[] data = Peer.ReadMessage(device.GetStream(), out messageType);
            Assert.Equal(expectedType, messageType);
            return data;
        }

        [Fact]
        public void ListensAndLogsEachDeviceThatConnects()
        {
            using (ServerUnderTest server = new ServerUnderTest())
            using (TcpClient first = server.Connect())
            using (TcpClient second = server.Connect())
            {
                Assert.True(server.Started);
                // The listening log holds the address as given and the port.
                server.WaitForLog(string.Format("Waiting for remote client to connect @127.0.0.1:{0}", server.Port));
                // devices that drop at once do not stop the next one from being accepted
                for (int i = 0; i < 20; i++)
                {
                    // A zero linger time makes Close reset the connection instead of closing it
                    // normally, so twenty devices vanish at once. The device after them must still
                    // be logged, or Connect times out.
                    TcpClient dropped = new TcpClient { LingerState = new LingerOption(true, 0) };
                    dropped.Connect(IPAddress.Loopback, server.Port);
                    dropped.Close();
                }
                server.Connect().Close();
            }
        }

        [Fact]
        public void AnAddressThatDoesNotParseIsNotListenedOn()
        {
            using (ServerUnderTest server = new ServerUnderTest("not an address"))
            {
                // A failed start gives false, and its log names the address as given and the port.
                Assert.False(server.Started);
                server.WaitForLog(string.Format("Error listening @not an address:{0}", server.Port));
            }
        }

        [Fact]
        public void ProtocolVersionIsLoggedAndAnswered()
        {
            using (ServerUnderTest server = new ServerUnderTest())
            using (TcpClient device = server.Connect())
            {
                Peer.Send(device.GetStream(), VersionMessage);
                // The answer carries the server's CURRENT_PROTOCOL_VERSION, not the version the
                // device sent; the received one is what gets logged.
                byte[] answer = Read(device, MessageType.ProtocolVersion);
                Assert.Equal(MessageDecoder.CURRENT_PROTOCOL_VERSION, BitConverter.ToInt32(answer, 0));
                server.WaitForLog("Version: 1");
                // a version message right behind another message in the same read
                Peer.Send(device.GetStream(), TextMessage("first").Concat(VersionMessage).ToArray());
                // The text message draws no answer, so the next frame read must be the reply to
                // the version right behind it.
                Read(device, MessageType.ProtocolVersion);
            }
        }

        [Fact]
        public void TextMessageIsLogged()
        {
            using (ServerUnderTest server = new ServerUnderTest())
            using (TcpClient device = server.Connect())
            {
                Peer.Send(device.GetStream(), TextMessage("Hello from the device"));
                server.WaitForLog("Received text message: Hello from the device");
            }
        }

        [Fact]
        public void FilesAreWrittenReplacingOldOnesWithProgressAndAnswers()
        {
            using (ServerUnderTest server = new ServerUnderTest())
            using (TcpClient device = server.Connect())
            {
                // Random with a fixed seed gives the same 200000 bytes on each run, enough to span
                // many reads.
                byte[] first = new byte[200000];
                new Random(1).NextBytes(first);
                byte[] second = Encoding.ASCII.GetBytes(new string('s', 1000));
                string firstPath = Path.Combine(server.Settings.ImportDirectory, "first.bin");
                // An older file under the same name is put there first; the byte comparison below
                // fails unless it is fully replaced.
                File.WriteAllText(firstPath, "an older file of that name");

                // File 1 of 2, with 201 kB given for both: 200000 + 1000 bytes is 201000 bytes.
                Peer.Send(device.GetStream(), Peer.Frame(MessageType.SendFile, Peer.SendFileData(1, 2, 201, "first.bin", first)));
                // Each file is answered with a ReceivedFile frame whose data is the bare name in
                // ASCII.
                Assert.Equal("first.bin", Encoding.ASCII.GetString(Read(device, MessageType.ReceivedFile)));
                Peer.Send(device.GetStream(), Peer.Frame(MessageType.SendFile, Peer.SendFileData(2, 2, 201, "second.txt", second)));
                Assert.Equal("second.txt", Encoding.ASCII.GetString(Read(device, MessageType.ReceivedFile)));

                // The log gives the full path and, for 200000 bytes, a size of "[0.2 MB]"; the
                // second file's log is matched by its start only.
                server.WaitForLog(string.Format("Received file 1 of 2: {0} [0.2 MB]", firstPath));
                server.WaitForLog("Received file 2 of 2: " + Path.Combine(server.Settings.ImportDirectory, "second.txt"));
                // WaitFor gives the earliest progress event for file 2, so this passes only if
                // that event already shows 100 per cent.
                Assert.Equal(100f, server.WaitFor<FileProgress>(progress => progress.FileIndex == 2).ReceivedPercentage);
                Assert.Equal(2, server.WaitFor<FileProgress>(progress => progress.FileIndex == 1).FileCount);
                Assert.Equal(first, File.ReadAllBytes(firstPath));
                Assert.Equal(second, File.ReadAllBytes(Path.Combine(server.Settings.ImportDirectory, "second.txt")));

                // a name with a folder part is written into the import directory
                string outside = Path.Combine(server.Settings.ImportDirectory, "outside.txt");
                // Moving ImportDirectory to a new subfolder while connected also checks that the
                // next file goes to the new value. Only the bare name comes back in the answer and
                // is used on disk.
                server.Settings.ImportDirectory = Directory.CreateDirectory(Path.Combine(server.Settings.ImportDirectory, "import")).FullName;
                Peer.Send(device.GetStream(), Peer.Frame(MessageType.SendFile, Peer.SendFileData(1, 1, 1, "../outside.txt", second)));
                Assert.Equal("outside.txt", Encoding.ASCII.GetString(Read(device, MessageType.ReceivedFile)));
                Assert.False(File.Exists(outside));
                Assert.Equal(second, File.ReadAllBytes(Path.Combine(server.Settings.ImportDirectory, "outside.txt")));
            }
        }

        [Fact]
        public void AFileThatCannotBeWrittenIsAnsweredWithAnError()
        {
            using (ServerUnderTest server = new ServerUnderTest())
            using (TcpClient device = server.Connect())
            {
                // The import directory now names a folder that was never created, so opening the
                // file fails.
                server.Settings.ImportDirectory = Path.Combine(server.Settings.ImportDirectory, "missing");
                Peer.Send(device.GetStream(), Peer.Frame(MessageType.SendFile, Peer.SendFileData(1, 1, 1, "lost.txt", new byte[10])));
                byte[] error = Read(device, MessageType.Error);
                // The error data begins with the ErrorType as a 4-byte int.
                Assert.Equal(ErrorType.ErrorWritingFileToDisc, (ErrorType)BitConverter.ToInt32(error, 0));
                server.WaitForLog("Error opening file (" + Path.Combine(server.Settings.ImportDirectory, "lost.txt"));
            }
        }

        [Fact]
        public void DamagedMessagesAreAnsweredWithAnErrorAndTheNextMessageIsDecoded()
        {
            byte[] text = TextMessage("damaged");
            // Each case holds the error expected, the offset of the byte to flip with XOR 0xff,
            // and the start of the text expected. Offset 8 is the first byte of the inverted
            // length (bytes 4 to 7 hold the length), and 16 the first byte of the inverted type.
            // text.Length - 1 is the last checksum byte. The value -1 flips nothing and sends an
            // intact frame of type 42, which the server reports as unknown.
            var cases = new[]
            {
                Tuple.Create(ErrorType.BadMessagelength, 8, "Bad message length"),
                Tuple.Create(ErrorType.BadMessageType, 16, "Bad message type"),
                Tuple.Create(ErrorType.BadCheckSum, text.Length - 1, "Bad checksum"),
                Tuple.Create(ErrorType.UnknownMessageType, -1, "Unknown message type (42"),
            };
            using (ServerUnderTest server = new ServerUnderTest())
            using (TcpClient device = server.Connect())
            {
                // All cases share one connection, so each one starts from whatever the previous
                // case left in the decoder.
                foreach (var damage in cases)
                {
                    byte[] damaged = damage.Item2 < 0 ? Peer.Frame((MessageType)42, new byte[8]) : (byte[])text.Clone();
                    if (damage.Item2 >= 0) damaged[damage.Item2] ^= 0xff;
                    string next = "decoded after " + damage.Item1;
                    // Seven stray bytes go first. The first answer must be the case's own error,
                    // so bytes before a frame draw no error of their own. The valid text frame
                    // behind the damage must still be decoded.
                    Peer.Send(device.GetStream(), Encoding.ASCII.GetBytes("skipped").Concat(damaged).Concat(TextMessage(next)).ToArray());

                    byte[] error = Read(device, MessageType.Error);
                    Assert.Equal(damage.Item1, (ErrorType)BitConverter.ToInt32(error, 0));
                    // After the ErrorType the data is ASCII text, which starts the same way as the
                    // log line.
                    Assert.StartsWith(damage.Item3, Encoding.ASCII.GetString(error, 4, error.Length - 4));
                    server.WaitForLog(damage.Item3);
                    server.WaitForLog("Received text message: " + next);
                }
            }
        }

        [Fact]
        public void SendMessageReachesOnlyAConnectedDevice()
        {
            using (ServerUnderTest server = new ServerUnderTest())
            using (TcpClient device = server.Connect())
            {
                // The device is named by its address and its own local port; the text arrives raw,
                // without a frame, as exactly its 13 ASCII bytes.
                Assert.True(server.Server.SendMessage("to the device", "127.0.0.1", ServerUnderTest.LocalPort(device)));
                byte[] received = new byte[13];
                Assert.Equal(13, device.GetStream().Read(received, 0, 13));
                Assert.Equal("to the device", Encoding.ASCII.GetString(received));
                // The server's listening port belongs to no connected device, so SendMessage
                // returns false.
                Assert.False(server.Server.SendMessage("to nobody", "127.0.0.1", server.Port));
            }
        }

        [Fact]
        public void ADisconnectedDeviceIsLoggedHandedToTheCallerAndNoLongerReached()
        {
            using (ServerUnderTest server = new ServerUnderTest())
            {
                TcpClient device = server.Connect();
                int port = ServerUnderTest.LocalPort(device);
                device.Close();
                server.WaitForLog(string.Format("Remote client (127.0.0.1:{0}) disconnected.", port));
                // The disconnected SocketClient is handed to the event's handler, which closes it
                // here as Program does; after that, the port can no longer be reached.
                server.WaitFor<SocketClient>(client => client.PortNumber == port).Close();
                Assert.False(server.Server.SendMessage("too late", "127.0.0.1", port));

                // a client that its caller closes while it reads is reported as disconnected
                TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                using (TcpClient closed = new TcpClient())
                {
                    closed.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                    // Built straight from an accepted connection with no SocketServer; the handler
                    // goes on before StartReading and Close.
                    SocketClient client = new SocketClient(listener.AcceptTcpClient(), server.Settings);
                    ManualResetEvent disconnected = new ManualResetEvent(false);
                    client.Disconnected += socketClient => disconnected.Set();
                    client.StartReading();
                    client.Close();
                    Assert.True(disconnected.WaitOne(10000));
                }
                listener.Stop();
            }
        }

        [Fact]
        public void NoDeviceConnectsAfterStopListening()
        {
            using (ServerUnderTest server = new ServerUnderTest())
            {
                server.Server.StopListening();
                // Once listening stops, the port refuses connections; Dispose then calls
                // StopListening a second time.
                Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, server.Port));
            }
        }

        [Fact]
        public void EventsArriveOnTheDispatcherThread()
        {
            using (ServerUnderTest server = new ServerUnderTest())
            {
                TcpClient device = server.Connect();
                // A file transfer and a disconnect raise all three event kinds. Waiting for the
                // answer and for the FileProgress and SocketClient events makes sure they are
                // recorded before the count is checked.
                Peer.Send(device.GetStream(), Peer.Frame(MessageType.SendFile, Peer.SendFileData(1, 1, 1, "a.txt", new byte[10])));
                Read(device, MessageType.ReceivedFile);
                device.Close();
                server.WaitFor<FileProgress>(progress => true);
                server.WaitFor<SocketClient>(client => true);
                Assert.Equal(0, server.EventsOffDispatcherThread);
            }
        }
    }
}
