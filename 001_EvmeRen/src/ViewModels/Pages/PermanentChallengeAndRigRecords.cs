using System;
using System.Collections.Generic;

namespace EvmeRen.ViewModels.Pages;

/// <summary>One permanent-challenge tile. <c>State</c> is <c>locked</c> / <c>in_progress</c> / <c>claimable</c> /
/// <c>claimed</c>; <c>Tier</c> is the tile's tier; <c>Key</c> is a stable identifier for the tile. The remaining
/// fields carry what the Challenges page needs to present a tile: the colour key, the glyph, the rewards, and
/// where a tile should take the player.</summary>
/// <param name="Key">The stable tile id.</param>
/// <param name="Title">The challenge title.</param>
/// <param name="Description">The challenge's one-line success condition.</param>
/// <param name="Tier">The tile's tier name.</param>
/// <param name="ThemeKey">The per-tile colour key.</param>
/// <param name="IconKey">The badge glyph key.</param>
/// <param name="Progress">Current progress toward <paramref name="Target"/>.</param>
/// <param name="Target">The target the tile must reach to be claimable.</param>
/// <param name="State">One of locked / in_progress / claimable / claimed.</param>
/// <param name="RewardXp">The XP a claim pays (0 = none).</param>
/// <param name="RewardGs">The Global Score a claim pays (0 = none).</param>
/// <param name="DestinationPage">Optional. The page name a clickable tile should open. Null/empty = the tile is static.</param>
/// <param name="DestinationLocKey">Optional. The resource key for that page's label, when it has one.</param>
public sealed record PermanentChallengeTile(
	string Key,
	string Title,
	string Description,
	string Tier,
	string ThemeKey,
	string IconKey,
	int Progress,
	int Target,
	string State,
	long RewardXp,
	long RewardGs,
	string? DestinationPage = null,
	string? DestinationLocKey = null)
{
	/// <summary>True when the tile's tier is <c>confidential</c>.</summary>
	public bool IsConfidential =>
		string.Equals(Tier, "confidential", StringComparison.OrdinalIgnoreCase);

	/// <summary>True for a locked confidential tile.</summary>
	public bool IsConfidentialLocked => IsConfidential && IsLocked;

	/// <summary>False for a locked confidential tile, whose details stay hidden; true otherwise.</summary>
	public bool ShowFullDetail => !IsConfidentialLocked;

	/// <summary>True when the tile is locked.</summary>
	public bool IsLocked =>
		string.Equals(State, "locked", StringComparison.OrdinalIgnoreCase);

	/// <summary>True when the tile is any state other than <c>locked</c>.</summary>
	public bool IsUnlocked => !IsLocked;

	/// <summary>The whole-tile opacity: 50% while locked, fully opaque once unlocked.</summary>
	public double TileOpacity => IsLocked ? 0.50 : 1.0;

	/// <summary>The style key for the tile's tier skin; <c>confidentiallocked</c> for a locked confidential tile.</summary>
	public string VisualTier => IsConfidentialLocked ? "confidentiallocked" : Tier;

	/// <summary>The glyph shown in the badge: <c>lock</c> for a locked confidential tile, <c>hidden</c> for an
	/// unlocked confidential one, otherwise <c>shield</c>.</summary>
	public string GlyphKind => IsConfidentialLocked ? "lock" : IsConfidential ? "hidden" : "shield";

	/// <summary>The progress to display: the player's own clamped count toward the target.</summary>
	public int ShownProgress => Target > 0 ? Math.Min(Progress, Target) : 0;

	/// <summary>The progress percentage (0–100), for the proportional bar's fill width.</summary>
	public int ProgressPercent => Target > 0 ? (int)Math.Round(100.0 * ShownProgress / Target) : 0;

	/// <summary>The <c>N / M</c> label shown under the bar.</summary>
	public string ProgressLabel => $"{ShownProgress} / {Target}";

	/// <summary>True when the tile is <c>claimable</c> (target met, reward not yet taken).</summary>
	public bool CanClaim =>
		string.Equals(State, "claimable", StringComparison.OrdinalIgnoreCase);

	/// <summary>True when the tile's reward has been taken.</summary>
	public bool IsClaimed =>
		string.Equals(State, "claimed", StringComparison.OrdinalIgnoreCase);

	/// <summary>True when the tile has somewhere to take the player.</summary>
	public bool HasDestination => !string.IsNullOrEmpty(DestinationPage);

	/// <summary>True when the tile has a destination and is currently shown in full.</summary>
	public bool IsDestinationClickable => HasDestination && ShowFullDetail;
}

/// <summary>One tier section of the grid.</summary>
/// <param name="Title">The section title.</param>
/// <param name="Subtitle">The section's one-line subtitle; may be <c>null</c>.</param>
/// <param name="Items">The section's tiles.</param>
public sealed record PermanentChallengeGroup(
	string Title,
	string? Subtitle,
	IReadOnlyList<PermanentChallengeTile> Items);

/// <summary>One component in a player's public rig.</summary>
/// <param name="Label">The component's display label.</param>
/// <param name="Value">The short value, carrying its unit.</param>
public sealed record ProfileRigPart(string Label, string Value);

/// <summary>One player's public rig: their chosen photo plus its listed components.</summary>
/// <param name="PhotoPath">The player's rig photo path; <c>null</c> when none is set.</param>
/// <param name="Parts">The components present on the rig.</param>
public sealed record PublicRigView(string? PhotoPath, IReadOnlyList<ProfileRigPart> Parts);
