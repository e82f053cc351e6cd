using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DRASANEX.GameTalk;
using DRASANEX.GameTalkMessages;
using DRASANEX.GameTalkServer;
using Xunit;

namespace GameTalk.Tests
{
    public class ServerTests
    {
        /// <summary>
        /// Gives the test public entry points to the protected OnStart/OnStop, so the service
        /// lifecycle runs without a service host; OnStart gets an empty argument array.
        /// </summary>
        private class StartedServer : GameServer
        {
            public void Begin() { OnStart(new string[0]); }
            public void End() { OnStop(); }
        }

        [Fact]
        public void ServiceStartStoresVersionAndPortAndServesClients()
        {
            // Binding to port 0 makes the OS choose a free port; stopping the probe releases it
            // for the server.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Read before anything is changed so the finally block can put both back, including a
            // null if they were unset.
            object oldPort = RegistrySettings.GetValue("Port"), oldVersion = RegistrySettings.GetValue("Version");
            Configuration.Instance.SetGameTalkServerPortNum(port);
            RegistrySettings.SetValue("Version", null);

            StartedServer server = new StartedServer();
            server.Begin();
            GameTalkInstance game = null, console = null;
            try
            {
                Assert.True(new Version(Configuration.Instance.GetInstalledGameTalkVersion()) >= new Version(2, 8, 0, 0));
                Assert.Equal(port, Configuration.Instance.GetGameTalkServerPortNum());

                ManualResetEvent received = new ManualResetEvent(false);
                string content = null;
                game = new GameTalkInstance("Game.PC", "127.0.0.1", GameTalkInstance.InitializationOptions.NoAutoGameTalkServerOrMonitorInstall);
                // Registered for the "Fifa" channel; it keeps the ConsoleCommand content and
                // signals the event the send loop waits on.
                game.RegisterMessageHandler(m => { content = (string)m.GetContent("ConsoleCommand"); received.Set(); }, "Fifa");
                console = new GameTalkInstance("GametalkConsole", "127.0.0.1", GameTalkInstance.InitializationOptions.NoAutoGameTalkServerOrMonitorInstall);

                GameTalkMessage msg = new GameTalkMessage("Fifa");
                msg.AddKeyContent("ConsoleCommand", "reload", GameTalkMessage.Format.String);
                // The game's channel filter travels on its own connection: send until it has landed.
                for (int i = 0; i < 25 && !received.WaitOne(0); i++)
                {
                    // Each try waits up to 200 ms, so 25 tries allow about five seconds.
                    Assert.True(console.Send("Game.PC", msg));
                    received.WaitOne(200);
                }
                // A zero timeout only tests whether any attempt landed, without blocking again.
                Assert.True(received.WaitOne(0));
                Assert.Equal("reload", content);
            }
            finally
            {
                // The null checks cover a constructor throwing before its instance was assigned;
                // the server stops only after both clients are shut down.
                if (console != null) console.Shutdown();
                if (game != null) game.Shutdown();
                server.End();
                RegistrySettings.SetValue("Port", oldPort);
                RegistrySettings.SetValue("Version", oldVersion);
            }
        }

        [Fact]
        public void NetworkCheckSettingReadsBackAsSet()
        {
            // The old value is kept so the finally block can write it back whether or not the
            // assertion fails.
            object old = RegistrySettings.GetValue("CheckNetworkConnectivity");
            Configuration.Instance.SetCheckNetworkConnectivity(true);
            try
            {
                Assert.True(Configuration.Instance.CheckNetworkConnectivity());
            }
            finally
            {
                RegistrySettings.SetValue("CheckNetworkConnectivity", old);
            }
        }
    }
}
