/*
 * Holds one split row of a speedrun attempt: its name, already-formatted cumulative and segment
 * time strings, and a gold flag, all fixed at construction.
 */
namespace EvmeRen.ViewModels.Speedrun;

public sealed class SpeedrunAttemptSplitViewModel
{
    public string SplitName { get; }
    public string CumulativeDisplay { get; }
    public string SegmentDisplay { get; }
    public bool IsGold { get; }

    public SpeedrunAttemptSplitViewModel(string splitName, string cumulativeDisplay, string segmentDisplay, bool isGold)
    {
        SplitName = splitName;
        CumulativeDisplay = cumulativeDisplay;
        SegmentDisplay = segmentDisplay;
        IsGold = isGold;
    }
}
