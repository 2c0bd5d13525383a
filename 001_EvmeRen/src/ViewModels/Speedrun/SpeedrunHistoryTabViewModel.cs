using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using EvmeRen.Commands;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Career;
using EvmeRen.Services.Speedrun;

namespace EvmeRen.ViewModels.Speedrun;

/// <summary>
/// ViewModel for the Speedrun History tab. Phase 4a: non-modal detail with per-split delta rows,
/// mark/unmark notable, retime entry point, delete, and "Promote to Journal" which writes a structured
/// RTF Journal entry (G-17 — the data layer gives attempts no notes field, so the Journal is the
/// extended-notes home).
/// </summary>
public sealed class SpeedrunHistoryTabViewModel : System.ComponentModel.INotifyPropertyChanged
{
    private readonly SpeedrunDataStore _dataStore;
    private readonly JournalService? _journal;
    private readonly SpeedrunSubmissionStore? _submissionStore;
    private readonly SpeedrunSubmissionService? _submissionService;
    private SpeedrunTarget? _target;
    private readonly List<SpeedrunCategory> _categories = new();

    public SpeedrunHistoryTabViewModel(SpeedrunDataStore dataStore)
    {
        _dataStore = dataStore;
        _journal = App.Services.GetService<JournalService>();
        _submissionStore = App.Services.GetService<SpeedrunSubmissionStore>();
        _submissionService = App.Services.GetService<SpeedrunSubmissionService>();
        Attempts = new ObservableCollection<SpeedrunHistoryAttemptViewModel>();
        SelectedAttemptSplits = new ObservableCollection<SpeedrunAttemptSplitViewModel>();
        CategoryFilters = new ObservableCollection<string>();
        SortOptions = new ObservableCollection<string>
        {
            L("Speedrun_History_Sort_Newest"),
            L("Speedrun_History_Sort_Fastest"),
            L("Speedrun_History_Sort_Notable")
        };

        // Phase 5b: translate the composed/display-only strings (name-list headers, result labels, the
        // promote-to-journal entry) in place when the UI language is switched — see RefreshForLanguageChange.
        LanguageChangeListener.Attach(this, () =>
        {
            // An empty property name tells WPF bindings that every property changed, which
            // re-reads all the localized getters.
            OnPropertyChanged(string.Empty);
            RefreshForLanguageChange();
        });

        MarkNotableCommand = new AsyncRelayCommand(
            p => MarkNotableAsync(p as SpeedrunHistoryAttemptViewModel),
            p => p is SpeedrunHistoryAttemptViewModel);
        PromoteToJournalCommand = new AsyncRelayCommand(
            p => PromoteToJournalAsync(p as SpeedrunHistoryAttemptViewModel),
            p => p is SpeedrunHistoryAttemptViewModel && _journal != null);
        RetimeCommand = new RelayCommand(p =>
        {
            if (p is SpeedrunHistoryAttemptViewModel r) RetimeRequested?.Invoke(r.Attempt);
        }, p => p is SpeedrunHistoryAttemptViewModel);
        // Phase 7: manual attestation verification. Enabled only when
        // the attempt actually has attestation data.
        OpenVerifyCommand = new RelayCommand(_ => OpenVerify(), _ => _selectedAttempt?.HasAttestation == true);
        // Phase 8: per-attempt leaderboard submission in the attempt's category.
        SubmitCommand = new AsyncRelayCommand(_ => SubmitSelectedAsync(), _ => CanSubmitSelected());
        // Task D: open the attempt's folder-mode OBS recording in the default player.
        OpenRecordingCommand = new RelayCommand(_ => OpenRecording(),
            _ => _selectedAttempt?.HasRecording == true);
        // Per-attempt deletion from the detail's three-dot menu. Integrity-flagged attempts are
        // protected (verification data must survive).
        DeleteAttemptCommand = new RelayCommand(_ => RequestDeleteAttempt(),
            _ => _selectedAttempt?.Attempt is { } a && !a.IsIntegrityFlagged);
        // Submission state changes refresh the detail's status line. Raised off the UI thread,
        // so marshal before touching dispatcher-bound collections.
        if (_submissionService != null)
            _submissionService.SubmissionsChanged += OnSubmissionsChanged;
    }

    /// <summary>Fired when the user asks to retime an attempt (dialog lives in the page code-behind).</summary>
    public event Action<SpeedrunAttempt>? RetimeRequested;

