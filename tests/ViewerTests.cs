/*
 * Tests the GameTalk monitor form, its file and named-pipe log readers, and the target manager.
 * Form tests build the viewer without running its constructor, fill only the private lists its
 * parsers use, call private handlers by name through reflection, and read list-view rows back as
 * string arrays. File-reader tests write the server's log files in the common application data
 * folder and put back any earlier bytes. The named-pipe test starts the server program as its own
 * process, with a temporary HOME and a free port, and watches the reader's callbacks across a
 * restart. The tests touch shared state: the registry settings, that log folder and the
 * TargetManager.Instance singleton.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DRASANEX.GameTalkMessages;
using DRASANEX.GameTalkViewer;
using Xunit;
using Viewer = DRASANEX.GameTalkViewer.GameTalkViewer;

namespace GameTalk.Tests
{
    /// <summary>
    /// The monitor (010). The list views need an X display (Xvfb under .ci/run).
    /// </summary>
    public class ViewerTests
    {
        /// <summary>
        /// Every reflection lookup uses this, so only non-public instance members are found; for
        /// any other name GetField or GetMethod returns null and the helper throws
        /// NullReferenceException.
        /// </summary>
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// The form without its constructor (which stores settings and starts a log reader), given
        /// only the lists its log parsers fill.
        /// </summary>
        private static Viewer NewViewer()
        {
            // No constructor or field initializer runs, so every field not set below stays null,
            // false or zero, and a handler that reads another field fails.
            Viewer viewer = (Viewer)FormatterServices.GetUninitializedObject(typeof(Viewer));
            // Keeps the finalizer of the Form base class from running on an object whose
            // constructor never ran.
            GC.SuppressFinalize(viewer);
            Set(viewer, "mListViewConnections", new ListView());
            Set(viewer, "mListViewMessages", new ListView());
            Set(viewer, "mListViewItems", new List<ListViewItem>());
            Set(viewer, "mReceivedChannels", new List<string>());
            Set(viewer, "mChannelsToIgnore", new List<string>());
            Set(viewer, "mServerIsAtLeast2_8_0", true);
            return viewer;
        }

        private static void Set(object target, string field, object value)
        {
            // Set and Get search only the Viewer type itself, so private fields declared on its
            // base classes cannot be reached this way.
            typeof(Viewer).GetField(field, Private).SetValue(target, value);
        }

        private static object Get(object target, string field)
        {
            return typeof(Viewer).GetField(field, Private).GetValue(target);
        }

        private static object Call(object target, string method, params object[] args)
        {
            // The overload is chosen from the arguments' runtime types, so no argument may be
            // null. The default binder also accepts parameters that are base types of those
            // arguments, such as an event handler's object sender.
            Type[] types = Array.ConvertAll(args, a => a.GetType());
            return typeof(Viewer).GetMethod(method, Private, null, types, null).Invoke(target, args);
        }

        private static string[] Row(ListViewItem item)
        {
            // SubItems starts with the item itself, so the first cell is the item's Text, followed
            // by its sub-items in column order.
            List<string> cells = new List<string>();
            foreach (ListViewItem.ListViewSubItem subItem in item.SubItems)
                cells.Add(subItem.Text);
            return cells.ToArray();
        }

        [Fact]
        public void ConnectionLines_ListClientsWithNamesAndDropDisconnected()
        {
            Viewer viewer = NewViewer();
            ListView connections = (ListView)Get(viewer, "mListViewConnections");

            // The second TargetName line gives only an address and a name. The asserts show that
            // its platform and version columns keep their placeholder text, while the first line
            // fills all four columns.
            Call(viewer, "ProcessConnections", "Connection: 127.0.0.1:50001\r\nConnection: 127.0.0.1:50002\r\n" +
                                               "TargetName: 127.0.0.1:50001:Game.PC:pc:2.8.0.0\r\nTargetName: 127.0.0.1:50002:Tool\r\n");
            Assert.Equal(new[] { "127.0.0.1:50001", "Game.PC", "pc", "2.8.0.0" }, Row(connections.Items[0]));
            Assert.Equal(new[] { "127.0.0.1:50002", "Tool", "<platform>", "<version>" }, Row(connections.Items[1]));

            // A disconnection followed by another line in the same batch.
            Call(viewer, "ProcessConnections", "Disconnection: 127.0.0.1:50002\r\nConnection: 127.0.0.1:50003\r\n");
            // After 50002 is dropped, 50003 is listed second, so rows stay in arrival order and a
            // removal leaves no gap.
            Assert.Equal(new[] { "127.0.0.1:50001", "127.0.0.1:50003" }, new[] { connections.Items[0].Text, connections.Items[1].Text });
            Assert.Equal(2, connections.Items.Count);
        }

        [Fact]
        public void TrafficLines_ShowDirectionSenderTargetChannelMessage_AndFilteredChannelsHide()
        {
            Viewer viewer = NewViewer();
            ListView messages = (ListView)Get(viewer, "mListViewMessages");

            // The first message, "Score: 42", contains a colon, and the assert shows it survives
            // whole as the fifth cell. The PING line has an empty message and gives only four
            // cells. The Comment line adds no row.
            Call(viewer, "ProcessTraffic", "MessageReceived: Game.PC:Tool:Chat.Lobby:Score: 42\n" +
                                           "MessageSent: GameTalkServer:Game.PC:PING:\nComment: not traffic\n");
            Assert.Equal(2, messages.Items.Count);
            Assert.Equal(new[] { "Received", "Game.PC", "Tool", "Chat.Lobby", "Score: 42" }, Row(messages.Items[0]));
            Assert.Equal(new[] { "Sent", "GameTalkServer", "Game.PC", "PING" }, Row(messages.Items[1]));

            // Ticking a channel in Filter Channels hides its rows; unticking brings them back.
            MenuItem lobby = new MenuItem("Chat.Lobby");
            // The handler is called twice with the same menu item. The first call hides the
            // channel and the second shows it again.
            Call(viewer, "UpdateFilteredChannels", lobby, EventArgs.Empty);
            // Column 3 holds the channel, so only the PING row is left.
            Assert.Equal(new[] { "PING" }, new[] { messages.Items[0].SubItems[3].Text });
            Assert.Equal(1, messages.Items.Count);
            Call(viewer, "UpdateFilteredChannels", lobby, EventArgs.Empty);
            Assert.Equal(2, messages.Items.Count);

            // A filter change keeps the newest 100 rows, as a batch does.
            for (int batch = 0; batch < 2; batch++)
            {
                // Each batch adds 75 rows on channel Score, with the message set to the counter:
                // 0–74, then 75–149.
                StringBuilder lines = new StringBuilder();
                for (int i = batch * 75; i < batch * 75 + 75; i++)
                    lines.Append("MessageReceived: Game.PC:Tool:Score:" + i + "\n");
                Call(viewer, "ProcessTraffic", lines.ToString());
            }
            // With 2 earlier rows plus 150 new ones, 152 lines are held. Rebuilding on a filter
            // change keeps the newest 100, so the first row shows message 50 and the last shows
            // message 149.
            Call(viewer, "UpdateFilteredChannels", lobby, EventArgs.Empty);
            Assert.Equal(new[] { "50", "149" }, new[] { messages.Items[0].SubItems[4].Text, messages.Items[99].SubItems[4].Text });

            // Clear Logs empties the list for good: a filter change brings no row back.
            Set(viewer, "mListViewMiscellanwousLog", new ListView());
            // The handler picks its action by the button's text.
            Call(viewer, "ToolBar_ButtonClick", new ToolBar(), new ToolBarButtonClickEventArgs(new ToolBarButton("Clear Logs")));
            Call(viewer, "UpdateFilteredChannels", lobby, EventArgs.Empty);
            Assert.Empty(messages.Items);
        }

        [Fact]
        public void FileReader_ARefreshRateTurnsItsTimerBackOn_AndItSeesTheServerRestartItsLogs()
        {
            int noClients = 0;
            // The fifth callback counts its calls. Interlocked is used because the reader calls
            // back from its own timer thread, not the test thread.
            FileIOReader reader = new FileIOReader(null, () => { }, () => { }, () => false, clear => Interlocked.Increment(ref noClients),
                                                   bytes => { }, bytes => { }, bytes => false);
            // The private timer is read so the test can check whether SetTimer switched it on or
            // off.
            System.Timers.Timer timer = (System.Timers.Timer)typeof(FileIOReader).GetField("mTimer", Private).GetValue(reader);
            Viewer viewer = NewViewer();
            MenuItem fast = new MenuItem("Fast"), never = new MenuItem("Never");
            // The asserts show that the item "Never" stops the timer and "Fast" starts it again.
            Set(viewer, "_ContextMenuRefreshRate", new ContextMenu(new[] { fast, never }));
            Set(viewer, "mFileIOReader", reader);

            Call(viewer, "SetTimer", never);
            Assert.False(timer.Enabled);
            Call(viewer, "SetTimer", fast);
            Assert.True(timer.Enabled);

            // The server deletes its misc file when it starts: the reader goes back to the start.
            Call(viewer, "SetTimer", never);
            // Gives callbacks already under way time to finish before the counter is zeroed.
            Thread.Sleep(300);
            string misc = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GameTalkServer", "GameTalkServer.txt");
            // The server's own misc log is kept as bytes, so it can be written back afterwards; it
            // stays null if no such file exists.
            byte[] old = File.Exists(misc) ? File.ReadAllBytes(misc) : null;
            noClients = 0;
            // Writing the file first makes sure a file exists to be deleted.
            File.WriteAllText(misc, "");
            File.Delete(misc);
            // WaitFor polls for up to about 15 s for the reader to report the deletion through the
            // counter.
            Assert.True(WaitFor(() => noClients > 0));
            if (null != old)
                File.WriteAllBytes(misc, old);
        }

        [Fact]
        public void FileReader_ReadsARecreatedShorterFileAgain_AndGivesUpOnASwapTheServerLeaves()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GameTalkServer");
            // The tests use these files by index: 0 is the misc log, 1 the connections log, 2 the
            // traffic log and 3 the swap marker.
            string[] files = { "GameTalkServer.txt", "GameTalkServerConnections.txt", "GameTalkServerTraffic2.txt", "WaitForMonitorToDelete.txt", "WaitForServerToDelete.txt" };
            Dictionary<string, byte[]> old = new Dictionary<string, byte[]>();
            foreach (string file in files)
                if (File.Exists(Path.Combine(folder, file)))
                    old[file] = File.ReadAllBytes(Path.Combine(folder, file));
            StringBuilder connections = new StringBuilder();
            FileIOReader reader = new FileIOReader(null, () => { }, () => { }, () => false, clear => { },
                                                   bytes => { }, bytes => connections.Append(Encoding.ASCII.GetString(bytes)), bytes => false);
            try
            {
                // With the timer off, reads happen only on the explicit ProcessFileContent calls
                // below.
                reader.TimerEnabled = false;
                File.WriteAllText(Path.Combine(folder, files[0]), "");
                File.WriteAllText(Path.Combine(folder, files[2]), "");
                // Two lines of 29 bytes each give 58 bytes, all read by the next call.
                File.WriteAllText(Path.Combine(folder, files[1]), "Connection: 127.0.0.1:50001\r\nConnection: 127.0.0.1:50002\r\n");
                reader.ProcessFileContent();
                // The new content is only 29 bytes, shorter than the 58 already read. The assert
                // shows the reader starts from offset 0 again instead of waiting past offset 58.
                File.WriteAllText(Path.Combine(folder, files[1]), "Connection: 127.0.0.1:50003\r\n");
                connections.Clear();
                reader.ProcessFileContent();
                Assert.Equal("Connection: 127.0.0.1:50003\r\n", connections.ToString());

                // The server asks for a swap and never finishes it: the reader waits a bounded time.
                File.WriteAllText(Path.Combine(folder, files[3]), "");
                // The private check runs on a task, so a wait with no end shows up as Wait
                // returning false after 10 s rather than a hung test.
                Assert.True(System.Threading.Tasks.Task.Run(() => typeof(FileIOReader).GetMethod("CheckForGameTalkServerFileSwap", Private).Invoke(reader, null)).Wait(10000));
            }
            finally
            {
                foreach (string file in files)
                {
                    // File.Delete does not throw for a missing file, so every name is cleared
                    // before its saved bytes, if any, are written back.
                    File.Delete(Path.Combine(folder, file));
                    if (old.ContainsKey(file))
                        File.WriteAllBytes(Path.Combine(folder, file), old[file]);
                }
            }
        }

        [Fact]
        public void TargetManager_LeavesAnEmptyNameAlone()
        {
            // An empty name is the settings key itself: Add would overwrite the server's Port, Remove delete it.
            object oldPort = RegistrySettings.GetValue("Port");
            Configuration.Instance.SetGameTalkServerPortNum(23000);
            try
            {
                TargetManager.Instance.Add("", "pc", "localhost", "", TargetManager.DEFAULT_PORT, false);
                TargetManager.Instance.Remove("");
                Assert.Equal(23000, Configuration.Instance.GetGameTalkServerPortNum());
            }
            finally
            {
                RegistrySettings.SetValue("Port", oldPort);
            }
        }

        [Fact]
        public void TargetManager_AddLookupUpdateRemove_AsTheDialogCallsIt()
        {
            // Mono's registry gives subkey names back in lower case.
            string name = "viewertest" + Guid.NewGuid().ToString("N").Substring(0, 8);
            TargetManager manager = TargetManager.Instance;
            try
            {
                // Initialize reloads the target list, as the dialog does when it opens.
                manager.Initialize();
                manager.Add(name, "pc", "localhost", "", TargetManager.DEFAULT_PORT, false);
                Assert.Contains(name, manager.TargetNames);
                Target stored = Configuration.Instance.GetRegisteredTarget(name, -1);
                Assert.Equal(new object[] { "pc", "localhost", TargetManager.DEFAULT_PORT },
                             new object[] { stored.Platform, stored.DnsName, stored.Port });

                // Lookup IP Address, then Update; the dialog reloads from the registry.
                string ipAddress = manager.GetIpAddress(name, "localhost", "pc");
                Assert.Equal("127.0.0.1", ipAddress);
                // The target was stored with an empty IP address, so no match is found until
                // Update stores the looked-up one.
                Assert.False(manager.ContainsTarget(name.ToLower(), ipAddress, TargetManager.DEFAULT_PORT));
                manager.Update(name, "pc", "localhost", ipAddress, TargetManager.DEFAULT_PORT, true);
                manager.Initialize();
                Assert.True(manager.ContainsTarget(name.ToLower(), ipAddress, TargetManager.DEFAULT_PORT));
                // The same name and address with another port do not match, so the port is part of
                // the check.
                Assert.False(manager.ContainsTarget(name.ToLower(), ipAddress, 4600));

                manager.Remove(name);
                manager.Initialize();
                Assert.DoesNotContain(name, manager.TargetNames);
                Assert.Null(Configuration.Instance.GetRegisteredTarget(name, -1));
                // Once the target is removed, a lookup with no DNS name gives null.
                Assert.Null(manager.GetIpAddress(name, "", "pc"));
            }
            finally
            {
                // Runs again in finally, so a failed assert does not leave the test target in the
                // registry.
                manager.Remove(name);
            }
        }

        private static bool WaitFor(Func<bool> condition)
        {
            // Polls up to 300 times with 50 ms sleeps, about 15 s, then checks once more so the
            // result reflects the final state.
            for (int i = 0; i < 300 && !condition(); i++)
                Thread.Sleep(50);
            return condition();
        }

        /// <summary>
        /// The server program in app mode, logging to named pipes, with a user registry of its own.
        /// Returns once it takes connections on the port (its logger is made before that).
        /// </summary>
        private static Process StartServer(string home, int port)
        {
            // Written under the temporary HOME, so the server reads these settings (named pipes
            // on, the given port) instead of the user's own registry.
            string settings = Path.Combine(home, ".mono/registry/CurrentUser/software/priritia inc./gametalkserver");
            Directory.CreateDirectory(settings);
            File.WriteAllText(Path.Combine(settings, "values.xml"),
                              "<values><value name=\"UseNamedPipes\" type=\"string\">True</value>" +
                              "<value name=\"Port\" type=\"int\">" + port + "</value></values>");

            // GameTalkServer.exe is expected in the same folder as the assembly that holds
            // NamedPipesReader.
            string bin = Path.GetDirectoryName(new Uri(typeof(NamedPipesReader).Assembly.CodeBase).LocalPath);
            // The path is quoted so that spaces in the folder name survive.
            ProcessStartInfo startInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(bin, "GameTalkServer.exe") + "\" -RunServerAsApp");
            startInfo.UseShellExecute = false;
            // Environment variables can only be changed with UseShellExecute set to false.
            startInfo.EnvironmentVariables["HOME"] = home;
            Process server = Process.Start(startInfo);
            Assert.True(WaitFor(() =>
            {
                // A refused connection throws SocketException, which counts as "not listening
                // yet".
                try { using (TcpClient client = new TcpClient("127.0.0.1", port)) return true; }
                catch (SocketException) { return false; }
            }));
            return server;
        }

        private static void Stop(Process server)
        {
            // Kill is only called while the process runs. WaitForExit gives it up to 5 s to end.
            if (!server.HasExited)
                server.Kill();
            server.WaitForExit(5000);
        }

        [Fact]
        public void NamedPipesReader_ReadsTheServersPipes_AndReconnectsAfterTheServerRestarts()
        {
            StringBuilder connections = new StringBuilder();
            StringBuilder misc = new StringBuilder();
            // The reader's threads append under the same lock, so each snapshot is consistent.
            Func<StringBuilder, string> read = sb => { lock (sb) return sb.ToString(); };
            // Split returns one more part than there are matches, so a text containing the phrase
            // once gives 1.
            Func<string, int> started = text => text.Split(new[] { "started as an application" }, StringSplitOptions.None).Length - 1;

            string home = Path.Combine(Path.GetTempPath(), "ViewerTests" + Guid.NewGuid().ToString("N"));
            // Binding port 0 lets the system choose a free port. The listener is stopped so the
            // server can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Process server = StartServer(home, port);
            NamedPipesReader reader = new NamedPipesReader(null,
                                                           text => { lock (misc) misc.Append(text); },
                                                           text => { lock (connections) connections.Append(text); },
                                                           text => false);
            try
            {
                // Exactly one start message means the reader is connected to the first server
                // instance.
                Assert.True(WaitFor(() => started(read(misc)) == 1));
                Assert.StartsWith("Comment: At ", read(misc));
                // While this client stays open, the server should log a Connection line on the
                // connections pipe.
                using (TcpClient client = new TcpClient("127.0.0.1", port))
                    Assert.True(WaitFor(() => read(connections).StartsWith("Connection: 127.0.0.1:")));

                // The server goes away and comes back; the reader finds it again.
                Stop(server);
                // Same HOME and port as before, so a second start message in the misc text shows
                // the reader found the new server.
                server = StartServer(home, port);
                Assert.True(WaitFor(() => started(read(misc)) == 2));
            }
            finally
            {
                // Stopping the reader first lets the final WaitFor check that its threads end once
                // the server is gone.
                reader.Active = false;
                Stop(server);
                Directory.Delete(home, true);
            }
            // Checked after cleanup, so the reader's threads must end even while the server is
            // stopped.
            Assert.True(WaitFor(() => !reader.ThreadsAlive));
        }
    }
}
