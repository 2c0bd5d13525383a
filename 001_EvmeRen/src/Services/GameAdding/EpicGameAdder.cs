/*
 * Imports an Epic Games account's owned library into the main window's game list.
 * AddEpicGamesToLibrary pages through the Epic library service and then adds titles in two passes:
 * first those found in the local Epic installation map, then every other owned title. Each item
 * goes to ProcessAndAddGameAsync, which downloads art, merges descriptions and metadata from Epic,
 * Steam and IGDB, builds a GameData record, checks it against the library duplicate index and
 * queues it onto the UI thread. Both passes share the counters, the set of added app names and a
 * saved resume state, so an interrupted run can continue where it stopped. The one HttpClient's
 * default headers are cleared before each request and get an Authorization header only for Epic
 * endpoints.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using EvmeRen.Views.Windows;
using System.Windows.Threading;
using System.IO;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using System.Windows.Media.Imaging;

namespace EvmeRen.Services.GameAdding
{
    // Add games to library
    public class EpicGameAdder
    {
        /// <summary>
        /// Window whose Dispatcher carries every ViewModel and control update. It also supplies
        /// game IDs, saving and the dedup-aware add used by ProcessAndAddGameAsync.
        /// </summary>
        private readonly MainWindow _mainWindow;

        /// <summary>
        /// IGDB credentials are read from the key store on each access. Only
        /// FetchBestDescriptionAsync uses them, for the client-credentials token request and the
        /// Client-ID header.
        /// </summary>
        private static string TwitchClientId => Helpers.ApiKeyStore.IgdbClientId;
        private static string TwitchClientSecret => Helpers.ApiKeyStore.IgdbClientSecret;

        /// <summary>
        /// One client serves every request this instance makes. DefaultRequestHeaders is shared, so
        /// each request path clears it first and re-adds Authorization only for Epic calls.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Library endpoint with metadata and a Windows platform filter. The paging loop appends a
        /// cursor parameter for every page after the first.
        /// </summary>
        private const string LibraryItemsUrl = "https://library-service.live.use1a.on.epicgames.com/library/api/public/items?includeMetadata=true&platform=Windows";
        /// <summary>
        /// Catalog base that ends in "namespace/". FetchCatalogMetadataAsync appends the item's
        /// namespace and a bulk query for a single catalog item id.
        /// </summary>
        private const string CatalogUrl = "https://catalog-public-service-prod06.ol.epicgames.com/catalog/api/shared/namespace/";
        /// <summary>
        /// Running totals. _gamesAdded, _duplicateCount and the installed and not-installed counts
        /// are restored from resume state; _gamesSkipped restarts at zero every session.
        /// </summary>
        private int _gamesAdded;
        private int _gamesSkipped;
        private int _duplicateCount;
        private int _gamesInstalled = 0;
        private int _gamesNotInstalled = 0;
        /// <summary>
        /// Persisted progress for this platform. It is saved after every added game, so an
        /// interruption leaves AddedGameIds and the counts on disk for the next call.
        /// </summary>
        private PlatformResumeState? _epicResumeState;
        /// <summary>
        /// True when the loaded state was still marked in progress. It decides whether earlier
        /// games are collected for the results window and whether the placeholder shows a count at
        /// once.
        /// </summary>
        private bool _isResumeMode = false;

        private void LogToFile(string message) { } // DEBUG LOGGING DISABLED

        /// <summary>
        /// Epic app names already added in this or an earlier session. AddEpicGamesToLibrary
        /// reassigns it with a case-insensitive comparer in both branches, and both passes and
        /// ProcessAndAddGameAsync consult it so a resumed run does not add a game twice.
        /// </summary>
        private HashSet<string> _alreadyAddedIds = new HashSet<string>();

        /// <summary>
        /// Titles claimed in this run, compared case-insensitively, so owned entries titled "Game"
        /// and "GAME" yield one library entry. A title is claimed before ProcessAndAddGameAsync
        /// runs, so it still blocks later entries with that title if the add fails.
        /// </summary>
        private HashSet<string> _processedTitles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Records shown in the results window. It holds games found again from a resumed session
        /// plus each game the UI thread actually accepted through TryAddGameDeduped.
        /// </summary>
        private List<GameData> _addedGamesList = new List<GameData>();
        
        // Library-ownership index — the canonical duplicate signal. See LibraryDuplicateIndex.
        private LibraryDuplicateIndex? _dupIndex;
        /// <summary>
        /// Maps appName to (install folder, display name) for installed Epic games and is built
        /// once in the constructor. It drives the first pass and sets each record's installed
        /// status and path, so installs made after construction are not seen by this instance.
        /// </summary>
        private Dictionary<string, (string installLocation, string displayName)> _epicInstallationMap = new Dictionary<string, (string, string)>();
        // Epic playtime keyed by appName, loaded once per add batch. Empty if the
        // fetch failed — games then import without playtime.
        private IReadOnlyDictionary<string, int> _playtimeByArtifact =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public EpicGameAdder(MainWindow mainWindow)
        {
            _mainWindow = mainWindow;
            _httpClient = new HttpClient();
            // The local install data is read once here. CheckIfEpicGameInstalled and
            // GetEpicGameInstallPath only consult this snapshot.
            _epicInstallationMap = Helpers.EpicHelper.BuildEpicInstallationMap();
        }

        /// <summary>
        /// Runs a full import for one account. The bearer token is used for the library, catalog
        /// and playtime calls, and the account id only for playtime. Any exception escaping the
        /// steps below reaches the outer catch, which resets the adding flag and shows an error but
        /// leaves the saved state marked in progress, so the next call resumes.
        /// </summary>
        public async Task AddEpicGamesToLibrary(string? accessToken, string? accountId)
        {
            try
            {
                LogToFile("=== STARTING EPIC GAME ADDITION ===");
                LogToFile("Access token: " + (string.IsNullOrEmpty(accessToken) ? "(none)" : "(present)"));
                LogToFile("Account ID: " + accountId);

                // Load resume state
                _epicResumeState = GameAddingResumeService.LoadState(ResumePlatform.Epic);
                // A saved state counts as resumable only while IsInProgress is true. A completed
                // run saves IsInProgress as false at the end of this method, and the next call
                // treats that as stale and clears it.
                var isResumeMode = _epicResumeState != null && _epicResumeState.IsInProgress;
                _isResumeMode = isResumeMode;
                
                LogToFile($"Resume mode: {isResumeMode}");
                
                // Check if state is stale
                if (_epicResumeState != null && !isResumeMode)
                {
                    LogToFile("Clearing stale resume state");
                    // State is stale, clear it
                    GameAddingResumeService.ClearState(ResumePlatform.Epic);
                    _epicResumeState = null;
                }
                
                if (isResumeMode)
                {
                    LogToFile($"Resuming from previous session - Already added: {_epicResumeState!.AddedCount} games");
                    // Resume from previous session
                    _alreadyAddedIds = new HashSet<string>(_epicResumeState.AddedGameIds, StringComparer.OrdinalIgnoreCase);
                    // Counts carry over so the UI shows a running total. For example, 40 games
                    // from the earlier session plus 3 now displays "ADDED 43 GAMES".
                    _gamesAdded = _epicResumeState.AddedCount;
                    _gamesSkipped = 0; // Start fresh for this session
                    _duplicateCount = _epicResumeState.DuplicateCount;
                    _gamesInstalled = _epicResumeState.InstalledCount;
                    _gamesNotInstalled = _epicResumeState.NotInstalledCount;
                }
                else
                {
                    LogToFile("Starting fresh session");
                    // Start fresh session
                    _gamesAdded = 0;
                    _gamesSkipped = 0;
                    _duplicateCount = 0;
                    _gamesInstalled = 0;
                    _gamesNotInstalled = 0;
                    _alreadyAddedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    
                    // Create initial resume state
                    _epicResumeState = new PlatformResumeState
                    {
                        Platform = ResumePlatform.Epic,
                        IsInProgress = true,
                        TotalGames = 0,
                        AddedCount = 0,
                        InstalledCount = 0,
                        NotInstalledCount = 0,
                        DuplicateCount = 0,
                        AddedGameIds = new List<string>(),
                        RemainingGameIds = new List<string>(),
                        StartedAt = DateTime.UtcNow,
                        LastUpdatedAt = DateTime.UtcNow,
                        AccessToken = accessToken,
                        AccountId = accountId
                    };
                    // Saved at once, so an interruption during the library fetch still leaves an
                    // in-progress state on disk. The token and account id are stored with it.
                    GameAddingResumeService.SaveState(_epicResumeState);
                }

                // Load already added games BEFORE updating UI
                if (_isResumeMode && _epicResumeState != null && _epicResumeState.AddedGameIds.Count > 0)
                {
                    // The ViewModel's game list belongs to the UI thread, so it is read inside a
                    // synchronous Invoke. Games whose AppId matches an earlier added app name go
                    // into _addedGamesList, so the results window covers the whole import and not
                    // just this session.
                    var previousIds = new HashSet<string>(_epicResumeState.AddedGameIds, StringComparer.OrdinalIgnoreCase);
                    
                    _mainWindow.Dispatcher.Invoke(() =>
                    {
                        foreach (var g in _mainWindow.ViewModel.Games)
                        {
                            if (previousIds.Contains(g.AppId))
                                _addedGamesList.Add(g);
                        }
                    });
                }

                // Update UI
                _mainWindow.Dispatcher.Invoke(() =>
                {
                    // The flag is set before UpdateSearchBoxStateBasedOnAddingGames runs here.
                    // That method runs again at the end, after the flag is back to false.
                    _mainWindow.ViewModel.IsAddingGames = true;
                    _mainWindow.UpdateSearchBoxStateBasedOnAddingGames();
                    _mainWindow.ViewModel.GamesAddedCount = _gamesAdded;
                    _mainWindow.ViewModel.StatusLabelText = LocalizationManager.Tr("ADDING EPIC GAMES LIBRARY...");
                    if (_mainWindow.SplitDetailSearchEqualizer != null) _mainWindow.SplitDetailSearchEqualizer.Visibility = Visibility.Visible;

                    // Only a resumed run with earlier adds shows a count straight away. A fresh
                    // run first shows one after its first successful add.
                    if (_isResumeMode && _gamesAdded > 0)
                    {
                        string placeholderText = _gamesAdded == 1
                            ? LocalizationManager.Tr("ADDED 1 GAME")
                            : string.Format(LocalizationManager.Tr("ADDED {0} GAMES"), _gamesAdded);
                        _mainWindow.ViewModel.SearchPlaceholderText = placeholderText;
                        if (_mainWindow.SplitDetailSearchPlaceholder != null)
                            _mainWindow.SplitDetailSearchPlaceholder.Text = placeholderText;
                    }
                });

                // Fetch all library items
                var allOwnedAppNames = new HashSet<string>();
                // Both collections are filled from the same records. ParseLibraryRecord returns
                // null exactly when appName is empty, so they see the same names. The list can
                // hold several records for one name, and later FirstOrDefault lookups take the
                // first of them.
                var allLibraryItems = new List<EpicLibraryItem>();
                string? cursor = null;
                bool hasMore = true;

                // Each response's responseMetadata.nextCursor feeds the next request. The loop
                // stops on a missing or empty cursor, a missing records array or a non-success
                // status, and keeps the pages already read.
                while (hasMore)
                {
                    string url = LibraryItemsUrl;
                    if (!string.IsNullOrEmpty(cursor))
                        url += $"&cursor={cursor}";

                    // Authorization is set again for every page, because image, Steam and IGDB
                    // requests clear the shared default headers.
                    _httpClient.DefaultRequestHeaders.Clear();
                    _httpClient.DefaultRequestHeaders.Add("Authorization", "bearer " + accessToken);


                    HttpResponseMessage response = await _httpClient.GetAsync(url);
                    if (!response.IsSuccessStatusCode)
                    {

                        break;
                    }

                    string responseContent = await response.Content.ReadAsStringAsync();

                    using (JsonDocument doc = JsonDocument.Parse(responseContent))
                    {
                        JsonElement root = doc.RootElement;

                        if (!root.TryGetProperty("records", out JsonElement recordsElement))
                        {

                            break;
                        }

                        foreach (JsonElement record in recordsElement.EnumerateArray())
                        {

                            if (record.TryGetProperty("appName", out JsonElement appNameEl))
                            {
                                string appName = appNameEl.GetString() ?? "";
                                if (!string.IsNullOrEmpty(appName))
                                {
                                    allOwnedAppNames.Add(appName);
                                }
                            }

                            var item = ParseLibraryRecord(record);
                            if (item != null && !string.IsNullOrEmpty(item.AppName))
                            {
                                allLibraryItems.Add(item);
                            }
                        }

                        // Check pagination
                        if (root.TryGetProperty("responseMetadata", out JsonElement metadataElement) &&
                            metadataElement.TryGetProperty("nextCursor", out JsonElement cursorElement))
                        {
                            cursor = cursorElement.GetString();
                            hasMore = !string.IsNullOrEmpty(cursor);
                        }
                        else
                        {
                            hasMore = false;
                        }
                    }
                }

                // One-time fetch of per-game playtime for this account
                await LoadEpicPlaytimeMapAsync(accountId!, accessToken!);

                // Batch achievement pre-check
                long preBatchGamesTotal = 0;
                // gamesAddedThisRun counts adds across both passes. Added to the lifetime total
                // stored by GameScoreService, it gives the milestone number checked after each
                // add.
                int gamesAddedThisRun = 0;
                // If GameScoreService is not registered, the base stays at 0 and milestones are
                // judged from this run alone.
                var _gsvcPre = App.Services.GetService<EvmeRen.Services.Career.GameScoreService>();
                if (_gsvcPre != null)
                {
                    var _gsDataPre = await _gsvcPre.LoadAsync();
                    preBatchGamesTotal = _gsDataPre?.TotalGamesAdded ?? 0;
                }

                // Index the library once for duplicate checks.
                _dupIndex = LibraryDuplicateIndex.Build(_mainWindow);

                // PHASE 1: Process installed games first
                foreach (var kvp in _epicInstallationMap)
                {
                    // The first pass walks the local installation map. It handles only installed
                    // games that the account also owns and that were not added earlier, in the
                    // map's enumeration order.
                    string appName = kvp.Key;
                    string installLocation = kvp.Value.installLocation;

                    if (allOwnedAppNames.Contains(appName) && !_alreadyAddedIds.Contains(appName))
                    {
                        // This is a linear search for each app name, so with n owned items each
                        // pass does O(n²) comparisons overall.
                        var item = allLibraryItems.FirstOrDefault(i => i.AppName == appName);
                        if (item != null)
                        {
                            // Fetch catalog metadata if needed
                            if (string.IsNullOrEmpty(item.Title) || item.Title == item.AppName)
                            {
                                // Catalog data is fetched only when the library record lacked a
                                // real title, meaning the title is empty or equal to the app name.
                                // The fetch may replace the title and set IsGame.
                                await FetchCatalogMetadataAsync(item, accessToken ?? "");
                            }

                            // An entry is skipped only when it has no game category and also no
                            // title. A titled entry without a game category still goes through.
                            if (!item.IsGame && string.IsNullOrEmpty(item.Title))
                            {
                                _gamesSkipped++;
                                continue;
                            }

                            string titleForDedup = !string.IsNullOrEmpty(item.Title) ? item.Title : item.AppName;
                            // HashSet.Add returns false for a title already seen in this run,
                            // ignoring case, so the second of two same-titled records is counted
                            // as skipped.
                            if (!string.IsNullOrEmpty(titleForDedup) && !_processedTitles.Add(titleForDedup))
                            {
                                _gamesSkipped++;
                                continue;
                            }

                            var preSet = new Dictionary<string, (bool hasInstallLocation, string installLocation)>();
                            // The install location from the map is passed along.
                            // ProcessAndAddGameAsync still decides installed status and path
                            // itself from _epicInstallationMap.
                            preSet[appName] = (true, installLocation);

                            bool gameAdded = await ProcessAndAddGameAsync(item, accessToken ?? "", preSet);

                            // A false result keeps the app name out of _alreadyAddedIds, so the
                            // second pass sees it again. There, the title claimed above normally
                            // makes it skip.
                            if (!gameAdded) continue;

                            _alreadyAddedIds.Add(appName);
                            _gamesAdded++;
                            // Counted as installed because this pass only sees names taken from
                            // the installation map.
                            _gamesInstalled++;
                            // Batch achievement check
                            gamesAddedThisRun++;
                            // Milestones fire only on exact equality. With 8 games already
                            // recorded and this being the run's second add, _mt is 10 and
                            // "ADD_10_GAMES" is triggered. Because _mt rises by one per add, each
                            // threshold between the starting and final totals is hit once.
                            long _mt = preBatchGamesTotal + gamesAddedThisRun;
                            string? _mid = _mt switch
                            {
                                1 => "ADD_1_GAME", 10 => "ADD_10_GAMES", 25 => "ADD_25_GAMES",
                                50 => "ADD_50_GAMES", 100 => "ADD_100_GAMES", 250 => "ADD_250_GAMES",
                                500 => "ADD_500_GAMES", 1000 => "ADD_1000_GAMES", _ => null
                            };
                            if (_mid != null) { var _me = App.Services.GetService<EvmeRen.Services.Career.AchievementEngine>(); if (_me != null) await _me.TriggerAchievementAsync(_mid); }
                            // State is saved after every installed add. RemainingGameIds is not
                            // touched in this pass because it is only computed after the pass
                            // ends.
                            _epicResumeState.AddedCount = _gamesAdded;
                            _epicResumeState.InstalledCount = _gamesInstalled;
                            _epicResumeState.AddedGameIds.Add(appName);
                            GameAddingResumeService.SaveState(_epicResumeState);
                            // BeginInvoke queues the update without waiting. The lambda reads
                            // _gamesAdded when it runs, so it may show a count higher than the one
                            // at queue time.
                            _mainWindow.Dispatcher.BeginInvoke(() =>
                            {
                                _mainWindow.ViewModel.GamesAddedCount = _gamesAdded;
                                string placeholderText = _gamesAdded == 1
                                    ? LocalizationManager.Tr("ADDED 1 GAME")
                                    : string.Format(LocalizationManager.Tr("ADDED {0} GAMES"), _gamesAdded);
                                _mainWindow.ViewModel.SearchPlaceholderText = placeholderText;
                                if (_mainWindow.SplitDetailSearchPlaceholder != null)
                                    _mainWindow.SplitDetailSearchPlaceholder.Text = placeholderText;
                            });
                        }
                    }
                }

                // PHASE 2: Process remaining owned games
                LogToFile("=== PHASE 2 STARTING - ADDING REMAINING OWNED GAMES ===");
                // The total counts every owned app name, including ones already added in this or
                // an earlier session, so TotalGamesToAdd matches the full library size.
                int totalOwnedGames = allOwnedAppNames.Count;
                LogToFile($"Total owned games from API: {totalOwnedGames}");
                
                // This holds every owned name not yet added. That includes installed games the
                // first pass skipped or failed to add.
                List<string> remainingAppNames = allOwnedAppNames
                    .Where(appName => !_alreadyAddedIds.Contains(appName))
                    .ToList();
                
                LogToFile($"Remaining games to add (excluding already added): {remainingAppNames.Count}");
                LogToFile($"Already added IDs count: {_alreadyAddedIds.Count}");
                
                _epicResumeState.TotalGames = totalOwnedGames;
                // RemainingGameIds becomes the same list object as remainingAppNames, so the
                // removals in the loop below change that list too.
                _epicResumeState.RemainingGameIds = remainingAppNames;
                _epicResumeState.DuplicateCount = _duplicateCount;
                GameAddingResumeService.SaveState(_epicResumeState);

                _mainWindow.Dispatcher.Invoke(() =>
                {
                    _mainWindow.ViewModel.TotalGamesToAdd = totalOwnedGames;
                    if (_mainWindow.SplitDetailSearchEqualizer != null) _mainWindow.SplitDetailSearchEqualizer.Visibility = Visibility.Visible;
                });

                int iterationCount = 0;
                
                LogToFile($"Starting Phase 2 loop with {remainingAppNames.Count} items");
                LogToFile($"remainingAppNames type: {remainingAppNames.GetType().Name}");
                LogToFile("About to start foreach loop...");
                
                // The loop iterates over this separate copy. Each successful add removes its name
                // from RemainingGameIds, which is the same list as remainingAppNames, and
                // enumerating that list while removing from it would throw
                // InvalidOperationException.
                var remainingAppNamesCopy = remainingAppNames.ToList();
                LogToFile($"Created copy of remainingAppNames with {remainingAppNamesCopy.Count} items");
                
                // Start batch mode for points gatekeeper
                var batchGatekeeper = App.Services.GetService<EvmeRen.Services.Career.PointsGatekeeperService>();
                // Batch mode opened here is closed by EndBatchMode after the second loop.
                batchGatekeeper?.StartBatchMode("EPIC GAMES ADDED TO LIBRARY");
                
                foreach (var appName in remainingAppNamesCopy)
                {
                    LogToFile($"foreach loop - got next item: {appName}");
                    
                    // The per-item try means an exception from one game counts it as skipped, and
                    // the loop moves on to the next name.
                    try
                    {
                        iterationCount++;
                        LogToFile($"--- PHASE 2 ITERATION {iterationCount} / {remainingAppNamesCopy.Count} ---");
                        LogToFile($"Processing appName: {appName}");
                        
                        var item = allLibraryItems.FirstOrDefault(i => i.AppName == appName);
                        if (item != null)
                        {
                            LogToFile($"  Item found in allLibraryItems - Title: {item.Title}, IsGame: {item.IsGame}");
                            
                            // Same catalog fetch, IsGame and title-dedup rules as the first pass.
                            if (string.IsNullOrEmpty(item.Title) || item.Title == item.AppName)
                            {
                                LogToFile("  Fetching catalog metadata because Title is empty or equals AppName");
                                await FetchCatalogMetadataAsync(item, accessToken ?? "");
                                LogToFile($"  After metadata fetch - Title: {item.Title}, IsGame: {item.IsGame}");
                            }

                            if (!item.IsGame && string.IsNullOrEmpty(item.Title))
                            {
                                LogToFile("  SKIPPED: Not a game and no title");
                                _gamesSkipped++;
                                continue;
                            }

                            string titleForDedup = !string.IsNullOrEmpty(item.Title) ? item.Title : item.AppName;
                            LogToFile($"  Title for dedup: {titleForDedup}");
                            LogToFile($"  _processedTitles before add: {_processedTitles.Count}");
                            if (!string.IsNullOrEmpty(titleForDedup) && !_processedTitles.Add(titleForDedup))
                            {
                                LogToFile("  SKIPPED: Duplicate title in _processedTitles");
                                _gamesSkipped++;
                                continue;
                            }
                            LogToFile($"  Title added to _processedTitles successfully");

                            LogToFile("  Calling ProcessAndAddGameAsync...");
                            bool gameAdded = await ProcessAndAddGameAsync(item, accessToken ?? "");
                            LogToFile($"  ProcessAndAddGameAsync returned: {gameAdded}");

                            if (!gameAdded)
                            {
                                LogToFile("  SKIPPED: ProcessAndAddGameAsync returned false");
                                continue;
                            }

                            _gamesAdded++;
                            // This pass counts each add as not installed. The record's own Status
                            // comes from ProcessAndAddGameAsync's lookup in the installation map.
                            _gamesNotInstalled++;
                            // Batch achievement check
                            gamesAddedThisRun++;
                            LogToFile($"  Game added successfully - Total added: {_gamesAdded}, Total not installed: {_gamesNotInstalled}");
                            long _mt = preBatchGamesTotal + gamesAddedThisRun;
                            string? _mid = _mt switch
                            {
                                1 => "ADD_1_GAME", 10 => "ADD_10_GAMES", 25 => "ADD_25_GAMES",
                                50 => "ADD_50_GAMES", 100 => "ADD_100_GAMES", 250 => "ADD_250_GAMES",
                                500 => "ADD_500_GAMES", 1000 => "ADD_1000_GAMES", _ => null
                            };
                            if (_mid != null) { var _me = App.Services.GetService<EvmeRen.Services.Career.AchievementEngine>(); if (_me != null) await _me.TriggerAchievementAsync(_mid); }
                            _epicResumeState.AddedCount = _gamesAdded;
                            _epicResumeState.NotInstalledCount = _gamesNotInstalled;
                            _epicResumeState.AddedGameIds.Add(appName);
                            // Removing the name means the saved RemainingGameIds lists only names
                            // that are not yet added when a later run resumes.
                            _epicResumeState.RemainingGameIds.Remove(appName);
                            GameAddingResumeService.SaveState(_epicResumeState);
                            LogToFile($"  Resume state saved");

                            _mainWindow.Dispatcher.BeginInvoke(() =>
                            {
                                _mainWindow.ViewModel.GamesAddedCount = _gamesAdded;
                                string placeholderText = _gamesAdded == 1
                                    ? LocalizationManager.Tr("ADDED 1 GAME")
                                    : string.Format(LocalizationManager.Tr("ADDED {0} GAMES"), _gamesAdded);
                                _mainWindow.ViewModel.SearchPlaceholderText = placeholderText;
                                if (_mainWindow.SplitDetailSearchPlaceholder != null)
                                    _mainWindow.SplitDetailSearchPlaceholder.Text = placeholderText;
                                if (_mainWindow.SplitDetailSearchEqualizer != null) _mainWindow.SplitDetailSearchEqualizer.Visibility = Visibility.Visible;
                            });
                            LogToFile($"  UI update dispatched");
                        }
                        else
                        {
                            LogToFile($"  WARNING: Item not found in allLibraryItems for appName: {appName}");
                        }
                        
                        LogToFile($"--- END ITERATION {iterationCount} ---");
                    }
                    catch (Exception ex)
                    {
                        LogToFile($"  EXCEPTION in iteration {iterationCount}: {ex.GetType().Name} - {ex.Message}");
                        LogToFile($"  Stack trace: {ex.StackTrace}");
                        _gamesSkipped++;
                    }
                    
                    LogToFile($"Loop continuing to next iteration, current count: {iterationCount}, total: {remainingAppNamesCopy.Count}");
                }
                
                LogToFile("=== PHASE 2 LOOP COMPLETED ===");
                LogToFile($"Final counts - Added: {_gamesAdded}, Skipped: {_gamesSkipped}, Installed: {_gamesInstalled}, Not installed: {_gamesNotInstalled}");
                
                // End batch mode and trigger achievement check
                if (batchGatekeeper != null)
                    await batchGatekeeper.EndBatchMode();

                // Check game addition achievements (1, 10, 25, 50, etc.) after batch completes
                var achievementEnginePostBatch = App.Services.GetService<EvmeRen.Services.Career.AchievementEngine>();
                var gsServicePostBatch = App.Services.GetService<EvmeRen.Services.Career.GameScoreService>();
                // Wrapped in 30s timeout.
                try
                {
                    if (achievementEnginePostBatch != null && gsServicePostBatch != null)
                    {
                        // The milestone check gets freshly loaded score data and a new CareerStats
                        // object.
                        var gsData = await gsServicePostBatch.LoadAsync();
                        var cs = new EvmeRen.ViewModels.CareerStats();
                        // WaitAsync with a 30-second token only stops waiting. It does not cancel
                        // the check itself, which may still finish later; a timeout lands in the
                        // catch below.
                        using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(30));
                        await achievementEnginePostBatch.CheckGameAdditionAchievements(gsData, cs).WaitAsync(cts.Token);
                    }
                }
                catch (Exception ex)
                {
                    LogToFile("Post-batch achievement check failed or timed out: " + ex.Message);
                }

                // Track adding platform connection (fire and forget)
                var activityTracker = App.Services.GetService<EvmeRen.Services.Career.ActivityTracker>();
                // Task.Run with a discarded task: tracking runs in the background, and its
                // exceptions are not observed here.
                if (activityTracker != null)
                    _ = Task.Run(async () => await activityTracker.Track(Models.ActivityType.PlatformConnected, "Epic", 0));

                // Fetch per-game playtime from Epic's playtime endpoint (fire and forget)
                try
                {
                    // TriggerAsync is not awaited. It receives callbacks that copy the games list
                    // on the UI thread, save games, and supply the account id and token. The
                    // surrounding catch only sees exceptions thrown before the call returns its
                    // task.
                    var epicPlaytimeSync = App.Services.GetService<EvmeRen.Services.Completion.EpicPlaytimeSyncService>();
                    if (epicPlaytimeSync != null)
                    {
                        epicPlaytimeSync.TriggerAsync(
                            () => _mainWindow.Dispatcher.Invoke<IReadOnlyList<GameData>>(() => new List<GameData>(_mainWindow.ViewModel.Games)),
                            () => _mainWindow.SaveGamesAsync(),
                            () => Task.FromResult((accountId ?? string.Empty, accessToken ?? string.Empty)),
                            8000, true
                        );
                    }
                }
                catch { /* Epic playtime fetch fire-and-forget — silent failure */ }

                // Trigger Epic Librarian achievement
                try
                {
                    var achievementEngine = App.Services.GetService<EvmeRen.Services.Career.AchievementEngine>();
                    if (achievementEngine != null)
                    {
                        // The wait for the library-complete achievement is limited to 15 seconds.
                        // A timeout is swallowed by the catch, and the import still completes.
                        using var librarianCts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15));
                        await achievementEngine.TriggerAchievementAsync("EPIC_LIBRARY_COMPLETE").WaitAsync(librarianCts.Token);
                    }
                }
                catch (Exception ex)
                {
                    LogToFile("Epic Librarian achievement trigger failed or timed out: " + ex.Message);
                }

                _mainWindow.Dispatcher.Invoke(() =>
                {
                    // The final UI reset runs on the UI thread. TotalGamesToAdd is replaced by
                    // added plus skipped: 120 added and 7 skipped shows 127 instead of the owned
                    // total set earlier.
                    _mainWindow.ViewModel.IsAddingGames = false;
                    _mainWindow.ViewModel.GamesAddedCount = _gamesAdded;
                    _mainWindow.ViewModel.TotalGamesToAdd = _gamesAdded + _gamesSkipped;
                    if (_mainWindow.SplitDetailSearchEqualizer != null) _mainWindow.SplitDetailSearchEqualizer.Visibility = Visibility.Hidden;
                    _mainWindow.ViewModel.SearchPlaceholderText = null;
                    _mainWindow.UpdateSearchBoxStateBasedOnAddingGames();
                });

                EvmeRen.Helpers.ForegroundPopupGuard.Present(_mainWindow, () =>
                {
                    // The results window gets the final counters and the accumulated
                    // _addedGamesList.
                    var resultsWindow = new EvmeRen.Views.Windows.EpicResultsWindow(
                        _gamesAdded,
                        _gamesInstalled,
                        _gamesNotInstalled,
                        _duplicateCount,
                        _addedGamesList
                    );
                    // An owner is set only when a main window exists and it is not the results
                    // window itself.
                    if (Application.Current.MainWindow != null && Application.Current.MainWindow != resultsWindow)
                    {
                        resultsWindow.Owner = Application.Current.MainWindow;
                    }
                    resultsWindow.ShowDialog();
                });

                // Clear resume state on successful completion
                if (_epicResumeState != null)
                {
                    // The state is saved with IsInProgress false rather than deleted. The next
                    // call loads it, sees it is not in progress and clears it as stale.
                    _epicResumeState.IsInProgress = false;
                    GameAddingResumeService.SaveState(_epicResumeState);
                }
            }
            catch (Exception ex)
            {
                // On failure the saved state keeps IsInProgress true, so the next call resumes
                // with the ids saved so far.
                _mainWindow.Dispatcher.Invoke(() =>
                {
                    _mainWindow.ViewModel.IsAddingGames = false;
                    _mainWindow.ShowNotificationText(string.Format(LocalizationManager.Tr("Error adding Epic Games: {0}"), Helpers.FriendlyError.For(ex)), false);
                    if (_mainWindow.SplitDetailSearchEqualizer != null) _mainWindow.SplitDetailSearchEqualizer.Visibility = Visibility.Hidden;
                });
            }
        }

        /// <summary>
        /// Builds an EpicLibraryItem from one library record and returns null when appName is
        /// missing or empty. Title falls back to the app name when catalogItem.title is JSON null.
        /// When catalogItem or its title is absent, Title keeps the EpicLibraryItem default.
        /// </summary>
        private EpicLibraryItem? ParseLibraryRecord(JsonElement record)
        {
            var item = new EpicLibraryItem();

            if (record.TryGetProperty("appName", out var appName))
                item.AppName = appName.GetString() ?? "";

            if (record.TryGetProperty("catalogItemId", out var catalogItemId))
                item.CatalogItemId = catalogItemId.GetString() ?? "";

            if (record.TryGetProperty("namespace", out var ns))
                item.Namespace = ns.GetString() ?? "";

            if (record.TryGetProperty("catalogItem", out var catalogItem))
            {
                if (catalogItem.TryGetProperty("title", out var title))
                    item.Title = title.GetString() ?? item.AppName;

                if (catalogItem.TryGetProperty("description", out var desc))
                    item.Description = desc.GetString() ?? "";

                if (catalogItem.TryGetProperty("longDescription", out var longDesc))
                    item.LongDescription = longDesc.GetString() ?? "";

                if (catalogItem.TryGetProperty("developer", out var developer))
                    item.Developer = developer.GetString() ?? "";

                if (catalogItem.TryGetProperty("publisher", out var publisher))
                    item.Publisher = publisher.GetString() ?? "";

                if (catalogItem.TryGetProperty("releaseDate", out var releaseDateElement))
                {
                    var releaseDateStr = releaseDateElement.GetString();
                    if (!string.IsNullOrEmpty(releaseDateStr) && DateTime.TryParse(releaseDateStr, out var dt))
                    {
                        // The date is reformatted to MM/dd/yyyy after a culture-dependent
                        // TryParse, so a value like 2020-03-15 becomes 03/15/2020. Unparseable
                        // values leave ReleaseDate unset.
                        item.ReleaseDate = dt.ToString("MM/dd/yyyy");
                    }
                }

                if (catalogItem.TryGetProperty("categories", out var categories))
                {
                    foreach (var cat in categories.EnumerateArray())
                    {
                        if (cat.TryGetProperty("path", out var path))
                        {
                            string p = path.GetString() ?? "";
                            // One matching category path is enough to mark the item a game.
                            // "applications" counts too, so software entries pass the later IsGame
                            // check.
                            if (p == "games" || p == "applications" || p == "games/edition/base")
                            {
                                item.IsGame = true;
                                break;
                            }
                        }
                    }
                }

                if (catalogItem.TryGetProperty("releaseInfo", out var releaseInfo))
                {
                    foreach (var release in releaseInfo.EnumerateArray())
                    {
                        if (release.TryGetProperty("platform", out var platforms))
                        {
                            foreach (var platform in platforms.EnumerateArray())
                            {
                                string p = platform.GetString() ?? "";
                                if (p == "Windows")
                                {
                                    // IsWindows is set once any release lists Windows. The inner
                                    // break and the check after it stop both loops at the first
                                    // hit.
                                    item.IsWindows = true;
                                    break;
                                }
                            }
                        }
                        if (item.IsWindows) break;
                    }
                }

                ParseKeyImages(catalogItem, item);
            }

            // An item without an app name is dropped here, so the library list only holds entries
            // that can be keyed.
            return string.IsNullOrEmpty(item.AppName) ? null : item;
        }

        /// <summary>
        /// Fills each image slot with the first URL of a matching type in array order and never
        /// overwrites a filled slot. The wide slot takes DieselGameBox, OfferImageWide or
        /// DieselStoreFrontWide, whichever comes first. If both tall types are absent,
        /// PortraitImageUrl stays empty and ProcessAndAddGameAsync falls back to ThumbnailUrl. When
        /// called again after a catalog fetch, slots filled from the library record are kept.
        /// </summary>
        private static void ParseKeyImages(JsonElement catalogItem, EpicLibraryItem item)
        {
            if (!catalogItem.TryGetProperty("keyImages", out var keyImages))
                return;

            foreach (var img in keyImages.EnumerateArray())
            {
                if (!img.TryGetProperty("type", out var type))
                    continue;

                string t = type.GetString() ?? "";

                if ((t == "DieselGameBoxTall" || t == "OfferImageTall") && string.IsNullOrEmpty(item.PortraitImageUrl))
                {
                    if (img.TryGetProperty("url", out var url))
                        item.PortraitImageUrl = url.GetString() ?? "";
                }
                else if ((t == "DieselGameBox" || t == "OfferImageWide") && string.IsNullOrEmpty(item.WideImageUrl))
                {
                    if (img.TryGetProperty("url", out var url))
                        item.WideImageUrl = url.GetString() ?? "";
                }
                else if (t == "DieselStoreFrontWide" && string.IsNullOrEmpty(item.WideImageUrl))
                {
                    if (img.TryGetProperty("url", out var url))
                        item.WideImageUrl = url.GetString() ?? "";
                }
                else if (t == "Thumbnail" && string.IsNullOrEmpty(item.ThumbnailUrl))
                {
                    if (img.TryGetProperty("url", out var url))
                        item.ThumbnailUrl = url.GetString() ?? "";
                }
                else if (t == "DieselGameBoxLogo" && string.IsNullOrEmpty(item.LogoImageUrl))
                {
                    if (img.TryGetProperty("url", out var url))
                        item.LogoImageUrl = url.GetString() ?? "";
                }
            }
        }

        /// <summary>
        /// Fills gaps from the catalog bulk endpoint and returns at once unless both namespace and
        /// catalog item id are present. Title and LongDescription are overwritten whenever present;
        /// description, developer, publisher and release date are set only if still empty. Network
        /// and parse errors leave the item as it stood when the error happened.
        /// </summary>
        private async Task FetchCatalogMetadataAsync(EpicLibraryItem item, string accessToken)
        {
            if (string.IsNullOrEmpty(item.Namespace) || string.IsNullOrEmpty(item.CatalogItemId))
                return;

            try
            {
                string catalogApiUrl = $"{CatalogUrl}{item.Namespace}/bulk/items?id={item.CatalogItemId}&country=US&locale=en-US&includeMainGameDetails=true";
                _httpClient.DefaultRequestHeaders.Clear();
                _httpClient.DefaultRequestHeaders.Add("Authorization", "bearer " + accessToken);

                HttpResponseMessage catResponse = await _httpClient.GetAsync(catalogApiUrl);
                if (!catResponse.IsSuccessStatusCode)
                    return;

                string catJson = await catResponse.Content.ReadAsStringAsync();
                using (JsonDocument catDoc = JsonDocument.Parse(catJson))
                {
                    // The bulk response is an object keyed by catalog item id, so the item is
                    // looked up under its own id.
                    if (!catDoc.RootElement.TryGetProperty(item.CatalogItemId, out JsonElement catItem))
                        return;

                    if (catItem.TryGetProperty("title", out var titleEl))
                        item.Title = titleEl.GetString() ?? item.AppName;

                    if (string.IsNullOrEmpty(item.Description) && catItem.TryGetProperty("description", out var descEl))
                        item.Description = descEl.GetString() ?? "";

                    if (catItem.TryGetProperty("longDescription", out var longDescEl))
                        item.LongDescription = longDescEl.GetString() ?? "";

                    if (string.IsNullOrEmpty(item.Developer) && catItem.TryGetProperty("developer", out var devEl))
                        item.Developer = devEl.GetString() ?? "";

                    if (string.IsNullOrEmpty(item.Publisher) && catItem.TryGetProperty("publisher", out var pubEl))
                        item.Publisher = pubEl.GetString() ?? "";

                    if (string.IsNullOrEmpty(item.ReleaseDate) && catItem.TryGetProperty("releaseDate", out var relDateEl))
                    {
                        string? relDateStr = relDateEl.GetString();
                        if (!string.IsNullOrEmpty(relDateStr) && DateTime.TryParse(relDateStr, out var relDate))
                            item.ReleaseDate = relDate.ToString("MM/dd/yyyy");
                    }

                    if (catItem.TryGetProperty("categories", out var catsEl))
                    {
                        foreach (var cat in catsEl.EnumerateArray())
                        {
                            if (cat.TryGetProperty("path", out var pEl))
                            {
                                string p = pEl.GetString() ?? "";
                                if (p == "games" || p == "applications" || p == "games/edition/base")
                                {
                                    item.IsGame = true;
                                    break;
                                }
                            }
                        }
                    }

                    ParseKeyImages(catItem, item);
                }
            }
            catch (Exception)
            {
                // Don't fail
            }
        }

        // Fills _playtimeByArtifact for this batch; only applied when the client reports Ok.
        private async Task LoadEpicPlaytimeMapAsync(string accountId, string accessToken)
        {
            try
            {
                // A result that is not Ok, or an exception, leaves _playtimeByArtifact as it was
                // before this call.
                var result = await new EvmeRen.Services.Platform.Epic.EpicPlaytimeClient()
                    .FetchAllMinutesAsync(accountId, accessToken);
                if (result.Ok) _playtimeByArtifact = result.MinutesByArtifact;
            }
            catch { /* Playtime simply isn't applied this batch. */ }
        }

        // Playtime for one library item, keyed by AppName. Returns 0 when unknown.
        private double LookupPlaytimeMinutes(string appName)
        {
            // Zero or negative minutes are treated like a missing entry. The int is widened to
            // double for GameData.PlaytimeMinutes.
            if (!string.IsNullOrEmpty(appName) &&
                _playtimeByArtifact.TryGetValue(appName, out int minutes) &&
                minutes > 0)
                return minutes;
            return 0;
        }

        /// <summary>
        /// Adds one library item and returns true once the record has passed the duplicate index
        /// and been saved. The only shared counter it changes is _gamesSkipped, which it raises for
        /// an empty title, an index duplicate or an exception, but not for an already-added id. The
        /// caller increments _gamesAdded afterwards. The UI-side add is queued with BeginInvoke, so
        /// a true result does not mean TryAddGameDeduped has run yet.
        /// </summary>
        private async Task<bool> ProcessAndAddGameAsync(EpicLibraryItem item, string accessToken, Dictionary<string, (bool hasInstallLocation, string installLocation)>? preSetGameData = null)
        {
            LogToFile($"    === ProcessAndAddGameAsync START ===");
            LogToFile($"    AppName: {item.AppName}");
            LogToFile($"    Title: {item.Title}");
            LogToFile($"    CatalogItemId: {item.CatalogItemId}");
            
            try
            {
                string gameTitle = !string.IsNullOrEmpty(item.Title) ? item.Title : item.AppName;
                LogToFile($"    gameTitle: {gameTitle}");
                
                if (string.IsNullOrEmpty(gameTitle))
                {
                    LogToFile($"    RETURN FALSE: gameTitle is empty");
                    _gamesSkipped++;
                    return false;
                }

                string epicGameId = !string.IsNullOrEmpty(item.AppName) ? item.AppName : item.CatalogItemId;
                LogToFile($"    epicGameId: {epicGameId}");
                LogToFile($"    _alreadyAddedIds contains epicGameId: {_alreadyAddedIds.Contains(epicGameId)}");
                
                if (_alreadyAddedIds.Contains(epicGameId))
                {
                    LogToFile($"    RETURN FALSE: Already added in previous session");
                    return false;
                }

                // Invalid file-name characters are replaced by underscores, so "Foo: Bar" splits
                // on ':' and joins as "Foo_ Bar". Titles that sanitize to the same string share
                // one image folder.
                string safeGameName = string.Join("_", gameTitle.Split(Path.GetInvalidFileNameChars())).Trim();
                LogToFile($"    safeGameName: {safeGameName}");
                // Images live under data/img next to the executable, with one folder per sanitized
                // title.
                string imageFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "img", safeGameName);
                LogToFile($"    imageFolder: {imageFolder}");
                Directory.CreateDirectory(imageFolder);
                LogToFile($"    imageFolder created");

                // The portrait is tried from the tall URL, then from the thumbnail, and the logo
                // must be PNG. Each failed or missing image leaves its flag false.
                bool hasPortrait = false, hasBackground = false, hasLogo = false;
                LogToFile($"    PortraitImageUrl: {item.PortraitImageUrl}");
                if (!string.IsNullOrEmpty(item.PortraitImageUrl))
                {
                    LogToFile($"    Downloading portrait image...");
                    hasPortrait = await TryDownloadImageAsync(item.PortraitImageUrl, imageFolder, "portrait", false);
                    LogToFile($"    hasPortrait after download: {hasPortrait}");
                }
                if (!hasPortrait && !string.IsNullOrEmpty(item.ThumbnailUrl))
                {
                    LogToFile($"    Portrait failed, trying thumbnail...");
                    hasPortrait = await TryDownloadImageAsync(item.ThumbnailUrl, imageFolder, "portrait", false);
                    LogToFile($"    hasPortrait after thumbnail: {hasPortrait}");
                }
                LogToFile($"    WideImageUrl: {item.WideImageUrl}");
                if (!string.IsNullOrEmpty(item.WideImageUrl))
                {
                    LogToFile($"    Downloading background image...");
                    hasBackground = await TryDownloadImageAsync(item.WideImageUrl, imageFolder, "background", false);
                    LogToFile($"    hasBackground after download: {hasBackground}");
                }
                LogToFile($"    LogoImageUrl: {item.LogoImageUrl}");
                if (!string.IsNullOrEmpty(item.LogoImageUrl))
                {
                    LogToFile($"    Downloading logo image...");
                    hasLogo = await TryDownloadImageAsync(item.LogoImageUrl, imageFolder, "logo", requirePng: true);
                    LogToFile($"    hasLogo after download: {hasLogo}");
                }
                
                LogToFile($"    Image status - hasPortrait: {hasPortrait}, hasBackground: {hasBackground}, hasLogo: {hasLogo}");
                
                // If any of the three images is still missing, GameImageFetcher.FetchAsync is
                // asked for art by title. The file search below picks up whatever is in the folder
                // afterwards.
                if (!hasPortrait || !hasBackground || !hasLogo)
                {
                    LogToFile($"    Missing images, calling GameImageFetcher.FetchAsync...");
                    await GameImageFetcher.FetchAsync(gameTitle);
                    LogToFile($"    GameImageFetcher.FetchAsync completed");
                }

                // FindImage checks .png, .jpg and .webp in that order and returns the first file
                // that exists. A portrait.png already in the folder therefore wins over a
                // portrait.jpg written now.
                string[] imgExts = { ".png", ".jpg", ".webp" };
                string? FindImage(string baseName)
                {
                    foreach (string ext in imgExts)
                    {
                        string candidate = Path.Combine(imageFolder, baseName + ext);
                        if (File.Exists(candidate)) return candidate;
                    }
                    return null;
                }

                LogToFile($"    Finding image paths...");
                string? coverImagePath = FindImage("portrait");
                // The header uses the "wide" base name. This method's own downloads write only
                // portrait, background and logo files.
                string? headerImagePath = FindImage("wide");
                string? backgroundImagePath = FindImage("background");
                string? logoImagePath = FindImage("logo");
                LogToFile($"    Image paths - cover: {coverImagePath}, header: {headerImagePath}, background: {backgroundImagePath}, logo: {logoImagePath}");

                string? rowThumbnailPath = null;
                // A failed row thumbnail is logged and leaves RowThumbnailPath null; the game is
                // still added.
                if (!string.IsNullOrEmpty(coverImagePath) && File.Exists(coverImagePath))
                {
                    try
                    {
                        rowThumbnailPath = Services.Platform.ImageStorageService.GenerateAndSaveRowThumbnail(coverImagePath, gameTitle);
                        LogToFile($"    Row thumbnail generated: {rowThumbnailPath}");
                    }
                    catch (Exception ex)
                    {
                        LogToFile($"    Row thumbnail generation failed: {ex.Message}");
                    }
                }

                // A logo is generated from the background only when no logo file was found and a
                // background file exists.
                if (logoImagePath == null && backgroundImagePath != null)
                {
                    LogToFile($"    Generating fallback logo from background...");
                    try
                    {
                        logoImagePath = GenerateFallbackLogo(backgroundImagePath, gameTitle, imageFolder);
                        LogToFile($"    Fallback logo generated: {logoImagePath}");
                    }
                    catch (Exception ex)
                    {
                        LogToFile($"    Fallback logo generation failed: {ex.Message}");
                    }
                }

                LogToFile($"    Loading bitmap images...");
                // The cover is decoded at a width of 600 pixels and the other images at full size.
                // LoadBitmapImage returns null for empty or missing paths.
                BitmapImage? cover = LoadBitmapImage(coverImagePath, decodePixelWidth: 600);
                BitmapImage? header = LoadBitmapImage(headerImagePath);
                BitmapImage? background = LoadBitmapImage(backgroundImagePath);
                BitmapImage? logo = LoadBitmapImage(logoImagePath);
                LogToFile($"    Bitmaps loaded - cover: {cover != null}, header: {header != null}, background: {background != null}, logo: {logo != null}");

                // When no header file exists, the packaged placeholder is loaded and its pack URI
                // is stored as HeaderImagePath.
                if (header == null || string.IsNullOrEmpty(headerImagePath))
                {
                    LogToFile($"    Using placeholder header...");
                    try
                    {
                        var streamInfo = Application.GetResourceStream(new Uri("pack://application:,,,/img/placeholder_wide.png"));
                        if (streamInfo != null)
                        {
                            var placeholderImage = Helpers.Imaging.GatedBitmap.FromStream(streamInfo.Stream);
                            if (placeholderImage != null)
                            {
                                header = placeholderImage;
                                headerImagePath = "pack://application:,,,/img/placeholder_wide.png";
                                LogToFile($"    Placeholder header loaded");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogToFile($"    Placeholder header load failed: {ex.Message}");
                    }
                }

                LogToFile($"    Fetching best description...");
                string description = await FetchBestDescriptionAsync(gameTitle, item);
                LogToFile($"    Description length: {description?.Length ?? 0}");

                // The release date comes from the fallback service by title alone, not from the
                // date parsed from Epic data. An empty or "N/A" result becomes "N/A" here and may
                // be replaced from the resolver details below.
                var (fallbackReleaseDate, fallbackReleaseYear) = await Services.Platform.ReleaseDateFallbackService.FetchReleaseDateWithFallbackAsync(gameTitle, "", "");
                string releaseDate = (!string.IsNullOrEmpty(fallbackReleaseDate) && fallbackReleaseDate != "N/A") ? fallbackReleaseDate : "N/A";
                string releaseYear = !string.IsNullOrEmpty(fallbackReleaseYear) ? fallbackReleaseYear : "";

                // Developer, publisher and genre start from the Epic item and use "N/A" as the
                // not-found marker. The resolver branch checks for that marker before filling
                // them.
                string developer = !string.IsNullOrEmpty(item.Developer) ? item.Developer : "N/A";
                string publisher = !string.IsNullOrEmpty(item.Publisher) ? item.Publisher : "N/A";
                string genre = !string.IsNullOrEmpty(item.Genre) ? item.Genre : "N/A";

                string metacriticScore = "N/A";
                string gamePrice = "N/A";
                string gameWebsite = "N/A";
                string controllerSupport = "";
                string gameMode = "N/A";
                bool playsTogether = false;
                string gameModes = "";
                string newsHeadline = "";
                string newsLink = "";
                string latestNewsDescription = "";
                string latestArticleHeadline = "";
                string latestArticleLink = "";
                string latestArticleDescription = "";

                LogToFile($"    Fetching Steam details...");
                // Metadata lookup via GameMetadataResolver.
                var steamDetails = await Helpers.GameMetadataResolver.FetchAsync(gameTitle);
                LogToFile($"    Steam details: {steamDetails != null}");
                if (steamDetails != null)
                {
                    // Resolver data fills developer, publisher, genre and release date only where
                    // they are still "N/A". Score, price, website, controller support and modes
                    // are taken whenever the resolver has them, and the news fields are copied as
                    // given.
                    if (developer == "N/A" && !string.IsNullOrEmpty(steamDetails.Developer)) developer = steamDetails.Developer;
                    if (publisher == "N/A" && !string.IsNullOrEmpty(steamDetails.Publisher)) publisher = steamDetails.Publisher;
                    if (genre == "N/A" && !string.IsNullOrEmpty(steamDetails.Genre)) genre = steamDetails.Genre;
                    if ((string.IsNullOrEmpty(releaseDate) || releaseDate == "N/A") && !string.IsNullOrEmpty(steamDetails.ReleaseDate))
                    {
                        releaseDate = steamDetails.ReleaseDate;
                        if (string.IsNullOrEmpty(releaseYear))
                        {
                            // The year is the first standalone four-digit run, so "15 Mar, 2020"
                            // gives "2020".
                            var yearMatch = System.Text.RegularExpressions.Regex.Match(steamDetails.ReleaseDate, @"\b(\d{4})\b");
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
                    newsHeadline = steamDetails.NewsHeadline;
                    newsLink = steamDetails.NewsLink;
                    latestNewsDescription = steamDetails.LatestNewsDescription;
                    latestArticleHeadline = steamDetails.LatestArticleHeadline;
                    latestArticleLink = steamDetails.LatestArticleLink;
                    latestArticleDescription = steamDetails.LatestArticleDescription;
                }

                LogToFile($"    Checking installation status...");
                // Installed status and path come from the constructor's map snapshot, not from
                // which pass called this method.
                bool isInstalled = CheckIfEpicGameInstalled(item.AppName);
                LogToFile($"    isInstalled: {isInstalled}");
                string status = isInstalled ? "INSTALLED" : "NOT INSTALLED";
                string gamePath = isInstalled ? GetEpicGameInstallPath(item.AppName) : "";
                LogToFile($"    gamePath: {gamePath}");

                string sizeInGB = "";
                if (isInstalled && !string.IsNullOrEmpty(gamePath) && gamePath != "N/A")
                {
                    try
                    {
                        var dirInfo = new DirectoryInfo(gamePath);
                        if (dirInfo.Exists)
                        {
                            // Every file under the install folder is summed. 2,684,354,560 bytes
                            // gives "2.50 GB", while 524,288,000 bytes is under 1 GB and shows as
                            // "500 MB". Any IO error leaves SizeInGB empty.
                            long totalBytes = dirInfo.EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
                            double sizeGb = totalBytes / (1024.0 * 1024.0 * 1024.0);
                            sizeInGB = sizeGb >= 1 ? $"{sizeGb:F2} GB" : $"{(totalBytes / (1024.0 * 1024.0)):F0} MB";
                            LogToFile($"    sizeInGB: {sizeInGB}");
                        }
                    }
                    catch (Exception ex)
                    {
                        LogToFile($"    Size calculation failed: {ex.Message}");
                    }
                }

                LogToFile($"    Creating GameData object...");
                // AppId holds the Epic app name, the same key used by the resume ids, the
                // duplicate index and the playtime lookup. Description and LongDescription both
                // get the merged description, and the cover falls back to the packaged
                // placeholder.
                var gameData = new GameData
                {
                    ID = _mainWindow.GenerateGameId(),
                    Name = gameTitle,
                    AppId = item.AppName,
                    EpicNamespace = item.Namespace ?? string.Empty,
                    EpicCatalogItemId = item.CatalogItemId ?? string.Empty,
                    Platform = "Epic",
                    Status = status,
                    CoverImagePath = coverImagePath ?? "pack://application:,,,/img/placeholder_portrait.png",
                    RowThumbnailPath = rowThumbnailPath,
                    HeaderImagePath = headerImagePath ?? "",
                    CustomBackgroundImagePath = backgroundImagePath ?? "",
                    BackgroundImagePath = backgroundImagePath ?? "",
                    Developer = developer,
                    Publisher = publisher,
                    Genre = genre,
                    Description = description ?? string.Empty,
                    LongDescription = description ?? string.Empty,
                    ReleaseDate = releaseDate,
                    ReleaseYear = releaseYear,
                    LogoImagePath = logoImagePath ?? string.Empty,
                    MetacriticScore = metacriticScore,
                    GamePrice = gamePrice,
                    GameWebsite = gameWebsite,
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
                    ExecutablePath = "",
                    UninstallerPath = "",
                    DateInstalled = DateTime.Now.ToString("MM/dd/yyyy"),
                    AddedTimestampUtc = DateTime.UtcNow,
                    TimeInstalled = TimeZoneInfo.ConvertTime(DateTime.Now, TimeZoneInfo.Local).ToString("HH:mm"),
                    CompletionTime = "",
                    Path = gamePath,
                    SizeInGB = sizeInGB,
                    Action = isInstalled ? "PLAY" : "INSTALL",
                    PlatformUsername = _mainWindow.ViewModel.EpicDisplayName,
                    PlatformCountry = _mainWindow.ViewModel.EpicCountryCode,
                    PlatformFlag = _mainWindow.ViewModel.EpicCountryFlagUrl,
                    PlatformMemberSince = "",
                    PlatformAvatar = "pack://application:,,,/img/ssbuttonlogo.png",
                    EpicUserId = _mainWindow.ViewModel.EpicAccountId,
                    PlaytimeMinutes = LookupPlaytimeMinutes(item.AppName)
                };
                LogToFile($"    GameData object created");

                // Library-ownership duplicate check. Skip before mutating anything.
                if (_dupIndex != null && _dupIndex.IsDuplicate("Epic", item.AppName, gameData.Name, null))
                {
                    _gamesSkipped++;
                    LogToFile($"    SKIPPED (duplicate already in library): {gameData.Name}");
                    return false;
                }

                // The game is recorded right after the negative check, so a later item in this
                // batch with the same app name or name is caught by the index before it reaches
                // the UI.
                _dupIndex?.Record("Epic", item.AppName, gameData.Name, null);

                LogToFile($"    Dispatching UI updates via atomic dedup funnel (TryAddGameDeduped)...");
                
                // TryAddGameDeduped runs later on the UI thread as a second dedup gate. If it
                // rejects the game, the game is not added to _addedGamesList, and this method
                // still continues to saving and returns true.
                _mainWindow.Dispatcher.BeginInvoke(() =>
                {
                    // TryAddGameDeduped returns false if a duplicate exists; in that case
                    // we exit BEFORE updating the UI.
                    bool addedToGrid = _mainWindow.TryAddGameDeduped(gameData);
                    if (!addedToGrid)
                    {
                        return; // skip the rest of UI updates
                    }

                    _addedGamesList.Add(gameData);
                    string releaseYearAddedDisplay = string.IsNullOrEmpty(gameData.ReleaseYear) ? "" : " (" + gameData.ReleaseYear + ")";
                    _mainWindow.ViewModel.StatusLabelText = string.Format(LocalizationManager.Tr("ADDED {0}{1}"), gameData.Name.ToUpper(), releaseYearAddedDisplay);
                    // Onboarding: platform-added
                    if (_mainWindow.ViewModel.LibraryGameCount == 1)
                    {
                        // When the library holds exactly one game after this add, the default
                        // window setting becomes "PCGAMES".
                        Services.Core.SettingsService.SetDefaultWindow("PCGAMES");
                    }
                    // Complete onboarding lock when first game is added
                    EvmeRen.App.Services.GetService<EvmeRen.Services.Core.OnboardingLockService>()?.CompleteOnboarding();
                });

                LogToFile($"    UI updates dispatched");

                // Service Medal: Epic Pioneer
                if (_gamesAdded == 1)
                {
                    // The caller increments _gamesAdded only after this method returns, so here it
                    // holds the number of games added before this one. The condition is true when
                    // exactly one game had already been added.
                    var epicPioneerEngine = App.Services.GetService<EvmeRen.Services.Career.AchievementEngine>();
                    if (epicPioneerEngine != null)
                    {
                        await epicPioneerEngine.TriggerAchievementAsync("EPIC_CONNECTED");
                    }
                }

                LogToFile($"    Saving games...");
                // The full game list and the historical list are saved after every single add. The
                // UI-thread add queued above may not have run when these saves start.
                await _mainWindow.SaveGamesAsync();
                LogToFile($"    Games saved");
                await _mainWindow.SaveHistoricalGamesAsync();
                LogToFile($"    Historical games saved");

                // Notify the UI to refresh
                var sourceOfTruth = App.Services.GetService<EvmeRen.Services.Data.SourceOfTruthService>();
                if (sourceOfTruth != null)
                {
                    // The source of truth is refreshed and the KPIs updated after each add.
                    await sourceOfTruth.RefreshAsync();
                    sourceOfTruth.ForceUpdateKPIs();
                }

                // Award points
                try
                {
                    var pointsGatekeeper = App.Services.GetService<EvmeRen.Services.Career.PointsGatekeeperService>();
                    var gameIdentityService = App.Services.GetService<EvmeRen.Services.Platform.GameIdentityService>();

                    if (pointsGatekeeper != null)
                    {
                        // For Epic, use the stable Epic appName as the identity key
                        // Not the display name (which may contain trademark symbols that change)
                        string epicAppId = !string.IsNullOrEmpty(item.AppName) ? item.AppName : item.CatalogItemId;
                        // The key is built from "epic" and the app name, and it is empty when the
                        // identity service is not registered.
                        string appIdKey = gameIdentityService?.BuildAppIdKey("epic", epicAppId) ?? "";

                        string folderHash = "";
                        // The folder hash is computed only for games with a real install path.
                        // Games that are not installed are matched by the app key alone.
                        if (gameIdentityService != null && gameData.Path != "N/A" && !string.IsNullOrEmpty(gameData.Path))
                        {
                            folderHash = gameIdentityService.ComputeGameFolderHash(gameData.Path);
                        }

                        var gameScoreService = App.Services.GetService<EvmeRen.Services.Career.GameScoreService>();
                        var gsData = gameScoreService != null ? await gameScoreService.LoadAsync() : null;

                        // Without score data or the identity service, alreadyAwarded is false: the
                        // signal fires, but nothing is marked as awarded.
                        bool alreadyAwarded = gsData != null && gameIdentityService != null &&
                            gameIdentityService.IsAlreadyAwarded(gsData, appIdKey, folderHash);

                        if (!alreadyAwarded)
                        {
                            // Record the game-added signal
                            EvmeRen.Services.Server.ActivityEvents.RecordGameAdded(gameData.Name, "epic", epicAppId, EvmeRen.Services.Economy.InternalIdHelper.ComputeInternalId(gameData), gameData.ReleaseDate);
                            LogToFile($"    Secure GameAdded signal fired");

                            // Also mark as awarded to prevent duplicates
                            if (gsData != null && gameIdentityService != null)
                            {
                                gameIdentityService.MarkAsAwarded(gsData, appIdKey, folderHash);
                            }
                        }
                        else
                        {
                            LogToFile($"    Game already awarded, skipping points");
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogToFile($"    Failed to award points: {ex.Message}");
                }

                LogToFile($"    === ProcessAndAddGameAsync RETURN TRUE ===");
                return true;
            }
            catch (Exception ex)
            {
                LogToFile($"    === ProcessAndAddGameAsync EXCEPTION: {ex.GetType().Name} - {ex.Message} ===");
                LogToFile($"    Stack trace: {ex.StackTrace}");
                // Any failure before the return counts the game as skipped, and the caller then
                // leaves its app name out of _alreadyAddedIds.
                _gamesSkipped++;
                LogToFile($"    === ProcessAndAddGameAsync RETURN FALSE (due to exception) ===");
                return false;
            }
        }

        private bool CheckIfEpicGameInstalled(string appName)
        {
            // True only for app names present in the constructor's snapshot.
            return _epicInstallationMap.ContainsKey(appName);
        }

        private string GetEpicGameInstallPath(string appName)
        {
            if (_epicInstallationMap.TryGetValue(appName, out var details))
            {
                return details.installLocation;
            }
            // Returns "N/A" for unknown app names. The size step treats "N/A" like an empty path.
            return "N/A";
        }

        /// <summary>
        /// Saves one image as baseName plus an extension chosen from the Content-Type and returns
        /// whether a file was written. Non-image types fail. image/png maps to .png, image/webp to
        /// .webp, and any other image type such as image/jpeg or image/gif to .jpg. Bodies under
        /// 5,120 bytes are rejected, so a 3,000-byte image leaves its slot empty. An existing file
        /// with the same name is overwritten.
        /// </summary>
        private async Task<bool> TryDownloadImageAsync(string url, string folder, string baseName, bool requirePng)
        {
            try
            {
                // Clearing removes the Epic bearer header set by earlier calls, so the image
                // request is sent without an Authorization header.
                _httpClient.DefaultRequestHeaders.Clear();
                HttpResponseMessage response = await _httpClient.GetAsync(url);
                if (!response.IsSuccessStatusCode) return false;

                string contentType = response.Content.Headers.ContentType?.MediaType ?? "";
                if (!contentType.StartsWith("image/")) return false;

                string ext = contentType switch
                {
                    "image/png" => ".png",
                    "image/webp" => ".webp",
                    _ => ".jpg"
                };

                if (requirePng && ext != ".png") return false;

                byte[] bytes = await response.Content.ReadAsByteArrayAsync();
                if (bytes.Length < 5 * 1024) return false;

                string filePath = Path.Combine(folder, baseName + ext);
                await File.WriteAllBytesAsync(filePath, bytes);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Collects up to three descriptions: Epic's long or short text, Steam's detailed or short
        /// description for the first store-search hit, and IGDB's summary for the first search hit.
        /// Each is stripped of HTML and the longest is returned, so lengths of 120, 900 and 300
        /// pick Steam, and ties keep the earlier source. Returns "No description available." when
        /// all three are empty.
        /// </summary>
        private async Task<string> FetchBestDescriptionAsync(string gameTitle, EpicLibraryItem item)
        {
            string epicDescription = !string.IsNullOrEmpty(item.LongDescription) ? item.LongDescription : item.Description;
            string steamDescription = "";
            string igdbDescription = "";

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
                        var searchRoot = searchDoc.RootElement;
                        if (searchRoot.TryGetProperty("items", out JsonElement items) && items.GetArrayLength() > 0)
                        {
                            // Only the first search result is used, so the text comes from
                            // whatever game the search ranks first.
                            var firstItem = items.EnumerateArray().First();
                            var idEl = firstItem.GetProperty("id");
                            int steamAppId = idEl.GetInt32();

                            // Pauses 100 ms between the search request and the details request.
                            await Task.Delay(100);

                            string detailsUrl = $"http://store.steampowered.com/api/appdetails?appids={steamAppId}&l=english&cc=us";
                            HttpResponseMessage detailsResponse = await _httpClient.GetAsync(detailsUrl);
                            if (detailsResponse.IsSuccessStatusCode)
                            {
                                string detailsJson = await detailsResponse.Content.ReadAsStringAsync();
                                using (JsonDocument detailsDoc = JsonDocument.Parse(detailsJson))
                                {
                                    var detailsRoot = detailsDoc.RootElement;
                                    // The details response is keyed by the app id as a string. Its
                                    // data is used only when success is true.
                                    if (detailsRoot.TryGetProperty(steamAppId.ToString(), out JsonElement appEl) &&
                                        appEl.TryGetProperty("success", out JsonElement successEl) &&
                                        successEl.GetBoolean() &&
                                        appEl.TryGetProperty("data", out JsonElement dataEl))
                                    {
                                        if (dataEl.TryGetProperty("detailed_description", out JsonElement detailedEl))
                                            steamDescription = detailedEl.GetString() ?? "";

                                        if (string.IsNullOrEmpty(steamDescription) &&
                                            dataEl.TryGetProperty("short_description", out JsonElement shortEl))
                                            steamDescription = shortEl.GetString() ?? "";
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Ignore
            }

            try
            {
                _httpClient.DefaultRequestHeaders.Clear();
                // A new client-credentials token is requested for every game this method
                // describes.
                HttpResponseMessage tokenResponse = await _httpClient.PostAsync(
                    $"https://id.twitch.tv/oauth2/token?client_id={TwitchClientId}&client_secret={TwitchClientSecret}&grant_type=client_credentials",
                    null);

                if (tokenResponse.IsSuccessStatusCode)
                {
                    string tokenJson = await tokenResponse.Content.ReadAsStringAsync();
                    using (JsonDocument tokenDoc = JsonDocument.Parse(tokenJson))
                    {
                        var tokenRoot = tokenDoc.RootElement;
                        if (tokenRoot.TryGetProperty("access_token", out JsonElement tokenEl))
                        {
                            string token = tokenEl.GetString() ?? "";
                            if (!string.IsNullOrEmpty(token))
                            {
                                using (var req = new HttpRequestMessage(HttpMethod.Post, "https://api.igdb.com/v4/games"))
                                {
                                    req.Headers.Add("Client-ID", TwitchClientId);
                                    req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                                    // Double quotes are removed because the title is placed inside
                                    // a quoted search term, so Game "X" becomes search "Game X";
                                    // fields summary; limit 1;.
                                    req.Content = new StringContent("search \"" + gameTitle.Replace("\"", "") + "\"; fields summary; limit 1;", System.Text.Encoding.UTF8, "text/plain");

                                    HttpResponseMessage igdbResponse = await _httpClient.SendAsync(req);
                                    if (igdbResponse.IsSuccessStatusCode)
                                    {
                                        string igdbJson = await igdbResponse.Content.ReadAsStringAsync();
                                        using (JsonDocument igdbDoc = JsonDocument.Parse(igdbJson))
                                        {
                                            var igdbRoot = igdbDoc.RootElement;
                                            // FirstOrDefault on an empty array yields a default
                                            // JsonElement whose ValueKind is Undefined. The check
                                            // below uses that to detect no results.
                                            var firstGame = igdbRoot.EnumerateArray().FirstOrDefault();
                                            if (firstGame.ValueKind != JsonValueKind.Undefined &&
                                                firstGame.TryGetProperty("summary", out JsonElement summaryEl))
                                                igdbDescription = summaryEl.GetString() ?? "";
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
                // Ignore
            }

            // HTML is stripped before the length comparison, so markup does not count toward a
            // source's length.
            epicDescription = Helpers.UtilityHelpers.StripHtmlTags(epicDescription);
            steamDescription = Helpers.UtilityHelpers.StripHtmlTags(steamDescription);
            igdbDescription = Helpers.UtilityHelpers.StripHtmlTags(igdbDescription);

            string bestDescription = epicDescription;
            if (steamDescription.Length > bestDescription.Length) bestDescription = steamDescription;
            if (igdbDescription.Length > bestDescription.Length) bestDescription = igdbDescription;

            return !string.IsNullOrEmpty(bestDescription) ? bestDescription : "No description available.";
        }

        private string GenerateFallbackLogo(string backgroundPath, string gameName, string imgFolder)
        {
            return Helpers.Imaging.FallbackLogoGenerator.Generate(backgroundPath, gameName, imgFolder);
        }

        private static BitmapImage? LoadBitmapImage(string? path, int decodePixelWidth = 0)
        {
            // Returns null for null, empty or non-existent paths. A pack URI also fails
            // File.Exists, so the placeholder paths never load through this method.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            return Helpers.Imaging.GatedBitmap.FromUri(path, decodePixelWidth);
        }
    }
}
