using System;
using System.Collections.Generic;
using System.Linq;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Pulse;
using EvmeRen.Models;
using EvmeRen.Models.Pulse;
using EvmeRen.Services.Pulse;

namespace EvmeRen.Services.Pulse;

/// <summary>Maps the Evmeren Pulse feed wire format into rail view models.</summary>
public sealed class PulseFrontPageMapper
{
    private readonly PulseLibraryStoryMatcher _matcher = new();
    private readonly PulseOwnershipMatcher _ownership = new();
    private readonly PulseWeekStatsService _weekStats = new();

    /// <summary>How many stories the Top stories rail shows.</summary>
    public const int TopStoryCount = 12;

    // ----- deals, free games, coupons --------------------------------------------------

    public List<PulseDealTile> Deals(IEnumerable<PulseDeal> rows)
    {
        if (rows == null) return new List<PulseDealTile>();
        // Rows with a sale price of zero or less are dropped here. Free titles belong to the
        // free-games rail instead.
        return rows.Where(r => r != null && r.SalePriceCents > 0).Select(Deal).ToList();
    }

    private PulseDealTile Deal(PulseDeal d)
    {
        // This relies on ownership data loaded by an earlier Load call, either in FreeGames or in
        // Build. Calling Deals on its own uses whatever was loaded last.
        var own = _ownership.Check(d.Title, d.SteamAppId, d.OwnedByYou);

        var tile = new PulseDealTile
        {
            Id = d.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Title = d.Title ?? string.Empty,
            ImagePath = d.ThumbUrl ?? string.Empty,
            ArtTitle = d.Title ?? string.Empty,
            ArtIndex = PulseArtPalette.IndexForTitle(d.Title),
            NowPriceText = PulseMoney.FromCents(d.SalePriceCents),
            SalePriceCents = d.SalePriceCents,
            NormalPriceCents = d.NormalPriceCents,
            SavingsPercent = d.SavingsPercent,
            DealUrl = d.DealUrl ?? string.Empty,
            IsAllTimeLow = d.IsAllTimeLow,
            StoreDisplay = !string.IsNullOrWhiteSpace(d.StoreName) ? d.StoreName : PulseStoreFromUrl.Resolve(d.DealUrl),
            NormalizedTitle = string.IsNullOrWhiteSpace(d.NormalizedTitle) ? PulseTitleKey.Normalize(d.Title) : d.NormalizedTitle,
            SteamAppId = d.SteamAppId ?? string.Empty,
            OnYourWishlist = d.OnYourWishlist,
            IsOwned = own.Owned,
            OwnedChipText = own.Owned ? PulseOwnershipMatcher.OwnedChipText(own.PlatformToken) : string.Empty,
        };
        tile.WasPriceText = PulseMoney.ShowWas(d.SalePriceCents, d.NormalPriceCents)
            ? PulseMoney.FromCents(d.NormalPriceCents) : string.Empty;

        // Ownership takes priority over every price badge. The FREE branch cannot be reached from
        // Deals, which already drops rows with a zero sale price.
        if (own.Owned)
        {
            // An owned deal shows OWNED instead of a discount.
            tile.DiscountText = Tr("OWNED");
        }
        else if (d.SalePriceCents == 0) tile.DiscountText = Tr("FREE");
        else if (d.IsAllTimeLow) tile.DiscountText = Tr("LOW");
        else if (d.SavingsPercent > 0) tile.DiscountText = "-" + d.SavingsPercent.ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";
        else tile.DiscountText = string.Empty;

        return tile;
    }

    private static PulseCouponRow Coupon(PulseCoupon c)
    {
        var row = new PulseCouponRow
        {
            Code = c.Code ?? string.Empty,
            Terms = c.Terms ?? string.Empty,
            Url = c.Url ?? string.Empty,
            StoreDisplay = c.StoreName ?? string.Empty,
            ArtIndex = PulseArtPalette.IndexForTitle(c.StoreName),
        };
        if (c.EndsUtc.HasValue)
        {
            var left = c.EndsUtc.Value - DateTime.UtcNow;
            // Only coupons ending within the next 48 hours get a badge. Expired ones and ones
            // ending later get no expiry text.
            if (left > TimeSpan.Zero && left < TimeSpan.FromHours(48))
            {
                row.IsExpiringSoon = true;
                row.ExpiryText = left.TotalHours >= 1
                    ? string.Format(Tr("{0}h left"), (int)left.TotalHours)
                    : string.Format(Tr("{0}m left"), Math.Max(1, (int)left.TotalMinutes));
            }
        }
        return row;
    }

