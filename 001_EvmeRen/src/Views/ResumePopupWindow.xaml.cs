/*
 * Builds the resume prompt for an interrupted multi-platform game add, drawing one row per known
 * platform from MultiPlatformResumeState. Platforms missing from the state's PlatformStates are
 * dimmed and marked not selected, while selected ones show either a finished line with a check
 * mark or an added-of-total count with a percentage. The user's choice comes back through
 * ResumeChosen and DialogResult. Choosing to start over clears the stored resume state before the
 * dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using EvmeRen.Services.GameAdding;
using EvmeRen.Helpers.Imaging;

namespace EvmeRen.Views
{
    public partial class ResumePopupWindow : Window
    {
        private readonly MultiPlatformResumeState _state;
        /// <summary>
        /// Sets both which rows appear and their order; a platform in PlatformStates that is not
        /// listed here never gets a row.
        /// </summary>
        private static readonly string[] AllPlatforms = { "Steam", "Epic", "Battlenet", "Riot", "GOG", "Xbox", "Valdemex", "EA", "Itch", "PSN" };
        /// <summary>
        /// The EvmeRen entry has no matching entry in AllPlatforms, so it never produces a row
        /// here.
        /// </summary>
        private static readonly Dictionary<string, string> PlatformLogos = new()
        {
            { "Steam", "pack://application:,,,/img/steam-smallbutton.png" },
            { "Epic", "pack://application:,,,/img/epicgameslogo2.png" },
            { "GOG", "pack://application:,,,/img/goglogo.png" },
            { "Xbox", "pack://application:,,,/img/xbox-smallbutton.png" },
            { "Valdemex", "pack://application:,,,/img/oldVallaraButton.png" },
            { "EA", "pack://application:,,,/img/EAgold.png" },
            { "Itch", "pack://application:,,,/img/itchbutton.png" },
            { "Battlenet", "pack://application:,,,/img/BNET.png" },
            { "Riot", "pack://application:,,,/img/riotbutton.png" },
            { "PSN", "pack://application:,,,/img/psbuttoncolored.png" },
            { "EvmeRen", "pack://application:,,,/img/ssbuttonlogo_blended.png" }
        };

        // PSN's stored key is 'PSN'; render it as PlayStation for display.
        private static string DisplayLabel(string platform)
            => string.Equals(platform, "PSN", StringComparison.OrdinalIgnoreCase)
                ? "PLAYSTATION"
                : (platform ?? string.Empty).ToUpper();

        public ResumePopupWindow(MultiPlatformResumeState state)
        {
            InitializeComponent();
            _state = state;
            // The rows are built once in the constructor from the state passed in; later changes
            // to that state are not reflected.
            PopulatePlatformStatus();
        }

        private void PopulatePlatformStatus()
        {
            foreach (var platform in AllPlatforms)
            {
                // Whether a platform appears in PlatformStates is what marks it as part of this
                // batch; data is only read when the lookup succeeds.
                var selected = _state.PlatformStates.TryGetValue(platform, out var data);

                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };

                if (PlatformLogos.TryGetValue(platform, out var logoUri))
                {
                    // Unselected logos are drawn at 0.28 opacity; any exception while loading or
                    // adding the image is swallowed, leaving the row with its text only.
                    try { row.Children.Add(new Image { Width = 20, Height = 20, Stretch = Stretch.Uniform, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center, Opacity = selected ? 1.0 : 0.28, Source = GatedBitmap.FromUri(logoUri, 40) }); } catch { }
                }

                var label = new TextBlock
                {
                    FontSize = Services.Core.FontScaleService.Scaled(13),
                    FontWeight = FontWeights.SemiBold,
                    FontFamily = new FontFamily("Segoe UI"),
                    VerticalAlignment = VerticalAlignment.Center
                };

                if (!selected)
                {
                    // Not part of this batch: render greyed.
                    label.Foreground = new SolidColorBrush(Color.FromRgb(85, 85, 85));
                    label.Text = string.Format(Helpers.Localization.LocalizationManager.Tr("{0}:  not selected"), DisplayLabel(platform));
                    row.Children.Add(label);
                }
                else
                {
                    // A total of zero or less counts as finished, so the percentage branch below
                    // only ever divides by a positive total; an added count at or above the total
                    // also counts as finished.
                    bool allDone = data.TotalGames <= 0 || data.AddedCount >= data.TotalGames;

                    label.Foreground = Brushes.White;
                    if (allDone)
                    {
                        // A finished row shows the total on both sides, so 12 added of 10 reads as
                        // 10 of 10; a total of 0 reads as all games added instead.
                        label.Text = data.TotalGames > 0 ? string.Format(Helpers.Localization.LocalizationManager.Tr("{0}:  {1} of {2} games added"), DisplayLabel(platform), data.TotalGames, data.TotalGames) : string.Format(Helpers.Localization.LocalizationManager.Tr("{0}:  all games added"), DisplayLabel(platform));
                        row.Children.Add(label);

                        var check = new TextBlock
                        {
                            Text = "  ✓",
                            FontSize = Services.Core.FontScaleService.Scaled(14),
                            FontWeight = FontWeights.Bold,
                            Foreground = new SolidColorBrush(Color.FromRgb(76, 175, 80)),
                            FontFamily = new FontFamily("Segoe UI"),
                            VerticalAlignment = VerticalAlignment.Center
                        };
                        row.Children.Add(check);
                    }
                    else
                    {
                        label.Text = string.Format(Helpers.Localization.LocalizationManager.Tr("{0}:  {1} of {2} games added"), DisplayLabel(platform), data.AddedCount, data.TotalGames);
                        row.Children.Add(label);

                        // Here TotalGames > 0 and AddedCount < TotalGames; for example 3 of 8
                        // gives 37.5, which Math.Round's default round-half-to-even turns into
                        // 38%.
                        var pct = new TextBlock
                        {
                            Text = $"  ({Math.Round((double)data.AddedCount / data.TotalGames * 100)}%)",
                            FontSize = Services.Core.FontScaleService.Scaled(11),
                            Foreground = new SolidColorBrush(Color.FromRgb(76, 175, 80)),
                            FontFamily = new FontFamily("Segoe UI"),
                            VerticalAlignment = VerticalAlignment.Center
                        };
                        row.Children.Add(pct);
                    }
                }

                PlatformStatusPanel.Children.Add(row);
            }
        }

        /// <summary>True if the user chose to resume, false if they chose to start over.</summary>
        public bool ResumeChosen { get; private set; }

        private void Resume_Click(object sender, RoutedEventArgs e)
        {
            ResumeChosen = true;
            // Setting DialogResult closes the dialog and makes ShowDialog return true.
            DialogResult = true;
        }

        private void StartOver_Click(object sender, RoutedEventArgs e)
        {
            // Closing the window any other way also leaves ResumeChosen false, but only this
            // handler clears the saved state; per-platform state is cleared only for Steam, Epic,
            // GOG and EA.
            ResumeChosen = false;
            // Clear global and per-platform state so a fresh multi-platform add starts clean
            MultiPlatformResumeService.ClearState();
            GameAddingResumeService.ClearState(ResumePlatform.Steam);
            GameAddingResumeService.ClearState(ResumePlatform.Epic);
            GameAddingResumeService.ClearState(ResumePlatform.GOG);
            GameAddingResumeService.ClearState(ResumePlatform.EA);
            DialogResult = false;
        }
    }
}
