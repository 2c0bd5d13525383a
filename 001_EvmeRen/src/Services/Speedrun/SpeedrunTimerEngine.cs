using System.Linq;
using EvmeRen.Models.Speedrun;

namespace EvmeRen.Services.Speedrun;

/// <summary>
///     Thread-safe wall-clock timer engine for the speedrun timer.
///     Clock is System.Diagnostics.Stopwatch (monotonic, no DST/NTP accounting drift).
///     IGT is tracked separately via explicit loading pauses accumulated via
///     <see cref="AddGameTimeLoad" />.
///     The stopwatch keeps running through splits; only Pause stops it, and it is
///     reset when a new attempt starts or the engine is reset.
///     UI consumers subscribe to <see cref="StateChanged" /> (fires every
///     TickMs=33 ms during <see cref="SpeedrunRunPhase.Running" />).
/// </summary>
public sealed class SpeedrunTimerEngine : IDisposable
{
    // ── Timing constants ──────────────────────────────────────────────────────
    private const int TickMs = 33; // ~30 fps

    private readonly object _sync = new();
    private readonly System.Diagnostics.Stopwatch _watch = new();

    private readonly SpeedrunDataStore _dataStore;
    private readonly System.Threading.Timer _tick;

    // ── Run configuration ─────────────────────────────────────────────────────
    private int _baseAttemptCount; // history.Count at time Configure() was called
    private List<SpeedrunAttempt> _history = [];

    // ── Live state ────────────────────────────────────────────────────────────
    private string _comparisonKey = "PersonalBest";
    private string _categoryId = string.Empty;
    private long[] _liveCumulative = [];
    private long _loadMs;
    private SpeedrunRunPhase _phase = SpeedrunRunPhase.Idle;
    private SpeedrunAttempt? _persistedFinishedAttempt; // set once the finished attempt has been saved
    private List<SpeedrunSplit> _splits = [];
    private DateTime _startedUtc;
    private string _targetId = string.Empty;

    public SpeedrunTimerEngine(SpeedrunDataStore dataStore)
    {
        _dataStore = dataStore ?? throw new ArgumentNullException(nameof(dataStore));
        // Any exception from OnTick or a StateChanged subscriber on the timer thread is caught
        // here, so it cannot end the process. The timer starts disarmed and is only armed by
        // StartTick.
        _tick = new System.Threading.Timer(s => { try { OnTick(s); } catch { /* timer callback errors are swallowed */ } }, null, Timeout.Infinite, Timeout.Infinite);
    }

    /// <summary>Fires on every timer tick during <see cref="SpeedrunRunPhase.Running" />.</summary>
    public event Action<SpeedrunEngineState>? StateChanged;

    /// <summary>Fires after a completed or manually-ended attempt has been persisted.</summary>
    public event Action<SpeedrunAttempt>? AttemptRecorded;

    /// <summary>Fires when the first split starts a new run.</summary>
    public event Action? RunStarted;

    /// <summary>Fires when a run is discarded without being saved.</summary>
    public event Action? RunDiscarded;

    /// <summary>
    ///     Indexes of the splits that should be marked gold in this attempt
    ///     (the segment time was below the best known segment).
    /// </summary>
    private readonly HashSet<int> _goldOrders = new();

    // ── Public API ────────────────────────────────────────────────────────────

    /// <summary>
    ///     Configures the engine for a new target. History is preserved across Reset calls
    ///     by the caller (pass the same list) to keep PB / AttemptNumber badges accurate.
    /// </summary>
    public void Configure(
        string targetId,
        SpeedrunCategory category,
        IReadOnlyList<SpeedrunSplit> splits,
        IReadOnlyList<SpeedrunAttempt> history)
    {
        lock (_sync)
        {
            // Stop any in-flight timer first
            StopWatchAndTick();

            _targetId = targetId ?? string.Empty;
            _categoryId = category?.Id ?? string.Empty;
            _comparisonKey = string.IsNullOrEmpty(category?.ComparisonKey)
                ? "PersonalBest"
                : category.ComparisonKey;
            // Splits are sorted by Order so that array index i is split order i everywhere below.
            // A null list gives zero splits, and then the first running press finishes the run.
            _splits = splits?.OrderBy(s => s.Order).ToList() ?? [];
            _history = history?.ToList() ?? [];
            // AttemptNumber is this count plus one while a run is live. For example, 12 saved
            // attempts shows attempt 13.
            _baseAttemptCount = _history.Count;

            ResetLiveStateLocked();
        }

        // State is raised outside the lock so subscribers can call back into the engine without
        // blocking on _sync.
        RaiseState();
    }

