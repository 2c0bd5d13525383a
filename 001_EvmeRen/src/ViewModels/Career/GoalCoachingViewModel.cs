using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using EvmeRen.Commands;
using EvmeRen.Models;
using EvmeRen.Models.Playtime;
using EvmeRen.Services.Career;
using EvmeRen.Services.Core;
using EvmeRen.Services.Economy;
using EvmeRen.Views.Dialogs;

namespace EvmeRen.ViewModels.Career;

/// <summary>
/// A card snapshot whose values are fixed when the card is built, with no change notification, so
/// updates are made by replacing whole cards.
/// </summary>
public sealed class GoalCardItem
{
    public string GoalId { get; set; } = "";
    public string GameName { get; set; } = "";
    public int TargetMinutes { get; set; }
    public int ProgressMinutes { get; set; }
    public double ProgressFraction { get; set; }
    public string CoachingMessage { get; set; } = "";
    public bool IsOverall { get; set; }

    // Cover art for the goals list: custom cover -> downloaded box art -> row
    // thumbnail, resolved from one local library lookup (see CoverFor).  The
    // initial letter is shown for games without art.
    public string ThumbnailPath { get; set; } = "";
    public string InitialLetter { get; set; } = "";
    public bool ShowArt => !IsOverall;
    public string ProgressText => $"{ProgressMinutes} / {TargetMinutes} min";
    /// <summary>
    /// The value is truncated rather than rounded, so 0.999 shows "99%" and only a full goal shows
    /// "100%".
    /// </summary>
    public string PercentText => $"{(int)(ProgressFraction * 100)}%";
}

/// <summary>
/// Lists the weekly goals and picks one of them for the overlay. All collection and property
/// changes are sent to the UI thread through OnUi.
/// </summary>
public sealed class GoalCoachingViewModel : INotifyPropertyChanged
{
    private readonly GoalCoachingService _service;
    // Global switch for goal coaching: hides the goal card and the overlay.
    // Defaults to enabled when no feature gate is available.
    public bool IsGoalCoachingEnabled =>
        App.FeatureGate?.State?.IsCheerleaderGoalCoachingEnabled ?? true;
    public Visibility CardVisibility => IsGoalCoachingEnabled ? Visibility.Visible : Visibility.Collapsed;
    public ObservableCollection<GoalCardItem> Goals { get; } = new();
    private bool _hasGoals;
    public bool HasGoals { get => _hasGoals; private set => Set(ref _hasGoals, value); }

    // Goal surfaced in the overlay: the focused game's goal, or the Overall
    // goal when no per-game goal is set.
    private GoalCardItem? _activeGoalCard;
    public GoalCardItem? ActiveGoalCard
    {
        get => _activeGoalCard;
        private set { Set(ref _activeGoalCard, value); Raise(nameof(HasActiveGoal)); Raise(nameof(OverlayGoalVisibility)); }
    }
    public bool HasActiveGoal => _activeGoalCard != null;
    public Visibility OverlayGoalVisibility => (HasActiveGoal && IsGoalCoachingEnabled)
        ? Visibility.Visible : Visibility.Collapsed;

    private string _weeklyResetCountdown = ResetTimeService.Instance.WeeklyText;
    public string WeeklyResetCountdown
    {
        get => _weeklyResetCountdown;
        private set { if (_weeklyResetCountdown != value) { _weeklyResetCountdown = value; Raise(nameof(WeeklyResetCountdown)); } }
    }

    public ICommand SetGoalCommand { get; }
    public ICommand RemoveGoalCommand { get; }
    private string _focusGameId = string.Empty;

    public GoalCoachingViewModel()
    {
        // When the service is not registered, _service is null despite the null-forgiving
        // operator, and every method exits early on that check.
        _service = App.Services?.GetService<GoalCoachingService>()!;
        SetGoalCommand = new AsyncRelayCommand(_ => OpenSetGoalDialogAsync());
        RemoveGoalCommand = new AsyncRelayCommand(p => RemoveGoalAsync(p as string));
        if (_service != null) _service.GoalsChanged += OnGoalsChanged;
        if (App.FeatureGate != null) App.FeatureGate.FeaturesChanged += OnFeaturesChanged;
        ResetTimeService.Instance.CountdownTick += OnResetTick;
        Helpers.Localization.LanguageChangeListener.Attach(this, RelocalizeGoals);
        _ = RefreshAsync();
    }

    // Re-run the same pipeline RefreshAsync does, but synchronously so the
    // card's cached strings (coaching, "Overall") regenerate under the new
    // language instead of staying frozen in the launch language.
    private void RelocalizeGoals()
    {
        if (_service == null) return;
        IReadOnlyList<GameplayGoal> goals;
        // Reads goals synchronously from the cache so the language change can be applied right
        // away. A failed read shows no goals instead of throwing.
        try { goals = _service.GetGoalsCached(); }
        catch { goals = Array.Empty<GameplayGoal>(); }
        var cards = goals.Select(BuildCard).ToList();
        OnUi(() =>
        {
            Goals.Clear();
            foreach (var c in cards) Goals.Add(c);
            HasGoals = Goals.Count > 0;
            RebuildActiveGoal();   // re-resolves the overlay copy too
        });
    }

