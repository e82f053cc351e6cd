using System;

namespace DRASANEX.GameTalkMessages
{
    public class Network
    {
        /// <summary>
        /// Will resolve if the supplied name is not a valid dotted notation IPAddress
        /// </summary>
        /// <param name="hostName">DNS or IP-Address name or address to resolve</param>
        /// <returns>returns the resulting IPAddress as a string</returns>
        public static string ResolveIpAddress(string hostName)
        {
            // Falls back to the input unchanged when lookup fails or yields no IPv4 address, so
            // the result can still be a host name.
            string resultIpString = hostName;
            try
            {
                System.Net.IPAddress[] resolvedIpAddressesList = System.Net.Dns.GetHostAddresses(hostName);

                for (int addressIndex = 0; addressIndex < resolvedIpAddressesList.Length; ++addressIndex)
                {
                    // Only IPv4 is taken, and the first one in resolver order wins.
                    if (resolvedIpAddressesList[addressIndex].AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        resultIpString = resolvedIpAddressesList[addressIndex].ToString();
                        break;
                    }
                }
            }
            catch
            {
            }
            return (resultIpString);
        }

        /// <summary>
        /// This deteremines whether the IP address passed in is that of this process,
        /// i.e. the come from the same machine.
        /// </summary>
        /// <param name="ipAddress">The ip address to compare.</param>
        /// <returns></returns>
        public static bool IsLocalPcIpAddress(string ipAddress)
        {
            // Does the ip address contain the local host term?
            if ((ipAddress.ToLower() == "localhost") || (ipAddress == "127.0.0.1"))
                return (true);  

            // This is the local PC name
            string localPcMachineName = System.Net.Dns.GetHostName();

            // Always compare IP addresses. By comparing IP addresses 
            // we guard against other machines posing as the local machine
            System.Net.IPAddress[] localPcIpAddresses = System.Net.Dns.GetHostAddresses(localPcMachineName);
            // The plain string match comes first, so a literal local address returns without
            // resolving ipAddress.
            foreach (System.Net.IPAddress localPcIpAddress in localPcIpAddresses)
            {
                // Test to see if we are above the localHost addresssed
                if (localPcIpAddress.ToString() == ipAddress)
                    return true; // Yes, this is a local connection
            }

            // Resolving ipAddress too lets a host name of this machine match. Unlike
            // ResolveIpAddress, a lookup failure here throws to the caller, and a null ipAddress
            // throws earlier.
            System.Net.IPAddress[] messageIpAddresses = System.Net.Dns.GetHostAddresses(ipAddress);
            foreach (System.Net.IPAddress localPcIpAddress in localPcIpAddresses)
            {
                foreach (System.Net.IPAddress messageIpAddress in messageIpAddresses)
                {
                    // Test to see if we are above the localHost addresssed
                    if (localPcIpAddress.Equals(messageIpAddress))
                        return true; // Yes, this is a local connection
                }
            }

            return false;
        }
    }

}
