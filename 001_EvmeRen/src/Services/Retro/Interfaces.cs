/*
 * Service contracts for the retro library: bezels, folder watching, migration import, console art,
 * controller detection, emulator configs, a media scrape queue, a play session log and platform
 * detection. Most async members take a CancellationToken so that long work can be stopped.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models.Retro;

namespace EvmeRen.Services.Retro
{
    public interface IBezelService
    {
        Task<bool> DownloadAsync(RetroPlatform platform, RetroGame game, BezelMode mode, CancellationToken ct);
        void ConfigureRetroArchOverlay(EmulatorConfig emulator, RetroPlatform platform, RetroGame game, string bezelPath);
        Task<IReadOnlyList<string>> GetAvailableSystemsAsync(CancellationToken ct);
        bool IsBezelInstalled(RetroPlatform platform);
    }

    public interface IAutoImportWatcher
    {
        void Watch(RetroPlatform platform, string folder);
        /// <summary>
        /// Watch takes a platform and a folder, but Unwatch takes only the folder, so the folder
        /// path is the key for stopping a watch.
        /// </summary>
        void Unwatch(string folder);
        event EventHandler<string> RomDetected;
        event EventHandler<string> RomFileRemoved;
    }

    public interface ILibraryMigrationImporter
    {
        string SourceName { get; }
        /// <summary>
        /// ImportAsync returns an int and reports progress as ints through IProgress.
        /// </summary>
        Task<int> ImportAsync(string filePath, IProgress<int> progress, CancellationToken ct);
    }

    public interface IConsoleArtResolver
    {
        string? ResolveBox(RetroGame game);
        string? ResolveClearLogo(RetroPlatform platform);
    }

    public interface IControllerStatusService
    {
        IReadOnlyList<string> DetectPads();
    }

    public interface IEmulatorConfigService
    {
        Task<IReadOnlyList<EmulatorConfig>> GetAllAsync();
        /// <summary>
        /// The result is nullable, since a platform may have no emulator config.
        /// </summary>
        Task<EmulatorConfig?> GetForPlatformAsync(string platformId);
        Task SaveAsync(EmulatorConfig config);
        Task DeleteAsync(string id);
    }

    public interface IMediaScrapeQueue
    {
        event EventHandler<ScrapeProgress> Progress;
        void Enqueue(ScrapeJob job);
        /// <summary>
        /// Cancel works on one game id, while CancelAll takes no argument.
        /// </summary>
        void Cancel(string gameId);
        void CancelAll();
        int Pending { get; }
        bool IsBusy { get; }
        Task ResumePersistedAsync();
    }

    public interface IPlaySessionLog
    {
        Task AppendAsync(PlaySession session);
        /// <summary>
        /// The from and to DateTime values bound which sessions are read back.
        /// </summary>
        Task<IReadOnlyList<PlaySession>> ReadAsync(DateTime from, DateTime to);
    }

    public interface IPlatformDetector
    {
        /// <summary>Ranked platform candidates for <paramref name="filePath"/>;
        /// <paramref name="chosenFolder"/> is an optional folder the user chose before.</summary>
        IReadOnlyList<DetectionCandidate> Detect(string filePath, string? chosenFolder = null);
        /// <summary>
        /// The result is nullable, since an archive may give no inner extension.
        /// </summary>
        string? PeekArchiveInnerExtension(string archivePath);
    }
}
