/*
 * Turns game-active performance mode on whenever the coordinator reports at least one running
 * game, and holds it off while any game close is in progress. Initialize wires the session-start,
 * session-end and now-playing events to Apply once. BeginGameClose and EndGameClose bracket a
 * close with a shared counter, and every change re-runs Apply.
 */
using System.Threading;
using EvmeRen.Services.Data;

namespace EvmeRen.Helpers;

public static class GamePerformanceMode
{
    private static GameSessionCoordinator? _coordinator;
    private static bool _initialized;
    private static int _closingCount;

    public static void Initialize(GameSessionCoordinator coordinator)
    {
        if (_initialized || coordinator is null)
            return;
        _initialized = true;
        _coordinator = coordinator;
        coordinator.SessionStarted += _ => Apply();
        coordinator.SessionEnded += _ => Apply();
        coordinator.NowPlayingChanged += Apply;
        Apply();
    }

    public static void BeginGameClose()
    {
        Interlocked.Increment(ref _closingCount);
        Apply();
    }

    public static void EndGameClose()
    {
        // An unmatched EndGameClose would push the count below zero. Resetting it to 0 lets the
        // next BeginGameClose still suppress game-active mode.
        if (Interlocked.Decrement(ref _closingCount) < 0)
            Interlocked.Exchange(ref _closingCount, 0);
        Apply();
    }

    private static void Apply()
    {
        try
        {
            bool closing = Volatile.Read(ref _closingCount) > 0;
            bool gameActive = !closing && _coordinator is { RunningCount: > 0 };
            PerformanceSettings.SetGameActive(gameActive);
        }
        catch
        {
            // The UI must keep running even if another thread tears down the
            // coordinator during app exit.
        }
    }
}
