namespace EvmeRen.Services.Core;

/// <summary>
/// The per-game performance monitor; registered at start-up.
/// </summary>
public sealed class PerGamePerfMonitorService
{
}
