using System.Diagnostics;
using System.Windows;
using EvmeRen.Helpers.DeepLink;

namespace EvmeRen.Helpers.Social;

/// <summary>
/// Centralised open path for links rendered inside direct-message rich text.
///
/// <para>Routes through the in-app Pulse Browser by default; users whose
/// preference is set to the system browser take the
/// <see cref="Process.Start(ProcessStartInfo)"/> path instead.</para>
///
/// <para>The URL is validated up front so only shareable web links reach
/// <see cref="Process.Start(ProcessStartInfo)"/>.</para>
/// </summary>
public static class DirectMessageLinkOpener
{
    /// <summary>
    /// Handle navigation. Returns <c>true</c> when the link was opened (in the
    /// Pulse Browser <i>or</i> the system browser); returns <c>false</c> when
    /// the URL was rejected or opening failed.
    /// </summary>
    public static bool Open(string? url)
    {
        try
        {
            // Rejected URLs return false before any window or process work, so only links passing
            // this check reach the shell.
            if (!EvmeRenUri.IsShareableWebUrl(url)) return false;
            string u = url!.Trim();

            // User opted out of the in-app browser — send it straight to the OS.
            if (SocialPreferences.OpenDmLinksInSystemBrowser)
                return OpenInSystemBrowser(u);

            // With no main window (startup or shutdown), the link goes straight to the system
            // browser.
            if (Application.Current?.MainWindow is MainWindow host)
            {
                // Surface the window even if it was hidden behind the tray.
                try { host.ForceShowAndActivate(); } catch { }
                // A false result here falls through to the system browser rather than failing the
                // open.
                if (host.TryOpenLinkInPulseBrowser(u)) return true;
            }

            // If the Pulse Browser path returned false, fall back to the OS one.
            return OpenInSystemBrowser(u);
        }
        catch (Exception ex)
        {
            // Logging is wrapped too so a logger failure cannot escape; every exception here ends
            // as false.
            try { CrashLogger.Breadcrumb("DirectMessageLinkOpener.Open (suppressed): " + ex.Message); } catch { }
            return false;
        }
    }

    private static bool OpenInSystemBrowser(string url)
    {
        try
        {
            // UseShellExecute is required for a URL to open in the default browser; without it
            // Process.Start treats the string as an executable path.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }
        catch { return false; }
    }
}
