using EvmeRen.Helpers.Localization;

namespace EvmeRen.Helpers;

/// <summary>"just now", "5m ago", "3h ago", "2d ago", "1mo ago", "1y ago" (months of 30 days, years of 365).</summary>
public static class RelativeTimeHelper
{
    public static string ToRelative(DateTime time)
    {
        // A future time gives a negative span and reads "just now".
        var span = DateTime.UtcNow - time.ToUniversalTime();
        if (span.TotalDays >= 365) return string.Format(LocalizationManager.Tr("{0}y ago"), (int)(span.TotalDays / 365));
        if (span.TotalDays >= 30) return string.Format(LocalizationManager.Tr("{0}mo ago"), (int)(span.TotalDays / 30));
        if (span.TotalDays >= 1) return string.Format(LocalizationManager.Tr("{0}d ago"), (int)span.TotalDays);
        if (span.TotalHours >= 1) return string.Format(LocalizationManager.Tr("{0}h ago"), (int)span.TotalHours);
        if (span.TotalMinutes >= 1) return string.Format(LocalizationManager.Tr("{0}m ago"), (int)span.TotalMinutes);
        return LocalizationManager.Tr("just now");
    }
}
