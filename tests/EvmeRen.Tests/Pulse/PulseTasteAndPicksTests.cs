using EvmeRen.Models.Pulse;
using EvmeRen.Services.Pulse;
using Xunit;

namespace EvmeRen.Tests.Pulse;

public class PulseTasteAndPicksTests
{
    private static PulseTasteProfile Profile(int games = 12) => new()
    {
        TotalGames = games,
        TopGenres = { new GenreWeight { Genre = "Roguelike", Weight = 1.0 }, new GenreWeight { Genre = "RPG", Weight = 0.5 } },
        TopDevelopers = { "Supergiant Games" },
    };

    private static PulseRecommendationService.Candidate Candidate(string title, string? maker = null, string? genre = null,
        int savings = 0, bool free = false, bool owned = false, string url = "https://store.example/")
        => new()
        {
            Title = title,
            Makers = maker == null ? new() : new() { maker },
            Genres = genre == null ? new() : new() { genre },
            SavingsPercent = savings,
            IsFree = free,
            IsOwned = owned,
            Url = url,
            PriceCents = free ? 0 : 1999,
        };

    [Fact]
    public void Picks_rank_by_taste_and_skip_owned_excluded_and_linkless_games()
    {
        var candidates = new[]
        {
            Candidate("Pyre", maker: "Supergiant Games"),                 // 60
            Candidate("Dead Cells", genre: "roguelike", savings: 75),     // 50 + 15
            Candidate("Free Thing", free: true),                          // 40, no taste match
            Candidate("Owned Game", maker: "Supergiant Games", owned: true),
            Candidate("Celeste", genre: "RPG"),
            Candidate("No Link", genre: "RPG", url: ""),
        };
        var excluded = new HashSet<string> { "celeste" };

        var picks = new PulseRecommendationService().Build(candidates, Profile(), excluded);
        Assert.Equal(new[] { "Dead Cells", "Pyre", "Free Thing" }, picks.Select(p => p.Title));
        Assert.True(picks[1].MatchedMaker);
        Assert.Contains("Supergiant Games", picks[1].Reason);
        Assert.Contains("Roguelike", picks[0].Reason);

        var tasteOnly = new PulseRecommendationService().Build(candidates, Profile(), excluded, requireTasteMatch: true);
        Assert.DoesNotContain(tasteOnly, p => p.Title == "Free Thing");
    }

    [Fact]
    public void A_thin_profile_personalizes_nothing()
    {
        Assert.False(Profile(games: PulseTasteProfile.MinGamesToPersonalize - 1).HasEnoughToPersonalize);
        Assert.False(new PulseTasteProfile { TotalGames = 50 }.HasEnoughToPersonalize);
        Assert.True(Profile().HasEnoughToPersonalize);
        Assert.Empty(new PulseRecommendationService().Build(new[] { Candidate("Pyre", maker: "Supergiant Games") },
            Profile(games: 2), new HashSet<string>()));
    }

    [Fact]
    public void Similar_games_score_a_shared_maker_over_shared_genres()
    {
        var seed = new PulseSimilarGamesService.SeedGame
        {
            Title = "Hades",
            Genres = { "Roguelike", "Action" },
            Makers = { "Supergiant Games" },
        };
        var candidates = new[]
        {
            Candidate("Pyre", maker: "Supergiant Games", genre: "RPG"),
            Candidate("Dead Cells", genre: "roguelike"),
            Candidate("Bastion", maker: "supergiant games", genre: "Action"),
            Candidate("FIFA", genre: "Sports"),
            Candidate("Hades", maker: "Supergiant Games", genre: "Action"),
            Candidate("Transistor", maker: "Supergiant Games", owned: true),
        };

        var result = new PulseSimilarGamesService().Build(seed, candidates, new HashSet<string>());

        Assert.Same(seed, result.Seed);
        Assert.Equal(new[] { "Bastion", "Pyre", "Dead Cells" }, result.Items.Select(i => i.Title));
        Assert.True(result.Items[0].MatchedMaker);
        Assert.False(result.Items[2].MatchedMaker);
        Assert.Contains("Hades", result.Items[2].Reason);

        var none = new PulseSimilarGamesService().Build(seed, new[] { Candidate("FIFA", genre: "Sports") }, new HashSet<string>());
        Assert.Null(none.Seed);
        Assert.Empty(none.Items);
    }

    [Theory]
    [InlineData(4, "b", "c", "a")]
    [InlineData(-1, "c", "a", "b")]
    [InlineData(int.MinValue, "b", "c", "a")]
    public void Seed_order_rotates_by_the_visit(int visit, string first, string second, string third)
    {
        var pool = new[] { "a", "b", "c" }.Select(t => new PulseSimilarGamesService.SeedGame { Title = t }).ToList();
        Assert.Equal(new[] { first, second, third }, PulseSimilarGamesService.PickSeedOrder(pool, visit).Select(s => s.Title));
    }
}
