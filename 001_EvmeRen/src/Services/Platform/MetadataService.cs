/*
 * Fills in game metadata and artwork from several web sources and writes the results onto GameData
 * objects. For a game, FetchIgdbDataForGameAsync first asks the shared community catalog through
 * TryApplyCatalogMetadataAsync. On a miss it scrapes an IGDB search reply by text search, then
 * hands what it found to TryContributeCatalogMetadataAsync without waiting for it.
 * DownloadAdditionalImagesForGameAsync first applies the description, genre and release date that
 * DownloadAdditionalMetadataForGameAsync gathers from the Steam store and FreeToGame. It then
 * saves at most three new extra images and picks the largest as the background. Apart from this,
 * two methods page through the GOG owned-products list and FetchSteamGameDetailsAsync fills price,
 * website and a VAC flag. Most methods catch their own exceptions and return partial or empty
 * results.
 */
using EvmeRen.Helpers;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Models;
using EvmeRen.Models.Server;
using EvmeRen.Services.Core;
using EvmeRen.Services.Server;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using static EvmeRen.Helpers.UtilityHelpers;

namespace EvmeRen.Services.Platform;

/// <summary>
/// Instance fields hold the collaborators and callbacks passed in at construction. The static
/// members (the lazily built catalog client, the trace file lock and the hit/miss counters) are
/// shared by every instance in the process.
/// </summary>
public class MetadataService
{
    /// <summary>
    /// Used for the Steam store and FreeToGame metadata calls and for every image download in
    /// DownloadAdditionalImagesForGameAsync. GOG paging and FetchAndSaveImageAsync use
    /// HttpClientService.Client instead, IGDB metadata goes through IgdbClient, and
    /// FetchSteamGameDetailsAsync takes its client as an argument.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Read only by FetchGameDataWithAI, which asks it for alternative search names for a game.
    /// </summary>
    private readonly AIAgentService _aiAgent;
    /// <summary>
    /// Read only by FetchGameDataWithAI, to resolve a Steam app id from a name variation and then
    /// fill the game from Steam.
    /// </summary>
    private readonly SteamManager _steamManager;
    /// <summary>
    /// FetchGameDataWithAI passes its progress and cover callbacks through this delegate.
    /// DownloadAdditionalImagesForGameAsync takes its own dispatcher argument instead of using this
    /// one.
    /// </summary>
    private readonly Action<Action> _dispatcherInvoke;
    private readonly Action _saveGamesAsync;
    private readonly Action<string>? _progressCallback;
    private readonly Action<BitmapImage>? _coverArtCallback;
    private readonly Action? _updateCompletionTimeUi;
    private readonly Action<BitmapImage>? _updateBackgroundUi;

    /// <summary>
    /// Each argument is stored as given, with no null checks; the last four default to null when
    /// omitted.
    /// </summary>
    public MetadataService(
        HttpClient httpClient, 
        AIAgentService aiAgent, 
        SteamManager steamManager,
        Action<Action> dispatcherInvoke,
        Action saveGamesAsync,
        Action<string>? progressCallback = null,
        Action<BitmapImage>? coverArtCallback = null,
        Action? updateCompletionTimeUi = null,
        Action<BitmapImage>? updateBackgroundUi = null)
    {
        _httpClient = httpClient;
        _aiAgent = aiAgent;
        _steamManager = steamManager;
        _dispatcherInvoke = dispatcherInvoke;
        _saveGamesAsync = saveGamesAsync;
        _progressCallback = progressCallback;
        _coverArtCallback = coverArtCallback;
        _updateCompletionTimeUi = updateCompletionTimeUi;
        _updateBackgroundUi = updateBackgroundUi;
    }

