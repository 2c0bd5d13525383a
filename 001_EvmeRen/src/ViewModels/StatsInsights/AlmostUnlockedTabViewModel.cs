/*
 * Shows the achievements the AchievementEngine service reports as nearest to unlocking, capped at
 * MaxRows entries. The constructor subscribes to the main view model's Games collection so that
 * every change to it calls Refresh, then runs a first Refresh. Refresh awaits the engine and hands
 * the list to Apply. Apply runs ApplyCore directly on the UI thread, or queues a single dispatcher
 * callback that applies only the newest pending list. ApplyCore rebuilds Items as formatted rows
 * and updates HasCandidates.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Windows.Input;
using EvmeRen.Commands;
using EvmeRen.Models.StatsInsights;
using EvmeRen.Services.Career;

namespace EvmeRen.ViewModels.StatsInsights;

public sealed class AlmostUnlockedTabViewModel : StatsInsightsObservableObject
{
    /// <summary>
    /// Passed to the engine as the row limit; ApplyCore adds every entry it receives without
    /// trimming further.
    /// </summary>
    private const int MaxRows = 6;

    private readonly MainViewModel _main;
    private readonly Action _onOpenAchievements;
    private bool _hasCandidates;
    // Coalesces UI-thread marshalling of refresh results: only the most recent result is applied.
    private bool _almostUnlockedApplyQueued;
    /// <summary>
    /// Latest list waiting for the UI thread; each new off-thread result overwrites it, so if three
    /// results arrive before the queued callback runs, only the third is shown.
    /// </summary>
    private List<AlmostUnlockedInfo>? _pendingAlmostUnlockedInfos;

    public AlmostUnlockedTabViewModel(MainViewModel main, Action onOpenAchievements)
    {
        _main = main;
        _onOpenAchievements = onOpenAchievements;

        OpenAchievementsCommand = new RelayCommand(_ => _onOpenAchievements?.Invoke());

        if (_main?.Games != null)
            _main.Games.CollectionChanged += OnGamesChanged;

        Refresh();
    }

    public ObservableCollection<AlmostUnlockedRow> Items { get; } = [];

    public ICommand OpenAchievementsCommand { get; }

    public bool HasCandidates
    {
        get => _hasCandidates;
        private set => SetField(ref _hasCandidates, value);
    }

    private void OnGamesChanged(object? sender, NotifyCollectionChangedEventArgs e) => Refresh();

    /// <summary>
    /// Any exception from the service lookup or the engine ends with an empty list being applied,
    /// which clears the rows and sets HasCandidates to false.
    /// </summary>
    public async void Refresh()
    {
        try
        {
            var engine = App.Services?.GetService<AchievementEngine>();
            var infos = engine != null
                ? await engine.GetAlmostUnlockedListAsync(MaxRows)
                : new List<AlmostUnlockedInfo>();
            Apply(infos);
        }
        catch { Apply([]); }
    }

    private void Apply(List<AlmostUnlockedInfo> infos)
    {
        var dispatcher = global::System.Windows.Application.Current?.Dispatcher;
        // With no dispatcher, or when already on the UI thread, the rows are rebuilt
        // synchronously.
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            ApplyCore(infos);
            return;
        }

        _pendingAlmostUnlockedInfos = infos;
        if (_almostUnlockedApplyQueued) return;
        _almostUnlockedApplyQueued = true;
        try
        {
            dispatcher.BeginInvoke(global::System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                // The flag is cleared before the pending list is taken, so a result stored after
                // this point queues a fresh callback instead of being left behind.
                _almostUnlockedApplyQueued = false;
                var pending = _pendingAlmostUnlockedInfos;
                _pendingAlmostUnlockedInfos = null;
                if (pending != null)
                {
                    try
                    {
                        ApplyCore(pending);
                    }
                    catch { }
                }
            }));
        }
        catch
        {
            // If BeginInvoke throws, clearing the flag lets the next call queue again rather than
            // returning early forever.
            _almostUnlockedApplyQueued = false;
        }
    }

    private void ApplyCore(List<AlmostUnlockedInfo> data)
    {
        Items.Clear();
        foreach (var info in data)
        {
            Items.Add(new AlmostUnlockedRow
            {
                Id = info.Id,
                Name = info.Name,
                CrText = "+" + info.CrValue.ToString("N0", CultureInfo.CurrentCulture) + " CR",
                ProgressText = info.Current.ToString("N0", CultureInfo.CurrentCulture) + " / "
                             + info.Target.ToString("N0", CultureInfo.CurrentCulture),
                ProgressPercent = Math.Clamp(info.ProgressPercent, 0, 100)
            });
        }
        HasCandidates = Items.Count > 0;
    }
}
