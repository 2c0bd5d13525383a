/*
 * Builds the Newest Added list. Library games are de-duplicated by normalized name, keeping the
 * most recently added of each, and the top 50 by added time become items with a cover, an initial
 * and localized added and released text. While the tab is active, each change to the main game
 * collection restarts a 250 ms dispatcher timer, so a burst of changes yields one unforced
 * rebuild. Recompute forces a rebuild on the UI thread. Items is replaced only when a visible
 * field differs, and a language change reformats the text of the existing items.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Windows;
using System.Windows.Threading;
using EvmeRen.Commands;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Models;
using EvmeRen.Models.StatsInsights;
using EvmeRen.Services.GameAdding;
using System.Collections.Generic;

namespace EvmeRen.ViewModels.StatsInsights;

public sealed class NewestAddedTabViewModel : StatsInsightsObservableObject
{
    private const int MaxItems = 50;
    private const double CoverBoxWidth = 40.0;
    private const double CoverBoxHeight = 60.0;

    /// <summary>
    /// Tried in order before the general invariant parse; the last entry accepts unpadded values
    /// such as 3/4 followed by the year.
    /// </summary>
    private static readonly string[] DateFormats = new[] { "MM/dd/yyyy", "yyyy-MM-dd", "M/d/yyyy" };

    private readonly MainViewModel _main;
    private readonly Action<GameData>? _onSelectGame;

    private static readonly TimeSpan CoalesceWindow = TimeSpan.FromMilliseconds(250);
    private readonly DispatcherTimer _coalesce;

    private bool _isActive;
    /// <summary>
    /// Set while a cross-thread Recompute waits on the dispatcher, so further requests from other
    /// threads are dropped instead of stacking.
    /// </summary>
    private bool _newestAddedForceRecomputeQueued;

    public ObservableCollection<NewestAddedItem> Items { get; } = new();

    private bool _isEmpty = true;

    public NewestAddedTabViewModel(MainViewModel main, Action<GameData>? onSelectGame)
    {
        _main = main;
        _onSelectGame = onSelectGame;

        // Ignores parameters that are not a NewestAddedItem or carry no game, and does nothing
        // when no selection callback was given.
        SelectGameCommand = new RelayCommand(p =>
        {
            if (p is NewestAddedItem item && item.Game is not null)
                _onSelectGame?.Invoke(item.Game);
        });

        _coalesce = new DispatcherTimer(CoalesceWindow, DispatcherPriority.Background, OnCoalesceTick,
            System.Windows.Application.Current?.Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher);
        // This DispatcherTimer constructor starts the timer at once; stopping it keeps a tick from
        // firing before any collection change. The timer runs on the application dispatcher, or on
        // the creating thread's dispatcher when no application exists.
        _coalesce.Stop();

        if (_main?.Games is not null)
            _main.Games.CollectionChanged += OnGamesChanged;

        // The callback may arrive off the UI thread, so the text refresh is posted to the
        // application dispatcher when needed.
        EvmeRen.Helpers.Localization.LanguageChangeListener.Attach(this, () =>
        {
            var d = System.Windows.Application.Current?.Dispatcher;
            if (d is null || d.CheckAccess()) RefreshLocalizedText();
            else d.BeginInvoke(RefreshLocalizedText);
        });

        Recompute();
    }

    public System.Windows.Input.ICommand SelectGameCommand { get; }

    public bool IsEmpty
    {
        get => _isEmpty;
        private set => SetField(ref _isEmpty, value);
    }

    public bool IsActive
    {
        get => _isActive;
        set
        {
            if (_isActive == value) return;
            _isActive = value;
            // Deactivating cancels any pending debounced rebuild. Activating starts nothing, so
            // changes made while inactive appear only after a later Recompute or collection
            // change.
            if (!_isActive) _coalesce.Stop();
        }
    }

    private void OnGamesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (!_isActive) return;
        ScheduleRecompute();
    }

    /// <summary>
    /// Timer calls must run on the timer's dispatcher thread, so events raised on other threads are
    /// posted there at background priority.
    /// </summary>
    private void ScheduleRecompute()
    {
        var d = _coalesce.Dispatcher;
        if (d.CheckAccess()) RestartCoalesce();
        else d.BeginInvoke(RestartCoalesce, DispatcherPriority.Background);
    }

    /// <summary>
    /// Stopping and restarting pushes the tick back a full 250 ms, so events at 0, 100 and 200 ms
    /// give one rebuild near 450 ms.
    /// </summary>
    private void RestartCoalesce()
    {
        _coalesce.Stop();
        _coalesce.Start();
    }

    private void OnCoalesceTick(object? sender, EventArgs e)
    {
        // A DispatcherTimer repeats, so it is stopped to make each burst produce exactly one
        // rebuild.
        _coalesce.Stop();
        RecomputeCore(force: false);
    }

    /// <summary>
    /// Forced rebuild: it runs immediately on the UI thread or when no application dispatcher
    /// exists; otherwise it is queued there once at background priority.
    /// </summary>
    public void Recompute()
    {
        var d = System.Windows.Application.Current?.Dispatcher;
        if (d is null || d.CheckAccess())
        {
            ForceRecompute();
            return;
        }

        if (_newestAddedForceRecomputeQueued) return;
        _newestAddedForceRecomputeQueued = true;
        try
        {
            d.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                // The flag is cleared before the rebuild runs, so a request arriving during the
                // rebuild queues a fresh one. Exceptions from the rebuild are swallowed.
                _newestAddedForceRecomputeQueued = false;
                try { ForceRecompute(); } catch { }
            }));
        }
        catch
        {
            _newestAddedForceRecomputeQueued = false;
        }
    }

    private void ForceRecompute()
    {
        _coalesce.Stop();
        RecomputeCore(force: true);
    }

    private void RecomputeCore(bool force)
    {
        var newest = SelectNewest();
        // Only unforced timer rebuilds take this shortcut, and only when the same games already
        // show in the same order with cover art.
        if (!force && SameGamesAndAllHaveArt(newest)) return;

        var built = BuildItems(newest);
        // Items is left untouched when nothing visible changed, so bound views get no Reset or Add
        // notifications.
        if (!SameAsCurrent(built))
        {
            Items.Clear();
            foreach (var it in built) Items.Add(it);
        }

        IsEmpty = Items.Count == 0;
    }

    /// <summary>
    /// Reformats the title, added and released text for the current language. Each item keeps its
    /// game, cover, initial and raw release date, and no cover is resolved again.
    /// </summary>
    private void RefreshLocalizedText()
    {
        if (Items.Count == 0) return;

        var rebuilt = new List<NewestAddedItem>(Items.Count);
        foreach (var old in Items)
        {
            var released = string.IsNullOrWhiteSpace(old.ReleaseDate)
                ? string.Empty
                : string.Format(
                    LocalizationManager.Instance["StatsInsights_ReleasedFmt"],
                    DateDisplayHelper.DateString(old.ReleaseDate));

            rebuilt.Add(new NewestAddedItem
            {
                Game = old.Game,
                Title = string.IsNullOrWhiteSpace(old.Game?.Name)
                    ? LocalizationManager.Instance["Unknown game"]
                    : old.Game!.Name!,
                CoverPath = old.CoverPath,
                Initial = old.Initial,
                CoverFallbackVisibility = old.CoverFallbackVisibility,
                AddedDisplay = FormatAdded(old.Game!),
                ReleaseDate = old.ReleaseDate,
                ReleasedDisplay = released,
            });
        }

        // If the new language yields identical text, the existing items are kept.
        if (SameAsCurrent(rebuilt)) return;

        Items.Clear();
        foreach (var it in rebuilt) Items.Add(it);
    }

    private List<GameData> SelectNewest()
    {
        var all = _main?.LibraryGames;
        if (all is null) return new();

        var best = new Dictionary<string, GameData>(StringComparer.OrdinalIgnoreCase);
        foreach (var g in all)
        {
            if (g == null) continue;
            // Games whose names normalize to the same key, ignoring case, collapse into one entry.
            var key = GOGGameAdder.NormalizeGameName(g.Name ?? string.Empty);
            // A name that normalizes to nothing falls back to a NUL-prefixed ID key, so nameless
            // games are not merged unless their IDs match.
            if (key.Length == 0) key = "\0" + (g.ID ?? string.Empty);

            // The strictly-greater test keeps the first game seen when two games share a key and a
            // sort time.
            if (!best.TryGetValue(key, out var incumbent) || SortKey(g) > SortKey(incumbent))
                best[key] = g;
        }

        return best.Values
            .OrderByDescending(SortKey)
            .Take(MaxItems)
            .ToList();
    }

    /// <summary>
    /// An empty list, or any item lacking a cover path, returns false, so a tick still rebuilds and
    /// re-resolves covers.
    /// </summary>
    private bool SameGamesAndAllHaveArt(List<GameData> newest)
    {
        if (newest.Count == 0) return false;
        if (newest.Count != Items.Count) return false;
        for (int i = 0; i < newest.Count; i++)
        {
            if (!ReferenceEquals(newest[i], Items[i].Game)) return false;
            var art = Items[i].CoverPath;
            if (string.IsNullOrWhiteSpace(art))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Compares games by reference and displayed strings ordinally, position by position. Initial
    /// and CoverFallbackVisibility are not compared, because they follow from the name and cover
    /// checked here.
    /// </summary>
    private bool SameAsCurrent(List<NewestAddedItem> fresh)
    {
        if (fresh.Count != Items.Count) return false;
        for (int i = 0; i < fresh.Count; i++)
        {
            var a = fresh[i];
            var b = Items[i];

            if (!ReferenceEquals(a.Game, b.Game)) return false;
            if (!string.Equals(a.CoverPath, b.CoverPath, StringComparison.Ordinal)) return false;
            if (!string.Equals(a.Title, b.Title, StringComparison.Ordinal)) return false;
            if (!string.Equals(a.AddedDisplay, b.AddedDisplay, StringComparison.Ordinal)) return false;
            if (!string.Equals(a.ReleasedDisplay, b.ReleasedDisplay, StringComparison.Ordinal)) return false;
        }
        return true;
    }

    private static List<NewestAddedItem> BuildItems(List<GameData> newest)
    {
        var built = new List<NewestAddedItem>(newest.Count);
        foreach (var g in newest)
        {
            var releaseRaw = g.ReleaseDate ?? string.Empty;
            // Each cover is resolved for the 40×60 box; a blank result makes the initial letter
            // visible as a fallback.
            var cover = GameCoverResolver.Resolve(g, CoverBoxWidth, CoverBoxHeight, 1.15);
            var releasedDisplay = string.IsNullOrWhiteSpace(releaseRaw)
                ? string.Empty
                : string.Format(
                    LocalizationManager.Instance["StatsInsights_ReleasedFmt"],
                    DateDisplayHelper.DateString(releaseRaw));

            built.Add(new NewestAddedItem
            {
                Game = g,
                Title = string.IsNullOrWhiteSpace(g.Name) ? LocalizationManager.Instance["Unknown game"] : g.Name!,
                CoverPath = cover,
                Initial = InitialOf(g),
                CoverFallbackVisibility = string.IsNullOrWhiteSpace(cover)
                    ? System.Windows.Visibility.Visible
                    : System.Windows.Visibility.Collapsed,
                AddedDisplay = FormatAdded(g),
                ReleaseDate = releaseRaw,
                ReleasedDisplay = releasedDisplay,
            });
        }
        return built;
    }

    /// <summary>
    /// Returns the uppercased first character of the trimmed name, so " zeta" gives "Z"; a blank
    /// name gives "?".
    /// </summary>
    private static string InitialOf(GameData g)
    {
        var name = (g?.Name ?? string.Empty).Trim();
        return name.Length == 0 ? "?" : char.ToUpperInvariant(name[0]).ToString();
    }

    /// <summary>
    /// Prefers the recorded add timestamp, then the parsed install date; undated games get MinValue
    /// and sort last.
    /// </summary>
    private static DateTime SortKey(GameData g)
    {
        if (g.AddedTimestampUtc.HasValue) return g.AddedTimestampUtc.Value;
        return ParseInstalled(g.DateInstalled) ?? DateTime.MinValue;
    }

    /// <summary>
    /// A UTC add timestamp is shown in local time with the time of day, and a parsed install date
    /// gets the date-only format. If neither exists, the raw install string is returned, or empty.
    /// </summary>
    private static string FormatAdded(GameData g)
    {
        DateTime? local = g.AddedTimestampUtc?.ToLocalTime()
                          ?? ParseInstalled(g.DateInstalled);

        if (local is null) return g.DateInstalled ?? string.Empty;

        var culture = CultureInfo.CurrentCulture;
        // Day-first order is read from the culture's short date pattern after leading quotes and
        // spaces are stripped. "dd.MM.yyyy" gives day first, while "M/d/yyyy" or "yyyy/MM/dd"
        // gives month first.
        var datePattern = culture.DateTimeFormat.ShortDatePattern.TrimStart('\'', ' ');
        var culturePrefersDayFirst = datePattern.StartsWith("d", StringComparison.OrdinalIgnoreCase);
        // The "/" in these custom formats becomes the culture's date separator, so de-DE prints
        // dots instead of slashes.
        var shortDate = local.Value.ToString(culturePrefersDayFirst ? "dd/MM/yyyy" : "MM/dd/yyyy",
                                             culture);

        var L = LocalizationManager.Instance;
        if (g.AddedTimestampUtc is null)
            return string.Format(L["StatsInsights_AddedFmt"], shortDate);

        var timePart = local.Value.ToString("t", culture);
        return string.Format(L["StatsInsights_AddedAtFmt"], shortDate, timePart);
    }

    private static DateTime? ParseInstalled(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;

        // Exact formats are tried first, so an ambiguous padded day and month is always read month
        // first rather than by culture.
        if (DateTime.TryParseExact(s, DateFormats, CultureInfo.InvariantCulture,
                                   DateTimeStyles.None, out var parsed))
            return parsed;

        if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
            return parsed;

        return null;
    }
}
