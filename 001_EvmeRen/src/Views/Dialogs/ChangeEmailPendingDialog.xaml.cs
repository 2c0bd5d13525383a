/*
 * Waits for an email change to be confirmed through the link sent to the current address, polling
 * the account profile every four seconds. Each tick refreshes the profile through the server
 * fetcher. It then compares the cached email with the new address, trimmed and case-insensitively.
 * A match stops polling, shows a green confirmation, and closes as success after 1.3 seconds.
 * Closing by hand reports success only if the match has already happened. Two flags keep async
 * ticks from overlapping and stop any work after success.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Server;

namespace EvmeRen.Views.Dialogs
{
    /// <summary>
    /// Shown while an email-change confirmation link is waiting on the user's CURRENT inbox.
    /// The link there does the actual switch server-side; WE poll the account profile until
    /// cache.Current.Email == the pending new address, then show confirmation and auto-close
    /// (DialogResult = true on success, false on cancel).
    /// </summary>
    public partial class ChangeEmailPendingDialog : Window
    {
        private readonly string _oldEmail;
        private readonly string _newEmail;
        private readonly System.Windows.Threading.DispatcherTimer _poll;
        private bool _busy;
        private bool _done;

        public ChangeEmailPendingDialog(string oldEmail, string newEmail)
        {
            InitializeComponent();
            // Null inputs become empty strings. Only the new address is trimmed, because it is the
            // one compared against the profile.
            _oldEmail = oldEmail ?? string.Empty;
            _newEmail = (newEmail ?? string.Empty).Trim();

            try
            {
                // Owner is set only to a loaded, visible main window that is not this one. Any
                // throw while setting it is swallowed and leaves the dialog unowned.
                if (Application.Current?.MainWindow is { } w
                    && !ReferenceEquals(w, this) && w.IsLoaded && w.IsVisible)
                    Owner = w;
            }
            catch { }

            BodyText.Text = string.Format(Tr("We sent a confirmation link to {0}. Open it and confirm to change your EvmeRen email to {1}."),
                _oldEmail, _newEmail);
            WarningText.Text = Tr("For your security the link was sent to your current address. If you didn't request this change, change your password immediately.");
            AutoCloseText.Text = Tr("This window closes automatically once you confirm. You can keep using EvmeRen in the meantime.");
            StatusText.Text = Tr("Waiting for you to confirm...");

            // DispatcherTimer ticks run on the UI thread, so PollAsync can update controls
            // directly. Starting waits for Loaded, and stopping is tied to Closed.
            _poll = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            _poll.Tick += async (_, _) => await PollAsync();
            Loaded += (_, _) => _poll.Start();
            Closed += (_, _) => { try { _poll.Stop(); } catch { } };
        }

        private async Task PollAsync()
        {
            // Ticks keep firing while a fetch is awaited, so a slow fetch could overlap the next
            // tick. _busy drops ticks while one is in flight, and _done drops every tick after
            // success.
            if (_busy || _done) return;
            _busy = true;
            try
            {
                var fetcher = App.Services?.GetService<ServerMeFetcher>();
                var cache = App.Services?.GetService<L6DB2Cache>();
                // Missing services skip this tick quietly. The finally block still clears _busy,
                // so the next tick tries again.
                if (fetcher == null || cache == null) return;
                await fetcher.FetchAsync();
                var current = cache.Current?.Email;
                if (!string.IsNullOrEmpty(current)
                    && string.Equals(current.Trim(), _newEmail, StringComparison.OrdinalIgnoreCase))
                {
                    _done = true;
                    try { _poll.Stop(); } catch { }
                    OnConfirmed();
                }
            }
            catch { /* transient network/parse failure — try again next tick */ }
            finally { _busy = false; }
        }

        private void OnConfirmed()
        {
            StatusDot.Fill = new SolidColorBrush(Color.FromRgb(63, 191, 111));
            StatusText.Foreground = new SolidColorBrush(Color.FromRgb(63, 191, 111));
            StatusText.Text = Tr("Email changed.");
            // Give the user a beat to see the confirmation, then close as success.
            var close = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1300) };
            close.Tick += (_, _) =>
            {
                close.Stop();
                try { DialogResult = true; } catch { }
                try { Close(); } catch { }
            };
            close.Start();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult follows _done, so closing during the 1.3-second confirmation delay
            // still reports success.
            try { DialogResult = _done; } catch { }
            Close();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        private static string Tr(string s) => LocalizationManager.Tr(s);
    }
}
