using System.Diagnostics;
using System.IO;
using System.Runtime;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Retro;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Completion;

namespace EvmeRen.Services.Retro;

public class RomImportService : IRomImportService
{
    private readonly IRomLibraryService _libraryService;
    private readonly IMediaScrapeQueue _scrapeQueue;
    private readonly RetroPlatformCatalog _catalog;
    private readonly RomDatService? _datService;
    private readonly FreeArtFallbackSource? _fallbackSource;
    private readonly IRetroMetadataService? _metadataService;
    private readonly TheGamesDbSource? _theGamesDbSource;
    private readonly IRemovedRomService? _removedRomService;
    private readonly RetroImportActivity? _importActivity;
    private readonly DatAcquisitionService? _datAcquisition;
    private readonly ScreenScraperSource? _screenScraperSource;

    public RomImportService(
        IRomLibraryService libraryService,
        IMediaScrapeQueue scrapeQueue,
        RetroPlatformCatalog catalog,
        RomDatService? datService = null,
        FreeArtFallbackSource? fallbackSource = null,
        IRetroMetadataService? metadataService = null,
        TheGamesDbSource? theGamesDbSource = null,
        IRemovedRomService? removedRomService = null,
        RetroImportActivity? importActivity = null,
        DatAcquisitionService? datAcquisition = null,
        ScreenScraperSource? screenScraperSource = null)
    {
        _libraryService = libraryService;
        _scrapeQueue = scrapeQueue;
        _catalog = catalog;
        _datService = datService;
        _fallbackSource = fallbackSource;
        _metadataService = metadataService;
        _theGamesDbSource = theGamesDbSource;
        _removedRomService = removedRomService;
        _importActivity = importActivity;
        _datAcquisition = datAcquisition;
        _screenScraperSource = screenScraperSource;
    }

    private static void KickOffCoreSetup(IEnumerable<string> platformIds)
    {
        try
        {
            var ids = platformIds
                .Where(p => !string.IsNullOrWhiteSpace(p) && !string.Equals(p, "unknown", StringComparison.OrdinalIgnoreCase))
                .Select(p => p)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (ids.Count == 0) return;

            var autoSetup = App.Services?.GetService<RetroArchAutoSetupService>();
            if (autoSetup == null) return;

            _ = Task.Run(async () =>
            {
                try { await autoSetup.EnsureCoresForPlatformsAsync(ids).ConfigureAwait(false); }
                catch (Exception ex) { CrashLogger.Breadcrumb($"[import] core setup (suppressed): {ex.Message}"); }
            });
        }
        catch (Exception ex) { CrashLogger.Breadcrumb($"[import] KickOffCoreSetup (suppressed): {ex.Message}"); }
    }

    private static void KickOffRetroCompletionSweep()
    {
        try
        {
            var svc = App.Services?.GetService<Services.Completion.RetroAchievementSyncService>();
            if (svc != null) _ = svc.TriggerAsync(deferMs: 3000);
        }
        catch (Exception ex) { CrashLogger.Breadcrumb($"[import] KickOffRetroCompletionSweep (suppressed): {ex.Message}"); }
    }

