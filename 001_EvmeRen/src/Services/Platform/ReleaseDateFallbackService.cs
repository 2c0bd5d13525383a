/*
 * Resolves a game's release date by asking the Steam store details endpoint first, but only when
 * the app id belongs to Steam or no platform is given. If that yields nothing usable, it falls
 * back to a SteamGridDB name search followed by a per-hit game lookup. The first date that passes
 * the format check is normalized and compared with the date from OriginalReleaseDateService, and
 * the earlier one is returned with its year. The fetch helpers swallow their failures as empty
 * candidates, so an unresolved game yields ("N/A", "").
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using EvmeRen.Helpers;

namespace EvmeRen.Services.Platform;

/// <summary>
/// Fetches release dates from various APIs with fallback priority.
/// 
/// PRIORITY ORDER for the store date:
/// 1. Steam Store API (primary)
/// 2. SteamGridDB (fallback)
/// 
/// The store date is then compared against the date resolved by OriginalReleaseDateService,
/// and the EARLIER of the two is returned.
/// </summary>
public static class ReleaseDateFallbackService
{
    /// <summary>
    /// One client serves every request in this class; the 15-second timeout bounds each call and
    /// surfaces as an exception that the fetch helpers catch and turn into an empty result.
    /// </summary>
    private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    
    /// <summary>
    /// Fetches release date with fallback priority (Steam, then SteamGridDB), also resolves
    /// the original release date and returns the earlier of the two dates.
    /// </summary>
    public static async Task<(string releaseDate, string year)> FetchReleaseDateWithFallbackAsync(
        string gameName, string appId = "", string platform = "")
    {
        string releaseDate = "";
        string storeDate = "";
        // A blank platform counts as Steam. A platform such as " steam " also matches after
        // trimming and the case-insensitive compare, so only app ids from another named store skip
        // the Steam endpoint.
        bool appIdIsSteam = string.IsNullOrWhiteSpace(platform)
                            || string.Equals(platform.Trim(), "Steam", StringComparison.OrdinalIgnoreCase);

        if (!string.IsNullOrEmpty(appId) && appIdIsSteam)
        {
            var steamResult = await TryFetchFromSteamAsync(appId);
            releaseDate = steamResult.releaseDate;
            if (!string.IsNullOrEmpty(releaseDate) && IsValidDateFormat(releaseDate))
                storeDate = UtilityHelpers.NormalizeDateFormat(releaseDate);
        }

        // SteamGridDB runs whenever Steam produced no valid date: when Steam was skipped, when it
        // failed, or when its date text fails IsValidDateFormat.
        if (string.IsNullOrEmpty(storeDate))
        {
            var sgResult = await TryFetchFromSteamGridDBAsync(gameName, appId);
            // releaseDate is simply overwritten here; only storeDate carries a usable result
            // forward.
            releaseDate = sgResult.releaseDate;
            if (!string.IsNullOrEmpty(releaseDate) && IsValidDateFormat(releaseDate))
                storeDate = UtilityHelpers.NormalizeDateFormat(releaseDate);
        }

        // With no platform but an app id, the original-date lookup is told the platform is Steam;
        // with neither, it gets an empty platform.
        string effectivePlatform = !string.IsNullOrWhiteSpace(platform)
            ? platform
            : !string.IsNullOrWhiteSpace(appId) ? "Steam" : "";
        string? originalDate = await TryFetchOriginalAsync(gameName, effectivePlatform, appId);

        // The original date is passed first, so it wins ties. If only one of the two parses, that
        // one is returned unchanged.
        string best = EarlierOf(originalDate, storeDate);
        if (!string.IsNullOrEmpty(best))
            return (best, UtilityHelpers.ExtractYearFromFormattedDate(best));

        // The sentinel matches the value IsValidDateFormat rejects, so feeding this result back in
        // is treated as no date.
        return ("N/A", "");
    }

    /// <summary>OriginalReleaseDateService run. Never throws — failures are simply
    /// treated as "no candidate".</summary>
    private static async Task<string?> TryFetchOriginalAsync(string gameName, string platform, string appId)
    {
        // The catch covers both a synchronous throw and a faulted task from ResolveOneAsync, so
        // the caller only ever sees a date string or null.
        try
        {
            return await OriginalReleaseDateService
                .ResolveOneAsync(gameName ?? "", platform ?? "", appId ?? "")
                .ConfigureAwait(false);
        }
        catch { return null; }
    }

    /// <summary>
    /// Parses two formatted dates and returns the earlier as its formatted string.
    /// If one is empty/unparseable → returns the other. If both are → returns "".
    /// Never throws.
    /// </summary>
    public static string EarlierOf(string? a, string? b)
    {
        bool aOk = OriginalReleaseDateService.TryParse(a, out var da);
        bool bOk = OriginalReleaseDateService.TryParse(b, out var db);
        // Equal dates return a, and each string is returned exactly as given, not reformatted.
        if (aOk && bOk) return da <= db ? a! : b!;
        if (aOk) return a!;
        if (bOk) return b!;
        return "";
    }

    /// <summary>
    /// Accepts exact MM/dd/yyyy first, then any format DateTime.TryParse understands under the
    /// invariant culture, as the stores' English dates are written; empty and "N/A" always fail.
    /// </summary>
    private static bool IsValidDateFormat(string date)
    {
        if (string.IsNullOrWhiteSpace(date) || date == "N/A")
            return false;
        
        // The parsed value is discarded; only validity matters. Zero-padded MM/dd/yyyy is tried
        // first, then the looser parse accepts forms like "Mar 12, 2019".
        if (DateTime.TryParseExact(date, "MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsed))
            return true;
        
        if (DateTime.TryParse(date, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parsed))
            return true;
        
        return false;
    }
    
    /// <summary>
    /// Fetches release date from Steam Store API
    /// </summary>
    private static async Task<(string releaseDate, string year)> TryFetchFromSteamAsync(string appId)
    {
        try
        {
            // The l=english and cc=us parameters fix the store's language and region, so the date
            // text comes back in the English form the invariant-culture check expects.
            var url = $"https://store.steampowered.com/api/appdetails?appids={appId}&l=english&cc=us";
            var response = await _httpClient.GetAsync(url);
            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();
                // The response is keyed by the app id itself, so the path is
                // {appId}.data.release_date.date. Any missing level falls through to the empty
                // result.
                var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty(appId, out var appElement))
                {
                    if (appElement.TryGetProperty("data", out var dataElement))
                    {
                        if (dataElement.TryGetProperty("release_date", out var releaseDateElement))
                        {
                            if (releaseDateElement.TryGetProperty("date", out var dateElement))
                            {
                                var date = dateElement.GetString() ?? "";
                                if (!string.IsNullOrEmpty(date))
                                {
                                    // The year is taken from the normalized form, while the raw
                                    // date is returned; the caller re-validates and normalizes it
                                    // anyway.
                                    return (date, UtilityHelpers.ExtractYearFromFormattedDate(UtilityHelpers.NormalizeDateFormat(date)));
                                }
                            }
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
        }
        
        return ("", "");
    }
    
    /// <summary>
    /// Fetches release date from SteamGridDB API (fallback)
    /// </summary>
    private static async Task<(string releaseDate, string year)> TryFetchFromSteamGridDBAsync(string gameName, string appId = "")
    {
        try
        {
            // Without a stored SteamGridDB key, the whole fallback is skipped and no request is
            // made.
            string apiKey = Core.SettingsService.GetSetting("SteamGridDBApiKey", "");
            if (string.IsNullOrEmpty(apiKey))
            {
                return ("", "");
            }
            
            var searchUrl = $"https://www.steamgriddb.com/api/v2/search/autocomplete/{Uri.EscapeDataString(gameName)}";
            using var searchRequest = new HttpRequestMessage(HttpMethod.Get, searchUrl);
            searchRequest.Headers.Add("Authorization", $"Bearer {apiKey}");
            var response = await _httpClient.SendAsync(searchRequest);
            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();
                var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("data", out var dataArray))
                {
                    // Autocomplete hits are tried in the order returned, and each costs a second
                    // request. The first hit whose details carry a non-empty release_date is
                    // returned, and the later hits are not fetched.
                    foreach (var item in dataArray.EnumerateArray())
                    {
                        if (item.TryGetProperty("id", out var idElement))
                        {
                            var gameId = idElement.ToString();
                            var gameUrl = $"https://www.steamgriddb.com/api/v2/games/game/{gameId}";
                            using var gameRequest = new HttpRequestMessage(HttpMethod.Get, gameUrl);
                            gameRequest.Headers.Add("Authorization", $"Bearer {apiKey}");
                            var gameResponse = await _httpClient.SendAsync(gameRequest);
                            if (gameResponse.IsSuccessStatusCode)
                            {
                                var gameJson = await gameResponse.Content.ReadAsStringAsync();
                                var gameDoc = JsonDocument.Parse(gameJson);
                                if (gameDoc.RootElement.TryGetProperty("data", out var gameData))
                                {
                                    if (gameData.TryGetProperty("release_date", out var releaseDateElement))
                                    {
                                        // GetString throws if release_date is present but not a
                                        // JSON string; the outer catch then ends the search, and
                                        // the remaining hits are not tried.
                                        var date = releaseDateElement.GetString() ?? "";
                                        if (!string.IsNullOrEmpty(date))
                                        {
                                            return (date, UtilityHelpers.ExtractYearFromFormattedDate(UtilityHelpers.NormalizeDateFormat(date)));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
        }
        
        return ("", "");
    }
}
