using System.Threading;
using System.Windows;
using EvmeRen.Helpers.Localization;
using EvmeRen.Views.Dialogs;

namespace EvmeRen.Helpers.Psn;

/// <summary>
/// Process-lifetime one-shot guard that surfaces the "PlayStation connection lost,
/// use Home to CONNECT PLAYSTATION" prompt.
/// <para>
/// <see cref="Interlocked.Exchange(ref int, int)"/> on a single shared int guards
/// the whole app: first caller wins, every later caller silently does nothing.
/// </para>
/// </summary>
public static class PsnReconnectPrompt
{
    private static int _shown;

    /// <summary>
    /// Show the reconnect prompt on the UI thread, at most once per process.
    /// Safe to call from any thread. Subsequent calls return immediately
    /// without touching the dispatcher.
    /// </summary>
    public static void ShowOnce()
    {
        try
        {
            // Atomic first-call guard: only the first caller shows the prompt.
            if (Interlocked.Exchange(ref _shown, 1) != 0)
            {
                return;
            }

            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                return;
            }

            System.Action show = () =>
            {
                try
                {
                    DarkMessageBox.Show(
                        Localize("Your PlayStation connection has expired, so console sessions are no longer being read. Open the Home page and choose CONNECT PLAYSTATION to sign in again."),
                        Localize("RECONNECT PLAYSTATION"),
                        MessageBoxButton.OK,
                        MessageBoxImage.None,
                        Application.Current?.MainWindow);
                }
                catch
                {
                    // A modal box must never escape into the WPF dispatcher and
                    // trip the global crash dialog over a reconnect hint.
                }
            };

            // On the UI thread the box shows at once and blocks; otherwise it is queued and this
            // call returns without waiting.
            if (dispatcher.CheckAccess())
            {
                show();
            }
            else
            {
                dispatcher.BeginInvoke(show);
            }
        }
        catch
        {
        }
    }

    internal static string Localize(string k) => LocalizationManager.Tr(k);
}