    /// <summary>
    ///     Accumulates loading milliseconds during the current run; they are
    ///     subtracted from the real time to get the game time.
    /// </summary>
    public void AddGameTimeLoad(long ms)
    {
        // Zero or negative amounts are ignored, so this call can only lower game time relative to
        // RTA.
        if (ms <= 0) return;
        lock (_sync)
        {
            _loadMs += ms;
        }

        RaiseState();
    }

    // ── Act mode ──────────────────────────────────────────────────────────────

    /// <summary>
    ///     Starts the timer on the first key press while idle; otherwise lands a split.
    ///     If the configured splits are empty, a running press finishes the run.
    /// </summary>
    public void SplitOrStart()
    {
        var started = false;
        lock (_sync)
        {
            switch (_phase)
            {
                case SpeedrunRunPhase.Idle:
                    StartLocked();
                    started = true;
                    break;
                case SpeedrunRunPhase.Running:
                    SplitLocked();
                    break;
            }
        }

        RaiseState();
        // RunStarted fires after the lock is released and after the state event, so handlers see a
        // Running snapshot.
        if (started) RunStarted?.Invoke();
    }

    /// <summary>Lands the current split; ignored if not running.</summary>
    public void Split()
    {
        lock (_sync)
        {
            if (_phase == SpeedrunRunPhase.Running) SplitLocked();
        }

        RaiseState();
    }

    /// <summary>
    ///     Reverts the most recent split or finish. Used when the player hits the
    ///     wrong hotkey. From Finished phase: transitions back to Running (timer
    ///     resumes) and the last split removes its cumulative time. From Running:
    ///     rewinds one step. No-op when nothing has been split yet.
    /// </summary>
    public void UndoSplit()
    {
        lock (_sync)
        {
            if (_phase == SpeedrunRunPhase.Finished)
            {
                // Un-finish: resume the timer and rewind the last split.
                _phase = SpeedrunRunPhase.Running;
                // Stop did not clear the stopwatch, so time spent between the finish and the undo
                // still counts toward RTA.
                _watch.Start();
                StartTick();
            }

            // The rewound split loses its cumulative and its gold mark. _persistedFinishedAttempt
            // stays set, so finishing again updates the saved row instead of adding one.
            if (_currentIndex > 0 && _splits.Count > 0)
            {
                _currentIndex--;
                if (_currentIndex < _liveCumulative.Length) _liveCumulative[_currentIndex] = 0;
                _goldOrders.Remove(_currentIndex);
            }
        }

        RaiseState();
    }

    /// <summary>
    ///     Skips the current split without recording a time for it — moves to the
    ///     next split while keeping the timer running so the full-run RTA remains
    ///     correct.
    ///     If already at the last split this is a no-op (use Split to finalise).
    /// </summary>
    public void SkipSplit()
    {
        lock (_sync)
        {
            if (_phase != SpeedrunRunPhase.Running || _splits.Count == 0) return;
            // The last split cannot be skipped, so a run always ends on a real split that records
            // the finish time.
            if (_currentIndex < 0 || _currentIndex >= _splits.Count - 1) return;

            if (_currentIndex < _liveCumulative.Length)
                _liveCumulative[_currentIndex] = 0; // zero out the skipped split
            _currentIndex++;
        }

        RaiseState();
    }

    /// <summary>Pauses RTA clock (and the per-split ticks).  No-op if not running.</summary>
    public void Pause()
    {
        lock (_sync)
        {
            if (_phase != SpeedrunRunPhase.Running) return;
            _watch.Stop();
            StopTick();
            _phase = SpeedrunRunPhase.Paused;
        }

        RaiseState();
    }

    /// <summary>Resumes RTA clock.  No-op if not paused.</summary>
    public void Resume()
    {
        lock (_sync)
        {
            if (_phase != SpeedrunRunPhase.Paused) return;
            _watch.Start();
            StartTick();
            _phase = SpeedrunRunPhase.Running;
        }

        RaiseState();
    }

