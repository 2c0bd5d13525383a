using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Crosshair;

namespace EvmeRen.Services.Crosshair;

/// <summary>
/// The plain-words line that says why the crosshair is not drawn over a guarded title, naming
/// the game and, when known, its anti-cheat. Tier 3 titles also say the user may opt in.
/// </summary>
public static class CrosshairGuardReasonText
{
    public static string Describe(GuardedTitle? title)
    {
        if (title == null) return string.Empty;
        var text = string.IsNullOrWhiteSpace(title.AntiCheat)
            ? string.Format(LocalizationManager.Tr("Your crosshair is hidden while {0} is running, to keep your account safe."), title.Name)
            : string.Format(LocalizationManager.Tr("Your crosshair is hidden while {0} is running: its anti-cheat ({1}) can treat overlays as cheating."), title.Name, title.AntiCheat);
        return title.Tier == GuardTier.Tier3
            ? text + " " + LocalizationManager.Tr("You can choose to show it for this game.")
            : text;
    }
}
