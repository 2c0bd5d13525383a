/*
 * Builds a Steam library import by reading owned games from a server client registered in
 * App.Services and from the local library reader, merging them by AppId, filtering out non-game
 * entries, and handing them out one fully built GameData record per call. FetchGameListAsync must
 * run first: it fills the main window's AppId-to-install-folder map when it is empty, builds the
 * parallel title and JSON element lists, and resets the cursor and the resume set.
 * GetNextGameAsync then walks that cursor, skipping resumed ids, and builds each record from local
 * install data, store details, images already on disk and SteamManager lookups. When a build
 * fails, it retries once and then falls back to a minimal row. The shared SteamAppIdToFolderMap on
 * MainWindow is what every installed check and install path lookup reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.GameAdding
{
    /// <summary>
    /// Stateful provider for one add session: the cursor, the title and element lists and the
    /// resume set all live on the instance and are replaced by each FetchGameListAsync call.
    /// </summary>
    public class SteamGameProvider : IPlatformGameProvider
    {
        private readonly MainWindow _mainWindow;
        private readonly SteamManager _steamManager;
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Cursor shared by the title and element lists; it is moved past an entry before that
        /// entry is built, so a game that keeps failing cannot stall the loop.
        /// </summary>
        private int _currentIndex = 0;

        /// <summary>
        /// Every JsonElement in _apiGames points into this document, so it is held in a field for
        /// as long as those elements are read.
        /// </summary>
        private JsonDocument? _ownedDoc;
        /// <summary>
        /// Parallel to _apiGames: index i in both lists is the same game, because
        /// BuildGameArraysFromOwned fills both from a single enumeration.
        /// </summary>
        private List<string> _titleArray = new List<string>();
        private List<JsonElement> _apiGames = new List<JsonElement>();
        /// <summary>
        /// Replaced rather than cleared on each fetch; when it is restored from a resume state it
        /// compares ids case-insensitively.
        /// </summary>
        private HashSet<string> _alreadyAddedIds = new HashSet<string>(); // Track already-added game IDs (AppIds for Steam)
        /// <summary>
        /// Count after filtering and AppId dedupe, not the raw size of the merged source lists; set
        /// to 0 when neither source returned anything.
        /// </summary>
        public int LastOwnedCount { get; private set; }

        /// <summary>Which source most recently produced the usable Steam ownership list: "server" or
        /// "local" (the app's own live local library read).</summary>
        public string LastReadSource { get; private set; } = "";

        // Implementation of IPlatformGameProvider interface
        public string PlatformName => "Steam";
        /// <summary>
        /// Optional progress callback that receives the localized step text before the cover-art
        /// fetch and again before the details build of each game.
        /// </summary>
        public Action<string>? OnStep { get; set; }

        // Additional properties for compatibility
        public PlatformCredentials Credentials { get; }
        /// <summary>
        /// Example: 10 titles, cursor at 3 and 2 resumed ids gives 10 - 3 - 2 = 5; the result is
        /// clamped so it never goes below 0.
        /// </summary>
        public int RemainingCount => Math.Max(0, _titleArray.Count - _currentIndex - _alreadyAddedIds.Count);
        /// <summary>
        /// True while the cursor is below the list length, even if every remaining entry would be
        /// skipped, so GetNextGameAsync can still return null after this reports true.
        /// </summary>
        public bool HasMore => _currentIndex < _titleArray.Count;
        /// <summary>
        /// Pairs each fetched title with its AppId as text, in the same order as the cursor walks
        /// them.
        /// </summary>
        public IReadOnlyList<(string Name, string Id)> FetchedIdentities
        {
            get
            {
                var list = new System.Collections.Generic.List<(string, string)>(_titleArray.Count);
                for (int i = 0; i < _titleArray.Count; i++)
                {
                    string id = "";
                    if (i < _apiGames.Count)
                    {
                        // An element without a readable integer appid yields an empty id for that
                        // pair instead of failing the whole list.
                        try { id = _apiGames[i].GetProperty("appid").GetInt32().ToString(); } catch { }
                    }
                    list.Add((_titleArray[i] ?? "", id));
                }
                return list;
            }
        }

        /// <summary>
        /// Both arguments are required. The provider creates its own SteamManager, plus the
        /// HttpClient with a 60-second timeout that the store-details requests use.
        /// </summary>
        public SteamGameProvider(MainWindow mainWindow, PlatformCredentials credentials)
        {
            _mainWindow = mainWindow ?? throw new ArgumentNullException(nameof(mainWindow));
            Credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
            _steamManager = new SteamManager();
            _httpClient = new HttpClient();
            _httpClient.Timeout = TimeSpan.FromSeconds(60);
        }

        /// <summary>
        /// Returns totals for the driver; the per-game work happens later in GetNextGameAsync.
        /// Calling it again rebuilds every list and rewinds the cursor.
        /// </summary>
        public async Task<PlatformGameList> FetchGameListAsync(PlatformResumeState? resumeState)
        {
            // Populate map if empty
            if (_mainWindow.SteamAppIdToFolderMap.Count == 0)
            {
                // The map is filled only when empty, so later fetches reuse whatever an earlier
                // scan or other code put there.
                await PopulateSteamAppIdToFolderMap();
            }

            // Merge BOTH sources (server + live local) and take the union, keyed on AppId,
            // instead of preferring one outright.
            var owned = new List<(int appId, string name, double playtimeMinutes)>();
            // Any failure here, including no registered client, is swallowed and leaves owned
            // empty so the local source can still supply the list.
            try
            {
                SteamOwnedGamesClient? ownedClient = App.Services?.GetService<SteamOwnedGamesClient>();
                if (ownedClient != null)
                {
                    var proxy = await ownedClient.GetOwnedGamesAsync();
                    // Only an Ok reply with at least one game counts as a server read; an Ok but
                    // empty reply falls through to the local reader without setting the label.
                    if (proxy.Ok && proxy.Games.Count > 0)
                    {
                        foreach (var g in proxy.Games)
                            owned.Add((g.AppId, g.Name, g.PlaytimeMinutes));
                        LastReadSource = "server";
                    }
                }
            }
            catch
            {
            }

            try
            {
                // The reader's tuple items are used positionally as AppId, name and playtime
                // minutes, matching the order of the owned list.
                var local = new EvmeRen.Services.Platform.Steam.LocalSteamLibraryReader().ReadOwnedGames();
                if (local.Count > 0)
                {
                    // Server rows are already in owned, so on an AppId collision the server name
                    // and playtime win. Example: server {10, 20} and local {20, 30} give 10 and 20
                    // from the server plus 30 from local.
                    var seenAppIds = new HashSet<int>();
                    foreach (var g in owned)
                        seenAppIds.Add(g.appId);
                    foreach (var g in local)
                        if (seenAppIds.Add(g.Item1)) owned.Add((g.Item1, g.Item2, g.Item3));
                    // Only override the source label when the server path actually contributed
                    // nothing; when both contributed, keep "server" since that is the preferred path.
                    if (!string.Equals(LastReadSource, "server", StringComparison.OrdinalIgnoreCase))
                        LastReadSource = "local";
                }
            }
            catch
            {
            }

            // With nothing from either source, the count and the source label are cleared and an
            // empty total is returned.
            if (owned.Count == 0)
            {
                LastOwnedCount = 0;
                LastReadSource = "";
                return new PlatformGameList { TotalGames = 0, AlreadyAdded = 0 };
            }

            // Filtering happens here, so TotalGames and LastOwnedCount reflect only entries that
            // passed the non-game and dedupe gates.
            BuildGameArraysFromOwned(owned);

            LastOwnedCount = _titleArray.Count;

            // Handle resume state
            int alreadyAdded = 0;
            // On resume, AlreadyAdded comes straight from the saved count rather than being
            // recounted from the ids, and the ids become the skip set.
            if (resumeState != null && resumeState.IsInProgress)
            {
                _alreadyAddedIds = new HashSet<string>(resumeState.AddedGameIds, StringComparer.OrdinalIgnoreCase);
                alreadyAdded = resumeState.AddedCount;
            }
            else
            {
                _alreadyAddedIds = new HashSet<string>();
            }

            // The cursor always restarts at 0; resumed games are skipped by AppId inside
            // GetNextGameAsync, not by jumping the index.
            _currentIndex = 0;

            return new PlatformGameList
            {
                TotalGames = _titleArray.Count,                
                AlreadyAdded = alreadyAdded
            };
        }

        /// <summary>
        /// Filters the merged list, then serializes the survivors to a JSON array and parses it
        /// back, so each entry becomes a JsonElement with appid, name and playtime_forever, the
        /// shape CreateGameDataFromSteamApi and BuildMinimalGameData read.
        /// </summary>
        private void BuildGameArraysFromOwned(List<(int appId, string name, double playtimeMinutes)> owned)
        {
            // Dedupe by AppId, not by name, so distinct owned apps that share a display name
            // are all kept.
            var seenIds = new HashSet<int>();
            var gameList = new List<(int appId, string name, double playtimeMinutes)>();
            foreach (var g in owned)
            {
                // Entries with a null or empty name are dropped before any other check.
                if (string.IsNullOrEmpty(g.name)) continue;
                // Known Steamworks Common Redistributables / SDK titles.
                if (EvmeRen.Models.Platform.ProcessIgnoreList.IsNonGameUtility(g.appId.ToString(), g.name)) continue;
                // ProcessIgnoreList title-fragment gate for non-game titles.
                if (EvmeRen.Models.Platform.ProcessIgnoreList.IsNonGameByName(g.name)) continue;
                // AppId is the stable key; skip exact repeats only, keep name-twins.
                if (!seenIds.Add(g.appId)) continue;
                // Input order is kept, so server rows come before local-only rows.
                gameList.Add(g);
            }

            // Names go through JsonSerializer.Serialize so quotes and backslashes become a valid
            // JSON string literal. Playtime is rounded to a whole number, for example 90.6 minutes
            // is written as 91.
            var jsonBuilder = new System.Text.StringBuilder();
            jsonBuilder.Append('[');
            for (int i = 0; i < gameList.Count; i++)
            {
                if (i > 0) jsonBuilder.Append(',');
                var g = gameList[i];
                jsonBuilder.Append("{\"appid\":").Append(g.appId)
                    .Append(",\"name\":").Append(JsonSerializer.Serialize(g.name))
                    .Append(",\"playtime_forever\":").Append((long)Math.Round(g.playtimeMinutes))
                    .Append('}');
            }
            jsonBuilder.Append(']');

            // Parsing the built text keeps the JSON shape identical to what the rest of the class
            // reads with GetProperty.
            _ownedDoc = JsonDocument.Parse(jsonBuilder.ToString());

            _titleArray = new List<string>(gameList.Count);
            _apiGames = new List<JsonElement>(gameList.Count);
            // Both lists are rebuilt from the same array, so their lengths always match after this
            // method.
            foreach (var g in _ownedDoc.RootElement.EnumerateArray())
            {
                _titleArray.Add(g.GetProperty("name").GetString() ?? "");
                _apiGames.Add(g);
            }
        }

        /// <summary>
        /// Returns the next buildable game, or null once the cursor passes the end; skipped entries
        /// keep the loop going, so one call returns at most one game.
        /// </summary>
        public async Task<GameAddResult?> GetNextGameAsync()
        {
            while (_currentIndex < _titleArray.Count)
            {
                // A per-game failure must never propagate to the driver: every game is wrapped here
                // so one failure is retried in place and the next game still gets its chance.
                int idx = _currentIndex++;
                // Starts as the owned-list title and is replaced by the resolved English title
                // before images and details use it.
                string gameName = _titleArray[idx];
                // An index with no matching element is skipped rather than built from the title
                // alone.
                var gameElement = idx < _apiGames.Count ? _apiGames[idx] : (JsonElement?)null;
                if (gameElement == null) continue;

                // The AppId is read as an integer here and then used in string form for the resume
                // check and for PlatformGameId.
                int appId = gameElement.Value.GetProperty("appid").GetInt32();

                // Skip if this game was already processed (resume scenario)
                if (_alreadyAddedIds.Contains(appId.ToString())) continue;

                // Everything inside this try, including the SteamManager calls made by
                // CreateGameDataFromSteamApi, falls into the retry path below.
                try
                {
                    // Resolve the official English title first.
                    gameName = await SteamEnglishTitleResolver.ResolveAsync(appId.ToString(), gameName);

                    // Fetch game images first
                    var coverStep = string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("WAITING FOR COVER ART FOR {0}"), gameName);
                    // Each step goes both to the UI callback and to the crash breadcrumb trail, so
                    // the last breadcrumb names the game that was in progress.
                    OnStep?.Invoke(coverStep);
                    EvmeRen.Helpers.CrashLogger.Breadcrumb(coverStep);
                    // Images come before the details build because CreateGameDataFromSteamApi only
                    // picks up image files that already exist on disk.
                    await GameImageFetcher.FetchAsync(gameName, appId);

                    // Create basic object
                    var detailsStep = string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("FETCHING DETAILS FOR {0}"), gameName);
                    OnStep?.Invoke(detailsStep);
                    EvmeRen.Helpers.CrashLogger.Breadcrumb(detailsStep);
                    // Can throw; the catch below then retries the same build once.
                    var gameData = await CreateGameDataFromSteamApi(gameElement.Value, appId, gameName);

                    // Non-game rows are skipped in place.
                    if (IsNonGameRow(gameData)) continue;

                    // Installed state is carried from the record's status text, which
                    // CreateGameDataFromSteamApi sets from the AppId-to-folder map.
                    bool isInstalled = gameData.Status == "INSTALLED";
                    return new GameAddResult
                    {
                        GameData = gameData,
                        IsInstalled = isInstalled,
                        PlatformGameId = appId.ToString(),
                        WasSkipped = false
                    };
                }
                catch (Exception ex)
                {
                    // Retry once, then fall back to a minimal row built from the owned-games data alone.
                    EvmeRen.Helpers.CrashLogger.Breadcrumb($"Steam add '{gameName}' ({appId}) failed: {ex.GetType().Name} - {ex.Message}; retrying once");
                    // The retry skips title resolution and image fetching. If ResolveAsync was
                    // what threw, gameName still holds the owned-list title here.
                    try
                    {
                        var retryData = await CreateGameDataFromSteamApi(gameElement.Value, appId, gameName);
                        if (IsNonGameRow(retryData)) continue;
                        return new GameAddResult
                        {
                            GameData = retryData,
                            IsInstalled = retryData.Status == "INSTALLED",
                            PlatformGameId = appId.ToString(),
                            WasSkipped = false
                        };
                    }
                    catch (Exception retryEx)
                    {
                        // A game that fails twice is still returned as a minimal row unless it is
                        // unbuildable or filtered as non-game.
                        EvmeRen.Helpers.CrashLogger.Breadcrumb($"Steam add '{gameName}' ({appId}) retry failed: {retryEx.GetType().Name}; adding a minimal row so the owned game is never lost");
                        EvmeRen.Models.GameData minimal;
                        // The minimal build reads only local data and the credentials, so it
                        // avoids the network calls that failed above.
                        try { minimal = BuildMinimalGameData(appId, gameName, gameElement.Value); }
                        catch { continue; } // even the minimal row is unbuildable -> skip this one game, keep going
                        if (IsNonGameRow(minimal)) continue;
                        return new GameAddResult
                        {
                            GameData = minimal,
                            IsInstalled = minimal.Status == "INSTALLED",
                            PlatformGameId = appId.ToString(),
                            WasSkipped = false
                        };
                    }
                }
            }

            // Reached when every remaining entry was skipped or the list was empty; the driver
            // treats null as the end.
            return null; // No more games
        }

        // Non-game rows are not added — shared by the add-time skip and the fallback path.
        private static bool IsNonGameRow(GameData? gameData)
        {
            // A null record counts as non-game, so every caller simply skips it.
            if (gameData == null) return true;
            // Four gates: utility by id, name or path; non-game store content type; non-game name
            // fragment; and any genre text containing "Utilities", matched without regard to case.
            // Minimal rows have an empty content type and "N/A" genre, so only the id, name and
            // path gates can reject them.
            return EvmeRen.Models.Platform.ProcessIgnoreList.IsNonGameUtility(gameData.AppId, gameData.Name, gameData.Path)
                || EvmeRen.Models.Platform.ProcessIgnoreList.IsNonGameContentType(gameData.StoreContentType)
                || EvmeRen.Models.Platform.ProcessIgnoreList.IsNonGameByName(gameData.Name)
                || (!string.IsNullOrEmpty(gameData.Genre) && gameData.Genre.Contains("Utilities", StringComparison.OrdinalIgnoreCase));
        }

        // Last-resort row for a game whose full build failed twice: enough for the user to see and
        // play/download the game.
        private GameData BuildMinimalGameData(int appId, string name, JsonElement game)
        {
            // Playtime is read defensively; a missing or unreadable value leaves 0.
            double playtimeMinutes = 0;
            try { if (game.TryGetProperty("playtime_forever", out var pt)) playtimeMinutes = pt.GetDouble(); } catch { }
            bool isInstalled = CheckIfGameInstalledByAppId(appId);
            string installPath = "N/A";
            // The path is looked up only for installed games, and any error during the lookup
            // keeps "N/A".
            if (isInstalled) { try { installPath = GetGameInstallPathByAppId(appId).GetAwaiter().GetResult(); } catch { installPath = "N/A"; } }

            // Uses the same placeholder texts CreateGameDataFromSteamApi starts from, with the
            // wide placeholder as header and no image, achievement or content-type data.
            return new GameData
            {
                ID = _mainWindow.GenerateGameId(),
                Name = name,
                AppId = appId.ToString(),
                Platform = "Steam",
                IsSteamGame = true,
                Description = "No description available.",
                LongDescription = "No description available.",
                Genre = "N/A",
                Developer = "N/A",
                Publisher = "N/A",
                MetacriticScore = "N/A",
                ControllerSupport = "",
                GameMode = "N/A",
                SteamCloudSupport = "NO",
                VacSupportedStatus = "NOT SUPPORTED",
                ReleaseDate = "N/A",
                ReleaseYear = "",
                SizeInGB = "N/A",
                HeaderImagePath = "pack://application:,,,/img/placeholder_wide.png",
                Status = isInstalled ? "INSTALLED" : "NOT INSTALLED",
                Path = installPath,
                Action = isInstalled ? "PLAY" : "INSTALL",
                PlaytimeMinutes = playtimeMinutes,
                DateInstalled = System.DateTime.Now.ToString("MM/dd/yyyy"),
                TimeInstalled = System.DateTime.Now.ToString("HH:mm"),
                AddedTimestampUtc = DateTime.UtcNow,
                PlatformUsername = Credentials.ProfileName,
                PlatformCountry = Credentials.CountryCode,
                PlatformFlag = Credentials.CountryFlagUrl,
                PlatformMemberSince = Credentials.MemberSince,
                PlatformAvatar = Credentials.AvatarUrl,
                SteamAccountId = Credentials.UserId
            };
        }

        /// <summary>
        /// Builds a complete record in a fixed order: local install state and size, release date,
        /// store details, images already on disk with thumbnail and logo fallbacks, and finally
        /// SteamManager news and details, which update the record in place.
        /// </summary>
        private async Task<GameData> CreateGameDataFromSteamApi(JsonElement game, int appId, string name)
        {
            // Get playtime from game object
            double playtimeMinutes = 0;
            if (game.TryGetProperty("playtime_forever", out var playtimeElement))
            {
                // The value is the rounded whole number written by BuildGameArraysFromOwned, read
                // back as a double.
                playtimeMinutes = playtimeElement.GetDouble();
            }
            
            // Check if game is installed
            bool isInstalled = CheckIfGameInstalledByAppId(appId);
            string status = isInstalled ? "INSTALLED" : "NOT INSTALLED";
            
            // Get install path
            string path = isInstalled ? await GetGameInstallPathByAppId(appId) : "N/A";
            
            string sizeInGB = "N/A";
            // Size falls back from the manifest's SizeOnDisk to a recursive folder walk;
            // uninstalled games keep "N/A".
            if (isInstalled)
            {
                // Try to get size from ACF file if available
                sizeInGB = GetSizeFromAcf(appId, path);
                if (sizeInGB == "N/A")
                {
                    // As a last resort, try to calculate folder size
                    sizeInGB = GetFolderSize(path);
                }
            }

            // Release date through the fallback service
            var (fallbackReleaseDate, fallbackReleaseYear) = await ReleaseDateFallbackService.FetchReleaseDateWithFallbackAsync(name, appId.ToString(), "");
            // Both an empty value and the literal "N/A" from the fallback service end up as "N/A".
            string releaseDate = !string.IsNullOrEmpty(fallbackReleaseDate) && fallbackReleaseDate != "N/A" ? fallbackReleaseDate : "N/A";
            string releaseYear = !string.IsNullOrEmpty(fallbackReleaseYear) ? fallbackReleaseYear : "";

            // Get enhanced data from Steam API (minimal, non-blocking)
            string description = "No description available.";
            string gameGenre = "N/A";
            string developer = "N/A";
            string publisher = "N/A";
            string metacriticScore = "N/A";
            string metacriticUrl = "";
            string controllerSupport = "";
            string gameMode = "N/A";
            bool playsTogether = false;
            string gameModes = "";
            string steamCloudSupport = "NO";
            string vacSupportedStatus = "NOT SUPPORTED";
            int totalAchievements = 0;
            string steamContentType = "";

            // Any exception inside this block stops parsing at that point: fields assigned before
            // the failure keep their store values and the rest keep their defaults.
            try
            {
                // Get app details from Steam Store API (public, no key required)
                var appDetailsUrl = $"http://store.steampowered.com/api/appdetails?appids={appId}&l=english&cc=us";
                // A 100 ms pause before each details request spaces out the store calls across
                // consecutive games.
                await Task.Delay(100); // Rate limiting
                var detailsResponse = await _httpClient.GetAsync(appDetailsUrl);
                
                if (detailsResponse.IsSuccessStatusCode)
                {
                    var detailsJson = await detailsResponse.Content.ReadAsStringAsync();
                    var detailsDoc = JsonDocument.Parse(detailsJson);
                    
                    // The reply is keyed by the AppId as a string; an entry with success false or
                    // without that key leaves every default in place.
                    if (detailsDoc.RootElement.TryGetProperty(appId.ToString(), out var appElement))
                    {
                        if (appElement.TryGetProperty("success", out var successElement) && successElement.GetBoolean())
                        {
                            var dataElement = appElement.GetProperty("data");

                            // Steam's own content type ("game", "dlc", "demo", "music"...).
                            if (dataElement.TryGetProperty("type", out var typeElement2) && typeElement2.ValueKind == JsonValueKind.String)
                                steamContentType = typeElement2.GetString() ?? "";

                            // Get short description
                            if (dataElement.TryGetProperty("short_description", out var descElement))
                            {
                                if (description == "No description available.")
                                    description = descElement.GetString() ?? "No description available.";
                            }
                            
                            // Get genres
                            if (dataElement.TryGetProperty("genres", out var genresElement))
                            {
                                var genres = new System.Collections.Generic.List<string>();
                                // Genre descriptions are joined with a comma and space, for
                                // example Action and RPG become "Action, RPG"; an empty array
                                // gives "N/A".
                                foreach (var genre in genresElement.EnumerateArray())
                                {
                                    if (genre.TryGetProperty("description", out var genreDesc))
                                    {
                                        genres.Add(genreDesc.GetString() ?? "");
                                    }
                                }
                                if (gameGenre == "N/A")
                                    gameGenre = genres.Count > 0 ? string.Join(", ", genres) : "N/A";
                            }

                            // Get developers
                            if (dataElement.TryGetProperty("developers", out var developersElement))
                            {
                                var developers = new System.Collections.Generic.List<string>();
                                foreach (var dev in developersElement.EnumerateArray())
                                {
                                    if (dev.ValueKind == JsonValueKind.String)
                                    {
                                        var devString = dev.GetString();
                                        if (!string.IsNullOrEmpty(devString))
                                        {
                                            developers.Add(devString);
                                        }
                                    }
                                }
                                // Non-string and empty entries are dropped; if none remain the
                                // developer stays "N/A". Publishers below follow the same rule.
                                developer = developers.Count > 0 ? string.Join(", ", developers) : "N/A";
                            }

                            // Get publishers
                            if (dataElement.TryGetProperty("publishers", out var publishersElement))
                            {
                                var publishers = new System.Collections.Generic.List<string>();
                                foreach (var pub in publishersElement.EnumerateArray())
                                {
                                    if (pub.ValueKind == JsonValueKind.String)
                                    {
                                        var pubString = pub.GetString();
                                        if (!string.IsNullOrEmpty(pubString))
                                        {
                                            publishers.Add(pubString);
                                        }
                                    }
                                }
                                publisher = publishers.Count > 0 ? string.Join(", ", publishers) : "N/A";
                            }

                            // Get Metacritic score
                            if (dataElement.TryGetProperty("metacritic", out var metacriticElement))
                            {
                                // Check if Steam Store API provides Metacritic data
                                if (metacriticElement.TryGetProperty("score", out var scoreElement))
                                {
                                    // The score is stored as text so it fits the same field as the
                                    // "N/A" default and the IGDB result.
                                    metacriticScore = scoreElement.GetInt32().ToString();
                                }
                                if (metacriticElement.TryGetProperty("url", out var urlElement))
                                {
                                    metacriticUrl = urlElement.GetString() ?? "";
                                }
                            }
                            else
                            {
                                // Fallback to IGDB API if Steam Store API doesn't have Metacritic data
                                try
                                {
                                    // IGDB is asked, by game name, only when the store reply has
                                    // no metacritic object at all; an empty or failed answer keeps
                                    // "N/A".
                                    var gameImageManager = new GameImageManager();
                                    var igdbScore = await gameImageManager.FetchIgdbMetacriticScoreAsync(name);
                                    if (!string.IsNullOrEmpty(igdbScore))
                                    {
                                        metacriticScore = igdbScore;
                                    }
                                }
                                catch
                                {
                                    // Silently fail on IGDB API errors - not critical for game addition
                                }
                            }

                            // Get controller support
                            if (dataElement.TryGetProperty("controller_support", out var controllerSupportElement))
                            {
                                // Only "full" and "partial" are mapped; any other value leaves the
                                // support text empty.
                                if (controllerSupportElement.ValueKind == JsonValueKind.String)
                                {
                                    var supportValue = controllerSupportElement.GetString();
                                    if (supportValue == "full")
                                        controllerSupport = "FULL";
                                    else if (supportValue == "partial")
                                        controllerSupport = "PARTIAL";
                                }
                            }

                            // Get categories for VAC and multiplayer info
                            if (dataElement.TryGetProperty("categories", out var categoriesElement))
                            {
                                bool hasVAC = false;
                                bool hasSteamCloud = false;
                                // Collects every category so mode detection and classification
                                // stay in one place instead of being spread through this loop.
                                var _facts = new GameModeFacts();

                                foreach (var category in categoriesElement.EnumerateArray())
                                {
                                    if (category.TryGetProperty("id", out var categoryIdElement))
                                    {
                                        int categoryId = categoryIdElement.GetInt32();

                                        if (categoryId == 8) hasVAC = true; // VAC Enabled
                                        if (categoryId == 23) hasSteamCloud = true; // Steam Cloud

                                        // Mode capture + classification live only in GameModeFacts.
                                        var catDesc = category.TryGetProperty("description", out var catDescEl) ? catDescEl.GetString() : null;
                                        _facts.ReadSteamCategory(categoryId, catDesc);
                                    }
                                }

                                // Mode fields are overwritten only when at least one category
                                // produced a fact; otherwise the mode stays "N/A" and the detail
                                // tokens stay empty.
                                if (!_facts.IsEmpty) { gameMode = _facts.ToDisplayToken(); gameModes = _facts.ToDetailTokens(); playsTogether = _facts.PlaysTogether; }

                                // Without a categories array both flags keep their defaults; with
                                // one, each is set from whether its category id appeared.
                                vacSupportedStatus = hasVAC ? "ENABLED" : "NOT SUPPORTED";
                                steamCloudSupport = hasSteamCloud ? "YES" : "NO";
                            }

                            // Get achievements (properly detects 0 achievements)
                            if (dataElement.TryGetProperty("achievements", out var achievementsElement) &&
                                achievementsElement.TryGetProperty("total", out var achievementsTotalElement) &&
                                achievementsTotalElement.ValueKind == JsonValueKind.Number)
                            {
                                // Only a numeric total is read, so an explicit 0 is kept while a
                                // missing or non-numeric value leaves the default 0.
                                totalAchievements = achievementsTotalElement.GetInt32();
                            }
                        }
                    }
                }
            }
            catch
            {
                // Silently fail - enhanced data is not critical
            }

            // Set image paths and cover-image thumbnailing
            var safeGameName = string.Join("_", name.Split(Path.GetInvalidFileNameChars())).Trim();
            // Invalid file-name characters in the title are replaced with underscores before the
            // folder is built, for example "A:B" becomes the folder "A_B".
            var imageFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "img", safeGameName);
            // Returns the first existing file in the order of the extensions passed, so a .png
            // wins over a .jpg of the same base name; null if none exist.
            string? LocalImage(string baseName, params string[] extensions)
            {
                foreach (var ext in extensions)
                {
                    var candidate = Path.Combine(imageFolder, baseName + ext);
                    if (File.Exists(candidate)) return candidate;
                }
                return null;
            }
            string extPng = ".png", extJpg = ".jpg", extWebp = ".webp";
            string? coverImagePath = LocalImage("portrait", extPng, extJpg, extWebp);
            string? headerImagePath = LocalImage("wide", extPng, extJpg, extWebp);
            // The hero background saved by GameImageFetcher as background.png/.jpg/.webp.
            string? backgroundImagePath = LocalImage("background", extPng, extJpg, extWebp);
            string? logoImagePath = LocalImage("logo", extPng, extJpg, extWebp);

            // Row thumbnail: derive a card-friendly image from the best available source. Cover
            // (portrait) wins when present; otherwise fall back through background, header, and
            // finally the logo.
            string? rowThumbnailPath = null;
            // Thumbnail source priority is cover, then background, then header, then logo, each
            // taken only if the file still exists.
            string? thumbnailSource = coverImagePath;
            if (string.IsNullOrEmpty(thumbnailSource) || !File.Exists(thumbnailSource)) thumbnailSource = backgroundImagePath;
            if (string.IsNullOrEmpty(thumbnailSource) || !File.Exists(thumbnailSource)) thumbnailSource = headerImagePath;
            if (string.IsNullOrEmpty(thumbnailSource) || !File.Exists(thumbnailSource)) thumbnailSource = logoImagePath;
            if (!string.IsNullOrEmpty(thumbnailSource) && File.Exists(thumbnailSource))
            {
                // A failed thumbnail leaves RowThumbnailPath null without affecting the rest of
                // the record.
                try { rowThumbnailPath = EvmeRen.Services.Platform.ImageStorageService.GenerateAndSaveRowThumbnail(thumbnailSource, name); }
                catch { /* non-critical */ }
            }

            // Last-resort fallback: if the game still has no logo, generate one from the background.
            if (logoImagePath == null && backgroundImagePath != null)
            {
                // A logo is generated only when no logo file exists and a background does; a
                // failure keeps the logo null.
                try { logoImagePath = GenerateFallbackLogo(backgroundImagePath, name, imageFolder); }
                catch { /* non-critical */ }
            }

            // The header falls back to the packaged wide placeholder, so HeaderImagePath is never
            // empty, while cover, background and logo can stay null.
            if (string.IsNullOrEmpty(headerImagePath))
                headerImagePath = "pack://application:,,,/img/placeholder_wide.png";

            // Each build asks the main window for a new ID, so a retried game gets a fresh ID
            // rather than the one from the failed attempt.
            var gameData = new GameData
            {
                ID = _mainWindow.GenerateGameId(),
                Name = name,
                AppId = appId.ToString(),
                StoreContentType = steamContentType,
                Platform = "Steam",
                IsSteamGame = true,
                TotalAchievements = totalAchievements,
                CoverImagePath = coverImagePath,
                RowThumbnailPath = rowThumbnailPath,
                HeaderImagePath = headerImagePath,
                CustomBackgroundImagePath = backgroundImagePath,
                BackgroundImagePath = backgroundImagePath,
                LogoImagePath = logoImagePath,
                LongDescription = description,
                Description = description,
                Genre = gameGenre,
                ReleaseDate = Helpers.UtilityHelpers.NormalizeDateFormat(releaseDate),
                ReleaseYear = Helpers.UtilityHelpers.ExtractYearFromFormattedDate(Helpers.UtilityHelpers.NormalizeDateFormat(releaseDate)),
                Developer = developer,
                Publisher = publisher,
                MetacriticScore = metacriticScore,
                MetacriticUrl = metacriticUrl,
                ControllerSupport = controllerSupport,
                GameMode = gameMode,
                GameModes = gameModes,
                SupportsPlayingTogether = playsTogether,
                SteamCloudSupport = steamCloudSupport,
                VacSupportedStatus = vacSupportedStatus,
                Status = status,
                Path = path,
                SizeInGB = sizeInGB,
                DateInstalled = System.DateTime.Now.ToString("MM/dd/yyyy"),
                AddedTimestampUtc = DateTime.UtcNow,
                TimeInstalled = System.DateTime.Now.ToString("HH:mm"),
                Action = isInstalled ? "PLAY" : "INSTALL",
                PlaytimeMinutes = playtimeMinutes,
                PlatformUsername = Credentials.ProfileName,
                PlatformCountry = Credentials.CountryCode,
                PlatformFlag = Credentials.CountryFlagUrl,
                PlatformMemberSince = Credentials.MemberSince,
                PlatformAvatar = Credentials.AvatarUrl,
                SteamAccountId = Credentials.UserId
            };

            // Fetch news and details synchronously for complete NEW ADDED card
            await _steamManager.FetchSteamGameNewsAsync(appId, gameData);
            
            // Then fetch remaining details and update the NEW card JSON
            await _steamManager.FetchSteamGameDetailsAsync(appId, gameData);
            
            // The SteamManager calls above sit outside any try, so their exceptions reach
            // GetNextGameAsync, which retries the build or falls back to a minimal row.
            return gameData;
        }

        /// <summary>
        /// Reads only the shared map, so the result depends on PopulateSteamAppIdToFolderMap having
        /// run; any error counts as not installed.
        /// </summary>
        private bool CheckIfGameInstalledByAppId(int appId)
        {
            try
            {
                return _mainWindow.SteamAppIdToFolderMap.ContainsKey(appId);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Looks for steamapps/common/&lt;installdir&gt; under each live library root in the order
        /// the locator returns them; the first existing folder wins, and "N/A" is returned
        /// otherwise.
        /// </summary>
        private async Task<string> GetGameInstallPathByAppId(int appId)
        {
            try
            {
                if (_mainWindow.SteamAppIdToFolderMap.TryGetValue(appId, out string? folderName))
                {
                    // Roots are enumerated on every call, so a library added or removed since the
                    // map was built is seen here.
                    var steamDirectories = SteamLibraryLocator.GetLibraryRoots(); // live-verified libraries only
                    
                    foreach (var directory in steamDirectories)
                    {
                        string steamappsPath = Path.Combine(directory, "steamapps", "common");
                        if (Directory.Exists(steamappsPath))
                        {
                            string gamePath = Path.Combine(steamappsPath, folderName);
                            if (Directory.Exists(gamePath))
                            {
                                return gamePath;
                            }
                        }
                    }
                }
            }
            catch
            {
                // Silently fail
            }
            return "N/A";
        }

        /// <summary>
        /// Rebuilds the shared AppId-to-folder map from each library's appmanifest files and saves
        /// newly found library roots to settings.
        /// </summary>
        private async Task PopulateSteamAppIdToFolderMap()
        {
            try
            {
                // Steam's own manifests name the actual install folder for each owned appid, and
                // GetGameInstallPathByAppId resolves AppId -> folder -> library root through this dictionary.
                var steamDirectories = new List<string>(SteamLibraryLocator.GetLibraryRoots());
                try
                {
                    // Roots already saved are compared without regard to case; a settings failure
                    // does not stop the map from being built.
                    var saved = new System.Collections.Generic.HashSet<string>(SettingsService.LoadAllSteamLibrariesFromSettings(), StringComparer.OrdinalIgnoreCase);
                    foreach (var dir in steamDirectories)
                        if (!saved.Contains(dir))
                            SettingsService.SaveSteamLibraryToSettings(dir);
                }
                catch { /* non-critical */ }

                // Cleared before refilling, so ids whose manifests have since disappeared are not
                // kept.
                _mainWindow.SteamAppIdToFolderMap.Clear();
                foreach (var directory in steamDirectories)
                {
                    try
                    {
                        string steamappsPath = Path.Combine(directory, "steamapps");
                        if (!Directory.Exists(steamappsPath))
                        {
                            continue;
                        }

                        // Only files matching appmanifest_*.acf directly under steamapps are read;
                        // an unreadable library or file is skipped and the scan moves on.
                        string[] manifestFiles = Directory.GetFiles(steamappsPath, "appmanifest_*.acf");
                        foreach (var manifestFile in manifestFiles)
                        {
                            try
                            {
                                var manifestData = SteamHelper.ParseAcfManifest(manifestFile);
                                // A manifest counts only if it has both keys and an appid that
                                // parses as an integer.
                                if (manifestData.ContainsKey("appid") && manifestData.ContainsKey("installdir"))
                                {
                                    if (int.TryParse(manifestData["appid"], out int appid))
                                    {
                                        // On a duplicate AppId the first library scanned keeps its
                                        // folder, so a copy in a later library does not replace
                                        // it.
                                        if (!_mainWindow.SteamAppIdToFolderMap.ContainsKey(appid))
                                            _mainWindow.SteamAppIdToFolderMap[appid] = manifestData["installdir"];
                                    }
                                }
                            }
                            catch
                            {
                                // Silently fail on individual files
                            }
                        }
                    }
                    catch
                    {
                        // Silently fail on directory access errors
                    }
                }
            }
            catch
            {
                // Silently fail
            }
        }

        /// <summary>
        /// Reads real install size from the appmanifest ACF file's SizeOnDisk field.
        /// </summary>
        private string GetSizeFromAcf(int appId, string installPath)
        {
            try
            {
                if (string.IsNullOrEmpty(installPath) || installPath == "N/A") return "N/A";
                // Expects an install path of the form <root>/steamapps/common/<folder>, so two
                // parent steps reach the steamapps folder that holds the manifest.
                var commonDir = Directory.GetParent(installPath);
                var steamappsDir = commonDir?.Parent;
                if (steamappsDir == null) return "N/A";
                string acfPath = Path.Combine(steamappsDir.FullName, $"appmanifest_{appId}.acf");
                if (!File.Exists(acfPath)) return "N/A";
                foreach (var line in File.ReadLines(acfPath))
                {
                    var m = System.Text.RegularExpressions.Regex.Match(line, @"""SizeOnDisk""\s*""(\d+)""");
                    // Missing or zero SizeOnDisk returns "N/A", which makes the caller walk the
                    // folder. Example: 5368709120 bytes becomes "5.00 GB".
                    if (m.Success && long.TryParse(m.Groups[1].Value, out long bytes) && bytes > 0)
                        return $"{bytes / 1_073_741_824.0:F2} GB";
                }
            }
            catch { }
            return "N/A";
        }

        /// <summary>
        /// Sums every file under the folder recursively; a missing folder or any access error gives
        /// "N/A".
        /// </summary>
        private string GetFolderSize(string folderPath)
        {
            try
            {
                if (!Directory.Exists(folderPath))
                    return "N/A";



                var dirInfo = new DirectoryInfo(folderPath);
                var totalSize = dirInfo.EnumerateFiles("*", SearchOption.AllDirectories).Sum(fi => fi.Length);
                // Bytes are divided by 1024 cubed, for example 1610612736 bytes becomes "1.50 GB".
                var gb = totalSize / (1024.0 * 1024 * 1024);
                return $"{gb:F2} GB";
            }
            catch
            {
                return "N/A";
            }
        }

        /// <summary>
        /// Delegates to FallbackLogoGenerator with the same image folder the lookups use; the
        /// result may be null.
        /// </summary>
        private string? GenerateFallbackLogo(string backgroundPath, string gameName, string imgFolder)
            => EvmeRen.Helpers.Imaging.FallbackLogoGenerator.Generate(backgroundPath, gameName, imgFolder);
    }
}
