using EvmeRen.Services.Server;
using EvmeRen.Tests.Services;
using Xunit;

namespace EvmeRen.Tests.Server;

[Collection(DataFolderCollection.Name)]
public class ServerCacheTests
{

    private static L6DB2Cache.Snapshot Snap(long gs = 500, int level = 10, int prestige = 1, long version = 7, long cr = 100) => new()
    {
        UserId = 42, Username = "ada", Gs = gs, Level = level, Prestige = prestige,
        ProgressionServerVersion = version, Cr = cr, OwnedKeys = Array.Empty<string>(),
    };

    [Fact]
    public void Snapshot_survives_a_restart_but_paid_state_waits_for_the_server_and_an_altered_file_is_refused()
    {
        using var data = new TempDataFolder();
        var cachePath = data.DataPath("L6DB2.sysdat");
        var snap = Snap();
        snap.IsProActive = true;
        snap.ProPlan = "annual";
        snap.ProUntilUtc = DateTime.UtcNow.AddDays(300);
        new L6DB2Cache().Update(snap, serverAuthoritative: true);

        var restarted = new L6DB2Cache();
        var loaded = restarted.LoadFromDisk();
        Assert.NotNull(loaded);
        Assert.Equal(42, loaded!.UserId);
        Assert.Equal(100, loaded.Cr);
        Assert.False(loaded.IsProActive);
        Assert.Null(loaded.ProPlan);
        Assert.Null(loaded.ProUntilUtc);
        Assert.False(restarted.HasServerSnapshot);
        Assert.Equal(42, L6DB2Cache.TryReadUserIdFromFile(cachePath));

        var bytes = File.ReadAllBytes(cachePath);
        bytes[^1] ^= 0x5A;
        File.WriteAllBytes(cachePath, bytes);
        var afterTamper = new L6DB2Cache();
        Assert.Null(afterTamper.LoadFromDisk());
        Assert.Null(afterTamper.Current);
        Assert.Null(L6DB2Cache.TryReadUserIdFromFile(cachePath));
    }

    [Fact]
    public void Stale_money_push_is_judged_against_the_hydrated_snapshot_only()
    {
        using var data = new TempDataFolder();
        var cache = new L6DB2Cache();
        Assert.False(cache.IsStaleMoneyPush(0, 1, 0, 1));   // nothing authoritative yet

        cache.Update(Snap(gs: 500, level: 40, prestige: 1, version: 7), serverAuthoritative: true);
        Assert.True(cache.IsStaleMoneyPush(499, 40, 1, 8));   // GameScore never goes down
        Assert.True(cache.IsStaleMoneyPush(500, 3, 1, 0));    // level regression, no ladder advance
        Assert.False(cache.IsStaleMoneyPush(500, 3, 2, 0));   // a prestige reset is an advance
        Assert.False(cache.IsStaleMoneyPush(500, 3, 1, 8));   // so is a newer server version
        Assert.True(cache.IsStaleMoneyPush(600, 41, 0, 9));   // prestige never goes down
        Assert.True(cache.IsStaleMoneyPush(600, 41, 1, 6));   // older server version
        Assert.False(cache.IsStaleMoneyPush(600, 41, 1, 8));

        cache.Clear();
        Assert.Null(cache.Current);
        Assert.False(cache.IsStaleMoneyPush(0, 1, 0, 1));
    }

    [Fact]
    public void Money_moves_only_by_a_server_confirmed_write()
    {
        using var data = new TempDataFolder();
        var cache = new L6DB2Cache();
        L6DB2Cache.Snapshot? raised = null;
        cache.SnapshotChanged += s => raised = s;
        cache.Update(Snap(cr: 100, gs: 500), serverAuthoritative: true);

        // A local, non-money write keeps the confirmed money and still notifies.
        var local = Snap(cr: 5, gs: 1);
        local.DisplayName = "Ada";
        cache.Update(local);
        Assert.Same(local, raised);
        Assert.Equal(100, cache.Current!.Cr);
        Assert.Equal(500, cache.Current.Gs);
        Assert.Equal("Ada", cache.Current.DisplayName);

        // A stale ack keeps money a newer confirmed write brought in while it was in flight.
        long epoch = cache.MoneyEpoch;
        cache.Update(Snap(cr: 300, gs: 700), carriesMoney: true);
        var staleAck = Snap(cr: 150, gs: 550);
        Assert.True(cache.PreserveConfirmedMoney(staleAck, epoch));
        Assert.Equal(300, staleAck.Cr);
        Assert.False(cache.PreserveConfirmedMoney(Snap(cr: 1), cache.MoneyEpoch));
        var otherUser = Snap(cr: 1);
        otherUser.UserId = 7;
        Assert.False(cache.PreserveConfirmedMoney(otherUser, epoch));
    }
}
