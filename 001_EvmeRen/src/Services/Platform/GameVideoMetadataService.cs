/*
 * Stores up to ten video links per video kind on each game and fills them by asking the resolver
 * once per kind. Callers can trigger a fill directly, fill only the empty kinds, pick a default
 * video, run a library backfill sweep, or queue games for a background pump that handles one game
 * at a time. Each fill uses a budget of attempts kept on the game, and the budget resets when
 * every kind is full or when a caller rearms it. Every change raises SaveRequested through one
 * throttle: unforced raises are dropped if they come within 90 seconds of the last one, while
 * forced raises always go through. The process-wide instance is reached through Current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models;
using EvmeRen.Models.Pulse;
using EvmeRen.Services.Pulse;

namespace EvmeRen.Services.Platform
{
    public sealed class GameVideoMetadataService
    {  
        /// <summary>
        /// Target and cap per kind: fills stop once a kind holds this many links, and ReplaceKind
        /// and SetDefaultForKind trim to it.
        /// </summary>
        public const int VideosPerKind = 10;

        /// <summary>
        /// NeedsVideoFill refuses more lazy fills once VideoFillAttempts reaches this, so a game
        /// that never fills completely stops costing searches after three counted attempts.
        /// </summary>
        public const int MaxFillAttempts = 3;

        /// <summary>
        /// The queue pump raises a forced save after this many games, so a long queue is still
        /// saved along the way.
        /// </summary>
        private const int QueueSaveRaiseEveryGames = 5;

        /// <summary>
        /// Minimum gap between unforced save raises; forced raises ignore it.
        /// </summary>
        private static readonly TimeSpan SaveRaiseInterval = TimeSpan.FromSeconds(90);

        public static GameVideoMetadataService Current { get; } = new GameVideoMetadataService();

        private GameVideoMetadataService() { }

        /// <summary>
        /// Guarded by _queueLock; true from the moment QueueForFetch starts a pump until that pump
        /// finds the queue empty.
        /// </summary>
        private bool _pumpRunning;

        /// <summary>
        /// Maps each kind to its lowest-Order link, which is the display default; kinds with no
        /// valid link are left out rather than mapped to null.
        /// </summary>
        public IReadOnlyDictionary<PulseVideoKind, PulseGameVideo> GetSaved(GameData? game)
        {
            var result = new Dictionary<PulseVideoKind, PulseGameVideo>();
            if (game?.Videos == null) return result;

            foreach (PulseVideoKind kind in Enum.GetValues(typeof(PulseVideoKind)))
            {
                var list = GetSavedList(game, kind);
                if (list.Count > 0) result[kind] = list[0];
            }
            return result;
        }

        /// <summary>
        /// Copies matching links under _lock and builds the results outside it; null links and
        /// blank ids are skipped, and the result is ordered by Order.
        /// </summary>
        public IReadOnlyList<PulseGameVideo> GetSavedList(GameData? game, PulseVideoKind kind)
        {
            var list = new List<PulseGameVideo>();
            if (game?.Videos == null) return list;

            var matching = new List<GameVideoLink>();
            lock (_lock)
            {
                foreach (var link in game.Videos)
                {
                    if (link == null || string.IsNullOrWhiteSpace(link.Id)) continue;
                    if (link.Kind != (int)kind) continue;
                    matching.Add(link);
                }

                // List.Sort is not stable, so links that share an Order value may come back in any
                // relative order.
                matching.Sort((a, b) => a.Order.CompareTo(b.Order));
            }

            foreach (var link in matching)
            {
                list.Add(new PulseGameVideo
                {
                    YouTubeId = link.Id,
                    Title = link.Title ?? string.Empty,
                    Kind = kind,
                    ChannelName = link.Channel,
                    ThumbnailUrl = ThumbnailUrlFor(link.Id),
                    ViewCount = link.Views
                });
            }
            return list;
        }

        /// <summary>
        /// Requires only one usable link of the kind, unlike IsFullyFilled, which needs ten.
        /// </summary>
        public bool HasVideosForKind(GameData? game, PulseVideoKind kind)
        {
            if (game?.Videos == null) return false;
            lock (_lock)
            {
                foreach (var link in game.Videos)
                {
                    if (link != null && link.Kind == (int)kind && !string.IsNullOrWhiteSpace(link.Id)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when every enum kind has at least one link; a game can pass this and still need a
        /// fill.
        /// </summary>
        public bool HasAllKinds(GameData? game)
        {
            if (game?.Videos == null) return false;
            foreach (PulseVideoKind kind in Enum.GetValues(typeof(PulseVideoKind)))
            {
                if (!HasVideosForKind(game, kind)) return false;
            }
            return true;
        }

        /// <summary>
        /// Fetches videos for each kind by game title and never throws, because any failure ends
        /// the method quietly. With force set, the budget is rearmed and every kind is fetched
        /// again whatever its count; without it, only kinds under ten are fetched, and only if
        /// NeedsVideoFill allows it.
        /// </summary>
        public async Task EnsureVideosAsync(GameData? game,
                                            bool force,
                                            IProgress<PulseGameVideo>? onFound = null,
                                            CancellationToken ct = default,
                                            bool userInitiated = false,
                                            bool notifySave = true)
        {
            try
            {
                if (game is null) return;

                var title = (game.Name ?? string.Empty).Trim();
                if (title.Length == 0) return;

                if (!force && !NeedsVideoFill(game)) return;

                if (force) RearmVideoFill(game);

                // A snapshot of the search counter, so the end of the method can tell whether any
                // search in this run got an answer.
                long answeredBefore = YouTubeVideoSearch.AnsweredSearchCount;

                foreach (PulseVideoKind kind in Enum.GetValues(typeof(PulseVideoKind)))
                {
                    if (ct.IsCancellationRequested) break;
                    if (!force && CountForKind(game, kind) >= VideosPerKind) continue;
                    IReadOnlyList<PulseGameVideo> found;
                    try
                    {
                        // A forced refresh is passed on to the resolver as user-initiated too.
                        found = await PulseGameVideoResolver.Current.GetAlternativesAsync(title, kind, ct, userInitiated || force)
                                                                   .ConfigureAwait(false);
                    }
                    catch
                    {
                        // A failing kind counts as no results, so the other kinds are still tried.
                        found = Array.Empty<PulseGameVideo>();
                    }
                    // An empty result keeps the links the kind already has instead of clearing
                    // them.
                    if (found.Count == 0) continue;

                    ReplaceKind(game, kind, found);

                    var saved = GetSavedList(game, kind);
                    if (saved.Count > 0) onFound?.Report(saved[0]);

                    lock (_lock)
                    {
                        game.VideosFetchedUtc = DateTime.UtcNow;
                    }
                    // Not forced, so a steady stream of finds causes at most one save request per
                    // 90 seconds. A sweep that saves once at its end turns this off.
                    if (notifySave) RaiseSaveRequestedThrottled(false);
                }

                // Only a run that finished uncancelled and got at least one answered search is
                // counted; if the counter did not move, the run spends none of the three attempts.
                bool anythingAnswered = YouTubeVideoSearch.AnsweredSearchCount != answeredBefore;
                if (!ct.IsCancellationRequested && anythingAnswered)
                    RecordFillOutcome(game);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fetches only kinds that have no links, always as user-initiated, and never counts
        /// attempts; each kind it fills rearms the budget so the lazy path may still top the game
        /// up.
        /// </summary>
        public async Task EnsureMissingKindsAsync(GameData? game,
                                                  IProgress<PulseGameVideo>? onFound,
                                                  CancellationToken ct)
        {
            try
            {
                if (game is null) return;
                var title = (game.Name ?? string.Empty).Trim();
                if (title.Length == 0) return;

                foreach (PulseVideoKind kind in Enum.GetValues(typeof(PulseVideoKind)))
                {
                    if (ct.IsCancellationRequested) break;
                    // Kinds holding even one link are skipped, so this never replaces an existing
                    // partial list.
                    if (CountForKind(game, kind) > 0) continue;
                    IReadOnlyList<PulseGameVideo> found;
                    try
                    {
                        found = await PulseGameVideoResolver.Current.GetAlternativesAsync(title, kind, ct, userInitiated: true)
                                                                   .ConfigureAwait(false);
                    }
                    catch
                    {
                        found = Array.Empty<PulseGameVideo>();
                    }
                    if (found.Count == 0) continue;

                    ReplaceKind(game, kind, found);
                    var saved = GetSavedList(game, kind);
                    if (saved.Count > 0) onFound?.Report(saved[0]);
                    lock (_lock)
                    {
                        game.VideosFetchedUtc = DateTime.UtcNow;
                    }
                    RearmVideoFill(game);
                    RaiseSaveRequestedThrottled(false);
                }
            }
            catch { }
        }

        /// <summary>
        /// Replaces one kind's links with a caller-supplied list of up to ten and forces a save
        /// raise; null or empty input changes nothing.
        /// </summary>
        public void ReplaceKindVideos(GameData? game, PulseVideoKind kind, IReadOnlyList<PulseGameVideo>? videos)
        {
            try
            {
                if (game is null) return;
                // Ignore an empty result.
                if (videos is null || videos.Count == 0) return;
                lock (_lock)
                {
                    // _lock is re-entrant, so taking it again inside ReplaceKind is harmless and
                    // keeps the replacement and the timestamp in one locked step.
                    ReplaceKind(game, kind, videos);
                    // Mark fetched so the lazy path doesn't immediately re-run.
                    game.VideosFetchedUtc = DateTime.UtcNow;
                }
                RaiseSaveRequestedThrottled(true);
            }
            catch { }
        }

        // Picks one video as the display default for its kind by moving it to the front.
        public void SetDefaultForKind(GameData? game, PulseGameVideo? video)
        {
            try
            {
                // A video without an id cannot be matched or stored, so it is ignored.
                if (game is null || video is null || string.IsNullOrWhiteSpace(video.YouTubeId)) return;
                lock (_lock)
                {
                    game.Videos ??= new List<GameVideoLink>();
                    int kindKey = (int)video.Kind;

                    var sameKind = new List<GameVideoLink>();
                    foreach (var l in game.Videos)
                        if (l != null && l.Kind == kindKey) sameKind.Add(l);
                    // Sorting by Order first keeps the remaining links in their current display
                    // order after the chosen one moves.
                    sameKind.Sort((a, b) => a.Order.CompareTo(b.Order));

                    GameVideoLink? existing = null;
                    foreach (var l in sameKind)
                        if (string.Equals(l.Id, video.YouTubeId, StringComparison.Ordinal)) { existing = l; break; }

                    var rebuilt = new List<GameVideoLink>();
                    if (existing != null)
                    {
                        // Already cached - promote it to the front.
                        rebuilt.Add(existing);
                        foreach (var l in sameKind)
                            if (!ReferenceEquals(l, existing)) rebuilt.Add(l);
                    }
                    else
                    {

                        // A video not yet cached is put first, and its Order is set by the
                        // renumbering loop below.
                        rebuilt.Add(new GameVideoLink
                        {
                            Kind = kindKey,
                            Id = video.YouTubeId,
                            Title = video.Title,
                            Channel = video.ChannelName,
                            Views = video.ViewCount
                        });
                        rebuilt.AddRange(sameKind);
                    }

                    // Example: nine cached links plus a new one makes ten, which fits; ten cached
                    // plus a new one makes eleven, so the last one by order is dropped.
                    if (rebuilt.Count > VideosPerKind)
                        rebuilt.RemoveRange(VideosPerKind, rebuilt.Count - VideosPerKind);
                    // Renumbers from zero so Order stays a dense 0..n-1 sequence for this kind.
                    for (int i = 0; i < rebuilt.Count; i++) rebuilt[i].Order = i;

                    // The kind's old entries are removed and the rebuilt list is appended, so
                    // links of other kinds keep their place.
                    game.Videos.RemoveAll(l => l != null && l.Kind == kindKey);
                    game.Videos.AddRange(rebuilt);

                    game.VideosFetchedUtc = DateTime.UtcNow;
                }
                RaiseSaveRequestedThrottled(false);
            }
            catch { }
        }

        // Kept as a thin alias so any external caller keeps compiling.
        public void SetVideoForKind(GameData? game, PulseGameVideo? video) => SetDefaultForKind(game, video);

        /// <summary>
        /// Returns false only when the sweep gate could not be taken, because of timeout,
        /// cancellation or error; once the sweep has started it returns true even if the sweep
        /// threw.
        /// </summary>
        public async Task<bool> RunBackfillSweepAsync(IReadOnlyList<GameData> library,
                                                      int maxGames,
                                                      CancellationToken ct,
                                                      Action<int, int, string>? progress = null,
                                                      TimeSpan waitForTurn = default,
                                                      TimeSpan maxDuration = default,
                                                      Func<bool>? canRun = null)
        {
            try
            {
                // A zero or negative wait becomes 0 ms, so WaitAsync tries once and does not
                // block.
                int waitMs = waitForTurn <= TimeSpan.Zero ? 0 : (int)waitForTurn.TotalMilliseconds;
                // A token that is already cancelled makes WaitAsync throw, which the catch below
                // turns into false.
                if (!await _sweepGate.WaitAsync(waitMs, ct).ConfigureAwait(false))
                    return false; // another sweep is running
            }
            catch
            {
                return false;
            }
            try
            {
                await GameVideoBackfillSweep.RunAsync(this, library, maxGames, ct, progress, maxDuration, canRun)
                                            .ConfigureAwait(false);
                return true;
            }
            catch
            {
                return true;
            }
            finally
            {
                // The gate is released only on the path that acquired it, since the early returns
                // happen before this try.
                try { _sweepGate.Release(); } catch { }
            }
        }

        // The downloadable qualities of one video, best first.
        public static Task<List<EvmeRen.Models.Video.VideoQualityOption>> GetVideoQualityOptionsAsync(string youTubeId) =>
            VideoDownloadService.Current.GetQualitiesAsync(youTubeId, CancellationToken.None);

        /// <summary>
        /// Builds the medium-size thumbnail address for a YouTube id; a blank id gives an empty
        /// string.
        /// </summary>
        public static string ThumbnailUrlFor(string youTubeId)
        {
            if (string.IsNullOrWhiteSpace(youTubeId)) return string.Empty;
            return "https://i.ytimg.com/vi/" + youTubeId + "/mqdefault.jpg";
        }

        /// <summary>
        /// Drops every link of the kind and then adds the given videos in order, skipping null or
        /// blank-id entries. Order counts only kept entries: for twelve inputs where the second has
        /// a blank id, the kept ones get Order 0 to 9, and the last input is never reached.
        /// </summary>
        private void ReplaceKind(GameData game, PulseVideoKind kind, IReadOnlyList<PulseGameVideo> videos)
        {
            lock (_lock)
            {
                game.Videos ??= new List<GameVideoLink>();

                game.Videos.RemoveAll(l => l != null && l.Kind == (int)kind);
                int order = 0;

                foreach (var video in videos)
                {
                    if (video == null || string.IsNullOrWhiteSpace(video.YouTubeId)) continue;
                    if (order >= VideosPerKind) break;
                    game.Videos.Add(new GameVideoLink
                    {
                        Kind = (int)kind,
                        Id = video.YouTubeId,
                        Title = video.Title,
                        Channel = video.ChannelName,
                        Views = video.ViewCount,
                        Order = order
                    });
                    order++;
                }
            }
        }

        /// <summary>
        /// Counts under _lock so a concurrent ReplaceKind cannot change the list while it is being
        /// enumerated.
        /// </summary>
        public int CountForKind(GameData? game, PulseVideoKind kind)
        {
            if (game?.Videos == null) return 0;
            int n = 0;
            lock (_lock)
            {
                foreach (var link in game.Videos)
                {
                    if (link != null && link.Kind == (int)kind && !string.IsNullOrWhiteSpace(link.Id)) n++;
                }
            }
            return n;
        }

        // True once EVERY kind is full (10 each).

        public bool IsFullyFilled(GameData? game)
        {
            // A game with no Videos list is never full, even if the enum were empty.
            if (game?.Videos == null) return false;
            foreach (PulseVideoKind kind in Enum.GetValues(typeof(PulseVideoKind)))
            {
                if (CountForKind(game, kind) < VideosPerKind) return false;
            }
            return true;
        }

        // A game is worth a fill attempt whenever it is not yet full and its attempt budget is not exhausted.
        public bool NeedsVideoFill(GameData? game)
        {
            // Unnamed games are excluded because every fetch searches by the trimmed name.
            if (game is null) return false;
            if (string.IsNullOrWhiteSpace(game.Name)) return false;
            if (IsFullyFilled(game)) return false;
            return game.VideoFillAttempts < MaxFillAttempts;
        }

        private void RecordFillOutcome(GameData? game)
        {
            if (game is null) return;
            try
            {
                if (IsFullyFilled(game))
                {
                    // A full result resets the budget, so a game that later loses links can be
                    // filled again.
                    game.VideoFillAttempts = 0; // success resets the budget
                    return;
                }
                // Guarded increment, so the counter cannot wrap past int.MaxValue.
                if (game.VideoFillAttempts < int.MaxValue) game.VideoFillAttempts++;
            }
            catch { }
        }

        /// <summary>
        /// Resets the attempt budget so NeedsVideoFill allows lazy fills again, provided the game
        /// is not already full.
        /// </summary>
        public void RearmVideoFill(GameData? game)
        {
            if (game is null) return;
            try
            {
                game.VideoFillAttempts = 0;
            }
            catch { }
        }

        #region Fetch queue

        /// <summary>
        /// The pending games, handled in arrival order by a single pump.
        /// </summary>
        private readonly System.Collections.Generic.Queue<GameData> _fetchQueue = new System.Collections.Generic.Queue<GameData>();

        /// <summary>
        /// Stops the same GameData instance from being queued twice.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<GameData> _queuedInstances = new System.Collections.Generic.HashSet<GameData>();

        /// <summary>
        /// Stops two instances with the same trimmed name, compared without case, from both being
        /// queued; this is only possible because fetching is done by name.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> _queuedNames = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        private readonly object _queueLock = new object();

        public int QueuedCount { get { lock (_queueLock) return _fetchQueue.Count; } }

        /// <summary>
        /// Queues a game only if it still needs a fill and neither the instance nor its name is
        /// already pending.
        /// </summary>
        public void QueueForFetch(GameData? game)
        {
            try
            {
                if (game is null) return;
                string name = (game.Name ?? string.Empty).Trim();
                if (name.Length == 0) return;
                if (!NeedsVideoFill(game)) return;
                lock (_queueLock)
                {
                    if (_queuedInstances.Contains(game)) return;
                    if (_queuedNames.Contains(name)) return;
                    _fetchQueue.Enqueue(game);
                    _queuedInstances.Add(game);
                    _queuedNames.Add(name);
                    // The flag is checked and set under the same lock the pump uses to exit, so an
                    // item added just as the pump finishes either gets picked up by that pump or
                    // starts a new one.
                    if (_pumpRunning) return;
                    _pumpRunning = true;
                }
                // Fire-and-forget: the pump runs on the thread pool, and its task is not observed.
                Task.Run(() => RunQueuePumpAsync());
            }
            catch { }
        }

        /// <summary>
        /// Drains the queue one game at a time with non-forced fills and no cancellation, and
        /// clears _pumpRunning inside the lock at the moment it sees the queue empty.
        /// </summary>
        private async Task RunQueuePumpAsync()
        {
            int processedSinceRaise = 0;
            try
            {
                while (true)
                {
                    GameData? next;
                    lock (_queueLock)
                    {
                        if (_fetchQueue.Count == 0)
                        {
                            _pumpRunning = false;
                            break;
                        }
                        next = _fetchQueue.Dequeue();
                        _queuedInstances.Remove(next);
                        // The entry is removed from both sets before the fetch, so the same game
                        // can be queued again while it is being processed.
                        if (!string.IsNullOrWhiteSpace(next.Name)) _queuedNames.Remove(next.Name.Trim());
                    }

                    try
                    {
                        await EnsureVideosAsync(next, force: false, onFound: null, CancellationToken.None)
                            .ConfigureAwait(false);
                    }
                    catch { }

                    processedSinceRaise++;
                    // Example: seven games raise a forced save after the fifth, and the finally
                    // block raises one more for the last two.
                    if (processedSinceRaise >= QueueSaveRaiseEveryGames)
                    {
                        RaiseSaveRequestedThrottled(true);
                        processedSinceRaise = 0;
                    }
                }
            }
            finally
            {
                // Also runs if the loop exits through an exception, so processed games still get a
                // save raise.
                if (processedSinceRaise > 0) RaiseSaveRequestedThrottled(true);
            }
        }

        #endregion

        /// <summary>
        /// Sent with empty arguments; a handler that throws is ignored by the raiser.
        /// </summary>
        public event EventHandler? SaveRequested;

        /// <summary>
        /// A forced call skips the interval check but still records its time, so it also restarts
        /// the 90-second window for unforced calls. The event is invoked outside _lock so handlers
        /// never run while it is held.
        /// </summary>
        internal void RaiseSaveRequestedThrottled(bool force)
        {
            lock (_lock)
            {
                var now = DateTime.UtcNow;
                if (!force && (now - _lastRaiseUtc) < SaveRaiseInterval) return;
                _lastRaiseUtc = now;
            }
            try { SaveRequested?.Invoke(this, EventArgs.Empty); } catch { }
        }

        /// <summary>
        /// MinValue lets the first unforced raise through.
        /// </summary>
        private DateTime _lastRaiseUtc = DateTime.MinValue;

        /// <summary>
        /// Guards the games' Videos lists, VideosFetchedUtc and _lastRaiseUtc; it is separate from
        /// _queueLock, which guards only the queue state.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Lets only one backfill sweep run at a time.
        /// </summary>
        private readonly SemaphoreSlim _sweepGate = new SemaphoreSlim(1, 1);
    }
}
