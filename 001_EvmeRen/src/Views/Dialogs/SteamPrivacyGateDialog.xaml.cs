using System;
using System.Windows;
using System.Windows.Input;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Platform.Steam;

namespace EvmeRen.Views.Dialogs
{
    // Modal Steam-privacy gate. Two-step:
    //   1. Tell the user to flip their Steam profile to Public.
    //   2. Re-check public visibility on VERIFY; on success play a short animation and close.
    // The dialog stays open until the user verifies or closes it.
    public partial class SteamPrivacyGateDialog : Window
    {
        /// <summary>
        /// The settings are edited on Steam's own site, so this only hands the address to the
        /// shell's default browser.
        /// </summary>
        private const string PrivacySettingsUrl = "https://steamcommunity.com/my/edit/settings";
        /// <summary>
        /// Every line this dialog logs goes to this one debug file; all logging here is best-effort
        /// and never surfaces to the user.
        /// </summary>
        private const string LogFileName = "Steam-Privacy-Gate.txt";

        private readonly string _steamId64;
        /// <summary>
        /// Guards Verify_Click against re-entry while a check is in flight, since the async handler
        /// yields at the await and a second click would start a parallel check.
        /// </summary>
        private bool _busy;

        // True only after a VERIFY click that succeeded. The caller reads this to decide
        // whether to proceed.
        public bool Verified { get; private set; }

        public SteamPrivacyGateDialog(string steamId64, SteamPrivacyChecker.SteamPrivacyResult initial = null, GateMode mode = GateMode.BlockingAdd)
        {
            InitializeComponent();
            // A null id becomes empty so CheckAsync always receives a string; what it reports for
            // an empty id decides whether VERIFY can succeed.
            _steamId64 = steamId64 ?? string.Empty;

            // Surface whatever the caller already saw (e.g. "both private") so the user
            // immediately knows what to flip.
            if (initial != null)
            {
                ApplyStatus(initial);
            }

            // The default header is phrased for the blocking path; swap in the
            // went-private wording here.
            if (mode == GateMode.WentPrivate)
            {
                // Runs after ApplyStatus and only rewrites header copy and the LATER caption, so
                // the pills from the initial result are kept in either mode.
                HeadingText.Text = LocalizationManager.Tr("Your Steam account has been set to private");
                SubHeadingText.Text = LocalizationManager.Tr("Until you set these back to Public, EvmeRen cannot add new games, update your achievements, or track your playtime for this account.");
                LaterButton.Content = LocalizationManager.Tr("REMIND ME LATER");
            }
        }

        private void ApplyStatus(SteamPrivacyChecker.SteamPrivacyResult r)
        {
            SetPill(ProfilePill, ProfilePillText, r.ProfilePublic);
            SetPill(GamesPill, GamesPillText, r.GameDetailsPublic);
        }

