/*
 * Turns the local Battle.net library into GameData records, one game per call, and adds a resolved
 * title, artwork, description, release date and store metadata to each from online services.
 * FetchGameListAsync must run first: it reads the local games, drops duplicates by product code,
 * puts installed games before uninstalled ones and loads the IDs of a resumed run.
 * GetNextGameAsync then walks that list with _currentIndex, skips games already added or failing,
 * and passes each game to ProcessGameAsync. ProcessGameAsync fills a per-title image folder from a
 * shared fetcher, then Steam, then SteamGridDB, and reads back whichever files exist through
 * FindImagePath. Network failures leave placeholder or "N/A" values and do not abort the game, and
 * every request goes through the single HttpClient owned by the instance.
 */
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Services.Platform.Battlenet;
using EvmeRen.Services.Platform;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;

namespace EvmeRen.Services.GameAdding
{
    /// <summary>
    /// Holds the game list and a cursor between calls: FetchGameListAsync resets both, and each
    /// GetNextGameAsync call moves the cursor forward.
    /// </summary>
    public class BattlenetGameProvider : IPlatformGameProvider
    {
        /// <summary>
        /// Used only to generate the ID of each new GameData record.
        /// </summary>
        private readonly MainWindow _mainWindow;
        /// <summary>
        /// Created once in the constructor with a 60-second timeout and shared by the title search,
        /// description, cover, probe and SteamGridDB requests.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Index of the next entry in _games that GetNextGameAsync will inspect; set to 0 by
        /// FetchGameListAsync.
        /// </summary>
        private int _currentIndex = 0;
        /// <summary>
        /// Returns true when an image for baseName is present in folder after the call. If a file
        /// with that base name and any of .png, .jpg or .webp already exists, its path is reused,
        /// so a cached file is refreshed in place and no second copy with another extension is
        /// created. Otherwise a HEAD probe picks the extension. Any exception yields false.
        /// </summary>
        private async Task<bool> TryDownloadImageAsync(string url, string folder, string baseName, bool requirePng)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;
            try
            {
                string? filePath = FindImagePath(folder, baseName);
                if (filePath == null)
                {
                    // Null means the server declared a non-image type, or a non-PNG image when
                    // requirePng is set; nothing is downloaded then.
                    string? ext = await ProbeImageExtensionAsync(url, requirePng).ConfigureAwait(false);
                    if (ext == null) return false;
                    filePath = Path.Combine(folder, baseName + ext);
                }
                // The cache helper does the transfer and reports whether the file on disk was left
                // alone, rewritten or not obtained.
                CachedImageDownloader.ImageFetchResult fr = await CachedImageDownloader.EnsureAsync(url, filePath, "battlenet-art", false, default(System.Threading.CancellationToken), 1024).ConfigureAwait(false);
                // Unchanged, Written and the enum's default value all count as success; every
                // other result is a failure. For example, an existing file whose remote copy is
                // unchanged gives Unchanged and so true.
                return fr == default(CachedImageDownloader.ImageFetchResult) || fr == CachedImageDownloader.ImageFetchResult.Unchanged || fr == CachedImageDownloader.ImageFetchResult.Written;
            }
            catch (Exception) { return false; }
        }
        private async Task<string?> ProbeImageExtensionAsync(string url, bool requirePng)
        {
            string fallbackExt = (requirePng) ? ".png" : ".jpg";
            try
            {
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Head, url))
                {
                    using (HttpResponseMessage response = await _httpClient.SendAsync(request).ConfigureAwait(false))
                    {
                        if (!response.IsSuccessStatusCode) return fallbackExt;
                        string? contentType = response.Content.Headers.ContentType?.MediaType ?? "";
                        if (string.IsNullOrEmpty(contentType)) return fallbackExt;
                        // For example, text/html returns null here and the caller skips the
                        // download.
                        if (!contentType.StartsWith("image/")) return null;
                        string ext;
                        // Only PNG and WebP are told apart; any other image type, such as
                        // image/jpeg or image/gif, is saved as .jpg. With requirePng, image/gif
                        // maps to .jpg and is then rejected below.
                        switch (contentType)
                        {
                            case "image/png": ext = ".png"; break;
                            case "image/webp": ext = ".webp"; break;
                            default: ext = ".jpg"; break;
                        }
                        if (requirePng && ext != ".png") return null;
                        return ext;
                    }
                }
            }
            catch { return fallbackExt; }
        }
        /// <summary>
        /// Searches the Steam store for the seed name and returns the first of at most ten hits
        /// that StoreTitleMatch treats as the same title, so the Battle.net name can be replaced by
        /// the store's spelling. Returns null on a failed status, no items, no plausible hit or any
        /// exception.
        /// </summary>
        private async Task<string?> TryFetchCanonicalTitleFromSteamAsync(string seedName)
        {
            try
            {
                string searchUrl = "https://store.steampowered.com/api/storesearch/?term=" + Uri.EscapeDataString(seedName) + "&l=english" + "&cc=US";
                // Wipes the default headers of the shared client, so this request goes out with
                // none set there.
                _httpClient.DefaultRequestHeaders.Clear();
                HttpResponseMessage searchResponse = await _httpClient.GetAsync(searchUrl);
                
                if (!searchResponse.IsSuccessStatusCode) return null;
                
                string searchJson = await searchResponse.Content.ReadAsStringAsync();
                using (JsonDocument searchDoc = JsonDocument.Parse(searchJson))
                {
                    if (!searchDoc.RootElement.TryGetProperty("items", out JsonElement items) || items.GetArrayLength() == 0) return null;
                    const int maxCandidates = 10;
                    int examined = 0;
                    foreach (JsonElement item in items.EnumerateArray())
                    {
                        // The pre-increment caps the scan: the eleventh item makes examined 11 and
                        // ends the loop. Items skipped for a missing or blank name still count
                        // toward the ten.
                        if (++examined > maxCandidates) break;
                        if (!item.TryGetProperty("name", out JsonElement nameEl)) continue;
                        string? name = nameEl.GetString();
                        if (string.IsNullOrWhiteSpace(name)) continue;
                        if (StoreTitleMatch.IsPlausibleSameTitle(seedName, name)) return name;
                    }
                }
            }
            catch { /* best-effort */ }
            return null;
        }
        /// <summary>
        /// Collects two candidates independently: the Steam description of the first search hit
        /// (detailed, else short) and the IGDB summary of the first search result. Each block
        /// swallows its own exceptions, so one source failing leaves the other usable. Both are
        /// stripped of HTML and the longer one wins; when both are empty the fixed "No description
        /// available." text is returned, so the result is never null.
        /// </summary>
        private async Task<string?> FetchBestDescriptionAsync(string gameTitle)
        {
            string steamDescription = "";
            try
            {
                string searchUrl = "https://store.steampowered.com/api/storesearch/?term=" + Uri.EscapeDataString(gameTitle) + "&l=english&cc=US";
                _httpClient.DefaultRequestHeaders.Clear();
                HttpResponseMessage searchResponse = await _httpClient.GetAsync(searchUrl);
                if (searchResponse.IsSuccessStatusCode)
                {
                    string searchJson = await searchResponse.Content.ReadAsStringAsync();
                    using (JsonDocument searchDoc = JsonDocument.Parse(searchJson))
                    {
                        JsonElement searchRoot = searchDoc.RootElement;
                        if (searchRoot.TryGetProperty("items", out JsonElement items) && items.GetArrayLength() > 0)
                        {
                            // The first search hit is used as is; unlike the title lookup, no
                            // plausibility check is applied here.
                            JsonElement firstItem = items.EnumerateArray().First();
                            int steamAppId = firstItem.GetProperty("id").GetInt32();
                            await Task.Delay(100);
                            string detailsUrl = $"http://store.steampowered.com/api/appdetails?appids={steamAppId}&l=english&cc=us";
                            HttpResponseMessage detailsResponse = await _httpClient.GetAsync(detailsUrl);
                            if (detailsResponse.IsSuccessStatusCode)
                            {
                                string detailsJson = await detailsResponse.Content.ReadAsStringAsync();
                                using (JsonDocument detailsDoc = JsonDocument.Parse(detailsJson))
                                {
                                    JsonElement detailsRoot = detailsDoc.RootElement;
                                    // The appdetails body is keyed by the app ID as a string, for
                                    // example {"1234": {"success": true, "data": {...}}}. All four
                                    // conditions must hold, otherwise steamDescription stays
                                    // empty.
                                    if (detailsRoot.TryGetProperty(steamAppId.ToString(), out JsonElement appEl) && appEl.TryGetProperty("success", out JsonElement successEl) && successEl.GetBoolean() && appEl.TryGetProperty("data", out JsonElement dataEl))
                                    {
                                        if (dataEl.TryGetProperty("detailed_description", out JsonElement detailedEl)) steamDescription = detailedEl.GetString() ?? "";
                                        // short_description is read only when detailed_description
                                        // is missing or empty.
                                        if (string.IsNullOrEmpty(steamDescription) && dataEl.TryGetProperty("short_description", out JsonElement shortEl)) steamDescription = shortEl.GetString() ?? "";
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception) { /* best-effort */ }
            string igdbDescription = "";
            try
            {
                _httpClient.DefaultRequestHeaders.Clear();
                // A client-credentials token request; the returned access_token becomes the bearer
                // token for the IGDB call below.
                HttpResponseMessage tokenResponse = await _httpClient.PostAsync("https://id.twitch.tv/oauth2/token?client_id=" + TwitchClientId + "&client_secret=" + TwitchClientSecret + "&grant_type=client_credentials", null);
                if (tokenResponse.IsSuccessStatusCode)
                {
                    string tokenJson = await tokenResponse.Content.ReadAsStringAsync();
                    using (JsonDocument tokenDoc = JsonDocument.Parse(tokenJson))
                    {
                        JsonElement tokenRoot = tokenDoc.RootElement;
                        if (tokenRoot.TryGetProperty("access_token", out JsonElement tokenEl))
                        {
                            string token = tokenEl.GetString() ?? "";
                            if (!string.IsNullOrEmpty(token))
                            {
                                using (HttpRequestMessage igdbRequest = new HttpRequestMessage(HttpMethod.Post, "https://api.igdb.com/v4/games"))
                                {
                                    igdbRequest.Headers.Add("Client-ID", TwitchClientId);
                                    igdbRequest.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                                    // Body in IGDB's query syntax: search by title, return only
                                    // the summary field, at most one result.
                                    igdbRequest.Content = new StringContent("search \"" + gameTitle + "\"; fields summary; limit 1;", Encoding.UTF8, "text/plain");
                                    HttpResponseMessage igdbResponse = await _httpClient.SendAsync(igdbRequest);
                                    
                                    if (igdbResponse.IsSuccessStatusCode)
                                    {
                                        string igdbJson = await igdbResponse.Content.ReadAsStringAsync();
                                        using (JsonDocument igdbDoc = JsonDocument.Parse(igdbJson))
                                        {
                                            JsonElement igdbRoot = igdbDoc.RootElement;
                                            // The response is a JSON array; on an empty array
                                            // FirstOrDefault yields a default JsonElement whose
                                            // ValueKind is Undefined, which the next check filters
                                            // out.
                                            JsonElement firstGame = igdbRoot.EnumerateArray().FirstOrDefault();
                                            if (firstGame.ValueKind != JsonValueKind.Undefined && firstGame.TryGetProperty("summary", out JsonElement summaryEl)) igdbDescription = summaryEl.GetString() ?? "";
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception) { /* best-effort */ }
            // Stripping before the comparison measures visible text only. For example, a Steam
            // text of 800 characters that shrinks to 500 loses to a 600-character IGDB summary.
            steamDescription = EvmeRen.Helpers.UtilityHelpers.StripHtmlTags(steamDescription);
            igdbDescription = EvmeRen.Helpers.UtilityHelpers.StripHtmlTags(igdbDescription);
            string bestDescription = steamDescription;
            // Strictly longer is required, so a tie keeps the Steam text.
            if (igdbDescription.Length > bestDescription.Length) bestDescription = igdbDescription;
            return (!string.IsNullOrEmpty(bestDescription)) ? bestDescription : "No description available.";
        }
        /// <summary>
        /// Called only when a background image exists but no logo was found.
        /// </summary>
        private string GenerateFallbackLogo(string backgroundPath, string gameName, string imgFolder) => Helpers.Imaging.FallbackLogoGenerator.Generate(backgroundPath, gameName, imgFolder);
        /// <summary>
        /// Resolves the first Steam search hit to an app ID and tries two CDN portrait URLs for it,
        /// saving under the base name "portrait" in imageFolder. Returns true on the first download
        /// that succeeds and false on any failed step or exception.
        /// </summary>
        private async Task<bool> TryFetchCoverFromSteamAsync(string gameTitle, string imageFolder)
        {
            try
            {
                string searchUrl = "https://store.steampowered.com/api/storesearch/?term=" + Uri.EscapeDataString(gameTitle) + "&l=english" + "&cc=US";
                _httpClient.DefaultRequestHeaders.Clear();
                HttpResponseMessage searchResponse = await _httpClient.GetAsync(searchUrl);
                if (!searchResponse.IsSuccessStatusCode) return false;
                string searchJson = await searchResponse.Content.ReadAsStringAsync();
                using (JsonDocument searchDoc = JsonDocument.Parse(searchJson))
                {
                    JsonElement searchRoot = searchDoc.RootElement;
                    if (!searchRoot.TryGetProperty("items", out JsonElement items) || items.GetArrayLength() == 0) return false;
                    JsonElement firstItem = items.EnumerateArray().First();
                    int steamAppId = firstItem.GetProperty("id").GetInt32();
                    string portraitUrl = $"https://steamcdn-a.akamaihd.net/steam/apps/{steamAppId}/library_600x900_2x.jpg";
                    // requirePng is false, so JPEG and WebP are accepted. The 2x URL is tried
                    // first, and the plain 600x900 one only if it fails.
                    if (await TryDownloadImageAsync(portraitUrl, imageFolder, "portrait", false)) return true;
                    string capsuleUrl = $"https://cdn.akamai.steamstatic.com/steam/apps/{steamAppId}/library_600x900.jpg";
                    if (await TryDownloadImageAsync(capsuleUrl, imageFolder, "portrait", false)) return true;
                }
            }
            catch { /* best-effort */ }
            return false;
        }
        /// <summary>
        /// Queries SteamGridDB autocomplete for the title, takes the first game's ID, lists its
        /// 600x900 grids and stores the first grid that downloads. Both requests carry the bearer
        /// key from ApiKeyStore. Returns false on any failed status, empty data array or exception.
        /// </summary>
        private async Task<bool> TryFetchCoverFromSteamGridDbAsync(string gameTitle, string imageFolder)
        {
            try
            {
                string sgdbApiKey = EvmeRen.Helpers.ApiKeyStore.SteamGridDbApiKey;
                string searchUrl = "https://www.steamgriddb.com/api/v2/search/autocomplete/" + Uri.EscapeDataString(gameTitle);
                using (HttpRequestMessage searchRequest = new HttpRequestMessage(HttpMethod.Get, searchUrl))
                {
                    searchRequest.Headers.Add("Authorization", "Bearer " + sgdbApiKey);
                    HttpResponseMessage searchResponse = await _httpClient.SendAsync(searchRequest);
                    if (!searchResponse.IsSuccessStatusCode) return false;
                    string searchJson = await searchResponse.Content.ReadAsStringAsync();
                    using (JsonDocument searchDoc = JsonDocument.Parse(searchJson))
                    {
                        JsonElement searchRoot = searchDoc.RootElement;
                        if (!searchRoot.TryGetProperty("data", out JsonElement data) || data.GetArrayLength() == 0) return false;
                        JsonElement firstGame = data.EnumerateArray().First();
                        int sgdbGameId = firstGame.GetProperty("id").GetInt32();
                        string gridsUrl = $"https://www.steamgriddb.com/api/v2/grids/game/{sgdbGameId}?dimensions=600x900";
                        using (HttpRequestMessage gridsRequest = new HttpRequestMessage(HttpMethod.Get, gridsUrl))
                        {
                            gridsRequest.Headers.Add("Authorization", "Bearer " + sgdbApiKey);
                            HttpResponseMessage gridsResponse = await _httpClient.SendAsync(gridsRequest);
                            if (!gridsResponse.IsSuccessStatusCode) return false;
                            string gridsJson = await gridsResponse.Content.ReadAsStringAsync();
                            using (JsonDocument gridsDoc = JsonDocument.Parse(gridsJson))
                            {
                                JsonElement gridsRoot = gridsDoc.RootElement;
                                if (!gridsRoot.TryGetProperty("data", out JsonElement gridsData) || gridsData.GetArrayLength() == 0) return false;
                                // Grids are tried in response order; a failed download moves on to
                                // the next URL.
                                foreach (JsonElement grid in gridsData.EnumerateArray())
                                {
                                    if (grid.TryGetProperty("url", out JsonElement urlEl))
                                    {
                                        string? gridUrl = urlEl.GetString();
                                        // Every attempt writes to the same "portrait" base name,
                                        // so once a file exists later attempts reuse its path and
                                        // extension.
                                        if (!string.IsNullOrEmpty(gridUrl)) { if (await TryDownloadImageAsync(gridUrl, imageFolder, "portrait", false)) return true; }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch { /* best-effort */ }
            return false;
        }
        /// <summary>
        /// Both values are read from ApiKeyStore on each access and used for the token request and
        /// the IGDB Client-ID header.
        /// </summary>
        internal static string TwitchClientId => EvmeRen.Helpers.ApiKeyStore.IgdbClientId;
        internal static string TwitchClientSecret => EvmeRen.Helpers.ApiKeyStore.IgdbClientSecret;
        public string PlatformName => "Battlenet";
        /// <summary>
        /// Optional progress callback; ProcessGameAsync calls it with localized text before the
        /// cover art step and before the details step.
        /// </summary>
        public Action<string>? OnStep { get; set; }
        /// <summary>
        /// Account data copied into every GameData: user ID, profile name, country, flag,
        /// member-since value and avatar.
        /// </summary>
        public PlatformCredentials Credentials { get; }
        /// <summary>
        /// Unvisited entries minus resumed IDs, clamped at zero. Example: 10 games, cursor at 3 and
        /// 2 resumed IDs give 10 - 3 - 2 = 5.
        /// </summary>
        public int RemainingCount => Math.Max(0, _games.Count - _currentIndex - _alreadyAddedIds.Count);
        /// <summary>
        /// Stays true while unvisited entries remain, even if all of them are already added, so
        /// GetNextGameAsync can still return null.
        /// </summary>
        public bool HasMore => _currentIndex < _games.Count;
        /// <summary>
        /// Builds a new list on each access, in _games order, turning a null name or product code
        /// into an empty string.
        /// </summary>
        public IReadOnlyList<(string Name, string Id)> FetchedIdentities
        {
            get
            {
                var list = new List<(string Name, string Id)>(_games.Count);
                foreach (var game in _games) list.Add((game.Name ?? "", game.ProductCode ?? ""));
                return list;
            }
        }
        /// <summary>
        /// Filled by FetchGameListAsync: unique, non-blank product codes, installed games first,
        /// with source order kept inside each group.
        /// </summary>
        private List<BattlenetLocalGame> _games = new List<BattlenetLocalGame>();
        /// <summary>
        /// Product codes imported by a resumed run. It starts empty with the default comparer and
        /// is replaced by a case-insensitive set only when resume state is in progress.
        /// </summary>
        private HashSet<string> _alreadyAddedIds = new HashSet<string>();
        /// <summary>
        /// Both arguments are required; a null one throws ArgumentNullException before any
        /// HttpClient is created.
        /// </summary>
        public BattlenetGameProvider(MainWindow mainWindow, PlatformCredentials credentials)
        {
            _mainWindow = mainWindow ?? throw new ArgumentNullException(nameof(mainWindow));
            Credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        }
        /// <summary>
        /// Runs synchronously and wraps its result in a completed task. A null library result is
        /// treated as empty. Null entries and blank codes are dropped, and duplicates are matched
        /// case-insensitively with the first kept, so "Abc" followed by "ABC" keeps only "Abc".
        /// </summary>
        public Task<PlatformGameList> FetchGameListAsync(PlatformResumeState? resumeState)
        {
            IReadOnlyList<BattlenetLocalGame> allGames = BattlenetLocalLibraryReader.GetGames() ?? new List<BattlenetLocalGame>();
            List<BattlenetLocalGame> installedGroup = new List<BattlenetLocalGame>();
            List<BattlenetLocalGame> notInstalledGroup = new List<BattlenetLocalGame>();
            HashSet<string> seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (BattlenetLocalGame game in allGames)
            {
                if (game == null || string.IsNullOrWhiteSpace(game.ProductCode) || !seenIds.Add(game.ProductCode)) continue;
                if (game.IsInstalled) installedGroup.Add(game);
                else notInstalledGroup.Add(game);
            }
            _games = new List<BattlenetLocalGame>(installedGroup.Count + notInstalledGroup.Count);
            _games.AddRange(installedGroup);
            _games.AddRange(notInstalledGroup);

            int alreadyAdded = 0;
            // Resume data applies only while the run is in progress; otherwise the set is left as
            // it is and AlreadyAdded reports 0.
            if (resumeState != null && resumeState.IsInProgress)
            {
                _alreadyAddedIds = new HashSet<string>(resumeState.AddedGameIds, StringComparer.OrdinalIgnoreCase);
                // The reported count comes from AddedCount, not from the size of the ID set, so
                // the two can differ.
                alreadyAdded = resumeState.AddedCount;
            }
            // Rewinds the cursor so a repeated fetch walks the new list from the start.
            _currentIndex = 0;
            return Task.FromResult(new PlatformGameList { TotalGames = _games.Count, AlreadyAdded = alreadyAdded });
        }
        /// <summary>
        /// Returns the next game that produces data, or null once the list is exhausted. The cursor
        /// moves forward before processing, so a game that throws or yields null is passed over for
        /// good and not retried on the next call.
        /// </summary>
        public async Task<GameAddResult?> GetNextGameAsync()
        {
            while (_currentIndex < _games.Count)
            {
                // Post-increment: idx is the entry handled now while the cursor already points at
                // the next one.
                int idx = _currentIndex++;
                var game = _games[idx];
                // The lookup uses the set's own comparer, which is case-insensitive after a
                // resume.
                if (game == null || string.IsNullOrWhiteSpace(game.ProductCode) || _alreadyAddedIds.Contains(game.ProductCode)) continue;
                try
                {
                    GameData? gameData = await ProcessGameAsync(game);
                    if (gameData == null) continue;
                    // WasSkipped is always false here; games that are passed over produce no
                    // result at all.
                    return new GameAddResult { GameData = gameData, IsInstalled = game.IsInstalled, PlatformGameId = game.ProductCode, WasSkipped = false };
                }
                catch (Exception)
                {
                    continue;
                }
            }
            return null;
        }
        /// <summary>
        /// Resolves a display title, collects images, description, release date and store metadata,
        /// measures the install folder and builds the GameData. Returns null only when neither the
        /// name nor the install path yields a base name; every network step is wrapped so it cannot
        /// abort the game.
        /// </summary>
        private async Task<GameData?> ProcessGameAsync(BattlenetLocalGame game)
        {
            // Order of choice: the trimmed name, else the last folder of InstallPath, else empty,
            // which makes the method return null.
            string baseName = (!string.IsNullOrWhiteSpace(game.Name)) ? game.Name.Trim() : (!string.IsNullOrWhiteSpace(game.InstallPath)) ? new DirectoryInfo(game.InstallPath).Name : "";
            if (string.IsNullOrWhiteSpace(baseName)) return null;
            string installFolderName = string.Empty;
            // Filled only for installed games; an exception from DirectoryInfo, such as one caused
            // by an invalid path, leaves it empty.
            try { if (game.IsInstalled && !string.IsNullOrWhiteSpace(game.InstallPath)) installFolderName = new DirectoryInfo(game.InstallPath).Name?.Trim() ?? string.Empty; }
            catch { installFolderName = string.Empty; }
            string gameTitle = baseName;
            try
            {
                // The store spelling replaces the seed only when a plausible match was found.
                string? canonical = await TryFetchCanonicalTitleFromSteamAsync(baseName);
                if (!string.IsNullOrWhiteSpace(canonical)) gameTitle = canonical.Trim();
            }
            catch { /* fall back to seed name */ }
            // For installed games, prefer the install folder name when the resolved title
            // doesn't plausibly match it.
            if (installFolderName.Length > 0
                && !StoreTitleMatch.IsPlausibleSameTitle(installFolderName, gameTitle))
            {
                // Uninstalled games have an empty folder name, so this override never applies to
                // them.
                gameTitle = installFolderName;
            }
            // Invalid file-name characters are replaced by underscores, so "Title: Sub" becomes
            // "Title_ Sub". If the result is blank, the base name is sanitized the same way.
            string safeGameName = string.Join("_", gameTitle.Split(Path.GetInvalidFileNameChars())).Trim();
            if (string.IsNullOrWhiteSpace(safeGameName)) safeGameName = string.Join("_", baseName.Split(Path.GetInvalidFileNameChars())).Trim();
            // A folder under the application's data/img directory named after the sanitized title;
            // CreateDirectory does nothing if it exists. Titles that sanitize to the same name
            // share one folder and its images.
            string imageFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "img", safeGameName);
            Directory.CreateDirectory(imageFolder);
            string coverStep = string.Format(Helpers.Localization.LocalizationManager.Tr("WAITING FOR COVER ART FOR {0}"), gameTitle);
            OnStep?.Invoke(coverStep);
            CrashLogger.Breadcrumb(coverStep);
            bool hasPortrait = false;
            // After the shared fetcher runs, the folder is checked for a portrait; Steam is tried
            // only when none is found, and SteamGridDB only when Steam also fails.
            try { await GameImageFetcher.FetchAsync(gameTitle); }
            catch { /* best-effort */ }
            if (FindImagePath(imageFolder, "portrait") == null)
            {
                try { hasPortrait = await TryFetchCoverFromSteamAsync(gameTitle, imageFolder); }
                catch { /* best-effort */ }
            }
            else hasPortrait = true;
            // The SteamGridDB result is not kept; whether a portrait now exists is read back from
            // disk below.
            if (!hasPortrait && FindImagePath(imageFolder, "portrait") == null)
            {
                try { await TryFetchCoverFromSteamGridDbAsync(gameTitle, imageFolder); }
                catch { /* best-effort */ }
            }
            // All four paths are read from disk whatever source wrote them; each is null when no
            // file with that base name exists.
            string? coverImagePath = FindImagePath(imageFolder, "portrait");
            string? headerImagePath = FindImagePath(imageFolder, "wide");
            string? backgroundImagePath = FindImagePath(imageFolder, "background");
            string? logoImagePath = FindImagePath(imageFolder, "logo");
            string? rowThumbnailPath = null;
            // Thumbnail source order is portrait, then background, then wide, each checked again
            // with File.Exists. Example: no portrait but a background file means the background is
            // used.
            string? thumbnailSource = coverImagePath;
            if (string.IsNullOrEmpty(thumbnailSource) || !File.Exists(thumbnailSource)) thumbnailSource = backgroundImagePath;
            if (string.IsNullOrEmpty(thumbnailSource) || !File.Exists(thumbnailSource)) thumbnailSource = headerImagePath;
            if (!string.IsNullOrEmpty(thumbnailSource) && File.Exists(thumbnailSource))
            {
                try { rowThumbnailPath = ImageStorageService.GenerateAndSaveRowThumbnail(thumbnailSource, gameTitle); }
                catch { /* best-effort */ }
            }
            // A logo is generated only when no logo file exists and a background does; a failure
            // leaves the logo path null.
            if (logoImagePath == null && backgroundImagePath != null)
            {
                try { logoImagePath = GenerateFallbackLogo(backgroundImagePath, gameTitle, imageFolder); }
                catch { /* best-effort */ }
            }
            // Only the header gets its packaged placeholder here; the cover placeholder is set in
            // the initializer below.
            if (string.IsNullOrEmpty(headerImagePath)) headerImagePath = "pack://application:,,,/img/placeholder_wide.png";
            string detailsStep = string.Format(Helpers.Localization.LocalizationManager.Tr("FETCHING DETAILS FOR {0}"), gameTitle);
            OnStep?.Invoke(detailsStep);
            CrashLogger.Breadcrumb(detailsStep);
            string description;
            // The helper already substitutes the fixed text for empty results; the null-coalescing
            // and the catch give the same text if it returns null or throws.
            try { description = await FetchBestDescriptionAsync(gameTitle) ?? "No description available."; }
            catch { description = "No description available."; }
            string releaseDate = "N/A";
            string releaseYear = "";
            try
            {
                // Item1 is the date and Item2 the year. An empty or "N/A" date keeps "N/A", and an
                // empty year stays empty.
                var fallback = await ReleaseDateFallbackService.FetchReleaseDateWithFallbackAsync(gameTitle, "", "");
                string fallbackReleaseDate = fallback.Item1;
                string fallbackReleaseYear = fallback.Item2;
                releaseDate = (!string.IsNullOrEmpty(fallbackReleaseDate) && fallbackReleaseDate != "N/A") ? fallbackReleaseDate : "N/A";
                releaseYear = (!string.IsNullOrEmpty(fallbackReleaseYear)) ? fallbackReleaseYear : "";
            }
            catch { }
            // Display fields default to "N/A" and controller support, modes and news to empty;
            // these defaults remain when the metadata call fails or returns null.
            string? developer = "N/A";
            string? publisher = "N/A";
            string? genre = "N/A";
            string? metacriticScore = "N/A";
            string? gamePrice = "N/A";
            string? gameWebsite = "N/A";
            string? controllerSupport = "";
            string? gameMode = "N/A";
            bool playsTogether = false;
            string? gameModes = "";
            string? newsHeadline = "";
            string? newsLink = "";
            string? latestNewsDescription = "";
            string? latestArticleHeadline = "";
            string? latestArticleLink = "";
            string? latestArticleDescription = "";
            DateTime newsDate = default(DateTime);
            DateTime latestArticleDate = default(DateTime);
            try
            {
                var steamDetails = await Helpers.GameMetadataResolver.FetchAsync(gameTitle);
                if (steamDetails != null)
                {
                    if (!string.IsNullOrEmpty(steamDetails.Developer)) developer = steamDetails.Developer;
                    if (!string.IsNullOrEmpty(steamDetails.Publisher)) publisher = steamDetails.Publisher;
                    if (!string.IsNullOrEmpty(steamDetails.Genre)) genre = steamDetails.Genre;
                    // The metadata release date is used only when the fallback service gave none.
                    // The year is then the first standalone four-digit group, so "abc 1234 xyz"
                    // gives "1234".
                    if ((releaseDate == "N/A" || string.IsNullOrEmpty(releaseDate)) && !string.IsNullOrEmpty(steamDetails.ReleaseDate))
                    {
                        releaseDate = steamDetails.ReleaseDate;
                        if (string.IsNullOrEmpty(releaseYear))
                        {
                            Match yearMatch = Regex.Match(steamDetails.ReleaseDate, @"\b(\d{4})\b");
                            if (yearMatch.Success) releaseYear = yearMatch.Groups[1].Value;
                        }
                    }
                    if (!string.IsNullOrEmpty(steamDetails.MetacriticScore)) metacriticScore = steamDetails.MetacriticScore;
                    if (!string.IsNullOrEmpty(steamDetails.GamePrice)) gamePrice = steamDetails.GamePrice;
                    if (!string.IsNullOrEmpty(steamDetails.GameWebsite)) gameWebsite = steamDetails.GameWebsite;
                    if (!string.IsNullOrEmpty(steamDetails.ControllerSupport)) controllerSupport = steamDetails.ControllerSupport;
                    if (!string.IsNullOrEmpty(steamDetails.GameMode)) gameMode = steamDetails.GameMode;
                    if (steamDetails.SupportsPlayingTogether) playsTogether = true;
                    if (!string.IsNullOrWhiteSpace(steamDetails.GameModes)) gameModes = steamDetails.GameModes;
                    // News and article fields are copied without checks, so null values from the
                    // metadata replace the empty defaults.
                    newsHeadline = steamDetails.NewsHeadline; newsLink = steamDetails.NewsLink; latestNewsDescription = steamDetails.LatestNewsDescription;
                    latestArticleHeadline = steamDetails.LatestArticleHeadline; latestArticleLink = steamDetails.LatestArticleLink; latestArticleDescription = steamDetails.LatestArticleDescription;
                    newsDate = steamDetails.NewsDate; latestArticleDate = steamDetails.LatestArticleDate;
                }
            }
            catch { /* best-effort */ }
            bool isInstalled = game.IsInstalled;
            string gamePath = (isInstalled) ? (game.InstallPath ?? "") : "";
            string status = isInstalled ? "INSTALLED" : "NOT INSTALLED";
            string action = isInstalled ? "PLAY" : "INSTALL";
            string sizeInGB = "";
            // Size is measured only for installed games with a non-empty path.
            if (isInstalled && !string.IsNullOrEmpty(gamePath))
            {
                try
                {
                    DirectoryInfo dirInfo = new DirectoryInfo(gamePath);
                    if (dirInfo.Exists)
                    {
                        // Sums every file under the install folder recursively; any access error
                        // leaves the size empty.
                        long totalBytes = dirInfo.EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
                        double sizeGb = totalBytes / 1073741824.0;
                        // One GiB or more shows two decimals, anything less shows whole MB.
                        // Example: 3221225472 bytes gives "3.00 GB", 536870912 bytes gives 0.5 GB
                        // and so "512 MB".
                        sizeInGB = (sizeGb >= 1) ? $"{sizeGb:F2} GB" : $"{totalBytes / 1048576.0:F0} MB";
                    }
                }
                catch { /* best-effort */ }
            }
            // The product code fills both AppId and BattleNetProductId, and the description fills
            // both description fields. DateInstalled and TimeInstalled record the moment of
            // import, and Path stays empty for uninstalled games.
            GameData gameData = new GameData
            {
                ID = _mainWindow.GenerateGameId(),
                Name = gameTitle,
                AppId = game.ProductCode,
                Platform = "Battlenet",
                BattleNetProductId = game.ProductCode,
                BattleNetUserId = Credentials.UserId ?? "",
                Status = status,
                CoverImagePath = coverImagePath ?? "pack://application:,,,/img/placeholder_portrait.png",
                RowThumbnailPath = rowThumbnailPath,
                HeaderImagePath = headerImagePath ?? "",
                CustomBackgroundImagePath = backgroundImagePath ?? "",
                BackgroundImagePath = backgroundImagePath ?? "",
                Developer = developer,
                Publisher = publisher,
                Genre = genre,
                ReleaseDate = releaseDate,
                ReleaseYear = releaseYear,
                LogoImagePath = logoImagePath ?? string.Empty,
                MetacriticScore = metacriticScore,
                GamePrice = gamePrice,
                GameWebsite = gameWebsite,
                LongDescription = description,
                Description = description,
                ControllerSupport = controllerSupport,
                GameMode = gameMode,
                SupportsPlayingTogether = playsTogether,
                GameModes = gameModes,
                NewsHeadline = newsHeadline,
                NewsLink = newsLink,
                LatestNewsDescription = latestNewsDescription,
                LatestArticleHeadline = latestArticleHeadline,
                LatestArticleLink = latestArticleLink,
                LatestArticleDescription = latestArticleDescription,
                NewsDate = newsDate,
                LatestArticleDate = latestArticleDate,
                ExecutablePath = "",
                UninstallerPath = "",
                DateInstalled = (isInstalled) ? DateTime.Now.ToString("MM/dd/yyyy") : "",
                AddedTimestampUtc = DateTime.UtcNow,
                TimeInstalled = (isInstalled) ? TimeZoneInfo.ConvertTime(DateTime.Now, TimeZoneInfo.Local).ToString("HH:mm") : "",
                CompletionTime = "",
                Path = gamePath,
                SizeInGB = sizeInGB,
                Action = action,
                PlatformUsername = Credentials.ProfileName,
                PlatformCountry = Credentials.CountryCode,
                PlatformFlag = Credentials.CountryFlagUrl,
                PlatformMemberSince = Credentials.MemberSince,
                PlatformAvatar = !string.IsNullOrEmpty(Credentials.AvatarUrl) ? Credentials.AvatarUrl : "pack://application:,,,/img/BNET.png"
            };
            return gameData;
        }
        /// <summary>
        /// Checks .png, .jpg and .webp in that order and returns the first file that exists, so
        /// when both portrait.png and portrait.jpg exist the PNG wins. Returns null when none
        /// exists.
        /// </summary>
        private static string? FindImagePath(string imageFolder, string baseName)
        {
            string[] exts = new[] { ".png", ".jpg", ".webp" };
            foreach (string ext in exts)
            {
                string candidate = Path.Combine(imageFolder, baseName + ext);
                if (File.Exists(candidate)) return candidate;
            }
            return null;
        }
    }
}
