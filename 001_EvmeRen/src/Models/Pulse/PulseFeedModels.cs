using System;
using System.Collections.Generic;

namespace EvmeRen.Models.Pulse;

/// <summary>
/// One story as the Pulse feed sends it. Numeric id; the game tags are normalized titles or wire
/// tags; Score is the server's own ranking before local bonuses.
/// </summary>
public sealed class PulseWireStory
{
    public long Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public string Link { get; set; } = string.Empty;
    public string ImageUrl { get; set; } = string.Empty;
    public string SourceName { get; set; } = string.Empty;
    /// <summary>Wire category token: news, review, guide, deal, free or update.</summary>
    public string Category { get; set; } = "news";
    public DateTime PublishedUtc { get; set; }
    /// <summary>Server read-time estimate in minutes; zero when the server sent none.</summary>
    public int ReadMinutes { get; set; }
    public List<string> GameTags { get; set; } = new();
    public int Score { get; set; }
}

/// <summary>A free-to-keep (or free-weekend) game row of the feed.</summary>
public sealed class PulseFreeGame
{
    public long Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string NormalizedTitle { get; set; } = string.Empty;
    /// <summary>Store token ("Steam", "Epic", "GOG", ...); empty when only the URL names it.</summary>
    public string Store { get; set; } = string.Empty;
    /// <summary>"keep" (free to keep) or "weekend" (free to play for a while).</summary>
    public string Kind { get; set; } = "keep";
    public string Url { get; set; } = string.Empty;
    public string ImageUrl { get; set; } = string.Empty;
    public string SteamAppId { get; set; } = string.Empty;
    /// <summary>Usual price in cents; null when unknown.</summary>
    public int? WorthCents { get; set; }
    public DateTime? EndsUtc { get; set; }
    /// <summary>The server's own ownership answer for the signed-in account.</summary>
    public bool OwnedByYou { get; set; }
}

/// <summary>A discounted game row of the feed.</summary>
public sealed class PulseDeal
{
    public long Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string NormalizedTitle { get; set; } = string.Empty;
    public string StoreName { get; set; } = string.Empty;
    public string DealUrl { get; set; } = string.Empty;
    public string ThumbUrl { get; set; } = string.Empty;
    public string SteamAppId { get; set; } = string.Empty;
    public int SalePriceCents { get; set; }
    public int NormalPriceCents { get; set; }
    public int SavingsPercent { get; set; }
    public bool IsAllTimeLow { get; set; }
    public bool OnYourWishlist { get; set; }
    public bool OwnedByYou { get; set; }
}

/// <summary>A store coupon row of the feed.</summary>
public sealed class PulseCoupon
{
    public string Code { get; set; } = string.Empty;
    public string Terms { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string StoreName { get; set; } = string.Empty;
    public DateTime? EndsUtc { get; set; }
}

/// <summary>
/// The merged Pulse feed: ticker, lead story, top and latest stories, free games, deals, coupons
/// and genre trends. ReceivedUtc is stamped by the client when the feed arrives.
/// </summary>
public sealed class PulseFeedSnapshot
{
    public bool Ok { get; set; }
    public List<PulseTickerItem> Ticker { get; set; } = new();
    public PulseWireStory? Hero { get; set; }
    public List<PulseWireStory> Top { get; set; } = new();
    public List<PulseWireStory> Latest { get; set; } = new();
    public List<PulseWireStory> YourGames { get; set; } = new();
    public List<PulseFreeGame> FreeGames { get; set; } = new();
    public List<PulseDeal> Deals { get; set; } = new();
    public List<PulseCoupon> Coupons { get; set; } = new();
    public List<PulseGenreTrendRow> GenreTrends { get; set; } = new();
    /// <summary>True when the deals were picked for this account's library.</summary>
    public bool Targeted { get; set; }
    public DateTime ServerUtc { get; set; }
    public DateTime ReceivedUtc { get; set; }
}
