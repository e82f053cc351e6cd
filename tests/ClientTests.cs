/*
 * Exercises the GameTalk client library and the GametalkConsole program against FakeServer, a
 * listener on a system-chosen port. FakeServer reads client packets in the form
 * [size][length][target][length][value] and writes server packets as [length][message buffer].
 * Library tests use TestClient, which sets its configuration before connecting so that no server
 * or monitor is installed. Console tests start mono processes in a temporary folder with their own
 * registry, HOME, TMPDIR and PATH, and delete that folder afterwards. Several tests run both with
 * and without multithreading, pumping the single-threaded client through Poll. One test changes
 * the stored Port and restores it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DRASANEX.GameTalk;
using DRASANEX.GameTalkMessages;
using Xunit;

namespace GameTalk.Tests
{
    public class ClientTests
    {
        /// <summary>A client on 127.0.0.1:port that never starts a server or monitor.</summary>
        private class TestClient : GameTalkInstance
        {
            /// <summary>
            /// The configuration is changed before Initialize, which, as the tests show, connects
            /// at once and sends the announcement.
            /// </summary>
            public TestClient(int port, bool multiThreaded)
            {
                mGameTalkConfig.AutoInstallGameTalkServer = false;
                mGameTalkConfig.MultiThreaded = multiThreaded;
                Initialize("Tester", "127.0.0.1", port);
            }
        }

        /// <summary>Plays the GameTalk server: reads the client's packets, writes framed packets back.</summary>
        private class FakeServer : IDisposable
        {
            private TcpListener mListener;
            private TcpClient mClient;
            private NetworkStream mStream;

            /// <summary>
            /// Binding port 0 lets the system pick a free port, which Port reads back for the
            /// client; the overload taking an address lets a test show that the client dialled
            /// exactly 127.0.0.2.
            /// </summary>
            public FakeServer() : this(IPAddress.Any) { }
            public FakeServer(IPAddress address) { mListener = new TcpListener(address, 0); mListener.Start(); }
            public int Port { get { return ((IPEndPoint)mListener.LocalEndpoint).Port; } }

            public void Accept()
            {
                // Closing the previous connection lets a test accept the client's reconnection
                // after Drop.
                if (mClient != null) mClient.Close();
                // The 5-second wait turns a client that never connects into a failed assertion
                // instead of a hung test; the read timeout does the same for reads.
                Task<TcpClient> accept = mListener.AcceptTcpClientAsync();
                Assert.True(accept.Wait(5000), "client did not connect");
                mClient = accept.Result;
                mStream = mClient.GetStream();
                mStream.ReadTimeout = 5000;
            }

            private byte[] ReadExactly(int count)
            {
                byte[] data = new byte[count];
                // NetworkStream.Read may return fewer bytes than asked for, so the loop repeats
                // until count bytes have arrived; a return of 0 means the peer closed and fails
                // the test.
                for (int read = 0; read < count; )
                {
                    int n = mStream.Read(data, read, count - read);
                    Assert.True(n > 0, "connection closed");
                    read += n;
                }
                return data;
            }

            /// <summary>Reads one [size][len][target][len][value] packet; value is null when absent.</summary>
            public byte[] Read(string expectedTarget)
            {
                // The size counts its own four bytes: target initialize with value Tester gives
                // 4+4+10+4+6 = 28, so 24 bytes follow.
                int size = BitConverter.ToInt32(ReadExactly(4), 0);
                BinaryReader reader = new BinaryReader(new MemoryStream(ReadExactly(size - 4)));
                Assert.Equal(expectedTarget, Encoding.ASCII.GetString(reader.ReadBytes(reader.ReadInt32())));
                // A body that ends right after the target has no value; the shutdown packet is
                // expected in this form and asserted null.
                return reader.BaseStream.Position < reader.BaseStream.Length ? reader.ReadBytes(reader.ReadInt32()) : null;
            }

            /// <summary>
            /// Only for keywords that carry a value, since Encoding.GetString throws on the null
            /// that Read returns otherwise.
            /// </summary>
            public string ReadKeyword(string keyword) { return Encoding.ASCII.GetString(Read(keyword)); }

            /// <summary>Reads a message to the server on "Client Message" and checks its keys and text contents.</summary>
            public GameTalkMessage ReadClientMessage(params string[] keysAndContents)
            {
                // Requests to the server are addressed to the target GameTalkServer and carry a
                // message on the channel Client Message.
                GameTalkMessage gtm = new GameTalkMessage(Read("GameTalkServer"));
                Assert.Equal("Client Message", gtm.ChannelId);
                // Arguments come in key, content pairs, so six strings mean three keys; a null
                // content skips that content check, as for binary contents.
                Assert.Equal(keysAndContents.Length / 2, gtm.NumberOfKeys);
                for (int i = 0; i < keysAndContents.Length; i += 2)
                {
                    Assert.Equal(keysAndContents[i], gtm.GetKey(i / 2));
                    if (keysAndContents[i + 1] != null)
                        Assert.Equal(keysAndContents[i + 1], gtm.GetContent(i / 2));
                }
                return gtm;
            }

            /// <summary>
            /// The order is fixed: the client's startup packets must be platform, version and name,
            /// then filters for the two synchronous channels, or every test using this fails.
            /// </summary>
            public void ReadAnnouncement()
            {
                Assert.Equal("PC", ReadKeyword("gametalk.config.platform"));
                Assert.Equal("2.8.0.0", ReadKeyword("gametalk.config.version"));
                Assert.Equal("Tester", ReadKeyword("initialize"));
                ReadClientMessage("AddChannelFilter", "GameTalk.Synchronous");
                ReadClientMessage("AddChannelFilter", "GameTalk.SynchroResponse");
            }

            /// <summary>
            /// Writes the bytes as given, without a length prefix, so a test can split or join
            /// packets at will.
            /// </summary>
            public void Write(byte[] bytes) { mStream.Write(bytes, 0, bytes.Length); mStream.Flush(); }
            public void Write(GameTalkMessage gtm) { Write(Frame(gtm)); }
            /// <summary>
            /// Closes the accepted connection to simulate a lost server while the listener keeps
            /// accepting.
            /// </summary>
            public void Drop() { mClient.Close(); }

            public void Dispose()
            {
                if (mClient != null) mClient.Close();
                mListener.Stop();
            }
        }

        private static byte[] Frame(GameTalkMessage gtm)
        {
            // Unlike client packets, the prefix counts only the payload: a 30-byte buffer becomes
            // 34 bytes, starting with 30 in BitConverter's byte order.
            byte[] payload = gtm.GetBuffer();
            byte[] packet = new byte[4 + payload.Length];
            BitConverter.GetBytes(payload.Length).CopyTo(packet, 0);
            payload.CopyTo(packet, 4);
            return packet;
        }

        private static GameTalkMessage Message(string channel, string key, string content)
        {
            GameTalkMessage gtm = new GameTalkMessage(channel);
            gtm.AddKeyContent(key, content);
            return gtm;
        }

        private static void WaitFor(Func<bool> condition, Action poll)
        {
            // Waits at most 5 seconds and does not fail by itself; the caller's asserts report a
            // timeout. The poll action pumps a single-threaded client between checks.
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < 5000)
            {
                if (poll != null) poll();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// The test output folder, from which programs are copied; it is also the folder beside
        /// which stubs is found.
        /// </summary>
        private static readonly string sBin = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// GametalkConsole run from the folder root, which holds only the console and the given
        /// programs, with a machine registry of its own holding the given values, root as HOME
        /// (the sc.exe stand-in keeps its services there) and TMPDIR (a server's named pipes) and
        /// the given PATH.
        /// </summary>
        private static ProcessStartInfo ConsoleIn(string root, string values, string path, params string[] programs)
        {
            // Mono's file-based registry keeps one folder per key holding values.xml, so this
            // creates the machine key the console reads, under the folder MONO_REGISTRY_PATH
            // points to.
            string keyDir = Path.Combine(root, "reg", "LocalMachine", "software", "priritia inc.", "gametalkserver");
            Directory.CreateDirectory(keyDir);
            File.WriteAllText(Path.Combine(keyDir, "values.xml"), "<values>" + values + "</values>");
            // The console runs from root rather than sBin, so the only programs beside it are
            // these; File.Copy throws if one was not built.
            foreach (string file in new string[] { "GametalkConsole.exe", "DRASANEX.GameTalk.dll", "DRASANEX.GameTalkMessages.dll" }.Concat(programs))
                File.Copy(Path.Combine(sBin, file), Path.Combine(root, file));

            // The options name channel Fifa, target Game.PC, key ConsoleCommand and its content
            // reload, as the first test checks on the wire.
            ProcessStartInfo info = new ProcessStartInfo("mono",
                "\"" + Path.Combine(root, "GametalkConsole.exe") + "\" -c:Fifa -t:Game.PC -k:ConsoleCommand -s:reload");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(root, "reg");
            info.EnvironmentVariables["HOME"] = root;
            info.EnvironmentVariables["TMPDIR"] = root;
            // PATH decides whether the console can find the sc.exe in stubs.
            info.EnvironmentVariables["PATH"] = path;
            return info;
        }

        private static string PortValue(int port)
        {
            // Writes one entry in the values.xml format; for example, port 40000 gives <value
            // name="Port" type="int">40000</value>.
            return "<value name=\"Port\" type=\"int\">" + port + "</value>";
        }

        [Fact]
        public void ConsoleSendsItsMessageAndShutsDown()
        {
            // The console reads the port from the machine registry; it gets its own registry
            // and a folder without server, monitor or sc.exe, so it starts nothing.
            string root = Path.Combine(Path.GetTempPath(), "console-" + Guid.NewGuid().ToString("N"));
            using (FakeServer server = new FakeServer())
            {
                try
                {
                    // PATH lacks stubs, so the console finds no sc.exe.
                    ProcessStartInfo info = ConsoleIn(root, PortValue(server.Port), "/usr/bin:/bin");
                    using (Process console = Process.Start(info))
                    {
                        server.Accept();
                        Assert.Equal("PC", server.ReadKeyword("gametalk.config.platform"));
                        Assert.Equal("2.8.0.0", server.ReadKeyword("gametalk.config.version"));
                        Assert.Equal("GametalkConsole", server.ReadKeyword("initialize"));
                        // These two are the filter requests that ReadAnnouncement checks in
                        // detail; here only their target is checked.
                        server.Read("GameTalkServer");
                        server.Read("GameTalkServer");
                        // The message built from the command-line options goes to target Game.PC.
                        GameTalkMessage sent = new GameTalkMessage(server.Read("Game.PC"));
                        Assert.Equal("Fifa", sent.ChannelId);
                        Assert.Equal("reload", sent.GetContent("ConsoleCommand"));
                        // The console ends its connection with a value-less shutdown keyword and
                        // then exits.
                        Assert.Null(server.Read("shutdown"));
                        Assert.True(console.WaitForExit(5000));
                    }

                    // Without -k and -s the console prints its usage text instead of sending; the
                    // same registry and folder are reused.
                    info.Arguments = "\"" + Path.Combine(root, "GametalkConsole.exe") + "\" -c:Fifa -t:Game.PC";
                    using (Process usage = Process.Start(info))
                    {
                        // Reading all output before WaitForExit keeps the child from blocking on a
                        // full pipe.
                        Assert.Contains("Parameters:", usage.StandardOutput.ReadToEnd());
                        Assert.True(usage.WaitForExit(5000));
                    }
                }
                finally
                {
                    Directory.Delete(root, true);
                }
            }
        }

        [Fact]
        public void ConsoleCreatesAndStartsTheServiceAgainAfterItWasDeleted()
        {
            // A server has run as the service once (its Version is stored); the service was deleted
            // since. The folder holds the server but no monitor; stubs/sc.exe is on PATH.
            string root = Path.Combine(Path.GetTempPath(), "service-" + Guid.NewGuid().ToString("N"));
            // Binding port 0 and stopping at once yields a port that was free, for the server to
            // open later.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // stubs sits beside the test output folder.
            string stubs = Path.GetFullPath(Path.Combine(sBin, "..", "stubs"));
            ProcessStartInfo info = ConsoleIn(root, PortValue(port) +
                                              "<value name=\"Version\" type=\"string\">2.8.0.0</value>" +
                                              "<value name=\"UseNamedPipes\" type=\"string\">True</value>",
                                              stubs + ":/usr/bin:/bin",
                                              "GameTalkServer.exe", "DRASANEX.GameTalkRouter.dll");
            Func<string, int> sc = arguments =>
            {
                ProcessStartInfo scInfo = new ProcessStartInfo(Path.Combine(stubs, "sc.exe"), arguments);
                scInfo.UseShellExecute = false;
                scInfo.RedirectStandardOutput = true;
                // Gives sc.exe the same HOME as the console, so both see one store of services.
                scInfo.EnvironmentVariables["HOME"] = root;
                using (Process process = Process.Start(scInfo))
                {
                    process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    return process.ExitCode;
                }
            };
            try
            {
                // Creating and then deleting the service leaves it gone while the registry still
                // stores a Version, the state the console must recover from.
                Assert.Equal(0, sc("create GameServer binPath= " + Path.Combine(root, "GameTalkServer.exe")));
                Assert.Equal(0, sc("delete GameServer"));

                using (Process console = Process.Start(info))
                {
                    console.StandardOutput.ReadToEnd();
                    // Allows up to 20 seconds, since the console must create and start the service
                    // before it exits.
                    Assert.True(console.WaitForExit(20000));
                }
                // A successful connection to the stored port shows that the server started and
                // listens.
                using (TcpClient client = new TcpClient("127.0.0.1", port))
                    Assert.True(client.Connected);
                Assert.Equal(0, sc("stop GameServer"));
            }
            finally
            {
                // Cleanup ignores the exit code, since the service may already be gone.
                sc("delete GameServer");
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void LibraryCallsPutProtocolPacketsOnTheWire()
        {
            using (FakeServer server = new FakeServer())
            {
                // Multithreaded, so packets reach the wire without polling.
                TestClient client = new TestClient(server.Port, true);
                try
                {
                    server.Accept();
                    server.ReadAnnouncement();

                    GameTalkInstance.MessageReceivedDelegate handler = delegate (GameTalkMessage m) { };
                    Assert.True(client.RegisterMessageHandler(handler, "Fifa"));
                    // Registering a handler sends an AddChannelFilter for its channel.
                    server.ReadClientMessage("AddChannelFilter", "Fifa");

                    Assert.True(client.Send("Game.PC", Message("Fifa", "ConsoleCommand", "reload")));
                    GameTalkMessage sent = new GameTalkMessage(server.Read("Game.PC"));
                    Assert.Equal("Fifa", sent.ChannelId);
                    Assert.Equal("reload", sent.GetContent("ConsoleCommand"));

                    client.StartBuffering("Game", 5, true);
                    // The channel and the clear flag appear as keys: key 0 StartBuffering holds 5,
                    // key 1 is Game with empty content, and key 2 ClearBuffer holds True.
                    server.ReadClientMessage("StartBuffering", "5", "Game", "", "ClearBuffer", "True");
                    client.StopBuffering("Game", false);
                    server.ReadClientMessage("StopBuffering", "", "Game", "");
                    client.RequestServerVersion();
                    server.ReadClientMessage("VersionRequest", "");
                    client.RequestRegisteredTargets();
                    server.ReadClientMessage("RegisteredTargetsRequest", "");
                    client.GetAllConnectedTargets();
                    server.ReadClientMessage("GetAllConnections", "");

                    client.RegisterTarget(new Target("Game.PC", "PC", "localhost", "127.0.0.1", false, 19101));
                    GameTalkMessage register = server.ReadClientMessage("RegisteredTargetAddRequest", null);
                    // The target travels as binary content produced by BinaryFormatter, so it is
                    // read back the same way.
                    Target target = (Target)new BinaryFormatter().Deserialize(new MemoryStream(register.GetContentAsBinary(0)));
                    Assert.Equal("Game.PC", target.Name);

                    GameTalkMessage repeated = Message("Fifa", "Tick", "1");
                    client.StartSendingMessageToRegisteredTargets(repeated, "Game.PC", 100);
                    // Key 1 is the target name; its content is the repeated message's own buffer,
                    // compared byte for byte.
                    Assert.Equal(repeated.GetBuffer(), server.ReadClientMessage("StartRepeatedSends", "100", "Game.PC", null).GetContentAsBinary(1));
                    client.StopSendingMessageToRegisteredTargets(repeated, "Game.PC");
                    Assert.Equal(repeated.GetBuffer(), server.ReadClientMessage("StopRepeatedSends", "", "Game.PC", null).GetContentAsBinary(1));

                    client.SendIsAlivePing();
                    // The ping goes on its own channel, GameTalkServer.PING, rather than as a
                    // Client Message.
                    Assert.Equal("GameTalkServer.PING", new GameTalkMessage(server.Read("GameTalkServer")).ChannelId);

                    client.UnregisterMessageHandler(handler);
                    server.ReadClientMessage("RemoveChannelFilter", "Fifa");
                }
                finally
                {
                    Assert.True(client.Shutdown());
                }
                // Read after Shutdown and outside the try, because Shutdown is expected to send
                // the value-less shutdown keyword.
                Assert.Null(server.Read("shutdown"));
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ServerPacketsReachTheHandlersWhoseChannelMatches(bool multiThreaded)
        {
            using (FakeServer server = new FakeServer())
            {
                TestClient client = new TestClient(server.Port, multiThreaded);
                try
                {
                    server.Accept();
                    // A single-threaded client must return from polling an empty buffer; running
                    // the poll on a task makes a hang fail after 2 seconds instead of blocking.
                    if (!multiThreaded)
                        Assert.True(Task.Run(() => client.PollBufferedData()).Wait(2000), "a poll of an empty buffer returns");
                    List<string> received = new List<string>();
                    foreach (string filter in new string[] { "", "Fifa", "Fifa.Score", "Fif", "Fifa.Score.Home", "Other" })
                    {
                        // Each handler records its own filter alongside the channel it received.
                        string name = filter;
                        client.RegisterMessageHandler(delegate (GameTalkMessage m) { lock (received) received.Add(name + ">" + m.ChannelId); }, filter);
                    }

                    // PING reaches no handler, not even the one with the empty filter, so only the
                    // other two messages are delivered.
                    server.Write(new GameTalkMessage("PING"));
                    server.Write(Message("Fifa.Score", "Home", "1"));
                    server.Write(Message("FifaX", "Home", "1"));
                    // Four deliveries are expected: the empty filter takes Fifa.Score and FifaX,
                    // and Fifa and Fifa.Score take Fifa.Score. Fif, Fifa.Score.Home and Other take
                    // nothing, so a filter matches its own channel or one below it at a dot.
                    Func<bool> done = delegate { lock (received) return received.Count >= 4; };
                    WaitFor(done, multiThreaded ? (Action)null : client.Poll);
                    // The pause lets any wrongly matched delivery arrive, so that the exact
                    // comparison below catches it.
                    Thread.Sleep(50);

                    lock (received)
                    {
                        // Handler order is not asserted, so the list is sorted ordinally: > sorts
                        // before letters, putting the empty filter first, and . sorts before >,
                        // putting Fifa.Score> before Fifa>.
                        received.Sort(StringComparer.Ordinal);
                        Assert.Equal(new string[] { ">Fifa.Score", ">FifaX", "Fifa.Score>Fifa.Score", "Fifa>Fifa.Score" }, received.ToArray());
                    }
                }
                finally
                {
                    client.Shutdown();
                }
            }
        }

        [Fact]
        public void ConstructorsReachTheNamedServerAndLeaveOutTheMonitorWhenAsked()
        {
            // A process named GameTalkServer runs, so the clients install no server.
            object oldPort = RegistrySettings.GetValue("Port");
            string folder = Path.Combine(Path.GetTempPath(), "fake-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // A copy of sleep named GameTalkServer stays alive for 30 seconds.
            File.Copy("/bin/sleep", Path.Combine(folder, "GameTalkServer"));
            Process running = Process.Start(Path.Combine(folder, "GameTalkServer"), "30");
            try
            {
                using (FakeServer server = new FakeServer(IPAddress.Parse("127.0.0.2")))
                {
                    Configuration.Instance.SetGameTalkServerPortNum(server.Port);
                    GameTalkInstance.GameTalkConfig config = new GameTalkInstance.GameTalkConfig();
                    config.TargetName = "Tester";
                    config.ServerName = "127.0.0.2";
                    GameTalkInstance configured = new GameTalkInstance(config);
                    server.Accept();
                    server.ReadAnnouncement();
                    configured.Shutdown();
                }
                using (FakeServer server = new FakeServer())
                {
                    Configuration.Instance.SetGameTalkServerPortNum(server.Port);
                    // The constructor with NoAutoGameTalkMonitorInstall must leave no
                    // GameTalkViewer process behind.
                    GameTalkInstance noMonitor = new GameTalkInstance("Tester", "127.0.0.1", GameTalkInstance.InitializationOptions.NoAutoGameTalkMonitorInstall);
                    server.Accept();
                    noMonitor.Shutdown();
                    Assert.DoesNotContain(Process.GetProcesses(), p => Configuration.GetProgramName(p) == "GameTalkViewer");
                }
            }
            finally
            {
                // Restores the saved port and removes the folder even when an assertion failed.
                running.Kill();
                RegistrySettings.SetValue("Port", oldPort);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void ConnectionMovesToAnotherServerAndDisposeStopsItsThreads()
        {
            using (FakeServer first = new FakeServer())
            using (FakeServer second = new FakeServer())
            {
                // No payload handler is given; the test only checks connecting and disposing.
                Connection connection = new Connection(null);
                using (connection)
                {
                    Assert.Equal(Connection.ConnectionResult.Success, connection.Connect("127.0.0.1", first.Port));
                    first.Accept();
                    // A second Connect on the same object moves it to the other listener.
                    Assert.Equal(Connection.ConnectionResult.Success, connection.Connect("127.0.0.1", second.Port));
                    second.Accept();
                }
                // After Dispose, the private read thread is fetched by reflection; joining it
                // within a second shows that Dispose ended it. Only the thread of the last Connect
                // is checked.
                Thread reader = (Thread)typeof(Connection).GetField("mReadThread", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(connection);
                Assert.True(reader.Join(1000), "the read thread ends");
            }
        }

        [Fact]
        public void DroppedConnectionIsRebuiltOnNextSendWithItsChannelFilters()
        {
            using (FakeServer server = new FakeServer())
            {
                TestClient client = new TestClient(server.Port, true);
                try
                {
                    server.Accept();
                    server.ReadAnnouncement();
                    client.RegisterMessageHandler(delegate (GameTalkMessage m) { }, "Fifa");
                    server.ReadClientMessage("AddChannelFilter", "Fifa");

                    // Dropping the connection and waiting until IsConnected is false sets up the
                    // rebuild-on-send case.
                    server.Drop();
                    WaitFor(delegate { return !client.IsConnected; }, null);

                    // The client repeats its announcement and its Fifa filter before the message,
                    // in that order.
                    Assert.True(client.Send("Game.PC", Message("Fifa", "ConsoleCommand", "reload")));
                    server.Accept();
                    server.ReadAnnouncement();
                    server.ReadClientMessage("AddChannelFilter", "Fifa");
                    Assert.Equal("Fifa", new GameTalkMessage(server.Read("Game.PC")).ChannelId);
                }
                finally
                {
                    client.Shutdown();
                }
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SocketReaderJoinsSplitPacketsAndSplitsJoinedOnes(bool multiThreaded)
        {
            // Contents of different lengths make the order of delivery visible.
            byte[] first = Frame(Message("Fifa", "Score", "1"));
            byte[] second = Frame(Message("Fifa", "Score", "22"));
            byte[] third = Frame(Message("Fifa", "Score", "333"));
            List<string> received = new List<string>();
            Connection connection = new Connection(delegate (byte[] payload)
            {
                lock (received) received.Add((string)new GameTalkMessage(payload).GetContent("Score"));
            }, multiThreaded);

            using (FakeServer server = new FakeServer())
            {
                try
                {
                    Assert.Equal(Connection.ConnectionResult.Success, connection.Connect("127.0.0.1", server.Port));
                    server.Accept();

                    // The first packet arrives in three pieces (the prefix itself split), the last
                    // piece joined with the two following packets.
                    byte[] rest = new byte[first.Length - 7 + second.Length + third.Length];
                    Buffer.BlockCopy(first, 7, rest, 0, first.Length - 7);
                    second.CopyTo(rest, first.Length - 7);
                    third.CopyTo(rest, first.Length - 7 + second.Length);
                    // Pauses of 50 ms make the reads likely to see the pieces apart: two bytes,
                    // then five that finish the prefix and start the payload, then the rest
                    // together with both later packets.
                    Thread writer = new Thread(delegate ()
                    {
                        server.Write(new byte[] { first[0], first[1] });
                        Thread.Sleep(50);
                        server.Write(new byte[] { first[2], first[3], first[4], first[5], first[6] });
                        Thread.Sleep(50);
                        server.Write(rest);
                    });
                    writer.Start();

                    // A single-threaded connection only reads when polled.
                    WaitFor(delegate { lock (received) return received.Count >= 3; }, multiThreaded ? (Action)null : connection.Poll);
                    Assert.True(writer.Join(5000));
                    lock (received)
                        Assert.Equal(new string[] { "1", "22", "333" }, received.ToArray());
                }
                finally
                {
                    connection.Close();
                }
            }
        }
    }
}
