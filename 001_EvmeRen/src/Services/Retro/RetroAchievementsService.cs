/*
 * Wraps the RetroAchievements web API for the ROM library: signing in with a username and API key,
 * saving that session through SecureFileService, and reading profile, compatibility, game-ID,
 * progress and achievement data. The session in _current is loaded in the background at
 * construction and replaced on sign-in or sign-out. It supplies the credentials placed in each
 * request's query string, and SessionChanged fires whenever sign-in, sign-out or a successful load
 * sets it. Lookups go from a platform ID through _platformIdMap to a console ID, from a ROM file
 * to a hash via RaHashService, and from that hash to a game ID. Results are written back onto the
 * RetroGame and saved through IRomLibraryService, while network and parse failures are logged to
 * debug output and returned as null, false or empty results.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Core;
using Wpf = System.Windows;

namespace EvmeRen.Services.Retro;

public class RetroAchievementsService : IRetroAchievementsService
{
    private const string RaBaseUrl = "https://retroachievements.org/API/";
    /// <summary>
    /// The path is recomputed from the settings data folder on every access rather than cached.
    /// </summary>
    private string _sessionPath => Path.Combine(SettingsService.GetDataFolderPath(), "ZK7HS.sysdat");

    private readonly SecureFileService _secureFileService;
    private readonly IRomLibraryService _libraryService;
    private RaSession _current = new();
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Case-insensitive lookup from library platform ID to console ID; several aliases share one
    /// console value.
    /// </summary>
    private readonly Dictionary<string, int> _platformIdMap;
    /// <summary>
    /// Keyed by console ID; each value maps a lowercase trimmed hash to that game's ID and
    /// achievement count. Only GetConsoleHashMapAsync writes it, and no shown code removes entries,
    /// so sign-out does not clear it.
    /// </summary>
    private readonly Dictionary<int, Dictionary<string, (int GameId, int NumAchievements)>> _consoleHashCache = new();
    /// <summary>
    /// Guards dictionary access only; the HTTP fetch runs outside the lock, so two concurrent
    /// callers for an uncached console can both download, and the later write replaces the earlier
    /// map.
    /// </summary>
    private readonly object _consoleCacheLock = new();

    public event EventHandler? SessionChanged;
    /// <summary>Raised when a play session earns the last achievements of a game's set.</summary>
    public event EventHandler<RetroSessionMasteredEventArgs>? SessionMastered;

    public RaSession Current => _current;
    public bool IsSignedIn => _current.IsValid;

    public RetroAchievementsService(SecureFileService secureFileService, IRomLibraryService libraryService)
    {
        _secureFileService = secureFileService;
        _libraryService = libraryService;
        // The 30-second timeout caps every request, including ones that also pass a cancellation
        // token.
        _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("EvmeRen/1.0");
        // Migrate old session file name to new obfuscated name
        var dataFolder = SettingsService.GetDataFolderPath();
        // The rename runs before the session is read, and only when the new file is absent, so an
        // existing session under the new name is never overwritten; errors are ignored so
        // construction always continues.
        try
        {
            var oldPath = Path.Combine(dataFolder, "ra_k7s.sysdat");
            if (File.Exists(oldPath) && !File.Exists(_sessionPath))
                File.Move(oldPath, _sessionPath);
        }
        catch { }
        // Built in the constructor so lookups work regardless of whether a session ever loads.
        _platformIdMap = BuildPlatformIdMap();
        // Not awaited: the constructor returns before the session file is read, so IsSignedIn
        // stays false until the load finishes and SessionChanged fires; LoadSessionAsync catches
        // its own exceptions.
        _ = LoadSessionAsync();
    }

    public async Task<bool> SignInAsync(string username, string apiKey)
    {
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(apiKey))
            return false;

        try
        {
            // Credentials are checked by requesting the user's own profile; z and y carry the
            // credentials and u names the profile to fetch.
            var url = $"{RaBaseUrl}API_GetUserProfile.php?z={Uri.EscapeDataString(username)}&y={Uri.EscapeDataString(apiKey)}&u={Uri.EscapeDataString(username)}";
            var response = await _httpClient.GetAsync(url);
            if (!response.IsSuccessStatusCode)
            {
                LogDebug($"RA sign-in HTTP failed: {response.StatusCode}");
                return false;
            }

            var json = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // The returned User must equal the typed username with ordinal, case-sensitive
            // comparison, so typing "alice" for an account returned as "Alice" fails sign-in.
            if (!root.TryGetProperty("User", out var userProp) || userProp.GetString() != username)
            {
                LogDebug("RA sign-in: user mismatch or invalid response");
                return false;
            }

            var session = new RaSession
            {
                Username = username,
                ApiKey = apiKey,
                AuthenticatedAt = DateTime.UtcNow
            };

            // Saved before _current is swapped, so if the write throws, the general catch returns
            // false and the previous in-memory session stays active.
            await _secureFileService.WriteSecure(_sessionPath, session);
            _current = session;

            // Best-effort profile refresh so the header shows points + avatar on login.
            // Bounded timeout below the 30s HttpClient ceiling so a slow profile
            // endpoint can't wedge the UI sign-in flow.
            try
            {
                using var profileCts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                // Must run after _current is set because RefreshProfileAsync reads _current; it
                // updates the same session object and rewrites the file.
                await RefreshProfileAsync(profileCts.Token);
            }
            catch { }

            // Raised after the profile refresh so listeners already see points and avatar when
            // that refresh succeeded.
            SessionChanged?.Invoke(this, EventArgs.Empty);
            LogDebug($"RA signed in as: {username}");
            return true;
        }
        catch (HttpRequestException ex)
        {
            LogDebug($"RA sign-in network error: {ex.Message}");
            return false;
        }
        catch (Exception ex)
        {
            LogDebug($"RA sign-in error: {ex.Message}");
            return false;
        }
    }

    public void SignOut()
    {
        // Memory is cleared first; if deleting the file fails, the stored session will be loaded
        // again the next time the service is constructed.
        _current = new RaSession();
        try { if (File.Exists(_sessionPath)) File.Delete(_sessionPath); } catch { }
        SessionChanged?.Invoke(this, EventArgs.Empty);
        LogDebug("RA signed out");
    }

    /// <summary>
    /// Pull fresh profile stats (TotalPoints + avatar) from the API and persist
    /// them into the session. Silently swallows errors so a transient API hiccup
    /// doesn't show up in the UI.
    /// </summary>
    public async Task RefreshProfileAsync(CancellationToken ct = default)
    {
        // A local copy keeps this refresh working on one session object even if sign-in or
        // sign-out replaces _current mid-request.
        var session = _current;
        if (session is null || !session.IsValid) return;

        try
        {
            var url = $"{RaBaseUrl}API_GetUserSummary.php?z={Uri.EscapeDataString(session.Username)}&y={Uri.EscapeDataString(session.ApiKey)}&u={Uri.EscapeDataString(session.Username)}&g=0&a=0";
            var response = await _httpClient.GetAsync(url, ct);
            if (!response.IsSuccessStatusCode) return;

            var json = await response.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Missing or unparseable fields read as 0, so such a response overwrites stored points
            // and rank with 0.
            int points = ReadRaInt(root, "TotalPoints");
            int rank = ReadRaInt(root, "Rank");
            string avatar = "";
            if (root.TryGetProperty("UserPic", out var up) && up.ValueKind == JsonValueKind.String)
            {
                var pic = up.GetString();
                if (!string.IsNullOrWhiteSpace(pic))
                    avatar = pic.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                        ? pic
                        : $"https://retroachievements.org{pic}";
            }

            session.TotalPoints = points;
            session.Rank = rank;
            if (!string.IsNullOrWhiteSpace(avatar))
                session.AvatarUrl = avatar;

            // A failed write is ignored; the in-memory session still carries the new values.
            try { await _secureFileService.WriteSecure(_sessionPath, session); } catch { }
            LogDebug($"RA profile refreshed: {points} pts, rank {rank}");
        }
        catch (Exception ex)
        {
            LogDebug($"RA profile refresh error: {ex.Message}");
        }
    }

    /// <summary>
    /// RA's JSON API is inconsistent: many numeric fields ship as strings
    /// (TotalPoints, Rank, NumAwardedToUserHardcore, etc.) while others are
    /// real numbers. Handle both shapes; default to 0 on miss.
    /// </summary>
    private static int ReadRaInt(JsonElement root, string prop)
    {
        if (!root.TryGetProperty(prop, out var el)) return 0;
        // TryGetInt32 rejects fractions and values outside int range, which fall through to 0; a
        // string "1234" parses to 1234 on the next line.
        if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var num)) return num;
        if (el.ValueKind == JsonValueKind.String && int.TryParse(el.GetString(), out var s)) return s;
        return 0;
    }

    public async Task<string?> ComputeRaHashAsync(RetroGame game)
    {
        // Returns null when there is no ROM file on disk, which callers treat as "cannot decide".
        if (string.IsNullOrEmpty(game.RomPath) || !File.Exists(game.RomPath))
            return null;

        try
        {
            // Hashing reads the ROM file, so it runs on the thread pool to keep the caller's
            // thread free.
            return await Task.Run(() => RaHashService.ComputeHash(game.RomPath, game.PlatformId));
        }
        catch (Exception ex)
        {
            LogDebug($"RA hash error for {game.Title}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// True means the hash is known with at least one achievement and false means it was checked
    /// and not found. Null means undecided: RaCompatible is cleared for unsupported or unmapped
    /// consoles and failed hashes, but left as-is when signed out, on fetch failure or on
    /// cancellation.
    /// </summary>
    public async Task<bool?> CheckCompatibilityAsync(RetroGame game, CancellationToken ct = default)
    {
        if (game is null || string.IsNullOrEmpty(game.PlatformId))
            return null;

        // Skip consoles RA doesn't support.
        if (!RaHashService.IsConsoleSupported(game.PlatformId))
        {
            game.RaCompatible = null;
            return null;
        }

        if (!IsSignedIn)
            return null;

        // Look up the RA console ID from our platform → console map.
        if (!_platformIdMap.TryGetValue(game.PlatformId, out var consoleId))
        {
            game.RaCompatible = null;
            return null;
        }

        var hash = await ComputeRaHashAsync(game);
        if (string.IsNullOrEmpty(hash))
        {
            game.RaCompatible = null;
            return null;
        }

        try
        {
            var hashMap = await GetConsoleHashMapAsync(consoleId, ct);
            if (hashMap == null) return null;

            // A known hash whose game has zero achievements counts as incompatible; case
            // differences do not matter because the map is lowercase with an ignore-case comparer.
            var compatible = hashMap.TryGetValue(hash, out var info) && info.NumAchievements > 0;

            game.RaCompatible = compatible;
            game.RaCompatibilityCheckedUtc = DateTime.UtcNow;
            // An existing game ID is never overwritten, and one is only recorded for compatible
            // games.
            if (game.RetroAchievementsGameId == null && compatible)
                game.RetroAchievementsGameId = info.GameId;
            // Md5 holds the RA hash; ResolveRaGameIdAsync reuses it instead of rehashing the file.
            if (game.Md5 == null) game.Md5 = hash;

            // The game is saved for both true and false results so the check time persists.
            await _libraryService.AddOrUpdateGameAsync(game);
            return compatible;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (Exception ex)
        {
            LogDebug($"RA compatibility error for {game.Title}: {ex.Message}");
            return null;
        }
    }

    private async Task<Dictionary<string, (int GameId, int NumAchievements)>?> GetConsoleHashMapAsync(int consoleId, CancellationToken ct)
    {
        lock (_consoleCacheLock)
        {
            // A cached map is returned regardless of age.
            if (_consoleHashCache.TryGetValue(consoleId, out var cached))
                return cached;
        }

        // The game list for the console is requested and each entry's Hashes array is read below.
        var url = $"{RaBaseUrl}API_GetGameList.php?z={Uri.EscapeDataString(_current.Username)}&y={Uri.EscapeDataString(_current.ApiKey)}&i={consoleId}&h=1&f=1";
        var response = await _httpClient.GetAsync(url, ct);
        // Failures return null without caching, so the next call retries the download.
        if (!response.IsSuccessStatusCode) return null;

        var json = await response.Content.ReadAsStringAsync(ct);
        using var doc = JsonDocument.Parse(json);

        if (doc.RootElement.ValueKind != JsonValueKind.Array) return null;

        // Keys are normalized with Trim and ToLowerInvariant; if two entries list the same hash,
        // the later entry wins.
        var map = new Dictionary<string, (int GameId, int NumAchievements)>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in doc.RootElement.EnumerateArray())
        {
            // An entry without ID records game ID 0 for its hashes.
            var id = entry.TryGetProperty("ID", out var idp) ? ParseInt(idp) : 0;
            var numAch = entry.TryGetProperty("NumAchievements", out var np) ? ParseInt(np) : 0;
            if (entry.TryGetProperty("Hashes", out var hashes) && hashes.ValueKind == JsonValueKind.Array)
            {
                foreach (var h in hashes.EnumerateArray())
                {
                    var hs = h.GetString();
                    if (!string.IsNullOrEmpty(hs))
                        map[hs.Trim().ToLowerInvariant()] = (id, numAch);
                }
            }
        }

        // Only successful parses are cached; an empty array caches an empty map, making every game
        // on that console incompatible until the service is recreated.
        lock (_consoleCacheLock) { _consoleHashCache[consoleId] = map; }
        return map;
    }

    /// <summary>
    /// A stored game ID is returned without any network call; otherwise the hash comes from Md5 or
    /// is computed from the ROM.
    /// </summary>
    public async Task<int?> ResolveRaGameIdAsync(RetroGame game, RetroPlatform platform, CancellationToken ct)
    {
        if (!IsSignedIn)
            return null;

        if (game.RetroAchievementsGameId != null)
            return game.RetroAchievementsGameId.Value;

        try
        {
            var hash = game.Md5 ?? await ComputeRaHashAsync(game);
            if (string.IsNullOrEmpty(hash)) return null;

            if (!_platformIdMap.TryGetValue(platform.Id, out var raConsoleId))
                return null;

            // Fetches the list directly and neither reads nor fills the console hash cache;
            // entries are scanned in order and the first match with a positive ID wins.
            var url = $"{RaBaseUrl}API_GetGameList.php?z={Uri.EscapeDataString(_current.Username)}&y={Uri.EscapeDataString(_current.ApiKey)}&i={raConsoleId}&h=1";
            var response = await _httpClient.GetAsync(url, ct);
            if (!response.IsSuccessStatusCode) return null;

            var json = await response.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(json);

            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return null;

            foreach (var entry in doc.RootElement.EnumerateArray())
            {
                if (entry.TryGetProperty("Hashes", out var hashesProp) && hashesProp.ValueKind == JsonValueKind.Array)
                {
                    // Hashes are compared after trimming and ignoring case, matching how the cache
                    // normalizes them.
                    var hashMatch = hashesProp.EnumerateArray().Any(h => h.ValueKind == JsonValueKind.String && string.Equals(h.GetString()?.Trim(), hash.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (hashMatch)
                    {
                        if (entry.TryGetProperty("ID", out var idProp))
                        {
                            // Numeric IDs are read directly and string IDs parsed; an ID of 0 does
                            // not stop the scan, which moves on to later entries.
                            var gameId = idProp.ValueKind == JsonValueKind.Number
                                ? idProp.GetInt32()
                                : int.TryParse(idProp.GetString(), out var p) ? p : 0;

                            if (gameId > 0)
                            {
                                game.RetroAchievementsGameId = gameId;
                                if (game.Md5 == null) game.Md5 = hash;
                                await _libraryService.AddOrUpdateGameAsync(game);
                                return gameId;
                            }
                        }
                    }
                }
            }

            return null;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (Exception ex)
        {
            LogDebug($"RA resolve game ID error: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Requires a game ID, normally set by CheckCompatibilityAsync or ResolveRaGameIdAsync.
    /// </summary>
    public async Task<RaProgress?> GetProgressAsync(RetroGame game, CancellationToken ct)
    {
        if (!IsSignedIn || game.RetroAchievementsGameId == null)
            return null;

        try
        {
            var gameId = game.RetroAchievementsGameId.Value;
            var url = $"{RaBaseUrl}API_GetGameInfoAndUserProgress.php?z={Uri.EscapeDataString(_current.Username)}&y={Uri.EscapeDataString(_current.ApiKey)}&u={Uri.EscapeDataString(_current.Username)}&g={gameId}";
            var response = await _httpClient.GetAsync(url, ct);
            if (!response.IsSuccessStatusCode) return null;

            var json = await response.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            var progress = new RaProgress
            {
                RaGameId = gameId,
                Title = root.TryGetProperty("Title", out var t) ? t.GetString() ?? game.Title : game.Title,
                ImageIcon = root.TryGetProperty("ImageIcon", out var icon) ? $"https://retroachievements.org{icon.GetString()}" : null,
            };

            // RA API returns NumAwardedToUserHardcore sometimes as string, sometimes as number
            if (root.TryGetProperty("NumAwardedToUser", out var earned)) progress.AchievementsEarned = ParseInt(earned);
            // Missing counts stay at the RaProgress defaults.
            if (root.TryGetProperty("NumAwardedToUserHardcore", out var hc)) progress.HardcoreEarned = ParseInt(hc);
            if (root.TryGetProperty("NumAchievements", out var total)) progress.AchievementsTotal = ParseInt(total);
            if (root.TryGetProperty("PossibleScore", out var possScore)) progress.PointsTotal = ParseInt(possScore);
            if (root.TryGetProperty("ScoreAchieved", out var score)) progress.PointsEarned = ParseInt(score);

            // Copies the counts onto the game and saves it, which is what lets
            // RefreshAfterPlayAsync compare against the previous value.
            game.AchievementsEarned = progress.AchievementsEarned;
            game.AchievementsTotal = progress.AchievementsTotal;
            // Hardcore is flagged once at least one achievement was earned in hardcore.
            game.RaHardcore = progress.HardcoreEarned > 0;

            await _libraryService.AddOrUpdateGameAsync(game);

            return progress;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (Exception ex)
        {
            LogDebug($"RA get progress error: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Uses the same endpoint as GetProgressAsync but never saves the game.
    /// </summary>
    public async Task<IReadOnlyList<RaAchievement>> GetAchievementsAsync(RetroGame game, CancellationToken ct)
    {
        if (!IsSignedIn || game.RetroAchievementsGameId == null)
            return Array.Empty<RaAchievement>();

        try
        {
            var gameId = game.RetroAchievementsGameId.Value;
            var url = $"{RaBaseUrl}API_GetGameInfoAndUserProgress.php?z={Uri.EscapeDataString(_current.Username)}&y={Uri.EscapeDataString(_current.ApiKey)}&u={Uri.EscapeDataString(_current.Username)}&g={gameId}";
            var response = await _httpClient.GetAsync(url, ct);
            if (!response.IsSuccessStatusCode) return Array.Empty<RaAchievement>();

            var json = await response.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            var achievements = new List<RaAchievement>();
            // Achievements is a JSON object whose property values are the achievement objects;
            // they are read in the JSON's property order.
            if (root.TryGetProperty("Achievements", out var achObj) && achObj.ValueKind == JsonValueKind.Object)
            {
                // The counter is used and incremented only for entries lacking DisplayOrder; if
                // only the second of three entries lacks it, that entry gets 0.
                var order = 0;
                foreach (var prop in achObj.EnumerateObject())
                {
                    var ach = prop.Value;
                    var raAch = new RaAchievement
                    {
                        Id = ach.TryGetProperty("ID", out var id) ? ParseInt(id) : 0,
                        Title = ach.TryGetProperty("Title", out var title) ? title.GetString() ?? "" : "",
                        Description = ach.TryGetProperty("Description", out var desc) ? desc.GetString() ?? "" : "",
                        Points = ach.TryGetProperty("Points", out var pts) ? ParseInt(pts) : 0,
                        DisplayOrder = ach.TryGetProperty("DisplayOrder", out var dOrder) ? ParseInt(dOrder) : order++,
                        IsHardcore = false,
                    };

                    if (ach.TryGetProperty("BadgeName", out var badge))
                    {
                        var badgeName = badge.GetString();
                        // The badge image URL is built from BadgeName.
                        raAch.BadgeUrl = $"https://media.retroachievements.org/Badge/{badgeName}.png";
                    }

                    // A softcore date marks the achievement earned; the hardcore block below sets
                    // DateEarned only when no softcore date was parsed.
                    if (ach.TryGetProperty("DateEarned", out var dateEarned))
                    {
                        var dateStr = dateEarned.GetString();
                        if (!string.IsNullOrEmpty(dateStr) && DateTime.TryParse(dateStr, out var dt))
                        {
                            raAch.DateEarned = dt;
                            raAch.IsEarned = true;
                        }
                    }

                    if (ach.TryGetProperty("DateEarnedHardcore", out var dateHc))
                    {
                        var hcStr = dateHc.GetString();
                        if (!string.IsNullOrEmpty(hcStr) && DateTime.TryParse(hcStr, out var dtHc))
                        {
                            raAch.DateEarned ??= dtHc;
                            raAch.IsEarned = true;
                            raAch.IsHardcore = true;
                        }
                    }

                    achievements.Add(raAch);
                }
            }

            // Earned achievements come first, then DisplayOrder; an earned entry with order 5
            // precedes an unearned one with order 1.
            return achievements.OrderBy(a => a.IsEarned ? 0 : 1).ThenBy(a => a.DisplayOrder).ToList();
        }
        catch (OperationCanceledException)
        {
            return Array.Empty<RaAchievement>();
        }
        catch (Exception ex)
        {
            LogDebug($"RA get achievements error: {ex.Message}");
            return Array.Empty<RaAchievement>();
        }
    }

    public async Task RefreshAfterPlayAsync(RetroGame game, CancellationToken ct)
    {
        if (!IsSignedIn || game.RetroAchievementsGameId == null) return;

        // Read before GetProgressAsync runs, because that call overwrites game.AchievementsEarned.
        var oldEarned = game.AchievementsEarned;
        var progress = await GetProgressAsync(game, ct);

        if (progress != null && progress.AchievementsEarned > oldEarned)
        {
            LogDebug($"RA: {game.Title} earned {progress.AchievementsEarned - oldEarned} new achievements during play session");
            // Fires only when this call saw a gain and earned reaches total; old 18, new 20, total
            // 20 fires with EarnedGain 2, while an already-mastered game with no gain does not.
            if (progress.AchievementsTotal > 0 && progress.AchievementsEarned >= progress.AchievementsTotal)
                SessionMastered?.Invoke(this, new RetroSessionMasteredEventArgs { GameId = game.Id, GameTitle = game.Title, RaGameId = game.RetroAchievementsGameId.Value, EarnedGain = progress.AchievementsEarned - oldEarned });
        }
    }

    /// <summary>
    /// Only a valid stored session replaces _current; read errors leave the service signed out.
    /// </summary>
    private async Task LoadSessionAsync()
    {
        try
        {
            var session = await _secureFileService.ReadSecure<RaSession>(_sessionPath);
            if (session is not null && session.IsValid)
            {
                _current = session;
                SessionChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        catch { }
    }

    // RA sends most numeric fields as strings, but NumAwardedToUserHardcore and
    // similar can arrive as actual JSON numbers. Handle both.
    private static int ParseInt(JsonElement el)
    {
        // Unlike ReadRaInt, numbers use GetInt32 directly.
        if (el.ValueKind == JsonValueKind.Number)
            return el.GetInt32();
        if (el.ValueKind == JsonValueKind.String && int.TryParse(el.GetString(), out var n))
            return n;
        return 0;
    }

    /// <summary>
    /// Short aliases map to the same console as their long names, such as "vb" and "virtualboy".
    /// </summary>
    private static Dictionary<string, int> BuildPlatformIdMap() => new(StringComparer.OrdinalIgnoreCase)
    {
        ["nes"] = 7,
        ["snes"] = 3,
        ["n64"] = 2,
        ["gb"] = 4,
        ["gbc"] = 6,
        ["gba"] = 5,
        ["nds"] = 18,
        ["genesis"] = 1,
        ["megadrive"] = 1,
        ["sms"] = 11,
        ["gg"] = 15,
        ["saturn"] = 39,
        ["dreamcast"] = 40,
        ["segacd"] = 9,
        ["sega32x"] = 10,
        ["psx"] = 12,
        ["ps2"] = 21,
        ["psp"] = 41,
        ["pce"] = 8,
        ["pcfx"] = 49,
        ["ngp"] = 14,
        ["ngpc"] = 14,
        ["neogeo"] = 14,
        ["wonderswan"] = 53,
        ["wonderswancolor"] = 53,
        ["atari2600"] = 25,
        ["atari7800"] = 51,
        ["atarilynx"] = 13,
        ["atarijaguar"] = 17,
        ["arcade"] = 27,
        ["mame"] = 27,
        ["colecovision"] = 44,
        ["intellivision"] = 45,
        ["vectrex"] = 46,
        ["virtualboy"] = 28,
        ["3do"] = 43,
        ["gc"] = 16,
        ["wii"] = 19,
        ["vb"] = 28,
        ["32x"] = 10,
        ["tg16"] = 8,
        ["lynx"] = 13,
        ["jaguar"] = 17,
        ["ws"] = 53,
        ["coleco"] = 44,
        ["intv"] = 45,
    };

    /// <summary>
    /// Messages go only to debug output with an "[RA]" prefix.
    /// </summary>
    private static void LogDebug(string message) => Debug.WriteLine($"[RA] {message}");
}