    /// <summary>Toggles <see cref="Pause" /> / <see cref="Resume" />.</summary>
    public void PauseResume()
    {
        bool running;
        lock (_sync)
        {
            running = _phase == SpeedrunRunPhase.Running;
        }

        // The phase is read and acted on in separate lock sections. If it changes in between,
        // Pause and Resume re-check it and do nothing.
        if (running) Pause();
        else Resume();
    }

    /// <summary>
    ///     Resets the timer back to <see cref="SpeedrunRunPhase.Idle" />.
    ///     If <paramref name="saveAttempt" /> is <c>true</c> and the run has started
    ///     (Running / Paused phase, not yet saved), the current attempt is persisted
    ///     to the data store before resetting.
    ///     Pass <c>false</c> to discard without saving (e.g. accidental reset
    ///     immediately after starting).
    /// </summary>
    public void Reset(bool saveAttempt)
    {
        SpeedrunAttempt? toSave = null;
        var discarded = false;

        lock (_sync)
        {
            // A run with zero elapsed counts as no run, so resetting it neither saves nor raises
            // RunDiscarded.
            var hadRun = _phase != SpeedrunRunPhase.Idle && _watch.Elapsed.TotalMilliseconds > 0;

            // A finished run was already saved by FinishLocked, so it is excluded here to avoid a
            // second row.
            if (saveAttempt && hadRun && _phase != SpeedrunRunPhase.Finished && _persistedFinishedAttempt == null)
            {
                // Manual reset while running / paused: save a partial/ended attempt.
                toSave = BuildAttemptLocked(false);
                _history.Add(toSave);
                _baseAttemptCount = _history.Count;
            }
            else if (!saveAttempt && hadRun)
            {
                discarded = true;
            }

            StopWatchAndTick();
            ResetLiveStateLocked();
        }

        if (toSave is not null)
        {
            // The returned task is not awaited; the reset carries on without waiting for the
            // store.
            _dataStore.AppendAttemptAsync(toSave);
            AttemptRecorded?.Invoke(toSave);
        }

        if (discarded) RunDiscarded?.Invoke();

        RaiseState();
    }

    /// <summary>Returns a snapshot of the current engine state without raising events.</summary>
    public SpeedrunEngineState Snapshot()
    {
        lock (_sync)
        {
            return BuildStateLocked();
        }
    }

    // ── Internal logic ────────────────────────────────────────────────────────

    private void StartLocked()
    {
        _startedUtc = DateTime.UtcNow;
        _loadMs = 0;
        _persistedFinishedAttempt = null;
        _goldOrders.Clear();
        _liveCumulative = new long[_splits.Count]; // all zeros
        // Both branches give 0, so the index starts at 0 even with no splits. SplitLocked handles
        // zero splits before it uses the index.
        _currentIndex = _splits.Count > 0 ? 0 : 0; // start at first (or 0)

        // Reset before Start so every attempt's RTA counts from zero.
        _watch.Reset();
        _watch.Start();
        StartTick();
        _phase = SpeedrunRunPhase.Running;
    }

    private void SplitLocked()
    {
        var elapsed = (long)_watch.Elapsed.TotalMilliseconds;

        // Zero-split edge case: the run has no configured splits — jump
        // straight to the finished phase with the total elapsed time.
        if (_splits.Count == 0)
        {
            FinishLocked(elapsed);
            return;
        }

        // This ignores a press whose index is already past the last split.
        if (_currentIndex < 0 || _currentIndex >= _splits.Count) return;

        if (_currentIndex < _liveCumulative.Length) _liveCumulative[_currentIndex] = elapsed;
        // The segment is measured from the last non-skipped split, so a skipped split's time folds
        // into the next one. Cumulatives 10000, 0 (skipped) and 25000 give a 15000 ms segment.
        var segmentMs = elapsed - PrevReachedCumulative(_currentIndex);
        // Gold = this segment is faster than the best known segment for this split.
        var best = SpeedrunStatsCalculator.BestSegmentMs(_history, _currentIndex)
                   ?? _splits[_currentIndex].BestSegmentMs;
        // A best segment from history wins over the split's stored BestSegmentMs. With neither,
        // any positive segment is gold.
        if (segmentMs > 0 && (!best.HasValue || segmentMs < best.Value))
            _goldOrders.Add(_currentIndex);

        _currentIndex++;

        if (_currentIndex >= _splits.Count) FinishLocked(elapsed);
    }

