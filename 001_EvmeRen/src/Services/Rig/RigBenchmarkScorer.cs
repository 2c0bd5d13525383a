/*
 * Scores a benchmark against a set of specs by writing the benchmark figures into the specs
 * temporarily, reading RigScore, and restoring every overwritten field in a finally block, so the
 * caller's specs are unchanged even when scoring throws. Null specs score 0, and a null benchmark
 * is scored with BenchMeasured cleared.
 */
using EvmeRen.Models.Rig;

namespace EvmeRen.Services.Rig;

public static class RigBenchmarkScorer
{
    public static long Score(RigSpecs specs, RigBenchmark bench)
    {
        if (specs == null) return 0;

        double savedGpu = specs.GpuBandwidthGbs;
        double savedSingle = specs.CpuSingleMops;
        double savedMulti = specs.CpuMultiMops;
        double savedRam = specs.RamBandwidthGbs;
        bool savedMeasured = specs.BenchMeasured;
        bool savedLinked = specs.GpuLinked;
        int savedLinkedCount = specs.GpuLinkedCount;

        try
        {
            if (bench == null)
            {
                specs.BenchMeasured = false;
            }
            else
            {
                specs.GpuBandwidthGbs = bench.GpuBandwidthGbs;
                specs.CpuSingleMops = bench.CpuSingleMops;
                specs.CpuMultiMops = bench.CpuMultiMops;
                specs.RamBandwidthGbs = bench.RamBandwidthGbs;
                specs.GpuLinked = bench.GpuLinked;
                specs.GpuLinkedCount = bench.GpuLinkedCount;
                // The result counts as measured only when the GPU stage succeeded and multi-core
                // throughput is positive.
                specs.BenchMeasured = bench.GpuMeasured && bench.CpuMultiMops > 0;
            }

            return specs.RigScore;
        }
        catch
        {
            return 0;
        }
        finally
        {
            specs.GpuBandwidthGbs = savedGpu;
            specs.CpuSingleMops = savedSingle;
            specs.CpuMultiMops = savedMulti;
            specs.RamBandwidthGbs = savedRam;
            specs.BenchMeasured = savedMeasured;
            specs.GpuLinked = savedLinked;
            specs.GpuLinkedCount = savedLinkedCount;
        }
    }
}
