using System;
using System.Collections.Generic;
using System.Windows.Media;
using EvmeRen.Helpers;
using EvmeRen.Services;

namespace EvmeRen.ViewModels.Pages;

/// <summary>
/// One row on a Dashboard / Friends leaderboard: rank, identity, badges,
/// optional board-specific extras and optional hardware specs.
/// </summary>
public sealed record LeaderboardRow(
    long   Rank,
    string? UserId,
    string? PublicId,
    string DisplayName,
    string ValueDisplay,
    bool   IsYou,
    long   Value = 0,
    int    Trend = 0,
    string? AvatarPath = null,
    string? CountryCode = null,
    int    Medal = 0,
    bool   IsRegionalChampion = false,
    bool   IsAllTimeNo1 = false,
    string? EquippedTitle = null,
    string? TierRingKey = null,
    int?   SeasonBadgeTier = null,
    long   LeaderboardScore = 0,
    bool   IsPro = false,
    bool   IsFounder = false,
    bool   IsAdmin = false,
    bool   IsModerator = false,
    int    Level = 1,
    int    Prestige = 0,
    string? Gpu = null,
    string? GpuVendor = null,
    double GpuVramGb = 0,
    string? Cpu = null,
    double RamGb = 0,
    string? RamType = null,
    int    RamSpeedMhz = 0,
    LeaderboardExtrasView? Extras = null
)
{
    // ---------------------------------------------------------------------
    // UI bindings exposed on the VM so the row template can read every
    // glue piece (alt-row stripe, value column visibility, brush) off the
    // DataContext directly.
    // ---------------------------------------------------------------------

    /// <summary>True for alternate rows (striped background).</summary>
    public bool IsAltRow { get; set; }

    /// <summary>
    /// Whether the trailing value column is shown for this row. Defaults to true.
    /// </summary>
    public bool ShowValueColumn { get; set; } = true;

    private Brush? _valueBrush;

    /// <summary>
    /// Foreground brush for the trailing value column; falls back to White
    /// when none has been set.
    /// </summary>
    public Brush ValueBrush
    {
        // Reads never return null, so the binding always gets a brush even if no brush was set or
        // null was assigned.
        get => _valueBrush ?? Brushes.White;
        set => _valueBrush = value;
    }

    private const string NoValue = "—";

    // --- Dashboard leaderboard only: three compact stats per row (not shown on Friends) ---

    public bool ShowBoardExtras { get; set; }

    /// <summary>Bold primary in column A — digits, minutes, or short text (never a monetary label).</summary>
    public string ExtraA => Extras?.Kind switch
    {
        "library"     => Num(Extras!.PcGames),
        "completion"  => string.IsNullOrWhiteSpace(Extras!.LastTitle) ? NoValue : Extras!.LastTitle!.Trim(),
        "progression" => Num(Extras!.Xp),
        "wealth"      => Num(Extras!.CrEarned),
        "playtime"    => Mins(Extras!.PlayWeekMinutes),
        "retro"       => Num(Extras!.RetroPoints),
        _             => NoValue,
    };

    /// <summary>Secondary line under column A: game title shows date played (local).</summary>
    public string ExtraASub => Extras?.Kind == "completion" && Extras.LastUtc is { } t
        ? Helpers.DateDisplayHelper.Date(t.ToLocalTime())
        : string.Empty;

    public bool HasExtraASub => ExtraASub.Length > 0;

    /// <summary>Bold primary in column B — digits or minutes.</summary>
    public string ExtraB => Extras?.Kind switch
    {
        "library"     => Num(Extras!.Roms),
        "completion"  => Num(Extras!.HundredPercent),
        "progression" => Num(Prestige),
        "wealth"      => Num(Extras!.CrSpent),
        "playtime"    => Mins(Extras!.PlayMonthMinutes),
        "retro"       => Num(Extras!.RetroHardcore),
        _             => NoValue,
    };

    /// <summary>Bold primary in column C when not showing the playtime sparkline.</summary>
    public string ExtraC => Extras?.Kind switch
    {
        "library"     => Num(Extras!.Installed),
        "completion"  => Hours(Extras!.CompletedMinutes),
        "progression" => Extras!.MemberSinceUtc is { } t2
            ? Helpers.DateDisplayHelper.Date(t2.ToLocalTime())
            : NoValue,
        "wealth"      => Extras!.CrEarned > 0 ? ((Extras.CrSpent * 100L) / Extras.CrEarned).ToString("N0") + "%" : NoValue,
        "playtime"    => string.Empty,
        "retro"       => Num(Extras!.RetroGamesPlayed),
        _             => NoValue,
    };

    /// <summary>Small text under column C (disk usage when known).</summary>
    public string ExtraCSub => Extras?.Kind == "library" && Extras.DiskUsedGb > 0
        ? Storage(Extras.DiskUsedGb)
        : string.Empty;

    public bool HasExtraCSub => ExtraCSub.Length > 0;

    /// <summary>
    /// Only the playtime board has a sparkline. Every other kind yields null, which makes HasTrend
    /// false.
    /// </summary>
    public IReadOnlyList<int>? TrendPoints =>
        Extras?.Kind == "playtime" ? Extras.Trend : null;

    /// <summary>
    /// True when the playtime sparkline has something to draw — at least
    /// two points AND at least one non-zero value.
    /// </summary>
    public bool HasTrend
    {
        get
        {
            var pts = TrendPoints;
            // A single point cannot draw a line, and an all-zero series would draw a flat line, so
            // both return false and column C text shows instead.
            if (pts is null || pts.Count < 2) return false;
            for (var i = 0; i < pts.Count; i++)
                if (pts[i] > 0) return true;
            return false;
        }
    }

    /// <summary>Column C text shows only when there is no playtime trend to draw.</summary>
    public bool HasExtraCText => !HasTrend;

    /// <summary>
    /// Single-line summary of columns A–C joined by a middle dot; empty and
    /// dash values are skipped.
    /// </summary>
    public string BoardExtrasLine
    {
        get
        {
            if (Extras is null) return string.Empty;
            var parts = new List<string>(3);
            void add(string? s)
            {
                // Skipping NoValue keeps dashes out of the joined line. A "0" or "0h" is still
                // kept, so a row with Extras of an unknown kind yields an empty line, while zero
                // stats still show.
                if (!string.IsNullOrWhiteSpace(s) && s != NoValue) parts.Add(s);
            }
            add(ExtraA);
            add(ExtraB);
            add(ExtraC);
            // Returns an empty string rather than joining nothing, so HasBoardExtrasLine can test
            // Length alone.
            return parts.Count == 0 ? string.Empty : string.Join("  ·  ", parts);
        }
    }

    /// <summary>
    /// Requires both the Dashboard flag and at least one real value, because Friends rows may still
    /// carry Extras.
    /// </summary>
    public bool HasBoardExtrasLine => ShowBoardExtras && BoardExtrasLine.Length > 0;

    private static string Num(long v)
    {
        // Negative values show as a dash, while zero stays a literal "0".
        if (v > 0) return v.ToString("N0");
        if (v == 0) return "0";
        return NoValue;
    }

    private static string Mins(long minutes)
    {
        // Zero or negative minutes show as "0h", not a dash, unlike Hours. Under an hour shows
        // minutes, for example 45 -> "45m". Otherwise whole hours are truncated, for example 119
        // -> "1h".
        if (minutes <= 0) return "0h";
        if (minutes < 60) return minutes.ToString("N0") + "m";
        var h = minutes / 60;
        return h.ToString("N0") + "h";
    }

    /// <summary>
    /// Integer division truncates, for example 150 minutes -&gt; "2h". Zero or negative values give
    /// a dash.
    /// </summary>
    private static string Hours(long minutes) =>
        minutes > 0 ? (minutes / 60).ToString("N0") + "h" : NoValue;

    private static string Storage(double gb)
    {
        if (gb <= 0) return string.Empty;
        // From 1024 GB upward, the value is shown in TB with at most one decimal, for example 1536
        // -> "1.5 TB". Below that, whole GB are shown, for example 512.4 -> "512 GB".
        return gb >= 1024 ? (gb / 1024.0).ToString("0.#") + " TB" : gb.ToString("0") + " GB";
    }

    /// <summary>Shared "not reported / unknown" marker for hardware fields.</summary>
    private const string NotReported = NoValue;

    // ---- Hardware specs detail panel (Dashboard "Leaders by Hardware Specs") ----

    /// <summary>True only for the Dashboard "Hardware Specs" board.</summary>
    public bool ShowRigSpecs { get; set; }

    /// <summary>GPU name; dash when unknown.</summary>
    public string RigGpuDisplay => string.IsNullOrWhiteSpace(Gpu) ? NotReported : Gpu!.Trim();
    public bool HasRigGpu => !string.IsNullOrWhiteSpace(Gpu);

    /// <summary>
    /// VRAM is rounded to whole GB. The line stays empty rather than showing a dash, so it can
    /// simply be hidden.
    /// </summary>
    public string RigVramDisplay => GpuVramGb > 0 ? GpuVramGb.ToString("0") + " GB" : string.Empty;
    public bool HasRigVram => GpuVramGb > 0;

    // Strip leading generation codes like "10th Gen" and trailing clock suffixes like
    // "CPU @ 4.20GHz" so leaderboards show "Intel Core i9-10900KS" not the full model string.
    private static readonly System.Text.RegularExpressions.Regex CpuGenerationPrefix =
        new(@"^\s*\d{1,2}(st|nd|rd|th)\s+Gen(eration)?\s+", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// The pattern is anchored at the end, so only a trailing clock is removed. A "@ 3.6GHz" in the
    /// middle of the string is kept.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex CpuClockSuffix =
        new(@"\s*(CPU\s*)?@\s*[\d.]+\s*[GM]Hz\s*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

    private static string CleanCpu(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        // The generation prefix is removed before the clock suffix, and each result is trimmed so
        // leftover spaces do not reach the display. For example, "10th Gen Intel Core i9-10900KS
        // CPU @ 4.20GHz" becomes "Intel Core i9-10900KS".
        var s = CpuGenerationPrefix.Replace(raw.Trim(), "").Trim();
        s = CpuClockSuffix.Replace(s, "").Trim();
        // If stripping removes everything, the trimmed raw string is shown instead, so a CPU name
        // is never blanked out by the cleanup.
        return s.Length == 0 ? raw.Trim() : s;
    }

    public string RigCpuDisplay => string.IsNullOrWhiteSpace(Cpu) ? NotReported : CleanCpu(Cpu!);

    // Memory as a single "16 GB DDR4" value; speed (MHz) goes on the secondary line.
    public string RigMemoryDisplay
    {
        get
        {
            // RamType and speed are ignored when no size is known, so a type never shows on its
            // own.
            if (RamGb <= 0) return NotReported;
            var s = RamGb.ToString("0") + " GB";
            if (!string.IsNullOrWhiteSpace(RamType)) s += " " + RamType!.Trim();
            return s;
        }
    }

    /// <summary>
    /// The "#,0" format adds group separators, for example 3200 -&gt; "3,200 MHz".
    /// </summary>
    public string RigMemorySpeedDisplay =>
        RamSpeedMhz > 0 ? RamSpeedMhz.ToString("#,0") + " MHz" : string.Empty;

    public bool HasRigMemorySpeed => RamSpeedMhz > 0;

    /// <summary>Compact GPU · VRAM · CPU · RAM line for the specs board.</summary>
    public string RigSpecLine
    {
        get
        {
            // The GPU is trimmed but not cleaned. The CPU goes through CleanCpu, so both this line
            // and the tail match RigCpuDisplay.
            var parts = new List<string>(4);
            if (!string.IsNullOrWhiteSpace(Gpu)) parts.Add(Gpu!.Trim());
            if (HasRigVram) parts.Add(RigVramDisplay);
            if (!string.IsNullOrWhiteSpace(Cpu)) parts.Add(CleanCpu(Cpu!));
            if (RamGb > 0) parts.Add(RigMemoryDisplay);
            return parts.Count == 0 ? string.Empty : string.Join("  ·  ", parts);
        }
    }

    /// <summary>Secondary text for the bold GPU line in the column — VRAM, CPU, and RAM combined.</summary>
    public string RigSpecTail
    {
        get
        {
            // This matches RigSpecLine without the GPU, because the GPU is shown separately as the
            // bold line.
            var parts = new List<string>(3);
            if (HasRigVram) parts.Add(RigVramDisplay);
            if (!string.IsNullOrWhiteSpace(Cpu)) parts.Add(CleanCpu(Cpu!));
            if (RamGb > 0) parts.Add(RigMemoryDisplay);
            return parts.Count == 0 ? string.Empty : string.Join("  ·  ", parts);
        }
    }

    /// <summary>
    /// ShowRigSpecs gates the line even when specs exist, so other boards never show it.
    /// </summary>
    public bool HasRigSpecLine => ShowRigSpecs && RigSpecLine.Length > 0;
}
