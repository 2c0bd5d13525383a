/*
 * Posts a PlayStation trophy set id, an optional service name and a list of trophy ids as JSON to
 * the server's completion signal endpoint, then maps the reply into a PsnCompletionSignalResult.
 * SendAsync enters SendInternalAsync with retry allowed. On a 401 that method refreshes the shared
 * ServerAuthBridge token and calls itself once more with retry disabled. Every failure path
 * returns a result with Ok false and a short status string instead of throwing.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace EvmeRen.Services.Server;

/// <summary>Submits desktop PSN trophy intersections to the server and
/// returns the server's verdict.</summary>
public sealed class PsnCompletionSignalClient
{
    /// <summary>
    /// This shared client has a 60-second timeout. A timeout lands in the catch below as status
    /// "error".
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    private readonly ServerAuthBridge _auth;

    public PsnCompletionSignalClient(ServerAuthBridge auth) => _auth = auth;

    public async Task<PsnCompletionSignalResult> SendAsync(
        string npCommunicationId,
        string? npServiceName,
        IReadOnlyList<int> trophyIds,
        CancellationToken ct = default)
        => await SendInternalAsync(npCommunicationId, npServiceName, trophyIds, allowRetry: true, ct).ConfigureAwait(false);

    private async Task<PsnCompletionSignalResult> SendInternalAsync(
        string npCommunicationId,
        string? npServiceName,
        IReadOnlyList<int> trophyIds,
        bool allowRetry,
        CancellationToken ct)
    {
        // An empty or whitespace id is rejected before the token check or any request.
        if (string.IsNullOrWhiteSpace(npCommunicationId))
            return Failure("no_trophy_set_id");

        var token = _auth.AccessToken;
        if (string.IsNullOrEmpty(token))
            return Failure("not_signed_in");

        try
        {
            // Both ids are trimmed. A blank service name is sent as JSON null, and a null trophy
            // list as an empty array.
            var payload = JsonSerializer.Serialize(new
            {
                npCommunicationId = npCommunicationId.Trim(),
                npServiceName = string.IsNullOrWhiteSpace(npServiceName) ? null : npServiceName.Trim(),
                trophyIds = trophyIds ?? Array.Empty<int>(),
            });
            var req = new HttpRequestMessage(HttpMethod.Post, "https://server.example/api/completion/psn/signal")
            {
                Content = new StringContent(payload, Encoding.UTF8, "application/json"),
            };
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            // Passing allowRetry false to the nested call limits this to one refresh, so a second
            // 401 reports "unauthorized".
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                if (allowRetry && await _auth.RefreshAsync(ct).ConfigureAwait(false))
                    return await SendInternalAsync(npCommunicationId, npServiceName, trophyIds, false, ct)
                        .ConfigureAwait(false);
                // Unauthorized is reported as its own status, not as generic "error".
                return Failure("unauthorized");
            }
            // Any other non-2xx status becomes "error" without reading the body.
            if (!resp.IsSuccessStatusCode)
                return Failure("error");

            var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var result = Parse(json);
            return result;
        }
        catch
        {
            // The bare catch takes everything, cancellation included, so callers never see an
            // exception from this method.
            return Failure("error");
        }
    }

    /// <summary>
    /// All failures share this shape: zero counts, an empty reason and Qualified false.
    /// </summary>
    private static PsnCompletionSignalResult Failure(string status)
        => new(false, status, 0, 0, false, string.Empty, 0, 0, 0);

    private static PsnCompletionSignalResult Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Ok and Qualified are true only for JSON true; a string such as "true" counts as
            // false.
            bool ok = root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
            bool qualified = root.TryGetProperty("qualified", out var qEl) && qEl.ValueKind == JsonValueKind.True;
            return new PsnCompletionSignalResult(
                ok,
                ReadString(root, "status"),
                ReadInt(root, "verifiedTrophies"),
                ReadInt(root, "signalCount"),
                qualified,
                ReadString(root, "reason"),
                ReadInt(root, "intersectionCount"),
                ReadInt(root, "baseGroupCount"),
                ReadInt(root, "autoAdded"));
        }
        catch
        {
            // Malformed JSON reports the same "error" status as a failed request.
            return Failure("error");
        }
    }

    /// <summary>
    /// Missing, null or non-string values read as an empty string.
    /// </summary>
    private static string ReadString(JsonElement r, string name)
        => r.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String
            ? e.GetString() ?? string.Empty
            : string.Empty;

    /// <summary>
    /// Numbers outside int range or with a fraction read as 0, for example 3000000000 or 2.5.
    /// </summary>
    private static int ReadInt(JsonElement r, string name)
        => r.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var v)
            ? v
            : 0;

    public sealed record PsnCompletionSignalResult(
        bool Ok,
        string Status,
        int VerifiedTrophies,
        int SignalCount,
        bool Qualified,
        string Reason,
        int IntersectionCount,
        int BaseGroupCount,
        int AutoAdded);
}
