/*
 * Builds a clickable card for one daily challenge, with a title, a progress bar, a status line, a
 * collapsible details panel and a reward column. The card is returned at once with a loading
 * placeholder. A background task asks the challenge service for progress and completion, then
 * applies the result on the UI thread through the supplied dispatcher. The click, hover and leave
 * handlers share one captured expanded flag, which decides the border colour and whether the
 * details show. Hovering also scales the reward column through AnimateScale, which relies on the
 * ScaleTransform set on that panel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;
using EvmeRen.Models;
using EvmeRen.Services.Career;

namespace EvmeRen.Helpers
{
    public static class DailyChallengeControlBuilder
    {
        /// <summary>
        /// Null or empty input is returned unchanged without a lookup; any other string is used as
        /// a key into the localization manager.
        /// </summary>
        private static string L(string s) => string.IsNullOrEmpty(s) ? s : Localization.LocalizationManager.Instance[s];
        /// <summary>
        /// The dispatcher must belong to the thread that owns the created elements, because the
        /// background task touches them only through its Invoke.
        /// </summary>
        public static Border CreateChallengeControl(
            Models.Challenge challenge,
            ChallengeService challengeService,
            Style progressBarStyle,
            System.Windows.Threading.Dispatcher dispatcher)
        {
            var border = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(15, 15, 15)),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(14),
                Margin = new Thickness(0, 0, 0, 8),
                BorderBrush = new SolidColorBrush(Color.FromRgb(30, 30, 30)),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand
            };

            // The star column takes the remaining width for the text, and the Auto column shrinks
            // to fit the reward lines.
            var mainGrid = new Grid();
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Left Column
            var leftPanel = new StackPanel();

            // Title
            leftPanel.Children.Add(new TextBlock
            {
                Text = L(challenge.Title),
                FontSize = Services.Core.FontScaleService.Scaled(13),
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White
            });

            // Progress Bar
            var progressBar = new ProgressBar
            {
                Style = progressBarStyle,
                Margin = new Thickness(0, 6, 0, 0),
                Height = 4
            };
            leftPanel.Children.Add(progressBar);

            // Progress Text (placeholder until the progress has loaded)
            var progressText = new TextBlock
            {
                Text = L("Loading..."),
                FontSize = Services.Core.FontScaleService.Scaled(9),
                Foreground = new SolidColorBrush(Color.FromRgb(90, 90, 90)),
                Margin = new Thickness(0, 4, 0, 0)
            };
            leftPanel.Children.Add(progressText);

            // Details Panel (initially collapsed)
            var detailsPanel = new StackPanel
            {
                Visibility = Visibility.Collapsed,
                Margin = new Thickness(0, 10, 0, 0)
            };
            detailsPanel.Children.Add(new TextBlock
            {
                Text = L(challenge.Description),
                FontSize = Services.Core.FontScaleService.Scaled(10),
                Foreground = new SolidColorBrush(Color.FromRgb(150, 150, 150)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6)
            });
            detailsPanel.Children.Add(new TextBlock
            {
                Text = string.Format(L("Required: {0} actions"), challenge.RequiredCount),
                FontSize = Services.Core.FontScaleService.Scaled(10),
                Foreground = new SolidColorBrush(Color.FromRgb(120, 120, 120))
            });
            
            leftPanel.Children.Add(detailsPanel);

            Grid.SetColumn(leftPanel, 0);
            mainGrid.Children.Add(leftPanel);

            // Right Column (rewards, scaled on hover)
            var rewardPanel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0),
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new ScaleTransform { ScaleX = 1, ScaleY = 1 }
            };

            // Each reward line is added only when its amount is positive, so a challenge with all
            // three rewards at zero gets an empty reward column.
            if (challenge.GameScoreReward > 0)
            {
                rewardPanel.Children.Add(new TextBlock
                {
                    Text = $"+{challenge.GameScoreReward} GS",
                    Foreground = Brushes.White,
                    FontSize = Services.Core.FontScaleService.Scaled(12),
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0, 0, 0, 2)
                });
            }
            
            if (challenge.CreditsReward > 0)
            {
                rewardPanel.Children.Add(new TextBlock
                {
                    Text = $"+{challenge.CreditsReward} CR",
                    Foreground = new SolidColorBrush(Color.FromRgb(0, 200, 83)),
                    FontSize = Services.Core.FontScaleService.Scaled(12),
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0, 0, 0, 2)
                });
            }

            if (challenge.LevelXPReward > 0)
            {
                rewardPanel.Children.Add(new TextBlock
                {
                    Text = $"+{challenge.LevelXPReward} XP",
                    Foreground = new SolidColorBrush(Color.FromRgb(201, 168, 76)),
                    FontSize = Services.Core.FontScaleService.Scaled(12),
                    FontWeight = FontWeights.Bold
                });
            }

            Grid.SetColumn(rewardPanel, 1);
            mainGrid.Children.Add(rewardPanel);

            // Interactions
            bool isExpanded = false;
            // The click flips the shared flag and sets the border from the new state: expanded
            // gets the lighter grey, collapsed goes back to the resting grey.
            border.MouseLeftButtonDown += (s, e) =>
            {
                isExpanded = !isExpanded;
                detailsPanel.Visibility = isExpanded ? Visibility.Visible : Visibility.Collapsed;
                border.BorderBrush = isExpanded 
                    ? new SolidColorBrush(Color.FromRgb(60, 60, 60)) 
                    : new SolidColorBrush(Color.FromRgb(30, 30, 30));
            };

            // While expanded, the border already has the highlight, so hover and leave change only
            // the background; otherwise leaving would drop the expanded highlight.
            border.MouseEnter += (s, e) =>
            {
                if (!isExpanded) border.BorderBrush = new SolidColorBrush(Color.FromRgb(60, 60, 60));
                border.Background = new SolidColorBrush(Color.FromRgb(20, 20, 20));
                // Enlarges the rewards to 110% over 200 ms; MouseLeave runs the reverse animation
                // back to 100%.
                AnimateScale(rewardPanel, 1, 1.1);
            };

            border.MouseLeave += (s, e) =>
            {
                if (!isExpanded) border.BorderBrush = new SolidColorBrush(Color.FromRgb(30, 30, 30));
                border.Background = new SolidColorBrush(Color.FromRgb(15, 15, 15));
                AnimateScale(rewardPanel, 1.1, 1);
            };

            border.Child = mainGrid;

            // Load the progress in the background, then update the card on the UI thread.
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    // The two calls run one after the other, and a failure in either skips the UI
                    // update and lands in the catch below.
                    var progress = await challengeService.GetChallengeProgressAsync(challenge.Id);
                    var isCompleted = await challengeService.IsChallengeCompletedAsync(challenge.Id);
                    
                    // Invoke blocks the pool thread until the update finishes. The elements can
                    // only be changed on the thread that created them.
                    dispatcher.Invoke(() =>
                    {
                        // Maximum is set before the animation starts so the bar's range is
                        // RequiredCount rather than the default.
                        progressBar.Maximum = challenge.RequiredCount;
                        // Animate the bar up to the current progress.
                        int target = Math.Min(progress, challenge.RequiredCount);
                        var anim = new DoubleAnimation
                        {
                            From = 0,
                            To = target,
                            Duration = TimeSpan.FromMilliseconds(500),
                            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                        };
                        // With From fixed at 0, the bar always sweeps up from empty over 500 ms
                        // with an ease-out curve.
                        progressBar.BeginAnimation(System.Windows.Controls.Primitives.RangeBase.ValueProperty, anim);
                        progressText.Text = isCompleted
                            ? "✓ " + L("Completed").ToUpperInvariant()
                            : string.Format(L("{0} / {1} completed"), progress, challenge.RequiredCount);

                        // A completed challenge recolours the bar, border, background and status
                        // text green, and makes the text semi-bold.
                        if (isCompleted)
                        {
                            progressBar.Foreground = new SolidColorBrush(Color.FromRgb(0, 200, 83));
                            border.BorderBrush = new SolidColorBrush(Color.FromRgb(0, 200, 83));
                            border.Background = new SolidColorBrush(Color.FromRgb(0, 50, 30));
                            progressText.Foreground = new SolidColorBrush(Color.FromRgb(0, 200, 83));
                            progressText.FontWeight = FontWeights.SemiBold;
                        }
                    });
                }
                // A failed progress load only leaves the card in its loading state.
                catch (Exception ex)
                {
                    // Only the exception message is recorded. The bar stays at zero and the status
                    // text stays at its loading placeholder.
                    CrashLogger.Breadcrumb("DailyChallenge progress (suppressed): " + ex.Message);
                }
            });

            // Returned before the background load finishes, so callers can add the card to the
            // layout immediately.
            return border;
        }

        /// <summary>
        /// Animates both axes of the panel's RenderTransform with one 200 ms ease-out animation.
        /// The transform must be a ScaleTransform for the ScaleX and ScaleY properties to apply.
        /// Because From is explicit, a quick re-hover restarts from that value instead of from the
        /// current scale.
        /// </summary>
        private static void AnimateScale(StackPanel panel, double from, double to)
        {
            var anim = new DoubleAnimation
            {
                From = from,
                To = to,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            panel.RenderTransform.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
            panel.RenderTransform.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
        }
    }
}
