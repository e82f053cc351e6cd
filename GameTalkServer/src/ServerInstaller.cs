/*
 * Registers the router as a Windows service when installutil runs over the assembly. The process
 * installer makes it run under LocalSystem. The service installer starts it automatically and
 * gives it the same name that GameServer sets as its ServiceName; both installers go into
 * Installers.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace DRASANEX.GameTalkServer
{
    /// <summary>
    /// The installer installutil finds in the assembly: installs the service GameServer.
    /// </summary>
    [RunInstaller(true)]
    public class ServerInstaller : Installer
    {
        private ServiceProcessInstaller mServiceProcessInstaller;
        private ServiceInstaller mServiceInstaller;

        public ServerInstaller()
        {
            mServiceProcessInstaller = new ServiceProcessInstaller();
            mServiceProcessInstaller.Account = ServiceAccount.LocalSystem;

            mServiceInstaller = new ServiceInstaller();
            mServiceInstaller.ServiceName = GameServer.GameServerServiceName;
            mServiceInstaller.DisplayName = "GameTalk Server";
            mServiceInstaller.StartType = ServiceStartMode.Automatic;

            Installers.Add(mServiceProcessInstaller);
            Installers.Add(mServiceInstaller);
        }
    }
}
