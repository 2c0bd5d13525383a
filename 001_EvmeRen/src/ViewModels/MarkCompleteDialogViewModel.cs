using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Services.Completion;
using EvmeRen.Services.Core;
using EvmeRen.Services.Data;
using EvmeRen.Services.Economy;

namespace EvmeRen.ViewModels;

public class MarkCompleteDialogViewModel : INotifyPropertyChanged
{
    private CompletedGame _game;
    private bool _isEditMode;
    private bool _showRetroFields;
    private bool _showCoopFields;
    private int _computedYearsLate;
    private bool _hasSufficientCredits;
    private long _currentCredits;
    private string _valueText = string.Empty;
    private string _looseValueText = string.Empty;
    private string _cibValueText = string.Empty;
    private string _sealedValueText = string.Empty;

    // =========================================================================
    // COLLECTIONS
    // =========================================================================

    public ObservableCollection<string> DifficultyOptions { get; } =
        new() { "Easy", "Normal", "Hard", "Realistic", "Expert", "Custom" };

    public ObservableCollection<string> RarityOptions { get; } =
        new() { "Common", "Widespread", "Uncommon", "Rare", "Very Rare", "Extremely Rare" };

    public ObservableCollection<string> RegionOptions { get; } =
        new() { "United States", "Japan", "Germany", "United Kingdom", "Canada", "Australia", "France", "Brazil", "PAL", "NTSC", "NTSC-J", "Other" };

    public ObservableCollection<string> FormatOptions { get; } =
        new() { "NTSC", "PAL", "NTSC-J" };

    public ObservableCollection<object> SystemOptions { get; } =
        new(CompletionSystemOptions.Build());

    // Date picker collections
    public ObservableCollection<int> MonthOptions { get; } = new(Enumerable.Range(1, 12));
    public ObservableCollection<int> DayOptions { get; } = new(Enumerable.Range(1, 31));

    /// <summary>
    /// Year options for the picker dropdown. Rebuilt in
    /// InitializeCompletedDateOptions from today's year down to 1970 (or
    /// further back when the completed or release date is older). Years
    /// picked outside that range are inserted on demand.
    /// </summary>
    public ObservableCollection<int> YearOptions { get; } = new();

    // ----- Release date picker collections + backing values -----
    public ObservableCollection<int> ReleaseMonthOptions { get; } = new(Enumerable.Range(1, 12));
    public ObservableCollection<int> ReleaseDayOptions { get; } = new(Enumerable.Range(1, 31));
    public ObservableCollection<int> ReleaseYearOptions { get; } = new();

    private int? _releaseMonth;
    private int? _releaseDay;
    private int? _releaseYear;

    // ---- Provenance: did the user pick a cover manually? ----
    // When true, the debounced metadata-lookup must NOT overwrite CoverImagePath
    // — the user's choice wins every time.
    private bool _coverWasUserChosen;
    public bool CoverWasUserChosen
    {
        get => _coverWasUserChosen;
        private set { _coverWasUserChosen = value; OnPropertyChanged(); }
    }

    // ---- Live metadata auto-lookup state ----
    // When the user types the game title (Add mode only), we wait this many
    // milliseconds after the last keystroke and then fire a metadata lookup
    // to fill in Release Date, Developer, Publisher, Genre and Cover. Never
    // overwrites values the user has typed.
    private const int AutoLookupDebounceMs = 900;

    // Don't bother looking up very short / empty titles — every keystroke
    // would otherwise fire a remote search for "a", "th", "the", …
    private const int MinimumLookupTitleLength = 3;

    private System.Windows.Threading.DispatcherTimer? _autoLookupTimer;
    private CancellationTokenSource? _autoLookupCts;
    private string _lastAutoLookedUpTitle = string.Empty;
    private bool _isLookupRunning;

    public MarkCompleteDialogViewModel()
    {
        _game = new CompletedGame
        {
            Difficulty = "Normal",
            Region = LibraryGameToCompletedMapper.GetDefaultRegion(),
            Rarity = "Widespread",
            CompletedDate = DateTime.Today,
            TimesCompleted = 1
        };

        WireGamePropertyChanged();
        InitializeAutoLookup();
        InitializeCompletedDateOptions();
        InitializeReleaseDateOptions();
        EnsureAutoFilledSelections();
        CheckCredits();
    }

