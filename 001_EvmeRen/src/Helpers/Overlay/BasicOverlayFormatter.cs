/*
 * Turns one overlay metric, picked by a string key, into display text from a BasicMetricsSnapshot.
 * FormatValue switches on the key and passes clock speeds, temperatures and session times to
 * private helpers. A null snapshot, a null metric or an unknown key all yield the placeholder.
 * Every number is formatted with one culture that is fixed when the type initializes.
 */
using System.Globalization;
using EvmeRen.Models.Overlay;

namespace EvmeRen.Helpers.Overlay;

public static class BasicOverlayFormatter
{
    private const string NoValue = "--";
    /// <summary>
    /// Read once when the type initializes, so a later change to the current culture does not
    /// affect the output.
    /// </summary>
    private static readonly CultureInfo Ci = CultureInfo.CurrentCulture;

    /// <summary>
    /// Keys match case-sensitively, so "FPS" yields the placeholder. Math.Round rounds half to even
    /// here, so 42.5% shows as 42%. tempUnit is read only for gputemp.
    /// </summary>
    public static string FormatValue(string key, BasicMetricsSnapshot? s, string tempUnit)
        => s is null ? NoValue : key switch
        {
            "fps" => s.Fps is double fps ? Math.Round(fps).ToString("0", Ci) : NoValue,
            "frametime" => s.FrameTimeMs is double ft ? ft.ToString("0.0", Ci) + " ms" : NoValue,
            "cpu" => s.CpuLoadPercent is double cpu ? Math.Round(cpu).ToString("0", Ci) + "%" : NoValue,
            "cpuclock" => s.CpuClockMhz is double mhz ? FormatClock(mhz) : NoValue,
            "ram" => s.RamUsedGb is double ram ? ram.ToString("0.0", Ci) + " GB" : NoValue,
            "rampct" => s.RamPercent is double rp ? Math.Round(rp).ToString("0", Ci) + "%" : NoValue,
            "gpu" => s.GpuLoadPercent is double gpu ? Math.Round(gpu).ToString("0", Ci) + "%" : NoValue,
            "gputemp" => s.GpuTempC is double t ? FormatTemp(t, tempUnit) : NoValue,
            "gpuclock" => s.GpuClockMhz is double gmhz ? FormatClock(gmhz) : NoValue,
            "vram" => s.VramUsedGb is double vram ? vram.ToString("0.0", Ci) + " GB" : NoValue,
            "gpufan" => s.GpuFanPercent is double fan ? Math.Round(fan).ToString("0", Ci) + "%" : NoValue,
            "gpupower" => s.GpuPowerW is double pw ? Math.Round(pw).ToString("0", Ci) + " W" : NoValue,
            "netdown" => s.NetDownMbps is double dn ? dn.ToString("0.0", Ci) + " Mbps" : NoValue,
            "netup" => s.NetUpMbps is double up ? up.ToString("0.0", Ci) + " Mbps" : NoValue,
            "disk" => s.DiskPercent is double dk ? Math.Round(dk).ToString("0", Ci) + "%" : NoValue,
            "battery" => s.BatteryPercent is double bat ? Math.Round(bat).ToString("0", Ci) + "%" : NoValue,
            "clock" => s.Clock is DateTime dt ? dt.ToString("t", Ci) : NoValue,
            "session" => s.SessionTime is TimeSpan ts ? FormatSession(ts) : NoValue,
            "cr" => s.SessionCr is long cr ? cr.ToString("N0", Ci) : NoValue,
            _ => NoValue,
        };

    /// <summary>
    /// The unit test runs before rounding: 3600 gives 3.6 GHz, but 999.6 gives 1000 MHz.
    /// </summary>
    private static string FormatClock(double mhz)
        => mhz >= 1000
            ? (mhz / 1000.0).ToString("0.0", Ci) + " GHz"
            : Math.Round(mhz).ToString("0", Ci) + " MHz";

    private static string FormatTemp(double celsius, string tempUnit)
    {
        // "f" also selects Fahrenheit. Any other unit, including null or empty, gives Celsius.
        if (string.Equals(tempUnit, "F", StringComparison.OrdinalIgnoreCase))
        {
            // For example, 65 °C gives 65 × 9 / 5 + 32 = 149 °F.
            double f = celsius * 9.0 / 5.0 + 32.0;
            return Math.Round(f).ToString("0", Ci) + "°F";
        }
        return Math.Round(celsius).ToString("0", Ci) + "°C";
    }

    /// <summary>
    /// Hours come from the truncated TotalHours, so whole days fold into the hours: 1 day 2 h 3 min
    /// 4 s shows as 26:03:04, while 5 min 7 s shows as 5:07.
    /// </summary>
    private static string FormatSession(TimeSpan ts)
        => ts.TotalHours >= 1
            ? ((int)ts.TotalHours).ToString("0", Ci) + ":" + ts.Minutes.ToString("00", Ci) + ":" + ts.Seconds.ToString("00", Ci)
            : ts.Minutes.ToString("0", Ci) + ":" + ts.Seconds.ToString("00", Ci);
}