    public async Task ImportSingleAsync(string file, string platformId, ImportOptions options,
        IProgress<ScrapeProgress>? progress, CancellationToken ct)
    {
        using var importScope = _importActivity?.Begin();

        ct.ThrowIfCancellationRequested();

        // Skip anything the user previously removed. Without this gate, manually adding
        // that ROM (or anything in the imported folder) puts it right back, because
        // nothing else checks the blocklist before re-importing.
        if (_removedRomService != null && _removedRomService.Contains(file))
        {
            CrashLogger.Breadcrumb($"[import] SKIP blocklisted '{file}'");
            progress?.Report(new ScrapeProgress
            {
                TotalJobs = 1,
                CompletedJobs = 1,
                CurrentGameTitle = Path.GetFileNameWithoutExtension(file),
                CurrentAction = "Skipped (removed from library)"
            });
            return;
        }

        KickOffCoreSetup(new[] { platformId });

        var parsed = RomNameParser.Parse(Path.GetFileName(file));

        var romPath = file;
        if (options.FileHandling != FileHandling.InPlace)
        {
            var plat = _catalog.GetById(platformId);
            var destDir = Path.Combine(RetroPaths.GetBasePath(), "ROMS", plat?.ShortCode ?? platformId);
            Directory.CreateDirectory(destDir);
            var destPath = Path.Combine(destDir, Path.GetFileName(file));
            if (options.FileHandling == FileHandling.Copy)
                File.Copy(file, destPath, true);
            else
                File.Move(file, destPath, true);
            romPath = destPath;
        }

        var game = new RetroGame
        {
            Title = parsed.CleanTitle, SortTitle = parsed.SortTitle,
            RawFileName = Path.GetFileName(file), PlatformId = platformId, RomPath = romPath,
            Region = parsed.Region, Version = parsed.Version,
            FileSizeBytes = new FileInfo(romPath).Length, DateAdded = DateTime.UtcNow
        };

        if (await TryDatMatchAsync(game, romPath))
        {
            progress?.Report(new ScrapeProgress
            {
                TotalJobs = 1,
                CompletedJobs = 1,
                CurrentGameTitle = game.Title,
                CurrentAction = "Skipped (removed from library)"
            });
            return;
        }

        // Platform resolved; now fetch media and metadata with the confirmed platform
        var platform = _catalog.GetById(game.PlatformId);
        if (options.ScrapeMedia && platform != null)
            await FetchAllMediaAsync(game, platform);
        if (options.ScrapeMetadata && platform != null)
            await FetchAllMetadataAsync(game, platform);

        await _libraryService.AddOrUpdateGameAsync(game);

        await CheckRaCompatibilityAsync(game, ct);
        progress?.Report(new ScrapeProgress { TotalJobs = 1, CompletedJobs = 1, CurrentGameTitle = game.Title, CurrentAction = "Added" });
        KickOffRetroCompletionSweep();
    }

