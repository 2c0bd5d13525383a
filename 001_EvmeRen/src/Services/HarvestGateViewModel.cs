namespace EvmeRen.Services;

/// <summary>
/// The accelerated-harvest badge state (STR-3): which gem unlocks are active.
/// </summary>
public static class HarvestGateViewModel
{
    public static bool GemParFive { get; private set; }
    public static bool GemFull { get; private set; }
    public static bool GemPatience { get; private set; }

    public static void SetStr3BadgeState(bool gemParFive, bool gemFull, bool gemPatience)
    {
        GemParFive = gemParFive;
        GemFull = gemFull;
        GemPatience = gemPatience;
    }
}
