/*
 * Gathers local network and machine facts for a monitoring agent. It reads the ARP table by
 * running arp and parsing its text with a regex, and queries WMI and the registry for hardware
 * identifiers. It tests reachability by ping and HTTP, and derives the usable IPv4 range of the
 * first up interface. LocalNetwork wraps that range with a /24 fallback, MacAddressLookup resolves
 * vendor names through a web service with a JSON file cache shared by all instances, and common
 * builds a persisted machine id. Many helpers swallow exceptions and return an empty string, null
 * or false instead of throwing.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Valmevo.MonitorAgent.Core
{
    public static class NetworkUtils
    {
        // Read once from the running program's appSettings, 8.8.8.8 when the key is absent
        private static readonly string InternetCheckHost = ConfigurationManager.AppSettings["InternetCheckHost"] ?? "8.8.8.8";

        /// <summary>
        /// Mutable value pair holding one row of the ARP table as text, exactly as the regex
        /// captured it.
        /// </summary>
        public struct MacIpPair
        {
            public string MacAddress;
            public string IpAddress;
        }

        public static string getMacByIp(string ip)
        {
            List<MacIpPair> list = GetAllMacAddressesAndIppairs();
            int idx = list.FindIndex(x => x.IpAddress == ip);
            if (idx < 0) { return null; }
            return list[idx].MacAddress.ToUpper();
        }

        /// <summary>
        /// Returns every IPv4/MAC pair arp prints, in output order. Lines with no MAC after the
        /// address, such as interface headers, yield nothing.
        /// </summary>
        public static List<MacIpPair> GetAllMacAddressesAndIppairs()
        {
            List<MacIpPair> macIpPairs = new List<MacIpPair>();
            string cmdOutput;
            using (Process pProcess = new Process())
            {
                pProcess.StartInfo.FileName = "arp";
                pProcess.StartInfo.Arguments = "-a ";
                pProcess.StartInfo.UseShellExecute = false;
                pProcess.StartInfo.RedirectStandardOutput = true;
                pProcess.StartInfo.CreateNoWindow = true;
                pProcess.Start();

                // Standard output is read to the end before WaitForExit, so the child never blocks
                // on a full output pipe while this thread waits for it to exit.
                cmdOutput = pProcess.StandardOutput.ReadToEnd();
                pProcess.WaitForExit();
            }
            string pattern = @"(?<ip>([0-9]{1,3}\.?){4})\s*(?<mac>([a-f0-9]{2}-?){6})";

            foreach (Match m in Regex.Matches(cmdOutput, pattern, RegexOptions.IgnoreCase))
            {
                macIpPairs.Add(new MacIpPair()
                {
                    MacAddress = m.Groups["mac"].Value,
                    IpAddress = m.Groups["ip"].Value
                });
            }

            return macIpPairs;
        }

        /// <summary>
        /// Each of these four WMI helpers returns the first row's value and ignores any further
        /// rows. With no rows or on any error they return an empty string, except the motherboard
        /// helper, which returns "N/A".
        /// </summary>
        public static string GetProcessorId() { try { using (var s = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor")) foreach (ManagementObject o in s.Get()) { return o["ProcessorId"]?.ToString() ?? ""; } } catch { } return ""; }
        public static string GetHardDriveSerialNumber() { try { using (var s = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_DiskDrive")) foreach (ManagementObject o in s.Get()) { return o["SerialNumber"]?.ToString()?.Trim() ?? ""; } } catch { } return ""; }
        public static string GetMACAddress() { try { using (var s = new ManagementObjectSearcher("SELECT MACAddress FROM Win32_NetworkAdapter WHERE NetConnectionStatus=2")) foreach (ManagementObject o in s.Get()) { return o["MACAddress"]?.ToString() ?? ""; } } catch { } return ""; }
        public static string GetMotherboardSerialNumber() { try { using (var s = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard")) foreach (ManagementObject o in s.Get()) { return o["SerialNumber"]?.ToString() ?? "N/A"; } } catch { } return "N/A"; }

        /// <summary>
        /// Performs a reverse DNS lookup on the address string and returns an empty string on any
        /// failure, including an unparsable address or no PTR record.
        /// </summary>
        public static string GetHostname(string ipAddress)
        {
            try { return Dns.GetHostEntry(ipAddress).HostName; } catch { return string.Empty; }
        }

        public static string GetMacAddress(string ipAddress)
        {
            try
            {
                // Only a successfully parsed IPAddress is put into the arp arguments, so arbitrary
                // text never reaches the command line.
                if (!IPAddress.TryParse(ipAddress, out IPAddress parsedIp)) return null;
                string output;
                using (var process = Process.Start(new ProcessStartInfo("arp", $"-a {parsedIp}") { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true }))
                {
                    output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                }
                string pattern = @"(?<ip>([0-9]{1,3}\.?){4})\s*(?<mac>([a-f0-9]{2}-?){6})";
                var match = Regex.Match(output, pattern, RegexOptions.IgnoreCase);
                // Takes the first regex match in arp's output for this address and uppercases the
                // MAC. No match or any exception yields null.
                if (match.Success) return match.Groups["mac"].Value.ToUpper();
            }
            catch { }
            return null;
        }

        public static bool HasInternetAccess()
        {
            // Reachability is a single ICMP ping with a 3 s timeout to InternetCheckHost. Where ICMP
            // is blocked, this reports false even if there is access.
            try { using (Ping ping = new Ping()) return ping.Send(InternetCheckHost, 3000).Status == IPStatus.Success; }
            catch { return false; }
        }

        /// <summary>
        /// Creates a fresh client per call with a 10 s timeout. The result is true only for a 2xx
        /// status; timeouts, invalid URLs and network errors all give false.
        /// </summary>
        public static async Task<bool> IsWebsiteUpAsync(string url)
        {
            try { using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) }) return (await client.GetAsync(url)).IsSuccessStatusCode; }
            catch { return false; }
        }

        /// <summary>
        /// Uses the first operational interface that has an IPv4 unicast address, and throws when
        /// none exists.
        /// </summary>
        public static (IPAddress firstUsableIp, IPAddress lastUsableIp) GetFirstAndLastIP()
        {
            foreach (var iface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (iface.OperationalStatus != OperationalStatus.Up) continue;
                foreach (var ua in iface.GetIPProperties().UnicastAddresses)
                {
                    if (ua.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        byte[] ip = ua.Address.GetAddressBytes();
                        byte[] mask = ua.IPv4Mask.GetAddressBytes();
                        byte[] network = new byte[4], broadcast = new byte[4];
                        for (int k = 0; k < 4; k++) { network[k] = (byte)(ip[k] & mask[k]); broadcast[k] = (byte)(network[k] | ~mask[k]); }
                        byte[] first = (byte[])network.Clone(); first[3]++;
                        byte[] last = (byte[])broadcast.Clone(); last[3]--;
                        return (new IPAddress(first), new IPAddress(last));
                    }
                }
            }
            throw new InvalidOperationException("No suitable network interface found.");
        }
    }

    /// <summary>
    /// Holds the scan range computed once at construction. Both properties remain null if neither
    /// path finds an IPv4 address.
    /// </summary>
    public class LocalNetwork
    {
        public IPAddress FirstUsableIp { get; set; }
        public IPAddress LastUsableIp { get; set; }
        public LocalNetwork()
        {
            try {
                var ipRange = NetworkUtils.GetFirstAndLastIP();
                FirstUsableIp = ipRange.firstUsableIp; LastUsableIp = ipRange.lastUsableIp;
            } catch {
                foreach (var ip in Dns.GetHostEntry(Dns.GetHostName()).AddressList) {
                    if (ip.AddressFamily == AddressFamily.InterNetwork) {
                        byte[] b = ip.GetAddressBytes();
                        // The same byte array is reused, so each IPAddress must be created before
                        // the next octet change.
                        b[3] = 1;
                        FirstUsableIp = new IPAddress(b);
                        b[3] = 254;
                        LastUsableIp = new IPAddress(b);
                        break;
                    }
                }
            }
        }
    }

    public class MacAddressLookup
    {
        private const string ApiUrl = "https://api.macvendors.com/";
        private static readonly string CachePath = Path.Combine(Constants.ConfigDirectory, "oui_cache.json");
        /// <summary>
        /// Lazily loaded on first use and shared by every instance. All reads and writes happen
        /// under _lock.
        /// </summary>
        private static Dictionary<string, string> _cache;
        private static readonly object _lock = new object();

        public async Task<string> GetManufacturerAsync(string macAddress)
        {
            if (string.IsNullOrWhiteSpace(macAddress) || macAddress.Length < 8) return string.Empty;
            // The cache key is the first three octets: "aa:bb:cc:dd:ee:ff" becomes "AA-BB-CC". The
            // request itself still sends the full MAC as given.
            string prefix = macAddress.Replace(":", "-").Substring(0, 8).ToUpperInvariant();

            // The lock is released before the HTTP call, since await cannot occur inside a lock.
            // Concurrent misses for one prefix may each query the service.
            lock (_lock) { if (_cache == null) _cache = LoadCache(); if (_cache.TryGetValue(prefix, out string cached)) return cached; }

            string manufacturer = string.Empty;
            bool answered = false;
            try {
                using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) }) {
                    var response = await client.GetAsync(ApiUrl + macAddress);
                    if (response.IsSuccessStatusCode) manufacturer = await response.Content.ReadAsStringAsync();
                    answered = response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.NotFound;
                }
            } catch { }

            // An unknown vendor (404) is cached as empty and not looked up again until the cache
            // file is removed. A failed lookup (timeout, rate limit, no network) is not cached.
            if (answered) lock (_lock) { _cache[prefix] = manufacturer; SaveCache(); }
            return manufacturer;
        }

        /// <summary>
        /// A missing, unreadable or malformed file, or JSON that is the literal null, all produce
        /// an empty dictionary.
        /// </summary>
        private static Dictionary<string, string> LoadCache()
        {
            try { if (File.Exists(CachePath)) return JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(CachePath)) ?? new Dictionary<string, string>(); } catch { }
            return new Dictionary<string, string>();
        }

        /// <summary>
        /// Rewrites the whole cache file on each stored lookup. It is called only while _lock is
        /// held, so writers do not overlap. Write errors are ignored, leaving the in-memory entry
        /// in place.
        /// </summary>
        private static void SaveCache()
        {
            try { Directory.CreateDirectory(Path.GetDirectoryName(CachePath)); string json = JsonConvert.SerializeObject(_cache, Formatting.Indented); File.WriteAllText(CachePath, json); } catch { }
        }
    }

    /// <summary>
    /// Plain string property bags for a site and its rows, with no behavior.
    /// </summary>
    public class ListViewItemData { public string ipCL { get; set; } public string descCL { get; set; } public string macCL { get; set; } public string manufCL { get; set; } public string statusCL { get; set; } }
    public class SiteStatus { public string SiteID { get; set; } public string SiteInfo { get; set; } public string SiteNotes { get; set; } public List<ListViewItemData> ListViewData { get; set; } }

    public static class common
    {
        /// <summary>
        /// Returns the id stored in the agent id file when present, trimmed. Otherwise it builds
        /// one and writes it there, so later calls return the same value.
        /// </summary>
        public static string GetStableMachineId()
        {
            try {
                    string configDir = Constants.ConfigDirectory;
                    string idFile = Constants.AgentIdFilePath;
                    if (!Directory.Exists(configDir)) Directory.CreateDirectory(configDir);
                    if (File.Exists(idFile)) return File.ReadAllText(idFile).Trim();

                    StringBuilder hw = new StringBuilder();
                    hw.Append(Environment.MachineName);
                    // Null values from the registry or WMI append nothing, so missing sources just
                    // shorten the hashed input rather than failing.
                    using (var rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) hw.Append(rk?.GetValue("MachineGuid")?.ToString());
                    using (var s = new System.Management.ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS")) foreach (System.Management.ManagementObject o in s.Get()) hw.Append(o["SerialNumber"]?.ToString());
                    using (var s = new System.Management.ManagementObjectSearcher("SELECT VolumeSerialNumber FROM Win32_LogicalDisk WHERE DeviceID='C:'")) foreach (System.Management.ManagementObject o in s.Get()) hw.Append(o["VolumeSerialNumber"]?.ToString());

                    string raw = hw.ToString();
                    using (var sha = System.Security.Cryptography.SHA256.Create()) {
                        // The SHA-256 digest is rendered as uppercase hex, and its first 16
                        // characters, 64 bits, follow the "VIS-" prefix, giving a 20-character id.
                        string id = "VIS-" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(raw))).Replace("-", "").Substring(0, 16);
                        File.WriteAllText(idFile, id);
                        return id;
                    }
            } catch {
                    // Any failure above produces a random suffix, so this id differs per failure.
                    // It is stable only if the write below succeeds and is read back on later
                    // calls.
                    string fallback = "VIS-" + Environment.MachineName + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                    try { Directory.CreateDirectory(Constants.ConfigDirectory); File.WriteAllText(Constants.AgentIdFilePath, fallback); } catch { }
                    return fallback;
            }
        }
        /// <summary>
        /// Wraps each line, HTML-encoded, in its own div inside one outer div. The lines array must
        /// not be null.
        /// </summary>
        public static string ConvertLinesToHtml(string[] lines) { StringBuilder sb = new StringBuilder(); sb.AppendLine("<div>"); foreach (string line in lines) { sb.AppendFormat("<div>{0}</div>", System.Web.HttpUtility.HtmlEncode(line)); sb.AppendLine(); } sb.AppendLine("</div>"); return sb.ToString(); }
        /// <summary>
        /// Null becomes an empty string, and only ASCII letters and digits survive: "AB-12:cd"
        /// becomes "AB12cd".
        /// </summary>
        public static string RemoveNonAlphanumeric(string input) { return Regex.Replace(input ?? string.Empty, @"[^a-zA-Z0-9]+", ""); }
    }
}
