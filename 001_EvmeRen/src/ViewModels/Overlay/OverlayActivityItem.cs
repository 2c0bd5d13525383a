namespace EvmeRen.ViewModels.Overlay;

/// <summary>Recent-activity row for the compact overlay.</summary>
public sealed class OverlayActivityItem
{
    public string Icon { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Detail { get; init; } = string.Empty;
    public string RewardText { get; init; } = string.Empty;
    public string TimeText { get; init; } = string.Empty;
    public bool HasReward => !string.IsNullOrEmpty(RewardText);
}
