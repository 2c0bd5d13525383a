using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models.Rig;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Rig;

/// <summary>
/// Per-pass progress of a full benchmark run, so the panel can show the current and best figure
/// while a stage is still running.
/// </summary>
public sealed class RigBenchProgress
{
    public RigBenchStage Stage { get; init; }
    public double Value { get; init; }
    public double Best { get; init; }
    public int PassesDone { get; init; }
    public bool StageComplete { get; init; }
}

/// <summary>
/// Measures GPU, RAM and CPU figures once per hardware fingerprint and caches them in memory and on disk.
/// </summary>
public static class RigBenchmarkService
{
    private const string CacheFileName = "VW7QK.sysdat";
    // The current measured figures live in memory too; the disk file is only a cold-start cache.
    private static RigBenchmark? _memory;

    // Each workload runs this many passes; the best pass is kept.
    private const int MeasuredPasses = 3;

    private static readonly SemaphoreSlimGate Gate = new();

    private static string CachePath => Path.Combine(SettingsService.GetDataFolderPath(), CacheFileName);

    /// <summary>
    /// Fast path reads the memory cache without taking the gate; a hit needs both a usable result
    /// and a matching fingerprint, so a hardware change always forces a new measurement.
    /// </summary>
    public static async Task<RigBenchmark> GetOrMeasureAsync(string fingerprint)
    {
        // Returns the cached benchmark for this fingerprint, measuring and caching when none is usable.
        // Never throws: on failure an unmeasured benchmark stamped with the fingerprint is returned.
        try
        {
            RigBenchmark? cached = _memory;
            if (cached is { IsUsable: true } && cached.HardwareFingerprint == fingerprint) { return cached; }

            await Gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Re-check inside the gate — a concurrent caller may have just measured this exact fingerprint.
                cached = _memory;
                if (cached is { IsUsable: true } && cached.HardwareFingerprint == fingerprint) { return cached; }

                // The disk copy is only accepted for the same fingerprint; a cache written on
                // other hardware is ignored and overwritten by the next save.
                RigBenchmark? fromDisk = await LoadAsync().ConfigureAwait(false);
                if (fromDisk != null && fromDisk.IsUsable && fromDisk.HardwareFingerprint == fingerprint)
                {
                    _memory = fromDisk;
                    return fromDisk;
                }

                // Measuring is CPU-bound and runs on the thread pool while the gate is held, so
                // concurrent callers wait for this one run instead of measuring again.
                RigBenchmark measured = await Task.Run(() => Measure(fingerprint)).ConfigureAwait(false);

                _memory = measured;
                await SaveAsync(measured).ConfigureAwait(false);
                return measured;
            }
            finally
            {
                Gate.Release();
            }
        }
        catch
        {
            // This fallback leaves every figure at its default, so callers get a result that is
            // stamped with the fingerprint but not measured.
            return new RigBenchmark { Version = 4, HardwareFingerprint = fingerprint };
        }
    }

    /// <summary>The cached figures only, from memory or disk. Never throws.</summary>
    public static async Task<RigBenchmark?> PeekCachedAsync()
    {
        try
        {
            RigBenchmark? cached = _memory;
            // Without a usable memory copy, the disk copy is returned as read, whatever
            // fingerprint it carries.
            if (cached is { IsUsable: true }) return cached;
            return await LoadAsync().ConfigureAwait(false);
        }
        catch { return null; }
    }

    /// <summary>Publish a measured benchmark as the current figures (memory + disk), best-effort.</summary>
    public static async Task StoreMeasuredAsync(RigBenchmark measured)
    {
        if (measured == null) return;
        try
        {
            _memory = measured;
            await SaveAsync(measured).ConfigureAwait(false);
        }
        catch { }
    }

    private static RigBenchmark Measure(string fingerprint)
    {
        RigBenchmark measured = new()
        {
            Version = 4,
            HardwareFingerprint = fingerprint,
            MeasuredUtc = DateTime.UtcNow
        };
        try
        {
            IReadOnlyList<GpuMeasurement> measuredGpus = GpuBandwidthBenchmark.MeasureAll();
            // The readable gaming GPU count bounds the measured set.
            int readableGamingGpus = 0;
            try { readableGamingGpus = GpuLinkDetector.CountWorkingGamingGpus(); } catch { }
            // A count of zero means the detector failed or found nothing, and then the measured
            // list is kept whole. Example: 3 measured and 2 readable keeps the first two.
            if (readableGamingGpus > 0 && measuredGpus.Count > readableGamingGpus)
            {
                var bounded = new List<GpuMeasurement>(readableGamingGpus);
                for (int i = 0; i < readableGamingGpus; i++) bounded.Add(measuredGpus[i]);
                measuredGpus = bounded;
            }
            measured.GpuCount = measuredGpus.Count;
            if (measuredGpus.Count > 0)
            {
                measured.GpuPrimaryName = measuredGpus[0].Name;
                measured.GpuBandwidthGbs = measuredGpus[0].BandwidthGbs;
            }
            if (measuredGpus.Count > 1)
            {
                measured.GpuSecondName = measuredGpus[1].Name;
                measured.GpuSecondBandwidthGbs = measuredGpus[1].BandwidthGbs;
            }
            measured.GpuMeasured = measured.GpuBandwidthGbs > 0;
            // SLI/CrossFire link detection; a linked setup may report more physical GPUs than were measured.
            GpuLinkDetector.GpuLinkResult link = GpuLinkDetector.Detect(measuredGpus.Count);
            measured.GpuLinked = link.Linked;
            measured.GpuLinkKind = link.Kind;
            measured.GpuLinkedCount = link.Linked ? link.LinkedGpuCount : 0;
            // GpuCount can end up above the number of measured entries, because linked cards are
            // counted by the physical count.
            if (link.PhysicalGpuCount > measured.GpuCount) measured.GpuCount = link.PhysicalGpuCount;
        }
        catch
        {
            measured.GpuMeasured = false;
        }

        measured.RamBandwidthGbs = BestOf(() => CpuRamBenchmark.MeasureMemoryBandwidthGbs());
        measured.CpuSingleMops = BestOf(() => CpuRamBenchmark.MeasureSingleCore());
        measured.CpuMultiMops = BestOf(() => CpuRamBenchmark.MeasureAllCores());
        return measured;
    }

    /// <summary>
    /// Failed passes count as zero, so if all three passes throw the result is 0 rather than an
    /// exception.
    /// </summary>
    private static double BestOf(Func<double> measure)
    {
        double best = 0;
        for (int i = 0; i < MeasuredPasses; i++)
        {
            try
            {
                double value = measure();
                if (value > best) best = value;
            }
            catch { }
        }
        return best;
    }

    private static async Task<RigBenchmark?> LoadAsync()
    {
        try
        {
            string path = CachePath;
            if (!File.Exists(path)) return null;
            var svc = new SecureFileService();
            return await svc.ReadSecure<RigBenchmark>(path).ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }

    private static async Task SaveAsync(RigBenchmark value)
    {
        try
        {
            var svc = new SecureFileService();
            await svc.WriteSecure(CachePath, value).ConfigureAwait(false);
        }
        catch { }
    }

    /// <summary>
    /// Release swallows its exception so a release in the finally block cannot replace the result
    /// or the original exception.
    /// </summary>
    private sealed class SemaphoreSlimGate
    {
        private readonly SemaphoreSlim _sem = new(1, 1);

        public Task WaitAsync() => _sem.WaitAsync();

        public void Release()
        {
            try { _sem.Release(); }
            catch { }
        }
    }
}
