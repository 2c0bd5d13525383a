/*
 * Talks to the speedrun.com REST API over HttpClient and adapts run submission to the app's
 * submission-target interface. Each public client method creates its own short-lived HttpClient
 * through NewClient and parses the reply with JsonDocument. GetStr and GetIntl read fields and
 * return null for anything absent or of the wrong JSON type. Non-success statuses and exceptions
 * become negative results (false, null, empty lists or "not found") instead of propagating.
 * SpeedrunComSubmissionTarget loads the stored API key, passes it with the package to the client,
 * and maps the client's result onto Submitted, FailedFallback or Failed.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using EvmeRen.Models.Speedrun;

namespace EvmeRen.Services.Speedrun;

/// <summary>
/// Direct speedrun.com API client: checks a personal API key, searches games,
/// fetches game details (ruleset, platforms, categories, variables) and submits
/// runs. Every network call is bounded by a timeout and swallows failures,
/// returning null / false / an empty result instead of throwing.
/// </summary>
public sealed class SpeedrunComClient : ISpeedrunComClient
{
    /// <summary>
    /// Default API root, used by the parameterless constructor and whenever a null root is passed
    /// to the other constructor.
    /// </summary>
    private const string Api = "https://www.speedrun.com/api/v1";

    private readonly string _api;

    public SpeedrunComClient() : this(Api) { }

    /// <summary>Points the client at another API root (a mirror or a local test server).</summary>
    public SpeedrunComClient(string apiBase) => _api = (apiBase ?? Api).TrimEnd('/');

    /// <summary>
    /// Each call gets a fresh client, which the caller disposes through its using declaration. The
    /// key header is added only for a non-blank key, so search, details and status requests send no
    /// key. A request that runs past the 30-second timeout throws, and the caller's catch turns
    /// that into its failure result.
    /// </summary>
    private static HttpClient NewClient(string? apiKey = null)
    {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        // Identify the client to the API on every request.
        http.DefaultRequestHeaders.Add("User-Agent", "EvmeRen-Speedrun/1.0");
        if (!string.IsNullOrWhiteSpace(apiKey))
            http.DefaultRequestHeaders.Add("X-API-Key", apiKey);
        return http;
    }

    /// <summary>GET /profile with the key — 200 means the key works. Best-effort
    /// username via data.names.international when present.</summary>
    public async Task<SpeedrunComKeyCheck> ValidateKeyAsync(string apiKey)
    {
        // A blank key is rejected without any network request.
        if (string.IsNullOrWhiteSpace(apiKey)) return new SpeedrunComKeyCheck { Ok = false };
        try
        {
            using var http = NewClient(apiKey);
            var resp = await http.GetAsync(_api + "/profile").ConfigureAwait(false);
            // The key is judged by the HTTP status alone, so any non-2xx reply (for example 401 or
            // 403) means the key does not work.
            if (!resp.IsSuccessStatusCode) return new SpeedrunComKeyCheck { Ok = false };
            var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);
            // Login stays null when any level of data.names.international is missing, and Ok is
            // still true because the status already proved the key works.
            string? login = null;
            if (doc.RootElement.TryGetProperty("data", out var data) &&
                data.TryGetProperty("names", out var names) &&
                names.TryGetProperty("international", out var intl)) login = intl.GetString();
            return new SpeedrunComKeyCheck { Ok = true, Login = login };
        }
        catch { return new SpeedrunComKeyCheck { Ok = false }; }
    }

    /// <summary>GET /games?name=query — up to 20 matches for the library picker.</summary>
    public async Task<IReadOnlyList<SpeedrunComGame>> SearchGamesAsync(string query)
    {
        // The same list is returned on every path, so callers get an empty list rather than null
        // when there is no query, a failed request or an exception.
        var list = new List<SpeedrunComGame>();
        if (string.IsNullOrWhiteSpace(query)) return list;
        try
        {
            using var http = NewClient();
            // The query is percent-escaped, so "Super Mario 64" is sent as "Super%20Mario%2064".
            // The max parameter caps the reply at 20 games.
            var resp = await http.GetAsync(_api + "/games?name=" + Uri.EscapeDataString(query) + "&max=20").ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return list;
            var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);
            // A missing or non-array "data" leaves the list empty.
            if (doc.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
            {
                foreach (var g in data.EnumerateArray())
                {
                    // Name falls back to the game id when there is no international name, and to
                    // an empty string when neither exists.
                    list.Add(new SpeedrunComGame
                    {
                        Id = GetStr(g, "id") ?? string.Empty,
                        Name = GetIntl(g) ?? GetStr(g, "id") ?? string.Empty,
                        Abbreviation = GetStr(g, "abbreviation"),
                        WebLink = GetStr(g, "weblink")
                    });
                }
            }
        }
        catch { /* best-effort */ }
        // The catch falls through to this return, so games added before a mid-loop exception are
        // still returned.
        return list;
    }

    /// <summary>
    /// GET /games/{id} (+platforms), GET /games/{id}/categories and
    /// GET /games/{id}/variables for the library editor. Null on any error. Captures
    /// whether video is required (ruleset.require-video), whether emulators are allowed
    /// (ruleset.emulators-allowed), the timing settings, the platforms, the categories
    /// and the variables with their values.
    /// </summary>
    public async Task<SpeedrunComGameDetails?> GetGameDetailsAsync(string gameId)
    {
        // A blank id returns null without any request.
        if (string.IsNullOrWhiteSpace(gameId)) return null;
        try
        {
            // One client serves all three requests that follow.
            using var http = NewClient();

            // 1) Game (with platforms embedded) + its ruleset in one request.
            var gResp = await http.GetAsync(_api + "/games/" + Uri.EscapeDataString(gameId) + "?embed=platforms").ConfigureAwait(false);
            // Details are created before the status check, so a failed game request still lets the
            // category and variable sections fill their lists. GameName then keeps its default.
            var details = new SpeedrunComGameDetails { GameId = gameId };
            // A non-success status skips only this section, whereas an exception in any of the
            // three sections discards everything and returns null.
            if (gResp.IsSuccessStatusCode)
            {
                var json = await gResp.Content.ReadAsStringAsync().ConfigureAwait(false);
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("data", out var data))
                {
                    details.GameName = GetIntl(data) ?? gameId;
                    details.Abbreviation = GetStr(data, "abbreviation");
                    details.WebLink = GetStr(data, "weblink");
                    if (data.TryGetProperty("ruleset", out var ruleset) && ruleset.ValueKind == JsonValueKind.Object)
                    {
                        // Video counts as required only for a JSON true. Emulators count as
                        // allowed unless the value is literally false, so "emulators-allowed":
                        // null gives true. A missing key leaves the model's default in place.
                        if (ruleset.TryGetProperty("require-video", out var rv)) details.RequireVideo = rv.ValueKind == JsonValueKind.True;
                        if (ruleset.TryGetProperty("emulators-allowed", out var ea)) details.EmulatorsAllowed = ea.ValueKind != JsonValueKind.False;
                        if (ruleset.TryGetProperty("show-milliseconds", out var sm)) details.ShowMilliseconds = sm.ValueKind == JsonValueKind.True;
                        // default-time is copied only when it is a string.
                        if (ruleset.TryGetProperty("default-time", out var dt) && dt.ValueKind == JsonValueKind.String) details.DefaultTime = dt.GetString();
                        if (ruleset.TryGetProperty("run-times", out var rt) && rt.ValueKind == JsonValueKind.Array)
                        {
                            // Non-string entries in run-times are skipped.
                            foreach (var t in rt.EnumerateArray()) if (t.ValueKind == JsonValueKind.String) details.RunTimes.Add(t.GetString()!);
                        }
                    }

                    // With embed=platforms, "platforms" is an object wrapping its own "data"
                    // array, which is why the lookup is nested.
                    if (data.TryGetProperty("platforms", out var plats) &&
                        plats.TryGetProperty("data", out var pArr) && pArr.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var p in pArr.EnumerateArray())
                            details.Platforms.Add(new SpeedrunComPlatform
                            {
                                Id = GetStr(p, "id") ?? "",
                                Name = GetIntl(p) ?? GetStr(p, "name") ?? ""
                            });
                    }
                }
            }

            // 2) Categories
            var cResp = await http.GetAsync(_api + "/games/" + Uri.EscapeDataString(gameId) + "/categories").ConfigureAwait(false);
            // The category list fills only when this request succeeds; otherwise it stays as the
            // model created it.
            if (cResp.IsSuccessStatusCode)
            {
                var json = await cResp.Content.ReadAsStringAsync().ConfigureAwait(false);
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
                {
                    // A category is per-level only when "type" is exactly "per-level"; a missing
                    // type is treated as "per-game".
                    foreach (var c in data.EnumerateArray())
                        details.Categories.Add(new SpeedrunComCategory
                        {
                            Id = GetStr(c, "id") ?? "",
                            Name = GetStr(c, "name") ?? "",
                            IsPerLevel = (GetStr(c, "type") ?? "per-game") == "per-level"
                        });
                }
            }

            // 3) Variables (subcategories and other run variables)
            var vResp = await http.GetAsync(_api + "/games/" + Uri.EscapeDataString(gameId) + "/variables").ConfigureAwait(false);
            if (vResp.IsSuccessStatusCode)
            {
                var json = await vResp.Content.ReadAsStringAsync().ConfigureAwait(false);
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
                {
                    foreach (var v in data.EnumerateArray())
                    {
                        // The subcategory and mandatory flags are true only for a JSON true;
                        // absent, null or false all give false.
                        var variable = new SpeedrunComVariable
                        {
                            Id = GetStr(v, "id") ?? "",
                            Name = GetStr(v, "name") ?? "",
                            IsSubcategory = v.TryGetProperty("is-subcategory", out var sc) && sc.ValueKind == JsonValueKind.True,
                            Mandatory = v.TryGetProperty("mandatory", out var md) && md.ValueKind == JsonValueKind.True
                        };
                        // "values.values" is an object keyed by value id. Each property name
                        // becomes the value Id, and the label falls back to that id when "label"
                        // is missing or not a string.
                        if (v.TryGetProperty("values", out var values) && values.TryGetProperty("values", out var valDict) && valDict.ValueKind == JsonValueKind.Object)
                        {
                            foreach (var val in valDict.EnumerateObject())
                                variable.Values.Add(new SpeedrunComVariableValue
                                {
                                    Id = val.Name,
                                    Label = GetStr(val.Value, "label") ?? val.Name
                                });
                        }
                        // A variable is kept even when it has no values.
                        details.Variables.Add(variable);
                    }
                }
            }
            // Reached even when all three requests returned non-success statuses, giving details
            // that hold only GameId.
            return details;
        }
        catch { return null; }
    }

    /// <summary>
    /// POST /runs — submits the package's category, times (real time and, when known,
    /// in-game time in seconds), emulated flag, platform, region, comment, video link and
    /// variable values. Any failure asks the caller to fall back to the browser.
    /// </summary>
    public async Task<SpeedrunComSubmitResult> SubmitRunAsync(string apiKey, SubmissionPackage package)
    {
        // Validation happens before any request. A missing key, package or category asks the
        // caller to use the browser instead.
        if (string.IsNullOrWhiteSpace(apiKey) || package is null || string.IsNullOrWhiteSpace(package.SpeedrunComCategoryId))
            return new SpeedrunComSubmitResult { Ok = false, RequiresBrowserFallback = true, Error = "missing key/category" };

        try
        {
            // Milliseconds become seconds rounded to three decimals. For example, 3723456 ms
            // becomes 3723.456.
            var realtimeSec = Math.Round(package.FinalRtaMs / 1000.0, 3);
            var times = new Dictionary<string, object> { ["realtime"] = realtimeSec };
            // Real time is always sent; in-game time is sent only when the package has it.
            if (package.FinalIgtMs.HasValue)
                times["ingame"] = Math.Round(package.FinalIgtMs.Value / 1000.0, 3);

            // The body is a dictionary so optional fields are left out entirely rather than
            // serialised as null.
            var body = new Dictionary<string, object>
            {
                ["category"] = package.SpeedrunComCategoryId,
                ["times"] = times,
                ["emulated"] = package.Emulated
            };
            if (!string.IsNullOrEmpty(package.PlatformId)) body["platform"] = package.PlatformId;
            if (!string.IsNullOrEmpty(package.Region)) body["region"] = package.Region;
            if (!string.IsNullOrEmpty(package.Comment)) body["comment"] = package.Comment;
            // Serialises as {"links":[{"uri":"..."}]}, a single-link list.
            if (!string.IsNullOrEmpty(package.VideoUrl)) body["video"] = new { links = new[] { new { uri = package.VideoUrl } } };
            // Each entry serialises as {"<variable id>":{"kind":"pre-defined","value":"<value
            // id>"}}. A repeated key overwrites the earlier entry.
            if (package.VariableValues.Count > 0)
            {
                // One entry per variable id, each naming a pre-defined value id.
                var vars = new Dictionary<string, object>();
                foreach (var kv in package.VariableValues)
                    vars[kv.Key] = new { kind = "pre-defined", value = kv.Value };
                body["variables"] = vars;
            }

            var json = JsonSerializer.Serialize(body);
            using var http = NewClient(apiKey);
            // The key header is attached only to this client. The body is read before the status
            // is checked so that the failure path can pull an error message from it.
            var resp = await http.PostAsync(_api + "/runs", new StringContent(json, Encoding.UTF8, "application/json")).ConfigureAwait(false);
            var respBody = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);

            if (resp.IsSuccessStatusCode)
            {
                string? runId = null, url = null;
                // A success body that cannot be parsed still yields Ok, with a null RunId and Url.
                try
                {
                    using var doc = JsonDocument.Parse(respBody);
                    if (doc.RootElement.TryGetProperty("data", out var data))
                    {
                        runId = GetStr(data, "id");
                        url = GetStr(data, "weblink");
                    }
                }
                catch { /* ignore — success already established by the HTTP status */ }
                return new SpeedrunComSubmitResult { Ok = true, RunId = runId, Url = url };
            }

            // Every non-success status is reported with the fallback flag and a shortened error
            // text.
            return new SpeedrunComSubmitResult
            {
                Ok = false,
                RequiresBrowserFallback = true,
                Error = ShortError(respBody)
            };
        }
        catch (Exception ex)
        {
            // Timeouts, network errors and serialisation errors surface their exception message,
            // also with the fallback flag.
            return new SpeedrunComSubmitResult { Ok = false, RequiresBrowserFallback = true, Error = ex.Message };
        }
    }

    /// <summary>GET /runs/{id} — review status of a submitted run. Maps the API's
    /// <c>status.status</c> ("verified", "rejected", anything else pending) onto
    /// <see cref="SpeedrunSubmissionStatus"/>.
    /// </summary>
    public async Task<SpeedrunComRunStatus> GetRunStatusAsync(string runId)
    {
        // A blank run id reports not found without any request.
        if (string.IsNullOrWhiteSpace(runId)) return new SpeedrunComRunStatus { Found = false };
        try
        {
            using var http = NewClient();
            var resp = await http.GetAsync(_api + "/runs/" + Uri.EscapeDataString(runId)).ConfigureAwait(false);
            // Any non-success status, such as 404, reads as not found.
            if (!resp.IsSuccessStatusCode) return new SpeedrunComRunStatus { Found = false };
            var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("data", out var data) &&
                data.TryGetProperty("status", out var st))
            {
                // A missing or non-string status becomes "new", which falls to Pending like any
                // value other than "verified" or "rejected".
                var s = GetStr(st, "status") ?? "new";
                var status = s switch
                {
                    "verified" => SpeedrunSubmissionStatus.Verified,
                    "rejected" => SpeedrunSubmissionStatus.Rejected,
                    _ => SpeedrunSubmissionStatus.Pending
                };
                return new SpeedrunComRunStatus
                {
                    Found = true,
                    Status = status,
                    Reason = GetStr(st, "reason")
                };
            }
        }
        catch { /* best-effort */ }
        // Reached when "data" or "status" is absent, or when any exception was caught.
        return new SpeedrunComRunStatus { Found = false };
    }

    /// <summary>
    /// Returns null for a missing property or any non-string kind, such as a number or JSON null.
    /// TryGetProperty throws when the element is not an object, and the calling method's catch
    /// absorbs that.
    /// </summary>
    private static string? GetStr(JsonElement el, string prop) =>
        el.TryGetProperty(prop, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    /// <summary>
    /// Reads names.international and returns null unless the whole path exists and ends in a
    /// string.
    /// </summary>
    private static string? GetIntl(JsonElement el)
    {
        if (el.TryGetProperty("names", out var names) &&
            names.TryGetProperty("international", out var intl) &&
            intl.ValueKind == JsonValueKind.String) return intl.GetString();
        return null;
    }

    private static string ShortError(string body)
    {
        // An empty response body gives an empty error string.
        if (string.IsNullOrEmpty(body)) return string.Empty;
        try
        {
            using var doc = JsonDocument.Parse(body);
            // A JSON "message" string, when present, is preferred over the raw body.
            if (doc.RootElement.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String)
                return m.GetString() ?? string.Empty;
        }
        catch { /* ignore */ }
        // Otherwise the raw body is used, cut to its first 200 characters so that a long non-JSON
        // reply, such as an HTML error page, stays short.
        return body.Length > 200 ? body[..200] : body;
    }
}

