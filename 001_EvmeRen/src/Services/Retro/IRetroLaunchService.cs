/*
 * Contract for starting games and tracking them by game id, with Launched and Exited reporting the
 * lifecycle. LastLaunchError is nullable, so readers must handle there being no message.
 */
using EvmeRen.Models.Retro;

namespace EvmeRen.Services.Retro;

public interface IRetroLaunchService
{
    event EventHandler<RetroLaunchEventArgs> Launched;
    event EventHandler<RetroExitEventArgs> Exited;
    string? LastLaunchError { get; }
    Task<bool> LaunchAsync(RetroGame game, EmulatorConfig emulator, string? coreOverride = null, string? argsOverride = null, bool forceOverlayMode = false);
    bool IsRunning(string gameId);
    void RequestStop(string gameId);
    Task ReconcileRunningRomsAsync();
}
