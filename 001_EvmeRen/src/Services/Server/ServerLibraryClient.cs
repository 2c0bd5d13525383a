using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using EvmeRen.Helpers;
using EvmeRen.Models.Server;

namespace EvmeRen.Services.Server;

/// <summary>
/// Calls the server's authenticated <c>/api/platform/library</c> endpoint to fetch
/// this account's Platform Library -- every platform the user has connected, keyed
/// by a server-assigned <c>id</c>.
///
/// Non-destructive by contract: a signed-out user, a non-success HTTP status, a
/// JSON shape the parser does not recognise, or any exception all return an
/// empty array.
///
/// On a successful response an empty <c>games</c> array is indistinguishable from
/// an account with nothing connected, so the success path logs the server's row
/// count alongside the number actually returned (they differ if rows are dropped
/// for a blank provider/id/name).
/// </summary>
public sealed class ServerLibraryClient
{
    private readonly ServerAuthBridge _auth;

    public ServerLibraryClient(ServerAuthBridge auth)
    {
        _auth = auth;
    }

    /// <summary>
    /// True when the most recent <see cref="FetchAsync"/> call was rejected by the
    /// server's rate limiter (HTTP 429), as opposed to the account genuinely having
    /// zero connected platforms.
    ///
    /// <para>Both states return an empty array from <see cref="FetchAsync"/> by
    /// contract; this flag is what tells a caller which one it was.</para>
    ///
    /// <para>Reset to false at the start of every call, so it always describes the
    /// outcome of the most recent fetch and never a stale earlier one.</para>
    /// </summary>
    public bool LastCallThrottled { get; private set; }

    /// <summary>
    /// The <c>Retry-After</c> delay the server sent with the most recent 429, or
    /// null when the most recent call was not throttled or the response carried no
    /// usable <c>Retry-After</c> header.
    ///
    /// <para>Only meaningful alongside <see cref="LastCallThrottled"/> == true.
    /// Covers both forms RFC 9110 allows: a delay in seconds
    /// (<c>Headers.RetryAfter.Delta</c>) and an absolute HTTP-date
    /// (<c>Headers.RetryAfter.Date</c>), which is converted to the time remaining
    /// until it. An HTTP-date that has already passed is treated as not provided
    /// (null), never as a negative delay to clamp.</para>
    /// </summary>
    public TimeSpan? LastRetryAfter { get; private set; }

