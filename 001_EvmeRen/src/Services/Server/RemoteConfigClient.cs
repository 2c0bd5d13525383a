using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models;
namespace EvmeRen.Services.Server;
/// <summary>
/// One-shot fetch of <c>GET /api/config</c> — the server-managed key/value config.
/// A 5xx response or a transport/parse failure is retried once after a short
/// delay; any other failure surfaces null so the caller can fall through to its
/// offline default.
/// </summary>
public sealed class RemoteConfigClient
{
    private static readonly HttpClient Http = new HttpClient
    {
        Timeout = TimeSpan.FromSeconds(15),
    };
    private readonly ServerAuthBridge _auth;
    public RemoteConfigClient(ServerAuthBridge auth)
    {
        _auth = auth;
    }
    /// <summary>
    /// Fetch the remote config. Null on any unrecoverable failure (network, parse).
    /// This client never persists.
    /// </summary>
    public async Task<ClientRemoteConfig?> FetchAsync(CancellationToken ct = default)
    {
        var token = _auth?.AccessToken;
        if (string.IsNullOrEmpty(token)) return null;
        // The token is read once, so the retry sends the same bearer value.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, "https://server.example/api/config");
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var resp = await Http.SendAsync(req, ct);
                // Only 5xx responses are retried; 4xx return null right away.
                if ((int)resp.StatusCode >= 500 && attempt == 0)
                {
                    // If the delay is cancelled, the loop still continues; the next SendAsync then
                    // throws OperationCanceledException, which returns null.
                    try { await Task.Delay(TimeSpan.FromMilliseconds(250), ct); }
                    catch { /* cancelled — just stop retrying */ }
                    continue;
                }
                if (!resp.IsSuccessStatusCode) return null;
                var json = await resp.Content.ReadAsStringAsync(ct);
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                var cfg = new ClientRemoteConfig();
                if (root.TryGetProperty("version", out var ver) && ver.ValueKind == JsonValueKind.Number)
                {
                    // A fractional version makes GetInt64 throw; the catch then retries once and
                    // afterwards returns null.
                    cfg.Version = (int)ver.GetInt64();
                }
                if (root.TryGetProperty("values", out var vals) && vals.ValueKind == JsonValueKind.Object)
                {
                    foreach (var p in vals.EnumerateObject())
                    {
                        // Nested objects and arrays are stored as their raw JSON text.
                        cfg.Values[p.Name] = JsonValueToString(p.Value);
                    }
                }
                return cfg;
            }
            catch (OperationCanceledException) { return null; }
            catch
            {
                if (attempt == 0)
                {
                    try { await Task.Delay(TimeSpan.FromMilliseconds(250), ct); }
                    catch { /* cancelled */ }
                    continue;
                }
                return null;
            }
        }
        return null;
    }
    /// <summary>
    /// Flatten a JSON value to a string the typed reader can re-parse —
    /// strings return raw (so leading/trailing blanks survive), numbers / bools
    /// return their canonical textual form, null returns empty.
    /// </summary>
    public static string JsonValueToString(JsonElement e)
    {
        return e.ValueKind switch
        {
            JsonValueKind.String => e.GetString() ?? "",
            JsonValueKind.Number => e.GetRawText(), // round-trips ints AND preserves a trailing ".0"
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            JsonValueKind.Null => "",
            _ => e.GetRawText(),
        };
    }
}
