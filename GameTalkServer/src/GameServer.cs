/*
 * Runs the GameTalk router either under the service control manager or, when the run-as-app
 * argument is present, in the foreground with registry settings under the current user. Both paths
 * meet in StartServer, which starts the TCP router, records version and port in the configuration,
 * starts plug-ins found beside the program and may watch network availability. StopServer undoes
 * this and sets mStopped, the event the foreground Main waits on. A lost network ends either mode:
 * directly in app mode, and through the service's Stop otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using DRASANEX.GameTalkMessages;
using DRASANEX.GameTalkRouter;

namespace DRASANEX.GameTalkServer
{
    /// <summary>
    /// The GameTalk server: runs the router as the service GameServer, or with -RunServerAsApp as
    /// an application in this process until it is ended.
    /// </summary>
    public class GameServer : ServiceBase
    {
        public const string GameServerServiceName = "GameServer";

        private TcpServer mTcpServer;
        private List<IGameTalkService> mPlugins = new List<IGameTalkService>();
        /// <summary>
        /// Manual-reset, so once StopServer sets it, Main's WaitOne returns and stays released;
        /// StartServer resets it so a later start waits again.
        /// </summary>
        private ManualResetEvent mStopped = new ManualResetEvent(false);

        public GameServer()
        {
            ServiceName = GameServerServiceName;
            CanStop = true;
        }

        public static void Main(string[] args)
        {
            if (Array.IndexOf(args, Configuration.RunServerAsAppCommandLineArgs) >= 0)
            {
                // Done before StartServer, whose configuration writes and RunningAsApp checks all
                // come after it.
                RegistrySettings.SetRegistryKeyAreaToCurrentUser();

                GameServer server = new GameServer();
                server.StartServer();
                // Blocks the main thread until StopServer sets mStopped, for example after the
                // network is lost; without it Main would return right after startup and end the
                // process.
                server.mStopped.WaitOne();
            }
            else
            {
                ServiceBase.Run(new GameServer());
            }
        }

        protected override void OnStart(string[] args)
        {
            StartServer();
        }

        protected override void OnStop()
        {
            StopServer();
        }

        private void StartServer()
        {
            mStopped.Reset();

            mTcpServer = new TcpServer();
            mTcpServer.Start();

            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // Records the assembly's four-part version together with whether it runs as an
            // application; the port is taken from the router after it has started.
            Configuration.Instance.SetInstalledGameTalkVersion(version, RegistrySettings.RunningAsApp());
            Configuration.Instance.SetGameTalkServerPortNum(mTcpServer.Port);

            // The router itself logs its address and port when it starts.
            Log(LoggingEventType.LogComment, "GameTalk Server " + version + " started"
                + (RegistrySettings.RunningAsApp() ? " as an application" : " as the service " + ServiceName));

            // Plug-ins start after the router because each one receives delegates bound to this
            // mTcpServer instance.
            StartPlugins();

            if (Configuration.Instance.CheckNetworkConnectivity())
                NetworkChange.NetworkAvailabilityChanged += NetworkAvailabilityChanged;
        }

        private void StopServer()
        {
            // Removing a handler that was never added has no effect, so this is correct whether or
            // not connectivity checking subscribed it.
            NetworkChange.NetworkAvailabilityChanged -= NetworkAvailabilityChanged;

            // The null check means a repeated StopServer only sets mStopped again.
            if (mTcpServer != null)
            {
                Log(LoggingEventType.LogComment, "GameTalk Server stopped");
                mTcpServer.Stop();
                mTcpServer = null;
            }
            mStopped.Set();
        }

        /// <summary>
        /// Starts every IGameTalkService found in the assemblies of Plugins/ beside this program,
        /// handing it the delegates that add and list the router's listeners.
        /// </summary>
        private void StartPlugins()
        {
            string pluginFolder = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Plugins");
            if (!Directory.Exists(pluginFolder))
                return;

            foreach (string file in Directory.GetFiles(pluginFolder, "*.dll"))
            {
                // The try covers one file at a time, so an assembly that fails to load, or whose
                // plug-in throws, is logged and the remaining files are still tried; types after
                // the failing one in the same file are skipped.
                try
                {
                    foreach (Type type in Assembly.LoadFrom(file).GetTypes())
                    {
                        // Only concrete classes implementing IGameTalkService are created;
                        // CreateInstance needs a public parameterless constructor, and otherwise
                        // its exception lands in the catch below.
                        if (!type.IsClass || type.IsAbstract || !typeof(IGameTalkService).IsAssignableFrom(type))
                            continue;

                        IGameTalkService plugin = (IGameTalkService)Activator.CreateInstance(type);
                        plugin.RegisterAddListenerDelegate(mTcpServer.AddListener);
                        plugin.RegisterGetAllListenersDelegate(mTcpServer.GetAllListeners);
                        plugin.Start();
                        mPlugins.Add(plugin);
                        Log(LoggingEventType.LogComment, "Plug-in started: " + type.FullName);
                    }
                }
                catch (Exception e)
                {
                    Log(LoggingEventType.LogComment, "Plug-in " + Path.GetFileName(file) + " not started: " + e.Message);
                }
            }
        }

        private void NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            // Only the loss of the network acts; regaining it is ignored.
            if (e.IsAvailable)
                return;

            Log(LoggingEventType.LogComment, "Network lost, shutting down");
            if (RegistrySettings.RunningAsApp())
            {
                StopServer();
            }
            else
            {
                // Stop runs OnStop and thus StopServer, which also sets mStopped.
                Stop();
                // mono-service keeps its process after a service stops itself; Windows ends it.
                Environment.Exit(0);
            }
        }

        private void Log(LoggingEventType type, string text)
        {
            ServerEventManager.LoggingSend(this, new LoggingEventArgs(type, text));
        }
    }
}
