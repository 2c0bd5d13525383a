/*
 * Summarizes local playtime sessions as a compact activity-heatmap string and parses such strings
 * back. Build gets sessions from GamePlaytimeService and sums minutes per local calendar day over
 * a window that starts on a Sunday. Bucket maps each day to a level from 0 to 4, and the output is
 * "yyyyMMdd:" followed by one digit per day. TryRead checks that format and returns the start date
 * and levels. Both sides cap the body at MaxDays characters, and Build returns an empty string on
 * any failure or when no minutes fall in the window.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using EvmeRen.Models.Playtime;
using EvmeRen.Services.Career;

namespace EvmeRen.Helpers.Profile;

public static class ProfileActivityDigest
{
    private const int MaxDays = 400;

    /// <summary>
    /// Converts months to weeks at 4.34 weeks per month plus one, with a floor of 8. For example, 3
    /// months gives round(13.02)+1 = 14 weeks, while 1 month gives 5, which is raised to 8.
    /// </summary>
    public static int WeeksFor(int months)
    {
        var w = (int)Math.Round(months * 4.34) + 1;
        return w < 8 ? 8 : w;
    }

    /// <summary>
    /// Zero or negative maps to 0, up to 30 minutes to 1, up to 90 to 2, up to 180 to 3, and
    /// anything above to 4.
    /// </summary>
    public static int Bucket(int minutes)
    {
        if (minutes <= 0) return 0;
        if (minutes <= 30) return 1;
        if (minutes <= 90) return 2;
        if (minutes <= 180) return 3;
        return 4;
    }

    public static string Build(int months)
    {
        try
        {
            var gp = App.Services?.GetService<GamePlaytimeService>();
            if (gp == null) return string.Empty;
            var sessions = gp.GetAllSessions();
            if (sessions == null || sessions.Count == 0) return string.Empty;

            var weeks = WeeksFor(months);
            var todayDate = DateTime.Now.Date;

            // The window covers weeks*7 days ending today, then is pulled back to the preceding
            // Sunday (DayOfWeek is 0 on Sunday). For 8 weeks, that is 55 days back plus up to 6
            // more, giving 56 to 62 days.
            var start = todayDate.AddDays(-(weeks * 7 - 1));
            start = start.AddDays(-(int)start.DayOfWeek);   
            var days = (int)(todayDate - start).TotalDays + 1;
            // Large month values give an empty digest rather than a longer one. For example, 14
            // months gives 62 weeks, which is at least 434 days and above the 400-day cap.
            if (days <= 0 || days > MaxDays) return string.Empty;

            var totals = new int[days];
            bool any = false;

            foreach (var session in sessions)
            {
                if (session == null) continue;

                // A session without a start time is placed by its end time, and one with neither
                // is skipped.
                var when = session.StartedUtc != default ? session.StartedUtc : session.EndedUtc;
                if (when == default) continue;

                DateTime local;
                try { local = when.ToLocalTime().Date; }
                catch { continue; }

                var index = (int)(local - start).TotalDays;
                if (index < 0 || index >= days) continue;

                // Minutes are truncated, so a session shorter than one minute adds nothing.
                var minutes = (int)Math.Max(0, session.TotalSeconds / 60.0);
                if (minutes <= 0) continue;

                totals[index] += minutes;
                any = true;
            }

            if (!any) return string.Empty;

            var sb = new StringBuilder(days + 12);
            sb.Append(start.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            sb.Append(':');
            for (var i = 0; i < days; i++) sb.Append((char)('0' + Bucket(totals[i])));
            return sb.ToString();
        }
        catch
        {
            return string.Empty;
        }
    }

    public static bool TryRead(string digest, out DateTime start, out int[] levels)
    {
        start = default;
        levels = Array.Empty<int>();
        if (string.IsNullOrWhiteSpace(digest)) return false;

        var sep = digest.IndexOf(':');
        // The colon must sit at index 8, right after the eight date digits, with at least one
        // level character after it.
        if (sep != 8 || sep >= digest.Length - 1) return false;

        if (!DateTime.TryParseExact(digest.Substring(0, 8), "yyyyMMdd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out start)) return false;

        var body = digest.Substring(sep + 1);
        if (body.Length == 0 || body.Length > MaxDays) return false;

        var lv = new int[body.Length];
        for (var i = 0; i < body.Length; i++)
        {
            char ch = body[i];
            if (ch < '0' || ch > '4') return false; 
            lv[i] = ch - '0';
        }
        levels = lv;
        return true;
    }
}
