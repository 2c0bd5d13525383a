using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using EvmeRen.Controls;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Playtime;
using EvmeRen.Services.Core;
using EvmeRen.Services.Data;
using EvmeRen.Services.Economy;

namespace EvmeRen.Services.Career;

/// <summary>
/// Back-to-App recap cards.
///
/// What you earned in another game is summed up when you come back here:
/// "45m in GAME, +63 CR +45 GS, session-best beaten".
///
/// Mechanics
/// ---------
/// * SessionStarted captures a baseline (CR, GS, best session length).
/// * SessionEnded turns the deltas into a pending recap row; sessions
///   under 120s are skipped.
/// * On main-window activation the pending rows are surfaced: a weekly
///   digest once per ISO week, then a daily digest when more than one
///   session is pending, otherwise the single session recap.
///
/// Disabling: set <see cref="Enabled"/> false; no UI is added.
/// </summary>
public sealed class BackToAppRecapService
{
    /// <summary>
    /// The recap toast is parked: always OFF. Pending rows are dropped
    /// instead of shown. Kept as a property so the call sites stay untouched.
    /// </summary>
    private static bool Enabled => false;

    private const string MarkerFileName = "RCAP4.sysdat";

    private readonly GameSessionCoordinator _coordinator;
    private readonly GamePlaytimeService _playtime;
    private readonly GameEarningsService _earnings;
    private readonly SecureFileService _secureFile;

    private bool _initialized;

    // Per session-id baseline captured at SessionStarted: GS earned at start
    // of the session, CR at start of the session and the best session length
    // before it, so end deltas are correct.
    private readonly Dictionary<string, (long StartCumGs, long StartCr, long BestBeforeSeconds)>
        _startSnapshots = new(StringComparer.Ordinal);

    private readonly List<BackToAppRecap> _pending = new();
    private readonly object _lock = new();

    /// <summary>ISO week of the last weekly digest shown; empty until one
    /// has been shown.</summary>
    private string _lastWeeklyDigestWeek = string.Empty;

    public BackToAppRecapService(
        GameSessionCoordinator coordinator,
        GamePlaytimeService playtime,
        GameEarningsService earnings,
        SecureFileService secureFile)
    {
        _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
        _playtime = playtime ?? throw new ArgumentNullException(nameof(playtime));
        _earnings = earnings ?? throw new ArgumentNullException(nameof(earnings));
        _secureFile = secureFile ?? throw new ArgumentNullException(nameof(secureFile));
    }

    /// <summary>Call once from AppInitializationService.</summary>
    public void Initialize()
    {
        // Guards against subscribing the handlers twice.
        if (_initialized) return;
        _initialized = true;

        _coordinator.SessionStarted += OnSessionStarted;
        _coordinator.SessionEnded += OnSessionEnded;
        App.MainWindowActivated += OnMainWindowActivated;

        _ = LoadMarkerAsync();
    }

    public void Dispose()
    {
        // Resetting the flag lets a later Initialize() subscribe again.
        _initialized = false;
        try
        {
            _coordinator.SessionStarted -= OnSessionStarted;
            _coordinator.SessionEnded -= OnSessionEnded;
            App.MainWindowActivated -= OnMainWindowActivated;
        }
        catch { }
    }

    // ───────────────── capture / accumulate ─────────────────

    private void OnSessionStarted(GamePlaySession session)
    {
        if (session == null || string.IsNullOrEmpty(session.Id)) return;
        (long cr, long cumGs, _) = _earnings.GetEarnings(session.GameId);
        var prior = _playtime.GetRecord(session.GameId);
        long bestBefore = prior?.BestSessionSeconds ?? 0L;
        lock (_lock)
        {
            _startSnapshots[session.Id] = (cumGs, cr, bestBefore);
        }
    }

    private void OnSessionEnded(GamePlaySession session)
    {
        if (session == null || string.IsNullOrEmpty(session.GameId)) return;

        (long StartCumGs, long StartCr, long BestBeforeSeconds) snap;
        bool had;
        lock (_lock)
        {
            // Each start snapshot is consumed once, so the dictionary does not keep ended
            // sessions.
            had = _startSnapshots.TryGetValue(session.Id, out snap);
            if (had) _startSnapshots.Remove(session.Id);
        }
        // Without a start snapshot the baselines are zero. The deltas then equal the game's whole
        // cumulative earnings, and BeatBest stays false.
        if (!had) snap = (0L, 0L, 0L);   // no start snapshot (mis-ordered boot)

        // Skip pings/blip sessions: anything under 120s of elapsed is noise.
        if (session.TotalSeconds < 120 && session.ActiveSeconds < 120)
            return;

        (long cr, long cumGs, _) = _earnings.GetEarnings(session.GameId);
        // Clamped at zero so a balance that dropped during the session never shows as a negative
        // gain.
        long crDelta = Math.Max(0L, cr - snap.StartCr);
        long gsDelta = Math.Max(0L, cumGs - snap.StartCumGs);
        // A prior best of 0 never counts as beaten, so a game's first recorded session is never
        // flagged. With a best of 1800s, an active time of 1900s sets it.
        bool beatBest = snap.BestBeforeSeconds > 0
                     && session.ActiveSeconds > snap.BestBeforeSeconds
                     && session.ActiveSeconds >= 120;

        var row = new BackToAppRecap
        {
            GameId = session.GameId,
            GameName = ResolveName(session.GameId),
            // Elapsed time is the user-visible length ("session time") -
            // ActiveSeconds is the focused-watch slice (<= Total) and hides
            // background/idle time that still counts as "the session".
            SessionTotalSeconds = session.TotalSeconds,
            SessionActiveSeconds = session.ActiveSeconds,
            GsEarned = gsDelta,
            CrEarned = crDelta,
            BeatBest = beatBest,
            IsDigest = false,
            DigestKind = string.Empty,
            GeneratedUtc = DateTime.UtcNow,
        };

        lock (_lock)
        {
            _pending.Add(row);
        }
    }

