/*
 * Appends UTC-timestamped lines of the form "yyyy-MM-dd HH:mm:ss [LEVEL] message" to one file, and
 * a lock serializes writes within this instance. After each append, a file larger than 5 MB is
 * renamed to .old, replacing any earlier backup, so no more than two log files exist. Every error
 * is swallowed.
 */
using System;
using System.IO;

namespace Valmevo.MonitorAgent.Core
{
    /// <summary>
    /// Simple file logger for service diagnostics.
    /// </summary>
    public class SimpleLogger
    {
        private readonly string _logPath;
        private readonly object _lock = new object();

        public SimpleLogger(string logPath)
        {
            _logPath = logPath;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(logPath));
            }
            catch { }
        }

        public void Info(string message) => Write("INFO", message);
        public void Error(string message) => Write("ERROR", message);

        private void Write(string level, string message)
        {
            try
            {
                lock (_lock)
                {
                    var line = $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} [{level}] {message}{Environment.NewLine}";
                    File.AppendAllText(_logPath, line);

                    // Rotate if file gets too large
                    var fi = new FileInfo(_logPath);
                    // The size is checked after the append, so the rotated file can hold a little
                    // more than 5 MB, by up to the size of its last line.
                    if (fi.Exists && fi.Length > 5 * 1024 * 1024) // 5MB
                    {
                        var backupPath = _logPath + ".old";
                        if (File.Exists(backupPath)) File.Delete(backupPath);
                        File.Move(_logPath, backupPath);
                    }
                }
            }
            catch { }
        }
    }
}
