using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DRASANEX.GameTalk;
using DRASANEX.GameTalkMessages;
using DRASANEX.USBSockets.iOS;
using Xunit;

namespace GameTalk.Tests
{
    /// <summary>
    /// The USB plug-in in a server started from a folder with Plugins/, the iOS device and its
    /// usbmuxd played by stubs/iosdevice.py, the device's GameTalk peer by ConsoleStandIn.
    /// </summary>
    public class UsbTests : IDisposable
    {
        /// <summary>
        /// The test assembly's folder, from its CodeBase URI turned into a local path; server
        /// binaries, plug-ins and stubs are found relative to it.
        /// </summary>
        private static readonly string sBin = Path.GetDirectoryName(new Uri(typeof(UsbTests).Assembly.CodeBase).LocalPath);
        /// <summary>
        /// A random GUID in the name keeps test instances from sharing a folder; the tests create
        /// it and Dispose deletes it.
        /// </summary>
        private readonly string mDir = Path.Combine(Path.GetTempPath(), "usbtests-" + Guid.NewGuid().ToString("N"));
        private readonly List<Process> mProcesses = new List<Process>();

        /// <summary>
        /// Sets AutoInstallGameTalkServer to false before calling Initialize, so the flag is in
        /// place when Initialize runs; the explicit port points the client at the server started
        /// here.
        /// </summary>
        private class PortClient : GameTalkInstance
        {
            public PortClient(string name, int port)
            {
                mGameTalkConfig.AutoInstallGameTalkServer = false;
                Initialize(name, "127.0.0.1", port);
            }
        }

        private class Output
        {
            /// <summary>
            /// Doubles as the lock shared with the output handler in Start, which appends from
            /// another thread.
            /// </summary>
            public readonly StringBuilder mText = new StringBuilder();

            public bool Has(string text)
            {
                lock (mText)
                    return mText.ToString().Contains(text);
            }

            /// <summary>
            /// Polls every 100 ms for up to 100 checks, about ten seconds, and returns false
            /// instead of throwing so the caller's Assert reports the failure.
            /// </summary>
            public bool WaitFor(string text)
            {
                for (int i = 0; i < 100; i++)
                {
                    if (Has(text))
                        return true;
                    Thread.Sleep(100);
                }
                return false;
            }
        }

        public void Dispose()
        {
            foreach (Process process in mProcesses)
            {
                // Errors are swallowed, for example a process that has already exited; each gets
                // up to two seconds to exit.
                try { process.Kill(); process.WaitForExit(2000); } catch { }
            }
            try { Directory.Delete(mDir, true); } catch { }
        }

        private static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Environment values come as flat name/value pairs: ("HOME", path) sets HOME to path.
        /// Stdin is redirected so tests can type commands, and a null output drops the lines.
        /// </summary>
        private Process Start(string file, string arguments, Output output, params string[] environment)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments);
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.WorkingDirectory = mDir;
            for (int i = 0; i < environment.Length; i += 2)
                info.EnvironmentVariables[environment[i]] = environment[i + 1];
            Process process = Process.Start(info);
            mProcesses.Add(process);
            // The handler is attached before BeginOutputReadLine starts asynchronous reading, so
            // no early line is missed.
            process.OutputDataReceived += (s, e) => { if (output != null && e.Data != null) lock (output.mText) output.mText.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            return process;
        }

        /// <summary>
        /// The server program as installed: its folder holds Plugins/ with UsbPlugin; its port is
        /// set in the CurrentUser registry of a home of its own (-RunServerAsApp).
        /// </summary>
        private int StartServer(string usbmuxdAddress)
        {
            // Server executable and its two libraries go in the folder itself, the USB plug-in and
            // its socket library in Plugins beneath it.
            Directory.CreateDirectory(Path.Combine(mDir, "Plugins"));
            foreach (string file in new string[] { "GameTalkServer.exe", "DRASANEX.GameTalkMessages.dll", "DRASANEX.GameTalkRouter.dll" })
                File.Copy(Path.Combine(sBin, file), Path.Combine(mDir, file));
            foreach (string file in new string[] { "UsbPlugin.dll", "DRASANEX.USBSockets.dll" })
                File.Copy(Path.Combine(sBin, file), Path.Combine(mDir, "Plugins", file));

            int port = FreePort();
            string key = Path.Combine(mDir, "home", ".mono", "registry", "CurrentUser", "software", "priritia inc.", "gametalkserver");
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"), "<values><value name=\"Port\" type=\"int\">" + port + "</value></values>");

