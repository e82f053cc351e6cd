using System;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.IO;
using System.Diagnostics.CodeAnalysis;

namespace DRASANEX.GameTalkMessages
{
    /**
     * Configuration class for reading from & modifying the registry
     */
    public class Configuration
    {
        #region Singleton

        public static Configuration Instance
        {
            get
            {
                return Nested.instance;
            }
        }

        private class Nested {
            internal static readonly Configuration instance = new Configuration();
        }

        #endregion

        #region Commandline args

        public const string RunServerAsAppCommandLineArgs = "-RunServerAsApp";

        #endregion

        #region Version number

        public string GetInstalledGameTalkVersion()
        {
            return RegistrySettings.GetString("Version");
        }

        public bool SetInstalledGameTalkVersion(string version, bool runningAsApp)
        {
            if (RegistrySettings.SetValue("Version", version))
            {
                if (IntPtr.Size == 8)
                {
                    return RegistrySettings.SetValueIn32Bit("Version", version);
                }
                return true;
            }
            return false;
        }

        #endregion

        #region Port number

        public int GetGameTalkServerPortNum()
        {
            return RegistrySettings.GetInt32("Port");
        }

        public bool SetGameTalkServerPortNum(int portNum)
        {
            if (RegistrySettings.SetValue("Port", portNum))
            {
                if (IntPtr.Size == 8)
                {
                    return RegistrySettings.SetValueIn32Bit("Port", portNum);
                }
                return true;
            }
            return false;
        }

        #endregion

        #region Logging level - several options/ some have been made obsolete

        public LoggingLevel GetLoggingLevel()
        {
            // notes -  ParseMessageContents is now obsolete - use LoggingLevel instead.  Maintained here for backwards compatibility/ registry settings

            byte[] level = RegistrySettings.GetBytes("ParseMessageContents");

            if (level != null && level.Length > 0)
            {
                return (LoggingLevel) level[0];
            }
            else
            {
                return LoggingLevel.META_DATA;
            }
        }

        public bool SetLoggingLevel(LoggingLevel loggingLevel)
        {
            return RegistrySettings.SetByte("ParseMessageContents", (byte)loggingLevel);
        }

        public bool LimitLogFileSize()
        {
            byte[] limitLogSize = RegistrySettings.GetBytes("LimitLogFileSize");

            if (limitLogSize == null || limitLogSize.Length <= 0 || limitLogSize[0] == 0)
            {
                return false;
            }

            return true;
        }

        public bool SetLimitOnLogFileSize(bool limit)
        {
            return RegistrySettings.SetByte("LimitLogFileSize", limit ? (byte) 1 : (byte) 0);
        }

        #endregion

        #region GameTalk server passphrase

        public byte[] GetPassPhraseKey()
        {
            return RegistrySettings.GetBytes("Passphrase");
        }

        #endregion

        #region Targets

        public Target[] GetRegisteredTargets(int defaultPort)
        {
            return RegistrySettings.GetRegisteredTargets(defaultPort);
        }

        public Target GetRegisteredTarget(string targetName, int defaultPort)
        {
            return RegistrySettings.GetRegisteredTarget(targetName, defaultPort);
        }

        public bool AddOrUpdateRegisteredTarget(Target target)
        {
            return RegistrySettings.RegisterTarget(target);
        }

        public bool CheckNetworkConnectivity()
        {
            try
            {
                object result = RegistrySettings.GetValue("CheckNetworkConnectivity");
                if (result == null)
                    return false;

                bool parsed = false;
                if (result is string && bool.TryParse((string)result, out parsed))
                    return parsed;
                if (result is bool)
                {
                    return (bool)result;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        public void SetCheckNetworkConnectivity(bool checkNetworkConnectivity)
        {
            try
            {
                RegistrySettings.SetValue("CheckNetworkConnectivity", checkNetworkConnectivity);
            }
            catch
            {
#if DEBUG
                throw;
#endif
            }
        }

        public bool Use32BitGameTalkServer
        {
            get
            {
                try
                {
                    object result = RegistrySettings.GetValue("Use32BitGameTalkServer");
                    if (result == null)
                        return false;

                    bool value = false;
                    if (bool.TryParse((string)result, out value))
                        return value;
                    if (result is bool)
                        return (bool)result;
                    return false;
                }
                catch
                {
                    return false;
                }
            }
            set
            {
                try
                {
                    RegistrySettings.SetValue("Use32BitGameTalkServer", value);
                }
                catch
                {
#if DEBUG
                    throw;
#endif
                }
            }
        }

        public bool UseNamedPipes
        {
            get
            {
                try
                {
                    object result = RegistrySettings.GetValue("UseNamedPipes");
                    if (result == null)
                        return false;

                    bool value = false;
                    if (bool.TryParse((string)result, out value))
                        return value;
                    if (result is bool)
                        return (bool)result;
                    return false;
                }
                catch
                {
                    return false;
                }
            }
            set
            {
                try
                {
                    RegistrySettings.SetValue("UseNamedPipes", value);
                }
                catch
                {
#if DEBUG
                    throw;
#endif
                }
            }
        }
        #endregion

        #region FileTalk
        public string GetInstalledFileTalkVersion(string fileTalkRegEntry)
        {
            RegistryKey key = null;
            try
            {
                key = RegistrySettings.RegistryKeyArea.OpenSubKey(fileTalkRegEntry);
                return (string)key.GetValue("Version");
            }
            catch
            {
            }
            finally
            {
                if (key != null) key.Close();
            }
            return null;
        }

        public bool SetInstalledFileTalkVersion(string fileTalkRegEntry, string version)
        {
            RegistryKey key = null;
            try
            {
                key = RegistrySettings.RegistryKeyArea.CreateSubKey(fileTalkRegEntry);
                key.SetValue("Version", version);
                return true;
            }
            catch
            {
            }
            finally
            {
                if (key != null) key.Close();
            }
            return false;
        }
        #endregion

        #region GameTalkServer
        /**
         * GameTalkServerRunningAsApplication - This returns the GameTalk Server process handle
         * If it is not running then it will return null
         */
        public Process GameTalkServerRunningAsApplication()
        {
            string GameTalkName = "GameTalkServer".ToLower();

            foreach (Process process in Process.GetProcesses())
            {
                if (GetProgramName(process).ToLower().Contains(GameTalkName))
                {
                    return process;
                }
            }
            return null;
        }

        /// <summary>
        /// The name of the program a process runs. Under Mono every program's process bears the
        /// runtime's name, so the last .exe on its command line names the program.
        /// </summary>
        public static string GetProgramName(Process process)
        {
            string name = process.ProcessName;
            if (name.StartsWith("mono"))
            {
                try
                {
                    foreach (string arg in File.ReadAllText("/proc/" + process.Id + "/cmdline").Split('\0'))
                        if (arg.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                            name = Path.GetFileNameWithoutExtension(arg);
                }
                catch
                {
                }
            }
            return name;
        }
        #endregion
    }
}
