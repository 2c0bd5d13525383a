using System.Diagnostics;
using System.Threading.Tasks;

namespace EvmeRen.Services.Rig;

/// <summary>
/// The processor and memory stages of the rig benchmark. The CPU stages run a fixed integer mix
/// (multiply, xor, shift, add) for a set time and report millions of those operations per second,
/// on one thread or on every logical processor at once; the memory stage copies a buffer far
/// larger than any cache back and forth and reports the bytes read plus written per second, in
/// GB/s. A failure gives 0.
/// </summary>
public static class CpuRamBenchmark
{
    /// <summary>How long one CPU pass runs.</summary>
    private const int CpuMillis = 400;

    /// <summary>Each memory buffer is 64 MB, well past the last-level cache of current CPUs.</summary>
    private const int BufferBytes = 64 * 1024 * 1024;

    /// <summary>Integer operations in one inner round of <see cref="Spin"/>.</summary>
    private const int OpsPerRound = 4 * 1024;

    public static double MeasureSingleCore()
    {
        try { return Spin(CpuMillis) / (CpuMillis / 1000.0) / 1e6; }
        catch { return 0; }
    }

    public static double MeasureAllCores()
    {
        try
        {
            int threads = Math.Max(1, Environment.ProcessorCount);
            var counts = new long[threads];
            var sw = Stopwatch.StartNew();
            Parallel.For(0, threads, new ParallelOptions { MaxDegreeOfParallelism = threads }, i => counts[i] = Spin(CpuMillis));
            double seconds = sw.Elapsed.TotalSeconds;
            return seconds <= 0 ? 0 : counts.Sum() / seconds / 1e6;
        }
        catch { return 0; }
    }

    /// <summary>Runs the integer mix for <paramref name="millis"/> and returns the operations done.</summary>
    private static long Spin(int millis)
    {
        ulong x = 0x9E3779B97F4A7C15UL;
        long ops = 0;
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < millis)
        {
            for (int i = 0; i < OpsPerRound / 4; i++)
            {
                x *= 0xBF58476D1CE4E5B9UL;
                x ^= x >> 31;
                x += (ulong)i;
                x ^= x << 7;
            }
            ops += OpsPerRound;
        }
        // Keeps the loop's result alive so the JIT can't drop it.
        if (x == 42) ops++;
        return ops;
    }

    /// <summary>Allocates the two memory-stage buffers once, so passes reuse them; false when memory is short.</summary>
    public static bool CreateMemoryBuffers(out byte[]? src, out byte[]? dst)
    {
        try
        {
            src = GC.AllocateUninitializedArray<byte>(BufferBytes);
            dst = GC.AllocateUninitializedArray<byte>(BufferBytes);
            // Touch every page so the first pass doesn't time page faults.
            src.AsSpan().Fill(1);
            dst.AsSpan().Clear();
            return true;
        }
        catch
        {
            src = null;
            dst = null;
            return false;
        }
    }

    public static double MeasureMemoryBandwidthGbs()
    {
        return CreateMemoryBuffers(out var src, out var dst) && src != null && dst != null
            ? MeasureMemoryBandwidthGbs(src, dst)
            : 0;
    }

    /// <summary>Copies src into dst and back for a set time; every copy reads and writes its length.</summary>
    public static double MeasureMemoryBandwidthGbs(byte[] src, byte[] dst)
    {
        try
        {
            if (src == null || dst == null || src.Length == 0 || dst.Length < src.Length) return 0;
            long bytes = 0;
            var sw = Stopwatch.StartNew();
            bool forward = true;
            while (sw.ElapsedMilliseconds < CpuMillis)
            {
                if (forward) src.AsSpan().CopyTo(dst);
                else dst.AsSpan(0, src.Length).CopyTo(src);
                forward = !forward;
                bytes += 2L * src.Length;
            }
            double seconds = sw.Elapsed.TotalSeconds;
            return seconds <= 0 ? 0 : bytes / seconds / 1e9;
        }
        catch { return 0; }
    }
}
