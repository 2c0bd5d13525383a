using EvmeRen.Models;
using EvmeRen.Services.Career;
using EvmeRen.Services.Security;
using EvmeRen.Services.Server;
using EvmeRen.Tests.Services;
using Xunit;

namespace EvmeRen.Tests.Completion;

/// <summary>The journal's sealed file, given its sealed-file service as App does.</summary>
[Collection(DataFolderCollection.Name)]
public class JournalStoreTests
{
    private static ServerSealedFile SealedFor(long userId)
    {
        var auth = new ServerAuthBridge();
        auth.SetTokens("access", "refresh");
        var cache = new L6DB2Cache();
        cache.Update(new L6DB2Cache.Snapshot { UserId = userId, Username = "u" + userId, OwnedKeys = Array.Empty<string>() });
        return new ServerSealedFile(new VaultKeyService(auth, cache));
    }

    [WindowsFact] // the journal and its server sync name App.Services (a WPF class) beside the service handed in
    public async Task Entries_survive_a_restart_with_the_legacy_brand_renamed_and_another_account_finds_it_locked()
    {
        using var data = new TempDataFolder();
        var journal = new JournalService(SealedFor(42));

        // No file and no server copy: a new journal starts with the welcome entry.
        var fresh = await journal.LoadAsync();
        Assert.False(journal.IsLocked);
        Assert.Equal(JournalService.WelcomeEntryId, Assert.Single(fresh.Entries).Id);

        fresh.Entries.Insert(0, new JournalEntry { GameName = "Outer Wilds", Title = "Supernova", Author = "SAVESLOT", Rating = 4, IsFavorite = true });
        await journal.SaveAsync(fresh);

        var restarted = new JournalService(SealedFor(42));
        var back = (await restarted.LoadAsync()).Entries;
        Assert.Equal(new[] { "Outer Wilds", "EvmeRen" }, back.Select(e => e.GameName));
        Assert.Equal(("Supernova", "EVMEREN", 4), (back[0].Title, back[0].Author, back[0].Rating));
        Assert.Equal(2, (await restarted.GetFavoritesAsync()).Count);

        // Another account's key can't open the file: locked and empty, and the file is left as it was.
        var other = new JournalService(SealedFor(7));
        Assert.Empty((await other.LoadAsync()).Entries);
        Assert.True(other.IsLocked);
        Assert.Equal(2, (await new JournalService(SealedFor(42)).LoadAsync()).Entries.Count);
    }
}
