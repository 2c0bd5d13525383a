using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EvmeRen.Models.Pulse;

/// <summary>
/// The player's local taste, inferred from the library and launch history by
/// <see cref="EvmeRen.Services.Pulse.PulseTasteProfileService"/>: weighted genres, most and
/// recently played titles (normalized keys), favourite makers and purchase habits.
/// </summary>
public sealed class PulseTasteProfile
{
    /// <summary>Fewer counted games than this is too thin a history to personalize from.</summary>
    public const int MinGamesToPersonalize = 5;

    public DateTime ComputedUtc { get; set; }
    public int TotalGames { get; set; }
    public List<GenreWeight> TopGenres { get; set; } = new();
    public List<GenreWeight> RecentGenres { get; set; } = new();
    /// <summary>The longer genre list the trend card draws from.</summary>
    public List<GenreWeight> TrendGenres { get; set; } = new();
    public List<string> MostPlayed { get; set; } = new();
    public List<string> RecentlyPlayed { get; set; } = new();
    public List<string> TopDevelopers { get; set; } = new();
    public List<string> TopPublishers { get; set; } = new();
    public List<string> OwnedPlatforms { get; set; } = new();
    public bool IsPurchaseDataKnown { get; set; }
    public int AveragePurchaseCents { get; set; }
    public int TypicalDiscountPercent { get; set; }

    /// <summary>
    /// Enough games, and at least one genre or maker to match against.
    /// </summary>
    [JsonIgnore]
    public bool HasEnoughToPersonalize =>
        TotalGames >= MinGamesToPersonalize
        && (TopGenres.Count > 0 || TopDevelopers.Count > 0 || TopPublishers.Count > 0);
}

/// <summary>A genre and its weight relative to the strongest genre (1.0).</summary>
public sealed class GenreWeight
{
    public string Genre { get; set; } = string.Empty;
    public double Weight { get; set; }
}

/// <summary>A game found on a store list (Steam discovery, similar games, free right now).</summary>
public sealed class PulseDiscoveredGame
{
    public string Title { get; set; } = string.Empty;
    public string NormalizedTitle { get; set; } = string.Empty;
    public string SteamAppId { get; set; } = string.Empty;
    public string StorePageUrl { get; set; } = string.Empty;
    /// <summary>The widest art the list offered (header, then capsule).</summary>
    public string BestImageUrl { get; set; } = string.Empty;
    /// <summary>Current price in cents; null when the list gave none.</summary>
    public int? PriceCents { get; set; }
    public int DiscountPercent { get; set; }
    public bool IsFree { get; set; }
    public List<string> Genres { get; set; } = new();
    /// <summary>Developers and publishers, from the store record.</summary>
    public List<string> Makers { get; set; } = new();
}

/// <summary>One item of a game's own Steam news feed.</summary>
public sealed class PulseSteamNewsItem
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Link { get; set; } = string.Empty;
    public string Contents { get; set; } = string.Empty;
    public string SourceName { get; set; } = string.Empty;
    public DateTime PublishedUtc { get; set; }
    public bool HasPublishDate { get; set; }
}
