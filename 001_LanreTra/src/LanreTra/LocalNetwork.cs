/*
 * Determines the IPv4 range to scan, using the first and last usable addresses of the active
 * interface's subnet from NetworkUtils. If that throws, it assumes a .1–.254 range around the
 * first IPv4 address of the host name.
 */
using System.Net;
using System.Net.Sockets;

namespace LanreTra
{
    public class LocalNetwork
    {
        public IPAddress FirstUsableIp { get; set; }
        public IPAddress LastUsableIp { get; set; }

        public  LocalNetwork()
        {
            try
            {
                var ipRange = NetworkUtils.GetFirstAndLastIP();
                FirstUsableIp = ipRange.FirstIP;
                LastUsableIp = ipRange.LastIP;
            }
            catch
            {
                // Fallback approach 
                foreach (var address in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
                {
                    if (address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        byte[] addressBytes = address.GetAddressBytes();
                        addressBytes[3] = 1;
                        FirstUsableIp = new IPAddress(addressBytes);
                        addressBytes[3] = 254;
                        LastUsableIp = new IPAddress(addressBytes);
                        break;
                    }
                }
            }
        }
    }
}
