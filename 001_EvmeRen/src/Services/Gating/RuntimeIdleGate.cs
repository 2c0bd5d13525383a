namespace EvmeRen.Services.Gating;

/// <summary>
/// Logs the changes the idle gate is told about (snapshot changes and the like).
/// </summary>
public static class RuntimeIdleGate
{
    public static string? LastChange { get; private set; }

    public static void NotifyChange(string change)
    {
        LastChange = change;
        EvmeRen.Helpers.Log.Debug($"[IdleGate] {change}");
    }
}
