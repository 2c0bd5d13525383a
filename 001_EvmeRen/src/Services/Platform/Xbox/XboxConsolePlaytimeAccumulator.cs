using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using EvmeRen.Models;
using EvmeRen.Models.Psn;

namespace EvmeRen.Services.Platform.Xbox
{
    /// <summary>
    /// App-wide per-game accumulator that feeds completed Xbox console sessions into
    /// <see cref="GameData.PlaytimeMinutes"/> exactly once per session, so playtime-based
    /// views include console gameplay time even when the row has no local tracking.
    /// </summary>
    /// <remarks>
    /// Every COMPLETED session is keyed by title id (or fallback name) in a pending table —
    /// never just the latest one, so switching games back and forth cannot drop time — and
    /// APPLIED by <see cref="Apply"/>, which walks the supplied Xbox game rows and folds in
    /// every matching pending entry. A session whose row does not exist yet waits in the
    /// table until a library that carries the row is applied.
    /// </remarks>
    public static class XboxConsolePlaytimeAccumulator
    {
        /// <summary>
        /// A mutable holder; Minutes is changed inside AddOrUpdate's update delegate, which
        /// ConcurrentDictionary may run more than once under contention.
        /// </summary>
        private sealed class PendingPlay
        {
            public string TitleId = string.Empty;
            public string TitleName = string.Empty;
            public long Minutes;
        }

        // Keyed case-insensitively by title id (or upper-cased name when unbound) so back-to-back
        // sessions of the same game accumulate into one entry and different games each keep their own.
        private static readonly ConcurrentDictionary<string, PendingPlay> _pending =
            new(StringComparer.OrdinalIgnoreCase);

        // Fires once per recorded completed session (after the pending entry is safely
        // upserted) so a live shell can re-apply immediately. Invoked on the recording
        // thread; the subscriber marshals to its own UI thread.
        public static event Action Recorded;

        // True while at least one recorded session is still waiting to be applied to a library.
        public static bool HasPending => !_pending.IsEmpty;

        // Playtime is recorded onto its own pending entry rather than a GameData row, so a
        // session is never lost when the library holds a different instance of the same row.
        // Sessions under one minute are ignored.
        public static void Record(PsnConsoleSession? session)
        {
            try
            {
                if (session is null) return;
                // Integer division truncates: 119 seconds adds 1 minute and 59 seconds adds
                // nothing.
                long minutes = session.TotalSeconds / 60;
                if (minutes <= 0) return;
                string titleId = (session.NpTitleId ?? string.Empty).Trim();
                string titleName = (session.TitleName ?? string.Empty).Trim();
                // A session with neither id nor name has no key to match a row by, so it is
                // dropped.
                if (titleId.Length == 0 && titleName.Length == 0) return;

                // The "name:" prefix keeps name keys from colliding with title ids. For example,
                // "Halo" becomes "name:HALO".
                string key = titleId.Length > 0 ? titleId : "name:" + titleName.ToUpperInvariant();
                _pending.AddOrUpdate(
                    key,
                    _ => new PendingPlay { TitleId = titleId, TitleName = titleName, Minutes = minutes },
                    (_, existing) =>
                    {
                        existing.Minutes += minutes;
                        // The first non-empty name wins; a later session never overwrites it.
                        if (existing.TitleName.Length == 0) existing.TitleName = titleName;
                        return existing;
                    });
                // Subscriber exceptions are swallowed so a bad handler cannot stop later sessions
                // from being recorded.
                try { Recorded?.Invoke(); } catch { /* never crash the tracker thread */ }
            }
            catch
            {
            }
        }

        // Folds pending sessions into the Xbox rows of the supplied library: each pending
        // entry applies once, by title id first then fallback name. A matched entry leaves the
        // table; unmatched sessions survive for the next library that does carry the row.
        public static int Apply(IEnumerable<GameData>? games)
        {
            // Returns the number of pending entries applied, not the number of minutes.
            if (games is null || _pending.IsEmpty) return 0;
            int appliedCount = 0;
            try
            {
                var byAppId = new Dictionary<string, GameData>(StringComparer.OrdinalIgnoreCase);
                var byName = new Dictionary<string, GameData>(StringComparer.OrdinalIgnoreCase);
                foreach (var g in games)
                {
                    if (g is null || !string.Equals(g.Platform, "Xbox", StringComparison.OrdinalIgnoreCase)) continue;
                    string appId = (g.AppId ?? string.Empty).Trim();
                    // When duplicates exist, the first Xbox row with a given id or name receives
                    // the time.
                    if (appId.Length > 0 && !byAppId.ContainsKey(appId)) byAppId[appId] = g;
                    string name = (g.Name ?? string.Empty).Trim();
                    if (name.Length > 0 && !byName.ContainsKey(name)) byName[name] = g;
                }

                // Enumerating a ConcurrentDictionary while removing from it is allowed. A session
                // recorded during the walk may or may not be seen and, if missed, waits for the
                // next Apply.
                foreach (var kv in _pending)
                {
                    var p = kv.Value;
                    GameData? row = null;
                    // The id lookup runs first. When the id matches no row, the name is tried, so
                    // a renamed id can still land by name.
                    if (p.TitleId.Length > 0) byAppId.TryGetValue(p.TitleId, out row);
                    if (row is null && p.TitleName.Length > 0) byName.TryGetValue(p.TitleName, out row);
                    if (row is null) continue;
                    row.PlaytimeMinutes += p.Minutes;
                    appliedCount++;
                    // Removal happens after the minutes are added. If the process stops between
                    // the two steps, the same minutes would be added again on the next Apply.
                    _pending.TryRemove(kv.Key, out _);
                }
            }
            catch
            {
                // Best-effort: the sessions that did not apply stay pending.
            }
            return appliedCount;
        }
    }
}
