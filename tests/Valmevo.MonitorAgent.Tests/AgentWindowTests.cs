/*
 * xUnit tests that drive AgentForm and AutoUpdater through real WinForms controls, a loopback HTTP
 * server and the current user's registry. Controls are looked up by the Name AgentForm gives each
 * one, so renaming a control breaks these tests. Scans, monitoring cycles and update checks run
 * through RunOnUiThread, which pumps messages until the task ends. Update dialogs are answered by
 * a timer-driven helper that presses Decline. The base class moves the agent's folders aside, so
 * each test starts with no saved settings or queue.
 */
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using LanreTra;
using LorviFen;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Valmevo.MonitorAgent.Tests
{
    public class AgentWindowTests : AgentFilesTest
    {
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// Searches child controls recursively and requires exactly one match, so a missing or
        /// duplicated Name fails the test here.
        /// </summary>
        private static T Find<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true).Single();

        /// <summary>
        /// Shows the form so its Load handler runs, which also starts the updater's first check.
        /// </summary>
        private static AgentForm ShowWindow()
        {
            var form = new AgentForm();
            form.Show();
            return form;
        }

        [Fact]
        public void SavedSettingsLoadBackIntoANewWindow()
        {
            // Two lines, to prove that newlines in the notes survive a save and a reload.
            string notes = "Rack A" + Environment.NewLine + "Rack B";
            using (var form = ShowWindow())
            {
                Find<TextBox>(form, "serverTextBox").Text = "monitor.example";
                Find<TextBox>(form, "siteInfoTextBox").Text = "Branch 7";
                Find<TextBox>(form, "siteNoteTextBox").Text = notes;
                Find<TextBox>(form, "APIkeyTextBox").Text = "window-key";
                // Checked so that saving writes the Run value; the second save, with the box
                // cleared, must remove it.
                Find<CheckBox>(form, "startWindowsCheckBox").Checked = true;
                Find<NumericUpDown>(form, "timeInterval").Value = 3600;
                Find<ListView>(form, "listView").Items.Add(new ListViewItem(new[] { "127.0.0.1", "gateway", "AABBCCDDEEFF", "Acme", "up" }));
                // PerformClick runs SaveButton_Click synchronously, so the file and the registry
                // are written before the form is disposed.
                Find<Button>(form, "saveButton").PerformClick();
            }
            using (var runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath))
                Assert.NotNull(runKey.GetValue("LorviFen"));

            using (var form = ShowWindow())
            {
                Assert.Equal("monitor.example", Find<TextBox>(form, "serverTextBox").Text);
                Assert.Equal("Branch 7", Find<TextBox>(form, "siteInfoTextBox").Text);
                Assert.Equal(notes, Find<TextBox>(form, "siteNoteTextBox").Text);
                Assert.Equal("window-key", Find<TextBox>(form, "APIkeyTextBox").Text);
                Assert.Equal(3600, Find<NumericUpDown>(form, "timeInterval").Value);
                // Monitoring was never checked before saving, so the reloaded checkbox must be
                // unchecked as well.
                Assert.False(Find<CheckBox>(form, "monitoringCheckBox").Checked);
                var row = Assert.Single(Find<ListView>(form, "listView").Items.Cast<ListViewItem>());
                Assert.Equal(new[] { "127.0.0.1", "gateway", "AABBCCDDEEFF", "Acme", "up" }, row.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text));

                Find<CheckBox>(form, "startWindowsCheckBox").Checked = false;
                Find<Button>(form, "saveButton").PerformClick();
            }
            // The second save deleted the Run value, which also leaves the test user's registry as
            // the test found it.
            using (var runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath))
                Assert.Null(runKey.GetValue("LorviFen"));
        }

        [Fact]
        public void ScanListsAnsweringAddressesOnce()
        {
            using (var form = ShowWindow())
            {
                var listView = Find<ListView>(form, "listView");
                RunOnUiThread(() => new NetworkScanner().ScanNetworkAsync(IPAddress.Parse("127.0.0.1"), IPAddress.Parse("127.0.0.2"), listView));
                RunOnUiThread(() => new NetworkScanner().ScanNetworkAsync(IPAddress.Parse("127.0.0.1"), IPAddress.Parse("127.0.0.3"), listView));

                var rows = listView.Items.Cast<ListViewItem>().ToList();
                Assert.Equal(new[] { "127.0.0.1", "127.0.0.2", "127.0.0.3" }, rows.Select(r => r.Text).OrderBy(ip => ip));
                // The scan fills the status column with "-"; up or down come from a monitoring
                // cycle.
                Assert.All(rows, r => Assert.Equal("-", r.SubItems[4].Text));
            }
        }

        [Fact]
        public void MonitoringCycleReportsTheRowsToTheServer()
        {
            using (var server = new LoopbackServer())
            using (var form = ShowWindow())
            {
                Find<TextBox>(form, "serverTextBox").Text = server.Url;
                Find<TextBox>(form, "APIkeyTextBox").Text = "window-key";
                Find<TextBox>(form, "siteNoteTextBox").Text = "Rack A" + Environment.NewLine + "<b>";
                var listView = Find<ListView>(form, "listView");
                // The status starts as "-", so the assertion below shows that the cycle's ping
                // replaced it.
                listView.Items.Add(new ListViewItem(new[] { "127.0.0.1", "gateway", " ", " ", "-" }));

                RunOnUiThread(form.MonitorOnceAsync);

                Assert.Equal("up", listView.Items[0].SubItems[4].Text);
                Assert.Contains("Reported to server (200)", Find<Label>(form, "statusLabel").Text);
                var post = Assert.Single(server.Posts);
                Assert.Equal("window-key", post.ApiKey);
                var body = JObject.Parse(post.Body);
                // The notes are escaped line by line: "<b>" arrives as "&lt;b&gt;" inside its own
                // div.
                Assert.Contains("<div>Rack A</div>", (string)body["SiteNotes"]);
                Assert.Contains("<div>&lt;b&gt;</div>", (string)body["SiteNotes"]);
                Assert.Equal("gateway", (string)body["ListViewData"][0]["descCL"]);
                Assert.Equal("up", (string)body["ListViewData"][0]["statusCL"]);
            }
        }

        // Answers every update dialog with Decline once the given time has passed, counting the
        // most dialogs open at once
        private sealed class DialogDecliner : IDisposable
        {
            /// <summary>
            /// A WinForms timer ticks on the UI thread, so it fires wherever that thread pumps
            /// messages, including inside a dialog's message loop.
            /// </summary>
            private readonly Timer _timer = new Timer { Interval = 100 };
            public int MostOpen { get; private set; }

            public DialogDecliner(double afterSeconds, Action beforeDecline = null)
            {
                // Fixed at construction. With 0, the first tick that finds a dialog declines it;
                // with 4, the dialog stays open about four seconds first.
                DateTime declineAt = DateTime.UtcNow.AddSeconds(afterSeconds);
                _timer.Tick += (s, e) =>
                {
                    var dialogs = Application.OpenForms.OfType<UpdateConfirmationForm>().ToList();
                    MostOpen = Math.Max(MostOpen, dialogs.Count);
                    // The count is recorded before the time check, so MostOpen also sees dialogs
                    // that stay open while the decliner waits.
                    if (dialogs.Count == 0 || DateTime.UtcNow < declineAt) return;
                    beforeDecline?.Invoke();
                    // Declines the newest dialog, finding its button by the text "Decline".
                    dialogs.Last().Controls.OfType<Button>().Single(b => b.Text == "Decline").PerformClick();
                };
                _timer.Start();
            }

            public void Dispose() => _timer.Dispose();
        }

        private static void WaitForFirstCheck(AutoUpdater updater, bool checkNow)
        {
            // Subscribes before any check starts so a fast completion is not missed. With checkNow
            // false, the test waits for the updater's own interval to run the first check.
            RunOnUiThread(() =>
            {
                var completed = new TaskCompletionSource<bool>();
                updater.UpdateCheckCompleted += (s, e) => completed.TrySetResult(true);
                if (checkNow) updater.CheckForUpdates();
                return completed.Task;
            });
        }

        [Theory]
        [InlineData(1, true, true)]
        [InlineData(0, true, false)]
        [InlineData(1, false, false)]
        public void UpdaterInstallsNothingUnlessANewerVerifiedBuildIsOffered(int majorStep, bool hashed, bool zipFetched)
        {
            var current = new Version(Application.ProductVersion);
            // Three cases: a newer version with a hash, the same version with a hash, and a newer
            // version with no hash. Only the first should fetch the zip, and none may raise
            // BeginUpdate.
            var offered = new Version(current.Major + majorStep, current.Minor, current.Build, current.Revision);
            using (var server = new LoopbackServer())
            using (new DialogDecliner(0))
            {
                server.Files["/version.txt"] = Encoding.ASCII.GetBytes(offered + (hashed ? "|" + new string('0', 64) : ""));
                server.Files["/Binaries.zip"] = Encoding.ASCII.GetBytes("not the published build");
                var updater = new AutoUpdater(server.Url, 3600);
                bool began = false;
                updater.BeginUpdate += (s, e) => began = true;

                WaitForFirstCheck(updater, true);

                Assert.False(began);
                // AvailableVersion reports the offered version even when nothing is installed.
                Assert.Equal(offered, updater.AvailableVersion);
                Assert.Equal(zipFetched, server.Gets.Contains("/Binaries.zip"));
            }
        }

        [Fact]
        public void UpdaterAsksOnceWhileItsDialogIsOpen()
        {
            byte[] zip = Encoding.ASCII.GetBytes("an update");
            string hash;
            // The offered hash is the zip's SHA-256 as uppercase hex with the dashes removed, so
            // the offer matches the file that is served.
            using (var sha256 = SHA256.Create())
                hash = BitConverter.ToString(sha256.ComputeHash(zip)).Replace("-", "");
            using (var server = new LoopbackServer())
            using (var decliner = new DialogDecliner(4, () => server.Files.Remove("/version.txt")))
            {
                server.Files["/version.txt"] = Encoding.ASCII.GetBytes(new Version(Application.ProductVersion).Major + 1 + ".0|" + hash);
                server.Files["/Binaries.zip"] = zip;
                // An interval of one second means several checks fall within the four seconds the
                // dialog stays open.
                var updater = new AutoUpdater(server.Url, 1);

                WaitForFirstCheck(updater, false);

                // Only one dialog was ever open at a time, although repeated checks saw the same
                // offer.
                Assert.Equal(1, decliner.MostOpen);
            }
        }
    }
}
