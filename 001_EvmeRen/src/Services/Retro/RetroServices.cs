using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;
using EvmeRen.Helpers.Retro;
using EvmeRen.Models.Retro;

namespace EvmeRen.Services.Retro
{
    // \u2500\u2500 DAT Acquisition Service \u2014 on-demand fetch of No-Intro / Redump DATs \u2500\u2500

    /// <summary>
    /// Fetches a platform's No-Intro / Redump DAT from the libretro-database
    /// GitHub repo the first time we need it, and caches it under
    /// Retro/Metadata/{platformId}.dat.
    ///
    /// Network behaviour:
    ///   - URLs probed in order of likelihood: metadat/no-intro, metadat/redump,
    ///     dat (legacy).
    ///   - 60s request timeout per URL; failures fall through to the next URL.
    ///   - Concurrent requests for the same platform coalesce onto one Task
    ///     via a ConcurrentDictionary so a 1,000-ROM scan produces 1 fetch
    ///     per platform, not 1,000.
    /// </summary>
    public class DatAcquisitionService
    {
        private const string RawBase = "https://raw.githubusercontent.com/libretro/libretro-database/master/";

        private static readonly HttpClient _httpClient = new()
        {
            Timeout = TimeSpan.FromSeconds(60),
        };

        /// <summary>
        /// In-flight fetches keyed by platform id. Subsequent callers for the same
        /// platform await the existing task instead of opening a second connection.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Task<bool>> _inflight =
            new(StringComparer.OrdinalIgnoreCase);

        private readonly RomDatService _datService;
        private readonly string _metadataDir;

        public DatAcquisitionService(RomDatService datService)
        {
            _datService = datService;
            _metadataDir = Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "Retro", "Metadata");
        }

        /// <summary>
        /// Download the DAT for <paramref name="platformId"/> if not already cached
        /// and trigger an on-the-fly reload of the RomDatService so the new DAT is
        /// immediately available for identification. Returns true when the DAT is
        /// ready (either it was already cached or it was downloaded successfully).
        ///
        /// Concurrent calls for the same platform coalesce on a single in-flight task.
        /// </summary>
        public Task<bool> EnsureDatForPlatformAsync(string platformId, CancellationToken ct = default)
        {
            // Short-circuit: already cached and non-empty.
            var pid = (platformId ?? string.Empty).Trim().ToLowerInvariant();
            if (pid.Length == 0) return Task.FromResult(false);
            // Platforms with no libretro system name are never fetched, because there is no file
            // name to build the URL from.
            if (!LibretroSystemNames.TryGet(pid, out _)) return Task.FromResult(false);

            var cachePath = Path.Combine(_metadataDir, $"{pid}.dat");
            // A cached file counts only if it holds at least 100 bytes. An empty or truncated file
            // falls through to a new download.
            if (IsUsableCache(cachePath)) return Task.FromResult(true);

            // GetOrAdd makes concurrent callers for one platform share a single download task. The
            // factory can still run more than once under a race, but only one task is stored and
            // returned to every caller. The token captured here belongs to the first caller, so
            // cancelling it cancels the shared fetch for everyone awaiting it.
            return _inflight.GetOrAdd(pid, k => DownloadAndReloadAsync(k, cachePath, ct));
        }

        private async Task<bool> DownloadAndReloadAsync(string key, string cachePath, CancellationToken ct)
        {
            try
            {
                // Double-check: another caller may have completed the same download meanwhile.
                if (IsUsableCache(cachePath)) return true;

                if (!LibretroSystemNames.TryGet(key, out var systemName)) return false;

                Directory.CreateDirectory(_metadataDir);

                // The system name is escaped because these names can hold spaces and other
                // characters that are not valid in a URL path.
                var encoded = Uri.EscapeDataString(systemName);
                var urls = new[]
                {
                    RawBase + $"metadat/no-intro/{encoded}.dat",
                    RawBase + $"metadat/redump/{encoded}.dat",
                    RawBase + $"dat/{encoded}.dat",
                };

                // The URLs are tried in this order and the first one that succeeds wins. No-Intro
                // is preferred over Redump when both exist.
                foreach (var url in urls)
                {
                    if (await TryDownloadAsync(url, cachePath, ct).ConfigureAwait(false))
                    {
                        // Hot-reload so the next identification pass picks up this DAT.
                        try { _datService.ReloadFromConfiguredDir(); } catch { }
                        return true;
                    }
                }

                return false;
            }
            catch
            {
                return false;
            }
            finally
            {
                // Drop from the dictionary so a future request can re-fetch after a failure.
                _inflight.TryRemove(key, out _);
            }
        }

