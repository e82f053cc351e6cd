/*
 * Makes sure a GameTalk server is up before a client connects: InstallServer returns early when a
 * server application is found, otherwise optionally copies the USB plug-in files into a Plugins
 * folder, starts the server either directly or as a Windows service through sc.exe, and then
 * probes the server's TCP port on the loopback address for up to ten seconds. InstallViewer starts
 * the viewer unless a process of that name is running. Both methods catch every exception, write
 * it to Trace and carry on.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

using DRASANEX.GameTalkMessages;

namespace DRASANEX.GameTalk
{
    /// <summary>
    /// Makes sure the GameTalk server (and the monitor) run on this machine before a client
    /// connects. The programs are taken from the folder of this assembly.
    /// </summary>
    public class Installer
    {
        #region Singleton

        /// <summary>
        /// The nested class's static field is built by the runtime on first use of Instance, which
        /// gives lazy, thread-safe creation without a lock.
        /// </summary>
        public static Installer Instance
        {
            get
            {
                return Nested.instance;
            }
        }

        private class Nested {
            internal static readonly Installer instance = new Installer();
        }

        #endregion

        private const string ServiceName                = "GameServer";
        /// <summary>
        /// Bounds both each sc.exe wait and the whole port-probing loop.
        /// </summary>
        private const int ServerStartTimeoutMs          = 10000;

        private string InstallFolder
        {
            get { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); }
        }

        private string ServerPath
        {
            get
            {
                string exe = Configuration.Instance.Use32BitGameTalkServer ? "GameTalkServer32bit.exe" : "GameTalkServer.exe";
                return Path.Combine(InstallFolder, exe);
            }
        }

        /// <summary>
        /// Starts the server unless a GameTalkServer process runs already: as an application, or
        /// as the service GameServer (created first from the exe that Use32BitGameTalkServer names;
        /// creating a service that is installed already fails harmlessly).
        /// Returns true when it started the server.
        /// </summary>
        public bool InstallServer(bool startServerAsApp, bool installUsbPlugin)
        {
            try
            {
                // A non-null result means a server application is running, so nothing is started
                // and false is returned.
                if (Configuration.Instance.GameTalkServerRunningAsApplication() != null)
                    return false;

                // Copied before the server starts so the plug-in files are already in place when
                // it runs.
                if (installUsbPlugin)
                    InstallUsbPlugin();

                if (startServerAsApp)
                {
                    StartProcess(ServerPath, Configuration.RunServerAsAppCommandLineArgs);
                }
                else
                {
                    // sc.exe needs the space after binPath=, and the quotes keep an install folder
                    // with spaces as one path.
                    RunServiceControl("create " + ServiceName + " binPath= \"" + ServerPath + "\"");
                    RunServiceControl("start " + ServiceName);
                }

                // True is returned once WaitForServer returns, which it also does when ten seconds
                // pass without a connection.
                WaitForServer();
                return true;
            }
            catch (Exception e)
            {
                // An exception after the server was started still ends in false.
                Trace.WriteLine("Exception: " + e.Message + Environment.NewLine + e.StackTrace);
            }
            return false;
        }

        /// <summary>
        /// Starts the monitor unless a GameTalkViewer process runs already.
        /// </summary>
        public void InstallViewer(bool installedServer, bool startServerAsApp)
        {
            try
            {
                foreach (Process process in Process.GetProcesses())
                    if (Configuration.GetProgramName(process) == "GameTalkViewer")
                        return;

                StartProcess(Path.Combine(InstallFolder, "GameTalkViewer.exe"),
                    startServerAsApp ? Configuration.RunServerAsAppCommandLineArgs : "");
            }
            catch (Exception e)
            {
                Trace.WriteLine("Exception: " + e.Message + Environment.NewLine + e.StackTrace);
            }
        }

        private void InstallUsbPlugin()
        {
            string pluginFolder = Path.Combine(InstallFolder, "Plugins");
            Directory.CreateDirectory(pluginFolder);
            // Overwriting replaces copies from an earlier install; a missing source file throws
            // into InstallServer's catch.
            foreach (string file in new string[] { "UsbPlugin.dll", "DRASANEX.USBSockets.dll" })
                File.Copy(Path.Combine(InstallFolder, file), Path.Combine(pluginFolder, file), true);
        }

        private static Process StartProcess(string fileName, string arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arguments);
            startInfo.UseShellExecute = false;
            return Process.Start(startInfo);
        }

        private static void RunServiceControl(string arguments)
        {
            Process sc = StartProcess("sc.exe", arguments);
            // Waits at most ten seconds and does not read sc.exe's exit code.
            sc.WaitForExit(ServerStartTimeoutMs);
        }

        /// <summary>
        /// Waits, bounded, until the server accepts on its port.
        /// </summary>
        private void WaitForServer()
        {
            int port = Configuration.Instance.GetGameTalkServerPortNum();
            // A negative port means none is configured, so the default from GameTalkConfig is
            // used.
            if (port < 0)
                port = new GameTalkInstance.GameTalkConfig().PortNum;

            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < ServerStartTimeoutMs)
            {
                try
                {
                    using (TcpClient probe = new TcpClient())
                    {
                        // Each try that fails waits 100 ms, so a server that starts listening
                        // after 1.3 s is reached on about the fourteenth try.
                        probe.Connect("127.0.0.1", port);
                        return;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}