    public async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<ServerLibraryGame>> FetchAsync(System.Threading.CancellationToken ct = default)
    {
        // Both flags are cleared before any early return. A signed-out or failed call therefore
        // never reports an earlier 429.
        LastCallThrottled = false;
        LastRetryAfter = null;

        var token = _auth.AccessToken;
        if (string.IsNullOrEmpty(token))
        {
            WriteToDebugFiles("FetchAsync: NO ACCESS TOKEN -- not signed in at this moment, " +
                              "returning 0 games.");
            return Array.Empty<ServerLibraryGame>();
        }

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, "https://cloud.example/api/platform/library");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await Http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode)
            {
                // 429 is the server's rate limiter, not the account genuinely
                // having zero connected platforms. Both return an empty array by
                // contract, so the flag is what tells a caller which one it was.
                if (resp.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                {
                    LastCallThrottled = true;

                    // Capture WHEN to retry, not just the fact of throttling.
                    // RFC 9110 permits either a delay in seconds or an absolute
                    // HTTP-date. An HTTP-date that has already passed is not
                    // stored as a "retry" -- it means a retry is available now.
                    var retryAfter = resp.Headers.RetryAfter;
                    // The delta form wins when present. The date form is used only when no delta
                    // was sent.
                    if (retryAfter?.Delta is TimeSpan delta)
                        LastRetryAfter = delta;
                    else if (retryAfter?.Date is DateTimeOffset when)
                    {
                        // For a date form, the wait is measured against the local clock. For
                        // example, a date 30 s ahead gives a 30 s wait, and a past date leaves the
                        // value null.
                        var wait = when - DateTimeOffset.UtcNow;
                        if (wait > TimeSpan.Zero) LastRetryAfter = wait;
                    }

                    WriteToDebugFiles("FetchAsync: HTTP 429 rate limited (Retry-After: " +
                                      ((LastRetryAfter?.TotalSeconds)?.ToString("0") ?? "not sent") +
                                      "s) -- NOT an empty account, caller must retry.");
                    return Array.Empty<ServerLibraryGame>();
                }
                WriteToDebugFiles($"FetchAsync: HTTP {(int)resp.StatusCode} {resp.StatusCode} from " +
                                  $"/api/platform/library -- returning 0 games.");
                return Array.Empty<ServerLibraryGame>();
            }

            var body = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            // A 200 without a "games" array returns empty, and LastCallThrottled stays false.
            if (!doc.RootElement.TryGetProperty("games", out var gamesEl) || gamesEl.ValueKind != JsonValueKind.Array)
            {
                WriteToDebugFiles($"FetchAsync: HTTP 200 but no 'games' array in the response " +
                                  $"(body {body.Length} chars) -- returning 0 games.");
                return Array.Empty<ServerLibraryGame>();
            }

            // The raw count is taken before filtering, so the success log can show how many rows
            // were dropped.
            var rawRows = gamesEl.GetArrayLength();
            var droppedBlank = 0;
            var list = new System.Collections.Generic.List<ServerLibraryGame>();

            foreach (var g in gamesEl.EnumerateArray())
            {
                // Non-string values, such as a numeric id, are read as blank and the row is
                // dropped.
                var provider = g.TryGetProperty("provider", out var pv) && pv.ValueKind == JsonValueKind.String
                    ? (pv.GetString() ?? "") : "";
                var id = g.TryGetProperty("id", out var iv) && iv.ValueKind == JsonValueKind.String
                    ? (iv.GetString() ?? "") : "";
                var name = g.TryGetProperty("name", out var nv) && nv.ValueKind == JsonValueKind.String
                    ? (nv.GetString() ?? "") : "";

                // A row with any blank identity or name cannot be matched by the
                // library's (provider, id) check, so drop it here at the remote
                // boundary.
                if (string.IsNullOrWhiteSpace(provider) ||
                    string.IsNullOrWhiteSpace(id) ||
                    string.IsNullOrWhiteSpace(name))
                {
                    droppedBlank++;
                    continue;
                }

                // A missing value, a non-number, or a value outside the Int32 range all become 0
                // minutes.
                var playtimeMinutes = g.TryGetProperty("playtimeMinutes", out var pmv) &&
                                      pmv.ValueKind == JsonValueKind.Number && pmv.TryGetInt32(out var pmi)
                    ? pmi : 0;

                // fetchedUtc is ISO-8601 UTC on the wire; parse defensively
                // and fall back to "now" rather than failing the whole call
                // on one malformed row.
                var fetchedUtc = DateTime.UtcNow;
                if (g.TryGetProperty("fetchedUtc", out var fv) && fv.ValueKind == JsonValueKind.String)
                {
                    try
                    {
                        // AssumeUniversal together with AdjustToUniversal reads a timestamp
                        // without an offset as UTC and converts an offset timestamp to UTC.
                        // SpecifyKind then marks the result as UTC.
                        if (DateTime.TryParse(fv.GetString(), System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                            out var parsed))
                            fetchedUtc = DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
                    }
                    catch { }
                }

                // `verified` (optional, absent = false).
                var verified = g.TryGetProperty("verified", out var vv) &&
                               vv.ValueKind == JsonValueKind.True;

                list.Add(new ServerLibraryGame
                {
                    Provider = provider,
                    Id = id,
                    Name = name,
                    PlaytimeMinutes = playtimeMinutes,
                    FetchedUtc = fetchedUtc,
                    Verified = verified,
                });
            }

            WriteToDebugFiles($"FetchAsync: HTTP 200, server sent {rawRows} row(s), dropped {droppedBlank} " +
                              $"for blank provider/id/name, returning {list.Count} game(s).");
            return list;
        }
        catch (System.Exception ex)
        {
            WriteToDebugFiles("FetchAsync: EXCEPTION -- " + ex.GetType().Name + ": " + ex.Message);
            return Array.Empty<ServerLibraryGame>();
        }
    }

    /// <summary>
    /// This 15-second client is separate from the history client's 20-second one, and it is shared
    /// across calls.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    // Appends a timestamped line to the cross-device library debug log.
    internal static void WriteToDebugFiles(string line)
    {
        // Logging failures are swallowed, so writing the debug log can never change what
        // FetchAsync returns.
        try
        {
            DebugLog.WriteToDebugFiles("CrossDevice-Library-Seed.txt",
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {line}{Environment.NewLine}");
        }
        catch { }
    }
}
