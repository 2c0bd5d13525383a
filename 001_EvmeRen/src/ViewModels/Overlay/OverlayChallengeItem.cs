/*
 * Holds init-only data for one challenge row in the compact overlay, translating the raw title and
 * difficulty keys through LocalizationManager.Instance each time they are read.
 */
using System.Windows.Media;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.ViewModels.Overlay;

/// <summary>Single challenge row for the compact overlay challenges card.</summary>
public sealed class OverlayChallengeItem
{
    /// <summary>
    /// An empty key gives an empty title instead of a lookup, and the same holds for
    /// DifficultyText.
    /// </summary>
    public string Title => string.IsNullOrEmpty(RawTitle) ? string.Empty : LocalizationManager.Instance[RawTitle];
    public string RawTitle { get; init; } = string.Empty;
    public int ProgressCurrent { get; init; }
    public int ProgressRequired { get; init; }
    public bool IsMinutesUnit { get; init; }
    /// <summary>
    /// With 12 of 30 and IsMinutesUnit set, this shows "12 / 30" followed by the localized "min"
    /// text.
    /// </summary>
    public string ProgressText => IsMinutesUnit
        ? $"{ProgressCurrent} / {ProgressRequired} {LocalizationManager.Instance["min"]}"
        : $"{ProgressCurrent} / {ProgressRequired}";
    public double ProgressPercent { get; init; }
    public bool IsComplete { get; init; }
    public string DifficultyText => string.IsNullOrEmpty(RawDifficulty) ? string.Empty : LocalizationManager.Instance[RawDifficulty];
    public string RawDifficulty { get; init; } = string.Empty;
    public Brush DifficultyBrush { get; init; } = Brushes.Gray;
    public string RewardText { get; init; } = string.Empty;
    public bool HasReward => !string.IsNullOrEmpty(RewardText);
}