/// <summary>
/// speedrun.com run-submission target. Submits through <see cref="ISpeedrunComClient"/>
/// with the API key held by <see cref="SpeedrunSubmissionStore"/>; reports a browser
/// fallback when no key is stored or the API rejects the submission.
/// </summary>
public sealed class SpeedrunComSubmissionTarget : ISpeedrunSubmissionTarget
{
    private readonly ISpeedrunComClient _client;
    private readonly SpeedrunSubmissionStore _store;

    public SpeedrunComSubmissionTarget(ISpeedrunComClient client, SpeedrunSubmissionStore store)
    {
        _client = client;
        _store = store;
    }

    /// <summary>
    /// Identifier for this target; DisplayName below uses the same text.
    /// </summary>
    public string Key => "speedrun.com";
    public string DisplayName => "speedrun.com";

    public async Task<SubmissionTargetResult> SubmitAsync(SubmissionPackage package)
    {
        // The store must finish loading before its key is read, or a stored key could look absent.
        await _store.EnsureLoadedAsync().ConfigureAwait(false);
        var apiKey = _store.SpeedrunComApiKey;
        // No stored key means no request is made; the caller is asked to fall back to the browser.
        if (string.IsNullOrWhiteSpace(apiKey))
            return SubmissionTargetResult.FailedFallback("not signed in");

        var result = await _client.SubmitRunAsync(apiKey!, package).ConfigureAwait(false);
        // Ok maps to Submitted, a set fallback flag maps to FailedFallback, and any other failure
        // becomes a plain Failed carrying the client's error.
        if (result.Ok)
            return SubmissionTargetResult.Submitted(result.RunId, result.Url);
        if (result.RequiresBrowserFallback)
            return SubmissionTargetResult.FailedFallback(result.Error);
        return SubmissionTargetResult.Failed(result.Error);
    }
}
