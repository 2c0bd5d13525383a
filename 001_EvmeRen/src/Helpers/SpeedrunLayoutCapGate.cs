using System;
using System.Windows;
using System.Windows.Threading;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Economy;
using EvmeRen.Views.Dialogs;

namespace EvmeRen.Helpers;

/// <summary>
/// Enforces the speedrun-layout caps before a save. Over the cap, paying
/// members see the maximum message (delete one to save another); free
/// members get the upgrade offer.
/// </summary>
public static class SpeedrunLayoutCapGate
{
    /// <summary>Free members: three saved layouts.</summary>
    public const int FreeCap = 3;

    /// <summary>Pro members: ten saved layouts.</summary>
    public const int ProCap = 10;

    public static int CapFor(bool isPro) => isPro ? ProCap : FreeCap;

    /// <summary>
    /// True when another layout may be saved. On false the dialog has already
    /// been shown (caller just returns). Fail-open on any service hiccup: a
    /// broken lookup must never lock the feature.
    /// </summary>
    public static bool EnsureCanAdd(int currentCount)
    {
        // Every failure returns true, so a missing service, an unloaded snapshot or an exception
        // never blocks saving.
        try
        {
            var ent = App.Services?.GetService<EntitlementsService>();
            if (ent == null) return true;
            // Until the entitlement snapshot has loaded, IsPro cannot be
            // trusted, so don't block.
            if (!ent.IsSnapshotLoaded) return true;
            bool pro = ent.IsPro;
            int cap = pro ? ProCap : FreeCap;
            // currentCount is the count before adding, so a free member at 2 may save a third and
            // is blocked at 3.
            if (currentCount < cap) return true;
            ShowLimit(pro);
            return false;
        }
        catch
        {
            return true;
        }
    }

    private static void ShowLimit(bool isPro)
    {
        Action show = () =>
        {
            try
            {
                var lm = LocalizationManager.Instance;
                var owner = Application.Current?.MainWindow;
                var title = lm["Layout limit reached"];
                if (isPro)
                {
                    // The numbers in these texts are literal localization keys and do not follow
                    // FreeCap or ProCap; changing a cap means changing the keys too.
                    var msg = lm["You've reached the maximum of 10 saved layouts. Delete one to save another."];
                    DarkMessageBox.Show(msg, title, MessageBoxButton.OK, MessageBoxImage.Information, owner);
                }
                else
                {
                    var msg = lm["Free members can save 3 layouts. Upgrade to EvmeRen Pro to save up to 10?"];
                    var answer = DarkMessageBox.Show(msg, title, MessageBoxButton.YesNo,
                        MessageBoxImage.Information, owner);
                    if (answer == MessageBoxResult.Yes)
                        (owner as MainWindow)?.Pro_Click(null, null);
                }
            }
            catch
            {
            }
        };

        // The dialog must run on the UI thread; Invoke blocks the caller until the user answers.
        var d = Application.Current?.Dispatcher;
        if (d is not null && !d.CheckAccess()) d.Invoke(show);
        else show();
    }
}