            // HOME points at the private home so the server reads that registry; the usbmuxd
            // address the test chose is passed in its environment.
            Start("mono", "GameTalkServer.exe -RunServerAsApp", null, "HOME", Path.Combine(mDir, "home"), "USBMUXD_SOCKET_ADDRESS", usbmuxdAddress);
            // Up to 100 connects 100 ms apart; the first success returns the port and the using
            // block closes that probe connection.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (TcpClient probe = new TcpClient("127.0.0.1", port))
                        return port;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new TimeoutException("server did not start");
        }

        [Fact]
        public void AttachedDeviceCarriesMessagesBothWaysAndDetachRemovesIt()
        {
            Directory.CreateDirectory(mDir);
            // A UNIX socket path inside the test folder; the stub is told to use the same address
            // as the server.
            string usbmuxd = "UNIX:" + Path.Combine(mDir, "usbmuxd");
            int consolePort = FreePort();
            Output console = new Output(), device = new Output();
            Process consoleProcess = Start("mono", "\"" + Path.Combine(sBin, "ConsoleStandIn.exe") + "\" " + consolePort + " Game.iOS", console);
            Process deviceProcess = Start("python3", "\"" + Path.Combine(sBin, "..", "stubs", "iosdevice.py") + "\" --socket " + usbmuxd + " --console 127.0.0.1:" + consolePort, device);
            // Waits for the stub's banner so its socket exists before the server's plug-in starts.
            Assert.True(device.WaitFor("usbmuxd stand-in on"));
            int port = StartServer(usbmuxd);

            Output notices = new Output();
            ManualResetEvent received = new ManualResetEvent(false);
            string content = null;
            PortClient client = new PortClient("Game.PC", port);
            try
            {
                // Server notices are logged as text so the detach notice can be matched later.
                client.RegisterMessageHandler(m => { lock (notices.mText) notices.mText.AppendLine(m.ToString()); }, GameTalkMessage.sServerMessageID);
                client.RegisterMessageHandler(m => { content = m.GetContent("Text") as string; received.Set(); }, "Fifa");

                deviceProcess.StandardInput.WriteLine("attach");
                Assert.True(console.WaitFor("Connected:"));

                // The device names itself through the console's first packets, soon after the
                // connection; the client sends until the console gets one.
                GameTalkMessage msg = new GameTalkMessage("Fifa");
                msg.AddKeyContent("ConsoleCommand", "reload", GameTalkMessage.Format.String);
                // Up to 50 sends 200 ms apart, stopping once the console reports a receipt from
                // Game.PC.
                for (int i = 0; (i < 50) && !console.Has("Received from Game.PC"); i++)
                {
                    Assert.True(client.Send("Game.iOS", msg));
                    Thread.Sleep(200);
                }
                Assert.True(console.WaitFor("Received from Game.PC: Fifa [(ConsoleCommand) (reload)]"));

                consoleProcess.StandardInput.WriteLine("Game.PC Fifa hello");
                Assert.True(received.WaitOne(10000));
                Assert.Equal("hello", content);

                deviceProcess.StandardInput.WriteLine("detach");
                // The detach should produce a DisconnectedTargetMessage naming Game.iOS.
                Assert.True(notices.WaitFor("(DisconnectedTargetMessage) ()] [(Game.iOS)"));
            }
            finally
            {
                // Only the client is shut down here; the processes are killed in Dispose.
                client.Shutdown();
            }
        }

        [Fact]
        public void ServerWithoutDeviceServiceServesTcpClients()
        {
            Directory.CreateDirectory(mDir);
            // Nothing creates this socket, so the plug-in has no device service to reach.
            int port = StartServer("UNIX:" + Path.Combine(mDir, "no-usbmuxd"));

            ManualResetEvent received = new ManualResetEvent(false);
            PortClient game = new PortClient("Game.PC", port), console = new PortClient("GametalkConsole", port);
            try
            {
                game.RegisterMessageHandler(m => received.Set(), "Fifa");
                GameTalkMessage msg = new GameTalkMessage("Fifa");
                msg.AddKeyContent("ConsoleCommand", "reload", GameTalkMessage.Format.String);
                // The game's channel filter reaches the server on its own connection, maybe
                // after the console's first message, so the console sends until one arrives.
                bool delivered = false;
                for (int i = 0; (i < 50) && !delivered; i++)
                {
                    Assert.True(console.Send("Game.PC", msg));
                    delivered = received.WaitOne(200);
                }
                Assert.True(delivered);
            }
            finally
            {
                console.Shutdown();
                game.Shutdown();
            }
        }

        [Fact]
        public unsafe void DeviceEventsReachTheHandlersOnlyForUsb()
        {
            List<string> events = new List<string>();
            using (Server server = new Server())
            {
                server.DeviceConnected += id => events.Add("add " + id);
                server.DeviceDisconnected += id => events.Add("remove " + id);

                // The explicit NUL ends the udid as a C string; fixed pins the array while the
                // pointer is in use.
                byte[] udid = Encoding.ASCII.GetBytes("00008030-001\0");
                fixed (byte* text = udid)
                {
                    idevice_event_t e = new idevice_event_t();
                    e.udid = (sbyte*)text;
                    e.conn_type = idevice_connection_type.CONNECTION_USBMUXD;
                    e.@event = idevice_event_type.IDEVICE_DEVICE_ADD;
                    server.OnDeviceEvent(&e, null);
                    e.@event = idevice_event_type.IDEVICE_DEVICE_REMOVE;
                    server.OnDeviceEvent(&e, null);
                    // A paired event and a network-connection add follow, and the assertion below
                    // expects neither to reach the handlers.
                    e.@event = idevice_event_type.IDEVICE_DEVICE_PAIRED;
                    server.OnDeviceEvent(&e, null);
                    e.conn_type = idevice_connection_type.CONNECTION_NETWORK;
                    e.@event = idevice_event_type.IDEVICE_DEVICE_ADD;
                    server.OnDeviceEvent(&e, null);
                }
            }
            // Only the USB add and remove are expected, in that order.
            Assert.Equal(new string[] { "add 00008030-001", "remove 00008030-001" }, events);
        }
    }
}
