/*
 * Builds a queue of GOG games and turns them, one call at a time, into GameData records with
 * metadata and local artwork. FetchGameListAsync scans the configured folders, plus the GOG Galaxy
 * folder when it exists, for goggame-*.info files to find installed games. It then pages through
 * the account's owned products with the bearer token and skips ids already found, so installed
 * entries come first in _gameQueue. GetNextGameAsync walks that queue through _currentIndex, skips
 * ids carried over from a resume state, and calls CreateGameDataFromGogApi before downloading and
 * choosing images. Every outside service call clears and resets the shared _httpClient's default
 * headers just before it sends, so FetchGameListAsync must run before GetNextGameAsync is used.
 */
using System.Net.Http;
using System.IO;
using System.Text.Json;
using System.Windows.Media.Imaging;
using EvmeRen.Services.Platform;

namespace EvmeRen.Services.GameAdding
{
    /// <summary>
    /// GOG implementation of IPlatformGameProvider; its state lives only in memory and is rebuilt
    /// by each FetchGameListAsync call.
    /// </summary>
    public class GogGameProvider : IPlatformGameProvider
    {
        public string PlatformName => "GOG";
        public PlatformCredentials Credentials { get; }
        /// <summary>
        /// Called with localized step text by CreateGameDataFromGogApi and GetNextGameAsync. Every
        /// call uses ?.Invoke, so leaving it null simply means nobody listens.
        /// </summary>
        public Action<string>? OnStep { get; set; }  // progress hints for the current app

        /// <summary>
        /// These are expression-bodied, so each use reads ApiKeyStore again instead of a value kept
        /// by this class.
        /// </summary>
        private static string SteamGridDbApiKey => EvmeRen.Helpers.ApiKeyStore.SteamGridDbApiKey;
        private static string GogClientId => EvmeRen.Helpers.ApiKeyStore.GogClientId;
        private static string GogClientSecret => EvmeRen.Helpers.ApiKeyStore.GogClientSecret;

        /// <summary>
        /// One queued game. Entries from .info files carry a name and exe path and are marked
        /// installed; entries found only through the account listing have a null Name and ExePath.
        /// </summary>
        private class GogGameEntry
        {
            public long GameId { get; init; }
            public string? Name { get; init; }
            public bool IsInstalled { get; init; }
            public string? ExePath { get; init; }
        }

        /// <summary>
        /// Used only for GenerateGameId when a GameData record is built.
        /// </summary>
        private readonly MainWindow _mainWindow;
        /// <summary>
        /// Owned by this instance, with a 60-second timeout. It serves the product, SteamGridDB,
        /// Steam store and playtime calls, while the token probe and the owned-products listing go
        /// through HttpClientService.Client.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Installed entries first, then owned-only ones; FetchGameListAsync clears and refills it.
        /// </summary>
        private List<GogGameEntry> _gameQueue = new();
        /// <summary>
        /// Position of the next entry to try. GetNextGameAsync advances it before doing any work,
        /// so an entry that fails is never tried again.
        /// </summary>
        private int _currentIndex;
        /// <summary>
        /// Platform ids (as strings, matched ignoring case) that a resumed session already added.
        /// It is replaced only when the resume state is in progress; otherwise it keeps its earlier
        /// contents.
        /// </summary>
        private HashSet<string> _alreadyAddedIds = new();
        /// <summary>
        /// Endpoint that RefreshAccessTokenAsync posts the refresh grant to.
        /// </summary>
        private const string GogTokenUrl = "https://auth.gog.com/token";
        /// <summary>
        /// Starts as Credentials.AccessToken. Every bearer header on GOG endpoints is built from
        /// this field rather than from Credentials, so a refresh takes effect on later calls.
        /// </summary>
        private string _activeAccessToken = "";  // Track valid access token (may be refreshed)

        /// <summary>
        /// Subtracts every resumed id, whether already passed or not. Example: 10 queued, index 3
        /// and 2 resumed ids give 5. Math.Max keeps the result from going below 0.
        /// </summary>
        public int RemainingCount => Math.Max(0, _gameQueue.Count - _currentIndex - _alreadyAddedIds.Count);
        /// <summary>
        /// Stays true while any entry lies past the index, even if all of them are in the resumed
        /// set; in that case GetNextGameAsync returns null.
        /// </summary>
        public bool HasMore => _currentIndex < _gameQueue.Count;

        /// <summary>
        /// Builds a fresh list on each read. Owned-only entries report an empty name because their
        /// Name is null.
        /// </summary>
        public IReadOnlyList<(string Name, string Id)> FetchedIdentities
        {
            get
            {
                var list = new List<(string, string)>(_gameQueue.Count);
                foreach (var g in _gameQueue) list.Add((g.Name ?? "", g.GameId.ToString()));
                return list;
            }
        }

        /// <summary>
        /// Both arguments are required and throw ArgumentNullException when null. The starting
        /// access token is taken from the credentials here.
        /// </summary>
        public GogGameProvider(MainWindow mainWindow, PlatformCredentials credentials)
        {
            _mainWindow = mainWindow ?? throw new ArgumentNullException(nameof(mainWindow));
            Credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            _activeAccessToken = credentials.AccessToken;
        }

        #region Token Refresh

