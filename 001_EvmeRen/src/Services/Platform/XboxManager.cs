/*
 * Calls three Xbox Live REST endpoints (title history, batched user stats and profile settings)
 * and turns their JSON replies into title records, a title-ID-to-minutes map and an
 * XboxProfileData. Every call takes the caller's xuid and an already-built Authorization header
 * value, and all calls share one static HttpClient. Failures never propagate to the caller. Title
 * history yields whatever was collected before the error, minutes yield whatever chunks succeeded,
 * and the profile call yields null. Minutes are requested in chunks of up to 100 IDs, and every
 * chunk writes into one shared dictionary that keeps the largest value per title.
 */
using System.Net.Http;
using System.Text.Json;

namespace EvmeRen.Services.Platform;

/// <summary>
/// Fetches Xbox Live title history, minutes played and profile data via the Xbox Live REST API.
/// </summary>
public class XboxManager
{
    /// <summary>
    /// Shared by all instances, so its 30-second timeout covers every request made here; headers
    /// are set on each request message rather than on the client so concurrent calls do not
    /// interfere.
    /// </summary>
    private static readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Fetches the full title history for a user.
    /// </summary>
    public async System.Threading.Tasks.Task<System.Collections.Generic.List<Models.XboxTitleInfo>> FetchTitleHistoryAsync(
        string xuid,
        string authHeader)
    {
        // Created outside the try so the catch path still returns it, holding any titles parsed
        // before the failure.
        var titles = new System.Collections.Generic.List<Models.XboxTitleInfo>();
        try
        {
            var url = $"https://titlehub.xboxlive.com/users/xuid({xuid})/titles/titlehistory/decoration/achievement,image,detail";
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Add("Authorization", authHeader);
            request.Headers.Add("x-xbl-client-name", "XboxApp");
            request.Headers.Add("x-xbl-client-type", "UWA");
            request.Headers.Add("x-xbl-client-version", "39.39.22001.0");
            request.Headers.Add("x-xbl-contract-version", "2");
            request.Headers.Add("Accept-Language", "en-US");

            var response = await _httpClient.SendAsync(request);
            // A non-2xx status throws here and lands in the catch below, giving the list as it
            // stands at that point.
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);

            // A reply without a "titles" property is treated as an empty history rather than an
            // error.
            if (!doc.RootElement.TryGetProperty("titles", out var titlesArray))
                return titles;

            foreach (var title in titlesArray.EnumerateArray())
            {
                var info = ParseTitleInfo(title);
                // Entries that ParseTitleInfo rejects for lacking a name are dropped silently.
                if (info != null)
                    titles.Add(info);
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[XboxManager] FetchTitleHistory error: {ex.Message}");
        }

        return titles;
    }

    /// <summary>
    /// Batch-fetches cumulative "Minutes Played" per title via the Xbox Live UserStats batch
    /// API for one account. Returns TitleId → max recorded minutes across those IDs.
    /// </summary>
    public async System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<string, int>> FetchMinutesPlayedAsync(
        string xuid,
        string authHeader,
        System.Collections.Generic.IEnumerable<string> titleIds)
    {
        // Case-insensitive keys, so the same ID returned in different casing merges into one
        // entry.
        var result = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(xuid) || string.IsNullOrWhiteSpace(authHeader) || titleIds == null)
            return result;

