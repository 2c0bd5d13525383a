/*
 * Formats millisecond counts as speedrun clock strings, dropping the hour and minute fields when
 * they are zero, and maps missing values to the placeholder.
 */
using System;

namespace EvmeRen.Helpers;

/// <summary>
/// Single place for speedrun-facing time strings.
/// The placeholder is shown when no time is known.
/// </summary>
public static class SpeedrunTimeFormat
{
    public const string Placeholder = "—";

    public static string Format(long ms)
    {
        // Negative input shows as zero.
        if (ms < 0) ms = 0;
        var totalSeconds = ms / 1000;
        var millis = ms % 1000;
        var h = totalSeconds / 3600;
        var m = (totalSeconds % 3600) / 60;
        var s = totalSeconds % 60;
        // Example: 3723456 ms gives 3723 s and 456 ms, so h 1, m 2, s 3, which is "1:02:03.456".
        // 65000 ms gives "1:05.000".
        if (h > 0)
            return $"{h}:{m:D2}:{s:D2}.{millis:D3}";
        if (m > 0)
            return $"{m}:{s:D2}.{millis:D3}";
        return $"{s}.{millis:D3}";
    }

    public static string Format(long? ms) => ms.HasValue ? Format(ms.Value) : Placeholder;

    public static string FormatDelta(long? deltaMs)
    {
        if (!deltaMs.HasValue) return Placeholder;
        var d = deltaMs.Value;
        var sign = d < 0 ? "-" : "+";
        // Formats the magnitude with a leading sign; zero gets "+".
        return sign + Format(d < 0 ? -d : d);
    }
}
