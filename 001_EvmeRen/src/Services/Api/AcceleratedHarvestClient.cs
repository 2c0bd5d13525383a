namespace EvmeRen.Services.Api;

/// <summary>
/// The accelerated-harvest panel: IsAcceleratedHarvestPanelAccessible says whether it may open (App
/// sets it to "any gem unlocked").
/// </summary>
public static class AcceleratedHarvestClient
{
    public static Func<bool>? IsAcceleratedHarvestPanelAccessible { get; set; }

    public static class L2Predicates
    {
        public static bool HasAnyGemUnlocked() => HarvestGateViewModel.GemParFive || HarvestGateViewModel.GemFull || HarvestGateViewModel.GemPatience;
    }
}
