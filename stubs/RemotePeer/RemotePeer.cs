// Stand-in for the remote device program, which this project does not have: it connects to SocketServer,
// sends a ProtocolVersion message, a TextMessage and files in the frame layout of MessageEncoder.cs,
// and prints what the server answers.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BelbeVan.Library;

namespace BelbeVan.RemotePeer
{
    public static class RemotePeer
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: RemotePeer <ip> <port> <text> [file ...]");
                return 1;
            }
            string[] files = args.Skip(3).ToArray();
            int allFilesSizeInKb = (int)((files.Sum(file => new FileInfo(file).Length) + 999) / 1000);
            using (TcpClient tcpClient = new TcpClient())
            {
                tcpClient.Connect(IPAddress.Parse(args[0]), int.Parse(args[1]));
                NetworkStream stream = tcpClient.GetStream();
                Send(stream, Frame(MessageType.ProtocolVersion, BitConverter.GetBytes(1)));
                PrintMessage(stream);
                Send(stream, Frame(MessageType.TextMessage, Encoding.ASCII.GetBytes(args[2])));
                for (int i = 0; i < files.Length; i++)
                {
                    byte[] data = SendFileData(i + 1, files.Length, allFilesSizeInKb, Path.GetFileName(files[i]), File.ReadAllBytes(files[i]));
                    Send(stream, Frame(MessageType.SendFile, data));
                    PrintMessage(stream);
                }
                Thread readThread = new Thread(() => PrintReceivedText(stream));
                readThread.IsBackground = true;
                readThread.Start();
                while (Console.ReadLine() != null)
                {
                }
            }
            return 0;
        }

        // ZZZZ, data length, ~data length, message type, ~message type, the data, the sum of the data bytes
        public static byte[] Frame(MessageType messageType, byte[] data)
        {
            byte[] header = new[] { 0x5a5a5a5a, data.Length, ~data.Length, (int)messageType, ~(int)messageType }
                .SelectMany(BitConverter.GetBytes).ToArray();
            int checkSum = data.Sum(b => (int)b);
            return header.Concat(data).Concat(BitConverter.GetBytes(checkSum)).ToArray();
        }

        // file index (from 1), file count, size of all files in kB, name length, name, file bytes
        public static byte[] SendFileData(int fileIndex, int fileCount, int allFilesSizeInKb, string fileName, byte[] fileBytes)
        {
            byte[] name = Encoding.ASCII.GetBytes(fileName);
            return new[] { fileIndex, fileCount, allFilesSizeInKb, name.Length }
                .SelectMany(BitConverter.GetBytes).Concat(name).Concat(fileBytes).ToArray();
        }

        public static void Send(Stream stream, byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
        }

        // Reads one framed message; its data is returned and its type put in messageType.
        public static byte[] ReadMessage(Stream stream, out MessageType messageType)
        {
            byte[] header = ReadBytes(stream, 20);
            messageType = (MessageType)BitConverter.ToInt32(header, 12);
            byte[] data = ReadBytes(stream, BitConverter.ToInt32(header, 4));
            ReadBytes(stream, 4);
            return data;
        }

        private static void PrintMessage(Stream stream)
        {
            MessageType messageType;
            byte[] data = ReadMessage(stream, out messageType);
            switch (messageType)
            {
                case MessageType.ProtocolVersion:
                    Console.WriteLine("{0}: {1}", messageType, BitConverter.ToInt32(data, 0));
                    break;
                case MessageType.Error:
                    Console.WriteLine("{0}: {1}: {2}", messageType, (ErrorType)BitConverter.ToInt32(data, 0), Encoding.ASCII.GetString(data, 4, data.Length - 4));
                    break;
                default:
                    Console.WriteLine("{0}: {1}", messageType, Encoding.ASCII.GetString(data));
                    break;
            }
        }

        private static void PrintReceivedText(Stream stream)
        {
            byte[] buffer = new byte[4096];
            int count;
            try
            {
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    Console.WriteLine("Received: {0}", Encoding.ASCII.GetString(buffer, 0, count));
                }
            }
            catch (IOException)
            {
            }
        }

        private static byte[] ReadBytes(Stream stream, int count)
        {
            byte[] bytes = new byte[count];
            for (int read = 0; read < count; )
            {
                int n = stream.Read(bytes, read, count - read);
                if (n <= 0)
                {
                    throw new IOException("Connection closed");
                }
                read += n;
            }
            return bytes;
        }
    }
}
