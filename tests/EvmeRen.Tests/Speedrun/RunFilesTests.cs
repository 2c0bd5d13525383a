using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Speedrun;
using Xunit;

namespace EvmeRen.Tests.Speedrun;

/// <summary>Setting up a category from a split file or a preset, and exporting it back.</summary>
public class RunFilesTests
{
    [Fact]
    public async Task Split_file_is_read_with_personal_best_and_best_segments()
    {
        var result = await new SpeedrunLssService().ImportAsync(TestData.PathOf("run.lss"));

        Assert.NotNull(result);
        Assert.Equal("Test Platformer", result!.GameName);
        Assert.Equal("Any%", result.CategoryName);
        Assert.Equal(42, result.AttemptCount);
        Assert.Equal(new[] { "World 1", "World 2" }, result.Splits.Select(s => s.Name));
        Assert.Equal(new[] { 0, 1 }, result.Splits.Select(s => s.Order));
        // The "Personal Best" comparison wins over the one listed before it.
        Assert.Equal(65_250, result.Splits[0].PbSplitMs);
        Assert.Equal(61_500, result.Splits[0].BestSegmentMs);
        Assert.Equal(140_000, result.Splits[1].PbSplitMs);
        Assert.Null(result.Splits[1].BestSegmentMs);
    }

    [Fact]
    public async Task Exported_split_file_reads_back_the_same()
    {
        var lss = new SpeedrunLssService();
        var category = new SpeedrunCategory { Id = "c", Name = "100%" };
        var splits = new List<SpeedrunSplit>
        {
            new() { Id = "b", Order = 1, Name = "Second", PbSplitMs = 125_125 },
            new() { Id = "a", Order = 0, Name = "First", PbSplitMs = 60_500, BestSegmentMs = 58_000 },
        };
        var path = Path.Combine(Directory.CreateTempSubdirectory("evmeren-lss").FullName, "out.lss");
        try
        {
            await lss.ExportAsync("Game", category, splits, 7, path);
            var back = await lss.ImportAsync(path);

            Assert.NotNull(back);
            Assert.Equal(("Game", "100%", 7), (back!.GameName, back.CategoryName, back.AttemptCount));
            Assert.Equal(new[] { "First", "Second" }, back.Splits.Select(s => s.Name));
            Assert.Equal(new long?[] { 60_500, 125_125 }, back.Splits.Select(s => s.PbSplitMs));
            Assert.Equal(new long?[] { 58_000, null }, back.Splits.Select(s => s.BestSegmentMs));
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(path)!, recursive: true);
        }
    }

    [Fact]
    public async Task A_file_that_is_not_a_split_file_is_refused()
    {
        var path = Path.GetTempFileName();
        try
        {
            await File.WriteAllTextAsync(path, "<Layout><Name>x</Name></Layout>");
            Assert.Null(await new SpeedrunLssService().ImportAsync(path));
            await File.WriteAllTextAsync(path, "not xml");
            Assert.Null(await new SpeedrunLssService().ImportAsync(path));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Shipped_split_presets_are_read_back()
    {
        var presets = new SplitPresetService().GetPresets();

        Assert.NotEmpty(presets);
        Assert.All(presets, p =>
        {
            Assert.False(string.IsNullOrWhiteSpace(p.Game));
            Assert.NotEmpty(p.Splits);
            Assert.All(p.Splits, s => Assert.False(string.IsNullOrWhiteSpace(s.Name)));
        });
    }
}
