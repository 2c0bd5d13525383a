using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Speedrun;
using Xunit;

namespace EvmeRen.Tests.Speedrun;

/// <summary>The split, gold and personal-best rules the timer, dashboard and overlay rest on.</summary>
public class RunRulesTests
{
    private static SpeedrunAttempt Run(bool completed, params long[] cumulative) => new()
    {
        Id = Guid.NewGuid().ToString("N"),
        Completed = completed,
        Reset = !completed,
        SegmentTimesMs = cumulative,
        FinalRtaMs = cumulative.Length > 0 ? cumulative[^1] : null
    };

    private static List<SpeedrunSplit> Splits(params (long? pb, long? best)[] rows) =>
        rows.Select((r, i) => new SpeedrunSplit { Id = "s" + i, Order = i, Name = "S" + i, PbSplitMs = r.pb, BestSegmentMs = r.best }).ToList();

    [Fact]
    public void History_gives_personal_best_golds_and_sum_of_best()
    {
        var history = new List<SpeedrunAttempt>
        {
            Run(true, 30_000, 70_000, 100_000),
            Run(true, 28_000, 75_000, 104_000),
            Run(false, 25_000, 60_000, 0),          // reset before the last split
        };
        var splits = Splits((30_000, null), (70_000, null), (100_000, null));

        Assert.Equal(100_000, SpeedrunStatsCalculator.PersonalBestMs(history));
        Assert.Equal(25_000, SpeedrunStatsCalculator.BestSegmentMs(history, 0));
        Assert.Equal(35_000, SpeedrunStatsCalculator.BestSegmentMs(history, 1));
        Assert.Equal(29_000, SpeedrunStatsCalculator.BestSegmentMs(history, 2));
        Assert.Equal(25_000 + 35_000 + 29_000, SpeedrunStatsCalculator.SumOfBestMs(splits, history));
        Assert.Equal(2, SpeedrunStatsCalculator.CompletedCount(history));
    }

    [Fact]
    public void Personal_best_skips_reset_unfinished_and_flagged_runs_and_takes_a_retime()
    {
        var flagged = Run(true, 50_000);
        flagged.IsIntegrityFlagged = true;
        var reset = Run(true, 40_000);
        reset.Reset = true;
        var retimed = Run(true, 90_000);
        retimed.RetimedRtaMs = 80_000;
        var history = new List<SpeedrunAttempt> { flagged, reset, Run(false, 30_000), retimed, Run(true, 85_000) };

        Assert.Equal(80_000, SpeedrunStatsCalculator.PersonalBestMs(history));
        Assert.Null(SpeedrunStatsCalculator.PersonalBestMs(new List<SpeedrunAttempt>()));
    }

    [Fact]
    public void A_skipped_split_gives_no_segment_and_missing_data_empties_the_sum_of_best()
    {
        // The middle split was skipped (cumulative 0): neither it nor the one after it has a segment.
        var history = new List<SpeedrunAttempt> { Run(true, 10_000, 0, 35_000) };
        Assert.Equal(10_000, SpeedrunStatsCalculator.BestSegmentMs(history, 0));
        Assert.Null(SpeedrunStatsCalculator.BestSegmentMs(history, 1));
        Assert.Null(SpeedrunStatsCalculator.BestSegmentMs(history, 2));

        // The stored best fills a split no attempt reached; a split with neither empties the sum.
        Assert.Equal(10_000 + 12_000 + 13_000,
            SpeedrunStatsCalculator.SumOfBestMs(Splits((null, null), (null, 12_000), (null, 13_000)), history));
        Assert.Null(SpeedrunStatsCalculator.SumOfBestMs(Splits((null, null), (null, 12_000), (null, null)), history));
    }

    [Fact]
    public void Possible_time_save_is_pb_segment_minus_best_and_only_when_positive()
    {
        var history = new List<SpeedrunAttempt> { Run(true, 20_000, 45_000) };
        var splits = Splits((22_000, null), (45_000, null));
        // Split 0: PB segment 22000, best 20000. Split 1: PB segment 23000, best 25000 -> no save.
        Assert.Equal(2_000, SpeedrunStatsCalculator.PossibleTimeSaveMs(splits, history, 0));
        Assert.Null(SpeedrunStatsCalculator.PossibleTimeSaveMs(splits, history, 1));
        Assert.Equal(2_000, SpeedrunStatsCalculator.TotalPossibleTimeSaveMs(splits, history));
    }

    [Fact]
    public void Pb_chance_is_full_on_pace_and_falls_to_zero_ten_percent_behind()
    {
        var history = new List<SpeedrunAttempt> { Run(true, 300_000, 600_000) };
        var splits = Splits((300_000, null), (600_000, null));
        // Live at 315000 before split 1: on pace = 315000 + average segment 300000 = 615000, 2.5% slow.
        Assert.Equal(75.0, SpeedrunStatsCalculator.PbChancePercent(splits, history, 315_000, 0)!.Value, 3);
        Assert.Equal(100.0, SpeedrunStatsCalculator.PbChancePercent(splits, history, 290_000, 0));
        Assert.Equal(0.0, SpeedrunStatsCalculator.PbChancePercent(splits, history, 370_000, 0));
        Assert.Null(SpeedrunStatsCalculator.PbChancePercent(splits, history, null, 0));
    }
}
