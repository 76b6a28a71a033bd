using System;
using System.Threading;
using System.Windows.Forms;

namespace LanreTra
{
    static class Program
    {
        /// <summary>
        /// The static field keeps the mutex referenced for the life of the process.
        /// </summary>
        private static Mutex _mutex;

        /// <summary>
        /// Shows a message box that automatically closes after a specified timeout.
        /// </summary>
        /// <param name="message">The message to display.</param>
        /// <param name="title">The title of the message box.</param>
        /// <param name="timeout">Timeout in milliseconds.</param>
        private static void ShowAutoClosingMessageBox(string message, string title, int timeout)
        {
            // Create an invisible form to serve as the parent for the message box.
            using (Form form = new Form())
            {
                form.FormBorderStyle = FormBorderStyle.None;
                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.Size = new System.Drawing.Size(0, 0); // Make the form invisible
                // The owner form is shown first. The delayed task closes it through Invoke, which
                // marshals the close onto the UI thread.
                form.Show();
                // Bring the hidden form into focus
                form.Focus();
                // Use a background task to close the form after the timeout
                System.Threading.Tasks.Task.Delay(timeout).ContinueWith((_) => form.Invoke(new Action(() => form.Close())));
                // Show the message box using the hidden form as its parent
                MessageBox.Show(form, message, title);
            }
        }

        [STAThread]
        static void Main()
        {
            // Initial ownership is granted only when the name is new. A second launch sees
            // createdNew false, shows the notice and exits.
            bool createdNew;
            // Create a named mutex with initial ownership to prevent multiple instances
            _mutex = new Mutex(true, "LanreTra", out createdNew);

            // If not created new (i.e., another instance exists), show a warning and exit
            if (!createdNew)
            {
                // Show a custom message box that closes itself after 15 seconds
                ShowAutoClosingMessageBox("Another instance of the application is already running.", "Multiple Instances", 15000);
                return;
            }

            // Set visual styles and compatible text rendering for UI elements
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Create the main application form
            AgentForm agentForm = new AgentForm();
            // Releases the single-instance mutex when an update begins, so a copy started by the
            // update is not refused. ReleaseMutex succeeds only on the thread that owns the mutex,
            // which is the thread running Main.
            agentForm.AutoUpdaterInstance.BeginUpdate += (s, e) => _mutex.ReleaseMutex();
            Application.Run(agentForm);
        }
    }
}

namespace LorviFen
{
    public enum DataIdentifier
    {
        Message,
        LogIn,
        LogOut,
        Null
    }
}
