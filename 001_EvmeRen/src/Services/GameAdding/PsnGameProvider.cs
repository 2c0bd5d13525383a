/*
 * Turns a PlayStation Network account's played titles into library entries, one game at a time.
 * FetchGameListAsync must run first. It uses the stored access token to load PS4/PS5 trophy titles
 * and, on a best-effort basis, PS3/Vita titles. It then deduplicates and filters them into _games
 * and restores the resume skip-set. GetNextGameAsync walks _games by _currentIndex and hands each
 * title to ProcessGameAsync, which settles a display name through a Steam store search, fills a
 * per-game image folder from PSN art with Steam and SteamGridDB fallbacks, and gathers
 * description, release date and metadata, keeping defaults whenever a service fails. All network
 * calls share one HttpClient.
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
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Models.Platform;
using EvmeRen.Services.Platform.Psn;

namespace EvmeRen.Services.GameAdding
{
    /// <summary>
    /// PlayStation Network — adds the account's played titles.
    ///
    /// The library comes from the stored access token: the PS4/PS5 trophy titles from the library
    /// client, plus PS3 / PS Vita titles from the legacy console client (best-effort).
    /// </summary>
    public class PsnGameProvider : IPlatformGameProvider
    {
        /// <summary>
        /// Used to generate each new game's id and to backfill edition labels once the library has
        /// been fetched.
        /// </summary>
        private readonly MainWindow _mainWindow;
        /// <summary>
        /// One client is shared by every request here. The Steam and Twitch paths clear its default
        /// headers before each use, while SteamGridDB and the HEAD probe attach their headers to
        /// the request itself.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Filtered, deduplicated titles from the latest FetchGameListAsync. The list is cleared at
        /// the start of every fetch and read by index in GetNextGameAsync.
        /// </summary>
        private List<PsnLibraryClient.PsnTitle> _games = new List<PsnLibraryClient.PsnTitle>();
        /// <summary>
        /// Index of the next title to consider. It only moves forward, so a skipped or failed title
        /// is not revisited until the next fetch resets it to 0.
        /// </summary>
        private int _currentIndex;
        /// <summary>
        /// Title ids already added in an interrupted earlier run, and skipped by GetNextGameAsync.
        /// The set is only replaced when the resume state is in progress; otherwise the current set
        /// stays as it is.
        /// </summary>
        private HashSet<string> _alreadyAddedIds = new HashSet<string>();

        // True only when the library fetch succeeded without truncation. A failed or partial
        // fetch must not be taken as evidence that a game went missing.
        private bool _lastFetchComplete = true;
        /// <summary>
        /// FetchGameListAsync sets this false at its start, and only the library client's own
        /// Complete flag can make it true again.
        /// </summary>
        public bool LastFetchComplete => _lastFetchComplete;

        // The library service's own reported total (may exceed the rows actually fetched if the
        // fetch stopped partway).
        private int _lastFetchReportedTotal;
        /// <summary>
        /// Zero until a library fetch returns. It is copied into the returned PlatformGameList so
        /// callers can compare it with the number of titles kept.
        /// </summary>
        public int LastFetchReportedTotal => _lastFetchReportedTotal;

        // IGDB credentials (Twitch client-credentials flow) from the key store.
        internal static string TwitchClientId => ApiKeyStore.IgdbClientId;
        internal static string TwitchClientSecret => ApiKeyStore.IgdbClientSecret;

        /// <summary>
        /// Name and title id of each fetched title.
        /// </summary>
        public IReadOnlyList<(string Name, string Id)> FetchedIdentities =>
            _games.Select(g => (g.Name, g.TitleId)).ToList();

        /// <summary>
        /// May be null. Every read in this class goes through ?., so missing credentials give an
        /// empty token, and with it an empty game list.
        /// </summary>
        public PlatformCredentials Credentials { get; }

        public PsnGameProvider(MainWindow mainWindow, PlatformCredentials credentials)
        {
            _mainWindow = mainWindow;
            Credentials = credentials;
            // The 20-second timeout covers every call made by this provider, including the HEAD
            // probes and the Steam, Twitch, IGDB and SteamGridDB lookups.
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        }

        public string PlatformName => "PSN";

        /// <summary>
        /// Downloads an image through the cached downloader. Returns true when the image was
        /// written or is already up to date; false if the probe failed or the image is unavailable.
        /// </summary>
        private async Task<bool> TryDownloadImageAsync(string url, string folder, string baseName,
            bool requirePng = false)
        {
            // An empty URL is reported as a failure so the caller moves on to its next artwork
            // source.
            if (string.IsNullOrWhiteSpace(url))
                return false;

            try
            {
                // If an image of this kind already exists locally, reuse its path. Otherwise ask
                // the server what it's about to serve, so the extension matches the content type.
                var existingPath = FindImagePath(folder, baseName);
                // When a file with this base name already exists, the probe is skipped and the
                // existing extension is kept, whatever the new URL serves.
                if (existingPath == null)
                {
                    var ext = await ProbeImageExtensionAsync(url, requirePng).ConfigureAwait(false);
                    // A null extension means the server answered with a non-image type, or with a
                    // non-PNG type when PNG was required, so nothing is fetched.
                    if (ext == null)
                        return false;
                    existingPath = Path.Combine(folder, baseName + ext);
                }

                var result = await EvmeRen.Services.Platform.CachedImageDownloader
                    .EnsureAsync(url, existingPath, "psn-art").ConfigureAwait(false);

                // The zero value of the result enum is accepted as success, alongside Unchanged
                // and Written. Any other result makes the caller fall through to its next source.
                return result == default(EvmeRen.Services.Platform.CachedImageDownloader.ImageFetchResult)
                    || result == EvmeRen.Services.Platform.CachedImageDownloader.ImageFetchResult.Unchanged
                    || result == EvmeRen.Services.Platform.CachedImageDownloader.ImageFetchResult.Written;
            }
            catch (Exception)
            {
                // Probe or download exceptions become false, so one broken artwork URL never
                // aborts a game's enrichment.
                return false;
            }
        }

        /// <summary>
        /// Picks a file extension from a HEAD request's content type. For example, image/webp gives
        /// .webp, image/gif or image/jpeg give .jpg, and text/html gives null. With requirePng set,
        /// anything but image/png gives null.
        /// </summary>
        private async Task<string> ProbeImageExtensionAsync(string url, bool requirePng)
        {
            // The fallback is used whenever the server says nothing useful: a non-success status,
            // no content type, or a thrown exception.
            var fallbackExt = requirePng ? ".png" : ".jpg";
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Head, url);
                using var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    return fallbackExt;

                var contentType = response.Content.Headers.ContentType?.MediaType ?? "";
                if (string.IsNullOrEmpty(contentType))
                    return fallbackExt;
                if (!contentType.StartsWith("image/"))
                    return null; // not an image at all (e.g. an HTML error page)

                // Any image type other than png and webp, such as image/jpeg or image/gif, is
                // stored under .jpg.
                var ext = contentType switch
                {
                    "image/png" => ".png",
                    "image/webp" => ".webp",
                    _ => ".jpg"
                };
                if (requirePng && ext != ".png")
                    return null;
                return ext;
            }
            catch
            {
                // HEAD blocked or unsupported — fall back to the caller-expected type.
                return fallbackExt;
            }
        }

        /// <summary>
        /// Searches the Steam store and returns the first of the top results whose name plausibly
        /// matches the given PSN title.
        /// </summary>
        private async Task<string> TryFetchCanonicalTitleFromSteamAsync(string seedName)
        {
            try
            {
                // Country and language are fixed to US English, so the names returned are the
                // English store names.
                var searchUrl = $"https://store.steampowered.com/api/storesearch/?term={Uri.EscapeDataString(seedName)}&l=english&cc=US";
                // Clears headers left by earlier requests on the shared client so they are not
                // sent to the store search.
                _httpClient.DefaultRequestHeaders.Clear();
                var searchResponse = await _httpClient.GetAsync(searchUrl);
                if (!searchResponse.IsSuccessStatusCode) return null;
                var searchJson = await searchResponse.Content.ReadAsStringAsync();
                using var searchDoc = JsonDocument.Parse(searchJson);
                // A missing or empty items array returns null, and the caller keeps the cleaned
                // PSN name.
                if (!searchDoc.RootElement.TryGetProperty("items", out var items) || items.GetArrayLength() == 0) return null;
                var examined = 0;
                foreach (var item in items.EnumerateArray())
                {
                    // At most ten results are checked. If the only plausible match is the eleventh
                    // hit, null is returned.
                    if (++examined > 10) break;
                    if (!item.TryGetProperty("name", out var nameEl)) continue;
                    var name = nameEl.GetString();
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    // Returns Steam's spelling of the first plausible match. ProcessGameAsync
                    // applies its own plausibility check before adopting it.
                    if (EvmeRen.Helpers.StoreTitleMatch.IsPlausibleSameTitle(seedName, name)) return name;
                }
            }
            catch { }
            // Any failure, including malformed JSON, ends here with null.
            return null;
        }

        /// <summary>
        /// Collects a Steam description and an IGDB summary in two independent try blocks, so a
        /// failure in one still leaves the other, then returns the longer one after HTML stripping.
        /// </summary>
        private async Task<string> FetchBestDescriptionAsync(string gameTitle)
        {
            var steamDescription = "";
            try
            {
                var searchUrl = $"https://store.steampowered.com/api/storesearch/?term={Uri.EscapeDataString(gameTitle)}&l=english&cc=US";
                _httpClient.DefaultRequestHeaders.Clear();
                var searchResponse = await _httpClient.GetAsync(searchUrl);
                if (searchResponse.IsSuccessStatusCode)
                {
                    var searchJson = await searchResponse.Content.ReadAsStringAsync();
                    using var searchDoc = JsonDocument.Parse(searchJson);
                    var root = searchDoc.RootElement;
                    if (root.TryGetProperty("items", out var items) && items.GetArrayLength() > 0)
                    {
                        // Unlike the title lookup, this takes the first search hit without
                        // checking its name.
                        var firstItem = items.EnumerateArray().First();
                        // GetProperty throws if the hit has no id. The outer catch then leaves the
                        // Steam description empty and the IGDB step still runs.
                        var steamAppId = firstItem.GetProperty("id").GetInt32();
                        // A short pause separates the search request from the details request.
                        await Task.Delay(100);
                        var detailsUrl = $"http://store.steampowered.com/api/appdetails?appids={steamAppId}&l=english&cc=us";
                        var detailsResponse = await _httpClient.GetAsync(detailsUrl);
                        if (detailsResponse.IsSuccessStatusCode)
                        {
                            var detailsJson = await detailsResponse.Content.ReadAsStringAsync();
                            using var detailsDoc = JsonDocument.Parse(detailsJson);
                            root = detailsDoc.RootElement;
                            // The appdetails response is keyed by the app id as a string and
                            // carries a success flag. Data is read only when that flag is true.
                            if (root.TryGetProperty(steamAppId.ToString(), out var appEl) &&
                                appEl.TryGetProperty("success", out var successEl) && successEl.GetBoolean() &&
                                appEl.TryGetProperty("data", out var dataEl))
                            {
                                if (dataEl.TryGetProperty("detailed_description", out var detailedEl))
                                    steamDescription = detailedEl.GetString() ?? "";
                                // short_description is read only when detailed_description is
                                // missing or empty.
                                if (string.IsNullOrEmpty(steamDescription) &&
                                    dataEl.TryGetProperty("short_description", out var shortEl))
                                    steamDescription = shortEl.GetString() ?? "";
                            }
                        }
                    }
                }
            }
            catch (Exception) { }

            var igdbDescription = "";
            try
            {
                // Twitch client-credentials token for IGDB.
                _httpClient.DefaultRequestHeaders.Clear();
                // A fresh client-credentials token is requested for every description lookup. The
                // id and secret travel in the query string of a POST with no body.
                var tokenUrl = $"https://id.twitch.tv/oauth2/token?client_id={TwitchClientId}&client_secret={TwitchClientSecret}&grant_type=client_credentials";
                var tokenResponse = await _httpClient.PostAsync(tokenUrl, null);
                if (tokenResponse.IsSuccessStatusCode)
                {
                    var tokenJson = await tokenResponse.Content.ReadAsStringAsync();
                    using var tokenDoc = JsonDocument.Parse(tokenJson);
                    var root = tokenDoc.RootElement;
                    if (root.TryGetProperty("access_token", out var tokenEl))
                    {
                        var token = tokenEl.GetString() ?? "";
                        if (!string.IsNullOrEmpty(token))
                        {
                            // Escapes backslashes first, then quotes, so the title can sit inside
                            // the quoted IGDB search term; Say "Hi" becomes Say \"Hi\". A null
                            // title becomes an empty search.
                            var escapedTitle = (gameTitle ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
                            using var igdbRequest = new HttpRequestMessage(HttpMethod.Post, "https://api.igdb.com/v4/games");
                            igdbRequest.Headers.Add("Client-ID", TwitchClientId);
                            igdbRequest.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                            // The query asks only for the summary field of the single best hit.
                            igdbRequest.Content = new StringContent($"search \"{escapedTitle}\"; fields summary; limit 1;", System.Text.Encoding.UTF8, "text/plain");
                            var igdbResponse = await _httpClient.SendAsync(igdbRequest);
                            if (igdbResponse.IsSuccessStatusCode)
                            {
                                var igdbJson = await igdbResponse.Content.ReadAsStringAsync();
                                using var igdbDoc = JsonDocument.Parse(igdbJson);
                                root = igdbDoc.RootElement;
                                // On an empty result array, FirstOrDefault yields a default
                                // JsonElement whose kind is Undefined, which the next check guards
                                // against.
                                var firstGame = root.EnumerateArray().FirstOrDefault();
                                if (firstGame.ValueKind != JsonValueKind.Undefined && firstGame.TryGetProperty("summary", out var summaryEl))
                                    igdbDescription = summaryEl.GetString() ?? "";
                            }
                        }
                    }
                }
            }
            catch (Exception) { }

            // Tags are stripped before the length comparison so markup does not make the Steam
            // text look longer than it is.
            steamDescription = UtilityHelpers.StripHtmlTags(steamDescription);
            igdbDescription = UtilityHelpers.StripHtmlTags(igdbDescription);

            string bestDescription = steamDescription;
            // The longer text wins. A Steam text of 300 characters beats an IGDB summary of 120,
            // and on equal lengths the Steam text is kept.
            if (igdbDescription.Length > bestDescription.Length)
                bestDescription = igdbDescription;

            // Used when both sources gave nothing; the catch in ProcessGameAsync uses the same
            // text.
            return !string.IsNullOrEmpty(bestDescription) ? bestDescription : "No description available.";
        }

        /// <summary>
        /// Looks up the first Steam search hit's app id, then tries two portrait-sized CDN images,
        /// both saved under the base name portrait.
        /// </summary>
        private async Task<bool> TryFetchCoverFromSteamAsync(string gameTitle, string imageFolder)
        {
            try
            {
                var searchUrl = $"https://store.steampowered.com/api/storesearch/?term={Uri.EscapeDataString(gameTitle)}&l=english&cc=US";
                _httpClient.DefaultRequestHeaders.Clear();
                var searchResponse = await _httpClient.GetAsync(searchUrl);
                if (!searchResponse.IsSuccessStatusCode) return false;
                var searchJson = await searchResponse.Content.ReadAsStringAsync();
                using var searchDoc = JsonDocument.Parse(searchJson);
                var root = searchDoc.RootElement;
                if (!root.TryGetProperty("items", out var items) || items.GetArrayLength() == 0) return false;
                var firstItem = items.EnumerateArray().First();
                var steamAppId = firstItem.GetProperty("id").GetInt32();

                var portraitUrl = $"https://steamcdn-a.akamaihd.net/steam/apps/{steamAppId}/library_600x900_2x.jpg";
                // The caller only gets here when no portrait file exists, so the HEAD probe
                // chooses the extension for the saved file.
                if (await TryDownloadImageAsync(portraitUrl, imageFolder, "portrait"))
                    return true;

                // Second try: a different CDN host and the non-2x 600x900 variant of the same
                // library image.
                var capsuleUrl = $"https://cdn.akamai.steamstatic.com/steam/apps/{steamAppId}/library_600x900.jpg";
                if (await TryDownloadImageAsync(capsuleUrl, imageFolder, "portrait"))
                    return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Searches SteamGridDB's autocomplete, takes the first game id, lists its 600x900 grids,
        /// and downloads the first grid whose URL succeeds.
        /// </summary>
        private async Task<bool> TryFetchCoverFromSteamGridDbAsync(string gameTitle, string imageFolder)
        {
            try
            {
                // The API key is sent as a bearer header on each request rather than on the shared
                // client's defaults.
                var sgdbApiKey = EvmeRen.Helpers.ApiKeyStore.SteamGridDbApiKey;
                var searchUrl = $"https://www.steamgriddb.com/api/v2/search/autocomplete/{Uri.EscapeDataString(gameTitle)}";
                using var searchRequest = new HttpRequestMessage(HttpMethod.Get, searchUrl);
                searchRequest.Headers.Add("Authorization", $"Bearer {sgdbApiKey}");
                var searchResponse = await _httpClient.SendAsync(searchRequest);
                if (!searchResponse.IsSuccessStatusCode) return false;
                var searchJson = await searchResponse.Content.ReadAsStringAsync();
                using var searchDoc = JsonDocument.Parse(searchJson);
                var root = searchDoc.RootElement;
                if (!root.TryGetProperty("data", out var data) || data.GetArrayLength() == 0) return false;
                var firstResult = data.EnumerateArray().First();
                var sgdbGameId = firstResult.GetProperty("id").GetInt32();

                var gridsUrl = $"https://www.steamgriddb.com/api/v2/grids/game/{sgdbGameId}?dimensions=600x900";
                using var gridsRequest = new HttpRequestMessage(HttpMethod.Get, gridsUrl);
                gridsRequest.Headers.Add("Authorization", $"Bearer {sgdbApiKey}");
                var gridsResponse = await _httpClient.SendAsync(gridsRequest);
                if (!gridsResponse.IsSuccessStatusCode) return false;
                var gridsJson = await gridsResponse.Content.ReadAsStringAsync();
                using var gridsDoc = JsonDocument.Parse(gridsJson);
                root = gridsDoc.RootElement;
                if (!root.TryGetProperty("data", out var gridsData) || gridsData.GetArrayLength() == 0) return false;
                // Grids without a url, or with an empty one, are skipped. The first successful
                // download ends the search with true.
                foreach (var grid in gridsData.EnumerateArray())
                {
                    if (grid.TryGetProperty("url", out var urlEl))
                    {
                        var gridUrl = urlEl.GetString();
                        if (string.IsNullOrEmpty(gridUrl)) continue;
                        if (await TryDownloadImageAsync(gridUrl, imageFolder, "portrait"))
                            return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Rebuilds _games from the account and returns the counts the adding flow needs. All
        /// fields are reset first so an earlier run's list or flags are never reported again.
        /// </summary>
        public async Task<PlatformGameList> FetchGameListAsync(PlatformResumeState resumeState)
        {
            _games.Clear();
            _currentIndex = 0;
            // Starts false, so a missing token or a thrown fetch reports an incomplete library,
            // and nothing can be inferred about removals.
            _lastFetchComplete = false;
            _lastFetchReportedTotal = 0;

            var token = Credentials?.AccessToken ?? "";
            // With no token there is no network call, and the result reports zero games and
            // Complete false.
            if (!string.IsNullOrWhiteSpace(token))
            {
                try
                {
                    OnStep?.Invoke(LocalizationManager.Tr("READING YOUR PLAYSTATION LIBRARY"));
                    var library = await new PsnLibraryClient().GetLibraryAsync(token).ConfigureAwait(false);

                    // Recorded before the legacy titles are appended, so PS3/Vita results never
                    // affect completeness or the reported total.
                    _lastFetchComplete = library.Complete;
                    _lastFetchReportedTotal = library.ReportedTotal;

                    // PS3 / PS Vita titles come from a separate client. A failure there must not
                    // disturb the PS4/PS5 result, so it's isolated and best-effort.
                    try
                    {
                        OnStep?.Invoke(LocalizationManager.Tr("READING YOUR PS3 AND PS VITA GAMES"));
                        var legacy = await new PsnLegacyConsoleClient()
                            .GetLegacyConsoleTitlesAsync(token).ConfigureAwait(false);
                        // Legacy titles are appended to the same list, so they pass through the
                        // same dedupe and filters below.
                        foreach (var lt in legacy) library.Titles.Add(lt);
                    }
                    catch { }

                    // Ids compare case-insensitively, so AB1 and ab1 count as one, and the first
                    // occurrence wins. A PS4/PS5 entry therefore beats a legacy duplicate.
                    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var t in library.Titles)
                    {
                        // Null or blank ids are dropped, since the id is both the dedupe key and
                        // the PlatformGameId of the added game.
                        if (t == null || string.IsNullOrWhiteSpace(t.TitleId)) continue;
                        if (!seen.Add(t.TitleId)) continue; // dedupe by title id
                        // Skip non-game entries and console media apps.
                        if (ProcessIgnoreList.IsNonGameByName(t.Name)) continue;
                        // Media apps are filtered by name and category together, after the
                        // name-only non-game check.
                        if (ProcessIgnoreList.IsConsoleMediaApp(t.Name, t.Category)) continue;
                        _games.Add(t);
                    }

                    // Let the main window fill in edition labels from the fetched library.
                    _mainWindow?.BackfillPsnEditionsFromLibrary(_games);
                }
                catch
                {
                    // Any exception, including one from the edition backfill, marks the fetch
                    // incomplete. Titles already added to _games stay in the list.
                    _lastFetchComplete = false; // fetch failed — no removal inference
                }
            }

            // Restore the skip-set and the added count for a resume.
            int alreadyAdded = 0;
            // Resume data is applied only when the saved run is still marked in progress.
            if (resumeState != null && resumeState.IsInProgress)
            {
                // Matches the case-insensitive comparison used for dedupe, so a stored id
                // differing only in case is still skipped.
                _alreadyAddedIds = new HashSet<string>(resumeState.AddedGameIds, StringComparer.OrdinalIgnoreCase);
                alreadyAdded = resumeState.AddedCount;
            }

            // TotalGames counts every kept title, including ones already added in a resumed run.
            // Those are reported separately as AlreadyAdded.
            return new PlatformGameList
            {
                TotalGames = _games.Count,
                AlreadyAdded = alreadyAdded,
                Complete = _lastFetchComplete,
                ReportedTotal = _lastFetchReportedTotal
            };
        }

        /// <summary>
        /// Math.Max keeps this from going negative even if the index ran past the end of the list.
        /// </summary>
        public int RemainingCount => Math.Max(0, _games.Count - _currentIndex);
        /// <summary>
        /// Titles that GetNextGameAsync will skip still count here, so true does not promise
        /// another result.
        /// </summary>
        public bool HasMore => _currentIndex < _games.Count;

        /// <summary>Live callback for the current enrichment step — the overlay subscribes and renders.</summary>
        public Action<string> OnStep { get; set; }

        /// <summary>
        /// Returns the next title that enriches successfully, or null once the list is exhausted.
        /// Skipped titles are passed over within the same call.
        /// </summary>
        public async Task<GameAddResult> GetNextGameAsync()
        {
            while (_currentIndex < _games.Count)
            {
                // The index advances before processing, so a title that throws or returns null is
                // not retried on the next call.
                var idx = _currentIndex++;
                var title = _games[idx];
                // Blank ids and ids restored from the resume state are skipped without any network
                // work.
                if (title == null || string.IsNullOrWhiteSpace(title.TitleId) || _alreadyAddedIds.Contains(title.TitleId))
                    continue;

                try
                {
                    var gameData = await ProcessGameAsync(title);
                    // Null comes back when the title has no name or no usable folder name.
                    if (gameData == null) continue;

                    // PSN titles are always reported as not installed, since nothing is located on
                    // this machine.
                    return new GameAddResult
                    {
                        GameData = gameData,
                        IsInstalled = false,
                        PlatformGameId = title.TitleId,
                        WasSkipped = false
                    };
                }
                catch
                {
                    // An exception anywhere in enrichment skips this title and moves to the next
                    // one.
                    continue;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds one GameData from a PSN title. It settles a display name, fills a per-game image
        /// folder, gathers description, release date and metadata, and falls back to placeholders
        /// or N/A for anything not found.
        /// </summary>
        private async Task<GameData> ProcessGameAsync(PsnLibraryClient.PsnTitle title)
        {
            var baseName = (title.Name ?? "").Trim();
            // A title with no name is skipped, because every later lookup and the folder name
            // depend on it.
            if (string.IsNullOrWhiteSpace(baseName)) return null;

            // Strip trademark glyphs and platform suffixes before the catalog lookups key off the name.
            var cleanedName = CanonicalizePsnTitle(baseName);

            // Search-friendly form of the cleaned name.
            var searchTerm = PsnLookupName.ForSearch(cleanedName);
            // If the search form comes out blank, the cleaned name itself is searched.
            if (string.IsNullOrWhiteSpace(searchTerm)) searchTerm = cleanedName;

            var gameTitle = cleanedName;
            try
            {
                // Steam's spelling replaces the cleaned name only if PsnLookupName also judges it
                // plausible, on top of the check already made during the search.
                var canonical = await TryFetchCanonicalTitleFromSteamAsync(searchTerm).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(canonical) &&
                    PsnLookupName.IsPlausibleMatch(cleanedName, canonical))
                {
                    gameTitle = canonical.Trim();
                }
            }
            catch { }

            // lookupTitle feeds the description, release-date and metadata lookups. gameTitle is
            // used for display, the folder name, the image fetcher and the cover searches.
            var lookupTitle = PsnLookupName.ForSearch(gameTitle);
            if (string.IsNullOrWhiteSpace(lookupTitle)) lookupTitle = gameTitle;

            // Characters invalid in file names become underscores. On Windows, "Foo: Bar" becomes
            // "Foo_ Bar".
            var safeGameName = string.Join("_", gameTitle.Split(Path.GetInvalidFileNameChars())).Trim();
            // If the chosen title reduces to nothing usable, the raw PSN name is tried before
            // giving up.
            if (string.IsNullOrWhiteSpace(safeGameName))
                safeGameName = string.Join("_", baseName.Split(Path.GetInvalidFileNameChars())).Trim();
            if (string.IsNullOrWhiteSpace(safeGameName)) return null;
            // One folder per sanitized title under the app's base directory. Two titles that
            // sanitize to the same name share a folder and its images.
            var imageFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "img", safeGameName);
            // Creating the folder does nothing if it already exists, so images from an earlier run
            // stay and are reused.
            Directory.CreateDirectory(imageFolder);

            var coverStep = string.Format(LocalizationManager.Tr("WAITING FOR COVER ART FOR {0}"), gameTitle);
            // The same progress text goes to the overlay callback and to the crash breadcrumb log.
            OnStep?.Invoke(coverStep);
            CrashLogger.Breadcrumb(coverStep);

            // Artwork: PSN's own art first.
            var hasPortrait = false;
            if (!string.IsNullOrWhiteSpace(title.ImageUrl))
            {
                // PSN's own artwork is tried first and saved under the base name portrait.
                try { hasPortrait = await TryDownloadImageAsync(title.ImageUrl, imageFolder, "portrait").ConfigureAwait(false); }
                catch { }
            }
            // The result is not used. The checks below look at the folder on disk as well as
            // hasPortrait.
            try { await GameImageFetcher.FetchAsync(gameTitle).ConfigureAwait(false); } catch { }

            // Fall back: Steam first, then SteamGridDB — both are cover-only paths.
            if (!hasPortrait && FindImagePath(imageFolder, "portrait") == null)
            {
                // The Steam cover is tried only if the PSN download failed and no portrait file is
                // on disk.
                try { hasPortrait = await TryFetchCoverFromSteamAsync(gameTitle, imageFolder).ConfigureAwait(false); } catch { }
            }
            if (!hasPortrait && FindImagePath(imageFolder, "portrait") == null)
            {
                // SteamGridDB is the last cover source. Its result is not kept because the folder
                // is read again just below.
                try { await TryFetchCoverFromSteamGridDbAsync(gameTitle, imageFolder).ConfigureAwait(false); } catch { }
            }

            // Final paths come from disk, so images left by earlier runs count as well.
            var coverImagePath = FindImagePath(imageFolder, "portrait");
            var headerImagePath = FindImagePath(imageFolder, "wide");
            var backgroundImagePath = FindImagePath(imageFolder, "background");
            var logoImagePath = FindImagePath(imageFolder, "logo");

            string rowThumbnailPath = null;
            // The thumbnail source falls back from portrait to background to wide. For example,
            // with no portrait but a background file, the background is used.
            var thumbnailSource = coverImagePath;
            if (string.IsNullOrEmpty(thumbnailSource) || !System.IO.File.Exists(thumbnailSource))
                thumbnailSource = backgroundImagePath;
            if (string.IsNullOrEmpty(thumbnailSource) || !System.IO.File.Exists(thumbnailSource))
                thumbnailSource = headerImagePath;
            if (!string.IsNullOrEmpty(thumbnailSource) && System.IO.File.Exists(thumbnailSource))
            {
                // A failed thumbnail leaves rowThumbnailPath null, and the game is still added.
                try { rowThumbnailPath = EvmeRen.Services.Platform.ImageStorageService.GenerateAndSaveRowThumbnail(thumbnailSource, gameTitle); }
                catch { }
            }
            // The placeholder is set only after the thumbnail is chosen, so a pack URI is never
            // passed as a thumbnail source.
            if (string.IsNullOrEmpty(headerImagePath))
                headerImagePath = "pack://application:,,,/img/placeholder_wide.png";

            var detailsStep = string.Format(LocalizationManager.Tr("FETCHING DETAILS FOR {0}"), gameTitle);
            OnStep?.Invoke(detailsStep);
            CrashLogger.Breadcrumb(detailsStep);

            // Description
            string description;
            try { description = await FetchBestDescriptionAsync(lookupTitle).ConfigureAwait(false); }
            catch { description = "No description available."; }

            // Release date via the fallback service
            string releaseDate = "N/A";
            string releaseYear = "";
            try
            {
                // Only the lookup title is passed; the two extra arguments are left empty.
                var fallbackReleaseData = await EvmeRen.Services.Platform.ReleaseDateFallbackService
                    .FetchReleaseDateWithFallbackAsync(lookupTitle, "", "").ConfigureAwait(false);
                var fallbackReleaseDate = fallbackReleaseData.Item1;
                var fallbackReleaseYear = fallbackReleaseData.Item2;
                // An N/A from the service is treated the same as an empty date.
                releaseDate = !string.IsNullOrEmpty(fallbackReleaseDate) && fallbackReleaseDate != "N/A"
                    ? fallbackReleaseDate : "N/A";
                releaseYear = !string.IsNullOrEmpty(fallbackReleaseYear) ? fallbackReleaseYear : "";
            }
            catch { }

            // Developer, Publisher, Genre, Metacritic, Price, Website + news from the metadata resolver.
            string developer = "N/A";
            string publisher = "N/A";
            string genre = "N/A";
            string metacriticScore = "N/A";
            string gamePrice = "N/A";
            string gameWebsite = "N/A";
            string controllerSupport = "";
            string gameMode = "N/A";
            bool playsTogether = false;
            string gameModes = "";
            string newsHeadline = "", newsLink = "", latestNewsDescription = "";
            string latestArticleHeadline = "", latestArticleLink = "", latestArticleDescription = "";
            DateTime newsDate = default, latestArticleDate = default;

            try
            {
                // Each field overwrites its default only when the resolver returned a non-empty
                // value.
                var steamDetails = await GameMetadataResolver.FetchAsync(lookupTitle).ConfigureAwait(false);
                if (steamDetails != null)
                {
                    if (!string.IsNullOrEmpty(steamDetails.Developer)) developer = steamDetails.Developer;
                    if (!string.IsNullOrEmpty(steamDetails.Publisher)) publisher = steamDetails.Publisher;
                    if (!string.IsNullOrEmpty(steamDetails.Genre)) genre = steamDetails.Genre;
                    // Only take Steam's date if the fallback service found nothing.
                    if ((string.IsNullOrEmpty(releaseDate) || releaseDate == "N/A")
                        && !string.IsNullOrEmpty(steamDetails.ReleaseDate))
                    {
                        // Steam's date is used only when the fallback service found none. The year
                        // is the first standalone four-digit number, so "12 Mar, 2019" gives 2019.
                        releaseDate = steamDetails.ReleaseDate;
                        if (string.IsNullOrEmpty(releaseYear))
                        {
                            var yearMatch = System.Text.RegularExpressions.Regex.Match(
                                steamDetails.ReleaseDate, @"\b(\d{4})\b");
                            if (yearMatch.Success) releaseYear = yearMatch.Groups[1].Value;
                        }
                    }
                    if (!string.IsNullOrEmpty(steamDetails.MetacriticScore)) metacriticScore = steamDetails.MetacriticScore;
                    if (!string.IsNullOrEmpty(steamDetails.GamePrice)) gamePrice = steamDetails.GamePrice;
                    if (!string.IsNullOrEmpty(steamDetails.GameWebsite)) gameWebsite = steamDetails.GameWebsite;
                    if (!string.IsNullOrEmpty(steamDetails.ControllerSupport)) controllerSupport = steamDetails.ControllerSupport;
                    if (!string.IsNullOrEmpty(steamDetails.GameMode)) gameMode = steamDetails.GameMode;
                    // This only ever sets the flag to true, never back to false.
                    if (steamDetails.SupportsPlayingTogether) playsTogether = true;
                    if (!string.IsNullOrWhiteSpace(steamDetails.GameModes)) gameModes = steamDetails.GameModes;

                    // News fields are copied as they are, even if null, unlike the N/A defaults
                    // above.
                    newsHeadline = steamDetails.NewsHeadline;
                    newsLink = steamDetails.NewsLink;
                    latestNewsDescription = steamDetails.LatestNewsDescription;
                    latestArticleHeadline = steamDetails.LatestArticleHeadline;
                    latestArticleLink = steamDetails.LatestArticleLink;
                    latestArticleDescription = steamDetails.LatestArticleDescription;
                    newsDate = steamDetails.NewsDate;
                    latestArticleDate = steamDetails.LatestArticleDate;
                }
            }
            catch { /* keep defaults if the metadata fetch fails */ }

            // Trophy totals follow the title's defined count. If it is zero or less, both counts
            // are 0. Otherwise earned is capped at defined, so 55 earned of 50 defined is stored
            // as 50.
            var gameData = new GameData
            {
                ID = _mainWindow.GenerateGameId(),
                Name = gameTitle,
                AppId = title.TitleId,
                Platform = "PSN",
                PlatformEdition = PsnEditionLabel.ResolveAlways(title.Category, title.TitleId),

                // Trophies come straight from the trophy titles.
                TotalAchievements = title.DefinedTrophyTotal > 0 ? title.DefinedTrophyTotal : 0,
                UnlockedAchievements = title.DefinedTrophyTotal > 0
                    ? Math.Min(title.EarnedTrophyTotal, title.DefinedTrophyTotal)
                    : 0,

                Status = "NOT INSTALLED",
                Action = "INSTALL",
                Path = "",
                SizeInGB = "",
                ExecutablePath = "",
                UninstallerPath = "",
                DateInstalled = "",
                TimeInstalled = "",
                CoverImagePath = coverImagePath ?? "pack://application:,,,/img/placeholder_portrait.png",
                RowThumbnailPath = rowThumbnailPath,
                HeaderImagePath = headerImagePath ?? "",
                CustomBackgroundImagePath = backgroundImagePath ?? "",
                BackgroundImagePath = backgroundImagePath ?? "",
                LogoImagePath = logoImagePath ?? string.Empty,
                Developer = developer,
                Publisher = publisher,
                Genre = genre,
                ReleaseDate = releaseDate,
                ReleaseYear = releaseYear,
                MetacriticScore = metacriticScore,
                GamePrice = gamePrice,
                GameWebsite = gameWebsite,
                LongDescription = description,
                Description = description,

                ControllerSupport = controllerSupport,
                GameMode = gameMode,
                SupportsPlayingTogether = playsTogether,
                GameModes = gameModes,

                // News from the metadata resolver; blank when none was found.
                NewsHeadline = newsHeadline,
                NewsLink = newsLink,
                LatestNewsDescription = latestNewsDescription,
                LatestArticleHeadline = latestArticleHeadline,
                LatestArticleLink = latestArticleLink,
                LatestArticleDescription = latestArticleDescription,
                NewsDate = newsDate,
                LatestArticleDate = latestArticleDate,

                AddedTimestampUtc = DateTime.UtcNow,
                CompletionTime = "",

                // Playtime as reported by the trophy service.
                PlaytimeMinutes = title.PlaytimeMinutes,

                // PSN account context from the stored credentials.
                PlatformUsername = Credentials?.ProfileName ?? "",
                PlatformCountry = Credentials?.CountryCode ?? "",
                PlatformFlag = Credentials?.CountryFlagUrl ?? "",
                PlatformMemberSince = Credentials?.MemberSince ?? "",
                PlatformAvatar = string.IsNullOrEmpty(Credentials?.AvatarUrl)
                    ? "pack://application:,,,/img/psbuttoncolored.png"
                    : Credentials.AvatarUrl
            };

            return gameData;
        }

        /// <summary>
        /// Removes PSN title decorations so the name searches cleanly:
        ///   trademark / registered / copyright glyphs anywhere in the title, and
        ///   a trailing platform tag such as "(PS4)", "[PlayStation 5]", "(PS4 / PS5)" or " for PS5".
        /// </summary>
        internal static string CanonicalizePsnTitle(string raw)
        {
            // A null input returns an empty string, and whitespace-only input is returned
            // unchanged.
            if (string.IsNullOrWhiteSpace(raw)) return raw ?? "";
            try
            {
                // Example: "Game™ Title (PS4 / PS5)" gets a space for the glyph, then loses the
                // bracket tag, then has its spaces collapsed and ends as "Game Title".
                var c = raw;
                // Trademark/registered/copyright glyphs wherever they appear.
                c = c.Replace("™", " ").Replace("®", " ").Replace("©", " ");
                // Bracketed platform tag at the end: (PS4), [PlayStation 5], (PS4 / PS5).
                c = System.Text.RegularExpressions.Regex.Replace(
                    c, @"\s*[\(\[]\s*(PS4|PS5|PlayStation\s*[45])\s*(?:&|and|/)?\s*(PS4|PS5)?\s*[\)\]]\s*$",
                    " ", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // Bare platform tag appended without brackets.
                c = System.Text.RegularExpressions.Regex.Replace(
                    c, @"\s+(?:for\s+)?(?:PS4|PS5|PlayStation\s*[45])(?:\s*(?:&|and|/)\s*(?:PS4|PS5))?\s*$",
                    " ", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // Tidy the spacing the removals leave behind.
                c = System.Text.RegularExpressions.Regex.Replace(c, @"\s+([:,;!?])", "$1");
                // End trimming removes hyphens, dashes and colons left by a removed tag. "Game -
                // PS4" loses " PS4" to the bare-tag rule, then "Game - " trims to "Game".
                c = System.Text.RegularExpressions.Regex.Replace(c, @"\s{2,}", " ").Trim(' ', '-', '–', '—', ':');
                // If nothing is left, the trimmed input is returned, so "(PS4)" stays "(PS4)"
                // instead of becoming blank.
                return string.IsNullOrWhiteSpace(c) ? raw.Trim() : c;
            }
            catch { return raw.Trim(); }
        }

        /// <summary>
        /// Checks .png, then .jpg, then .webp, and returns the first file that exists, or null if
        /// there is none.
        /// </summary>
        private static string FindImagePath(string imageFolder, string baseName)
        {
            var exts = new[] { ".png", ".jpg", ".webp" };
            foreach (var ext in exts)
            {
                var path = Path.Combine(imageFolder, baseName + ext);
                if (File.Exists(path)) return path;
            }
            return null;
        }
    }
}
