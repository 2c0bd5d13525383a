/*
 * Holds plain view data for the Pulse feed: the lead story, grid cards, ranked top-story rows and
 * the saved section order of the page. None of these classes raises change notifications, so a
 * value changed after a view has read it is not pushed to that view. String properties start empty
 * rather than null, except the nullable layout fields.
 */
using System.Collections.Generic;

namespace EvmeRen.Models.Pulse;

/// <summary>The lead story at the top of the Pulse feed.</summary>
public sealed class PulseHeroStory
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Standfirst { get; set; } = string.Empty;
    public string ImagePath { get; set; } = string.Empty;
    public string ArtTitle { get; set; } = string.Empty;
    /// <summary>
    /// Starts at 1 rather than 0 when the builder leaves it unset; PulseStoryCard uses the same
    /// default.
    /// </summary>
    public int ArtIndex { get; set; } = 1;
    public string LeadChipLabel { get; set; } = string.Empty;
    public string SecondChipLabel { get; set; } = string.Empty;
    public bool IsInYourLibrary { get; set; }
    public string BylineInitials { get; set; } = string.Empty;
    public string BylineName { get; set; } = string.Empty;
    public string AgeText { get; set; } = string.Empty;
    public string ReadTimeText { get; set; } = string.Empty;
    /// <summary>
    /// The read time as a number, kept next to the ready-made ReadTimeText.
    /// </summary>
    public int RawReadMinutes { get; set; }
    /// <summary>
    /// Left unset, this is DateTime.MinValue; nothing here checks that the value is really UTC.
    /// </summary>
    public DateTime PublishedUtc { get; set; }
    public string RewardChipText { get; set; } = string.Empty;
    public bool RewardPaysCr { get; set; }
    public bool HasLiveLocalizedText { get; set; }
    public string Link { get; set; } = string.Empty;
    public string LeadChipToken { get; set; } = string.Empty;
    public string CategoryToken { get; set; } = string.Empty;
}

/// <summary>One story card in the Pulse feed grid.</summary>
public sealed class PulseStoryCard
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Dek { get; set; } = string.Empty;
    public string ImagePath { get; set; } = string.Empty;
    public string ArtTitle { get; set; } = string.Empty;
    public int ArtIndex { get; set; } = 1;
    public string CategoryLabel { get; set; } = string.Empty;
    public PulseChipTone CategoryTone { get; set; } = PulseChipTone.Neutral;
    public string FooterText { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to Story, so a card built without a kind renders as a plain story card.
    /// </summary>
    public PulseStoryCardKind Kind { get; set; } = PulseStoryCardKind.Story;
    public string BadgeText { get; set; } = string.Empty;
    public string SourceName { get; set; } = string.Empty;
    public int RawReadMinutes { get; set; }
    public DateTime PublishedUtc { get; set; }
    public string RewardChipText { get; set; } = string.Empty;
    public bool RewardPaysCr { get; set; }
    public bool HasLiveLocalizedText { get; set; }
    public string Link { get; set; } = string.Empty;
    public string CategoryToken { get; set; } = string.Empty;
}

/// <summary>One ranked row of the top stories list.</summary>
public sealed class PulseTopStory
{
    /// <summary>
    /// A plain int with no range check; it is 0 when never set, so the builder must assign it.
    /// </summary>
    public int Rank { get; set; }
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string PlatformToken { get; set; } = string.Empty;
    public string PlatformDisplay { get; set; } = string.Empty;
    public string AgeText { get; set; } = string.Empty;
    public string ReadTimeText { get; set; } = string.Empty;
    public string RewardChipText { get; set; } = string.Empty;
    public bool RewardPaysCr { get; set; }
    public string Link { get; set; } = string.Empty;
}

/// <summary>Persisted section order of the Pulse page.</summary>
public sealed class PulseLayoutState
{
    /// <summary>
    /// Reads as 0 when the saved data carries no version.
    /// </summary>
    public int Version { get; set; }
    /// <summary>
    /// Null when no order was saved, which is distinct from an empty list, so readers must handle
    /// both cases.
    /// </summary>
    public List<string>? Order { get; set; }
    /// <summary>
    /// Stored as text rather than a DateTime, so its format is not checked by this class.
    /// </summary>
    public string? SavedUtc { get; set; }
}
