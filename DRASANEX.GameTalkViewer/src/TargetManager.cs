using System;
using System.Collections.Generic;
using Microsoft.Win32;
using DRASANEX.GameTalkMessages;

namespace DRASANEX.GameTalkViewer
{
    /// <summary>
    /// The targets registered with the GameTalk server, kept in the registry (one subkey per
    /// target beneath the server's configuration key).
    /// </summary>
    class TargetManager
    {
        /// <summary>
        /// The port the GameTalk server listens on unless configured otherwise.
        /// </summary>
        public const int DEFAULT_PORT = 9876;

        private const string mGameTalkServerConfigKeyStr = @"Software\PririTia Inc.\GameTalkServer\";

        private List<Target> mTargets = new List<Target>();

        #region Singleton
        public static TargetManager Instance
        {
            get
            {
                return Nested.instance;
            }
        }

        private class Nested
        {
            internal static readonly TargetManager instance = new TargetManager();
        }
        #endregion

        /// <summary>
        /// Reads the registered targets from the registry again.
        /// </summary>
        public void Initialize()
        {
            lock (mTargets)
            {
                mTargets.Clear();
                mTargets.AddRange(Configuration.Instance.GetRegisteredTargets(DEFAULT_PORT));
            }
        }

        public Target[] Targets
        {
            get
            {
                lock (mTargets)
                {
                    return mTargets.ToArray();
                }
            }
        }

        public string[] TargetNames
        {
            get
            {
                List<string> names = new List<string>();
                foreach (Target target in Targets)
                    names.Add(target.Name);
                return names.ToArray();
            }
        }

        public void Add(string name, string platform, string dnsName, string ipAddress, int port, bool autoResolve)
        {
            // An empty name would be the settings key itself.
            if (String.IsNullOrEmpty(name))
                return;
            Store(new Target(name, platform, dnsName, ipAddress, autoResolve, port));
        }

        public void Update(string name, string platform, string dnsName, string ipAddress, int port, bool autoResolve)
        {
            Store(new Target(name, platform, dnsName, ipAddress, autoResolve, port));
        }

        /// <summary>
        /// Writes the target to the registry and replaces any held target of the same name.
        /// </summary>
        private void Store(Target target)
        {
            Configuration.Instance.AddOrUpdateRegisteredTarget(target);

            lock (mTargets)
            {
                mTargets.RemoveAll(t => t.NameLowerCase == target.NameLowerCase);
                mTargets.Add(target);
            }
        }

        /// <summary>
        /// Deletes the target's subkey. A target that is not registered, or an empty name, is ignored.
        /// </summary>
        public void Remove(string name)
        {
            if (String.IsNullOrEmpty(name))
                return;
            RegistryKey key = null;
            try
            {
                key = RegistrySettings.RegistryKeyArea.OpenSubKey(mGameTalkServerConfigKeyStr, true);
                if (key != null)
                    key.DeleteSubKeyTree(name, false);
            }
            catch
            {
            }
            finally
            {
                if (key != null) key.Close();
            }

            lock (mTargets)
            {
                mTargets.RemoveAll(t => t.Name == name);
            }
        }

        /// <summary>
        /// True when a target of this lower case name has this IP address and port.
        /// </summary>
        public bool ContainsTarget(string lowerCaseName, string ipAddress, int port)
        {
            foreach (Target target in Targets)
            {
                if ((target.NameLowerCase == lowerCaseName) && (target.IpAddress == ipAddress) && (target.Port == port))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Resolves the DNS name (or dotted address) to an IPv4 address. Returns null when it
        /// can't be resolved.
        /// </summary>
        public string GetIpAddress(string name, string dnsName, string platform)
        {
            if (String.IsNullOrEmpty(dnsName))
                return null;

            string ipAddress = Network.ResolveIpAddress(dnsName.Trim());

            System.Net.IPAddress address;
            if (System.Net.IPAddress.TryParse(ipAddress, out address) &&
                (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork))
                return ipAddress;
            return null;
        }

        /// <summary>
        /// The DNS name stored for the target of this name, or an empty string.
        /// </summary>
        public string GetDnsName(string name)
        {
            foreach (Target target in Targets)
            {
                if (String.Compare(target.Name, name, true) == 0)
                    return target.DnsName;
            }
            return String.Empty;
        }
    }
}
