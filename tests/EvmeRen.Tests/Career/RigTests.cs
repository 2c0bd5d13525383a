using EvmeRen.Helpers.Rig;
using EvmeRen.Models.Rig;
using EvmeRen.Services.Rig;
using EvmeRen.Services.Server;
using Xunit;

namespace EvmeRen.Tests.Career;

public class RigTests
{
    private static RigSpecs Specs() => new()
    {
        CpuName = "Ryzen 7 7800X3D", CpuCores = 8, CpuThreads = 16, CpuBaseClockGhz = 4.2,
        GpuName = "GeForce RTX 4080", GpuVramGb = 16, GpuCount = 1, RamGb = 32, RamSpeedMhz = 6000,
    };

    private static RigBenchmark Bench(double gpu = 700, double multi = 9000) => new()
    {
        Version = RigBenchmark.CurrentVersion, GpuMeasured = true, GpuBandwidthGbs = gpu,
        CpuMultiMops = multi, CpuSingleMops = 900, RamBandwidthGbs = 60,
    };

    [Fact]
    public void A_benchmark_raises_the_rig_score_and_leaves_the_specs_as_they_were()
    {
        var specs = Specs();
        long hardwareOnly = specs.RigScore;
        Assert.True(hardwareOnly > 0);

        long measured = RigBenchmarkScorer.Score(specs, Bench());
        Assert.True(measured > hardwareOnly);
        Assert.True(RigBenchmarkScorer.Score(specs, Bench(gpu: 900)) > measured);
        Assert.Equal(hardwareOnly, RigBenchmarkScorer.Score(specs, null!));

        // The scorer borrows the specs' fields and puts every one back.
        Assert.False(specs.BenchMeasured);
        Assert.Equal(0, specs.GpuBandwidthGbs);
        Assert.Equal(0, specs.CpuMultiMops);
        Assert.Equal(hardwareOnly, specs.RigScore);
    }

    [Fact]
    public void A_run_without_a_gpu_result_or_multi_core_result_does_not_count_as_measured()
    {
        var specs = Specs();
        long hardwareOnly = specs.RigScore;
        Assert.Equal(hardwareOnly, RigBenchmarkScorer.Score(specs, Bench().Also(b => b.GpuMeasured = false)));
        Assert.Equal(hardwareOnly, RigBenchmarkScorer.Score(specs, Bench(multi: 0)));

        var linked = Bench().Also(b => { b.GpuLinked = true; b.GpuLinkedCount = 2; });
        Assert.True(RigBenchmarkScorer.Score(specs, linked) > RigBenchmarkScorer.Score(specs, Bench()));
    }

    [Fact]
    public void The_fingerprint_follows_the_hardware_not_the_spelling()
    {
        var a = Specs();
        var b = Specs();
        b.CpuName = "  RYZEN 7 7800X3D ";
        b.Drives.Add(new RigDrive { Model = "990 PRO", TotalGb = 2000 });
        Assert.Equal(RigSpecsGatherer.BuildFingerprint(a), RigSpecsGatherer.BuildFingerprint(b));
        Assert.Equal(16, RigSpecsGatherer.BuildFingerprint(a).Length);

        b.GpuName = "GeForce RTX 4090";
        Assert.NotEqual(RigSpecsGatherer.BuildFingerprint(a), RigSpecsGatherer.BuildFingerprint(b));
        Assert.Equal("", RigSpecsGatherer.BuildFingerprint(null!));
    }

    [Fact]
    public void Hardware_names_are_cleaned_and_matched_to_the_first_listed_brand()
    {
        Assert.Equal("Intel Core i7-9700K", RigSpecsGatherer.CleanName("Intel(R) Core(TM)  i7-9700K CPU @ 3.60GHz"));
        Assert.Equal("", RigSpecsGatherer.CleanName(null));

        Assert.Equal("rog", RigBrandCatalog.Match("ASUS ROG STRIX B650-A")!.File);
        Assert.Equal("amd", RigBrandCatalog.Match("AMD Ryzen 9 on an ASUS board")!.File);
        Assert.Equal("seagate", RigBrandCatalog.Match("ST2000DM008-2FR102")!.File);
        Assert.Equal("valve", RigBrandCatalog.Match("Steam Controller")!.File);
        Assert.Null(RigBrandCatalog.Match("Steamworks gadget"));
        Assert.Null(RigBrandCatalog.Match("   "));
    }
}

internal static class RigBenchmarkTestExtensions
{
    public static RigBenchmark Also(this RigBenchmark b, Action<RigBenchmark> change)
    {
        change(b);
        return b;
    }
}
