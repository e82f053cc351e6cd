/*
 * Starts a TcpServer router per test on a free port and drives it with clients. Probe is a
 * GameTalkInstance that records everything on its channels and on "Server Message". RawClient
 * writes the wire format directly for packets GameTalkInstance does not expose. FakeConsole is a
 * listener the router connects to as a registered target, and PipeReader reads the named logging
 * pipes. Ordering across clients relies on Barrier, a version request whose answer shows the
 * router has handled the client's earlier packets, and waits poll through Eventually for about
 * five seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DRASANEX.GameTalk;
using DRASANEX.GameTalkMessages;
using DRASANEX.GameTalkRouter;
using Xunit;

namespace GameTalk.Tests
{
    /// <summary>
    /// The router (009) as the server runs it: a TcpServer on a free port of 19200-19299 (the
    /// registry's Port), GameTalkInstance clients that start no server, logging to named pipes.
    /// </summary>
    public class RouterTests : IDisposable
    {
        private const string kChat = "Chat";
        /// <summary>
        /// A random start, so runs in quick succession begin at different ports; FreePort advances
        /// it with Interlocked.
        /// </summary>
        private static int sNextPort = new Random().Next(100);

        private readonly TcpServer mServer = new TcpServer();
        private int mPort;
        /// <summary>
        /// Clients and registry cleaners, disposed in Dispose before the server stops.
        /// </summary>
        private readonly List<IDisposable> mCleanUp = new List<IDisposable>();
        /// <summary>
        /// Registry values as found before the test, written back in Dispose.
        /// </summary>
        private readonly Dictionary<string, object> mSettings = new Dictionary<string, object>();

        public RouterTests()
        {
            // Saved before anything below changes them.
            foreach (string setting in new[] { "Port", "UseNamedPipes", "ParseMessageContents", "LimitLogFileSize" })
                mSettings[setting] = RegistrySettings.GetValue(setting);
            Configuration.Instance.UseNamedPipes = true;
            Configuration.Instance.SetLoggingLevel(LoggingLevel.META_DATA);
            // A port found free can be taken before the server binds it: then take the next one.
            for (int attempt = 0; ; attempt++)
            {
                // Up to five failed Starts are retried on a new port; the exception filter lets a
                // sixth failure propagate and fail the test.
                mPort = FreePort();
                Configuration.Instance.SetGameTalkServerPortNum(mPort);
                try
                {
                    mServer.Start();
                    break;
                }
                catch (SocketException) when (attempt < 5)
                {
                    // The server is stopped before the next attempt so that Start begins again
                    // from a stopped state.
                    mServer.Stop();
                }
            }
            // The server took its port from Configuration, so it must match the one just stored.
            Assert.Equal(mPort, mServer.Port);
        }

        public void Dispose()
        {
            // Clients close first, then the server stops, and only then are the saved settings
            // written back.
            foreach (IDisposable disposable in mCleanUp)
                disposable.Dispose();
            mServer.Stop();
            foreach (KeyValuePair<string, object> setting in mSettings)
                RegistrySettings.SetValue(setting.Key, setting.Value);
        }

        [Fact]
        public void MessagesReachTargetsByNameDottedPrefixAndBroadcast()
        {
            // Four clients on Chat. Each Probe constructor ends with a Barrier, so all four are
            // connected before tool sends.
            Probe pc = Client("Game.PC", kChat), xbox = Client("Game.Xbox", kChat), gamer = Client("Gamer", kChat), tool = Client("Tool", kChat);

            tool.Send("game", Numbered(kChat, 1));          // case-insensitive, reaches Game.*, not Gamer
            // Going by the results below: "*!" reaches everyone except the sender, "@.Game.PC"
            // reaches one target by full name, and "*" reaches everyone, the sender included.
            tool.Send("*!", Numbered(kChat, 2));
            tool.Send("@.Game.PC", Numbered(kChat, 3));
            tool.Send("*", Numbered(kChat, 4));
            // Message 4 was sent last and reaches all four; the asserts assume that once a probe
            // has it, the earlier ones are in too.
            foreach (Probe probe in new[] { pc, xbox, gamer, tool })
                probe.WaitFor(m => (string)m.GetContent("n") == "4");

            Assert.Equal("1 2 3 4", pc.Numbers(kChat));
            Assert.Equal("1 2 4", xbox.Numbers(kChat));
            Assert.Equal("2 4", gamer.Numbers(kChat));
            Assert.Equal("4", tool.Numbers(kChat));
            Assert.All(pc.On(kChat), m => Assert.Equal("Tool", m.Sender));
            // ToTargetLowerArray splits the "@." form at the dots and lowercases the parts; "@"
            // alone yields none.
            Assert.Equal(new[] { "game", "pc" }, new MessageEventArgs(ServerEventType.DataChannelData, "Tool", "@.Game.PC", null).ToTargetLowerArray);
            Assert.Empty(new MessageEventArgs(ServerEventType.DataChannelData, "Tool", "@", null).ToTargetLowerArray);
        }

        [Fact]
        public void ChannelFiltersLimitDelivery()
        {
            Probe sender = Client("Sender");
            using (RawClient receiver = new RawClient(mPort))
            {
                // Names the raw connection "Receiver" with the initialize keyword and then sets
                // its filters. The server message filter is needed because Barrier waits for a
                // version response.
                receiver.Send("initialize", Encoding.ASCII.GetBytes("Receiver"));
                receiver.Command(GameTalkMessage.ClientServerMessages.AddChannelFilter, "Score");
                receiver.Command(GameTalkMessage.ClientServerMessages.AddChannelFilter, GameTalkMessage.sServerMessageID);
                receiver.Barrier();

                foreach (string channel in new[] { "Score.Goal", "Scoreboard", "Other", "Score" })
                    sender.Send("Receiver", Numbered(channel, 1));
                // "Score" matches itself and "Score.Goal" but not "Scoreboard", so a filter takes
                // the channel and its dotted children. Reading stops at "Score", the last one
                // sent.
                Assert.Equal(new[] { "Score.Goal", "Score" }, receiver.ReadUntil("Score"));

                receiver.Command(GameTalkMessage.ClientServerMessages.RemoveChannelFilter, "Score");
                receiver.Command(GameTalkMessage.ClientServerMessages.AddChannelFilter, "Marker");
                receiver.Barrier();
                sender.Send("Receiver", Numbered("Score", 2));
                sender.Send("Receiver", Numbered("Marker", 3));
                // Score 2 was sent before Marker 3, so reading only Marker shows that the removed
                // filter dropped it.
                Assert.Equal(new[] { "Marker" }, receiver.ReadUntil("Marker"));
            }
        }

        [Fact]
        public void ForgedSenderChunkIsReplacedByTheSendersName()
        {
            Probe receiver = Client("Receiver", kChat), sender = Client("Honest");
            GameTalkMessage forged = Numbered(kChat, 1);
            // The sender adds its own Sender chunk; the receiver must still see the name the
            // sender connected under.
            forged.AddChunkData(Encoding.ASCII.GetBytes("Forged"), (uint)GameTalkMessage.InternalType.Sender);

            sender.Send("Receiver", forged);

            Assert.Equal("Honest", receiver.WaitFor(m => m.ChannelId == kChat).Sender);
        }

        [Fact]
        public void SynchronousRequestGetsTheReplyOrTheNoHandlerIssue()
        {
            Probe asker = Client("Asker"), answerer = Client("Answerer"), silent = Client("Silent");
            // The handler fills the reply and sends it back with Reply.
            answerer.RegisterSynchronousMessageHandler((reply, request) => { reply.AddKeyContent("Answer", "42"); reply.Reply(); }, "Question");

            GameTalkMessage answer = asker.SendSynchronousMessage("Answerer", new GameTalkMessage("Question"), 50, 100);
            // Silent registered no synchronous handler, so its answer carries the issue key
            // instead of content.
            GameTalkMessage issue = asker.SendSynchronousMessage("Silent", new GameTalkMessage("Question"), 50, 100);

            Assert.Equal("42", answer.GetContent("Answer"));
            Assert.Equal("User did not register a synchronous GameTalkMessage handler", issue.GetContent(GameTalkMessage.sSynchronousGameTalkIssue));
        }

        [Fact]
        public void ServerAnswersPingVersionAndTellsOfConnections()
        {
            Probe watcher = Client("Watcher");
            using (RawClient raw = new RawClient(mPort))
            {
                raw.Send(GameTalkMessage.sGameTalkServerID, new GameTalkMessage(GameTalkMessage.sGameTalkServerPingID).GetBuffer());
                // Ping answers arrive on channel "PING".
                Assert.Equal("PING", raw.Read().ChannelId);
            }
            // The watcher's constructor Barrier already asked for a version, so First finds a
            // response.
            Assert.Equal("2.8.0.0", watcher.ServerMessages(GameTalkMessage.ClientServerMessages.VersionResponse).First().GetContent(0));

            Probe other = Client("Other");
            // Existing clients are told of a new connection by a ConnectedTargetMessage whose key
            // is the newcomer's name and whose content is its metadata.
            GameTalkMessage connected = watcher.WaitForServerMessage(GameTalkMessage.ClientServerMessages.ConnectedTargetMessage);
            Assert.Equal("PC", watcher.GetPlatformFromTargetMetaData((string)connected.GetContent("Other")));
            Assert.Equal("2.8.0.0", watcher.GetVersionFromTargetMetaData((string)connected.GetContent("Other")));

            watcher.GetAllConnectedTargets();
            // One key per connected client, each with content "platform:version".
            GameTalkMessage all = watcher.WaitForServerMessage(GameTalkMessage.ClientServerMessages.ConnectedTargetsMessage);
            Assert.Equal("PC:2.8.0.0", all.GetContent("Watcher"));
            Assert.Equal("PC:2.8.0.0", all.GetContent("Other"));

            other.Shutdown();
            // Shutting down other produces a DisconnectedTargetMessage keyed by its name.
            Assert.NotNull(watcher.WaitForServerMessage(GameTalkMessage.ClientServerMessages.DisconnectedTargetMessage).GetContent("Other"));
        }

        [Fact]
        public void KeywordPacketsNameTheTargetAndShutdownEndsIt()
        {
            Probe watcher = Client("Watcher");
            using (RawClient raw = new RawClient(mPort))
            {
                // Platform and version keywords sent before "initialize" become the target's
                // metadata, reported as "Raw:9.9".
                raw.Send(GameTalkMessage.sPlatformKeywordMessage, Encoding.ASCII.GetBytes("Raw"));
                raw.Send(GameTalkMessage.sVersionKeywordMessage, Encoding.ASCII.GetBytes("9.9"));
                raw.Send("initialize", Encoding.ASCII.GetBytes("RawOne"));
                Assert.Equal("Raw:9.9", watcher.WaitForServerMessage(GameTalkMessage.ClientServerMessages.ConnectedTargetMessage).GetContent("RawOne"));

                // "shutdown" is sent with no value part and ends the connection.
                raw.Send("shutdown", null);
                Assert.NotNull(watcher.WaitForServerMessage(GameTalkMessage.ClientServerMessages.DisconnectedTargetMessage).GetContent("RawOne"));
            }
        }

        [Fact]
        public void BufferingHoldsAtMostTheCountUntilStoppedOrCleared()
        {
            Probe target = Client("Target", kChat), sender = Client("Sender");

            // Holds up to 2 messages for Target; with 1, 2 and 3 sent, the oldest is dropped.
            sender.StartBuffering("Target", 2, false);
            for (int n = 1; n <= 3; n++)
                sender.Send("Target", Numbered(kChat, n));
            // The Barrier shows the server handled all three sends, and the pause gives any
            // delivery time to show up before checking that none did.
            sender.Barrier();
            Thread.Sleep(200);
            Assert.Empty(target.On(kChat));

            sender.StopBuffering("Target", false);
            target.WaitFor(m => (string)m.GetContent("n") == "3");
            Assert.Equal("2 3", target.Numbers(kChat));

            sender.StartBuffering("Target", 5, false);
            sender.Send("Target", Numbered(kChat, 4));
            // true clears the held message 4 as buffering stops; message 5, sent afterwards, goes
            // straight through, so the list reads 2 3 5.
            sender.StopBuffering("Target", true);
            sender.Send("Target", Numbered(kChat, 5));
            target.WaitFor(m => (string)m.GetContent("n") == "5");
            Assert.Equal("2 3 5", target.Numbers(kChat));
        }

        [Fact]
        public void BufferForATargetNotYetConnectedIsDeliveredWhenItStopsBuffering()
        {
            Probe sender = Client("Sender");
            // Buffers for a name that has no connection yet.
            sender.StartBuffering("Late", 10, false);
            sender.Send("Late", Numbered(kChat, 1));
            sender.Send("Late", Numbered(kChat, 2));
            sender.Barrier();

            // the server's answers to Late are held too, so no barrier before it stops buffering
            Probe late = new Probe("Late", mPort, new[] { kChat }, false);
            mCleanUp.Add(late);
            // Late ends the buffering for its own name, and the held messages are then delivered
            // to it.
            late.StopBuffering("Late", false);
            late.WaitFor(m => (string)m.GetContent("n") == "2");
            Assert.Equal("1 2", late.Numbers(kChat));
        }

        [Fact]
        public void RepeatedSendsRepeatUntilStopped()
        {
            Probe target = Client("Target", kChat), sender = Client("Sender");
            GameTalkMessage tick = Numbered(kChat, 1);

            // Resends tick to Target every 50 until stopped.
            sender.StartSendingMessageToRegisteredTargets(tick, "Target", 50);
            target.WaitFor(m => target.On(kChat).Count >= 3);
            sender.StopSendingMessageToRegisteredTargets(tick, "Target");
            // The Barrier shows the stop was handled, the first pause lets copies already under
            // way arrive, and the count must then stay the same through the second pause.
            sender.Barrier();
            Thread.Sleep(200);
            int count = target.On(kChat).Count;
            Thread.Sleep(300);

            Assert.Equal(count, target.On(kChat).Count);
            Assert.All(target.On(kChat), m => Assert.Equal("Sender", m.Sender));
        }

        [Fact]
        public void RegisteredTargetGetsItsQueuedMessagesWhenItConnects()
        {
            int consolePort = FreePort();
            string name = "kit" + consolePort;      // Mono's registry keeps key names in lower case
            // Registered for cleanup before the target is added, so the registry entry is removed
            // even if an assert fails.
            mCleanUp.Add(new RegistryTarget(name));
            Probe sender = Client("Sender");

            sender.RegisterTarget(new Target(name, "Console", "", "127.0.0.1", false, consolePort));
            // The add is confirmed with content "True", and the entry can then be read back
            // through Configuration.
            Assert.Equal("True", sender.WaitForServerMessage(GameTalkMessage.ClientServerMessages.RegisteredTargetAddResponse).GetContent(0));
            Assert.Equal(consolePort, Configuration.Instance.GetRegisteredTarget(name, 0).Port);
            sender.RequestRegisteredTargets();
            // The registered-targets list gives the platform followed by a colon for this name.
            Assert.Equal("Console:", sender.WaitForServerMessage(GameTalkMessage.ClientServerMessages.RegisteredTargetsResponse).GetContent(name));

            // This message is for a target that is not yet listening; once FakeConsole opens the
            // port, the router connects and delivers it with the original sender.
            sender.Send(name, Numbered(kChat, 1));
            sender.Barrier();
            using (FakeConsole console = new FakeConsole(consolePort))
            {
                GameTalkMessage message = console.Read(kChat);
                Assert.Equal("1", message.GetContent("n"));
                Assert.Equal("Sender", message.Sender);
            }

            // A server started later connects the targets found in the registry.
            mServer.Stop();
            mServer.Start();
            using (FakeConsole console = new FakeConsole(consolePort))
            {
                Assert.True(console.Accepted);
            }
        }

        [Fact]
        public void TargetStoredWhileTheServerRunsIsConnectedAndDroppedOnceRemoved()
        {
            int consolePort = FreePort();
            string name = "kit" + consolePort;
            RegistryTarget stored = new RegistryTarget(name);
            mCleanUp.Add(stored);

            // as the monitor's Target Manager stores it
            Assert.True(Configuration.Instance.AddOrUpdateRegisteredTarget(new Target(name, "Console", "", "127.0.0.1", false, consolePort)));
            using (FakeConsole console = new FakeConsole(consolePort))
            {
                Assert.True(console.Accepted);
                // Removing the entry makes the router close the connection. The later cleanup
                // Dispose finds no subkey and does nothing.
                stored.Dispose();
                Assert.True(console.Closed());
            }
        }

        [Fact]
        public void NamedPipesCarryConnectionAndTrafficLines()
        {
            // The pipe readers connect before the client does, so its connection lines are caught.
            using (PipeReader connections = new PipeReader(NamedPipes.kGameTalkConnections))
            using (PipeReader traffic = new PipeReader(NamedPipes.kGameTalkTraffic))
            {
                Probe piper = Client("Piper", kChat);

                Assert.StartsWith("Connection: 127.0.0.1:", connections.ReadLine(l => l.StartsWith("Connection:")));
                Assert.EndsWith(":Piper:PC:2.8.0.0", connections.ReadLine(l => l.StartsWith("TargetName:")));
                // traffic is dropped while the logger has not yet taken the viewer's pipe
                piper.Send("Piper", Numbered(kChat, 1));
                Assert.StartsWith("MessageReceived: Piper:Piper:Chat:", traffic.ReadLine(l => l.Contains(":Piper:Chat:")));
                Assert.StartsWith("MessageSent: Piper:Piper:Chat:", traffic.ReadLine(l => l.StartsWith("MessageSent: Piper:Piper:Chat")));

                // lines logged while earlier ones are being written to the pipe are not lost
                for (int i = 0; i < 20000; i++)
                    ServerEventManager.LoggingSend(this, new LoggingEventArgs(LoggingEventType.LogConnection, "127.0.0.1:" + i));
                for (int i = 0; i < 20000; i++)
                    Assert.Equal("Connection: 127.0.0.1:" + i, connections.ReadLine(l => l.StartsWith("Connection: 127.0.0.1:")));
            }
        }

        [Fact]
        public void LoggingLevelDecidesTheTrafficLines()
        {
            // The folder is named after this test's port, so runs on different ports do not share
            // it.
            string folder = Path.Combine(Path.GetTempPath(), "RouterTests" + mPort) + Path.DirectorySeparatorChar;
            using (FileLogger logger = new FileLogger(folder))
            {
                Probe probe = Client("Logged", kChat);
                foreach (LoggingLevel level in new[] { LoggingLevel.NO_LOGGING, LoggingLevel.NO_MESSAGE_LOGGING, LoggingLevel.FULL_LOGGING })
                {
                    Configuration.Instance.SetLoggingLevel(level);
                    // Each message's n is the level's number, so the logged (n) shows which level
                    // wrote the line.
                    probe.Send("Logged", Numbered(kChat, (int)level));
                    probe.Barrier();
                }
            }
            // Read only after the logger is disposed, keeping just this client's Chat traffic
            // lines.
            string[] chatLines = File.ReadAllLines(Path.Combine(folder, "GameTalkServerTraffic2.txt")).Where(l => l.Contains("Logged:Logged:Chat:")).ToArray();

            // Only the FULL_LOGGING message is there, received and sent, with its keys parsed.
            Assert.Equal(new[] { "MessageReceived: Logged:Logged:Chat: [(n) (4)]", "MessageSent: Logged:Logged:Chat: [(n) (4)]" }, chatLines);
            Assert.Contains("TargetName: ", File.ReadAllText(Path.Combine(folder, "GameTalkServerConnections.txt")));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void FileLoggerSwapsTheFullTrafficFileWithTheMonitor()
        {
            string folder = Path.Combine(Path.GetTempPath(), "RouterSwap" + mPort) + Path.DirectorySeparatorChar;
            Configuration.Instance.SetLimitOnLogFileSize(true);
            using (FileLogger logger = new FileLogger(folder))
            {
                // A low limit, so a few lines fill the traffic file.
                logger.mMaxTrafficFileSize = 300;
                // What the monitor's FileIOReader does when the server asks for a swap.
                Task monitor = Task.Run(() =>
                {
                    // Marker files form the handshake: the server creates WaitForMonitorToDelete,
                    // the monitor deletes it and creates WaitForServerToDelete, and the server
                    // deletes that one.
                    Assert.True(Eventually(() => File.Exists(folder + "WaitForMonitorToDelete.txt")));
                    File.Delete(folder + "WaitForMonitorToDelete.txt");
                    File.Create(folder + "WaitForServerToDelete.txt").Close();
                    Assert.True(Eventually(() => !File.Exists(folder + "WaitForServerToDelete.txt")));
                });
                // Logs at most ten lines, stopping early once the handshake is over.
                for (int i = 0; (i < 10) && !monitor.IsCompleted; i++)
                    ServerEventManager.LoggingSend(this, new LoggingEventArgs(LoggingEventType.LogMessageSent, "A:B:Chat: Number of keys: 1 Full Message Bytes: 40"));
                Assert.True(monitor.Wait(5000));
            }

            // The full file ends up as Traffic1, over the limit, and Traffic2 starts again below
            // it.
            Assert.True(new FileInfo(Path.Combine(folder, "GameTalkServerTraffic1.txt")).Length > 300);
            Assert.True(new FileInfo(Path.Combine(folder, "GameTalkServerTraffic2.txt")).Length < 300);
            Directory.Delete(folder, true);
        }

        #region Helpers

        private Probe Client(string name, params string[] channels)
        {
            // Every client is added to mCleanUp so Dispose shuts it down.
            Probe probe = new Probe(name, mPort, channels);
            mCleanUp.Add(probe);
            return probe;
        }

        private static GameTalkMessage Numbered(string channel, int n)
        {
            GameTalkMessage message = new GameTalkMessage(channel);
            message.AddKeyContent("n", n.ToString());
            return message;
        }

        /// <summary>
        /// Polls up to 500 times at 10 ms, about five seconds, and returns false if the condition
        /// never held.
        /// </summary>
        private static bool Eventually(Func<bool> condition)
        {
            for (int i = 0; i < 500; i++)
            {
                if (condition())
                    return true;
                Thread.Sleep(10);
            }
            return false;
        }

        /// <summary>
        /// Steps through 19200-19299 from the shared counter and takes the first port a listener on
        /// all addresses can open; it gives up after 100 tries. Example: a counter at 41 becomes 42
        /// and yields 19242.
        /// </summary>
        private static int FreePort()
        {
            for (int i = 0; i < 100; i++)
            {
                int port = 19200 + (Interlocked.Increment(ref sNextPort) % 100);
                try
                {
                    TcpListener listener = new TcpListener(IPAddress.Any, port);
                    listener.Start();
                    listener.Stop();
                    return port;
                }
                catch (SocketException) { }
            }
            throw new InvalidOperationException("no free port in 19200-19299");
        }

        /// <summary>
        /// A client of the server on a given port that records what it gets on its channels and
        /// on "Server Message".
        /// </summary>
        private class Probe : GameTalkInstance, IDisposable
        {
            private readonly List<GameTalkMessage> mReceived = new List<GameTalkMessage>();

            public Probe(string name, int port, string[] channels, bool barrier = true)
            {
                // The base class's config field is reachable here. Auto-install is turned off, and
                // the address and port are set before Initialize, so the client connects to this
                // test's server.
                mGameTalkConfig.AutoInstallGameTalkServer = false;
                IPAddress = "127.0.0.1";
                Port = port;
                Initialize(name);
                // Server Message is always added, for Barrier and the server's notices.
                foreach (string channel in channels.Concat(new[] { GameTalkMessage.sServerMessageID }))
                    Listen(channel);
                // Only the probe for a target that is still being buffered skips the Barrier.
                if (barrier)
                    Barrier();
            }

            public void Listen(string channel)
            {
                // The handler names its channel so each is a delegate of its own to GameTalkInstance.
                RegisterMessageHandler(message => Record(channel, message), channel);
            }

            private void Record(string channel, GameTalkMessage message)
            {
                // Handlers and the test use the list at the same time, hence the lock.
                lock (mReceived)
                    mReceived.Add(message);
            }

            public List<GameTalkMessage> Received()
            {
                // Returns a copy made under the lock, so callers can enumerate it without holding
                // the lock.
                lock (mReceived)
                    return mReceived.ToList();
            }

            public List<GameTalkMessage> On(string channel)
            {
                return Received().Where(m => m.ChannelId == channel).ToList();
            }

            public string Numbers(string channel)
            {
                return string.Join(" ", On(channel).Select(m => m.GetContent("n")));
            }

            public GameTalkMessage WaitFor(Func<GameTalkMessage, bool> condition)
            {
                GameTalkMessage found = null;
                // found is set inside the lambda; the failure text names the probe.
                Assert.True(Eventually(() => null != (found = Received().FirstOrDefault(condition))), TargetName + " got no such message");
                return found;
            }

            public List<GameTalkMessage> ServerMessages(GameTalkMessage.ClientServerMessages kind)
            {
                // Server messages are told apart by the name of their first key.
                return On(GameTalkMessage.sServerMessageID).Where(m => m.GetKey(0) == kind.ToString()).ToList();
            }

            public GameTalkMessage WaitForServerMessage(GameTalkMessage.ClientServerMessages kind)
            {
                return WaitFor(m => (m.ChannelId == GameTalkMessage.sServerMessageID) && (m.GetKey(0) == kind.ToString()));
            }

            /// <summary>
            /// Returns once the server answered a version request, so it has handled every packet
            /// this client sent before.
            /// </summary>
            public void Barrier()
            {
                // Responses are counted before asking, so an answer to an earlier request cannot
                // end the wait.
                int before = ServerMessages(GameTalkMessage.ClientServerMessages.VersionResponse).Count;
                RequestServerVersion();
                Assert.True(Eventually(() => ServerMessages(GameTalkMessage.ClientServerMessages.VersionResponse).Count > before));
            }

            public void Dispose()
            {
                try
                {
                    Shutdown();
                }
                catch (ObjectDisposedException)
                {
                    // The client's Close can race its own reader, which closes the socket once the
                    // server has ended the connection.
                }
            }
        }

        /// <summary>
        /// A client written from the wire format, for packets GameTalkInstance does not expose.
        /// </summary>
        private class RawClient : IDisposable
        {
            private readonly TcpClient mTcpClient;

            public RawClient(int port)
            {
                mTcpClient = new TcpClient("127.0.0.1", port);
                // Reads fail after five seconds instead of blocking the test.
                mTcpClient.ReceiveTimeout = 5000;
            }

            /// <summary>
            /// [total size][length][target or keyword][length][value]; no value part when value is null.
            /// </summary>
            public void Send(string target, byte[] value)
            {
                byte[] targetBytes = Encoding.ASCII.GetBytes(target);
                MemoryStream stream = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(stream);
                // The total covers the whole frame, including itself: "shutdown" with no value
                // gives 8 + 8 = 16, and "initialize" with "Receiver" gives 8 + 10 + 4 + 8 = 30.
                writer.Write(8 + targetBytes.Length + ((null == value) ? 0 : 4 + value.Length));
                writer.Write(targetBytes.Length);
                writer.Write(targetBytes);
                if (null != value)
                {
                    writer.Write(value.Length);
                    writer.Write(value);
                }
                mTcpClient.GetStream().Write(stream.ToArray(), 0, (int)stream.Length);
            }

            public GameTalkMessage Read()
            {
                BinaryReader reader = new BinaryReader(mTcpClient.GetStream());
                // An incoming packet is read as a length followed by that many message bytes.
                return new GameTalkMessage(reader.ReadBytes(reader.ReadInt32()));
            }

            public void Command(GameTalkMessage.ClientServerMessages command, string content)
            {
                // A command is a message on the client channel whose key names the command, sent
                // to the server's ID.
                GameTalkMessage message = new GameTalkMessage(GameTalkMessage.sClientMessageID);
                message.AddKeyContent(command.ToString(), content);
                Send(GameTalkMessage.sGameTalkServerID, message.GetBuffer());
            }

            /// <summary>
            /// Returns once the server answered a version request (needs the "Server Message" filter).
            /// </summary>
            public void Barrier()
            {
                // Everything read before the version response is discarded.
                Command(GameTalkMessage.ClientServerMessages.VersionRequest, "");
                GameTalkMessage message;
                do
                    message = Read();
                while ((message.ChannelId != GameTalkMessage.sServerMessageID) || (message.GetKey(0) != GameTalkMessage.ClientServerMessages.VersionResponse.ToString()));
            }

            /// <summary>
            /// The channels of the messages read up to one on the given channel, server notices left out.
            /// </summary>
            public List<string> ReadUntil(string channel)
            {
                List<string> channels = new List<string>();
                do
                {
                    // Server notices are skipped; the loop ends once the last kept channel equals
                    // the one asked for.
                    string read = Read().ChannelId;
                    if (read != GameTalkMessage.sServerMessageID)
                        channels.Add(read);
                }
                while (channels.LastOrDefault() != channel);
                return channels;
            }

            public void Dispose()
            {
                mTcpClient.Close();
            }
        }

        /// <summary>
        /// A console the server connects to as a registered target.
        /// </summary>
        private class FakeConsole : IDisposable
        {
            private readonly TcpListener mListener;
            private readonly Socket mSocket;

            public FakeConsole(int port)
            {
                // Listens on loopback only, where the registered target's address points.
                mListener = new TcpListener(IPAddress.Loopback, port);
                mListener.Start();
                // Waits up to five seconds for the router to connect; on timeout mSocket stays
                // null and Accepted is false.
                Task<Socket> accept = mListener.AcceptSocketAsync();
                if (accept.Wait(5000))
                    mSocket = accept.Result;
            }

            public bool Accepted
            {
                get { return null != mSocket; }
            }

            public GameTalkMessage Read(string channel)
            {
                Assert.True(Accepted);
                mSocket.ReceiveTimeout = 5000;
                // Reads length-prefixed messages until one arrives on the given channel.
                BinaryReader reader = new BinaryReader(new NetworkStream(mSocket));
                GameTalkMessage message;
                do
                    message = new GameTalkMessage(reader.ReadBytes(reader.ReadInt32()));
                while (message.ChannelId != channel);
                return message;
            }

            public bool Closed()
            {
                mSocket.ReceiveTimeout = 5000;
                byte[] buffer = new byte[4096];
                // Receive returns 0 once the router closes the connection; a timeout throws
                // instead, so Closed only ever returns true.
                while (mSocket.Receive(buffer) > 0) { }
                return true;
            }

            public void Dispose()
            {
                if (null != mSocket)
                    mSocket.Close();
                mListener.Stop();
            }
        }

        private class PipeReader : IDisposable
        {
            private readonly NamedPipeClientStream mPipe;
            private readonly StreamReader mReader;

            public PipeReader(string name)
            {
                mPipe = new NamedPipeClientStream(".", name, PipeDirection.InOut);
                // Waits up to five seconds for the pipe's server end.
                mPipe.Connect(5000);
                mReader = new StreamReader(mPipe);
            }

            public string ReadLine(Func<string, bool> condition)
            {
                // Reads on a task so the wait can time out; lines that do not match are discarded,
                // and null at the end of the pipe stops the read.
                Task<string> read = Task.Run(() =>
                {
                    string line;
                    while ((null != (line = mReader.ReadLine())) && !condition(line)) { }
                    return line;
                });
                Assert.True(read.Wait(5000), "no such line on the pipe");
                return read.Result;
            }

            public void Dispose()
            {
                mPipe.Dispose();
            }
        }

        /// <summary>
        /// Takes a registered target out of the registry again.
        /// </summary>
        private class RegistryTarget : IDisposable
        {
            private readonly string mName;

            public RegistryTarget(string name)
            {
                mName = name;
            }

            public void Dispose()
            {
                // Opens the router's registry key for writing. The false argument lets a second
                // Dispose, or a name never stored, pass without throwing.
                using (Microsoft.Win32.RegistryKey key = RegistrySettings.RegistryKeyArea.OpenSubKey(@"Software\PririTia Inc.\GameTalkServer\", true))
                {
                    if (null != key)
                        key.DeleteSubKeyTree(mName, false);
                }
            }
        }

        #endregion
    }
}
