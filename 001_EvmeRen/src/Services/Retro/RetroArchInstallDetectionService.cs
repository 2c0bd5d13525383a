namespace EvmeRen.Services.Retro;

/// <summary>
/// Finds an installed RetroArch; registered at start-up.
/// </summary>
public sealed class RetroArchInstallDetectionService
{
}
