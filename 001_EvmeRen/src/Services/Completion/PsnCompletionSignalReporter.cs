/*
 * Sends a best-effort signal that a PSN game was marked complete by hand.
 * ReportManualCompletionAsync filters the game, BuildObservation builds the trophy-set id, an
 * optional service name and the earned trophy ids from two caches, and a server client sends them
 * if the user is signed in. Trophy ids come from tile cache entries whose ids TrySplitTileId
 * splits into a set id and an integer after the last colon. Any missing field, and any exception
 * up to and including the send, ends the call quietly with nothing sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models;

namespace EvmeRen.Services.Completion
{
    /// <summary>
    /// Fire-and-forget completion signal.
    /// Aborts if the game has no PSN fields.
    /// </summary>
    public static class PsnCompletionSignalReporter
    {
        /// <summary>
        /// Compared case-insensitively with GameData.Platform, so "psn" also passes.
        /// </summary>
        private const string PlatformKey = "PSN";

        public static async Task ReportManualCompletionAsync(GameData? sourceGame, CancellationToken ct = default)
        {
            // The whole body sits in a catch-all, so a caller that never awaits the task never
            // sees an exception. A cancelled ct is swallowed the same way.
            try
            {
                if (sourceGame == null) return;
                if (!string.Equals(sourceGame.Platform, PlatformKey, StringComparison.OrdinalIgnoreCase)) return;
                string appId = sourceGame.AppId ?? string.Empty;
                if (string.IsNullOrWhiteSpace(appId)) return;

                Observation? obs = BuildObservation(appId);
                if (obs == null) return;

                // Uses the registered auth bridge when the service provider has one, else a new
                // instance. A signed-out user ends the call before any client is built.
                var auth = App.Services?.GetService<EvmeRen.Services.Server.ServerAuthBridge>() ?? new EvmeRen.Services.Server.ServerAuthBridge();
                if (!auth.IsSignedIn) return;
                var client = new EvmeRen.Services.Server.PsnCompletionSignalClient(auth);
                await client.SendAsync(obs.NpCommunicationId, obs.NpServiceName, obs.EarnedTrophyIds, ct).ConfigureAwait(false);
            }
            catch
            {
            }
        }

        private static Observation? BuildObservation(string appId)
        {
            try
            {
                // The stored index entry may be null. It is the fallback for the set id and the
                // only source of the service name.
                var stored = Platform.Psn.PsnTrophySetIndex.TryGet(appId);
                var tileEntry = Achievements.AchievementTileCacheStore.TryGet("PSN:" + appId);

                string? npCommId = null;
                var earned = new List<int>();

                if (tileEntry?.Entries != null && tileEntry.Entries.Count > 0)
                {
                    foreach (var e in tileEntry.Entries)
                    {
                        // The first entry whose id parses fixes the set id. Entries from any other
                        // set are dropped by the comparison in the second loop.
                        if (TrySplitTileId(e?.Id, out string npc, out _)) { npCommId = npc; break; }
                    }
                    if (!string.IsNullOrWhiteSpace(npCommId))
                    {
                        foreach (var e in tileEntry.Entries)
                        {
                            if (e == null || !e.IsEarned) continue;
                            if (!TrySplitTileId(e.Id, out string npc, out int tid)) continue;
                            if (!string.Equals(npc, npCommId, StringComparison.OrdinalIgnoreCase)) continue;
                            earned.Add(tid);
                        }
                    }
                }

                // No tile id parsed, so the stored set id is used with an empty earned list.
                if (string.IsNullOrWhiteSpace(npCommId))
                {
                    npCommId = stored?.NpCommunicationId;
                    earned.Clear();
                }

                // Without a set id there is nothing to report.
                if (string.IsNullOrWhiteSpace(npCommId)) return null;

                // The service name is kept only when the stored entry describes the same set as
                // the chosen id; otherwise it is null.
                string? service = stored != null
                                  && string.Equals(stored.NpCommunicationId, npCommId, StringComparison.OrdinalIgnoreCase)
                                  && !string.IsNullOrWhiteSpace(stored.NpServiceName)
                    ? stored.NpServiceName
                    : null;

                // Earned ids are deduplicated and sorted ascending, e.g. [5, 2, 5] becomes [2, 5].
                return new Observation
                {
                    NpCommunicationId = npCommId!,
                    NpServiceName     = service,
                    EarnedTrophyIds   = earned.Distinct().OrderBy(i => i).ToList()
                };
            }
            catch
            {
                // Any cache error yields null, which the caller treats as nothing to send.
                return null;
            }
        }

        private static bool TrySplitTileId(string? tileId, out string npCommunicationId, out int trophyId)
        {
            npCommunicationId = string.Empty;
            trophyId          = 0;
            if (string.IsNullOrWhiteSpace(tileId)) return false;
            // Splitting at the last colon keeps earlier colons in the set part: "A:B:12" gives
            // "A:B" and 12. A colon at the start or the end is rejected.
            int last = tileId.LastIndexOf(':');
            if (last <= 0 || last >= tileId.Length - 1) return false;
            string npc    = tileId.Substring(0, last).Trim();
            string trophy = tileId.Substring(last + 1).Trim();
            if (npc.Length == 0) return false;
            // Invariant-culture integer parse; NumberStyles.Integer also accepts surrounding
            // whitespace and a leading sign.
            if (!int.TryParse(trophy, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int t))
                return false;
            npCommunicationId = npc;
            trophyId          = t;
            return true;
        }

        /// <summary>
        /// Holds exactly the three values passed to SendAsync.
        /// </summary>
        private sealed class Observation
        {
            public string NpCommunicationId { get; init; } = string.Empty;
            public string? NpServiceName { get; init; }
            public IReadOnlyList<int> EarnedTrophyIds { get; init; } = Array.Empty<int>();
        }
    }
}
