using System.Globalization;
using System.Text.Json;
using EvmeRen.Models.Pulse;
using EvmeRen.Services.Pulse;
using EvmeRen.Services.Pulse.Discovery;
using Xunit;

namespace EvmeRen.Tests.Pulse;

public class PulseDealsAndDiscoveryTests
{
    [Fact]
    public void Giveaways_keep_active_store_games_with_their_worth_and_end()
    {
        var rows = GamerPowerFreeGamesSource.Parse(PulseTestData.Read("gamerpower.json"));

        // The DLC, the expired giveaway and the console-only one are left out.
        Assert.Equal(new[] { "Control", "Portal" }, rows.Select(r => r.Title));
        var control = rows[0];
        Assert.Equal("Epic", control.Store);
        Assert.Equal("control", control.NormalizedTitle);
        Assert.Equal(2999, control.WorthCents);
        Assert.Equal(new DateTime(2025, 3, 13, 15, 59, 0, DateTimeKind.Utc), control.EndsUtc);
        Assert.Equal("Steam", rows[1].Store);
        Assert.Null(rows[1].WorthCents);
        Assert.Null(rows[1].EndsUtc);
        // Giveaway ids stay clear of the server's and the Steam rows' ids.
        Assert.True(control.Id > 4_100_000_000L);
    }

    [Fact]
    public void Store_lists_parse_once_per_game_and_only_a_full_markdown_counts_as_free()
    {
        var (pools, deadlines) = SteamStoreDiscoverySource.ParseFeatured(PulseTestData.Read("featured.json"));

        var top = pools[SteamDiscoveryPool.TopSellers];
        Assert.Equal(new[] { "1245620", "570" }, top.Select(g => g.SteamAppId));
        Assert.Equal("https://store.steampowered.com/app/570/", top[1].StorePageUrl);
        Assert.Equal("https://cdn.example/570/capsule.jpg", top[1].BestImageUrl);
        // Free to play is not a free game of the day.
        Assert.False(top[1].IsFree);
        Assert.Empty(pools[SteamDiscoveryPool.NewReleases]);

        var specials = pools[SteamDiscoveryPool.Specials];
        Assert.Equal(new[] { "Half-Life 2", "Celeste" }, specials.Select(g => g.Title));
        Assert.True(specials[0].IsFree);
        Assert.False(specials[1].IsFree);
        Assert.Equal(499, specials[1].PriceCents);
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1741881600).UtcDateTime, deadlines["220"]);
    }

    [Fact]
    public void Price_answer_maps_to_rows_cheapest_first_with_every_tie_flagged()
    {
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("en-US");
        using var doc = JsonDocument.Parse(PulseTestData.Read("prices.json"));
        var quotes = JsonSerializer.Deserialize<List<PulsePriceQuote>>(doc.RootElement.GetProperty("prices").GetRawText(), PulseTestData.ServerJson)!;

        var rows = PulsePriceTableMapper.Rows(quotes);

        Assert.Equal(new[] { "Fanatical", "GOG", "Steam" }, rows.Select(r => r.StoreName));
        Assert.Equal(new[] { true, true, false }, rows.Select(r => r.IsCheapest));
        Assert.Equal("$14.99", rows[0].PriceText);
        Assert.True(rows[1].HasWas);
        Assert.False(rows[2].HasWas);
        Assert.False(rows[0].HasLink);
        Assert.Equal(999, quotes[1].HistoricalLowCents);
    }

    [Fact]
    public void Store_record_fills_the_sheet_details_and_the_demo()
    {
        string body = PulseTestData.Read("appdetails.json");
        var data = PulseGameDetailsFetcher.AppData(body, "620")!.Value;

        var details = PulseGameDetailsFetcher.ParseDetails("620", data);
        Assert.Equal("Valve", details.Developer);
        Assert.Equal("Valve, Electronic Arts", details.Publisher);
        Assert.Equal("Action, Adventure", details.Genre);
        Assert.Equal(new DateTime(2011, 4, 18), details.ReleaseDate!.Value.Date);
        Assert.Equal("The \"Perpetual Testing Initiative\" continues.", details.Description);
        Assert.Equal("https://store.steampowered.com/app/620/", details.StoreUrl);
        Assert.Equal(323180, PulseSteamDemoLookup.DemoOf(data));

        // A record the store reports as missing gives nothing, and a missing app too.
        Assert.Null(PulseGameDetailsFetcher.AppData(body, "9999999"));
        Assert.Null(PulseGameDetailsFetcher.AppData(body, "1"));
    }

    [Fact]
    public void Game_news_comes_newest_first_without_linkless_items()
    {
        var items = PulseSteamGameNewsClient.Parse(PulseTestData.Read("steamnews.json"), max: 6);

        Assert.Equal(new[] { "a2", "a1" }, items.Select(i => i.Id));
        Assert.Equal("PC Gamer", items[0].SourceName);
        Assert.True(items[0].HasPublishDate);
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1710000000).UtcDateTime, items[0].PublishedUtc);
        Assert.Single(PulseSteamGameNewsClient.Parse(PulseTestData.Read("steamnews.json"), max: 1));
    }
}
