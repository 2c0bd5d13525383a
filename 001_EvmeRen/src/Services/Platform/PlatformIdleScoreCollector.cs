namespace EvmeRen.Services.Platform;

/// <summary>
/// Collects each platform's idle time for the game score; registered at start-up.
/// </summary>
public sealed class PlatformIdleScoreCollector
{
}