    /// <summary>
    /// Runs the default constructor first, so the placeholder game is built, its change handler
    /// wired, the auto-lookup timer created and credits checked before the existing game replaces
    /// it. The handler wired there stays on the discarded placeholder, so WireGamePropertyChanged
    /// is called again for the loaded game.
    /// </summary>
    public MarkCompleteDialogViewModel(CompletedGame existingGame) : this()
    {
        _game        = existingGame;
        _isEditMode  = true;

        // Subscribes to the loaded game's PropertyChanged. Without this, title edits and YearsLate
        // changes on the edited game would never reach ComputedYearsLate or the lookup debounce.
        WireGamePropertyChanged();
        UpdateCategoryVisibility();
        ComputedYearsLate = _game.YearsLate;
        // Rebuilds the year lists and picker values from the loaded game's dates. The default
        // constructor filled them from the placeholder game, whose completed date is today and
        // whose release date is unknown.
        InitializeCompletedDateOptions();
        InitializeReleaseDateOptions();
        EnsureAutoFilledSelections();

        // Populate the raw-text money fields from the loaded values,
        // so the user can see (and edit) the existing prices.
        SyncMoneyTextFromGame();
    }


    private void CheckCredits()
    {
        try
        {
            var wallet = App.Services.GetService<WalletService>();
            var ent = App.Services.GetService<EntitlementsService>();

            bool requiresCredits = false;
            if (ent != null)
            {
                // Blocks the UI thread on the async check. requiresCredits is true only when the
                // entitlement is owned; a null service leaves it false, so no fee applies.
                requiresCredits = ent.IsOwnedAsync("completed_page_unlocked").GetAwaiter().GetResult();
            }

            if (wallet != null)
            {
                var data = wallet.LoadAsync().GetAwaiter().GetResult();
                // When the wallet service is missing, the balance stays 0 and
                // _hasSufficientCredits keeps its default of false, so Add mode reads as
                // unaffordable.
                _currentCredits = data.CurrentCredits;
                                       
                if (requiresCredits)
                {
                    _hasSufficientCredits = _currentCredits >= ActionFeeService.MarkComplete;
                }
                else
                {
                    _hasSufficientCredits = true;
                }

                OnPropertyChanged(nameof(HasSufficientCredits));
                OnPropertyChanged(nameof(CurrentCredits));
            }
        }
        catch
        {
            // Any failure while loading entitlements or the wallet blocks adding, because Add mode
            // reads this flag. Edit mode ignores it (see HasSufficientCredits).
            _hasSufficientCredits = false;
            OnPropertyChanged(nameof(HasSufficientCredits));
        }
    }

    private void WireGamePropertyChanged()
    {
        // The handler is attached to whichever game is current. Replacing Game through the
        // setter detaches it from the old instance and attaches it to the new one.
        _game.PropertyChanged += OnGamePropertyChanged;
    }