    private void OnGoalsChanged(object? sender, EventArgs e) => _ = RefreshAsync();

    private void OnFeaturesChanged() => OnUi(() =>
    {
        Raise(nameof(IsGoalCoachingEnabled));
        Raise(nameof(CardVisibility));
        Raise(nameof(OverlayGoalVisibility));
    });

    private void OnResetTick() => WeeklyResetCountdown = ResetTimeService.Instance.WeeklyText;

    public async Task RefreshAsync()
    {
        if (_service == null) return;
        IReadOnlyList<GameplayGoal> goals;
        try { goals = await _service.GetGoalsAsync(); } catch { goals = Array.Empty<GameplayGoal>(); }
        var cards = goals.Select(BuildCard).ToList();
        OnUi(() =>
        {
            Goals.Clear();
            foreach (var c in cards) Goals.Add(c);
            HasGoals = Goals.Count > 0;
            RebuildActiveGoal();   // keep overlay in sync after every refresh
        });
    }

    private GoalCardItem BuildCard(GameplayGoal g)
    {
        // The target is clamped to at least 1 minute, which keeps the division safe and means a
        // zero target shows as "x / 1 min".
        var target = Math.Max(1, g.WeeklyMinutesTarget);
        // The Overall goal asks for progress with an empty game id, while per-game goals use their
        // own id.
        var progress = _service?.GetWeeklyProgressMinutes(g.IsOverall ? string.Empty : g.GameId) ?? 0;
        var frac = target > 0 ? (double)progress / target : 0.0;
        // Overshoot is clamped, so 90 of 60 minutes shows a full bar and "100%" while ProgressText
        // still reads "90 / 60 min".
        frac = Math.Clamp(frac, 0.0, 1.0);
        return new GoalCardItem
        {
            GoalId = g.Id,
            GameName = g.IsOverall ? Helpers.Localization.LocalizationManager.Tr("Overall") : g.GameName,
            TargetMinutes = target,
            ProgressMinutes = progress,
            ProgressFraction = frac,
            CoachingMessage = _service?.GetCoachingMessage(g) ?? string.Empty,
            IsOverall = g.IsOverall,
            // One cheap lookup of the already-in-memory library — not a file or
            // network hit — so cards carry cover art.
            ThumbnailPath = g.IsOverall ? string.Empty : CoverFor(g.GameId, g.GameName),
            InitialLetter = g.IsOverall ? string.Empty : FirstLetter(g.GameName),
        };
    }

    /// <summary>
    /// The LOCAL cover for a tracked game — custom cover, then downloaded box art,
    /// then a cached thumbnail — matched by ID and falling back to title.
    /// Returns "" for anything not in the library, so those cards keep the
    /// generic glyph instead of a dead image.
    /// </summary>
    private static string CoverFor(string gameId, string gameName)
    {
        try
        {
            // The lookup reads the main window's in-memory library, and any failure gives an empty
            // path so the card falls back to the initial letter.
            var all = (System.Windows.Application.Current?.MainWindow as MainWindow)?.ViewModel?.Games;
            if (all == null) return string.Empty;

            GameData? found = null;
            // An id match is searched first across the whole list, and only when no id matches
            // does a case-insensitive title match get used.
            if (!string.IsNullOrWhiteSpace(gameId))
                foreach (var g in all)
                    if (g != null && string.Equals(g.ID, gameId, StringComparison.OrdinalIgnoreCase)) { found = g; break; }
            if (found == null && !string.IsNullOrWhiteSpace(gameName))
                foreach (var g in all)
                    if (g != null && string.Equals(g.Name, gameName, StringComparison.OrdinalIgnoreCase)) { found = g; break; }
            if (found == null) return string.Empty;

            if (!string.IsNullOrWhiteSpace(found.CustomCoverImagePath)) return found.CustomCoverImagePath;
            if (!string.IsNullOrWhiteSpace(found.CoverImagePath))       return found.CoverImagePath;
            if (!string.IsNullOrWhiteSpace(found.RowThumbnailPath))     return found.RowThumbnailPath;
        }
        catch {}
        return string.Empty;
    }

    /// <summary>First letter/digit of the title, upper-cased, shown on the tile
    /// while a game has no cover art of its own.  Titles without one get "#".</summary>
    private static string FirstLetter(string? title)
    {
        var s = title ?? string.Empty;
        for (int i = 0; i < s.Length; i++)
        {
            var c = s[i];
            if (char.IsLetterOrDigit(c)) return char.ToUpperInvariant(c).ToString();
        }
        return "#";
    }

    /// <summary>
    /// Periodic refresh of the overlay goal card so its progress bar tracks
    /// the running session without waiting for a goals refresh.
    /// </summary>
    public void TickRefresh()
    {
        // Ticks do nothing while coaching is disabled, so the overlay card stays at its last value
        // until the next refresh.
        if (_service == null || !IsGoalCoachingEnabled) return;
        try { OnUi(() => RebuildActiveGoal()); } catch { }
    }

