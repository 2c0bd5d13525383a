using System;
using EvmeRen.Helpers.DeepLink;

namespace EvmeRen
{
    public partial class MainWindow
    {
        /// <summary>
        /// Opens an evmeren:// link: evmeren://store[/item/ID | /category/NAME],
        /// evmeren://friends[/TAB], evmeren://messages/PUBLICID, or evmeren://PAGE for any page
        /// the command map knows as nav.PAGE. Before the window has loaded the link is parked.
        /// </summary>
        internal void HandleDeepLink(string uri)
        {
            try
            {
                if (!EvmeRenUri.IsDeepLink(uri)) return;
                if (!IsLoaded) { DeepLinkService.Route(uri); return; }
                var link = new Uri(uri.Trim());
                string target = link.Host.ToLowerInvariant();
                string[] parts = link.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < parts.Length; i++) parts[i] = Uri.UnescapeDataString(parts[i]);
                string? first = parts.Length > 0 ? parts[0] : null;
                string? second = parts.Length > 1 ? parts[1] : null;

                try { ForceShowAndActivate(); } catch { }
                switch (target)
                {
                    case "store":
                        if (string.Equals(first, "category", StringComparison.OrdinalIgnoreCase) && second != null)
                            NavigateToStoreCategory(second);
                        else
                            NavigateToStorePage(string.Equals(first, "item", StringComparison.OrdinalIgnoreCase) ? second : null);
                        break;
                    case "friends":
                        OpenFriendsPage(tab: first);
                        break;
                    case "messages":
                        OpenFriendsPage(conversationPublicId: first);
                        break;
                    default:
                        RunCommandById("nav." + target);
                        break;
                }
            }
            catch (Exception ex)
            {
                EvmeRen.Helpers.CrashLogger.Breadcrumb($"HandleDeepLink (suppressed): {ex.Message}");
            }
        }
    }
}
