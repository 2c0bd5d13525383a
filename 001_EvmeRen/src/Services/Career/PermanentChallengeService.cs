/*
 * Tracks per-challenge counters and a completion history for the fixed PermanentChallengeCatalog,
 * keeping each in its own secure file under the data folder. Callers feed events through
 * AdvanceAsync or absolute values through SetProgressAsync. Both load state on first use, clamp
 * counters to RequiredCount, save, raise ProgressChanged, and then pass each challenge that
 * reached its target to CompleteAsync. CompleteAsync runs under a one-slot semaphore and asks the
 * server economy client for the award. It records a history row only when the server paid or
 * queued the award; otherwise the counter stays at RequiredCount so a later call retries.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models;
using EvmeRen.Helpers;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Career;

/// <summary>
/// Evergreen one-shot challenges.
/// Progress: PC4TQ. History: PC5HS.
/// </summary>
public class PermanentChallengeService
{
    private readonly SecureFileService _secureFileService;

    /// <summary>
    /// Both paths are rebuilt on every access, so they follow whatever GetDataFolderPath returns at
    /// the time of each read or write.
    /// </summary>
    private string _progressPath => Path.Combine(SettingsService.GetDataFolderPath(), "PC4TQ.sysdat");
    private string _historyPath => Path.Combine(SettingsService.GetDataFolderPath(), "PC5HS.sysdat");

    /// <summary>
    /// Set only after both files have been read or replaced with empty objects; every method that
    /// touches _progress or _history goes through EnsureLoadedAsync first.
    /// </summary>
    private bool _loaded;
    private PermanentChallengeProgress _progress = new();
    private PermanentChallengeCompletionHistory _history = new();

    /// <summary>Serialises the complete-if-met write (lost-update guard).</summary>
    private readonly SemaphoreSlim _completionLock = new(1, 1);

    public PermanentChallengeService(SecureFileService secureFileService)
    {
        _secureFileService = secureFileService;
    }

    public async Task InitializeAsync()
    {
        // A missing file (null) and a read exception are handled alike: that state starts empty,
        // and the next save overwrites the file with it.
        if (_loaded) return;
        try
        {
            var p = await _secureFileService.ReadSecure<PermanentChallengeProgress>(_progressPath);
            _progress = p ?? new PermanentChallengeProgress();
        }
        catch
        {
            _progress = new PermanentChallengeProgress();
        }

        try
        {
            var h = await _secureFileService.ReadSecure<PermanentChallengeCompletionHistory>(_historyPath);
            _history = h ?? new PermanentChallengeCompletionHistory();
        }
        catch
        {
            _history = new PermanentChallengeCompletionHistory();
        }

        _loaded = true;
    }

    private async Task EnsureLoadedAsync()
    {
        if (!_loaded) await InitializeAsync();
    }

    /// <summary>
    /// Write failures are swallowed, so the in-memory counters can be ahead of disk until a later
    /// save succeeds.
    /// </summary>
    private async Task SaveProgressAsync()
    {
        try
        {
            _progress.LastUpdated = System.DateTime.UtcNow;
            await _secureFileService.WriteSecure(_progressPath, _progress);
        }
        catch
        {
        }
    }

    private async Task SaveHistoryAsync()
    {
        try
        {
            _history.LastUpdated = System.DateTime.UtcNow;
            await _secureFileService.WriteSecure(_historyPath, _history);
        }
        catch
        {
        }
    }

    /// <summary>Raised when progress or completion state changes.</summary>
    public event System.Action? ProgressChanged;

    public IReadOnlyList<PermanentChallenge> GetAll() => PermanentChallengeCatalog.All;

    /// <summary>
    /// Blank keys return null without scanning; otherwise the first catalog entry whose key matches
    /// ignoring case is returned.
    /// </summary>
    public PermanentChallenge? Get(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;
        return PermanentChallengeCatalog.All.FirstOrDefault(c =>
            string.Equals(c.Key, key, System.StringComparison.OrdinalIgnoreCase));
    }

    public Task<int> GetTotalCountAsync() => Task.FromResult(PermanentChallengeCatalog.All.Count);

    public async Task<int> GetProgressAsync(string key)
    {
        await EnsureLoadedAsync();
        if (string.IsNullOrWhiteSpace(key)) return 0;
        // A key with no stored counter reads as 0.
        return _progress.Counts.TryGetValue(key, out var v) ? v : 0;
    }

    public async Task<bool> IsCompletedAsync(string key)
    {
        await EnsureLoadedAsync();
        if (string.IsNullOrWhiteSpace(key)) return false;
        // Only a history row marks completion; a counter at RequiredCount alone does not.
        return _history.Completions.Any(c =>
            string.Equals(c.Key, key, System.StringComparison.OrdinalIgnoreCase));
    }

    public async Task<int> GetCompletedCountAsync()
    {
        await EnsureLoadedAsync();
        return _history.Completions.Count;
    }

    public async Task<IReadOnlyList<PermanentChallengeCompletion>> GetCompletionsAsync()
    {
        await EnsureLoadedAsync();
        // Returns a new list, newest completion first, so reordering or adding to it leaves
        // _history untouched.
        return _history.Completions
            .OrderByDescending(c => c.CompletedAtUtc)
            .ToList();
    }

    /// <summary>
    /// Advance the counters of challenges matching the activity type. Calls
    /// CompleteAsync for each challenge whose counter has reached RequiredCount
    /// and that has no history row yet.
    /// </summary>
    public async Task AdvanceAsync(ActivityType type, string? context, int count)
    {
        // Zero or negative counts return before anything is loaded.
        if (count < 1) return;
        await EnsureLoadedAsync();

        var candidates = PermanentChallengeCatalog.All
            .Where(c => c.RequiredActivity == type)
            .ToList();
        if (candidates.Count == 0) return;

        var reachedTarget = new List<string>();
        var changed = false;

        foreach (var c in candidates)
        {
            // RequiredCount == 0 is a non-crossable slot;
            // it must NEVER reach the crossover or it would complete on any event.
            if (c.RequiredCount <= 0) continue;

            // Completed challenges are skipped, so their counters never move again.
            if (_history.Completions.Any(h =>
                string.Equals(h.Key, c.Key, System.StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            var current = _progress.Counts.TryGetValue(c.Key, out var n) ? n : 0;
            // A counter already at target with no history row is what a failed server award leaves
            // behind; it is queued for CompleteAsync again without changing the counter, which is
            // how the retry happens.
            if (current >= c.RequiredCount)
            {
                reachedTarget.Add(c.Key);
                continue;
            }

            // Clamped at the target: with RequiredCount 10, current 8 and count 5, updated is 10
            // and the key is queued below; with current 3 it becomes 8 and is not queued.
            var updated = System.Math.Min(current + count, c.RequiredCount);
            if (updated == current)
            {
                continue;
            }

            _progress.Counts[c.Key] = updated;
            changed = true;

            if (updated >= c.RequiredCount)
            {
                reachedTarget.Add(c.Key);
            }
        }

        // Counters are saved and announced once per call, before any completion runs, so listeners
        // see the new values before history changes.
        if (changed)
        {
            await SaveProgressAsync();
            RaiseProgressChanged();
        }

        // Completions run one after another after the loop, each waiting on the completion lock.
        foreach (var key in reachedTarget)
        {
            await CompleteAsync(key);
        }
    }

    /// <summary>
    /// Raise a challenge counter to an absolute value (never lowered; noop when
    /// already completed) rather than counting a discrete event. Fires
    /// CompleteAsync when the counter crosses RequiredCount. RequiredCount == 0
    /// sentinel intentionally blocks accidental completion.
    /// </summary>
    public async Task SetProgressAsync(string key, int absoluteValue)
    {
        // Blank keys and negative values return before loading.
        if (string.IsNullOrWhiteSpace(key) || absoluteValue < 0) return;
        await EnsureLoadedAsync();

        var c = Get(key);
        // Unknown keys and RequiredCount <= 0 slots are never set.
        if (c == null || c.RequiredCount <= 0) return;
        if (await IsCompletedAsync(key)) return;

        var current = _progress.Counts.TryGetValue(key, out var n) ? n : 0;
        var updated = System.Math.Min(absoluteValue, c.RequiredCount);
        // Counters only rise: with current 7, a value of 5 does nothing; with RequiredCount 10, a
        // value of 25 stores 10 and leads to completion.
        if (updated <= current) return;

        _progress.Counts[key] = updated;
        await SaveProgressAsync();
        RaiseProgressChanged();

        if (updated >= c.RequiredCount)
        {
            await CompleteAsync(key);
        }
    }

    /// <summary>
    /// Request the one-shot award from the server then append the key to history.
    /// Serialised by the completion lock so concurrent calls complete a key at
    /// most once.
    /// </summary>
    public async Task CompleteAsync(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return;
        var challenge = Get(key);
        if (challenge == null) return;
        await EnsureLoadedAsync();

        // Only one completion, including its server call and reward display, runs at a time.
        await _completionLock.WaitAsync();
        try
        {
            // Checked again inside the lock, so a caller that waited behind a completion of the
            // same key finds the new row and returns.
            if (_history.Completions.Any(c =>
                string.Equals(c.Key, key, System.StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            // Server-authoritative only. On failure we do NOT record:
            // RequiredCount is restored so the next AdvanceAsync re-crosses and
            // retries, staying "claimable".
            long awardedXp = 0;
            long awardedGs = 0;
            long newGsTotal = 0;
            bool queued = false;
            var paid = false;
            // With no registered client, paid and queued both stay false and the retry path below
            // is taken.
            var serverClient = App.Services?.GetService<EvmeRen.Services.Server.ServerEconomyClient>();
            if (serverClient != null)
            {
                try
                {
                    // Sends the tier, the key, a "challenge:"-prefixed reference and the title and
                    // description resolved by LocResolved, which may be empty strings.
                    var result = await serverClient.ChallengeCompleteAsync(
                        challenge.Tier, challenge.Key, "challenge:" + challenge.Key,
                        name: LocResolved(challenge.Title),
                        description: LocResolved(challenge.Description));
                    // Queued is read even when Ok is false, so a queued result records the
                    // completion with zero amounts.
                    queued = result.Queued;
                    if (result.Ok)
                    {
                        awardedXp = result.AwardedXp;
                        awardedGs = result.AwardedGs;
                        newGsTotal = result.NewGs;
                        paid = true;
                    }
                }
                catch
                {
                }
            }

            if (!paid && !queued)
            {
                // Retryable failure: restore counter, do NOT record, raise
                // ProgressChanged only (no toast / achievement), return.
                if (challenge.RequiredCount > 0)
                {
                    _progress.Counts[challenge.Key] = challenge.RequiredCount;
                    await SaveProgressAsync();
                }
                EvmeRen.Helpers.CrashLogger.Breadcrumb(
                    $"PermanentChallenge {challenge.Key}: server award FAILED -- left CLAIMABLE for retry, not recorded");
                RaiseProgressChanged();
                return;
            }

            // Paid or Queued -> record the completion.
            var completion = new PermanentChallengeCompletion
            {
                Key = challenge.Key,
                CompletedAtUtc = System.DateTime.UtcNow,
                RewardXp = awardedXp,
                RewardGs = awardedGs
            };
            // From here IsCompletedAsync returns true for the key, and AdvanceAsync and
            // SetProgressAsync skip it.
            _history.Completions.Add(completion);
            await SaveHistoryAsync();

            if (challenge.RequiredCount > 0)
            {
                _progress.Counts[challenge.Key] = challenge.RequiredCount;
                await SaveProgressAsync();
            }

            // Completed fires for paid and queued completions alike; the amounts stay zero unless
            // result.Ok was true.
            await SurfaceRewardAsync(challenge, awardedGs, awardedXp, newGsTotal, queued);
            RaiseCompleted(challenge, awardedXp, awardedGs);
            RaiseProgressChanged();
        }
        finally
        {
            // Released in finally, so an exception or early return never blocks later completions.
            _completionLock.Release();
        }
    }

    /// <summary>Client-side reward surfacing for a one-shot award.
    /// Queued -> deferred announcement only.
    /// Paid -> reward history + balance refresh + live toast.</summary>
    private static async Task SurfaceRewardAsync(PermanentChallenge challenge, long awardedGs,
                                                 long awardedXp, long newGsTotal, bool queued)
    {
        // With no ChallengeService, a queued completion gets no notice, and a paid one still
        // refreshes the balance and shows the toast.
        var challengeService = App.Services?.GetService<ChallengeService>();
        if (queued)
        {
            try
            {
                if (challengeService != null)
                    await challengeService.DeferChallengeNoticeAsync(
                        challenge.Key, challenge.Title, challenge.Description, "");
            }
            catch
            {
            }
            return;
        }

        try
        {
            if (challengeService != null)
                await challengeService.LogChallengeRewardToHistoryAsync(
                    challenge.Title, awardedGs, awardedXp);
        }
        catch
        {
        }

        // Only a positive new Gs total from the server is passed to
        // LevelingService.UpdateCurrentXP.
        if (newGsTotal > 0)
        {
            try
            {
                var leveling = App.Services?.GetService<LevelingService>();
                if (leveling != null)
                    await leveling.UpdateCurrentXP(newGsTotal);
            }
            catch
            {
            }
        }

        try
        {
            // Title and Description are catalog keys, looked up through LocalizationManager for
            // display.
            Controls.AchievementToast.ShowChallengeToast(
                EvmeRen.Helpers.Localization.LocalizationManager.Instance[challenge.Title],
                EvmeRen.Helpers.Localization.LocalizationManager.Instance[challenge.Description],
                (int)awardedGs, (int)awardedXp,
                "CHALLENGE COMPLETE!", "", "");
        }
        catch
        {
        }
    }

    private void RaiseProgressChanged()
    {
        // Exceptions from handlers are swallowed, so a failing subscriber cannot abort the save or
        // completion that raised the event.
        try { ProgressChanged?.Invoke(); } catch { }
    }

    /// <summary>Resolves a catalog key through LocalizationManager for the
    /// server title/description; a miss or an unresolved key returns "".</summary>
    private static string LocResolved(string? key)
    {
        var k = (key ?? string.Empty).Trim();
        if (k.Length == 0) return string.Empty;
        try
        {
            var resolved =
                EvmeRen.Helpers.Localization.LocalizationManager.Instance[k];
            if (string.IsNullOrWhiteSpace(resolved)) return string.Empty;
            // A key the manager returns unchanged has no translation, so the server gets ""
            // instead of the raw key.
            return string.Equals(resolved, k, System.StringComparison.Ordinal)
                ? string.Empty
                : resolved;
        }
        catch
        {
            return string.Empty;
        }
    }

    private void RaiseCompleted(PermanentChallenge challenge, long awardedXp, long awardedGs)
    {
        try
        {
            // CompletedAt is a fresh timestamp taken here, not the CompletedAtUtc stored in the
            // history row.
            Completed?.Invoke(this, new PermanentChallengeCompletedEventArgs
            {
                Challenge = challenge,
                CompletedAt = System.DateTime.UtcNow,
                AwardedXp = awardedXp,
                AwardedGs = awardedGs
            });
        }
        catch
        {
        }
    }

    public event System.EventHandler<PermanentChallengeCompletedEventArgs>? Completed;
}
