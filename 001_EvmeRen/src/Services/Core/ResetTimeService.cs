using EvmeRen.Helpers.Localization;
using Microsoft.Win32;
using EvmeRen.Services;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
#nullable enable

namespace EvmeRen.Services.Core;

/// <summary>
/// Single clock for every daily / weekly countdown in the app.
///
/// The daily cap resets at UTC midnight, the daily challenges at Pacific
/// midnight and the weekly reset on Monday at Pacific midnight. Reset times
/// provided by the server override the locally calculated ones when available,
/// so every remaining-time calculation lives here instead of in the UI code.
/// </summary>
public sealed class ResetTimeService
{
    public static readonly ResetTimeService Instance = new();
    private static readonly string ResetTimesUrl = "https://reset-service.example/api/reset-times";
    /// <summary>
    /// FindSystemTimeZoneById throws when this Windows zone id is not present, and since this is a
    /// static field that happens while the type is first set up.
    /// </summary>
    private static readonly TimeZoneInfo PacificZone = TimeZoneInfo.FindSystemTimeZoneById("Pacific Standard Time");

    private DispatcherTimer? _timer;
    private DateTime _nextDailyCapReset;
    private DateTime _nextDailyChallengeReset;
    private DateTime _nextWeeklyReset;
    
    /// <summary>Fires on every one-second tick, after the cached texts were refreshed.</summary>
    public event Action? CountdownTick;

    /// <summary>Button-ready text: daily cap reset countdown.</summary>
    public string DailyCapText { get; private set; } = string.Empty;

    /// <summary>Button-ready text: daily challenge reset countdown.</summary>
    public string DailyChallengeText { get; private set; } = string.Empty;

    /// <summary>Button-ready text: weekly reset countdown (Monday 00:00 Pacific).</summary>
    public string WeeklyText { get; private set; } = string.Empty;

    private ResetTimeService()
    {
    }

    public void Initialize()
    {
        // Local times are set first, so the texts have values before the server replies or when it
        // cannot be reached.
        RecalculateResetTimes(); // Local fallback immediately
        UpdateTexts();
        StartTimer();
        
        _ = FetchFromServerAsync();
    }
    private async Task FetchFromServerAsync()
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            // The 10-second token bounds this request apart from the shared client's own timeout.
            string json = await HttpClientService.Client.GetStringAsync(ResetTimesUrl, cts.Token);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // A server time is used only when it parses and is still ahead of now; otherwise the
            // local value stays.
            if (root.TryGetProperty("dailyCapResetUtc", out var capEl) &&
                DateTime.TryParse(capEl.GetString(), null, DateTimeStyles.RoundtripKind, out var capUtc) &&
                capUtc > DateTime.UtcNow)
            {
                _nextDailyCapReset = capUtc;
            }

            if (root.TryGetProperty("dailyChallengeResetUtc", out var dailyEl) &&
                DateTime.TryParse(dailyEl.GetString(), null, DateTimeStyles.RoundtripKind, out var dailyUtc) &&
                dailyUtc > DateTime.UtcNow)
            {
                _nextDailyChallengeReset = dailyUtc;
            }

            if (root.TryGetProperty("weeklyChallengeResetUtc", out var weeklyEl) &&
                DateTime.TryParse(weeklyEl.GetString(), null, DateTimeStyles.RoundtripKind, out var weeklyUtc) &&
                weeklyUtc > DateTime.UtcNow)
            {
                _nextWeeklyReset = weeklyUtc;
            }

