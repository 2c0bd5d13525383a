using System.Text.Json;
using EvmeRen.Services.Security;
using EvmeRen.Services.Server;
using EvmeRen.Tests.Services;
using Xunit;

namespace EvmeRen.Tests.Server;

[Collection(DataFolderCollection.Name)]
public class SyncRulesTests
{
    private static (ServerAuthBridge Auth, L6DB2Cache Cache) SignedIn(long userId)
    {
        var auth = new ServerAuthBridge();
        auth.SetTokens("access", "refresh");
        var cache = new L6DB2Cache();
        cache.Update(new L6DB2Cache.Snapshot { UserId = userId, Username = "u" + userId, OwnedKeys = Array.Empty<string>() });
        return (auth, cache);
    }

    private sealed record Pledge(string Title, int Target);

    [Fact]
    public async Task Sealed_file_opens_only_for_its_account_and_feature_and_refuses_an_altered_file()
    {
        using var data = new TempDataFolder();
        var path = data.DataPath("TJ6HB.sysdat");
        var (auth, cache) = SignedIn(42);
        var sealedFile = new ServerSealedFile(new VaultKeyService(auth, cache));

        var fresh = await sealedFile.ReadSealedAsync<Pledge>(path, "page.backlog");
        Assert.False(fresh.IsLocked);
        Assert.Null(fresh.Value);

        Assert.True(await sealedFile.WriteSealedAsync(path, new Pledge("Finish Outer Wilds", 3), "page.backlog"));
        var back = await sealedFile.ReadSealedAsync<Pledge>(path, "page.backlog");
        Assert.Equal(SealState.Unlocked, back.State);
        Assert.Equal(new Pledge("Finish Outer Wilds", 3), back.Value);
        Assert.DoesNotContain("Outer Wilds", File.ReadAllText(path));

        // Another feature's key, another account, or no session: locked, contents never shown.
        Assert.True((await sealedFile.ReadSealedAsync<Pledge>(path, "page.journal")).IsLocked);
        var (auth2, cache2) = SignedIn(7);
        Assert.True((await new ServerSealedFile(new VaultKeyService(auth2, cache2)).ReadSealedAsync<Pledge>(path, "page.backlog")).IsLocked);
        auth.Clear();
        var keys = new VaultKeyService(new ServerAuthBridge(), new L6DB2Cache());
        Assert.True((await new ServerSealedFile(keys).ReadSealedAsync<Pledge>(path, "page.backlog")).IsLocked);
        Assert.False(await new ServerSealedFile(keys).WriteSealedAsync(path, new Pledge("x", 1), "page.backlog"));

        var (auth3, cache3) = SignedIn(42);
        var owner = new ServerSealedFile(new VaultKeyService(auth3, cache3));
        var bytes = File.ReadAllBytes(path);
        bytes[^3] ^= 0x01;
        File.WriteAllBytes(path, bytes);
        var altered = await owner.ReadSealedAsync<Pledge>(path, "page.backlog");
        Assert.True(altered.IsLocked);
        Assert.Null(altered.Value);
    }

    [Fact]
    public async Task Action_queue_dedups_resends_keeps_awards_and_survives_a_restart_while_signed_out()
    {
        using var data = new TempDataFolder();
        var auth = new ServerAuthBridge();
        var cache = new L6DB2Cache();
        var queue = new ActionQueue(auth, cache);

        var ev = new Dictionary<string, string> { ["eventType"] = "search", ["eventDetail"] = "zelda" };
        queue.Enqueue("/api/event", ev);
        queue.Enqueue("/api/event", new Dictionary<string, string>(ev));            // the same request again
        queue.Enqueue("/api/event", new Dictionary<string, string>(ev) { ["eventDetail"] = "mario" });
        queue.Enqueue("/api/store/purchase", new() { ["itemKey"] = "theme.neon", ["idempotencyKey"] = "k1" });
        queue.Enqueue("/api/store/purchase", new() { ["itemKey"] = "theme.neon", ["idempotencyKey"] = "k1", ["ts"] = "2" });
        queue.Enqueue("/api/store/purchase", new() { ["itemKey"] = "theme.neon", ["idempotencyKey"] = "k2" });
        queue.Enqueue("/api/award", new() { ["kind"] = "daily" }, allowDuplicates: true);
        queue.Enqueue("/api/award", new() { ["kind"] = "daily" }, allowDuplicates: true);
        Assert.Equal(6, queue.Count);

        // Signed out, a drain sends nothing and keeps every action for later.
        Assert.Equal(0, await queue.DrainAsync());
        Assert.Equal(6, queue.Count);

        var restarted = new ActionQueue(auth, cache);
        var purchases = restarted.TakeMatching("/api/store/purchase");
        Assert.Equal(new[] { "k1", "k2" }, purchases.Select(p => p.Form["idempotencyKey"]));
        Assert.Equal(4, restarted.Count);
        restarted.EnqueueRange(purchases);
        Assert.Equal(6, restarted.Count);
    }

    [Fact]
    public async Task Action_queue_keeps_its_actions_through_cancelled_drains()
    {
        using var data = new TempDataFolder();
        var (auth, cache) = SignedIn(42);
        var queue = new ActionQueue(auth, cache);
        queue.Enqueue("/api/event", new() { ["eventType"] = "search", ["eventDetail"] = "zelda" });

        // The app stops its live connection, which cancels the drain in flight, more often than
        // an action's eight tries.
        for (int i = 0; i < 8; i++) await queue.DrainAsync(new CancellationToken(canceled: true));

        Assert.Equal(1, queue.Count);
    }

    [Fact]
    public void Pushed_relay_message_is_read_tolerantly_and_an_empty_one_dropped()
    {
        using var doc = JsonDocument.Parse("""
            [ {"id": 9, "authorName": "Ada", "content": "gg", "createdUtc": "2024-03-05T10:00:00Z", "isMention": "TRUE", "channelName": "general"},
              {"id": 10, "content": ""},
              {"id": "x", "source": "channel", "content": "hi"},
              "not an object" ]
            """);
        var m = doc.RootElement.EnumerateArray().Select(DiscordRelayClient.Parse).ToList();

        Assert.Equal(9, m[0]!.Id);
        Assert.Equal("dm", m[0]!.Source);
        Assert.True(m[0]!.IsMention);
        Assert.Equal(new DateTime(2024, 3, 5, 10, 0, 0, DateTimeKind.Utc), m[0]!.CreatedUtc);
        Assert.Null(m[1]);
        Assert.Equal(0, m[2]!.Id);
        Assert.Equal("channel", m[2]!.Source);
        Assert.False(m[2]!.IsMention);
        Assert.Null(m[3]);
    }
}
