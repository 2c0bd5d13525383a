using System;

namespace EvmeRen.ViewModels.Pages;

// Immutable, plain-data records for the statistics page.

/// <summary>One point on a playtime line: a day and its value.</summary>
public sealed record TimeSeriesPoint(DateTime Day, double Value);

/// <summary>One day in the economy chart: coins earned that day, coins spent that day, and
/// the wallet balance after that day's transactions.</summary>
public sealed record EconomyDayPoint(DateTime Day, long In, long Out, long BalanceAfter)
{
    public long Earned => In;
    public long Spent => Out;
    public long Balance => BalanceAfter;
    /// <summary>The day as the chart's axis shows it, e.g. "Mar 4".</summary>
    public string Label => Day.ToString("MMM d", System.Globalization.CultureInfo.CurrentCulture);
}

/// <summary>One slice of the economy chart's donut: a display label, the total coins tagged to it,
/// and its share of the overall total (0..1).</summary>
public sealed record ReasonSlice(string Label, long Amount, double Fraction);

/// <summary>One day's cell in the play heatmap: the amount of play that day and its relative
/// intensity (0..1).</summary>
public sealed record HeatCell(DateTime Day, int Count, double Intensity);

/// <summary>One cell of the hour x day-of-week playtime table. <see cref="DayOfWeek"/> uses
/// .NET's own numbering (0=Sunday..6=Saturday); <see cref="Hour"/> is 0..23.</summary>
public sealed record DowHourCell(int DayOfWeek, int Hour, int Count);

/// <summary>One gauge tile's data: a computed <see cref="Value"/> against its full-scale
/// <see cref="Max"/>.</summary>
public sealed record GaugeStat(string Label, double Value, double Max);

/// <summary>One bar of the "most played games" list: a game name and its play value.</summary>
public sealed record TopGameBar(string Name, double Value);
