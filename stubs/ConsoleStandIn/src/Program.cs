// Stand-in for a game console registered with the GameTalk server (a registered target). The
// server connects to a console instead of the console connecting to the server, so this listens
// on the port given on its command line, takes the server's connection, announces a name the way
// a client does (keywords gametalk.config.platform, gametalk.config.version, initialize), prints
// every message it gets and sends the message given as arguments, then one per line typed on stdin.
//
//   mono bin/ConsoleStandIn.exe <port> <name> [<target> <channel> <text>]
//   stdin lines: <target> <channel> <text>     (the text goes under the key "Text")
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DRASANEX.GameTalkMessages;

namespace ConsoleStandIn
{
    internal static class Program
    {
        private static Socket sConnection;
        private static string sPendingSend;

        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: ConsoleStandIn <port> <name> [<target> <channel> <text>]");
                return 1;
            }
            int port = int.Parse(args[0]);
            string name = args[1];
            if (args.Length >= 5)
                sPendingSend = string.Join(" ", args, 2, args.Length - 2);

            TcpListener listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            Console.WriteLine("Listening on port " + port + " as " + name);

            Thread stdinThread = new Thread(ReadStdin);
            stdinThread.IsBackground = true;
            stdinThread.Start();

            while (true)
            {
                Socket socket = listener.AcceptSocket();
                socket.NoDelay = true;
                Console.WriteLine("Connected: " + socket.RemoteEndPoint);
                lock (typeof(Program))
                {
                    sConnection = socket;
                    SendPacket("gametalk.config.platform", Encoding.ASCII.GetBytes("Console"));
                    SendPacket("gametalk.config.version", Encoding.ASCII.GetBytes("1.0"));
                    SendPacket("initialize", Encoding.ASCII.GetBytes(name));
                    if (null != sPendingSend)
                        SendLine(sPendingSend);
                    sPendingSend = null;
                }
                ReadMessages(socket);
                Console.WriteLine("Disconnected");
                lock (typeof(Program))
                {
                    sConnection = null;
                }
            }
        }

        /// <summary>
        /// The server sends [payload length][GameTalkMessage buffer].
        /// </summary>
        private static void ReadMessages(Socket socket)
        {
            try
            {
                using (BinaryReader reader = new BinaryReader(new NetworkStream(socket, true)))
                {
                    while (true)
                    {
                        int length = reader.ReadInt32();
                        GameTalkMessage message = new GameTalkMessage(reader.ReadBytes(length));
                        Console.WriteLine("Received from " + message.Sender + ": " + message.ToString());
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private static void ReadStdin()
        {
            string line;
            while (null != (line = Console.ReadLine()))
            {
                lock (typeof(Program))
                {
                    if (null == sConnection)
                        sPendingSend = line;
                    else
                        SendLine(line);
                }
            }
        }

        private static void SendLine(string line)
        {
            string[] parts = line.Split(new char[] { ' ' }, 3);
            if (parts.Length < 3)
            {
                Console.WriteLine("usage: <target> <channel> <text>");
                return;
            }
            GameTalkMessage message = new GameTalkMessage(parts[1]);
            message.AddKeyContent("Text", parts[2]);
            SendPacket(parts[0], message.GetBuffer());
            Console.WriteLine("Sent to " + parts[0] + ": " + message.ToString());
        }

        /// <summary>
        /// A client packet: [total size][length][target or keyword][length][value].
        /// </summary>
        private static void SendPacket(string target, byte[] value)
        {
            byte[] targetBytes = Encoding.ASCII.GetBytes(target);
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(12 + targetBytes.Length + value.Length);
            writer.Write(targetBytes.Length);
            writer.Write(targetBytes);
            writer.Write(value.Length);
            writer.Write(value);
            writer.Flush();
            try
            {
                sConnection.Send(stream.ToArray());
            }
            catch (Exception e)
            {
                Console.WriteLine("Send failed: " + e.Message);
            }
        }
    }
}
