/*
 * Polls an update location on a WinForms timer, downloads and hash-checks a newer build, asks the
 * user, then hands the file copy to a batch script and exits. The constructor starts the timer at
 * once. Each tick calls CheckForUpdates, which runs UpdateWorker_DoWork on a BackgroundWorker
 * unless a run is already in progress. The worker passes an UpdateResult to
 * UpdateWorker_RunWorkerCompleted on the UI thread. The same file also holds a persisted
 * machine-ID helper, HTML and string helpers, an XML serializer for a ListView plus settings
 * fields, and plain data classes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Text;
using System.Web;
using System.Windows.Forms;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace LorviFen
{

    /// <summary>
    /// Carries the verified zip's temp path and its version from the worker thread to the
    /// completion handler through e.Result.
    /// </summary>
    public class UpdateResult
    {
        public string ZipPath { get; set; }
        public Version AvailableVersion { get; set; }
    }
    public class AutoUpdater
    {
        public string UpdateUrl { get; set; }    // URL where the version and update files are stored
        public int UpdateInterval { get; set; }  // Interval in seconds to check for updates

        /// <summary>
        /// A WinForms timer, so Tick runs on the UI thread; it is stopped while the confirmation
        /// dialog is open.
        /// </summary>
        private Timer _updateTimer;
        private BackgroundWorker _updateWorker;

        public event EventHandler UpdateCheckCompleted;
        public event EventHandler BeginUpdate;

        /// <summary>
        /// Set in the worker for any version that parses, even one that is not newer, and set again
        /// on the UI thread when an update is found.
        /// </summary>
        public Version AvailableVersion { get; private set; }

        /// <summary>
        /// The timer starts here, so the first check happens one interval after construction, not
        /// at construction.
        /// </summary>
        public AutoUpdater(string updateUrl, int updateInterval)
        {
            UpdateUrl = updateUrl;
            UpdateInterval = updateInterval;
            InitializeUpdateWorker();
            InitializeUpdateTimer();
        }

        private void InitializeUpdateWorker()
        {
            _updateWorker = new BackgroundWorker();
            _updateWorker.DoWork += UpdateWorker_DoWork;
            _updateWorker.RunWorkerCompleted += UpdateWorker_RunWorkerCompleted;
        }

        private void InitializeUpdateTimer()
        {
            _updateTimer = new Timer();
            // Converts seconds to milliseconds, so 3600 gives 3,600,000 ms. The WinForms Timer
            // rejects an Interval below 1, so UpdateInterval must be positive.
            _updateTimer.Interval = UpdateInterval * 1000;
            _updateTimer.Tick += (s, e) => CheckForUpdates();
            _updateTimer.Start();
        }

        /// <summary>
        /// Returns silently when there is no URL. The IsBusy check keeps at most one check running,
        /// so a tick that arrives during a slow download is dropped, not queued.
        /// </summary>
        public async void CheckForUpdates()
        {
            if (string.IsNullOrEmpty(UpdateUrl))
            {
                return;
            }

            if (!_updateWorker.IsBusy)
            {
                _updateWorker.RunWorkerAsync();
            }
        }


        /// <summary>
        /// Runs on a thread-pool thread. It sets e.Result only after the downloaded zip's SHA-256
        /// matches the hash from version.txt, and leaves it null when there is nothing to install.
        /// Web, format and verification errors are caught here, so the completion handler sees them
        /// as "no update". Any other exception reaches it as e.Error.
        /// </summary>
        private void UpdateWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                using (var webClient = new WebClient())
                {
                    // Throws WebException when the file cannot be fetched; the catch below ends
                    // the check with no result.
                    string versionString = webClient.DownloadString(UpdateUrl + "/version.txt").Trim();

                    // Version.txt holds "version|hash"; an update without a hash is not installed
                    string expectedVersionStr;
                    string expectedHash = null;
                    if (versionString.Contains("|"))
                    {
                        var parts = versionString.Split('|');
                        expectedVersionStr = parts[0].Trim();
                        expectedHash = parts[1].Trim().ToUpperInvariant();
                    }
                    else
                    {
                        expectedVersionStr = versionString;
                    }

                    // The ArgumentException thrown here is caught below, so a malformed version
                    // file ends the check quietly.
                    if (!Version.TryParse(expectedVersionStr, out var newVersion))
                    {
                        throw new ArgumentException("Version string is not in the correct format.");
                    }

                    // Version compares component by component, so 1.10.0 is greater than 1.9.0,
                    // unlike a string comparison.
                    var currentVersion = new Version(Application.ProductVersion);
                    AvailableVersion = newVersion;
                    if (newVersion > currentVersion)
                    {
                        // Only a newer version needs a hash. An equal or older version without one
                        // simply produces no result.
                        if (string.IsNullOrEmpty(expectedHash))
                        {
                            throw new InvalidOperationException("Update has no hash to verify.");
                        }
                        string zipUrl = UpdateUrl + "/Binaries.zip";
                        // A random file name means an earlier download in the temp folder is not
                        // overwritten.
                        string zipPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".zip");
                        webClient.DownloadFile(zipUrl, zipPath);

                        // Verify SHA256 hash
                        string actualHash = ComputeFileHash(zipPath);
                        // Both sides are upper-cased and the comparison ignores case anyway, so a
                        // lowercase hex value in version.txt still matches.
                        if (!actualHash.Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
                        {
                            // The rejected file is removed before the throw, so only verified zips
                            // reach the completion handler.
                            System.IO.File.Delete(zipPath);
                            throw new InvalidOperationException("Update file hash verification failed. Download may be corrupted or tampered.");
                        }

                        e.Result = new UpdateResult
                        {
                            ZipPath = zipPath,
                            AvailableVersion = newVersion
                        };
                    }
                }
            }
            catch (WebException)
            {
            }
            catch (ArgumentException)
            {
            }
            catch (InvalidOperationException)
            {
                // Hash missing or verification failed - the update will not be applied
            }
        }

        /// <summary>
        /// Returns the SHA-256 as 64 uppercase hex characters with no separators, the same form
        /// expectedHash is normalised to.
        /// </summary>
        private static string ComputeFileHash(string filePath)
        {
            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            using (var stream = File.OpenRead(filePath))
            {
                byte[] hash = sha256.ComputeHash(stream);
                return BitConverter.ToString(hash).Replace("-", "").ToUpperInvariant();
            }
        }
        /// <summary>
        /// Runs on the UI thread and has three outcomes. An uncaught worker error shows a message
        /// box. A result prompts the user and, on acceptance, extracts the zip, writes and starts a
        /// batch script, and exits the application. Otherwise only UpdateCheckCompleted is raised.
        /// </summary>
        private void UpdateWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                MessageBox.Show("Error checking for updates: " + e.Error.Message, "Update Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else if (e.Result != null)
            {
                var updateResult = (UpdateResult)e.Result;
                string zipPath = updateResult.ZipPath;
                Version newVersion = updateResult.AvailableVersion;
                // Read again here only to show the installed version in the dialog.
                var currentVersion = new Version(Application.ProductVersion);
                AvailableVersion = newVersion;
                UpdateCheckCompleted?.Invoke(this, EventArgs.Empty);

                // Show confirmation dialog; no further check runs while it is open
                _updateTimer.Stop();
                using (var confirmationForm = new UpdateConfirmationForm(currentVersion, newVersion))
                {
                    confirmationForm.ShowDialog();
                    // Restarted as soon as the dialog closes and before the accept/decline branch,
                    // so checks resume even after a decline.
                    _updateTimer.Start();

                    if (!confirmationForm.IsUpdateAccepted)
                    {
                        // Declining discards the verified zip, so the next tick that finds the
                        // update downloads it again.
                        File.Delete(zipPath);
                        return; // Exit if the update was declined
                    }
                }

                string tempFolder = Path.Combine(Path.GetTempPath(), "YourAppName_Update");

                // The fixed extraction folder is emptied first because ExtractToDirectory throws
                // when a destination file already exists.
                if (Directory.Exists(tempFolder))
                {
                    Directory.Delete(tempFolder, true);
                }

                System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, tempFolder);

                // GetTempFileName creates an empty temp file. The script is written to that name
                // plus ".bat", because the shell picks the interpreter by extension.
                string batchFilePath = Path.GetTempFileName() + ".bat";
                using (StreamWriter writer = new StreamWriter(batchFilePath))
                {
                    // Step order matters. The script kills the running executable by image name,
                    // waits for file handles to be released, and copies the extracted tree over
                    // the install folder (/e includes subfolders, /y overwrites, /i treats the
                    // target as a folder). It then waits again, relaunches, and deletes the
                    // extracted folder and itself.
                    writer.WriteLine("@echo off");
                    writer.WriteLine("taskkill /F /IM LorviFen.exe");
                    writer.WriteLine("timeout /t 3 /nobreak > nul");
                    writer.WriteLine("xcopy \"" + tempFolder + "\\*\" \"" + Path.GetDirectoryName(Application.ExecutablePath) + "\" /e /y /i");
                    writer.WriteLine("timeout /t 3 /nobreak > nul");
                    writer.WriteLine("\"" + Application.ExecutablePath + "\"");
                    writer.WriteLine("rd /s /q \"" + tempFolder + "\"");
                    writer.WriteLine("del \"" + batchFilePath + "\"");
                    writer.WriteLine("exit");
                }

                // With UseShellExecute the .bat extension resolves to the command interpreter. The
                // script runs as its own process, so it outlives Application.Exit below.
                Process.Start(new ProcessStartInfo()
                {
                    FileName = batchFilePath,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true,
                    UseShellExecute = true
                });
                // Raised before exit, so subscribers can react while the application is still
                // running.
                BeginUpdate?.Invoke(this, EventArgs.Empty);
                Application.Exit();
            }
            else
            {
                // Reached when no newer version was found or a caught error left e.Result null.
                UpdateCheckCompleted?.Invoke(this, EventArgs.Empty);
            }
        }

    }

    // Utilities shared across the agent (e.g., stable machine identifiers)
    internal static class common
    {
        // Shared, machine-wide folder for consistent agent identity and settings
        private static readonly string BaseFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Valmevo");
        private static readonly string AgentIdFile = Path.Combine(BaseFolder, "agent.id");

        /// <summary>
        /// Returns the ID saved in agent.id when that file exists. Otherwise it joins the hostname,
        /// registry MachineGuid, BIOS serial and C: volume serial, hashes them, saves the result
        /// and returns it. Reading the file first keeps the ID stable even if those values later
        /// change.
        /// </summary>
        public static string GetStableMachineId()
        {
            try
            {
                if (!Directory.Exists(BaseFolder))
                {
                    Directory.CreateDirectory(BaseFolder);
                }

                if (File.Exists(AgentIdFile))
                {
                    return File.ReadAllText(AgentIdFile).Trim();
                }

                var sb = new StringBuilder();
                // Hostname
                sb.Append(Environment.MachineName);
                // MachineGuid from registry
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    // The null-conditional calls append nothing when the key or value is missing,
                    // so the ID is still built from the remaining parts.
                    sb.Append(key?.GetValue("MachineGuid")?.ToString());
                }
                // BIOS serial number (WMI)
                using (var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS"))
                {
                    foreach (ManagementObject bios in searcher.Get())
                    {
                        sb.Append(bios["SerialNumber"]?.ToString());
                    }
                }
                // System drive serial
                using (var disk = new ManagementObjectSearcher("SELECT VolumeSerialNumber FROM Win32_LogicalDisk WHERE DeviceID='C:'"))
                {
                    foreach (ManagementObject logicalDisk in disk.Get())
                    {
                        sb.Append(logicalDisk["VolumeSerialNumber"]?.ToString());
                    }
                }

                // Hash to short, stable ID
                string raw = sb.ToString();
                string machineId;
                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    var bytes = System.Text.Encoding.UTF8.GetBytes(raw);
                    var hash = sha.ComputeHash(bytes);
                    // Sixteen hex characters are the first 8 bytes of the hash, so IDs look like
                    // "VIS-" followed by 16 uppercase hex characters.
                    machineId = BitConverter.ToString(hash).Replace("-", "").Substring(0, 16);
                }

                var agentId = "VIS-" + machineId;
                File.WriteAllText(AgentIdFile, agentId);
                return agentId;
            }
            catch
            {
                // Fallback - generate a random ID and persist it
                var fallback = "VIS-" + Environment.MachineName + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                // Any failure, including WMI or file errors, yields a random ID. Saving it lets
                // later calls read the same value; if the save fails, each call makes a new one.
                try
                {
                    if (!Directory.Exists(BaseFolder))
                    {
                        Directory.CreateDirectory(BaseFolder);
                    }
                    File.WriteAllText(AgentIdFile, fallback);
                }
                catch { }
                return fallback;
            }
        }
        /// <summary>
        /// Wraps each line, HTML-encoded, in its own div inside one outer div. An empty array gives
        /// only the outer pair.
        /// </summary>
        public static string ConvertLinesToHtml(string[] lines)
        {
            var htmlBuilder = new StringBuilder();

            htmlBuilder.AppendLine("<div>");

            foreach (string line in lines)
            {
                // Encode the line to handle special characters for HTML
                string encodedLine = HttpUtility.HtmlEncode(line);

                // Append each line within its own div tag
                htmlBuilder.AppendFormat("<div>{0}</div>", encodedLine);
                htmlBuilder.AppendLine(); // Optional, for better readability
            }

            htmlBuilder.AppendLine("</div>");

            return htmlBuilder.ToString();
        }

        // Strips every character that is not a letter or digit
        public static string RemoveNonAlphanumeric(string input)
        {
            // Null gives an empty result. Only ASCII letters and digits are kept, so accented
            // letters are removed too.
            return System.Text.RegularExpressions.Regex.Replace(input ?? string.Empty, "[^a-zA-Z0-9]+", "");
        }
    }

    /// <summary>
    /// Saves a ListView's rows and an AgentSettings object together as one XML document and
    /// restores them into the given controls. LoadFromFile expects the layout that SaveToFile
    /// produces.
    /// </summary>
    public class SettingsSerializer
    {
        [XmlRoot("ListViewItems")]
        public class SerializableListViewItems
        {
            [XmlElement("ListViewItem")]
            public List<SerializableListViewSubItems> ListViewItemData { get; set; }
        }

        public class SerializableListViewSubItems
        {
            [XmlElement("SubItem")]
            public string[] SubItems { get; set; }
        }

        public class AgentSettings
        {
            /// <summary>
            /// Property names, underscores included, become the XML element names, so a renamed
            /// property loads from older files with its default value.
            /// </summary>
            public string _ServerTextBox { get; set; }
            public string _SiteInfoTextBox { get; set; }
            public string _SiteNoteTextBox { get; set; }
            public string _ApiKeyTextBox { get; set; }
            public bool _MonitoringCheckBox { get; set; }
            public bool _StartWindowsCheckBox { get; set; }
            public decimal _TimeInterval { get; set; }
        }

        [XmlRoot("AgentData")]
        public class AgentData
        {
            public SerializableListViewItems ListViewItems { get; set; }
            public AgentSettings Settings { get; set; }
        }

        /// <summary>
        /// Changes the caller's agentSettings: _SiteNoteTextBox is replaced by its
        /// [NEWLINE]-encoded form and must not be null. Each row is stored as all of its subitem
        /// texts, the first being the item's own text.
        /// </summary>
        public void SaveToFile(ListView listView, string filePath, AgentSettings agentSettings)
        {
            // Replace newlines in the Site Note text box
            agentSettings._SiteNoteTextBox = agentSettings._SiteNoteTextBox.Replace(Environment.NewLine, "[NEWLINE]");

            // Create an instance of your serialization class for ListView items
            var listViewItemsData = new SerializableListViewItems
            {
                ListViewItemData = new List<SerializableListViewSubItems>()
            };

            // Add ListView items to the serializable item list
            foreach (ListViewItem listViewItem in listView.Items)
            {
                string[] subItems = new string[listViewItem.SubItems.Count];
                for (int i = 0; i < listViewItem.SubItems.Count; i++)
                {
                    subItems[i] = listViewItem.SubItems[i].Text;
                }
                listViewItemsData.ListViewItemData.Add(new SerializableListViewSubItems { SubItems = subItems });
            }

            // Combine ListView items and settings into one object
            var agentData = new AgentData
            {
                ListViewItems = listViewItemsData,
                Settings = agentSettings
            };

            // Serialize and save the combined object to an XML file
            var serializer = new XmlSerializer(typeof(AgentData));
            // StreamWriter replaces any existing file at filePath.
            using (var writer = new System.IO.StreamWriter(filePath))
            {
                serializer.Serialize(writer, agentData);
            }
        }

        /// <summary>
        /// A missing file shows an error box and changes nothing. Any failure while reading or
        /// applying is shown in a message box, and controls already filled keep their new values;
        /// the list is cleared before rows are re-added.
        /// </summary>
        public void LoadFromFile(ListView listView, string filePath, TextBox serverTextBox, TextBox siteInfoTextBox,
            TextBox siteNoteTextBox, TextBox APIkeyTextBox, CheckBox monitoringCheckBox, CheckBox startWindowsCheckBox,
            NumericUpDown timeInterval)
        {
            if (System.IO.File.Exists(filePath))
            {
                try
                {
                    var serializer = new XmlSerializer(typeof(AgentData));
                    AgentData agentData;

                    using (var reader = new System.IO.StreamReader(filePath))
                    {
                        agentData = (AgentData)serializer.Deserialize(reader);
                    }

                    listView.Items.Clear();

                    // Deserialize ListView items
                    foreach (var subItemData in agentData.ListViewItems.ListViewItemData)
                    {
                        // SubItems[0] becomes the item text and the rest are added as subitems,
                        // mirroring SaveToFile. A row with no subitems throws and is reported by
                        // the catch.
                        ListViewItem item = new ListViewItem(subItemData.SubItems[0]); // Main item with IP address
                        for (int i = 1; i < subItemData.SubItems.Length; i++)
                        {
                            item.SubItems.Add(subItemData.SubItems[i]);
                        }
                        listView.Items.Add(item);
                    }

                    // Deserialize settings
                    APIkeyTextBox.Text = agentData.Settings._ApiKeyTextBox ?? "";
                    serverTextBox.Text = agentData.Settings._ServerTextBox;
                    siteInfoTextBox.Text = agentData.Settings._SiteInfoTextBox;
                    siteNoteTextBox.Text = agentData.Settings._SiteNoteTextBox.Replace("[NEWLINE]", Environment.NewLine);
                    monitoringCheckBox.Checked = agentData.Settings._MonitoringCheckBox;
                    startWindowsCheckBox.Checked = agentData.Settings._StartWindowsCheckBox;
                    // NumericUpDown.Value throws when the saved number is outside the control's
                    // Minimum to Maximum range, and the catch reports it.
                    timeInterval.Value = agentData.Settings._TimeInterval;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error loading data from file: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            else
            {
                MessageBox.Show("The file does not exist: " + filePath, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }


    internal class ModelsClass
    {
        public ModelsClass()
        {

        }
    }

    public class ListViewItemData
    {
        public string ipCL { get; set; }
        public string descCL { get; set; }
        public string macCL { get; set; }
        public string manufCL { get; set; }
        public string statusCL { get; set; }
    }
    public class SiteStatus
    {
        public string SiteID { get; set; }
        public string SiteInfo { get; set; }
        public string SiteNotes { get; set; }
        public List<ListViewItemData> ListViewData { get; set; }
    }
}
