using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Services.Completion;
using Xunit;

namespace EvmeRen.Tests.Completion;

/// <summary>
/// The Completed page's stats tab and recap: sums, per-system breakdown and the year recap over a
/// small completions file.
/// </summary>
public class CompletionStatsTests
{
    internal static List<CompletedGame> LoadGames([CallerFilePath] string here = "")
        => JsonSerializer.Deserialize<List<CompletedGame>>(
            File.ReadAllText(Path.Combine(Path.GetDirectoryName(here)!, "completed-games.json")))!;

    [Fact]
    public void The_stats_tab_sums_the_completions_and_breaks_them_down_per_system()
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        var stats = new CompletedStatsService().ComputeGlobal(LoadGames());

        Assert.Equal(4, stats.TotalGamesCompleted);
        Assert.Equal(205.50m, stats.TotalGameValue);
        Assert.Equal(5, stats.TotalTimesCompleted);
        Assert.Equal(2, stats.TotalHundredPercent);
        // Years late only count where the release date is known: 28 + 29 + 0.
        Assert.Equal(57, stats.TotalYearsLate);
        // One of the three dated games was finished in its release year.
        Assert.Equal(1, stats.TotalBeatInFirstYear);
        Assert.Equal("33.3%", stats.FirstYearFinishingPercentage);
        Assert.Equal("25.0%", stats.AverageCheatingPercentage);
        Assert.Equal(1, stats.TotalEmulatedGames);
        // Save states only count among Retro-tagged games: 1 of 2.
        Assert.Equal("50.0%", stats.AverageSaveStatesPercentage);

        // "SNES" and "snes" are one system; the larger group comes first.
        Assert.Equal(2, stats.PerSystemBreakdown.Count);
        var snes = stats.PerSystemBreakdown[0];
        Assert.Equal("SNES", snes.System, ignoreCase: true);
        Assert.Equal(2, snes.GamesCompleted);
        Assert.True(snes.IsRetro);
        Assert.Equal(90m, snes.TotalLooseValue);
        Assert.Equal(150m, snes.TotalCiBValue);
        var pc = stats.PerSystemBreakdown[1];
        Assert.False(pc.IsRetro);
        // Genre mode ignores case ("RPG" / "rpg" tie with "Action" at one each on PC).
        Assert.Equal("Action", pc.PreferredGenre);
    }

    [Fact]
    public void No_completions_give_empty_stats_and_an_unknown_system_reports_no_totals()
    {
        var service = new CompletedStatsService();
        var empty = service.ComputeGlobal(Array.Empty<CompletedGame>());
        Assert.Equal(0, empty.TotalGamesCompleted);
        Assert.Empty(empty.PerSystemBreakdown);

        var none = service.ComputeForSystem("Dreamcast", LoadGames());
        Assert.Equal(0, none.GamesCompleted);
        Assert.True(none.IsRetro);
    }

    [Fact]
    public void The_recap_covers_one_calendar_year_and_an_empty_year_has_no_data()
    {
        var games = LoadGames();
        Assert.Equal(new List<int> { 2023, 2020 }, CompletionRecapBuilder.AvailableYears(games));

        var recap = CompletionRecapBuilder.Build(2023, games);
        Assert.True(recap.HasData);
        Assert.Equal(3, recap.GamesFinished);
        Assert.Equal(2, recap.BusiestMonthCount);
        Assert.Equal("Chrono Trigger", recap.FirstGameTitle);
        Assert.Equal("Untitled Demo", recap.LastGameTitle);

        var quiet = CompletionRecapBuilder.Build(2021, games);
        Assert.False(quiet.HasData);
        Assert.Equal(2021, quiet.Year);
    }
}
