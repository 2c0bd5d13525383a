using EvmeRen.Models.Speedrun;

namespace EvmeRen.Services.Speedrun;

/// <summary>
/// SR-2 — aggregated stats for the editor + pacer, computed directly off the
/// persisted attempt runs (the source of truth) rather than a cached blob. Cheap
/// at splitter scale (tens-to-hundreds of runs, a handful of splits) so it's
/// recomputed on demand (call sites that loop may snapshot it); no caching.
///
/// Conventions:
///  - Segment times on an attempt are CUMULATIVE elapsed offsets (ms from run
///    start) recorded at the moment the player advanced past that split (whole
///    run for a single-category game). Per-segment durations are the deltas.
///  - A completed run's value for segment i = SegmentTimesMs[i] - cumulative
///    through segment i-1 (where cumulative[-1] = 0).
/// </summary>
public static class SpeedrunStatsCalculator
{
    // ── Per-segment durations from an attempt's cumulative timeline ─────────
    private static long SegmentMs(SpeedrunAttempt attempt, int index)
    {
        // A missing array or out-of-range index yields -1, the "no data" sentinel every caller
        // skips on d < 0.
        if (attempt.SegmentTimesMs is not { } cum || index < 0 || index >= cum.Length) return -1;
        var cumCur = cum[index];
        // Zero or negative cumulative values mark splits the run never reached, so they cannot
        // form a duration.
        if (cumCur <= 0) return -1; // segment never reached on this attempt
        long cumPrev = 0;
        if (index > 0)
        {
            // This check cannot trigger once index < cum.Length holds; the previous split must
            // also be reached, or the delta would span from run start.
            if (index - 1 >= cum.Length) return -1;
            cumPrev = cum[index - 1];
            if (cumPrev <= 0) return -1;
        }
        // Example: cumulative [30000, 75000] gives segment 1 = 75000 - 30000 = 45000 ms. A zero or
        // negative delta is treated as bad data.
        var seg = cumCur - cumPrev;
        return seg > 0 ? seg : -1;
    }

    // ── Per-split Best/Average Segment ──────────────────────────────────────

    /// <summary>Minimum valid segment duration across attempts (null = no data).</summary>
    public static long? BestSegmentMs(IReadOnlyList<SpeedrunAttempt> attempts, int index)
    {
        long? best = null;
        foreach (var a in attempts)
        {
            var d = SegmentMs(a, index);
            if (d < 0) continue;
            if (best == null || d < best) best = d;
        }
        return best;
    }

    /// <summary>
    /// Integer mean of valid segment durations, truncated toward zero; null when no attempt reached
    /// this split.
    /// </summary>
    public static long? AverageSegmentMs(IReadOnlyList<SpeedrunAttempt> attempts, int index)
    {
        long sum = 0;
        int n = 0;
        foreach (var a in attempts)
        {
            var d = SegmentMs(a, index);
            if (d < 0) continue;
            sum += d;
            n++;
        }
        // Example: segments 40001 and 40002 give 80003 / 2 = 40001 ms, because the fraction is
        // dropped.
        return n > 0 ? sum / n : null;
    }

    // ── Sum of Best (computed on demand) ────────────────────────────────────

    /// <summary>
    /// Σ over splits of (best attempt segment for that split). Recomputes from
    /// attempts when available; falls back to the cached BestSegmentMs on the split.
    /// Returns null if any split has no segment data.
    /// </summary>
    public static long? SumOfBestMs(IReadOnlyList<SpeedrunSplit> splits, IReadOnlyList<SpeedrunAttempt> attempts)
    {
        // An empty split list has no sum of best, so it returns null rather than 0.
        if (splits == null || splits.Count == 0) return null;
        long sum = 0;
        for (int i = 0; i < splits.Count; i++)
        {
            // Live attempt data wins over the split's stored best; the stored value only fills
            // splits no attempt has reached.
            var fromAttempts = BestSegmentMs(attempts, i);
            var val = fromAttempts ?? splits[i].BestSegmentMs;
            // A single split with no data makes the whole sum meaningless, so it returns null
            // instead of a partial total.
            if (val == null) return null;
            sum += val.Value;
        }
        return sum;
    }

    // ── Personal Best ───────────────────────────────────────────────────────

