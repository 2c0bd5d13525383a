/*
 * Imports a user's owned GOG titles into the PC games library and keeps the bookkeeping around
 * that import. AddGameToMyLibrary drives the flow. It first refreshes the installed-game snapshot
 * through PopulateGOGInstalledGamesMap. For each GOG product ID it then builds a GameData with
 * CreateGameDataFromGogApi, which starts from the GOG product API and fills gaps from SteamGridDB,
 * the Steam store and other lookups. It then skips duplicates, collects artwork into
 * data/img/<safe name>, and hands the game to the main window. Progress is saved after each
 * processed ID so an interrupted import can resume. The network helpers share one HttpClient and
 * rewrite its default headers before each request, so they are awaited strictly one after another.
 */
#pragma warning disable CS8625
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using EvmeRen.Models;
using EvmeRen.Services.Career;
using EvmeRen.Services.Core;
using EvmeRen.Services.Data;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Server;
using EvmeRen.Views.Windows;
using EvmeRen.ViewModels;

namespace EvmeRen.Services.GameAdding
{
    /// <summary>
    /// Handles adding GOG games to My Library in PC GAMES view.
    /// </summary>
    public partial class GOGGameAdder
    {
        /// <summary>
        /// Owning window. It supplies the view model, library operations and resume file paths, and
        /// its Dispatcher is used whenever view-model state must be written on the UI thread.
        /// </summary>
        private readonly MainWindow _mainWindow;
        /// <summary>
        /// Shared client for the GOG product and playtime, SteamGridDB and Steam store calls.
        /// Default headers persist between requests, so every caller clears them and sets its own
        /// Authorization (or none) immediately before sending.
        /// </summary>
        private readonly System.Net.Http.HttpClient _httpClient;
        /// <summary>
        /// Credentials are remembered from the last import that ran without skipSetup, or read back
        /// from the metadata file by LoadGOGResumeState. SaveGOGResumeState writes them out again.
        /// </summary>
        private string? _savedAccessToken;
        private string? _savedUserId;
        /// <summary>
        /// Evaluated on every access and sent as a bearer token to every SteamGridDB endpoint used
        /// here.
        /// </summary>
        private static string SteamGridDbApiKey => EvmeRen.Helpers.ApiKeyStore.SteamGridDbApiKey; // Read-only static API key
        /// <summary>
        /// Title of the game currently being imported. DownloadImageFromSgdb builds its target
        /// folder from this field rather than from a parameter, so AddGameToMyLibrary must set it
        /// before calling FetchImagesFromSteamGridDb.
        /// </summary>
        private string _currentGameName = "";
        /// <summary>
        /// IDs of the current import. SaveGOGResumeState persists them as a comma-separated
        /// "GameIds:" line, and LoadGOGResumeState restores them from that line.
        /// </summary>
        private List<long> _savedGameIds = new List<long>();

        public GOGGameAdder(MainWindow mainWindow)
        {
            // A single client is created for this instance's lifetime and reused by every helper
            // that talks to SteamGridDB, GOG or Steam.
            _mainWindow = mainWindow;
            _httpClient = new System.Net.Http.HttpClient();
        }

        /// <summary>
        /// Fetches all owned game IDs from GOG API (paginated)
        /// </summary>
        public async Task<List<long>> FetchGogOwnedGamesAsync(string accessToken, string userId)
        {
            // IDs accumulate across pages. The catch below falls through to the return, so
            // whatever was gathered before a failure is still returned rather than discarded.
            var ownedGameIds = new List<long>();

            try
            {
                // A separate client lets the GOG bearer token be attached here without disturbing
                // the headers of the shared _httpClient.
                using var httpClient = new System.Net.Http.HttpClient();
                httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {accessToken}");

                // Starting totalPages at 1 guarantees the first page is requested; the real count
                // then comes from each response. For example, with "totalPages": 3 the loop
                // fetches pages 1, 2 and 3, then page becomes 4 and the loop ends.
                int page = 1;
                int totalPages = 1;

                while (page <= totalPages)
                {
                    string url = $"https://embed.gog.com/account/getFilteredProducts?mediaType=1&page={page}";
                    var response = await httpClient.GetAsync(url);

                    // A non-success status stops paging early and returns the IDs collected from
                    // earlier pages.
                    if (!response.IsSuccessStatusCode)
                    {
                        break;
                    }

                    string content = await response.Content.ReadAsStringAsync();
                    using var doc = JsonDocument.Parse(content);
                    var root = doc.RootElement;

                    // If a page omits totalPages, the previous value is kept, so the loop still
                    // ends once page passes it.
                    if (root.TryGetProperty("totalPages", out var totalPagesEl))
                    {
                        totalPages = totalPagesEl.GetInt32();
                    }

                    if (root.TryGetProperty("products", out var productsElement))
                    {
                        foreach (var product in productsElement.EnumerateArray())
                        {
                            // Products without an "id" are skipped. IDs repeated across pages are
                            // not removed. A non-numeric id makes GetInt64 throw, which ends
                            // paging through the catch.
                            if (product.TryGetProperty("id", out var idElement))
                            {
                                ownedGameIds.Add(idElement.GetInt64());
                            }
                        }
                    }

                    page++;
                }
            }
            catch (Exception)
            {
                // Return empty list on error
            }

            return ownedGameIds;
        }

        /// <summary>
        /// Strips HTML tags from a string, leaving only plain text.
        /// </summary>
        private string StripHtmlTags(string html)
        {
            // Null and empty input both return an empty string.
            if (string.IsNullOrEmpty(html))
                return string.Empty;
            
            // Remove HTML tags using regex
            return System.Text.RegularExpressions.Regex.Replace(html, @"<[^>]*>", string.Empty);
        }

        /// <summary>
        /// When SGDB has no logo for a GOG game, generate one from the background image.
        /// </summary>
        private string GenerateFallbackLogo(string backgroundPath, string gameName, string imgFolder)
            => EvmeRen.Helpers.Imaging.FallbackLogoGenerator.Generate(backgroundPath, gameName, imgFolder);

        /// <summary>
        /// Extracts clean game name from GOG slug format
        /// </summary>
        private string GetNameFromSlug(string slug, long gameId)
        {
            // Remove the ID suffix, then replace underscores with spaces
            var cleaned = System.Text.RegularExpressions.Regex.Replace(slug, $@"_{gameId}$", "");

            // Format proper casing (e.g. "baldurs_gate_2" -> "Baldurs Gate 2")
            cleaned = string.Join(" ", cleaned.Split('_')
                .Select(w => w.Length > 0 ? char.ToUpper(w[0]) + w.Substring(1) : w));

            return cleaned;
        }

