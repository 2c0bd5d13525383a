using System.Collections.Generic;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Platform.Psn;
using EvmeRen.Services.Pulse;
using EvmeRen.ViewModels;

namespace EvmeRen.Models.Pulse;

/// <summary>
/// A title's mini sheet: title, art, ownership pill, the facts shown, description, store link
/// and the wishlist / free-now flags.
/// </summary>
public sealed class PulseGameSheetState
{
    public string Title { get; set; } = string.Empty;
    public string ImagePath { get; set; } = string.Empty;
    /// <summary>
    /// Art indexes start at 1 by default; the same default appears on every card model below.
    /// </summary>
    public int ArtIndex { get; set; } = 1;
    public string OwnershipLabel { get; set; } = string.Empty;
    public PulseChipTone OwnershipTone { get; set; } = PulseChipTone.Neutral;

    /// <summary>The facts shown on the sheet.</summary>
    public IReadOnlyList<PulseGameFact> Facts { get; set; } = new List<PulseGameFact>();
    public bool HasDescription { get; set; }
    public string Description { get; set; } = string.Empty;
    public bool HasStoreUrl { get; set; }
    public string StoreUrl { get; set; } = string.Empty;
    public bool IsWishlisted { get; set; }
    public string WishlistLabel { get; set; } = string.Empty;
    /// <summary>True when the title is free right now.</summary>
    public bool IsFreeNow { get; set; }
}

/// <summary>
/// One film for a game — a row in the sheet's "Watch" section. Transient view state;
/// <see cref="PulseVideoKind.Speedrun"/> flags the sheet's spoiler label since a
/// world-record run is the ending.
/// </summary>
public sealed class PulseGameVideo
{
    public string YouTubeId { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public PulseVideoKind Kind { get; init; }
    public string ChannelName { get; init; }
    /// <summary>Thumbnail URL for the video.</summary>
    public string ThumbnailUrl { get; init; }
    /// <summary>Provider view count as shown there ("9,999,571 views"); null when unavailable.</summary>
    public string ViewCountText { get; init; }
    /// <summary>Raw view count for ordering videos by popularity; null when unavailable.</summary>
    public long? ViewCount { get; init; }

    /// <summary>True for reviews, walkthroughs and speedruns — kinds that may spoil the game.</summary>
    public bool ShowSpoilerWarning => Kind is PulseVideoKind.Review or PulseVideoKind.Walkthrough or PulseVideoKind.Speedrun;
}

/// <summary>
/// One horizontal bar row in the sheet's "Genre constellation" — a facet name plus its story
/// count and trend; the bar fill ratio is computed at render time.
/// </summary>
public sealed class PulseGenreTrendRow
{
    public string Genre { get; set; } = string.Empty;
    public string StoryCountText { get; set; } = string.Empty;
    public bool IsRising { get; set; }
    public string ChangeText { get; set; } = string.Empty;
}

public static class PulseMoney
{
    /// <summary>Localized display of a cent amount ("$101.67") — grouping/decimals/symbol follow
    /// the active app culture.</summary>
    public static string FromCents(int cents) => Helpers.MoneyText.Format(cents / 100m);
    public static string FromCents(long cents) => Helpers.MoneyText.Format(cents / 100m);
    /// <summary>
    /// Null means no quote at all and shows an em dash; zero cents is a real price and formats as a
    /// zero amount.
    /// </summary>
    public static string FromCentsOrDash(int? cents) => cents.HasValue ? FromCents(cents.Value) : "—";
    /// <summary>
    /// The "was" price shows only for a real markdown: sale 1999 over normal 2999 shows it, while
    /// an equal price or a zero normal price never does.
    /// </summary>
    public static bool ShowWas(int saleCents, int normalCents) => normalCents > saleCents && normalCents > 0;

