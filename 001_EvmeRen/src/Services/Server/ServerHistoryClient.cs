using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using EvmeRen.Models;
using EvmeRen.ViewModels;

namespace EvmeRen.Services.Server;

/// <summary>
/// Cloud sync for the GAMES history list.
/// Two endpoints:
///   POST /api/history/sync  body: { games: [...] } -> { ok: true }
///   GET  /api/history       ->                     { entries: [...] }
/// Both are bearer-authenticated with the account's access token, so the
/// per-account isolation is provided by the auth layer, not by the path.
/// Identity is `name + internalHistoryId`. Deletes are NOT propagated --
/// the local list is the source of truth and `ReconcileAsync` only ADDs
/// missing entries.
/// </summary>
public sealed class ServerHistoryClient
{
    private readonly ServerAuthBridge _auth;

    public ServerHistoryClient(ServerAuthBridge auth)
    {
        _auth = auth ?? throw new ArgumentNullException(nameof(auth));
    }

    /// <summary>
    /// One client is shared by every instance and reused across calls. The 20-second timeout
    /// surfaces as an exception, which the catch blocks turn into false or null.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(20)
    };

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Shape shared by sync POST and fetch GET. GAMES history entries hand-built -- not
    /// tied to any library platform.
    /// </summary>
    private sealed class HistoryEntryDto
    {
        public string internalHistoryId { get; set; } = "";
        public string name { get; set; } = "";
        public string platform { get; set; } = "";
        public string appId { get; set; } = "";
        public string status { get; set; } = "";
        public string dateAdded { get; set; } = "";
        public string dateCompleted { get; set; } = "";
    }

    private static HistoryEntryDto ToDto(GameData g) => new()
    {
        internalHistoryId = string.IsNullOrEmpty(g.InternalHistoryId)
            ? Guid.NewGuid().ToString()
            : g.InternalHistoryId,
        name = g.Name ?? "",
        platform = g.Platform ?? "",
        appId = g.AppId ?? "",
        status = g.Status ?? "",
        // DateInstalled is the local field that doubles as "date added" for
        // hand-built history rows.
        dateAdded = g.DateInstalled ?? "",
        dateCompleted = g.DateCompleted ?? ""
    };

    private static GameData FromDto(HistoryEntryDto d) => new()
    {
        InternalHistoryId = string.IsNullOrEmpty(d.internalHistoryId)
            ? Guid.NewGuid().ToString()
            : d.internalHistoryId,
        Name = d.name ?? "",
        Platform = string.IsNullOrEmpty(d.platform) ? "PC" : d.platform,
        AppId = d.appId ?? "",
        Status = string.IsNullOrEmpty(d.status) ? "NOT INSTALLED" : d.status.ToUpperInvariant(),
        // The server's dateAdded field lands in DateInstalled on the client.
        DateInstalled = d.dateAdded ?? "",
        DateCompleted = d.dateCompleted ?? ""
    };

    /// <summary>
    /// Fire-and-forget POST of the supplied games. Always returns; never
    /// throws. On HTTP 401 a single refresh attempt is made and the request
    /// is retried once with the new access token.
    /// </summary>
    public void PushOne(GameData game)
    {
        if (game == null) return;
        // Task.Run keeps the caller off the request thread. We deliberately
        // do NOT await -- a slow server should never block a manual
        // completion or status flip.
        _ = Task.Run(() => SyncUpAsync(new[] { game }));
    }

    public void PushBatch(IEnumerable<GameData> games)
    {
        if (games == null) return;
        // Snapshot the materialised list so the caller can iterate / clear
        // its own collection on the UI thread without racing the PUSH.
        var snapshot = games.Where(g => g != null).ToList();
        if (snapshot.Count == 0) return;
        _ = Task.Run(() => SyncUpAsync(snapshot));
    }

    public async Task<bool> SyncUpAsync(IReadOnlyCollection<GameData> games, CancellationToken ct = default)
    {
        // Empty or null input counts as success, because there is nothing to send.
        if (games is null || games.Count == 0) return true;
        var dtos = games
            .Where(g => g is not null && !string.IsNullOrWhiteSpace(g.Name))
            .Select(ToDto)
            .ToList();
        if (dtos.Count == 0) return true;
        return await PostSyncAsync(dtos, allowRefresh: true, ct);
    }

    private async Task<bool> PostSyncAsync(List<HistoryEntryDto> dtos, bool allowRefresh, CancellationToken ct)
    {
        var token = _auth.AccessToken;
        // When signed out, nothing is sent and the result is false. This is distinct from
        // SyncUpAsync returning true for empty input.
        if (string.IsNullOrEmpty(token)) return false;
        try
        {
            var payload = JsonSerializer.Serialize(new { games = dtos });
            using var req = new HttpRequestMessage(HttpMethod.Post, "https://cloud.example/api/history/sync");
            req.Content = new StringContent(payload, Encoding.UTF8, "application/json");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await Http.SendAsync(req, ct);
            // Only the first 401 triggers a refresh. The retry passes allowRefresh false, so a
            // second 401 falls through and the call ends after at most two requests.
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized && allowRefresh)
            {
                if (await _auth.RefreshAsync(ct))
                    return await PostSyncAsync(dtos, allowRefresh: false, ct);
                return false;
            }
            var json = await resp.Content.ReadAsStringAsync(ct);
            // Success needs both a 2xx status and a body containing the exact text "ok":true. A
            // 2xx with any other body counts as failure.
            return resp.IsSuccessStatusCode && json.Contains("\"ok\":true");
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Pulls the entire cloud history. Returns null if not signed in OR the
    /// request could not be completed (caller falls back to local-only).
    /// </summary>
    public async Task<List<GameData>?> FetchAllAsync(CancellationToken ct = default)
    {
        return await FetchAllAsync(allowRefresh: true, ct);
    }

    private async Task<List<GameData>?> FetchAllAsync(bool allowRefresh, CancellationToken ct)
    {
        var token = _auth.AccessToken;
        if (string.IsNullOrEmpty(token)) return null;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, "https://cloud.example/api/history");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await Http.SendAsync(req, ct);
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized && allowRefresh)
            {
                if (await _auth.RefreshAsync(ct))
                    return await FetchAllAsync(allowRefresh: false, ct);
                return null;
            }
            // Any non-success status other than the handled 401 returns null, which callers treat
            // as "cloud unavailable" rather than "cloud empty".
            if (!resp.IsSuccessStatusCode) return null;

            var json = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(json);
            // A 2xx body without an "entries" array is read as an empty cloud list. It is not
            // treated as a failure.
            if (!doc.RootElement.TryGetProperty("entries", out var arr) || arr.ValueKind != JsonValueKind.Array)
                return new List<GameData>();

            var list = new List<GameData>();
            foreach (var el in arr.EnumerateArray())
            {
                // Rows are deserialized one at a time, and nameless rows are skipped. A row that
                // is not a valid object throws, and the whole fetch then returns null.
                var dto = JsonSerializer.Deserialize<HistoryEntryDto>(el.GetRawText(), JsonOpts);
                if (dto != null && !string.IsNullOrWhiteSpace(dto.name))
                    list.Add(FromDto(dto));
            }
            return list;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// On sign-in, pull the cloud list and PUSH any local entries the cloud
    /// doesn't know about. No deletions propagated -- the local list is the
    /// source of truth for deletions. CALLER owns the UI-thread marshaling for
    /// HistoricalGames; this method only does I/O plus an Add via the supplied
    /// <paramref name="addOnUiThread"/> callback.
    /// </summary>
    public async Task ReconcileAsync(MainViewModel viewModel, Func<Task> saveLocal, Action<GameData> addOnUiThread, CancellationToken ct = default)
    {
        // Nothing happens when signed out or when the fetch fails. A null fetch result never leads
        // to pushing the whole local list.
        if (viewModel == null || !_auth.IsSignedIn) return;
        var serverEntries = await FetchAllAsync(ct);
        if (serverEntries is null) return;

        // Identity is name + internalHistoryId. Build indexes from the local
        // side so server entries that match by either identity are skipped.
        var localById = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var localByName = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // ToList snapshots the collection, so adds made through the callback during the loop
        // cannot disturb this enumeration.
        foreach (var g in viewModel.HistoricalGames.ToList())
        {
            if (!string.IsNullOrEmpty(g.InternalHistoryId)) localById.Add(g.InternalHistoryId);
            if (!string.IsNullOrEmpty(g.Name)) localByName.Add(g.Name);
        }

        var added = false;
        var serverIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var serverNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in serverEntries)
        {
            if (!string.IsNullOrEmpty(s.InternalHistoryId)) serverIds.Add(s.InternalHistoryId);
            if (!string.IsNullOrEmpty(s.Name)) serverNames.Add(s.Name);

            // A server entry counts as present if either its id or its name matches a local row,
            // ignoring case. For example, server "Hades" with a new id still matches a local
            // "hades".
            var existsLocally =
                (!string.IsNullOrEmpty(s.InternalHistoryId) && localById.Contains(s.InternalHistoryId)) ||
                (!string.IsNullOrEmpty(s.Name) && localByName.Contains(s.Name));

            if (!existsLocally)
            {
                addOnUiThread(s);
                // Track the new entry in both indexes so a duplicate on the
                // server side later in this loop doesn't double-add.
                localById.Add(s.InternalHistoryId);
                localByName.Add(s.Name);
                added = true;
            }
        }

        // Push any local entries the cloud doesn't have. The cloud never
        // deletes, so a local delete will be "healed back up" on the next
        // sign-in.
        var toPush = viewModel.HistoricalGames
            .Where(g => g is not null && !string.IsNullOrWhiteSpace(g.Name))
            .Where(g => (g.InternalHistoryId is null || !serverIds.Contains(g.InternalHistoryId)) &&
                        !serverNames.Contains(g.Name))
            .ToList();
        // The push is awaited here, unlike PushOne and PushBatch, so the local save runs only
        // after the upload has finished or failed.
        if (toPush.Count > 0)
            await SyncUpAsync(toPush, ct);

        // The local save runs only when at least one server entry was added. A push-only reconcile
        // leaves local storage untouched.
        if (added && saveLocal is not null)
            await saveLocal();
    }
}