    /// <summary>
    ///     Previous reached cumulative across the run. Walks backwards to find
    ///     the most recently landed split with a non-zero cumulative; splits
    ///     that were skipped contribute 0 and are skipped in the walk.
    /// </summary>
    private long PrevReachedCumulative(int index)
    {
        // For index 0 the loop does not run and 0 is returned, so the first segment equals its
        // cumulative.
        for (var i = index - 1; i >= 0; i--)
            if (i < _liveCumulative.Length && _liveCumulative[i] > 0)
                return _liveCumulative[i];

        return 0;
    }

    private void FinishLocked(long rtaMs)
    {
        _watch.Stop();
        StopTick();
        _phase = SpeedrunRunPhase.Finished;

        // If this attempt was already persisted (finished, undone and finished
        // again) we must NOT save a second entry. Instead recompute PB against
        // the rest of the history and UPDATE the existing row in-place.
        if (_persistedFinishedAttempt is not null)
        {
            // The stopwatch was stopped above, so this elapsed value equals the rtaMs passed in.
            var existing = _persistedFinishedAttempt;
            var currentElapsed = (long)_watch.Elapsed.TotalMilliseconds;
            var igt = Math.Max(0, currentElapsed - _loadMs);
            var pbNow = SpeedrunStatsCalculator.PersonalBestMs(
                _history.Where(a => !ReferenceEquals(a, existing) && a.Id != existing.Id).ToList());
            existing.EndedUtc = DateTime.UtcNow;
            existing.FinalRtaMs = currentElapsed;
            existing.FinalIgtMs = _loadMs > 0 ? igt : null;
            existing.SegmentTimesMs = _liveCumulative.ToArray();
            existing.GoldSplitOrders = _goldOrders.OrderBy(x => x).ToArray();
            // An integrity-flagged attempt never becomes PB.
            existing.IsPb = !existing.IsIntegrityFlagged && (!pbNow.HasValue || currentElapsed < pbNow.Value);
            var toUpdate = existing;
            // The store update is queued to the thread pool instead of running under _sync.
            ThreadPool.QueueUserWorkItem(_ => _dataStore.UpdateAttemptAsync(toUpdate));
            return;
        }

        var attempt = BuildAttemptLocked(true);
        _history.Add(attempt);
        _baseAttemptCount = _history.Count;
        // Marking the attempt as saved makes a later undo-and-finish update it in place.
        _persistedFinishedAttempt = attempt;

        // AttemptRecorded fires on a thread-pool thread here, not on the caller's thread, so UI
        // handlers must marshal.
        ThreadPool.QueueUserWorkItem(_ =>
        {
            _dataStore.AppendAttemptAsync(attempt);
            AttemptRecorded?.Invoke(attempt);
        });
    }

    private SpeedrunAttempt BuildAttemptLocked(bool completed)
    {
        var rtaMs = (long)_watch.Elapsed.TotalMilliseconds;
        var igt = Math.Max(0, rtaMs - _loadMs);
        var pb = SpeedrunStatsCalculator.PersonalBestMs(_history);
        // Only completed runs can be PB. With no earlier PB, any completed run is one.
        var isPb = completed && (!pb.HasValue || rtaMs < pb.Value);

        return new SpeedrunAttempt
        {
            Id = Guid.NewGuid().ToString("N"),
            TargetId = _targetId,
            CategoryId = _categoryId,
            StartedUtc = _startedUtc == default ? DateTime.UtcNow : _startedUtc,
            EndedUtc = DateTime.UtcNow,
            FinalRtaMs = rtaMs,
            FinalIgtMs = _loadMs > 0 ? igt : null,
            Completed = completed,
            Reset = !completed,
            SegmentTimesMs = _liveCumulative.ToArray(),
            IsPb = isPb,
            GoldSplitOrders = _goldOrders.OrderBy(x => x).ToArray()
        };
    }

