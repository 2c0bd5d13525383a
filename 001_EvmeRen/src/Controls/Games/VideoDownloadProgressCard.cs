/*
 * Shows a single video download as a card that slides in, tracks progress and ends in a completed
 * or failed state. StartFor resets the card and animates it in, then each Report updates the
 * percent and bar at once, but updates the speed and time-left text only after a throttle. A
 * finished Report hands off to ShowComplete or ShowError. The pause and dismiss buttons raise
 * events for the owner, and the paused look changes only through SetPaused. Hide fades the card
 * out, and FinishHide collapses it and raises the static Hidden event, while the static IsShowing
 * is shared by every card.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.Diagnostics;
using EvmeRen.Models.Video;
using EvmeRen.Helpers.Imaging;
using Application = System.Windows.Application;
using Control = System.Windows.Controls.Control;
using Color = System.Windows.Media.Color;
using Image = System.Windows.Controls.Image;
using UserControl = System.Windows.Controls.UserControl;

namespace EvmeRen.Controls.Games
{
    public partial class VideoDownloadProgressCard : UserControl
    {
        /// <summary>
        /// Entrance and exit lengths are used by AnimateIn and Hide; the exit is shorter so
        /// dismissal feels quicker than appearance.
        /// </summary>
        private static readonly Duration EntranceDuration = new(TimeSpan.FromMilliseconds(260));
        private static readonly Duration ExitDuration = new(TimeSpan.FromMilliseconds(180));
        private static readonly TimeSpan FillAnimationDuration = TimeSpan.FromMilliseconds(150);
        /// <summary>
        /// Report drops speed samples older than this, so the shown speed averages roughly the last
        /// four seconds of readings.
        /// </summary>
        private static readonly TimeSpan SpeedSampleWindow = TimeSpan.FromSeconds(4);
        /// <summary>
        /// Speed and time-left text change at most twice per second, while the percent text and bar
        /// move on every report.
        /// </summary>
        private static readonly TimeSpan TextRefreshInterval = TimeSpan.FromMilliseconds(500);
        /// <summary>
        /// Both brushes are frozen and shared by all instances, so they cannot be modified after
        /// creation.
        /// </summary>
        private static readonly SolidColorBrush RestBackground = MakeFrozenBrush(0x0E, 0x0E, 0x0E);
        private static readonly SolidColorBrush HoverBackground = MakeFrozenBrush(0x18, 0x18, 0x18);

        private readonly List<(DateTime At, double Bps)> _speedSamples = [];

        private string? _completedFilePath;
        private bool _clickable;
        private bool _isPaused;
        /// <summary>
        /// Kept so RepaintLocalizedText can rebuild the badge text in a new language without being
        /// told the count again.
        /// </summary>
        private int _lastQueuedCount;
        /// <summary>
        /// When this is empty, a language change replaces the error text with the translated
        /// fallback; a real message is left as given.
        /// </summary>
        private string? _lastErrorMessage;
        /// <summary>
        /// MinValue lets the first report after StartFor pass the text throttle immediately.
        /// </summary>
        private DateTime _lastTextRefreshUtc = DateTime.MinValue;

        /// <summary>
        /// Static, so it reflects the last card to start or hide; StartFor sets it and Hide clears
        /// it.
        /// </summary>
        public static bool IsShowing { get; private set; }
        public static event EventHandler? Hidden;

        public event EventHandler? PauseRequested;
        public event EventHandler? ResumeRequested;
        public event EventHandler? DismissRequested;

        public VideoDownloadProgressCard()
        {
            InitializeComponent();

            // Hover highlighting applies only while the card is clickable, which means after a
            // completion with a file path.
            RootBorder.MouseEnter += (_, _) =>
            {
                if (_clickable)
                    RootBorder.Background = HoverBackground;
            };
            RootBorder.MouseLeave += (_, _) =>
            {
                if (_clickable)
                    RootBorder.Background = RestBackground;
            };
            // A click anywhere on the card goes through OpenCompletedFile, which ignores it unless
            // the card is clickable.
            RootBorder.MouseLeftButtonUp += (_, _) => OpenCompletedFile();

            PauseResumeButton.ToolTip = Tr("Pause download");

            LocalizationRefresh.OnLanguageChanged(this, RepaintLocalizedText);
        }

        /// <summary>
        /// Reapplies translated strings to whichever parts are on screen; a collapsed card is
        /// skipped because StartFor and the Show methods set their text afresh.
        /// </summary>
        private void RepaintLocalizedText()
        {
            try
            {
                if (Visibility != System.Windows.Visibility.Visible)
                    return;

                SetPauseButtonVisual();

                if (QueueBadge.Visibility == System.Windows.Visibility.Visible)
                    QueueBadgeText.Text = string.Format(LocalizationManager.Tr("+{0} waiting"), _lastQueuedCount);

                // Rebuilds the paused label from the digits already shown, so "42% - Paused"
                // becomes the same 42 in the new language.
                if (_isPaused)
                    SetPaused(true);
                if (CompleteRow.Visibility == System.Windows.Visibility.Visible)
                    CompleteText.Text = LocalizationManager.Tr("Download complete");
                if (ErrorText.Visibility == System.Windows.Visibility.Visible && string.IsNullOrEmpty(_lastErrorMessage))
                    ErrorText.Text = LocalizationManager.Tr("Download failed");
            }
            catch { }
        }

        /// <summary>
        /// Resets every piece of per-download state, so samples, path, pause state and the error
        /// view from an earlier download do not carry over.
        /// </summary>
        public void StartFor(string title, string? thumbnailUrl = null)
        {
            TitleText.Text = title ?? string.Empty;
            PercentText.Text = "0%";
            SpeedText.Text = string.Empty;
            TimeLeftText.Text = string.Empty;
            TimeLeftText.Visibility = System.Windows.Visibility.Collapsed;
            BarFill.Width = 0;
            _speedSamples.Clear();
            _lastTextRefreshUtc = DateTime.MinValue;
            _completedFilePath = null;
            SetClickable(false);
            _isPaused = false;
            SetPauseButtonVisual();
            PauseResumeButton.Visibility = System.Windows.Visibility.Visible;
            GatedImage.SetDecodeWidth(ThumbnailImage, 64);
            GatedImage.SetSource(ThumbnailImage, string.IsNullOrWhiteSpace(thumbnailUrl) ? null : thumbnailUrl);

            PathText.Text = string.Empty;
            PathText.Visibility = System.Windows.Visibility.Collapsed;
            CompleteRow.Visibility = System.Windows.Visibility.Collapsed;
            CompleteRow.Opacity = 0;
            ErrorText.Visibility = System.Windows.Visibility.Collapsed;
            PercentText.Visibility = System.Windows.Visibility.Visible;
            SpeedText.Visibility = System.Windows.Visibility.Visible;

            // AnimateIn runs before IsShowing is set because it reads IsShowing; reversing the
            // order would skip the entrance on a first show.
            AnimateIn();
            IsShowing = true;
        }

        private void AnimateIn()
        {
            // If the card is already showing, a new StartFor only swaps the contents and does not
            // replay the entrance.
            var wasVisible = Visibility == System.Windows.Visibility.Visible && IsShowing;
            Visibility = System.Windows.Visibility.Visible;
            if (wasVisible)
                return;

            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            RootBorder.BeginAnimation(OpacityProperty, new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = EntranceDuration,
                EasingFunction = ease,
            });
            SlideTransform.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation
            {
                From = -14,
                To = 0,
                Duration = EntranceDuration,
                EasingFunction = ease,
            });
        }

        /// <summary>
        /// Zero or negative hides the badge; for example, 3 shows "+3 waiting".
        /// </summary>
        public void SetQueuedCount(int count)
        {
            _lastQueuedCount = count;
            if (count <= 0)
            {
                QueueBadge.Visibility = System.Windows.Visibility.Collapsed;
                return;
            }

            QueueBadgeText.Text = string.Format(LocalizationManager.Tr("+{0} waiting"), count);
            QueueBadge.Visibility = System.Windows.Visibility.Visible;
        }

        public void UpdateQueueBadge(int count) => SetQueuedCount(count);

        /// <summary>
        /// A null report is ignored.
        /// </summary>
        public void Report(VideoDownloadProgress progress)
        {
            if (progress == null)
                return;

            if (progress.IsComplete)
            {
                // Success needs no error message, a non-blank path and an existing file. A
                // completion with no error but a missing file matches neither branch, so the card
                // keeps its progress view.
                var succeeded = string.IsNullOrEmpty(progress.ErrorMessage)
                                && !string.IsNullOrWhiteSpace(progress.FilePath)
                                && System.IO.File.Exists(progress.FilePath!);
                if (succeeded)
                    ShowComplete(progress.FilePath);
                else if (!string.IsNullOrEmpty(progress.ErrorMessage))
                    ShowError(progress.ErrorMessage);
                return;
            }

            // The percent is clamped and then truncated, so 99.9 shows "99%" rather than rounding
            // up to 100.
            var percent = Math.Clamp(progress.Percent, 0.0, 100.0);
            PercentText.Text = $"{(int)percent}%";

            var now = DateTime.UtcNow;
            // A status override replaces the speed text and clears the samples so the average
            // restarts. It also stamps the refresh time, so the throttled block below cannot
            // overwrite it for 500 ms.
            if (!string.IsNullOrEmpty(progress.StatusOverride))
            {
                _speedSamples.Clear();
                _lastTextRefreshUtc = now;
                SpeedText.Text = progress.StatusOverride;
                TimeLeftText.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                _speedSamples.Add((now, progress.BytesPerSecond));
                // For example, with samples at 0 to 5 s and now at 5 s, the 0 s sample is 5 s old
                // and is removed.
                _speedSamples.RemoveAll(s => now - s.At > SpeedSampleWindow);
            }

            // ActualWidth is 0 before layout, so the bar is skipped then; a later report catches
            // up because the target comes from the current percent.
            var trackWidth = BarTrack.ActualWidth;
            if (trackWidth > 0)
            {
                var targetWidth = trackWidth * (percent / 100.0);
                // The animation has no From value, so it starts at the current animated width and
                // each report smoothly retargets the bar.
                BarFill.BeginAnimation(WidthProperty, new DoubleAnimation
                {
                    To = targetWidth,
                    Duration = FillAnimationDuration,
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
                });
            }

            if (now - _lastTextRefreshUtc < TextRefreshInterval)
                return;
            _lastTextRefreshUtc = now;

            var averageBps = AverageSpeed();
            SpeedText.Text = FormatSpeed(averageBps);

            var timeLeft = FormatTimeLeft(progress);
            if (string.IsNullOrEmpty(timeLeft))
            {
                TimeLeftText.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                TimeLeftText.Text = timeLeft;
                TimeLeftText.Visibility = System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// Non-positive samples are skipped, so 0, 2000 and 4000 average to 3000. When all samples
        /// are non-positive the result is 0, and FormatSpeed then shows nothing.
        /// </summary>
        private double AverageSpeed()
        {
            if (_speedSamples.Count == 0)
                return 0;

            double sum = 0;
            var count = 0;
            foreach (var sample in _speedSamples)
            {
                if (sample.Bps <= 0)
                    continue;
                sum += sample.Bps;
                count++;
            }
            return count > 0 ? sum / count : 0;
        }

        /// <summary>
        /// At 1 MiB or more the speed shows with one decimal, so 1,572,864 becomes "1.5 MB/s".
        /// Below that it shows rounded KB/s with a floor of 1, so 300 B/s rounds to 0 and displays
        /// "1 KB/s".
        /// </summary>
        private static string FormatSpeed(double bps)
        {
            if (bps <= 0)
                return string.Empty;
            const double mb = 1_048_576.0;
            return bps >= mb
                ? $"{(bps / mb):0.0} MB/s"
                : $"{Math.Max(1L, (long)Math.Round(bps / 1024.0))} KB/s";
        }

        /// <summary>
        /// Rounds up at each step: 59.2 s becomes 60 s and shows "About 1 min left", 90 s shows 2
        /// min, and 0.4 s shows 1 sec. A missing or non-positive ETA returns empty, which hides the
        /// label.
        /// </summary>
        private static string FormatTimeLeft(VideoDownloadProgress progress)
        {
            if (!progress.Eta.HasValue)
                return string.Empty;

            var eta = progress.Eta.Value;
            if (eta <= TimeSpan.Zero)
                return string.Empty;

            var seconds = (int)Math.Ceiling(eta.TotalSeconds);
            if (seconds >= 60)
            {
                var minutes = (int)Math.Ceiling(seconds / 60.0);
                return string.Format(LocalizationManager.Tr("About {0} min left"), minutes);
            }

            return string.Format(LocalizationManager.Tr("About {0} sec left"), Math.Max(1, seconds));
        }

        /// <summary>
        /// Switches the card to its finished view; a blank path leaves the card non-clickable and
        /// hides the path line.
        /// </summary>
        public void ShowComplete(string? filePath = null)
        {
            PercentText.Visibility = System.Windows.Visibility.Collapsed;
            SpeedText.Visibility = System.Windows.Visibility.Collapsed;
            TimeLeftText.Visibility = System.Windows.Visibility.Collapsed;
            ErrorText.Visibility = System.Windows.Visibility.Collapsed;
            PauseResumeButton.Visibility = System.Windows.Visibility.Collapsed;
            CompleteText.Text = LocalizationManager.Tr("Download complete");

            CompleteRow.Visibility = System.Windows.Visibility.Visible;
            var fade = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(220),
            };
            // From is set to 0 so the fade restarts even if an earlier fade had left the row
            // visible.
            CompleteRow.BeginAnimation(OpacityProperty, fade);

            _completedFilePath = string.IsNullOrWhiteSpace(filePath) ? null : filePath;
            if (_completedFilePath != null)
            {
                PathText.Text = _completedFilePath;
                PathText.Visibility = System.Windows.Visibility.Visible;
                SetClickable(true);
            }
            else
            {
                PathText.Visibility = System.Windows.Visibility.Collapsed;
                SetClickable(false);
            }
        }

        /// <summary>
        /// Exceptions from handlers are swallowed so Hide always runs.
        /// </summary>
        private void DismissButton_Click(object _, RoutedEventArgs e)
        {
            try { DismissRequested?.Invoke(this, EventArgs.Empty); } catch { }
            Hide();
        }

        /// <summary>
        /// Switches to the failed view and clears any completed path, so an earlier success cannot
        /// still be opened by a click.
        /// </summary>
        public void ShowError(string message)
        {
            PercentText.Visibility = System.Windows.Visibility.Collapsed;
            SpeedText.Visibility = System.Windows.Visibility.Collapsed;
            TimeLeftText.Visibility = System.Windows.Visibility.Collapsed;
            CompleteRow.Visibility = System.Windows.Visibility.Collapsed;
            PathText.Visibility = System.Windows.Visibility.Collapsed;
            PauseResumeButton.Visibility = System.Windows.Visibility.Collapsed;
            _completedFilePath = null;
            SetClickable(false);
            _lastErrorMessage = message;
            // A whitespace-only message shows the translated fallback, while _lastErrorMessage
            // keeps the raw value.
            ErrorText.Text = string.IsNullOrWhiteSpace(message) ? LocalizationManager.Tr("Download failed") : message;
            ErrorText.Visibility = System.Windows.Visibility.Visible;
            ErrorText.TextWrapping = TextWrapping.Wrap;
            // Only non-empty messages are marked with the diagnostics probe.
            if (!string.IsNullOrEmpty(message))
            {
                try { UiStallProbe.Mark("VideoDownload.Error " + message); } catch { }
            }
        }

        /// <summary>
        /// Unpausing only swaps the glyph and tooltip; the "N% - Paused" text stays until the next
        /// Report rewrites the percent.
        /// </summary>
        public void SetPaused(bool paused)
        {
            _isPaused = paused;
            SetPauseButtonVisual();
            if (!paused)
                return;

            SpeedText.Text = string.Empty;
            TimeLeftText.Visibility = System.Windows.Visibility.Collapsed;
            PercentText.Text = string.Format(LocalizationManager.Tr("{0}% - Paused"), PercentAsInt());
        }

        /// <summary>
        /// Reads the leading digits of the shown text, so "42%" and "42% - Paused" both give 42 and
        /// repeated pauses stay stable. Text that starts with a non-digit, including a translation
        /// that places the number later, gives 0.
        /// </summary>
        private int PercentAsInt()
        {
            var digits = string.Empty;
            foreach (var c in PercentText.Text)
            {
                if (!char.IsDigit(c))
                    break;
                digits += c;
            }
            return int.TryParse(digits, out var n) ? n : 0;
        }

        private void SetPauseButtonVisual()
        {
            PauseGlyph.Visibility = _isPaused ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            ResumeGlyph.Visibility = _isPaused ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            PauseResumeButton.ToolTip = _isPaused
                ? LocalizationManager.Tr("Resume download")
                : LocalizationManager.Tr("Pause download");
        }

        /// <summary>
        /// Only raises the event that matches the current state; the owner is expected to call
        /// SetPaused to change the visual.
        /// </summary>
        private void PauseResumeButton_Click(object _, RoutedEventArgs e)
        {
            if (_isPaused)
                ResumeRequested?.Invoke(this, EventArgs.Empty);
            else
                PauseRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// IsShowing is cleared before the fade starts, so a StartFor that arrives during the fade
        /// is treated as a fresh show and plays the entrance.
        /// </summary>
        public void Hide()
        {
            SetClickable(false);
            var wasShowing = IsShowing;
            IsShowing = false;

            // A card that was not showing collapses at once, with no animation and no Hidden
            // event.
            if (!wasShowing)
            {
                FinishHide(wasShowing);
                return;
            }

            var exitEase = new CubicEase { EasingMode = EasingMode.EaseIn };
            var fade = new DoubleAnimation
            {
                To = 0,
                Duration = ExitDuration,
                EasingFunction = exitEase,
            };
            // FinishHide waits for the opacity fade; the slide animation runs alongside it for the
            // same duration.
            fade.Completed += (_, _) => FinishHide(wasShowing);
            SlideTransform.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation
            {
                To = -10,
                Duration = ExitDuration,
                EasingFunction = exitEase,
            });
            RootBorder.BeginAnimation(OpacityProperty, fade);
        }

        /// <summary>
        /// Passing null removes the held bar and row animations, so their local values apply again.
        /// Hidden is raised only when the card had actually been showing.
        /// </summary>
        private void FinishHide(bool wasShowing)
        {
            BarFill.BeginAnimation(WidthProperty, null);
            CompleteRow.BeginAnimation(OpacityProperty, null);
            SetQueuedCount(0);
            Visibility = System.Windows.Visibility.Collapsed;
            if (!wasShowing) return;
            try { Hidden?.Invoke(null, EventArgs.Empty); } catch { }
        }

        /// <summary>
        /// The background is reset so a hover colour does not linger after the card changes state.
        /// </summary>
        private void SetClickable(bool clickable)
        {
            _clickable = clickable;
            RootBorder.Cursor = clickable ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow;
            RootBorder.Background = RestBackground;
        }

        private void OpenCompletedFile()
        {
            if (!_clickable || string.IsNullOrEmpty(_completedFilePath))
                return;

            try
            {
                // Explorer opens the file's folder with the file selected; any failure to start it
                // is ignored.
                System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + _completedFilePath + "\"");
            }
            catch
            {
            }
        }

        private static SolidColorBrush MakeFrozenBrush(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        private static string Tr(string english) => LocalizationManager.Tr(english);
    }
}