        /// <summary>
        /// Fetches images from SteamGridDB using the game name
        /// </summary>
        private async Task FetchImagesFromSteamGridDb(string gameName, long gameId)
        {
            // Only the first autocomplete hit is used. Its details are fetched to confirm the
            // entry, then four artwork kinds are downloaded into the folder named after
            // _currentGameName. Any failure leaves whatever files were already written.
            try
            {
                // Search for the game on SteamGridDB
                string sgdbSearchUrl = $"https://www.steamgriddb.com/api/v2/search/autocomplete/{Uri.EscapeDataString(gameName)}";

                // The headers are reset first because an earlier GOG call may have left its bearer
                // token on the shared client.
                _httpClient.DefaultRequestHeaders.Clear();
                _httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {SteamGridDbApiKey}");

                await Task.Delay(100); // Rate limiting
                var sgdbResponse = await _httpClient.GetAsync(sgdbSearchUrl);

                if (sgdbResponse.IsSuccessStatusCode)
                {
                    string sgdbJson = await sgdbResponse.Content.ReadAsStringAsync();
                    var sgdbDoc = System.Text.Json.JsonSerializer.Deserialize<SteamGridDbSearchResult>(sgdbJson);

                    if (sgdbDoc?.data != null && sgdbDoc.data.Count > 0)
                    {
                        // Search-result order decides which SteamGridDB game supplies the artwork;
                        // no comparison with gameName is made.
                        int sgdbGameId = sgdbDoc.data[0].id;

                        // Get game details
                        string sgdbGameUrl = $"https://www.steamgriddb.com/api/v2/games/game/{sgdbGameId}";
                        var sgdbGameResponse = await _httpClient.GetAsync(sgdbGameUrl);

                        if (sgdbGameResponse.IsSuccessStatusCode)
                        {
                            string sgdbGameJson = await sgdbGameResponse.Content.ReadAsStringAsync();
                            var sgdbGameDoc = System.Text.Json.JsonSerializer.Deserialize<SteamGridDbGameDetails>(sgdbGameJson);

                            if (sgdbGameDoc?.data != null)
                            {
                                // Download artwork from SteamGridDB
                                await DownloadImageFromSgdb(sgdbGameId, "grids", "portrait.jpg");
                                // Both this call and the next list the same "heroes" endpoint and
                                // take its first entry, so wide.jpg and background.jpg normally
                                // receive the same image.
                                await DownloadImageFromSgdb(sgdbGameId, "heroes", "wide.jpg");
                                await DownloadImageFromSgdb(sgdbGameId, "heroes", "background.jpg");
                                await DownloadImageFromSgdb(sgdbGameId, "logos", "logo.png");
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Silently fail - images will use fallback
            }
        }

        /// <summary>
        /// Downloads a specific image type from SteamGridDB
        /// </summary>
        private async Task DownloadImageFromSgdb(int gameId, string type, string filename)
        {
            // Lists images of one type for the SteamGridDB game and saves only the first entry's
            // url under filename. Each rejection path simply returns without writing, and
            // exceptions are swallowed.
            try
            {
                string apiUrl = $"https://www.steamgriddb.com/api/v2/{type}/game/{gameId}";
                
                _httpClient.DefaultRequestHeaders.Clear();
                _httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {SteamGridDbApiKey}");
                
                await Task.Delay(100); // Rate limiting
                var apiResponse = await _httpClient.GetAsync(apiUrl);
                
                if (apiResponse.IsSuccessStatusCode)
                {
                    string apiJson = await apiResponse.Content.ReadAsStringAsync();
                    using var apiDoc = JsonDocument.Parse(apiJson);
                    
                    string imageUrl = "";
                    // An empty "data" array or a missing "url" leaves imageUrl empty, and nothing
                    // is downloaded.
                    if (apiDoc.RootElement.TryGetProperty("data", out var dataElement) && dataElement.GetArrayLength() > 0)
                    {
                        var firstImage = dataElement[0];
                        if (firstImage.TryGetProperty("url", out var urlElement))
                            imageUrl = urlElement.GetString() ?? "";
                    }
                    
                    if (!string.IsNullOrEmpty(imageUrl))
                    {
                        // Download the actual image
                        var imageResponse = await _httpClient.GetAsync(imageUrl);
                        // The image itself is fetched with the SteamGridDB Authorization header
                        // still attached to the shared client.
                        if (imageResponse.IsSuccessStatusCode)
                        {
                            byte[] imageBytes = await imageResponse.Content.ReadAsByteArrayAsync();
                            
                            // Validate image
                            string contentType = imageResponse.Content.Headers.ContentType?.MediaType ?? "";
                            // A response whose media type is missing or not "image/..." is
                            // dropped, even if its bytes would decode.
                            if (!contentType.StartsWith("image/"))
                                return;
                            
                            // Payloads under 5120 bytes (5 KiB) are discarded before any decode is
                            // attempted.
                            if (imageBytes.Length < 5120)
                                return;
                            
                            // Try to load as BitmapImage to validate (decode-gated: never a
                            // full pixel buffer just to discard it)
                            var testImage = EvmeRen.Helpers.Imaging.GatedBitmap.FromBytes(imageBytes);
                            // A null result means the decode check failed, so the bytes are not
                            // written.
                            if (testImage == null)
                                return;

                            // Save image to disk using the actual game name
                            string safeName = System.IO.Path.GetInvalidFileNameChars().Aggregate(_currentGameName, (current, c) => current.Replace(c, '_'));
                            safeName = safeName.Trim();
                            string imgFolder = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "img", safeName);
                            
                            if (!System.IO.Directory.Exists(imgFolder))
                                System.IO.Directory.CreateDirectory(imgFolder);
                            
                            string imagePath = System.IO.Path.Combine(imgFolder, filename);
                            // An existing file with the same name is overwritten.
                            System.IO.File.WriteAllBytes(imagePath, imageBytes);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Silently fail
            }
        }

        /// <summary>
        /// Fetches playtime from GOG API for a specific game
        /// </summary>
        private async Task<int> FetchGogPlaytimeAsync(long gameId, string accessToken, string userId)
        {
            // Returns the summed session minutes. It returns 0 on a failed request, a null body or
            // any exception, so 0 also means "unknown".
            try
            {
                string playtimeUrl = $"https://gameplay.gog.com/games/{gameId}/users/{userId}/sessions";
                _httpClient.DefaultRequestHeaders.Clear();
                // The GOG token replaces whatever Authorization a previous SteamGridDB call left
                // on the shared client.
                _httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {accessToken}");

                var response = await _httpClient.GetAsync(playtimeUrl);
                if (response.IsSuccessStatusCode)
                {
                    string responseContent = await response.Content.ReadAsStringAsync();
                    var sessions = System.Text.Json.JsonSerializer.Deserialize<List<GogPlaytimeSession>>(responseContent);
                    if (sessions != null)
                    {
                        // Sessions with a null time count as 0. For example, times 30, null and 45
                        // give 75. Enumerable.Sum over int is checked, so an overflow throws and
                        // the method returns 0.
                        int totalMinutes = sessions.Sum(s => s.time ?? 0);
                        return totalMinutes;
                    }
                }
            }
            catch (Exception)
            {
                // Silently fail
            }

            return 0;
        }

        /// <summary>
        /// Gets the install path for a GOG game by searching all GOG library paths from settings
        /// </summary>
        private async Task<string> GetGOGGameInstallPath(string gameName)
        {
            // Probes each library root in order. It tries <root>\Games\<title> and <root>\<title>
            // first, then the root's immediate subfolders whose normalized name equals the
            // normalized title. The first hit wins, and "N/A" means nothing matched.
            try
            {
                string normalizedName = NormalizeGameName(gameName);
                var directories = LoadDirectoriesFromSettings();
                
                // Check GOG Galaxy default path
                string gogGalaxyPath = @"C:\Program Files (x86)\GOG Galaxy\";
                // The default Galaxy folder is appended only if it exists and is not already
                // listed, compared case-insensitively.
                if (System.IO.Directory.Exists(gogGalaxyPath) && !directories.Contains(gogGalaxyPath, StringComparer.OrdinalIgnoreCase))
                {
                    directories.Add(gogGalaxyPath);
                }
                
                foreach (var directory in directories)
                {
                    // Roots that vanished since they were listed are skipped rather than throwing.
                    if (!System.IO.Directory.Exists(directory))
                        continue;
                    
                    // Look for game folder matching the name
                    string[] commonPaths = new[]
                    {
                        System.IO.Path.Combine(directory, "Games", gameName),
                        System.IO.Path.Combine(directory, gameName)
                    };
                    
                    foreach (var path in commonPaths)
                    {
                        if (System.IO.Directory.Exists(path))
                        {
                            return path;
                        }
                    }
                    
                    // If not found in common paths, search subdirectories
                    try
                    {
                        // Only one level below the root is examined, so an install nested deeper
                        // is not found by this pass.
                        var subdirs = System.IO.Directory.GetDirectories(directory, "*", System.IO.SearchOption.TopDirectoryOnly);
                        foreach (var subdir in subdirs)
                        {
                            string dirName = System.IO.Path.GetFileName(subdir);
                            string normalizedDirName = NormalizeGameName(dirName);
                            
                            // This is exact ordinal equality, whereas CheckIfGOGGameInstalled
                            // compares normalized names ignoring case.
                            if (normalizedDirName == normalizedName)
                            {
                                return subdir;
                            }
                        }
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // Access denied on one root moves on to the next. Any other exception ends
                        // the whole search with "N/A".
                        continue;
                    }
                }
            }
            catch (Exception)
            {
                // Silently fail
            }
            
            return "N/A";
        }

        /// <summary>
        /// Gets the size of a folder in GB.
        /// </summary>
        private async Task<string> GetFolderSize(string folderPath)
        {
            // Returns "N/A" for a missing folder or any I/O error, such as one unreadable
            // subfolder.
            try
            {
                if (!System.IO.Directory.Exists(folderPath))
                    return "N/A";

                var dirInfo = new System.IO.DirectoryInfo(folderPath);
                // Sums every file at all depths. A folder of 3,221,225,472 bytes yields 3221225472
                // / 1073741824 = 3.00, formatted "3.00 GB" with the current culture's decimal
                // separator.
                long totalSize = dirInfo.EnumerateFiles("*", System.IO.SearchOption.AllDirectories).Sum(fi => fi.Length);
                double sizeInGB = totalSize / (1024.0 * 1024.0 * 1024.0);
                return $"{sizeInGB:F2} GB";
            }
            catch (Exception)
            {
                return "N/A";
            }
        }

        /// <summary>
        /// Checks if a GOG game is currently installed on disk.
        /// </summary>
        private bool CheckIfGOGGameInstalled(string gameName)
        {
            // Matches by normalized title, ignoring case, against the snapshot
            // PopulateGOGInstalledGamesMap publishes. It never compares GOG IDs, and it reflects
            // disk state only as of the last snapshot refresh.
            var normalizedName = NormalizeGameName(gameName);

            // Check installed GOG game names
            foreach (var libraryGameName in _mainWindow.ViewModel.ListofGOGGameNamesArray)
            {
                var normalizedLibName = NormalizeGameName(libraryGameName);
                if (string.Equals(normalizedName, normalizedLibName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Fetches just the game name from GOG API without downloading images (for skipping)
        /// </summary>
        private async Task<string?> FetchGogGameNameOnly(long gameId)
        {
            // Fetches the public product record without authentication. It applies the same
            // "product_title_" rule as CreateGameDataFromGogApi. It returns "" rather than null on
            // any failure or when "title" is absent.
            try
            {
                string productUrl = $"https://api.gog.com/products/{gameId}";
                // Clearing the headers keeps a previous bearer token from being sent to the
                // product endpoint.
                _httpClient.DefaultRequestHeaders.Clear();
                var response = await _httpClient.GetAsync(productUrl);
                if (response.IsSuccessStatusCode)
                {
                    string responseContent = await response.Content.ReadAsStringAsync();
                    using var doc = JsonDocument.Parse(responseContent);
                    if (doc.RootElement.TryGetProperty("title", out var titleElement))
                    {
                        string title = titleElement.GetString() ?? "";
                        // A key-shaped title is resolved the same way CreateGameDataFromGogApi does.
                        if (title.StartsWith("product_title_"))
                        {
                            if (doc.RootElement.TryGetProperty("slug", out var slugElement))
                            {
                                string slug = slugElement.GetString() ?? "";
                                title = GetNameFromSlug(slug, gameId);
                            }
                            else
                            {
                                // A key-shaped title with no slug falls back to "GOG Game <id>",
                                // matching the naming in CreateGameDataFromGogApi.
                                title = $"GOG Game {gameId}";
                            }
                        }
                        return title;
                    }
                }
            }
            catch (Exception)
            {
                // Silently fail
            }
            return "";
        }

        /// <summary>
        /// Creates GameData from GOG API response with full metadata and images.
        /// </summary>
        public async Task<GameData?> CreateGameDataFromGogApi(long gameId, string accessToken, string userId, bool forceInstalled = false, string? preSetExePath = null, Dictionary<long, (bool isInstalled, string? exePath)>? preSetGameData = null)
        {
            // The GOG product request is mandatory; null is returned only if it fails, does not
            // parse, or an exception escapes. Each later enrichment stage (SteamGridDB text,
            // score, playtime, install detection, release date, Steam metadata) is guarded. A
            // failing stage leaves its fields at their defaults instead of aborting.
            try
            {
                // expand=description adds description.full, which is the field read below.
                string productUrl = $"https://api.gog.com/products/{gameId}?expand=description,screenshots";
                _httpClient.DefaultRequestHeaders.Clear();
                var response = await _httpClient.GetAsync(productUrl);

                if (response.IsSuccessStatusCode)
                {
                    string responseContent = await response.Content.ReadAsStringAsync();
                    var product = System.Text.Json.JsonSerializer.Deserialize<GogProduct>(responseContent);

                    if (product != null)
                    {
                        // Extract rich metadata
                        string coverUrl = "";
                        string backgroundUrl = "";

                        // The "https:" prefix assumes GOG returns protocol-relative values such as
                        // "//host/path".
                        if (product.images != null)
                        {
                            if (!string.IsNullOrEmpty(product.images.logo2x)) {
                                coverUrl = "https:" + product.images.logo2x;
                            }
                            else if (!string.IsNullOrEmpty(product.images.logo)) {
                                coverUrl = "https:" + product.images.logo;
                            }

                            // Background priority is cover2x, cover, sidebar2x, sidebar, then
                            // background; the first non-empty value wins.
                            if (!string.IsNullOrEmpty(product.images.cover2x)) {
                                backgroundUrl = "https:" + product.images.cover2x;
                            }
                            else if (!string.IsNullOrEmpty(product.images.cover)) {
                                backgroundUrl = "https:" + product.images.cover;
                            }
                            else if (!string.IsNullOrEmpty(product.images.sidebar2x)) {
                                backgroundUrl = "https:" + product.images.sidebar2x;
                            }
                            else if (!string.IsNullOrEmpty(product.images.sidebar)) {
                                backgroundUrl = "https:" + product.images.sidebar;
                            }
                            else if (!string.IsNullOrEmpty(product.images.background)) {
                                backgroundUrl = "https:" + product.images.background;
                            }
                        }

                        string description = "";
                        if (product.description != null && product.description.full != null)
                        {
                            // Strip HTML tags from the description
                            description = StripHtmlTags(product.description.full);
                        }

                        string developer = "";
                        // Blank names are dropped before joining, so ["A", "", "B"] gives "A, B".
                        // A list of only blanks yields "".
                        if (product.developers != null && product.developers.Count > 0)
                            developer = string.Join(", ", product.developers.Select(d => d.name).Where(n => !string.IsNullOrEmpty(n)));

                        string publisher = "";
                        if (product.publishers != null && product.publishers.Count > 0)
                            publisher = string.Join(", ", product.publishers.Select(p => p.name).Where(n => !string.IsNullOrEmpty(n)));

                        string genre = "";
                        if (product.genres != null && product.genres.Count > 0)
                            genre = string.Join(", ", product.genres.Where(g => !string.IsNullOrEmpty(g)));

                        // Clean game title
                        string gameTitle = product.title ?? $"GOG Game {gameId}";
                        if (gameTitle.StartsWith("product_title_"))
                        {
                            if (!string.IsNullOrEmpty(product.slug))
                            {
                                gameTitle = GetNameFromSlug(product.slug, gameId);
                            }
                            else
                            {
                                gameTitle = $"GOG Game {gameId}";
                            }
                        }

                        // Try to get game info from SteamGridDB for better description and genre
                        string sgdbGameIdStr = "";
                        try
                        {
                            string sgdbSearchUrl = $"https://www.steamgriddb.com/api/v2/search/autocomplete/{Uri.EscapeDataString(gameTitle)}";
                            _httpClient.DefaultRequestHeaders.Clear();
                            // The SteamGridDB key replaces any header left by an earlier request
                            // on the shared client.
                            _httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {SteamGridDbApiKey}");

                            await Task.Delay(100); // Rate limiting
                            var sgdbResponse = await _httpClient.GetAsync(sgdbSearchUrl);
                            if (sgdbResponse.IsSuccessStatusCode)
                            {
                                string sgdbJson = await sgdbResponse.Content.ReadAsStringAsync();
                                var sgdbDoc = System.Text.Json.JsonSerializer.Deserialize<SteamGridDbSearchResult>(sgdbJson);

                                if (sgdbDoc?.data != null && sgdbDoc.data.Count > 0)
                                {
                                    sgdbGameIdStr = sgdbDoc.data[0].id.ToString();

                                    // Get detailed info
                                    string sgdbGameUrl = $"https://www.steamgriddb.com/api/v2/games/game/{sgdbGameIdStr}";
                                    var sgdbGameResponse = await _httpClient.GetAsync(sgdbGameUrl);

                                    if (sgdbGameResponse.IsSuccessStatusCode)
                                    {
                                        string sgdbGameJson = await sgdbGameResponse.Content.ReadAsStringAsync();
                                        var sgdbGameDoc = System.Text.Json.JsonSerializer.Deserialize<SteamGridDbGameDetails>(sgdbGameJson);

                                        if (sgdbGameDoc?.data != null)
                                        {
                                            // Get description if GOG description is empty
                                            if (string.IsNullOrEmpty(description) && !string.IsNullOrEmpty(sgdbGameDoc.data.description))
                                            {
                                                description = sgdbGameDoc.data.description;
                                            }

                                            // Get genre if GOG genre is empty
                                            if (string.IsNullOrEmpty(genre) && sgdbGameDoc.data.genres != null && sgdbGameDoc.data.genres.Count > 0)
                                            {
                                                var genres = sgdbGameDoc.data.genres.Select(g => g.name).Where(n => !string.IsNullOrEmpty(n)).ToList();
                                                genre = string.Join(", ", genres);
                                            }

                                            // Get release date if available
                                            if (string.IsNullOrEmpty(product.release_date) && !string.IsNullOrEmpty(sgdbGameDoc.data.release_date))
                                            {
                                                // The SteamGridDB date is copied into the product
                                                // object only when GOG supplied none.
                                                product.release_date = sgdbGameDoc.data.release_date;
                                            }

                                            // Get developer/publisher if GOG doesn't have them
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
                            // Silently fail - SteamGridDB fallback is optional
                        }

                        // Get Metacritic score from Steam API
                        string metacriticScore = "N/A";
                        string metacriticUrl = "";
                        try
                        {
                            string steamSearchUrl = $"https://store.steampowered.com/api/storesearch/?term={Uri.EscapeDataString(gameTitle)}&l=english&cc=US";
                            _httpClient.DefaultRequestHeaders.Clear();
                            // Steam requests are sent with no Authorization header.
                            await Task.Delay(100); // Rate limiting
                            var steamSearchResponse = await _httpClient.GetAsync(steamSearchUrl);
                            if (steamSearchResponse.IsSuccessStatusCode)
                            {
                                string steamSearchJson = await steamSearchResponse.Content.ReadAsStringAsync();
                                using var steamSearchDoc = JsonDocument.Parse(steamSearchJson);
                                if (steamSearchDoc.RootElement.TryGetProperty("items", out var itemsElement) && itemsElement.GetArrayLength() > 0)
                                {
                                    var firstItem = itemsElement[0];
                                    if (firstItem.TryGetProperty("id", out var idElement))
                                    {
                                        // A non-numeric "id" makes GetInt32 throw, which routes
                                        // control to the IGDB attempt in the catch.
                                        int steamAppId = idElement.GetInt32();
                                        string steamDetailsUrl = $"https://store.steampowered.com/api/appdetails?appids={steamAppId}&l=english&cc=us";
                                        var steamDetailsResponse = await _httpClient.GetAsync(steamDetailsUrl);
                                        if (steamDetailsResponse.IsSuccessStatusCode)
                                        {
                                            string steamDetailsJson = await steamDetailsResponse.Content.ReadAsStringAsync();
                                            using var steamDetailsDoc = JsonDocument.Parse(steamDetailsJson);
                                            // The appdetails reply is keyed by the app ID as a
                                            // string, shaped like {"<id>": {"data": {"metacritic":
                                            // {"score": .., "url": ..}}}}.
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
                                                // This IGDB lookup runs only when Steam answered
                                                // successfully but had no metacritic data. An
                                                // unsuccessful search or details status leaves "N/A"
                                                // without trying IGDB.
                                                var gameImageManager = new GameImageManager();
                                                var igdbScore = await gameImageManager.FetchIgdbMetacriticScoreAsync(gameTitle);
                                                if (!string.IsNullOrEmpty(igdbScore))
                                                {
                                                    metacriticScore = igdbScore;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                            try {
                                var gameImageManager = new GameImageManager();
                                var igdbScore = await gameImageManager.FetchIgdbMetacriticScoreAsync(gameTitle);
                                if (!string.IsNullOrEmpty(igdbScore))
                                {
                                    metacriticScore = igdbScore;
                                }
                            } catch (Exception) { }
                        }

                        // Try to fetch playtime from GOG API
                        int playtimeMinutes = await FetchGogPlaytimeAsync(gameId, accessToken, userId);
                        // Minutes are stored as text. For example, 75 becomes "75 minutes", and 0
                        // becomes an empty string.
                        string playtime = playtimeMinutes > 0 ? $"{playtimeMinutes} minutes" : "";

                        // Check local library files for installation status
                        bool gameHasPreSetData = preSetGameData != null && preSetGameData.ContainsKey(gameId);
                        // A per-game entry in preSetGameData overrides both preSetExePath and the
                        // flag. For example, forceInstalled false with entry (true, null) marks
                        // the game installed and leaves its path to GetGOGGameInstallPath.
                        bool forceInstalledForGame = forceInstalled || (gameHasPreSetData && preSetGameData![gameId].isInstalled);
                        string? preSetExePathForGame = gameHasPreSetData ? preSetGameData![gameId].exePath : preSetExePath;
                        
                        // Without a forced or preset installed flag, installation is judged only
                        // by the title snapshot.
                        bool isInstalled = forceInstalledForGame || CheckIfGOGGameInstalled(gameTitle);
                        string status = isInstalled ? "INSTALLED" : "NOT INSTALLED";
                        // An uninstalled game always gets "N/A". An installed one uses the preset
                        // path if given, otherwise a directory search that may itself return
                        // "N/A".
                        string path = isInstalled ? (preSetExePathForGame ?? await GetGOGGameInstallPath(gameTitle)) : "N/A";
                        // Size is measured only when a real folder path is known.
                        string sizeInGB = (isInstalled && path != "N/A") ? await GetFolderSize(path) : "N/A";

                        // Load from URL if portrait not available from API
                        BitmapImage? coverImage = null;
                        string finalCoverPath = coverUrl;

                        // When GOG supplied no logo, the packaged placeholder portrait is decoded.
                        // Only then does coverImage become non-null and finalCoverPath become the
                        // pack URI.
                        if (string.IsNullOrEmpty(coverUrl))
                        {
                            // No cover from the API: fall back to the packed placeholder portrait.
                            try
                            {
                                string fStock = "pack://application:,,,/img/placeholder_portrait.png";
                                System.Windows.Resources.StreamResourceInfo? streamInfo =
                                    System.Windows.Application.GetResourceStream(new Uri(fStock));
                                if (streamInfo != null)
                                {
                                    coverImage = EvmeRen.Helpers.Imaging.GatedBitmap.FromStream(streamInfo.Stream);
                                    if (coverImage != null)
                                    {
                                        finalCoverPath = fStock;
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                // If fallback loading fails, leave it as is
                            }
                        }

                        // Release date fallback
                        var (fallbackReleaseDate, fallbackReleaseYear) = await EvmeRen.Services.Platform.ReleaseDateFallbackService.FetchReleaseDateWithFallbackAsync(
                            gameTitle, gameId.ToString(), "GOG");
                        // An empty or "N/A" fallback keeps "N/A". The Steam merge below treats
                        // that value as missing and may replace it.
                        string releaseDate = !string.IsNullOrEmpty(fallbackReleaseDate) && fallbackReleaseDate != "N/A"
                            ? fallbackReleaseDate
                            : "N/A"; // Keep existing "N/A" behavior when no fallback data
                        string releaseYear = !string.IsNullOrEmpty(fallbackReleaseYear) ? fallbackReleaseYear : "";

                        // Fetch metadata from Steam Store as fallback for missing fields
                        var steamDetails = await EvmeRen.Helpers.GameMetadataResolver.FetchAsync(gameTitle);
                        
                        // Generate thumbnail for row display optimization
                        string? rowThumbnailPath = null;
                        // File.Exists is false for an https URL or a pack URI, so a thumbnail is
                        // produced here only when finalCoverPath is a local file.
                        if (!string.IsNullOrEmpty(finalCoverPath) && System.IO.File.Exists(finalCoverPath))
                        {
                            try
                            {
                                rowThumbnailPath = EvmeRen.Services.Platform.ImageStorageService.GenerateAndSaveRowThumbnail(finalCoverPath, gameTitle);
                            }
                            catch (Exception)
                            {
                                // Silently fail thumbnail generation
                            }
                        }
                        
                        // The library ID comes from the main window, not from GOG; the GOG ID is
                        // kept in AppId. Install date and time use local time, while
                        // AddedTimestampUtc uses UTC.
                        var gameData = new GameData
                        {
                            ID = _mainWindow.GenerateGameId(),
                            Name = gameTitle,
                            Status = status,
                            Action = isInstalled ? "PLAY" : "INSTALL",
                            CoverImagePath = finalCoverPath,
                            RowThumbnailPath = rowThumbnailPath, // Thumbnail for row display optimization
                            Cover = coverImage, // Preloaded to avoid UI freeze
                            CustomBackgroundImagePath = backgroundUrl,
                            LogoImagePath = "", // Not provided by GOG API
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
                            TimeInstalled = DateTime.Now.ToString("HH:mm"),
                            CompletionTime = playtime,
                            Platform = "GOG",
                            Path = path,

                            SizeInGB = sizeInGB,
                            AppId = gameId.ToString(),
                            MetacriticScore = metacriticScore,
                            MetacriticUrl = metacriticUrl,
                            PlatformUsername = _mainWindow.ViewModel.GogProfileName,
                            PlatformCountry = _mainWindow.ViewModel.GogCountryCode,
                            PlatformFlag = _mainWindow.ViewModel.GogCountryFlagUrl,
                            PlatformMemberSince = _mainWindow.ViewModel.GogMemberSince,
                            PlatformAvatar = _mainWindow.ViewModel.GogAvatarUrl,
                            GogUserId = _mainWindow.ViewModel.GogUserId // Logged-in GOG account
                        };

                        // Fill in missing metadata from Steam Store API
                        if (steamDetails != null)
                        {
                            // Only assign if currently empty or "N/A"
                            if (string.IsNullOrEmpty(developer) || developer == "N/A") gameData.Developer = steamDetails.Developer;
                            // The developer, publisher, genre and score checks test the locals
                            // captured before construction, so the resolver overwrites only values
                            // that were empty or "N/A" at that point.
                            if (string.IsNullOrEmpty(publisher) || publisher == "N/A") gameData.Publisher = steamDetails.Publisher;
                            if (string.IsNullOrEmpty(genre) || genre == "N/A") gameData.Genre = steamDetails.Genre;
                            // When the release date comes from Steam, a year is extracted if none
                            // was set. For example, "Nov 10, 2011" matches \b(19|20)\d{2}\b and
                            // gives "2011".
                            if (string.IsNullOrEmpty(releaseDate) || releaseDate == "N/A")
                            {
                                gameData.ReleaseDate = steamDetails.ReleaseDate;
                                if (string.IsNullOrEmpty(gameData.ReleaseYear) && !string.IsNullOrEmpty(steamDetails.ReleaseDate))
                                {
                                    var yearMatch = System.Text.RegularExpressions.Regex.Match(steamDetails.ReleaseDate, @"\b(19|20)\d{2}\b");
                                    if (yearMatch.Success)
                                        gameData.ReleaseYear = yearMatch.Value;
                                }
                            }
                            if (string.IsNullOrEmpty(metacriticScore) || metacriticScore == "N/A") gameData.MetacriticScore = steamDetails.MetacriticScore;
                            // These fields are not set in the initializer above, so they take the
                            // resolver's values unless GameData itself gives them a non-empty
                            // default.
                            if (string.IsNullOrEmpty(gameData.GamePrice)) gameData.GamePrice = steamDetails.GamePrice;
                            if (string.IsNullOrEmpty(gameData.GameWebsite)) gameData.GameWebsite = steamDetails.GameWebsite;
                            if (string.IsNullOrEmpty(gameData.ControllerSupport)) gameData.ControllerSupport = steamDetails.ControllerSupport;
                            // IsEmptyOrNa also treats whitespace and "n/a" in any case as empty,
                            // which the plain IsNullOrEmpty checks do not.
                            if (IsEmptyOrNa(gameData.GameMode)) gameData.GameMode = steamDetails.GameMode;
                            // Explicit-only restriction flag — never unset by other sources.
                            if (steamDetails.SupportsPlayingTogether) gameData.SupportsPlayingTogether = true;
                            if (string.IsNullOrWhiteSpace(gameData.GameModes) && !string.IsNullOrWhiteSpace(steamDetails.GameModes)) gameData.GameModes = steamDetails.GameModes;
                            if (string.IsNullOrEmpty(gameData.NewsHeadline)) gameData.NewsHeadline = steamDetails.NewsHeadline;
                            if (string.IsNullOrEmpty(gameData.NewsLink)) gameData.NewsLink = steamDetails.NewsLink;
                            if (string.IsNullOrEmpty(gameData.LatestNewsDescription)) gameData.LatestNewsDescription = steamDetails.LatestNewsDescription;
                            if (string.IsNullOrEmpty(gameData.LatestArticleHeadline)) gameData.LatestArticleHeadline = steamDetails.LatestArticleHeadline;
                            if (string.IsNullOrEmpty(gameData.LatestArticleLink)) gameData.LatestArticleLink = steamDetails.LatestArticleLink;
                            if (string.IsNullOrEmpty(gameData.LatestArticleDescription)) gameData.LatestArticleDescription = steamDetails.LatestArticleDescription;
                            // Dates count as missing only when they equal default(DateTime).
                            if (gameData.NewsDate == default) gameData.NewsDate = steamDetails.NewsDate;
                            if (gameData.LatestArticleDate == default) gameData.LatestArticleDate = steamDetails.LatestArticleDate;
                        }

                        return gameData;
                    }
                }
            }
            catch (Exception)
            {
                // Silently fail
            }

            // Reached when the product request fails, the body deserializes to null, or an
            // exception escapes the outer try.
            return null;
        }

        /// <summary>
        /// Parses a GOG goggame-*.info file to extract game name and ID
        /// </summary>
        public (string? gameName, long gameId) ParseGogGameInfoFile(string filePath)
        {
            // Takes the ID from the file name and the title from the JSON "name" property. It
            // returns (null, id) when there is no name, and (null, 0) for a missing file or any
            // read or parse error, even if the file name held a valid ID.
            try
            {
                if (!System.IO.File.Exists(filePath))
                {
                    return (null, 0);
                }

                // Extract game ID from filename (e.g., "goggame-2009590471.info" -> 2009590471)
                var fileName = System.IO.Path.GetFileNameWithoutExtension(filePath);
                long gameId = 0;
                if (fileName.StartsWith("goggame-"))
                {
                    // 8 is the length of "goggame-". For example, "goggame-123" leaves "123",
                    // which parses to 123.
                    var idPart = fileName.Substring(8); // Remove "goggame-" prefix
                    // A non-numeric suffix leaves gameId at 0, which PopulateGOGInstalledGamesMap
                    // rejects.
                    if (long.TryParse(idPart, out long id))
                    {
                        gameId = id;
                    }
                }

                string content = System.IO.File.ReadAllText(filePath);
                using var doc = JsonDocument.Parse(content);

                // Try to get game name from JSON (GOG files might have name property)
                if (doc.RootElement.TryGetProperty("name", out var nameElement))
                {
                    // A JSON null gives a null name. A non-string value makes GetString throw,
                    // producing (null, 0).
                    string? gameName = nameElement.GetString();
                    return (gameName, gameId);
                }

                // If no name property, return null (will lookup ID from API)
                return (null, gameId);
            }
            catch (Exception)
            {
                // Silently fail
            }

            return (null, 0);
        }

        /// <summary>
        /// Populates the GOG installed games map by scanning GOG Galaxy library directories.
        /// </summary>
        public async Task PopulateGOGInstalledGamesMap()
        {
            // Rebuilds two snapshots, normalized titles and GOG IDs, from every goggame-*.info
            // file under the library roots, then replaces the view-model arrays in one UI-thread
            // call. A failure outside the per-root loop publishes empty arrays instead.
            try
            {
                var installedGameNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var installedGameIds = new HashSet<long>();

                // Default: Check GOG Galaxy library directory
                var directories = LoadDirectoriesFromSettings();
                
                // If no directories configured, try to discover GOG Galaxy libraries
                if (directories.Count == 0)
                {
                    var discoveredLibraries = ScanDrivesForGOGGalaxy();
                    directories.AddRange(discoveredLibraries);
                    
                    // Save discovered libraries to settings
                    if (discoveredLibraries.Count > 0)
                    {
                        foreach (var dir in discoveredLibraries)
                        {
                            SaveGOGLibraryToSettings(dir);
                        }
                    }
                }

                // Also check default GOG Galaxy path
                string gogGalaxyPath = @"C:\Program Files (x86)\GOG Galaxy\";
                // The default Galaxy folder is scanned too when it exists and is not already
                // listed, compared case-insensitively.
                if (System.IO.Directory.Exists(gogGalaxyPath) && !directories.Contains(gogGalaxyPath, StringComparer.OrdinalIgnoreCase))
                {
                    directories.Add(gogGalaxyPath);
                }

                int totalFilesScanned = 0;
                int totalDirsScanned = 0;

                foreach (var directory in directories)
                {
                    if (!System.IO.Directory.Exists(directory))
                    {
                        continue;
                    }

                    try
                    {
                        // The search is recursive. An inaccessible folder anywhere below makes
                        // GetFiles throw, so that whole root contributes nothing.
                        var infoFiles = System.IO.Directory.GetFiles(directory, "goggame-*.info", System.IO.SearchOption.AllDirectories);
                        totalFilesScanned += infoFiles.Length;

                        foreach (var infoFile in infoFiles)
                        {
                            var (gameName, gameId) = ParseGogGameInfoFile(infoFile);

                            // A file counts only if it yields both a title and a positive ID, so
                            // name-less files and unparsable IDs are ignored.
                            if (!string.IsNullOrEmpty(gameName) && gameId > 0)
                            {
                                var normalizedName = NormalizeGameName(gameName);
                                // After normalization, titles are compared case-insensitively
                                // because of the set's comparer.
                                if (!installedGameNames.Contains(normalizedName))
                                {
                                    installedGameNames.Add(normalizedName);
                                }
                                if (!installedGameIds.Contains(gameId))
                                {
                                    installedGameIds.Add(gameId);
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Silently fail and continue with next directory
                    }
                    
                    totalDirsScanned++;
                }

                // Keep snapshot caches in sync with caller-driven refreshes.
                _mainWindow.Dispatcher.Invoke(() =>
                {
                    _mainWindow.ViewModel.ListofGOGGameNamesArray = installedGameNames.ToArray();
                    _mainWindow.ViewModel.ListofGOGGameIDsArray = installedGameIds.ToArray();
                });
            }
            catch (Exception)
            {
                // Silently fail
                _mainWindow.Dispatcher.Invoke(() =>
                {
                    _mainWindow.ViewModel.ListofGOGGameNamesArray = new string[0];
                    _mainWindow.ViewModel.ListofGOGGameIDsArray = new long[0];
                });
            }
        }


        /// <summary>
        /// Loads GOG library directories from SettingsManager.
        /// </summary>
        public List<string> LoadDirectoriesFromSettings()
        {
            // Keeps only non-blank entries that exist on disk right now, preserving their order
            // and any duplicates. An error returns whatever had been gathered so far.
            var directories = new List<string>();

            try
            {
                var paths = EvmeRen.Services.Core.SettingsService.GetDirectoriesFromSettings();
                foreach (var line in paths)
                {
                    if (!string.IsNullOrWhiteSpace(line) && System.IO.Directory.Exists(line))
                    {
                        directories.Add(line);
                    }
                }
            }
            catch (Exception)
            {
                // Return empty list on error
            }

            return directories;
        }

        /// <summary>
        /// Scans drives for GOG Galaxy library directories
        /// </summary>
        private List<string> ScanDrivesForGOGGalaxy()
        {
            // Only ready fixed drives are probed. On "D:\" the candidates are D:\GOG Galaxy,
            // D:\Games\GOG Galaxy, D:\Program Files (x86)\GOG Galaxy and D:\Program Files\GOG
            // Galaxy. Each must pass IsGOGGalaxyLibrary and is added once, ignoring case.
            var discovered = new List<string>();
            try
            {
                var drives = System.IO.DriveInfo.GetDrives();
                foreach (var drive in drives)
                {
                    if (!drive.IsReady || drive.DriveType != System.IO.DriveType.Fixed)
                        continue;
                    
                    try
                    {
                        // Check for GOG Galaxy folder structure
                        var gogGalaxyPaths = new[]
                        {
                            System.IO.Path.Combine(drive.Name, "GOG Galaxy"),
                            System.IO.Path.Combine(drive.Name, "Games", "GOG Galaxy"),
                            System.IO.Path.Combine(drive.Name, "Program Files (x86)", "GOG Galaxy"),
                            System.IO.Path.Combine(drive.Name, "Program Files", "GOG Galaxy")
                        };
                        
                        foreach (var path in gogGalaxyPaths)
                        {
                            if (System.IO.Directory.Exists(path) && IsGOGGalaxyLibrary(path))
                            {
                                if (!discovered.Contains(path, StringComparer.OrdinalIgnoreCase))
                                {
                                    discovered.Add(path);
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // A failure on one drive skips only that drive.
                        continue;
                    }
                }
            }
            catch (Exception)
            {
                // Silently fail
            }
            
            return discovered;
        }
        
        /// <summary>
        /// Checks if a directory contains GOG Galaxy library structure
        /// </summary>
        private bool IsGOGGalaxyLibrary(string path)
        {
            try
            {
                // A GOG Galaxy folder has GalaxyClient.exe or the storage folder.
                var galaxyClientPath = System.IO.Path.Combine(path, "GalaxyClient.exe");
                var storagePath = System.IO.Path.Combine(path, "storage");
                
                // Either marker is enough: the client executable file or a "storage" subfolder.
                return System.IO.File.Exists(galaxyClientPath) || System.IO.Directory.Exists(storagePath);
            }
            catch (Exception)
            {
                return false;
            }
        }
        
        /// <summary>
        /// Saves a GOG library directory to SettingsManager
        /// </summary>
        private void SaveGOGLibraryToSettings(string directory)
        {
            try
            {
                // Blank paths are ignored and never written.
                if (string.IsNullOrWhiteSpace(directory))
                    return;
                
                // Read existing settings
                var existingPaths = EvmeRen.Services.Core.SettingsService.GetDirectories();
                
                // Add new directory if not already present
                if (!existingPaths.Contains(directory, StringComparer.OrdinalIgnoreCase))
                {
                    // A read-modify-write of the directory list. The path is appended and saved
                    // only when absent, compared case-insensitively, so repeated discovery does
                    // not grow the list.
                    existingPaths.Add(directory);
                    EvmeRen.Services.Core.SettingsService.SetDirectories(existingPaths);
                }
            }
            catch (Exception)
            {
                // Silently fail
            }
        }

        /// <summary>
        /// Encrypts a string using MainWindow's EncryptString method.
        /// </summary>
        private string? EncryptString(string content)
        {
            // Finds a non-public static method named EncryptString on MainWindow by reflection and
            // invokes it. The result is null if the method is absent, the call throws, or it
            // returns a non-string.
            try
            {
                // Use reflection to access MainWindow's EncryptString method
                var encryptMethod = typeof(MainWindow).GetMethod("EncryptString",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                if (encryptMethod != null)
                {
                    var result = encryptMethod.Invoke(null, new object[] { content });
                    return result as string;
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Decrypts a string using MainWindow's DecryptString method.
        /// </summary>
        private string? DecryptString(string encryptedContent)
        {
            // Mirrors EncryptString using MainWindow's non-public static DecryptString, with the
            // same null results for a missing method, a thrown exception or a non-string result.
            try
            {
                // Use reflection to access MainWindow's DecryptString method
                var decryptMethod = typeof(MainWindow).GetMethod("DecryptString",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                if (decryptMethod != null)
                {
                    var result = decryptMethod.Invoke(null, new object[] { encryptedContent });
                    return result as string;
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Updates GOG resume state after adding a game (removes it from pending list)
        /// </summary>
        public void UpdateGOGResumeAfterGameAdd(string gameName)
        {
            // Removes every pending entry exactly equal to gameName (ordinal, case-sensitive),
            // then rewrites both resume files through SaveGOGResumeState.
            try
            {
                // Remove from GOGResumeArray
                var updatedPending = _mainWindow.ViewModel.GOGResumeArray.Where(g => g != gameName).ToArray();
                _mainWindow.ViewModel.GOGResumeArray = updatedPending;

                // Save updated state
                SaveGOGResumeState();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Callers receive the same list instance the field holds, so changes they make are visible
        /// to SaveGOGResumeState.
        /// </summary>
        public List<long> GetSavedGameIds() => _savedGameIds;
        public string? GetSavedAccessToken() => _savedAccessToken;
        public string? GetSavedUserId() => _savedUserId;

        /// <summary>
        /// Saves GOG resume state to file
        /// </summary>
        private void SaveGOGResumeState()
        {
            // Writes two files. The state file holds "NeedResume", the marker line, then the
            // pending titles. The metadata file holds "NeedResume", AccessToken, UserId and
            // GameIds lines, then the marker and titles. Each goes to a .tmp file first, then is
            // moved over the target with overwrite, so a write that fails midway leaves the
            // previous file intact.
            try
            {
                // Save state file
                var stateContent = new List<string>();
                stateContent.Add("NeedResume");
                stateContent.Add("----------RESUME HERE----------");
                stateContent.AddRange(_mainWindow.ViewModel.GOGResumeArray);

                string stateFileTempPath = _mainWindow.GOGResumeStateFilePath + ".tmp";
                EncryptedLineFile.WriteLines(stateFileTempPath, stateContent);
                System.IO.File.Move(stateFileTempPath, _mainWindow.GOGResumeStateFilePath, true);

                // Save metadata file
                var metadataContent = new List<string>();
                metadataContent.Add("NeedResume");
                // A null token or user ID interpolates as an empty value, so it loads back as ""
                // rather than null.
                metadataContent.Add($"AccessToken:{_savedAccessToken}");
                metadataContent.Add($"UserId:{_savedUserId}");
                // For example, IDs [12, 34] give "GameIds:12,34". An empty list gives "GameIds:",
                // which LoadGOGResumeState parses back to an empty list.
                metadataContent.Add($"GameIds:{string.Join(",", _savedGameIds)}");
                metadataContent.Add("----------RESUME HERE----------");
                metadataContent.AddRange(_mainWindow.ViewModel.GOGResumeArray);

                string metadataFileTempPath = _mainWindow.GOGResumeArrayFilePath + ".tmp";
                EncryptedLineFile.WriteLines(metadataFileTempPath, metadataContent);
                System.IO.File.Move(metadataFileTempPath, _mainWindow.GOGResumeArrayFilePath, true);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Clears GOG resume state
        /// </summary>
        public void ClearGOGResumeState()
        {
            // Both files are replaced with the single line "NoResume", which LoadGOGResumeState
            // reads as "nothing to resume". The view model is reset only if both writes succeed.
            try
            {
                // Clear state file
                string stateFileTempPath = _mainWindow.GOGResumeStateFilePath + ".tmp";
                EncryptedLineFile.WriteText(stateFileTempPath, "NoResume");
                System.IO.File.Move(stateFileTempPath, _mainWindow.GOGResumeStateFilePath, true);

                // Clear metadata file
                string metadataFileTempPath = _mainWindow.GOGResumeArrayFilePath + ".tmp";
                EncryptedLineFile.WriteText(metadataFileTempPath, "NoResume");
                System.IO.File.Move(metadataFileTempPath, _mainWindow.GOGResumeArrayFilePath, true);

                _mainWindow.ViewModel.GOGResumeArray = new string[0];
                _mainWindow.ViewModel.GOGNeedResume = false;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Loads GOG resume state from file
        /// </summary>
        public void LoadGOGResumeState()
        {
            // Resume is off when the state file is missing or empty, when its first line is
            // "NoResume", or when the marker line is absent. Any other first line proceeds, so the
            // "NeedResume" line itself is never checked.
            try
            {
                // Check state file first
                if (!System.IO.File.Exists(_mainWindow.GOGResumeStateFilePath))
                {
                    _mainWindow.ViewModel.GOGNeedResume = false;
                    return;
                }

                var stateLines = EncryptedLineFile.ReadLines(_mainWindow.GOGResumeStateFilePath);

                if (stateLines.Length == 0)
                {
                    _mainWindow.ViewModel.GOGNeedResume = false;
                    return;
                }

                // Check if no resume is needed
                if (stateLines[0].Trim() == "NoResume")
                {
                    _mainWindow.ViewModel.GOGNeedResume = false;
                    return;
                }

                // Find the resume marker
                int resumeMarkerIndex = -1;
                for (int i = 0; i < stateLines.Length; i++)
                {
                    if (stateLines[i].Trim() == "----------RESUME HERE----------")
                    {
                        resumeMarkerIndex = i;
                        break;
                    }
                }

                if (resumeMarkerIndex == -1)
                {
                    _mainWindow.ViewModel.GOGNeedResume = false;
                    return;
                }

                // Read pending titles after the marker
                var pendingTitles = new List<string>();
                // Every non-blank line after the marker becomes a trimmed pending title.
                for (int i = resumeMarkerIndex + 1; i < stateLines.Length; i++)
                {
                    if (!string.IsNullOrWhiteSpace(stateLines[i]))
                    {
                        pendingTitles.Add(stateLines[i].Trim());
                    }
                }

                _mainWindow.ViewModel.GOGResumeArray = pendingTitles.ToArray();
                // The flag is set even when zero titles follow the marker.
                _mainWindow.ViewModel.GOGNeedResume = true;

                // Load metadata file
                if (System.IO.File.Exists(_mainWindow.GOGResumeArrayFilePath))
                {
                    var metadataLines = EncryptedLineFile.ReadLines(_mainWindow.GOGResumeArrayFilePath);

                    // Parse metadata
                    foreach (var line in metadataLines)
                    {
                        // Lines are matched by prefix. A key missing from the file leaves the
                        // corresponding field at its previous value.
                        if (line.StartsWith("AccessToken:"))
                        {
                            _savedAccessToken = line.Substring("AccessToken:".Length);
                        }
                        else if (line.StartsWith("UserId:"))
                        {
                            _savedUserId = line.Substring("UserId:".Length);
                        }
                        else if (line.StartsWith("GameIds:"))
                        {
                            var gameIdProp = line.Substring("GameIds:".Length);
                            // Entries that do not parse are dropped. For example, "12,abc,34"
                            // gives [12, 34].
                            _savedGameIds = gameIdProp.Split(',')
                                .Where(s => long.TryParse(s, out _))
                                .Select(long.Parse)
                                .ToList();
                        }
                    }
                }
            }
            catch (Exception)
            {
                // The view model is cleared on error, but any saved token, user ID or IDs parsed
                // before the failure stay in the fields.
                _mainWindow.ViewModel.GOGNeedResume = false;
                _mainWindow.ViewModel.GOGResumeArray = new string[0];
            }
        }

        /// <summary>
        /// Adds the imported GOG games to My Library in PC GAMES view
        /// </summary>
        public async Task<int> AddGameToMyLibrary(List<long> importedGameIds, string accessToken, string userId, Dictionary<long, (bool isInstalled, string? exePath)>? preSetGameData = null, bool skipSetup = false, bool suppressResults = false, bool forceInstalled = false)
        {
            // Returns the count of games added, including any count carried over from a resumed
            // run. It returns 0 after showing a notification if an unexpected exception escapes.
            try
            {
                // Ensure the installed-games map is up to date before duplicate checks.
                try
                {
                    // The installed-title snapshot must be current before CreateGameDataFromGogApi
                    // calls CheckIfGOGGameInstalled. A failed refresh is ignored.
                    await PopulateGOGInstalledGamesMap();
                }
                catch { }

                // Convert IDs to strings for tracking
                var titleArray = importedGameIds.Select(id => id.ToString()).ToList();

                // Check for existing resume state FIRST (BEFORE setting up UI)
                var existingResumeState = skipSetup ? null : GameAddingResumeService.LoadState(ResumePlatform.GOG);
                // A saved state counts as resumable only when its IsInProgress flag is set.
                bool isResumeMode = !skipSetup && existingResumeState != null && existingResumeState.IsInProgress;

                // Initialize tracking from existing state if resuming
                var alreadyAddedIds = new HashSet<string>();
                if (!skipSetup)
                {
                    // Store saved state for resume functionality
                    _savedGameIds = importedGameIds;
                    _savedAccessToken = accessToken;
                    _savedUserId = userId;

                    // Save games to TitleArray
                    _mainWindow.ViewModel.TitleArray = titleArray.ToArray();
                    _mainWindow.SaveTitleArray();
                    _mainWindow.ViewModel.TotalGamesFromGOG = _mainWindow.ViewModel.TitleArray.Length;

                    // In resume mode, counters and totals come from the saved state. The IDs
                    // processed are still this call's importedGameIds, minus those already
                    // recorded as added.
                    if (isResumeMode)
                    {
                        // Already-added IDs are compared ignoring case.
                        alreadyAddedIds = new HashSet<string>(existingResumeState!.AddedGameIds, StringComparer.OrdinalIgnoreCase);
                        _mainWindow.ViewModel.TotalGamesFromGOG = existingResumeState.TotalGames;
                        _mainWindow.ViewModel.TotalInstalledGOGGames = existingResumeState.InstalledCount;
                        _mainWindow.ViewModel.TotalNotInstalledGOGGames = existingResumeState.NotInstalledCount;
                    }
                    else
                    {
                        // Create new resume state
                        existingResumeState = new PlatformResumeState
                        {
                            Platform = ResumePlatform.GOG,
                            IsInProgress = true,
                            TotalGames = titleArray.Count,
                            AddedCount = 0,
                            InstalledCount = 0,
                            NotInstalledCount = 0,
                            DuplicateCount = 0,
                            AddedGameIds = new List<string>(),
                            RemainingGameIds = new List<string>(titleArray),
                            StartedAt = DateTime.UtcNow,
                            LastUpdatedAt = DateTime.UtcNow,
                            AccessToken = accessToken ?? "",
                            UserId = userId ?? ""
                        };
                        GameAddingResumeService.SaveState(existingResumeState);
                    }

                    // Spinner and progress totals are set on the UI thread. Progress restarts at
                    // the saved AddedCount when resuming.
                    _mainWindow.Dispatcher.Invoke(() =>
                    {
                        _mainWindow.ViewModel.IsAddingGames = true;
                        _mainWindow.UpdateSearchBoxStateBasedOnAddingGames();
                        _mainWindow.ViewModel.TotalGamesToAdd = existingResumeState.TotalGames;
                        _mainWindow.ViewModel.GamesAddedCount = isResumeMode ? existingResumeState.AddedCount : 0;
                        if (isResumeMode)
                        {
                            _mainWindow.UpdateSearchPlaceholders();
                        }
                    });
                }

                int gamesAdded = isResumeMode ? existingResumeState!.AddedCount : 0;
                int gamesInstalled = isResumeMode ? existingResumeState!.InstalledCount : 0;
                int gamesNotInstalled = isResumeMode ? existingResumeState!.NotInstalledCount : 0;
                int duplicateCount = isResumeMode ? existingResumeState!.DuplicateCount : 0;

                var skippedGames = new System.Collections.ObjectModel.ObservableCollection<SkippedGame>();
                List<GameData> addedGamesList = new List<GameData>();

                // The results list is rebuilt from library entries whose AppId was already added,
                // so the results window also shows games from before the interruption.
                if (isResumeMode && existingResumeState!.AddedGameIds.Count > 0)
                {
                    var previousIds = new HashSet<string>(existingResumeState!.AddedGameIds, StringComparer.OrdinalIgnoreCase);
                    _mainWindow.Dispatcher.Invoke(() =>
                    {
                        foreach (var game in _mainWindow.ViewModel.Games)
                        {
                            if (previousIds.Contains(game.AppId)) addedGamesList.Add(game);
                        }
                    });
                }

                // Track duplicate names resolved in this add batch.
                var resolvedDuplicateNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                var gamesToProcess = titleArray;
                
                // The lifetime total before this batch is the baseline for milestone achievements;
                // 0 when GameScoreService is unavailable.
                long preBatchGamesTotal = 0;
                int gamesAddedThisRun = 0;
                var _gsvcPre = App.Services.GetService<EvmeRen.Services.Career.GameScoreService>();
                if (_gsvcPre != null)
                {
                    var _gsDataPre = await _gsvcPre.LoadAsync();
                    preBatchGamesTotal = _gsDataPre?.TotalGamesAdded ?? 0;
                }

                // Batch the points awarded for this import.
                PointsGatekeeperService? gogBatchGatekeeper = null;
                // Batch mode groups the points awarded during this import under one label;
                // EndBatchMode closes it after the loop.
                if (!skipSetup)
                {
                    gogBatchGatekeeper = App.Services.GetService<PointsGatekeeperService>();
                    gogBatchGatekeeper?.StartBatchMode("GOG GAMES ADDED TO LIBRARY");
                }

                // One library walk for the whole batch.
                var dupIndex = LibraryDuplicateIndex.Build(_mainWindow);

                foreach (var gameIdStr in gamesToProcess)
                {
                    // Non-numeric IDs are skipped without touching resume state.
                    if (!long.TryParse(gameIdStr, out long gameId))
                    {
                        continue;
                    }

                    // Skip games that were already added in resume mode
                    if (alreadyAddedIds.Contains(gameIdStr))
                    {
                        continue;
                    }

                    // Yield so WPF can process UI updates (fixes spinner freezing on GOG import)
                    await Task.Yield();

                    // Create game data
                    var gameDataForCheck = await CreateGameDataFromGogApi(gameId, accessToken, userId, forceInstalled, null, preSetGameData);
                    if (gameDataForCheck == null)
                    {
                        continue;
                    }

                    // Skip games already in the library (same store ID or same title for GOG).
                    if (dupIndex.IsDuplicate("GOG", gameDataForCheck.AppId, gameDataForCheck.Name))
                    {
                        duplicateCount++;
                        continue;
                    }

                    // This must be set before the next call, because DownloadImageFromSgdb names
                    // its folder from this field.
                    _currentGameName = gameDataForCheck.Name;

                    // Fetch images from SteamGridDB
                    await FetchImagesFromSteamGridDb(gameDataForCheck.Name, gameId);

                    // Build safe folder name
                    string safeName = System.IO.Path.GetInvalidFileNameChars().Aggregate(gameDataForCheck.Name, (current, c) => current.Replace(c, '_'));
                    safeName = safeName.Trim();
                    string imgFolder = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "img", safeName);

                    // GameImageFetcher is a second source, used only when no portrait or wide
                    // image exists or no logo exists.
                    bool hasPortraitOrWide = System.IO.File.Exists(System.IO.Path.Combine(imgFolder, "portrait.jpg")) ||
                                            System.IO.File.Exists(System.IO.Path.Combine(imgFolder, "portrait.png")) ||
                                            System.IO.File.Exists(System.IO.Path.Combine(imgFolder, "wide.jpg")) ||
                                            System.IO.File.Exists(System.IO.Path.Combine(imgFolder, "wide.png"));
                    bool hasLogo = System.IO.File.Exists(System.IO.Path.Combine(imgFolder, "logo.png")) ||
                                   System.IO.File.Exists(System.IO.Path.Combine(imgFolder, "logo.jpg")) ||
                                   System.IO.File.Exists(System.IO.Path.Combine(imgFolder, "logo.webp"));

                    if (!hasPortraitOrWide || !hasLogo)
                    {
                        await GameImageFetcher.FetchAsync(gameDataForCheck.Name);
                    }

                    // Helper to look for any supported extension
                    string? GetLocalPath(string baseName, string[] extensions)
                    {
                        foreach (var ext in extensions)
                        {
                            var p = System.IO.Path.Combine(imgFolder, baseName + ext);
                            if (System.IO.File.Exists(p)) return p;
                        }
                        return null!;
                    }

                    var localPortrait = GetLocalPath("portrait", new[] { ".jpg", ".png", ".webp" });
                    var localWide = GetLocalPath("wide", new[] { ".jpg", ".png", ".webp" });
                    var localBackground = GetLocalPath("background", new[] { ".jpg", ".png", ".webp" });
                    // Logos prefer .png; the other kinds prefer .jpg.
                    var localLogo = GetLocalPath("logo", new[] { ".png", ".jpg", ".webp" });

                    // Load images
                    BitmapImage? cover = null;
                    if (localPortrait != null)
                    {
                        // A failed load leaves the bitmap null. The path itself is still recorded
                        // on the game below.
                        try { cover = EvmeRen.Helpers.Imaging.GatedBitmap.FromUri(localPortrait, 600); } catch (Exception) { }
                    }

                    BitmapImage? header = null;
                    if (localWide != null)
                    {
                        try { header = EvmeRen.Helpers.Imaging.GatedBitmap.FromUri(localWide, 1600); } catch (Exception) { }
                    }

                    BitmapImage? background = null;
                    if (localBackground != null)
                    {
                        try { background = EvmeRen.Helpers.Imaging.GatedBitmap.FromUri(localBackground, 1600); } catch (Exception) { }
                    }

                    // A logo is generated from the background only when no logo file exists and a
                    // background does. The generated path becomes the logo path.
                    if (localLogo == null && localBackground != null)
                    {
                        try
                        {
                            localLogo = GenerateFallbackLogo(localBackground, gameDataForCheck.Name, imgFolder);
                        }
                        catch (Exception) { }
                    }

                    BitmapImage? logo = null;
                    if (localLogo != null)
                    {
                        try { logo = EvmeRen.Helpers.Imaging.GatedBitmap.FromUri(localLogo, 512); } catch (Exception) { }
                    }

                    // Generate thumbnail for row display optimization (do this first)
                    string? rowThumbnailPath = null;
                    // The row thumbnail is made from the local portrait file, replacing the one
                    // CreateGameDataFromGogApi could make only for a local cover.
                    if (!string.IsNullOrEmpty(localPortrait) && System.IO.File.Exists(localPortrait))
                    {
                        try
                        {
                            rowThumbnailPath = EvmeRen.Services.Platform.ImageStorageService.GenerateAndSaveRowThumbnail(localPortrait, gameDataForCheck.Name);
                        }
                        catch (Exception)
                        {
                            // Silently fail thumbnail generation
                        }
                    }

                    // Apply images in memory
                    gameDataForCheck.CoverImagePath = localPortrait ?? "";
                    gameDataForCheck.RowThumbnailPath = rowThumbnailPath; // Store thumbnail path
                    gameDataForCheck.HeaderImagePath = localWide ?? "";
                    gameDataForCheck.CustomBackgroundImagePath = localBackground ?? "";
                    gameDataForCheck.BackgroundImagePath = localBackground ?? "";
                    gameDataForCheck.LogoImagePath = localLogo ?? "";

                    // Fall back to the packed placeholder portrait.
                    if (string.IsNullOrEmpty(gameDataForCheck.CoverImagePath))
                    {
                        try
                        {
                            var placeholderUri = new Uri("pack://application:,,,/img/placeholder_portrait.png");
                            var streamInfo = System.Windows.Application.GetResourceStream(placeholderUri);
                            if (streamInfo != null)
                            {
                                var placeholderImage = EvmeRen.Helpers.Imaging.GatedBitmap.FromStream(streamInfo.Stream);
                                if (placeholderImage != null)
                                {
                                    gameDataForCheck.Cover = placeholderImage;
                                    gameDataForCheck.CoverImagePath = "pack://application:,,,/img/placeholder_portrait.png";
                                    gameDataForCheck.CustomCoverImagePath = "pack://application:,,,/img/placeholder_portrait.png";
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // If fallback loading fails, leave it as is
                        }
                    }

                    // Wide panel placeholder fallback.
                    if (string.IsNullOrEmpty(gameDataForCheck.HeaderImagePath))
                    {
                        // Only the path is set for the wide image; no bitmap is preloaded.
                        gameDataForCheck.HeaderImagePath = "pack://application:,,,/img/placeholder_wide.png";
                    }

                    // Add to Games (UI thread), dedupe-guarded.
                    bool _gogAdded = _mainWindow.TryAddGameDeduped(gameDataForCheck);
                    dupIndex.Record("GOG", gameDataForCheck.AppId, gameDataForCheck.Name);
                    if (_gogAdded)
                    {
                        // On success the UI-thread updates run: list, counter, status text and
                        // selection. For example, "Hades" released 2020 produces "ADDED HADES
                        // (2020)", passed through Tr for localization.
                        _mainWindow.Dispatcher.Invoke(() =>
                        {
                            addedGamesList.Add(gameDataForCheck);
                            _mainWindow.ViewModel.GamesAddedCount++;
                            string year = string.IsNullOrEmpty(gameDataForCheck.ReleaseYear) ? "" : $" ({gameDataForCheck.ReleaseYear})";
                            _mainWindow.ViewModel.StatusLabelText = string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("ADDED {0}{1}"), gameDataForCheck.Name.ToUpper(), year);
                            _mainWindow.ViewModel.SelectedGame = gameDataForCheck;
                            _mainWindow.UpdateSearchPlaceholders();

                            // GamesAddedCount starts at the saved AddedCount when resuming, so
                            // this sets the default window only when that count reaches exactly 1.
                            if (_mainWindow.ViewModel.GamesAddedCount == 1)
                            {
                                SettingsService.SetDefaultWindow("PCGAMES");
                            }

                            App.Services.GetService<OnboardingLockService>()?.CompleteOnboarding();
                        });
                        gamesAdded++;
                        gamesAddedThisRun++;
                    }

                    if (_gogAdded)
                    {
                        // Library-size milestones

                        long _mt = preBatchGamesTotal + gamesAddedThisRun;
                        string? _m = _mt switch { 1 => "ADD_1_GAME", 10 => "ADD_10_GAMES", 25 => "ADD_25_GAMES", 50 => "ADD_50_GAMES", 100 => "ADD_100_GAMES", 250 => "ADD_250_GAMES", 500 => "ADD_500_GAMES", 1000 => "ADD_1000_GAMES", _ => null };
                        if (_m != null) { var _me = App.Services.GetService<AchievementEngine>(); if (_me != null) await _me.TriggerAchievementAsync(_m); }
                        // Installed and not-installed counts follow the Status string set in
                        // CreateGameDataFromGogApi.
                        if (gameDataForCheck.Status == "INSTALLED")
                            gamesInstalled++;
                        else
                            gamesNotInstalled++;

                        // gamesAdded includes any resumed count, so GOG_CONNECTED fires only when
                        // this is the first addition across the whole import.
                        if (gamesAdded == 1)
                        {
                            // First GOG game added.
                            var gogPioneerEngine = App.Services.GetService<AchievementEngine>();
                            if (gogPioneerEngine != null)
                            {
                                await gogPioneerEngine.TriggerAchievementAsync("GOG_CONNECTED");
                            }
                        }
                        try
                        {
                            var pointsGatekeeper = App.Services.GetService<PointsGatekeeperService>();
                            var gameIdentityService = App.Services.GetService<GameIdentityService>();

                            if (pointsGatekeeper != null)
                            {
                                // Points are keyed by a "gog" app-ID key plus, when an install
                                // path is known, a folder hash. A game already marked for either
                                // key is not awarded again.
                                var appIdKey = gameIdentityService?.BuildAppIdKey("gog", gameIdStr) ?? "";
                                string folderHash = "";
                                if (gameIdentityService != null && gameDataForCheck.Path != "N/A" && !string.IsNullOrEmpty(gameDataForCheck.Path))
                                {
                                    folderHash = gameIdentityService.ComputeGameFolderHash(gameDataForCheck.Path);
                                }

                                var gameScoreService = App.Services.GetService<EvmeRen.Services.Career.GameScoreService>();
                                var gsData = gameScoreService != null ? await gameScoreService.LoadAsync() : null;
                                // If GameScoreService or GameIdentityService is missing,
                                // alreadyAwarded is false: the event is still recorded, but
                                // nothing is marked.
                                bool alreadyAwarded = gsData != null && gameIdentityService != null &&
                                    gameIdentityService.IsAlreadyAwarded(gsData, appIdKey, folderHash);

                                if (!alreadyAwarded)
                                {
                                    EvmeRen.Services.Server.ActivityEvents.RecordGameAdded(
                                        gameDataForCheck.Name, "gog", gameIdStr,
                                        EvmeRen.Services.Economy.InternalIdHelper.ComputeInternalId(gameDataForCheck),
                                        gameDataForCheck.ReleaseDate);
                                    if (gsData != null && gameIdentityService != null)
                                    {
                                        gameIdentityService.MarkAsAwarded(gsData, appIdKey, folderHash);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Point failures are only written to debug output and never stop the
                            // import.
                            System.Diagnostics.Debug.WriteLine($"Failed to award points for GOG game: {ex.Message}");
                        }

                        // The library and history are saved after every added game, so games added
                        // before a crash are already on disk.
                        await _mainWindow.SaveGamesAsync();
                        await _mainWindow.SaveHistoricalGamesAsync();

                        var sourceOfTruth = App.Services.GetService<SourceOfTruthService>();
                        if (sourceOfTruth != null)
                        {
                            await sourceOfTruth.RefreshAsync();
                            sourceOfTruth.ForceUpdateKPIs();
                        }
                    }

                    // Update resume state
                    if (existingResumeState != null)
                    {
                        existingResumeState.AddedCount = gamesAdded;
                        existingResumeState.InstalledCount = gamesInstalled;
                        existingResumeState.NotInstalledCount = gamesNotInstalled;
                        existingResumeState.DuplicateCount = duplicateCount;
                        existingResumeState.AddedGameIds.Add(gameIdStr);
                        existingResumeState.RemainingGameIds.Remove(gameIdStr);
                        GameAddingResumeService.SaveState(existingResumeState);
                    }

                    // Release image references inside loop
                    cover = null;
                    header = null;
                    background = null;
                    logo = null;
                    rowThumbnailPath = null;
                }
                
                if (!skipSetup)
                {
                    // Batch mode ends only in a setup run, the same condition under which it was
                    // started.
                    if (gogBatchGatekeeper != null) await gogBatchGatekeeper.EndBatchMode();

                    // Re-evaluate game-addition achievements after the batch.
                    var gogAchievementEngine = App.Services.GetService<EvmeRen.Services.Career.AchievementEngine>();
                    var gogGsService = App.Services.GetService<EvmeRen.Services.Career.GameScoreService>();
                    try
                    {
                        if (gogAchievementEngine != null && gogGsService != null)
                        {
                            var gogGsData = await gogGsService.LoadAsync();
                            var gogCareerStats = new CareerStats();
                            // WaitAsync stops waiting after 30 seconds and throws, which the catch
                            // logs. The underlying evaluation is not cancelled by this.
                            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(30));
                            await gogAchievementEngine.CheckGameAdditionAchievements(gogGsData, gogCareerStats)
                                .WaitAsync(cts.Token);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Bounded — a wedged evaluation must never wedge the import.
                        System.Diagnostics.Debug.WriteLine($"[GOGGameAdder] Post-batch achievement check failed or timed out: {ex.Message}");
                    }

                    // Completing a GOG library sync unlocks the library-complete achievement.
                    try
                    {
                        // This achievement is triggered after every non-skipSetup import, however
                        // many games were added, with a 15-second wait limit.
                        if (gogAchievementEngine != null)
                        {
                            using var librarianCts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15));
                            await gogAchievementEngine.TriggerAchievementAsync("GOG_LIBRARY_COMPLETE")
                                .WaitAsync(librarianCts.Token);
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"[GOGGameAdder] GOG Librarian achievement trigger failed or timed out: {ex.Message}");
                    }
                }

                var activityTracker = App.Services.GetService<EvmeRen.Services.Career.ActivityTracker>();
                if (activityTracker != null)
                    _ = Task.Run(async () =>
                    {
                        await activityTracker.Track(EvmeRen.Models.ActivityType.PlatformConnected, "GOG", 0);
                    });

                // Update final counts
                _mainWindow.ViewModel.TotalGamesFromGOG = gamesAdded;
                _mainWindow.ViewModel.TotalInstalledGOGGames = gamesInstalled;
                _mainWindow.ViewModel.TotalNotInstalledGOGGames = gamesNotInstalled;

                // Turn off spinner
                _mainWindow.Dispatcher.Invoke(() =>
                {
                    _mainWindow.ViewModel.IsAddingGames = false;
                    _mainWindow.ViewModel.GamesAddedCount = 0;
                    _mainWindow.ViewModel.TotalGamesToAdd = 0;
                    _mainWindow.UpdateSearchBoxStateBasedOnAddingGames();
                    if (_mainWindow.SplitDetailSearchEqualizer != null) _mainWindow.SplitDetailSearchEqualizer.Visibility = Visibility.Collapsed;
                });

                // Show results window
                if (!suppressResults)
                {
                    // The results window is modal. Its counts include games from a resumed run,
                    // and a failure to set Owner is ignored.
                    EvmeRen.Helpers.ForegroundPopupGuard.Present(_mainWindow, () =>
                    {
                        var resultsWindow = new GOGResultsWindow(gamesAdded, gamesInstalled, gamesNotInstalled, skippedGames, addedGamesList);
                        try
                        {
                            resultsWindow.Owner = _mainWindow;
                        }
                        catch
                        {
                        }
                        resultsWindow.ShowDialog();
                    });
                }

                return gamesAdded;
            }
            catch (Exception ex)
            {
                _mainWindow.Dispatcher.Invoke(() =>
                {
                    // The error text goes through FriendlyError before display, and 0 is returned.
                    _mainWindow.ShowNotificationText(string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("Error adding GOG games: {0}"), EvmeRen.Helpers.FriendlyError.For(ex)), false);
                });
                return 0;
            }
        }

        // GOG API response classes
        private class GogProduct
        {
            /// <summary>
            /// Deserialization target for the product endpoint. Property names come from the
            /// attributes, and keys missing from the JSON leave properties null, which
            /// CreateGameDataFromGogApi checks.
            /// </summary>
            [System.Text.Json.Serialization.JsonPropertyName("id")]
            public long id { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("title")]
            public string title { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("slug")]
            public string slug { get; set; }

            /// <summary>
            /// Holds protocol-relative URL strings that are read in a fixed priority order.
            /// </summary>
            [System.Text.Json.Serialization.JsonPropertyName("images")]
            public GogImages images { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("description")]
            public GogDescription description { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("release_date")]
            public string release_date { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("developers")]
            public List<GogDeveloper> developers { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("publishers")]
            public List<GogPublisher> publishers { get; set; }

            /// <summary>
            /// Declared as plain strings. A JSON array of objects here would make Deserialize
            /// throw, and CreateGameDataFromGogApi would then return null.
            /// </summary>
            [System.Text.Json.Serialization.JsonPropertyName("genres")]
            public List<string> genres { get; set; }
        }

        private class GogImages
        {
            /// <summary>
            /// A logo URL becomes the cover; the remaining fields feed the background priority
            /// chain.
            /// </summary>
            [System.Text.Json.Serialization.JsonPropertyName("logo")]
            public string logo { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("logo2x")]
            public string logo2x { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("cover")]
            public string cover { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("cover2x")]
            public string cover2x { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("sidebar")]
            public string sidebar { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("sidebar2x")]
            public string sidebar2x { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("background")]
            public string background { get; set; }
        }

        private class GogDescription
        {
            /// <summary>
            /// Holds HTML, which StripHtmlTags reduces to plain text.
            /// </summary>
            [System.Text.Json.Serialization.JsonPropertyName("full")]
            public string full { get; set; }
        }

        private class GogDeveloper
        {
            /// <summary>
            /// Blank names are filtered out before joining.
            /// </summary>
            [System.Text.Json.Serialization.JsonPropertyName("name")]
            public string name { get; set; }
        }

        private class GogPublisher
        {
            [System.Text.Json.Serialization.JsonPropertyName("name")]
            public string name { get; set; }
        }

        private class GogPlaytimeSession
        {
            /// <summary>
            /// Nullable, so a session without "time" deserializes and counts as 0 minutes.
            /// </summary>
            [System.Text.Json.Serialization.JsonPropertyName("time")]
            public int? time { get; set; }
        }

        // SteamGridDB API classes
        private class SteamGridDbSearchResult
        {
            /// <summary>
            /// Only the first entry's id is used by either SteamGridDB caller.
            /// </summary>
            [System.Text.Json.Serialization.JsonPropertyName("data")]
            public List<SteamGridDbGame> data { get; set; }
        }

        private class SteamGridDbGame
        {
            /// <summary>
            /// An int, interpolated directly into later SteamGridDB URLs.
            /// </summary>
            [System.Text.Json.Serialization.JsonPropertyName("id")]
            public int id { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("name")]
            public string name { get; set; }
        }

        private class SteamGridDbGameDetails
        {
            /// <summary>
            /// A null "data" stops both artwork download and metadata enrichment.
            /// </summary>
            [System.Text.Json.Serialization.JsonPropertyName("data")]
            public SteamGridDbGameData data { get; set; }
        }

        private class SteamGridDbGameData
        {
            /// <summary>
            /// Used only when GOG's stripped description is empty.
            /// </summary>
            [System.Text.Json.Serialization.JsonPropertyName("description")]
            public string description { get; set; }

            /// <summary>
            /// Genre names are joined with ", " after dropping blank ones.
            /// </summary>
            [System.Text.Json.Serialization.JsonPropertyName("genres")]
            public List<SteamGridDbGenre> genres { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("release_date")]
            public string release_date { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("developers")]
            public List<SteamGridDbDeveloper> developers { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("publishers")]
            public List<SteamGridDbPublisher> publishers { get; set; }
        }

        private class SteamGridDbGenre
        {
            [System.Text.Json.Serialization.JsonPropertyName("name")]
            public string name { get; set; }
        }

        private class SteamGridDbDeveloper
        {
            [System.Text.Json.Serialization.JsonPropertyName("name")]
            public string name { get; set; }
        }

        private class SteamGridDbPublisher
        {
            [System.Text.Json.Serialization.JsonPropertyName("name")]
            public string name { get; set; }
        }

        // OAuth token response
        private class TokenResponse
        {
            /// <summary>
            /// Maps snake_case token JSON onto same-named properties; expires_in is read as an
            /// integer.
            /// </summary>
            [System.Text.Json.Serialization.JsonPropertyName("access_token")]
            public string access_token { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("refresh_token")]
            public string refresh_token { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("user_id")]
            public string user_id { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("expires_in")]
            public int expires_in { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("token_type")]
            public string token_type { get; set; }
        }
        /// <summary>
        /// True for null, blank, or "N/A" in any case with surrounding spaces. For example, " n/a "
        /// gives true and "NA" gives false.
        /// </summary>
        private static bool IsEmptyOrNa(string? value) => string.IsNullOrWhiteSpace(value) || string.Equals(value.Trim(), "N/A", StringComparison.OrdinalIgnoreCase);
    }
}