        private void SetPill(System.Windows.Controls.Border pill, System.Windows.Controls.TextBlock text, bool isPublic)
        {
            try
            {
                // Both pills start as PRIVATE in the XAML, so this is what turns one green once a
                // check reports it public.
                text.Text = isPublic ? LocalizationManager.Tr("PUBLIC") : LocalizationManager.Tr("PRIVATE");
                var bg = isPublic
                    ? (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#1B5E20")
                    : (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#5A1A1A");
                var fg = isPublic
                    ? (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#00C853")
                    : (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF7A7A");
                pill.Background = new System.Windows.Media.SolidColorBrush(bg);
                text.Foreground = new System.Windows.Media.SolidColorBrush(fg);
            }
            catch { }
        }

        private async void Verify_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            _busy = true;
            try
            {
                ErrorText.Visibility = Visibility.Collapsed;
                VerifyButton.IsEnabled = false;
                VerifyButton.Content = LocalizationManager.Tr("CHECKING...");

                // If this throws, the catch below restores the button without showing ErrorText,
                // so a failed call leaves the blocked view as it was.
                var result = await SteamPrivacyChecker.CheckAsync(_steamId64);

                // Undetermined takes the success path too: the dialog closes with Verified set
                // true even though privacy was never confirmed.
                if (result.AllPublic || !result.Determined)
                {
                    // An undetermined result is shown as public so a checker failure
                    // never traps the user out of the workflow.
                    ApplyStatus(result.Determined
                        ? result
                        : new SteamPrivacyChecker.SteamPrivacyResult
                          {
                              ProfilePublic = true,
                              GameDetailsPublic = true,
                              Determined = false
                          });
                    await PlaySuccessAndCloseAsync();
                }
                else
                {
                    // Only the determined-and-private case reaches here; the button is re-enabled
                    // so the user can flip settings and try again.
                    ApplyStatus(result);
                    ErrorText.Visibility = Visibility.Visible;
                    VerifyButton.IsEnabled = true;
                    VerifyButton.Content = LocalizationManager.Tr("VERIFY");
                }
            }
            catch (Exception ex)
            {
                Log($"verify error (suppressed): {ex.Message}");
                try
                {
                    VerifyButton.IsEnabled = true;
                    VerifyButton.Content = LocalizationManager.Tr("VERIFY");
                }
                catch { }
            }
            finally
            {
                // Cleared in finally so a thrown check never leaves VERIFY permanently ignored.
                _busy = false;
            }
        }

        // Marks the dialog verified, swaps to the success view, plays the ring/check
        // animation for 1600ms and then closes, whatever happened during the animation.
        private async System.Threading.Tasks.Task PlaySuccessAndCloseAsync()
        {
            try
            {
                // Flip the visuals first; user sees the success ring/check immediately.
                Verified = true;
                // Hiding BlockedView also hides LATER and VERIFY, and CloseBtn is collapsed next,
                // so nothing can close the dialog during the animation.
                BlockedView.Visibility = Visibility.Collapsed;
                SuccessView.Visibility = Visibility.Visible;
                CloseBtn.Visibility = Visibility.Collapsed;

                var outCirc = new System.Windows.Media.Animation.CubicEase
                { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };

                SuccessRing.BeginAnimation(UIElement.OpacityProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
                SuccessRingScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(0.6, 1, TimeSpan.FromMilliseconds(320)) { EasingFunction = outCirc });
                SuccessRingScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(0.6, 1, TimeSpan.FromMilliseconds(320)) { EasingFunction = outCirc });
                SuccessCheck.BeginAnimation(UIElement.OpacityProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(120))
                    { BeginTime = TimeSpan.FromMilliseconds(160) });
                SuccessCheck.BeginAnimation(System.Windows.Shapes.Shape.StrokeDashOffsetProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(420))
                    { BeginTime = TimeSpan.FromMilliseconds(160), EasingFunction = outCirc });
                SuccessTitle.BeginAnimation(UIElement.OpacityProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260))
                    { BeginTime = TimeSpan.FromMilliseconds(380) });
                SuccessSub.BeginAnimation(UIElement.OpacityProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260))
                    { BeginTime = TimeSpan.FromMilliseconds(500) });

                // Leaves about 840 ms of rest after the last fade, which ends at 760 ms, before
                // the dialog closes.
                await System.Threading.Tasks.Task.Delay(1600);
            }
            catch (Exception ex)
            {
                Log($"success animation (suppressed): {ex.Message}");
            }
            finally
            {
                // Close no matter what happened above.
                try { Close(); } catch { }
            }
        }

        private void OpenSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(PrivacySettingsUrl)
                {
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                Log($"open settings (suppressed): {ex.Message}");
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // X click before verification = user bailed. Verified stays false.
            try { Close(); } catch { }
        }

        private void Later_Click(object sender, RoutedEventArgs e)
        {
            // Same as the X: Verified stays false, so the caller treats LATER as not verified.
            try { Close(); } catch { }
        }

        /// <summary>
        /// The window has no native chrome (WindowStyle None), so dragging the header bar is the
        /// only way to move it.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                // DragMove throws if the button is no longer down by the time it runs; that case
                // is swallowed.
                try { DragMove(); } catch { }
            }
        }

        private static void Log(string message)
        {
            try
            {
                DebugLog.WriteToDebugFiles(LogFileName,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
            }
            catch { }
        }

        // Distinguishes the two entry points so the same dialog shell can frame the prompt
        // appropriately. The verification logic is identical in both cases -- only the
        // header copy differs.
        public enum GateMode { BlockingAdd, WentPrivate }
    }
}
