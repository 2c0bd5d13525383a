/*
 * Opens another player's public profile in the main window from a public id. Open returns at once
 * and fetches in the background through PublicProfileClient. On success,
 * MainWindow.OpenPlayerProfile shows the profile with the page to return to, and a window that is
 * not active is restored if minimized and then activated. A missing client, a null profile or any
 * exception shows the same localized notification.
 */
using System;
using System.Threading.Tasks;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Server;
using EvmeRen.ViewModels.Pages;

namespace EvmeRen.Helpers.Profile;

public static class ProfileOpener
{
    private static string Tr(string key) => LocalizationManager.Tr(key);

    public static void Open(string? publicId, string returnPage)
    {
        if (string.IsNullOrWhiteSpace(publicId)) return;
        // The task is discarded, which is why OpenAsync catches all of its own exceptions.
        _ = OpenAsync(publicId, returnPage);
    }

    private static async Task OpenAsync(string publicId, string returnPage)
    {
        // Does nothing when the application's main window is not a MainWindow.
        if (System.Windows.Application.Current?.MainWindow is not MainWindow main) return;

        try
        {
            var client = App.Services?.GetService<PublicProfileClient>();
            if (client is null)
            {
                main.ShowNotificationText(Tr("That profile could not be opened. Please try again."));
                return;
            }

            var profile = await client.FetchAsync(publicId);
            if (profile is null)
            {
                main.ShowNotificationText(Tr("That profile could not be opened. Please try again."));
                return;
            }

            main.OpenPlayerProfile(profile, returnPage);

            if (!main.IsActive)
            {
                if (main.WindowState == System.Windows.WindowState.Minimized)
                    main.WindowState = System.Windows.WindowState.Normal;
                main.Activate();
            }
        }
        catch
        {
            // The notification is guarded too, so a failure while reporting cannot escape the
            // discarded task.
            try { main.ShowNotificationText(Tr("That profile could not be opened. Please try again.")); }
            catch { }
        }
    }
}
