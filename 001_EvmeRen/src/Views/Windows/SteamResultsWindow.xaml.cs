using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace EvmeRen.Views.Windows
{
    public partial class SteamResultsWindow : Window
    {
        public bool Result { get; private set; }
        public System.Collections.ObjectModel.ObservableCollection<SkippedGame> SkippedGames { get; set; }

        /// <summary>
        /// The counts are shown as given and are not checked against each other, so the two
        /// percentages need not add up to 100.
        /// </summary>
        public SteamResultsWindow(int totalGamesFromSteam = 0, int totalInstalledSteamGames = 0, int totalNotInstalledSteamGames = 0,
            System.Collections.ObjectModel.ObservableCollection<SkippedGame> skippedGames = null,
            System.Collections.Generic.List<EvmeRen.Models.GameData> addedGames = null)
        {
            InitializeComponent();

            HeaderText.Text = string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("{0} GAMES ADDED"), totalGamesFromSteam);
            MessageText.Text = string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("SUCCESSFULLY ADDED {0} STEAM GAMES TO YOUR LIBRARY!"), totalGamesFromSteam);
            GameCountNumber.Text = totalGamesFromSteam.ToString();

            // A floor of 1 avoids dividing by zero when nothing was added, and both shares then
            // show as 0%. For example, 7 installed out of 9 rounds 77.8 to 78%.
            int total = Math.Max(1, totalGamesFromSteam);
            InstalledPctText.Text = $"{(int)Math.Round(totalInstalledSteamGames * 100.0 / total)}%";
            NotInstalledPctText.Text = $"{(int)Math.Round(totalNotInstalledSteamGames * 100.0 / total)}%";
            StatDetailText.Text = string.Format(
                EvmeRen.Helpers.Localization.LocalizationManager.Tr("{0} Added  ·  {1} Installed  ·  {2} Not Installed"),
                totalGamesFromSteam, totalInstalledSteamGames, totalNotInstalledSteamGames);

            SkippedGames = skippedGames ?? new System.Collections.ObjectModel.ObservableCollection<SkippedGame>();
            PopulateStats(addedGames);

            // Ensure cleanup and searchbox reset when closing
            this.Closing += SteamResultsWindow_Closing;

            // Set the main window as owner to ensure proper alt-tab visibility
            try
            {
                // The window is never made its own owner, and any failure while setting the owner
                // is ignored, so the dialog still opens.
                if (Application.Current.MainWindow != null &&
                    Application.Current.MainWindow != this)
                {
                    Owner = Application.Current.MainWindow;
                }
            }
            catch { }
        }

        /// <summary>
        /// This overload is used when no per-game data exists. The percentages show a dash and the
        /// genre labels and era bars keep their XAML defaults.
        /// </summary>
        public SteamResultsWindow(int gamesAdded = 0, string message = "",
            System.Collections.ObjectModel.ObservableCollection<SkippedGame> skippedGames = null)
        {
            InitializeComponent();

            HeaderText.Text = string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("{0} GAMES ADDED"), gamesAdded);
            MessageText.Text = message;
            GameCountNumber.Text = gamesAdded.ToString();
            InstalledPctText.Text = "—";
            NotInstalledPctText.Text = "—";
            StatDetailText.Text = "";

            SkippedGames = skippedGames ?? new System.Collections.ObjectModel.ObservableCollection<SkippedGame>();

            // Ensure cleanup and searchbox reset when closing
            this.Closing += SteamResultsWindow_Closing;

            // Set the main window as owner to ensure proper alt-tab visibility
            try
            {
                if (Application.Current.MainWindow != null &&
                    Application.Current.MainWindow != this)
                {
                    Owner = Application.Current.MainWindow;
                }
            }
            catch { }
        }

        private void PopulateStats(System.Collections.Generic.List<EvmeRen.Models.GameData> addedGames)
        {
            // With no added games, the genre labels stay blank and the era bars stay at their 2 px
            // XAML height.
            if (addedGames == null || addedGames.Count == 0) return;

            // Genre distribution
            var genreCounts = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var g in addedGames)
            {
                // "N/A" entries are left out of the genre counts. A value such as "Action,
                // RPG/Indie" is split on commas and slashes, so it counts once for each of its
                // three genres.
                if (string.IsNullOrEmpty(g.Genre) || g.Genre == "N/A") continue;
                foreach (var part in g.Genre.Split(new[] { ',', '/' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string key = part.Trim();
                    if (string.IsNullOrEmpty(key)) continue;
                    // Keys match case-insensitively, so "rpg" and "RPG" share one count and the
                    // first spelling seen is the one displayed.
                    genreCounts[key] = genreCounts.TryGetValue(key, out int c) ? c + 1 : 1;
                }
            }
            var genreTop = System.Linq.Enumerable.Take(
                System.Linq.Enumerable.OrderByDescending(genreCounts, kv => kv.Value), 8).ToList();
            // Percentages are shares of all genre tags, not of games. A game with several genres
            // adds to several counts, so the top eight can sum to less than 100.
            int genreTotal = System.Linq.Enumerable.Sum(genreCounts.Values);
            if (genreTotal == 0) genreTotal = 1;

            var pctLabels = new[] { GenrePct0, GenrePct1, GenrePct2, GenrePct3, GenrePct4, GenrePct5, GenrePct6, GenrePct7 };
            var nameLabels = new[] { GenreName0, GenreName1, GenreName2, GenreName3, GenreName4, GenreName5, GenreName6, GenreName7 };
            for (int i = 0; i < 8; i++)
            {
                // Slots beyond the number of distinct genres keep whatever text they had.
                if (i < genreTop.Count)
                {
                    int pct = (int)System.Math.Round(genreTop[i].Value * 100.0 / genreTotal);
                    pctLabels[i].Text = $"{pct}%";
                    nameLabels[i].Text = genreTop[i].Key;
                }
            }

            // Era distribution
            var eraCounts = new System.Collections.Generic.Dictionary<string, int>
            {
                { "2020s", 0 }, { "2010s", 0 }, { "2000s", 0 }, { "<2000", 0 }
            };
            foreach (var g in addedGames)
            {
                if (string.IsNullOrEmpty(g.ReleaseYear)) continue;
                // Years that do not parse are skipped. Any parsed year below 2000, including 0 or
                // a negative year, falls into "<2000".
                if (int.TryParse(g.ReleaseYear, out int year))
                {
                    if (year >= 2020) eraCounts["2020s"]++;
                    else if (year >= 2010) eraCounts["2010s"]++;
                    else if (year >= 2000) eraCounts["2000s"]++;
                    else eraCounts["<2000"]++;
                }
            }
            // Bars scale so the biggest era is 44 px tall, matching the 44 px grid row. With
            // counts 10, 5, 0, 0, the heights are 44, 22, 2 and 2; the 2 px minimum keeps empty
            // eras visible.
            int maxEra = System.Math.Max(1, System.Linq.Enumerable.Max(eraCounts.Values));
            const double maxBarH = 44.0;
            EraBar2020s.Height = System.Math.Max(2, eraCounts["2020s"] * maxBarH / maxEra);
            EraBar2010s.Height = System.Math.Max(2, eraCounts["2010s"] * maxBarH / maxEra);
            EraBar2000s.Height = System.Math.Max(2, eraCounts["2000s"] * maxBarH / maxEra);
            EraBarPre.Height = System.Math.Max(2, eraCounts["<2000"] * maxBarH / maxEra);
        }

        /// <summary>
        /// The reset also runs in the Closing handler, so clicking OK performs it twice. Both runs
        /// must therefore stay harmless to repeat.
        /// </summary>
        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // Explicitly reset all UI state when OK is clicked
            Result = true;
            ResetSearchboxState();
            Close();
        }

        /// <summary>
        /// The sender has to be a TextBlock whose Tag holds the SkippedGame; other senders are
        /// ignored.
        /// </summary>
        private void AddGame_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is TextBlock tb && tb.Tag is SkippedGame skipped)
            {
                // Add the skipped game to the library
                var mainWindow = Application.Current.MainWindow;
                if (mainWindow is MainWindow mw && skipped.GameData != null)
                {
                    // Runs on the main window's dispatcher, because SkippedGames may be bound to
                    // the UI and changing it must happen on that thread.
                    mw.Dispatcher.Invoke(() =>
                    {
                        // Add the game using the deduplicating helper
                        mw.TryAddGameDeduped(skipped.GameData);
                        SkippedGames.Remove(skipped);

                        // If this is the only game in the library, make the PC games view the default window
                        if (mw.ViewModel.LibraryGameCount == 1)
                        {
                            EvmeRen.Services.Core.SettingsService.SaveDefaultWindowToSettings("PCGAMES");
                        }
                    });
                }
            }
        }

        private void SteamResultsWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Reset searchbox and other UI state when window closes
            ResetSearchboxState();
        }

        /// <summary>
        /// Resets all UI state to ensure app returns to normal usable state after Steam scraping.
        /// </summary>
        private void ResetSearchboxState()
        {
            // Clear any persisted Steam resume state
            EvmeRen.Services.GameAdding.GameAddingResumeService.ClearState(EvmeRen.Services.GameAdding.ResumePlatform.Steam);

            var mainWindow = Application.Current.MainWindow;
            if (mainWindow is MainWindow mw)
            {
                mw.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        // Reset flags and progress counters
                        mw.ViewModel.IsAddingGames = false;
                        mw.ViewModel.GamesAddedCount = 0;
                        mw.ViewModel.TotalGamesToAdd = 0;
                        // Clear placeholder text so it resets to the normal default
                        mw.ViewModel.SearchPlaceholderText = null;

                        // Reset top split search UI
                        mw.SplitDetailSearchBox.Text = string.Empty;
                        // The Text assignment above already dereferences SplitDetailSearchBox;
                        // this check only guards the lines that follow it.
                        if (mw.SplitDetailSearchBox != null)
                        {
                            mw.SplitDetailSearchBox.IsEnabled = true;
                            mw.SplitDetailSearchBox.Focusable = true;
                        }
                        if (mw.SplitDetailSearchBoxBorder != null)
                        {
                            mw.SplitDetailSearchBoxBorder.IsHitTestVisible = true;
                        }
                        if (mw.SplitDetailSearchEqualizer != null) mw.SplitDetailSearchEqualizer.Visibility = Visibility.Collapsed;

                        // Restore normal placeholder
                        int games = mw.ViewModel.LibraryGameCount;
                        // The placeholder is rebuilt from the current library count, for example
                        // "SEARCH 42 GAMES...".
                        string pattern = string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("SEARCH {0} GAMES..."), games);
                        if (mw.SplitDetailSearchPlaceholder != null) mw.SplitDetailSearchPlaceholder.Text = pattern;

                        // Update search placeholders to restore normal state
                        mw.UpdateSearchPlaceholders();
                    }
                    catch (Exception)
                    {
                        // Silently handle errors during UI reset
                    }
                });
            }
        }
    }
}
