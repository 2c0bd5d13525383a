/*
 * Holds the display data for one Pro plan card, set once through init-only properties, with two
 * flags derived from its optional badge and urgency texts.
 */
using System.Collections.Generic;

namespace EvmeRen.Models.Pro;

/// <summary>One plan card on the Pro plans surface.</summary>
public sealed class ProPlanCard
{
    public string PlanId { get; init; } = "";
    public string Title { get; init; } = "";
    public string PriceText { get; init; } = "";
    public string PerMonthText { get; init; } = "";
    public string? Badge { get; init; }
    /// <summary>
    /// False for both null and empty, so an empty Badge hides the badge the same way a missing one
    /// does; HasUrgency follows the same rule.
    /// </summary>
    public bool HasBadge => !string.IsNullOrEmpty(Badge);
    public bool IsFounder { get; init; }
    public List<string> Features { get; init; } = new();
    public string CtaText { get; init; } = "";
    public string ChangeKind { get; init; } = "";
    public bool IsCurrentPlan { get; init; }
    public string? UrgencyText { get; init; }
    public bool HasUrgency => !string.IsNullOrEmpty(UrgencyText);
}