    // ───────────────── reopen: surface ─────────────────

    private void OnMainWindowActivated()
    {
        List<BackToAppRecap> rows;
        lock (_lock)
        {
            // Rows are copied and cleared under the lock, so rows added meanwhile wait for the
            // next activation. Clearing happens before the Enabled check, so rows are discarded
            // while the feature is off.
            if (_pending.Count == 0) return;
            rows = new List<BackToAppRecap>(_pending);
            _pending.Clear();
        }

        // ── Disabled: no toast at all. Accumulated rows are
        // dropped (no pile-up while the feature is parked).
        if (!Enabled) return;

        // Weekly digest first when due, then the daily digest (or the
        // single session recap).
        string thisWeek = IsoWeekKey(DateTime.Now);
        // The stamp is empty until one is loaded or shown, so the first activation counts as due.
        // LoadMarkerAsync is not awaited, so an activation before it completes also sees the empty
        // stamp.
        bool weeklyDue = !string.Equals(thisWeek, _lastWeeklyDigestWeek, StringComparison.Ordinal);

        if (weeklyDue)
        {
            var weekWindow = AggregateSince(StartOfIsoWeek(DateTime.Now));
            int wCount = weekWindow.Sessions;
            long wSeconds = weekWindow.Seconds;
            // A week with under 60s of active play leaves the stamp unchanged, so the weekly
            // digest is tried again on the next activation.
            bool weekHasData = wCount > 0 && wSeconds >= 60;   // 1m floor — skip empty silence
            if (weekHasData)
            {
                _lastWeeklyDigestWeek = thisWeek;
                // The in-memory stamp is set first and the save is not awaited. A failed save is
                // swallowed, and after a restart the week counts as due again.
                _ = SaveMarkerAsync();
                ShowRecap(new BackToAppRecap
                {
                    IsDigest = true,
                    DigestKind = "weekly",
                    DigestSessionCount = wCount,
                    DigestTotalSeconds = wSeconds,
                    GeneratedUtc = DateTime.UtcNow,
                });
            }
        }

        // With more than one pending row, playtime history since local midnight is summed instead
        // of the rows themselves. The pending rows are the fallback only when that history holds
        // no session.
        if (rows.Count > 1)
        {
            var dayWindow = AggregateSince(DateTime.Now.Date);
            int dCount = dayWindow.Sessions;
            long dSeconds = dayWindow.Seconds;
            if (dCount <= 0)
            {
                dCount = rows.Count;
                dSeconds = SumActive(rows);
            }
            ShowRecap(new BackToAppRecap
            {
                IsDigest = true,
                DigestKind = "daily",
                DigestSessionCount = dCount,
                DigestTotalSeconds = dSeconds,
                GeneratedUtc = DateTime.UtcNow,
            });
        }
        else
        {
            // At least one row exists, since an empty list returned earlier.
            ShowRecap(rows[0]);
        }
    }

