/*
 * Immutable snapshots of a speedrun timer: SpeedrunEngineState carries run-wide timing and
 * comparison figures plus a read-only list of per-split SpeedrunSplitLiveState rows. Every
 * property is init-only, so a change in the run is shown by building a new snapshot rather than
 * editing one.
 */
namespace EvmeRen.Models.Speedrun;


public sealed class SpeedrunEngineState
{
    public SpeedrunRunPhase Phase { get; init; }

    public long RtaMs { get; init; }

    public long IgtMs { get; init; }

    public int CurrentSplitIndex { get; init; }

    public int SplitCount { get; init; }

    public int AttemptNumber { get; init; }

    public IReadOnlyList<SpeedrunSplitLiveState> Splits { get; init; } = Array.Empty<SpeedrunSplitLiveState>();

    public long? LiveDeltaMs { get; init; }

    public bool LiveIsGold { get; init; }

    public bool LiveIsAhead { get; init; }

    public SpeedrunDeltaKind LiveDeltaKind { get; init; }

    public long? SumOfBestMs { get; init; }

    public long? BestPossibleTimeMs { get; init; }

    public long? PredictedFinalMs { get; init; }

    public double? PbChancePercent { get; init; }

    public long? PersonalBestMs { get; init; }

    public long? PossibleTimeSaveMs { get; init; }

    public long? PreviousSegmentMs { get; init; }

    /// <summary>
    /// Builds the not-running snapshot: CurrentSplitIndex -1 means no split is active, Splits stays
    /// the shared empty array, and every nullable figure stays null; only the attempt number is
    /// carried in.
    /// </summary>
    public static SpeedrunEngineState Idle(int attemptNumber = 0) => new()
    {
        Phase = SpeedrunRunPhase.Idle,
        CurrentSplitIndex = -1,
        AttemptNumber = attemptNumber
    };
}

public sealed class SpeedrunSplitLiveState
{
    public int Order { get; init; }

    public string Name { get; init; } = string.Empty;

    public long? ComparisonCumulativeMs { get; init; }

    public long? LiveCumulativeMs { get; init; }

    public long? DeltaMs { get; init; }

    public bool IsGold { get; init; }

    public SpeedrunDeltaKind DeltaKind { get; init; }

    public bool IsCurrent { get; init; }

    public bool IsReached { get; init; }
}
