/*
 * Runs a background queue that fills in artwork and metadata for library games one job at a time
 * and reports each step through the Progress event. Enqueue adds a job and starts the processing
 * loop if none is running. The loop takes each job, marks it active, and runs it: media comes from
 * a primary or fallback source, metadata is enriched by up to three services, and the game is
 * saved back to the library after each stage. Counters and the active-job map are shared between
 * callers and the loop and feed every progress event. When the loop ends, jobs still waiting are
 * written through the secure file service, and ResumePersistedAsync re-queues them later.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Retro
{
    public class MediaScrapeQueue : IMediaScrapeQueue
    {
        private readonly ConcurrentQueue<ScrapeJob> _queue = new();
        /// <summary>
        /// Jobs currently being scraped, keyed by game id. Enqueue refuses a game id found here,
        /// and Cancel only affects jobs in this map, not ones still waiting in the queue.
        /// </summary>
        private readonly ConcurrentDictionary<string, ScrapeJob> _activeJobs = new();
        /// <summary>
        /// The loop takes a permit before each job and returns it in its finally block, so the
        /// permit comes back even when the job throws.
        /// </summary>
        private readonly SemaphoreSlim _concurrencyLimiter;
        private readonly IRomLibraryService _libraryService;
        private readonly IRetroMediaSource _primarySource;
        private readonly IRetroMediaSource _fallbackSource;
        private readonly IRetroMetadataService _metadataService;
        private readonly TheGamesDbSource? _theGamesDbSource;
        private readonly ScreenScraperSource? _screenScraperSource;
        private readonly RetroPlatformCatalog _catalog;
        private readonly SecureFileService _secureFileService;
        private readonly string _persistPath;
        /// <summary>
        /// CancelAll replaces this source. A running loop keeps the token it read at its start, so
        /// only that loop sees the cancellation.
        /// </summary>
        private CancellationTokenSource _cts = new();
        /// <summary>
        /// Running totals since construction that are copied into every progress event. CancelAll
        /// does not reset them.
        /// </summary>
        private int _totalEnqueued;
        private int _completed;
        private int _failed;
        /// <summary>
        /// Set when EnsureProcessing starts a loop and cleared in that loop's finally block or by
        /// CancelAll. Only this flag decides whether Enqueue starts a new loop.
        /// </summary>
        private bool _processing;

        public event EventHandler<ScrapeProgress>? Progress;

        public int Pending => _queue.Count;
        /// <summary>
        /// Counts waiting jobs too, so a queued job makes the queue busy before the loop has picked
        /// it up.
        /// </summary>
        public bool IsBusy => _processing || !_queue.IsEmpty;

        public MediaScrapeQueue(
            IRomLibraryService libraryService,
            IRetroMediaSource primarySource,
            IRetroMediaSource fallbackSource,
            IRetroMetadataService metadataService,
            TheGamesDbSource? theGamesDbSource,
            RetroPlatformCatalog catalog,
            SecureFileService secureFileService,
            ScreenScraperSource? screenScraperSource = null)
        {
            _libraryService = libraryService;
            _primarySource = primarySource;
            _fallbackSource = fallbackSource;
            _metadataService = metadataService;
            _theGamesDbSource = theGamesDbSource;
            _screenScraperSource = screenScraperSource;
            _catalog = catalog;
            _secureFileService = secureFileService;
            _concurrencyLimiter = new SemaphoreSlim(3, 3);
            var dataFolder = SettingsService.GetDataFolderPath();
            _persistPath = System.IO.Path.Combine(dataFolder, "MQ8TJ.sysdat");
            // An older persist file is renamed to the current name only when the current file does
            // not exist yet. Any IO failure is ignored, so construction does not fail here.
            try
            {
                var legacy = System.IO.Path.Combine(dataFolder, "scrq_7j.sysdat");
                if (System.IO.File.Exists(legacy) && !System.IO.File.Exists(_persistPath)) System.IO.File.Move(legacy, _persistPath);
            }
            catch { }
        }

        public void Enqueue(ScrapeJob job)
        {
            // A game that is already being scraped is ignored. A game that is only waiting in the
            // queue can be added again and then has two queued jobs.
            if (_activeJobs.ContainsKey(job.GameId)) return;
            _queue.Enqueue(job);
            _totalEnqueued++;
            RaiseProgress(job.GameTitle, "Queued");
            // Progress is raised before the loop starts, so the Queued event's total already
            // includes this job.
            EnsureProcessing();
        }

        public void Cancel(string gameId)
        {
            // Only active jobs can be cancelled. The status change stops ProcessQueueAsync from
            // marking the job Completed after ProcessJobAsync returns, but the work already in
            // flight still runs.
            if (_activeJobs.TryRemove(gameId, out var job))
                job.Status = ScrapeJobStatus.Cancelled;
        }

        public void CancelAll()
        {
            // Cancelling the old source stops the running loop at its next await on the token. The
            // fresh source and the cleared flag below let a later Enqueue start a new loop that is
            // not already cancelled.
            _cts.Cancel();
            _cts = new();
            // Waiting jobs are dropped. If nothing new is queued before the cancelled loop reaches
            // its persist step, that step finds an empty queue and deletes the persist file.
            while (_queue.TryDequeue(out _)) { }
            _activeJobs.Clear();
            _processing = false;
            RaiseProgress(null, "Cancelled");
        }

        public async Task ResumePersistedAsync()
        {
            try
            {
                // Only jobs saved with Pending status are resumed, and Enqueue skips any whose
                // game id is already active. A read failure or any other exception is swallowed
                // and stops the resume where it failed.
                var persisted = await _secureFileService.ReadSecure<List<ScrapeJob>>(_persistPath);
                if (persisted == null || persisted.Count == 0) return;

                foreach (var job in persisted.Where(j => j.Status == ScrapeJobStatus.Pending))
                {
                    Enqueue(job);
                }
                LogDebug($"Resumed {persisted.Count(j => j.Status == ScrapeJobStatus.Pending)} persisted scrape jobs");
            }
            catch { }
        }

        private void EnsureProcessing()
        {
            if (_processing) return;
            _processing = true;
            // The loop runs on the thread pool and is not awaited. Enqueue returns at once, and
            // failures inside the loop show up only as job status and progress events.
            _ = Task.Run(ProcessQueueAsync);
        }

        private async Task ProcessQueueAsync()
        {
            // The token is read once, so a CancelAll that swaps the source later still cancels
            // this loop through the old source.
            var ct = _cts.Token;
            try
            {
                // The loop ends when the queue is empty or the token is cancelled. Jobs enqueued
                // after it ends start a new loop through EnsureProcessing.
                while (_queue.TryDequeue(out var job) && !ct.IsCancellationRequested)
                {
                    await _concurrencyLimiter.WaitAsync(ct);
                    _activeJobs[job.GameId] = job;
                    job.Status = ScrapeJobStatus.InProgress;
                    RaiseProgress(job.GameTitle, "Scraping");

                    try
                    {
                        await ProcessJobAsync(job, ct);
                        // When Cancel is called during the job, the status stays Cancelled and the
                        // job counts as neither completed nor failed.
                        if (job.Status != ScrapeJobStatus.Cancelled)
                        {
                            job.Status = ScrapeJobStatus.Completed;
                            _completed++;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation stops the whole loop, not just this job. The finally block
                        // below still frees the game id, returns the permit and reports the
                        // status.
                        job.Status = ScrapeJobStatus.Cancelled;
                        break;
                    }
                    catch (Exception ex)
                    {
                        job.Status = ScrapeJobStatus.Failed;
                        // The stored message comes from FriendlyError, and the loop continues with
                        // the next job.
                        job.ErrorMessage = Helpers.FriendlyError.For(ex);
                        _failed++;
                        LogDebug($"Scrape failed for '{job.GameTitle}': {ex.Message}");
                    }
                    finally
                    {
                        // Runs for every outcome, including cancellation, so the game id can be
                        // queued again and the permit is always returned.
                        _activeJobs.TryRemove(job.GameId, out _);
                        _concurrencyLimiter.Release();
                        RaiseProgress(job.GameTitle, job.Status.ToString());
                    }

                    // Pauses 200 ms between jobs. A cancellation during the pause throws and is
                    // caught by the outer handler.
                    await Task.Delay(200, ct);
                }
            }
            catch (OperationCanceledException) { }
            finally
            {
                _processing = false;
                // Jobs still waiting when the loop ends are saved, so a later ResumePersistedAsync
                // can pick them up.
                await PersistPendingAsync();
            }
        }

        private async Task ProcessJobAsync(ScrapeJob job, CancellationToken ct)
        {
            // The game is looked up by id when the job runs, not when it was queued, so edits made
            // in between are included.
            var game = _libraryService.Games.FirstOrDefault(g => g.Id == job.GameId);
            if (game == null)
            {
                job.Status = ScrapeJobStatus.Failed;
                job.ErrorMessage = "Game not found in library";
                return;
            }

            var platform = _catalog.GetById(game.PlatformId);
            if (platform == null)
            {
                job.Status = ScrapeJobStatus.Failed;
                job.ErrorMessage = $"Platform '{game.PlatformId}' not found";
                return;
            }

            // Media is saved before metadata is attempted, so a later metadata failure still
            // leaves the new artwork in the library.
            if (job.ScrapeMedia)
            {
                var mediaSet = await TryFetchMediaAsync(game, platform, ct);
                if (mediaSet != null)
                {
                    ApplyMediaSet(game, mediaSet);
                    await _libraryService.AddOrUpdateGameAsync(game);
                }
            }

            if (job.ScrapeMetadata)
            {
                // ScreenScraper and TheGamesDb errors are swallowed. An exception from the main
                // metadata service propagates, and the loop marks the job Failed.
                if (_screenScraperSource?.IsAvailable == true)
                {
                    try { await _screenScraperSource.EnrichAsync(game, platform); } catch { }
                }
                await _metadataService.EnrichAsync(game, platform);
                if (_theGamesDbSource != null)
                {
                    try { await _theGamesDbSource.EnrichAsync(game, platform); } catch { }
                }
                await _libraryService.AddOrUpdateGameAsync(game);
            }

            // The final status depends only on whether a box front is present, whatever the flags
            // say. For example, a metadata-only job on a game without box art ends as Partial.
            game.ScrapeStatus = game.Media?.HasBoxFront == true ? ScrapeStatus.Complete : ScrapeStatus.Partial;
            await _libraryService.AddOrUpdateGameAsync(game);
        }

        private async Task<RetroMediaSet?> TryFetchMediaAsync(RetroGame game, RetroPlatform platform, CancellationToken ct)
        {
            // A primary result is kept only when it has a box front. Otherwise anything the
            // primary returned is discarded, and the fallback's result is returned as is, even
            // when it is null or has no box front.
            if (_primarySource.IsAvailable)
            {
                var media = await _primarySource.FetchMediaAsync(game, platform);
                if (media != null && media.HasBoxFront) return media;
            }

            if (_fallbackSource.IsAvailable)
            {
                return await _fallbackSource.FetchMediaAsync(game, platform);
            }

            return null;
        }

        private static void ApplyMediaSet(RetroGame game, RetroMediaSet fetched)
        {
            // Each slot is copied only when the fetched value is non-empty and the game's slot is
            // empty, so existing media is never overwritten.
            if (!string.IsNullOrEmpty(fetched.BoxFront) && string.IsNullOrEmpty(game.Media.BoxFront))
                game.Media.BoxFront = fetched.BoxFront;
            if (!string.IsNullOrEmpty(fetched.BoxBack) && string.IsNullOrEmpty(game.Media.BoxBack))
                game.Media.BoxBack = fetched.BoxBack;
            if (!string.IsNullOrEmpty(fetched.BoxSpine) && string.IsNullOrEmpty(game.Media.BoxSpine))
                game.Media.BoxSpine = fetched.BoxSpine;
            if (!string.IsNullOrEmpty(fetched.Box3DRender) && string.IsNullOrEmpty(game.Media.Box3DRender))
                game.Media.Box3DRender = fetched.Box3DRender;
            if (!string.IsNullOrEmpty(fetched.ClearLogo) && string.IsNullOrEmpty(game.Media.ClearLogo))
                game.Media.ClearLogo = fetched.ClearLogo;
            if (!string.IsNullOrEmpty(fetched.TitleSnap) && string.IsNullOrEmpty(game.Media.TitleSnap))
                game.Media.TitleSnap = fetched.TitleSnap;
            if (!string.IsNullOrEmpty(fetched.GameplaySnap) && string.IsNullOrEmpty(game.Media.GameplaySnap))
                game.Media.GameplaySnap = fetched.GameplaySnap;
            if (!string.IsNullOrEmpty(fetched.Fanart) && string.IsNullOrEmpty(game.Media.Fanart))
                game.Media.Fanart = fetched.Fanart;
            if (!string.IsNullOrEmpty(fetched.VideoSnapPath) && string.IsNullOrEmpty(game.Media.VideoSnapPath))
                game.Media.VideoSnapPath = fetched.VideoSnapPath;
            if (!string.IsNullOrEmpty(fetched.BannerWide) && string.IsNullOrEmpty(game.Media.BannerWide))
                game.Media.BannerWide = fetched.BannerWide;
            if (!string.IsNullOrEmpty(fetched.Marquee) && string.IsNullOrEmpty(game.Media.Marquee))
                game.Media.Marquee = fetched.Marquee;

            // Source attribution follows the same rule: a media type that already has a recorded
            // source keeps it.
            foreach (var kv in fetched.SourceByType)
            {
                if (!game.Media.SourceByType.ContainsKey(kv.Key))
                    game.Media.SourceByType[kv.Key] = kv.Value;
            }

            // Called once after all slots are updated rather than once per slot.
            game.NotifyMediaDependentProperties();
        }

        private async Task PersistPendingAsync()
        {
            try
            {
                // Only jobs still in the queue with Pending status are saved. Active jobs have
                // already left the queue and are not saved.
                var pending = _queue.Where(j => j.Status == ScrapeJobStatus.Pending).ToList();
                // When nothing is pending, the file is deleted so that old jobs are not resumed
                // later.
                if (pending.Count > 0)
                    await _secureFileService.WriteSecure(_persistPath, pending);
                else if (File.Exists(_persistPath))
                    File.Delete(_persistPath);
            }
            catch { }
        }

        private void RaiseProgress(string? title, string action)
        {
            // Each event carries a snapshot of the counters at call time. Handlers may run on the
            // background loop's thread rather than on the caller's thread.
            Progress?.Invoke(this, new ScrapeProgress
            {
                TotalJobs = _totalEnqueued,
                CompletedJobs = _completed,
                FailedJobs = _failed,
                CurrentGameTitle = title,
                CurrentAction = action,
                IsBusy = IsBusy
            });
        }

        private static void LogDebug(string message)
        {
        }
    }
}
