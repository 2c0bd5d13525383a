using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Tests.Services;
using Xunit;

namespace EvmeRen.Tests.Completion;

/// <summary>
/// Marking a library game complete: the completion the Mark Complete dialog opens with, seeded
/// from the library row, and the rules that read the row's free-text fields.
/// </summary>
public class MarkCompleteTests
{
    [WindowsFact] // the system's category is read from the retro catalog through App.Services, a WPF class
    public void A_library_game_seeds_its_completion()
    {
        var hades = new GameData
        {
            Name = "Hades", ID = "lib-42", AppId = "1145360", Platform = "Steam", Genre = "Action",
            ReleaseDate = "2020-09-17", DateCompleted = "2021-03-01", TotalAchievements = 49, UnlockedAchievements = 49,
            PersonalRating = "9,5", JournalEntriesJson = "[{\"t\":1},{\"t\":2}]", PlaytimeMinutes = 2400.4,
        };

        var done = LibraryGameToCompletedMapper.FromGameData(hades);

        Assert.Equal(("Hades", "PC", CompletionCategory.PcConsole), (done.GameTitle, done.System, done.Category));
        Assert.Equal(("lib-42", CompletionSource.Manual), (done.SourceGameId, done.Source));
        Assert.Equal((new DateTime(2020, 9, 17), new DateTime(2021, 3, 1), 1), (done.ReleaseDate, done.CompletedDate, done.YearsLate));
        Assert.True(done.HundredPercent);
        Assert.Equal(9.5, done.Rating);
        Assert.Equal((2, 2400), (done.JournalEntryCount, done.PlaytimeMinutes));
    }

    [Fact]
    public void The_release_date_is_the_library_date_else_the_first_of_january_of_a_bare_year()
    {
        static DateTime? Release(GameData g) => LibraryGameToCompletedMapper.TryResolveReleaseDate(g, out var d) ? d : null;

        Assert.Equal(new DateTime(2020, 9, 17), Release(new GameData { ReleaseDate = "2020-09-17", ReleaseYear = "2019" }));
        Assert.Equal(new DateTime(2024, 1, 1), Release(new GameData { ReleaseYear = "2024" }));
        Assert.Equal(new DateTime(1998, 1, 1), Release(new GameData { ReleaseDate = "1998" }));
        Assert.Null(Release(new GameData { ReleaseDate = "soon" }));
    }

    [Theory]
    [InlineData("8", 8.0)]
    [InlineData("12", 10.0)]   // capped at 10
    [InlineData("0", null)]
    [InlineData("", null)]
    [InlineData("great", null)]
    public void The_personal_rating_becomes_a_0_to_10_rating(string text, double? expected)
    {
        Assert.Equal(expected, LibraryGameToCompletedMapper.ParseRating(text));
    }

    [Theory]
    [InlineData("[1,2,3]", 3)]
    [InlineData("{\"a\":1}", 0)]
    [InlineData("[not json", 0)]
    [InlineData(null, 0)]
    public void Journal_entries_are_counted_from_the_library_json(string? json, int expected)
    {
        Assert.Equal(expected, LibraryGameToCompletedMapper.CountJournalEntries(json));
    }
}
