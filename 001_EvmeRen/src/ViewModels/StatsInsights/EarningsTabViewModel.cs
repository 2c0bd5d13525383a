/*
 * Shows the CR, GS and XP earnings of the game selected in the main view model, read from
 * GameEarningsService under an id computed from that game. A recompute is triggered by
 * construction, by a SelectedGame or all-properties change on the main view model, by an earnings
 * change for the current id, and by a language change. Recompute runs RecomputeCore on the UI
 * thread, queueing at most one background dispatcher callback at a time. The three text properties
 * are computed on each read, so a privacy toggle only needs to raise change notifications for the
 * values to swap to the mask.
 */
using System.ComponentModel;
using System.Globalization;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Economy;

namespace EvmeRen.ViewModels.StatsInsights;

public sealed class EarningsTabViewModel : StatsInsightsObservableObject
{
    private readonly MainViewModel _main;
    /// <summary>
    /// May be null; a selected game then shows zero for all three values instead of a dash.
    /// </summary>
    private readonly GameEarningsService? _earnings;

    private bool _hasGame;
    /// <summary>
    /// Empty whenever no game is selected; OnEarningsChanged ignores every event while it is empty.
    /// </summary>
    private string _gameId = string.Empty;
    private string _gameName = string.Empty;
    private long _cr;
    private long _gs;
    private long _xp;
    private const string PrivacyMask = "••••";
    // Marshals Recompute() onto the UI thread and coalesces duplicate back-to-back requests.
    private bool _earningsRecomputeQueued;

    public EarningsTabViewModel(MainViewModel main)
    {
        _main = main;
        _earnings = App.Services?.GetService<GameEarningsService>();

        if (_main != null)
            _main.PropertyChanged += OnMainChanged;

        if (_earnings != null)
            _earnings.EarningsChanged += OnEarningsChanged;

        AccountPreferences.Changed += OnPrivacyChanged;

        LanguageChangeListener.Attach(this, () => Recompute());

        Recompute();
    }

    private void OnPrivacyChanged()
    {
        // Marshal the notifications onto the UI thread so bindings refresh safely.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        Action raise = () =>
        {
            OnPropertyChanged(nameof(CrText));
            OnPropertyChanged(nameof(GsText));
            OnPropertyChanged(nameof(XpText));
        };
        if (dispatcher == null || dispatcher.CheckAccess()) raise();
        else dispatcher.BeginInvoke(raise);
    }

    public bool HasGame
    {
        get => _hasGame;
        private set => SetField(ref _hasGame, value);
    }

    public string GameName
    {
        get => _gameName;
        private set => SetField(ref _gameName, value);
    }

    /// <summary>
    /// The privacy mask wins over everything, and without a game a dash is shown; otherwise 12345
    /// becomes "12,345" in an en-US culture.
    /// </summary>
    public string CrText => AccountPreferences.PrivacyActive ? PrivacyMask : (_hasGame ? _cr.ToString("N0", CultureInfo.CurrentCulture) : "—");
    public string GsText => AccountPreferences.PrivacyActive ? PrivacyMask : (_hasGame ? _gs.ToString("N0", CultureInfo.CurrentCulture) : "—");
    public string XpText => AccountPreferences.PrivacyActive ? PrivacyMask : (_hasGame ? _xp.ToString("N0", CultureInfo.CurrentCulture) : "—");

    private void OnMainChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name means all properties changed, so it is treated like a
        // selection change.
        if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(MainViewModel.SelectedGame))
            Recompute();
    }

    // Re-pull this tab's own CR/GS/XP when the change concerns the currently selected game.
    private void OnEarningsChanged(object? sender, string gameId)
    {
        // The match ignores case, so an event for "ABC" refreshes a tab showing "abc".
        if (!string.IsNullOrEmpty(_gameId) && string.Equals(gameId, _gameId, StringComparison.OrdinalIgnoreCase))
            Recompute();
    }

    public void Recompute()
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            RecomputeCore();
            return;
        }

        // No payload is carried; the single queued RecomputeCore reads the current selection when
        // it runs, so dropping duplicate requests loses nothing.
        if (_earningsRecomputeQueued) return;
        _earningsRecomputeQueued = true;
        try
        {
            dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                // Cleared before the work runs, so a request arriving during RecomputeCore queues
                // another pass.
                _earningsRecomputeQueued = false;
                try
                {
                    RecomputeCore();
                }
                catch { /* best-effort */ }
            }));
        }
        catch
        {
            // A failed BeginInvoke must not leave the flag set, or every later off-thread request
            // would be dropped.
            _earningsRecomputeQueued = false;
        }
    }

    private void RecomputeCore()
    {
        var game = _main?.SelectedGame;
        if (game == null)
        {
            _gameId = string.Empty;
            // Resets every cached value so a later game without earnings never shows stale
            // numbers.
            _xp = _gs = _cr = 0;
            GameName = string.Empty;
            HasGame = false;
            RaiseTexts();
            return;
        }

        // The same id is both the key passed to GetEarnings and the value OnEarningsChanged
        // compares against.
        _gameId = InternalIdHelper.ComputeInternalId(game);
        GameName = string.IsNullOrWhiteSpace(game.Name)
            ? LocalizationManager.Instance["Unknown game"]
            : game.Name!;

        // Falls back to three zeros when the earnings service is absent.
        var (cr, gs, xp) = _earnings?.GetEarnings(_gameId) ?? (0L, 0L, 0L);
        _cr = cr;
        _gs = gs;
        _xp = xp;
        HasGame = true;
        RaiseTexts();
    }

    private void RaiseTexts()
    {
        OnPropertyChanged(nameof(CrText));
        OnPropertyChanged(nameof(GsText));
        OnPropertyChanged(nameof(XpText));
    }
}
