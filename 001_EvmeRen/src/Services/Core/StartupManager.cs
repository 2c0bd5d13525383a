namespace EvmeRen.Services.Core;

/// <summary>
/// Start-with-Windows and the start-up order, registered with the core services at start-up.
/// </summary>
public sealed class StartupManager
{
}