            // Update texts once with server data
            UpdateTexts();
        }
        catch
        {
            // Silent fallback to the already-calculated UTC times.
        }
    }
    
    private void StartTimer()
    {
        // Repeated Initialize calls reuse the existing timer instead of stacking a second tick
        // handler.
        if (_timer != null) return;
        _timer = new DispatcherTimer(DispatcherPriority.Normal,
            Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher)
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _timer.Tick += OnTick;
        _timer.Start();
    }

    private void OnTick(object? sender, EventArgs e)
    {
        try
        {
            // Targets are rolled forward before formatting so a passed reset never shows as zero
            // for longer than one tick.
            RollForwardIfExpired();
            UpdateTexts();
            CountdownTick?.Invoke();
        }
        catch
        {
            // Cosmetic timer must never take the process down.
        }
    }

    private void RecalculateResetTimes()
    {
        DateTime utcNow = DateTime.UtcNow;
        // UTC midnight: at 23:30 UTC on the 5th this gives 00:00 UTC on the 6th.
        _nextDailyCapReset = utcNow.Date.AddDays(1);
        _nextDailyChallengeReset = GetNextPacificMidnightUtc(utcNow);
        _nextWeeklyReset = GetNextMondayPacificMidnightUtc(utcNow);
    }

    // If a target drifted behind real time — e.g. a resume across a reset boundary — roll to the next one.
    private void RollForwardIfExpired()
    {
        DateTime utcNow = DateTime.UtcNow;

        if (_nextDailyCapReset <= utcNow)
            _nextDailyCapReset = utcNow.Date.AddDays(1);

        if (_nextDailyChallengeReset <= utcNow)
            _nextDailyChallengeReset = GetNextPacificMidnightUtc(utcNow);

        if (_nextWeeklyReset <= utcNow)
            _nextWeeklyReset = GetNextMondayPacificMidnightUtc(utcNow);
    }

    private static DateTime GetNextPacificMidnightUtc(DateTime nowUtc)
    {
        DateTime pacificNow = TimeZoneInfo.ConvertTimeFromUtc(nowUtc, PacificZone);
        // AddDays(1) on the Pacific date, then converted back, so daylight-saving shifts between
        // 07:00 and 08:00 UTC are handled by the zone.
        DateTime nextPacificMidnight = pacificNow.Date.AddDays(1);
        return TimeZoneInfo.ConvertTimeToUtc(nextPacificMidnight, PacificZone);
    }
    
    private static DateTime GetNextMondayPacificMidnightUtc(DateTime nowUtc)
    {
        DateTime pacificNow = TimeZoneInfo.ConvertTimeFromUtc(nowUtc, PacificZone);
        int daysUntilMonday = ((int)DayOfWeek.Monday - (int)pacificNow.DayOfWeek + 7) % 7;
        // On a Monday the next reset is a week away, since this Monday's midnight has already
        // passed.
        if (daysUntilMonday == 0) daysUntilMonday = 7;
        DateTime nextPacificMonday = pacificNow.Date.AddDays(daysUntilMonday);
        return TimeZoneInfo.ConvertTimeToUtc(nextPacificMonday, PacificZone);
    }
    
    /// <summary>UTC instant of this week's Monday midnight Pacific.</summary>
    public DateTime CurrentWeekStartUtc =>
        GetCurrentMondayPacificMidnightUtc(DateTime.UtcNow);

    /// <summary>Current Pacific week start: last Monday 00:00 Pacific.</summary>
    private static DateTime GetCurrentMondayPacificMidnightUtc(DateTime nowUtc)
    {
        DateTime pacificNow = TimeZoneInfo.ConvertTimeFromUtc(nowUtc, PacificZone);
        // Monday gives 0 and Sunday gives 6, so the result is always on or before now.
        int daysSinceMonday = ((int)pacificNow.DayOfWeek - (int)DayOfWeek.Monday + 7) % 7;
        return TimeZoneInfo.ConvertTimeToUtc(pacificNow.Date.AddDays(-daysSinceMonday), PacificZone);
    }
    
    public DateTime NextWeeklyResetUtc =>
        _nextWeeklyReset > DateTime.UtcNow ? _nextWeeklyReset : GetNextMondayPacificMidnightUtc(DateTime.UtcNow);
    
    /// <summary>Compact "5 days left" / "3h left" text for the CTA button.</summary>
    public string WeeklyShortText => FormatShort(SafeSpan(NextWeeklyResetUtc, DateTime.UtcNow));

    private void UpdateTexts()
    {
        DateTime now = DateTime.UtcNow;

        DailyCapText = Format(SafeSpan(_nextDailyCapReset, now));
        DailyChallengeText = Format(SafeSpan(_nextDailyChallengeReset, now));
        WeeklyText = Format(SafeSpan(_nextWeeklyReset, now));
    }

    // Clamp to zero if the target instant is already in the past.
    private static TimeSpan SafeSpan(DateTime next, DateTime now)
    {
        TimeSpan ts = next - now;
        return ts < TimeSpan.Zero ? TimeSpan.Zero : ts;
    }

    internal static string Format(TimeSpan ts)
    {
        if (ts <= TimeSpan.Zero) ts = TimeSpan.Zero;

        string dUnit = LocalizationManager.Instance["ResetUnit_D"];
        string hUnit = LocalizationManager.Instance["ResetUnit_H"];
        string mUnit = LocalizationManager.Instance["ResetUnit_M"];
        string sUnit = LocalizationManager.Instance["ResetUnit_S"];

        string rawTime;
        // Days appear only when at least one is left; under an hour the text starts at minutes,
        // e.g. 0h 5m 9s shows as "5m 9s".
        if (ts.Days > 0)
            rawTime = $"{ts.Days}{dUnit} {ts.Hours}{hUnit} {ts.Minutes}{mUnit} {ts.Seconds}{sUnit}";
        else if (ts.Hours > 0)
            rawTime = $"{ts.Hours}{hUnit} {ts.Minutes}{mUnit} {ts.Seconds}{sUnit}";
        else
            rawTime = $"{ts.Minutes}{mUnit} {ts.Seconds}{sUnit}";
        return string.Format(LocalizationManager.Instance["ChallengesTab_ResetsIn"], rawTime);
    }
    
    /// <summary>
    /// Compact single-line label for the CTA button: days, hours or minutes left.
    /// </summary>
    internal static string FormatShort(TimeSpan ts)
    {
        if (ts <= TimeSpan.Zero)
            ts = TimeSpan.Zero;

        var culture = CultureInfo.CurrentCulture;

        if (ts.Days >= 2)
            return string.Format(culture, Tr("{0} days left"), ts.Days);
        // Exactly one day has its own string, so translations can word the singular differently.
        if (ts.Days == 1)
            return Tr("1 day left");
        if (ts.Hours >= 1)
            return string.Format(culture, Tr("{0}h left"), ts.Hours);
        // Anything under an hour shows at least 1 minute, so the button never reads "0m left" just
        // before the reset.
        return string.Format(culture, Tr("{0}m left"), Math.Max(1, ts.Minutes));
    }
    private static string Tr(string english)
    {
        string tr = LocalizationManager.Tr(english);
        // A missing or empty translation falls back to the English text, keeping the format
        // placeholder in place.
        return string.IsNullOrEmpty(tr) ? english : tr;
    }
}
