using System.Collections.Concurrent;
using EvmeRen.Models;

namespace EvmeRen.Services.Platform.Psn
{
    // Stages PSN's per-title playDuration (already parsed to minutes by
    // PsnLibraryClient) by title id, so library rows can pick it up later.
    // Only titles the listing actually returned with a positive duration
    // are recorded. The map is process-wide.
    public static class PsnPlaytimeBackfill
    {
        // titleId → PSN playDuration in minutes (only >0 readings recorded).
        private static readonly ConcurrentDictionary<string, double> _minutesByTitleId =
            new ConcurrentDictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        // Called from the library JSON parse. Last wins; only a positive
        // duration is meaningful.
        public static void Record(string npTitleId, double minutes)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(npTitleId)) return;
                if (minutes <= 0) return;
                // Keys are trimmed here and looked up with a trimmed AppId, and the comparison
                // ignores case, so "ABC " and "abc" share one entry.
                _minutesByTitleId[npTitleId.Trim()] = minutes;
            }
            catch { }
        }

        // Applies the recorded PSN duration to PSN-platform rows, only when it
        // is larger than the row's current value. Returns how many entries
        // were updated.
        public static int Apply(IEnumerable<GameData> games)
        {
            if (games == null) return 0;
            // An empty map skips the walk entirely, as happens before any listing has parsed a
            // positive duration.
            if (_minutesByTitleId.IsEmpty) return 0;
            int staged = 0;
            foreach (var entry in games)
            {
                try
                {
                    if (entry == null) continue;
                    if (!string.Equals(entry.Platform, "PSN", StringComparison.OrdinalIgnoreCase)) continue;
                    var titleId = (entry.AppId ?? string.Empty).Trim();
                    if (titleId.Length == 0) continue;
                    if (!_minutesByTitleId.TryGetValue(titleId, out var minutes)) continue;
                    if (minutes <= 0) continue;
                    // Equal or smaller PSN minutes leave the row alone, so repeated Apply calls
                    // are idempotent and can only raise a value.
                    if (minutes <= entry.PlaytimeMinutes) continue; // never clobber a larger claim
                    entry.PlaytimeMinutes = minutes;
                    staged++;
                }
                catch { /* never let a backfill step break DB staging */ }
            }
            return staged;
        }
    }
}
