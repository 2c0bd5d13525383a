using System;
using System.Collections.Generic;

namespace EvmeRen.Models.Pulse;

/// <summary>
/// One game found by Pulse search (library, ROM collection or the web), and the game a sheet or
/// focus panel shows. Empty strings, never null, for the text facts, so a sheet can fill what is
/// missing from store details.
/// </summary>
public sealed partial class PulseSearchResult
{
    public string Title { get; set; } = string.Empty;
    public string SubLabel { get; set; } = string.Empty;
    public string ThumbnailPath { get; set; } = string.Empty;
    public string InitialLetter { get; set; } = string.Empty;
    public PulseOwnership Ownership { get; set; } = PulseOwnership.NotOwned;
    /// <summary>Library id, ROM id or story target the row came from.</summary>
    public string SourceId { get; set; } = string.Empty;
    public string Platform { get; set; } = string.Empty;
    public string PlatformDisplay { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Genre { get; set; } = string.Empty;
    public string Developer { get; set; } = string.Empty;
    public string Publisher { get; set; } = string.Empty;
    public DateTime? ReleaseDate { get; set; }
    public string StoreUrl { get; set; } = string.Empty;
    /// <summary>Store the hit came from ("Steam", "Epic", ...) for games that are not in the library.</summary>
    public string ExternalStore { get; set; } = string.Empty;
    /// <summary>The store's own id of the hit (a Steam appid for Steam hits).</summary>
    public string ExternalId { get; set; } = string.Empty;
    /// <summary>A price already known from the deal, free game or wishlist row the game came from.</summary>
    public PulsePriceQuote? KnownOffer { get; set; }
    public bool IsFreeNow { get; set; }
    /// <summary>The library entry for owned games; null for games found outside the library.</summary>
    public GameData? LibraryGame { get; set; }
    /// <summary>Every owned copy, one per platform.</summary>
    public IReadOnlyList<PulseOwnedCopy> OwnedCopies { get; set; } = Array.Empty<PulseOwnedCopy>();
}

/// <summary>One owned copy of a game: its title and platform pill label.</summary>
public sealed class PulseOwnedCopy
{
    public string Title { get; set; } = string.Empty;
    public string Platform { get; set; } = string.Empty;
    /// <summary>True when the copy's title is the searched title itself, not an edition of it.</summary>
    public bool IsExactTitleMatch { get; set; }
}

/// <summary>One labelled fact row of a game's sheet ("Developer", "Played").</summary>
public sealed class PulseGameFact
{
    public string Label { get; set; } = string.Empty;
    /// <summary>The value, or an em dash when unknown.</summary>
    public string Value { get; set; } = string.Empty;
}

/// <summary>Store-page details fetched for a game that search left incomplete.</summary>
public sealed class PulseGameDetails
{
    public string Developer { get; set; } = string.Empty;
    public string Publisher { get; set; } = string.Empty;
    public string Genre { get; set; } = string.Empty;
    public DateTime? ReleaseDate { get; set; }
    public string Description { get; set; } = string.Empty;
    public string StoreUrl { get; set; } = string.Empty;
}

/// <summary>One alternative video for a game's hero, offered in the video picker.</summary>
public sealed class HeroVideoOption
{
    public string YouTubeId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string ChannelName { get; set; } = string.Empty;
    public string ThumbnailUrl { get; set; } = string.Empty;
    /// <summary>View count as the provider shows it; null when unavailable.</summary>
    public string? ViewCountText { get; set; }
    public long? ViewCount { get; set; }
    public bool IsCurrent { get; set; }
}