    /// <summary>
    /// Anchors the overlay to the per-game goal for the launched game (matched
    /// by ID), falling back to the Overall goal when no specific goal
    /// exists.  Pass null to use the Overall goal.
    /// </summary>
    public void FocusOn(string? gameId)
    {
        _focusGameId = gameId ?? string.Empty;
        OnUi(() => RebuildActiveGoal());
    }

    private void RebuildActiveGoal()
    {
        var goals = _service?.GetGoalsCached();
        GameplayGoal? pick = null;
        if (goals != null)
        {
            // 1) Per-game goal for the focus game.
            if (!string.IsNullOrEmpty(_focusGameId))
                pick = goals.FirstOrDefault(g => !g.IsOverall
                    && string.Equals(g.GameId, _focusGameId, StringComparison.OrdinalIgnoreCase));
            // 2) Fall back to Overall.
            pick ??= goals.FirstOrDefault(g => g.IsOverall);
        }
        AssignActiveGoal(pick);
    }

    private void AssignActiveGoal(GameplayGoal? goal)
    {
        if (goal == null)
        {
            // Clearing when already null is skipped so repeated ticks raise no notifications.
            if (_activeGoalCard != null) ActiveGoalCard = null;
            return;
        }
        var card = BuildCard(goal);
        var prev = _activeGoalCard;
        // Only notify when something visibly changed — guards against
        // repeated ticks raising PropertyChanged with the same rendered value.
        if (prev != null
            && string.Equals(prev.GoalId, card.GoalId, StringComparison.Ordinal)
            && prev.ProgressMinutes == card.ProgressMinutes
            && prev.TargetMinutes == card.TargetMinutes
            && string.Equals(prev.GameName, card.GameName, StringComparison.Ordinal)
            && string.Equals(prev.CoachingMessage, card.CoachingMessage, StringComparison.Ordinal))
            return;
        ActiveGoalCard = card;
    }

    private async Task OpenSetGoalDialogAsync()
    {
        if (_service == null) return;
        // Build the game universe on the UI thread (MainWindow owns the library).
        var games = new List<(string gameId, string name)>();
        // The library snapshot is collected before the dialog opens, and both steps block until
        // the UI thread is done, so the dialog always sees the full list.
        OnUiSync(() =>
        {
            try
            {
                if (System.Windows.Application.Current?.MainWindow is MainWindow mw && mw.ViewModel?.Games != null)
                    foreach (var g in mw.ViewModel.LibraryGames)
                    {
                        if (g == null || string.IsNullOrWhiteSpace(g.Name)) continue;
                        // Goals store the computed internal id, and CoverFor and RebuildActiveGoal
                        // later match on it against GameData.ID and the focus id.
                        games.Add((InternalIdHelper.ComputeInternalId(g), g.Name));
                    }
            }
            catch {}
        });
        bool ok = false; bool isOverall = true; string gameId = ""; string gameName = "Overall"; int minutes = 0;
        OnUiSync(() =>
        {
            var dlg = new SetGoalDialog(games);
            if (dlg.ShowDialog() == true)
            {
                ok = true; isOverall = dlg.IsOverall; gameId = dlg.SelectedGameId; gameName = dlg.SelectedGameName; minutes = dlg.WeeklyMinutes;
            }
        });
        if (ok)
        {
            // Failures to save are swallowed. The list updates only through GoalsChanged, so a
            // failed save leaves it unchanged.
            try { await _service.SetGoalAsync(gameId, gameName, minutes, isOverall); } catch {}
        }
    }

    private async Task RemoveGoalAsync(string? goalId)
    {
        if (_service == null || string.IsNullOrEmpty(goalId)) return;
        try { await _service.RemoveGoalAsync(goalId); } catch {}
    }

    // ---- INotifyPropertyChanged ----
    public event PropertyChangedEventHandler? PropertyChanged;
    private void Raise([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        Raise(name);
    }
    private static void OnUi(Action act)
    {
        var d = System.Windows.Application.Current?.Dispatcher;
        // With no dispatcher, such as at shutdown or in tests, the action runs inline and
        // exceptions are swallowed. The async BeginInvoke path does not catch them.
        if (d == null) { try { act(); } catch { } return; }
        if (d.CheckAccess()) { try { act(); } catch { } }
        else d.BeginInvoke(act);
    }
    /// <summary>Same as OnUi but BLOCKS until the UI thread finishes — needed by
    /// the async goal-edit flows that gather input then call back into the
    /// service, so ordering is guaranteed.</summary>
    private static void OnUiSync(Action act)
    {
        var d = System.Windows.Application.Current?.Dispatcher;
        if (d == null) { try { act(); } catch { } return; }
        if (d.CheckAccess()) { try { act(); } catch { } }
        else { try { d.Invoke(act); } catch { } }
    }
}