    public List<PulseFreeGameTile> FreeGames(IEnumerable<PulseFreeGame> rows,
        IReadOnlyList<GameData> library, IReadOnlyList<GameData> history)
    {
        if (rows == null) return new List<PulseFreeGameTile>();

        _ownership.Load(library, history);
        // The highest id comes first, so the newest rows lead.
        return rows.OrderByDescending(r => r.Id).Select(FreeGame).ToList();
    }

    private PulseFreeGameTile FreeGame(PulseFreeGame f)
    {
        var own = _ownership.Check(f.Title, f.SteamAppId, f.OwnedByYou);

        var tile = new PulseFreeGameTile
        {
            Id = f.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Title = f.Title ?? string.Empty,
            NormalizedTitle = string.IsNullOrWhiteSpace(f.NormalizedTitle) ? PulseTitleKey.Normalize(f.Title) : f.NormalizedTitle,
            Kind = f.Kind ?? "keep",
            SteamAppId = f.SteamAppId ?? string.Empty,
            ImagePath = f.ImageUrl ?? string.Empty,
            ArtTitle = f.Title ?? string.Empty,
            ArtIndex = PulseArtPalette.IndexForTitle(f.Title),
            StoreToken = FreeGameStore(f),
            StoreDisplay = PlatformDisplayNameConverter.ToDisplayName(FreeGameStore(f)),
            KindLabel = PulseFreeGameKind.Label(f.Kind, f.EndsUtc),
            ClaimUrl = f.Url ?? string.Empty,
            WorthCents = f.WorthCents ?? 0,
            ClaimButtonText = Tr("CLAIM"),
            IsOwned = own.Owned,
            OwnedChipText = own.Owned ? PulseOwnershipMatcher.OwnedChipText(own.PlatformToken) : string.Empty,
        };
        if (own.Owned)
        {
            tile.ClaimTooltip = string.Format(
                Tr("You already have this - claim a free copy here too if you want it on {0}."),
                tile.StoreDisplay);
        }
        ApplyCountdown(tile, f.EndsUtc);
        return tile;
    }

    private static string FreeGameStore(PulseFreeGame f)
    {
        if (f == null) return string.Empty;
        if (!string.IsNullOrWhiteSpace(f.Store)) return f.Store;
        return PulseStoreFromUrl.Resolve(f.Url);   // rows without a store fall back to the URL
    }

    private static void ApplyCountdown(PulseFreeGameTile tile, DateTime? endsUtc)
    {
        if (!endsUtc.HasValue) { tile.HasCountdown = false; tile.CountdownText = string.Empty; tile.IsCountdownUrgent = false; return; }
        var left = endsUtc.Value - DateTime.UtcNow;
        // An end time already passed still shows a countdown, marked urgent as "Ending now",
        // rather than being hidden.
        if (left <= TimeSpan.Zero) { tile.HasCountdown = true; tile.CountdownText = Tr("Ending now"); tile.IsCountdownUrgent = true; return; }
        tile.HasCountdown = true;
        // Under 24 hours the countdown is urgent. The text switches to hours at the same point.
        tile.IsCountdownUrgent = left < TimeSpan.FromHours(24);
        // At one day or more the text shows whole days plus the remaining hours. Example: 50 hours
        // reads "2d 2h left".
        if (left.TotalDays >= 1) { int d = (int)left.TotalDays, h = left.Hours; tile.CountdownText = string.Format(Tr("{0}d {1}h left"), d, h); }
        else if (left.TotalHours >= 1) tile.CountdownText = string.Format(Tr("{0}h left"), (int)left.TotalHours);
        else tile.CountdownText = string.Format(Tr("{0}m left"), Math.Max(1, (int)left.TotalMinutes));
    }

    private static string Tr(string s) => EvmeRen.Helpers.Localization.LocalizationManager.Instance[s];

    // ----- the Pulse rail -------------------------------------------------------------------

