/*
 * Finds a game on TheGamesDB by platform and title, then either downloads its artwork into a
 * per-game folder or copies its descriptive fields onto the game. Both the media path
 * (FetchMediaAsync, SearchAsync, DownloadAsync) and the metadata path (EnrichAsync, FetchAsync)
 * start the same way: they map the local platform ID to a TheGamesDB platform ID, clean the title
 * for the query, call Games/ByGameName, and pick the single result whose title is most similar,
 * rejecting it below 0.90. Developer, publisher and genre IDs are turned into names through three
 * lookup tables. These tables are fetched once, kept in static fields and shared by every
 * instance. Network and parse failures are logged and turned into empty or null results, so
 * callers never see an exception from the lookups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Retro;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Platform;

namespace EvmeRen.Services.Retro;

/// <summary>
/// TheGamesDB media + metadata source. API key optional (a default key is used otherwise).
/// API diff: doubly nested payload, platform filter by TGDB platform ID, images
/// under include.{boxart,images}.data[gameId] with side field (front/back) and type field (boxart/fanart/clearlogo/screenshot/banner).
/// </summary>
public class TheGamesDbSource : IRetroMediaSource, IRetroMetadataService
{
    /// <summary>
    /// Every request URL is built by appending an endpoint name to this value, so the trailing
    /// slash must stay.
    /// </summary>
    private const string ApiBase = "https://api.thegamesdb.net/v1/";
    private const string DefaultApiKey = "1";

    private readonly HttpClient _httpClient;
    private readonly IRomLibraryService _libraryService;
    /// <summary>
    /// Built once per instance by BuildPlatformIdMap. If a game's PlatformId is not a key here,
    /// both SearchAsync and FetchAsync return early without making any HTTP call.
    /// </summary>
    private readonly Dictionary<string, int> _platformIdMap;
    /// <summary>
    /// Inserted unescaped into every query string, including the three lookup URLs. The shown code
    /// assigns it only in the constructor.
    /// </summary>
    private string _apiKey;

    // Cached developer/publisher/genre lookups (3 extra API calls on first use).
    private static Dictionary<int, string>? _developerNames;
    private static Dictionary<int, string>? _publisherNames;
    private static Dictionary<int, string>? _genreNames;
    /// <summary>
    /// Guards the one-time fill of the three static lookup tables. Because the tables are static,
    /// the first instance to fill them decides their contents for all instances, whatever key the
    /// later instances hold.
    /// </summary>
    private static readonly SemaphoreSlim _lookupLock = new(1, 1);

    /// <summary>
    /// Also stamped on each MediaCandidate as SourceId, on GameMetadata as Source, and on the game
    /// as MetadataSource, so changing it changes all three.
    /// </summary>
    public string Id => "TheGamesDB";
    public bool RequiresAuth => false; // can work without key, but key helps
    public bool IsAvailable => true;

    public TheGamesDbSource(IRomLibraryService libraryService, string? apiKey = null)
    {
        _libraryService = libraryService;
        // Each instance owns its own client. When the 30-second timeout fires, the call throws a
        // TaskCanceledException, which is an OperationCanceledException. The cancellation catch
        // blocks below therefore handle timeouts silently.
        _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("EvmeRen/1.0");
        _apiKey = apiKey ?? DefaultApiKey;
        _platformIdMap = BuildPlatformIdMap();
    }

    /// <summary>
    /// Runs the search and downloads at most the first 10 candidates into the game's image folder.
    /// Returns null only when the search found nothing. If every download fails, it returns an
    /// empty set instead. Candidates come back boxart first, then other images, so the 10-item
    /// limit drops images at the end of the list first.
    /// </summary>
    public async Task<RetroMediaSet?> FetchMediaAsync(RetroGame game, RetroPlatform platform)
    {
        var candidates = await SearchAsync(game, CancellationToken.None);
        if (candidates.Count == 0) return null;

        var mediaSet = new RetroMediaSet();
        var basePath = GetMediaBasePath(game, platform);
        // The folder is created before any download is tried, so it exists even when nothing is
        // saved into it.
        Directory.CreateDirectory(basePath);

        foreach (var candidate in candidates.Take(10))
        {
            // Candidates of the same type share one local file name. Two front boxarts both target
            // boxfront plus their extension, and the set ends up holding the path written last.
            var downloaded = await DownloadAsync(candidate, candidate.MediaType, basePath, CancellationToken.None);
            if (downloaded != null)
            {
                AssignToMediaSet(mediaSet, candidate.MediaType, downloaded);
            }
        }

        return mediaSet;
    }

    public async Task<IReadOnlyList<MediaCandidate>> SearchAsync(RetroGame game, CancellationToken ct)
    {
        var candidates = new List<MediaCandidate>();

        // An unmapped platform returns the empty list, which FetchMediaAsync turns into null.
        if (!_platformIdMap.TryGetValue(game.PlatformId, out var tgdbPlatformId))
            return candidates;

        // Shared matching identity, cleaned up for the query.
        var (queryTitle, _) = RetroMatchIdentity.Resolve(game);
        queryTitle = RetroMatchIdentity.CleanForQuery(queryTitle);
        if (string.IsNullOrWhiteSpace(queryTitle)) return candidates;

        // Escaping keeps spaces, ampersands and other reserved characters in the title from
        // breaking the query string.
        var searchTitle = Uri.EscapeDataString(queryTitle);
        // The include list asks the API to return image records next to the games. FetchAsync
        // leaves this parameter out because it reads only game fields.
        var url = $"{ApiBase}Games/ByGameName?apikey={_apiKey}&name={searchTitle}" +
                  $"&filter[platform]={tgdbPlatformId}&include=boxart,fanart,screenshot,clearlogo,banner";

        try
        {
            var response = await _httpClient.GetAsync(url, ct);
            if (!response.IsSuccessStatusCode) return candidates;

            var json = await response.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            if (!root.TryGetProperty("data", out var data) ||
                !data.TryGetProperty("games", out var games) ||
                games.ValueKind != JsonValueKind.Array || games.GetArrayLength() == 0)
                return candidates;

            // Find best match: highest fuzzy similarity to query title.
            // Score every (filtered-pass) result instead of accepting the first
            // exact-equal - TGDB returns default-ordered results.
            string imageBaseUrl = "https://cdn.thegamesdb.net/images/original/";
            // The CDN prefix is read from include.boxart.base_url.original when present. The
            // images section below reuses the same prefix, so both kinds of candidate URL are
            // built as prefix plus filename.
            if (root.TryGetProperty("include", out var include) &&
                include.TryGetProperty("boxart", out var boxart))
            {
                if (boxart.TryGetProperty("base_url", out var baseUrl) &&
                    baseUrl.TryGetProperty("original", out var orig))
                {
                    imageBaseUrl = orig.GetString() ?? imageBaseUrl;
                }
            }

            JsonElement? bestGame = null;
            double bestScore = 0.0;
            // Every result is scored, and the strict greater-than keeps the first of equal scores.
            // For example, scores 0.85, 0.93 and 0.93 select the second result. The check that
            // follows then requires the best score to be at least 0.90.
            foreach (var g in games.EnumerateArray())
            {
                var candName = g.TryGetProperty("game_title", out var gt) ? gt.GetString()
                    : g.TryGetProperty("name", out var nm) ? nm.GetString() : null;
                if (string.IsNullOrEmpty(candName)) continue;
                var score = FuzzyMatch.Similarity(queryTitle, candName);
                if (score > bestScore) { bestScore = score; bestGame = g; }
            }
            if (bestGame == null || bestScore < 0.90) return candidates;

            var first = bestGame.Value;
            // GetInt32 throws if id is not a number. The general catch below logs that and returns
            // the list, which is still empty at this point.
            var gameId = first.TryGetProperty("id", out var idProp) ? idProp.GetInt32() : 0;
            if (gameId == 0) return candidates;

            // All images are under include.{type}.data[gameId] as array with {type, side, filename}
            if (root.TryGetProperty("include", out var includeProp))
            {
                // Boxart: {type: "boxart", side: "front"|"back"}
                if (includeProp.TryGetProperty("boxart", out var ba) &&
                    ba.TryGetProperty("data", out var baData))
                {
                    // Image data is keyed by the game ID written as a string, for example "1234",
                    // not by a number.
                    var key = gameId.ToString();
                    if (baData.TryGetProperty(key, out var baImages) && baImages.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var img in baImages.EnumerateArray())
                        {
                            var side = img.TryGetProperty("side", out var s) ? s.GetString() : "";
                            var filename = img.TryGetProperty("filename", out var f) ? f.GetString() : "";
                            if (string.IsNullOrEmpty(filename)) continue;
                            // Any side other than "back", including a missing side, is treated as
                            // the front cover.
                            var type = side switch
                            {
                                "front" => MediaType.BoxFront,
                                "back" => MediaType.BoxBack,
                                _ => MediaType.BoxFront,
                            };
                            // Url and FileName both keep the filename as the API gives it.
                            // DownloadAsync later takes only the extension from FileName.
                            candidates.Add(new MediaCandidate
                            {
                                SourceId = Id,
                                GameTitle = game.Title,
                                PlatformId = game.PlatformId,
                                MediaType = type,
                                Url = imageBaseUrl + filename,
                                FileName = filename,
                            });
                        }
                    }
                }

                // Images: {type: "fanart"|"clearlogo"|"screenshot"|"banner", side: "front"|"back"|null}
                if (includeProp.TryGetProperty("images", out var imgs) &&
                    imgs.TryGetProperty("data", out var imgData))
                {
                    var key = gameId.ToString();
                    // A game may have no entry under images, and that is not an error. Only the
                    // boxart candidates added above are then returned.
                    if (imgData.TryGetProperty(key, out var gameImages) && gameImages.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var img in gameImages.EnumerateArray())
                        {
                            var type = img.TryGetProperty("type", out var t) ? t.GetString() : "";
                            var side = img.TryGetProperty("side", out var s) ? s.GetString() : "";
                            var filename = img.TryGetProperty("filename", out var f) ? f.GetString() : "";
                            if (string.IsNullOrEmpty(filename)) continue;

                            // Boxart records can also appear in this section. Boxart with no front
                            // or back side, and any unlisted type, yield null and are skipped.
                            var mediaType = type switch
                            {
                                "boxart" when side == "front" => MediaType.BoxFront,
                                "boxart" when side == "back" => MediaType.BoxBack,
                                "fanart" => MediaType.Fanart,
                                "clearlogo" => MediaType.ClearLogo,
                                "screenshot" => MediaType.GameplaySnap,
                                "banner" => MediaType.BannerWide,
                                _ => (MediaType?)null
                            };
                            if (mediaType == null) continue;

                            candidates.Add(new MediaCandidate
                            {
                                SourceId = Id,
                                GameTitle = game.Title,
                                PlatformId = game.PlatformId,
                                MediaType = mediaType!.Value,
                                Url = imageBaseUrl + filename,
                                FileName = filename,
                            });
                        }
                    }
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            LogDebug($"TGDB search error: {ex.Message}");
        }

        return candidates;
    }

    /// <summary>
    /// Returns the local path on success, or null on any failure. The local name comes from the
    /// media type and the extension comes from the candidate's filename. For example, a filename
    /// ending in ".jpg" and type BoxFront give boxfront.jpg. A filename with no extension falls
    /// back to ".png".
    /// </summary>
    public async Task<string?> DownloadAsync(MediaCandidate candidate, MediaType type, string destPath, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(candidate.Url)) return null;

        try
        {
            string ext = Path.GetExtension(candidate.FileName);
            if (string.IsNullOrEmpty(ext)) ext = ".png";

            var localName = type switch
            {
                MediaType.BoxFront => "boxfront" + ext,
                MediaType.BoxBack => "boxback" + ext,
                MediaType.ClearLogo => "clearlogo" + ext,
                MediaType.TitleSnap => "titlescreen" + ext,
                MediaType.GameplaySnap => "snap" + ext,
                MediaType.Fanart => "fanart" + ext,
                MediaType.BannerWide => "banner" + ext,
                MediaType.Screenshot => "screenshot" + ext,
                _ => type.ToString().ToLowerInvariant() + ext,
            };

            var fullPath = Path.Combine(destPath, localName);
            // Written, Unchanged and Skipped all count as success and return the path. Every other
            // result returns null, and FetchMediaAsync then leaves that slot of the set unset.
            var result = await CachedImageDownloader.EnsureAsync(candidate.Url, fullPath, "thegamesdb", false, ct).ConfigureAwait(false);
            if (result != CachedImageDownloader.ImageFetchResult.Written &&
                result != CachedImageDownloader.ImageFetchResult.Unchanged &&
                result != CachedImageDownloader.ImageFetchResult.Skipped)
            {
                return null;
            }

            return fullPath;
        }
        catch (OperationCanceledException) { return null; }
        catch (Exception ex)
        {
            LogDebug($"TGDB download error: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Fills only fields that are still empty on the game, so values set earlier by the user or
    /// another source are never overwritten. Returns true whenever a match was found, even if no
    /// field changed. MetadataSource is claimed only when it is null.
    /// </summary>
    public async Task<bool> EnrichAsync(RetroGame game, RetroPlatform platform)
    {
        var metadata = await FetchAsync(game, CancellationToken.None);
        if (metadata == null) return false;

        if (!string.IsNullOrEmpty(metadata.Developer) && game.Developer == null) game.Developer = metadata.Developer;
        if (!string.IsNullOrEmpty(metadata.Publisher) && game.Publisher == null) game.Publisher = metadata.Publisher;
        if (!string.IsNullOrEmpty(metadata.ReleaseDate) && game.ReleaseDate == null) game.ReleaseDate = metadata.ReleaseDate;
        // This assigns the metadata's own list instance to the game; it does not copy the
        // elements.
        if (metadata.Genres?.Count > 0 && game.Genres.Count == 0) game.Genres = metadata.Genres;
        if (metadata.MaxPlayers > 0 && game.MaxPlayers == 0) game.MaxPlayers = metadata.MaxPlayers;
        if (!string.IsNullOrEmpty(metadata.Description) && string.IsNullOrEmpty(game.Description)) game.Description = metadata.Description;
        if (metadata.CommunityRating > 0 && game.CommunityRating == null) game.CommunityRating = metadata.CommunityRating;
        if (game.MetadataSource == null) game.MetadataSource = Id;

        return true;
    }

    // ---- Metadata ----

    /// <summary>Fetch developer/publisher/genre name maps once and cache them statically.</summary>
    private async Task EnsureLookupsCachedAsync(CancellationToken ct)
    {
        // This first check runs without the lock, so once all three tables exist no later call
        // waits on the semaphore.
        if (_developerNames != null && _publisherNames != null && _genreNames != null)
            return;

        // WaitAsync throws if ct is cancelled. FetchAsync catches that and returns null.
        await _lookupLock.WaitAsync(ct);
        try
        {
            // The check is repeated under the lock because another caller may have filled the
            // tables while this one was waiting.
            if (_developerNames != null && _publisherNames != null && _genreNames != null)
                return;

            // The three fetches run one after another. FetchLookupAsync never throws and returns
            // an empty or partial map on failure. Whatever it returns is stored, and since the
            // fields are then non-null the tables are never fetched again in this process.
            _developerNames = await FetchLookupAsync($"{ApiBase}Developers?apikey={_apiKey}", "developers", ct);
            _publisherNames = await FetchLookupAsync($"{ApiBase}Publishers?apikey={_apiKey}", "publishers", ct);
            _genreNames = await FetchLookupAsync($"{ApiBase}Genres?apikey={_apiKey}", "genres", ct);
        }
        finally
        {
            _lookupLock.Release();
        }
    }

    /// <summary>
    /// Expects data.{dataKey} to be an object whose property names are numeric IDs and whose values
    /// carry a name. Entries with a non-numeric key or no string name are skipped.
    /// </summary>
    private async Task<Dictionary<int, string>> FetchLookupAsync(string url, string dataKey, CancellationToken ct)
    {
        var map = new Dictionary<int, string>();
        try
        {
            var response = await _httpClient.GetAsync(url, ct);
            if (!response.IsSuccessStatusCode) return map;

            var json = await response.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("data", out var data) &&
                data.TryGetProperty(dataKey, out var entries) &&
                entries.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in entries.EnumerateObject())
                {
                    if (int.TryParse(prop.Name, out var id) &&
                        prop.Value.TryGetProperty("name", out var nameProp) &&
                        nameProp.GetString() is string name)
                    {
                        map[id] = name;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // This catch also absorbs cancellation, so a cancelled lookup yields a partial map.
            LogDebug($"TGDB lookup fetch error ({dataKey}): {ex.Message}");
        }
        return map;
    }

    public async Task<GameMetadata?> FetchAsync(RetroGame game, CancellationToken ct)
    {
        try
        {
            // The lookup tables are ensured before the platform check, so even an unmapped
            // platform triggers the one-time lookup fetch.
            await EnsureLookupsCachedAsync(ct);

            if (!_platformIdMap.TryGetValue(game.PlatformId, out var tgdbPlatformId))
                return null;

            // Shared matching identity + shared query cleanup.
            var (identityTitle, _) = RetroMatchIdentity.Resolve(game);
            var queryTitle = RetroMatchIdentity.CleanForQuery(identityTitle);
            if (string.IsNullOrWhiteSpace(queryTitle)) return null;

            var searchTitle = Uri.EscapeDataString(queryTitle);
            var url = $"{ApiBase}Games/ByGameName?apikey={_apiKey}&name={searchTitle}" +
                      $"&filter[platform]={tgdbPlatformId}";

            var response = await _httpClient.GetAsync(url, ct);
            // Unlike SearchAsync, failures on this path return null rather than an empty result.
            if (!response.IsSuccessStatusCode) return null;

            var json = await response.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            if (!root.TryGetProperty("data", out var data) ||
                !data.TryGetProperty("games", out var games) ||
                games.ValueKind != JsonValueKind.Array || games.GetArrayLength() == 0)
                return null;

            // Best-match game by fuzzy title similarity (score all, keep the
            // best above threshold) — threshold must match the media pass or
            // enrichment would fetch metadata for an image-less game.
            JsonElement? bestGame = null;
            double bestScore = 0.0;
            foreach (var g in games.EnumerateArray())
            {
                var candName = g.TryGetProperty("game_title", out var gt) ? gt.GetString()
                    : g.TryGetProperty("name", out var nm) ? nm.GetString() : null;
                if (string.IsNullOrEmpty(candName)) continue;
                var score = FuzzyMatch.Similarity(queryTitle, candName);
                if (score > bestScore) { bestScore = score; bestGame = g; }
            }
            if (bestGame == null || bestScore < 0.90) return null;

            var first = bestGame.Value;
            var meta = new GameMetadata { Source = Id };

            if (first.TryGetProperty("overview", out var overview))
                meta.Description = overview.GetString();
            if (first.TryGetProperty("release_date", out var releaseDate))
                meta.ReleaseDate = releaseDate.GetString();
            // A non-numeric players value becomes 0, and EnrichAsync treats 0 as no value.
            if (first.TryGetProperty("players", out var players))
                meta.MaxPlayers = players.ValueKind == JsonValueKind.Number ? players.GetInt32() : 0;
            if (first.TryGetProperty("rating", out var rating) && rating.GetString() is string ratingStr)
                meta.EsrbRating = ratingStr;

            // Developer names: resolve the TGDB developer ID via the
            // Developers lookup endpoint, cached statically.
            if (first.TryGetProperty("developers", out var devs) &&
                devs.ValueKind == JsonValueKind.Array && devs.GetArrayLength() > 0)
            {
                // Only the first developer ID is used. If the name lookup misses, the ID itself is
                // stored as text; for example, an unknown ID 123 gives a Developer of "123".
                var devId = devs[0].GetInt32();
                meta.Developer = _developerNames?.GetValueOrDefault(devId) ?? devId.ToString();
            }

            // Publisher names resolved the same way.
            if (first.TryGetProperty("publishers", out var pubs) &&
                pubs.ValueKind == JsonValueKind.Array && pubs.GetArrayLength() > 0)
            {
                var pubId = pubs[0].GetInt32();
                meta.Publisher = _publisherNames?.GetValueOrDefault(pubId) ?? pubId.ToString();
            }

            // Genre names resolved via the Genres lookup endpoint.
            if (first.TryGetProperty("genres", out var genres) && genres.ValueKind == JsonValueKind.Array)
            {
                // An empty list is created as soon as a genres array exists. Non-numeric entries
                // are skipped, and EnrichAsync copies the list only when it has at least one item.
                meta.Genres = new List<string>();
                foreach (var g in genres.EnumerateArray())
                {
                    if (g.ValueKind == JsonValueKind.Number)
                    {
                        var genreId = g.GetInt32();
                        meta.Genres.Add(_genreNames?.GetValueOrDefault(genreId) ?? genreId.ToString());
                    }
                }
            }

            return meta;
        }
        catch (OperationCanceledException) { return null; }
        catch (Exception ex)
        {
            LogDebug($"TGDB metadata error: {ex.Message}");
            return null;
        }
    }

    // ---- Helpers ----

    private string GetMediaBasePath(RetroGame game, RetroPlatform platform)
    {
        var basePath = RetroPaths.GetBasePath();
        // Media is laid out as Images/{platform.Id}/{game.Id} under the retro base path. Any file
        // saved there with the same type name replaces the previous one.
        return Path.Combine(basePath, "Images", platform.Id, game.Id);
    }

    /// <summary>
    /// Screenshot paths are appended to a list. Every other listed type overwrites a single slot,
    /// and unlisted types are ignored. SearchAsync never produces TitleSnap or Screenshot, but this
    /// method and DownloadAsync still handle them.
    /// </summary>
    private static void AssignToMediaSet(RetroMediaSet media, MediaType type, string path)
    {
        switch (type)
        {
            case MediaType.BoxFront: media.BoxFront = path; break;
            case MediaType.BoxBack: media.BoxBack = path; break;
            case MediaType.ClearLogo: media.ClearLogo = path; break;
            case MediaType.TitleSnap: media.TitleSnap = path; break;
            case MediaType.GameplaySnap: media.GameplaySnap = path; break;
            case MediaType.Fanart: media.Fanart = path; break;
            case MediaType.BannerWide: media.BannerWide = path; break;
            case MediaType.Screenshot: media.Screenshots.Add(path); break;
        }
    }

    /// <summary>
    /// Maps our RomCollection platform IDs to TheGamesDB platform IDs.
    /// </summary>
    private static Dictionary<string, int> BuildPlatformIdMap()
    {
        // The comparer makes lookups case-insensitive, so "NES" and "nes" resolve to the same
        // TheGamesDB platform ID.
        return new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            // Nintendo
            ["nes"] = 7,           // Nintendo Entertainment System
            ["snes"] = 6,          // Super Nintendo (SNES)
            ["n64"] = 3,           // Nintendo 64
            ["gb"] = 4,            // Nintendo Game Boy
            ["gbc"] = 41,          // Nintendo Game Boy Color
            ["gba"] = 5,           // Nintendo Game Boy Advance
            ["nds"] = 8,           // Nintendo DS
            // Sega
            ["genesis"] = 18,      // Sega Genesis / Mega Drive
            ["megadrive"] = 36,    // Sega Mega Drive (separate platform in TGDB)
            ["sms"] = 35,          // Sega Master System
            ["gg"] = 20,           // Sega Game Gear
            ["saturn"] = 17,       // Sega Saturn
            ["dreamcast"] = 16,    // Sega Dreamcast
            ["segacd"] = 21,       // Sega CD
            ["sega32x"] = 33,      // Sega 32X
            // Sony
            ["psx"] = 10,          // Sony PlayStation
            ["ps2"] = 11,          // Sony PlayStation 2
            ["psp"] = 13,          // Sony PlayStation Portable
            // NEC
            ["pce"] = 34,          // NEC TurboGrafx 16
            // SNK / Others
            ["neogeo"] = 24,       // SNK Neo Geo
            ["arcade"] = 23,       // Arcade
            ["atari2600"] = 22,    // Atari 2600
            ["atari7800"] = 43,    // Atari 7800
            ["atarilynx"] = 46,    // Atari Lynx
            ["atarijaguar"] = 28,  // Atari Jaguar
            ["colecovision"] = 31, // ColecoVision
            ["intellivision"] = 32, // Intellivision
            ["vectrex"] = 44,      // Vectrex
            ["virtualboy"] = 4918, // Nintendo Virtual Boy
            ["3do"] = 25,          // 3DO Interactive Multiplayer
            ["gc"] = 2,            // Nintendo GameCube
            ["wii"] = 9,           // Nintendo Wii
        };
    }

    private static void LogDebug(string message)
    {
    }
}
