/*
 * Opens a link. Absolute http or https URLs pass through AffiliateLinkService.Rewrite and are
 * offered to the main window's TryOpenLinkInPulseBrowser. Anything else, or a web link that method
 * declines or throws on, goes to the operating system's default handler through shell execute.
 */
using System.Diagnostics;
using System.Windows;
using EvmeRen.Services.Server;

namespace EvmeRen.Helpers
{
    public static class AppLinkRouter
    {
        public static void Open(string? url)
        {
            if (string.IsNullOrWhiteSpace(url)) return;
            url = url.Trim();

            try
            {
                if (IsWebUrl(url))
                {
                    url = AffiliateLinkService.Rewrite(url);
                    if (TryOpenInPulse(url)) return;
                }
            }
            catch { }

            // Also reached when rewriting throws; in that case the trimmed but unrewritten URL is
            // opened.
            OpenExternally(url);
        }

        private static bool IsWebUrl(string url)
        {
            return System.Uri.TryCreate(url, System.UriKind.Absolute, out var uri)
                && (uri.Scheme == System.Uri.UriSchemeHttp || uri.Scheme == System.Uri.UriSchemeHttps);
        }

        private static bool TryOpenInPulse(string url)
        {
            try
            {
                return (Application.Current?.MainWindow as MainWindow)?.TryOpenLinkInPulseBrowser(url) ?? false;
            }
            catch
            {
                return false;
            }
        }

        private static void OpenExternally(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch { }
        }
    }
}
