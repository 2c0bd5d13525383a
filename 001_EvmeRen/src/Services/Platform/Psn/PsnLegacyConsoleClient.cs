using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models;

namespace EvmeRen.Services.Platform.Psn;

/// <summary>
/// Fetches the account's OLD PlayStation (PS3/Vita) trophy sets from the
/// signed-in user's trophy titles feed, using the account's own access token.
/// </summary>
public sealed class PsnLegacyConsoleClient
{
    /// <summary>
    /// A single shared client is used for every call. The 30-second timeout applies to each
    /// request, not to the whole paging run.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>Returns the account's PS3 and Vita trophy sets as
    /// <see cref="PsnLibraryClient.PsnTitle"/> rows, with each title's
    /// Bronze/Silver/Gold/Platinum counts cached so the rows carry a trophy
    /// total from the first load. PS4/PS5 sets and unrecognised platforms are
    /// skipped. When a page fails, paging stops and the titles collected so far
    /// are returned.</summary>
    public async Task<List<PsnLibraryClient.PsnTitle>> GetLegacyConsoleTitlesAsync(
        string accessToken, CancellationToken ct = default)
    {
        var result = new List<PsnLibraryClient.PsnTitle>();
        // With no token, no request is made at all and the result is simply an empty list.
        if (string.IsNullOrWhiteSpace(accessToken)) return result;

        // This dedupes across all pages, ignoring case, so a set repeated on a later page is added
        // only once.
        var seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        var offset = 0;
        // This flag lives outside the page loop, so the token is renewed at most once per call,
        // not once per page.
        var renewalTried = false;

        for (var page = 0; page < MaxPages; page++)
        {
            var url = $"{TrophyTitlesUrl}?limit={PageSize}&offset={offset}";

            // One attempt (bounded retry for a renewed credential): a page that
            // never arrives ends paging, but everything already collected survives.
            string body = string.Empty;
            var pageFailed = false;
            // There are at most two attempts: the first, plus one retry when a renewal succeeded.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    using var req = new HttpRequestMessage(HttpMethod.Get, url);
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                    req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    using var res = await Http.SendAsync(req, ct).ConfigureAwait(false);
                    if (res.IsSuccessStatusCode)
                    {
                        body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                        break;
                    }

                    // A mid-flight renewal stales the token this loop captured;
                    // one retry carrying the fresh credential keeps a long page
                    // from being dropped by a token that died under it. NEVER
                    // loops: a second rejection fails the page.
                    if (attempt == 0 && !renewalTried && PsnTokenRenewal.IsTokenRejection(res.StatusCode))
                    {
                        renewalTried = true;
                        var fresh = await PsnTokenRenewal.TryRenewAsync(accessToken, ct).ConfigureAwait(false);
                        // If renewal returns nothing usable, control falls through and the page is
                        // marked as failed.
                        if (!string.IsNullOrWhiteSpace(fresh)) { accessToken = fresh; continue; }
                    }

                    pageFailed = true;
                    break;
                }
                catch (Exception ex)
                {
                    // Cancellation lands here as well, which ends paging and still returns the
                    // partial list.
                    Log($"trophyTitles page {page} failed: {ex.Message} -- keeping {result.Count} found so far");
                    pageFailed = true;
                    break;
                }
            }

            if (pageFailed)
            {
                // Stop paging; keep what was collected.
                break;
            }

