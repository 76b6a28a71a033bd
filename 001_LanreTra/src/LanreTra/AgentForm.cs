/*
 * A Windows Forms window that lists devices on the local network, keeps its settings in an XML
 * file under the user's local application data, and on a timer pings each listed device and posts
 * the rows with site details to a server. The constructor builds the controls, loads any saved
 * settings into them and only then starts or stops the timer, so the timer follows the loaded
 * checkbox and interval. Saving writes the file, adds or removes the per-user Run registry value
 * and reapplies the timer. Each tick runs MonitorOnceAsync, which a flag keeps from overlapping
 * itself. The auto-updater's first check waits for the form's Load event.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows.Forms;
using LorviFen;
using Microsoft.Win32;

namespace LanreTra
{
    public class AgentForm : Form
    {
        // The place Core's Constants.LegacyConfigFilePath names, so the service migrates it
        private static readonly string SettingsFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Valmevo", "Agent", "MonitoringAgentSetting.xml");

        /// <summary>
        /// Per-user autostart key: SaveButton_Click writes or deletes a value named after the
        /// product here, so Windows starts the executable at logon or stops doing so.
        /// </summary>
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Passed to AutoUpdater as its check interval, in seconds: 3600 is one hour.
        /// </summary>
        private const int UpdateCheckIntervalSeconds = 3600;

        /// <summary>
        /// Created at the end of the constructor, and its first check starts from the Load handler.
        /// </summary>
        public AutoUpdater AutoUpdaterInstance { get; private set; }

        private ListView listView;
        private TextBox serverTextBox;
        private TextBox siteInfoTextBox;
        private TextBox siteNoteTextBox;
        private TextBox APIkeyTextBox;
        private CheckBox monitoringCheckBox;
        private CheckBox startWindowsCheckBox;
        private NumericUpDown timeInterval;
        private Button scanButton;
        private Button saveButton;
        private Label statusLabel;
        private Timer _monitoringTimer;
        /// <summary>
        /// Set while MonitorOnceAsync runs. A tick that arrives while a ping or send is still
        /// awaited returns at once instead of starting a second cycle.
        /// </summary>
        private bool _cycleRunning;

        public AgentForm()
        {
            Text = "Valmevo Monitor Agent";
            ClientSize = new Size(760, 500);
            StartPosition = FormStartPosition.CenterScreen;

            // Columns in the order NetworkScanner fills them, named as ListViewItemData
            listView = new ListView()
            {
                Name = "listView",
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                Location = new Point(10, 10),
                Size = new Size(740, 220)
            };
            // Column order matters because MonitorOnceAsync reads SubItems by index: index 0 must
            // stay the IP and index 4 the status.
            listView.Columns.Add("ipCL", "IP", 110);
            listView.Columns.Add("descCL", "Description", 200);
            listView.Columns.Add("macCL", "MAC", 120);
            listView.Columns.Add("manufCL", "Manufacturer", 220);
            listView.Columns.Add("statusCL", "Status", 70);

            scanButton = new Button() { Name = "scanButton", Text = "Scan", Location = new Point(10, 240) };
            scanButton.Click += ScanButton_Click;

            serverTextBox = new TextBox() { Name = "serverTextBox", Width = 300 };
            siteInfoTextBox = new TextBox() { Name = "siteInfoTextBox", Width = 300 };
            APIkeyTextBox = new TextBox() { Name = "APIkeyTextBox", Width = 300 };
            // The Maximum is int.MaxValue / 1000 so the seconds-to-milliseconds product in
            // ApplyMonitoringTimer still fits an int: 2147483 * 1000 = 2147483000, below
            // 2147483647. Minimum 1 keeps the timer interval above zero, and the default 60 gives
            // a one-minute cycle.
            timeInterval = new NumericUpDown() { Name = "timeInterval", Minimum = 1, Maximum = int.MaxValue / 1000, Value = 60, Width = 100 };
            siteNoteTextBox = new TextBox()
            {
                Name = "siteNoteTextBox",
                Multiline = true,
                AcceptsReturn = true,
                ScrollBars = ScrollBars.Vertical,
                Location = new Point(440, 300),
                Size = new Size(310, 130)
            };
            monitoringCheckBox = new CheckBox() { Name = "monitoringCheckBox", Text = "Monitoring", Location = new Point(130, 405), AutoSize = true };
            startWindowsCheckBox = new CheckBox() { Name = "startWindowsCheckBox", Text = "Start with Windows", Location = new Point(250, 405), AutoSize = true };

            saveButton = new Button() { Name = "saveButton", Text = "Save", Location = new Point(10, 450) };
            saveButton.Click += SaveButton_Click;
            statusLabel = new Label() { Name = "statusLabel", AutoSize = true, Location = new Point(100, 455) };

            AddField("Server", serverTextBox, 275);
            AddField("Site info", siteInfoTextBox, 305);
            AddField("API key", APIkeyTextBox, 335);
            AddField("Interval (s)", timeInterval, 365);
            Controls.Add(new Label() { Text = "Site notes", AutoSize = true, Location = new Point(440, 278) });
            Controls.Add(listView);
            Controls.Add(scanButton);
            Controls.Add(siteNoteTextBox);
            Controls.Add(monitoringCheckBox);
            Controls.Add(startWindowsCheckBox);
            Controls.Add(saveButton);
            Controls.Add(statusLabel);

            _monitoringTimer = new Timer();
            // The async lambda does not hold up the timer, so further ticks can fire while a cycle
            // is still awaiting; the _cycleRunning flag drops those ticks.
            _monitoringTimer.Tick += async (s, e) => await MonitorOnceAsync();

            // With no settings file the controls keep their defaults: the monitoring checkbox
            // starts unchecked, so the timer stays off, and the interval stays 60 seconds.
            if (File.Exists(SettingsFilePath))
            {
                new SettingsSerializer().LoadFromFile(listView, SettingsFilePath, serverTextBox, siteInfoTextBox,
                    siteNoteTextBox, APIkeyTextBox, monitoringCheckBox, startWindowsCheckBox, timeInterval);
            }
            // Runs after loading so the timer takes the loaded interval and checkbox state rather
            // than the defaults.
            ApplyMonitoringTimer();

            // UpdateUrl comes from appSettings. A missing key yields null, which is passed to
            // AutoUpdater unchanged.
            AutoUpdaterInstance = new AutoUpdater(ConfigurationManager.AppSettings["UpdateUrl"], UpdateCheckIntervalSeconds);
            // The check is deferred to Load, so it starts only once the window is first shown.
            Load += (s, e) => AutoUpdaterInstance.CheckForUpdates();
        }

        private void AddField(string caption, Control control, int top)
        {
            // The caption sits at x=10, 3 pixels lower than the control so its text lines up with
            // the control's text. The control goes at x=130 on the same row.
            Controls.Add(new Label() { Text = caption, AutoSize = true, Location = new Point(10, top + 3) });
            control.Location = new Point(130, top);
            Controls.Add(control);
        }

        private async void ScanButton_Click(object sender, EventArgs e)
        {
            // Disabled for the whole scan so a second click cannot start another scan into the
            // same list. The finally re-enables it even when the scan throws.
            scanButton.Enabled = false;
            try
            {
                // LocalNetwork supplies the first and last usable host addresses, and the scanner
                // fills listView with the range between them.
                LocalNetwork network = new LocalNetwork();
                await new NetworkScanner().ScanNetworkAsync(network.FirstUsableIp, network.LastUsableIp, listView);
            }
            finally
            {
                scanButton.Enabled = true;
            }
        }

        private void SaveButton_Click(object sender, EventArgs e)
        {
            // Creates the settings folder first, because on a first save the folder may not exist
            // yet.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFilePath));
            // Packs the current control values into AgentSettings; the list rows are written from
            // listView itself.
            new SettingsSerializer().SaveToFile(listView, SettingsFilePath, new SettingsSerializer.AgentSettings
            {
                _ServerTextBox = serverTextBox.Text,
                _SiteInfoTextBox = siteInfoTextBox.Text,
                _SiteNoteTextBox = siteNoteTextBox.Text,
                _ApiKeyTextBox = APIkeyTextBox.Text,
                _MonitoringCheckBox = monitoringCheckBox.Checked,
                _StartWindowsCheckBox = startWindowsCheckBox.Checked,
                _TimeInterval = timeInterval.Value
            });

            // CreateSubKey opens the Run key, or creates it when absent, so both branches below
            // have a key to work on.
            using (RegistryKey runKey = Registry.CurrentUser.CreateSubKey(RunKeyPath))
            {
                // The path is quoted so a space in the executable's folder does not split the
                // command. DeleteValue with false does not throw when the value is already gone,
                // so saving unchecked twice is harmless.
                if (startWindowsCheckBox.Checked)
                    runKey.SetValue(Application.ProductName, "\"" + Application.ExecutablePath + "\"");
                else
                    runKey.DeleteValue(Application.ProductName, false);
            }

            // Reapplies the timer so a changed interval or monitoring checkbox takes effect
            // without reopening the window.
            ApplyMonitoringTimer();
            statusLabel.Text = "Settings saved";
        }

        private void ApplyMonitoringTimer()
        {
            // Converts seconds to milliseconds: 60 gives 60000. Interval is set before Enabled, so
            // a timer that has just been enabled already runs with the new period.
            _monitoringTimer.Interval = (int)timeInterval.Value * 1000;
            _monitoringTimer.Enabled = monitoringCheckBox.Checked;
        }

        // One monitoring cycle: ping each row, then report the rows to the server
        public async Task MonitorOnceAsync()
        {
            // The flag is checked and set on the UI thread before the first await, so a re-entrant
            // tick sees it and leaves.
            if (_cycleRunning)
                return;
            _cycleRunning = true;
            try
            {
                // Snapshots the rows so the ping results below match the same items by index, even
                // if the list changes while the pings are awaited.
                List<ListViewItem> items = listView.Items.Cast<ListViewItem>().ToList();
                // All rows are pinged at once. Task.WhenAll returns results in input order, so
                // up[i] belongs to items[i]. PingAsync returns false instead of throwing, so one
                // bad address cannot fail the batch.
                bool[] up = await Task.WhenAll(items.Select(item => PingAsync(item.Text)));
                for (int i = 0; i < items.Count; i++)
                    items[i].SubItems[4].Text = up[i] ? "up" : "down";

                // The internet check runs on a pool thread so the UI does not block on it. Without
                // access the cycle stops here, after the status column has been updated, and
                // nothing is sent.
                if (!await Task.Run(() => NetworkUtils.HasInternetAccess()))
                {
                    statusLabel.Text = DateTime.Now.ToString("T") + " No internet access";
                    return;
                }

                // SiteID comes from common.GetStableMachineId, and the notes lines become HTML;
                // the window test expects each line in its own div, with markup escaped.
                SiteStatus status = new SiteStatus
                {
                    SiteID = common.GetStableMachineId(),
                    SiteInfo = siteInfoTextBox.Text,
                    SiteNotes = common.ConvertLinesToHtml(siteNoteTextBox.Lines),
                    ListViewData = items.Select(item => new ListViewItemData
                    {
                        ipCL = item.SubItems[0].Text,
                        descCL = item.SubItems[1].Text,
                        macCL = item.SubItems[2].Text,
                        manufCL = item.SubItems[3].Text,
                        statusCL = item.SubItems[4].Text
                    }).ToList()
                };

                // SendJsonDataAsync reports success as a bool, and the status line then adds the
                // static LastStatusCode, plus LastError on failure. A rejected key, for example,
                // shows as "Report failed (401): Unauthorized - check API key".
                bool sent = await CommunicationsClass.SendJsonDataAsync(serverTextBox.Text, status, APIkeyTextBox.Text);
                statusLabel.Text = DateTime.Now.ToString("T") + (sent
                    ? " Reported to server (" + CommunicationsClass.LastStatusCode + ")"
                    : " Report failed (" + CommunicationsClass.LastStatusCode + "): " + CommunicationsClass.LastError);
            }
            finally
            {
                // Cleared in finally, so an exception or the no-internet early return cannot leave
                // later ticks locked out.
                _cycleRunning = false;
            }
        }

        /// <summary>
        /// Returns true only for a successful echo within 1000 ms. A timeout, an unreachable host
        /// or an exception, such as one from an unparsable address, all give false.
        /// </summary>
        private static async Task<bool> PingAsync(string ipAddress)
        {
            try
            {
                using (Ping ping = new Ping())
                {
                    PingReply reply = await ping.SendPingAsync(ipAddress, 1000);
                    return reply.Status == IPStatus.Success;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