    /// <summary>Compact magnitude: billions/millions/thousands keep up to two decimals ("5.1B",
    /// "$5.25M", "$1.23K"); amounts below a thousand show exact. Pair with
    /// <see cref="PulseRevenueText.Tooltip"/> for the full value.</summary>
    public static string CompactFromCents(long cents)
    {
        // Decimal division keeps cents exact before scaling, so 525000000 cents becomes 5250000.00
        // dollars.
        var dollars = cents / 100m;
        // The double copy only picks the magnitude band; the printed figure still comes from the
        // decimal value.
        var abs = Math.Abs((double)dollars);
        var symbol = Helpers.MoneyText.Symbol;
        // The magnitude suffix uses invariant digits, so a culture with a comma decimal would
        // still print "5.25M", while FromCents below follows the app culture.
        var invariant = System.Globalization.CultureInfo.InvariantCulture;
        // Example: 510000000000 cents is 5100000000 dollars, shown as the symbol plus "5.1B"; the
        // "0.##" format drops trailing zeros.
        if (abs >= 1e9) return symbol + (dollars / 1e9m).ToString("0.##", invariant) + "B";
        if (abs >= 1e6) return symbol + (dollars / 1e6m).ToString("0.##", invariant) + "M";
        if (abs >= 1e3) return symbol + (dollars / 1e3m).ToString("0.##", invariant) + "K";
        // Under a thousand dollars the exact localized amount shows, so 99999 cents reads as
        // 999.99 with cents.
        return FromCents(cents);
    }
}

/// <summary>
/// One store quote for the sheet's price strip — store, price, retail, savings, deal link and
/// when it was fetched.
/// </summary>
public sealed class PulsePriceQuote
{
    public string StoreId { get; set; } = string.Empty;
    public string StoreName { get; set; } = string.Empty;
    public int PriceCents { get; set; }
    public int RetailCents { get; set; }
    public int SavingsPercent { get; set; }
    public string DealUrl { get; set; } = string.Empty;
    /// <summary>All-time cheapest recorded price; null when unknown.</summary>
    public int? HistoricalLowCents { get; set; }
    public DateTime FetchedUtc { get; set; }
}

/// <summary>
/// One row of the sheet's price strip — adapted by the state builder into whatever shape the
/// sheet binds, same decoupling posture as <see cref="PulseHeroStory"/>.
/// </summary>
public sealed class PulsePriceRow
{
    public string StoreName { get; set; } = string.Empty;
    public string PriceText { get; set; } = string.Empty;
    public string WasText { get; set; } = string.Empty;
    public string DiscountText { get; set; } = string.Empty;
    public bool IsCheapest { get; set; }
    public bool HasWas { get; set; }
    public bool HasDiscount { get; set; }
    public string DealUrl { get; set; } = string.Empty;
    public bool HasLink { get; set; }
}

/// <summary>
/// Revenue display rules — compact text via <see cref="PulseMoney.CompactFromCents"/>, the
/// tooltip carries the exact figure with estimated/as-of caveats; blank when nothing positive.
/// </summary>
public static class PulseRevenueText
{
    /// <summary>Runtime translation via the shared localization manager.</summary>
    private static string Tr(string english) => LocalizationManager.Tr(english);

    /// <summary>
    /// Null, zero or negative revenue gives empty text, so the row hides the figure rather than
    /// showing a zero.
    /// </summary>
    public static string Text(long? revenueUsdCents, bool? isEstimate)
    {
        if (revenueUsdCents is not > 0) return string.Empty;
        var compact = PulseMoney.CompactFromCents(revenueUsdCents.Value);
        // Only an explicit true adds the "estimated" suffix; null, meaning an older snapshot
        // without the flag, reads as not estimated.
        return isEstimate == true ? compact + " (" + Tr("estimated") + ")" : compact;
    }

    /// <summary>
    /// Same positive-only gate as Text, so a tooltip never exists without its visible figure.
    /// </summary>
    public static string Tooltip(long? revenueUsdCents, bool? isEstimate, string? sourceKey, DateTime? asOfUtc)
    {
        if (revenueUsdCents is not > 0) return string.Empty;
        var exact = PulseMoney.FromCents(revenueUsdCents.Value);
        // A blank key skips the friendly-name lookup; a lookup that returns empty falls through to
        // the generic wording too.
        var source = string.IsNullOrWhiteSpace(sourceKey) ? string.Empty
            : PulseTopSellersMapper.FriendlyName(sourceKey);
        if (source.Length == 0) source = Tr("an undisclosed source");
        // A null estimate flag is treated as publisher-reported, matching Text.
        var estimated = isEstimate == true;
        string caveat;
        if (asOfUtc.HasValue)
        {
            // The as-of date appears in the caveat only when a chart date was supplied.
            var asOf = Helpers.DateDisplayHelper.Date(asOfUtc.Value);
            caveat = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                estimated ? Tr("Estimated figure via {0}, as of {1}") : Tr("Publisher-reported figure via {0}, as of {1}"), source, asOf);
        }
        else
        {
            caveat = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                estimated ? Tr("Estimated figure via {0}") : Tr("Publisher-reported figure via {0}"), source);
        }
        // Example: 510000000000 cents, estimated, with a source and no date gives the exact
        // amount, a middle dot, then "Estimated figure via" and the source name.
        return exact + " · " + caveat;
    }
}
