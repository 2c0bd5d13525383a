/*
 * A small popup that shows an optional message and closes itself after five one-second ticks of a
 * DispatcherTimer on the UI thread. The constructor that takes a message chains to the
 * parameterless one, so the timer is already running when the text is set.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Views.Dialogs
{
    /// <summary>
    /// Resume popup window - shows a message and closes itself after a short countdown
    /// </summary>
    public partial class ResumePopup : Window
    {
        private DispatcherTimer? _countdownTimer;
        /// <summary>
        /// Seconds left; the first tick lowers this to 4, so the label never shows 5, and the fifth
        /// tick closes the window.
        /// </summary>
        private int _countdownSeconds = 5;

        public ResumePopup()
        {
            InitializeComponent();
            
            // Start countdown timer
            try
            {
                _countdownTimer = new DispatcherTimer();
                _countdownTimer.Interval = TimeSpan.FromSeconds(1);
                _countdownTimer.Tick += CountdownTimer_Tick;
                _countdownTimer.Start();
            }
            catch (Exception)
            {
                // Ignore timer errors
            }
        }

        public ResumePopup(string message) : this()
        {
            MessageText.Text = message;
        }

        private void CountdownTimer_Tick(object? sender, EventArgs e)
        {
            try
            {
                _countdownSeconds--;
                
                // A tick that takes the count from 5 to 4 shows "4 seconds", and the tick that
                // takes it from 1 to 0 goes to the close branch.
                if (_countdownSeconds > 0)
                {
                    CountdownText.Text = string.Format(LocalizationManager.Tr("Notification will close in {0} seconds..."), _countdownSeconds);
                }
                else
                {
                    // Stop timer and close window
                    _countdownTimer?.Stop();
                    CountdownText.Text = LocalizationManager.Tr("Closing...");
                    // The timer is stopped before Close so that no later tick tries to close the
                    // window again.
                    Close();
                }
            }
            catch (Exception)
            {
                // Ignore errors
            }
        }
    }
}
