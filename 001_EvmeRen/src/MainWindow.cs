/*
 * Builds the add-games header for the main window in code. The header is a two-column grid. On the
 * left are a heading and status text that adapt to the library, plus a how-it-works block. On the
 * right is a store card, and below the grid come a local-games banner and a thin divider. The
 * heading text depends on which store platforms already have games in the view model's collection.
 * The banner button's visibility follows the onboarding lock state: it is set once when the banner
 * is built, then kept current by a handler that is hooked once and marshalled onto the window's
 * dispatcher. Helper methods resolve brushes from application resources with RGB fallbacks, apply
 * font scaling to text, and create reusable eased animations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using EvmeRen.Models;
using EvmeRen.Services.Core;

namespace EvmeRen
{
    public partial class MainWindow : Window, IComponentConnector, IStyleConnector
    {
        private void HookOnboardingLockChanges()
        {
            // The flag is set only after a lock service is found, so a call made before the
            // service exists subscribes on a later call instead of never.
            if (_onboardingLockChangeHooked) return;
            var lockService = OnboardingLock();
            if (lockService == null) return;
            _onboardingLockChangeHooked = true;
            lockService.LockStateChanged += (_, __) =>
            {
                try
                {
                    // BeginInvoke queues the update on the window's dispatcher, so the buttons are
                    // changed on their owning thread. The lock state is read again when the update
                    // runs rather than taken from the event.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        bool locked = OnboardingLock()?.IsLocked == true;
                        // Each target is null-checked because the fields hold nothing until the
                        // banner or link has been built. Both elements are shown only while the
                        // lock is on.
                        if (_addLocalGamesOnboardingButton != null)
                            _addLocalGamesOnboardingButton.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
                        if (_onboardingSignOutLink != null)
                            _onboardingSignOutLink.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
                    }));
                }
                catch { }
            };
        }

        private FrameworkElement BuildOnboardingAddLocalGamesBanner()
        {
            // Calling this on every build is harmless because the hook only subscribes once. The
            // initial visibility below covers the state at build time.
            HookOnboardingLockChanges();
            bool locked = OnboardingLock()?.IsLocked == true;
            // The style is optional. When the resource is missing, the button keeps its default
            // style because the assignment below is skipped.
            var link = Application.Current?.TryFindResource("ConnectPlatformButtonStyle") as Style;
            var logo = new Image
            {
                Width = 14,
                Height = 14,
                Stretch = Stretch.Uniform,
                Margin = new Thickness(0, 0, 7, 0),
                Source = new BitmapImage(new Uri("pack://application:,,,/img/custompclogo.png", UriKind.Absolute))
            };
            var content = Txt(TrAg("Prefer to add installed games without signing in to any platforms?"), 11, AccentBrush(), false);
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            row.Children.Add(logo);
            row.Children.Add(content);
            var button = new Button
            {
                Margin = new Thickness(0, 2, 0, 6),
                HorizontalAlignment = HorizontalAlignment.Center,
                Cursor = System.Windows.Input.Cursors.Hand,
                Visibility = locked ? Visibility.Visible : Visibility.Collapsed,
                Content = row
            };
            if (link != null) button.Style = link;
            button.Click += OnboardingAddLocalGamesLink_Click;
            // The field is overwritten on each build, so the lock handler always updates the most
            // recently built button.
            _addLocalGamesOnboardingButton = button;
            return button;
        }

        /// <summary>
        /// Returns the resource when it exists and is a Brush; otherwise it creates a solid brush.
        /// For example, AccentBrush yields the Brush_00C853 resource if present, else a new brush
        /// of 0,200,83. A key holding a non-Brush value also falls back.
        /// </summary>
        private static Brush Res(string key, byte r, byte g, byte b)
        {
            var brush = Application.Current?.TryFindResource(key) as Brush;
            if (brush == null)
            {
                brush = new SolidColorBrush(Rgb(r, g, b));
            }
            return brush;
        }
        private static Brush CardFill() => Res("Brush_161616", 22, 22, 22);
        private static Brush CardEdge() => Res("Brush_2A2A2A", 42, 42, 42);
        private static Brush AccentBrush() => Res("Brush_00C853", 0, 200, 83);
        /// <summary>
        /// Makes no resource lookup and creates a new brush on every call.
        /// </summary>
        private static Brush MutedBrush() => new SolidColorBrush(Rgb(170, 170, 170));

        private static double Fs(double size) => FontScaleService.Scaled(size);

        /// <summary>
        /// Single-line label that trims with an ellipsis instead of wrapping. The font size passes
        /// through the global font scale.
        /// </summary>
        private static TextBlock Txt(string text, double size, Brush brush, bool bold = true) => new()
        {
            Text = text,
            FontSize = Fs(size),
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            Foreground = brush,
            FontFamily = new FontFamily("Segoe UI"),
            TextTrimming = TextTrimming.CharacterEllipsis
        };

        /// <summary>
        /// Wrapping muted paragraph. The default maxWidth of infinity leaves the width unlimited.
        /// </summary>
        private static TextBlock Body(string text, double size, double maxWidth = double.PositiveInfinity) => new()
        {
            Text = text,
            FontSize = Fs(size),
            Foreground = MutedBrush(),
            FontFamily = new FontFamily("Segoe UI"),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = maxWidth
        };

        private static DoubleAnimation Lift(double to, double seconds)
        {
            // Eases out to the target value and keeps that final value after finishing, so the
            // element does not snap back.
            var a = new DoubleAnimation(to, TimeSpan.FromSeconds(seconds))
            {
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseOut }
            };
            a.FillBehavior = FillBehavior.HoldEnd;
            return a;
        }

        private static DoubleAnimation Breathe(double from, double to, double seconds)
        {
            // Runs from, to, then back to from, forever. Easing is applied in both directions.
            var a = new DoubleAnimation(from, to, TimeSpan.FromSeconds(seconds))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever
            };
            a.EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut };
            return a;
        }

        private static DoubleAnimation SheenSweep()
        {
            // Moves from SheenStart to 820 over 1.9 seconds and repeats without reversing, so each
            // cycle jumps back to the start.
            var a = new DoubleAnimation(SheenStart, 820, TimeSpan.FromSeconds(1.9))
            {
                RepeatBehavior = RepeatBehavior.Forever
            };
            a.EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut };
            return a;
        }

        // Platform keys that already have at least one added game.
        private HashSet<string> AddedPlatformKeys()
        {
            // Case-insensitive, and keys are trimmed, so "ABC" and " abc " count as one platform.
            // An exception while enumerating returns whatever keys were collected so far.
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var games = ViewModel?.Games;
                if (games == null) return keys;
                foreach (var g in games)
                {
                    if (g == null) continue;
                    var k = g.Platform;
                    if (!string.IsNullOrWhiteSpace(k)) keys.Add(k.Trim());
                }
            }
            catch { }
            return keys;
        }

        private static string JoinNames(List<string> names) => string.Join(", ", names);

        // Adaptive copy for the section heading + status, driven by which store
        // platforms have games in the live library.
        private (string Eyebrow, string Title, string Sub) AddGamesCopy()
        {
            int gameCount = 0;
            try { gameCount = ViewModel?.Games?.Count ?? 0; } catch { }
            // An empty library shows the view model's default heading text instead of the
            // per-store status.
            if (gameCount == 0) return (ViewModel!.AddGamesEyebrowText, ViewModel.AddGamesTitleText, ViewModel.AddGamesSubtitleText);

            var added = AddedPlatformKeys();
            var haveNames = new List<string>();
            var missNames = new List<string>();
            // Stores without a platform key are skipped. Each remaining store lands in exactly one
            // list, depending on whether its key is among the added platforms.
            foreach (var store in AddGamesStores())
            {
                if (string.IsNullOrEmpty(store.PlatformKey)) continue;
                (added.Contains(store.PlatformKey) ? haveNames : missNames).Add(store.Name);
            }

            // Example: stores A (key a) and B (key b) with games only from a give "You've added
            // games from A. You haven't added games from B." Games from both give "You've added
            // games from A, B. You have added games from every supported store." If no store
            // matches, only the second sentence appears; with no keyed stores, the subtitle is
            // empty.
            var sb = new System.Text.StringBuilder();
            if (haveNames.Count > 0)
                sb.Append(string.Format(TrAg("You've added games from {0}."), JoinNames(haveNames)));
            if (missNames.Count > 0)
            {
                if (sb.Length > 0) sb.Append(' ');
                sb.Append(string.Format(TrAg("You haven't added games from {0}."), JoinNames(missNames)));
            }
            else if (haveNames.Count > 0)
            {
                sb.Append(' ').Append(TrAg("You have added games from every supported store."));
            }
            // Once the library has games, the eyebrow and title are fixed translated strings
            // rather than the view model's text.
            return (TrAg("ADD TO YOUR LIBRARY"), TrAg("Add more games"), sb.ToString());
        }

        private FrameworkElement BuildHeader()
        {
            // Column 0 stretches and column 1 sizes to the store card. Row 0 holds the heading and
            // row 1 the how-it-works block, while the card spans both rows.
            var grid = new Grid { Margin = new Thickness(2, 0, 2, 10) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Adaptive heading + status on the left.
            var left = new StackPanel { VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 0, 28, 0) };
            var (eyebrow, title, sub) = AddGamesCopy();
            left.Children.Add(Txt(eyebrow, 11, AccentBrush()));
            var t = Txt(title, 26, Brushes.White);
            t.Margin = new Thickness(0, 5, 0, 0);
            left.Children.Add(t);
            var s = Body(sub, GroupByTitleGlyphSize, 760);
            s.Margin = new Thickness(0, 8, 0, 0);
            left.Children.Add(s);

            Grid.SetColumn(left, 0);
            Grid.SetRow(left, 0);
            grid.Children.Add(left);

            var howItWorksHolder = new StackPanel { Margin = new Thickness(0, NavLongPressMoveTolerance, 28, 0) };
            var howLabel = Txt(TrAg("HOW IT WORKS"), 11, MutedBrush());
            howLabel.Margin = new Thickness(0, 0, 0, 8);
            howItWorksHolder.Children.Add(howLabel);
            // Named elements such as this one are moved into the new layout. WPF gives an element
            // only one parent, so each must be detached from any earlier parent before this method
            // runs.
            if (HomeHowItWorks != null)
            {
                HomeHowItWorks.HorizontalAlignment = HorizontalAlignment.Stretch;
                HomeHowItWorks.Margin = new Thickness(0);
                howItWorksHolder.Children.Add(HomeHowItWorks);
            }
            Grid.SetColumn(howItWorksHolder, 0);
            Grid.SetRow(howItWorksHolder, 1);
            grid.Children.Add(howItWorksHolder);

            // Right: store card.
            var platformStack = new StackPanel();
            var storeLabel = Txt(TrAg("STORE"), 11, AccentBrush());
            storeLabel.HorizontalAlignment = HorizontalAlignment.Center;
            storeLabel.Margin = new Thickness(0, 0, 0, 10);
            platformStack.Children.Add(storeLabel);
            if (HomePlatformLogoViewbox != null)
            {
                var platformViewBox = new Viewbox
                {
                    Height = 102,
                    Stretch = Stretch.Uniform,
                    StretchDirection = StretchDirection.Both,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Child = HomePlatformLogoViewbox,
                };
                platformStack.Children.Add(platformViewBox);
            }
            var familyHint = new FontFamily("Segoe UI");
            // Minimum heights reserve space by line count: one line for the heading and two for
            // the description. Each is the scaled font size times the family's line spacing,
            // rounded up. For example, a size of 16 and spacing of 1.33 give 21.28, which becomes
            // 22.
            double lineH = familyHint.LineSpacing;
            if (HomeLibraryHeading != null)
            {
                HomeLibraryHeading.Margin = new Thickness(0, 10, 0, 0);
                HomeLibraryHeading.MaxWidth = 420;
                HomeLibraryHeading.MinHeight = Math.Ceiling(Fs(RatingStarStripCellWidth) * lineH);
                platformStack.Children.Add(HomeLibraryHeading);
            }
            if (HomeLibraryDescription != null)
            {
                HomeLibraryDescription.Margin = new Thickness(0, 5, 0, 0);
                HomeLibraryDescription.MaxWidth = 420;
                HomeLibraryDescription.MinHeight = Math.Ceiling(Fs(NavLongPressMoveTolerance) * lineH * 2);
                platformStack.Children.Add(HomeLibraryDescription);
            }
            // Fixed width of 468 minus 22+22 padding and 1+1 border leaves 422, so the 420 maximum
            // width of the heading and description fits.
            var platformBorder = new Border
            {
                Background = CardFill(),
                BorderBrush = CardEdge(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(22, NavLongPressMoveTolerance, 22, RatingStarStripCellWidth),
                Width = 468,
                Child = platformStack
            };
            Grid.SetColumn(platformBorder, 1);
            Grid.SetRow(platformBorder, 0);
            Grid.SetRowSpan(platformBorder, 2);
            grid.Children.Add(platformBorder);

            // Stacks the grid, then the banner, then a 1-pixel divider in the card-edge colour.
            var card = new StackPanel();
            card.Children.Add(grid);
            card.Children.Add(BuildOnboardingAddLocalGamesBanner());
            card.Children.Add(new Border { Height = 1, Background = CardEdge(), Margin = new Thickness(0, 0, 0, 8) });
            return card;
        }
    }
}
