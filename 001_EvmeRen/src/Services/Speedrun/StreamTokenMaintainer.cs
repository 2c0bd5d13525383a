using System;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using EvmeRen.Models.Speedrun;

namespace EvmeRen.Services.Speedrun;

/// <summary>
/// Background, silent maintenance for linked Twitch and YouTube tokens.
/// Silent on failure — never touches UI. Call <see cref="Stop"/> when the
/// maintainer is no longer wanted.
/// </summary>
public sealed class StreamTokenMaintainer
{
    /// <summary>
    /// 3,300,000 ms = 55 minutes between maintenance cycles.
    /// </summary>
    private const double CycleIntervalMs = 3_300_000; // ~55 minutes

    private readonly TwitchStreamAuth _twitch;
    private readonly YouTubeStreamAuth _youTube;
    private readonly SpeedrunStreamStore _store;
    private readonly System.Timers.Timer _timer;
    private volatile bool _running;
    private int _cycleGuard;

    public StreamTokenMaintainer(TwitchStreamAuth twitch, YouTubeStreamAuth youTube, SpeedrunStreamStore store)
    {
        _twitch = twitch ?? throw new ArgumentNullException(nameof(twitch));
        _youTube = youTube ?? throw new ArgumentNullException(nameof(youTube));
        _store = store ?? throw new ArgumentNullException(nameof(store));

        _timer = new System.Timers.Timer(CycleIntervalMs)
        {
            AutoReset = true
        };
        _timer.Elapsed += OnTimerElapsed;
    }

    /// <summary>Start periodic maintenance and run one cycle immediately. Safe to call once.</summary>
    public void Start()
    {
        if (_running) return;

        _running = true;

        try
        {
            _timer.Interval = CycleIntervalMs;
            _timer.Start();
        }
        catch
        {
            // Best-effort timer start.
        }

        // The first cycle runs now instead of waiting the full interval after start.
        _ = Task.Run(RunCycleAsync);
    }

    /// <summary>Stop the periodic timer. Pending in-flight cycles are not cancelled.</summary>
    public void Stop()
    {
        _running = false;
        try { _timer.Stop(); } catch { }
    }

    private void OnTimerElapsed(object? sender, ElapsedEventArgs e)
    {
        // An Elapsed event already queued when Stop ran can still fire, so the flag is checked
        // again here.
        if (!_running)
            return;

        _ = Task.Run(RunCycleAsync);
    }

    private async Task RunCycleAsync()
    {
        if (!_running)
            return;

        // Only one cycle runs at a time; a tick that lands while one is still in progress is
        // dropped rather than queued.
        if (Interlocked.Exchange(ref _cycleGuard, 1) == 1)
            return;

        try
        {
            await _store.EnsureLoadedAsync().ConfigureAwait(false);
            var cfg = _store.Current;
            if (cfg is null)
                return;

            // Skipped once the config marks Twitch as needing reconnection, since a silent refresh
            // cannot recover from that state.
            if (HasTwitchTokens(cfg) && !cfg.TwitchReconnectNeeded)
            {
                await MaintainTwitchAsync().ConfigureAwait(false);
            }

            if (HasYouTubeTokens(cfg))
            {
                try
                {
                    await _youTube.RefreshIfNeededAsync().ConfigureAwait(false);
                }
                catch
                {
                    // Silent.
                }
            }
        }
        catch
        {
            // Maintainer must never throw into Task.Run / timer.
        }
        finally
        {
            // Released in finally so an exception or early return cannot block every later cycle.
            Interlocked.Exchange(ref _cycleGuard, 0);
        }
    }

    private async Task MaintainTwitchAsync()
    {
        bool valid;
        try
        {
            valid = await _twitch.ValidateAsync().ConfigureAwait(false);
        }
        catch
        {
            valid = false;
        }

        // Both branches call the same refresh; validation only decides which path is taken, and
        // all failures stay silent.
        if (valid)
        {
            // Still top up near-expiry tokens silently.
            try
            {
                await _twitch.RefreshIfNeededAsync().ConfigureAwait(false);
            }
            catch
            {
                // Silent.
            }

            return;
        }

        // Token invalid or unreachable — try a refresh.
        try
        {
            await _twitch.RefreshIfNeededAsync().ConfigureAwait(false);
        }
        catch
        {
            // Silent.
        }
    }

    private static bool HasTwitchTokens(StreamConfig cfg)
        => !string.IsNullOrEmpty(cfg.TwitchAccessToken) || !string.IsNullOrEmpty(cfg.TwitchRefreshToken);

    /// <summary>
    /// YouTube is maintained only when it is the selected provider and a refresh token exists.
    /// </summary>
    private static bool HasYouTubeTokens(StreamConfig cfg)
        => cfg.Provider == StreamProvider.YouTube
            && !string.IsNullOrEmpty(cfg.YouTubeRefreshToken);
}
