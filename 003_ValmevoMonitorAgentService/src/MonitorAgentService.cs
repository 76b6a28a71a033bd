/*
 * Runs the monitoring agent as a Windows service: on start it loads the configuration from a fixed
 * path, builds a MonitoringEngine from it, and watches the same file with a ConfigWatcher whose
 * change event swaps the engine's Config. Engine error states and each reload are written to the
 * service's event log. On stop, the engine is halted first, then the watcher and the engine are
 * disposed.
 */
using System;
using System.ServiceProcess;
using Valmevo.MonitorAgent.Core;

namespace Valmevo.MonitorAgent.Service
{
    public class MonitorAgentService : ServiceBase
    {
        private MonitoringEngine _engine;
        private ConfigWatcher _watcher;

        /// <summary>
        /// AutoLog makes the base class log start and stop events as well; with pausing disabled,
        /// OnPause and OnContinue are never called.
        /// </summary>
        public MonitorAgentService()
        {
            ServiceName = Constants.ServiceName;
            CanStop = true;
            CanPauseAndContinue = false;
            AutoLog = true;
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                Constants.EnsureDirectories();
                var config = ConfigSerializer.Load(Constants.ConfigFilePath);

                _engine = new MonitoringEngine(config);
                // Only these two connection states are logged, as warnings; other status changes
                // pass silently.
                _engine.StatusChanged += status =>
                {
                    if (status.ConnectionState == "Error" || status.ConnectionState == "SocketError")
                    {
                        EventLog.WriteEntry($"Monitoring error: {status.ConnectionState} - {status.LastError}", System.Diagnostics.EventLogEntryType.Warning);
                    }
                };

                _watcher = new ConfigWatcher(Constants.ConfigFilePath);
                // The engine object is kept and only its Config is replaced; the log line reads
                // its counts from the new config.
                _watcher.ConfigChanged += newConfig =>
                {
                    _engine.Config = newConfig;
                    EventLog.WriteEntry($"Configuration reloaded: {newConfig.Devices.Count} devices, interval {newConfig.TimeIntervalSeconds}s", System.Diagnostics.EventLogEntryType.Information);
                };

                _engine.Start();
                EventLog.WriteEntry($"Valmevo Monitor Agent started. Agent ID: {common.GetStableMachineId()}, Devices: {config.Devices.Count}", System.Diagnostics.EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry($"Failed to start: {ex.Message}", System.Diagnostics.EventLogEntryType.Error);
                // OnStop won't run after a failed start, so what was created is released here
                _watcher?.Dispose();
                _engine?.Dispose();
                // Rethrowing lets the service control manager mark the start as failed.
                throw;
            }
        }

        protected override void OnStop()
        {
            // Failures here are only logged as a warning, so the stop itself is never reported as
            // failed.
            try
            {
                _engine?.Stop();
                _watcher?.Dispose();
                _engine?.Dispose();
                EventLog.WriteEntry("Valmevo Monitor Agent stopped.", System.Diagnostics.EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry($"Error during stop: {ex.Message}", System.Diagnostics.EventLogEntryType.Warning);
            }
        }
    }
}
