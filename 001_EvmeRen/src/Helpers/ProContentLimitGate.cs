/*
 * Decides whether one more content item may be added. When the entitlement service refuses, it
 * shows a Yes/No dialog, and Yes opens the main window's Pro screen.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Economy;
using EvmeRen.Views.Dialogs;

namespace EvmeRen.Helpers
{
    public static class ProContentLimitGate
    {
        /// <summary>
        /// currentCount is the count before the addition. The method returns true when no service
        /// is registered or any exception occurs, so only a definite refusal blocks the add.
        /// </summary>
        public static bool EnsureCanAdd(int currentCount)
        {
            try
            {
                var ent = App.Services?.GetService<EntitlementsService>();
                if (ent == null) return true;
                if (ent.CanAddContent(currentCount)) return true;
                ShowUpsell();
                return false;
            }
            catch { return true; }
        }

        private static void ShowUpsell()
        {
            Action show = () =>
            {
                try
                {
                    var l = LocalizationManager.Instance;
                    string title = l["Pro_Cap_Title"];
                    string body = string.Format(l["Pro_Cap_Message"], 50);
                    var owner = Application.Current?.MainWindow;
                    var res = DarkMessageBox.Show(body, title, MessageBoxButton.YesNo,
                        MessageBoxImage.Information, owner);
                    if (res == MessageBoxResult.Yes && owner is MainWindow mw)
                        mw.Pro_Click(null, null);
                }
                catch { }
            };

            var dispatcher = Application.Current?.Dispatcher;
            // Invoke blocks the calling thread until the dialog closes, so EnsureCanAdd returns
            // false only after the user has answered.
            if (dispatcher != null && !dispatcher.CheckAccess())
                dispatcher.Invoke(show);
            else
                show();
        }
    }
}