    /// <summary>Phase 8: request the submit dialog for the selected attempt (fired by SubmitCommand).</summary>
    public event Action<SubmissionReviewViewModel>? SubmitDialogRequested;

    public event Action<string, string>? NotificationRequested;

    /// <summary>Fired when the detail's delete affordance wants a confirmation (page shows the dialog).</summary>
    public event Action? DeleteAttemptConfirmRequested;

    public ObservableCollection<SpeedrunHistoryAttemptViewModel> Attempts { get; }

    public ObservableCollection<SpeedrunAttemptSplitViewModel> SelectedAttemptSplits { get; }

    public ObservableCollection<string> CategoryFilters { get; }

    public ObservableCollection<string> SortOptions { get; }

    public ICommand MarkNotableCommand { get; }

    public ICommand PromoteToJournalCommand { get; }

    public ICommand RetimeCommand { get; }

    public ICommand OpenVerifyCommand { get; }

    public ICommand SubmitCommand { get; }

    public ICommand OpenRecordingCommand { get; }

    public ICommand DeleteAttemptCommand { get; }

    private string _selectedSubmissionStatus = string.Empty;

    /// <summary>
    /// Phase 8: per-destination submit state for the selected attempt ("speedrun.com: Verified  -  EvmeRen: Pending").
    /// Empty when the attempt was never submitted or the queue is unavailable.
    /// </summary>
    public string SelectedSubmissionStatus
    {
        get => _selectedSubmissionStatus;
        private set
        {
            _selectedSubmissionStatus = value;
            OnPropertyChanged(nameof(SelectedSubmissionStatus));
            OnPropertyChanged(nameof(HasSelectedSubmission));
        }
    }

    public bool HasSelectedSubmission => !string.IsNullOrEmpty(_selectedSubmissionStatus);

    public bool HasAttempts => Attempts.Count > 0;

    public bool HasNoAttempts => Attempts.Count == 0;

    public bool HasSelectedAttempt => _selectedAttempt != null;

    public bool HasNoSelectedAttempt => _selectedAttempt == null;

    private int _categoryFilterIndex;

    public int CategoryFilterIndex
    {
        get => _categoryFilterIndex;
        set
        {
            if (_categoryFilterIndex == value) return;
            _categoryFilterIndex = value;
            OnPropertyChanged(nameof(CategoryFilterIndex));
            Reload();
        }
    }

    private int _sortIndex;

    public int SortIndex
    {
        get => _sortIndex;
        set
        {
            if (_sortIndex == value) return;
            _sortIndex = value;
            OnPropertyChanged(nameof(SortIndex));
            Reload();
        }
    }

    private SpeedrunHistoryAttemptViewModel? _selectedAttempt;