    /// <summary>
    /// Rebuilds the whole rail from one wire snapshot. The Top stories rail is top news and
    /// latest stories, with every gaming outlet shown once before any outlet repeats.
    /// </summary>
    public PulseFrontPageSnapshot Build(PulseFeedSnapshot feed, IReadOnlyList<GameData> library,
        IReadOnlyList<GameData> history, int rotationOffset = 0, int topStoryOffset = 0)
    {
        var snap = new PulseFrontPageSnapshot();
        if (feed == null) return snap;

        var owned = OwnedKeys(library, history);

        snap.Ticker = Ticker(feed);

        snap.Hero = feed.Hero == null ? null : Hero(feed.Hero, owned);
        snap.TopStories = TopStories(feed.Top, feed.Latest, topStoryOffset);

        // Your games: stories that touch the library first, other news after. The ticker keeps
        // the full feed, and the Latest rail excludes Your games entries because they are
        // already at the top of the page.
        var scored = _matcher.Match(
            (feed.Latest ?? new List<PulseWireStory>()).Concat(feed.Top ?? new List<PulseWireStory>()),
            library, history, rotationOffset);

        // The ticker is built before this point and from the full feed, so Your games entries
        // still appear in it.
        snap.YourGames = FillYourGames(scored, feed, rotationOffset);
        var yourGamesIds = new HashSet<string>(
            snap.YourGames.Where(r => !string.IsNullOrEmpty(r?.Id)).Select(r => r.Id),
            StringComparer.Ordinal);

        // Latest news rail, minus stories already shown in Your games so the same item is
        // not doubled on the page.
        snap.Latest = (feed.Latest ?? new List<PulseWireStory>())
            .Where(s => s != null)
            .Where(s => !yourGamesIds.Contains(s.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)))
            .Select(Card)
            .ToList();

        // FreeGames loads the same library and history again on the next line. Deals depends on
        // this state being loaded.
        _ownership.Load(library, history);
        snap.FreeGames = FreeGames(feed.FreeGames, library, history);
        snap.Deals = Deals(feed.Deals);
        snap.PricesReported = snap.Deals.Count(d => d.SalePriceCents > 0);
        snap.Coupons = (feed.Coupons ?? new List<PulseCoupon>()).Select(Coupon).ToList();

        snap.DealsAreTargeted = feed.Targeted;
        snap.DealsTitle = feed.Targeted ? Tr("Deals picked for your library") : Tr("Today's best deals");
        snap.GenreTrends = feed.GenreTrends ?? new List<PulseGenreTrendRow>();

        // The count line counts only unowned free games. It is still shown, with 0, when every
        // free game is owned.
        int freeUnowned = snap.FreeGames.Count(f => !f.IsOwned);
        snap.FreeGamesCountLine = snap.FreeGames.Count == 0 ? string.Empty
            : freeUnowned == 1 ? Tr("1 free game you don't own yet")
            : string.Format(Tr("{0} free games you don't own yet"), freeUnowned);
        snap.SeeAllDealsLabel = snap.Deals.Count == 0 ? string.Empty
            : snap.Deals.Count == 1 ? Tr("SEE ALL 1 DEAL")
            : string.Format(Tr("SEE ALL {0} DEALS"), snap.Deals.Count);

        // Savings this calendar year, hidden while zero.
        int savedCents = 0;
        // Any ledger failure leaves the savings at zero, which hides the line rather than breaking
        // the build.
        try { savedCents = PulseSavingsLedger.Instance.SavedThisYear(); } catch { /* no ledger yet */ }
        snap.SavedThisYearText = savedCents > 0
            ? string.Format(Tr("You have saved {0} this year"), PulseMoney.FromCents(savedCents))
            : string.Empty;

        snap.WeekStats = _weekStats.Build();

