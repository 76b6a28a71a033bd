/*
 * Holds the result of one cycle: its time, connection state, last HTTP code and error, and each
 * device's ping state. It is persisted as indented JSON at StatusFilePath. Save writes a .tmp file
 * and then replaces the target, and Load returns null when the file is missing, unreadable or
 * unparseable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Valmevo.MonitorAgent.Core
{
    /// <summary>
    /// Monitoring status snapshot.
    /// Written by the engine after each cycle.
    /// </summary>
    public class MonitoringStatus
    {
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;
        public string ConnectionState { get; set; } = "Unknown";
        public int LastHttpStatusCode { get; set; } = 0;
        public string LastError { get; set; } = "";
        public List<DeviceStatus> Devices { get; set; } = new List<DeviceStatus>();

        /// <summary>
        /// Device status for ping results.
        /// </summary>
        public class DeviceStatus
        {
            public string IpAddress { get; set; } = "";
            public string Status { get; set; } = "-";
        }

        /// <summary>
        /// Every exception is swallowed, so a disk error can't break a monitoring cycle. The
        /// previous status file stays in place unless the delete step is reached.
        /// </summary>
        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Constants.StatusFilePath));
                var json = JsonConvert.SerializeObject(this, Formatting.Indented);
                var tempFile = Constants.StatusFilePath + ".tmp";
                File.WriteAllText(tempFile, json);
                // File.Move with two arguments throws if the target exists, so the old status file
                // is deleted first.
                if (File.Exists(Constants.StatusFilePath)) File.Delete(Constants.StatusFilePath);
                File.Move(tempFile, Constants.StatusFilePath);
            }
            catch { }
        }

        public static MonitoringStatus Load()
        {
            try
            {
                if (!File.Exists(Constants.StatusFilePath)) return null;
                var json = File.ReadAllText(Constants.StatusFilePath);
                return JsonConvert.DeserializeObject<MonitoringStatus>(json);
            }
            catch { return null; }
        }
    }
}
