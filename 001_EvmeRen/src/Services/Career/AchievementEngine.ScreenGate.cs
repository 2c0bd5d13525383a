using EvmeRen.Services.Core;

namespace EvmeRen.Services.Career
{
    public partial class AchievementEngine
    {
        /// <summary>
        /// Read on the UI thread: the screen is busy while a popup (level-up, prestige, report)
        /// holds the floor or a registered blocker (an in-window overlay, the onboarding lock)
        /// is showing.
        /// </summary>
        private static bool IsScreenBusySnapshot()
            => PopupTrafficController.IsHoldingFloor || PopupTrafficController.IsBlockerShowing;
    }
}
