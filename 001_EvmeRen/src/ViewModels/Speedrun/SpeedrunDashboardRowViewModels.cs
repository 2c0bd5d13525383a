using System.Globalization;
using EvmeRen.Helpers;
using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Speedrun;

namespace EvmeRen.ViewModels.Speedrun;

/// <summary>
/// One of the dashboard's recent attempts, with its time and how it compares with the personal
/// best (the difference is "+m:ss.fff" behind or "-m:ss.fff" ahead).
/// </summary>
public sealed class SpeedrunRecentAttemptViewModel
{
    public SpeedrunRecentAttemptViewModel(SpeedrunAttempt attempt, long? personalBestMs)
    {
        Attempt = attempt ?? throw new ArgumentNullException(nameof(attempt));
        TimeMs = SpeedrunStatsCalculator.EffectiveRtaMs(attempt);
        IsFinished = attempt.Completed && !attempt.Reset;
        IsPb = attempt.IsPb && IsFinished && !attempt.IsIntegrityFlagged;
        DeltaMs = IsFinished && TimeMs.HasValue && personalBestMs.HasValue ? TimeMs.Value - personalBestMs.Value : null;
    }

    public SpeedrunAttempt Attempt { get; }
    public long? TimeMs { get; }
    public long? DeltaMs { get; }
    public bool IsFinished { get; }
    public bool IsPb { get; }
    public bool IsFlagged => Attempt.IsIntegrityFlagged;
    public bool HasGold => Attempt.GoldSplitOrders.Length > 0;

    public string TimeText => SpeedrunTimeFormat.Format(TimeMs);
    public string DeltaText => DeltaMs.HasValue ? SpeedrunTimeFormat.FormatDelta(DeltaMs) : string.Empty;
    public string DateText => Attempt.StartedUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
}

/// <summary>
/// One row of the dashboard's segment table: the split's personal-best segment, average, best and
/// the time that could still be saved there. PossibleSaveSort orders the rows, largest first.
/// </summary>
public sealed class SpeedrunSegmentRowViewModel
{
    public SpeedrunSegmentRowViewModel(string name, string personalText, string averageText,
        string bestText, string possibleSaveText, long? possibleSaveMs)
    {
        Name = name ?? string.Empty;
        PersonalText = personalText;
        AverageText = averageText;
        BestText = bestText;
        PossibleSaveText = possibleSaveText;
        PossibleSaveSort = possibleSaveMs;
    }

    public string Name { get; }
    public string PersonalText { get; }
    public string AverageText { get; }
    public string BestText { get; }
    public string PossibleSaveText { get; }
    public long? PossibleSaveSort { get; }
}
