/*
 * Reads and writes configuration values and target entries under one fixed subkey of the Windows
 * registry. A static root is shared by every method that depends on it: HKLM by default, or HKCU
 * after SetRegistryKeyAreaToCurrentUser. RegistryKeyArea turns that root into a base key in the
 * 64-bit view on 64-bit Windows and the 32-bit view otherwise, while Get32BitKey always picks the
 * 32-bit view. The typed getters are built on GetValue and map absent or mistyped values to null
 * or -1. Targets are stored one per subkey, and most methods catch exceptions and report failure
 * through their return value.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Diagnostics;

namespace DRASANEX.GameTalkMessages
{
    // a class for registry-based settings
    public class RegistrySettings
    {
        // A reference to our computers registry
        private static RegistryKey mRegistryKey = Registry.LocalMachine; 

        /// <summary>
        /// Relative path beneath the chosen root. Every read and write except GetXenonDNSName works
        /// under it, and CreateSubKey builds any missing levels.
        /// </summary>
        private const string mGameTalkServerConfigKeyStr = @"Software\PririTia Inc.\GameTalkServer\";
        
        /// <summary>
        /// Opens the 32-bit view of HKLM when mRegistryKey is LocalMachine, and of HKCU for
        /// anything else. If OpenBaseKey throws, the exception is traced and the plain mRegistryKey
        /// is returned, so callers still receive a key.
        /// </summary>
        private static RegistryKey Get32BitKey()
        {
            RegistryKey key = mRegistryKey;
            try
            {
                // Reference comparison works because Registry.LocalMachine is a single static
                // instance, and the only other value ever assigned is Registry.CurrentUser.
                if (mRegistryKey == Registry.LocalMachine)
                    key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                else
                    key = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);


            }
            catch (Exception e)
            {
                Trace.WriteLine("Exception: " + e.Message + Environment.NewLine + e.StackTrace);
            }

            return key;
        }

        /// <summary>
        /// On 64-bit Windows this opens the 64-bit view, so a 32-bit process sees the same values
        /// as a 64-bit one; on 32-bit Windows it defers to Get32BitKey. A new base key is opened on
        /// every get, and on failure the plain mRegistryKey is returned.
        /// </summary>
        public static RegistryKey RegistryKeyArea
        {
            get
            {
                RegistryKey key = mRegistryKey;
                try
                {
                    if (Environment.Is64BitOperatingSystem)
                    {
                        if (mRegistryKey == Registry.LocalMachine)
                            key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                        else
                            key = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                    }
                    else
                    {
                        key = Get32BitKey();
                    }


                }
                catch (Exception e)
                {
                    Trace.WriteLine("Exception: " + e.Message + Environment.NewLine + e.StackTrace);
                }

                return key;
            }
        }
       

        // base functions... avoid exceptions...
        //
        // For storing to the local machine we have to be running as an ADMIN
        public static void SetRegistryKeyAreaToCurrentUser()
        {
            // Switches the shared root for all later calls in the process; nothing in this class
            // switches it back to LocalMachine.
            mRegistryKey = Registry.CurrentUser;
        }

        /// <summary>
        /// True only after SetRegistryKeyAreaToCurrentUser has run.
        /// </summary>
        public static bool RunningAsApp()
        {
            return (mRegistryKey == Registry.CurrentUser);
        }

        // SetValue
        public static bool SetValue(string keyName, Object keyValue)
        {
            RegistryKey key = null;
            try
            {
                // CreateSubKey opens the config key or creates it, so even a delete needs write
                // access to the chosen root.
                key = RegistryKeyArea.CreateSubKey(mGameTalkServerConfigKeyStr);
                if (key != null)
                {
                    // A null keyValue deletes the named value instead of writing one. If that
                    // value does not exist, DeleteValue throws and the method returns false, as it
                    // does for any other failure.
                    if (keyValue != null)
                        key.SetValue(keyName, keyValue);
                    else
                        key.DeleteValue(keyName);
                    return true;
                }
            }
            catch (Exception)
            {

            }
            finally
            {
                if (key != null) key.Close();
            }
            return false;
        }

        // SetValue
        public static bool SetValueIn32Bit(string keyName, Object keyValue)
        {
            RegistryKey key = null;
            try
            {
                // Same steps as SetValue, but always in the 32-bit view, so on 64-bit Windows the
                // value lands in the view that 32-bit processes read by default.
                key = Get32BitKey().CreateSubKey(mGameTalkServerConfigKeyStr);
                if (key != null)
                {
                    if (keyValue != null)
                        key.SetValue(keyName, keyValue);
                    else
                        key.DeleteValue(keyName);
                    return true;
                }
            }
            catch (Exception)
            {

            }
            finally
            {
                if (key != null) key.Close();
            }
            return false;
        }

        // SetValue in user region (typuically when we are running as EaGameTalkMachine)
        public static bool SetValueInUserRegion(string keyName, Object keyValue)
        {
            RegistryKey key = null;
            try
            {
                // Always writes under HKCU in the process's default view, whatever mRegistryKey
                // holds; null deletes as in SetValue.
                key = Registry.CurrentUser.CreateSubKey(mGameTalkServerConfigKeyStr);
                if (key != null)
                {
                    if (keyValue != null)
                        key.SetValue(keyName, keyValue);
                    else
                        key.DeleteValue(keyName);
                    return true;
                }
            }
            catch (Exception)
            {

            }
            finally
            {
                if (key != null) key.Close();
            }
            return false;
        }

        //GetValue
        public static Object GetValue(string keyStr)
        {
            Object value = null;
            RegistryKey key = null;
            try
            {
                // OpenSubKey opens read-only and returns null when the config key is absent, which
                // gives a null result without an exception.
                key = RegistryKeyArea.OpenSubKey(mGameTalkServerConfigKeyStr);
                if (key != null)
                    value = key.GetValue(keyStr);
            }
            catch (Exception)
            {
            }
            finally
            {
                if (key != null) key.Close();
            }
            return value;
        }

        // SetByte
        public static bool SetByte(string keyName, byte byteValue)
        {
            // The byte is wrapped in a one-element array so the registry stores it as binary data;
            // GetBytes reads it back as a byte[] of length 1.
            byte[] bytes = new byte[1];
            bytes[0] = byteValue;
            return SetValue(keyName, bytes);
        }

        //GetBytes
        public static byte[] GetBytes(string keyStr)
        {
            Object value = GetValue(keyStr);
            // Binary data comes back as byte[]; an absent value or any other type yields null.
            if (value is byte[])
                return (byte[])value;
            else
                return null;
        }

        //GetInt
        public static int GetInt32(string keyStr)
        {
            Object value = GetValue(keyStr);
            // DWORD values come back boxed as Int32; an absent value or another type, such as a
            // string or QWORD, gives -1.
            if (value is Int32)
                return (int)value;
            else
                return -1;
        }

        //GetString
        public static string GetString(string keyStr)
        {
            Object value = GetValue(keyStr);
            // An absent value or non-string data gives null.
            if (value is string)
                return (string)value;
            else
                return (null);
        }

        /// <summary>
        /// Builds one Target per subkey of the config key, using the subkey name as the target
        /// name. A subkey whose Platform, DnsName or IpAddress holds non-string data throws on the
        /// cast and is skipped, while missing string values become null. Returns an empty array
        /// when the config key is absent.
        /// </summary>
        public static Target[] GetRegisteredTargets(int defaultPort)
        {
            List<Target> targets = new List<Target>();
            RegistryKey key = null;
            try
            {
                key = RegistryKeyArea.OpenSubKey(mGameTalkServerConfigKeyStr);
                if (key == null)
                    return new Target[] { };
                // read each sub key's value
                string[] subKeys = key.GetSubKeyNames();
                foreach (string subKey in subKeys)
                {
                    RegistryKey theKey = null;
                    try
                    {
                        theKey = key.OpenSubKey(subKey);
                        string platform = (string)theKey.GetValue("Platform");
                        string dns = (string)theKey.GetValue("DnsName");
                        string ip = (string)theKey.GetValue("IpAddress");
                        bool autoResolve = false;
                        try
                        {
                            // RegisterTarget writes AutoResolve from a bool, which the registry
                            // keeps as text such as "True". Text that does not parse leaves it
                            // false.
                            autoResolve = Convert.ToBoolean(theKey.GetValue("AutoResolve"));
                        }
                        catch
                        {
                        }

                        int port = -1;
                        try
                        {
                            port = Convert.ToInt32(theKey.GetValue("Port"));
                        }
                        catch
                        {
                        }
                        // Example: a stored Port of -1, or data that Convert.ToInt32 cannot
                        // convert, falls back to defaultPort, while a stored 8080 is kept.
                        if (port < 0) port = defaultPort;

                        targets.Add(new Target(subKey, platform, dns, ip, autoResolve, port));

                    }
                    catch
                    {
                        // Just skip this target
                        continue;
                    }
                    finally
                    {
                        if (theKey != null) theKey.Close();
                    }
                }
            }
            catch
            {
            }
            finally
            {
                if (key != null) key.Close();
            }
            return targets.ToArray();
        }

        /// <summary>
        /// Matches the subkey name case-insensitively, as registry key names are. Returns null when
        /// no subkey matches or the matching one cannot be read.
        /// </summary>
        public static Target GetRegisteredTarget(string targetName, int defaultPort)
        {
            Target target = null;
            RegistryKey key = null;
            try
            {
                key = RegistryKeyArea.OpenSubKey(mGameTalkServerConfigKeyStr);
                if (key == null)
                    return null;
                // read each sub key's value
                string[] subKeys = key.GetSubKeyNames();
                foreach (string subKey in subKeys)
                {
                    // Subkeys other than the requested one are passed over, so only the match is
                    // read, using the same conversions as GetRegisteredTargets.
                    if (!string.Equals(subKey, targetName, StringComparison.OrdinalIgnoreCase))
                        continue;
                    RegistryKey theKey = null;
                    try
                    {
                        theKey = key.OpenSubKey(subKey);
                        string platform = (string)theKey.GetValue("Platform");
                        string dns = (string)theKey.GetValue("DnsName");
                        string ip = (string)theKey.GetValue("IpAddress");
                        bool autoResolve = false;
                        try
                        {
                            autoResolve = Convert.ToBoolean(theKey.GetValue("AutoResolve"));
                        }
                        catch
                        {
                        }

                        int port = -1;
                        try
                        {
                            port = Convert.ToInt32(theKey.GetValue("Port"));
                        }
                        catch
                        {
                        }
                        if (port < 0) port = defaultPort;

                        target = new Target(subKey, platform, dns, ip, autoResolve, port);

                    }
                    catch
                    {
                        // Just skip this target
                        continue;
                    }
                    finally
                    {
                        if (theKey != null) theKey.Close();
                    }
                }
            }
            catch
            {
            }
            finally
            {
                if (key != null) key.Close();
            }
            return target;
        }

        /// <summary>
        /// Creates or updates the subkey named by target.Name and writes its five fields. Port is
        /// stored as a DWORD and AutoResolveIp as text, the forms GetRegisteredTargets converts
        /// back. If any write throws, for instance on a null string field, false is returned and
        /// the values written before it remain.
        /// </summary>
        public static bool RegisterTarget(Target target)
        {
            RegistryKey key = null;
            try
            {
                key = RegistryKeyArea.CreateSubKey(mGameTalkServerConfigKeyStr);
                if (key == null)
                    return (false);

                RegistryKey subKey = null;
                try
                {
                    subKey = key.CreateSubKey(target.Name);
                    subKey.SetValue("Platform", target.Platform);
                    subKey.SetValue("DnsName", target.DnsName);
                    subKey.SetValue("IpAddress", target.IpAddress);
                    subKey.SetValue("Port", target.Port);
                    subKey.SetValue("AutoResolve", target.AutoResolveIp);

                    return (true);
                }
                catch
                {

                }
                finally
                {
                    if (subKey != null)
                        subKey.Close();
                }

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

        /// <summary>
        /// Reads XboxName from the XenonSDK key under HKCU in the default view, ignoring
        /// mRegistryKey. Returns null when the key or value is absent; a non-string value makes the
        /// cast throw to the caller.
        /// </summary>
        public static string GetXenonDNSName() 
        {
            string xboxName = null;
            string regKey = @"Software\Microsoft\XenonSDK";
            RegistryKey xenonSdkKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(regKey);
            if (xenonSdkKey != null)
            {
                using (xenonSdkKey)
                    xboxName = (string)xenonSdkKey.GetValue("XboxName");
            }

            return xboxName;
        }

    }
}
