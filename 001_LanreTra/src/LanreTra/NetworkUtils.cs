/*
 * Static helpers for facts about the host and its network. They parse `arp -a` output into IP/MAC
 * pairs, read hardware identifiers through WMI, resolve hostnames, check reachability by ping and
 * HTTP, and compute the usable host range of an active IPv4 interface. The methods are independent
 * and share only InternetCheckHost, read once from app config. Many of them swallow errors and
 * return an empty, null or "N/A" value. GetFirstAndLastIP and ConvertMacAddressToSerialNumber
 * throw on missing or invalid input, and the arp table helpers let process start failures
 * propagate.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace LanreTra
{
    internal static class NetworkUtils
    {
        /// <summary>
        /// Read once at type initialization; a missing key falls back to the default address.
        /// </summary>
        private static readonly string InternetCheckHost = ConfigurationManager.AppSettings["InternetCheckHost"] ?? "8.8.8.8";

        public struct MacIpPair
        {
            public string MacAddress;
            public string IpAddress;
        }
        /// <summary>
        /// Matches the IP by exact string against the parsed arp table and takes the first hit. The
        /// MAC is upper-cased, so "aa-bb-cc-dd-ee-ff" becomes "AA-BB-CC-DD-EE-FF". Returns null
        /// when the IP is absent.
        /// </summary>
        public static string getMacByIp(string ip)
        {
            var macIpPairs = GetAllMacAddressesAndIppairs();

            int index = macIpPairs.FindIndex(x => x.IpAddress == ip);
            if (index >= 0)
                return macIpPairs[index].MacAddress.ToUpper();

            return null;
        }

        public static List<MacIpPair> GetAllMacAddressesAndIppairs()
        {
            var macIpPairs = new List<MacIpPair>();

            string cmdOutput;
            // Reads all of stdout before WaitForExit, so a full output pipe cannot stall the child
            // process.
            using (var pProcess = new Process
            {
                StartInfo =
                {
                    FileName = "arp",
                    Arguments = "-a ",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                }
            })
            {
                pProcess.Start();
                cmdOutput = pProcess.StandardOutput.ReadToEnd();
                pProcess.WaitForExit();
            }
            string pattern = @"(?<ip>([0-9]{1,3}\.?){4})\s*(?<mac>([a-f0-9]{2}-?){6})";

            foreach (Match m in Regex.Matches(cmdOutput, pattern, RegexOptions.IgnoreCase))
            {

                macIpPairs.Add(new MacIpPair()
                {
                    MacAddress =  m.Groups["mac"].Value,
                    IpAddress = m.Groups["ip"].Value
                });
            }

            return macIpPairs;
        }
        /// <summary>
        /// Takes the first Win32_Processor row only. A null property makes ToString throw, which is
        /// caught, leaving an empty string.
        /// </summary>
        public static string GetProcessorId()
        {
            string processorId = string.Empty;
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor"))
                {
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        processorId = mo["ProcessorId"].ToString();
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error retrieving processor ID: " + ex.Message);
            }
            return processorId;
        }

        /// <summary>
        /// Same pattern as GetProcessorId: the first disk's serial, trimmed, or empty on any error.
        /// </summary>
        public static string GetHardDriveSerialNumber()
        {
            string serialNumber = string.Empty;
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_DiskDrive"))
                {
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        serialNumber = mo["SerialNumber"].ToString().Trim();
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error retrieving hard drive serial number: " + ex.Message);
            }
            return serialNumber;
        }
        /// <summary>
        /// Only adapters with NetConnectionStatus=2 (connected) are considered, and the first one
        /// is returned in WMI's colon-separated form.
        /// </summary>
        public static string GetMACAddress()
        {
            string macAddress = string.Empty;
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT MACAddress FROM Win32_NetworkAdapter WHERE NetConnectionStatus=2"))
                {
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        macAddress = mo["MACAddress"].ToString();
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error retrieving MAC address: " + ex.Message);
            }
            return macAddress;
        }

        /// <summary>
        /// Unlike the helpers above, it defaults to "N/A" and skips rows with a null serial instead
        /// of failing on them.
        /// </summary>
        public static string GetMotherboardSerialNumber()
        {
            string serialNumber = "N/A";
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard"))
                {
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        if (mo["SerialNumber"] != null)
                        {
                            serialNumber = mo["SerialNumber"].ToString();
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error retrieving motherboard serial number: " + ex.Message);
            }
            return serialNumber;
        }
        /// <summary>
        /// Only colons are removed. "00:1A:2B:3C:4D:5E" becomes "001A2B3C4D5E" and yields
        /// "1A2B3C4D5E". A dashed MAC keeps its dashes, so "00-1A-2B-3C-4D-5E" yields "B-3C-4D-5E".
        /// </summary>
        public static string ConvertMacAddressToSerialNumber(string macAddress)
        {
            if (string.IsNullOrEmpty(macAddress))
            {
                throw new ArgumentException("MAC address cannot be null or empty.");
            }
            string cleanMac = macAddress.Replace(":", "");
            if (cleanMac.Length < 10)
            {
                throw new ArgumentException("Invalid MAC address format.");
            }
            return cleanMac.Substring(cleanMac.Length - 10);
        }

        /// <summary>
        /// Returns empty only for SocketException; other exceptions propagate to the caller.
        /// </summary>
        public static string GetHostname(string ipAddress)
        {
            try
            {
                IPHostEntry entry = Dns.GetHostEntry(ipAddress);
                return entry.HostName;
            }
            catch (SocketException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The input is parsed as an IP before being put into the arp arguments. `arp -a
        /// &lt;ip&gt;` limits output to that entry, and the first regex match is used. Any failure
        /// returns null.
        /// </summary>
        public static string GetMacAddress(string ipAddress)
        {
            IPAddress parsedIp;
            if (!IPAddress.TryParse(ipAddress, out parsedIp))
                return null;

            try
            {
                string result;
                using (Process pProcess = new Process())
                {
                    pProcess.StartInfo.FileName = "arp";
                    pProcess.StartInfo.Arguments = "-a " + parsedIp;
                    pProcess.StartInfo.UseShellExecute = false;
                    pProcess.StartInfo.CreateNoWindow = true;
                    pProcess.StartInfo.RedirectStandardOutput = true;
                    pProcess.Start();

                    result = pProcess.StandardOutput.ReadToEnd();
                    pProcess.WaitForExit();
                }

                string pattern = @"(?<ip>([0-9]{1,3}\.?){4})\s*(?<mac>([a-f0-9]{2}-?){6})";
                Match match = Regex.Match(result, pattern, RegexOptions.IgnoreCase);

                if (match.Success)
                {
                    // Use Groups["mac"] to get the MAC address.
                    return match.Groups["mac"].Value.ToUpper();
                }
            }
            catch
            {
            }

            return null;
        }
        //----------------------------Ping the InternetCheckHost setting (a public internet address by default)
        public static bool HasInternetAccess()
        {
            try
            {
                using (Ping ping = new Ping())
                {
                    PingReply reply = ping.Send(InternetCheckHost, 3000);
                    if (reply.Status == IPStatus.Success)

                        return true;
                }
            }
            catch (Exception)
            {
            }
            return false;

        }



        /// <summary>
        /// True only for a 2xx response within HttpClient's default timeout. Exceptions print a
        /// fixed console line and return false.
        /// </summary>
        public static async Task<bool> IsWebsiteUpAsync(string url)
        {
            try
            {
                using (HttpClient httpClient = new HttpClient())
                {
                    HttpResponseMessage response = await httpClient.GetAsync(url);
                    if (response.IsSuccessStatusCode)
                        return true;
                }
            }
            catch (Exception)
            {
               Console.WriteLine("Exception.....");
            }
            return false;
        }

        /// <summary>
        /// Uses the first interface that is Up and its first IPv4 address. No interface type is
        /// filtered, so the result depends on enumeration order.
        /// </summary>
        public static (IPAddress FirstIP, IPAddress LastIP) GetFirstAndLastIP()
        {
            foreach (NetworkInterface netIf in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (netIf.OperationalStatus == OperationalStatus.Up)
                {
                    foreach (UnicastIPAddressInformation uniAddress in netIf.GetIPProperties().UnicastAddresses)
                    {
                        if (uniAddress.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            byte[] ipBytes = uniAddress.Address.GetAddressBytes();
                            byte[] maskBytes = uniAddress.IPv4Mask.GetAddressBytes();

                            byte[] networkBytes = new byte[4];
                            byte[] broadcastBytes = new byte[4];
                            for (int i = 0; i < 4; i++)
                            {
                                networkBytes[i] = (byte)(ipBytes[i] & maskBytes[i]);
                                broadcastBytes[i] = (byte)(networkBytes[i] | ~maskBytes[i]);
                            }

                            byte[] firstBytes = (byte[])networkBytes.Clone();
                            firstBytes[3] += 1;

                            byte[] lastBytes = (byte[])broadcastBytes.Clone();
                            lastBytes[3] -= 1;

                            IPAddress firstIP = new IPAddress(firstBytes);
                            IPAddress lastIP = new IPAddress(lastBytes);
                            return (firstIP, lastIP);
                        }
                    }
                }
            }
            // LocalNetwork catches this and falls back to a .1–.254 range.
            throw new InvalidOperationException("No suitable network interface found.");
        }
    }
}
