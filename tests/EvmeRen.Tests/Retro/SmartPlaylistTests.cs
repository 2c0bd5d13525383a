using EvmeRen.Models.Retro;
using EvmeRen.Services.Retro;
using Xunit;

namespace EvmeRen.Tests.Retro;

/// <summary>Smart playlists: their members are the library games their stored rules match.</summary>
public class SmartPlaylistTests
{
    private static readonly RetroGame Zelda = new() { Title = "Zelda", PlatformId = "snes", Genres = { "Adventure" }, PersonalRating = 5, IsFavorite = true, ReleaseDate = "1991-11-21" };
    private static readonly RetroGame Metroid = new() { Title = "Metroid", PlatformId = "nes", Genres = { "Action", "Adventure" }, PersonalRating = 3, LastPlayed = DateTime.UtcNow.AddDays(-2), ReleaseDate = "1986-08-06" };
    private static readonly RetroGame Tetris = new() { Title = "Tetris", PlatformId = "gb", Genres = { "Puzzle" }, PersonalRating = 0, LastPlayed = DateTime.UtcNow.AddDays(-90) };

    private static readonly SmartPlaylistEngine Engine = new(RetroTestLibrary.Create(Zelda, Metroid, Tetris).Service);

    private static RetroPlaylist Smart(bool matchAll, params SmartPlaylistRule[] rules)
        => new() { Name = "Smart", IsSmart = true, SmartQuery = SmartPlaylistEngine.SerializeRules(rules.ToList(), matchAll) };

    private static SmartPlaylistRule Rule(SmartPlaylistField field, SmartPlaylistOperator op, string value = "")
        => new() { Field = field, Operator = op, Value = value };

    private static string[] Titles(RetroPlaylist p) => Engine.Evaluate(p).Select(g => g.Title).ToArray();

    [Fact]
    public void ASmartPlaylist_HoldsTheGamesItsRulesMatch()
    {
        var adventure = Smart(true, Rule(SmartPlaylistField.Genre, SmartPlaylistOperator.Equals, "adventure"));
        Assert.Equal(new[] { "Zelda", "Metroid" }, Titles(adventure));
        Assert.Equal(2, Engine.EvaluateCount(adventure));
    }

    [Fact]
    public void MatchAll_NeedsEveryRule_MatchAny_NeedsOne()
    {
        var rules = new[]
        {
            Rule(SmartPlaylistField.Genre, SmartPlaylistOperator.Contains, "advent"),
            Rule(SmartPlaylistField.Rating, SmartPlaylistOperator.GreaterThan, "4"),
        };
        Assert.Equal(new[] { "Zelda" }, Titles(Smart(true, rules)));
        Assert.Equal(new[] { "Zelda", "Metroid" }, Titles(Smart(false, rules)));
    }

    [Fact]
    public void DateRules_RecentlyPlayedAndYearRange()
    {
        Assert.Equal(new[] { "Metroid" }, Titles(Smart(true, Rule(SmartPlaylistField.RecentlyPlayed, SmartPlaylistOperator.InLastDays, "30"))));
        Assert.Equal(new[] { "Zelda" }, Titles(Smart(true, Rule(SmartPlaylistField.RecentlyPlayed, SmartPlaylistOperator.IsFalse))));
        // A game without a release date never matches a year rule.
        Assert.Equal(new[] { "Zelda" }, Titles(Smart(true, Rule(SmartPlaylistField.YearRange, SmartPlaylistOperator.GreaterThan, "1990"))));
    }

    [Fact]
    public void APlainPlaylist_OrABadQuery_MatchesNothing()
    {
        Assert.Empty(Titles(new RetroPlaylist { IsSmart = false, SmartQuery = Smart(true, Rule(SmartPlaylistField.Favorite, SmartPlaylistOperator.IsTrue)).SmartQuery }));
        Assert.Empty(Titles(new RetroPlaylist { IsSmart = true, SmartQuery = "{not json" }));
        Assert.Empty(Titles(Smart(true)));
        // A number rule whose value is not a number fails for every game.
        Assert.Empty(Titles(Smart(false, Rule(SmartPlaylistField.Rating, SmartPlaylistOperator.NotEquals, "five"))));
    }
}
