/*
 * Modal prompt that counts down 30 seconds and treats the timeout as acceptance. A one-second
 * Timer decrements _timeRemaining and closes the form with IsUpdateAccepted set when the count
 * reaches zero. Accept and Decline set the flag and close early. Closing with the window's close
 * box leaves IsUpdateAccepted false, so the caller treats that as a decline.
 */
using System;
using System.Windows.Forms;

namespace LorviFen
{
    public class UpdateConfirmationForm : Form
    {
        public bool IsUpdateAccepted { get; private set; }

        private Timer _timer;
        private int _timeRemaining;
        private Label _messageLabel;
        private Button _acceptButton;
        private Button _declineButton;

        public UpdateConfirmationForm(Version currentVersion, Version availableVersion)
        {
            _timeRemaining = 30; // 30 seconds countdown

            // Initialize Timer
            _timer = new Timer();
            _timer.Interval = 1000; // 1 second
            _timer.Tick += Timer_Tick;
            // The countdown starts at construction, so time before ShowDialog is called also
            // counts.
            _timer.Start();
            FormClosed += (s, e) => _timer.Stop(); // Accept, Decline or close box ends the countdown

            // Initialize UI Components
            _messageLabel = new Label()
            {
                Text = $"Current Version: {currentVersion}, New Version: {availableVersion}. Do you want to update now? (Auto update in {_timeRemaining}s)",
                AutoSize = true,
                Location = new System.Drawing.Point(10, 10)
            };

            _acceptButton = new Button()
            {
                Text = "Accept",
                Location = new System.Drawing.Point(10, 40)
            };
            _acceptButton.Click += AcceptButton_Click;

            _declineButton = new Button()
            {
                Text = "Decline",
                Location = new System.Drawing.Point(90, 40)
            };
            _declineButton.Click += DeclineButton_Click;

            // Add Controls to Form
            Controls.Add(_messageLabel);
            Controls.Add(_acceptButton);
            Controls.Add(_declineButton);

            this.AutoSize = true;
            this.StartPosition = FormStartPosition.CenterScreen;
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            _timeRemaining--;
            // Example: starting from 30, the 30th tick brings the count to 0, about 30 seconds in,
            // and accepts the update.
            if (_timeRemaining <= 0)
            {
                _timer.Stop();
                IsUpdateAccepted = true;
                this.Close();
            }
            else
            {
                // Later updates use this text, which no longer shows the two version numbers from
                // the first label.
                _messageLabel.Text = $"There is a new update available. Do you want to update now? (Auto update in {_timeRemaining}s)";
            }
        }

        private void AcceptButton_Click(object sender, EventArgs e)
        {
            IsUpdateAccepted = true;
            this.Close();
        }

        private void DeclineButton_Click(object sender, EventArgs e)
        {
            IsUpdateAccepted = false;
            this.Close();
        }
        private void InitializeComponent()
        {
                this.SuspendLayout();
                // 
                // UpdateConfirmationForm
                // 
                this.ClientSize = new System.Drawing.Size(284, 261);
                this.Name = "UpdateConfirmationForm";
                this.Load += new System.EventHandler(this.UpdateConfirmationForm_Load);
                this.ResumeLayout(false);

        }

        private void UpdateConfirmationForm_Load(object sender, EventArgs e)
        {

        }
    }
}
