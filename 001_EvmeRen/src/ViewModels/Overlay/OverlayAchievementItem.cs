/*
 * Holds init-only display data for one achievement row in the compact overlay, with empty texts
 * and a gray rarity brush unless set.
 */
using System.Windows.Media;

namespace EvmeRen.ViewModels.Overlay;

/// <summary>Achievement row for compact overlay.</summary>
public sealed class OverlayAchievementItem
{
    public string Icon { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string RarityText { get; init; } = string.Empty;
    public Brush RarityBrush { get; init; } = Brushes.Gray;
    public string RewardText { get; init; } = string.Empty;
    public bool HasReward => !string.IsNullOrEmpty(RewardText);
}
