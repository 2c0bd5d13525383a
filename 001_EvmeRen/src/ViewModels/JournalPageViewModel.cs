/*
 * Backs the journal page with bindable state for the entry list, the editor, the sticky-note mode
 * and the statistics panel. RefreshAsync loads all entries through the journal service, filters
 * them by the active tab, sorts them newest first, stamps the current author on them and publishes
 * them, then recomputes the statistics from the full data set. SearchAsync publishes matches the
 * same way but leaves the statistics as they are. Creating or duplicating an entry first checks
 * the current entry count against the content limit gate. Every property raises PropertyChanged
 * through SetProperty, and a language switch refreshes all bindings at once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Services.Career;
using EvmeRen.Services.Social;

namespace EvmeRen.ViewModels;

public class JournalPageViewModel : INotifyPropertyChanged
{
    private readonly JournalService _journalService;
    private readonly StickyNoteService _stickyService;
    private readonly StickyNoteWindowManager _stickyWindowManager;
    private readonly ActivityTracker _activityTracker;

    public JournalService JournalService => _journalService;
    public StickyNoteService StickyService => _stickyService;
    public StickyNoteWindowManager StickyWindowManager => _stickyWindowManager;
    public ActivityTracker ActivityTracker => _activityTracker;

    private JournalEntry? _currentEntry;
    private StickyNote? _currentStickyNote;
    private List<JournalEntry> _displayedEntries = new();
    private string _activeTab = "all";
    private string _gameFilter = "";
    private bool _isReadOnly;
    private bool _isStickyMode;
    private bool _isDirty;
    /// <summary>
    /// Formatted with zero so the list heading has text before the first refresh runs.
    /// </summary>
    private string _entryCountText = string.Format(LocalizationManager.Tr("{0} ENTRIES"), 0);
    private string _statTotalEntries = "0";
    private string _statTotalWords = "0";
    private string _statGamesCovered = "0";
    private string _statFavorites = "0";
    // Bookshelf heading defaults to the generic phrase; once an account name
    // is known (see ResolveBookshelfTitleAsync), it's swapped to
    // "{Name}'S BOOK COLLECTION".
    private string _bookshelfTitle = LocalizationManager.Tr("YOUR BOOK COLLECTION");

    public JournalPageViewModel()
    {
        // Try to get from DI container, fallback to direct instantiation
        _journalService = App.Services.GetService<JournalService>() ?? new JournalService(App.Services.GetService<Services.Security.ServerSealedFile>());
        _stickyService = App.Services.GetService<StickyNoteService>()!;
        _stickyWindowManager = App.Services.GetService<StickyNoteWindowManager>()!;
        _activityTracker = App.Services.GetService<ActivityTracker>()!;
        // An empty property name tells WPF that every property changed, so all localized bindings
        // re-read after a language switch.
        LanguageChangeListener.Attach(this, () => OnPropertyChanged(string.Empty));
    }

    public JournalEntry? CurrentEntry { get => _currentEntry; set => SetProperty(ref _currentEntry, value); }
    public StickyNote? CurrentStickyNote { get => _currentStickyNote; set => SetProperty(ref _currentStickyNote, value); }
    public List<JournalEntry> DisplayedEntries { get => _displayedEntries; set => SetProperty(ref _displayedEntries, value); }
    public string ActiveTab { get => _activeTab; set => SetProperty(ref _activeTab, value); }
    public string GameFilter { get => _gameFilter; set => SetProperty(ref _gameFilter, value); }
    public bool IsReadOnly { get => _isReadOnly; set => SetProperty(ref _isReadOnly, value); }
    public bool IsStickyMode { get => _isStickyMode; set => SetProperty(ref _isStickyMode, value); }
    public bool IsDirty { get => _isDirty; set => SetProperty(ref _isDirty, value); }
    public string EntryCountText { get => _entryCountText; set => SetProperty(ref _entryCountText, value); }
    public string StatTotalEntries { get => _statTotalEntries; set => SetProperty(ref _statTotalEntries, value); }
    public string StatTotalWords { get => _statTotalWords; set => SetProperty(ref _statTotalWords, value); }
    public string StatGamesCovered { get => _statGamesCovered; set => SetProperty(ref _statGamesCovered, value); }
    public string StatFavorites { get => _statFavorites; set => SetProperty(ref _statFavorites, value); }
    public string BookshelfTitle { get => _bookshelfTitle; set => SetProperty(ref _bookshelfTitle, value); }

    /// <summary>
    /// Sets <see cref="BookshelfTitle"/> to "{Name}'S BOOK COLLECTION" when an
    /// account name is known. The name prefers the cached snapshot's
    /// <c>DisplayName</c>, then its <c>Username</c>, then the career service's
    /// stored username. Leaves the heading at the generic default when no name
    /// is found. Meant to be called after construction — the ctor can't await.
    /// Returns the resolved title, or null when unresolved.
    /// </summary>
    public async Task<string?> ResolveBookshelfTitleAsync()
    {
        // Any exception from the cache or the career service leaves the generic heading in place
        // and returns null.
        try
        {
            // Prefer the snapshot's DisplayName (falling back to its Username).
            string? name = null;
            var l6Cache = App.Services.GetService<Services.Server.L6DB2Cache>();
            // Either the cache service or its current snapshot may be missing; both cases skip to
            // the career-service fallback.
            var l6Snap = l6Cache?.Current;
            if (l6Snap != null)
                name = !string.IsNullOrWhiteSpace(l6Snap.DisplayName) ? l6Snap.DisplayName
                     : (!string.IsNullOrWhiteSpace(l6Snap.Username) ? l6Snap.Username : null);
            if (string.IsNullOrWhiteSpace(name))
            {
                // Fall back to the career service's stored username.
                var careerUser = App.Services.GetService<CareerUserService>();
                if (careerUser != null)
                    name = await careerUser.GetCareerUsernameAsync();
            }
            if (!string.IsNullOrWhiteSpace(name))
            {
                // The name is upper-cased before formatting, so with an untranslated resource the
                // name "ren" becomes "REN'S BOOK COLLECTION".
                var title = string.Format(LocalizationManager.Tr("{0}'S BOOK COLLECTION"), name.ToUpperInvariant());
                BookshelfTitle = title;
                return title;
            }
        }
        catch { /* keep the generic heading */ }
        return null;
    }

    public async Task<List<JournalEntry>> RefreshAsync()
    {
        var data = await _journalService.LoadAsync();
        // The "bygame" tab with an empty filter falls through to all entries, and game names are
        // matched case-insensitively.
        var filtered = _activeTab switch
        {
            "favorites" => data.Entries.Where(e => e.IsFavorite),
            "bygame" when !string.IsNullOrEmpty(_gameFilter) => data.Entries.Where(e => e.GameName.Equals(_gameFilter, StringComparison.OrdinalIgnoreCase)),
            _ => data.Entries
        };
        // ToList creates a new list, so the DisplayedEntries setter always sees a new reference
        // and raises a change.
        var entries = filtered.OrderByDescending(e => e.CreatedAt).ToList();
        // Only the entries being shown receive the author, not the whole loaded data set.
        await _journalService.ApplyCurrentAuthorAsync(entries);
        DisplayedEntries = entries;
        // Stats come from the unfiltered data, so the favorites and by-game tabs still show totals
        // for the whole journal.
        UpdateStats(data);
        return entries;
    }

    public async Task<List<JournalEntry>> SearchAsync(string query)
    {
        // A blank or whitespace query returns to the normal tab view instead of searching.
        if (string.IsNullOrWhiteSpace(query)) return await RefreshAsync();
        var results = (await _journalService.SearchAsync(query)).OrderByDescending(e => e.CreatedAt).ToList();
        await _journalService.ApplyCurrentAuthorAsync(results);
        // UpdateStats is not called here, so the statistics keep the values from the last refresh.
        DisplayedEntries = results;
        return results;
    }

    private void UpdateStats(JournalData data)
    {
        var total = data.Entries.Count;
        // The singular resource is used only for exactly one entry; zero uses the plural.
        EntryCountText = string.Format(LocalizationManager.Tr(total == 1 ? "{0} ENTRY" : "{0} ENTRIES"), total);
        StatTotalEntries = total.ToString();
        // N0 groups thousands by the current culture, so 12345 words shows as "12,345" in en-US.
        StatTotalWords = data.Entries.Sum(e => e.WordCount).ToString("N0");
        // Distinct is case-sensitive and runs before empty names are dropped, so "Halo", "halo"
        // and "" count as 2.
        StatGamesCovered = data.Entries.Select(e => e.GameName).Distinct().Where(n => !string.IsNullOrEmpty(n)).Count().ToString();
        StatFavorites = data.Entries.Count(e => e.IsFavorite).ToString();
    }

    public async Task<JournalEntry?> CreateNewEntryAsync()
    {
        // The limit is checked against the total stored count, freshly loaded, not the filtered
        // list. A refusal returns null and creates nothing.
        if (!ProContentLimitGate.EnsureCanAdd((await _journalService.LoadAsync()).Entries.Count)) return null;
        // A new entry starts with no game name and the bundled logo as its cover.
        var entry = await _journalService.AddEntryAsync("", "pack://application:,,,/img/ssbuttonlogo.png");
        return entry;
    }

    public Task UpdateEntryAsync(JournalEntry entry) => _journalService.UpdateEntryAsync(entry);
    public Task DeleteEntryAsync(string id) => _journalService.DeleteEntryAsync(id);
    public Task ToggleFavoriteAsync(string id) => _journalService.ToggleFavoriteAsync(id);

    public async Task<JournalEntry?> DuplicateEntryAsync(JournalEntry source)
    {
        if (!ProContentLimitGate.EnsureCanAdd((await _journalService.LoadAsync()).Entries.Count)) return null;
        // A missing cover on the source becomes an empty path for the copy.
        var newEntry = await _journalService.AddEntryAsync(source.GameName, source.CoverImagePath ?? "");
        newEntry.Title = source.Title + " " + LocalizationManager.Tr("(Copy)");
        newEntry.Content = source.Content;
        newEntry.Rating = source.Rating;
        newEntry.Mood = source.Mood;
        newEntry.Tags = source.Tags;
        newEntry.SpineColor = source.SpineColor;
        // The copied fields are set after the entry is added, so a second save writes them to
        // storage.
        await _journalService.UpdateEntryAsync(newEntry);
        return newEntry;
    }

    /// <summary>
    /// Both sticky-note calls become completed no-ops when no sticky service was resolved.
    /// </summary>
    public Task UpdateStickyAsync(StickyNote note) { if (_stickyService == null) return Task.CompletedTask; return _stickyService.UpdateNoteAsync(note); }
    public Task DeleteStickyAsync(string id) { if (_stickyService == null) return Task.CompletedTask; return _stickyService.DeleteNoteAsync(id); }

    /// <summary>
    /// Each field is cleared through its property, so bound controls are notified that the editor
    /// is now blank and editable.
    /// </summary>
    public void ResetEditorState() { CurrentEntry = null; CurrentStickyNote = null; IsStickyMode = false; IsReadOnly = false; IsDirty = false; }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Returns false and raises nothing when the value is equal. Lists compare by reference, so
    /// changing DisplayedEntries only notifies when a different list instance is assigned.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    { if (EqualityComparer<T>.Default.Equals(field, value)) return false; field = value; OnPropertyChanged(propertyName); return true; }
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)); }
}
