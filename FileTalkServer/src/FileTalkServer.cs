/*
 * Both the service path and the run-as-app path go through StartFileTalk. It sets up GameTalk
 * first, because FileTalkManager is handed that instance. StopFileTalk releases them in the
 * opposite order.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.Threading;
using DRASANEX.GameTalk;
using DRASANEX.GameTalkMessages;
using DRASANEX.FileTalk;
using DRASANEX.FileTalkMessages;

namespace DRASANEX.FileTalkServer
{
    /// <summary>
    /// The FileTalk service "FileTalkServer": connects to GameTalk as Service.FileTalk and answers
    /// the games' file requests through FileTalkManager. With -RunServerAsApp it runs in this
    /// process instead, until it is ended.
    /// </summary>
    public class FileTalkService : ServiceBase
    {
        public const string sServiceName = "FileTalkServer";

        public FileTalkService()
        {
            ServiceName = sServiceName;
        }

        protected override void OnStart(string[] args)
        {
            StartFileTalk(false);
        }

        protected override void OnStop()
        {
            StopFileTalk();
        }

        private static void StartFileTalk(bool runServerAsApp)
        {
            GameTalkManager.Instance.Initialize(FileTalkMessage.sFileTalkServerID, System.Net.Dns.GetHostName(), "PC", true, runServerAsApp);
            FileTalkManager.Instance.Initialize(GameTalkManager.Instance);
        }

        private static void StopFileTalk()
        {
            FileTalkManager.Instance.ReleaseInstance();
            GameTalkManager.Instance.Shutdown();
        }

        static void Main(string[] args)
        {
            // The flag may appear anywhere among the arguments but must match exactly, case
            // included.
            if(Array.IndexOf(args, Configuration.RunServerAsAppCommandLineArgs) >= 0)
            {
                StartFileTalk(true);
                Console.WriteLine("FileTalkServer running as an application (" + FileTalkMessage.sFileTalkServerID + ") until it is ended");
                // Keeps the process alive. StopFileTalk is never called on this path, so the work
                // ends only with the process.
                Thread.Sleep(Timeout.Infinite);
            }
            else
            {
                // Blocks while the service control manager runs the service, calling OnStart and
                // OnStop.
                ServiceBase.Run(new FileTalkService());
            }
        }
    }

    /// <summary>
    /// Marks the class so that installer tools such as installutil run it.
    /// </summary>
    [RunInstaller(true)]
    public class FileTalkServerInstaller : System.Configuration.Install.Installer
    {
        public FileTalkServerInstaller()
        {
            ServiceProcessInstaller processInstaller = new ServiceProcessInstaller();
            processInstaller.Account = ServiceAccount.LocalSystem;

            ServiceInstaller serviceInstaller = new ServiceInstaller();
            // Must equal the ServiceName set in the constructor, or the installed service will not
            // match this class.
            serviceInstaller.ServiceName = FileTalkService.sServiceName;
            serviceInstaller.DisplayName = "FileTalk Server";
            serviceInstaller.StartType = ServiceStartMode.Manual;

            Installers.Add(processInstaller);
            Installers.Add(serviceInstaller);
        }
    }
}