        /// <summary>
        /// Posts a refresh_token grant and, on success, replaces _activeAccessToken with the
        /// returned access_token. It returns false when there is no refresh token, when the status
        /// is not a success, when access_token is missing or empty, or when anything throws. Only
        /// access_token is read from the reply; Credentials itself is left unchanged.
        /// </summary>
        private async Task<bool> RefreshAccessTokenAsync()
        {
            if (string.IsNullOrEmpty(Credentials.RefreshToken))
                return false;

            try
            {
                // Form fields of a standard OAuth 2.0 refresh-token grant, sent URL-encoded.
                var refreshRequest = new Dictionary<string, string>
                {
                    ["client_id"] = GogClientId,
                    ["client_secret"] = GogClientSecret,
                    ["grant_type"] = "refresh_token",
                    ["refresh_token"] = Credentials.RefreshToken
                };

                var content = new FormUrlEncodedContent(refreshRequest);
                var response = await _httpClient.PostAsync(GogTokenUrl, content);

                if (response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    using var doc = JsonDocument.Parse(responseContent);
                    var root = doc.RootElement;

                    // If access_token is present but JSON null, the field becomes "" and the
                    // method returns false, which leaves later bearer headers empty.
                    if (root.TryGetProperty("access_token", out var tokenEl))
                    {
                        _activeAccessToken = tokenEl.GetString() ?? "";
                        return !string.IsNullOrEmpty(_activeAccessToken);
                    }
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Probes userData.json with the current token and tries one refresh on any non-success
        /// status. The refresh result is not checked, so callers go on with whatever token is then
        /// held. Exceptions from the send reach the caller; FetchGameListAsync catches them.
        /// </summary>
        private async Task EnsureValidTokenAsync()
        {
            var testRequest = new HttpRequestMessage(HttpMethod.Get, "https://embed.gog.com/userData.json");
            try
            {
                testRequest.Headers.Add("Authorization", $"Bearer {_activeAccessToken}");
                var testResponse = await EvmeRen.Services.Core.HttpClientService.Client.SendAsync(testRequest);

                if (!testResponse.IsSuccessStatusCode)
                {
                    await RefreshAccessTokenAsync();
                }
            }
            finally { testRequest.Dispose(); }
        }

        #endregion

        /// <summary>
        /// Rebuilds the queue from local .info files and the account listing, then applies the
        /// resume state. The local scan must come first because seenIds lets installed entries keep
        /// their name and exe path when the same id shows up in the listing. Local and remote
        /// failures are swallowed, so the result may count only part of the library.
        /// </summary>
        public async Task<PlatformGameList> FetchGameListAsync(PlatformResumeState? resumeState)
        {
            var installedEntries = new List<GogGameEntry>();
            var ownedEntries = new List<GogGameEntry>();
            var seenIds = new HashSet<long>();

            // Holds only non-blank folders that exist, as filtered by LoadDirectoriesFromSettings.
            var directories = LoadDirectoriesFromSettings();
            var filteredDirectories = new List<string>();

            // Folders that SteamHelper.IsSteamLibrary reports as Steam libraries are dropped from
            // the scan.
            foreach (var directory in directories)
            {
                if (!EvmeRen.Helpers.SteamHelper.IsSteamLibrary(directory))
                {
                    filteredDirectories.Add(directory);
                }
            }

            // Added only when it exists and is not already listed. The comparison ignores case but
            // is otherwise exact, so a configured entry without the trailing backslash counts as a
            // different string.
            string gogGalaxyPath = @"C:\Program Files (x86)\GOG Galaxy\";
            if (Directory.Exists(gogGalaxyPath) && !filteredDirectories.Contains(gogGalaxyPath, StringComparer.OrdinalIgnoreCase))
            {
                filteredDirectories.Add(gogGalaxyPath);
            }

            foreach (var directory in filteredDirectories)
            {
                if (!Directory.Exists(directory)) continue;

                // The try wraps a whole folder, so an exception during the recursive search (such
                // as access denied in a subfolder) drops that folder's results while the other
                // folders go on.
                try
                {
                    var infoFiles = Directory.GetFiles(directory, "goggame-*.info", SearchOption.AllDirectories);

                    foreach (var infoFile in infoFiles)
                    {
                        var (gameName, gameId) = ParseGogGameInfoFile(infoFile);
                        // An entry needs a non-empty name and a positive id. seenIds.Add removes
                        // duplicates across folders, so the first .info file found for an id wins.
                        if (!string.IsNullOrEmpty(gameName) && gameId > 0 && seenIds.Add(gameId))
                        {
                            // Stored as returned. A null here later falls back to
                            // GetGOGGameInstallPath in CreateGameDataFromGogApi.
                            var exePath = GOGManager.FindGameExePath(infoFile);
                            installedEntries.Add(new GogGameEntry
                            {
                                GameId = gameId,
                                Name = gameName,
                                IsInstalled = true,
                                ExePath = exePath
                            });
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            // A failed token check does not stop the listing; requests then use whatever token is
            // held.
            try
            {
                await EnsureValidTokenAsync();
            }
            catch (Exception)
            {
            }

            // totalPages starts at 1 and is replaced by each page's value. A reply of 3 therefore
            // fetches pages 1, 2 and 3. A non-success page ends the loop, and a network or JSON
            // error jumps to the catch; in both cases the entries collected so far are kept.
            try
            {
                int page = 1;
                int totalPages = 1;

                while (page <= totalPages)
                {
                    string url = $"https://embed.gog.com/account/getFilteredProducts?mediaType=1&page={page}";
                    using var pageRequest = new HttpRequestMessage(HttpMethod.Get, url);
                    pageRequest.Headers.Add("Authorization", $"Bearer {_activeAccessToken}");
                    var response = await EvmeRen.Services.Core.HttpClientService.Client.SendAsync(pageRequest);

                    if (!response.IsSuccessStatusCode)
                    {
                        break;
                    }

                    var content = await response.Content.ReadAsStringAsync();
                    using var doc = JsonDocument.Parse(content);
                    var root = doc.RootElement;

                    // When the field is missing, the previous count stays, which ends the loop
                    // after this page if nothing raised it earlier.
                    if (root.TryGetProperty("totalPages", out var totalPagesEl))
                    {
                        totalPages = totalPagesEl.GetInt32();
                    }

                    if (root.TryGetProperty("products", out var productsElement))
                    {
                        foreach (var product in productsElement.EnumerateArray())
                        {
                            // Products without an id are ignored. Ids already found on disk fail
                            // seenIds.Add, so the installed entry is not replaced by a nameless
                            // owned one.
                            if (product.TryGetProperty("id", out var idElement))
                            {
                                long ownedId = idElement.GetInt64();
                                if (seenIds.Add(ownedId))
                                {
                                    ownedEntries.Add(new GogGameEntry
                                    {
                                        GameId = ownedId,
                                        Name = null,
                                        IsInstalled = false,
                                        ExePath = null
                                    });
                                }
                            }
                        }
                    }

                    page++;
                }
            }
            catch (Exception)
            {
            }

            // Installed entries are queued before owned-only ones, so GetNextGameAsync yields
            // local games first.
            _gameQueue.Clear();
            _gameQueue.AddRange(installedEntries);
            _gameQueue.AddRange(ownedEntries);

            int alreadyAdded = 0;
            // Resume data is used only while the earlier session is marked in progress; otherwise
            // the skip set is not replaced.
            if (resumeState != null && resumeState.IsInProgress)
            {
                _alreadyAddedIds = new HashSet<string>(resumeState.AddedGameIds, StringComparer.OrdinalIgnoreCase);
                // The reported count comes from the resume state's own counter, not from the size
                // of the id set.
                alreadyAdded = resumeState.AddedCount;
            }

            // Resets the index so the new queue is walked from the start.
            _currentIndex = 0;

            // TotalGames counts the whole queue, including entries that will be skipped as already
            // added.
            return new PlatformGameList
            {
                TotalGames = _gameQueue.Count,
                AlreadyAdded = alreadyAdded
            };
        }

        /// <summary>
        /// Consumes queue entries until one yields a full GameData, and returns null when the queue
        /// is exhausted. Entries that were already added, that produce no data, or that throw are
        /// passed over without a result, so WasSkipped is false in every result returned here.
        /// </summary>
        public async Task<GameAddResult?> GetNextGameAsync()
        {
            while (_currentIndex < _gameQueue.Count)
            {
                // The index advances before the work, so an exception below cannot make the same
                // entry come up again.
                var idx = _currentIndex++;
                var entry = _gameQueue[idx];

                // Resumed ids are stored as strings, so the numeric id is converted before the
                // lookup.
                if (_alreadyAddedIds.Contains(entry.GameId.ToString()))
                    continue;

                try
                {
                    // Null covers failed product fetches, non-game content and internal errors
                    // alike; all of them move on to the next entry.
                    var gameData = await CreateGameDataFromGogApi(entry);
                    if (gameData == null)
                    {
                        continue;
                    }

                    string coverStep = string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("WAITING FOR COVER ART FOR {0}"), gameData.Name);
                    OnStep?.Invoke(coverStep);
                    EvmeRen.Helpers.CrashLogger.Breadcrumb(coverStep);
                    
                    // Images are looked up by the resolved title in gameData.Name, which can
                    // differ from entry.Name after the placeholder-title handling.
                    await FetchImagesFromSteamGridDb(gameData.Name, entry.GameId);
                    
                    // Check if we have adequate art, fallback to GameImageFetcher if needed
                    var safeName = string.Join("_", gameData.Name.Split(Path.GetInvalidFileNameChars())).Trim();
                    // Must match the folder derivation in DownloadImageFromSgdb exactly (each
                    // invalid file-name character becomes "_", then the result is trimmed). For
                    // example, "Foo: Bar" becomes "Foo_ Bar". If the two ever differ, downloaded
                    // images are not found here.
                    var imgFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "img", safeName);
                    // This check counts only .jpg and .png for portrait and wide, while the later
                    // lookup also accepts .webp.
                    bool hasPortraitOrWide = File.Exists(Path.Combine(imgFolder, "portrait.jpg")) 
                        || File.Exists(Path.Combine(imgFolder, "portrait.png")) 
                        || File.Exists(Path.Combine(imgFolder, "wide.jpg"))
                        || File.Exists(Path.Combine(imgFolder, "wide.png"));
                    bool hasLogo = File.Exists(Path.Combine(imgFolder, "logo.png"))
                        || File.Exists(Path.Combine(imgFolder, "logo.jpg"))
                        || File.Exists(Path.Combine(imgFolder, "logo.webp"));
                    
                    // The second fetcher runs when either kind of image is still missing; it reads
                    // the same per-title folder afterwards.
                    if (!hasPortraitOrWide || !hasLogo)
                    {
                        await GameImageFetcher.FetchAsync(gameData.Name, 0);
                    }

                    // Each lookup returns the first extension that exists. Logos try .png first,
                    // the other kinds .jpg.
                    var localPortrait = FindImagePath(imgFolder, "portrait", [".jpg", ".png", ".webp"]);
                    var localWide = FindImagePath(imgFolder, "wide", [".jpg", ".png", ".webp"]);
                    var localBackground = FindImagePath(imgFolder, "background", [".jpg", ".png", ".webp"]);
                    var localLogo = FindImagePath(imgFolder, "logo", [".png", ".jpg", ".webp"]);

                    // A logo is generated from the background only when no logo file exists; a
                    // failure leaves the game without a logo.
                    if (localLogo == null && localBackground != null)
                    {
                        try
                        {
                            localLogo = GenerateFallbackLogo(localBackground, gameData.Name, imgFolder);
                        }
                        catch (Exception)
                        {
                            localLogo = null;
                        }
                    }

                    // Thumbnail source priority is portrait, background, wide, then logo, and each
                    // candidate must exist on disk before it is used.
                    string? rowThumbnailPath = null;
                    var thumbnailSource = localPortrait;
                    if (string.IsNullOrEmpty(thumbnailSource) || !File.Exists(thumbnailSource)) thumbnailSource = localBackground;
                    if (string.IsNullOrEmpty(thumbnailSource) || !File.Exists(thumbnailSource)) thumbnailSource = localWide;
                    if (string.IsNullOrEmpty(thumbnailSource) || !File.Exists(thumbnailSource)) thumbnailSource = localLogo;
                    if (!string.IsNullOrEmpty(thumbnailSource) && File.Exists(thumbnailSource))
                    {
                        try
                        {
                            // A failed thumbnail leaves RowThumbnailPath null; the game is still
                            // returned.
                            rowThumbnailPath = ImageStorageService.GenerateAndSaveRowThumbnail(thumbnailSource, gameData.Name);
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // Local files replace the GOG image URLs that CreateGameDataFromGogApi put
                    // into CoverImagePath and CustomBackgroundImagePath. A missing kind becomes an
                    // empty string.
                    gameData.CoverImagePath = localPortrait ?? "";
                    gameData.RowThumbnailPath = rowThumbnailPath;
                    gameData.HeaderImagePath = localWide ?? "";
                    gameData.CustomBackgroundImagePath = localBackground ?? "";
                    gameData.BackgroundImagePath = localBackground ?? "";
                    gameData.LogoImagePath = localLogo ?? "";

                    // With no portrait on disk, both cover fields point to the packaged
                    // placeholder resource.
                    if (string.IsNullOrEmpty(gameData.CoverImagePath))
                    {
                        gameData.CoverImagePath = "pack://application:,,,/img/placeholder_portrait.png";
                        gameData.CustomCoverImagePath = "pack://application:,,,/img/placeholder_portrait.png";
                    }

                    if (string.IsNullOrEmpty(gameData.HeaderImagePath))
                    {
                        gameData.HeaderImagePath = "pack://application:,,,/img/placeholder_wide.png";
                    }

                    // Relies on the exact "INSTALLED" status string set in
                    // CreateGameDataFromGogApi.
                    bool isInstalled = gameData.Status == "INSTALLED";

                    return new GameAddResult
                    {
                        GameData = gameData,
                        IsInstalled = isInstalled,
                        PlatformGameId = entry.GameId.ToString(),
                        WasSkipped = false
                    };
                }
                catch (Exception)
                {
                    // An exception in any image step drops this entry; the index has already moved
                    // on.
                    continue;
                }
            }

            // Reached only when every remaining entry was skipped or failed.
            return null;
        }

        /// <summary>
        /// Combines the GOG product API, SteamGridDB, Steam store search, IGDB through
        /// GameImageManager, GOG playtime, ReleaseDateFallbackService and GameMetadataResolver. It
        /// returns null when the product cannot be fetched, when the content is not a game, or when
        /// anything outside the inner guards throws. Later sources only fill fields that earlier
        /// sources left empty.
        /// </summary>
        private async Task<EvmeRen.Models.GameData?> CreateGameDataFromGogApi(GogGameEntry entry)
        {
            try
            {
                // Used only for progress text; owned-only entries have no name yet and show the
                // localized untitled label.
                string fetchName = !string.IsNullOrEmpty(entry.Name) ? entry.Name : EvmeRen.Helpers.Localization.LocalizationManager.Tr("Untitled GOG game");
                string fetchStep = string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("FETCHING {0}"), fetchName);
                OnStep?.Invoke(fetchStep);
                EvmeRen.Helpers.CrashLogger.Breadcrumb(fetchStep);
                
                // The product endpoint is requested without an authorization header.
                string productUrl = $"https://api.gog.com/products/{entry.GameId}?expand=description,screenshots";
                
                // Clearing is needed because earlier calls leave a SteamGridDB or GOG bearer
                // header on the shared client.
                _httpClient.DefaultRequestHeaders.Clear();

                HttpResponseMessage? response = null;
                // Up to three attempts. Success or 404 stops at once, other status codes and
                // exceptions are retried, and the pauses are 600 ms and then 1200 ms, with none
                // after the last attempt. The response from the final attempt is the one checked
                // below.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    try
                    {
                        response = await _httpClient.GetAsync(productUrl);
                        if (response.IsSuccessStatusCode)
                        {
                            break;
                        }
                        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                        {
                            break;
                        }
                    }
                    catch
                    {
                        // Transient network failure: retry after the pause below
                    }
                    // Growing pause between retries
                    if (attempt < 2) await Task.Delay(600 * (attempt + 1));
                }
                
                if (response == null || !response.IsSuccessStatusCode) return null;

                string responseContent = await response.Content.ReadAsStringAsync();
                // Malformed JSON throws into the outer catch, which returns null.
                var product = JsonSerializer.Deserialize<GogProduct>(responseContent);
                if (product == null) return null;

                string coverUrl = "";
                string backgroundUrl = "";

                // Cover prefers logo2x over logo; background goes through cover2x, cover,
                // sidebar2x, sidebar, then background. The "https:" prefix gives a valid URL only
                // when the stored value begins with "//".
                if (product.images != null)
                {
                    if (!string.IsNullOrEmpty(product.images.logo2x))
                        coverUrl = "https:" + product.images.logo2x;
                    else if (!string.IsNullOrEmpty(product.images.logo))
                        coverUrl = "https:" + product.images.logo;

                    if (!string.IsNullOrEmpty(product.images.cover2x))
                        backgroundUrl = "https:" + product.images.cover2x;
                    else if (!string.IsNullOrEmpty(product.images.cover))
                        backgroundUrl = "https:" + product.images.cover;
                    else if (!string.IsNullOrEmpty(product.images.sidebar2x))
                        backgroundUrl = "https:" + product.images.sidebar2x;
                    else if (!string.IsNullOrEmpty(product.images.sidebar))
                        backgroundUrl = "https:" + product.images.sidebar;
                    else if (!string.IsNullOrEmpty(product.images.background))
                        backgroundUrl = "https:" + product.images.background;
                }

                string description = "";
                if (product.description != null && product.description.full != null)
                {
                    description = StripHtmlTags(product.description.full);
                }

                string developer = "";
                // Names are joined with ", " and empty ones are skipped, so ["A", null, "B"]
                // becomes "A, B".
                if (product.developers != null && product.developers.Count > 0)
                    developer = string.Join(", ", product.developers.Select(d => d.name).Where(n => !string.IsNullOrEmpty(n)));

                string publisher = "";
                if (product.publishers != null && product.publishers.Count > 0)
                    publisher = string.Join(", ", product.publishers.Select(p => p.name).Where(n => !string.IsNullOrEmpty(n)));

                string genre = "";
                if (product.genres != null && product.genres.Count > 0)
                    genre = string.Join(", ", product.genres!.Where(g => !string.IsNullOrEmpty(g)));

                // Resolve real game title — GOG API sometimes returns placeholder "product_title_XXXX" as title
                string gameTitle = entry.Name ?? product.title ?? EvmeRen.Helpers.Localization.LocalizationManager.Tr("Untitled GOG game");
                // The title comes first from the .info file name, then from the product title,
                // then from the localized label. Only titles starting with the placeholder prefix
                // are replaced, from the slug when there is one.
                if (gameTitle.StartsWith("product_title_"))
                {
                    // Try slug as a readable fallback
                    if (!string.IsNullOrEmpty(product.slug))
                    {
                        gameTitle = GetNameFromSlug(product.slug, entry.GameId);
                    }
                    else
                    {
                        gameTitle = EvmeRen.Helpers.Localization.LocalizationManager.Tr("Untitled GOG game");
                    }
                }

                // Filter non-game content types and known tool/client names
                if (EvmeRen.Models.Platform.ProcessIgnoreList.IsNonGameContentType(product.game_type) ||
                    EvmeRen.Models.Platform.ProcessIgnoreList.IsNonGameByName(gameTitle))
                {
                    // Filtered titles yield null, and GetNextGameAsync moves on to the next entry.
                    return null;
                }

                // SteamGridDB search uses the first autocomplete hit, then that game's details
                // fill description, genre, developer and publisher only where GOG left them empty.
                // Any failure here is ignored and the GOG values stay.
                try
                {
                    var sgdbSearchUrl = $"https://www.steamgriddb.com/api/v2/search/autocomplete/{Uri.EscapeDataString(gameTitle)}";
                    _httpClient.DefaultRequestHeaders.Clear();
                    _httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {SteamGridDbApiKey}");
                    await Task.Delay(100);
                    var sgdbResponse = await _httpClient.GetAsync(sgdbSearchUrl);

                    if (sgdbResponse.IsSuccessStatusCode)
                    {
                        var sgdbJson = await sgdbResponse.Content.ReadAsStringAsync();
                        var sgdbDoc = JsonSerializer.Deserialize<SteamGridDbSearchResult>(sgdbJson);

                        if (sgdbDoc?.data != null && sgdbDoc.data.Count > 0)
                        {
                            // Only the first search hit is used; no name comparison is made.
                            var sgdbGameId = sgdbDoc.data[0].id;
                            var sgdbGameUrl = $"https://www.steamgriddb.com/api/v2/games/game/{sgdbGameId}";
                            var sgdbGameResponse = await _httpClient.GetAsync(sgdbGameUrl);

                            if (sgdbGameResponse.IsSuccessStatusCode)
                            {
                                var sgdbGameJson = await sgdbGameResponse.Content.ReadAsStringAsync();
                                var sgdbGameDoc = JsonSerializer.Deserialize<SteamGridDbGameDetails>(sgdbGameJson);

                                if (sgdbGameDoc?.data != null)
                                {
                                    if (string.IsNullOrEmpty(description) && !string.IsNullOrEmpty(sgdbGameDoc.data.description))
                                        description = sgdbGameDoc.data.description;

                                    if (string.IsNullOrEmpty(genre) && sgdbGameDoc.data.genres != null && sgdbGameDoc.data.genres.Count > 0)
                                    {
                                        var genres = sgdbGameDoc.data.genres.Select(g => g.name).Where(n => !string.IsNullOrEmpty(n)).ToList();
                                        genre = string.Join(", ", genres);
                                    }
                                    if (string.IsNullOrEmpty(product.release_date) && !string.IsNullOrEmpty(sgdbGameDoc.data.release_date))
                                        product.release_date = sgdbGameDoc.data.release_date;

                                    if (string.IsNullOrEmpty(developer) && sgdbGameDoc.data.developers != null && sgdbGameDoc.data.developers.Count > 0)
                                    {
                                        var devs = sgdbGameDoc.data.developers.Select(d => d.name).Where(n => !string.IsNullOrEmpty(n)).ToList();
                                        developer = string.Join(", ", devs);
                                    }

                                    if (string.IsNullOrEmpty(publisher) && sgdbGameDoc.data.publishers != null && sgdbGameDoc.data.publishers.Count > 0)
                                    {
                                        var pubs = sgdbGameDoc.data.publishers.Select(p => p.name).Where(n => !string.IsNullOrEmpty(n)).ToList();
                                        publisher = string.Join(", ", pubs);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }

                // The score stays "N/A" unless found. The first Steam search hit is looked up in
                // appdetails; IGDB is tried when that app has no metacritic block or when the
                // Steam calls throw. An empty search or a non-success status leaves "N/A" without
                // trying IGDB.
                string metacriticScore = "N/A";
                string metacriticUrl = "";
                try
                {
                    string steamSearchUrl = $"https://store.steampowered.com/api/storesearch/?term={Uri.EscapeDataString(gameTitle)}&l=english&cc=US";
                    // Removes the SteamGridDB bearer header before the Steam store requests.
                    _httpClient.DefaultRequestHeaders.Clear();
                    await Task.Delay(100);
                    var steamSearchResponse = await _httpClient.GetAsync(steamSearchUrl);

                    if (steamSearchResponse.IsSuccessStatusCode)
                    {
                        var steamSearchJson = await steamSearchResponse.Content.ReadAsStringAsync();
                        using var steamSearchDoc = JsonDocument.Parse(steamSearchJson);

                        if (steamSearchDoc.RootElement.TryGetProperty("items", out var itemsElement) &&
                            itemsElement.GetArrayLength() > 0)
                        {
                            var firstItem = itemsElement[0];
                            if (firstItem.TryGetProperty("id", out var idElement))
                            {
                                // A non-integer id makes GetInt32 throw, which sends control to
                                // the IGDB fallback in the catch.
                                int steamAppId = idElement.GetInt32();

                                string steamDetailsUrl = $"https://store.steampowered.com/api/appdetails?appids={steamAppId}&l=english&cc=us";
                                var steamDetailsResponse = await _httpClient.GetAsync(steamDetailsUrl);

                                if (steamDetailsResponse.IsSuccessStatusCode)
                                {
                                    var steamDetailsJson = await steamDetailsResponse.Content.ReadAsStringAsync();
                                    using var steamDetailsDoc = JsonDocument.Parse(steamDetailsJson);

                                    // The appdetails reply is keyed by the app id as a string,
                                    // with the payload under "data".
                                    if (steamDetailsDoc.RootElement.TryGetProperty(steamAppId.ToString(), out var appData) &&
                                        appData.TryGetProperty("data", out var dataElement) &&
                                        dataElement.TryGetProperty("metacritic", out var metacriticElement))
                                    {
                                        if (metacriticElement.TryGetProperty("score", out var scoreElement))
                                            metacriticScore = scoreElement.GetInt32().ToString();
                                        if (metacriticElement.TryGetProperty("url", out var urlElement))
                                            metacriticUrl = urlElement.GetString() ?? "";
                                    }
                                    else
                                    {
                                        // No metacritic score from Steam -fall back to IGDB
                                        var gameImageManager = new EvmeRen.Services.Platform.GameImageManager();
                                        var igdbScore = await gameImageManager.FetchIgdbMetacriticScoreAsync(gameTitle);
                                        if (!string.IsNullOrEmpty(igdbScore)) metacriticScore = igdbScore;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Steam search completely failed -try IGDB
                    try
                    {
                        // This IGDB attempt has its own catch, so a failure here only leaves the
                        // score at "N/A".
                        var gameImageManager = new EvmeRen.Services.Platform.GameImageManager();
                        var igdbScore = await gameImageManager.FetchIgdbMetacriticScoreAsync(gameTitle);
                        if (!string.IsNullOrEmpty(igdbScore)) metacriticScore = igdbScore;
                    }
                    catch (Exception) { }
                }

                // Returns 0 on any failure, which leaves CompletionTime empty.
                int playtimeMinutes = await FetchGogPlaytimeAsync(entry.GameId);
                string playtime = playtimeMinutes > 0 ? $"{playtimeMinutes} minutes" : "";

                bool isInstalled = entry.IsInstalled;
                string status = isInstalled ? "INSTALLED" : "NOT INSTALLED";

                // Installed games use the exe path from the .info scan, or else a folder search by
                // title; games not installed get "N/A". GetFolderSize returns "N/A" for any path
                // that is not an existing directory.
                string path = isInstalled ? (entry.ExePath ?? await GetGOGGameInstallPath(gameTitle)) : "N/A";
                string sizeInGB = isInstalled && path != "N/A" ? GetFolderSize(path) : "N/A";

                // Release date via the fallback service
                var (fallbackReleaseDate, fallbackReleaseYear) =
                    await EvmeRen.Services.Platform.ReleaseDateFallbackService.FetchReleaseDateWithFallbackAsync(
                        gameTitle, entry.GameId.ToString(), "GOG");

                // Both an empty value and the literal "N/A" from the fallback service end up as
                // "N/A" here.
                string releaseDate = !string.IsNullOrEmpty(fallbackReleaseDate) && fallbackReleaseDate != "N/A"
                    ? fallbackReleaseDate
                    : "N/A";

                string releaseYear = !string.IsNullOrEmpty(fallbackReleaseYear) ? fallbackReleaseYear : "";

                // Fetched before the record is built and used afterwards to fill only the fields
                // that are still empty.
                var steamDetails = await EvmeRen.Helpers.GameMetadataResolver.FetchAsync(gameTitle);

                // Image fields hold remote URLs at this point; GetNextGameAsync replaces them with
                // local paths. The install date and time use local time, while AddedTimestampUtc
                // uses UTC.
                var gameData = new EvmeRen.Models.GameData
                {
                    ID = _mainWindow.GenerateGameId(),
                    Name = gameTitle,
                    Status = status,
                    Action = isInstalled ? "PLAY" : "INSTALL",
                    CoverImagePath = coverUrl,
                    CustomBackgroundImagePath = backgroundUrl,
                    LogoImagePath = "",
                    ReleaseDate = releaseDate,
                    ReleaseYear = releaseYear,
                    LongDescription = description,
                    Description = description,
                    Genre = genre,
                    Developer = developer,
                    Publisher = publisher,
                    ExecutablePath = "",
                    UninstallerPath = "",
                    DateInstalled = DateTime.Now.ToString("MM/dd/yyyy"),
                    AddedTimestampUtc = DateTime.UtcNow,
                    TimeInstalled = TimeZoneInfo.ConvertTime(DateTime.Now, TimeZoneInfo.Local).ToString("HH:mm"),
                    CompletionTime = playtime,
                    PlaytimeMinutes = playtimeMinutes,
                    Platform = "GOG",
                    Path = path,
                    SizeInGB = sizeInGB,
                    AppId = entry.GameId.ToString(),
                    StoreContentType = product.game_type ?? string.Empty,
                    MetacriticScore = metacriticScore,
                    MetacriticUrl = metacriticUrl,
                    PlatformUsername = Credentials.ProfileName,
                    PlatformCountry = Credentials.CountryCode,
                    PlatformFlag = Credentials.CountryFlagUrl,
                    PlatformMemberSince = Credentials.MemberSince,
                    PlatformAvatar = Credentials.AvatarUrl,
                    GogUserId = Credentials.UserId
                };

                // Each field is replaced only when the value gathered above is empty or "N/A". The
                // first four checks test the local variables rather than gameData.
                if (steamDetails != null)
                {
                    if (string.IsNullOrEmpty(developer) || developer == "N/A") gameData.Developer = steamDetails.Developer;
                    if (string.IsNullOrEmpty(publisher) || publisher == "N/A") gameData.Publisher = steamDetails.Publisher;
                    if (string.IsNullOrEmpty(genre) || genre == "N/A") gameData.Genre = steamDetails.Genre;
                    if (string.IsNullOrEmpty(releaseDate) || releaseDate == "N/A")
                    {
                        gameData.ReleaseDate = steamDetails.ReleaseDate;
                        if (string.IsNullOrEmpty(gameData.ReleaseYear) && !string.IsNullOrEmpty(steamDetails.ReleaseDate))
                        {
                            // Takes the first standalone four-digit year from 1900 to 2099, so
                            // "Oct 5, 2015" gives "2015".
                            var yearMatch = System.Text.RegularExpressions.Regex.Match(steamDetails.ReleaseDate, @"\b(19|20)\d{2}\b");
                            if (yearMatch.Success) gameData.ReleaseYear = yearMatch.Value;
                        }
                    }
                    if (string.IsNullOrEmpty(metacriticScore) || metacriticScore == "N/A") gameData.MetacriticScore = steamDetails.MetacriticScore;
                        // The initializer above does not set these fields, so they take the
                        // resolver's values unless GameData starts them with a non-empty value.
                        if (IsEmptyOrNa(gameData.GamePrice)) gameData.GamePrice = steamDetails.GamePrice;
                        if (IsEmptyOrNa(gameData.GameWebsite)) gameData.GameWebsite = steamDetails.GameWebsite;
                        if (string.IsNullOrEmpty(gameData.ControllerSupport)) gameData.ControllerSupport = steamDetails.ControllerSupport;
                        if (IsEmptyOrNa(gameData.GameMode)) gameData.GameMode = steamDetails.GameMode;
                        // Can only switch the flag on; a false from the resolver never clears it.
                        if (steamDetails.SupportsPlayingTogether) gameData.SupportsPlayingTogether = true;
                        if (string.IsNullOrWhiteSpace(gameData.GameModes) && !string.IsNullOrWhiteSpace(steamDetails.GameModes)) gameData.GameModes = steamDetails.GameModes;
                        if (string.IsNullOrEmpty(gameData.NewsHeadline)) gameData.NewsHeadline = steamDetails.NewsHeadline;
                        if (string.IsNullOrEmpty(gameData.NewsLink)) gameData.NewsLink = steamDetails.NewsLink;
                        if (string.IsNullOrEmpty(gameData.LatestNewsDescription)) gameData.LatestNewsDescription = steamDetails.LatestNewsDescription;
                        if (string.IsNullOrEmpty(gameData.LatestArticleHeadline)) gameData.LatestArticleHeadline = steamDetails.LatestArticleHeadline;
                        if (string.IsNullOrEmpty(gameData.LatestArticleLink)) gameData.LatestArticleLink = steamDetails.LatestArticleLink;
                        if (string.IsNullOrEmpty(gameData.LatestArticleDescription)) gameData.LatestArticleDescription = steamDetails.LatestArticleDescription;
                        // A default DateTime counts as "no date", so the resolver's date is used.
                        if (gameData.NewsDate == default) gameData.NewsDate = steamDetails.NewsDate;
                        if (gameData.LatestArticleDate == default) gameData.LatestArticleDate = steamDetails.LatestArticleDate;
                }

                return gameData;
            }
            catch (Exception)
            {
                // Any unexpected failure drops the entry, and GetNextGameAsync then tries the next
                // one.
                return null;
            }
        }

        /// <summary>
        /// Resolves the title to the first SteamGridDB autocomplete hit and downloads one grid, two
        /// heroes and one logo in sequence. Both hero requests take the first hero listed, so
        /// wide.jpg and background.jpg normally hold the same picture. Errors are swallowed, and
        /// any file that was not written is left to the fallback fetcher in GetNextGameAsync.
        /// </summary>
        private async Task FetchImagesFromSteamGridDb(string gameName, long gameId)
        {
            try
            {
                var sgdbSearchUrl = $"https://www.steamgriddb.com/api/v2/search/autocomplete/{Uri.EscapeDataString(gameName)}";
                _httpClient.DefaultRequestHeaders.Clear();
                _httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {SteamGridDbApiKey}");
                await Task.Delay(100);
                var sgdbResponse = await _httpClient.GetAsync(sgdbSearchUrl);

                if (sgdbResponse.IsSuccessStatusCode)
                {
                    var sgdbJson = await sgdbResponse.Content.ReadAsStringAsync();
                    var sgdbDoc = JsonSerializer.Deserialize<SteamGridDbSearchResult>(sgdbJson);

                    if (sgdbDoc?.data != null && sgdbDoc.data.Count > 0)
                    {
                        var sgdbGameId = sgdbDoc.data[0].id;
                        // File names carry a fixed extension whatever format the server returns;
                        // the bytes are written unchanged.
                        await DownloadImageFromSgdb(sgdbGameId, "grids", "portrait.jpg", gameName);
                        await DownloadImageFromSgdb(sgdbGameId, "heroes", "wide.jpg", gameName);
                        await DownloadImageFromSgdb(sgdbGameId, "heroes", "background.jpg", gameName);
                        await DownloadImageFromSgdb(sgdbGameId, "logos", "logo.png", gameName);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Fetches the image list for one type, takes the first entry's URL, downloads it, and
        /// writes it only if it passes three checks: an image content type, at least 5120 bytes,
        /// and a successful decode. An existing file of the same name is overwritten.
        /// </summary>
        private async Task DownloadImageFromSgdb(int gameId, string type, string filename, string gameName)
        {
            try
            {
                var apiUrl = $"https://www.steamgriddb.com/api/v2/{type}/game/{gameId}";
                _httpClient.DefaultRequestHeaders.Clear();
                _httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {SteamGridDbApiKey}");
                // A 100 ms pause comes before each SteamGridDB API request, on top of the one in
                // the caller.
                await Task.Delay(100);
                var apiResponse = await _httpClient.GetAsync(apiUrl);

                if (apiResponse.IsSuccessStatusCode)
                {
                    var apiJson = await apiResponse.Content.ReadAsStringAsync();
                    using var apiDoc = JsonDocument.Parse(apiJson);
                    string imageUrl = "";

                    if (apiDoc.RootElement.TryGetProperty("data", out var dataElement) && dataElement.GetArrayLength() > 0)
                    {
                        var firstImage = dataElement[0];
                        if (firstImage.TryGetProperty("url", out var urlElement))
                            imageUrl = urlElement.GetString() ?? "";
                    }

                    if (!string.IsNullOrEmpty(imageUrl))
                    {
                        var imageResponse = await _httpClient.GetAsync(imageUrl);
                        if (imageResponse.IsSuccessStatusCode)
                        {
                            byte[] imageBytes = await imageResponse.Content.ReadAsByteArrayAsync();

                            // Only accept responses with an image content type
                            var contentType = imageResponse.Content.Headers.ContentType?.MediaType ?? "";
                            if (!contentType.StartsWith("image/")) return;

                            // Reject tiny responses (under 5 KB)
                            if (imageBytes.Length < 5120) return;

                            // Validate the bytes are actually decodable as an image before writing to disk
                            try
                            {
                                // Decoding at 64 pixels wide is enough to show the bytes form an
                                // image. Any decode failure that reaches the catch skips the
                                // write.
                                EvmeRen.Helpers.Imaging.ImageDecodeGate.Run(() =>
                                {
                                    using var ms = new MemoryStream(imageBytes);
                                    var bmp = new BitmapImage();
                                    bmp.BeginInit();
                                    bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                                    bmp.StreamSource = ms;
                                    // OnLoad makes EndInit read the whole stream at once, which is
                                    // needed because the MemoryStream is disposed when the lambda
                                    // ends.
                                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                                    bmp.DecodePixelWidth = 64;  // Just enough to validate
                                    bmp.EndInit();
                                    bmp.Freeze();
                                });
                            }
                            catch (Exception)
                            {
                                return; // Corrupt or non-image bytes — skip
                            }

                            var safeName = string.Join("_", gameName.Split(Path.GetInvalidFileNameChars())).Trim();
                            var imgFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "img", safeName);
                            // Creates the per-title folder on first use, with the same derivation
                            // GetNextGameAsync uses to find it.
                            if (!Directory.Exists(imgFolder)) Directory.CreateDirectory(imgFolder);
                            var imagePath = Path.Combine(imgFolder, filename);
                            File.WriteAllBytes(imagePath, imageBytes);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sums the "time" of each session, which the caller treats as minutes, and counts null
        /// times as 0. The request uses the current access token and Credentials.UserId. A
        /// non-success status, bad JSON, or an int overflow in Sum (which is checked) all return 0.
        /// </summary>
        private async Task<int> FetchGogPlaytimeAsync(long gameId)
        {
            try
            {
                string playtimeUrl = $"https://gameplay.gog.com/games/{gameId}/users/{Credentials.UserId}/sessions";
                _httpClient.DefaultRequestHeaders.Clear();
                _httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {_activeAccessToken}");
                var response = await _httpClient.GetAsync(playtimeUrl);

                if (response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    var sessions = JsonSerializer.Deserialize<List<GogPlaytimeSession>>(responseContent);

                    if (sessions != null)
                    {
                        int totalMinutes = sessions.Sum(s => s.time ?? 0);
                        return totalMinutes;
                    }
                }
            }
            catch (Exception)
            {
            }
            return 0;
        }

        /// <summary>
        /// Takes the id from the file name and the title from the JSON "name" property, so
        /// "goggame-12345.info" gives id 12345. A suffix that is not a number gives id 0, and a
        /// missing name gives a null name; the caller rejects both. Read or parse errors return
        /// (null, 0).
        /// </summary>
        private (string? GameName, long GameId) ParseGogGameInfoFile(string filePath)
        {
            try
            {
                if (!File.Exists(filePath)) return (null, 0);

                string fileName = Path.GetFileNameWithoutExtension(filePath);
                long gameId = 0;

                if (fileName.StartsWith("goggame-"))
                {
                    // 8 is the length of "goggame-".
                    string idPart = fileName.Substring(8);
                    if (long.TryParse(idPart, out long id))
                    {
                        gameId = id;
                    }
                }

                string jsonContent = File.ReadAllText(filePath);
                using var doc = JsonDocument.Parse(jsonContent);
                var root = doc.RootElement;

                if (root.TryGetProperty("name", out var nameElement))
                {
                    string? name = nameElement.GetString();
                    return (name, gameId);
                }

                return (null, gameId);
            }
            catch (Exception)
            {
                return (null, 0);
            }
        }

        /// <summary>
        /// Looks for the install folder of the supplied gameName in the configured install locations.
        /// Common GOG paths are checked first, then the first subdirectory whose normalized name
        /// equals the normalized game name is returned.
        /// </summary>
        private async Task<string> GetGOGGameInstallPath(string gameName)
        {
            // The method never awaits, so it runs synchronously. It searches the settings folders
            // and then the Galaxy folder, without the Steam-library filter used by
            // FetchGameListAsync. "N/A" means nothing matched or an unexpected error stopped the
            // search.
            try
            {
                string normalizedName = NormalizeGameName(gameName);
                var directories = LoadDirectoriesFromSettings();

                string gogGalaxyPath = @"C:\Program Files (x86)\GOG Galaxy\";
                if (Directory.Exists(gogGalaxyPath) && !directories.Contains(gogGalaxyPath, StringComparer.OrdinalIgnoreCase))
                {
                    directories.Add(gogGalaxyPath);
                }

                foreach (var directory in directories)
                {
                    if (!Directory.Exists(directory)) continue;

                    // Check common GOG paths first (no wildcard matching, fast)
                    string[] commonPaths =
                    {
                        Path.Combine(directory, "Games", gameName),
                        Path.Combine(directory, gameName)
                    };

                    // Tries "<folder>\Games\<title>" and then "<folder>\<title>", using the raw
                    // title.
                    foreach (var path in commonPaths)
                    {
                        if (Directory.Exists(path)) return path;
                    }

                    // Otherwise return the first subdirectory whose normalized name matches the normalized query.
                    try
                    {
                        // Only top-level subfolders are compared. Access denied skips just this
                        // folder, while any other exception reaches the outer catch and ends the
                        // whole search with "N/A".
                        string[] subdirs = Directory.GetDirectories(directory, "*", SearchOption.TopDirectoryOnly);
                        foreach (var subdir in subdirs)
                        {
                            string dirName = Path.GetFileName(subdir);
                            // Both sides are normalized, so a folder "foo quest" matches the title
                            // "Foo™  Quest".
                            if (NormalizeGameName(dirName) == normalizedName)
                                return subdir;
                        }
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }

            return "N/A";
        }

        /// <summary>
        /// Keeps only non-blank paths that exist now. If reading the settings throws, the folders
        /// added before the throw are still returned, possibly none.
        /// </summary>
        private List<string> LoadDirectoriesFromSettings()
        {
            var directories = new List<string>();
            try
            {
                var configDirs = EvmeRen.Services.Core.SettingsService.GetDirectoriesFromSettings();
                foreach (var dir in configDirs)
                {
                    if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
                    {
                        directories.Add(dir);
                    }
                }
            }
            catch (Exception)
            {
            }
            return directories;
        }

        /// <summary>
        /// Removes everything from "&lt;" to the next "&gt;", so "&lt;p&gt;Hi&lt;/p&gt;" becomes
        /// "Hi"; HTML entities such as "&amp;amp;" stay as they are.
        /// </summary>
        private string StripHtmlTags(string html)
        {
            if (string.IsNullOrEmpty(html)) return string.Empty;
            return System.Text.RegularExpressions.Regex.Replace(html, "<[^>]*>", string.Empty);
        }

        /// <summary>
        /// Drops a trailing "_&lt;id&gt;", splits on underscores and upper-cases each word's first
        /// letter, so "space_pirates_42" with id 42 becomes "Space Pirates". Hyphens are not split,
        /// so "space-pirates" becomes "Space-pirates".
        /// </summary>
        private string GetNameFromSlug(string slug, long gameId)
        {
            string cleanSlug = System.Text.RegularExpressions.Regex.Replace(slug, $"_{gameId}$", "");
            string name = string.Join(" ", cleanSlug.Split('_').Select(w =>
                w.Length > 0 ? char.ToUpper(w[0]) + w.Substring(1) : w));
            return name;
        }

        /// <summary>
        /// Removes ™, ® and © and strips a hyphen-led store suffix matched by the patterns below.
        /// It then collapses runs of whitespace to one space, trims, and lower-cases with the
        /// invariant culture. The result is used only for equality checks.
        /// </summary>
        private string NormalizeGameName(string name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;
            string normalized = name.Replace("™", "").Replace("®", "").Replace("©", "");
            normalized = System.Text.RegularExpressions.Regex.Replace(normalized, @"\s*-\s*Amazon\s*(Prime|Luna)", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            normalized = System.Text.RegularExpressions.Regex.Replace(normalized, @"\s*-\s*Amazon\s*Prime", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            normalized = System.Text.RegularExpressions.Regex.Replace(normalized, @"\s*-\s*Amazon\s*Luna", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            normalized = System.Text.RegularExpressions.Regex.Replace(normalized, @"\s+", " ").Trim();
            return normalized.ToLowerInvariant();
        }

        /// <summary>
        /// Adds the sizes of all files under the folder, recursively, and divides by 1024³. For
        /// example, 1610612736 bytes gives "1.50 GB" (the decimal separator follows the current
        /// culture). A missing folder or any enumeration error gives "N/A".
        /// </summary>
        private string GetFolderSize(string folderPath)
        {
            try
            {
                if (!Directory.Exists(folderPath))
                    return "N/A";

                var dirInfo = new DirectoryInfo(folderPath);
                long sizeInBytes = dirInfo.EnumerateFiles("*", SearchOption.AllDirectories).Sum(fi => fi.Length);
                double sizeInGB = sizeInBytes / (1024.0 * 1024 * 1024);
                return $"{sizeInGB:F2} GB";
            }
            catch
            {
                return "N/A";
            }
        }

        /// <summary>
        /// Maps the GOG product JSON; any field the reply leaves out stays null, or 0 for id.
        /// </summary>
        private class GogProduct
        {
            [System.Text.Json.Serialization.JsonPropertyName("id")] public long id { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("title")] public string? title { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("game_type")] public string? game_type { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("slug")] public string? slug { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("images")] public GogImages? images { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("description")] public GogDescription? description { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("release_date")] public string? release_date { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("developers")] public List<GogDeveloper>? developers { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("publishers")] public List<GogPublisher>? publishers { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("genres")] public List<string>? genres { get; set; }
        }

        /// <summary>
        /// Candidate image URLs, read in the fallback order set in CreateGameDataFromGogApi.
        /// </summary>
        private class GogImages
        {
            [System.Text.Json.Serialization.JsonPropertyName("logo")] public string? logo { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("logo2x")] public string? logo2x { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("cover")] public string? cover { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("cover2x")] public string? cover2x { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("sidebar")] public string? sidebar { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("sidebar2x")] public string? sidebar2x { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("background")] public string? background { get; set; }
        }

        private class GogDescription
        {
            [System.Text.Json.Serialization.JsonPropertyName("full")] public string? full { get; set; }
        }

        private class GogDeveloper
        {
            [System.Text.Json.Serialization.JsonPropertyName("name")] public string? name { get; set; }
        }

        private class GogPublisher
        {
            [System.Text.Json.Serialization.JsonPropertyName("name")] public string? name { get; set; }
        }

        /// <summary>
        /// time is nullable so a session without it adds 0 to the playtime sum.
        /// </summary>
        private class GogPlaytimeSession { [System.Text.Json.Serialization.JsonPropertyName("time")] public int? time { get; set; } }

        /// <summary>
        /// Autocomplete reply; only the id of the first item is used.
        /// </summary>
        private class SteamGridDbSearchResult
        {
            [System.Text.Json.Serialization.JsonPropertyName("data")] public List<SteamGridDbGame>? data { get; set; }
        }

        private class SteamGridDbGame { [System.Text.Json.Serialization.JsonPropertyName("id")] public int id { get; set; } [System.Text.Json.Serialization.JsonPropertyName("name")] public string? name { get; set; } }

        /// <summary>
        /// Game-details reply, used only to fill gaps in GOG metadata.
        /// </summary>
        private class SteamGridDbGameDetails
        {
            [System.Text.Json.Serialization.JsonPropertyName("data")] public SteamGridDbGameData? data { get; set; }
        }

        private class SteamGridDbGameData
        {
            [System.Text.Json.Serialization.JsonPropertyName("description")] public string? description { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("genres")] public List<SteamGridDbGenre>? genres { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("release_date")] public string? release_date { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("developers")] public List<SteamGridDbDeveloper>? developers { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("publishers")] public List<SteamGridDbPublisher>? publishers { get; set; }
        }

        private class SteamGridDbGenre { [System.Text.Json.Serialization.JsonPropertyName("name")] public string? name { get; set; } }
        private class SteamGridDbDeveloper { [System.Text.Json.Serialization.JsonPropertyName("name")] public string? name { get; set; } }
        private class SteamGridDbPublisher { [System.Text.Json.Serialization.JsonPropertyName("name")] public string? name { get; set; } }

        /// <summary>
        /// Returns the first existing file in extension order, or null when none exists.
        /// </summary>
        private string? FindImagePath(string imgFolder, string baseName, string[] extensions)
        {
            foreach (var ext in extensions)
            {
                var path = Path.Combine(imgFolder, baseName + ext);
                if (File.Exists(path)) return path;
            }
            return null;
        }

        /// <summary>
        /// Exceptions from the generator reach the caller, which treats them as "no logo".
        /// </summary>
        private string GenerateFallbackLogo(string backgroundPath, string gameName, string imgFolder)
            => EvmeRen.Helpers.Imaging.FallbackLogoGenerator.Generate(backgroundPath, gameName, imgFolder);

        /// <summary>
        /// True for null, whitespace, or "N/A" in any case with surrounding spaces, so " n/a "
        /// counts as empty.
        /// </summary>
        private static bool IsEmptyOrNa(string value)
            => string.IsNullOrWhiteSpace(value) || string.Equals(value.Trim(), "N/A", StringComparison.OrdinalIgnoreCase);
    }
}
