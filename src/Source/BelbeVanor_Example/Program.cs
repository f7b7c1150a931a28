/*
 * Runs SocketServer from the command line. The three arguments give the listen address, the port
 * and the import directory. The server's log, file-progress and disconnect events are printed, and
 * a background thread turns each standard-input line into a SendMessage call. The main thread
 * captures its Dispatcher, hands it to SocketServer and then runs it. It keeps processing queued
 * work until the input thread reaches end of input, stops listening and queues InvokeShutdown;
 * then Dispatcher.Run returns and Main returns 0.
 */
using System;
using System.Threading;
using System.Windows.Threading;
using BelbeVan.Library;

namespace BelbeVan.Example
{
    // Does the part of the desktop program that hosts SocketServer: its settings, its UI thread's Dispatcher,
    // the events printed, and lines "<ip> <port> <text>" from standard input sent to a connected device.
    internal class Settings : ISettings
    {
        public string ImportDirectory { get; set; }
        public int LocalPortNumber { get; set; }
    }

    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Any count other than three prints the usage and returns 1 before a server is made.
            if (args.Length != 3)
            {
                Console.WriteLine("Usage: BelbeVanor_Example <ip> <port> <importDirectory>");
                return 1;
            }
            Settings settings = new Settings { LocalPortNumber = int.Parse(args[1]), ImportDirectory = args[2] };
            // CurrentDispatcher is tied to the calling thread, the same thread that calls
            // Dispatcher.Run at the end of Main.
            Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
            SocketServer socketServer = new SocketServer(dispatcher, settings);
            socketServer.OnLogMessage += message => Console.WriteLine(message);
            socketServer.ReceiveFileProgress += fileProgress => Console.WriteLine(fileProgress.ToString());
            socketServer.OnDisconnectedSocketClient += socketClient =>
            {
                Console.WriteLine("Closing {0}:{1}", socketClient.IpAddress, socketClient.PortNumber);
                socketClient.Close();
            };
            socketServer.StartListening(args[0], settings.LocalPortNumber);

            Thread inputThread = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    string[] parts = line.Split(new[] { ' ' }, 3);
                    int portNumber;
                    if ((parts.Length == 3) && int.TryParse(parts[1], out portNumber))
                    {
                        Console.WriteLine("SendMessage: {0}", socketServer.SendMessage(parts[2], parts[0], portNumber));
                    }
                    else
                    {
                        Console.WriteLine("Type: <ip> <port> <text>");
                    }
                }
                socketServer.StopListening();
                dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(dispatcher.InvokeShutdown));
            });
            // As a background thread, a reader still blocked in Console.ReadLine does not keep the
            // process alive after Main returns.
            inputThread.IsBackground = true;
            inputThread.Start();
            Dispatcher.Run();
            return 0;
        }
    }
}