    private static void ShowRecap(BackToAppRecap r)
    {
        string glyph;
        string title;
        string desc;
        string header;
        string thumb;

        if (!r.IsDigest)
        {
            glyph = "👋";
            title = LocalizationManager.Tr("While you were away");
            // Total seconds is shown, and active seconds is used only when the total is 0.
            string len = FormatLen(r.SessionTotalSeconds > 0 ? r.SessionTotalSeconds : r.SessionActiveSeconds);
            desc = len + " in " + r.GameName;
            var frag = new List<string>(2);
            if (r.CrEarned > 0) frag.Add($"+{r.CrEarned} CR");
            if (r.GsEarned > 0) frag.Add($"+{r.GsEarned} GS");
            if (frag.Count > 0) desc += ", " + string.Join(" ", frag);
            if (r.BeatBest) desc += LocalizationManager.Tr(", session-best beaten!");
            header = LocalizationManager.Tr("SESSION RECAP");
            thumb = SessionDisplayResolver.ResolveThumbnail(r.GameId);
        }
        else
        {
            string len = FormatLen(r.DigestTotalSeconds);
            // The singular is used only for exactly one session.
            string sess = r.DigestSessionCount == 1 ? LocalizationManager.Tr("session") : LocalizationManager.Tr("sessions");
            if (string.Equals(r.DigestKind, "weekly", StringComparison.Ordinal))
            {
                glyph = "📅";
                title = LocalizationManager.Tr("This week");
                desc = $"{r.DigestSessionCount} {sess}, {len} played";
                header = LocalizationManager.Tr("WEEKLY RECAP");
            }
            else
            {
                glyph = "🗓️";
                title = LocalizationManager.Tr("Today");
                desc = $"{r.DigestSessionCount} {sess}, {len} played";
                header = LocalizationManager.Tr("DAILY RECAP");
            }
            thumb = string.Empty; // digest cards carry none by design
        }

        ShowToast(glyph, title, desc, header, thumb);
    }

    /// <summary>
    /// ONE recap card. Tag "Recaps" keeps every recap in its own group.
    /// </summary>
    private static void ShowToast(string _, string title, string description,
        string header, string thumbnailPath = "")
    {
        try
        {
            // A failure to show the toast is swallowed so it never escapes an activation handler.
            AchievementToast.ShowRecapToast(title, description, header, thumbnailPath,
                null, "Recaps");
        }
        catch { }
    }

    private (int Sessions, long Seconds) AggregateSince(DateTime sinceLocal)
    {
        int count = 0;
        long seconds = 0;
        try
        {
            foreach (var s in _playtime.GetAllSessions())
            {
                if (s == null) continue;
                // A time of Local or Unspecified Kind is reinterpreted as UTC before conversion,
                // so stored start times are always read as UTC.
                DateTime startedLocal = s.StartedUtc.Kind == DateTimeKind.Utc
                    ? s.StartedUtc.ToLocalTime()
                    : DateTime.SpecifyKind(s.StartedUtc, DateTimeKind.Utc).ToLocalTime();
                // A session starting exactly at the window start is counted.
                if (startedLocal < sinceLocal) continue;
                count++;
                seconds += s.ActiveSeconds;
            }
        }
        catch { }
        // A failure part-way through enumeration returns the counts gathered up to that point.
        return (count, seconds);
    }

    private static long SumActive(List<BackToAppRecap> list)
    {
        long s = 0;
        foreach (var r in list) s += r.SessionActiveSeconds;
        return s;
    }

    private static string FormatLen(long seconds)
    {
        if (seconds < 0) seconds = 0;
        // For example, 3725s gives "1h2m". Anything under 60s shows as "0m".
        long h = seconds / 3600;
        long m = (seconds % 3600) / 60;
        return h > 0 ? $"{h}h{m}m" : $"{m}m";
    }

    private static string IsoWeekKey(DateTime local)
    {
        // The ISO year can differ from the calendar year around New Year. A late-December day in
        // week 1 is keyed with the next year.
        int y = ISOWeek.GetYear(local);
        int w = ISOWeek.GetWeekOfYear(local);
        return $"{y}-W{w:D2}";
    }

    /// <summary>Monday 00:00 (local) belonging to <paramref name="local"/>'s
    /// ISO week, same week logic as <see cref="IsoWeekKey"/> so a week
    /// rollover here lines up with the digest stamp.</summary>
    private static DateTime StartOfIsoWeek(DateTime local)
    {
        // DayOfWeek: Sun=0 Mon=1..Sat=6 → days since Monday: Mon 0 ... Sun 6.
        int sinceMonday = ((int)local.DayOfWeek + 6) % 7;
        // Sunday steps back 6 days to Monday, and Monday steps back 0.
        return local.Date.AddDays(-sinceMonday);
    }

    // ───────────────── marker (weekly-digest stamp) ─────────────────

    public sealed class RecapMarker
    {
        public string LastWeeklyDigestWeek { get; set; } = string.Empty;
    }

    private static string MarkerPath()
        => Path.Combine(SettingsService.GetDataFolderPath(), MarkerFileName);

    private async Task LoadMarkerAsync()
    {
        try
        {
            var m = await _secureFile.ReadSecure<RecapMarker>(MarkerPath());
            // An empty stamp in the file never overwrites an in-memory stamp that is already set.
            if (m != null && !string.IsNullOrEmpty(m.LastWeeklyDigestWeek))
                _lastWeeklyDigestWeek = m.LastWeeklyDigestWeek;
        }
        catch { }
    }

    private async Task SaveMarkerAsync()
    {
        try
        {
            await _secureFile.WriteSecure(MarkerPath(),
                new RecapMarker { LastWeeklyDigestWeek = _lastWeeklyDigestWeek });
        }
        catch { }
    }

    private static string ResolveName(string gameId)
        => SessionDisplayResolver.ResolveName(gameId);
}
