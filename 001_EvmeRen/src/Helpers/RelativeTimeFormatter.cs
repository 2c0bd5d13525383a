using System;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// "just now", "5m ago", "3h ago", "2d ago", then a calendar date from a week on. Any DateTime
    /// kind is taken; an unspecified one is read as UTC, as the server's timestamps are. A future
    /// time counts as "just now".
    /// </summary>
    public static class RelativeTimeFormatter
    {
        public static string Format(DateTime when)
        {
            var utc = when.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(when, DateTimeKind.Utc) : when.ToUniversalTime();
            var delta = DateTime.UtcNow - utc;
            if (delta.TotalSeconds < 60) return LocalizationManager.Tr("just now");
            if (delta.TotalMinutes < 60) return string.Format(LocalizationManager.Tr("{0}m ago"), (int)delta.TotalMinutes);
            if (delta.TotalHours < 24) return string.Format(LocalizationManager.Tr("{0}h ago"), (int)delta.TotalHours);
            if (delta.TotalDays < 7) return string.Format(LocalizationManager.Tr("{0}d ago"), (int)delta.TotalDays);
            return DateDisplayHelper.DayMonth(utc.ToLocalTime());
        }
    }
}