        // Deduplicate, keep only numeric IDs.
        var ids = new System.Collections.Generic.List<string>();
        var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var raw in titleIds)
        {
            var id = (raw ?? string.Empty).Trim();
            // Only all-digit IDs are sent, for example " 1739947436 " is trimmed and kept while
            // "abc1" or "" is skipped.
            if (id.Length == 0 || !IsDecimalId(id))
                continue;
            if (seen.Add(id)) ids.Add(id);
        }
        if (ids.Count == 0)
            return result;

        // Request the stats in chunks of at most 100 titles.
        for (var start = 0; start < ids.Count; start += 100)
        {
            // For 250 IDs this yields chunks starting at 0, 100 and 200 with sizes 100, 100 and
            // 50.
            var chunk = ids.GetRange(start, Math.Min(100, ids.Count - start));
            try
            {
                // Each chunk adds to the same result dictionary, so a chunk that throws keeps the
                // minutes already merged by earlier chunks.
                await FetchMinutesChunkAsync(xuid, authHeader, chunk, result).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[XboxManager] FetchMinutesPlayed chunk error: {ex.Message}");
            }
        }

        return result;
    }

    /// <summary>
    /// Performs one batch POST for up to 100 title IDs and merges every positive MinutesPlayed stat
    /// into the given dictionary. A non-success status or an empty body leaves the dictionary
    /// unchanged without throwing.
    /// </summary>
    private async System.Threading.Tasks.Task FetchMinutesChunkAsync(
        string xuid,
        string authHeader,
        System.Collections.Generic.List<string> titleIds,
        System.Collections.Generic.Dictionary<string, int> into)
    {
        // Minimal JSON request body built by hand.
        var sb = new System.Text.StringBuilder();
        // The body names the single xuid and lists one MinutesPlayed stat request per title ID,
        // comma-separated. For IDs 1 and 2 the stats array becomes
        // [{"name":"MinutesPlayed","titleid":"1"},{"name":"MinutesPlayed","titleid":"2"}].
        sb.Append("{\"arrangebyfield\":\"xuid\",\"xuids\":[\"").Append(JsonEscape(xuid)).Append("\"],\"groups\":[],\"stats\":[");
        for (var i = 0; i < titleIds.Count; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append("{\"name\":\"MinutesPlayed\",\"titleid\":\"").Append(JsonEscape(titleIds[i])).Append("\"}");
        }
        sb.Append("]}");

        using var request = new HttpRequestMessage(HttpMethod.Post, "https://userstats.xboxlive.com/batch");
        // TryAddWithoutValidation stores the values as given, so an unusual header value does not
        // throw at this point.
        request.Headers.TryAddWithoutValidation("Authorization", authHeader);
        request.Headers.TryAddWithoutValidation("x-xbl-contract-version", "2");
        request.Headers.TryAddWithoutValidation("Accept", "application/json");
        request.Headers.TryAddWithoutValidation("Accept-Language", "en-US");
        request.Content = new StringContent(sb.ToString(), System.Text.Encoding.UTF8, "application/json");

        using var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            return;

        var bodyText = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(bodyText))
            return;

        using var json = JsonDocument.Parse(bodyText);
        if (!json.RootElement.TryGetProperty("statlistscollection", out var coll) ||
            coll.ValueKind != JsonValueKind.Array)
            return;

        foreach (var entry in coll.EnumerateArray())
        {
            if (!entry.TryGetProperty("stats", out var stats) || stats.ValueKind != JsonValueKind.Array)
                continue;

            foreach (var stat in stats.EnumerateArray())
            {
                var name = stat.TryGetProperty("name", out var n) ? n.GetString() ?? string.Empty : string.Empty;
                if (!string.Equals(name, "MinutesPlayed", StringComparison.OrdinalIgnoreCase))
                    continue;

                // ToString reads the ID whether the reply encodes it as a JSON string or a number.
                var titleId = stat.TryGetProperty("titleid", out var tid) ? tid.ToString() ?? string.Empty : string.Empty;
                if (string.IsNullOrEmpty(titleId))
                    continue;

                if (!stat.TryGetProperty("value", out var val))
                    continue;

                var minutes = ParseIntFlexible(val);
                // Zero, negative or unparseable values are skipped so they never overwrite or
                // create an entry.
                if (minutes <= 0)
                    continue;

                // The larger value wins when an ID appears more than once, for example 120 then 95
                // leaves 120.
                if (!into.TryGetValue(titleId, out var existing) || minutes > existing)
                    into[titleId] = minutes;
            }
        }
    }

    /// <summary>
    /// Converts a stat value to int and returns 0 for anything it cannot read. A JSON number that
    /// is not a whole number, such as 12.5, fails TryGetInt64 and is not a string, so it also
    /// returns 0.
    /// </summary>
    private static int ParseIntFlexible(JsonElement val)
    {
        try
        {
            // Clamps large values, so 5000000000 becomes int.MaxValue instead of wrapping.
            if (val.ValueKind == JsonValueKind.Number && val.TryGetInt64(out var i64))
                return (int)Math.Min(i64, int.MaxValue);

            if (val.ValueKind == JsonValueKind.String)
            {
                var s = val.GetString() ?? string.Empty;
                // String values are parsed with invariant culture and rounded with Math.Round's
                // default to-even rule, so "90.6" gives 91 and "2.5" gives 2.
                if (double.TryParse(s, System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out var d))
                    return (int)Math.Round(d);
            }
        }
        catch { }
        return 0;
    }

    /// <summary>
    /// Escapes only backslashes and double quotes before text is placed inside the hand-built JSON
    /// string literals; null or empty input becomes an empty string.
    /// </summary>
    private static string JsonEscape(string s)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    /// <summary>
    /// Accepts only a non-empty string of ASCII digits 0-9, with no sign, spaces or separators.
    /// </summary>
    internal static bool IsDecimalId(string s)
    {
        if (string.IsNullOrEmpty(s)) return false;
        foreach (var ch in s)
        {
            if (ch is < '0' or > '9') return false;
        }

        return true;
    }

    /// <summary>
    /// Maps one titlehistory entry to a title record and returns null when the entry has no name.
    /// Missing optional sections leave their fields at the record's defaults.
    /// </summary>
    private static Models.XboxTitleInfo? ParseTitleInfo(JsonElement title)
    {
        var info = new Models.XboxTitleInfo
        {
            TitleId = title.TryGetProperty("titleId", out var tid) ? tid.ToString() : "",
            Name = title.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "",
            ModernTitleId = title.TryGetProperty("modernTitleId", out var mtid) ? mtid.GetString() : null,
            Type = title.TryGetProperty("type", out var tp) ? tp.GetString() : null,
        };

        if (string.IsNullOrEmpty(info.Name))
            return null;

        // "pfn" takes precedence, and "packageFamilyName" is read only when "pfn" is absent.
        if (title.TryGetProperty("pfn", out var pfn))
            info.Pfn = pfn.GetString();
        else if (title.TryGetProperty("packageFamilyName", out var pfn2))
            info.Pfn = pfn2.GetString();

        if (title.TryGetProperty("devices", out var devices))
        {
            foreach (var device in devices.EnumerateArray())
            {
                var d = device.GetString();
                if (d != null) info.Devices.Add(d);
            }
        }

        if (title.TryGetProperty("images", out var images))
        {
            foreach (var img in images.EnumerateArray())
            {
                var type = img.TryGetProperty("type", out var t) ? t.GetString() ?? "" : "";
                var url = img.TryGetProperty("url", out var u) ? u.GetString() ?? "" : "";
                if (string.IsNullOrEmpty(url)) continue;

                // Image types not listed are ignored, and when a type repeats the later URL
                // overwrites the earlier one.
                switch (type)
                {
                    case "BoxArt":      info.BoxArtUrl = url; break;
                    case "Poster":      info.PosterUrl = url; break;
                    case "SuperHeroArt": info.HeroArtUrl = url; break;
                    case "Logo":        info.LogoUrl = url; break;
                    case "BrandedKeyArt": info.KeyArtUrl = url; break;
                    case "TitledHeroArt": info.TitledHeroArtUrl = url; break;
                    case "SmallLogo":   info.SmallLogoUrl = url; break;
                }
            }
        }

        // Each count defaults to 0 when its property is absent within the achievement object.
        if (title.TryGetProperty("achievement", out var achievement))
        {
            info.TotalGamerscore = achievement.TryGetProperty("totalGamerscore", out var ts) ? ts.GetInt32() : 0;
            info.CurrentGamerscore = achievement.TryGetProperty("currentGamerscore", out var cs) ? cs.GetInt32() : 0;
            info.TotalAchievementCount = achievement.TryGetProperty("totalAchievements", out var ta) ? ta.GetInt32() : 0;
            info.UnlockedAchievementCount = achievement.TryGetProperty("currentAchievements", out var ca) ? ca.GetInt32() : 0;
        }

        if (title.TryGetProperty("detail", out var detail))
        {
            info.Description = detail.TryGetProperty("description", out var d) ? d.GetString() : null;
            info.PublisherName = detail.TryGetProperty("publisherName", out var p) ? p.GetString() : null;
            info.DeveloperName = detail.TryGetProperty("developerName", out var dev) ? dev.GetString() : null;
            info.ReleaseDate = detail.TryGetProperty("releaseDate", out var rd) ? rd.GetString() : null;
        }

        return info;
    }

    /// <summary>
    /// Fetches basic profile data (gamertag, avatar, gamerscore).
    /// </summary>
    public async System.Threading.Tasks.Task<XboxProfileData?> FetchProfileAsync(string xuid, string authHeader)
    {
        // Any failure returns null, whether it comes from a request error, a non-success status, a
        // missing "profileUsers" or "settings" property, or an empty profileUsers array.
        try
        {
            var url = $"https://profile.xboxlive.com/users/xuid({xuid})/profile/settings?settings=Gamertag,GameDisplayPicRaw,Gamerscore,AccountTier,TenureLevel";
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Add("Authorization", authHeader);
            request.Headers.Add("x-xbl-contract-version", "3");

            var response = await _httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);

            // Only the first user in the reply is read, because the URL asks for a single xuid.
            var profileUser = doc.RootElement
                .GetProperty("profileUsers")[0];

            var settings = profileUser.GetProperty("settings");

            var profile = new XboxProfileData();
            foreach (var setting in settings.EnumerateArray())
            {
                var id = setting.TryGetProperty("id", out var sid) ? sid.GetString() ?? "" : "";
                // Every setting value is read as a string, and numeric settings are converted
                // below.
                var value = setting.TryGetProperty("value", out var sv) ? sv.GetString() ?? "" : "";

                switch (id)
                {
                    case "Gamertag":
                        profile.Gamertag = value;
                        break;
                    case "GameDisplayPicRaw":
                        profile.GamerPicUrl = value;
                        break;
                    case "Gamerscore":
                        // A Gamerscore that does not parse as an int leaves gs at 0.
                        int.TryParse(value, out var gs);
                        profile.Gamerscore = gs;
                        break;
                    case "AccountTier":
                        profile.AccountTier = value;
                        break;
                    case "TenureLevel":
                        int.TryParse(value, out var tenure);
                        profile.TenureYears = tenure;
                        break;
                }
            }

            return profile;
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>
/// The string properties default to empty strings, so a setting missing from the reply leaves ""
/// rather than null.
/// </summary>
public class XboxProfileData
{
    public string Gamertag { get; set; } = "";
    public string GamerPicUrl { get; set; } = "";
    public int Gamerscore { get; set; }
    public string AccountTier { get; set; } = "";
    public int TenureYears { get; set; }
}
