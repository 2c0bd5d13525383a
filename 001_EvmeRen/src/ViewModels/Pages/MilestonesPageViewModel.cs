/*
 * Builds a playtime card for each library game for the milestones page, sorted by total playtime
 * (highest first) and filtered by the search text. LoadAsync loads the playtime service and copies
 * the game list from the main window on the UI dispatcher. For each game it uses the stored
 * playtime record when there is one, and otherwise the library's playtime minutes. It then
 * replaces the contents of Games and restores the previous selection by GameId. SearchText parses
 * its terms once per change, and the view filter reads those saved terms. A loading flag makes a
 * second call return at once while a load is still running.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Data;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Models.Playtime;
using EvmeRen.Services.Career;
using EvmeRen.Services.Economy;
using EvmeRen.Services.Platform;

namespace EvmeRen.ViewModels.Pages;

/// <summary>
/// Collection Records & Milestones: one profile card per library game holding its tracked playtime stats.
/// Reads GamePlaytimeService for in-app sessions. Ordered most-played first, filterable by name. Bindings are
/// re-raised on a language change via LanguageChangeListener.
/// </summary>
public sealed class MilestonesPageViewModel : INotifyPropertyChanged
{
    public ICollectionView GamesView { get; }

    private string _searchText = string.Empty;
    /// <summary>
    /// Cached parse of SearchText so the filter does not re-parse the text for every card.
    /// </summary>
    private SearchTerms _searchTerms = SearchTerms.Empty;

    public string SearchText
    {
        get => _searchText;
        set
        {
            // Unchanged text skips the refresh and the activity report.
            if (_searchText == value) return;
            _searchText = value;
            _searchTerms = SearchTerms.Parse(value);
            Raise();
            GamesView.Refresh();
            SearchActivityReporter.Report("milestones", _searchText);
        }
    }

    private bool _isLoading;

    public ObservableCollection<GameMilestoneCard> Games { get; } = new();

    private GameMilestoneCard? _selectedGame;
    public GameMilestoneCard? SelectedGame
    {
        get => _selectedGame;
        set
        {
            // No equality guard, so every assignment raises both notifications, even for the same
            // card.
            _selectedGame = value;
            Raise();
            Raise(nameof(HasSelection));
        }
    }

    public bool HasSelection => _selectedGame != null;

    public MilestonesPageViewModel()
    {
        // The default view is shared by every binding to Games, so this filter applies to all of
        // them.
        GamesView = CollectionViewSource.GetDefaultView(Games);
        GamesView.Filter = o =>
        {
            if (o is not GameMilestoneCard g) return false;
            return _searchTerms.Matches(g.Name);
        };
        // An empty property name tells bindings that every property has changed.
        LanguageChangeListener.Attach(this, () => Raise(string.Empty));
    }

    public async Task LoadAsync()
    {
        // An overlapping call returns at once without waiting; the flag is cleared in finally,
        // even after an error.
        if (_isLoading) return;
        _isLoading = true;
        try
        {
            var playtime = App.Services?.GetService<GamePlaytimeService>();
            if (playtime != null)
            {
                // A failed load is ignored, so cards fall back to library minutes when no record
                // is available.
                try { await playtime.LoadAsync(); } catch { }
            }

            var games = SnapshotGames();
            var cards = new List<GameMilestoneCard>();
            foreach (var g in games)
            {
                if (g == null) continue;
                var id = InternalIdHelper.ComputeInternalId(g);
                // An empty id skips the record lookup and takes the no-record path.
                var rec = string.IsNullOrEmpty(id) ? null : playtime?.GetRecord(id);
                var card = new GameMilestoneCard
                {
                    GameId = id,
                    Name = g.Name ?? string.Empty,
                    Platform = g.Platform ?? string.Empty,
                    AchievementsUnlockedForGame = g.UnlockedAchievements
                };
                // Record present -> its real counters. No record = no in-app sessions yet -> library playtime.
                // The cover comes from the row thumbnail cache, like My Games/Recent.
                try { ImageStorageService.LoadCoverImageForRow(g); } catch { }
                card.CoverImage = g.RowThumbnail;
                // Without a record, 90.5 library minutes becomes 5430 seconds; any fractional
                // second is truncated by the cast.
                if (rec != null)
                {
                    card.TotalSeconds = rec.TotalSeconds;
                    card.ActiveSeconds = rec.ActiveSeconds;
                    card.LaunchCount = rec.LaunchCount;
                    card.BestSessionSeconds = rec.BestSessionSeconds;
                    card.FirstPlayedUtc = rec.FirstPlayedUtc;
                    card.LastPlayedUtc = rec.LastPlayedUtc;
                }
                else
                {
                    // No live record: fall back to the library's playtime minutes, converted to seconds.
                    card.TotalSeconds = (long)(g.PlaytimeMinutes * 60d);
                }
                cards.Add(card);
            }

            // Equal totals sort by name ignoring case, so "alpha" and "Beta" at 0 s appear in that
            // order.
            var ordered = cards.OrderByDescending(c => c.TotalSeconds)
                               .ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                               .ToList();
            // The id is read before Games is rebuilt; if that game is gone, the first card is
            // selected, or null when the list is empty.
            var prevId = SelectedGame?.GameId;
            Games.Clear();
            foreach (var c in ordered) Games.Add(c);
            GamesView.Refresh();
            var reselect = !string.IsNullOrEmpty(prevId) ? Games.FirstOrDefault(c => c.GameId == prevId) : null;
            SelectedGame = reselect ?? (Games.Count > 0 ? Games[0] : null);
        }
        catch { /* never fail the page on a view-side error */ }
        finally { _isLoading = false; }
    }

    private static List<GameData> SnapshotGames()
    {
        var snap = new List<GameData>();
        try
        {
            var d = System.Windows.Application.Current?.Dispatcher;
            if (d == null) return snap;
            // Invoke runs synchronously on the UI thread, so snap is filled before it is returned;
            // a failure returns whatever was copied so far.
            d.Invoke(() =>
            {
                if (System.Windows.Application.Current?.MainWindow is MainWindow mw && mw.ViewModel?.Games != null)
                    snap.AddRange(mw.ViewModel.LibraryGames);
            });
        }
        catch { }
        return snap;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Raise([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
