/*
 * Sweeps an inclusive IPv4 range, pinging each address with at most 20 probes in flight. For each
 * responder it gathers a reverse-DNS hostname, a MAC address via SendARP and a vendor via
 * MacAddressLookup, then adds a row to a ListView on the UI thread. A semaphore taken before each
 * task starts and released in its finally bounds concurrency. An address already listed is not
 * added again. The method completes only after every started task has finished.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;


namespace LanreTra
{
    public class NetworkScanner
    {

        /// <summary>
        /// Takes addresses as the raw 4-byte value in network order, which IPToUInt produces by
        /// reading the address bytes unchanged; a zero return means the MAC buffer was filled.
        /// </summary>
        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        private static extern int SendARP(uint DestIP, uint SrcIP, byte[] pMacAddr, ref int PhyAddrLen);

        /// <summary>
        /// Both addresses must be IPv4. If startIP is greater than endIP, nothing is scanned. The
        /// listView must have a handle, because rows are added through Invoke.
        /// </summary>
        public async Task ScanNetworkAsync(IPAddress startIP, IPAddress endIP, ListView listView)
        {
            IPAddress currentIP = startIP;

            int maxDegreeOfParallelism = 20; // Adjust based on system performance
            var semaphore = new SemaphoreSlim(maxDegreeOfParallelism);
            var tasks = new List<Task>();

            while (IPAddressCompare(currentIP, endIP) <= 0)
            {
                IPAddress ipToScan = currentIP;

                // Awaiting here pauses the loop while 20 probes run. The task list still grows by
                // one per address, but only 20 run at once.
                await semaphore.WaitAsync(); // Limit concurrency

                tasks.Add(Task.Run(async () =>
                {
                    try
                    {
                        // Only hosts answering an ICMP echo within 1 s get a row; silent hosts are
                        // skipped entirely.
                        if (await PingAsync(ipToScan))
                        {
                            ListViewItem item = new ListViewItem(ipToScan.ToString());
                            string hostname = string.Empty;
                            string macAddressStr = string.Empty;
                            string manufacturer = "-";

                            try
                            {
                                // Resolve hostname
                                IPHostEntry hostEntry = Dns.GetHostEntry(ipToScan);
                                hostname = hostEntry.HostName;
                            }
                            catch (Exception)
                            {
                                // Hostname could not be resolved
                            }

                            // MAC Address and Manufacturer lookup
                            PhysicalAddress macAddress = GetMacAddress(ipToScan);
                            // Null when SendARP returns non-zero; hostname and vendor then stay
                            // blank or "-" respectively.
                            if (macAddress != null)
                            {
                                macAddressStr = macAddress.ToString();
                                MacAddressLookup lookup = new MacAddressLookup();
                                try
                                {
                                    manufacturer = await lookup.GetManufacturerAsync(macAddress.ToString());
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine("Error: " + ex.Message);
                                }
                            }

                            // Columns after the IP are hostname, MAC, vendor and a fixed "-".
                            // Empty values become a single space.
                            item.SubItems.Add(string.IsNullOrEmpty(hostname) ? " " : hostname);
                            item.SubItems.Add(string.IsNullOrEmpty(macAddressStr) ? " " : macAddressStr);
                            item.SubItems.Add(string.IsNullOrEmpty(manufacturer) ? " " : manufacturer);
                            item.SubItems.Add("-");

                            // Thread-safe UI update
                            listView.Invoke(new Action(() =>
                            {
                                if (!ContainsIPAddress(listView, ipToScan))
                                {
                                    listView.Items.Add(item);
                                }
                            }));
                        }
                    }
                    finally
                    {
                        // Released in finally so that an exception in the task does not shrink the
                        // pool. Such an exception still faults the task and surfaces from
                        // Task.WhenAll.
                        semaphore.Release();
                    }
                }));

                currentIP = IncrementIPv4Address(currentIP);
            }

            // Wait for all scans to complete before returning
            await Task.WhenAll(tasks);
        }


        private IPAddress IncrementIPv4Address(IPAddress ipAddress)
        {
            byte[] ipBytes = ipAddress.GetAddressBytes();
            Array.Reverse(ipBytes);
            byte[] incrementedBytes = BitConverter.GetBytes(BitConverter.ToUInt32(ipBytes, 0) + 1);
            Array.Reverse(incrementedBytes);
            return new IPAddress(incrementedBytes);
        }

        /// <summary>
        /// Compares bytes most significant first, which matches numeric address order. Both
        /// addresses are assumed to have the same length.
        /// </summary>
        private int IPAddressCompare(IPAddress ip1, IPAddress ip2)
        {
            byte[] bytes1 = ip1.GetAddressBytes();
            byte[] bytes2 = ip2.GetAddressBytes();

            for (int i = 0; i < bytes1.Length; i++)
            {
                if (bytes1[i] < bytes2[i])
                {
                    return -1;
                }
                else if (bytes1[i] > bytes2[i])
                {
                    return 1;
                }
            }
            return 0;
        }
        /// <summary>
        /// Linear scan of the row text, run on the UI thread from the Invoke above.
        /// </summary>
        private bool ContainsIPAddress(ListView listView, IPAddress ipAddress)
        {
            foreach (ListViewItem item in listView.Items)
            {
                if (item.Text.Equals(ipAddress.ToString()))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only PingException maps to false. Other exceptions propagate and fault the scan task.
        /// </summary>
        private async Task<bool> PingAsync(IPAddress ipAddress)
        {
            try
            {
                using (Ping pingSender = new Ping())
                {
                    PingReply reply = await pingSender.SendPingAsync(ipAddress, 1000);
                    return reply.Status == IPStatus.Success;
                }
            }
            catch (PingException)
            {
                return false;
            }
        }

        /// <summary>
        /// No byte reversal, unlike IncrementIPv4Address, so the value keeps the address's network
        /// byte order in memory as SendARP expects.
        /// </summary>
        private uint IPToUInt(IPAddress ipAddress)
        {
            byte[] bytes = ipAddress.GetAddressBytes();
            return BitConverter.ToUInt32(bytes, 0);
        }

        /// <summary>
        /// Inverse of IPToUInt: the uint's bytes become the address bytes in the same order.
        /// </summary>
        private IPAddress UIntToIP(uint address)
        {
            return new IPAddress(BitConverter.GetBytes(address));
        }

        private PhysicalAddress GetMacAddress(IPAddress ipAddress)
        {
            uint destIP = IPToUInt(ipAddress);
            byte[] macAddr = new byte[6];
            int macAddrLen = macAddr.Length;

            // A zero source address leaves the choice of interface to the system. The returned
            // length is not checked, so all 6 buffer bytes are used.
            if (SendARP(destIP, 0, macAddr, ref macAddrLen) != 0)
            {
                return null;
            }

            return new PhysicalAddress(macAddr);
        }
    }
}