    public async Task ImportFolderAsync(IEnumerable<RomScanResult> chosen, ImportOptions options,
        Action<RetroGame>? onGameReady,
        IProgress<ScrapeProgress>? progress, CancellationToken ct,
        RomImportResumeState? resumeState = null,
        Func<bool>? isPaused = null)
    {
        using var importScope = _importActivity?.Begin();

        // The caller already confirmed platforms in the dialog; we import multi-disc games as one
        // entry when enabled.
        var chosenList = chosen.ToList();
        KickOffCoreSetup(chosenList.Select(f => f.Candidates.FirstOrDefault()?.PlatformId));

        var groups = options.CombineMultiDisc
            ? RomNameParser.GroupMultiDiscFiles(chosenList.Select(f => f.FilePath))
            : chosenList.Select(f => new List<string> { f.FilePath }).ToList();

        int totalGroups = groups.Count;
        int doneGroups = 0;
        int offset = resumeState?.GamesImported ?? 0;

        try
        {
        foreach (var discFiles in groups)
        {
            ct.ThrowIfCancellationRequested();

            // Pause gate — blocks here until resumed or cancelled
            while (isPaused?.Invoke() == true && !ct.IsCancellationRequested)
                await Task.Delay(150);
            ct.ThrowIfCancellationRequested();

            var primaryFile = discFiles[0];
            if (_removedRomService != null && _removedRomService.Contains(primaryFile))
            {
                CrashLogger.Breadcrumb($"[import] SKIP blocklisted group primary='{primaryFile}'");
                doneGroups++;
                continue;
            }

            // Announce the item (with position) before the long, unobservable hashing step
            CrashLogger.Breadcrumb($"[import] BEGIN group ({doneGroups + 1}/{totalGroups}) primary='{primaryFile}' discs={discFiles.Count}");

            var primaryResult = chosenList.FirstOrDefault(f => f.FilePath == primaryFile);
            var platformId = primaryResult?.Candidates.FirstOrDefault()?.PlatformId ?? "unknown";

            var parsed = RomNameParser.Parse(Path.GetFileName(primaryFile));

            // Build paths
            var romPath = primaryFile;
            string? m3uPath = null;
            var discPaths = discFiles;

            if (options.FileHandling != FileHandling.InPlace)
            {
                // Organize into subdir
                var plat = _catalog.GetById(platformId);
                var destDir = Path.Combine(RetroPaths.GetBasePath(), "ROMS", plat?.ShortCode ?? platformId);
                Directory.CreateDirectory(destDir);

                var destPaths = new List<string>();
                foreach (var f in discFiles)
                {
                    var destPath = Path.Combine(destDir, Path.GetFileName(f));
                    if (options.FileHandling == FileHandling.Copy)
                        File.Copy(f, destPath, true);
                    else
                        File.Move(f, destPath, true);
                    destPaths.Add(destPath);
                }

                romPath = destPaths[0];
                discPaths = destPaths;
                if (destPaths.Count > 1)
                {
                    m3uPath = Path.ChangeExtension(destPaths[0], ".m3u");
                    m3uPath = WriteM3u(parsed.CleanTitle, destPaths, Path.GetDirectoryName(destPaths[0])!);
                    romPath = m3uPath;
                }
            }
            else if (discFiles.Count > 1)
            {
                m3uPath = WriteM3u(parsed.CleanTitle, discFiles, Path.GetDirectoryName(discFiles[0])!);
                romPath = m3uPath;
            }

            var game = new RetroGame
            {
                Title = parsed.CleanTitle,
                SortTitle = parsed.SortTitle,
                RawFileName = Path.GetFileName(primaryFile),
                PlatformId = platformId,
                RomPath = romPath,
                M3uPath = m3uPath,
                IsMultiDisc = discFiles.Count > 1,
                AdditionalRomPaths = discPaths.Count > 1 ? discPaths : new List<string>(),
                Region = parsed.Region,
                Version = parsed.Version,
                FileSizeBytes = new FileInfo(discPaths[0]).Length,
                DateAdded = DateTime.UtcNow
            };

            // Stamp the true platform from a DAT hash match (skip if platform already locked)
            // Per-game breadcrumb BEFORE the maybe-hanging DAT hash
            CrashLogger.Breadcrumb($"[import] DAT-match '{game.Title}' platform='{platformId}' size={game.FileSizeBytes}");
            // If a DAT hash shows this ROM is one the user removed, drop it quietly.
            if (await TryDatMatchAsync(game, discPaths[0], options.PlatformLocked))
            {
                CrashLogger.Breadcrumb($"[import] SKIP hash-blocklisted group primary='{primaryFile}'");
                doneGroups++;
                continue;
            }

            // Platform resolved — report the item before its art is fetched.
            progress?.Report(new ScrapeProgress {
                TotalJobs = totalGroups, CompletedJobs = doneGroups,
                CurrentGameTitle = game.Title, CurrentAction = "Fetching art"
            });

            // Platform resolved; now fetch media and metadata with the confirmed platform
            var platform = _catalog.GetById(game.PlatformId);
            if (options.ScrapeMedia && platform != null)
            {
                progress?.Report(new ScrapeProgress {
                    TotalJobs = totalGroups, CompletedJobs = doneGroups,
                    CurrentGameTitle = game.Title, CurrentAction = "Fetching images"
                });
                CrashLogger.Breadcrumb($"[import] fetch-media '{game.Title}'");
                await FetchAllMediaAsync(game, platform);
            }
            if (options.ScrapeMetadata && platform != null)
            {
                progress?.Report(new ScrapeProgress {
                    TotalJobs = totalGroups, CompletedJobs = doneGroups,
                    CurrentGameTitle = game.Title, CurrentAction = "Fetching metadata"
                });
                CrashLogger.Breadcrumb($"[import] fetch-metadata '{game.Title}'");
                await FetchAllMetadataAsync(game, platform);
            }

            CrashLogger.Breadcrumb($"[import] save-to-library '{game.Title}'");
            await _libraryService.AddOrUpdateGameAsync(game);

            CrashLogger.Breadcrumb($"[import] onGameReady (UI append) '{game.Title}'");
            try { onGameReady?.Invoke(game); }
            catch (Exception ex) { LogDebug($"onGameReady callback failed for '{game.Title}': {ex.Message}"); }

            CrashLogger.Breadcrumb($"[import] RA-compat (hash) '{game.Title}' rom='{game.RomPath}'");
            await CheckRaCompatibilityAsync(game, ct);

            doneGroups++;
            CrashLogger.Breadcrumb($"[import] DONE '{game.Title}' ({doneGroups}/{totalGroups})");
            // Bound large sustained imports: compact the LOH periodically.
            if (doneGroups % 150 == 0)
            {
                try { GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce; GC.Collect(); } catch { }
            }

            // Crash safety: flush to SQLite every 10 games so a crash loses at most 10 games
            if (doneGroups % 10 == 0)
            {
                try { await _libraryService.FlushAsync(); }
                catch (Exception ex) { LogDebug($"periodic import flush failed: {ex.Message}"); }
            }

            // Update resume state for each successfully imported group
            if (resumeState != null)
            {
                resumeState.GamesImported = offset + doneGroups;
                resumeState.CompletedFilePaths.Add(primaryFile);
                if (!string.IsNullOrEmpty(game.Id))
                    resumeState.CompletedGameIds.Add(game.Id);
                resumeState.RemainingItems.RemoveAll(r => r.FilePath == primaryFile);
                RomImportResumeService.SaveState(resumeState);
            }

            progress?.Report(new ScrapeProgress
            {
                TotalJobs = totalGroups, CompletedJobs = doneGroups,
                CurrentGameTitle = game.Title, CurrentAction = "Added"
            });
        }
        }
        finally
        {
            // Make the freshly imported games visible to any reader (browse, UI) immediately.
            try { await _libraryService.FlushAsync(); }
            catch (Exception ex) { LogDebug($"final import flush failed: {ex.Message}"); }
        }

        // Kick off a RetroAchievements sweep for the newly imported games.
        KickOffRetroCompletionSweep();
    }

