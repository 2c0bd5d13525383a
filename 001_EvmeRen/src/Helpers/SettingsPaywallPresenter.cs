using System.Windows;
using EvmeRen.Views.Windows;

namespace EvmeRen.Helpers;

/// <summary>
/// Shows the store's paywall for a settings feature. The feature unlocks only through the
/// paywall's own purchase; closing it leaves the feature locked.
/// </summary>
public static class SettingsPaywallPresenter
{
    /// <returns>True only when the purchase was completed.</returns>
    public static bool ShowFeaturePaywallDialog(Window owner, string featureId, string featureName, string description, int price)
    {
        var dialog = new PaywallDialogWindow();
        if (owner != null && owner.IsLoaded) dialog.Owner = owner;
        dialog.InitializePaywall(featureId, featureName, description, price);
        return dialog.ShowDialog() == true;
    }
}
