/*
 * Runs the periodic monitoring cycle. A thread-pool timer fires RunCycleAsync, which pings every
 * configured device in parallel, checks for internet access, posts a site status through
 * CommunicationsClass and records the outcome in a MonitoringStatus. FinishCycle then saves that
 * status, raises StatusChanged and logs the counts. The Config setter swaps in a new configuration
 * under a lock and reschedules the timer, while each cycle keeps working on the snapshot it took
 * when it began. A tick that arrives while a cycle is still running returns at once and produces
 * no status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Timers;

namespace Valmevo.MonitorAgent.Core
{
    /// <summary>
    /// Core monitoring engine - handles ping checks and telemetry publishing.
    /// </summary>
    public class MonitoringEngine : IDisposable
    {
        private System.Threading.Timer _timer;
        private volatile bool _running;
        /// <summary>
        /// This flag is set when a cycle begins and cleared in FinishCycle, so timer ticks during a
        /// long cycle are dropped instead of piling up.
        /// </summary>
        private volatile bool _cycleInProgress;
        private AgentConfig _config;
        private readonly string _agentId;
        private readonly object _configLock = new object();
        private SimpleLogger _logger;

        /// <summary>Called on each completed cycle with connectivity status.</summary>
        public event Action<MonitoringStatus> StatusChanged;

        /// <summary>
        /// Thread-safe config accessor.
        /// </summary>
        public AgentConfig Config
        {
            // The getter returns the live instance, not a copy, so changes made by the caller are
            // visible to the next cycle.
            get { lock (_configLock) { return _config; } }
            set
            {
                lock (_configLock)
                {
                    _config = value;
                    _logger?.Info($"Config updated: {_config.Devices.Count} devices, interval {_config.TimeIntervalSeconds}s, server {_config.ServerUrl}");
                    // Restart timer with new interval if running
                    if (_running && _timer != null)
                    {
                        // For example, 60 seconds gives 60000 ms and 3 seconds gives 6000 ms. The
                        // first due time equals the period, so the next cycle waits a full
                        // interval instead of running at once.
                        int newInterval = Math.Max(_config.TimeIntervalSeconds * 1000, 6000);
                        _timer.Change(newInterval, newInterval);
                    }
                }
            }
        }

        /// <summary>
        /// A null config is replaced by defaults, and the agent ID is read once here and sent as
        /// SiteID in every cycle.
        /// </summary>
        public MonitoringEngine(AgentConfig config)
        {
            _config = config ?? new AgentConfig();
            _agentId = common.GetStableMachineId();
            _logger = new SimpleLogger(Constants.ServiceLogPath);

        }

        /// <summary>
        /// Start the monitoring loop.
        /// </summary>
        public void Start()
        {
            if (_running)
            {
                return;
            }

            _running = true;
            // This uses the same 6000 ms floor as the Config setter. A due time of 0 runs the
            // first cycle right away on a pool thread.
            int intervalMs = Math.Max(_config.TimeIntervalSeconds * 1000, 6000);
            _logger.Info($"MonitoringEngine starting. Agent ID: {_agentId}, Interval: {intervalMs}ms, Devices: {_config.Devices.Count}");
            // Start timer immediately first, then the recurring interval
            _timer = new System.Threading.Timer(
                async _ => await RunCycleAsync(),
                null,
                0,
                intervalMs);
        }

        /// <summary>
        /// Stop the monitoring loop.
        /// </summary>
        public void Stop()
        {
            _running = false;
            // The timer is stopped before it is disposed. A cycle already running still completes,
            // but any tick that starts after _running is cleared returns at once.
            _timer?.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            _timer?.Dispose();
            _timer = null;
            _logger.Info("MonitoringEngine stopped");
        }

        /// <summary>
        /// Run one monitoring cycle (ping + publish).
        /// </summary>
        private async Task RunCycleAsync()
        {
            // This return comes before the try block, so a skipped tick doesn't reach FinishCycle
            // and saves no status.
            if (_cycleInProgress || !_running)
            {
                return;
            }

            _cycleInProgress = true;
            var status = new MonitoringStatus { Timestamp = DateTime.UtcNow, Devices = new System.Collections.Generic.List<MonitoringStatus.DeviceStatus>() };

            try
            {
                // Snapshot config under lock to avoid race with setter
                AgentConfig config;
                // Later cycles see a configuration swapped in through the setter, but this cycle
                // keeps the reference it took here.
                lock (_configLock) { config = _config; }

                // Check if disabled
                if (!config.MonitoringEnabled || config.Devices.Count == 0)
                {
                    // Returning inside the try still runs the finally block, so a Disabled status
                    // with no devices is saved and announced. FinishCycle writes no log line for
                    // it.
                    status.ConnectionState = "Disabled";
                    return;
                }

                // 1. Ping all devices
                await PingAllDevicesAsync(config.Devices, status);

                // 2. Skip cloud send if no internet
                if (!NetworkUtils.HasInternetAccess())
                {
                    status.ConnectionState = "NoInternet";
                    _logger.Info("No internet access");
                    return;
                }

                // 3. Build and send status to server
                var siteStatus = new SiteStatus
                {
                    SiteID = _agentId,
                    SiteInfo = config.SiteInfo,
                    SiteNotes = common.ConvertLinesToHtml((config.SiteNotes ?? "").Split(new[] { Environment.NewLine, "\n" }, StringSplitOptions.None)),
                    ListViewData = config.Devices.Select(d => new ListViewItemData
                    {
                        ipCL = d.IpAddress,
                        descCL = d.Description,
                        macCL = d.MacAddress,
                        manufCL = d.Manufacturer,
                        statusCL = d.Status
                    }).ToList()
                };

                // SiteNotes are split on both CRLF and LF before conversion, and each device's
                // status is the one just written by the pings.
                var sendSuccess = await CommunicationsClass.SendJsonDataAsync(
                    config.ServerUrl,
                    siteStatus,
                    config.ApiKey);

                if (sendSuccess)
                {
                    status.ConnectionState = "Online";
                }
                else
                {
                    int httpCode = CommunicationsClass.LastStatusCode;
                    string err = CommunicationsClass.LastError;
                    status.LastHttpStatusCode = httpCode;
                    status.LastError = err;

                    // For example, 401 gives AuthFailed and 503 gives ServerError. An unreachable
                    // server reports code 0 with "Request timeout", which gives Timeout, while a
                    // 400 or any other failure gives SendFailed.
                    if (httpCode == 401) status.ConnectionState = "AuthFailed";
                    else if (httpCode >= 500) status.ConnectionState = "ServerError";
                    else if (err != null && err.Contains("timeout")) status.ConnectionState = "Timeout";
                    else status.ConnectionState = "SendFailed";
                }
            }
            catch (SocketException ex)
            {
                status.ConnectionState = "SocketError";
                status.LastError = ex.Message;
                _logger.Error($"Socket error: {ex.Message}");
            }
            catch (Exception ex)
            {
                status.ConnectionState = "Error";
                status.LastError = ex.Message;
                _logger.Error($"Unexpected error: {ex.Message}");
            }
            finally
            {
                FinishCycle(status);
            }
        }

        private async Task PingAllDevicesAsync(List<MonitoredDevice> devices, MonitoringStatus status)
        {
            var tasks = new List<Task>();
            foreach (var device in devices)
            {
                tasks.Add(Task.Run(async () =>
                {
                    try
                    {
                        using (var ping = new System.Net.NetworkInformation.Ping())
                        {
                            // Each ping waits up to 10 seconds, but all of them run in parallel,
                            // so this step takes roughly as long as the slowest ping.
                            var reply = await ping.SendPingAsync(device.IpAddress, 10000);
                            // The result is written onto the configured MonitoredDevice itself, so
                            // it reaches the server payload and is also saved if that config is
                            // later saved.
                            device.Status = reply.Status == IPStatus.Success ? "up" : "down";
                        }
                    }
                    catch
                    {
                        // Any exception, such as an unresolvable or empty address, counts as down.
                        device.Status = "down";
                    }
                }));
            }
            await Task.WhenAll(tasks);

            // Populate status snapshot after all pings complete
            foreach (var device in devices)
            {
                status.Devices.Add(new MonitoringStatus.DeviceStatus
                {
                    IpAddress = device.IpAddress,
                    Status = device.Status
                });
            }
        }

        private void FinishCycle(MonitoringStatus status)
        {
            // The flag is cleared first. Save and the StatusChanged call both swallow their
            // exceptions, so a failing subscriber cannot block later cycles.
            _cycleInProgress = false;
            status.Save();
            // Notify subscribers with the status snapshot
            try { StatusChanged?.Invoke(status); } catch { }
            if (status.ConnectionState != "Disabled")
            {
                // Devices still at "-" are counted as neither up nor down.
                int up = status.Devices.Count(d => d.Status == "up");
                int down = status.Devices.Count(d => d.Status == "down");
                _logger.Info($"Cycle complete: {status.ConnectionState}, {up} up, {down} down");
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
