using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Core;
using EvmeRen.Services.Speedrun;
using EvmeRen.Tests.Services;
using Xunit;

namespace EvmeRen.Tests.Speedrun;

/// <summary>
/// A category set up in the data store, timed through the engine, its attempts kept in the run
/// history file. A store that finds its files on disk publishes them through the sync bridge,
/// which needs App; so each test keeps one store and reads the history file back itself.
/// </summary>
[Collection(DataFolderCollection.Name)]
public class TimerEngineTests
{
    private static readonly SpeedrunCategory Category = new() { Id = "any", TargetId = "game", Name = "Any%" };

    private static List<SpeedrunSplit> Splits(params long?[] best) =>
        best.Select((b, i) => new SpeedrunSplit { Id = "s" + i, CategoryId = "any", Order = i, Name = "S" + i, BestSegmentMs = b }).ToList();

    private static async Task<List<SpeedrunAttempt>> HistoryFile(TempDataFolder data, int expected)
    {
        for (int i = 0; ; i++)
        {
            List<SpeedrunAttempt> attempts;
            try { attempts = await new SecureFileService().ReadSecure<List<SpeedrunAttempt>>(data.DataPath("SP4AT.sysdat")) ?? new(); }
            catch (Exception) { attempts = new(); } // read while the store writes it
            if (attempts.Count >= expected || i == 50) return attempts;
            await Task.Delay(100);
        }
    }

    [Fact]
    public async Task A_timed_run_lands_its_splits_marks_golds_and_personal_best_and_is_kept_in_history()
    {
        using var data = new TempDataFolder();
        var store = new SpeedrunDataStore(new SecureFileService());
        await store.SaveCategoryAsync(Category);
        // The first split has no best segment on record, the second one a best no run can beat.
        await store.SaveSplitsAsync("any", Splits(null, 1).AsEnumerable().Reverse());
        Assert.Equal("Any%", Assert.Single(store.GetCategories("game")).Name);
        var splits = store.GetSplits("any");
        Assert.Equal(new[] { "S0", "S1" }, splits.Select(s => s.Name));

        using var engine = new SpeedrunTimerEngine(store);
        var recorded = new TaskCompletionSource<SpeedrunAttempt>();
        engine.AttemptRecorded += a => recorded.TrySetResult(a);
        engine.Configure("game", Category, splits, store.GetAttempts("game", "any"));

        engine.SplitOrStart();
        Assert.Equal(SpeedrunRunPhase.Running, engine.Snapshot().Phase);
        Assert.Equal(1, engine.Snapshot().AttemptNumber);
        await Task.Delay(20);
        engine.SplitOrStart();
        await Task.Delay(20);
        engine.SplitOrStart();

        var state = engine.Snapshot();
        Assert.Equal(SpeedrunRunPhase.Finished, state.Phase);
        var attempt = await recorded.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.True(attempt.Completed && attempt.IsPb);
        Assert.Equal(new[] { 0 }, attempt.GoldSplitOrders);
        Assert.Equal(2, attempt.SegmentTimesMs.Length);
        Assert.True(attempt.SegmentTimesMs[1] > attempt.SegmentTimesMs[0]);
        Assert.InRange(attempt.FinalRtaMs!.Value, attempt.SegmentTimesMs[1], attempt.SegmentTimesMs[1] + 50);
        Assert.Equal(attempt.FinalRtaMs, state.PersonalBestMs);

        var history = await HistoryFile(data, 1);
        Assert.Equal(attempt.Id, Assert.Single(history).Id);
        Assert.True(history[0].IsPb);
        Assert.Equal(attempt.Id, Assert.Single(store.GetAttempts("game", "any")).Id);
    }

    [Fact]
    public async Task Undo_skip_and_reset_follow_the_run_rules()
    {
        using var data = new TempDataFolder();
        var store = new SpeedrunDataStore(new SecureFileService());
        await store.EnsureLoadedAsync();
        using var engine = new SpeedrunTimerEngine(store);
        int discarded = 0;
        engine.RunDiscarded += () => discarded++;
        engine.Configure("game", Category, Splits(null, null, null), Array.Empty<SpeedrunAttempt>());

        // A skipped split keeps no time; the last split can't be skipped.
        engine.SplitOrStart();
        await Task.Delay(10);
        engine.SkipSplit();
        engine.SplitOrStart();
        engine.SkipSplit();
        var state = engine.Snapshot();
        Assert.Equal(2, state.CurrentSplitIndex);
        Assert.Null(state.Splits[0].LiveCumulativeMs);
        Assert.True(state.Splits[0].IsReached);

        // Undo from a finish goes back to running; finishing again keeps one attempt.
        await Task.Delay(10);
        engine.SplitOrStart();
        Assert.Equal(SpeedrunRunPhase.Finished, engine.Snapshot().Phase);
        engine.UndoSplit();
        Assert.Equal(SpeedrunRunPhase.Running, engine.Snapshot().Phase);
        Assert.Equal(2, engine.Snapshot().CurrentSplitIndex);
        engine.SplitOrStart();
        Assert.True(Assert.Single(await HistoryFile(data, 1)).Completed);

        // A reset that keeps the run stores it as not completed; one that doesn't, discards it.
        engine.Reset(true);
        engine.SplitOrStart();
        await Task.Delay(10);
        engine.Reset(true);
        engine.SplitOrStart();
        await Task.Delay(10);
        engine.Reset(false);
        Assert.Equal(1, discarded);
        var history = await HistoryFile(data, 2);
        Assert.Equal(2, history.Count);
        var reset = history.Single(a => !a.Completed);
        Assert.True(reset.Reset && !reset.IsPb);
        Assert.Equal(SpeedrunRunPhase.Idle, engine.Snapshot().Phase);
        Assert.Equal(3, engine.Snapshot().AttemptNumber);
    }
}