    private static void MergeMedia(RetroMediaSet target, RetroMediaSet source, string sourceId)
    {
        // Merge non-null sources into target without overwriting higher-priority non-null values
        if (string.IsNullOrEmpty(target.BoxFront) && !string.IsNullOrEmpty(source.BoxFront))
        { target.BoxFront = source.BoxFront; target.SourceByType[MediaType.BoxFront] = sourceId; }

        if (string.IsNullOrEmpty(target.BoxBack) && !string.IsNullOrEmpty(source.BoxBack))
        { target.BoxBack = source.BoxBack; target.SourceByType[MediaType.BoxBack] = sourceId; }

        if (string.IsNullOrEmpty(target.BoxSpine) && !string.IsNullOrEmpty(source.BoxSpine))
        { target.BoxSpine = source.BoxSpine; target.SourceByType[MediaType.BoxSpine] = sourceId; }

        if (string.IsNullOrEmpty(target.Box3DRender) && !string.IsNullOrEmpty(source.Box3DRender))
        { target.Box3DRender = source.Box3DRender; target.SourceByType[MediaType.Box3DRender] = sourceId; }

        if (string.IsNullOrEmpty(target.ClearLogo) && !string.IsNullOrEmpty(source.ClearLogo))
        { target.ClearLogo = source.ClearLogo; target.SourceByType[MediaType.ClearLogo] = sourceId; }

        if (string.IsNullOrEmpty(target.TitleSnap) && !string.IsNullOrEmpty(source.TitleSnap))
        { target.TitleSnap = source.TitleSnap; target.SourceByType[MediaType.TitleSnap] = sourceId; }

        if (string.IsNullOrEmpty(target.GameplaySnap) && !string.IsNullOrEmpty(source.GameplaySnap))
        { target.GameplaySnap = source.GameplaySnap; target.SourceByType[MediaType.GameplaySnap] = sourceId; }

        if (string.IsNullOrEmpty(target.Fanart) && !string.IsNullOrEmpty(source.Fanart))
        { target.Fanart = source.Fanart; target.SourceByType[MediaType.Fanart] = sourceId; }

        if (string.IsNullOrEmpty(target.BannerWide) && !string.IsNullOrEmpty(source.BannerWide))
        { target.BannerWide = source.BannerWide; target.SourceByType[MediaType.BannerWide] = sourceId; }

        if (string.IsNullOrEmpty(target.Marquee) && !string.IsNullOrEmpty(source.Marquee))
        { target.Marquee = source.Marquee; target.SourceByType[MediaType.Marquee] = sourceId; }

        // Merge screenshots — dedupe
        foreach (var shot in source.Screenshots)
            if (!target.Screenshots.Contains(shot))
                target.Screenshots.Add(shot);

        // Merge source attribution for fields we filled
        foreach (var kv in source.SourceByType)
            if (!target.SourceByType.ContainsKey(kv.Key))
                target.SourceByType[kv.Key] = kv.Value;
    }

