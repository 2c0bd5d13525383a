/*
 * Builds a results window that summarises a batch of newly added retro games, split by platform.
 * The constructor groups the games by platform id, sets the window width from the number of
 * groups, fills the header total and calls BuildBody. BuildBody uses one wide layout for a single
 * platform and side-by-side compact columns for two to four platforms. Both layouts take their
 * figures from the same static helpers: region, genre and media breakdowns, rounded percentages
 * and a binary-unit size string. After the window loads, a looping background video plays over the
 * XAML gradient; it is hidden on any failure and stopped when the window closes.
 */
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace EvmeRen.Views.Retro
{
    public partial class RetroResultsWindow : Window
    {
        // Pure black + green palette; the background video plays over the
        // XAML gradient, which stays as the fallback backdrop.
        private static readonly Color RetroAccent = Color.FromRgb(0x00, 0xC8, 0x53);
        /// <summary>
        /// Built once and shared by every instance, for the green headers and GAMES ADDED labels.
        /// </summary>
        private static readonly SolidColorBrush AccentBrush = new SolidColorBrush(RetroAccent);
        /// <summary>
        /// Shared by every vertical divider and horizontal rule in both layouts.
        /// </summary>
        private static readonly SolidColorBrush DividerBrush = new SolidColorBrush(Color.FromRgb(0x1A, 0x1A, 0x1A));

        /// <summary>
        /// The header shows gamesAdded as given, without checking it against addedGames.Count, so
        /// the header total and the per-column counts can differ. platformId is only a fallback for
        /// games that carry no platform id of their own.
        /// </summary>
        public RetroResultsWindow(int gamesAdded, List<RetroGame> addedGames, string platformId)
        {
            InitializeComponent();

            // Guard: no null access / index-out-of-range on the platform list
            if (addedGames == null) addedGames = new List<RetroGame>();

            var groups = BuildSystemGroups(addedGames, platformId);

            // Width tracks the number of system columns, height comes from content.
            double width = Math.Max(1, groups.Count) switch
            {
                1 => 680d,   // single system: 210 watermark + 470 detailed stats
                2 => 900d,   // two systems
                _ => 1100d,  // three+ systems
            };
            // Math.Max(1, …) gives an empty batch the 680 px single-system width, even though
            // BuildBody then adds no body.
            Width = width;

            // The localised format string receives gamesAdded as {0}, so 12 gives "12 GAMES ADDED"
            // in the untranslated text.
            HeaderTotalText.Text = string.Format(LocalizationManager.Tr("{0} GAMES ADDED"), gamesAdded);
            // This must come after InitializeComponent, because BuildBody adds its grid to
            // BodyGrid, which the XAML creates.
            BuildBody(groups);
        }

        // Groups the added games by system, biggest first; beyond 4 systems the
        // smallest ones get merged into one trailing OTHER column.
        private static List<SystemGroup> BuildSystemGroups(List<RetroGame> games, string fallbackPlatformId)
        {
            // Either App.Services or the service lookup can give null. MakeGroup then falls back
            // to the raw id for the names and leaves the sub label empty.
            var catalog = App.Services?.GetService<Services.Retro.RetroPlatformCatalog>();
            // Case-insensitive keys put ids that differ only in case into one group. The key kept
            // is the casing of the first game seen with that id.
            var byPlatform = new Dictionary<string, List<RetroGame>>(StringComparer.OrdinalIgnoreCase);
            foreach (var g in games)
            {
                // The fallback order is the game's own id, then the window's platformId, then the
                // literal "unknown". At each step a blank or whitespace id counts as missing, so a
                // group key is never blank.
                var pid = !string.IsNullOrWhiteSpace(g.PlatformId)
                    ? g.PlatformId
                    : (!string.IsNullOrWhiteSpace(fallbackPlatformId)
                        ? fallbackPlatformId
                        : "unknown");
                if (!byPlatform.TryGetValue(pid, out var list))
                {
                    list = new List<RetroGame>();
                    byPlatform[pid] = list;
                }
                list.Add(g);
            }

            // Groups are sorted largest first. Groups with equal counts are ordered by display
            // name, ignoring case, so the column order is fixed for a given set of names and
            // counts.
            var groups = byPlatform
                .Select(kvp => MakeGroup(kvp.Key, kvp.Value, catalog))
                .OrderByDescending(s => s.Games.Count)
                .ThenBy(s => s.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Caps at 4 columns — keep the top 3, fold the rest into one.
            if (groups.Count > 4)
            {
                // Example: six platforms with 10, 8, 5, 3, 2 and 1 games keep the first three and
                // merge the last three into one group of 6 games. Exactly four groups are kept
                // unchanged, so the body never shows more than four columns.
                var kept = groups.Take(3).ToList();
                var rest = groups.Skip(3).ToList();
                var otherGames = rest.SelectMany(r => r.Games).ToList();
                // The merged group has an empty Id, which turns off the tooltips in both panel
                // builders, and it has no SubLabel. It is appended last even when, as in the
                // example above, it holds more games than a kept group.
                kept.Add(new SystemGroup
                {
                    Id = "",
                    DisplayName = LocalizationManager.Tr("Other"),
                    ShortName = LocalizationManager.Tr("Other"),
                    Games = otherGames,
                    MergedSystemCount = rest.Count,
                });
                groups = kept;
            }
            return groups;
        }

        /// <summary>
        /// Turns the catalog entry for one platform id into the labels the panels show. DisplayName
        /// falls back to the upper-cased id, or to a dash for a blank id. ShortName falls back to
        /// DisplayName. SubLabel stays empty when there is no catalog entry.
        /// </summary>
        private static SystemGroup MakeGroup(string id, List<RetroGame> games, Services.Retro.RetroPlatformCatalog? catalog)
        {
            var platform = catalog?.GetById(id);
            string display = platform?.Name ?? "";
            if (string.IsNullOrWhiteSpace(display)) display = string.IsNullOrWhiteSpace(id) ? "—" : id.ToUpperInvariant();

            string shortName = platform?.ShortCode ?? "";
            if (string.IsNullOrWhiteSpace(shortName)) shortName = display;

            var subLabel = "";
            if (platform != null)
            {
                if (!string.IsNullOrWhiteSpace(platform.Manufacturer)) subLabel = platform.Manufacturer;
                // A year of zero or below counts as unknown. A year alone becomes the whole sub
                // label, and a manufacturer plus a year are joined with a spaced bullet.
                if (platform.ReleaseYear > 0) subLabel = string.IsNullOrEmpty(subLabel) ? platform.ReleaseYear.ToString() : $"{subLabel}  •  {platform.ReleaseYear}";
            }

            return new SystemGroup
            {
                Id = id,
                DisplayName = display,
                ShortName = shortName,
                SubLabel = subLabel,
                Games = games,
            };
        }

        // ---------------------------------------------------------------
        // BODY
        // ---------------------------------------------------------------
        private void BuildBody(List<SystemGroup> groups)
        {
            // With no groups the body stays empty, and only the header and the background show.
            if (groups.Count == 0) return;

            // The fixed 210 px and 1 px columns leave the star column whatever width the
            // constructor's window width has left over.
            if (groups.Count == 1)
            {
                // Single system: watermark | divider | detailed stats (one panel).
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var wm = BuildWatermarkPanel(groups[0]);
                Grid.SetColumn(wm, 0);
                grid.Children.Add(wm);

                // A Border with no explicit size stretches to fill its cell, so it draws a
                // full-height 1 px vertical line.
                var div = new Border { Background = DividerBrush };
                Grid.SetColumn(div, 1);
                grid.Children.Add(div);

                var det = BuildDetailedStatsPanel(groups[0]);
                Grid.SetColumn(det, 2);
                grid.Children.Add(det);

                BodyGrid.Children.Add(grid);
            }
            else
            {
                // 2+ systems: side by side, divider between; each column carries its
                // stats directly beneath its count.
                var grid = new Grid();
                // The column definitions alternate between star and 1 px widths, so n groups give
                // 2n − 1 columns. For example, three groups give star, 1, star, 1, star.
                for (int i = 0; i < groups.Count; i++)
                {
                    if (i > 0)
                        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                }

                // col follows the same sequence as the definitions above: group i lands in column
                // 2i and the divider before it in column 2i − 1. Both loops must be changed
                // together.
                int col = 0;
                for (int i = 0; i < groups.Count; i++)
                {
                    if (i > 0)
                    {
                        var div = new Border { Background = DividerBrush };
                        Grid.SetColumn(div, col);
                        grid.Children.Add(div);
                        col++;
                    }
                    var panel = BuildCompactColumn(groups[i]);
                    Grid.SetColumn(panel, col);
                    grid.Children.Add(panel);
                    col++;
                }

                BodyGrid.Children.Add(grid);
            }
        }

        // ---------------------------------------------------------------
        // STAT WIDGET HELPERS
        // ---------------------------------------------------------------
        // Watermark panel: console emoji, giant count, "GAMES ADDED" label, the
        // system display name beneath in gray, and manufacturer / year if known.
        // Groups with an Id carry it as tooltip.
        // ---------------------------------------------------------------
        private UIElement BuildWatermarkPanel(SystemGroup group)
        {
            // A Transparent background, unlike a null one, makes the whole cell hit-testable, so
            // the tooltip shows anywhere over the panel and not only over the text.
            var outer = new Grid { Background = Brushes.Transparent };
            if (!string.IsNullOrEmpty(group.Id))
                outer.ToolTip = group.Id;

            var stack = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(12, 0, 12, 0),
            };

            stack.Children.Add(new TextBlock
            {
                Text = "🎮",
                FontSize = FontScaleService.Scaled(30),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 8),
            });
            stack.Children.Add(new TextBlock
            {
                Text = group.Games.Count.ToString(),
                FontSize = FontScaleService.Scaled(64),
                FontWeight = FontWeights.Black,
                Foreground = Brushes.White,
                FontFamily = new FontFamily("Segoe UI"),
                HorizontalAlignment = HorizontalAlignment.Center,
                LineHeight = 66,
            });
            stack.Children.Add(new TextBlock
            {
                Text = LocalizationManager.Tr("GAMES ADDED"),
                FontSize = FontScaleService.Scaled(9),
                FontWeight = FontWeights.Bold,
                Foreground = AccentBrush,
                FontFamily = new FontFamily("Segoe UI"),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 5, 0, 8),
            });
            stack.Children.Add(new TextBlock
            {
                Text = group.DisplayName,
                FontSize = FontScaleService.Scaled(12),
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(0xAA, 0xAA, 0xAA)),
                FontFamily = new FontFamily("Segoe UI"),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 190,
            });
            // This line is added only when the catalog gave a manufacturer or a positive year.
            if (!string.IsNullOrEmpty(group.SubLabel))
            {
                stack.Children.Add(new TextBlock
                {
                    Text = group.SubLabel,
                    FontSize = FontScaleService.Scaled(9),
                    Foreground = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55)),
                    FontFamily = new FontFamily("Segoe UI"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0, 3, 0, 0),
                });
            }

            outer.Children.Add(stack);
            return outer;
        }

        // ---------------------------------------------------------------
        // 1 SYSTEM: detailed stats beside the watermark — regions,
        // verification split, media split, top genres, total size footer.
        // ---------------------------------------------------------------
        private UIElement BuildDetailedStatsPanel(SystemGroup group)
        {
            // The sections are stacked top to bottom. Regions, verification and genres each drop
            // out when they have no data, while the media row and the size footer are always
            // shown.
            var games = group.Games;
            var outer = new Grid { Background = Brushes.Transparent };
            var stack = new StackPanel { Margin = new Thickness(18, 14, 18, 6) };

            stack.Children.Add(SectionHeader(LocalizationManager.Tr("LIBRARY RESULTS"), AccentBrush, 0, 0, 0, 6, 9));

            // Regions: up to 4 cells, brightest first
            var regions = RegionBreakdown(games, 4);
            if (regions.Count > 0)
            {
                stack.Children.Add(SectionHeader(LocalizationManager.Tr("BY REGION"), AccentBrush, 0, 0, 0, 4, 9));
                // regionColors has exactly four entries, indexed by position, so the topN of 4
                // passed to RegionBreakdown must not go above its length.
                var regionColors = new[] { "#FFFFFF", "#CCCCCC", "#AAAAAA", "#888888" };
                // EvenColumns puts cell columns at even indices with 1 px columns between them.
                // The loop below places region i at column 2i and a divider before every region
                // but the first.
                var regionGrid = EvenColumns(regions.Count, 1);
                regionGrid.Height = 46;
                int col = 0;
                for (int i = 0; i < regions.Count; i++)
                {
                    if (i > 0)
                    {
                        AddDivider(regionGrid, col);
                        col++;
                    }
                    var cell = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                    // BrushConverter turns the hex strings into brushes. The most common region
                    // gets the brightest shade, and each later one gets a darker shade.
                    cell.Children.Add(BigPct(regions[i].Pct, 18, (SolidColorBrush)new BrushConverter().ConvertFromString(regionColors[i])));
                    cell.Children.Add(MiniLabel(regions[i].Label, Color.FromRgb(0x3A, 0x3A, 0x3A)));
                    Grid.SetColumn(cell, col);
                    regionGrid.Children.Add(cell);
                    col++;
                }
                stack.Children.Add(regionGrid);
            }

            // Verification: DAT verified vs unverified
            if (games.Count > 0)
            {
                // This section is drawn only for a non-empty group, because the percentage below
                // divides by the game count.
                stack.Children.Add(ThinRule(0, 8, 0, 6));
                stack.Children.Add(SectionHeader(LocalizationManager.Tr("VERIFICATION"), new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33)), 0, 0, 0, 4, 9));
                int verified = games.Count(g => g.DatVerified);
                // UNVERIFIED is 100 minus the rounded verified share, so the pair always sums to
                // 100. For example, 7 of 9 verified is 77.8, rounded to 78, leaving 22 unverified.
                int verifiedPct = (int)Math.Round(100.0 * verified / games.Count);
                var verificationRow = TwoColumnSplit(48, verifiedPct, LocalizationManager.Tr("DAT VERIFIED"), Brushes.White,
                                                         100 - verifiedPct, LocalizationManager.Tr("UNVERIFIED"), new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88)), 22);
                stack.Children.Add(verificationRow);
            }

            // Media: with art / partial / no art
            stack.Children.Add(ThinRule(0, 8, 0, 6));
            stack.Children.Add(SectionHeader(LocalizationManager.Tr("MEDIA"), new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33)), 0, 0, 0, 4, 9));
            var (withArt, partial, noArt) = MediaSplit(games);
            // Math.Max keeps the divisor positive, so an empty group shows 0% in all three cells.
            // The three shares are rounded separately and need not sum to 100: one game of each
            // kind shows 33% three times.
            int total = Math.Max(1, games.Count);
            // Five columns: the cells sit at 0, 2 and 4 and the dividers at 1 and 3, matching the
            // indices passed below.
            var mediaGrid = EvenColumns(3, 1);
            mediaGrid.Height = 48;
            AddSplitCell(mediaGrid, 0, (int)Math.Round(100.0 * withArt / total), LocalizationManager.Tr("WITH ART"), Brushes.White, 18);
            AddDivider(mediaGrid, 1);
            AddSplitCell(mediaGrid, 2, (int)Math.Round(100.0 * partial / total), LocalizationManager.Tr("PARTIAL"), new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88)), 18);
            AddDivider(mediaGrid, 3);
            AddSplitCell(mediaGrid, 4, (int)Math.Round(100.0 * noArt / total), LocalizationManager.Tr("NO ART"), new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55)), 18);
            stack.Children.Add(mediaGrid);

            // Top genres
            var genres = GenreBreakdown(games, 4);
            // Genre shares are relative to the number of games, not the number of genre tags. A
            // game with two genres counts toward both, so the rows can add up to more than 100.
            if (genres.Count > 0)
            {
                stack.Children.Add(ThinRule(0, 8, 0, 4));
                stack.Children.Add(SectionHeader(LocalizationManager.Tr("TOP GENRES"), new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33)), 0, 0, 0, 2, 9));
                foreach (var (label, pct) in genres)
                {
                    var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 1, 0, 1) };
                    row.Children.Add(new TextBlock
                    {
                        Text = $"{pct}%",
                        FontSize = FontScaleService.Scaled(11),
                        FontWeight = FontWeights.Bold,
                        Foreground = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55)),
                        FontFamily = new FontFamily("Segoe UI"),
                        Width = 40,
                    });
                    row.Children.Add(new TextBlock
                    {
                        Text = label,
                        FontSize = FontScaleService.Scaled(11),
                        Foreground = new SolidColorBrush(Color.FromRgb(0x3A, 0x3A, 0x3A)),
                        FontFamily = new FontFamily("Segoe UI"),
                    });
                    stack.Children.Add(row);
                }
            }

            // Total size footer (Consolas)
            stack.Children.Add(ThinRule(0, 8, 0, 6));
            // TotalSizeString chooses the unit. This block only sets the font and the localised
            // label around it.
            stack.Children.Add(new TextBlock
            {
                Text = string.Format(LocalizationManager.Tr("TOTAL SIZE: {0}"), TotalSizeString(games)),
                FontSize = FontScaleService.Scaled(10),
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55)),
                FontFamily = new FontFamily("Consolas"),
            });

            outer.Children.Add(stack);
            return outer;
        }

        // ---------------------------------------------------------------
        // 2+ SYSTEMS: each column shows the short system name, its count,
        // a DAT-verified vs with-art split, the top 3 genres and a faded
        // "TOTAL SIZE: X" footer.
        // ---------------------------------------------------------------
        private UIElement BuildCompactColumn(SystemGroup group)
        {
            var games = group.Games;
            var stack = new StackPanel { Margin = new Thickness(14, 10, 14, 6) };

            // Only a group with an Id gets the full display name as a tooltip, so the merged
            // column, whose Id is empty, has none. The visible label is the upper-cased short
            // name, cut with an ellipsis at 170 px.
            if (!string.IsNullOrEmpty(group.Id))
                stack.ToolTip = group.DisplayName;

            // System name (9px bold uppercase gray) — trimmed so very long names stay in-column
            stack.Children.Add(new TextBlock
            {
                Text = group.ShortName.ToUpperInvariant(),
                FontSize = FontScaleService.Scaled(9),
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(0xAA, 0xAA, 0xAA)),
                FontFamily = new FontFamily("Segoe UI"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 170,
                Margin = new Thickness(0, 0, 0, 8),
            });

            // Giant count (42px bold white)
            stack.Children.Add(new TextBlock
            {
                Text = games.Count.ToString(),
                FontSize = FontScaleService.Scaled(42),
                FontWeight = FontWeights.Black,
                Foreground = Brushes.White,
                FontFamily = new FontFamily("Segoe UI"),
                HorizontalAlignment = HorizontalAlignment.Center,
            });

            // GAMES ADDED label (8px green)
            stack.Children.Add(new TextBlock
            {
                Text = LocalizationManager.Tr("GAMES ADDED"),
                FontSize = FontScaleService.Scaled(8),
                FontWeight = FontWeights.Bold,
                Foreground = AccentBrush,
                FontFamily = new FontFamily("Segoe UI"),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 2, 0, 6),
            });

            // DAT verified % (white) beside with-art % (gray)
            int verifiedPct = games.Count > 0
                ? (int)Math.Round(100.0 * games.Count(g => g.DatVerified) / games.Count)
                : 0;
            // Only a Complete scrape status counts as with art here, so partial media is left out,
            // unlike the three-way split in the single-system panel. The two shares measure
            // different things and need not sum to 100. For example, 10 games with 6 verified and
            // 9 with art show 60% and 90%.
            int withArt = MediaSplit(games).WithArt;
            int artPct = games.Count > 0 ? (int)Math.Round(100.0 * withArt / games.Count) : 0;
            var splitRow1 = TwoColumnSplit(36, verifiedPct, LocalizationManager.Tr("DAT VERIFIED"), Brushes.White,
                                                      artPct, LocalizationManager.Tr("WITH ART"), new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88)), 16);
            stack.Children.Add(splitRow1);

            stack.Children.Add(ThinRule(0, 6, 0, 4));

            // Mini top genres (muted gray header + %; bodies in darker gray)
            var miniGenres = GenreBreakdown(games, 3);
            // The column lists three genres instead of four to fit its narrower width. The
            // percentages follow the same per-game rule as the detailed panel.
            if (miniGenres.Count > 0)
            {
                stack.Children.Add(SectionHeader(LocalizationManager.Tr("TOP GENRES"), new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33)), 0, 0, 0, 2, 8));
                foreach (var (label, pct) in miniGenres)
                {
                    var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 1, 0, 1) };
                    row.Children.Add(new TextBlock
                    {
                        Text = $"{pct}%",
                        FontSize = FontScaleService.Scaled(10),
                        FontWeight = FontWeights.Bold,
                        Foreground = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55)),
                        FontFamily = new FontFamily("Segoe UI"),
                        Width = 36,
                    });
                    row.Children.Add(new TextBlock
                    {
                        Text = label,
                        FontSize = FontScaleService.Scaled(10),
                        Foreground = new SolidColorBrush(Color.FromRgb(0x3A, 0x3A, 0x3A)),
                        FontFamily = new FontFamily("Segoe UI"),
                        TextTrimming = TextTrimming.CharacterEllipsis,
                    });
                    stack.Children.Add(row);
                }
            }

            // Total size footer (9px dark gray, faded, Consolas)
            stack.Children.Add(ThinRule(0, 4, 0, 3));
            stack.Children.Add(new TextBlock
            {
                Text = string.Format(LocalizationManager.Tr("TOTAL SIZE: {0}"), TotalSizeString(games)),
                FontSize = FontScaleService.Scaled(9),
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x44, 0x44, 0x44)),
                FontFamily = new FontFamily("Consolas"),
                HorizontalAlignment = HorizontalAlignment.Center,
            });

            // No outer grid here: the stack itself is the column's element and carries the
            // tooltip.
            return stack;
        }

        // Top regions by count, as % of total
        private static List<(string Label, int Pct)> RegionBreakdown(List<RetroGame> games, int topN)
        {
            // The early return for an empty list also guards the division by games.Count. GroupBy
            // keeps groups in order of first appearance and OrderByDescending is stable, so
            // regions with equal counts keep that order. Math.Round rounds halves to even by
            // default, so 1 of 8 games is 12.5% and shows as 12.
            if (games.Count == 0) return new List<(string, int)>();
            return games
                .GroupBy(g => g.Region)
                .OrderByDescending(grp => grp.Count())
                .Take(topN)
                .Select(grp => (grp.Key.ToString().ToUpperInvariant(), (int)Math.Round(100.0 * grp.Count() / games.Count)))
                .ToList();
        }

        /// <summary>
        /// Complete counts as with art and Partial as partial. Every other scrape status falls into
        /// no art, and the clamp keeps that count at zero or above.
        /// </summary>
        private static (int WithArt, int Partial, int NoArt) MediaSplit(List<RetroGame> games)
        {
            int withMedia = games.Count(g => g.ScrapeStatus == ScrapeStatus.Complete);
            int partial = games.Count(g => g.ScrapeStatus == ScrapeStatus.Partial);
            int noMedia = games.Count - withMedia - partial;
            if (noMedia < 0) noMedia = 0;
            return (withMedia, partial, noMedia);
        }

        private static List<(string Label, int Pct)> GenreBreakdown(List<RetroGame> games, int topN)
        {
            if (games.Count == 0) return new List<(string, int)>();
            // Case-insensitive keys count differently cased tags as one genre, under the first
            // casing seen. Null lists, null entries and entries that are empty after trimming are
            // skipped.
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var g in games)
            {
                if (g.Genres == null) continue;
                foreach (var genreRaw in g.Genres)
                {
                    var genre = genreRaw?.Trim();
                    if (string.IsNullOrEmpty(genre)) continue;
                    counts[genre] = counts.TryGetValue(genre, out var c) ? c + 1 : 1;
                }
            }
            // Equal counts are ordered alphabetically, ignoring case, so the cut to topN is stable
            // for a given set of counts.
            return counts
                .OrderByDescending(kvp => kvp.Value)
                .ThenBy(kvp => kvp.Key, StringComparer.OrdinalIgnoreCase)
                .Take(topN)
                .Select(kvp => (kvp.Key, (int)Math.Round(100.0 * kvp.Value / games.Count)))
                .ToList();
        }

        private static string TotalSizeString(List<RetroGame> games)
        {
            // Units are binary (1 KB = 1024 bytes), and the number is formatted with the current
            // culture. Enumerable.Sum over long values is checked, so a total above long.MaxValue
            // throws OverflowException rather than wrapping.
            long totalBytes = games.Sum(g => g.FileSizeBytes);
            // Examples: 1,610,612,736 bytes give "1.5 GB" and 5,242,880 give "5.0 MB". Anything
            // under 1 MB is shown in whole kilobytes, so 2,048 bytes give "2 KB" and an empty
            // group gives "0 KB".
            if (totalBytes >= 1024L * 1024 * 1024)
                return $"{totalBytes / (1024.0 * 1024 * 1024):F1} GB";
            if (totalBytes >= 1024L * 1024)
                return $"{totalBytes / (1024.0 * 1024):F1} MB";
            return $"{totalBytes / 1024.0:F0} KB";
        }

        /// <summary>
        /// The four margin values follow Thickness order: left, top, right, bottom. The font size
        /// is used exactly as passed, so callers decide on any scaling.
        /// </summary>
        private static TextBlock SectionHeader(string text, Brush fg, double l, double t, double r, double b, double fontSize = 9)
            => new TextBlock
            {
                Text = text,
                FontSize = fontSize,
                FontWeight = FontWeights.Bold,
                Foreground = fg,
                FontFamily = new FontFamily("Segoe UI"),
                Margin = new Thickness(l, t, r, b),
            };

        /// <summary>
        /// A 1 px high Border with no width set stretches across the stack and draws a horizontal
        /// rule.
        /// </summary>
        private static Border ThinRule(double l, double t, double r, double b) => new Border
        {
            Height = 1,
            Background = DividerBrush,
            Margin = new Thickness(l, t, r, b),
        };

        /// <summary>
        /// The caller passes a percentage that is already rounded, plus the font size. Only the
        /// colour and the size vary between uses.
        /// </summary>
        private static TextBlock BigPct(int pct, double fontSize, Brush fg) => new TextBlock
        {
            Text = $"{pct}%",
            FontSize = fontSize,
            FontWeight = FontWeights.Black,
            Foreground = fg,
            FontFamily = new FontFamily("Segoe UI"),
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        /// <summary>
        /// Small centred caption under a percentage. Long text is cut with an ellipsis rather than
        /// wrapped, so the cell height stays the same.
        /// </summary>
        private static TextBlock MiniLabel(string text, Color fg) => new TextBlock
        {
            Text = text,
            FontSize = FontScaleService.Scaled(8),
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(fg),
            FontFamily = new FontFamily("Segoe UI"),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 1, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };

        // N equal-width cells separated by thin columns
        private static Grid EvenColumns(int starCount, double dividerWidth)
        {
            var grid = new Grid();
            // A starCount of 1 gives a single star column with no divider.
            for (int i = 0; i < starCount; i++)
            {
                if (i > 0)
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(dividerWidth) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }
            return grid;
        }

        /// <summary>
        /// col must be one of the thin columns from EvenColumns, TwoColumnSplit or BuildBody;
        /// otherwise the line fills a whole star cell.
        /// </summary>
        private static void AddDivider(Grid grid, int col)
        {
            var div = new Border { Background = DividerBrush };
            Grid.SetColumn(div, col);
            grid.Children.Add(div);
        }

        /// <summary>
        /// A large percentage sits over a small label, centred in the column. Only the percentage
        /// colour comes from fg, while the label colour is fixed.
        /// </summary>
        private static void AddSplitCell(Grid grid, int col, int pct, string label, Brush fg, double pctFont)
        {
            var cell = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            cell.Children.Add(BigPct(pct, pctFont, fg));
            cell.Children.Add(MiniLabel(label, Color.FromRgb(0x2A, 0x2A, 0x2A)));
            Grid.SetColumn(cell, col);
            grid.Children.Add(cell);
        }

        /// <summary>
        /// The layout is fixed: left cell, 1 px divider, right cell. Both percentages are shown as
        /// given, so the caller decides whether they add up to 100.
        /// </summary>
        private static Grid TwoColumnSplit(double height, int leftPct, string leftLabel, Brush leftFg,
                                                  int rightPct, string rightLabel, Brush rightFg, double pctFont)
        {
            var grid = new Grid { Height = height };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            AddSplitCell(grid, 0, leftPct, leftLabel, leftFg, pctFont);
            AddDivider(grid, 1);
            AddSplitCell(grid, 2, rightPct, rightLabel, rightFg, pctFont);
            return grid;
        }

        // ---------------------------------------------------------------
        // BACKGROUND VIDEO
        // ---------------------------------------------------------------
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Playback starts from the Loaded event, so the constructor never touches the video
            // element.
            StartBackgroundVideo();
        }

        /// <summary>
        /// Plays the bundled background video in a loop inside GradientBorder.
        /// The gradient Background remains as the fallback when the asset is missing
        /// or playback fails, so the window never goes blank.
        /// </summary>
        private void StartBackgroundVideo()
        {
            try
            {
                // A null or empty result counts as a missing asset. A non-empty path must be
                // absolute, because the Uri below uses UriKind.Absolute and would otherwise throw
                // into the catch.
                var videoPath = VideoBackgroundAsset.EnsureExtracted();
                if (!string.IsNullOrEmpty(videoPath))
                {
                    // MediaTimeline + explicit MediaClock, repeating forever.
                    var timeline = new MediaTimeline(new Uri(videoPath, UriKind.Absolute))
                    {
                        RepeatBehavior = RepeatBehavior.Forever,
                    };
                    // The clock drives the MediaElement, and RepeatBehavior.Forever makes it loop.
                    // Controller is checked for null before Begin.
                    var clock = timeline.CreateClock();
                    BackgroundVideo.Clock = clock;
                    clock.Controller?.Begin();
                }
                else
                {
                    // Missing file: hide the player; the gradient beneath stays visible.
                    BackgroundVideo.Visibility = Visibility.Collapsed;
                }
            }
            catch
            {
                // Any failure → fall through to the gradient.
                try { BackgroundVideo.Visibility = Visibility.Collapsed; } catch { }
            }
        }

        // MediaFailed → hide the player so the gradient border is the visible backdrop.
        private void BackgroundVideo_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            // MediaFailed reports errors raised after playback has started, which the try/catch
            // around the setup cannot see. The inner catch keeps this handler from throwing.
            try { BackgroundVideo.Visibility = Visibility.Collapsed; } catch { }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // Stopping the controller and clearing the Clock detach the media before the
                // window closes. Any exception is swallowed, so base.OnClosing is always reached.
                BackgroundVideo.Clock?.Controller?.Stop();
                BackgroundVideo.Clock = null;
            }
            catch { }
            base.OnClosing(e);
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // The window must have been shown with ShowDialog, because WPF throws
            // InvalidOperationException when DialogResult is set on a modeless window. ShowDialog
            // then returns true to the caller.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Holds one column's data: MakeGroup fills it for a real platform, and BuildSystemGroups
        /// fills the merged one with an empty Id. Both panel builders use a non-empty Id as the
        /// switch for the tooltip, and every count and breakdown is read from Games.
        /// </summary>
        private sealed class SystemGroup
        {
            public string Id = "";
            public string DisplayName = "";
            public string ShortName = "";
            public string SubLabel = "";
            public List<RetroGame> Games = new List<RetroGame>();
            public int MergedSystemCount = 1;
        }
    }
}
