/*
 * Reloads the config file whenever it is written or created and passes the result to ConfigChanged
 * subscribers. Each filesystem event restarts a 2-second one-shot timer, so a burst of events
 * leads to one load, which runs on a thread-pool thread two seconds after the last event.
 */
using System;
using System.IO;
using System.Threading;

namespace Valmevo.MonitorAgent.Core
{
    /// <summary>
    /// Watches the config file for external changes and reloads it.
    /// </summary>
    public class ConfigWatcher : IDisposable
    {
        private readonly FileSystemWatcher _watcher;
        private readonly string _filePath;
        /// <summary>
        /// This timer is replaced under _lock on every event, and disposing the previous one
        /// cancels the load it had pending.
        /// </summary>
        private Timer _debounceTimer;
        public event Action<AgentConfig> ConfigChanged;
        private readonly object _lock = new object();

        public ConfigWatcher(string filePath)
        {
            _filePath = filePath;
            var directory = Path.GetDirectoryName(filePath);
            var fileName = Path.GetFileName(filePath);

            // FileSystemWatcher throws if the watched directory doesn't exist, so the directory is
            // created before the watcher is constructed.
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            _watcher = new FileSystemWatcher(directory, fileName)
            {
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                EnableRaisingEvents = true
            };

            _watcher.Changed += OnFileChanged;
            _watcher.Created += OnFileChanged;
        }

        private void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            lock (_lock)
            {
                // Debounce: ignore rapid successive events
                _debounceTimer?.Dispose();
                _debounceTimer = new Timer(_ =>
                {
                    try
                    {
                        // If the load fails, for example on a half-written file, no event is
                        // raised and the next change to the file tries again.
                        var config = ConfigSerializer.Load(_filePath);
                        ConfigChanged?.Invoke(config);
                    }
                    catch { }
                }, null, 2000, Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            _watcher?.Dispose();
            _debounceTimer?.Dispose();
        }
    }
}
