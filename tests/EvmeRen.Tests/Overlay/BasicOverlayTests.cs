using EvmeRen.Helpers.Overlay;
using EvmeRen.Models.Overlay;
using Xunit;

namespace EvmeRen.Tests.Overlay;

/// <summary>The Basic overlay's rows: each catalog metric formatted from a metrics snapshot.</summary>
public class BasicOverlayTests
{
    private static BasicMetricsSnapshot Full() => new()
    {
        Fps = 59.6, FrameTimeMs = 16.8, CpuLoadPercent = 41.2, CpuClockMhz = 999.6, RamUsedGb = 11.4, RamPercent = 35.6,
        GpuLoadPercent = 62, GpuTempC = 65, GpuClockMhz = 1830, VramUsedGb = 6, GpuFanPercent = 44, GpuPowerW = 138,
        NetDownMbps = 4.5, NetUpMbps = 0.9, DiskPercent = 7, BatteryPercent = 84, Clock = new DateTime(2024, 1, 1, 20, 15, 0),
        SessionTime = new TimeSpan(26, 5, 9), SessionCr = 640,
    };

    [Fact]
    public void Every_catalog_metric_has_a_row_value()
    {
        var snapshot = Full();
        Assert.All(BasicOverlayCatalog.All, def => Assert.NotEqual("--", BasicOverlayFormatter.FormatValue(def.Key, snapshot, "C")));
    }

    [Theory]
    [InlineData(BasicOverlayCatalog.Fps, "C", "60")]
    [InlineData(BasicOverlayCatalog.GpuTemp, "C", "65°C")]
    [InlineData(BasicOverlayCatalog.GpuTemp, "f", "149°F")]
    [InlineData(BasicOverlayCatalog.GpuTemp, null, "65°C")]
    [InlineData(BasicOverlayCatalog.CpuClock, "C", "1000 MHz")]
    [InlineData(BasicOverlayCatalog.Session, "C", "26:05:09")]
    [InlineData("no_such_metric", "C", "--")]
    public void Rows_format_their_reading(string key, string? unit, string expected)
    {
        Assert.Equal(expected, BasicOverlayFormatter.FormatValue(key, Full(), unit!));
    }

    [Fact]
    public void A_missing_reading_or_snapshot_shows_dashes()
    {
        Assert.Equal("--", BasicOverlayFormatter.FormatValue(BasicOverlayCatalog.Fps, new BasicMetricsSnapshot(), "C"));
        Assert.Equal("--", BasicOverlayFormatter.FormatValue(BasicOverlayCatalog.Fps, null, "C"));
    }
}