    private static async Task CheckRaCompatibilityAsync(RetroGame game, CancellationToken ct)
    {
        try
        {
            var raSvc = App.Services?.GetService<IRetroAchievementsService>();
            if (raSvc != null)
                await raSvc.CheckCompatibilityAsync(game, ct);
        }
        catch { /* non-fatal — RA check is best-effort at import time */ }
    }

    private async Task FetchAllMediaAsync(RetroGame game, RetroPlatform platform)
    {
        // Each source yields null when it is missing or unavailable.
        Task<RetroMediaSet?> Ss() => _screenScraperSource != null && _screenScraperSource.IsAvailable
            ? _screenScraperSource.FetchMediaAsync(game, platform)
            : Task.FromResult<RetroMediaSet?>(null);
        Task<RetroMediaSet?> Tgdb() => _theGamesDbSource?.FetchMediaAsync(game, platform)
            ?? Task.FromResult<RetroMediaSet?>(null);
        Task<RetroMediaSet?> Fallback() => _fallbackSource?.FetchMediaAsync(game, platform)
            ?? Task.FromResult<RetroMediaSet?>(null);

        // Run sequentially, NOT in parallel, so only one source's lookup work is alive at a time.
        // ScreenScraper goes first, then TheGamesDB, then the free libretro set; the first source
        // to supply a media type wins it, and a failing source never blocks the others.
        try { MergeMedia(game.Media, await Ss() ?? new RetroMediaSet(), "ScreenScraper"); }
        catch (Exception ex) { LogDebug($"ScreenScraper media fetch failed for '{game.Title}': {ex.Message}"); }
        try { MergeMedia(game.Media, await Tgdb() ?? new RetroMediaSet(), "TheGamesDB"); }
        catch (Exception ex) { LogDebug($"TheGamesDB media fetch failed for '{game.Title}': {ex.Message}"); }
        try { MergeMedia(game.Media, await Fallback() ?? new RetroMediaSet(), "libretro_thumbnails"); }
        catch (Exception ex) { LogDebug($"Libretro media fetch failed for '{game.Title}': {ex.Message}"); }

        if (game.Media.HasBoxFront)
            game.ScrapeStatus = ScrapeStatus.Complete;
        else if (!string.IsNullOrEmpty(game.Media.BoxBack) || !string.IsNullOrEmpty(game.Media.TitleSnap)
            || !string.IsNullOrEmpty(game.Media.GameplaySnap) || !string.IsNullOrEmpty(game.Media.ClearLogo)
            || !string.IsNullOrEmpty(game.Media.Fanart) || !string.IsNullOrEmpty(game.Media.BannerWide)
            || !string.IsNullOrEmpty(game.Media.Marquee) || game.Media.Screenshots.Count > 0)
            game.ScrapeStatus = ScrapeStatus.Partial;
        else
            game.ScrapeStatus = ScrapeStatus.None;

        game.NotifyMediaDependentProperties();
    }

    private static bool IsMetadataComplete(RetroGame game)
    {
        return !string.IsNullOrEmpty(game.Developer) && !string.IsNullOrEmpty(game.Publisher)
            && !string.IsNullOrEmpty(game.ReleaseDate) && game.Genres.Count > 0
            && !string.IsNullOrEmpty(game.Description);
    }