    /// <summary>
    /// Validate-only IGDB lookup for wizard UX. Returns cover URL + canonical title for a search term,
    /// along with developer, publisher, primary genre, release year and summary.
    /// </summary>
    public static async Task<(bool found, string canonicalName, string? coverUrl, string knownDeveloper, string knownPublisher, string knownGenre, int year, string description)> TryIdentifyIgdbGameAsync(string searchName, CancellationToken ct = default)
    {
        // Every early exit returns this same shape: found false, empty strings, null cover and
        // year 0. Callers can therefore branch on the flag alone.
        const bool NotFound = false;
        const string EmptyCanonical = "";

        try
        {
            // Blank input and an unconfigured IGDB client both end the lookup before any network
            // call is made.
            if (string.IsNullOrWhiteSpace(searchName)) return (NotFound, EmptyCanonical, null, "", "", "", 0, "");
            if (!IgdbClient.IsConfigured) return (NotFound, EmptyCanonical, null, "", "", "", 0, "");

            // If CleanGameName yields null, the raw search term is used. If cleaning leaves only
            // whitespace, the lookup is abandoned rather than sending an empty search.
            var cleaned = CleanGameName(searchName) ?? searchName;
            if (string.IsNullOrWhiteSpace(cleaned)) return (NotFound, EmptyCanonical, null, "", "", "", 0, "");

            // Developer/Publisher come from IGDB involved_companies with developer/publisher flags — IGDB
            // tracks these so we don't need a 3rd-party source.
            var query = $"search \"{IgdbClient.Escape(cleaned)}\"; " +
                        "fields name,summary,genres.name,first_release_date,involved_companies.company.name,involved_companies.developer,involved_companies.publisher,cover.url; " +
                        "limit 8;";
            // The query asks for up to eight matches, with the name, summary, genre names, release
            // epoch, involved companies with their role flags, and cover URL. The cancellation
            // token is passed only to this call; an empty or null body counts as not found.
            var body = await IgdbClient.PostAsync("games", query, ct).ConfigureAwait(false);
            if (string.IsNullOrEmpty(body)) return (NotFound, EmptyCanonical, null, "", "", "", 0, "");

            // A reply that is not a JSON array, or is an empty array, means no match. Malformed
            // JSON throws and reaches the outer catch, which returns the same not-found tuple.
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Array || doc.RootElement.GetArrayLength() == 0) return (NotFound, EmptyCanonical, null, "", "", "", 0, "");

            // Only the first result is read; the remaining results of the eight requested are
            // ignored.
            var first = doc.RootElement[0];
            var name = first.TryGetProperty("name", out var n) ? (n.GetString() ?? "") : "";
            // A first result without a usable name counts as not found, even if its other fields
            // are present.
            if (string.IsNullOrWhiteSpace(name)) return (NotFound, EmptyCanonical, null, "", "", "", 0, "");

            string? coverUrl = null;
            if (first.TryGetProperty("cover", out var cov) && cov.TryGetProperty("url", out var cu))
            {
                var raw = cu.GetString() ?? "";
                if (!string.IsNullOrEmpty(raw))
                {
                    if (raw.StartsWith("//", StringComparison.Ordinal)) raw = "https:" + raw;
                    else if (!raw.StartsWith("http", StringComparison.OrdinalIgnoreCase)) raw = "https://" + raw;
                    coverUrl = raw.Replace("t_thumb", "t_cover_big");
                }
            }

            var genre = "";
            // Only the name of the first genre is kept. A missing, non-array or empty genres value
            // leaves genre as "".
            if (first.TryGetProperty("genres", out var g) && g.ValueKind == JsonValueKind.Array && g.GetArrayLength() > 0 && g[0].TryGetProperty("name", out var gn))
                genre = gn.GetString() ?? "";

            var desc = first.TryGetProperty("summary", out var s) ? (s.GetString() ?? "") : "";

            var year = 0;
            // first_release_date is read as Unix seconds and reduced to its UTC year, so 946684800
            // gives 2000. A non-numeric value leaves year at 0.
            if (first.TryGetProperty("first_release_date", out var frd))
            {
                if (frd.ValueKind == JsonValueKind.Number)
                {
                    try
                    {
                        // GetInt64 or FromUnixTimeSeconds can throw for values that don't fit or
                        // lie outside the supported range. The inner catch keeps that from
                        // discarding the rest of the result and leaves year at 0.
                        var unixSeconds = frd.GetInt64();
                        year = DateTimeOffset.FromUnixTimeSeconds(unixSeconds).Year;
                    }
                    catch
                    {
                        // ignore malformed dates
                    }
                }
            }

            // Each role takes the first involved company whose matching flag is JSON true. The two
            // scans are independent, so one company can be both developer and publisher.
            var dev = CompanyFlagged(first, "developer");
            var pub = CompanyFlagged(first, "publisher");
            // Fallback for old titles where dev flag wasn't populated: grab the first company listed.
            if (string.IsNullOrWhiteSpace(dev) && first.TryGetProperty("involved_companies", out var ic0)
                && ic0.ValueKind == JsonValueKind.Array && ic0.GetArrayLength() > 0
                && ic0[0].TryGetProperty("company", out var co) && co.TryGetProperty("name", out var con))
                dev = con.GetString() ?? "";

            // found becomes true as soon as a name exists. Cover may still be null, year 0, and
            // any other string empty.
            return (true, name, coverUrl, dev, pub, genre, year, desc);
        }
        catch
        {
            // Any exception, including a cancellation exception raised through ct, ends here as
            // not found instead of reaching the caller.
            return (false, "", null, "", "", "", 0, "");
        }
    }

    /// <summary>
    /// Walks involved_companies in order and returns the trimmed name of the first entry whose
    /// roleFlag property is JSON true. For example,
    /// [{company:{name:"A"},developer:false},{company:{name:" B "},developer:true}] with
    /// "developer" returns "B". Entries with a missing flag, no company, no name or a blank name
    /// are skipped. The method returns "" when nothing qualifies or when reading throws.
    /// </summary>
    private static string CompanyFlagged(JsonElement game, string roleFlag)
    {
        try
        {
            // A game with no involved_companies, or with a non-array value there, yields "" so the
            // caller can apply its own fallback.
            if (!game.TryGetProperty("involved_companies", out var arr)) return "";
            if (arr.ValueKind != JsonValueKind.Array) return "";
            foreach (var entry in arr.EnumerateArray())
            {
                if (!entry.TryGetProperty(roleFlag, out var flag)) continue;
                // Only a literal JSON true counts; false, 1 or the string "true" are skipped.
                if (flag.ValueKind != JsonValueKind.True) continue;
                if (!entry.TryGetProperty("company", out var co)) continue;
                if (!co.TryGetProperty("name", out var n)) continue;
                var name = n.GetString() ?? "";
                // A whitespace-only name does not end the scan; later entries are still examined.
                if (!string.IsNullOrWhiteSpace(name)) return name.Trim();
            }
        }
        catch { /* tolerate provider changes */ }
        return "";
    }

    /// <summary>
    /// Writes straight into gameData and returns nothing. Callers judge success by reading fields
    /// afterwards, as FetchGameDataWithAI does with Genre, Notes and ReleaseDate. Exceptions
    /// anywhere in the path are swallowed.
    /// </summary>
    public async Task FetchIgdbDataForGameAsync(GameData gameData)
    {
        try
        {
            // Community catalog short-circuit: check the shared catalog first.
            // Hit → apply description/genre/release/publisher/developer/portrait and skip the IGDB call.
            // Miss → falls through to the existing IGDB path, then contributes its result back so the next
            // user installing the same game gets a hit.
            if (await TryApplyCatalogMetadataAsync(gameData).ConfigureAwait(false))
                return;

            // After a catalog miss, an unconfigured IGDB client ends the method, so nothing is
            // fetched and nothing is contributed back.
            if (!IgdbClient.IsConfigured) return;

            // A null result from CleanGameName becomes an empty search string instead of failing.
            var searchName = CleanGameName(gameData.Name);
            var query = $"search \"{IgdbClient.Escape(searchName ?? string.Empty)}\"; " +
                        "fields name,summary,genres.name,first_release_date,release_date.date,involved_companies.company.name,involved_companies.developer,cover.url,platforms.name; limit 10;";
            // Unlike TryIdentifyIgdbGameAsync, this reply is not parsed as JSON. Each field is
            // found by IndexOf over the raw text, and each search starts independently from the
            // first '[', so a value is the first occurrence of its key anywhere in the up to ten
            // returned results.
            var igdbBody = await IgdbClient.PostAsync("games", query);
            if (!string.IsNullOrEmpty(igdbBody))
            {
                var response = igdbBody;
                // No '[' in the body means no result array. In that case nothing is written to
                // gameData and nothing is contributed.
                var resultsStart = response.IndexOf("[");
                if (resultsStart >= 0)
                {
                    // These hold only what this call resolved and are later sent to the catalog.
                    // Release date is written to gameData but is not part of the contributed
                    // record.
                    string? resolvedDescription = null;
                    string? resolvedGenre = null;
                    string? resolvedCoverUrl = null;
                    // The summary spans from just after "summary":" up to the next
                    // quote-comma-quote, which is the start of the next key. So {"summary":"A
                    // game.","genres":...} yields "A game.". JSON escape sequences such as \n stay
                    // in the text unconverted.
                    var descStart = response.IndexOf("\"summary\":\"", resultsStart);
                    if (descStart >= 0)
                    {
                        descStart += "\"summary\":\"".Length;
                        var descEnd = response.IndexOf("\",\"", descStart);
                        if (descEnd > descStart)
                        {
                            var description = response.Substring(descStart, descEnd - descStart);
                            // The same text overwrites Notes, LongDescription and BlurbDescription
                            // whatever they held. This differs from the catalog path, which fills
                            // only blank fields.
                            gameData.Notes = description;
                            gameData.LongDescription = description;
                            gameData.BlurbDescription = description;
                            resolvedDescription = description;
                        }
                    }

                    // After the "genres": key, the next "name":" occurrence is taken as the genre.
                    // Only that one genre is stored, and it overwrites Genre.
                    var genreStart = response.IndexOf("\"genres\":", resultsStart);
                    if (genreStart >= 0)
                    {
                        // The search for "name":" is not bounded to the genres array, so it takes
                        // the next name occurrence after the key.
                        genreStart = response.IndexOf("\"name\":\"", genreStart);
                        if (genreStart >= 0)
                        {
                            genreStart += "\"name\":\"".Length;
                            var genreEnd = response.IndexOf("\"", genreStart);
                            if (genreEnd > genreStart)
                            {
                                var genre = response.Substring(genreStart, genreEnd - genreStart);
                                gameData.Genre = genre;
                                resolvedGenre = gameData.Genre;
                            }
                        }
                    }

                    // Handles a release_date object with a date string. The value is normalized
                    // through NormalizeDateFormat, and unknown formats are stored as-is.
                    var dateStart = response.IndexOf("\"release_date\":", resultsStart);
                    if (dateStart >= 0)
                    {
                        dateStart = response.IndexOf("\"date\":", dateStart);
                        if (dateStart >= 0)
                        {
                            dateStart = response.IndexOf("\"", dateStart + "\"date\":".Length) + 1;
                            var dateEnd = response.IndexOf("\"", dateStart);
                            if (dateEnd > dateStart)
                            {
                                var rawDate = response.Substring(dateStart, dateEnd - dateStart);
                                // If the raw text matches none of NormalizeDateFormat's patterns,
                                // it is stored unchanged, and the year is extracted from that same
                                // text.
                                gameData.ReleaseDate = NormalizeDateFormat(rawDate);
                                gameData.ReleaseYear = UtilityHelpers.ExtractYearFromFormattedDate(NormalizeDateFormat(rawDate));
                            }
                        }
                    }

                    // This runs after the release_date block, so a numeric epoch here overwrites
                    // any date set above. For example, "first_release_date":1320969600 becomes
                    // "11/11/2011" in UTC.
                    var frdStart = response.IndexOf("\"first_release_date\":", resultsStart);
                    if (frdStart >= 0)
                    {
                        frdStart += "\"first_release_date\":".Length;
                        var frdEnd = frdStart;
                        while (frdEnd < response.Length && (char.IsDigit(response[frdEnd]) || response[frdEnd] == '-')) frdEnd++;
                        if (frdEnd > frdStart && long.TryParse(response.Substring(frdStart, frdEnd - frdStart), out var unixSeconds))
                        {
                            try
                            {
                                // Formatted in the invariant culture as MM/dd/yyyy. The
                                // NormalizeDateFormat pass then matches its first pattern and
                                // returns the same string.
                                var formatted = DateTimeOffset.FromUnixTimeSeconds(unixSeconds).UtcDateTime.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                                gameData.ReleaseDate = NormalizeDateFormat(formatted);
                                gameData.ReleaseYear = UtilityHelpers.ExtractYearFromFormattedDate(gameData.ReleaseDate);
                            }
                            catch
                            {
                                // Ignore malformed epoch values.
                            }
                        }
                    }

                    // A cover is fetched only when the game has no CoverImagePath yet, so an
                    // existing cover is never replaced here. The URL runs from after "url":" to
                    // the next quote.
                    var coverStart = response.IndexOf("\"cover\":", resultsStart);
                    if (coverStart >= 0 && string.IsNullOrEmpty(gameData.CoverImagePath))
                    {
                        coverStart = response.IndexOf("\"url\":\"", coverStart);
                        if (coverStart >= 0)
                        {
                            coverStart += "\"url\":\"".Length;
                            var coverEnd = response.IndexOf("\"", coverStart);
                            if (coverEnd > coverStart)
                            {
                                var coverUrl = response.Substring(coverStart, coverEnd - coverStart)
                                                      .Replace("//", "https://")
                                                      .Replace("t_thumb", "t_cover_big");
                                resolvedCoverUrl = coverUrl;

                                // A null return means the download, decode or save failed. In that
                                // case the cover and row thumbnail stay as they were, but the URL
                                // is still contributed to the catalog below.
                                var savedPath = await FetchAndSaveImageAsync(coverUrl, gameData.Name, "cover", "jpg");
                                if (!string.IsNullOrEmpty(savedPath))
                                {
                                    gameData.CoverImagePath = savedPath;
                                    // Path.Combine returns the second argument unchanged when it
                                    // is already rooted, so this works whether the storage service
                                    // returns a relative or an absolute path.
                                    var fullPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, savedPath);
                                    gameData.RowThumbnailPath = ImageStorageService.GenerateAndSaveRowThumbnail(fullPath, gameData.Name);
                                }
                            }
                        }
                    }

                    // Contribute whatever IGDB returned (fire-and-forget), so the next user querying
                    // the same game gets a catalog hit.
                    _ = TryContributeCatalogMetadataAsync(gameData, resolvedDescription, resolvedGenre, resolvedCoverUrl);
                }
            }
        }
        catch (Exception)
        {
            // ignore — metadata backfill is non-critical
        }
    }

    // ------------------------------------------------------------
    // Community catalog (server/game_meta) — metadata fallback chain
    // ------------------------------------------------------------

    private static GameMetaCatalogClient? _catalogClient;
    /// <summary>
    /// Built on first access and kept in a static field shared by all instances. The auth bridge
    /// comes from the app's service provider when one is registered; otherwise a new bridge is
    /// created.
    /// </summary>
    private static GameMetaCatalogClient CatalogClient =>
        _catalogClient ??= new GameMetaCatalogClient(
            App.Services?.GetService<ServerAuthBridge>() ?? new ServerAuthBridge());

    /// <summary>
    /// Destination of the hit/miss trace lines. It is written only when DebugLog.IsDevMachine is
    /// true.
    /// </summary>
    private static readonly string CatalogHitMissLogPath = Path.Combine(
        "P:\\Windsurf Projects\\DEBUG FILES", "GameMetaCatalog-HitMiss.txt");
    /// <summary>
    /// Guards the counters and the file append together, so concurrent checks from any instance
    /// produce lines whose running totals match their order in the file.
    /// </summary>
    private static readonly object CatalogLogLock = new();
    // Running totals — priming the cloud catalog means HIT rate should climb across sessions.
    private static int _catalogHitCount;
    /// <summary>
    /// The counters live in memory only, so they restart at zero in each process. They count only
    /// checks made on dev machines, because LogCatalogCheck returns before touching them elsewhere.
    /// </summary>
    private static int _catalogMissCount;

    /// <summary>
    /// Looks up one (platform, appId) pair in the shared catalog and applies the record to blank
    /// fields. Returning true makes FetchIgdbDataForGameAsync skip IGDB entirely, even when the
    /// record filled nothing because every field already had a value. False means no usable key, a
    /// miss, or an error.
    /// </summary>
    private async Task<bool> TryApplyCatalogMetadataAsync(GameData gameData)
    {
        try
        {
            if (gameData is null) return false;
            var platform = gameData.Platform ?? string.Empty;
            var appId = gameData.AppId ?? string.Empty;
            // A game missing either its platform or its app id can't be keyed in the catalog, so
            // it always falls through to IGDB.
            if (string.IsNullOrWhiteSpace(platform) || string.IsNullOrWhiteSpace(appId)) return false;

            // LookupAsync takes a batch; here it is a batch of one. The result is read back with
            // the key MakeKey builds from the same pair.
            var found = await CatalogClient.LookupAsync(new List<(string, string)> { (platform, appId) }).ConfigureAwait(false);
            var key = GameMetaCatalogClient.MakeKey(platform, appId);
            // A key that is present but maps to a null record counts as a miss.
            var hit = found.TryGetValue(key, out var record) && record is not null;

            // Debug trace for validation: records HIT/MISS on dev machines only.
            LogCatalogCheck(hit, platform, appId);
            // A miss still gets logged above before returning, which keeps the dev trace counting
            // every catalog check.
            if (!hit || record is null) return false;

            // Catalog values only fill blanks, so existing text wins. The three description fields
            // are checked one by one, so one can be filled while the others keep their earlier
            // text.
            if (!string.IsNullOrWhiteSpace(record.Description))
            {
                if (string.IsNullOrWhiteSpace(gameData.Notes))                gameData.Notes = record.Description;
                if (string.IsNullOrWhiteSpace(gameData.LongDescription))      gameData.LongDescription = record.Description;
                if (string.IsNullOrWhiteSpace(gameData.BlurbDescription))     gameData.BlurbDescription = record.Description;
            }
            // Genres is copied as the catalog stores it, as a single string, with no splitting.
            if (!string.IsNullOrWhiteSpace(record.Genres) && string.IsNullOrWhiteSpace(gameData.Genre))
            {
                gameData.Genre = record.Genres;
            }
            if (record.ReleaseDateUtc.HasValue && string.IsNullOrWhiteSpace(gameData.ReleaseDate))
            {
                // The date is written as MM/dd/yyyy in the invariant culture, so a UTC date of 11
                // November 2011 becomes "11/11/2011" in any user culture. That string is also what
                // the year is extracted from.
                var formatted = record.ReleaseDateUtc.Value.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                gameData.ReleaseDate = formatted;
                gameData.ReleaseYear = UtilityHelpers.ExtractYearFromFormattedDate(formatted);
            }
            if (!string.IsNullOrWhiteSpace(record.Developer) && string.IsNullOrWhiteSpace(gameData.Developer))
            {
                gameData.Developer = record.Developer;
            }
            if (!string.IsNullOrWhiteSpace(record.Publisher) && string.IsNullOrWhiteSpace(gameData.Publisher))
            {
                gameData.Publisher = record.Publisher;
            }
            // The portrait is downloaded only when there is no cover yet. Whether or not this
            // download succeeds, the method still returns true, so this call does not go on to
            // IGDB.
            if (!string.IsNullOrWhiteSpace(record.PortraitUrl) && string.IsNullOrEmpty(gameData.CoverImagePath))
            {
                try
                {
                    var savedPath = await FetchAndSaveImageAsync(record.PortraitUrl, gameData.Name, "cover", "jpg").ConfigureAwait(false);
                    if (!string.IsNullOrEmpty(savedPath))
                    {
                        gameData.CoverImagePath = savedPath;
                        var fullPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, savedPath);
                        gameData.RowThumbnailPath = ImageStorageService.GenerateAndSaveRowThumbnail(fullPath, gameData.Name);
                    }
                }
                catch { /* non-fatal — cover can be picked up from IGDB fallback */ }
            }
            // Reached on every hit, including one where the record filled nothing.
            return true;
        }
        catch
        {
            // Catalog is a best-effort fallback, never block metadata refresh.
            return false;
        }
    }

    /// <summary>
    /// Builds one record tagged with source "igdb" from the values resolved in this call and sends
    /// it to the catalog. The caller discards the task without awaiting it, so this catch keeps any
    /// failure from surfacing as an unobserved fault.
    /// </summary>
    private async Task TryContributeCatalogMetadataAsync(GameData gameData, string? description, string? genre, string? coverUrl)
    {
        try
        {
            if (gameData is null) return;
            var platform = gameData.Platform ?? string.Empty;
            var appId = gameData.AppId ?? string.Empty;
            if (string.IsNullOrWhiteSpace(platform) || string.IsNullOrWhiteSpace(appId)) return;
            // Nothing is sent when the game can't be keyed, or when description, genre and cover
            // URL are all blank.
            if (string.IsNullOrWhiteSpace(description) && string.IsNullOrWhiteSpace(genre) && string.IsNullOrWhiteSpace(coverUrl)) return;

            // Only name, description, genre and portrait URL are filled. Release date, developer
            // and publisher from this path are not part of the record.
            var record = new GameMetaRecord
            {
                Platform = platform,
                AppId = appId,
                Name = gameData.Name ?? string.Empty,
                Description = description,
                Genres = genre,
                PortraitUrl = coverUrl,
                Source = "igdb"
            };
            // The client's contribute call is a batch; here it is a batch of one.
            await CatalogClient.ContributeAsync(new[] { record }).ConfigureAwait(false);
        }
        catch
        {
            // best-effort — never fail metadata refresh on catalog contribute
        }
    }

    // Appends a HIT or MISS line to GameMetaCatalog-HitMiss.txt for rolling cache-hit-rate visibility.
    // Dev machines only. Just a flat file — tail it or parse it later. No UI dependency, no async.
    private static void LogCatalogCheck(bool hit, string platform, string appId)
    {
        // On other machines the method returns before incrementing anything, so the counters stay
        // at zero there.
        if (!DebugLog.IsDevMachine) return;
        try
        {
            lock (CatalogLogLock)
            {
                // The count is incremented and the line written inside the same lock. Each line
                // therefore carries totals that include its own check.
                if (hit) _catalogHitCount++; else _catalogMissCount++;
                // Each line has a UTC timestamp with milliseconds and a trailing Z, then "HIT "
                // (padded to match the width of "MISS"), then platform/appId, then both running
                // totals.
                var stamp = string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "{0:yyyy-MM-dd HH:mm:ss.fff}Z  {1}  {2}/{3}  (running totals: {4} hit, {5} miss)",
                    DateTime.UtcNow,
                    hit ? "HIT " : "MISS",
                    platform,
                    appId,
                    _catalogHitCount,
                    _catalogMissCount);
                // AppendAllText creates the file if it is missing. A missing folder throws, and
                // the catch below absorbs that.
                File.AppendAllText(CatalogHitMissLogPath, stamp + Environment.NewLine);
            }
        }
        catch
        {
            // swallow — diagnostics only
        }
    }

    /// <summary>
    /// Pages through the GOG filtered-products list with a bearer token and collects product ids.
    /// It returns whatever was gathered before a page failed or parsing threw, so a partial list
    /// looks the same as a complete one. Use FetchGogOwnedGamesValidatedAsync when completeness
    /// matters.
    /// </summary>
    public async Task<List<long>> FetchGogOwnedGamesAsync(string accessToken, string userId)
    {
        var ownedGameIds = new List<long>();
        int totalProducts = 0;
        try
        {
            // Uses the shared HttpClientService client rather than the injected one. The
            // Authorization header is set on each request, not on the client.
            var httpClient = EvmeRen.Services.Core.HttpClientService.Client;
            
            // totalPages starts at 1, so page 1 is always requested, and each reply's totalPages
            // resets the bound. A reply with totalPages 3 leads to requests for pages 1, 2 and 3.
            int page = 1;
            int totalPages = 1;
            
            while (page <= totalPages)
            {
                var url = $"https://embed.gog.com/account/getFilteredProducts?mediaType=1&page={page}";
                HttpResponseMessage? response = null;
                bool pageSuccess = false;
                
                // Retry logic for each page
                for (int attempt = 1; attempt <= 3; attempt++)
                {
                    // Each page gets up to three attempts. A non-success status and an exception
                    // both count as failed attempts. The waits are 1 s after the first failure and
                    // 2 s after the second, with none after the third.
                    try
                    {
                        using var pageReq = new HttpRequestMessage(HttpMethod.Get, url);
                        pageReq.Headers.Add("Authorization", "Bearer " + accessToken);
                        response = await httpClient.SendAsync(pageReq);
                        
                        if (response.IsSuccessStatusCode)
                        {
                            pageSuccess = true;
                            break;
                        }
                    }
                    catch (Exception)
                    {
                    }
                    
                    // No delay follows the last attempt, since the loop is about to give up on
                    // this page.
                    if (attempt < 3)
                    {
                        await Task.Delay(1000 * attempt);
                    }
                }
                
                // A page that fails all three attempts stops the paging. Ids from earlier pages
                // are kept and returned.
                if (!pageSuccess || response == null)
                {
                    totalProducts = -1;
                    break;
                }
                
                // An unparseable body throws out of JsonDocument.Parse into the outer catch, which
                // returns the ids collected so far.
                var content = await response.Content.ReadAsStringAsync();
                
                // Parse pagination info - GOG API uses totalPages (lowercase p)
                using (var doc = JsonDocument.Parse(content))
                {
                    var root = doc.RootElement;
                    
                    // GOG API uses different property names than typical APIs
                    if (root.TryGetProperty("totalPages", out var totalPagesEl))
                    {
                        // GetInt32 throws on a non-numeric value, which ends paging through the
                        // outer catch with a partial list.
                        totalPages = totalPagesEl.GetInt32();
                    }
                    
                    if (root.TryGetProperty("totalProducts", out var totalProductsEl))
                    {
                        totalProducts = totalProductsEl.GetInt32();
                    }
                    
                    // The products are in the "products" array
                    if (root.TryGetProperty("products", out var productsElement))
                    {
                        // Products without an id are skipped. Ids are appended in page order and
                        // are not de-duplicated across pages.
                        foreach (var product in productsElement.EnumerateArray())
                        {
                            if (product.TryGetProperty("id", out var idElement))
                            {
                                ownedGameIds.Add(idElement.GetInt64());
                            }
                        }
                    }
                }
                
                // The response is dropped so that the next page starts its attempts with no
                // response from this page.
                page++;
                response = null;
            }
        }
        catch (Exception)
        {
            // Don't throw - just return what we have
        }
        
        return ownedGameIds;
    }

    /// <summary>
    /// Runs the same paging and retry loop as FetchGogOwnedGamesAsync, but also returns the
    /// reported product total and whether the list can be trusted as complete.
    /// </summary>
    public async Task<(List<long> OwnedGameIds, int TotalProducts, bool IsComplete)> FetchGogOwnedGamesValidatedAsync(string accessToken, string userId)
    {
        var ownedGameIds = new List<long>();
        int totalProducts = 0;
        // Cleared when any page exhausts its retries or when parsing throws. Either case makes the
        // result incomplete.
        bool allPagesSucceeded = true;
        
        try
        {
            var httpClient = EvmeRen.Services.Core.HttpClientService.Client;
            
            int page = 1;
            int totalPages = 1;
            
            while (page <= totalPages)
            {
                var url = $"https://embed.gog.com/account/getFilteredProducts?mediaType=1&page={page}";
                HttpResponseMessage? response = null;
                bool pageSuccess = false;
                
                // Retry logic for each page
                for (int attempt = 1; attempt <= 3; attempt++)
                {
                    try
                    {
                        using var pageReq = new HttpRequestMessage(HttpMethod.Get, url);
                        pageReq.Headers.Add("Authorization", "Bearer " + accessToken);
                        response = await httpClient.SendAsync(pageReq);
                        
                        if (response.IsSuccessStatusCode)
                        {
                            pageSuccess = true;
                            break;
                        }
                    }
                    catch (Exception)
                    {
                    }
                    
                    if (attempt < 3)
                    {
                        await Task.Delay(1000 * attempt);
                    }
                }
                
                // A failed page marks the result incomplete and stops paging, keeping ids from
                // earlier pages.
                if (!pageSuccess || response == null)
                {
                    allPagesSucceeded = false;
                    break;
                }
                
                var content = await response.Content.ReadAsStringAsync();
                
                // Parse pagination info - GOG API uses totalPages (lowercase p)
                using (var doc = JsonDocument.Parse(content))
                {
                    var root = doc.RootElement;
                    
                    // GOG API uses different property names than typical APIs
                    if (root.TryGetProperty("totalPages", out var totalPagesEl))
                    {
                        totalPages = totalPagesEl.GetInt32();
                    }
                    
                    if (root.TryGetProperty("totalProducts", out var totalProductsEl))
                    {
                        totalProducts = totalProductsEl.GetInt32();
                    }
                    
                    // The products are in the "products" array
                    if (root.TryGetProperty("products", out var productsElement))
                    {
                        foreach (var product in productsElement.EnumerateArray())
                        {
                            if (product.TryGetProperty("id", out var idElement))
                            {
                                ownedGameIds.Add(idElement.GetInt64());
                            }
                        }
                    }
                }
                
                page++;
                response = null;
            }
        }
        catch (Exception)
        {
            // An exception here means some page went unread, so the result is marked incomplete.
            allPagesSucceeded = false;
        }
        
        // If we had an error, the result is incomplete
        // If totalProducts > 0 and we got fewer games than that, also incomplete
        bool isComplete = allPagesSucceeded && (totalProducts <= 0 || ownedGameIds.Count >= totalProducts);
        
        // If all pages succeeded with totalProducts 120 and 118 ids were collected, the result is
        // incomplete. If totalProducts was missing or 0, completeness rests only on every page
        // having succeeded.
        return (ownedGameIds, totalProducts, isComplete);
    }

    // Helper method to NOT download BIG ASS BANNER images
    private bool IsImageTooWide(byte[] imageBytes)
    {
        try
        {
            // Reads the first frame's size inside ImageDecodeGate and flags images wider than 1920
            // px or more than three times as wide as tall. 1920x600 (3.2:1) is flagged, 1920x1080
            // is kept, and 2000x1200 is flagged by width alone.
            return ImageDecodeGate.Run<bool>(() =>
            {
                using var ms = new MemoryStream(imageBytes);
                var decoder = BitmapDecoder.Create(ms, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.None);
                // An image with no frames is treated as acceptable.
                if (decoder.Frames.Count > 0)
                {
                    var frame = decoder.Frames[0];
                    int width = frame.PixelWidth;
                    int height = frame.PixelHeight;

                    // Known bad image signature from removed sources.
                    if (width == 2560 && height == 655)
                    {
                        return true;
                    }

                    // Catchall: Reject ultra-wide or stretched "hero banners"
                    if (width > 1920 || (height > 0 && width > 3 * height))
                    {
                        // The height > 0 test keeps a zero height from flagging every image
                        // through the ratio check.
                        return true;
                    }
                }
                // An image within the limits is not flagged, so the caller keeps it.
                return false;
            });
        }
        catch (Exception)
        {
        }
        // Any decode failure falls through to false, so bytes that can't be read are not treated
        // as too wide and get saved anyway.
        return false;
    }

    /// <summary>
    /// Turns common date strings into MM/dd/yyyy. Blank input becomes "N/A", and input that matches
    /// no pattern comes back unchanged, so callers can receive non-date text. The patterns are
    /// tried in order and the first match wins.
    /// </summary>
    private string NormalizeDateFormat(string inputDate)
    {
        // Whitespace-only input also becomes "N/A". That is a non-empty string, so
        // string.IsNullOrEmpty checks on the stored result treat it as set.
        if (string.IsNullOrWhiteSpace(inputDate))
            return "N/A";

        // Parsed and written in the invariant culture, so English month names match and the
        // output always has "/" separators, whatever the user's culture.
        if (DateTime.TryParseExact(inputDate, "MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsedDate))
            return parsedDate.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);

        // "dd" needs two digits in an exact parse. So "Nov 11, 2011" matches here and gives
        // "11/11/2011", while "Nov 1, 2011" is left for the last pattern.
        if (DateTime.TryParseExact(inputDate, "MMM dd, yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var monthDayYear))
            return monthDayYear.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);

        if (DateTime.TryParseExact(inputDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var isoDate))
            return isoDate.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);

        // "11 Nov 2011" matches here because "d" accepts one or two digits, and gives
        // "11/11/2011".
        if (DateTime.TryParseExact(inputDate, "d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dayMonthYear))
            return dayMonthYear.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);

        if (DateTime.TryParseExact(inputDate, "dd MMM yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var ddMonthYear))
            return ddMonthYear.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);

        // Catches single-digit days such as "Nov 1, 2011", which becomes "11/01/2011".
        if (DateTime.TryParseExact(inputDate, "MMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var monthDYear))
            return monthDYear.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);

        // Text such as "Coming soon" or "Q3 2025" passes through as-is.
        return inputDate;
    }

    /// <summary>
    /// Downloads an image, decodes it into a frozen BitmapImage inside ImageDecodeGate, and saves
    /// it through ImageStorageService under the given image type with a "STEAM" tag. It returns the
    /// path the storage service reports, or null if any step throws.
    /// </summary>
    private async Task<string?> FetchAndSaveImageAsync(string imageUrl, string gameName, string imageType, string extension)
    {
        try
        {
            // Uses the shared HttpClientService client. A non-success status makes
            // GetByteArrayAsync throw, which leads to a null return.
            var imageBytes = await HttpClientService.Client.GetByteArrayAsync(imageUrl);

            var bitmapImage = ImageDecodeGate.Run<BitmapImage>(() =>
            {
                var bi = new BitmapImage();
                using var ms = new MemoryStream(imageBytes);
                bi.BeginInit();
                bi.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                // OnLoad reads all pixels during EndInit, which is why the MemoryStream can be
                // disposed when the lambda ends without breaking the bitmap.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.StreamSource = ms;
                bi.EndInit();
                // A frozen bitmap is read-only and can be used from threads other than the one
                // that decoded it.
                bi.Freeze();
                return bi;
            });

            // The caller treats the returned path as combinable with the app base directory.
            var savedPath = ImageStorageService.SaveImageToTypeFolder(bitmapImage, gameName, imageType, extension, "STEAM");
            return savedPath;
        }
        catch (Exception)
        {
            // Download, decode and save errors all collapse into null, and callers then leave the
            // existing cover untouched.
            return null;
        }
    }

    /// <summary>
    /// Gathers candidate description, genre and release date without changing the game; the caller
    /// decides what to apply. completionTime is always returned as null. All values come from
    /// raw-text IndexOf scans rather than JSON parsing.
    /// </summary>
    public async Task<(string? description, string? genre, string? releaseDate, string? completionTime)> DownloadAdditionalMetadataForGameAsync(GameData game)
    {
        string? downloadedDescription = null;
        string? downloadedGenre = null;
        string? downloadedReleaseDate = null;
        string? downloadedCompletionTime = null;

        var gameName = game.Name;
        if (string.IsNullOrEmpty(gameName))
        {
            // A game without a name gets four nulls and no network calls.
            return (null, null, null, null);
        }

        try
        {
            // Fetching happens only if something is missing: a description that is empty or under
            // 20 space-separated words, or an empty genre, release date or completion time. A
            // 12-word description triggers a fetch. Because completion time is never fetched, an
            // empty CompletionTime triggers the calls on every run.
            if (string.IsNullOrEmpty(game.Description) || game.Description.Split(' ').Length < 20 || 
                string.IsNullOrEmpty(game.Genre) || string.IsNullOrEmpty(game.ReleaseDate) || string.IsNullOrEmpty(game.CompletionTime))
            {
                // The Steam store step needs an app id. The FreeToGame step below runs either way.
                if (!string.IsNullOrEmpty(game.AppId))
                {
                    var steamUrl = $"https://store.steampowered.com/api/appdetails?appids={game.AppId}&l=english";
                    try
                    {
                        // Any failure in the Steam step is caught locally, so FreeToGame is still
                        // tried.
                        var steamResponse = await _httpClient.GetStringAsync(steamUrl);
                        
                        // The offset 20 skips exactly the length of "short_description": including
                        // its quotes. The next quote opens the value and the one after closes it,
                        // so a value containing an escaped quote is cut off at that point.
                        if ((string.IsNullOrEmpty(game.Description) || game.Description?.Split(' ').Length < 20) && steamResponse.IndexOf("\"short_description\":") > 0)
                        {
                            var descStart = steamResponse.IndexOf("\"", steamResponse.IndexOf("\"short_description\":") + 20) + 1;
                            var descEnd = steamResponse.IndexOf("\"", descStart);
                            if (descEnd > descStart)
                            {
                                downloadedDescription = steamResponse.Substring(descStart, descEnd - descStart);
                            }
                        }
                        
                        if (string.IsNullOrEmpty(game.ReleaseDate)
                            && steamResponse.IndexOf("\"release_date\":") > 0)
                        {
                            {
                                // The release_date object is taken from the first '{' after the
                                // key to the next '}'. The date string is read inside it; offset 7
                                // skips "date": with its quotes.
                                var releaseStart = steamResponse.IndexOf("{", steamResponse.IndexOf("\"release_date\":"));
                                var releaseEnd = steamResponse.IndexOf("}", releaseStart);
                                if (releaseEnd > releaseStart)
                                {
                                    // Including the closing brace keeps the object text intact, so
                                    // "date" can't sit at index 0 and the > 0 test below is
                                    // reliable.
                                    var releaseJson = steamResponse.Substring(releaseStart, releaseEnd - releaseStart + 1);
                                    var dataStart = releaseJson.IndexOf("\"date\":");
                                    if (dataStart > 0)
                                    {
                                        dataStart = releaseJson.IndexOf("\"", dataStart + 7) + 1;
                                        var dataEnd = releaseJson.IndexOf("\"", dataStart);
                                        if (dataEnd > dataStart)
                                        {
                                            downloadedReleaseDate = releaseJson.Substring(dataStart, dataEnd - dataStart);
                                        }
                                    }
                                }
                            }
                        }
                        
                        if (string.IsNullOrEmpty(game.Genre)
                            && steamResponse.IndexOf("\"genres\":") > 0)
                        {
                            {
                                // The genres array runs from the first '[' after the key to the
                                // next ']'. Every "description" value in it is collected, so
                                // [{"id":"1","description":"Action"},{"id":"25","description":"Adventure"}]
                                // gives "Action, Adventure".
                                var genresStart = steamResponse.IndexOf("[", steamResponse.IndexOf("\"genres\":"));
                                var genresEnd = steamResponse.IndexOf("]", genresStart);
                                if (genresEnd > genresStart)
                                {
                                    var genresJson = steamResponse.Substring(genresStart, genresEnd - genresStart + 1);
                                    var genreList = new List<string>();
                                    
                                    var pos = 0;
                                    // The loop ends when no further key remains. It also ends when
                                    // a closing quote can't be found after the value start, which
                                    // keeps pos from getting stuck.
                                    while (genresJson.IndexOf("\"description\":", pos) > 0)
                                    {
                                        // Offset 15 is the key's 14 characters plus the opening
                                        // quote of the value, assuming no space after the colon.
                                        var descStart = genresJson.IndexOf("\"description\":", pos) + 15;
                                        var descEnd = genresJson.IndexOf("\"", descStart);
                                        if (descEnd > descStart)
                                        {
                                            genreList.Add(genresJson.Substring(descStart, descEnd - descStart));
                                            pos = descEnd + 1;
                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }
                                    
                                    if (genreList.Count > 0)
                                    {
                                        // Steam's genres are joined with ", " into one string, and
                                        // this combined value takes priority over FreeToGame's
                                        // single genre below.
                                        downloadedGenre = string.Join(", ", genreList);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception) { }
                }
                
                try
                {
                    // FreeToGame is searched by the cleaned title whether or not the Steam step
                    // ran or found anything.
                    var cleanedName = CleanGameName(gameName);
                    var freeToGameUrl = $"https://www.freetogame.com/api/games?title={cleanedName}";
                    var freeToGameResponse = await _httpClient.GetStringAsync(freeToGameUrl);
                    
                    // FreeToGame's description is considered only when Steam gave none or fewer
                    // than 20 words. It replaces Steam's text only if it has more words, so a
                    // 12-word Steam text loses to a 30-word one here.
                    if ((string.IsNullOrEmpty(downloadedDescription) || downloadedDescription?.Split(' ').Length < 20)
                        && freeToGameResponse.IndexOf("\"short_description\":") > 0)
                    {
                        {
                            // Offset 19 lands on the colon of "short_description":, and the search
                            // for the next quote from there finds the opening quote of the value.
                            var descStart = freeToGameResponse.IndexOf("\"", freeToGameResponse.IndexOf("\"short_description\":") + 19) + 1;
                            var descEnd = freeToGameResponse.IndexOf("\"", descStart);
                            if (descEnd > descStart)
                            {
                                var newDesc = freeToGameResponse.Substring(descStart, descEnd - descStart);
                                // A FreeToGame text with the same number of words or fewer leaves
                                // the Steam description in place.
                                if (!string.IsNullOrEmpty(newDesc) && 
                                    (downloadedDescription == null || 
                                     newDesc.Split(' ').Length > downloadedDescription.Split(' ').Length))
                                {
                                    downloadedDescription = newDesc;
                                }
                            }
                        }
                    }
                    
                    if (string.IsNullOrEmpty(downloadedGenre) && freeToGameResponse.IndexOf("\"genre\":") > 0)
                    {
                        // Genre is used only if Steam gave none; offset 8 passes "genre": to reach
                        // the value's opening quote. FreeToGame supplies a single genre string.
                        var genreStart = freeToGameResponse.IndexOf("\"", freeToGameResponse.IndexOf("\"genre\":") + 8) + 1;
                        var genreEnd = freeToGameResponse.IndexOf("\"", genreStart);
                        if (genreEnd > genreStart)
                        {
                            downloadedGenre = freeToGameResponse.Substring(genreStart, genreEnd - genreStart);
                        }
                    }
                    
                    if (string.IsNullOrEmpty(downloadedReleaseDate) && freeToGameResponse.IndexOf("\"release_date\":") > 0)
                    {
                        // Offset 14 lands on the colon of "release_date":. The value is returned
                        // raw, and the caller normalizes it.
                        var releaseStart = freeToGameResponse.IndexOf("\"", freeToGameResponse.IndexOf("\"release_date\":") + 14) + 1;
                        var releaseEnd = freeToGameResponse.IndexOf("\"", releaseStart);
                        if (releaseEnd > releaseStart)
                        {
                            downloadedReleaseDate = freeToGameResponse.Substring(releaseStart, releaseEnd - releaseStart);
                        }
                    }
                }
                catch (Exception) { }
            }
            else
            {
                return (null, null, null, null);
            }

            // CompletionTime is not fetched during download-time metadata fill.

            return (downloadedDescription, downloadedGenre, downloadedReleaseDate, downloadedCompletionTime);
        }
        catch (Exception)
        {
            // An unexpected error returns whatever was collected before it, not four nulls.
            return (downloadedDescription, downloadedGenre, downloadedReleaseDate, downloadedCompletionTime);
        }
    }

    /// <summary>
    /// Applies the metadata from DownloadAdditionalMetadataForGameAsync, then tries FreeToGame,
    /// IGDB and OpenCritic for extra images in two passes, and sets the largest saved .jpg as the
    /// custom background. It returns the number of new files written in this call, which is never
    /// more than three.
    /// </summary>
    public async Task<int> DownloadAdditionalImagesForGameAsync(GameData game, Action<Action> dispatcherInvoke, Action saveGamesAsync, Action updateCompletionTimeUi, Action<BitmapImage> updateBackgroundUi)
    {
        int imagesDownloaded = 0;
        string gameName = game.Name;
        if (string.IsNullOrEmpty(gameName))
        {
            return 0;
        }

        try
        {
            // Metadata is applied and saved before any image work, so an image failure later does
            // not lose it.
            var (downloadedDescription, downloadedGenre, downloadedReleaseDate, downloadedCompletionTime) = await DownloadAdditionalMetadataForGameAsync(game);
            
            bool gameUpdated = false;
            
            if (!string.IsNullOrEmpty(downloadedDescription))
            {
                // The description is replaced only when the downloaded text has more
                // space-separated words. A current 15-word text loses to a downloaded 40-word one,
                // while a longer current text is kept.
                var currentWordCount = game.Description?.Split(' ').Length ?? 0;
                var downloadedWordCount = downloadedDescription.Split(' ').Length;
                if (downloadedWordCount > currentWordCount)
                {
                    game.Description = downloadedDescription;
                    gameUpdated = true;
                }
            }
            
            if (string.IsNullOrEmpty(game.Genre) && !string.IsNullOrEmpty(downloadedGenre))
            {
                game.Genre = downloadedGenre;
                gameUpdated = true;
            }
            
            if (string.IsNullOrEmpty(game.ReleaseDate) && !string.IsNullOrEmpty(downloadedReleaseDate))
            {
                // Genre and release date only fill empty fields. A date like "Nov 11, 2011" is
                // stored as "11/11/2011", and unrecognized text is stored unchanged.
                game.ReleaseDate = NormalizeDateFormat(downloadedReleaseDate);
                game.ReleaseYear = UtilityHelpers.ExtractYearFromFormattedDate(NormalizeDateFormat(downloadedReleaseDate));
                gameUpdated = true;
            }
            
            if (string.IsNullOrEmpty(game.CompletionTime) && !string.IsNullOrEmpty(downloadedCompletionTime))
            {
                game.CompletionTime = downloadedCompletionTime;
                gameUpdated = true;
                dispatcherInvoke(() => {
                    updateCompletionTimeUi?.Invoke();
                });
            }
            
            if (gameUpdated)
            {
                // saveGamesAsync is an Action, so it is called and not awaited. It runs once,
                // however many fields changed.
                saveGamesAsync();
            }

            // The completion-time UI refresh is dispatched on every call, whether or not anything
            // changed.
            dispatcherInvoke(() => {
                updateCompletionTimeUi?.Invoke();
            });

            // Each invalid file-name character is replaced with "_", so a name like "A: B?"
            // becomes the folder "A_ B_".
            var safeFileName = Path.GetInvalidFileNameChars().Aggregate(gameName, (current, c) => current.Replace(c.ToString(), "_"));
            var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // Images go to Data/img/<safe name>/extra under the app base directory, and
            // CreateDirectory builds any missing part of that chain.
            var imageFolderPath = Path.Combine(baseDirectory, "Data", "img");
            var gameImageFolderPath = Path.Combine(imageFolderPath, safeFileName);
            var extraFolderPath = Path.Combine(gameImageFolderPath, "extra");
            
            if (!Directory.Exists(extraFolderPath))
            {
                Directory.CreateDirectory(extraFolderPath);
            }

            // Try to find ADDITIONAL images first
            int totalImagesDownloaded = 0;
            // Tracks URLs saved during this call only, so the second pass does not save a
            // screenshot that the first pass already stored. It is not persisted between calls.
            var downloadedImageUrls = new HashSet<string>();

            // API 1: FreeToGame - first screenshot only
            if (totalImagesDownloaded < 3)
            {
                try
                {
                    // First pass against FreeToGame: only the first screenshot that passes the
                    // width check is kept.
                    var searchName = CleanGameName(gameName);
                    var freeToGameUrl = $"https://www.freetogame.com/api/games?title={searchName}";
                    var freeToGameResponse = await _httpClient.GetAsync(freeToGameUrl);
                    
                    if (freeToGameResponse.IsSuccessStatusCode)
                    {
                        var freeToGameJson = await freeToGameResponse.Content.ReadAsStringAsync();
                        using var freeToGameDoc = JsonDocument.Parse(freeToGameJson);
                        
                        // FreeToGame returns an Array directly, not an object with "results"
                        if (freeToGameDoc.RootElement.ValueKind == JsonValueKind.Array && freeToGameDoc.RootElement.GetArrayLength() > 0)
                        {
                            var gameData = freeToGameDoc.RootElement[0]; // Access directly as root
                            
                            // Check Screenshots
                            if (gameData.TryGetProperty("screenshots", out var screenshotsElement))
                            {
                                foreach (var screenshot in screenshotsElement.EnumerateArray())
                                {
                                    // The break fires as soon as one image has been counted, so at
                                    // most one FreeToGame image comes from this pass.
                                    if (totalImagesDownloaded >= 1) break; // Limit to 1 image per game
                                    
                                    if (screenshot.TryGetProperty("image", out var imageElement))
                                    {
                                        var imageUrl = imageElement.GetString();
                                        if (!string.IsNullOrEmpty(imageUrl) && !downloadedImageUrls.Contains(imageUrl))
                                        {
                                            try
                                            {
                                                var imageBytes = await _httpClient.GetByteArrayAsync(imageUrl);
                                                // Skip ultra-wide banners
                                                if (!IsImageTooWide(imageBytes))
                                                {
                                                    // First-pass files use fixed "_1" names. An existing
                                                    // file is neither overwritten nor counted, so on
                                                    // repeat runs this pass usually adds nothing and the
                                                    // second pass fills the slots.
                                                    string filename = $"FREETOGAME_freetogame_1.jpg";
                                                    var savePath = Path.Combine(extraFolderPath, filename);
                                                    
                                                    // Ensure we don't re-download existing file
                                                    if (!File.Exists(savePath))
                                                    {
                                                        File.WriteAllBytes(savePath, imageBytes);
                                                        downloadedImageUrls.Add(imageUrl);
                                                        imagesDownloaded++;
                                                        totalImagesDownloaded++;
                                                    }
                                                }
                                            }
                                            catch (Exception) { }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception) { }
            }

            // API 2: IGDB (Additional Source)
            if (totalImagesDownloaded < 3)
            {
                try
                {
                    // Every IGDB attempt in this method requests its own app access token through
                    // Twitch's client-credentials grant, independently of IgdbClient.
                    var clientId = ApiKeyStore.IgdbClientId;
                    var clientSecret = ApiKeyStore.IgdbClientSecret;
                    
                    var tokenUrl = $"https://id.twitch.tv/oauth2/token?client_id={clientId}&client_secret={clientSecret}&grant_type=client_credentials";
                    var tokenRequest = new HttpRequestMessage(HttpMethod.Post, tokenUrl);
                    var tokenResponse = await _httpClient.SendAsync(tokenRequest);
                    var tokenJson = await tokenResponse.Content.ReadAsStringAsync();
                    using var tokenDoc = JsonDocument.Parse(tokenJson);
                    
                    // A token reply without access_token silently skips IGDB for this pass.
                    if (tokenDoc.RootElement.TryGetProperty("access_token", out var accessTokenElement))
                    {
                        var accessToken = accessTokenElement.GetString() ?? "";
                        if (!string.IsNullOrEmpty(accessToken))
                        {
                            var searchName = CleanGameName(gameName);
                            var searchUrl = $"https://api.igdb.com/v4/games";
                            var searchRequest = new HttpRequestMessage(HttpMethod.Post, searchUrl);
                            searchRequest.Headers.Add("Authorization", $"Bearer {accessToken}");
                            searchRequest.Headers.Add("Client-ID", clientId);
                            // The game search returns only the single best match and asks for its
                            // id alone.
                            searchRequest.Content = new StringContent($"search \"{IgdbClient.Escape(searchName ?? string.Empty)}\"; fields id; limit 1;", System.Text.Encoding.UTF8, "application/json");
                            
                            var searchResponse = await _httpClient.SendAsync(searchRequest);
                            var searchJson = await searchResponse.Content.ReadAsStringAsync();
                            using var searchDoc = JsonDocument.Parse(searchJson);
                            
                            if (searchDoc.RootElement.ValueKind == JsonValueKind.Array && searchDoc.RootElement.GetArrayLength() > 0)
                            {
                                // The first match's id becomes the where filter of the screenshots
                                // query, which asks for one screenshot in this pass.
                                var gameId = searchDoc.RootElement[0].GetProperty("id").GetInt32().ToString();
                                
                                var screenshotsUrl = $"https://api.igdb.com/v4/screenshots";
                                var screenshotsRequest = new HttpRequestMessage(HttpMethod.Post, screenshotsUrl);
                                screenshotsRequest.Headers.Add("Authorization", $"Bearer {accessToken}");
                                screenshotsRequest.Headers.Add("Client-ID", clientId);
                                screenshotsRequest.Content = new StringContent($"fields url,image_id; where game = {gameId}; limit 1;", System.Text.Encoding.UTF8, "application/json");
                                
                                var screenshotsResponse = await _httpClient.SendAsync(screenshotsRequest);
                                var screenshotsJson = await screenshotsResponse.Content.ReadAsStringAsync();
                                using var screenshotsDoc = JsonDocument.Parse(screenshotsJson);
                                
                                if (screenshotsDoc.RootElement.ValueKind == JsonValueKind.Array && screenshotsDoc.RootElement.GetArrayLength() > 0)
                                {
                                    var screenshot = screenshotsDoc.RootElement[0];
                                    if (screenshot.TryGetProperty("url", out var urlElement))
                                    {
                                        var imageUrl = urlElement.GetString();
                                        if (!string.IsNullOrEmpty(imageUrl))
                                        {
                                            imageUrl = imageUrl.Replace("t_thumb", "t_original").Replace("//", "https://");
                                            if (!downloadedImageUrls.Contains(imageUrl))
                                            {
                                                try
                                                {
                                                    var imageBytes = await _httpClient.GetByteArrayAsync(imageUrl);
                                                    if (!IsImageTooWide(imageBytes))
                                                    {
                                                        string filename = $"IGDB_igdb_1.jpg";
                                                        var savePath = Path.Combine(extraFolderPath, filename);
                                                        if (!File.Exists(savePath))
                                                        {
                                                            File.WriteAllBytes(savePath, imageBytes);
                                                            downloadedImageUrls.Add(imageUrl);
                                                            imagesDownloaded++;
                                                            totalImagesDownloaded++;
                                                        }
                                                    }
                                                }
                                                catch (Exception) { }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception) { }
            }

            // API 4: OpenCritic (Additional Source)
            if (totalImagesDownloaded < 3)
            {
                try
                {
                    // OpenCritic is searched by a slug of the cleaned name, with spaces turned
                    // into hyphens and letters lowercased, so "Some Game" becomes "some-game". The
                    // first result's id is used to fetch the details.
                    var searchName = CleanGameName(gameName)?.Replace(" ", "-").ToLower();
                    var openCriticUrl = $"https://api.opencritic.com/api/game/search?criteria={searchName}";
                    var openCriticResponse = await _httpClient.GetAsync(openCriticUrl);
                    if (openCriticResponse.IsSuccessStatusCode)
                    {
                        var openCriticJson = await openCriticResponse.Content.ReadAsStringAsync();
                        using var openCriticDoc = JsonDocument.Parse(openCriticJson);
                        
                        if (openCriticDoc.RootElement.ValueKind == JsonValueKind.Array && openCriticDoc.RootElement.GetArrayLength() > 0)
                        {
                            var gameData = openCriticDoc.RootElement[0];
                            if (gameData.TryGetProperty("id", out var idElement))
                            {
                                var gameId = idElement.GetInt32().ToString();
                                
                                var detailsUrl = $"https://api.opencritic.com/api/game/{gameId}";
                                var detailsResponse = await _httpClient.GetAsync(detailsUrl);
                                if (detailsResponse.IsSuccessStatusCode)
                                {
                                    var detailsJson = await detailsResponse.Content.ReadAsStringAsync();
                                    using var detailsDoc = JsonDocument.Parse(detailsJson);
                                    
                                    if (detailsDoc.RootElement.TryGetProperty("images", out var imagesElement))
                                    {
                                        // Only the banner is taken in the first pass. OpenCritic
                                        // images are saved without the IsImageTooWide check that
                                        // screenshots go through.
                                        if (imagesElement.TryGetProperty("banner", out var bannerElement))
                                        {
                                            string? bannerUrl = bannerElement.GetString();
                                            if (!string.IsNullOrEmpty(bannerUrl) && totalImagesDownloaded < 3 && !downloadedImageUrls.Contains(bannerUrl))
                                            {
                                                try
                                                {
                                                    var imageBytes = await _httpClient.GetByteArrayAsync(bannerUrl);
                                                    // The fixed name follows the same rule as the other
                                                    // first-pass files: an existing file is skipped and
                                                    // not counted.
                                                    string filename = $"opencritic_banner_1.jpg";
                                                    var savePath = Path.Combine(extraFolderPath, filename);
                                                    if (!File.Exists(savePath))
                                                    {
                                                        File.WriteAllBytes(savePath, imageBytes);
                                                        downloadedImageUrls.Add(bannerUrl);
                                                        imagesDownloaded++;
                                                        totalImagesDownloaded++;
                                                    }
                                                }
                                                catch (Exception) { }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception) { }
            }

            // SECOND PASS: Look for more images if we don't have at least 3 total
            if (totalImagesDownloaded < 3)
            {
                // API 1: FreeToGame - Second pass for more images
                if (totalImagesDownloaded < 3)
                {
                    try
                    {
                        // Second pass: the FreeToGame request is repeated, and screenshots are
                        // saved until three images exist in total. The set keeps the first-pass
                        // screenshot from being taken again.
                        var searchName = CleanGameName(gameName);
                        var freeToGameUrl = $"https://www.freetogame.com/api/games?title={searchName}";
                        var freeToGameResponse = await _httpClient.GetAsync(freeToGameUrl);
                        
                        if (freeToGameResponse.IsSuccessStatusCode)
                        {
                            var freeToGameJson = await freeToGameResponse.Content.ReadAsStringAsync();
                            using var freeToGameDoc = JsonDocument.Parse(freeToGameJson);
                            
                            if (freeToGameDoc.RootElement.ValueKind == JsonValueKind.Array && freeToGameDoc.RootElement.GetArrayLength() > 0)
                            {
                                var gameData = freeToGameDoc.RootElement[0];
                                
                                if (gameData.TryGetProperty("screenshots", out var screenshotsElement))
                                {
                                    foreach (var screenshot in screenshotsElement.EnumerateArray())
                                    {
                                        // The cap counts only files written in this call, not what
                                        // is already in the folder.
                                        if (totalImagesDownloaded >= 3) break;
                                        
                                        if (screenshot.TryGetProperty("image", out var imageElement))
                                        {
                                            var imageUrl = imageElement.GetString();
                                            if (!string.IsNullOrEmpty(imageUrl) && !downloadedImageUrls.Contains(imageUrl))
                                            {
                                                try
                                                {
                                                    var imageBytes = await _httpClient.GetByteArrayAsync(imageUrl);
                                                    if (!IsImageTooWide(imageBytes))
                                                    {
                                                        // Names come from the running count. After one
                                                        // earlier image, the next file is
                                                        // FREETOGAME_freetogame_2.jpg.
                                                        var extraCount = totalImagesDownloaded + 1;
                                                        string filename = $"FREETOGAME_freetogame_{extraCount}.jpg";
                                                        var savePath = Path.Combine(extraFolderPath, filename);
                                                        // Unlike the first pass, second-pass writes have no
                                                        // File.Exists check and overwrite a file of the same
                                                        // name.
                                                        File.WriteAllBytes(savePath, imageBytes);
                                                        downloadedImageUrls.Add(imageUrl);
                                                        imagesDownloaded++;
                                                        totalImagesDownloaded++;
                                                    }
                                                }
                                                catch (Exception) { }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception) { }
                }

                // API 2: IGDB - Second pass
                if (totalImagesDownloaded < 3)
                {
                    try
                    {
                        // Same token, search and screenshot flow as the first IGDB pass, but this
                        // one asks for up to three screenshots and loops until the cap is reached.
                        var clientId = ApiKeyStore.IgdbClientId;
                        var clientSecret = ApiKeyStore.IgdbClientSecret;
                        
                        var tokenUrl = $"https://id.twitch.tv/oauth2/token?client_id={clientId}&client_secret={clientSecret}&grant_type=client_credentials";
                        var tokenRequest = new HttpRequestMessage(HttpMethod.Post, tokenUrl);
                        var tokenResponse = await _httpClient.SendAsync(tokenRequest);
                        var tokenJson = await tokenResponse.Content.ReadAsStringAsync();
                        using var tokenDoc = JsonDocument.Parse(tokenJson);
                        
                        if (tokenDoc.RootElement.TryGetProperty("access_token", out var accessTokenElement))
                        {
                            var accessToken = accessTokenElement.GetString() ?? "";
                            if (!string.IsNullOrEmpty(accessToken))
                            {
                                var searchName = CleanGameName(gameName);
                                var searchUrl = $"https://api.igdb.com/v4/games";
                                var searchRequest = new HttpRequestMessage(HttpMethod.Post, searchUrl);
                                searchRequest.Headers.Add("Authorization", $"Bearer {accessToken}");
                                searchRequest.Headers.Add("Client-ID", clientId);
                                searchRequest.Content = new StringContent($"search \"{IgdbClient.Escape(searchName ?? string.Empty)}\"; fields id; limit 1;", System.Text.Encoding.UTF8, "application/json");
                                
                                var searchResponse = await _httpClient.SendAsync(searchRequest);
                                var searchJson = await searchResponse.Content.ReadAsStringAsync();
                                using var searchDoc = JsonDocument.Parse(searchJson);
                                
                                if (searchDoc.RootElement.ValueKind == JsonValueKind.Array && searchDoc.RootElement.GetArrayLength() > 0)
                                {
                                    var gameId = searchDoc.RootElement[0].GetProperty("id").GetInt32().ToString();
                                    
                                    var screenshotsUrl = $"https://api.igdb.com/v4/screenshots";
                                    var screenshotsRequest = new HttpRequestMessage(HttpMethod.Post, screenshotsUrl);
                                    screenshotsRequest.Headers.Add("Authorization", $"Bearer {accessToken}");
                                    screenshotsRequest.Headers.Add("Client-ID", clientId);
                                    // With limit 3, the screenshot saved in the first pass can
                                    // come back and is then skipped by the URL set.
                                    screenshotsRequest.Content = new StringContent($"fields url,image_id; where game = {gameId}; limit 3;", System.Text.Encoding.UTF8, "application/json");
                                    
                                    var screenshotsResponse = await _httpClient.SendAsync(screenshotsRequest);
                                    var screenshotsJson = await screenshotsResponse.Content.ReadAsStringAsync();
                                    using var screenshotsDoc = JsonDocument.Parse(screenshotsJson);
                                    
                                    if (screenshotsDoc.RootElement.ValueKind == JsonValueKind.Array)
                                    {
                                        foreach (var screenshot in screenshotsDoc.RootElement.EnumerateArray())
                                        {
                                            if (totalImagesDownloaded >= 3) break;
                                            
                                            if (screenshot.TryGetProperty("url", out var urlElement))
                                            {
                                                var imageUrl = urlElement.GetString();
                                                if (!string.IsNullOrEmpty(imageUrl))
                                                {
                                                    imageUrl = imageUrl.Replace("t_thumb", "t_original").Replace("//", "https://");
                                                    if (!downloadedImageUrls.Contains(imageUrl))
                                                    {
                                                        try
                                                        {
                                                            var imageBytes = await _httpClient.GetByteArrayAsync(imageUrl);
                                                            if (!IsImageTooWide(imageBytes))
                                                            {
                                                                var extraCount = totalImagesDownloaded + 1;
                                                                string filename = $"IGDB_igdb_{extraCount}.jpg";
                                                                var savePath = Path.Combine(extraFolderPath, filename);
                                                                File.WriteAllBytes(savePath, imageBytes);
                                                                downloadedImageUrls.Add(imageUrl);
                                                                imagesDownloaded++;
                                                                totalImagesDownloaded++;
                                                            }
                                                        }
                                                        catch (Exception) { }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception) { }
                }

                // API 4: OpenCritic - Second pass
                if (totalImagesDownloaded < 3)
                {
                    try
                    {
                        // Second OpenCritic pass: banner, box and og images are tried in that
                        // order, each only while fewer than three have been saved and its URL is
                        // new.
                        var searchName = CleanGameName(gameName)?.Replace(" ", "-").ToLower();
                        var openCriticUrl = $"https://api.opencritic.com/api/game/search?criteria={searchName}";
                        var openCriticResponse = await _httpClient.GetAsync(openCriticUrl);
                        if (openCriticResponse.IsSuccessStatusCode)
                        {
                            var openCriticJson = await openCriticResponse.Content.ReadAsStringAsync();
                            using var openCriticDoc = JsonDocument.Parse(openCriticJson);
                            
                            if (openCriticDoc.RootElement.ValueKind == JsonValueKind.Array && openCriticDoc.RootElement.GetArrayLength() > 0)
                            {
                                var gameData = openCriticDoc.RootElement[0];
                                if (gameData.TryGetProperty("id", out var idElement))
                                {
                                    var gameId = idElement.GetInt32().ToString();
                                    
                                    var detailsUrl = $"https://api.opencritic.com/api/game/{gameId}";
                                    var detailsResponse = await _httpClient.GetAsync(detailsUrl);
                                    if (detailsResponse.IsSuccessStatusCode)
                                    {
                                        var detailsJson = await detailsResponse.Content.ReadAsStringAsync();
                                        using var detailsDoc = JsonDocument.Parse(detailsJson);
                                        
                                        if (detailsDoc.RootElement.TryGetProperty("images", out var imagesElement))
                                        {
                                            if (imagesElement.TryGetProperty("banner", out var bannerElement))
                                            {
                                                string? bannerUrl = bannerElement.GetString();
                                                // The banner saved in the first pass has the same
                                                // URL and is skipped here through the set.
                                                if (!string.IsNullOrEmpty(bannerUrl) && totalImagesDownloaded < 3 && !downloadedImageUrls.Contains(bannerUrl))
                                                {
                                                    try
                                                    {
                                                        var imageBytes = await _httpClient.GetByteArrayAsync(bannerUrl);
                                                        var extraCount = totalImagesDownloaded + 1;
                                                        string filename = $"opencritic_banner_{extraCount}.jpg";
                                                        var savePath = Path.Combine(extraFolderPath, filename);
                                                        File.WriteAllBytes(savePath, imageBytes);
                                                        downloadedImageUrls.Add(bannerUrl);
                                                        imagesDownloaded++;
                                                        totalImagesDownloaded++;
                                                    }
                                                    catch (Exception) { }
                                                }
                                            }
                                            
                                            // Box art is tried next, using whatever slot count
                                            // remains after the banner.
                                            if (imagesElement.TryGetProperty("box", out var boxElement))
                                            {
                                                string? boxUrl = boxElement.GetString();
                                                if (!string.IsNullOrEmpty(boxUrl) && totalImagesDownloaded < 3 && !downloadedImageUrls.Contains(boxUrl))
                                                {
                                                    try
                                                    {
                                                        var imageBytes = await _httpClient.GetByteArrayAsync(boxUrl);
                                                        var extraCount = totalImagesDownloaded + 1;
                                                        string filename = $"opencritic_box_{extraCount}.jpg";
                                                        var savePath = Path.Combine(extraFolderPath, filename);
                                                        File.WriteAllBytes(savePath, imageBytes);
                                                        downloadedImageUrls.Add(boxUrl);
                                                        imagesDownloaded++;
                                                        totalImagesDownloaded++;
                                                    }
                                                    catch (Exception) { }
                                                }
                                            }
                                            
                                            // The og image is the last candidate, and the cap
                                            // usually stops it from being reached.
                                            if (imagesElement.TryGetProperty("og", out var ogElement))
                                            {
                                                string? ogUrl = ogElement.GetString();
                                                if (!string.IsNullOrEmpty(ogUrl) && totalImagesDownloaded < 3 && !downloadedImageUrls.Contains(ogUrl))
                                                {
                                                    try
                                                    {
                                                        var imageBytes = await _httpClient.GetByteArrayAsync(ogUrl);
                                                        var extraCount = totalImagesDownloaded + 1;
                                                        string filename = $"opencritic_og_{extraCount}.jpg";
                                                        var savePath = Path.Combine(extraFolderPath, filename);
                                                        File.WriteAllBytes(savePath, imageBytes);
                                                        downloadedImageUrls.Add(ogUrl);
                                                        imagesDownloaded++;
                                                        totalImagesDownloaded++;
                                                    }
                                                    catch (Exception) { }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception) { }
                }
            }

            // Picks the background from every .jpg in the extra folder, including files from
            // earlier runs. The largest pixel area wins, so 1920x1080 (2,073,600) beats 1280x720.
            // Files that fail to decode are skipped, and if none decode the background is left
            // unchanged.
            if (Directory.Exists(extraFolderPath))
            {
                try
                {
                    // The search covers only .jpg files in the top folder, which matches every
                    // name this method writes.
                    var imageFiles = Directory.GetFiles(extraFolderPath, "*.jpg");
                    string? largestImagePath = null;
                    int largestArea = 0;
                    
                    foreach (var imageFile in imageFiles)
                    {
                        try
                        {
                            // Get image dimensions
                            var area = ImageDecodeGate.Run<int>(() =>
                            {
                                var bitmapImage = new BitmapImage();
                                using (var stream = new FileStream(imageFile, FileMode.Open, FileAccess.Read))
                                {
                                    bitmapImage.BeginInit();
                                    bitmapImage.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                                    bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                                    bitmapImage.StreamSource = stream;
                                    bitmapImage.EndInit();
                                }
                                bitmapImage.Freeze();
                                // The stream is closed before Freeze, which works because OnLoad
                                // already read every pixel during EndInit.
                                return bitmapImage.PixelWidth * bitmapImage.PixelHeight;
                            });
                            
                            // Only a strictly larger area replaces the current pick, so on a tie
                            // the file listed first keeps the spot.
                            if (area > largestArea)
                            {
                                largestArea = area;
                                largestImagePath = imageFile;
                            }
                        }
                        catch (Exception) { }
                    }
                    
                    // Set the largest image as the AI background
                    if (!string.IsNullOrEmpty(largestImagePath))
                    {
                        // Convert to relative path
                        string relativePath;
                        // Paths under the base directory are stored relative to it, with any
                        // leading separator stripped. Base "C:\App\" with file
                        // "C:\App\Data\img\X\extra\a.jpg" gives "Data\img\X\extra\a.jpg". Other
                        // paths are stored as they are.
                        if (largestImagePath.StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase))
                        {
                            relativePath = largestImagePath.Substring(baseDirectory.Length);
                            if (relativePath.StartsWith("\\") || relativePath.StartsWith("/"))
                            {
                                relativePath = relativePath.Substring(1);
                            }
                        }
                        else
                        {
                            relativePath = largestImagePath;
                        }
                        
                        // Only the game object is updated here; no save call follows this
                        // assignment in this method.
                        game.CustomBackgroundImagePath = relativePath;
                        
                        // The bitmap is loaded through GatedBitmap inside the dispatched action
                        // and is passed to updateBackgroundUi only if loading returned one.
                        dispatcherInvoke(() => {
                            var bitmap = GatedBitmap.FromUri(largestImagePath, 1600);
                            if (bitmap != null) updateBackgroundUi?.Invoke(bitmap);
                        });
                    }
                }
                catch (Exception) { }
            }

            // The count covers only files written in this call, whether or not any of them became
            // the background.
            return imagesDownloaded;
        }
        catch (Exception)
        {
            // An unexpected error still reports the images written before it.
            return imagesDownloaded;
        }
    }

    /// <summary>
    /// Tries the AI-generated name variations against Steam first. The first variation that
    /// resolves to an app id fills the game from Steam and stops the search. If none resolves, it
    /// falls back to FetchIgdbDataForGameAsync, whose catalog-then-IGDB path fills the game. Every
    /// exception is swallowed, so the caller sees only whatever fields got filled.
    /// </summary>
    public async Task FetchGameDataWithAI(GameData gameData, Action<string>? progressCallback = null, Action<BitmapImage>? coverArtCallback = null)
    {
        try
        {
            // The variations come from the AI agent, and the order it returns them in decides
            // which name is tried first.
            var nameVariations = await _aiAgent.GenerateSearchTermsWithAI(gameData.Name);
            bool dataFound = false;

            foreach (var variation in nameVariations)
            {
                if (dataFound) break;

                // A null or empty app id moves on to the next variation.
                string? appId = await _steamManager.FetchSteamAppIdAsync(variation);
                if (!string.IsNullOrEmpty(appId))
                {
                    // The cover and progress callbacks go through the constructor's dispatcher
                    // before the Steam metadata call is made.
                    _dispatcherInvoke(() => {
                        coverArtCallback?.Invoke(gameData.Cover);
                        progressCallback?.Invoke($"Adding {gameData.Name}");
                    });

                    await _steamManager.FetchSteamMetadataAsync(appId, gameData);

                    dataFound = true;
                    if (dataFound) break;
                }
            }

            if (!dataFound)
            {
                // The fallback loop stops at the first pass after which any of Genre, Notes or
                // ReleaseDate is non-empty.
                foreach (var variation in nameVariations)
                {
                    if (dataFound) break;

                    await FetchIgdbDataForGameAsync(gameData);

                    // Values that were already set before this method also satisfy this check.
                    if (!string.IsNullOrEmpty(gameData.Genre) || !string.IsNullOrEmpty(gameData.Notes) || !string.IsNullOrEmpty(gameData.ReleaseDate))
                    {
                        _dispatcherInvoke(() => {
                            progressCallback?.Invoke($"Adding {gameData.Name}");
                        });
                        dataFound = true;
                        break;
                    }
                }
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Static, so it needs no instance. It reads the Steam appdetails endpoint for the US store in
    /// English and fills price, website and a VAC status. Nothing is written unless the reply marks
    /// the app as successful, and network or parse errors can leave the game partly updated.
    /// </summary>
    public static async Task FetchSteamGameDetailsAsync(int appId, GameData gameData, HttpClient httpClient)
    {
        try
        {
            // cc=us asks for US store pricing, which the currency filter below relies on.
            string appDetailsUrl = $"http://store.steampowered.com/api/appdetails?appids={appId}&l=english&cc=us";
            var response = await httpClient.GetAsync(appDetailsUrl);

            if (response.IsSuccessStatusCode)
            {
                string json = await response.Content.ReadAsStringAsync();
                // The reply is a JSON object keyed by the app id as a string.
                var doc = JsonDocument.Parse(json);

                // For app id 10 the code reads root property "10", and it continues only when that
                // entry's success is true.
                if (doc.RootElement.TryGetProperty(appId.ToString(), out var appElement) &&
                    appElement.TryGetProperty("success", out var successElement) &&
                    successElement.GetBoolean())
                {
                    // GetProperty throws when data is absent, and the outer catch absorbs it.
                    var dataElement = appElement.GetProperty("data");

                    // 1. Fetch Price Display Options
                    if (dataElement.TryGetProperty("price_overview", out var priceOverview))
                    {
                        // A price is kept only when it contains "$" and none of "€", "£" or "¥".
                        // So "$9.99" is kept and "€9,99" becomes "N/A". When final_formatted is
                        // missing, GamePrice is left as it was.
                        if (priceOverview.TryGetProperty("final_formatted", out var finalFormatted))
                        {
                            var priceStr = finalFormatted.GetString() ?? "N/A";
                            if (priceStr.Contains("$") && !priceStr.Contains("€") && !priceStr.Contains("£") && !priceStr.Contains("¥"))
                            {
                                gameData.GamePrice = priceStr;
                            }
                            else
                            {
                                gameData.GamePrice = "N/A"; // Avoid Rupees/Yen stuff
                            }
                        }
                    }
                    else
                    {
                        // A missing price_overview is read as free, so GamePrice becomes "Free to
                        // Play".
                        gameData.GamePrice = "Free to Play";
                    }

                    // 3. Fetch Website
                    if (dataElement.TryGetProperty("website", out var website))
                    {
                        // A null website becomes "N/A". A missing website property leaves
                        // GameWebsite untouched.
                        gameData.GameWebsite = website.GetString() ?? "N/A";
                    }

                    // 4. Check Categories or required_age for VAC indicators
                    bool hasVAC = false;
                    // hasVAC becomes true only when required_age exists and some genre description
                    // contains "Multiplayer" in any letter case. Otherwise the status below is
                    // "NOT SUPPORTED".
                    if (dataElement.TryGetProperty("required_age", out var requiredAge))
                    {
                        // High required age usually correlates with mature games but NOT strictly VAC.
                        // Instead, check Steam genres for "Multiplayer"
                        if (dataElement.TryGetProperty("genres", out var genres))
                        {
                            foreach (var genre in genres.EnumerateArray())
                            {
                                if (genre.TryGetProperty("description", out var genreDesc))
                                {
                                    var genreStr = genreDesc.GetString() ?? "";
                                    // The match is a case-insensitive substring test, so any genre
                                    // text that includes "Multiplayer" sets the flag.
                                    if (genreStr.Contains("Multiplayer", StringComparison.OrdinalIgnoreCase))
                                    {
                                        hasVAC = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    // For VAC support, simplistic heuristic based on the genre check above
                    gameData.VacSupportedStatus = hasVAC ? "ENABLED" : "NOT SUPPORTED";
                }
            }
        }
        catch { /* non-critical network error */ }
    }
}
