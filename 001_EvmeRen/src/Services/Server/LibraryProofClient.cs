using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Services.Data;
using EvmeRen.Services.Economy;

namespace EvmeRen.Services.Server;

/// <summary>
/// Posts the local game library to the server's bulk events endpoint as
/// game_added events, one per game, carrying the game's internal id so the
/// server can attribute the library. Large libraries are split into chunks.
/// </summary>
public sealed class LibraryProofClient
{
    /// <summary>
    /// This timeout is longer than the other clients' because a chunk can carry up to 500 events in
    /// one form body.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private const string BulkPath = "/api/actions/events-bulk";

    // Maximum number of events sent per request; larger libraries are chunked.
    private const int ChunkSize = 500;

    private readonly ServerAuthBridge _auth;
    /// <summary>
    /// Only one resync runs at a time. A concurrent call waits and then usually hits the cooldown
    /// check, returning true without sending anything.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private DateTime _lastResyncUtc = DateTime.MinValue;

    // Don't re-fire within this window unless forced (explicit user sync).
    private static readonly TimeSpan Cooldown = TimeSpan.FromMinutes(10);

    public LibraryProofClient(ServerAuthBridge auth)
    {
        _auth = auth ?? throw new ArgumentNullException(nameof(auth));
    }

    /// <summary>
    /// Fire game_added events for the whole library, rate-limited. Within the
    /// cooldown (unless forced) nothing is sent and true is returned. Big
    /// libraries chunk into ChunkSize-sized POST batches.
    ///
    /// Returns true if AT LEAST one batch was accepted (2xx); false if the
    /// token is missing, the library is empty, or every batch failed.
    /// </summary>
    public async Task<bool> ResyncLibraryAsync(CancellationToken ct = default, bool force = false)
    {
        // The token is checked before taking the gate, so a signed-out user never waits behind a
        // running resync.
        if (string.IsNullOrEmpty(_auth.AccessToken)) return false;
        await _gate.WaitAsync(ct);
        try
        {
            // Inside the cooldown this returns true, so callers cannot tell a skipped run from a
            // successful one.
            if (!force && DateTime.UtcNow - _lastResyncUtc < Cooldown) return true;
            // Read the library file & build events off the calling thread.
            var events = await Task.Run(BuildGameAddedEvents, ct);
            if (events.Count == 0) return false;
            bool anyOk = await PostInChunksAsync(events, ct);
            // The cooldown timestamp only moves forward when at least one batch succeeded, so a
            // fully failed run can be retried right away.
            if (anyOk) _lastResyncUtc = DateTime.UtcNow;
            return anyOk;
        }
        catch { return false; }
        finally { _gate.Release(); }
    }

    private static List<Dictionary<string, string?>> BuildGameAddedEvents()
    {
        var events = new List<Dictionary<string, string?>>();
        try
        {
            string dataPath = SettingsService.GetDataFolderPath();
            string gamesFile = Path.Combine(dataPath, "R4GM5.sysdat");
            var games = DataLoadService.ParseGamesFile(gamesFile);
            if (games == null || games.Count == 0) return events;

            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var g in games)
            {
                if (g == null) continue;
                // Games with no computable internal id are skipped because the server could not
                // attribute them.
                string externalId = InternalIdHelper.ComputeInternalId(g);
                if (string.IsNullOrWhiteSpace(externalId)) continue;
                var (detail, key) = ActivityEvents.BuildGameAddedSignal(
                    g.Name, g.Platform, appId: null, internalId: externalId, releaseDate: g.ReleaseDate);
                // Duplicate idempotency keys are dropped within a run. For example, two library
                // rows that map to the same key produce one event.
                if (string.IsNullOrEmpty(key) || !seen.Add(key)) continue;
                events.Add(new Dictionary<string, string?>
                {
                    ["type"] = "game_added",
                    ["detail"] = detail,
                    ["idempotencyKey"] = key
                });
            }
        }
        catch { /* don't crash sync; user just won't see proofs */ }
        return events;
    }

    private async Task<bool> PostInChunksAsync(List<Dictionary<string, string?>> events, CancellationToken ct)
    {
        bool anyOk = false;
        // For example, 1,234 events produce chunks of 500, 500 and 234.
        for (int i = 0; i < events.Count; i += ChunkSize)
        {
            var chunk = events.GetRange(i, Math.Min(ChunkSize, events.Count - i));
            // Each chunk is an independently-decodable JSON array.
            string eventsJson = JsonSerializer.Serialize(chunk);
            // Chunks are posted in order, and a failed chunk does not stop the rest. One accepted
            // chunk is enough for the run to count as a success.
            if (await PostChunkAsync(eventsJson, retryOn401: true, ct)) anyOk = true;
        }
        return anyOk;
    }

    private async Task<bool> PostChunkAsync(string eventsJson, bool retryOn401, CancellationToken ct)
    {
        string? token = _auth.AccessToken;
        if (string.IsNullOrEmpty(token)) return false;
        try
        {
            // The request is built inside the method, so the recursive retry creates a new message
            // instead of resending this one.
            var req = new HttpRequestMessage(HttpMethod.Post, $"https://server.example{BulkPath}");
            // The endpoint reads a form-encoded body with a single `events` field.
            req.Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["events"] = eventsJson
            });
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await Http.SendAsync(req, ct);
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized && retryOn401)
            {
                if (await _auth.RefreshAsync(ct))
                    return await PostChunkAsync(eventsJson, retryOn401: false, ct);
                return false;
            }
            return (int)resp.StatusCode >= 200 && (int)resp.StatusCode < 300;
        }
        catch { return false; }
    }
}
