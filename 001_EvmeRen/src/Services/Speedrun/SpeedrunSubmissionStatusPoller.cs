namespace EvmeRen.Services.Speedrun;

/// <summary>
/// Background re-verification of speedrun.com submission statuses: every ~20 minutes, with a
/// ~2-minute first delay, re-checks every submitted or pending run. Transport errors are
/// swallowed per target — the last-known status stays.
/// </summary>
public sealed class SpeedrunSubmissionStatusPoller
{
    /// <summary>
    /// A 20-minute interval keeps the status load low; the 2-minute first delay keeps the first
    /// sweep out of startup work.
    /// </summary>
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(20);
    private static readonly TimeSpan FirstDelay = TimeSpan.FromMinutes(2);

    private readonly SpeedrunSubmissionService _service;
    private readonly SpeedrunSubmissionStore _store;
    private System.Threading.Timer? _timer;
    /// <summary>
    /// 0 means idle and 1 means a sweep is running; set and cleared with Interlocked so timer ticks
    /// on different threads see one value.
    /// </summary>
    private int _running;

    public SpeedrunSubmissionStatusPoller(SpeedrunSubmissionService service, SpeedrunSubmissionStore store)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    /// <summary>Arms the timer (idempotent). The first sweep fires after <see cref="FirstDelay"/>.</summary>
    public void Start()
    {
        // ??= makes Start safe to call again, but the check is not atomic, so concurrent Start
        // calls could create two timers. The task is discarded because PollOnceAsync never throws.
        _timer ??= new System.Threading.Timer(_ => _ = PollOnceAsync(), null, FirstDelay, Interval);
    }

    /// <summary>One sweep: re-checks every Submitted/Pending speedrun.com run in the store.
    /// Reentrancy-guarded so an overlapping tick skips rather than stacks.</summary>
    public async Task PollOnceAsync()
    {
        // An overlapping tick returns at once instead of queuing, so a slow sweep delays the next
        // check by up to one Interval.
        if (Interlocked.Exchange(ref _running, 1) == 1) return;
        try
        {
            // Without a key no status can be fetched, so the whole sweep is skipped.
            if (!_service.IsSpeedrunComConnected) return;
            await _store.EnsureLoadedAsync().ConfigureAwait(false);
            // Target ids are gathered first, so each target is refreshed once even when it has
            // many pending runs.
            var targetIds = _store.GetAll()
                .Where(s => s.BoardKey == "speedrun.com"
                            && !string.IsNullOrEmpty(s.ExternalRunId)
                            && s.Status is Models.Speedrun.SpeedrunSubmissionStatus.Submitted
                                       or Models.Speedrun.SpeedrunSubmissionStatus.Pending)
                .Select(s => s.TargetId)
                .Where(id => !string.IsNullOrEmpty(id))
                .Distinct()
                .ToList();
            foreach (var tid in targetIds)
            {
                try { await _service.RefreshStatusesAsync(tid).ConfigureAwait(false); }
                catch { /* per-target fail-quiet: the next sweep re-tries */ }
            }
        }
        catch { /* never propagate out of a timer thread */ }
        finally
        {
            Interlocked.Exchange(ref _running, 0);
        }
    }
}