    private async Task FetchAllMetadataAsync(RetroGame game, RetroPlatform platform)
    {
        TraceLog($"FetchAllMetadataAsync START for '{game.Title}' platform='{game.PlatformId}'");
        TraceLog($"  _metadataService null? {_metadataService == null}, _theGamesDbSource null? {_theGamesDbSource == null}");

        // 1) Keyless libretro metadata
        try
        {
            if (_metadataService != null)
            {
                TraceLog("  Calling keyless metadata (libretro) EnrichAsync...");
                var result = await _metadataService.EnrichAsync(game, platform);
                TraceLog($"  libretro result={result}, Dev='{game.Developer}', Pub='{game.Publisher}', Genres={game.Genres.Count}, Desc len={game.Description?.Length ?? 0}");
            }
        }
        catch (Exception ex)
        {
            TraceLog($"  libretro EXCEPTION: {ex.GetType().Name}: {ex.Message}");
        }

        // 2) TheGamesDB supplement if still missing core fields
        TraceLog($"  IsMetadataComplete={IsMetadataComplete(game)}");
        if (!IsMetadataComplete(game))
        {
            try
            {
                if (_theGamesDbSource != null)
                {
                    TraceLog("  Calling TheGamesDB EnrichAsync...");
                    var result = await _theGamesDbSource.EnrichAsync(game, platform);
                    TraceLog($"  TGDB result={result}, Dev='{game.Developer}', Pub='{game.Publisher}', Genres={game.Genres.Count}, Desc len={game.Description?.Length ?? 0}");
                }
            }
            catch (Exception ex)
            {
                TraceLog($"  TGDB EXCEPTION: {ex.GetType().Name}: {ex.Message}");
            }
        }

        // Wikipedia description fallback — keyless source for any game the two sources
        // above didn't cover with an overview.
        if (string.IsNullOrWhiteSpace(game.Description))
        {
            try
            {
                var desc = await EvmeRen.Helpers.Retro.WikipediaDescriptions.FetchAsync(
                    game.Title, game.Developer, game.ReleaseDate, CancellationToken.None);
                if (!string.IsNullOrWhiteSpace(desc)) game.Description = desc;
                TraceLog($"  Wikipedia description len={game.Description?.Length ?? 0}");
            }
            catch (Exception ex) { TraceLog($"  Wikipedia EXCEPTION: {ex.GetType().Name}: {ex.Message}"); }
        }

        TraceLog($"FetchAllMetadataAsync END for '{game.Title}': Dev='{game.Developer}', Pub='{game.Publisher}', Genres={game.Genres.Count}, Desc len={game.Description?.Length ?? 0}");
    }

    /// Tries CRC32 → MD5 → SHA1 against the loaded DATs. On match, overwrites the title
    /// and (unless platform was already locked by the user) the platform ID.
    /// Returns true when the ROM matches a hash the user previously removed — the caller
    /// must skip it so it doesn't quietly come back.
    private async Task<bool> TryDatMatchAsync(RetroGame game, string filePath, bool platformLocked = false)
    {
        if (!File.Exists(filePath)) return false;

        // Make sure this platform's DAT is available before matching.
        if (_datAcquisition != null)
        {
            try { await _datAcquisition.EnsureDatForPlatformAsync(game.PlatformId); } catch { /* best effort */ }
        }

        if (game == null) return false;  // defensive

        string crc;
        try
        {
            crc = await HashUtil.ComputeCrc32Async(filePath);
            game.Crc32 = crc;
        }
        catch { crc = string.Empty; }

        // Blocklist check before any DAT mutation — a removed game must never resurface
        if (!string.IsNullOrEmpty(crc) && _removedRomService != null && _removedRomService.ContainsHash(crc))
        {
            CrashLogger.Breadcrumb($"[import] SKIP hash-blocklisted crc={crc} '{filePath}'");
            return true;
        }

        // No DATs loaded = nothing to verify against (not an error)
        if (_datService == null || !_datService.HasDats)
            return false;

        try
        {
            var match = _datService.Match(crc32: crc);
            if (match != null)
            {
                ApplyDatMatch(game, match, platformLocked);
                return false;
            }

            // Compute MD5
            var md5 = await HashUtil.ComputeMd5Async(filePath);
            game.Md5 = md5;
            if (_removedRomService != null && _removedRomService.ContainsHash(md5))
            { CrashLogger.Breadcrumb($"[import] SKIP hash-blocklisted md5={md5} '{filePath}'"); return true; }
            match = _datService.Match(md5: md5);
            if (match != null)
            {
                ApplyDatMatch(game, match, platformLocked);
                return false;
            }

            // Compute SHA1
            var sha1 = await HashUtil.ComputeSha1Async(filePath);
            game.Sha1 = sha1;
            if (_removedRomService != null && _removedRomService.ContainsHash(sha1))
            { CrashLogger.Breadcrumb($"[import] SKIP hash-blocklisted sha1={sha1} '{filePath}'"); return true; }
            match = _datService.Match(sha1: sha1);
            if (match != null)
                ApplyDatMatch(game, match, platformLocked);
        }
        catch { /* silent failure — hash miss is not an error */ }
        return false;
    }

    private static void ApplyDatMatch(RetroGame game, DatMatch match, bool platformLocked)
    {
        game.DatVerified = true;
        if (!string.IsNullOrEmpty(match.CanonicalTitle))
        {
            game.Title = match.CanonicalTitle;
            game.SortTitle = game.Title;
        }
        // Respect user platform lock — they explicitly confirmed the platform
        if (!platformLocked && !string.IsNullOrEmpty(match.PlatformId))
            game.PlatformId = match.PlatformId;
    }

