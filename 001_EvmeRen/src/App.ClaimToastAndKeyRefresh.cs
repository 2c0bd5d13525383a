using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;

namespace EvmeRen;

/// <summary>The refresh of the shown key state after store locks change, and the toast for newly claimable rewards.</summary>
public partial class App
{
    /// <summary>
    /// Keeps the shown key (store entitlement) state current after the store locks change: the
    /// main window's account view models are refreshed through the refresh bridge.
    /// </summary>
    private void RefreshActiveKeyStay() => RefreshBridge.Request(RefreshOperation.RefreshAuthViewModels);

    /// <summary>Announces newly claimable rewards in a toast over the main window.</summary>
    internal void ShowDynamicIslandForNewClaims(IEnumerable<object> newClaims)
    {
        int count = newClaims.Count();
        if (count == 0 || MainWindow is not EvmeRen.MainWindow mw || mw.MainContentGrid == null) return;
        EvmeRen.Controls.AchievementToast.ShowAchievementToast(
            mw.MainContentGrid, "🎁", LocalizationManager.Tr("Rewards ready"),
            count == 1 ? LocalizationManager.Tr("1 reward is ready to claim") : string.Format(LocalizationManager.Tr("{0} rewards are ready to claim"), count),
            "#00C853", 0, 0, LocalizationManager.Tr("Claim"), 0, "", "", null);
    }
}