    /// <summary>
    /// Manual re-time (SR-5) outranks the true timer: a completed, non-reset
    /// attempt's effective time is <see cref="SpeedrunAttempt.RetimedRtaMs"/> when
    /// one exists, else <see cref="SpeedrunAttempt.FinalRtaMs"/>. The retime never
    /// touches the persisted source data — this is a derived read.
    /// </summary>
    public static long? EffectiveRtaMs(SpeedrunAttempt attempt) =>
        attempt?.RetimedRtaMs ?? attempt?.FinalRtaMs;

    /// <summary>
    /// Lowest RTA among completed, non-reset attempts (by effective time — a
    /// re-time fixes the record). Attempts without an effective time are ignored.
    /// </summary>
    public static long? PersonalBestMs(IReadOnlyList<SpeedrunAttempt> attempts)
    {
        long? pb = null;
        foreach (var a in attempts)
        {
            // Only finished, non-reset runs count, which matches how CompletedCount defines a
            // finish.
            if (!a.Completed || a.Reset) continue;
            if (a.IsIntegrityFlagged) continue; // G9: a flagged run never sets / updates the PB
            var rta = EffectiveRtaMs(a);
            if (rta == null) continue;
            if (pb == null || rta.Value < pb.Value) pb = rta.Value;
        }
        return pb;
    }

    // ── Attempts count / completion rate ───────────────────────────────────

    public static int AttemptCount(IReadOnlyList<SpeedrunAttempt> attempts) => attempts?.Count ?? 0;

    /// <summary>
    /// A null list counts as zero completions.
    /// </summary>
    public static int CompletedCount(IReadOnlyList<SpeedrunAttempt> attempts)
    {
        int n = 0;
        if (attempts == null) return 0;
        foreach (var a in attempts) if (a.Completed && !a.Reset) n++;
        return n;
    }

    /// <summary>Completed / total in [0,1]. Returns 0 when no attempts.</summary>
    public static double FinishRate(IReadOnlyList<SpeedrunAttempt> attempts)
    {
        var total = AttemptCount(attempts);
        // Guards against division by zero; an empty or null list reports a 0 rate.
        if (total == 0) return 0;
        // Example: 3 finished runs out of 12 attempts gives 0.25.
        return (double)CompletedCount(attempts) / total;
    }

    // ── Live pie-split / sum-of-best logic (SR-3B) ──────────────────────────

    /// <summary>Per-split duration on the PB run (delta of cumulative PbSplitMs), or null if missing.</summary>
    private static long? ComparisonSegmentMs(IReadOnlyList<SpeedrunSplit> splits, int index)
    {
        // PbSplitMs is cumulative like attempt timelines, so the duration is the delta to the
        // previous split's PB value.
        if (splits == null || index < 0 || index >= splits.Count) return null;
        var cur = splits[index].PbSplitMs;
        if (cur == null) return null;
        long prev = 0;
        if (index > 0)
        {
            var p = splits[index - 1].PbSplitMs;
            if (p == null) return null;
            prev = p.Value;
        }
        var segment = cur.Value - prev;
        // A non-positive PB delta is treated as missing rather than as a zero-length segment.
        return segment > 0 ? segment : null;
    }

    /// <summary>
    /// Possible Time Save for one split: (PB pace segment) − (best achieved segment).
    /// Null when there is no saving, or when either the PB comparison or any best
    /// data for this split is missing.
    /// </summary>
    public static long? PossibleTimeSaveMs(IReadOnlyList<SpeedrunSplit> splits,
        IReadOnlyList<SpeedrunAttempt> attempts, int index)
    {
        var pbSegment = ComparisonSegmentMs(splits, index);
        // This uses the same fallback as SumOfBestMs: attempt data first, then the split's stored
        // best when the index is in range.
        var best = BestSegmentMs(attempts, index) ?? (index >= 0 && index < (splits?.Count ?? 0)
            ? splits![index].BestSegmentMs : null);
        if (pbSegment == null || best == null) return null;
        var save = pbSegment.Value - best.Value;
        // A save of zero or less, meaning the PB segment already equals or beats the best, reports
        // null instead of 0.
        return save <= 0 ? null : save;
    }

