using System;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NetHttp = System.Net.Http;

namespace EvmeRen.Services.Server;

/// <summary>
/// Thin wrapper over the two device/activation endpoints:
/// • <c>GET  /api/me/activations</c>          — list every activation row for the
///   current user (the row backing this install plus any other activations).
/// • <c>POST /api/me/activations/{id}/remove</c> — drop one row so the user can
///   free a device slot from another machine. The caller passes the row Id
///   inside the URL.
///
/// Either endpoint can return 401 — we refresh once via
/// ServerAuthBridge.RefreshAsync and retry.
/// </summary>
public sealed class DevicesClient
{
    /// <summary>
    /// One entry on the user's `/me/activations` list.
    /// </summary>
    public sealed record Device(int Id, string MachineId, string Ip, DateTime ActivatedUtc, DateTime LastSeenUtc, string? OsHint);

    /// <summary>
    /// Never null-checked here; a null bridge only fails at the first call that reads AccessToken.
    /// </summary>
    private readonly ServerAuthBridge _auth;
    /// <summary>
    /// Shared across all instances so sockets are reused; the 15-second timeout applies to each
    /// attempt separately, so one call with a refresh can take about twice as long.
    /// </summary>
    private static readonly NetHttp.HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public DevicesClient(ServerAuthBridge auth) { _auth = auth; }

    /// <summary>List every activation row for this user (current device + other devices).</summary>
    public async Task<IReadOnlyList<Device>> ListAsync(CancellationToken ct = default)
    {
        var token = _auth.AccessToken;
        // No token means no request is sent, and the caller sees the same empty list as a failed
        // or empty response.
        if (string.IsNullOrEmpty(token)) return Array.Empty<Device>();

        try
        {
            using var resp = await SendWithAuthAsync(
                () => new NetHttp.HttpRequestMessage(NetHttp.HttpMethod.Get, "https://server.example/api/me/activations"),
                ct);
            // A null response covers a missing token after refresh, a failed refresh, and a second
            // 401.
            if (resp == null || !resp.IsSuccessStatusCode) return Array.Empty<Device>();

            var body = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // A body without an "activations" array, or with a non-array value there, yields an
            // empty list rather than an error.
            if (!root.TryGetProperty("activations", out var arr) || arr.ValueKind != JsonValueKind.Array)
                return Array.Empty<Device>();

            var list = new List<Device>();
            foreach (var d in arr.EnumerateArray())
            {
                // GetInt32 throws on a non-numeric or out-of-range id, and the catch then drops
                // the whole list, not just that row.
                var id = d.TryGetProperty("id",            out var idEl) ? idEl.GetInt32() : 0;
                var machineId = d.TryGetProperty("machineId",  out var mEl) && mEl.ValueKind == JsonValueKind.String ? mEl.GetString() ?? "" : "";
                var ip        = d.TryGetProperty("activatedFromIp", out var ipEl) && ipEl.ValueKind == JsonValueKind.String ? ipEl.GetString() ?? "" : "";
                // Unparseable or missing timestamps fall back to DateTime.MinValue, so callers
                // must treat MinValue as unknown. A value with no offset is parsed as local time
                // before conversion.
                var activated = d.TryGetProperty("activatedUtc", out var aEl) && aEl.ValueKind == JsonValueKind.String && DateTime.TryParse(aEl.GetString(), out var av) ? av.ToUniversalTime() : DateTime.MinValue;
                var lastSeen  = d.TryGetProperty("lastSeenUtc",  out var lEl) && lEl.ValueKind == JsonValueKind.String && DateTime.TryParse(lEl.GetString(), out var lv) ? lv.ToUniversalTime() : DateTime.MinValue;
                var osHint    = d.TryGetProperty("osHint", out var oEl) && oEl.ValueKind == JsonValueKind.String ? oEl.GetString() : null;
                list.Add(new Device(id, machineId, ip, activated, lastSeen, osHint));
            }
            return list;
        }
        catch
        {
            // Network errors, timeouts, cancellation and malformed JSON all end here as an empty
            // list.
            return Array.Empty<Device>();
        }
    }

    /// <summary>
    /// Remove a previously-activated device by its server row Id. Returns true
    /// on any 2xx response with body {"ok":true}.
    /// </summary>
    public async Task<bool> RemoveAsync(int id, CancellationToken ct = default)
    {
        var token = _auth.AccessToken;
        if (string.IsNullOrEmpty(token)) return false;

        try
        {
            using var resp = await SendWithAuthAsync(
                () => new NetHttp.HttpRequestMessage(NetHttp.HttpMethod.Post, $"https://server.example/api/me/activations/{id}/remove"),
                ct);
            // A 2xx status alone is not enough; the body must also carry "ok": true.
            if (resp == null || !resp.IsSuccessStatusCode) return false;

            var body = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            // Only a JSON true counts, so a string "true" or a missing field returns false.
            return doc.RootElement.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Run <paramref name="build"/> with the cached JWT, refreshing once on 401.</summary>
    private async Task<NetHttp.HttpResponseMessage?> SendWithAuthAsync(
        Func<NetHttp.HttpRequestMessage> build,
        CancellationToken ct)
    {
        // At most two sends: the first, and one retry after a successful refresh.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var token = _auth.AccessToken;
            if (string.IsNullOrEmpty(token)) return null;

            // The factory builds a fresh message each time because an HttpRequestMessage cannot be
            // sent twice.
            var req = build();
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            var resp = await Http.SendAsync(req, ct);
            // A 401 on the second attempt is returned as is, and the caller sees it as a
            // non-success status.
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized && attempt == 0)
            {
                // Dispose the discarded 401 response before retrying so its connection is
                // released.
                resp.Dispose();
                var refreshed = await _auth.RefreshAsync(ct);
                if (refreshed) continue;
                return null;
            }
            return resp;
        }
        return null;
    }
}
