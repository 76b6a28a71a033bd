/*
 * Maps the agent's settings and device list to and from an XML document whose root is AgentData,
 * with the settings under a Settings element and each device as a ListViewItem row of SubItem
 * strings. Load deserializes the file into these types and copies them into an AgentConfig,
 * turning [NEWLINE] markers back into line breaks and decrypting the API key. Save runs the same
 * path in reverse and writes through a temporary file. The API key is stored as ENC: followed by
 * Base64 of machine-scoped DPAPI output, and a stored key without that prefix is read as it is. A
 * missing file yields defaults, while an unreadable one throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace Valmevo.MonitorAgent.Core
{
    /// <summary>
    /// Configuration model for the monitor agent.
    /// </summary>
    public class AgentConfig
    {
        public string ServerUrl { get; set; } = "";
        public string SiteInfo { get; set; } = "";
        public string SiteNotes { get; set; } = "";
        public string ApiKey { get; set; } = "";
        /// <summary>
        /// A new AgentConfig starts enabled, but a file with no _MonitoringCheckBox element loads
        /// as disabled, because LegacySettings defaults that flag to false.
        /// </summary>
        public bool MonitoringEnabled { get; set; } = true;
        public bool StartWithWindows { get; set; } = false;
        /// <summary>
        /// MonitoringEngine turns this into milliseconds with a 6000 ms floor, so 60 gives a 60000
        /// ms cycle and any value below 6 gives 6000 ms.
        /// </summary>
        public int TimeIntervalSeconds { get; set; } = 60;

        public List<MonitoredDevice> Devices { get; set; } = new List<MonitoredDevice>();
    }

    /// <summary>
    /// Represents a device to monitor via ping.
    /// </summary>
    public class MonitoredDevice
    {
        public string IpAddress { get; set; } = "";
        public string Description { get; set; } = "";
        public string MacAddress { get; set; } = "";
        public string Manufacturer { get; set; } = "";
        public string Status { get; set; } = "-"; // "up", "down", or "-"
    }

    /// <summary>
    /// Handles serialization/deserialization of agent configuration.
    /// </summary>
    public static class ConfigSerializer
    {
        /// <summary>
        /// Decryption is attempted only on values that start with this marker, and encryption skips
        /// values that already carry it.
        /// </summary>
        private const string ENCRYPTED_PREFIX = "ENC:";
        [XmlRoot("AgentData")]
        public class AgentData
        {
            public SerializableListViewItems ListViewItems { get; set; } = new SerializableListViewItems();
            public LegacySettings Settings { get; set; } = new LegacySettings();
        }

        public class SerializableListViewItems
        {
            /// <summary>
            /// With XmlElement each row is written as a repeated ListViewItem element directly
            /// inside ListViewItems, with no extra wrapper element.
            /// </summary>
            [XmlElement("ListViewItem")]
            public List<SerializableListViewSubItems> ListViewItemData { get; set; } = new List<SerializableListViewSubItems>();
        }

        public class SerializableListViewSubItems
        {
            /// <summary>
            /// The columns are positional: 0 is the IP address, 1 the description, 2 the MAC
            /// address, 3 the manufacturer and 4 the status.
            /// </summary>
            [XmlElement("SubItem")]
            public string[] SubItems { get; set; }
        }

        /// <summary>
        /// XmlSerializer takes the element names from these property names, so renaming a property
        /// changes the file format and stops older files from loading that value.
        /// </summary>
        public class LegacySettings
        {
            public string _ServerTextBox { get; set; } = "";
            public string _SiteInfoTextBox { get; set; } = "";
            public string _SiteNoteTextBox { get; set; } = "";
            public string _ApiKeyTextBox { get; set; } = "";
            public bool _MonitoringCheckBox { get; set; } = false;
            public bool _StartWindowsCheckBox { get; set; } = false;
            /// <summary>
            /// Load casts this to int, which truncates, so a stored 90.7 becomes 90 seconds.
            /// </summary>
            public decimal _TimeInterval { get; set; } = 60;
        }

        public static AgentConfig Load(string filePath)
        {
            // A missing file is not an error: the defaults are enabled monitoring, a 60-second
            // interval and no devices.
            if (!File.Exists(filePath))
            {
                return new AgentConfig();
            }

            try
            {
                var xmlSerializer = new XmlSerializer(typeof(AgentData));
                AgentData agentData;

                using (var reader = new StreamReader(filePath))
                {
                    agentData = (AgentData)xmlSerializer.Deserialize(reader);
                }

                // Null text settings become empty strings, and [NEWLINE] markers in the notes
                // become Environment.NewLine, which undoes the encoding that Save applies.
                var config = new AgentConfig
                {
                    ServerUrl = agentData.Settings._ServerTextBox ?? "",
                    SiteInfo = agentData.Settings._SiteInfoTextBox ?? "",
                    SiteNotes = (agentData.Settings._SiteNoteTextBox ?? "").Replace("[NEWLINE]", Environment.NewLine),
                    ApiKey = DecryptApiKey(agentData.Settings._ApiKeyTextBox ?? ""),
                    MonitoringEnabled = agentData.Settings._MonitoringCheckBox,
                    StartWithWindows = agentData.Settings._StartWindowsCheckBox,
                    TimeIntervalSeconds = (int)agentData.Settings._TimeInterval,
                    Devices = new List<MonitoredDevice>()
                };

                // A file without a ListViewItems element loads with an empty device list.
                if (agentData.ListViewItems?.ListViewItemData != null)
                {
                    foreach (var item in agentData.ListViewItems.ListViewItemData)
                    {
                        // A row with no SubItems is skipped, and a short row fills the missing
                        // columns, so a row holding only an IP address and a description gets an
                        // empty MAC address and manufacturer and the status "-".
                        if (item.SubItems != null && item.SubItems.Length >= 1)
                        {
                            config.Devices.Add(new MonitoredDevice
                            {
                                IpAddress = item.SubItems.Length > 0 ? item.SubItems[0] ?? "" : "",
                                Description = item.SubItems.Length > 1 ? item.SubItems[1] ?? "" : "",
                                MacAddress = item.SubItems.Length > 2 ? item.SubItems[2] ?? "" : "",
                                Manufacturer = item.SubItems.Length > 3 ? item.SubItems[3] ?? "" : "",
                                Status = item.SubItems.Length > 4 ? item.SubItems[4] ?? "-" : "-"
                            });
                        }
                    }
                }

                return config;
            }
            catch (Exception ex)
            {
                // A config that can't be read is not replaced by the defaults, which a later save
                // would write over the stored settings and devices
                throw new InvalidDataException($"Cannot load {filePath}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Null fields are written as "" or "-", so every row has exactly five SubItems for Load to
        /// read back by position.
        /// </summary>
        public static void Save(string filePath, AgentConfig config)
        {
            var agentData = new AgentData
            {
                Settings = new LegacySettings
                {
                    _ServerTextBox = config.ServerUrl,
                    _SiteInfoTextBox = config.SiteInfo,
                    _SiteNoteTextBox = (config.SiteNotes ?? "").Replace(Environment.NewLine, "[NEWLINE]"),
                    _ApiKeyTextBox = EncryptApiKey(config.ApiKey),
                    _MonitoringCheckBox = config.MonitoringEnabled,
                    _StartWindowsCheckBox = config.StartWithWindows,
                    _TimeInterval = config.TimeIntervalSeconds
                },
                ListViewItems = new SerializableListViewItems
                {
                    ListViewItemData = new List<SerializableListViewSubItems>()
                }
            };

            foreach (var device in config.Devices)
            {
                agentData.ListViewItems.ListViewItemData.Add(new SerializableListViewSubItems
                {
                    SubItems = new[] { device.IpAddress ?? "", device.Description ?? "", device.MacAddress ?? "", device.Manufacturer ?? "", device.Status ?? "-" }
                });
            }

            // Atomic write: write to temp file, then move
            var directory = Path.GetDirectoryName(filePath);
            Directory.CreateDirectory(directory);
            // The document is written completely to the .tmp file first, so a failed serialization
            // leaves the existing config file untouched.
            var tempFile = filePath + ".tmp";
            using (var writer = new StreamWriter(tempFile))
            {
                var xmlSerializer = new XmlSerializer(typeof(AgentData));
                xmlSerializer.Serialize(writer, agentData);
            }

            // File.Move with two arguments throws if the destination exists, so the old file has
            // to be deleted before the temporary file can take its place.
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
            File.Move(tempFile, filePath);
        }

        /// <summary>
        /// Null and empty keys are returned unchanged. LocalMachine scope lets any account on this
        /// machine decrypt the value, but another machine cannot. If protection fails, the plain
        /// key is returned without the prefix, and Load then reads it back as it is.
        /// </summary>
        private static string EncryptApiKey(string plainText)
        {
            if (string.IsNullOrEmpty(plainText)) return plainText;
            // Don't double-encrypt
            if (plainText.StartsWith(ENCRYPTED_PREFIX)) return plainText;
            try
            {
                var bytes = Encoding.UTF8.GetBytes(plainText);
                var encrypted = ProtectedData.Protect(bytes, null, DataProtectionScope.LocalMachine);
                return ENCRYPTED_PREFIX + Convert.ToBase64String(encrypted);
            }
            catch { return plainText; }
        }

        /// <summary>
        /// A value with no prefix is treated as a plain key. Invalid Base64, or data that Unprotect
        /// rejects (for example, a file protected on another machine), yields an empty key instead
        /// of an exception.
        /// </summary>
        private static string DecryptApiKey(string storedValue)
        {
            if (string.IsNullOrEmpty(storedValue)) return storedValue;
            if (!storedValue.StartsWith(ENCRYPTED_PREFIX)) return storedValue;
            try
            {
                var encrypted = Convert.FromBase64String(storedValue.Substring(ENCRYPTED_PREFIX.Length));
                var decrypted = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.LocalMachine);
                return Encoding.UTF8.GetString(decrypted);
            }
            catch { return ""; }
        }
    }
}
