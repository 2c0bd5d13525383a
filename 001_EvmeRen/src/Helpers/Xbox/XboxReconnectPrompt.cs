using System.Threading;
using System.Windows;
using EvmeRen.Helpers.Localization;
using EvmeRen.Views.Dialogs;

namespace EvmeRen.Helpers.Xbox;

/// <summary>
/// Process-lifetime one-shot "Xbox connection lost" prompt, the Xbox counterpart of
/// <see cref="Psn.PsnReconnectPrompt"/>: the first caller shows it, every later call does nothing.
/// </summary>
public static class XboxReconnectPrompt
{
    private static int _shown;

    /// <summary>Show the reconnect prompt on the UI thread, at most once per process.</summary>
    public static void ShowOnce()
    {
        try
        {
            if (Interlocked.Exchange(ref _shown, 1) != 0) return;
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null) return;

            System.Action show = () =>
            {
                try
                {
                    DarkMessageBox.Show(
                        LocalizationManager.Tr("Your Xbox connection has expired, so console sessions are no longer being read. Open the Home page and choose CONNECT XBOX to sign in again."),
                        LocalizationManager.Tr("RECONNECT XBOX"),
                        MessageBoxButton.OK,
                        MessageBoxImage.None,
                        Application.Current?.MainWindow);
                }
                catch { }
            };

            if (dispatcher.CheckAccess()) show();
            else dispatcher.BeginInvoke(show);
        }
        catch { }
    }
}
