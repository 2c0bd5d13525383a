namespace EvmeRen.Services.Platform;

/// <summary>
/// Harvests playtime from the platforms on its own schedule; registered at start-up.
/// </summary>
public sealed class PlaytimeAutoHarvestService
{
}
