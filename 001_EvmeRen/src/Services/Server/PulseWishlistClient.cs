using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models;
using EvmeRen.Services.Data;
using EvmeRen.Helpers.Pulse;
namespace EvmeRen.Services.Server;
/// <summary>
/// Pulse wishlist client. Local <see cref="WishlistService"/> is the immediate UI source;
/// the server is the cross-device merge source. A successful sync replaces the local
/// projection with the merged account set; failures retain the local cache.
/// </summary>
public sealed class PulseWishlistClient
{
    /// <summary>
    /// One client shared by every instance; a request that runs longer than 20 seconds fails and
    /// lands in the catch blocks below.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>Most recently constructed instance.</summary>
    public static PulseWishlistClient? Current { get; private set; }
    private readonly ServerAuthBridge _auth;
    private readonly WishlistService _store;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private DateTime? _lastSyncUtc;
    private int _changeVersion;
    /// <summary>Changes recorded while offline; retried by <see cref="SyncAsync"/>.</summary>
    private readonly System.Collections.Generic.List<PendingChange> _queue = new();
    /// <summary>Marker for local changes waiting on the next successful sync.</summary>
    private sealed class PendingChange { public string Title { get; set; } = string.Empty; }
    public PulseWishlistClient(ServerAuthBridge auth, WishlistService store)
    {
        _auth = auth; _store = store; Current = this;
        // Every store change fires a push that nothing awaits, so the push has to swallow its own
        // failures.
        if (_store is not null) _store.Changed += (_, _) => { Interlocked.Increment(ref _changeVersion); _ = PushSnapshotAsync(); };
    }
    public async Task SyncAsync()
    {
        if (_store is null) return;
        var token = _auth?.AccessToken; if (string.IsNullOrEmpty(token)) return;
        // This check runs before the gate so callers that are not due skip the semaphore entirely.
        if (!IsDueForSync()) return;
        // WaitAsync(0) does not wait, so a tick that arrives while a sync is already running
        // returns at once instead of queueing behind it.
        if (!await _gate.WaitAsync(0).ConfigureAwait(false)) return;
        try
        {
            // Checked again inside the gate because a sync that finished meanwhile may have just
            // set _lastSyncUtc.
            if (!IsDueForSync()) return;
            var version = Volatile.Read(ref _changeVersion);
            var local = _store.Snapshot();
            var body = BuildSyncBody(local);
            using var req = new HttpRequestMessage(HttpMethod.Post, "https://server.example/api/pulse/wishlist/sync");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            using var resp = await Http.SendAsync(req).ConfigureAwait(false);
            // This is set even when the status is not a success, so a failing server is contacted
            // at most once per MinimumSyncInterval unless offline changes are queued.
            _lastSyncUtc = DateTime.UtcNow;
            if (!resp.IsSuccessStatusCode) return;
            var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            var merged = ParseItems(text, local);
            if (merged is not null && Volatile.Read(ref _changeVersion) == version)
            {
                await _store.ReplaceAllAsync(merged).ConfigureAwait(false);
                // The queue is cleared only after the merged set replaces the local list, so a
                // response that parses badly leaves HasPendingChanges true.
                lock (_queue) { _queue.Clear(); }
            }
        }
        catch { /* offline — keep local list; retried on next cadence tick */ }
        finally { _gate.Release(); }
    }
    /// <summary>Build the sync request body from the local list.</summary>
    private static string BuildSyncBody(IReadOnlyList<WishlistGame> local)
    {
        var items = local.Select(g => new
        {
            clientId = g.Id ?? string.Empty,
            title = g.Title ?? string.Empty,
            platform = g.Platform,
            externalStore = g.ExternalStore,
            externalId = g.ExternalId,
            targetPriceCents = g.TargetPriceCents,
            lastSeenPriceCents = g.LastSeenPriceCents,
            lastSeenStore = g.LastSeenStore,
            alertedAtPriceCents = g.AlertedAtPriceCents,
            addedUtc = g.AddedUtc,
            updatedUtc = g.UpdatedUtc,
        }).ToList();
        return JsonSerializer.Serialize(new { items });
    }
    /// <summary>
    /// Parse the server's list into local items. For identity fields the server
    /// doesn't hold (art/description/system requirements) a matching local entry's
    /// values are kept so Pulse can continue to show them.
    /// </summary>
    private static List<WishlistGame>? ParseItems(string text, IReadOnlyList<WishlistGame> local)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            // Anything other than a literal true for "ok" yields null, and null makes SyncAsync
            // keep the local list.
            if (!root.TryGetProperty("ok", out var okEl) || okEl.ValueKind != JsonValueKind.True) return null;
            if (!root.TryGetProperty("items", out var arr) || arr.ValueKind != JsonValueKind.Array) return null;
            var byKey = new Dictionary<string, WishlistGame>(System.StringComparer.Ordinal);
            foreach (var g in local)
            {
                // Titles that normalize to the same key collapse into one entry here, and the last
                // local entry wins.
                var key = PulseTitleKey.Normalize(g.Title);
                if (key.Length > 0) byKey[key] = g;
            }
            var list = new List<WishlistGame>();
            foreach (var el in arr.EnumerateArray())
            {
                var title = Str(el, "title");
                // Server items with blank titles are dropped, so they vanish from the local list
                // once it is replaced.
                if (string.IsNullOrWhiteSpace(title)) continue;
                var nk = PulseTitleKey.Normalize(title);
                byKey.TryGetValue(nk, out var have);
                list.Add(new WishlistGame
                {
                    Id = Str(el, "clientId") is { Length: > 0 } cid ? cid : (have?.Id ?? Guid.NewGuid().ToString("N")),
                    Title = title,
                    NormalizedTitle = nk,
                    Platform = Str(el, "platform"),
                    ExternalStore = Str(el, "externalStore"),
                    ExternalId = Str(el, "externalId"),
                    TargetPriceCents = Int(el, "targetPriceCents"),
                    LastSeenPriceCents = Int(el, "lastSeenPriceCents"),
                    LastSeenStore = Str(el, "lastSeenStore"),
                    AlertedAtPriceCents = Int(el, "alertedAtPriceCents"),
                    AddedUtc = Date(el, "addedUtc") ?? have?.AddedUtc ?? DateTime.UtcNow,
                    UpdatedUtc = Date(el, "updatedUtc") ?? DateTime.UtcNow,
                    // Server doesn't hold these — keep whatever the local copy has.
                    StoreUrl = have?.StoreUrl ?? string.Empty,
                    Notes = have?.Notes ?? string.Empty,
                    MainStoryHours = have?.MainStoryHours,
                    ThumbnailPath = have?.ThumbnailPath ?? string.Empty,
                    SourceGameId = have?.SourceGameId ?? string.Empty,
                });
            }
            // An empty server array returns an empty list, which replaces and so empties the local
            // wishlist.
            return list;
        }
        catch { return null; } // unparseable — keep the local list
    }
    /// <summary>
    /// Push local changes immediately (the wishlist service changed outside a sync).
    /// Queues the pending change when offline so <see cref="SyncAsync"/> tick can retry later.
    /// </summary>
    public async Task PushSnapshotAsync()
    {
        if (_store is null) return;
        var token = _auth?.AccessToken;
        if (string.IsNullOrEmpty(token))
        {
            return;
        }
        try
        {
            var body = BuildSyncBody(_store.Snapshot());
            using var req = new HttpRequestMessage(HttpMethod.Post, "https://server.example/api/pulse/wishlist/sync");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            using var resp = await Http.SendAsync(req).ConfigureAwait(false);
            // Only a success status clears the queue; the response body is ignored here, so no
            // merge happens on this path.
            if (resp.IsSuccessStatusCode) { lock (_queue) { _queue.Clear(); } return; }
        }
        catch { /* offline — fall through to queue */ }
        // Offline or failed: queue a placeholder — next SyncAsync() tick picks it up.
        lock (_queue) { if (_queue.Count == 0) _queue.Add(new PendingChange { Title = "pending" }); }
    }
    /// <summary>True when offline changes are waiting for a successful sync push.</summary>
    public bool HasPendingChanges
    {
        get { lock (_queue) { return _queue.Count > 0; } }
    }
    /// <summary>Returns true when this instance should contact the server on this timer tick.</summary>
    private bool IsDueForSync()
    {
        var last = _lastSyncUtc;
        if (last is null) return true;
        // A queued offline change skips the 5-minute wait, so the next tick always retries.
        lock (_queue) { if (_queue.Count > 0) return true; }
        return DateTime.UtcNow - last.Value >= MinimumSyncInterval;
    }
    private static readonly TimeSpan MinimumSyncInterval = TimeSpan.FromMinutes(5);
    private static string Str(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? string.Empty) : string.Empty;
    private static int? Int(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : (int?)null;
    private static DateTime? Date(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
        && DateTime.TryParse(v.GetString(), null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d) ? d : (DateTime?)null;
}
