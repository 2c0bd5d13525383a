/*
 * Runs the full rig benchmark on a worker thread in three stages: GPU bandwidth, CPU multi-core
 * and single-core throughput, then RAM bandwidth, reporting progress after each pass. The pass
 * counts and rest intervals here drive both the measurement calls and the EstimatedSeconds figure.
 * RunAsync builds a hardware fingerprint from the specs, measures, and stores the new result
 * unless a cached result for the same fingerprint scores at least as high through
 * RigBenchmarkScorer. Cancellation throws between stages, while inside a stage it only ends the
 * passes early.
 */
using System.Windows;
using EvmeRen.Models.Rig;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Rig;

public static class RigBenchmarkRun
{
    public const int GpuPasses = 12;

    public const int CpuMultiPasses = 10;

    public const int CpuSinglePasses = 5;

    public const int RamPasses = 10;

    public const int GpuRestMs = 240;

    public const int CpuRestMs = 220;

    public const int RamRestMs = 220;

    public const int StageRestMs = 900;

    /// <summary>
    /// Assumed duration of one pass in each stage, used only by EstimatedSeconds.
    /// </summary>
    private const int GpuPassMs = 420;

    private const int CpuPassMs = 350;

    private const int RamPassMs = 285;

    /// <summary>
    /// 12 + 10 + 5 + 10 = 37 passes in total.
    /// </summary>
    public static int TotalPasses
        => GpuPasses + CpuMultiPasses + CpuSinglePasses + RamPasses;

    public static int EstimatedSeconds
    {
        get
        {
            // Passes take 12×420 + 15×350 + 10×285 = 13,140 ms. Rests fall only between passes,
            // hence the minus one, plus the two stage gaps: 2,640 + 3,080 + 1,980 + 1,800 = 9,500
            // ms. The total of 22,640 ms rounds to 23 seconds.
            int passMs =
                GpuPasses * GpuPassMs +
                (CpuMultiPasses + CpuSinglePasses) * CpuPassMs +
                RamPasses * RamPassMs;

            int restMs =
                (GpuPasses - 1) * GpuRestMs +
                (CpuMultiPasses + CpuSinglePasses - 1) * CpuRestMs +
                (RamPasses - 1) * RamRestMs +
                2 * StageRestMs;

            return (int)Math.Round((passMs + restMs) / 1000.0);
        }
    }

    /// <summary>
    /// If the fingerprint cannot be built it stays empty, which skips storing. Measurement runs on
    /// the thread pool because every stage blocks the calling thread.
    /// </summary>
    public static async Task<RigBenchmark> RunAsync(RigSpecs? specs, IProgress<RigBenchProgress>? progress,
                                                     CancellationToken ct = default)
    {
        string fingerprint = "";
        if (specs != null)
        {
            try { fingerprint = RigSpecsGatherer.BuildFingerprint(specs); }
            catch {}
        }

        RigBenchmark measured = await Task.Run(() => Measure(fingerprint, progress, ct), ct).ConfigureAwait(false);

        // A cancellation that arrives after measuring still throws here, so a cancelled run is
        // never stored.
        ct.ThrowIfCancellationRequested();

        if (specs != null && fingerprint.Length > 0)
            await StoreIfBetterAsync(specs, fingerprint, measured).ConfigureAwait(false);

        return measured;
    }

    /// <summary>
    /// With no usable cache, or with a cache from another fingerprint, the new result replaces the
    /// cache outright. For the same fingerprint, both results are scored against the current specs,
    /// and the new one is stored only if its score is strictly higher. If any step throws, the new
    /// result is stored anyway.
    /// </summary>
    private static async Task StoreIfBetterAsync(RigSpecs specs, string fingerprint, RigBenchmark measured)
    {
        try
        {
            RigBenchmark? previous = await RigBenchmarkService.PeekCachedAsync().ConfigureAwait(false);
            bool sameMachine = previous != null && previous.IsUsable &&
                               previous.HardwareFingerprint == fingerprint;

            if (!sameMachine)
            {
                await RigBenchmarkService.StoreMeasuredAsync(measured).ConfigureAwait(false);
                return;
            }

            long newScore = RigBenchmarkScorer.Score(specs, measured);
            long oldScore = RigBenchmarkScorer.Score(specs, previous!);
            if (newScore > oldScore)
                await RigBenchmarkService.StoreMeasuredAsync(measured).ConfigureAwait(false);
        }
        catch
        {
            try { await RigBenchmarkService.StoreMeasuredAsync(measured).ConfigureAwait(false); }
            catch {}
        }
    }