    private void ResetLiveStateLocked()
    {
        _phase = SpeedrunRunPhase.Idle;
        // -1 means no run. No split is current, and TotalPossibleTimeSaveMs receives 0.
        _currentIndex = -1;
        _loadMs = 0;
        _persistedFinishedAttempt = null;
        _liveCumulative = new long[_splits.Count]; // all zeros
        _goldOrders.Clear();
        _watch.Reset();
    }

    private SpeedrunEngineState BuildStateLocked()
    {
        var rtaMs = (long)_watch.Elapsed.TotalMilliseconds;
        var igt = Math.Max(0, rtaMs - _loadMs);
        var count = _splits.Count;

        // Live delta against the comparison cumulative of the current split.
        var currentComp = ComparisonCumulativeLocked(_currentIndex);
        // A positive live delta means behind the comparison, e.g. rta 65000 against 60000 gives
        // +5000.
        var liveDelta = _phase == SpeedrunRunPhase.Running && currentComp.HasValue
                                                            && _currentIndex >= 0 && _currentIndex < count
            ? rtaMs - currentComp.Value
            : (long?)null;

        // Live gold: the running segment is still below the best known segment.
        var liveIsGold = false;
        if (_phase == SpeedrunRunPhase.Running && _currentIndex >= 0 && _currentIndex < count)
        {
            var liveSegment = rtaMs - PrevReachedCumulative(_currentIndex);
            var bestSeg = SpeedrunStatsCalculator.BestSegmentMs(_history, _currentIndex)
                          ?? _splits[_currentIndex].BestSegmentMs;
            liveIsGold = bestSeg.HasValue && liveSegment > 0 && liveSegment < bestSeg.Value;
        }

        var splitStates = new List<SpeedrunSplitLiveState>(count);
        long? lastDelta = null;
        for (var i = 0; i < count; i++)
        {
            var compCumul = ComparisonCumulativeLocked(i);
            var recorded = i < _liveCumulative.Length ? _liveCumulative[i] : 0;
            // A split before the current one counts as reached even when it was skipped and holds
            // zero.
            var hasLive = recorded > 0 || i < _currentIndex;
            var liveCumul = recorded > 0 ? recorded : (long?)null;
            // Settled per-split delta from the saved cumulative time.
            var delta = liveCumul.HasValue && compCumul.HasValue ? liveCumul.Value - compCumul.Value : (long?)null;
            var isGold = _goldOrders.Contains(i);
            var deltaKind = ClassifyDelta(delta, lastDelta, isGold);

            splitStates.Add(new SpeedrunSplitLiveState
            {
                Order = i,
                Name = _splits[i].Name,
                ComparisonCumulativeMs = compCumul,
                LiveCumulativeMs = liveCumul,
                DeltaMs = delta,
                IsGold = isGold,
                DeltaKind = deltaKind,
                IsCurrent = i == _currentIndex && _phase != SpeedrunRunPhase.Idle && _phase != SpeedrunRunPhase.Finished,
                IsReached = hasLive
            });

            // lastDelta keeps the latest split that has a delta, passing over skipped ones.
            if (delta.HasValue) lastDelta = delta;
        }

        // Top-level live delta kind, compared with the last settled split delta.
        var liveDeltaKind = ClassifyDelta(liveDelta, lastDelta, liveIsGold);

        // Previous landed segment (for UI segment readout).
        long? prevSegMs = null;
        // This stops at the latest landed split. A non-positive segment there leaves the readout
        // null.
        for (var i = count - 1; i >= 0; i--)
        {
            if (i >= _liveCumulative.Length || _liveCumulative[i] <= 0) continue;
            var seg = _liveCumulative[i] - PrevReachedCumulative(i);
            if (seg > 0) prevSegMs = seg;
            break;
        }

        return new SpeedrunEngineState
        {
            Phase = _phase,
            RtaMs = rtaMs,
            IgtMs = igt,
            CurrentSplitIndex = _currentIndex,
            SplitCount = count,
            AttemptNumber = _baseAttemptCount + (_phase == SpeedrunRunPhase.Finished ? 0 : 1),
            LiveDeltaMs = liveDelta,
            LiveIsGold = liveIsGold,
            LiveIsAhead = !liveDelta.HasValue || liveDelta.Value <= 0,
            LiveDeltaKind = liveDeltaKind,
            SumOfBestMs = SpeedrunStatsCalculator.SumOfBestMs(_splits, _history),
            BestPossibleTimeMs = SpeedrunStatsCalculator.BestPossibleTimeMs(_splits, _history, rtaMs, _currentIndex),
            PredictedFinalMs = SpeedrunStatsCalculator.PredictedFinalMs(_splits, _history,
                _phase == SpeedrunRunPhase.Running ? rtaMs : null, _currentIndex),
            PbChancePercent = SpeedrunStatsCalculator.PbChancePercent(_splits, _history,
                _phase == SpeedrunRunPhase.Running ? rtaMs : null, _currentIndex),
            PersonalBestMs = SpeedrunStatsCalculator.PersonalBestMs(_history),
            PossibleTimeSaveMs = SpeedrunStatsCalculator.TotalPossibleTimeSaveMs(_splits, _history,
                _currentIndex < 0 ? 0 : _currentIndex),
            PreviousSegmentMs = prevSegMs,
            Splits = splitStates
        };
    }