        /// <summary>
        /// This method returns false for every failure, including cancellation, and never throws.
        /// Callers cannot tell a cancelled fetch from a missing file.
        /// </summary>
        private static async Task<bool> TryDownloadAsync(string url, string cachePath, CancellationToken ct)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.UserAgent.ParseAdd("EvmeRen/1.0");

                // ResponseHeadersRead lets the status code be checked before the body is read. The
                // large file is then streamed to disk rather than held in memory.
                using var response = await _httpClient.SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    ct).ConfigureAwait(false);

                if (!response.IsSuccessStatusCode) return false;

                // The file is written under a side name first. A download that is cancelled or cut
                // off then never leaves a partial file at cachePath, where IsUsableCache would
                // accept anything of 100 bytes or more.
                var tempPath = cachePath + ".downloading";
                long written;
                try
                {
                    using (var src = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
                    using (var dst = new FileStream(
                        tempPath,
                        FileMode.Create,
                        FileAccess.Write,
                        FileShare.None,
                        bufferSize: 81920,
                        useAsync: true))
                    {
                        await src.CopyToAsync(dst, 81920, ct).ConfigureAwait(false);
                        written = dst.Length;
                    }
                }
                catch
                {
                    TryDelete(tempPath);
                    throw;
                }

                // Sanity check: a valid DAT in these repos is multi-megabyte. A 0-byte
                // file or a tiny response is a GitHub error page \u2014 don't cache it.
                if (written < 100)
                {
                    TryDelete(tempPath);
                    return false;
                }

                try
                {
                    // On .NET, File.Move without the overwrite flag throws when the destination
                    // exists, so any old file is deleted first. Between the delete and the move
                    // there is a short moment with no cache file at all.
                    if (File.Exists(cachePath)) File.Delete(cachePath);
                    File.Move(tempPath, cachePath);
                }
                catch
                {
                    TryDelete(tempPath);
                    return false;
                }

                return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch
            {
                return false;
            }
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch
            {
            }
        }

        private static bool IsUsableCache(string cachePath)
        {
            try
            {
                var fi = new FileInfo(cachePath);
                // A file shorter than 100 bytes is treated as not cached. The threshold matches
                // the one used after a download.
                return fi.Exists && fi.Length >= 100;
            }
            catch
            {
                return false;
            }
        }
    }

    // \u2500\u2500 EmulationStation / ES-DE gamelist.xml Importer \u2500\u2500

    /// <summary>
    /// Parses EmulationStation / ES-DE gamelist.xml files and imports games as RetroGame objects.
    /// 
    /// Supports:
    /// - EmulationStation 2.x gamelist.xml format
    /// - ES-DE (EmulationStation Desktop Edition) gamelist.xml
    /// - Platform auto-detection from folder structure or ROM extension
    /// - Metadata: name, description, developer, publisher, genre, release, rating, players
    /// </summary>
    public class EmulationStationGamelistImporter : ILibraryMigrationImporter
    {
        private readonly IRomLibraryService _libraryService;
        private readonly RetroPlatformCatalog _catalog;

        public string SourceName => "EmulationStation / ES-DE (gamelist.xml)";

        public EmulationStationGamelistImporter(IRomLibraryService libraryService, RetroPlatformCatalog catalog)
        {
            _libraryService = libraryService;
            _catalog = catalog;
        }

        /// <summary>
        /// Import games from a gamelist.xml file. Expects the user to select the gamelist.xml file.
        /// </summary>
        public async Task<int> ImportAsync(string filePath,
            IProgress<int>? progress = null,
            CancellationToken ct = default)
        {
            if (!File.Exists(filePath)) return 0;

            var doc = XDocument.Load(filePath);
            var gameEntries = doc.Root?.Elements("game")?.ToList();
            if (gameEntries == null || gameEntries.Count == 0) return 0;

            // Determine the folder containing the gamelist.xml (for auto-detecting platform)
            var gamelistFolder = Path.GetDirectoryName(filePath) ?? "";
            var detectedPlatform = DetectPlatformFromPath(filePath);

            int imported = 0;
            int total = gameEntries.Count;

            for (int processed = 0; processed < total; processed++)
            {
                ct.ThrowIfCancellationRequested();

                var gameElem = gameEntries[processed];
                var romPath = gameElem.Element("path")?.Value;
                if (string.IsNullOrEmpty(romPath)) continue;

                // Resolve relative paths from ES-DE
                if (romPath.StartsWith("./") || romPath.StartsWith(".\\"))
                    romPath = Path.Combine(gamelistFolder, romPath[2..]);

                if (!Path.IsPathRooted(romPath))
                    romPath = Path.Combine(gamelistFolder, romPath);

                // Skip if ROM doesn't exist
                if (!File.Exists(romPath)) continue;

                // Skip duplicates
                if (_libraryService.Games.Any(g => string.Equals(
                    g.RomPath, romPath, StringComparison.OrdinalIgnoreCase))) continue;
                // ROMs the user has removed before are skipped, so an import does not bring them
                // back. If the service is not registered, this check is skipped.
                if (App.Services.GetService<IRemovedRomService>() is { } removedSvc && removedSvc.Contains(romPath)) continue;

                var name = gameElem.Element("name")?.Value
                    ?? Path.GetFileNameWithoutExtension(romPath);

                var game = new RetroGame
                {
                    Title = name,
                    RomPath = romPath,
                    PlatformId = detectedPlatform ?? DetectPlatformFromRom(romPath),
                    Description = gameElem.Element("desc")?.Value,
                    Developer = gameElem.Element("developer")?.Value,
                    Publisher = gameElem.Element("publisher")?.Value,
                    Genres = string.IsNullOrEmpty(gameElem.Element("genre")?.Value)
                        ? new List<string>()
                        : new List<string> { gameElem.Element("genre")!.Value },
                    DateAdded = DateTime.UtcNow,
                    ScrapeStatus = ScrapeStatus.Partial, // Partial because we haven't matched to authoritative sources yet
                };

                // Parse release date
                var releaseStr = gameElem.Element("releasedate")?.Value;
                // Only the first 8 characters are parsed, so a value such as 19910823T000000 gives
                // 1991-08-23. Shorter or unparsable values leave ReleaseDate unset.
                if (!string.IsNullOrEmpty(releaseStr) && releaseStr.Length >= 8)
                {
                    if (DateTime.TryParseExact(releaseStr[..8], "yyyyMMdd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                    {
                        game.ReleaseDate = date.ToString("yyyy-MM-dd");
                    }
                }

                // Parse community rating
                var ratingStr = gameElem.Element("rating")?.Value;
                // The rating is parsed with the invariant culture so that "0.85" reads the same on
                // every locale. The value is stored as is, with no rescaling.
                if (!string.IsNullOrEmpty(ratingStr) && double.TryParse(ratingStr,
                    CultureInfo.InvariantCulture, out var rating))
                {
                    game.CommunityRating = rating;
                }

                // Parse max players
                var playersStr = gameElem.Element("players")?.Value;
                // A range such as "1-2" fails to parse, so MaxPlayers stays unset.
                if (!string.IsNullOrEmpty(playersStr) && int.TryParse(playersStr, out var players))
                {
                    game.MaxPlayers = players;
                }

                // Copy local media if available
                CopyMediaIfExists(gameElem, "image", gamelistFolder, game, MediaType.BoxFront);
                CopyMediaIfExists(gameElem, "thumbnail", gamelistFolder, game, MediaType.TitleSnap);
                CopyMediaIfExists(gameElem, "video", gamelistFolder, game, MediaType.VideoSnap);
                CopyMediaIfExists(gameElem, "marquee", gamelistFolder, game, MediaType.Marquee);

                // AddOrUpdateGameAsync is called once per entry, but SaveAsync is called only once
                // after the loop. If the import is cancelled partway, entries already added are
                // not saved here.
                await _libraryService.AddOrUpdateGameAsync(game);

                imported++;
                // Progress is reported only for entries that are actually imported, so skipped
                // entries leave the bar where it was. For example, entry 3 of 4 reports 75.
                progress?.Report((int)(((double)(processed + 1) / total) * 100));
            }

            await _libraryService.SaveAsync();
            LogDebug($"Imported {imported} games from EmulationStation gamelist: {filePath}");
            return imported;
        }

        private string? DetectPlatformFromPath(string gamelistPath)
        {
            // Look up the folder hierarchy for platform hints
            var folder = Path.GetDirectoryName(gamelistPath) ?? "";
            var folderName = Path.GetFileName(folder);

            if (!string.IsNullOrEmpty(folderName))
            {
                var platform = _catalog.FindByAlias(folderName);
                if (platform != null) return platform.Id;

                // Check parent folder
                var parent = Path.GetDirectoryName(folder);
                if (!string.IsNullOrEmpty(parent))
                {
                    var parentName = Path.GetFileName(parent);
                    platform = _catalog.FindByAlias(parentName ?? "");
                    if (platform != null) return platform.Id;
                }
            }

            return null;
        }

        private string DetectPlatformFromRom(string romPath)
        {
            var ext = Path.GetExtension(romPath);
            var platforms = _catalog.GetByExtension(ext);
            // When several platforms share an extension, the first one the catalog returns is
            // used. If no platform matches, the game gets the "unknown" id.
            return platforms.Count > 0 ? platforms[0].Id : "unknown";
        }

        private static void CopyMediaIfExists(XElement gameElem, string elementName,
            string baseDir, RetroGame game, MediaType type)
        {
            var mediaPath = gameElem.Element(elementName)?.Value;
            if (string.IsNullOrEmpty(mediaPath)) return;

            // Resolve relative paths
            if (mediaPath.StartsWith("./") || mediaPath.StartsWith(".\\"))
                mediaPath = Path.Combine(baseDir, mediaPath[2..]);
            if (!Path.IsPathRooted(mediaPath))
                mediaPath = Path.Combine(baseDir, mediaPath);

            if (!File.Exists(mediaPath)) return;

            // Copy to Images cache
            var imageDir = Path.Combine(RetroPaths.GetBasePath(), "Images",
                game.PlatformId, game.Id);
            Directory.CreateDirectory(imageDir);

            var fileName = type switch
            {
                MediaType.BoxFront => "boxfront" + Path.GetExtension(mediaPath),
                MediaType.TitleSnap => "titlescreen" + Path.GetExtension(mediaPath),
                MediaType.VideoSnap => "video" + Path.GetExtension(mediaPath),
                MediaType.Marquee => "marquee" + Path.GetExtension(mediaPath),
                _ => Path.GetFileName(mediaPath),
            };

            var destPath = Path.Combine(imageDir, fileName);
            try
            {
                // Each media type has a fixed file name, so a re-import overwrites the earlier
                // copy. Any copy error is swallowed, which leaves that media entry unset.
                File.Copy(mediaPath, destPath, true);

                // Update game media set
                game.Media ??= new RetroMediaSet();
                switch (type)
                {
                    case MediaType.BoxFront: game.Media.BoxFront = destPath; break;
                    case MediaType.TitleSnap: game.Media.TitleSnap = destPath; break;
                    case MediaType.VideoSnap: game.Media.VideoSnapPath = destPath; break;
                    case MediaType.Marquee: game.Media.Marquee = destPath; break;
                }
            }
            catch { }
        }

        private static void LogDebug(string message)
        {
        }
    }

    // \u2500\u2500 Emulator Config Service \u2014 platform-to-emulator resolution \u2500\u2500

    /// <summary>
    /// Manages emulator configurations and resolves which emulator/core
    /// should handle each platform. Integrates with the Core Picker modal.
    /// </summary>
    public class EmulatorConfigService : IEmulatorConfigService
    {
        private readonly IRomLibraryService _libraryService;
        private readonly RetroPlatformCatalog _catalog;

        public EmulatorConfigService(IRomLibraryService libraryService, RetroPlatformCatalog catalog)
        {
            _libraryService = libraryService;
            _catalog = catalog;
        }

        public Task<IReadOnlyList<EmulatorConfig>> GetAllAsync()
        {
            return Task.FromResult(_libraryService.Emulators);
        }

        public Task<EmulatorConfig?> GetForPlatformAsync(string platformId)
        {
            return Task.FromResult(_libraryService.GetEmulatorForPlatform(platformId));
        }

        public async Task SaveAsync(EmulatorConfig config)
        {
            await _libraryService.AddOrUpdateEmulatorAsync(config);
        }

        public async Task DeleteAsync(string id)
        {
            await _libraryService.RemoveEmulatorAsync(id);
        }

        public IReadOnlyList<string> DiscoverCores(string coresDir)
        {
            if (string.IsNullOrEmpty(coresDir) || !Directory.Exists(coresDir))
                return Array.Empty<string>();

            // The Where step is needed because the search pattern also matches names like
            // x_libretro.dll.bak on Windows. For example, snes9x_libretro.dll becomes snes9x.
            return Directory.GetFiles(coresDir, "*_libretro.dll")
                .Select(f => Path.GetFileNameWithoutExtension(f))
                .Where(n => n.EndsWith("_libretro"))
                .Select(n => n[..^"_libretro".Length])
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Get the best emulator config for a given platform, respecting per-game overrides.
        /// </summary>
        public EmulatorConfig? ResolveFor(RetroGame game)
        {
            if (!string.IsNullOrEmpty(game.EmulatorIdOverride))
            {
                // Find the overridden emulator config
                var emu = _libraryService.Emulators
                    .FirstOrDefault(e => e.Id == game.EmulatorIdOverride);
                if (emu != null) return emu;
            }

            return _libraryService.GetEmulatorForPlatform(game.PlatformId);
        }

        /// <summary>
        /// Get the core for a specific game, checking per-game override first.
        /// </summary>
        public string? ResolveCore(RetroGame game)
        {
            // A per-game core override is returned even when no emulator resolves for the game.
            if (!string.IsNullOrEmpty(game.CoreOverride))
                return game.CoreOverride;

            var emulator = ResolveFor(game);
            if (emulator == null) return null;

            // A per-emulator default for the platform wins over the catalog's default core.
            if (emulator.DefaultCoresByPlatform.TryGetValue(game.PlatformId, out var core))
                return core;

            var platform = _catalog.GetById(game.PlatformId);
            return platform?.DefaultCore;
        }

        /// <summary>
        /// Check BIOS status for a platform and return detailed results.
        /// </summary>
        public async Task<BiosCheckResult> CheckBiosAsync(RetroPlatform platform, EmulatorConfig emulator)
        {
            var result = new BiosCheckResult
            {
                PlatformId = platform.Id,
                PlatformName = platform.Name,
            };

            if (platform.BiosFiles == null || platform.BiosFiles.Count == 0)
                return result;

            var systemDir = emulator.RetroArchSystemDir;
            // If no system dir is configured, RetroArch uses the "system" folder next to its
            // executable. For other emulators the path is empty, so each BIOS file is looked for
            // relative to the current directory.
            if (string.IsNullOrEmpty(systemDir))
                systemDir = emulator.Type == EmulatorType.RetroArch && !string.IsNullOrEmpty(emulator.ExecutablePath)
                    ? Path.Combine(Path.GetDirectoryName(emulator.ExecutablePath) ?? "", "system")
                    : "";

            foreach (var biosFile in platform.BiosFiles)
            {
                var status = new BiosFileStatus
                {
                    FileName = biosFile.Name,
                    ExpectedMd5 = biosFile.Md5,
                    IsRequired = true,
                };

                var filePath = Path.Combine(systemDir, biosFile.Name);
                if (!File.Exists(filePath))
                {
                    status.Status = BiosStatus.Missing;
                }
                else
                {
                    try
                    {
                        var actualMd5 = await Helpers.HashUtil.ComputeMd5Async(filePath);
                        status.ActualMd5 = actualMd5;

                        if (string.IsNullOrEmpty(biosFile.Md5))
                        {
                            status.Status = BiosStatus.Present; // no MD5 to verify against
                        }
                        else if (string.Equals(actualMd5, biosFile.Md5, StringComparison.OrdinalIgnoreCase))
                        {
                            status.Status = BiosStatus.Verified;
                        }
                        else
                        {
                            status.Status = BiosStatus.Md5Mismatch;
                        }
                    }
                    catch
                    {
                        // If hashing fails, the file is reported as Present rather than Mismatch,
                        // because it does exist.
                        status.Status = BiosStatus.Present;
                    }
                }

                result.Files.Add(status);
            }

            return result;
        }

        /// <summary>
        /// Populate RetroArch per-core defaults based on the full platform catalog.
        /// Called during first-run emulator setup.
        /// </summary>
        public void PopulateDefaultCores(EmulatorConfig retroArchConfig)
        {
            if (retroArchConfig.Type != EmulatorType.RetroArch) return;

            foreach (var platform in _catalog.Platforms)
            {
                // "[STD]" platforms get no RetroArch core mapping. Existing entries are never
                // overwritten, so choices the user has made survive a repopulate.
                if (platform.DefaultCore == "[STD]" || string.IsNullOrEmpty(platform.DefaultCore))
                    continue;
                if (!retroArchConfig.DefaultCoresByPlatform.ContainsKey(platform.Id))
                {
                    retroArchConfig.DefaultCoresByPlatform[platform.Id] = platform.DefaultCore;
                }
            }
        }
    }
}
