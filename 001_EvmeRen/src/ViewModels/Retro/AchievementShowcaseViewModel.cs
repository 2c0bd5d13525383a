using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Retro;

namespace EvmeRen.ViewModels.Retro;

/// <summary>
/// Drives the Achievements card of the retro game details view:
/// resolves the selected game's RetroAchievements game, pulls its achievement
/// set (merged earned state via the user's account), and surfaces progress +
/// per-achievement cards. <see cref="ApplyLiveUnlock"/> lets the card update in
/// place when the player unlocks something in-emulator without reloading.
/// </summary>
public class AchievementShowcaseViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Enum-based status state for the empty/status line: the sentence is
    /// re-derived in the current language by <see cref="Message"/>'s getter
    /// instead of frozen into a setter-time string.
    /// </summary>
    private enum MessageStep { SelectGame, RaUnavailable, NotSignedIn, Loading, NoRaEntry, NoAchievements, LoadFailed }

    private readonly IRetroAchievementsService _raService;
    private readonly RetroPlatformCatalog _catalog;
    /// <summary>
    /// Replaced on every LoadAsync; the previous source is cancelled but not disposed.
    /// </summary>
    private CancellationTokenSource _cts;

    // The game most recently handed to LoadAsync. LoadAsync checks this after each
    // awaited step so a superseded load (the user switched games while one was in
    // flight, cancelling the old CTS) can't keep populating.
    private RetroGame _currentGame;

    public ObservableCollection<AchievementCardViewModel> Achievements { get; } = new();

    /// <summary>
    /// A missing service reads as not connected instead of throwing.
    /// </summary>
    public bool IsRetroAchievementsConnected => _raService?.IsSignedIn ?? false;
    public void RefreshConnectionState() => OnPropertyChanged(nameof(IsRetroAchievementsConnected));

    private string _gameTitle = string.Empty;
    public string GameTitle { get => _gameTitle; private set { _gameTitle = value; OnPropertyChanged(nameof(GameTitle)); } }

    private double _percent;
    public double Percent { get => _percent; private set { _percent = value; OnPropertyChanged(nameof(Percent)); OnPropertyChanged(nameof(PercentText)); } }
    /// <summary>
    /// Rounds to a whole number, e.g. 2 of 3 earned gives 66.67 and shows "67%".
    /// </summary>
    public string PercentText => $"{(int)Math.Round(Percent)}%";

    private string _countText = string.Empty;
    public string CountText { get => _countText; private set { _countText = value; OnPropertyChanged(nameof(CountText)); } }

    private string _pointsText = string.Empty;
    public string PointsText { get => _pointsText; private set { _pointsText = value; OnPropertyChanged(nameof(PointsText)); } }

    private bool _hasAchievements;
    public bool HasAchievements { get => _hasAchievements; private set { _hasAchievements = value; OnPropertyChanged(nameof(HasAchievements)); } }

    private bool _isBusy;
    public bool IsBusy { get => _isBusy; private set { _isBusy = value; OnPropertyChanged(nameof(IsBusy)); } }

    private MessageStep _messageStep = MessageStep.SelectGame;

    public string Message
    {
        // Computed on every read so the sentence follows the current language; only the step is
        // stored.
        get => _messageStep switch
        {
            MessageStep.SelectGame => Tr("Select a game to view its achievements."),
            MessageStep.RaUnavailable => Tr("RetroAchievements is unavailable."),
            MessageStep.NotSignedIn => Tr("Connect your RetroAchievements account in Retro settings to track achievements."),
            MessageStep.Loading => Tr("Loading achievements…"),
            MessageStep.NoRaEntry => Tr("No RetroAchievements entry was found for this game."),
            MessageStep.NoAchievements => Tr("This game has no achievements."),
            MessageStep.LoadFailed => Tr("Couldn't load achievements right now."),
            _ => string.Empty
        };
    }

    private void SetMessageStep(MessageStep step)
    {
        _messageStep = step;
        OnPropertyChanged(nameof(Message));
    }

    private bool _isHardcoreGame;
    /// <summary>
    /// True once any achievement has been earned in hardcore.
    /// </summary>
    public bool IsHardcoreGame { get => _isHardcoreGame; private set { _isHardcoreGame = value; OnPropertyChanged(nameof(IsHardcoreGame)); } }

    public AchievementShowcaseViewModel()
    {
        _raService = App.Services?.GetService<IRetroAchievementsService>();
        _catalog = App.Services?.GetService<RetroPlatformCatalog>();

        // Display strings are re-derived getters backed by LocalizationManager.Tr() —
        // re-raise so the visible text reloads when the UI language changes.
        LanguageChangeListener.Attach(this, () => OnPropertyChanged(string.Empty));
    }

    /// <summary>
    /// Resolves and loads the achievement set for <paramref name="game"/>.
    /// Cancels any in-flight load.
    /// </summary>
    public async Task LoadAsync(RetroGame game)
    {
        // Cancel before replacing so a pending await in the older call observes cancellation.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        // Set before any await so older calls can detect they were superseded by reference
        // comparison.
        _currentGame = game;

        // Header state is reset up front so the previous game's cards and progress never show
        // under the new title, even on early returns.
        Achievements.Clear();
        HasAchievements = false;
        Percent = 0;
        CountText = string.Empty;
        PointsText = string.Empty;
        IsHardcoreGame = false;

        if (game == null)
        {
            IsBusy = false;
            GameTitle = string.Empty;
            SetMessageStep(MessageStep.SelectGame);
            return;
        }

        GameTitle = game.Title;

        if (_raService == null)
        {
            IsBusy = false;
            SetMessageStep(MessageStep.RaUnavailable);
            return;
        }

        // Signed out: evaluated before any per-game work; IsBusy and
        // HasAchievements stay false so the connect prompt shows.
        if (!_raService.IsSignedIn)
        {
            IsBusy = false;
            SetMessageStep(MessageStep.NotSignedIn);
            return;
        }

        // Only set after the sign-in check, so the signed-out and unavailable paths never show a
        // spinner.
        IsBusy = true;
        SetMessageStep(MessageStep.Loading);

        try
        {
            // Deferred/background resolution for games the catalog didn't pre-seed.
            if (!game.RetroAchievementsGameId.HasValue && _catalog != null)
            {
                var platform = _catalog.GetById(game.PlatformId);
                if (platform != null)
                    await _raService.ResolveRaGameIdAsync(game, platform, ct);
            }

            // Resolution can take a while; let a superseded load (the user moved
            // on) die here rather than fetch achievements it no longer needs.
            if (ct.IsCancellationRequested || !ReferenceEquals(_currentGame, game)) return;

            if (!game.RetroAchievementsGameId.HasValue)
            {
                IsBusy = false;
                SetMessageStep(MessageStep.NoRaEntry);
                return;
            }

            var achievements = await _raService.GetAchievementsAsync(game, ct);
            // Checked again after the fetch so a stale result is never added to the collection of
            // a newer game.
            if (ct.IsCancellationRequested || !ReferenceEquals(_currentGame, game)) return;

            if (achievements.Count == 0)
            {
                IsBusy = false;
                SetMessageStep(MessageStep.NoAchievements);
                return;
            }

            foreach (var a in achievements)
            {
                Achievements.Add(new AchievementCardViewModel
                {
                    Id = a.Id,
                    Title = a.Title,
                    Description = a.Description,
                    Points = a.Points,
                    IsEarned = a.IsEarned,
                    IsHardcore = a.IsHardcore,
                    BadgeUrl = a.BadgeUrl,
                    DateEarned = a.DateEarned
                });
            }

            RecomputeProgress();
            // Always true here since the empty case returned above; derived from the collection
            // for consistency.
            HasAchievements = Achievements.Count > 0;
            IsBusy = false;
        }
        catch (OperationCanceledException)
        {
            // Superseded by a newer LoadAsync — leave IsBusy to that call.
        }
        catch
        {
            // Any non-cancellation failure ends the load with a failure message and no cards.
            IsBusy = false;
            SetMessageStep(MessageStep.LoadFailed);
        }
    }

    private void RecomputeProgress()
    {
        var total = Achievements.Count;
        var earned = Achievements.Count(a => a.IsEarned);
        var earnedPoints = Achievements.Where(a => a.IsEarned).Sum(a => a.Points);
        var totalPoints = Achievements.Sum(a => a.Points);

        // Guarded against zero total to avoid dividing by zero.
        Percent = total > 0 ? (double)earned / total * 100.0 : 0;
        CountText = string.Format(LocalizationManager.Tr("{0} / {1} UNLOCKED"), earned, total);
        PointsText = totalPoints > 0
            ? string.Format(LocalizationManager.Tr("{0} / {1} pts"), earnedPoints.ToString("N0"), totalPoints.ToString("N0"))
            : string.Empty;

        // Hardcore counts only for earned cards, so a stray hardcore flag on a locked card is
        // ignored.
        IsHardcoreGame = Achievements.Any(a => a.IsEarned && a.IsHardcore);
    }

    /// <summary>
    /// Flips a single card's earned/hardcore state in place when the player
    /// unlocks something in-emulator while this card is showing the live game.
    /// </summary>
    public void ApplyLiveUnlock(string gameId, RaAchievement ach)
    {
        if (ach == null || string.IsNullOrEmpty(gameId)) return;

        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            // Live unlocks can arrive from a background thread; the whole call is replayed on the
            // UI thread so the collection and cards are only touched there.
            dispatcher.BeginInvoke(new Action(() => ApplyLiveUnlock(gameId, ach)));
            return;
        }

        // Ignores unlocks for a game other than the one currently shown; the id comparison is
        // case-sensitive.
        if (_currentGame == null || !string.Equals(_currentGame.Id, gameId, StringComparison.Ordinal)) return;

        var card = Achievements.FirstOrDefault(c => c.Id == ach.Id);
        if (card == null) return;

        var changed = false;
        if (!card.IsEarned) { card.IsEarned = true; changed = true; }
        if (ach.IsHardcore && !card.IsHardcore) { card.IsHardcore = true; changed = true; }
        // An existing date is kept; otherwise the unlock's own date is used, falling back to the
        // local time now.
        card.DateEarned ??= ach.DateEarned ?? DateTime.Now;

        // Setters fire their own PropertyChanged; just refresh the aggregate
        // header once if anything actually changed.
        if (changed)
            RecomputeProgress();
    }

    private static string Tr(string s) => LocalizationManager.Tr(s);

    public event PropertyChangedEventHandler PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
