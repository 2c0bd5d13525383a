using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using EvmeRen.Helpers.SaveBackup;
using EvmeRen.Models;
using EvmeRen.Models.SaveBackup;

namespace EvmeRen.Services.Data.SaveBackup;

/// <summary>
/// Service for resolving and identifying valid save locations
/// </summary>
public class SaveLocationResolver
{
    /// <summary>Maximum window margin for save detection</summary>
    private static readonly TimeSpan WindowMargin = TimeSpan.FromMinutes(5);
    
    /// <summary>File extensions to exclude from save detection</summary>
    private static readonly HashSet<string> ExcludedExt = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".dll", ".pak", ".vpk", ".bk2", ".bik",
        ".mp4", ".wav", ".ogg", ".mp3", ".flac",
        ".dds", ".tga", ".cache",
        ".msi", ".zip", ".7z", ".rar"
    };

    /// <summary>Maximum file size in bytes for save files</summary>
    private const long MaxFileBytes = 100L * 1024 * 1024;          // 100 MB per file
    
    /// <summary>Maximum size for .bin files in bytes</summary>
    private const long BinMaxBytes = 5L * 1024 * 1024;             // .bin capped at 5 MB
    
    /// <summary>Maximum size for .log files in bytes</summary>
    private const long LogMaxBytes = 2L * 1024 * 1024;             // .log capped at 2 MB

    /// <summary>Maximum total bytes to process</summary>
    private const long MaxTotalBytes = 500L * 1024 * 1024;         // 500 MB total
    
    /// <summary>Maximum number of files to process</summary>
    private const int MaxTotalFiles = 5000;

    /// <summary>Maximum folder depth for scanning</summary>
    private const int ScanDepthCap = 6;
    
    /// <summary>Maximum files to probe during scanning</summary>
    private const int ProbeFileCap = 20_000;

    /// <summary>Maximum total bytes to union across locations</summary>
    private const long MaxUnionBytes = 1536L * 1024 * 1024;        // 1.5 GB
    
    /// <summary>Maximum total files to union across locations</summary>
    private const int MaxUnionFiles = 20_000;

    /// <summary>
    /// A candidate save location identified during scanning
    /// </summary>
    private sealed class Candidate
    {
        /// <summary>
        /// The folder path for this candidate save location
        /// </summary>
        public string Folder = string.Empty;
        
        /// <summary>
        /// Reason code indicating why this location was considered a valid save location
        /// </summary>
        public string ReasonCode = "none";

        /// <summary>
        /// Location kind (root category) used for token derivation
        /// </summary>
        public string Kind = string.Empty;
        
        /// <summary>
        /// Whether this location is trusted (verified to be a evmeren location)
        /// </summary>
        public bool Trusted;

        /// <summary>
        /// Whether this location is tied to the game by name or by a game-specific root
        /// </summary>
        public bool NameMatch;

        /// <summary>
        /// Whether only files within the session time window are collected from this location
        /// </summary>
        public bool WindowFilterOnCollect;
        
        /// <summary>
        /// Total number of files found in this location
        /// </summary>
        public int TotalCount;
        
        /// <summary>
        /// Number of files found within the session time window
        /// </summary>
        public int InWindowCount;
        
        /// <summary>
        /// Server-derived token pattern when this candidate was resolved from the server location database
        /// </summary>
        public string? ServerTokenPattern;
    }

    /// <summary>
    /// Ranks candidates: trust first, then name match, then in-window and total file counts.
    /// </summary>
    private static int Score(Candidate c) =>
        (c.Trusted ? 1_000_000 : 0) +
        (c.NameMatch ? 500_000 : 0) +
        Math.Min(c.InWindowCount, 1_000) +
        Math.Min(c.TotalCount, 99);

    // Client app / tool folder names that must never be treated as a evmeren location.
    private static readonly HashSet<string> NonSaveFolderNames =
        new(StringComparer.OrdinalIgnoreCase)
        {
            // publishers / launchers / platforms
            "epic", "epicgameslauncher", "epiconlineservices", "epiconlineservicesshared",
            "unrealenginelauncher", "steam", "valdemex", "valdemex game launcher", "renvito",
            "origin", "ea", "ea desktop", "eadesktop", "electronic arts", "electronicarts",
            "gog.com", "gog", "goggalaxy", "galaxy", "battle.net", "battlenet", "blizzard",
            "riot games", "riotgames", "rockstar games", "rockstargames", "rockstargameslauncher",

            // client / chat / dev tools
            "discord", "discordcanary", "discordptb", "discorddevelopment", "slack", "spotify",
            "zoom", "obs-studio", "obs", "teams", "telegram", "google", "chrome", "mozilla",
            "firefox", "microsoft", "microsoftedge", "edge", "nvidia", "nvidia corporation",
            "nvidiacorporation", "amd", "intel", "code", "vscode", "code - insiders", "cursor",
            "windsurf",

            // roblox client-side data (logs/shader caches — not a usable save location)
            "roblox", "robloxplayerbeta", "robloxstudio",

            // backup / logs / crash areas
            "evmeren", "crashpad", "temp", "tmp", "webview2", "ebwebview"
        };

    /// <summary>
    /// Titles that keep no local save state; used only when there is no manual override.
    /// </summary>
    private static readonly HashSet<string> NoLocalSaveTitles =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "roblox",
            "robloxplayer",
            "robloxplayerbeta"
        };

    /// <summary>
    /// Optional session-scoped client for the server save-location root database.
    /// When set, resolution also queries the server (reason code "server_db").
    /// Safe to leave null (local catalog + heuristic only).
    /// </summary>
    private readonly EvmeRen.Services.Server.SaveLocationClient? _serverLocations;

    /// <summary>
    /// Creates a resolver without server save-location lookups.
    /// </summary>
    public SaveLocationResolver() : this(null) { }

    /// <summary>
    /// Creates a resolver that uses the given session-scoped location client.
    /// </summary>
    /// <param name="serverLocations">
    /// Optional session-scoped client for the server save-location root database, or null when unavailable.
    /// </param>
    public SaveLocationResolver(EvmeRen.Services.Server.SaveLocationClient? serverLocations)
    {
        _serverLocations = serverLocations;
    }

    /// <summary>
    /// Resolve the save locations for a session, with an optional single manual override folder.
    /// </summary>
    public ResolvedSaveSet Resolve(GameData game, DateTime sessionStartUtc, DateTime sessionEndUtc,
                                   string? manualOverridePath = null)
    {
        // A blank override is treated as none, so the no-local-save title check still applies.
        List<string>? manual = string.IsNullOrWhiteSpace(manualOverridePath)
            ? null
            : new List<string> { manualOverridePath! };
        return ResolveAll(game, sessionStartUtc, sessionEndUtc, manual);
    }

    /// <summary>
    /// Union of all detected save locations and manual overrides for the game, within the set-level size and file caps.
    /// </summary>
    public ResolvedSaveSet ResolveAll(GameData game, DateTime sessionStartUtc, DateTime sessionEndUtc,
                                      IReadOnlyList<string>? manualOverridePaths = null)
    {
        var missing = new ResolvedSaveSet { ReasonCode = "none" };
        if (game == null) return missing;

        var winStart = sessionStartUtc - WindowMargin;
        // A default end time means the session is still open, so the window runs to now. Both ends
        // are widened by the 5-minute margin. For a 10:00–11:00 session, files written between
        // 09:55 and 11:05 count.
        var winEnd = (sessionEndUtc == default ? DateTime.UtcNow : sessionEndUtc) + WindowMargin;
        var candidates = new List<Candidate>();

        if (manualOverridePaths != null)
        {
            foreach (string manualPath in manualOverridePaths)
            {
                if (string.IsNullOrWhiteSpace(manualPath)) continue;
                try
                {
                    if (Directory.Exists(manualPath))
                    {
                        var manual = MakeCandidate(manualPath, "manual",
                                                   trusted: true, winStart, winEnd);
                        manual.Kind = "manual";
                        manual.NameMatch = true;
                        candidates.Add(manual);
                    }
                }
                catch { /* ignore bad manual paths */ }
            }
        }

        // A manual override always takes precedence over the list of titles without local saves.
        bool hasManualCandidate = manualOverridePaths?.Any(p => !string.IsNullOrWhiteSpace(p)) == true;
        // Checked only after the manual paths have been probed, but a blank-only manual list still
        // counts as no override. A non-blank manual path that does not exist still bypasses the
        // no-local-save check.
        if (!hasManualCandidate && IsNoLocalSaveTitle(game))
        {
            missing.CloudOnlyNoLocalSave = true;
            return missing;
        }

        if (_serverLocations != null)
        {
            try
            {
                var serverLocations = LookupServerTemplates(game);
                foreach (var serverLocation in serverLocations)
                {
                    if (string.IsNullOrWhiteSpace(serverLocation.PathTemplate)) continue;
                    string p = SaveTokenExpander.Expand(serverLocation.PathTemplate, game);
                    if (string.IsNullOrWhiteSpace(p)) continue;

                    var c = MakeCandidate(p, "server_db",
                                          trusted: true, winStart, winEnd);
                    // A blank server kind falls back to "server_db", so DeriveToken's default case
                    // returns empty for it.
                    c.Kind = string.IsNullOrWhiteSpace(serverLocation.Kind)
                        ? "server_db"
                        : serverLocation.Kind;
                    c.NameMatch = true;
                    // The server template is kept so the stored token pattern reproduces the
                    // server's form, not one derived from local paths.
                    c.ServerTokenPattern = serverLocation.PathTemplate;
                    candidates.Add(c);
                }
            }
            catch { /* server lookup is best-effort */ }
        }

        // Steam Cloud userdata/{steam64}/{appid}/remote folders for the game.
        try
        {
            foreach (string userdataFolder in SaveRootCatalog.GetSteamUserdataFolders(game))
            {
                var userdataCandidate = MakeCandidate(
                    userdataFolder,
                    "steam_cloud",
                    trusted: true,
                    winStart,
                    winEnd);
                userdataCandidate.Kind = "steam_cloud";
                candidates.Add(userdataCandidate);
            }
        }
        catch { }

        // Xbox/UWP package save folders for the game.
        try
        {
            foreach (string wgsFolder in SaveRootCatalog.GetXboxPackageFolders(game))
            {
                var wgsCandidate = MakeCandidate(
                    wgsFolder,
                    "xbox_wgs",
                    trusted: true,
                    winStart,
                    winEnd);
                wgsCandidate.Kind = "xbox_wgs";
                candidates.Add(wgsCandidate);
            }
        }
        catch { }

        var tokens = BuildNameTokens(game);
        if (tokens.Count > 0)
        {
            try
            {
                foreach (var root in SaveRootCatalog.GetGenericRoots())
                {
                    IEnumerable<string> subs;
                    try { subs = Directory.EnumerateDirectories(root.Path); }
                    catch { continue; }

                    foreach (string sub in subs)
                    {
                        // Matching is substring-based in both directions, so a short token can hit
                        // unrelated folders; the blocklist below filters the known false hits.
                        if (!FolderNameMatches(sub, tokens)) continue;
                        // Never treat a known client/launcher/tool folder (Discord, Slack,
                        // Crashpad, Temp, …) as a evmeren location, even if its name coincides
                        // with a token from a short executable name (e.g. "Game.exe" → "game").
                        if (IsKnownNonSaveFolder(sub)) continue;
                        var c = MakeCandidate(sub, "heuristic",
                                              trusted: false, winStart, winEnd);
                        c.Kind = root.Kind;
                        c.NameMatch = true;
                        candidates.Add(c);
                    }
                }
            }
            catch { }
        }

        try
        {
            var unityCatalog = SaveRootCatalog.GetUnityCandidates(game);
            foreach (var root in unityCatalog)
            {
                var c = MakeCandidate(root, "heuristic",
                                      trusted: false, winStart, winEnd);
                c.Kind = "locallow";
                c.NameMatch = true;
                candidates.Add(c);
            }
        }
        catch { }

        // Unreal games commonly store local data under LocalAppData\<Company>\<Project>\Saved or nested
        // <Project>\Saved\SaveGames. Because the root is game-specific rather than a system publisher
        // folder, include it even without a filename token match.
        try
        {
            foreach (string unrealRoot in SaveRootCatalog.GetUnrealCandidates(game))
            {
                var c = MakeCandidate(unrealRoot, "heuristic",
                                      trusted: false, winStart, winEnd);
                c.Kind = "appdata_local";
                c.NameMatch = true;
                candidates.Add(c);
            }
        }
        catch { }

        try
        {
            string installPath = game.Path ?? string.Empty;
            foreach (string installFolder in SaveRootCatalog.GetInstallFolderSaveCandidates(game))
            {
                bool isInstallRoot = SamePath(installFolder, installPath);
                var c = MakeCandidate(installFolder, "heuristic",
                                      trusted: false, winStart, winEnd);
                c.Kind = "install_folder";
                // The installation root is accepted only with files inside the session window (also
                // enforced when collecting files); other install save folders are taken whole.
                c.WindowFilterOnCollect = isInstallRoot;
                if (!isInstallRoot) c.NameMatch = true;
                // The install root is kept only when it has files in the session window, since an
                // install folder holds many files that are not saves. It is not name-matched, so
                // it ranks below name-matched heuristic folders with similar counts.
                if (!isInstallRoot || c.InWindowCount > 0) candidates.Add(c);
            }
        }
        catch { }

        // Drops folders that are missing or hold only excluded files. Probe yields nothing for a
        // missing folder, so this is also the existence check for server, cloud and heuristic
        // paths.
        candidates.RemoveAll(c => c.TotalCount <= 0);

        // Order matters for the union: the cap can stop the loop partway, so higher-scored
        // candidates must come first. Trust (1,000,000) outweighs name match (500,000), which
        // outweighs any count contribution (at most 1,099).
        candidates.Sort((a, b) => Score(b).CompareTo(Score(a)));

        // Union all usable discovered roots instead of choosing only one. Duplicate references
        // collapse by canonical path; set-level safety caps still apply.
        var seenFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long unionBytes = 0;
        int unionFiles = 0;
        foreach (var candidate in candidates)
        {
            string folderKey;
            // The key is the full path lowercased with the trailing separator removed, so
            // "C:\Saves\" and "c:\saves" count as one folder. The first occurrence is the
            // higher-scored one, so its reason code and kind are kept.
            try { folderKey = Path.TrimEndingDirectorySeparator(Path.GetFullPath(candidate.Folder)).ToLowerInvariant(); }
            catch { folderKey = candidate.Folder.ToLowerInvariant(); }
            if (!seenFolders.Add(folderKey)) continue;
            // Checked before collecting, so a candidate is never started once the union is already
            // at a cap; the duplicate check runs first so a repeated folder does not set
            // Truncated.
            if (unionBytes >= MaxUnionBytes || unionFiles >= MaxUnionFiles)
            {
                missing.Truncated = true;
                break;
            }

            var partial = Collect(candidate, winStart, winEnd);
            if (partial.Files.Count == 0) continue;
            if (partial.Truncated) missing.Truncated = true;
            long partialBytes = 0;
            // Negative lengths are clamped to zero so they cannot shrink the running total.
            foreach (var file in partial.Files) partialBytes += Math.Max(0, file.Length);
            var location = new ResolvedSaveLocation
            {
                OriginalAbsolutePath = candidate.Folder,
                Kind = string.IsNullOrEmpty(candidate.Kind) ? candidate.ReasonCode : candidate.Kind,
                ReasonCode = candidate.ReasonCode,
                Trusted = candidate.Trusted,
                TokenPattern = !string.IsNullOrWhiteSpace(candidate.ServerTokenPattern)
                    ? candidate.ServerTokenPattern!
                    : DeriveToken(candidate.Kind, candidate.Folder),
                Files = partial.Files
            };
            missing.Locations.Add(location);
            missing.Files.AddRange(partial.Files);
            unionBytes += partialBytes;
            unionFiles += partial.Files.Count;
            // The caps are checked after adding, so the union can exceed them by up to one
            // candidate's size. For example, 1.4 GB already added plus a 400 MB candidate gives
            // 1.8 GB before the loop stops.
            if (unionBytes >= MaxUnionBytes || unionFiles >= MaxUnionFiles)
            {
                missing.Truncated = true;
                break;
            }
        }

        missing.TotalFileCount = unionFiles;
        missing.TotalBytes = unionBytes;
        if (missing.Locations.Count > 0)
        {
            // The first location is the highest-scored one that produced files, so it sets the
            // set-level reason and root.
            missing.ReasonCode = missing.Locations[0].ReasonCode;
            missing.RootPath = missing.Locations[0].OriginalAbsolutePath;
            missing.SourceDisplayPath = missing.Locations.Count == 1
                ? missing.Locations[0].OriginalAbsolutePath
                : $"{missing.Locations.Count} locations";
        }
        return missing;
    }

    /// <summary>
    /// Look up server-provided save-location templates for the game by Steam AppID (when known),
    /// normalized game name and installed-folder name. Bounded by a timeout so a slow/unreachable
    /// server never stalls backup completion; any failure yields an empty result.
    /// </summary>
    private IReadOnlyList<EvmeRen.Services.Server.SaveLocationClient.ServerSaveLocation> LookupServerTemplates(GameData game)
    {
        try
        {
            if (_serverLocations == null) return Array.Empty<EvmeRen.Services.Server.SaveLocationClient.ServerSaveLocation>();

            int? steamAppId = null;
            // Only a positive integer AppId is sent; anything else is looked up by name and folder
            // only.
            if (int.TryParse((game.AppId ?? string.Empty).Trim(), out var n) && n > 0) steamAppId = n;

            string? normalizedName = Normalize(game.Name);
            string? folderName = null;
            try { if (!string.IsNullOrWhiteSpace(game.Path)) folderName = new DirectoryInfo(game.Path).Name; }
            catch { folderName = null; }

            // The server call is blocked on synchronously with a time limit, so a slow server does
            // not stall the backup; a timeout throws and yields an empty list below.
            using var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(8));
            return _serverLocations.LookupAsync(steamAppId, normalizedName, folderName, timeout.Token).GetAwaiter().GetResult();
        }
        catch
        {
            return Array.Empty<EvmeRen.Services.Server.SaveLocationClient.ServerSaveLocation>();
        }
    }

    /// <summary>
    /// Reversibly tokenize an absolute save-root path into a cross-device token pattern, or empty when the
    /// root is not expressible as a known base token: Documents &lt;-&gt; &lt;winDocuments&gt;, Public &lt;-&gt;
    /// &lt;winPublic&gt;, LocalAppData &lt;-&gt; &lt;winLocalAppData&gt;, LocalLow &lt;-&gt;
    /// &lt;winLocalAppDataLow&gt;, Roaming AppData &lt;-&gt; &lt;winAppData&gt;, ProgramData &lt;-&gt;
    /// &lt;winProgramData&gt;.
    /// </summary>
    private static string DeriveToken(string kind, string absolutePath)
    {
        try
        {
            string basePath;
            string token;
            switch (kind)
            {
                case "appdata_roaming": basePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); token = "<winAppData>"; break;
                case "appdata_local": basePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); token = "<winLocalAppData>"; break;
                case "locallow": basePath = GetLocalLowPath(); token = "<winLocalAppDataLow>"; break;
                case "documents": basePath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments); token = "<winDocuments>"; break;
                // These kinds all live under Documents, so they share the same base token.
                case "my_games": basePath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments); token = "<winDocuments>"; break;
                case "saved_games_docs": basePath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments); token = "<winDocuments>"; break;
                case "programdata": basePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData); token = "<winProgramData>"; break;
                case "public_documents": basePath = Environment.GetEnvironmentVariable("PUBLIC"); token = "<winPublic>"; break;
                default: return string.Empty;
            }

            if (string.IsNullOrEmpty(basePath)) return string.Empty;
            string full = Path.GetFullPath(absolutePath);
            string baseFull = Path.GetFullPath(basePath);
            // This is a plain prefix test, so a sibling such as "Documents2" under the same parent
            // also passes. It then tokenizes as "<winDocuments>/2…".
            if (!full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase)) return string.Empty;
            string rest = full.Substring(baseFull.Length).Replace('\\', '/').TrimStart('/');
            return string.IsNullOrEmpty(rest) ? token : token + "/" + rest;
        }
        catch { return string.Empty; }
    }

    // ─── Scanning & union helpers (per-candidate building blocks) ────────────────────────

    /// <summary>
    /// Get the <c>%USERPROFILE%\AppData\LocalLow</c> path as a sibling of the local application data folder.
    /// Returns null when the profile path cannot be derived.
    /// </summary>
    private static string? GetLocalLowPath()
    {
        try
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // LocalLow is taken to sit beside Local under the same AppData parent.
            string? profile = Path.GetDirectoryName(local);
            return string.IsNullOrEmpty(profile) ? null : Path.Combine(profile, "LocalLow");
        }
        catch { return null; }
    }

    /// <summary>
    /// Create a candidate for a folder and probe it for file evidence.
    /// </summary>
    private static Candidate MakeCandidate(string folder, string reason, bool trusted,
                                           DateTime winStart, DateTime winEnd)
    {
        var candidate = new Candidate { Folder = folder, ReasonCode = reason, Trusted = trusted };
        Probe(folder, winStart, winEnd, out int total, out int inWindow);
        candidate.TotalCount = total;
        candidate.InWindowCount = inWindow;
        return candidate;
    }

    /// <summary>
    /// Probe a folder for bounded save-file evidence using <see cref="EnumerateFilesBounded"/> with the
    /// scan depth cap. Fills both the all-time count and the in-window count (used for ranking).
    /// </summary>
    private static void Probe(string folder, DateTime winStart, DateTime winEnd,
                              out int total, out int inWindow)
    {
        total = 0; inWindow = 0;
        foreach (var fi in EnumerateFilesBounded(folder, ScanDepthCap))
        {
            if (IsExcluded(fi)) continue;
            total++;
            // An unreadable timestamp becomes MinValue and so never counts as in-window.
            DateTime w; try { w = fi.LastWriteTimeUtc; } catch { w = DateTime.MinValue; }
            if (w >= winStart && w <= winEnd) inWindow++;
            // Probing stops at 20,000 files, so TotalCount and InWindowCount are lower bounds for
            // very large folders; Score clamps them further.
            if (total >= ProbeFileCap) break;
        }
    }

    private static ResolvedSaveSet Collect(Candidate best, DateTime winStart, DateTime winEnd)
    {
        var set = new ResolvedSaveSet
        {
            RootPath = best.Folder,
            SourceDisplayPath = best.Folder,
            ReasonCode = best.ReasonCode
        };

        string baseDir;
        try { baseDir = Path.GetFullPath(best.Folder); } catch { baseDir = best.Folder; }

        long total = 0;
        foreach (var fi in EnumerateFilesBounded(best.Folder, ScanDepthCap))
        {
            if (IsExcluded(fi)) continue;

            DateTime lwUtc;
            try { lwUtc = fi.LastWriteTimeUtc; } catch { lwUtc = DateTime.MinValue; }
            // Only install-root candidates filter by time here; other locations are copied whole.
            if (best.WindowFilterOnCollect && (lwUtc < winStart || lwUtc > winEnd)) continue;

            long len; try { len = fi.Length; } catch { len = 0; }
            // Stops at the first file that would exceed a cap, even if later files are smaller,
            // and marks the set truncated.
            if (set.Files.Count >= MaxTotalFiles || total + len > MaxTotalBytes)
            {
                set.Truncated = true;
                break;
            }

            set.Files.Add(new ResolvedSaveFile
            {
                AbsolutePath = fi.FullName,
                RelativePath = GetRelativePath(baseDir, fi.FullName),
                Length = len,
                LastWriteUtc = lwUtc
            });
            total += len;
        }
        return set;
    }

    private static bool IsExcluded(FileInfo fi)
    {
        // An unreadable length is treated as 0, so the file passes the size checks and is judged
        // by extension alone.
        long len; try { len = fi.Length; } catch { len = 0; }
        if (len > MaxFileBytes) return true;

        string ext = fi.Extension;
        if (ExcludedExt.Contains(ext)) return true;
        // .bin and .log are allowed only when small, since large ones are unlikely to be save
        // data.
        if (string.Equals(ext, ".bin", StringComparison.OrdinalIgnoreCase) && len > BinMaxBytes) return true;
        if (string.Equals(ext, ".log", StringComparison.OrdinalIgnoreCase) && len > LogMaxBytes) return true;
        return false;
    }

    /// <summary>
    /// Depth-first enumeration with a hard depth cap, skipping directories that cannot be read.
    /// </summary>
    private static IEnumerable<FileInfo> EnumerateFilesBounded(string root, int depthCap)
    {
        var stack = new Stack<(string dir, int depth)>();
        stack.Push((root, 0));
        while (stack.Count > 0)
        {
            var (dir, depth) = stack.Pop();

            string[] files;
            try { files = Directory.GetFiles(dir); }
            catch { files = Array.Empty<string>(); }
            foreach (var fp in files)
            {
                FileInfo? fi = null;
                try { fi = new FileInfo(fp); } catch { fi = null; }
                if (fi != null) yield return fi;
            }

            // Files at the cap depth are still yielded; only deeper folders are skipped. Depth 6
            // means seven levels including the root.
            if (depth >= depthCap) continue;

            string[] subs;
            try { subs = Directory.GetDirectories(dir); }
            catch { subs = Array.Empty<string>(); }
            // A stack with the last subfolder popped first gives depth-first order. Unreadable
            // folders yield nothing rather than ending the scan.
            foreach (var sub in subs) stack.Push((sub, depth + 1));
        }
    }

    // ─── Name-matched folder helpers ─────────────────────────────────────────────────────

    /// <summary>
    /// Significant alphanumeric tokens for an installed title (game name + executable name),
    /// at least three characters long and without duplicates.
    /// </summary>
    private static List<string> BuildNameTokens(GameData game)
    {
        var tokens = new List<string>();
        void Add(string? s)
        {
            string t = Normalize(s);
            // Tokens shorter than three characters are dropped so names like "X" do not match most
            // folders.
            if (t.Length >= 3 && !tokens.Contains(t)) tokens.Add(t);
        }

        Add(game.Name);
        try
        {
            if (!string.IsNullOrWhiteSpace(game.PrimaryExecutablePath))
                Add(Path.GetFileNameWithoutExtension(game.PrimaryExecutablePath));
        }
        catch { }
        return tokens;
    }

    /// <summary>
    /// A folder matches when its normalized name contains a significant title token or is contained in one.
    /// </summary>
    private static bool FolderNameMatches(string folder, List<string> tokens)
    {
        if (tokens.Count == 0) return false;
        string name = Normalize(Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar,
                                                                Path.AltDirectorySeparatorChar)));
        // A very short folder name would be contained in many tokens, so it is rejected.
        if (name.Length < 3) return false;
        foreach (var t in tokens)
        {
            if (t.Length < 3) continue;
            // Matching works both ways: "eldenring" matches the folder "eldenringsaves", and the
            // folder "elden" matches the token "eldenring".
            if (name.Contains(t) || t.Contains(name)) return true;
        }
        return false;
    }

    private static string Normalize(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return string.Empty;
        var sb = new StringBuilder(s.Length);
        // Lowercases and keeps only letters and digits, so "Half-Life 2" becomes "halflife2".
        string lower = s.ToLowerInvariant();
        foreach (char ch in lower)
            if (char.IsLetterOrDigit(ch)) sb.Append(ch);
        return sb.ToString();
    }

    private static string GetRelativePath(string baseDir, string fullPath)
    {
        try
        {
            string rel = Path.GetRelativePath(baseDir, fullPath);
            // An empty relative path falls back to the bare file name so every file still has a
            // name inside the backup.
            return string.IsNullOrWhiteSpace(rel) ? Path.GetFileName(fullPath) : rel;
        }
        catch
        {
            return Path.GetFileName(fullPath);
        }
    }

    private static bool SamePath(string a, string b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
        try
        {
            return string.Equals(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)),
                StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Exclude client/launcher/tool folders from name matching as a safety net: a token derived from
    /// the game/executable name can coincidentally equal a client-folder name (e.g. game executable
    /// "Game.exe" → token "game"), so such folders are never used as candidates.
    /// Only the folder's own name is compared against the blocklist.
    /// </summary>
    private static bool IsKnownNonSaveFolder(string folder)
    {
        try
        {
            string name = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            // Compares the raw folder name, not the normalized one, so spacing and punctuation
            // must match a blocklist entry apart from case.
            return !string.IsNullOrEmpty(name) && NonSaveFolderNames.Contains(name);
        }
        catch { return false; }
    }

    /// <summary>
    /// Titles this feature cannot usefully back up (state kept server-side), based on the
    /// platform the game was launched from and/or the game or executable name.
    /// </summary>
    private static bool IsNoLocalSaveTitle(GameData game)
    {
        try
        {
            // A PlayStation library entry never has a PC save location.
            if (string.Equals((game.Platform ?? "").Trim(), "PSN",
                              StringComparison.OrdinalIgnoreCase))
                return true;

            string n = Normalize(game.Name);
            // Names are normalized first, so "Roblox Player" matches "robloxplayer".
            if (n.Length >= 3 && NoLocalSaveTitles.Contains(n)) return true;
            if (!string.IsNullOrWhiteSpace(game.PrimaryExecutablePath))
            {
                string exe = Normalize(System.IO.Path.GetFileNameWithoutExtension(game.PrimaryExecutablePath));
                if (exe.Length >= 3 && NoLocalSaveTitles.Contains(exe)) return true;
            }
        }
        catch { }
        return false;
    }
}
