/*
 * Shows a one-year summary of the user's game library. On load and after each year change it
 * copies the main window's library list, asks YearInReviewService for that year's figures and
 * writes them into text blocks, using "—" for missing values. The year stays between 2020 and the
 * current UTC year.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using EvmeRen.Services.Career;

namespace EvmeRen.Views.Dialogs;

public partial class YearInReviewDialog : Window
{
    private int _year = DateTime.UtcNow.Year;
    private readonly YearInReviewService _service = new();

    public YearInReviewDialog()
    {
        InitializeComponent();
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        try { await RenderAsync(); }
        catch (Exception ex) { EvmeRen.Helpers.CrashLogger.Breadcrumb($"YearInReview.Window_Loaded (suppressed): {ex.Message}"); }
    }

    /// <summary>
    /// Returns with no change when the main window or its game list is missing. Any exception is
    /// swallowed, so the fields keep the last year's text.
    /// </summary>
    private async System.Threading.Tasks.Task RenderAsync()
    {
        try
        {
            var mw = Application.Current?.MainWindow as MainWindow;
            var games = mw?.ViewModel?.Games == null
                ? null
                : new System.Collections.Generic.List<EvmeRen.Models.GameData>(mw.ViewModel.LibraryGames);
            if (games == null) return;
            var data = await _service.GenerateReviewAsync(games, _year);

            YearText.Text = data.Year.ToString();
            PersonalityText.Text = string.IsNullOrWhiteSpace(data.GamingPersonality) ? "—" : data.GamingPersonality.ToUpperInvariant();
            HoursText.Text = data.TotalHoursPlayed.ToString("F1") + "h";
            GamesPlayedText.Text = data.TotalGamesPlayed.ToString("N0");
            GamesCompletedText.Text = data.GamesCompleted.ToString("N0");
            MostPlayedText.Text = string.IsNullOrEmpty(data.MostPlayedGame) ? "—" : data.MostPlayedGame;
            // Left blank rather than "—" when the most-played game has no hours.
            MostPlayedHoursText.Text = data.MostPlayedHours > 0 ? string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("{0}h played"), data.MostPlayedHours.ToString("F1")) : "";
            TopGenreText.Text = string.IsNullOrEmpty(data.TopGenre) ? "—" : data.TopGenre;
            // A rating of 0 or below shows "—"; 7.46 shows as "7.5 / 10".
            AvgRatingText.Text = data.AverageRating > 0 ? data.AverageRating.ToString("F1") + " / 10" : "—";
            BusiestMonthText.Text = string.IsNullOrEmpty(data.BusiestMonth) ? "—" : data.BusiestMonth;
            NewDiscoveriesText.Text = data.NewDiscoveries.ToString("N0");
            // Shows at most the first three developers in the order the service returns them.
            TopDevsText.Text = data.TopDevelopers.Count == 0 ? "—" : string.Join(", ", data.TopDevelopers.Take(3));
        }
        catch { }
    }

    private async void PrevYear_Click(object sender, RoutedEventArgs e)
    {
        // Clamped at 2020; clicking there keeps 2020 but renders again.
        try { _year = Math.Max(2020, _year - 1); await RenderAsync(); }
        catch (Exception ex) { EvmeRen.Helpers.CrashLogger.Breadcrumb($"YearInReview.PrevYear_Click (suppressed): {ex.Message}"); }
    }

    private async void NextYear_Click(object sender, RoutedEventArgs e)
    {
        // Clamped at the current UTC year, so no future year can be chosen.
        try { _year = Math.Min(DateTime.UtcNow.Year, _year + 1); await RenderAsync(); }
        catch (Exception ex) { EvmeRen.Helpers.CrashLogger.Breadcrumb($"YearInReview.NextYear_Click (suppressed): {ex.Message}"); }
    }

    /// <summary>
    /// DragMove is called only while the left button is held, since it requires the button to be
    /// down.
    /// </summary>
    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.LeftButton == MouseButtonState.Pressed) DragMove(); }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
