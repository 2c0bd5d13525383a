/*
 * Counts library PC games, installed ones and visible ROMs, and exposes the totals and an
 * installed percentage for binding. Counts are rebuilt from scratch on every game collection
 * change or ROM library change. Rebuilds are marshalled onto the UI thread, with at most one
 * queued rebuild pending. The ROM library is loaded in the background after a first count, and its
 * change event triggers the next count.
 */
using System.Collections.Specialized;
using EvmeRen.Models;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Retro;
using System.Windows;
using System.Windows.Threading;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.ViewModels.StatsInsights;

public sealed class TotalsTabViewModel : StatsInsightsObservableObject
{
    private readonly MainViewModel _main;
    /// <summary>
    /// Null when no service provider or ROM library service is registered; ROM counts then read 0.
    /// </summary>
    private readonly IRomLibraryService? _romLibrary;

    private int _totalPcGames;
    private int _installedPcGames;
    private int _notInstalledPcGames;
    private int _totalRoms;
    private int _totalGamesOverall;
    private int _installedPercent;
    private string _installedPercentText = "0%";

    private bool _recomputeQueued;

    public TotalsTabViewModel(MainViewModel main)
    {
        _main = main;
        _romLibrary = App.Services?.GetService<IRomLibraryService>();

        if (_main?.Games is not null)
            _main.Games.CollectionChanged += OnGamesChanged;

        if (_romLibrary is not null)
            _romLibrary.LibraryChanged += OnRomLibraryChanged;

        // Compute once with whatever's currently in memory.
        Recompute();

        // Load the ROM library in the background; LibraryChanged fires
        // when it lands, which calls us again.
        if (_romLibrary is not null)
            LoadRomLibraryQuietlyAsync();
    }

    /// <summary>
    /// Called from the constructor without awaiting, so exceptions must be caught here.
    /// </summary>
    private async Task LoadRomLibraryQuietlyAsync()
    {
        try
        {
            if (_romLibrary is not null)
                await _romLibrary.LoadAsync();
        }
        catch { /* swallow - panel staying at zeros is acceptable */ }
    }

    public int TotalPcGames
    {
        get => _totalPcGames;
        private set => SetField(ref _totalPcGames, value);
    }

    public int InstalledPcGames
    {
        get => _installedPcGames;
        private set => SetField(ref _installedPcGames, value);
    }

    public int NotInstalledPcGames
    {
        get => _notInstalledPcGames;
        private set => SetField(ref _notInstalledPcGames, value);
    }

    public int TotalRoms
    {
        get => _totalRoms;
        private set => SetField(ref _totalRoms, value);
    }

    public int TotalGamesOverall
    {
        get => _totalGamesOverall;
        private set => SetField(ref _totalGamesOverall, value);
    }

    public int InstalledPercent
    {
        get => _installedPercent;
        private set => SetField(ref _installedPercent, value);
    }

    public string InstalledPercentText
    {
        get => _installedPercentText;
        private set => SetField(ref _installedPercentText, value);
    }

    private void OnGamesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Adds, removes, and resets all land here.
        Recompute();
    }

    private void OnRomLibraryChanged(object? sender, EventArgs e)
    {
        // ROM library changed - recompute so the panel reflects the new state.
        Recompute();
    }

    public void Recompute()
    {
        var d = System.Windows.Application.Current?.Dispatcher;
        if (d is null || d.CheckAccess()) { RecomputeCore(); return; }
        // Cross-thread requests collapse into one queued background rebuild. The flag is cleared
        // inside the callback, before the rebuild runs, so later requests can queue again.
        if (_recomputeQueued) return;
        _recomputeQueued = true;
        try
        {
            d.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                _recomputeQueued = false;
                try { RecomputeCore(); } catch { }
            }));
        }
        catch { _recomputeQueued = false; }
    }

    private void RecomputeCore()
    {
        var games = _main?.LibraryGames;

        int pc = 0, installed = 0;
        if (games is not null)
        {
            foreach (var g in games)
            {
                if (g is null) continue;
                pc++;
                // Only a status equal to INSTALLED, ignoring case, counts; a null or empty status
                // counts as not installed.
                if (!string.IsNullOrEmpty(g.Status) &&
                    g.Status.Equals("INSTALLED", StringComparison.OrdinalIgnoreCase))
                    installed++;
            }
        }

        // ROM library count - visible (non-Hidden, not missing) RetroGames only.
        // When no ROM library is available, this reads 0.
        var raCount = _romLibrary?.Games?
            .Count(g => g is not null && !g.Hidden && !g.IsMissing) ?? 0;

        // Each setter raises PropertyChanged only when its value changed.
        TotalPcGames       = pc;
        InstalledPcGames   = installed;
        NotInstalledPcGames = Math.Max(0, pc - installed);
        TotalRoms          = raCount;
        TotalGamesOverall  = pc + raCount;

        // Math.Round rounds half to even by default: 7 of 12 is 58.33 and gives 58, while 1 of 8
        // is 12.5 and gives 12. No PC games gives 0%.
        var pct = pc > 0 ? (int)Math.Round((double)installed / pc * 100d) : 0;
        InstalledPercent     = pct;
        InstalledPercentText = $"{pct}%";
    }
}
