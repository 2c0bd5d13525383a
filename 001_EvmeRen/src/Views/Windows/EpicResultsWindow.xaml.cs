/*
 * Shows the summary after an Epic import. The constructor fills the header, the message and the
 * stat texts from the counts passed in. PopulateStats then works out genre percentages and
 * release-era bar heights from the list of added games. Any close of the window, whether through
 * OK or not, runs ResetSearchboxState, which clears the saved Epic resume state and puts the main
 * window's search box and view model back from the adding state to normal. EpicLibraryItem is a
 * plain holder of settable values: its strings default to empty and IsWindows defaults to true.
 */
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace EvmeRen.Views.Windows
{
    public class EpicLibraryItem
    {
        public bool IsGame { get; set; }
        public string AppName { get; set; } = "";
        public string CatalogItemId { get; set; } = "";
        public string Namespace { get; set; } = "";
        public string Title { get; set; } = "";
        public string Description { get; set; } = "";
        public string LongDescription { get; set; } = "";
        public string Developer { get; set; } = "";
        public string Publisher { get; set; } = "";
        public string ReleaseDate { get; set; } = "";
        public string Genre { get; set; } = "";
        public string StoreContentType { get; set; } = "";
        public bool IsWindows { get; set; } = true;
        public string PortraitImageUrl { get; set; } = "";
        public string WideImageUrl { get; set; } = "";
        public string ThumbnailUrl { get; set; } = "";
        public string LogoImageUrl { get; set; } = "";
    }

    public partial class EpicResultsWindow : Window
    {
        /// <summary>
        /// Only OK_Click sets this to true, so closing the window any other way leaves it false.
        /// </summary>
        public bool Result { get; private set; }

        public EpicResultsWindow(int totalGamesAdded = 0, int totalInstalledGames = 0, int totalNotInstalledGames = 0, int duplicateCount = 0, List<GameData>? addedGames = null)
        {
            InitializeComponent();

            HeaderText.Text = string.Format(LocalizationManager.Tr("{0} GAMES ADDED"), totalGamesAdded);

            string message = string.Format(
                LocalizationManager.Tr("SUCCESSFULLY ADDED {0} EPIC GAMES TO YOUR LIBRARY!\n\nADDED: {1}\nINSTALLED: {2}\nNOT INSTALLED: {3}"),
                totalGamesAdded, totalGamesAdded, totalInstalledGames, totalNotInstalledGames);

            if (duplicateCount > 0)
                message += string.Format(LocalizationManager.Tr("\nSKIPPED: {0} (ALREADY IN LIBRARY)"), duplicateCount);

            MessageText.Text = message;

            // ── Cinematic stats ───────────────────────────────────────────────
            GameCountNumber.Text = totalGamesAdded.ToString();
            // Dividing by at least 1 keeps zero added games from giving NaN, so both percentages
            // show 0%. For example, 10 added with 3 installed gives 30%.
            int pctDenom = Math.Max(1, totalGamesAdded);
            InstalledPctText.Text = $"{(int)Math.Round(totalInstalledGames * 100.0 / pctDenom)}%";
            NotInstalledPctText.Text = $"{(int)Math.Round(totalNotInstalledGames * 100.0 / pctDenom)}%";

            string statLine = string.Format(LocalizationManager.Tr("{0} Added  ·  {1} Installed  ·  {2} Not Installed"),
                totalGamesAdded, totalInstalledGames, totalNotInstalledGames);
            if (duplicateCount > 0)
                statLine += string.Format(LocalizationManager.Tr("  ·  {0} Duplicates"), duplicateCount);
            StatDetailText.Text = statLine;

            // For a null or empty list this returns at once, so the genre and era controls keep
            // whatever the XAML gave them.
            PopulateStats(addedGames);
            // Hooking Closing makes the search box reset also happen when the window is closed
            // without pressing OK.
            Closing += EpicResultsWindow_Closing;

            // The check keeps the window from becoming its own owner when it is itself the
            // application's main window.
            if (Application.Current.MainWindow != null && Application.Current.MainWindow != this)
            {
                Owner = Application.Current.MainWindow;
            }
        }

        private void PopulateStats(List<GameData>? addedGames)
        {
            if (addedGames == null || addedGames.Count == 0) return;

            // Keys are matched ignoring case, so "Action" and "action" share one count. The key
            // that is kept is the spelling seen first.
            var genreCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var g in addedGames)
            {
                // "N/A" is skipped before splitting. Otherwise the '/' split would count "N" and
                // "A" as genres.
                if (string.IsNullOrEmpty(g.Genre) || g.Genre == "N/A") continue;
                // A value such as "Action, RPG/Shooter" splits into three trimmed names, and each
                // one adds 1.
                foreach (var part in g.Genre.Split(new[] { ',', '/' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var name = part.Trim();
                    if (string.IsNullOrEmpty(name)) continue;
                    genreCounts[name] = genreCounts.TryGetValue(name, out int c) ? c + 1 : 1;
                }
            }

            // OrderByDescending is stable, so genres with equal counts keep the dictionary's
            // enumeration order. Only the first eight fill slots.
            var topGenres = genreCounts.OrderByDescending(kv => kv.Value).Take(8).ToList();
            // Percentages are taken against every genre mention, not just the top eight, so the
            // eight shown can add up to less than 100. For example, 3 Action and 1 RPG give a
            // total of 4, shown as 75% and 25%.
            int genreTotal = genreCounts.Values.Sum();
            if (genreTotal == 0) genreTotal = 1;

            var pctBlocks = new[] { GenrePct0, GenrePct1, GenrePct2, GenrePct3, GenrePct4, GenrePct5, GenrePct6, GenrePct7 };
            var nameBlocks = new[] { GenreName0, GenreName1, GenreName2, GenreName3, GenreName4, GenreName5, GenreName6, GenreName7 };
            for (int i = 0; i < 8; i++)
            {
                // Slots beyond the number of distinct genres are left unchanged.
                if (i < topGenres.Count)
                {
                    int pct = (int)Math.Round(topGenres[i].Value * 100.0 / genreTotal);
                    pctBlocks[i].Text = $"{pct}%";
                    nameBlocks[i].Text = topGenres[i].Key;
                }
            }

            var era = new Dictionary<string, int> { { "2020s", 0 }, { "2010s", 0 }, { "2000s", 0 }, { "<2000", 0 } };
            foreach (var g in addedGames)
            {
                if (string.IsNullOrEmpty(g.ReleaseYear)) continue;
                // Years that are not numbers are skipped. Years before 2000, including 0 or
                // negative values, fall into "<2000".
                if (int.TryParse(g.ReleaseYear, out int year))
                {
                    if (year >= 2020) era["2020s"]++;
                    else if (year >= 2010) era["2010s"]++;
                    else if (year >= 2000) era["2000s"]++;
                    else era["<2000"]++;
                }
            }

            // Scale bars against the tallest era bucket.
            int eraMax = Math.Max(1, era.Values.Max());
            double barMaxHeight = 44;
            // The largest bucket gets the full 44 and the others are scaled to it, with a floor of
            // 2 so empty eras still show a sliver. For example, 2020s=6 and 2010s=3 give 44 and
            // 22, and an empty bucket gives 2.
            EraBar2020s.Height = Math.Max(2, era["2020s"] * barMaxHeight / eraMax);
            EraBar2010s.Height = Math.Max(2, era["2010s"] * barMaxHeight / eraMax);
            EraBar2000s.Height = Math.Max(2, era["2000s"] * barMaxHeight / eraMax);
            EraBarPre.Height = Math.Max(2, era["<2000"] * barMaxHeight / eraMax);
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            Result = true;
            ResetSearchboxState();
            // Close raises Closing, whose handler calls ResetSearchboxState again, so on this path
            // the reset runs twice.
            Close();
        }

        private void EpicResultsWindow_Closing(object? sender, CancelEventArgs e)
        {
            ResetSearchboxState();
        }

        private void ResetSearchboxState()
        {
            // The Epic resume state is cleared before the main window check, so it is cleared even
            // when MainWindow is not this app's MainWindow type.
            EvmeRen.Services.GameAdding.GameAddingResumeService.ClearState(EvmeRen.Services.GameAdding.ResumePlatform.Epic);
            var mainWindow = Application.Current.MainWindow as MainWindow;
            if (mainWindow == null) return;
            // Invoke runs the resets on the main window's UI thread and waits for them to finish.
            mainWindow.Dispatcher.Invoke(() =>
            {
                // Any exception is caught and ignored. A failing step skips the resets after it,
                // but it does not stop the window from closing.
                try
                {
                    mainWindow.ViewModel.IsAddingGames = false;
                    mainWindow.ViewModel.GamesAddedCount = 0;
                    mainWindow.ViewModel.TotalGamesToAdd = 0;
                    mainWindow.ViewModel.SearchPlaceholderText = null; // Show normal "Search X games..." text

                    // Reset searchbox to normal
                    mainWindow.SplitDetailSearchBox.Text = string.Empty;
                    if (mainWindow.SplitDetailSearchBox != null)
                    {
                        mainWindow.SplitDetailSearchBox.IsEnabled = true;
                        mainWindow.SplitDetailSearchBox.Focusable = true;
                    }
                    if (mainWindow.SplitDetailSearchBoxBorder != null)
                    {
                        mainWindow.SplitDetailSearchBoxBorder.IsHitTestVisible = true;
                    }
                    if (mainWindow.SplitDetailSearchEqualizer != null)
                        mainWindow.SplitDetailSearchEqualizer.Visibility = Visibility.Collapsed;

                    // Reset placeholder text to show current game count
                    var gameCount = mainWindow.ViewModel.LibraryGameCount;
                    // The placeholder is built from the library count, for example "SEARCH 42
                    // GAMES...". It is set before UpdateSearchPlaceholders runs.
                    var placeholderText = $"SEARCH {gameCount} GAMES...";
                    if (mainWindow.SplitDetailSearchPlaceholder != null)
                        mainWindow.SplitDetailSearchPlaceholder.Text = placeholderText;
                    mainWindow.UpdateSearchPlaceholders();
                }
                catch (Exception)
                {
                }
            });
        }
    }
}
