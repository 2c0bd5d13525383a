/*
 * Decides whether the journal may be opened. It loads JournalService, if one is registered, and
 * returns true when it is unlocked. Otherwise it asks the main window to show the paywall and
 * returns false.
 */
using System.Threading.Tasks;
using EvmeRen.Services.Career;

namespace EvmeRen.Helpers;

public static class JournalAccessGate
{
    public static async Task<bool> EnsureUnlockedAsync()
    {
        var js = App.Services?.GetService<JournalService>();
        if (js != null)
        {
            await js.LoadAsync().ConfigureAwait(true);
            if (!js.IsLocked) return true;
        }

        ShowPaywall();
        return false;
    }

    public static void ShowPaywall()
    {
        try
        {
            if (System.Windows.Application.Current?.MainWindow is MainWindow mw)
                mw.ShowJournalPaywallExternally();
        }
        catch { }
    }
}