    /// <summary>
    /// GPU-stage failures are caught, and BestOf absorbs per-pass failures, so later stages still
    /// run and unmeasurable figures stay at 0.
    /// </summary>
    private static RigBenchmark Measure(string fingerprint, IProgress<RigBenchProgress>? progress, CancellationToken ct)
    {
        var bench = new RigBenchmark
        {
            Version = 4,
            HardwareFingerprint = fingerprint,
            MeasuredUtc = DateTime.UtcNow
        };

        try
        {
            // These locals are shared with the pass callback, which MeasureAll invokes
            // synchronously, to report a running best and pass count.
            double bestSeen = 0;
            int seen = 0;
            IReadOnlyList<GpuMeasurement> gpus =
                GpuBandwidthBenchmark.MeasureAll(GpuPasses, GpuRestMs, pass =>
                {
                    seen++;
                    if (pass > bestSeen) bestSeen = pass;
                    Report(progress, RigBenchStage.Graphics, pass, bestSeen, seen, false);
                });

            int physical = 0;
            try { physical = GpuLinkDetector.CountWorkingGamingGpus(); }
            catch {}
            // MeasureAll can return more entries than WMI counts as working gaming adapters.
            // Because the list is sorted fastest first, truncating it keeps the fastest entries,
            // and a WMI count of 0 leaves the list untouched.
            if (physical > 0 && gpus.Count > physical)
            {
                var kept = new List<GpuMeasurement>(physical);
                for (int i = 0; i < physical; i++) kept.Add(gpus[i]);
                gpus = kept;
            }

            bench.GpuCount = gpus.Count;
            if (gpus.Count > 0)
            {
                bench.GpuPrimaryName = gpus[0].Name;
                bench.GpuBandwidthGbs = gpus[0].BandwidthGbs;
            }
            if (gpus.Count > 1)
            {
                bench.GpuSecondName = gpus[1].Name;
                bench.GpuSecondBandwidthGbs = gpus[1].BandwidthGbs;
            }
            bench.GpuMeasured = bench.GpuBandwidthGbs > 0;

            // The number of measured adapters serves as the Direct3D adapter count for link
            // detection. GpuCount then takes the larger of that count and the physical count from
            // WMI or SLI.
            var link = GpuLinkDetector.Detect(gpus.Count);
            bench.GpuLinked = link.Linked;
            bench.GpuLinkKind = link.Kind;
            bench.GpuLinkedCount = link.Linked ? link.LinkedGpuCount : 0;
            if (link.PhysicalGpuCount > bench.GpuCount)
                bench.GpuCount = link.PhysicalGpuCount;

            Report(progress, RigBenchStage.Graphics, bench.GpuBandwidthGbs, bench.GpuBandwidthGbs,
                   GpuPasses, true);
        }
        catch
        {
            bench.GpuMeasured = false;
            Report(progress, RigBenchStage.Graphics, 0, 0, GpuPasses, true);
        }

        ct.ThrowIfCancellationRequested();
        Rest(StageRestMs, ct);

        // Multi-core passes report pass numbers 1..10. The single-core run continues the count at
        // 11..15 but reports zero as value and best, so the processor progress carries only
        // multi-core figures.
        bench.CpuMultiMops = BestOf(CpuMultiPasses,
            () => CpuRamBenchmark.MeasureAllCores(),
            CpuRestMs,
            (v, best, n) => Report(progress, RigBenchStage.Processor, v, best, n, false),
            ct);
        Rest(CpuRestMs, ct);
        bench.CpuSingleMops = BestOf(CpuSinglePasses,
            () => CpuRamBenchmark.MeasureSingleCore(),
            CpuRestMs,
            (v, best, n) => Report(progress, RigBenchStage.Processor, 0, 0, CpuMultiPasses + n, false),
            ct);

        Report(progress, RigBenchStage.Processor, bench.CpuMultiMops, bench.CpuMultiMops,
               CpuMultiPasses + CpuSinglePasses, true);

        ct.ThrowIfCancellationRequested();
        Rest(StageRestMs, ct);

        byte[]? ramSrc;
        byte[]? ramDst;
        // When buffer creation succeeds, the same preallocated arrays are passed to every RAM
        // pass; otherwise the parameterless overload is used.
        if (CpuRamBenchmark.CreateMemoryBuffers(out ramSrc, out ramDst) && ramSrc != null && ramDst != null)
        {
            bench.RamBandwidthGbs = BestOf(RamPasses,
                () => CpuRamBenchmark.MeasureMemoryBandwidthGbs(ramSrc, ramDst),
                RamRestMs,
                (v, best, n) => Report(progress, RigBenchStage.Memory, v, best, n, false),
                ct);
        }
        else
        {
            bench.RamBandwidthGbs = BestOf(RamPasses,
                () => CpuRamBenchmark.MeasureMemoryBandwidthGbs(),
                RamRestMs,
                (v, best, n) => Report(progress, RigBenchStage.Memory, v, best, n, false),
                ct);
        }

        Report(progress, RigBenchStage.Memory, bench.RamBandwidthGbs, bench.RamBandwidthGbs,
               RamPasses, true);

        return bench;
    }

    /// <summary>
    /// Returns the largest value across passes, or 0 if none succeeded. A throwing pass is skipped
    /// but still uses up a pass index. Cancellation ends the loop quietly with the best value so
    /// far. The callback receives the pass value, the running best and a one-based pass number.
    /// </summary>
    private static double BestOf(int passes, Func<double> measure, int restMs,
                                 Action<double, double, int> onPass, CancellationToken ct)
    {
        double best = 0;
        for (int i = 0; i < passes; i++)
        {
            if (ct.IsCancellationRequested) break;
            if (i > 0) Rest(restMs, ct);
            if (ct.IsCancellationRequested) break;

            try
            {
                double v = measure();
                if (v > best) best = v;
                if (onPass != null)
                {
                    try { onPass(v, best, i + 1); }
                    catch {}
                }
            }
            catch
            {}
        }
        return best;
    }

    /// <summary>
    /// Waits on the token's wait handle, so a cancellation cuts the rest short instead of waiting
    /// out the full interval.
    /// </summary>
    private static void Rest(int ms, CancellationToken ct)
    {
        if (ms <= 0) return;
        try { ct.WaitHandle.WaitOne(ms); }
        catch {}
    }

    /// <summary>
    /// Progress reporting is optional, and an exception from the reporter never reaches the
    /// measurement.
    /// </summary>
    private static void Report(IProgress<RigBenchProgress>? progress, RigBenchStage stage,
                               double value, double best, int passesDone, bool stageComplete)
    {
        if (progress == null) return;
        try
        {
            progress.Report(new RigBenchProgress
            {
                Stage = stage,
                Value = value,
                Best = best,
                PassesDone = passesDone,
                StageComplete = stageComplete
            });
        }
        catch {}
    }
}
