using EvmeRen.Models;
using EvmeRen.Models.Platform;
using EvmeRen.Services.Data;
using EvmeRen.Services.GameAdding;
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
    public void A_candidate_is_the_same_game_by_app_id_epic_pair_name_or_an_uninstalled_rows_folder()
    {
        var portal = new GameData { Name = "Portal", Platform = "Steam", AppId = "400", Status = "INSTALLED" };
        var hl2 = new GameData { Name = "Half-Life 2", Platform = "Steam", AppId = "" };
        var fortnite = new GameData { Name = "Fortnite", Platform = "Epic", AppId = "x", EpicNamespace = "ns", EpicCatalogItemId = "cat" };
        var witcher = new GameData { Name = "The Witcher 3", Platform = "Steam", AppId = "292030", Status = "NOT INSTALLED", Path = "/games/witcher3" };
        var list = new List<GameData> { portal, hl2, fortnite, witcher };

        // The plain scan and the indexed lookup of an observed collection give the same answers.
        foreach (IEnumerable<GameData> library in new IEnumerable<GameData>[] { list, new System.Collections.ObjectModel.ObservableCollection<GameData>(list) })
        {
            Assert.Same(portal, LibraryDuplicateIndex.FindSameGame(library, " steam ", "400", "Other name", null));
            Assert.Same(hl2, LibraryDuplicateIndex.FindSameGame(library, "Steam", "220", "Half-Life 2", null));
            Assert.Null(LibraryDuplicateIndex.FindSameGame(library, "Steam", "401", "Portal", null));
            Assert.Null(LibraryDuplicateIndex.FindSameGame(library, "GOG", "400", "Portal", null));
            Assert.Same(fortnite, LibraryDuplicateIndex.FindSameGame(library, "Epic", "y", "Renamed", null, null, "ns", "cat"));
            Assert.Same(witcher, LibraryDuplicateIndex.FindSameGame(library, "Steam", null, "Witcher III", "/games/witcher3/"));
            Assert.Null(LibraryDuplicateIndex.FindSameGame(library, "", "400", "Portal", null));
        }

        var index = new LibraryDuplicateIndex();
        index.Record("Steam", "400", "Portal");
        index.Record("Steam", "", "Half-Life 2");
        Assert.True(index.IsDuplicate("steam", "400", "Anything"));
        Assert.False(index.IsDuplicate("Steam", "401", "Portal"));
        Assert.True(index.IsDuplicate("Steam", "220", "Half-Life 2"));
        Assert.True(index.IsDuplicate("Steam", null, "PORTAL"));
        Assert.False(index.IsDuplicate("", "400", "Portal"));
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
