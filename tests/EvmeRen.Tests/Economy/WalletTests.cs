using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Services.Economy;
using EvmeRen.Services.Economy.Store;
using EvmeRen.Services.Server;
using EvmeRen.Tests.Services;
using Xunit;

namespace EvmeRen.Tests.Economy;

[Collection(DataFolderCollection.Name)]
public class WalletTests
{
    [Fact]
    public async Task The_wallet_reads_the_server_balance_and_announces_each_new_one()
    {
        using var data = new TempDataFolder();
        var cache = new L6DB2Cache();
        var wallet = new WalletService(cache, new EntitlementsService(cache, new StoreItemKeyMap(), null));
        Assert.Equal(0, await wallet.GetBalance());

        var seen = new List<long>();
        wallet.CreditsAdded += (_, cr) => seen.Add(cr);
        cache.Update(new L6DB2Cache.Snapshot { UserId = 1, Username = "ada", Cr = 1200, LifetimeCrEarned = 5000, LifetimeCrSpent = 3800,
                                               EntitlementKeys = new[] { "page.journal" } }, serverAuthoritative: true);
        cache.Update(new L6DB2Cache.Snapshot { UserId = 1, Username = "ada", Cr = 950, EntitlementKeys = new[] { "page.journal" } }, serverAuthoritative: true);

        Assert.Equal(new long[] { 1200, 950 }, seen);
        var loaded = await wallet.LoadAsync();
        Assert.Equal(950, loaded.Balance);
        Assert.Equal(950, wallet.Balance);
        Assert.True(await wallet.IsFeatureUnlocked("journal_page_unlocked"));
        Assert.False(await wallet.IsFeatureUnlocked("retro_page_unlocked"));
    }

    [Fact]
    public async Task The_points_ledger_keeps_the_newest_thousand_entries_and_survives_a_restart()
    {
        using var data = new TempDataFolder();
        var ledger = new PointsHistoryService(new SecureFileService());
        var start = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // The oldest entry is added last: the cap still drops it, by timestamp.
        for (int i = 1; i <= 1000; i++)
            await ledger.AddEntryAsync(new PointsHistory { Timestamp = start.AddMinutes(i), Amount = i, Type = "Wallet", Reason = "GameLaunched" });
        await ledger.AddEntryAsync(new PointsHistory { Timestamp = start, Amount = -50, Type = "Wallet", Reason = "StorePurchase" });

        var restarted = await new PointsHistoryService(new SecureFileService()).LoadAsync();
        Assert.Equal(1000, restarted.Count);
        Assert.Equal(1000, restarted[0].Amount);           // newest first
        Assert.DoesNotContain(restarted, h => h.Amount == -50);

        await ledger.ClearHistoryAsync();
        Assert.Empty(await ledger.LoadAsync());
    }

    [Fact]
    public async Task An_altered_ledger_file_reads_as_empty_and_is_flagged()
    {
        using var data = new TempDataFolder();
        var secure = new SecureFileService();
        var ledger = new PointsHistoryService(secure);
        await ledger.AddEntryAsync(new PointsHistory { Amount = 10, Type = "Wallet" });
        var path = data.DataPath("PH7XR.sysdat");
        var bytes = File.ReadAllBytes(path);
        bytes[^1] ^= 0x5A;
        File.WriteAllBytes(path, bytes);

        Assert.Empty(await ledger.LoadAsync());
        Assert.True(secure.TamperDetected);
    }

    [Fact]
    public async Task A_ledger_file_that_cannot_be_read_for_a_moment_keeps_its_entries()
    {
        using var data = new TempDataFolder();
        var ledger = new PointsHistoryService(new SecureFileService());
        await ledger.AddEntryAsync(new PointsHistory { Amount = 10, Type = "Wallet" });
        await ledger.AddEntryAsync(new PointsHistory { Amount = 20, Type = "Wallet" });
        // Held open by another reader: the entry added meanwhile must not replace the file.
        using (File.Open(data.DataPath("PH7XR.sysdat"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            await ledger.AddEntryAsync(new PointsHistory { Amount = 30, Type = "Wallet" });

        Assert.Equal(new[] { 10, 20 }, (await ledger.LoadAsync()).Select(h => h.Amount).OrderBy(a => a));
    }
}