    /// <summary>Sum of Possible Time Save over splits ≥ <paramref name="fromIndex"/>.</summary>
    public static long? TotalPossibleTimeSaveMs(IReadOnlyList<SpeedrunSplit> splits,
        IReadOnlyList<SpeedrunAttempt> attempts, int fromIndex = 0)
    {
        if (splits == null) return null;
        long total = 0;
        bool any = false;
        // A negative fromIndex is clamped to 0. Splits with no save are skipped rather than
        // failing the whole total.
        for (int i = fromIndex < 0 ? 0 : fromIndex; i < splits.Count; i++)
        {
            var ts = PossibleTimeSaveMs(splits, attempts, i);
            if (ts != null)
            {
                total += ts.Value;
                any = true;
            }
        }
        // Returns null, not 0, when no split has a save, so callers can tell "nothing to save"
        // from a zero total.
        return any ? total : null;
    }

    /// <summary>
    /// Best Possible Time on the achieved-best line: elapsed + Σ best segment for
    /// all splits after <paramref name="currentSplitIndex"/>. (Sum of Best remaining.)
    /// Null when best data is incomplete for the tail.
    /// </summary>
    public static long? BestPossibleTimeMs(IReadOnlyList<SpeedrunSplit> splits,
        IReadOnlyList<SpeedrunAttempt> attempts, long elapsedMs, int currentSplitIndex)
    {
        if (splits == null || splits.Count == 0) return null;
        long tail = 0;
        // currentSplitIndex is the split being run or last completed; only later splits add to the
        // tail. An index of -1 covers every split.
        for (int i = currentSplitIndex + 1; i < splits.Count; i++)
        {
            var best = BestSegmentMs(attempts, i) ?? splits[i].BestSegmentMs;
            if (best == null) return null;
            tail += best.Value;
        }
        // A negative elapsed time is clamped to 0 before the tail is added.
        return (elapsedMs < 0 ? 0 : elapsedMs) + tail;
    }

    /// <summary>
    /// Predicted Time on pace: elapsed + Σ average segment for all splits after
    /// <paramref name="currentSplitIndex"/>. Skips splits with no average data.
    /// Null when <paramref name="liveElapsedMs"/> is null (no timer running).
    /// </summary>
    public static long? PredictedFinalMs(IReadOnlyList<SpeedrunSplit> splits,
        IReadOnlyList<SpeedrunAttempt> attempts, long? liveElapsedMs, int currentSplitIndex)
    {
        if (!liveElapsedMs.HasValue || splits == null || splits.Count == 0) return null;
        long tail = 0;
        bool any = false;
        for (int i = currentSplitIndex + 1; i < splits.Count; i++)
        {
            // Fallback order is average, then best from attempts, then the split's stored average.
            // Unlike BestPossibleTimeMs, a split with none of these is skipped rather than nulling
            // the result.
            var avg = AverageSegmentMs(attempts, i)
                      ?? BestSegmentMs(attempts, i)
                      ?? splits[i].AverageSegmentMs;
            if (avg == null) continue;
            tail += avg.Value;
            any = true;
        }
        return any ? liveElapsedMs.Value + tail : null;
    }

    /// <summary>
    /// PB chance ∈ [0,100]: 100 when on/ahead of pace (on-pace ≤ PB), 0 when the
    /// on-pace total is ≥ 10% slower than PB, linear between. Null if no PB or
    /// no on-pace estimate.
    /// </summary>
    public static double? PbChancePercent(IReadOnlyList<SpeedrunSplit> splits,
        IReadOnlyList<SpeedrunAttempt> attempts, long? liveElapsedMs, int currentSplitIndex)
    {
        var pb = PersonalBestMs(attempts);
        var onPace = PredictedFinalMs(splits, attempts, liveElapsedMs, currentSplitIndex);
        // A PB of zero or less would divide by zero or flip the sign of delta, so it returns null.
        if (pb == null || onPace == null || pb.Value <= 0) return null;

        // Example: PB 600000 and on-pace 630000 give delta 0.05, so the chance is (1 - 0.5) * 100
        // = 50.
        double delta = (double)(onPace.Value - pb.Value) / pb.Value; // >0 = slower than PB
        if (delta <= 0) return 100;
        const double losingEdge = 0.10; // 10% total slower = 0%
        if (delta >= losingEdge) return 0;
        return (1.0 - delta / losingEdge) * 100.0;
    }
}
