using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Services.Core;
using System.Threading.Tasks;

namespace EvmeRen.Services.Completion;

/// <summary>
/// One-time repair of completed-game entries whose system was stored as a PC storefront
/// (system: "Steam"/"Epic"/"GOG"/…) or as "PSN". Storefront entries are moved to system "PC" and
/// PSN entries to "PlayStation Network"; each entry's category is then recomputed from its new system.
/// <para>
/// This runs ONCE ~90s after startup (deferred well clear of the startup work), gated by a run
/// counter (<see cref="ThemeSettings.GetCompletedSystemHealRuns"/>): a pass without failures retires
/// it, a pass with failures is retried on a later start, up to three attempts.
/// </para>
/// </summary>
public sealed class CompletedSystemHealService
{
    private const string LogFileName = "CompletedSystemHeal-Debug.txt";
    private const int DeferSeconds = 90;
    private const int MaxRuns = 3;
    /// <summary>
    /// The marker is above MaxRuns, so the check at startup treats a retired heal the same way as
    /// one that has used up its attempts.
    /// </summary>
    private const int RetiredMarker = 999;
    private const string PlayStationSystem = "PlayStation Network";

    /// <summary>Every PC storefront / library system.</summary>
    private static readonly HashSet<string> PcStorefrontSystems = new(StringComparer.OrdinalIgnoreCase)
    {
        "Steam", "Epic", "Battlenet", "GOG", "Xbox", "EA",
        "Valdemex", "itch", "Riot", "Renvito", "Origin", "Battle.net", "EvmeRen"
    };

    private static readonly HashSet<string> PlayStationSystems = new(StringComparer.OrdinalIgnoreCase)
    {
        "PSN"
    };

    private readonly CompletedGameService _completedService;
    private bool _started;

    public CompletedSystemHealService(CompletedGameService completedService)
    {
        _completedService = completedService ?? throw new ArgumentNullException(nameof(completedService));
    }

    /// <summary>One-time, deferred heal; does nothing once retired or after the maximum number of attempts.</summary>
    public async Task RunOnceDeferredAsync()
    {
        // This flag stops a second call in the same process from starting another heal. The run
        // counter below only limits runs across restarts.
        if (_started) return;
        _started = true;

        try
        {
            int runs = ThemeSettings.GetCompletedSystemHealRuns();
            // The counter is read before the delay, so the decision is made on the value at
            // startup.
            if (runs >= MaxRuns) return;

            // Any exception from the delay or the heal is caught below and logged. Nothing reaches
            // the caller, and the counter is not moved.
            await Task.Delay(TimeSpan.FromSeconds(DeferSeconds)).ConfigureAwait(false);
            await HealAsync(runs).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Append($"{DateTime.Now:u}  ERROR {ex.GetType().Name}: {ex.Message}");
        }
    }

    private async Task HealAsync(int priorRuns)
    {
        IReadOnlyList<CompletedGame> completions = await _completedService.GetAllAsync().ConfigureAwait(false);
        // With nothing to heal, the pass is retired for good, so an entry with a storefront name
        // added later is never healed by this.
        if (completions is null || completions.Count == 0)
        {
            ThemeSettings.SetCompletedSystemHealRuns(RetiredMarker);
            return;
        }

        // Every PC-storefront/PSN entry is moved to a canonical system: PSN -> "PlayStation Network",
        // everything else -> "PC". The category then follows from the new system.
        List<CompletedGame> candidates = completions.Where(c =>
            c is not null &&
            !string.IsNullOrWhiteSpace(c.System) &&
            (PcStorefrontSystems.Contains(c.System.Trim()) || PlayStationSystems.Contains(c.System.Trim())))
                .ToList();

        if (candidates.Count == 0)
        {
            ThemeSettings.SetCompletedSystemHealRuns(RetiredMarker);
            return;
        }

        int failed = 0;
        foreach (CompletedGame c in candidates)
        {
            try
            {
                string previous = c.System;
                // Entries are checked against the PSN list first, and everything else that matched
                // goes to "PC".
                string target = PlayStationSystems.Contains(previous.Trim()) ? PlayStationSystem : "PC";
                c.System = target;
                // The category is recomputed because it comes from the system, and a stale one
                // would not match the new platform.
                c.Category = Helpers.CompletionSystemOptions.CategoryFor(target);
                await _completedService.UpdateAsync(c).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // One failed entry does not stop the loop. The entries already saved stay moved,
                // so a retry only finds the ones that are left.
                failed++;
                Append($"{DateTime.Now:u}  FAILED \"{c?.GameTitle}\": {ex.Message}");
            }
        }

        // Any failure adds one attempt. After MaxRuns passes that fail, the heal stops without
        // retiring.
        int next = failed == 0 ? RetiredMarker : priorRuns + 1;
        ThemeSettings.SetCompletedSystemHealRuns(next);
    }

    private static void Append(string line)
    {
        // Errors while logging are swallowed so that logging can never break the heal or the catch
        // block that calls it.
        try { DebugLog.WriteToDebugFiles(LogFileName, line + Environment.NewLine); } catch { }
    }
}