    /// <summary>
    ///     Delta colour / arrow logic given a signed delta and the previous
    ///     split's delta (used to decide if the runner is gaining or losing time).
    /// </summary>
    private static SpeedrunDeltaKind ClassifyDelta(long? delta, long? prevDelta, bool gold)
    {
        if (gold) return SpeedrunDeltaKind.Gold;
        if (!delta.HasValue) return SpeedrunDeltaKind.None;
        var ahead = delta.Value <= 0;
        // An equal delta, or no previous delta, counts as improving. A previous delta of -2000
        // followed by -1500 gives AheadLosing.
        var improving = !prevDelta.HasValue || delta.Value <= prevDelta.Value;
        if (ahead) return improving ? SpeedrunDeltaKind.AheadGaining : SpeedrunDeltaKind.AheadLosing;
        return improving ? SpeedrunDeltaKind.BehindGaining : SpeedrunDeltaKind.BehindLosing;
    }

    private long? ComparisonCumulativeLocked(int index)
    {
        if (index < 0 || index >= _splits.Count) return null;

        // The key is matched case-insensitively; any other key uses the PB split times.
        if (string.Equals(_comparisonKey, "BestSegments", StringComparison.OrdinalIgnoreCase))
        {
            // Calculated comparison: sum of the best observed segment per split.
            long sum = 0;
            for (var i = 0; i <= index; i++)
            {
                var best = SpeedrunStatsCalculator.BestSegmentMs(_history, i)
                           ?? _splits[i].BestSegmentMs;
                // If any split up to index has no best segment, the comparison is unknown for that
                // split.
                if (!best.HasValue) return null;
                sum += best.Value;
            }

            return sum;
        }

        // Personal Best (default selection)
        return _splits[index].PbSplitMs;
    }

    private void StartTick() => _tick.Change(TickMs, TickMs);

    private void StopTick() => _tick.Change(Timeout.Infinite, Timeout.Infinite);

    private void StopWatchAndTick()
    {
        _watch.Stop();
        StopTick();
    }

    private void OnTick(object? _)
    {
        SpeedrunEngineState state;
        lock (_sync)
        {
            // A tick can still arrive just after Pause or Finish stops the timer; this check drops
            // it.
            if (_phase != SpeedrunRunPhase.Running) return;
            state = BuildStateLocked();
        }

        StateChanged?.Invoke(state);
    }

    private void RaiseState()
    {
        SpeedrunEngineState state;
        lock (_sync)
        {
            state = BuildStateLocked();
        }

        StateChanged?.Invoke(state);
    }

    private int _currentIndex = -1;

    // ── IDisposable ───────────────────────────────────────────────────────────

    public void Dispose()
    {
        try { _tick.Dispose(); } catch { /* timer disposal errors are swallowed */ }
        try { _watch.Stop(); } catch { /* stopwatch may already be stopped */ }
        // Clearing the events detaches all subscribers so none are called after disposal.
        StateChanged = null;
        AttemptRecorded = null;
        RunStarted = null;
        RunDiscarded = null;
    }
}