    public SpeedrunHistoryAttemptViewModel? SelectedAttempt
    {
        get => _selectedAttempt;
        set
        {
            _selectedAttempt = value;
            OnPropertyChanged(nameof(SelectedAttempt));
            OnPropertyChanged(nameof(HasSelectedAttempt));
            OnPropertyChanged(nameof(HasNoSelectedAttempt));
            BuildSelectedSplits();
            RefreshSelectedSubmission();
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Phase 8 — Submit to Leaderboard for the selected attempt. Assembles a review package in the
    /// attempt's category and hands it to the page (which owns the local-recording picker + dialog).
    /// </summary>
    private async Task SubmitSelectedAsync()
    {
        var att = _selectedAttempt?.Attempt;
        // The method returns without action if there is no selected attempt, no target, or no
        // submission service.
        if (att is not { } || _target == null || _submissionService == null) return;
        // The cached category list is tried first. The store is the fallback, for when the
        // attempt's category is not in the list captured at the last LoadAsync.
        var cat = _categories.FirstOrDefault(c => c.Id == att.CategoryId)
                  ?? _dataStore.GetCategories(_target.Id).FirstOrDefault(c => c.Id == att.CategoryId);
        if (cat == null) return;

        // Assemble the review package from the attempt's recorded data.
        var package = await _submissionService.AssembleAsync(att, _target, cat).ConfigureAwait(true);
        SubmitDialogRequested?.Invoke(new SubmissionReviewViewModel(_submissionService, package, _target, cat));
    }

    private bool CanSubmitSelected()
    {
        var a = _selectedAttempt?.Attempt;
        // Only completed, non-reset, unflagged attempts that have an effective RTA can be
        // submitted. These mirror the conditions the PB label uses, plus the integrity check.
        return _target != null && a is { Completed: true, Reset: false, IsIntegrityFlagged: false }
            && SpeedrunStatsCalculator.EffectiveRtaMs(a) != null;
    }

    /// <summary>Runs off the UI thread (flush/refresh) — hop to the dispatcher before touching VM collections.</summary>
    private void OnSubmissionsChanged()
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // When there is no dispatcher, or this is already the UI thread, the refresh runs inline.
        if (dispatcher != null && !dispatcher.CheckAccess())
            dispatcher.BeginInvoke(RefreshSelectedSubmission);
        else
            RefreshSelectedSubmission();
    }

    /// <summary>
    /// Task D: open the attempt's OBS recording in the system default player. Missing files surface a
    /// notification instead of failing silently.
    /// </summary>
    private void OpenRecording()
    {
        var path = _selectedAttempt?.Attempt?.RecordingPath;
        // An empty path and a file that no longer exists both produce the same notification as a
        // launch failure.
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            NotificationRequested?.Invoke(L("Speedrun_History_OpenRecordingFailedTitle"),
                L("Speedrun_History_OpenRecordingFailedMessage"));
            return;
        }

        try
        {
            // UseShellExecute hands the file to the OS so it opens in the default player for its
            // extension.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch
        {
            NotificationRequested?.Invoke(L("Speedrun_History_OpenRecordingFailedTitle"),
                L("Speedrun_History_OpenRecordingFailedMessage"));
        }
    }

    /// <summary>Opens the shared delete confirmation; nothing flagged is ever touched.</summary>
    private void RequestDeleteAttempt()
    {
        if (_selectedAttempt?.Attempt is { } a && !a.IsIntegrityFlagged)
            DeleteAttemptConfirmRequested?.Invoke();
    }

    /// <summary>Confirmation answered yes — delete the attempt and shift the selection.</summary>
    public async Task ConfirmDeleteAttemptAsync(bool confirmed)
    {
        if (!confirmed) return;
        var att = _selectedAttempt?.Attempt;
        // The flag is checked again here, not only in RequestDeleteAttempt, because the selection
        // or the flag can change while the confirmation dialog is open.
        if (att == null || att.IsIntegrityFlagged) return;

        if (await _dataStore.DeleteAttemptAsync(att.Id).ConfigureAwait(true))
            Reload(); // reselects the first remaining attempt
    }

    /// <summary>Phase 8: set the dual-destination status line for the selected attempt (reason appended on rejection).</summary>
    public void RefreshSelectedSubmission()
    {
        var att = _selectedAttempt?.Attempt;
        if (att == null || _submissionStore == null)
        {
            SelectedSubmissionStatus = string.Empty;
            return;
        }
        var parts = new List<string>();
        // Each destination is looked up separately by its fixed key, and destinations with no
        // record are left out. An attempt with neither produces an empty status, which hides the
        // line.
        var sr = _submissionStore.GetForAttempt(att.Id, "speedrun.com");
        if (sr != null) parts.Add("speedrun.com: " + StatusWithReason(sr));
        var gs = _submissionStore.GetForAttempt(att.Id, "evmeren");
        if (gs != null) parts.Add("EvmeRen: " + StatusWithReason(gs));
        SelectedSubmissionStatus = parts.Count > 0 ? string.Join("  -  ", parts) : string.Empty;
    }

    private static string StatusWithReason(SpeedrunSubmission sub)
    {
        var label = StatusLabel(sub.Status);
        // A rejection reason is appended only for Rejected status and only when it contains
        // non-whitespace text.
        return sub.Status == SpeedrunSubmissionStatus.Rejected && !string.IsNullOrWhiteSpace(sub.RejectionReason)
            ? $"{label}: {sub.RejectionReason!.Trim()}"
            : label;
    }

    private static string StatusLabel(SpeedrunSubmissionStatus s) => s switch
    {
        SpeedrunSubmissionStatus.Verified => L("Speedrun_Submit_StatusVerified"),
        SpeedrunSubmissionStatus.Rejected => L("Speedrun_Submit_StatusRejected"),
        SpeedrunSubmissionStatus.Pending => L("Speedrun_Submit_StatusPending"),
        SpeedrunSubmissionStatus.Failed => L("Speedrun_Submit_StatusFailed"),
        _ => L("Speedrun_Submit_StatusSubmitted")
    };

    public async Task LoadAsync(SpeedrunTarget target)
    {
        _target = target;
        // Both stores are loaded before categories and submission status are read.
        // RefreshSelectedSubmission, reached through Reload, reads the submission store.
        await _dataStore.EnsureLoadedAsync().ConfigureAwait(true);
        if (_submissionStore != null)
            await _submissionStore.EnsureLoadedAsync().ConfigureAwait(true);

        _categories.Clear();
        _categories.AddRange(_dataStore.GetCategories(target.Id));

        CategoryFilters.Clear();
        CategoryFilters.Add(L("Speedrun_History_AllCategories"));
        foreach (var c in _categories) CategoryFilters.Add(c.Name);
        // The backing field is set directly so the CategoryFilterIndex setter does not trigger its
        // own Reload. The single Reload happens below, after the filters are rebuilt.
        _categoryFilterIndex = 0;
        OnPropertyChanged(nameof(CategoryFilterIndex));

        Reload();

        _submissionService?.RefreshStatusesAsync(target.Id);
    }

    /// <summary>
    /// Phase 5b language switch: re-translate the composed display strings (filter/sort option lists,
    /// result/gold/attestation labels) in place, keeping the current filter/selection so nothing resets.
    /// Stored attempt data is language-neutral, so a reload re-derives the displayed words.
    /// </summary>
    private void RefreshForLanguageChange()
    {
        // Sort options: replace the 3 fixed labels in place (no fresh range during binding).
        if (SortOptions.Count >= 3)
        {
            // Items are assigned by index instead of clearing the collection, so a bound ComboBox
            // keeps its SelectedIndex through the language switch.
            SortOptions[0] = L("Speedrun_History_Sort_Newest");
            SortOptions[1] = L("Speedrun_History_Sort_Fastest");
            SortOptions[2] = L("Speedrun_History_Sort_Notable");
        }
        if (CategoryFilters.Count > 0)
            CategoryFilters[0] = L("Speedrun_History_AllCategories");

        if (_target == null) return;
        // The selection is captured by attempt id before Reload because Reload rebuilds every row
        // object and resets the selection to the first row.
        var keepId = _selectedAttempt?.Attempt?.Id;
        Reload();
        if (keepId != null)
        {
            var same = Attempts.FirstOrDefault(a => a.Attempt.Id == keepId);
            if (same != null) SelectedAttempt = same;
        }
    }

    public void Reload()
    {
        if (_target == null) return;

        IEnumerable<SpeedrunAttempt> raw;
        SpeedrunCategory? selectedCategory = null;
        // Index 0 is the "All categories" entry that LoadAsync inserts ahead of the category
        // names, so category i sits at filter index i + 1. An index past the end falls back to all
        // attempts instead of throwing.
        if (_categoryFilterIndex > 0 && _categoryFilterIndex - 1 < _categories.Count)
        {
            selectedCategory = _categories[_categoryFilterIndex - 1];
            raw = _dataStore.GetAttempts(_target.Id, selectedCategory.Id);
        }
        else
        {
            raw = _dataStore.GetAttemptsForTarget(_target.Id);
        }

        var list = raw.ToList();
        // The PB is computed over the filtered list. Under a single category it is that category's
        // best, and under "All" it is the best across every category of the target.
        var pb = SpeedrunStatsCalculator.PersonalBestMs(list);

        IEnumerable<SpeedrunAttempt> ordered = _sortIndex switch
        {
            1 => list.OrderBy(a => SpeedrunStatsCalculator.EffectiveRtaMs(a) ?? long.MaxValue),
            2 => list.OrderByDescending(a => a.IsNotable).ThenByDescending(a => a.StartedUtc),
            _ => list.OrderByDescending(a => a.StartedUtc)
        };

        Attempts.Clear();
        foreach (var a in ordered)
        {
            var catName = _categories.FirstOrDefault(c => c.Id == a.CategoryId)?.Name ?? string.Empty;
            Attempts.Add(new SpeedrunHistoryAttemptViewModel(
                a,
                pb,
                catName,
                ResultLabel(a, pb),
                GoldDisplay(a),
                AttestationLabel(a)));
        }

        // Every reload replaces the selection with the first row, or null when empty. Callers that
        // must keep the user's selection restore it afterwards by id, as RefreshForLanguageChange
        // does.
        SelectedAttempt = Attempts.FirstOrDefault();
        OnPropertyChanged(nameof(HasAttempts));
        OnPropertyChanged(nameof(HasNoAttempts));
    }

    private static string ResultLabel(SpeedrunAttempt a, long? pb)
    {
        // The flagged state is checked first so that an integrity-flagged attempt never shows as
        // PB or Finished, even when it completed.
        if (a.IsIntegrityFlagged)
            return L("Speedrun_History_Result_Flagged");

        var rta = SpeedrunStatsCalculator.EffectiveRtaMs(a);
        // A row is labelled PB only when its effective time exactly equals the computed best, so
        // two attempts tied at the best time both get the label.
        if (a.Completed && !a.Reset && rta.HasValue && pb.HasValue && rta.Value == pb.Value)
            return L("Speedrun_History_Result_Pb");
        if (a.Completed && !a.Reset)
            return L("Speedrun_History_Result_Finished");
        return L("Speedrun_History_Result_Reset");
    }

    private static string GoldDisplay(SpeedrunAttempt a)
    {
        // Attempts with no gold data produce an empty string, which the row treats as having no
        // gold.
        var count = a.GoldSplitOrders?.Length ?? 0;
        return count > 0
            ? string.Format(CultureInfo.CurrentCulture, L("Speedrun_History_GoldCountFormat"), count)
            : string.Empty;
    }

    /// <summary>Phase 7 detail text: the attempt's attestation state at a glance.</summary>
    private static string AttestationLabel(SpeedrunAttempt a)
    {
        if (a.IsIntegrityFlagged)
            return L("Speedrun_Attest_Status_Flagged");
        // An attempt counts as attested only when it has a non-empty attestation run id.
        return string.IsNullOrEmpty(a.AttestationRunId)
            ? L("Speedrun_Attest_Status_Unavailable")
            : L("Speedrun_Attest_Status_Attested");
    }

    /// <summary>Open the attempt's verification page through the app's link router.</summary>
    private void OpenVerify()
    {
        var url = _selectedAttempt?.VerifyUrl;
        // With no verification URL there is nothing to open, so the call returns without
        // notifying.
        if (string.IsNullOrEmpty(url)) return;
        try
        {
            AppLinkRouter.Open(url);
        }
        catch
        {
            NotificationRequested?.Invoke(L("Speedrun_Attest_OpenFailedTitle"), L("Speedrun_Attest_OpenFailedMessage"));
        }
    }

    private void BuildSelectedSplits()
    {
        SelectedAttemptSplits.Clear();
        var att = _selectedAttempt?.Attempt;
        if (att == null) return;

        var splits = _dataStore.GetSplits(att.CategoryId);
        var goldSet = new HashSet<int>(att.GoldSplitOrders ?? Array.Empty<int>());
        var times = att.SegmentTimesMs;

        for (var i = 0; i < splits.Count; i++)
        {
            // Segment times are cumulative from run start, so a missing or short array reads as 0,
            // which means the split was not reached. For example, times {60000, 150000} with three
            // splits gives segments 1:00 and 1:30, and the third row shows "—".
            var current = times is not null && i < times.Length ? times[i] : 0L;
            var prev = i > 0 && times is not null && (i - 1) < times.Length ? times[i - 1] : 0L;

            var hasTime = current > 0;
            // A segment's duration is only defined when both this and the previous split were reached
            // (a run reset mid-chain leaves the remainder at 0). Show "—" until both are known.
            var hasSegment = hasTime && (i == 0 || prev > 0);
            var timeStr = hasTime ? SpeedrunTimeFormat.Format(current) : "—";
            // The current >= prev guard keeps a negative difference from being formatted. A split
            // whose cumulative time is lower than the one before it shows "—" instead.
            var segment = hasSegment && current >= prev
                ? SpeedrunTimeFormat.Format(current - prev)
                : "—";

            SelectedAttemptSplits.Add(new SpeedrunAttemptSplitViewModel(
                splits[i].Name, timeStr, segment, goldSet.Contains(i)));
        }
    }

    private async Task MarkNotableAsync(SpeedrunHistoryAttemptViewModel? row)
    {
        if (row == null) return;
        // The row and the underlying attempt are updated before persisting, so the UI toggles
        // immediately. A full reload happens only under the "Notable" sort, where the flag changes
        // the row order.
        row.IsNotable = !row.IsNotable;
        row.Attempt.IsNotable = row.IsNotable;
        await _dataStore.UpdateAttemptAsync(row.Attempt).ConfigureAwait(true);
        if (_sortIndex == 2) Reload();
    }

    private async Task PromoteToJournalAsync(SpeedrunHistoryAttemptViewModel? row)
    {
        if (row is not { } || _target == null || _journal == null) return;
        // Nothing is written when the journal is locked or the content limit is reached. Both
        // gates handle their own user prompt.
        if (!await EvmeRen.Helpers.JournalAccessGate.EnsureUnlockedAsync().ConfigureAwait(true)) return;

        var journalData = await _journal.LoadAsync().ConfigureAwait(true);
        // The limit is checked against the entry count before AddEntryAsync creates the new entry.
        if (!EvmeRen.Helpers.ProContentLimitGate.EnsureCanAdd(journalData.Entries.Count)) return;

        var att = row.Attempt;
        var catName = _categories.FirstOrDefault(c => c.Id == att.CategoryId)?.Name ?? string.Empty;
        // The entry is created first and then filled in and saved, so it exists in the journal
        // even before UpdateEntryAsync runs.
        var entry = await _journal.AddEntryAsync(_target.Title, _target.CoverPath ?? string.Empty).ConfigureAwait(true);
        entry.Title = string.Format(CultureInfo.CurrentCulture, L("Speedrun_History_JournalTitleFormat"), catName, row.TimeDisplay);
        entry.Mood = "Focused";
        entry.Tags = L("Speedrun_History_JournalTag");
        entry.Content = BuildJournalRtf(_target.Title, catName, row);
        entry.WordCount = 60; // rough estimate for the rich text payload
        await _journal.UpdateEntryAsync(entry).ConfigureAwait(true);

        NotificationRequested?.Invoke(
            L("Speedrun_History_PromotedTitle"),
            L("Speedrun_History_PromotedMessage"));
    }

    /// <summary>Called by the page after a retime dialog completes — persist and refresh display.</summary>
    public async Task ApplyRetimeAsync(SpeedrunAttempt attempt, long retimedMs)
    {
        if (attempt == null) return;
        // The retimed value is stored alongside the original timing data. Reload then recomputes
        // the PB and labels from the effective time.
        attempt.RetimedRtaMs = retimedMs;
        await _dataStore.UpdateAttemptAsync(attempt).ConfigureAwait(true);
        Reload();
    }

    private static string BuildJournalRtf(
        string game,
        string category,
        SpeedrunHistoryAttemptViewModel row)
    {
        var sb = new StringBuilder();
        // Plain RTF — no embedded media, stays portable through the existing editor path.
        sb.Append(@"{\rtf1\ansi\deff0{\fonttbl{\f0 Segoe UI;}}");
        sb.Append(@"\f0\fs28\b ").Append(Rtf(L("Speedrun_History_JournalHeading"))).Append(@"\b0\par\par");
        sb.Append(@"\fs22 ");
        AppendLine(sb, L("Speedrun_History_JournalGame"), game);
        AppendLine(sb, L("Speedrun_History_JournalCategory"), category);
        AppendLine(sb, L("Speedrun_History_JournalTime"), row.TimeDisplay);
        if (row.HasIgt)
            AppendLine(sb, L("Speedrun_History_JournalIgt"), row.IgtDisplay);
        AppendLine(sb, L("Speedrun_History_JournalResult"), row.ResultLabel);
        if (row.HasGold)
            AppendLine(sb, L("Speedrun_History_JournalGold"), row.GoldDisplay);
        AppendLine(sb, L("Speedrun_History_JournalDate"), row.DateDisplay);
        // This brace closes the group opened by {\rtf1 at the start of the document.
        sb.Append('}');
        return sb.ToString();
    }

    private static void AppendLine(StringBuilder sb, string label, string value) =>
        sb.Append(@"\b ").Append(Rtf(label)).Append(@": \b0 ").Append(Rtf(value)).Append(@"\par");

    /// <summary>
    /// Backslash is escaped first, so the backslashes added for braces are not escaped a second
    /// time.
    /// </summary>
    private static string Rtf(string s)
    {
        // Null or empty input becomes an empty string, so optional values such as the IGT or gold
        // text never append "null".
        // Non-ASCII characters go out as \uN? escapes, since the document is ANSI.
        return EvmeRen.Services.Social.StickyNoteService.RtfEscape(s);
    }

    private static string L(string key) => LocalizationManager.Instance[key];

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? n = null) =>
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
}
