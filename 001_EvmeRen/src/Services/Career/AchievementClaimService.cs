/*
 * Claims an achievement reward on the server and returns what was credited. ClaimAsync first
 * records the cached Cr/Xp/Gs balances and sends a claim. On not_unlocked it tries an unlock, and
 * if that reports condition_not_met it flushes activity, resyncs the proof doc and unlocks again,
 * with an optimistic claim as the last resort. A result of already_claimed counts as success with
 * zero deltas. Both success paths mark the key claimed in the local AchievementEngine. Failures
 * become user-facing text through MapError, and every step appends a line to a debug file through
 * Log.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Career
{
    public sealed class AchievementClaimService
    {
        private readonly ServerEconomyClient _server;
        /// <summary>
        /// Read only for the pre-claim balance snapshot, the level fallback and the progression
        /// version written to the log.
        /// </summary>
        private readonly L6DB2Cache _cache;
        private readonly LibraryProofClient _proof;
        private readonly ServerActivityClient _activity;

        public AchievementClaimService(ServerEconomyClient server, L6DB2Cache cache, LibraryProofClient proof, ServerActivityClient activity)
        {
            _server = server;
            _cache = cache;
            _proof = proof;
            _activity = activity;
        }

        /// <summary>
        /// Builds one pipe-separated line with a millisecond local timestamp and appends extra only
        /// when it is non-empty. Every exception is swallowed so that logging cannot change the
        /// outcome of a claim.
        /// </summary>
        private static void Log(string achievementKey, string step, string ok, string error, string extra = "")
        {
            try
            {
                var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] ClaimAsync | Key={achievementKey} | Step={step} | " +
                           $"Ok={ok} | Error={error}" + (string.IsNullOrEmpty(extra) ? "" : " | " + extra);
                DebugLog.WriteToDebugFiles("AchievementClaim_Debug.txt", line + Environment.NewLine);
            }
            catch { }
        }

        public async Task<AchievementClaimResult> ClaimAsync(string achievementKey, CancellationToken ct = default)
        {
            // A null, empty or whitespace key fails without any server call, and a null key is
            // reported as an empty string.
            if (string.IsNullOrWhiteSpace(achievementKey))
                return Fail(achievementKey ?? string.Empty, "Nothing to claim.");

            // With no cached snapshot these default to 0, so the logged balance moves then equal
            // the full new balances.
            long beforeCr = _cache.Current?.Cr ?? 0;
            long beforeXp = _cache.Current?.Xp ?? 0;
            long beforeGs = _cache.Current?.Gs ?? 0;

            // Every claim attempt below, including the optimistic ones, reuses this key. For
            // example, key "first_win" gives "ach:first_win".
            string idemp = "ach:" + achievementKey;
            var result = await _server.ClaimAchievementAsync(achievementKey, idemp, ct);
            Log(achievementKey, "InitialClaim", result.Ok.ToString(), result.Error ?? "null", $"Queued={result.Queued}");

            // Not unlocked on the server yet: retry the unlock, then claim. If the
            // condition is reported as not met, flush pending activity, resync the
            // proof doc and retry the unlock once more; failing that, fall through
            // to the optimistic claim.
            if (!result.Ok && result.Error == "not_unlocked")
            {
                var unlock = await _server.UnlockAchievementAsync(achievementKey, ct);
                Log(achievementKey, "UnlockRetry", unlock.Ok.ToString(), unlock.Error ?? "null", $"Queued={unlock.Queued}");
                if (unlock.Ok)
                {
                    result = await _server.ClaimAchievementAsync(achievementKey, idemp, ct);
                    Log(achievementKey, "ClaimAfterUnlock", result.Ok.ToString(), result.Error ?? "null", $"Queued={result.Queued}");
                }
                else if (unlock.Error == "condition_not_met")
                {
                    // Recorded activity must reach the server before the proof
                    // resync, so the resynced snapshot includes it.
                    try { await _activity.FlushPendingEventsAsync(ct); } catch { }
                    try { await _proof.ResyncLibraryAsync(ct, force: true); } catch { }
                    var unlock2 = await _server.UnlockAchievementAsync(achievementKey, ct);
                    Log(achievementKey, "UnlockAfterProofResync", unlock2.Ok.ToString(), unlock2.Error ?? "null");
                    if (unlock2.Ok)
                    {
                        result = await _server.ClaimAchievementAsync(achievementKey, idemp, ct);
                        Log(achievementKey, "ClaimAfterProofResync", result.Ok.ToString(), result.Error ?? "null");
                    }
                    else
                    {
                        result = await _server.ClaimAchievementOptimisticAsync(achievementKey, idemp, ct);
                        Log(achievementKey, "ClaimOptimistic", result.Ok.ToString(), result.Error ?? "null");
                    }
                }
                else
                {
                    // Any unlock error other than condition_not_met ends the claim here with that
                    // error mapped, and the optimistic claim is skipped.
                    Log(achievementKey, "FAIL_unlock_other_error", "False", unlock.Error ?? "null", $"Returning mapped error");
                    return Fail(achievementKey, MapError(unlock.Error));
                }
            }

            // This is reached from the first claim or from any retry above. The result keeps the
            // pre-claim balances as its new balances with zero deltas, and the level falls back to
            // 1 when nothing is cached.
            if (!result.Ok && result.Error == "already_claimed")
            {
                Log(achievementKey, "AlreadyClaimed", "True", "already_claimed", "Treating as success");
                await MarkClaimedLocallyAsync(achievementKey);
                return new AchievementClaimResult(true, achievementKey, null, 0L, 0L, 0L,
                    beforeCr, beforeXp, beforeGs, _cache.Current?.Level ?? 1);
            }

            // This catches paths that still end in one of these codes, such as a claim after a
            // successful unlock that returns not_unlocked. It also runs the optimistic claim a
            // second time if the earlier optimistic attempt returned one of these codes.
            if (!result.Ok && (result.Error == "condition_not_met" || result.Error == "not_unlocked"))
            {
                result = await _server.ClaimAchievementOptimisticAsync(achievementKey, idemp, ct);
                Log(achievementKey, "ClaimOptimisticFinalCatch", result.Ok.ToString(), result.Error ?? "null");
            }

            if (!result.Ok)
            {
                // The log records both the raw code and the mapped message.
                Log(achievementKey, "FAIL_final", "False", result.Error ?? "null", $"MapError={MapError(result.Error)}");        return Fail(achievementKey, MapError(result.Error));
            }

            // The deltas come from the server's awarded fields, not from a balance difference.
            long deltaCr = result.AwardedCr;
            long deltaXp = result.AwardedXp;
            long deltaGs = result.AwardedGs;

            // These values only feed the log. STALE_CACHE is True when any move differs from its
            // award. For example, cached Cr 100, NewCr 160 and AwardedCr 50 give a move of 60,
            // which is not 50.
            long gsBalanceMove = result.NewGs - beforeGs;
            long crBalanceMove = result.NewCr - beforeCr;
            long xpBalanceMove = result.NewXp - beforeXp;

            Log(
                achievementKey,
                "SUCCESS",
                "True",
                "null",
                $"DeltaCr={deltaCr} DeltaXp={deltaXp} DeltaGs={deltaGs} | " +
                $"balanceMove[cr={crBalanceMove} xp={xpBalanceMove} gs={gsBalanceMove}]" +
                $" | before[cr={beforeCr} xp={beforeXp} gs={beforeGs}] new[cr={result.NewCr} xp={result.NewXp} gs={result.NewGs}]" +
                $" | awarded[cr={result.AwardedCr} xp={result.AwardedXp} gs={result.AwardedGs}]" +
                $" | STALE_CACHE={gsBalanceMove != deltaGs || crBalanceMove != deltaCr || xpBalanceMove != deltaXp}" +
                $" cacheVer={_cache.Current?.ProgressionServerVersion} svrVer={result.ServerVersion}");

            // The response carries the server's new balances and level, not cached values.
            var response = new AchievementClaimResult(true, achievementKey, null,
                deltaCr, deltaXp, deltaGs,
                result.NewCr, result.NewXp, result.NewGs,
                result.NewLevel);

            // Update AchievementEngine so the claimed flag flips locally immediately.
            await MarkClaimedLocallyAsync(achievementKey);

            if (response.Awarded)
            {
                // Handler exceptions are swallowed so that a completed claim is still returned as
                // success.
                try { Claimed?.Invoke(response); } catch { }
            }

            return response;
        }

        /// <summary>
        /// Tell the local AchievementEngine this key is now server-claimed so the
        /// tile + toast do not silently re-show.
        /// </summary>
        private static async Task MarkClaimedLocallyAsync(string achievementKey)
        {
            // If the service provider or the engine is missing, or the engine throws, the local
            // flag stays as it was and the server result is unaffected.
            try
            {
                var engine = App.Services?.GetService<AchievementEngine>();
                if (engine != null) await engine.MarkClaimedAsync(achievementKey);
            }
            catch { }
        }

        /// <summary>
        /// Raised only on the full success path and only when the response reports Awarded, so the
        /// already_claimed path never raises it.
        /// </summary>
        public event Action<AchievementClaimResult>? Claimed;

        /// <summary>
        /// Failures carry zero deltas, zero balances and level 1.
        /// </summary>
        private static AchievementClaimResult Fail(string key, string message)
            => new(false, key, message, 0, 0, 0, 0, 0, 0, 1);

        /// <summary>
        /// Several codes share one message, such as the three cap codes. A null or unknown code
        /// gets the generic retry message.
        /// </summary>
        private static string MapError(string? code) => code switch
        {
            "daily_cap_reached" => "Daily reward cap reached — try again later.",
            "cap_reached"       => "Daily reward cap reached — try again later.",
            "clamped_by_cap"    => "Daily reward cap reached — try again later.",
            "not_signed_in"     => "Sign in to claim this reward.",
            "unauthorized"      => "Sign in to claim this reward.",
            "queued"            => "Couldn't reach the server — your claim is saved and will apply automatically.",
            "network"           => "Couldn't reach the server — your claim is saved and will apply automatically.",
            "condition_not_met" => "Not earned yet.",
            "not_unlocked"      => "Not earned yet.",
            "unknown_achievement" => "This achievement isn't available.",
            "missing_achievementKey" => "Nothing to claim.",
            _                   => "Couldn't claim right now — please try again.",
        };
    }
}