            int foundOnPage;
            try
            {
                using var doc = JsonDocument.Parse(body);
                // This break exits the page loop, not just this page, so the titles already
                // collected are returned.
                if (!doc.RootElement.TryGetProperty("trophyTitles", out var titles) || titles.ValueKind != JsonValueKind.Array)
                {
                    // A page without a trophyTitles array ends paging.
                    break;
                }

                foundOnPage = 0;
                foreach (var t in titles.EnumerateArray())
                {
                    // Every entry is counted, including skipped ones. This keeps the full-page
                    // test valid when a page holds only PS4 or PS5 sets.
                    foundOnPage++;

                    var platform = ReadString(t, "trophyTitlePlatform"); // comma-joined, e.g. "PS4,PSVITA"
                    var console = ConsoleFor(platform);
                    if (console.Length == 0) continue; // PS4/PS5 or an unrecognised platform

                    var id = ReadString(t, "npCommunicationId");
                    if (string.IsNullOrWhiteSpace(id)) { continue; }
                    // When the same id appears more than once, the first occurrence wins.
                    if (!seen.Add(id)) { continue; }

                    var defined = ReadCounts(t, "definedTrophies");
                    var earned = ReadCounts(t, "earnedTrophies");

                    // Cache the set's counts up front so games show a trophy
                    // total on first load.
                    try
                    {
                        // The communication id is passed in both id positions. A failure to cache
                        // is ignored, and the row is still added with its counts.
                        PsnTrophySetIndex.RecordWithCounts(
                            id, id, ReadString(t, "npServiceName"),
                            defined.Bronze, defined.Silver, defined.Gold, defined.Platinum,
                            earned.Bronze, earned.Silver, earned.Gold, earned.Platinum);
                    }
                    catch { }

                    result.Add(new PsnLibraryClient.PsnTitle
                    {
                        TitleId = id,
                        Name = ReadString(t, "trophyTitleName"),

                        // The list endpoint only exposes the trophy set's icon.
                        ImageUrl = ReadString(t, "trophyTitleIconUrl"),
                        Category = console,
                        PlaytimeMinutes = 0,
                        LastPlayedUtc = ReadUtc(t, "lastUpdatedDateTime"),
                        NpCommunicationId = id,
                        NpServiceName = ReadString(t, "npServiceName"),
                        DefinedBronze = defined.Bronze,
                        DefinedSilver = defined.Silver,
                        DefinedGold = defined.Gold,
                        DefinedPlatinum = defined.Platinum,
                        EarnedBronze = earned.Bronze,
                        EarnedSilver = earned.Silver,
                        EarnedGold = earned.Gold,
                        EarnedPlatinum = earned.Platinum,
                    });
                }
            }
            catch (Exception ex)
            {
                Log($"trophyTitles page {page} parse failed: {ex.Message}");
                break;
            }

            // Go on only when the page was FULL of entries (not of retained ones):
            // a short page is the last.
            if (foundOnPage < PageSize) break;
            // The offset advances by the number of entries actually returned. A full page of 800
            // moves the offset from 0 to 800.
            offset += foundOnPage;
        }

        return result;
    }

    private const string TrophyTitlesUrl = "https://m.np.playstation.com/api/trophy/v1/users/me/trophyTitles";
    private const int PageSize = 800;
    /// <summary>
    /// This works out as 10 pages × 800 = 8000 entries. Paging stops there even if more exist.
    /// </summary>
    private const int MaxPages = 10;     // 8000 titles in one call's reach

    /// <summary>The console an old PlayStation set belongs to by its platform
    /// name, or empty when the set is not one of ours - PS4/PS5 sets are left
    /// out, and an unrecognised platform string is not a guess worth making.</summary>
    private static string ConsoleFor(string platform)
    {
        if (string.IsNullOrWhiteSpace(platform)) return string.Empty;
        var p = platform.ToUpperInvariant();
        // PS4 and PS5 are checked first, so a combined "PS4,PSVITA" set is skipped rather than
        // labelled as Vita.
        if (p.Contains("PS5") || p.Contains("PS4")) return string.Empty;
        if (p.Contains("PSVITA") || p.Contains("VITA")) return "psvita_game";
        if (p.Contains("PS3")) return "ps3_game";
        return string.Empty;
    }

    private readonly record struct TrophyCounts(int Bronze, int Silver, int Gold, int Platinum);

    private static TrophyCounts ReadCounts(JsonElement obj, string name)
    {
        // A missing or non-object counts block yields all zeros.
        if (!obj.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Object) return default;
        return new TrophyCounts(
            ReadInt(v, "bronze"),
            ReadInt(v, "silver"),
            ReadInt(v, "gold"),
            ReadInt(v, "platinum"));
    }

    /// <summary>
    /// A value that isn't a number, or doesn't fit in an Int32, reads as 0.
    /// </summary>
    private static int ReadInt(JsonElement obj, string name)
        => obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : 0;

    private static DateTime? ReadUtc(JsonElement obj, string name)
    {
        var raw = ReadString(obj, name);
        if (string.IsNullOrWhiteSpace(raw)) { return null; }
        // A stamp without an offset is read as UTC.
        return DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d)
            ? DateTime.SpecifyKind(d, DateTimeKind.Utc) : null;
    }

    private static string ReadString(JsonElement obj, string name)
        => obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? string.Empty : string.Empty;

    private static void Log(string message)
    {
        try { Helpers.DebugLog.WriteToDebugFiles("psn-legacy-consoles.txt", $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{System.Environment.NewLine}"); }
        catch { /* never let logging crash library load */ }
    }
}
