using EvmeRen.Models;
using EvmeRen.Models.Pulse;
using EvmeRen.Services.Data;
using EvmeRen.Services.Pulse;
using EvmeRen.Services.Security;
using EvmeRen.Services.Server;
using EvmeRen.Tests.Services;
using Xunit;

namespace EvmeRen.Tests.Pulse;

/// <summary>What Pulse keeps in the data folder: the last feed and the taste profile.</summary>
[Collection(DataFolderCollection.Name)]
public class PulseStoreTests
{
    [Fact]
    public async Task A_cold_start_shows_the_saved_feed_and_keeps_it_while_the_server_cannot_answer()
    {
        using var data = new TempDataFolder();
        var cache = data.DataPath("WP2FD.sysdat");
        File.WriteAllText(cache, EncryptionService.EncryptString(PulseTestData.Read("feed.json")));
        var client = new PulseFeedClient(null!);
        int changes = 0;
        client.SnapshotChanged += (_, _) => changes++;

        // No sign-in: the refresh after the warm-up fails and the saved copy stays.
        await client.WarmAsync();

        Assert.Equal(1, changes);
        Assert.Same(client, PulseFeedClient.Current);
        Assert.True(client.IsShowingSavedCopy);
        Assert.Equal(499, client.Snapshot!.Deals[0].SalePriceCents);
        Assert.Equal(File.GetLastWriteTimeUtc(cache), client.Snapshot.ReceivedUtc);

        // A saved body the server did not mark ok is no feed.
        File.WriteAllText(cache, EncryptionService.EncryptString("{\"ok\":false,\"latest\":[]}"));
        var second = new PulseFeedClient(null!);
        await second.WarmAsync();
        Assert.Null(second.Snapshot);
        Assert.False(second.IsShowingSavedCopy);
    }

    [Fact]
    public async Task A_wishlist_file_that_cannot_be_read_is_left_in_place_by_the_next_add()
    {
        using var data = new TempDataFolder();
        string path = data.DataPath("WL3QZ.sysdat");
        // A damaged file: only the first half of it is left, so it no longer decrypts.
        string whole = EncryptionService.EncryptString("[{\"Title\":\"Hades II\"},{\"Title\":\"Hollow Knight\"}]");
        string torn = whole.Substring(0, whole.Length / 2);
        File.WriteAllText(path, torn);

        await new WishlistService().AddAsync(new WishlistGame { Title = "Celeste" });

        Assert.Equal(torn, File.ReadAllText(path));
    }

    private static GameData Game(string name, string genre, string developer = "") => new() { Name = name, Genre = genre, Developer = developer };

    [Fact]
    public void The_taste_profile_is_built_from_library_and_history_and_kept_with_the_dismissed_titles()
    {
        using var data = new TempDataFolder();
        var library = new[]
        {
            Game("Hades", "Roguelike, Action", "Supergiant Games"),
            Game("Dead Cells", "Roguelike, Action", "Motion Twin"),
            Game("Spelunky", "Roguelike"),
        };
        // A history title already in the library counts once.
        var history = new[] { Game("HADES", "Action"), Game("Pyre", "RPG", "Supergiant Games") };

        var store = new PulseTasteProfileStore();
        var built = store.Refresh(library, history);
        store.Dismiss("celeste");

        Assert.Equal(4, built.TotalGames);
        Assert.Equal(new[] { "Roguelike", "Action", "RPG" }, built.TopGenres.Select(g => g.Genre));
        Assert.Equal((1.0, 0.5), (built.TopGenres[0].Weight, built.TopGenres[1].Weight));
        Assert.Equal("Supergiant Games", built.TopDevelopers[0]);

        var restarted = new PulseTasteProfileStore();
        Assert.Equal(4, restarted.Profile.TotalGames);
        Assert.True(restarted.IsDismissed("celeste"));
        Assert.False(restarted.IsDismissed("hades"));
        // An empty library never wipes a profile that has games, even on a forced rebuild.
        Assert.Equal(4, restarted.Refresh(Array.Empty<GameData>(), null, force: true).TotalGames);
    }

    [Fact]
    public void A_savings_ledger_that_cannot_be_read_is_not_written_over_by_the_next_saving()
    {
        using var data = new TempDataFolder();
        var file = data.DataPath("WS5VG.sysdat");
        File.WriteAllText(file, "not a ledger");

        new PulseSavingsLedger().Record("Hades", 1500, "Steam");

        Assert.Equal("not a ledger", File.ReadAllText(file));
    }
}

public class PulseLocalSearchTests
{
    [Fact]
    public void Search_lists_library_over_history_once_each_with_prefix_matches_first()
    {
        var library = new[]
        {
            new GameData { ID = "1", Name = "Into the Dark" },
            new GameData { ID = "2", Name = "Dark Souls", Genre = "RPG" },
            new GameData { ID = "3", Name = "Portal" },
        };
        var history = new[]
        {
            new GameData { ID = "2", Name = "Dark Souls" },
            new GameData { Name = "Darkest Dungeon" },
            new GameData { Name = "darkest dungeon" },
        };

        var hits = new PulseLocalSearchService().Search("  DARK ", library, history, Array.Empty<EvmeRen.Models.Retro.RetroGame>());

        Assert.Equal(new[] { "Dark Souls", "Darkest Dungeon", "Into the Dark" }, hits.Select(h => h.Title));
        Assert.Equal(new[] { PulseOwnership.Owned, PulseOwnership.InHistory, PulseOwnership.Owned }, hits.Select(h => h.Ownership));
        Assert.Equal(("D", "PC", "RPG"), (hits[0].InitialLetter, hits[0].SubLabel, hits[0].Genre));
        Assert.Empty(new PulseLocalSearchService().Search("   ", library, history, Array.Empty<EvmeRen.Models.Retro.RetroGame>()));
    }
}