    private void OnGamePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(CompletedGame.YearsLate))
            ComputedYearsLate = _game.YearsLate;

        // Re-run auto-lookup when the user edits the title, but only in Add
        // mode (Edit mode games already have full metadata) and only if the
        // entry isn't title-locked to a cataloged unsorted game.
        if (e.PropertyName == nameof(CompletedGame.GameTitle))
            RestartAutoLookupDebounce();
    }

    // =========================================================================
    // PROPERTIES
    // =========================================================================

    public CompletedGame Game
    {
        get => _game;
        set 
        { 
            _game.PropertyChanged -= OnGamePropertyChanged;
            _game = value;
            WireGamePropertyChanged();
            InitializeReleaseDateOptions();
            OnPropertyChanged(nameof(Game));
            OnPropertyChanged(nameof(IsTitleLocked));
            // Refreshes the four money texts so the TextBoxes show the new game's prices instead
            // of the previous game's unsaved text.
            SyncMoneyTextFromGame();
        }
    }
    
    // -------------------------------------------------------------------
    // MONEY FIELD TEXT BACKING — the user types raw values into the four
    // TextBoxes; the typed text is not pushed into Game.* on every
    // keystroke, so partial input isn't reformatted mid-typing and there
    // is exactly one definitive parse from text at save time.
    //
    // Flow:
    //   • Dialog opens for edit → ViewModel ctor calls SyncMoneyTextFromGame()
    //     to populate these fields from the loaded Game.
    //   • User types → the TextBox's TwoWay binding writes raw characters
    //     here.
    //   • CommitMoneyFields() parses the four texts and writes them into
    //     the Game.
    // -------------------------------------------------------------------
    public string ValueText
    {
        get => _valueText;
        set { _valueText = value ?? string.Empty; OnPropertyChanged(nameof(ValueText)); }
    }
    public string LooseValueText
    {
        get => _looseValueText;
        set { _looseValueText = value ?? string.Empty; OnPropertyChanged(nameof(LooseValueText)); }
    }
    public string CiBValueText
    {
        get => _cibValueText;
        set { _cibValueText = value ?? string.Empty; OnPropertyChanged(nameof(CiBValueText)); }
    }
    public string SealedValueText
    {
        get => _sealedValueText;
        set { _sealedValueText = value ?? string.Empty; OnPropertyChanged(nameof(SealedValueText)); }
    }

    /// <summary>
    /// Repopulate the four money TextBox values from the current Game's
    /// decimal/decimal? fields. Called on dialog open (ViewModel ctor)
    /// and whenever Game is replaced.
    /// </summary>
    public void SyncMoneyTextFromGame()
    {
        if (_game == null) return;
        // A zero main value shows as an empty box rather than "0". CommitMoneyFields turns an
        // empty box back into 0, so the value survives a round trip.
        ValueText       = _game.Value == 0m     ? string.Empty : MoneyText.Format(_game.Value);
        LooseValueText  = MoneyBoxText(_game.LooseValue);
        CiBValueText    = MoneyBoxText(_game.CiBValue);
        SealedValueText = MoneyBoxText(_game.SealedValue);
    }

    /// <summary>
    /// Null and zero both show as an empty box. On commit an empty box becomes null, so a stored 0
    /// optional price comes back as null.
    /// </summary>
    private static string MoneyBoxText(decimal? amount)
        => amount.HasValue && amount.Value != 0m ? MoneyText.Format(amount.Value) : string.Empty;

    /// <summary>
    /// Parse the four raw money TextBox values and write the results into
    /// the Game. Unparseable optional values become null; an unparseable
    /// main value becomes zero.
    /// </summary>
    public void CommitMoneyFields()
    {
        if (_game == null) return;
        // The main Value is non-nullable, so text that is empty or cannot be parsed is stored as 0
        // rather than null.
        if (MoneyText.TryParseToCents(ValueText, out var hh))     _game.Value = hh;            else _game.Value = 0m;
        _game.LooseValue     = ParseOptionalMoney(LooseValueText);
        _game.CiBValue       = ParseOptionalMoney(CiBValueText);
        _game.SealedValue    = ParseOptionalMoney(SealedValueText);
    }

    private static decimal? ParseOptionalMoney(string? text)
        => MoneyText.TryParseToCents(text, out var v) ? v : (decimal?)null;

    /// <summary>
    /// True when the dialog is for a game that came from the Unsorted Games
    /// library (CompletedGame.SourceGameId is populated), so the title can't
    /// be renamed and break the source link.
    ///
    /// Games that aren't from the library return false here, so the
    /// Title box stays editable for them.
    /// </summary>
    public bool IsTitleLocked =>
        !string.IsNullOrEmpty(_game?.SourceGameId);

    public bool IsEditMode
    {
        get => _isEditMode;
        set { _isEditMode = value; OnPropertyChanged(nameof(IsEditMode)); }
    }

    public bool ShowRetroFields
    {
        get => _showRetroFields;
        set { _showRetroFields = value; OnPropertyChanged(nameof(ShowRetroFields)); }
    }

    public bool ShowCoopFields
    {
        get => _showCoopFields;
        set { _showCoopFields = value; OnPropertyChanged(nameof(ShowCoopFields)); }
    }

    public int ComputedYearsLate
    {
        get => _computedYearsLate;
        set
        {
            _computedYearsLate = value;
            OnPropertyChanged(nameof(ComputedYearsLate));
            OnPropertyChanged(nameof(YearsLateDisplay));
        }
    }

    public int? YearsLateDisplay => Game?.YearsLateDisplay;

    public bool HasSufficientCredits
    {
        // Edit mode always reports enough credits, because the fee is charged for adding a game,
        // not for changing one already recorded.
        get => _isEditMode || _hasSufficientCredits;
        set { _hasSufficientCredits = value; OnPropertyChanged(nameof(HasSufficientCredits)); }
    }

    public long CurrentCredits
    {
        get => _currentCredits;
        set { _currentCredits = value; OnPropertyChanged(nameof(CurrentCredits)); }
    }

    private void EnsureAutoFilledSelections()
    {
        // Saved games may lack these fields. The defaults match the ones the default constructor
        // uses, so the dropdowns always have a selection.
        if (string.IsNullOrWhiteSpace(Game.Difficulty)) Game.Difficulty = "Normal";
        if (string.IsNullOrWhiteSpace(Game.Region)) Game.Region = LibraryGameToCompletedMapper.GetDefaultRegion();
        if (string.IsNullOrWhiteSpace(Game.Rarity)) Game.Rarity = "Widespread";
        if (Game.TimesCompleted < 1) Game.TimesCompleted = 1;

        // A stored value that is not in the fixed list is inserted at the top, so the ComboBox can
        // still show it. For example, a Region of "Korea" becomes the first option. Matching
        // ignores case, so "hard" does not add a second "Hard".
        EnsureOption(DifficultyOptions, Game.Difficulty);
        EnsureOption(RegionOptions, Game.Region);
        EnsureOption(RarityOptions, Game.Rarity);
        EnsureOption(FormatOptions, Game.Format);
    }

    private static void EnsureOption(ObservableCollection<string> options, string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        if (options.Any(o => string.Equals(o, value, StringComparison.OrdinalIgnoreCase))) return;
        options.Insert(0, value);
    }

    public void UpdateCategoryVisibility()
    {
        // Handheld games share the retro-only fields with Retro.
        ShowRetroFields = Game.Category == CompletionCategory.Retro || Game.Category == CompletionCategory.Handheld;
        ShowCoopFields  = Game.Category == CompletionCategory.CouchCoOp;
    }

    public void RecomputeYearsLate()
    {
        Game.ComputeYearsLate();
        ComputedYearsLate = Game.YearsLate;
    }


    /// <summary>
    /// Persist a user-chosen cover image and mark it so the debounced
    /// metadata lookup never overwrites it. Returns true on success, false
    /// on any failure (source missing, no title yet, save failed).
    /// </summary>
    public bool ApplyChosenCover(string sourceImagePath)
    {
        if (string.IsNullOrWhiteSpace(sourceImagePath)) return false;
        if (!File.Exists(sourceImagePath)) return false;
        // The cover is saved under a filename derived from the title, so a title is needed before
        // anything is copied.
        if (string.IsNullOrWhiteSpace(Game.GameTitle))
        {
            // Without a title we can't compute a stable target filename.
            EvmeRen.Views.Dialogs.DarkMessageBox.Show(
                LocalizationManager.Tr("Enter the game's name first, then choose its cover."),
                LocalizationManager.Tr("NAME NEEDED"),
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return false;
        }

        var persisted = CompletionCoverImageService.SaveCoverForTitle(Game.GameTitle, sourceImagePath);
        if (string.IsNullOrWhiteSpace(persisted)) return false;

        Game.CoverImagePath = persisted;
        // Set only after a successful save. From then on, RunLookupAsync never replaces the cover.
        CoverWasUserChosen = true;
        return true;
    }

    // =========================================================================
    // PROVIDER PRICE FETCHING
    // =========================================================================

    /// <summary>
    /// True when a PriceCharting API token is configured in Settings. Exposed to the
    /// View so it can pop the right empty-state dialog when the user clicks the toolbar
    /// button before configuring a token.
    /// </summary>
    public bool HasPriceChartingToken =>
        !string.IsNullOrWhiteSpace(ThemeSettings.GetPriceChartingToken());

    /// <summary>
    /// Fetch Loose / CIB / Sealed values from PriceCharting for the current Game.
    /// Each price is written into the Game's corresponding nullable field only when
    /// that field is still empty, and the raw-text mirrors are refreshed.
    ///
    /// Returns a tuple:
    ///   • Item1 - true if at least one price was filled, false otherwise
    ///   • Item2 - true if the provider request completed (used to distinguish
    ///             "no match" empty state from "request failed" empty state)
    /// </summary>
    public async Task<(bool AnyPriceFilled, bool AnyProviderResponded)> FetchPricesFromPriceChartingAsync()
    {
        var svc = App.Services.GetService<PriceChartingService>();
        if (svc is null)
            return (false, false);

        try
        {
            // Commits any typed prices first, so the null checks below treat a price the user has
            // typed as filled and keep it.
            CommitMoneyFields();
            var (loose, cib, sealedAmt) = await svc.FetchPricesAsync(Game.GameTitle);

            bool any = false;

            // Only empty slots are filled; a price already present always wins over the
            // provider's. For example, with Loose already 12.00, a fetched Loose of 15.00 is
            // dropped.
            if (loose    is not null && Game.LooseValue  is null) { Game.LooseValue  = loose;    any = true; }
            if (cib      is not null && Game.CiBValue    is null) { Game.CiBValue    = cib;      any = true; }
            if (sealedAmt is not null && Game.SealedValue is null) { Game.SealedValue = sealedAmt; any = true; }
            // Money text is rewritten only when something was filled. Otherwise the text the user
            // typed is left exactly as it was.
            if (any) SyncMoneyTextFromGame();

            return (AnyPriceFilled: any, AnyProviderResponded: true);
        }
        catch
        {
            // Any exception, including from CommitMoneyFields, is reported as "request failed"
            // rather than "no match".
            return (AnyPriceFilled: false, AnyProviderResponded: false);
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    // ------------------------------------------------------------------
    // Completed Date picker bindings — three int? properties bound to its
    // SelectedMonth / SelectedDay / SelectedYear, always reflecting the
    // stored Game.CompletedDate.
    // ------------------------------------------------------------------
    
    public int? CompletedMonth
    {
        get => Game.CompletedDate.Month;
        set
        {
            // Only commit when the user has actually picked something; never
            // let transient null values clobber a real date.
            if (value is { } m)
                SetCompletedDate(Game.CompletedDate.Year, m, Game.CompletedDate.Day);
        }
    }

    public int? CompletedDay
    {
        get => Game.CompletedDate.Day;
        set
        {
            if (value is { } d)
                SetCompletedDate(Game.CompletedDate.Year, Game.CompletedDate.Month, d);
        }
    }

    public int? CompletedYear
    {
        get => Game.CompletedDate.Year;
        set
        {
            if (value is { } y)
                SetCompletedDate(y, Game.CompletedDate.Month, Game.CompletedDate.Day);
        }
    }

    private void SetCompletedDate(int year, int month, int day)
    {
        // Rejects impossible years and months before DaysInMonth, which would throw on them. Days
        // are clamped instead. For example, month 2 with day 31 in 2023 becomes Feb 28, and in
        // 2024 becomes Feb 29.
        if (year < 1 || month < 1 || month > 12) return;
        int daysInMonth = DateTime.DaysInMonth(year, month);
        if (day > daysInMonth) day = daysInMonth;
        if (day < 1) day = 1;

        var newDate = new DateTime(year, month, day);
        // Assigns only on an actual change, so the game does not raise a change notification for
        // the same date.
        if (newDate != Game.CompletedDate.Date)
            Game.CompletedDate = newDate;

        // Years picked through the calendar can fall outside the prebuilt range, so they are added
        // to the list where they belong.
        EnsureYearOption(YearOptions, year);
        OnPropertyChanged(nameof(CompletedYear));
        OnPropertyChanged(nameof(CompletedMonth));
        OnPropertyChanged(nameof(CompletedDay));
        OnPropertyChanged(nameof(CompletedDateValue));
        RecomputeYearsLate();
    }

    /// <summary>
    /// DatePicker.SelectedDate binding — exposed so the calendar popup's
    /// initial focus reflects the user's current selection.
    /// </summary>
    public DateTime? CompletedDateValue
    {
        // A year of 1 means the default DateTime, which is treated as "no date", so the DatePicker
        // shows empty.
        get => Game.CompletedDate.Year > 1 ? Game.CompletedDate.Date : (DateTime?)null;
        set
        {
            if (value is { } dt) SetCompletedDate(dt.Year, dt.Month, dt.Day);
        }
    }

    /// <summary>
    /// Insert <paramref name="year"/> into <paramref name="years"/> if it is
    /// missing, keeping the list sorted descending.
    /// </summary>
    private static void EnsureYearOption(ObservableCollection<int> years, int year)
    {
        if (year < 1) return;
        // Maintain descending order so the dropdown shows a sensible
        // chronological list rather than the order we encountered years in.
        for (int i = 0; i < years.Count; i++)
        {
            if (years[i] == year) return;            // already cached
            // The list is kept descending. For example, inserting 1965 into [2025..1970] appends
            // it at the end, and 2030 goes in front.
            if (years[i] < year) { years.Insert(i, year); return; }
        }
        years.Add(year);                              // year was older than every entry
    }

    private void InitializeCompletedDateOptions()
    {
        // Build a year range from today's year (or the stored CompletedDate year,
        // if later) down to 1970, extended further back when the stored
        // CompletedDate or a known ReleaseDate is older.
        int currentYear = DateTime.Today.Year;
        int earliestYear = 1970;

        // A default (year 1) completed date is ignored, so the list does not stretch back to year
        // 1.
        if (Game.CompletedDate.Year > 1)
        {
            if (Game.CompletedDate.Year < earliestYear) earliestYear = Game.CompletedDate.Year;
            // A completed date in the future raises the top of the list, so that year can still be
            // selected.
            if (Game.CompletedDate.Year > currentYear)  currentYear  = Game.CompletedDate.Year;
        }
        if (Game.HasKnownReleaseDate && Game.ReleaseDate.Year < earliestYear)
            earliestYear = Game.ReleaseDate.Year;

        YearOptions.Clear();
        for (int y = currentYear; y >= earliestYear; y--) YearOptions.Add(y);

        // Refresh the Completed Date picker bindings from the current Game.
        OnPropertyChanged(nameof(CompletedYear));
        OnPropertyChanged(nameof(CompletedMonth));
        OnPropertyChanged(nameof(CompletedDay));
        OnPropertyChanged(nameof(CompletedDateValue));
    }

    // ------------------------------------------------------------------
    // Release Date picker — VM builds the year range around Game.ReleaseDate
    // and exposes month/day/year nullable ints for the picker bindings.
    // ReleaseDateValue carries the combined DateTime (null when unknown).
    // ------------------------------------------------------------------
    public int? ReleaseMonth { get => _releaseMonth; set { _releaseMonth = value; ApplyReleaseDate(); } }
    public int? ReleaseDay   { get => _releaseDay;   set { _releaseDay   = value; ApplyReleaseDate(); } }
    public int? ReleaseYear  { get => _releaseYear;  set { _releaseYear  = value; ApplyReleaseDate(); } }

    private void ApplyReleaseDate()
    {
        if (_releaseYear.HasValue && _releaseMonth.HasValue && _releaseDay.HasValue)
        {
            // Snap day into valid range for the month/year combination.
            int dim = DateTime.DaysInMonth(_releaseYear.Value, _releaseMonth.Value);
            // Only the day is clamped; year and month are never checked, so an out-of-range value
            // makes DaysInMonth throw.
            if (_releaseDay.Value > dim) _releaseDay = dim;
        }

        if (_releaseYear.HasValue)
        {
            // A year alone is enough to store a date. A missing month or day defaults to 1, so
            // picking only 1994 stores Jan 1, 1994.
            var newDate = new DateTime(_releaseYear.Value, _releaseMonth ?? 1, _releaseDay ?? 1);
            if (newDate != Game.ReleaseDate.Date)
                Game.ReleaseDate = newDate;
            
            EnsureYearOption(ReleaseYearOptions, _releaseYear.Value);
        }

        OnPropertyChanged(nameof(ReleaseYear));
        OnPropertyChanged(nameof(ReleaseMonth));
        OnPropertyChanged(nameof(ReleaseDay));
        OnPropertyChanged(nameof(ReleaseDateValue));
        RecomputeYearsLate();
    }

    public DateTime? ReleaseDateValue
    {
        get => Game.HasKnownReleaseDate ? Game.ReleaseDate.Date : (DateTime?)null;
        set
        {
            // A cleared DatePicker sends null, which is ignored, so the release date cannot be
            // unset from here.
            if (!value.HasValue) return;
            _releaseYear  = value.Value.Year;
            _releaseMonth = value.Value.Month;
            _releaseDay   = value.Value.Day;
            ApplyReleaseDate();
        }
    }

    /// <summary>
    /// Build the release-date year list and populate the picker values from
    /// Game.ReleaseDate. The list always covers today's year down to 1958,
    /// widened when a known release date falls outside that range; when there
    /// is no known release date the picker values stay empty.
    /// </summary>
    private void InitializeReleaseDateOptions()
    {
        int currentYear  = DateTime.Today.Year;
        // Unlike the completed list, the future-year check only applies to a known release date.
        int earliestYear = 1958;
        
        if (Game.HasKnownReleaseDate)
        {
            if (Game.ReleaseDate.Year < earliestYear) earliestYear = Game.ReleaseDate.Year;
            if (Game.ReleaseDate.Year > currentYear)  currentYear  = Game.ReleaseDate.Year;
        }

        ReleaseYearOptions.Clear();
        for (int y = currentYear; y >= earliestYear; y--) ReleaseYearOptions.Add(y);

        // With no known release date, all three picker values stay null, so the pickers show empty
        // instead of a default date.
        _releaseYear  = Game.HasKnownReleaseDate ? Game.ReleaseDate.Year  : (int?)null;
        _releaseMonth = Game.HasKnownReleaseDate ? Game.ReleaseDate.Month : (int?)null;
        _releaseDay   = Game.HasKnownReleaseDate ? Game.ReleaseDate.Day   : (int?)null;

        OnPropertyChanged(nameof(ReleaseYear));
        OnPropertyChanged(nameof(ReleaseMonth));
        OnPropertyChanged(nameof(ReleaseDay));
        OnPropertyChanged(nameof(ReleaseDateValue));
    }
    /// <summary>
    /// Holds the enriched game from the most recent live metadata lookup so
    /// the dialog can show its details without a second network round-trip.
    /// Null until the first lookup has resolved.
    /// </summary>
    public EvmeRen.Models.GameData? LookedUpGame { get; private set; }

    /// <summary>
    /// True while a debounced metadata lookup is currently talking to the network.
    /// Bound to the "Looking up…" indicator so the user gets visual feedback
    /// that something's happening.
    /// </summary>
    public bool IsLookupRunning
    {
        get => _isLookupRunning;
        private set { _isLookupRunning = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Raised when a debounced auto-lookup begins.
    /// </summary>
    public event Action? AutoLookupStarted;

    /// <summary>
    /// Raised with the outcome of an auto-lookup that wasn't cancelled, so
    /// the dialog can show a found / not found state beneath the title box.
    /// </summary>
    public event Action<LookupOutcome>? AutoLookupCompleted;

    // ------------------------------------------------------------------
    // Debounce timer + lookup execution. The timer is restarted on each
    // keystroke; the lookup itself can be cancelled (CancellationTokenSource)
    // when a newer lookup starts or the dialog closes.
    // ------------------------------------------------------------------

    private void InitializeAutoLookup()
    {
        _autoLookupTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(AutoLookupDebounceMs),
            IsEnabled = false
        };
        _autoLookupTimer.Tick += OnAutoLookupTick;
    }

    /// <summary>
    /// Reset and arm the debounce timer. Each new keystroke clears the previous
    /// timer and starts a fresh window, so a slow typist still gets exactly one
    /// lookup at the end of their typing — not one per character.
    ///
    /// Skipped entirely when the dialog is in Edit mode or when the entry is
    /// title-locked to a cataloged library game.
    /// </summary>
    private void RestartAutoLookupDebounce()
    {
        if (_autoLookupTimer is null) return;
        // Edit mode and locked titles never start a lookup, so those entries are not changed
        // behind the user's back.
        if (IsEditMode) return;
        if (IsTitleLocked) return;

        // Stop then Start resets the interval, so the lookup fires 900 ms after the last
        // keystroke, not after the first.
        _autoLookupTimer.Stop();
        _autoLookupTimer.Start();
    }

    private async void OnAutoLookupTick(object? sender, EventArgs e)
    {
        // A DispatcherTimer repeats, so it is stopped at once so each debounce window fires only
        // one lookup.
        _autoLookupTimer?.Stop();

        if (IsEditMode || IsTitleLocked) return;

        string title = (Game.GameTitle ?? string.Empty).Trim();
        if (title.Length < MinimumLookupTitleLength) return;

        // Idempotency guard: don't re-fire the network for the same title
        // (case-insensitive) that was looked up last.
        if (string.Equals(title, _lastAutoLookedUpTitle, StringComparison.OrdinalIgnoreCase))
            return;

        // The title is recorded before the lookup runs, so a failed or empty lookup is not retried
        // until the title changes.
        _lastAutoLookedUpTitle = title;

        // Cancel any earlier lookup that's still in flight.
        try { _autoLookupCts?.Cancel(); } catch { /* ignore */ }
        var cts = new CancellationTokenSource();
        _autoLookupCts = cts;

        AutoLookupStarted?.Invoke();
        LookupOutcome outcome;
        try
        {
            outcome = await RunLookupAsync(cts.Token);
        }
        catch
        {
            outcome = LookupOutcome.NothingFound;
        }

        // Always surface an answer when we weren't cancelled.
        if (!cts.IsCancellationRequested)
            AutoLookupCompleted?.Invoke(outcome);
    }

    /// <summary>
    /// Cancel any pending lookup and stop the timer. Called by the dialog on close so
    /// no further UI Invoke callbacks fire on a torn-down dispatcher.
    /// </summary>
    public void StopAutoLookup()
    {
        try
        {
            if (_autoLookupTimer is not null)
            {
                _autoLookupTimer.Stop();
                // Unhooking the handler lets a tick that is already queued find nothing to run
                // after close.
                _autoLookupTimer.Tick -= OnAutoLookupTick;
            }
        }
        catch { /* swallow — dispatcher may already be shutting down */ }
        _autoLookupTimer = null;

        try { _autoLookupCts?.Cancel(); } catch { /* ignore */ }
        _autoLookupCts = null;
    }

    /// <summary>
    /// Run the lookup chain inline and fill only the empty fields of the bound
    /// CompletedGame. Returns Found when the service found the game,
    /// PartiallyFilled when anything was written otherwise, and NothingFound
    /// on failure, cancellation or no data. Cancellation is supported via the token.
    /// </summary>
    public async Task<LookupOutcome> RunLookupAsync(CancellationToken ct)
    {
        string title = (Game.GameTitle ?? string.Empty).Trim();
        if (title.Length < MinimumLookupTitleLength) return LookupOutcome.NothingFound;

        var service = App.Services?.GetService<CompletionMetadataLookupService>()
            ?? new CompletionMetadataLookupService();

        IsLookupRunning = true;
        CompletionMetadataLookupService.LookupResult result;
        try
        {
            result = await service.LookupAsync(title, ct);
        }
        catch
        {
            return LookupOutcome.NothingFound;
        }
        finally
        {
            IsLookupRunning = false;
        }

        // The result is discarded if cancellation was requested after the call returned, so a
        // stale title's data is never written.
        if (ct.IsCancellationRequested) return LookupOutcome.NothingFound;

        // Keep the full result even if we only end up filling the empty
        // CompletedGame fields below.
        LookedUpGame = result.EnrichedGame;

        bool wroteAnything = false;

        // Each field is filled only when the user left it blank and the result has a value. Typed
        // values are never overwritten.
        if (string.IsNullOrWhiteSpace(Game.Developer) && !string.IsNullOrWhiteSpace(result.Developer))
        {
            Game.Developer = result.Developer;
            wroteAnything = true;
        }
        if (string.IsNullOrWhiteSpace(Game.Publisher) && !string.IsNullOrWhiteSpace(result.Publisher))
        {
            Game.Publisher = result.Publisher;
            wroteAnything = true;
        }
        if (string.IsNullOrWhiteSpace(Game.Genre) && !string.IsNullOrWhiteSpace(result.Genre))
        {
            Game.Genre = result.Genre;
            wroteAnything = true;
        }
        // Cover hierarchy:
        //   1. user-chosen image wins, always (Game.CoverImagePath set via
        //      ApplyChosenCover; CoverWasUserChosen=true locks the slot so
        //      a later lookup hit can't race the user)
        //   2. existing Game.CoverImagePath (already populated somehow) is
        //      kept
        //   3. auto-fetched cover fills only when neither of (1)/(2) is true
        if (!CoverWasUserChosen
            && string.IsNullOrWhiteSpace(Game.CoverImagePath)
            && !string.IsNullOrWhiteSpace(result.CoverImagePath))
        {
            Game.CoverImagePath = result.CoverImagePath;
            wroteAnything = true;
        }
        if (!Game.HasKnownReleaseDate && result.ReleaseDate.HasValue)
        {
            // Goes through ReleaseDateValue so the pickers, the year list and YearsLate all update
            // along with the game.
            ReleaseDateValue = result.ReleaseDate;
            wroteAnything = true;
        }

        // Found wins even if every field was already filled. PartiallyFilled means data was
        // written without a confirmed match.
        if (result.Found) return LookupOutcome.Found;
        return wroteAnything
            ? LookupOutcome.PartiallyFilled
            : LookupOutcome.NothingFound;
    }
}

public class SystemSeparator
{
    public string Label { get; }
    public SystemSeparator(string label) => Label = label;
    /// <summary>
    /// The label is a localization key. The translated text is shown in capitals between dash rules
    /// as a non-selectable heading in the system list.
    /// </summary>
    public override string ToString() => $"── {EvmeRen.Helpers.Localization.LocalizationManager.Instance[Label].ToUpperInvariant()} ──";
}
