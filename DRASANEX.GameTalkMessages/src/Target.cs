/*
 * Holds the description of one network target: a display name with a cached lower-case copy,
 * platform, version, DNS name, IP address, an auto-resolve flag and a port. The Name, Platform,
 * DnsName and IpAddress setters ignore null and keep the old value, while Version accepts null.
 * The constructors assign the fields directly, bypassing those null checks. Clone rebuilds a copy
 * through the seven-argument constructor.
 */
using System;

namespace DRASANEX.GameTalkMessages
{
    [Serializable]
    public class Target : ICloneable
    {
        // Name string of target in upper/lower case as is user friendly.
        public string Name
        {
            get { return mName; }
            // The lower-case copy is recomputed on every accepted set, so NameLowerCase stays in
            // step, e.g. "MyBox" gives "mybox"; a null value changes neither field.
            set
            {
                if (value != null)
                {
                    mName = value;
                    mNameLowerCase = mName.ToLower();
                }
            }
        }
        // User friendly name all in lower case
        public string NameLowerCase
        {
            // Read-only; it changes only through the Name setter or a constructor.
            get { return mNameLowerCase; }
        }

        // user friendly display of platform.
        public string Platform
        {
            get
            {
                return mPlatform;
            }
            // A null assignment is silently dropped, the same rule DnsName and IpAddress follow.
            set
            {
                if (value != null)
                    mPlatform = value;
            }
        }
        public string DnsName
        {
            get
            {
                return mDnsName;
            }
            set
            {
                if (value != null)
                    mDnsName = value;
            }
        }
        public string IpAddress
        {
            get
            {
                return mIpAddress;
            }
            set
            {
                if (value != null)
                    mIpAddress = value;
            }
        }
        public bool AutoResolveIp
        {
            get
            {
                return mAutoResolveIp;
            }
            set
            {
                mAutoResolveIp = value;
            }
        }
        /// <summary>
        /// No constructor sets this, so it stays false unless assigned; Clone copies it separately.
        /// </summary>
        public bool SameIpAddressAndPortAsServer
        {
            get
            {
                return mSameIpAddressAndPortAsServer;
            }
            set
            {
                mSameIpAddressAndPortAsServer = value;
            }
        }
        public string Version
        {
            get
            {
                return mVersion;
            }
            // Unlike the other string setters there is no null check, so Version can become null.
            set
            {
                mVersion = value;
            }
        }

        private string mName = String.Empty;
        private string mNameLowerCase = String.Empty;
        private string mPlatform = String.Empty;
        private string mVersion = String.Empty;
        private string mDnsName = String.Empty;
        private string mIpAddress = String.Empty;
        private bool mAutoResolveIp = false;

        private bool mSameIpAddressAndPortAsServer = false;

        /// <summary>
        /// Both constructors overwrite this default with their port argument.
        /// </summary>
        public int Port = 9876;

        /// <summary>
        /// name must not be null because ToLower is called on it; the other strings are stored as
        /// given, null included.
        /// </summary>
        public Target(string name, string platform, string version, string dnsName, string ipAddress, bool autoResolveIp,int port)
        {
            mName = name;
            mNameLowerCase = name.ToLower();
            mPlatform = platform;
            mVersion = version;
            mDnsName = dnsName;
            mIpAddress = ipAddress;
            mAutoResolveIp = autoResolveIp;
            Port = port;           
        }

        /// <summary>
        /// Version is not assigned here and keeps its String.Empty initial value.
        /// </summary>
        public Target(string name, string platform, string dnsName, string ipAddress, bool autoResolveIp, int port)
        {
            mName = name;
            mNameLowerCase = name.ToLower();
            mPlatform = platform;
            mDnsName = dnsName;
            mIpAddress = ipAddress;
            mAutoResolveIp = autoResolveIp;
            Port = port;        
        }

        /// <summary>
        /// The copy is built through the seven-argument constructor, so it gets its own
        /// NameLowerCase computed from Name; SameIpAddressAndPortAsServer is copied after it.
        /// </summary>
        public object Clone()
        {
            Target o = new Target(this.Name, this.Platform, this.Version, this.DnsName, this.IpAddress, this.AutoResolveIp,this.Port);
            o.SameIpAddressAndPortAsServer = this.SameIpAddressAndPortAsServer;
            return o;
        }
    }
}