        return snap;
    }

    /// <summary>
    /// Up to ten cards: library matches first, then other feed news as fillers, deduped by id,
    /// so Your games never sits empty while the feed still has stories.
    /// </summary>
    private static List<PulseStoryCard> FillYourGames(
        IReadOnlyList<PulseStoryCard> honest, PulseFeedSnapshot feed, int rotationOffset)
    {
        var list = new List<PulseStoryCard>(honest);
        // The rail is capped at ten. When the matcher already returned ten or more, its list is
        // returned unchanged and may exceed ten.
        int slots = 10 - list.Count;
        if (slots <= 0) return list;

        var usedIds = new HashSet<string>(
            list.Where(r => r?.Id != null).Select(r => r.Id),
            StringComparer.Ordinal);

        // Fillers come from the same deduplicated Top-then-Latest pool as the Top stories rail.
        // The filter skips ids already present as library matches.
        var fillers = TopStoryPool(feed.Top, feed.Latest)
            .Where(s => s != null
                     && !usedIds.Contains(s.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)))
            .ToList();

        if (fillers.Count == 0) return list;

        // The same double modulo keeps a negative or oversized rotationOffset in range. Example: 7
        // fillers with offset 9 start at filler 2.
        int offset = (rotationOffset % fillers.Count + fillers.Count) % fillers.Count;
        for (int i = 0; i < fillers.Count && list.Count < 10; i++)
            list.Add(FillerRow(fillers[(offset + i) % fillers.Count]));

        return list;
    }

    private static PulseStoryCard FillerRow(PulseWireStory s)
    {
        string primaryTag = FirstTagOrTitle(s);
        // A Your-games filler is a story like any other, so it wears the same read-time
        // badge and carries the same reward chip as the Latest rail's cards.
        string id = s.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return new PulseStoryCard
        {
            Id = id,
            Title = s.Title ?? string.Empty,
            Dek = s.Summary ?? string.Empty,
            ImagePath = s.ImageUrl ?? string.Empty,
            ArtTitle = primaryTag,
            ArtIndex = PulseArtPalette.IndexForTitle(primaryTag),
            SourceName = s.SourceName ?? string.Empty,
            FooterText = Age(s.PublishedUtc),
            CategoryLabel = Tr("News"),
            CategoryTone = PulseChipTone.Neutral,
            Kind = PulseStoryCardKind.Story,
            BadgeText = PulseReadTimeFormatter.FormatWireStory(s.ReadMinutes, s.Title, s.Summary),
            RewardChipText = PulseReadRewardCalculator.ChipText(id),
            RewardPaysCr = PulseReadRewardCalculator.PaysCr(id),
            Link = s.Link ?? string.Empty,
            HasLiveLocalizedText = true,
            CategoryToken = "News",
            RawReadMinutes = s.ReadMinutes,
            PublishedUtc = s.PublishedUtc,
        };
    }

    private static HashSet<string> OwnedKeys(IReadOnlyList<GameData> library, IReadOnlyList<GameData> history)
    {
        var keys = new HashSet<string>(StringComparer.Ordinal);
        void Add(IReadOnlyList<GameData> source)
        {
            if (source == null) return;
            foreach (var g in source)
            {
                // Titles that normalise to an empty key are not added, so they can never match
                // anything.
                string key = PulseTitleKey.Normalize(g?.Name);
                if (key.Length > 0) keys.Add(key);
            }
        }
        Add(library);
        Add(history);
        return keys;
    }

    private static PulseHeroStory Hero(PulseWireStory s, HashSet<string> owned)
    {
        // The hero is marked as in the library when any of its game tags equals a normalised owned
        // title exactly. Tags are therefore assumed to already be in normalised form.
        bool inLibrary = s.GameTags != null && s.GameTags.Any(owned.Contains);
        string id = s.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var hero = new PulseHeroStory
        {
            Id = id,
            Title = s.Title ?? string.Empty,
            Standfirst = s.Summary ?? string.Empty,
            ImagePath = s.ImageUrl ?? string.Empty,
            ArtTitle = FirstTagOrTitle(s),
            ArtIndex = PulseArtPalette.IndexForTitle(FirstTagOrTitle(s)),
            LeadChipLabel = Tr("Lead story"),
            SecondChipLabel = CategoryLabel(s.Category),
            IsInYourLibrary = inLibrary,
            BylineInitials = Initials(s.SourceName),
            BylineName = s.SourceName ?? string.Empty,
            AgeText = Age(s.PublishedUtc),
            ReadTimeText = PulseReadTimeFormatter.FormatWireStory(s.ReadMinutes, s.Title, s.Summary),
            Link = s.Link ?? string.Empty,
        };
        // Raw tokens are carried so a language switch re-resolves the reward / chip,
        // and the row is marked live so it re-renders on the same switch too.
        string rewardText = PulseReadRewardCalculator.ChipText(id);
        // An empty reward text leaves the chip empty instead of showing a lone star.
        hero.RewardChipText = rewardText.Length == 0 ? string.Empty : "★ " + rewardText;
        hero.RewardPaysCr = PulseReadRewardCalculator.PaysCr(id);
        hero.HasLiveLocalizedText = true;
        hero.LeadChipToken = "Lead story";
        hero.CategoryToken = RawCategoryToken(s.Category);
        hero.RawReadMinutes = s.ReadMinutes;
        hero.PublishedUtc = s.PublishedUtc;
        return hero;
    }

    /// <summary>
    /// Orders stories so every outlet is shown once before any outlet repeats.
    /// Each outlet gets its own round-robin lane.
    /// </summary>
    private static IEnumerable<PulseWireStory> OneEachOutletFirst(List<PulseWireStory> source)
    {
        var queues = source
            .Where(s => s != null)
            .GroupBy(
                s => string.IsNullOrWhiteSpace(s.SourceName) ? string.Empty : s.SourceName.Trim(),
                StringComparer.OrdinalIgnoreCase)
            .Select(g => new Queue<PulseWireStory>(g))
            .ToList();

        // Each pass takes one story from every outlet still holding stories, then drops the empty
        // queues. Outlets appear in the order of their first story, and stories from one outlet
        // keep their feed order.
        while (queues.Count > 0)
        {
            for (int i = 0; i < queues.Count; i++)
                yield return queues[i].Dequeue();

            queues.RemoveAll(q => q.Count == 0);
        }
    }

    /// <summary>
    /// Every story that may appear on the Top stories rail, one row per story, fed from the
    /// Top stories first then filled from Latest. Kept wider than the visible slots so the
    /// rail has variety and the per-source pass still has room to work.
    /// </summary>
    private static List<PulseWireStory> TopStoryPool(
        List<PulseWireStory> top, List<PulseWireStory> latest)
    {
        var pool  = new List<PulseWireStory>();
        var seen  = new HashSet<long>();
        void Add(List<PulseWireStory> source)
        {
            if (source == null) return;
            foreach (var s in source)
            {
                if (s == null) continue;
                // The first occurrence wins, so a story in both lists keeps its Top position.
                if (!seen.Add(s.Id)) continue;   // one story can appear on both rails
                pool.Add(s);
            }
        }
        Add(top);
        Add(latest);
        return pool;
    }

    /// <summary>The Top stories rail: top news plus latest stories, one per outlet first.</summary>
    private static IReadOnlyList<PulseTopStory> TopStories(
        List<PulseWireStory> source, List<PulseWireStory> latest, int rotationOffset)
    {
        var result = new List<PulseTopStory>();
        var pool = TopStoryPool(source, latest);
        if (pool.Count == 0) return result;

        var ordered = OneEachOutletFirst(pool).ToList();

        if (ordered.Count == 0) return result;

        // Show at most TopStoryCount stories; when the pool holds more, rotate through it per
        // visit so stories that did not fit this time come up on a later visit.
        int take = Math.Min(TopStoryCount, ordered.Count);
        // The rotation applies only when the pool holds more than TopStoryCount stories. The
        // double modulo keeps a negative offset in range. Example: 20 ordered stories with
        // rotationOffset -3 start at index 17 and wrap, showing 17, 18, 19, 0, ... for 12 stories.
        int offset = ordered.Count > TopStoryCount
            ? (rotationOffset % ordered.Count + ordered.Count) % ordered.Count
            : 0;

        for (int i = 0; i < take; i++)
        {
            var s = ordered[(offset + i) % ordered.Count];
            string id = s.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            result.Add(new PulseTopStory
            {
                Id = id,
                Rank = i + 1,
                Title = s.Title ?? string.Empty,
                PlatformToken = string.Empty,
                PlatformDisplay = s.SourceName ?? string.Empty,
                AgeText = Age(s.PublishedUtc),
                ReadTimeText = PulseReadTimeFormatter.FormatWireStory(s.ReadMinutes, s.Title, s.Summary),
                RewardChipText = PulseReadRewardCalculator.ChipText(id),
                RewardPaysCr = PulseReadRewardCalculator.PaysCr(id),
                Link = s.Link ?? string.Empty,
            });
        }
        return result;
    }

    /// <summary>Wire stories to cards, for the All news page (same badge rules as the desktop rail).</summary>
    public static IReadOnlyList<PulseStoryCard> Cards(IEnumerable<PulseWireStory> stories)
    {
        var list = new List<PulseStoryCard>();
        if (stories == null) return list;
        foreach (var s in stories) if (s != null) list.Add(Card(s));
        return list;
    }

    private static PulseStoryCard Card(PulseWireStory s)
    {
        var (kind, badge) = Badge(s);
        string primaryTag = FirstTagOrTitle(s);
        string id = s.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return new PulseStoryCard
        {
            Id = id,
            Title = s.Title ?? string.Empty,
            Dek = s.Summary ?? string.Empty,
            ImagePath = s.ImageUrl ?? string.Empty,
            ArtTitle = primaryTag,
            ArtIndex = PulseArtPalette.IndexForTitle(primaryTag),
            CategoryLabel = CategoryLabel(s.Category),
            CategoryTone = CategoryTone(s.Category),
            FooterText = Age(s.PublishedUtc),
            SourceName = s.SourceName ?? string.Empty,
            Kind = kind,
            BadgeText = badge,
            RewardChipText = PulseReadRewardCalculator.ChipText(id),
            RewardPaysCr = PulseReadRewardCalculator.PaysCr(id),
            Link = s.Link ?? string.Empty,
            HasLiveLocalizedText = true,
            CategoryToken = RawCategoryToken(s.Category),
            RawReadMinutes = s.ReadMinutes,
            PublishedUtc = s.PublishedUtc,
        };
    }

    /// <summary>Review/Price drop badges win over the computed read time so those cards stand out.</summary>
    private static (PulseStoryCardKind kind, string badge) Badge(PulseWireStory s)
    {
        // Review and deal categories replace the read-time badge with a label.
        if (string.Equals(s.Category, "review", StringComparison.OrdinalIgnoreCase))
            return (PulseStoryCardKind.Review, Tr("Review"));
        if (string.Equals(s.Category, "deal", StringComparison.OrdinalIgnoreCase))
            return (PulseStoryCardKind.PriceDrop, Tr("Deal"));
        return (PulseStoryCardKind.Story, PulseReadTimeFormatter.FormatWireStory(s.ReadMinutes, s.Title, s.Summary));
    }

    private static string CategoryLabel(string category) =>
        // The mapped category token, localised.
        Tr(RawCategoryToken(category));

    /// <summary>Maps a wire category to its display token; anything unknown is News.</summary>
    internal static string RawCategoryToken(string category)
    {
        // A null category counts as "news". Matching ignores case through lower-casing.
        return (category ?? "news").ToLowerInvariant() switch
        {
            "review" => "Review",
            "guide" => "Guide",
            "deal" => "Price drop",
            "free" => "Free weekend",
            "update" => "Update",
            _ => "News",
        };
    }

    private static PulseChipTone CategoryTone(string category) =>
        (category ?? "news").ToLowerInvariant() switch
        {
            "review" => PulseChipTone.Violet,
            "guide" => PulseChipTone.Blue,
            "deal" => PulseChipTone.Red,
            "free" => PulseChipTone.Green,
            "update" => PulseChipTone.Teal,
            _ => PulseChipTone.Neutral,
        };

    private static string FirstTagOrTitle(PulseWireStory s) =>
        s.GameTags != null && s.GameTags.Count > 0 && !string.IsNullOrWhiteSpace(s.GameTags[0])
            ? s.GameTags[0] : (s.Title ?? string.Empty);

    private static string Initials(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "?";
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A single word gives its first two letters and several words give the first letter of
        // each of the first two. Example: "Rock Paper Shotgun" gives "RP".
        return parts.Length == 1
            ? parts[0][..Math.Min(2, parts[0].Length)].ToUpperInvariant()
            : (parts[0][0].ToString() + parts[1][0]).ToUpperInvariant();
    }

    internal static string Age(DateTime publishedUtc)
    {
        var age = DateTime.UtcNow - publishedUtc;
        // Anything under two minutes old, including a time in the future, reads "just now".
        if (age.TotalMinutes < 2) return Tr("just now");
        if (age.TotalMinutes < 60) return string.Format(Tr("{0} minutes ago"), (int)age.TotalMinutes);
        if (age.TotalHours < 24) return string.Format(Tr("{0}h ago"), (int)age.TotalHours);
        // This rounds up to at least 1d, so a time just past 24 hours does not read "0d ago".
        return string.Format(Tr("{0}d ago"), Math.Max(1, (int)age.TotalDays));
    }

    /// <summary>
    /// The chyron reads the same feed the front page reads, so a desk headline reaches both at
    /// once. The wire's own ticker items come first; Hero, then Top stories, then Latest add
    /// whatever they do not already hold.
    /// </summary>
    private static List<PulseTickerItem> Ticker(PulseFeedSnapshot feed)
    {
        var items = new List<PulseTickerItem>(feed.Ticker ?? new List<PulseTickerItem>());

        // Ticker items may lack a link or source; Hero, Top stories and Latest supply them by id.
        // Index first, dedupe second: Hero and Top routinely share a story.
        var linkById   = new Dictionary<long, string>();
        var sourceById = new Dictionary<long, string>();
        void Want(PulseWireStory s)
        {
            if (s == null) return;
            if (!string.IsNullOrWhiteSpace(s.SourceName)) sourceById[s.Id] = s.SourceName;
            if (string.IsNullOrWhiteSpace(s.Link))        return;
            linkById[s.Id] = s.Link;
        }
        Want(feed.Hero);
        foreach (var s in feed.Top    ?? new List<PulseWireStory>()) Want(s);
        foreach (var s in feed.Latest ?? new List<PulseWireStory>()) Want(s);

        var seen = new HashSet<long>();
        // Ids of the wire's own ticker items are seeded first, so a feed story with the same id is
        // never added again.
        foreach (var t in items) seen.Add(t.Id);
        void AddStory(PulseWireStory s)
        {
            if (s == null) return;
            // Stories without a title are skipped, because a ticker line needs a headline.
            if (string.IsNullOrWhiteSpace(s.Title)) return;
            if (!seen.Add(s.Id)) return;   // one story can appear on two rails
            items.Add(new PulseTickerItem
            {
                Id = s.Id, Title = s.Title,
                GameTags = s.GameTags ?? new List<string>(),
                Link = s.Link ?? string.Empty,
                SourceName = s.SourceName ?? string.Empty,
            });
        }
        AddStory(feed.Hero);
        foreach (var s in feed.Top ?? new List<PulseWireStory>()) AddStory(s);
        foreach (var s in feed.Latest ?? new List<PulseWireStory>()) AddStory(s);

        // This returns a fresh empty list, so the caller never shares the list built here.
        if (items.Count == 0) return new List<PulseTickerItem>();
        foreach (var t in items)
        {
            if (string.IsNullOrWhiteSpace(t.Link) && linkById.TryGetValue(t.Id, out var url)) t.Link = url;
            if (string.IsNullOrWhiteSpace(t.SourceName) && sourceById.TryGetValue(t.Id, out var src)) t.SourceName = src;
            SplitHeadline(t);
        }

        return InterleaveBySource(items);
    }

    /// <summary>
    /// Round-robins ticker items by <see cref="PulseTickerItem.SourceName"/> so the line does not
    /// show three or four headlines from the same outlet back to back while other outlets sit
    /// mid-queue. Single-outlet feeds keep their original order (nothing to interleave).
    /// </summary>
    private static List<PulseTickerItem> InterleaveBySource(List<PulseTickerItem> items)
    {
        // Fewer than three items can never show a back-to-back run worth breaking up, so they are
        // returned as they are.
        if (items == null || items.Count < 3) return items ?? new List<PulseTickerItem>();

        var outletOrder = new List<string>();
        var queues = new Dictionary<string, Queue<PulseTickerItem>>(StringComparer.OrdinalIgnoreCase);

        foreach (var t in items)
        {
            // Null items are left out of the queues. When two or more outlets are present, they
            // are left out of the result too.
            if (t == null) continue;
            string key = (t.SourceName ?? string.Empty).Trim();
            if (!queues.TryGetValue(key, out var q))
            {
                q = new Queue<PulseTickerItem>();
                queues[key] = q;
                outletOrder.Add(key);
            }
            q.Enqueue(t);
        }

        // One outlet: nothing to interleave, keep the wire order.
        if (outletOrder.Count < 2) return items;

        var interleaved = new List<PulseTickerItem>(items.Count);
        while (true)
        {
            bool any = false;
            foreach (string key in outletOrder)
            {
                var q = queues[key];
                if (q.Count == 0) continue;
                interleaved.Add(q.Dequeue());
                any = true;
            }
            // The loop stops on the first pass that takes nothing, meaning every queue is empty.
            // Each item is emitted exactly once.
            if (!any) break;
        }
        return interleaved;
    }

    /// <summary>
    /// The items already shown, followed by headlines for the stories they do not yet hold,
    /// so the top-up does not repeat what the first strip already shows.
    /// </summary>
    public static List<PulseTickerItem> MoreTickerItems(
        IReadOnlyList<PulseWireStory> stories, IReadOnlyList<PulseTickerItem> already)
    {
        var items = new List<PulseTickerItem>();
        var seen  = new HashSet<long>();

        if (already != null)
            foreach (var t in already)
            {
                if (t == null) continue;
                items.Add(t);
                seen.Add(t.Id);
            }

        // One item per story, exactly as Ticker builds them, collected as one block so the outlets
        // can be interleaved.
        var fresh = new List<PulseTickerItem>();
        if (stories != null)
            foreach (var s in stories)
            {
                if (s == null || string.IsNullOrWhiteSpace(s.Title)) continue;
                // This also catches a duplicate id within stories itself, not just ids already
                // shown.
                if (!seen.Add(s.Id)) continue;
                var t = new PulseTickerItem
                {
                    Id = s.Id, Title = s.Title,
                    GameTags = s.GameTags ?? new List<string>(),
                    Link = s.Link ?? string.Empty,
                    SourceName = s.SourceName ?? string.Empty,
                };
                SplitHeadline(t);
                fresh.Add(t);
            }

        // Only the new items are interleaved. Items already shown keep their position, so the
        // strip never reorders what was on screen.
        items.AddRange(InterleaveBySource(fresh));
        return items;
    }

    /// <summary>
    /// Finds the headline's game so the chyron can set it apart from the rest of the line.
    /// The tags are already per headline, so there is nothing to guess at. Leaves Subject
    /// empty whenever the title does not open with a tagged game, which keeps the
    /// single-colour line.
    /// </summary>
    private static void SplitHeadline(PulseTickerItem t)
    {
        // The longest tag that matches a prefix of the title wins.
        string title = (t.Title ?? string.Empty).Trim();
        // Subject and Rest are reset before any early return. A reused item then never keeps a
        // split from an earlier title.
        t.Subject = string.Empty;
        t.Rest = title;
        if (title.Length == 0) return;

        // Every tag is tried and the longest match wins. A tag for a sequel can then beat the
        // shorter base title when both are tagged.
        int len = 0;
        foreach (var tag in t.GameTags ?? new List<string>())
        {
            if (string.IsNullOrWhiteSpace(tag)) continue;
            int match = PrefixLength(title, tag);
            if (match > len) len = match;
        }
        if (len <= 0) return;

        t.Subject = title.Substring(0, len);
        // "Grand Theft Auto V: …" reads as one phrase, so the colon and the dash are dropped
        // rather than starting the verdict half with a stray piece of punctuation.
        string rest = title.Substring(len);
        // Any leftover separator is stripped from the front of the rest. For "Grand Theft Auto V:
        // review", Rest becomes "review" and not ": review".
        t.Rest = rest.TrimStart(' ', ':', '-', '–', '—').TrimStart();
    }

    /// <summary>
    /// Length of the headline prefix that <paramref name="tag"/> matches, comparing letters and
    /// digits only and ignoring case, so "Slay The Spire 2 - a deckbuilder" still matches the
    /// tag "Slay the Spire 2" and "Assassin's Creed Valhalla starts free" matches
    /// "Assassin's Creed Valhalla"; 0 when it does not. Doing it character by character is what
    /// stops "Part 1" matching inside "Part 11". Punctuation in the title is skipped since the
    /// tags drop it too.
    /// </summary>
    private static int PrefixLength(string title, string tag)
    {
        // Walks tag and title together, skipping non-letters and non-digits on either side. A
        // letter or digit mismatch returns 0 at once. Example: title "Slay The Spire 2 - a
        // deckbuilder" and tag "Slay the Spire 2" stop with ti at 16, just after the "2".
        int ti = 0, gi = 0;
        while (gi < tag.Length && ti < title.Length)
        {
            char g = tag[gi];
            if (!char.IsLetterOrDigit(g)) { gi++; continue; }

            char c = title[ti];
            if (!char.IsLetterOrDigit(c)) { ti++; continue; }

            if (char.ToLowerInvariant(c) != char.ToLowerInvariant(g)) return 0;
            ti++; gi++;
        }
        while (gi < tag.Length && !char.IsLetterOrDigit(tag[gi])) gi++;      // trailing punctuation
        // The title ran out before the tag did, so the tag is longer than the headline and cannot
        // be its prefix.
        if (gi < tag.Length) return 0;                       // tag not exhausted, no match
        // The title must not carry on with a letter or digit at the cut point. For tag "Part 1"
        // against "Part 11", ti stops before the second "1", so the result is 0.
        if (ti < title.Length && char.IsLetterOrDigit(title[ti])) return 0;  // "Part 1" vs "Part 11"
        // The result is measured in title characters, including any punctuation skipped inside the
        // match. SplitHeadline uses it directly as a Substring length.
        return ti;
    }
}
