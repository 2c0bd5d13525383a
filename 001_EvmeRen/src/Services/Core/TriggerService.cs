namespace EvmeRen.Services.Core;

/// <summary>
/// The program's start-up triggers; Start runs once, after the core services are registered.
/// </summary>
public static class TriggerService
{
    public static bool IsStarted { get; private set; }

    public static void Start() => IsStarted = true;
}