    private static string WriteM3u(string title, List<string> discPaths, string directory)
    {
        var m3uPath = Path.Combine(directory, title + ".m3u");
        var names = discPaths.Select(Path.GetFileName).Where(n => n != null).ToList();
        try
        {
            File.WriteAllLines(m3uPath, names!);
        }
        catch { /* non-fatal */ }
        return m3uPath;
    }

    private static void LogDebug(string message)
    {
        // Debug-only trace; compiled out of release builds.
        System.Diagnostics.Debug.WriteLine($"[RomImportService] {message}");
    }

    // Re-resolve the metadata (cover, snaps, dev/pub, genre, desc) of every game in the library from the
    // free sources. Used by the manual Settings "Verify all" action to (re)populate game data with the
    // ScreenScraper/TGDB/Libretro chain. Returns how many games were updated.
    public async Task<int> ReverifyAllByHashAsync(
        IProgress<(int done, int total, string current)>? progress, CancellationToken ct)
    {
        var games = _libraryService.Games;
        var total = games.Count;
        int done = 0, fixedCount = 0;
        // Collect changed games instead of saving inside the per-game loop: the old
        // per-game AddOrUpdateGameAsync triggered a full JSON rewrite EVERY iteration,
        // scaling quadratically with library size (a 1,000-game verify rewrote the file
        // ~1,000x). Now the dirty batch is persisted in one chunked pass.
        var changed = new List<RetroGame>();

        foreach (var game in games)
        {
            if (ct.IsCancellationRequested) break;
            if (done++ == 0 || done % 25 == 0 || done == total)
                progress?.Report((done, total, game.Title));

            try
            {
                var platform = _catalog.GetById(game.PlatformId);
                if (platform == null) continue;
                var oldTitle = game.Title;
                var oldMedia = game.Media;
                var oldBoxFront = game.Media?.BoxFront;
                var oldScrapeStatus = game.ScrapeStatus;
                // Disc 1 of a multi-disc m3u drives the hash (matches import).
                var romFile = game.IsMultiDisc && game.AdditionalRomPaths.Count > 0
                    ? game.AdditionalRomPaths[0] : game.RomPath;
                if (!string.IsNullOrEmpty(romFile) && File.Exists(romFile)
                    && await TryDatMatchAsync(game, romFile, platformLocked: true))
                    continue; // hash-blocklisted — must never resurface
                var titleChanged = !string.Equals(oldTitle, game.Title, StringComparison.Ordinal);

                // Fresh media set: merge after this starts empty, so a failed re-fetch can leave
                // current values untouched by restoring the pre-re-verify media instance below.
                game.Media = new RetroMediaSet();
                // ALWAYS refetch media — fill-empty only misses covers, since some scrapers return
                // a stale path for the old title. Metadata fill-empty is safe.
                await FetchAllMediaAsync(game, platform);
                var newBoxFront = game.Media?.BoxFront;

                // If the re-fetch found no cover, RESTORE the original cover/media so a failed
                // fetch can never leave a game artless. Only swap media when a box front is
                // actually present.
                bool coverChanged;
                if (string.IsNullOrEmpty(newBoxFront))
                {
                    if (oldMedia != null) { game.Media = oldMedia; game.ScrapeStatus = oldScrapeStatus; }
                    coverChanged = false;
                }
                else
                {
                    coverChanged = !string.Equals(newBoxFront, oldBoxFront, StringComparison.OrdinalIgnoreCase);
                }
                if (titleChanged || coverChanged) await FetchAllMetadataAsync(game, platform);
                if (titleChanged || coverChanged) { fixedCount++; changed.Add(game); }
            }
            catch (Exception ex) { LogDebug($"Re-verify failed for '{game.Title}': {ex.Message}"); }
        }

        if (changed.Count > 0)
            await _libraryService.AddOrUpdateRangeAsync(changed);
        else
            await _libraryService.SaveAsync();

        progress?.Report((total, total, string.Empty));
        return fixedCount;
    }

    // Diagnostic trace hook for metadata fetching; currently a no-op.
    internal static void TraceLog(string msg)
    { }
}
