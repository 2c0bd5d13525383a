using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace EvmeRen.Services.Server;

/// <summary>
/// Pushes the user's per-category toast preferences to the cloud server.
///
/// <para>
/// Failure model: every error path is swallowed. A lost push should never affect the
/// in-app toast preferences - the local store stays authoritative until the next
/// successful push.
/// </para>
/// </summary>
public sealed class ToastPreferenceClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly ServerAuthBridge _auth;

    public ToastPreferenceClient(ServerAuthBridge auth)
    {
        // Throws at construction so that ReportAsync never has to check the bridge itself.
        _auth = auth ?? throw new ArgumentNullException(nameof(auth));
    }

    /// <summary>
    /// Reports the current client preferences to the server. Pass <paramref name="muteAll"/>
    /// as the master muter's state and <paramref name="disabledCategories"/> as the catalogue
    /// kinds the user has switched off.
    ///
    /// <para>
    /// POST /api/me/toast-preferences. Returns true when the server acknowledged the write.
    /// Failures resolve to false - no thrown exception, no retry queue.
    /// </para>
    /// </summary>
    public async Task<bool> ReportAsync(bool muteAll, IEnumerable<string> disabledCategories, CancellationToken ct = default)
    {
        // No access token = signed out -> skip.
        if (string.IsNullOrEmpty(_auth.AccessToken)) return false;

        var form = new Dictionary<string, string>
        {
            ["muteAll"]  = muteAll ? "true" : "false",
            // Comma-separated rather than per-category form fields.
            ["disabled"] = string.Join(",", disabledCategories ?? Array.Empty<string>()),
        };
        try
        {
            using var resp = await SendWithAuthAsync(
                () => new HttpRequestMessage(HttpMethod.Post, "https://cloud.example/api/me/toast-preferences")
                {
                    Content = new FormUrlEncodedContent(form)
                }, ct);

            // Non-2xx responses resolve to false; the using statement disposes the response on
            // every path.
            return resp is not null && resp.IsSuccessStatusCode;
        }
        catch { return false; /* silent-fail - local prefs are already up-to-date */ }
    }

    /// <summary>
    /// Same refresh-retry pattern as the other bridge-backed clients: send the access
    /// token, retry once on 401 after a silent refresh, then give up.
    /// </summary>
    private async Task<HttpResponseMessage?> SendWithAuthAsync(Func<HttpRequestMessage> build, CancellationToken ct)
    {
        for (int attempt = 0; attempt < 2; attempt++)
        {
            var token = _auth.AccessToken;
            if (string.IsNullOrEmpty(token)) return null;

            var req = build();
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            var resp = await Http.SendAsync(req, ct);
            // After a successful refresh the loop rebuilds the request with the new token; the
            // second pass never refreshes again.
            if (resp.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
            {
                resp.Dispose();
                if (await _auth.RefreshAsync(ct)) continue;
                return null;
            }
            return resp;
        }
        return null;
    }
}





/// <summary>
/// Orchestrator that watches L6DB2Cache for snapshot arrivals and pushes the user's
/// per-category toast preferences to the server when a snapshot for a new user lands,
/// and whenever the local toast preferences change.
/// </summary>
public sealed class ToastPreferencePushService
{
    private readonly L6DB2Cache _cache;
    private readonly ToastPreferenceClient _client;
    private readonly ServerAuthBridge _auth;

    /// <summary>
    /// The user ID the last push was recorded against. Used to skip a redundant re-push
    /// when the snapshot event fires multiple times for the same user.
    /// </summary>
    private long _pushedUserId = -1;

    public ToastPreferencePushService(L6DB2Cache cache, ToastPreferenceClient client, ServerAuthBridge auth)
    {
        _cache  = cache  ?? throw new ArgumentNullException(nameof(cache));
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _auth   = auth   ?? throw new ArgumentNullException(nameof(auth));

        // Subscriptions are never removed, so this instance lives as long as the cache and the
        // static ToastPreferences event.
        _cache.SnapshotChanged += OnSnapshotChanged;
        // Also forward when the user toggles any category or the master muter.
        EvmeRen.Helpers.ToastPreferences.Changed += OnToastPreferencesChanged;
        // Bootstrap: if the cache already has a snapshot when we wired in, push once
        // immediately.
        var current = _cache.Current;
        // Runs the same gates as a live event, so a snapshot present before wiring is pushed at
        // most once.
        if (current is not null) OnSnapshotChanged(current);
    }

    private void OnSnapshotChanged(L6DB2Cache.Snapshot snap)
    {
        try
        {
            if (snap is null) return;
            // No server snapshot = signed-out / local mode. Skip.
            if (!_cache.HasServerSnapshot) return;
            // Bridge has no token = signed out. Skip.
            if (string.IsNullOrEmpty(_auth.AccessToken)) return;
            // Non-positive IDs are skipped before _pushedUserId is touched, so they never become
            // the recorded user.
            if (snap.UserId <= 0) return;

            // De-dupe: only re-push on a different user.
            var prev = Interlocked.Exchange(ref _pushedUserId, snap.UserId);
            if (prev == snap.UserId) return;

            // Fire-and-forget; PushAsync swallows its own errors, so the discarded task never
            // faults unobserved.
            _ = PushAsync();
        }
        catch { /* never let an exception bubble back into the cache's event pump */ }
    }

    private void OnToastPreferencesChanged()
    {
        try
        {
            // Same token gate as OnSnapshotChanged: signed-out = skip.
            if (string.IsNullOrEmpty(_auth.AccessToken)) return;
            // Not de-duplicated, so every toggle sends one request, and rapid toggles can arrive
            // out of order.
            _ = PushAsync();
        }
        catch { /* never let a push error break the toggle UI */ }
    }

    private async Task PushAsync()
    {
        try
        {
            var muteAll = EvmeRen.Helpers.ToastPreferences.MuteAll;
            // A category is "disabled" when its IsCategoryOn gate returns false. Walk the
            // catalogue once and emit the off-list.
            var disabled = EvmeRen.Helpers.ToastCategory.All
                                       .Where(category => !EvmeRen.Helpers.ToastPreferences.IsCategoryOn(category))
                                       .ToList();
            // The result is ignored, and no cancellation token is passed, so a push cannot be
            // cancelled.
            await _client.ReportAsync(muteAll, disabled);
        }
        catch { /* best-effort; next snapshot tick re-pushes */ }
    }
}
