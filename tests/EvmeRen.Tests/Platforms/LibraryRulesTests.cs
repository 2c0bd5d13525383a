using EvmeRen.Models;
using EvmeRen.Models.Platform;
using EvmeRen.Services.Data;
using EvmeRen.Services.Platform;
using Xunit;

namespace EvmeRen.Tests.Platforms;

/// <summary>The rules the library rests on: which titles are games, dedupe, and the playtime ledger.</summary>
public class LibraryRulesTests
{
    [Fact]
    public void Dedupe_merges_one_game_listed_twice_on_a_store_and_keeps_different_entitlements_and_consoles_apart()
    {
        var games = new List<GameData>
        {
            new() { Name = "Portal", Platform = "Steam", AppId = "400" },
            new() { Name = "PORTAL", Platform = "Steam", AppId = "" },
            new() { Name = "Portal", Platform = "Steam", AppId = "401" },
            new() { Name = "Portal", Platform = "GOG", AppId = "1" },
            new() { Name = "Halo 3", Platform = "Xbox", AppId = "1" },
            new() { Name = "Halo 3", Platform = "Xbox", AppId = "", PlatformEdition = "Xbox 360" },
        };

        var kept = LibraryDeduplicator.DedupeSamePlatform(games, out int removed);

        Assert.Equal(1, removed);
        Assert.Equal(5, kept.Count);
        Assert.Contains(kept, g => g.Platform == "Steam" && g.AppId == "401");
        Assert.Contains(kept, g => g.PlatformEdition == "Xbox 360");
    }

    [Fact]
    public void Process_and_title_rules_keep_tools_runtimes_and_soundtracks_out_of_the_library()
    {
        Assert.True(ProcessIgnoreList.ShouldIgnore(@"C:\Games\Foo\unins000.exe"));
        Assert.True(ProcessIgnoreList.ShouldIgnore(""));
        Assert.False(ProcessIgnoreList.ShouldIgnore(@"C:\Games\Portal\portal.exe"));
        Assert.True(ProcessIgnoreList.IsNonGameUtility("431960", "Anything"));
        Assert.True(ProcessIgnoreList.IsNonGameByName("Portal 2 Soundtrack"));
        Assert.True(ProcessIgnoreList.IsNonGameByName("Proton Experimental"));
        Assert.False(ProcessIgnoreList.IsNonGameByName("Ghost of Tsushima"));
        Assert.True(ProcessIgnoreList.IsNonGameContentType(" DLC "));
        Assert.False(ProcessIgnoreList.IsNonGameContentType("game"));
    }

    [Fact]
    public void The_playtime_ledger_sums_accounts_and_a_second_copy_only_raises_figures()
    {
        var game = new GameData { Name = "Portal", Platform = "Steam" };
        Assert.True(PlaytimeAccountLedger.Apply(game, "id:a", 90));
        Assert.False(PlaytimeAccountLedger.Apply(game, "id:a", 60));
        Assert.True(PlaytimeAccountLedger.Apply(game, "id:b", 30));
        Assert.Equal(120, game.PlaytimeMinutes);
        Assert.Equal(2, PlaytimeAccountLedger.ContributingAccountCount(game));

        var copy = new GameData { Name = "Portal", Platform = "Steam", SteamAccountId = "c", PlaytimeMinutes = 15, UnlockedAchievements = 3, TotalAchievements = 10 };
        Assert.True(PlaytimeAccountLedger.MergeDuplicateAccountCopy(game, copy));
        Assert.Equal(135, game.PlaytimeMinutes);
        Assert.Equal(3, game.UnlockedAchievements);
        Assert.Equal(10, game.TotalAchievements);
        Assert.False(PlaytimeAccountLedger.MergeDuplicateAccountCopy(game, game));
    }
}
