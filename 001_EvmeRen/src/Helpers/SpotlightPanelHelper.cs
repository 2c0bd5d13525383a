using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Social;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Builds the Spotlight page's content blocks in code: the stats bar, the capture heat grid,
    /// the hero pick, the timeline headers and the media cards, plus the small lookups the
    /// preview pane uses.
    ///
    /// <para>A media card is a Border whose Tag is the item's index in the page's filtered list;
    /// its child is a StackPanel whose first child is the thumbnail Grid holding the one ★/☆
    /// TextBlock the page re-colours when a favourite is toggled.</para>
    /// </summary>
    public static class SpotlightPanelHelper
    {
        private static readonly Brush PanelBrush = Frozen(Color.FromRgb(0x14, 0x17, 0x1C));
        private static readonly Brush BorderLineBrush = Frozen(Color.FromRgb(0x2E, 0x35, 0x40));
        private static readonly Brush LabelBrush = Frozen(Color.FromRgb(0x8A, 0x93, 0xA3));
        private static readonly Brush ValueBrush = Frozen(Colors.White);
        private static readonly Brush AccentBrush = Frozen(Color.FromRgb(0x00, 0xC8, 0x53));
        private static readonly Brush StarOnBrush = Frozen(Color.FromRgb(255, 215, 0));
        private static readonly Brush StarOffBrush = Frozen(Color.FromRgb(58, 58, 58));

        private static Brush Frozen(Color c)
        {
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        private static IEnumerable<Models.GameData> LibraryGames()
        {
            try
            {
                return (Application.Current?.MainWindow as MainWindow)?.ViewModel?.LibraryGames
                       ?? Enumerable.Empty<Models.GameData>();
            }
            catch { return Enumerable.Empty<Models.GameData>(); }
        }

        /// <summary>Games in the PC library, for the "captured N of M games" figure.</summary>
        public static int GetTotalGamesInLibrary()
        {
            try { return LibraryGames().Count(); }
            catch { return 0; }
        }

        // ---------------------------------------------------------------- stats and heat grid

        public static FrameworkElement BuildStatsBar(List<SpotlightMediaItem> all, List<SpotlightAlbum> albums, int totalGames)
        {
            all ??= new List<SpotlightMediaItem>();
            albums ??= new List<SpotlightAlbum>();
            var grid = new UniformGrid { Rows = 1, Margin = new Thickness(0, 0, 0, 12) };
            grid.Children.Add(Stat(LocalizationManager.Tr("CAPTURES"), all.Count.ToString("N0")));
            grid.Children.Add(Stat(LocalizationManager.Tr("SCREENSHOTS"), all.Count(m => m.MediaType == SpotlightMediaType.Screenshot).ToString("N0")));
            grid.Children.Add(Stat(LocalizationManager.Tr("CLIPS"), all.Count(m => m.MediaType == SpotlightMediaType.Video).ToString("N0")));
            grid.Children.Add(Stat(LocalizationManager.Tr("GAMES"), totalGames > 0 ? $"{albums.Count} / {totalGames}" : albums.Count.ToString("N0")));
            grid.Children.Add(Stat(LocalizationManager.Tr("STORAGE"), FormatFileSize(all.Sum(m => m.FileSize))));
            return ChromeContainer(grid, null);
        }

        private static FrameworkElement Stat(string label, string value)
        {
            var sp = new StackPanel { Margin = new Thickness(8, 4, 8, 4) };
            sp.Children.Add(new TextBlock { Text = value, Foreground = ValueBrush, FontSize = 20, FontWeight = FontWeights.Bold });
            sp.Children.Add(new TextBlock { Text = label, Foreground = LabelBrush, FontSize = 10 });
            return sp;
        }

        /// <summary>
        /// Captures per day over the last 12 weeks, one column a week, brighter for busier days.
        /// </summary>
        public static FrameworkElement BuildCaptureHeatmap(List<SpotlightMediaItem> all)
        {
            const int weeks = 12;
            var today = DateTime.Today;
            var counts = (all ?? new List<SpotlightMediaItem>())
                .GroupBy(m => m.CaptureDate.Date)
                .ToDictionary(g => g.Key, g => g.Count());
            int max = counts.Count == 0 ? 0 : counts.Values.Max();
            var start = today.AddDays(-(weeks * 7 - 1));

            var grid = new UniformGrid { Rows = 7, Columns = weeks, HorizontalAlignment = HorizontalAlignment.Left };
            // UniformGrid fills row by row, so each row is one weekday across the weeks.
            for (int day = 0; day < 7; day++)
            {
                for (int week = 0; week < weeks; week++)
                {
                    var date = start.AddDays(week * 7 + day);
                    counts.TryGetValue(date, out var n);
                    double level = max == 0 ? 0 : (double)n / max;
                    grid.Children.Add(new Border
                    {
                        Width = 12, Height = 12, Margin = new Thickness(1.5), CornerRadius = new CornerRadius(2),
                        Background = n == 0 ? BorderLineBrush : AccentBrush,
                        Opacity = n == 0 ? 1 : 0.35 + 0.65 * level,
                        ToolTip = $"{DateDisplayHelper.Date(date)}: {n}",
                    });
                }
            }
            return grid;
        }

        /// <summary>The rounded panel every content block sits in, with an optional caption.</summary>
        public static FrameworkElement ChromeContainer(UIElement content, string? title)
        {
            var sp = new StackPanel();
            if (!string.IsNullOrEmpty(title))
                sp.Children.Add(new TextBlock
                {
                    Text = title, Foreground = LabelBrush, FontSize = 11, FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0, 0, 0, 8),
                });
            sp.Children.Add(content);
            return new Border
            {
                Background = PanelBrush, BorderBrush = BorderLineBrush, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10), Padding = new Thickness(14), Margin = new Thickness(0, 0, 0, 12),
                Child = sp,
            };
        }

        // ---------------------------------------------------------------- hero and timeline

        public static FrameworkElement BuildHeroCard(SpotlightMediaItem item, Action<SpotlightMediaItem> onClick)
        {
            var grid = new Grid { Height = 220, Cursor = Cursors.Hand, ClipToBounds = true };
            grid.Children.Add(Thumbnail(item, 720));
            var caption = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(12), Background = Frozen(Color.FromArgb(0xA0, 0, 0, 0)) };
            caption.Children.Add(new TextBlock { Text = item.GameName, Foreground = ValueBrush, FontSize = 18, FontWeight = FontWeights.Bold, Margin = new Thickness(8, 6, 8, 0) });
            caption.Children.Add(new TextBlock { Text = DateDisplayHelper.DateTime(item.CaptureDate), Foreground = LabelBrush, FontSize = 11, Margin = new Thickness(8, 0, 8, 6) });
            grid.Children.Add(caption);
            grid.MouseLeftButtonUp += (_, _) => { try { onClick?.Invoke(item); } catch { } };
            return grid;
        }

        /// <summary>The timeline bucket of a capture date, as a localized header.</summary>
        public static string GetTimelineGroup(DateTime captureDate)
        {
            var today = DateTime.Today;
            var day = captureDate.Date;
            if (day >= today) return LocalizationManager.Tr("TODAY");
            if (day == today.AddDays(-1)) return LocalizationManager.Tr("YESTERDAY");
            if (day > today.AddDays(-7)) return LocalizationManager.Tr("THIS WEEK");
            if (day.Year == today.Year && day.Month == today.Month) return LocalizationManager.Tr("THIS MONTH");
            return captureDate.ToString("MMMM yyyy", System.Globalization.CultureInfo.CurrentCulture).ToUpper(System.Globalization.CultureInfo.CurrentCulture);
        }

        public static FrameworkElement BuildTimelineHeader(string group)
            => new TextBlock
            {
                Text = group, Foreground = LabelBrush, FontSize = 12, FontWeight = FontWeights.Bold,
                Margin = new Thickness(4, 0, 0, 4),
            };

        // ---------------------------------------------------------------- media card

        public static Border BuildMediaCard(SpotlightMediaItem item, int index, bool isFavorite, Action<int> onSelect, Action<int> onToggleFavorite)
        {
            var thumb = new Grid { Width = 200, Height = 112, ClipToBounds = true };
            thumb.Children.Add(Thumbnail(item, 400));
            if (item.MediaType == SpotlightMediaType.Video)
                thumb.Children.Add(new TextBlock
                {
                    Text = "\u25B6", Foreground = ValueBrush, FontSize = 26,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                    IsHitTestVisible = false,
                });
            var star = new TextBlock
            {
                Text = isFavorite ? "★" : "☆", Foreground = isFavorite ? StarOnBrush : StarOffBrush, FontSize = 18,
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 4, 8, 0), Cursor = Cursors.Hand,
            };
            star.MouseLeftButtonUp += (_, e) => { e.Handled = true; try { onToggleFavorite?.Invoke(index); } catch { } };
            thumb.Children.Add(star);

            var sp = new StackPanel();
            sp.Children.Add(thumb);
            sp.Children.Add(new TextBlock
            {
                Text = item.GameName, Foreground = ValueBrush, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(6, 4, 6, 0), MaxWidth = 190,
            });
            sp.Children.Add(new TextBlock
            {
                Text = DateDisplayHelper.DateTime(item.CaptureDate), Foreground = LabelBrush, FontSize = 10,
                Margin = new Thickness(6, 0, 6, 6),
            });

            var card = new Border
            {
                Tag = index, Child = sp, Cursor = Cursors.Hand, Margin = new Thickness(4),
                Background = PanelBrush, BorderBrush = BorderLineBrush, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
            };
            card.MouseLeftButtonUp += (_, _) => { try { onSelect?.Invoke(index); } catch { } };
            return card;
        }

        /// <summary>
        /// A screenshot shows itself; a clip shows a dark tile (its frame is only decoded by the
        /// player in the preview pane).
        /// </summary>
        private static UIElement Thumbnail(SpotlightMediaItem item, int decodeWidth)
        {
            if (item.MediaType == SpotlightMediaType.Screenshot)
            {
                var img = new Image { Stretch = Stretch.UniformToFill, IsHitTestVisible = false };
                var path = item.FilePath;
                ImageWorkQueue.Enqueue(() =>
                {
                    var bmp = GatedBitmap.FromFile(path, decodeWidth);
                    if (bmp == null) return;
                    try { img.Dispatcher.BeginInvoke(new Action(() => img.Source = bmp)); } catch { }
                });
                return img;
            }
            return new Border { Background = Frozen(Color.FromRgb(0x0B, 0x0D, 0x10)) };
        }

        // ---------------------------------------------------------------- preview lookups

        /// <summary>
        /// The capture tool a file came from: the source of the discovered folder holding it
        /// (deepest match), or "Local file". The caller localizes it.
        /// </summary>
        public static string GetSourceFromPath(string filePath)
        {
            try
            {
                var roots = App.Services?.GetService<CaptureDiscoveryService>()?.GetDiscoveredPaths();
                var match = roots?
                    .Where(r => !string.IsNullOrEmpty(r.Path) && IsUnder(filePath, r.Path))
                    .OrderByDescending(r => r.Path.Length)
                    .FirstOrDefault();
                if (match != null && !string.IsNullOrWhiteSpace(match.Source)) return match.Source;
            }
            catch { }
            return "Local file";
        }

        private static bool IsUnder(string filePath, string root)
        {
            var r = root.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            return (filePath ?? string.Empty).Replace('/', '\\').StartsWith(r.Replace('/', '\\'), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Binary units, one decimal: 1,572,864 bytes is "1.5 MB".</summary>
        public static string FormatFileSize(long bytes)
        {
            if (bytes >= 1024L * 1024 * 1024) return $"{bytes / (1024d * 1024 * 1024):F1} GB";
            if (bytes >= 1024L * 1024) return $"{bytes / (1024d * 1024):F1} MB";
            return $"{bytes / 1024d:F1} KB";
        }

        /// <summary>
        /// Show the library game's logo for <paramref name="gameName"/> in <paramref name="target"/>;
        /// the decode runs off the UI thread and is dropped if another item was selected meanwhile
        /// (<paramref name="currentToken"/> no longer returns <paramref name="token"/>).
        /// </summary>
        public static void LoadGameLogo(string gameName, Image target, int token, Func<int> currentToken)
        {
            if (target == null) return;
            target.Source = null;
            target.Visibility = Visibility.Collapsed;
            string? logo = null;
            try
            {
                var game = LibraryGames().FirstOrDefault(g => string.Equals(g?.Name, gameName, StringComparison.OrdinalIgnoreCase));
                logo = game?.LogoImagePath;
            }
            catch { }
            if (string.IsNullOrWhiteSpace(logo) || !File.Exists(logo)) return;

            ImageWorkQueue.Enqueue(() =>
            {
                var bmp = GatedBitmap.FromFile(logo, 320);
                if (bmp == null) return;
                try
                {
                    target.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (currentToken() != token) return;
                        target.Source = bmp;
                        target.Visibility = Visibility.Visible;
                    }));
                }
                catch { }
            });
        }
    }
}
