/*
 * Runs one purchase attempt for a paywalled feature through a fixed series of checks. Each failed
 * check shows a dialog and returns false: a tier preview is active, one of the three store
 * services is missing from the container, the wallet cannot load, or the store item is not found.
 * Only after all of these pass does it open the purchase confirmation popup. Only a completed
 * purchase triggers the optional achievement and returns true.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Career;
using EvmeRen.Views;
using EvmeRen.Views.Dialogs;

namespace EvmeRen.Services.Economy
{
    /// <summary>
    /// Shared unlock path for feature paywalls (Retro, History, Journal, Completed, Backlog, Spotlight, Career, Pulse, …).
    /// Runs the standard CR purchase popup for the given store item, then triggers the feature-specific achievement.
    /// </summary>
    public static class PaywallUnlockService
    {
        /// <summary>
        /// Opens the standard purchase confirmation. Returns true only if the user completed the buy flow.
        /// </summary>
        public static async Task<bool> TryUnlockFeatureAsync(
            Window? ownerWindow,
            string featureId,
            string storeItemId,
            string? achievementId)
        {
            // Purchases must not run while simulating another tier (could spend real CR on assets).
            var viewAs = App.Services.GetService<ViewAsService>();
            // If ViewAsService is not registered, this counts as not simulating, and the purchase
            // continues.
            if (viewAs?.IsSimulating == true)
            {
                var previewDialog = new ConfirmationDialog(
                    "You're previewing another account tier",
                    () => LocalizationManager.Tr("Purchases are switched off while you preview the app as another tier, so you can't spend CR by accident on something you already own. Switch back to your real account in Settings to buy."),
                    simplifiedMode: false);
                previewDialog.Owner = ownerWindow;
                previewDialog.ShowDialog();
                return false;
            }

            var storeInventoryService = App.Services.GetService<StoreInventoryService>();
            var walletService = App.Services.GetService<WalletService>();
            var purchaseHistoryService = App.Services.GetService<PurchaseHistoryService>();

            // Any one of the three services missing ends the attempt with a single generic error
            // dialog.
            if (storeInventoryService == null || walletService == null || purchaseHistoryService == null)
            {
                var errorDialog = new ConfirmationDialog("Error", () => LocalizationManager.Tr("Failed to access required services."), simplifiedMode: false);
                errorDialog.Owner = ownerWindow;
                errorDialog.ShowDialog();
                return false;
            }

            // The wallet is loaded only to check that it is available; the popup later receives
            // the service, not this data.
            var walletData = await walletService.LoadAsync();
            if (walletData == null)
            {
                var errorDialog = new ConfirmationDialog("Error", () => LocalizationManager.Tr("Failed to load wallet data."), simplifiedMode: false);
                errorDialog.Owner = ownerWindow;
                errorDialog.ShowDialog();
                return false;
            }

            var storeItem = await storeInventoryService.GetItemAsync(storeItemId);
            if (storeItem == null)
            {
                var errorDialog = new ConfirmationDialog("Error", () => LocalizationManager.Tr("Failed to load store item."), simplifiedMode: false);
                errorDialog.Owner = ownerWindow;
                errorDialog.ShowDialog();
                return false;
            }

            // Waits for the user's decision. The popup receives the wallet and purchase-history
            // services together with the item.
            bool purchased = await PurchaseConfirmationPopup.ShowPurchaseConfirmation(ownerWindow, walletService, purchaseHistoryService, storeItem);

            if (purchased == true)
            {
                // A null or empty achievementId skips the achievement, and so does a missing
                // AchievementEngine. In both cases the purchase still returns true.
                if (!string.IsNullOrEmpty(achievementId))
                {
                    var achievementEngine = App.Services.GetService<AchievementEngine>();
                    if (achievementEngine != null)
                        await achievementEngine.TriggerAchievementAsync(achievementId!);
                }

                return true;
            }

            // Reached when the purchase is cancelled or not completed; no achievement is
            // triggered.
            return false;
        }
    }
}
