using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Pulse;
using EvmeRen.Models;
using EvmeRen.Models.Pulse;
using EvmeRen.Services.Core;
using EvmeRen.Services.Data;
using EvmeRen.Services.Pulse;
using EvmeRen.ViewModels;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace EvmeRen.Views
{
    public partial class PulsePage : UserControl, IPulseClaimBrowser
    {
        #region WebView2 Initialization

        // Creates the reader's WebView2 core and wires its navigation, title, history and
        // crash events. On failure the init task is cleared so a later call can retry.
        private async Task InitializeWebViewCoreAsync()
        {
            try
            {
                try
                {
                    ArticleWebView.DefaultBackgroundColor = System.Drawing.Color.FromArgb(10, 10, 10);
                }
                catch { }

                ArticleWebView.CreationProperties = new CoreWebView2CreationProperties
                {
                    UserDataFolder = WebView2DataFolder.GetPath()
                };

                await ArticleWebView.EnsureCoreWebView2Async();

                _webViewInitialized = true;

                var core = ArticleWebView.CoreWebView2;

                // The same dark UI scheme every WebView2 in the app uses.
                WebView2DarkScheme.Apply(core);

                try
                {
                    await core.AddScriptToExecuteOnDocumentCreatedAsync(ReadRewardGateJs);
                }
                catch { }

                core.WebMessageReceived += OnReaderWebMessageReceived;
                core.NavigationStarting += (s, args) =>
                {
                    try
                    {
                        // A fresh tab may pass through a chain of redirects before its page settles.
                        // After the first hop, further redirects keep the history reset armed; a
                        // non-redirect navigation ends the chase and the tab leaves its first page.
                        if (_chasingFreshTabRedirects)
                        {
                            // The first hop is the navigation that NavigateReader started itself.
                            // Only the hops after it are judged as redirect or not.
                            _freshTabHopCount++;
                            if (_freshTabHopCount > 1)
                            {
                                // Each redirect hop re-arms the reset because
                                // ResetHistoryIfRequested clears the flag after any completion.
                                // With a chain A→B→C, history is re-seeded at C and Back does not
                                // land on A or B.
                                if (args.IsRedirected)
                                    _resetHistoryAfterLoad = true;
                                else
                                {
                                    // The first navigation after the redirects is one the user
                                    // made. From here on, Back walks history instead of closing
                                    // the tab.
                                    _chasingFreshTabRedirects = false;
                                    _tabStillOnFirstPage = false;
                                }
                            }
                        }
                        else if (!IsBlankUri(args.Uri))
                            _tabStillOnFirstPage = false;
                        // A real page is loading: hide the WebView behind the loading state until
                        // RevealReader shows it again, so the previous page does not flash.
                        if (!IsBlankUri(args.Uri))
                        {
                            // This records that dark mode still has to be applied before the
                            // reveal. RevealReader clears it along with _pendingLoadReveal.
                            if (_readerDarkMode) _pendingDarkReveal = true;
                            ArticleWebView.Visibility = Visibility.Hidden;
                            _pendingLoadReveal = true;
                            ShowReaderLoadingState(args.Uri);
                        }
                    }
                    catch { }
                };
                // Dark mode is applied once the document is parsed, then the reader is revealed.
                core.DOMContentLoaded += async (s, args) =>
                {
                    // RevealReader runs in finally, so a failing dark-mode script cannot leave the
                    // WebView hidden. NavigationCompleted reveals again as a backstop for pages
                    // where DOMContentLoaded never fires.
                    try { if (_readerDarkMode) await ArticleWebView.CoreWebView2.ExecuteScriptAsync(DarkModeApplyJs); }
                    catch { }
                    finally { RevealReader(); }
                };
                core.NavigationCompleted += async (s, args) =>
                {
                    try
                    {
                        // Remember the settled URL of the tab's first page.
                        if (_tabStillOnFirstPage && args.IsSuccess)
                        {
                            string settled = ArticleWebView?.CoreWebView2?.Source;
                            if (!string.IsNullOrWhiteSpace(settled) && !IsBlankUri(settled))
                                _tabFirstPageUrl = settled;
                        }

                        // This must run before the thumbnail and dark-mode steps. The flag is
                        // cleared here even on failure, so a failed fresh load never resets
                        // history later.
                        await ResetHistoryIfRequested(args.IsSuccess);

                        // Dark mode is applied a second time here for pages that change after
                        // DOMContentLoaded. The script is run on every completed load, so it has
                        // to tolerate being applied twice.
                        if (args.IsSuccess && _readerDarkMode)
                            await ArticleWebView.CoreWebView2.ExecuteScriptAsync(DarkModeApplyJs);

                        // A saved page without a preview picture gets one captured now.
                        string cur = ArticleWebView.CoreWebView2.Source ?? string.Empty;
                        if (_vm != null && _vm.SavedPageNeedsThumbnail(cur))
                            BackfillSavedThumbnailAsync(cur);
                    }
                    catch { }
                    finally { RevealReader(); }
                };

                // target="_blank" / window.open() requests open as a new reader tab instead of a
                // native window.
                core.NewWindowRequested += (s, args) =>
                {
                    try
                    {
                        // Handled must be set before opening the tab. Otherwise WebView2 opens its
                        // own popup window as well.
                        args.Handled = true;
                        OpenInNewTab(args.Uri, null);
                    }
                    catch { }
                };
                core.ProcessFailed += ArticleWebView_ProcessFailed;

                // Returning to the tab's first page re-arms the first-page state (Back closes the tab).
                core.SourceChanged += (s, args) =>
                {
                    try
                    {
                        CoreWebView2 c = ArticleWebView?.CoreWebView2;
                        // Matching ignores case but is otherwise exact, unlike SameUrl, so a
                        // trailing slash difference does not re-arm the state.
                        if (c != null && !string.IsNullOrEmpty(_tabFirstPageUrl) &&
                            string.Equals(c.Source, _tabFirstPageUrl, StringComparison.OrdinalIgnoreCase))
                        {
                            _tabStillOnFirstPage = true;
                        }
                    }
                    catch { }
                    // This is in its own try so a failure in the first-page check still updates
                    // the address bar and tabs.
                    try { OnReaderSourceChanged(); } catch { }
                };
                core.HistoryChanged += (s, args) => { try { UpdateBrowserNavState(); } catch { } };
                // Tab titles refresh when the page's title settles (SourceChanged fires earlier,
                // on navigation, before DocumentTitle is populated).
                core.DocumentTitleChanged += (s, args) =>
                {
                    try
                    {
                        CoreWebView2 c = ArticleWebView?.CoreWebView2;
                        if (c != null) UpdateActiveTab(c.Source, c.DocumentTitle);
                    }
                    catch { }
                };
            }
            catch (Exception)
            {
                // _webViewInitialized is set only after EnsureCoreWebView2Async succeeds. A
                // failure before that drops the cached task so the next
                // EnsureWebViewInitializedAsync retries. A failure during event wiring keeps the
                // half-wired core.
                if (!_webViewInitialized) _webViewInitTask = null;
            }
        }

        // Shows the reader behind the loading state once its load has settled, unless the reader
        // panel is animating, hidden, or the new-tab page is showing.
        private void RevealReader()
        {
            try
            {
                _pendingDarkReveal = false;
                _pendingLoadReveal = false;
                // While the panel animates or is hidden, only the pending flags are cleared. The
                // WebView stays hidden and the loading state stays up until something else shows
                // them.
                if (!_readerAnimating && ReaderPanel.Visibility == Visibility.Visible && !IsNewTabPageShowing)
                {
                    ArticleWebView.Visibility = Visibility.Visible;
                    HideReaderLoadingState();
                }
            }
            catch { }
        }

        /// <summary>
        /// Null, empty and any "about:" page count as blank. Such navigations never hide the reader
        /// or end the first-page state.
        /// </summary>
        private static bool IsBlankUri(string uri) =>
            string.IsNullOrEmpty(uri) || uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase);

        // Captures what the reader shows now and stores it as the saved page's thumbnail.
        private async Task CaptureAndAttachThumbnailAsync(string url)
        {
            try
            {
                string path = await CaptureReaderThumbnailAsync(url);
                if (string.IsNullOrWhiteSpace(path)) return;

                _vm.SetSavedPageThumbnail(url, path);

                // The bookmarks filter's cards were built before the picture existed; rebuild them.
                if (_vm.ActiveFilter == "bookmarked")
                    await Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try { ApplyFilter(); } catch { }
                    }));
            }
            catch { }
        }

        // Waits for the page to paint, then captures a thumbnail if the reader is still on the same
        // saved page and it still needs one.
        private async Task BackfillSavedThumbnailAsync(string url)
        {
            try
            {
                // The 700 ms delay gives the page time to paint before CapturePreviewAsync. A
                // shorter wait can capture an unpainted viewport.
                await Task.Delay(700);

                CoreWebView2 c = ArticleWebView?.CoreWebView2;
                if (c == null) return;

                // The user may have navigated away during the delay. In that case nothing is
                // captured, so the wrong page never becomes this page's thumbnail.
                if ((c.Source ?? string.Empty) != url) return;

                if (_vm == null || !_vm.SavedPageNeedsThumbnail(url)) return;

                await CaptureAndAttachThumbnailAsync(url);
            }
            catch { }
        }

        // Snapshot of the current page's WebView2 viewport as a PNG in the app's data folder.
        // Returns its path, or empty when the WebView isn't ready, the url is empty, or the
        // capture fails.
        private async Task<string> CaptureReaderThumbnailAsync(string url)
        {
            try
            {
                if (!_webViewInitialized || string.IsNullOrWhiteSpace(url)) return string.Empty;

                CoreWebView2 core = ArticleWebView?.CoreWebView2;
                if (core == null) return string.Empty;

                string dir = Path.Combine(SettingsService.GetDataFolderPath(), "img", "png");
                Directory.CreateDirectory(dir);
                string file = Path.Combine(dir, "pulse_" + SavedPageThumbKey(url) + ".png");

                using (var ms = new MemoryStream())
                {
                    await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, ms);
                    ms.Position = 0;
                    // File.Create truncates an existing file, so a re-capture replaces the earlier
                    // picture under the same key.
                    using (var fs = File.Create(file)) await ms.CopyToAsync(fs);
                }

                // An empty return means "no thumbnail", and CaptureAndAttachThumbnailAsync then
                // attaches nothing.
                return File.Exists(file) ? file : string.Empty;
            }
            catch { return string.Empty; }
        }

        // Stable per-URL key for the captured PNG (one per page, overwritten on re-capture).
        private static string SavedPageThumbKey(string url)
        {
            try
            {
                using (var sha = System.Security.Cryptography.SHA1.Create())
                {
                    byte[] h = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes((url ?? string.Empty).Trim().ToLowerInvariant()));
                    var sb = new System.Text.StringBuilder(h.Length * 2);
                    foreach (byte b in h) sb.Append(b.ToString("x2"));
                    // Substring(0, 16) always succeeds because the hex string is 40 characters
                    // long.
                    return sb.ToString().Substring(0, 16);
                }
            }
            catch { return Math.Abs((url ?? string.Empty).GetHashCode()).ToString(); }
        }

        private async void ArticleWebView_ProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            try
            {
                // ProcessFailed can be raised off the UI thread. The handler re-enters itself on
                // the dispatcher because it touches WPF controls and page state.
                if (!Dispatcher.CheckAccess())
                {
                    await Dispatcher.InvokeAsync(() => ArticleWebView_ProcessFailed(sender, e));
                    return;
                }

                switch (e.ProcessFailedKind)
                {
                    case CoreWebView2ProcessFailedKind.RenderProcessUnresponsive:
                        // The page may still recover; leave it alone.
                        break;

                    case CoreWebView2ProcessFailedKind.BrowserProcessExited:
                        // Browser process is gone — the WebView is dead until re-initialized.
                        _webViewInitialized = false;
                        _webViewInitTask = null;
                        // With no article open, the WebView stays uninitialized until something
                        // next calls EnsureWebViewInitializedAsync.
                        if (!string.IsNullOrWhiteSpace(_currentArticleUrl))
                        {
                            await EnsureWebViewInitializedAsync();
                            NavigateReader(_currentArticleUrl);
                        }
                        break;

                    default:
                        // The WebView itself is still usable: reload the article if one is open,
                        // otherwise move off the failed page via about:blank.
                        if (!string.IsNullOrWhiteSpace(_currentArticleUrl))
                            NavigateReader(_currentArticleUrl);
                        else
                        {
                            try { ArticleWebView?.CoreWebView2?.Navigate("about:blank"); }
                            catch { }
                        }
                        break;
                }
            }
            catch { }
        }

        // Navigates the reader WebView to url. startFresh marks the page as a brand-new tab's
        // first page, so Back on it closes the tab, and arms the redirect chase and history reset.
        private void NavigateReader(string url, bool startFresh = false)
        {
            try
            {
                CoreWebView2 core = ArticleWebView?.CoreWebView2;
                if (core == null || string.IsNullOrWhiteSpace(url)) return;

                if (startFresh)
                {
                    // A fresh tab arms all first-page state together. _tabFirstPageUrl is emptied
                    // so SourceChanged cannot match the previous tab's page before this one
                    // settles.
                    _resetHistoryAfterLoad = true;
                    _chasingFreshTabRedirects = true;
                    _freshTabHopCount = 0;
                    _tabStillOnFirstPage = true;
                    _tabFirstPageUrl = string.Empty;
                }

                // Hide the WebView behind the loading state until the new page has settled.
                if (!IsBlankUri(url))
                {
                    if (_readerDarkMode) _pendingDarkReveal = true;
                    try { ArticleWebView.Visibility = Visibility.Hidden; } catch { }
                    _pendingLoadReveal = true;

                    ShowReaderLoadingState(url);
                }

                // The target is set back to Normal before every navigation, in case it was lowered
                // elsewhere while the reader was idle.
                try { core.MemoryUsageTargetLevel = CoreWebView2MemoryUsageTargetLevel.Normal; } catch { }

                core.Navigate(url);
            }
            catch
            {
                // Never leave the panel stuck invisible if the navigation itself fails.
                RevealReader();
            }
        }

        // After a fresh tab's load, re-seeds the navigation history at the current page so Back
        // closes the tab instead of walking back through the redirect chain.
        private async Task ResetHistoryIfRequested(bool navigationSucceeded)
        {
            // This is a one-shot flag: it is consumed on the first completion after being armed,
            // whether or not the load succeeded.
            if (!_resetHistoryAfterLoad) return;
            _resetHistoryAfterLoad = false;

            if (!navigationSucceeded) return;

            try
            {
                CoreWebView2 core = ArticleWebView?.CoreWebView2;
                if (core == null) return;
                // Page.resetNavigationHistory is a DevTools Protocol call. It leaves only the
                // current entry, so CanGoBack becomes false and the buttons are refreshed right
                // after.
                await core.CallDevToolsProtocolMethodAsync("Page.resetNavigationHistory", "{}");
                UpdateBrowserNavState();
            }
            catch { }
        }

        #endregion

        #region Browser Back / Forward / Reload / Home

        private void BrowserBack_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Back is ignored mid-animation so a tab cannot be closed while the panel is
                // moving.
                if (_readerAnimating) return;
                CoreWebView2 core = ArticleWebView?.CoreWebView2;
                if (core == null) return;
                // On the tab's first page (or with no history) Back closes the tab; otherwise it
                // walks history like a normal browser.
                if (!_tabStillOnFirstPage && core.CanGoBack) core.GoBack();
                else CloseActiveReaderTab();
            }
            catch { }
        }

        private void BrowserForward_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                CoreWebView2 core = ArticleWebView?.CoreWebView2;
                if (core != null && core.CanGoForward) core.GoForward();
            }
            catch { }
        }

        private void BrowserReload_Click(object sender, RoutedEventArgs e)
        {
            try { ArticleWebView?.CoreWebView2?.Reload(); }
            catch { }
        }

        // Called on WebView2 SourceChanged: updates the address bar, tab title, favorite star and
        // navigation buttons; about:blank clears the current article.
        private void OnReaderSourceChanged()
        {
            CoreWebView2 core = ArticleWebView?.CoreWebView2;
            if (core == null) return;
            string url = core.Source ?? string.Empty;
            // Only the exact "about:blank" clears the article here. Other "about:" pages go
            // through the else branch.
            bool blank = string.IsNullOrEmpty(url) || string.Equals(url, "about:blank", StringComparison.OrdinalIgnoreCase);
            if (blank)
            {
                _currentArticleUrl = string.Empty;
                SetUrlBoxText(string.Empty);
                UpdateFavoriteStar();
                UpdateBrowserNavState();
            }
            else
            {
                // A different page is showing now — drop the pinned article item if it no longer
                // matches.
                if (_currentArticleItem != null && !SameUrl(url, _currentArticleItem.Link))
                    _currentArticleItem = null;
                UpdateActiveTab(url, core.DocumentTitle);
                _currentArticleUrl = url;
                SetUrlBoxText(url);
                UpdateFavoriteStar();
                UpdateBrowserNavState();
            }
        }

        private void UpdateBrowserNavState()
        {
            try
            {
                CoreWebView2 core = _webViewInitialized ? ArticleWebView?.CoreWebView2 : null;
                bool panelShown = core != null && ReaderPanel.Visibility == Visibility.Visible;

                if (BrowserBackBtn != null)
                    BrowserBackBtn.IsEnabled = panelShown;   // back always leaves the reader (closes the tab at a first page, else history)
                if (BrowserForwardBtn != null)
                    BrowserForwardBtn.IsEnabled = panelShown && core.CanGoForward;
                if (BrowserReloadBtn != null)
                    BrowserReloadBtn.IsEnabled = panelShown;
            }
            catch { }
        }

        private static bool SameUrl(string a, string b)
        {
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
            // Two null or blank URLs are never equal. Only trailing slashes and case are ignored.
            return string.Equals(a.TrimEnd('/'), b.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
        }

        // The current reader page's title, taken from the WebView's live document title.
        private string CurrentReaderTitle()
        {
            try { return (ArticleWebView?.CoreWebView2?.DocumentTitle ?? string.Empty).Trim(); }
            catch { return string.Empty; }
        }

        #endregion

        #region Dark mode

        private void ReaderDarkMode_Click(object sender, RoutedEventArgs e)
        {
            _readerDarkMode = !_readerDarkMode;

            // The setting is saved before the theme is applied, so the choice persists even if the
            // script fails.
            try { SettingsService.SetPulseReaderDarkMode(_readerDarkMode); } catch { }

            UpdateReaderThemeButton();
            ApplyReaderThemeAsync();
        }

        private void UpdateReaderThemeButton()
        {
            try
            {
                if (DarkModeIcon == null || ReaderDarkModeBtn == null) return;

                if (_readerDarkMode)
                {
                    DarkModeIcon.Text = "\uE708"; // dark is on
                    DarkModeIcon.Foreground = BrushGreen;
                    ReaderDarkModeBtn.ToolTip = Tr("Dark mode: every page is darkened. Click to show pages in their normal colors.");
                }
                else
                {
                    DarkModeIcon.Text = "\uE706"; // light is on
                    DarkModeIcon.Foreground = BrushRead;
                    ReaderDarkModeBtn.ToolTip = Tr("Light mode: pages show their normal colors. Click to darken every page.");
                }
            }
            catch { }
        }

        // Applies or removes the dark mode script on the page the reader is showing.
        private async Task ApplyReaderThemeAsync()
        {
            try
            {
                if (!_webViewInitialized) return;
                var core = ArticleWebView?.CoreWebView2;
                if (core == null) return;

                if (_readerDarkMode)
                {
                    await core.ExecuteScriptAsync(DarkModeApplyJs);
                }
                else
                {
                    await core.ExecuteScriptAsync(DarkModeRemoveJs);
                    // Turning dark mode off reveals the reader at once, because no dark reveal is
                    // pending anymore.
                    RevealReader();
                }
            }
            catch { }
        }

        #endregion

        #region Wishlist

        // Wires the wishlist hearts of every Pulse surface to the view model, once, from the constructor.
        private void InitializeWishlist()
        {
            _vm.HookWishlist();

            // Mirror a wishlist change back onto the open game sheet / focus panel.
            _vm.WishlistChanged += (s, args) =>
            {
                if (GameSheet.IsOpen) GameSheet.RefreshWishlistLabel();
                if (GameFocusPanel.IsOpen) GameFocusPanel.RefreshWishlistLabel();
            };

            GameSheet.WishlistToggleRequested += (s, game) =>
            {
                _vm.ToggleWishlist(game);
                GameSheet.RefreshWishlistLabel();
            };
            PulseHeader.RowWishlistToggleRequested += (s, row) => _vm.ToggleWishlist(row);
            LatestGrid.WishlistToggleRequested += (s, title) => _vm.ToggleWishlist(title);
            YourGamesList.WishlistToggleRequested += (s, title) => _vm.ToggleWishlist(title);
            FreeGamesStrip.WishlistToggleRequested += (s, tile) => _vm.ToggleWishlist(tile);
            DealStrip.WishlistToggleRequested += (s, tile) => _vm.ToggleWishlist(tile);
            WishlistCard.EntryActivated += OnWishlistEntryActivated;
            // The header's wishlist button opens the full wishlist overlay.
            PulseHeader.WishlistRequested += (s, e) => OpenFullWishlist();
        }

        // A Wishlist card was clicked: open the game sheet for that entry. Store fields come
        // straight from the wishlist entry; a matching library game marks it owned.
        private void OnWishlistEntryActivated(object sender, string entryId)
        {
            if (string.IsNullOrWhiteSpace(entryId)) return;

            try
            {
                WishlistService wishlist = App.Services?.GetService<WishlistService>();
                // Entries are looked up by Id in a snapshot. An unknown or removed Id opens
                // nothing.
                WishlistGame entry = wishlist != null
                    ? wishlist.Snapshot().FirstOrDefault(g => g.Id == entryId)
                    : null;
                if (entry == null) return;

                string titleKey = PulseTitleKey.Normalize(entry.Title);
                var result = new PulseSearchResult
                {
                    Title = entry.Title ?? string.Empty,
                    SubLabel = entry.Platform ?? string.Empty,
                    InitialLetter = string.IsNullOrWhiteSpace(entry.Title) ? "?" : entry.Title.Substring(0, 1).ToUpperInvariant(),
                    Ownership = PulseOwnership.NotOwned,
                    ExternalStore = entry.ExternalStore ?? string.Empty,
                    ExternalId = entry.ExternalId ?? string.Empty,
                    StoreUrl = entry.StoreUrl ?? string.Empty,
                    ThumbnailPath = ResolveWishlistArt(entry),
                    KnownOffer = OfferFor(entry),
                    LibraryGame = FindLibraryGame(titleKey, entry.ExternalId ?? string.Empty)
                };

                // A matching library game overrides the platform, fills in missing art and marks
                // the game owned. Without a match, the wishlist's own fields stand and the game
                // shows as not owned.
                if (result.LibraryGame != null)
                {
                    if (!string.IsNullOrWhiteSpace(result.LibraryGame.Platform))
                    {
                        result.Platform = result.LibraryGame.Platform;
                        result.PlatformDisplay = PlatformDisplayNameConverter.ToDisplayName(result.LibraryGame.Platform);
                    }
                    if (string.IsNullOrWhiteSpace(result.ThumbnailPath) && !string.IsNullOrWhiteSpace(result.LibraryGame.CoverImagePath))
                        result.ThumbnailPath = result.LibraryGame.CoverImagePath;
                    result.Ownership = PulseOwnership.Owned;
                    // An app id is passed for ownership only when the entry's store is Steam.
                    // Other stores resolve by title alone.
                    string steamAppId = string.Equals(result.ExternalStore, "Steam", StringComparison.OrdinalIgnoreCase)
                        ? result.ExternalId
                        : string.Empty;
                    result.OwnedCopies = PulseOwnershipResolver.ResolveOwnedCopies(result.Title, steamAppId, LiveGames(), LiveHistory());
                }

                GameSheet.Show(result);
            }
            catch { }
        }

        // The entry's own picture, else the Steam header art for a numeric Steam app id.
        private static string ResolveWishlistArt(WishlistGame entry)
        {
            if (!string.IsNullOrWhiteSpace(entry.ThumbnailPath)) return entry.ThumbnailPath.Trim();

            bool isSteam = string.Equals(entry.ExternalStore, "Steam", StringComparison.OrdinalIgnoreCase);
            string appId = (entry.ExternalId ?? string.Empty).Trim();
            // Header art is built only for a Steam entry whose id is all digits. Any other entry
            // gets no picture.
            if (!isSteam || appId.Length == 0 || !appId.All(char.IsDigit)) return string.Empty;
            return "https://cdn.cloudflare.steamstatic.com/steam/apps/" + appId + "/header.jpg";
        }

        // The last price seen for the entry as a quote, or null when no price or store is known.
        private static PulsePriceQuote OfferFor(WishlistGame entry)
        {
            if (entry == null || !entry.LastSeenPriceCents.HasValue) return null;

            string store = (entry.LastSeenStore ?? string.Empty).Trim();
            // The store of the last seen price wins over the entry's external store. When both are
            // blank there is no quote, even with a price.
            if (store.Length == 0) store = (entry.ExternalStore ?? string.Empty).Trim();
            if (store.Length == 0) return null;

            return new PulsePriceQuote
            {
                StoreName = store,
                PriceCents = entry.LastSeenPriceCents.Value,
                RetailCents = entry.LastSeenPriceCents.Value,
                SavingsPercent = 0,
                DealUrl = (entry.StoreUrl ?? string.Empty).Trim(),
                FetchedUtc = entry.LastPriceCheckUtc ?? DateTime.UtcNow
            };
        }

        private void OpenFullWishlist()
        {
            try
            {
                if (Application.Current?.MainWindow is MainWindow main)
                    main.OpenWishlistOverlayFromPulse();
            }
            catch { }
        }

        #endregion

        static PulsePage()
        {
            // Shared brushes and fonts are built once per type. Each brush is frozen below, which
            // makes it read-only and usable from any thread.
            SegoeMdl2 = new FontFamily("Segoe MDL2 Assets");
            WiderDealsMaxAge = TimeSpan.FromMinutes(10);
            AllSectionTokens = new string[]
            {
                TokenForYou, TokenTopNews, TokenDeals, TokenFreeGames, TokenYourGames,
                TokenReviews, TokenGuides, TokenSaved,
            };
            FocusScrollDuration = TimeSpan.FromMilliseconds(420);
            FocusReadyTimeout = TimeSpan.FromSeconds(5);
            FocusReadyInterval = TimeSpan.FromMilliseconds(60);
            MinimumRefreshFeedback = TimeSpan.FromSeconds(2);
            RefreshBubbleHold = TimeSpan.FromSeconds(2.2);
            WideCandidatesTtl = TimeSpan.FromMinutes(5);
            RefreshEvery = TimeSpan.FromMinutes(2);
            ArrivalRefreshFloor = TimeSpan.FromSeconds(30);
            PlateHoldAtFinish = TimeSpan.FromMilliseconds(1400);
            PlatformTokens = new string[]
            {
                "Steam", "Epic", "Battlenet", "GOG", "Xbox", "EA", "Valdemex", "itch", "Riot", "PSN",
            };
            StoryRefreshPollInterval = TimeSpan.FromMilliseconds(250);
            StoryRefreshMinimumVisible = TimeSpan.FromSeconds(2);
            StoryRefreshTimeout = TimeSpan.FromSeconds(8);
            FeaturedRotationEvery = TimeSpan.FromSeconds(8);

            BrushBg050 = From(5, 5, 5);
            BrushCard0A = From(10, 10, 10);
            BrushCard0D = From(13, 13, 13);
            BrushBorder1E = From(30, 30, 30);
            BrushBorder2A = From(42, 42, 42);
            BrushGreen = From(0, 200, 83);
            BrushGreenDim = FromArgb(34, 0, 200, 83);
            BrushWhite = new SolidColorBrush(Colors.White);
            BrushRead = From(136, 136, 136);
            BrushGold = From(255, 215, 0);
            BrushMeta5A = From(90, 90, 90);
            BrushMeta3A = From(58, 58, 58);
            BrushDesc8A = From(138, 138, 138);
            BrushDescB0 = From(176, 176, 176);
            BrushPlaceholder = From(20, 20, 20);
            SegoeUI = new FontFamily("Segoe UI");

            // Frozen brushes cannot be changed. To alter a color, replace the brush itself rather
            // than its Color.
            BrushBg050.Freeze();
            BrushCard0A.Freeze();
            BrushCard0D.Freeze();
            BrushBorder1E.Freeze();
            BrushBorder2A.Freeze();
            BrushGreen.Freeze();
            BrushGreenDim.Freeze();
            BrushWhite.Freeze();
            BrushRead.Freeze();
            BrushGold.Freeze();
            BrushMeta5A.Freeze();
            BrushMeta3A.Freeze();
            BrushDesc8A.Freeze();
            BrushDescB0.Freeze();
            BrushPlaceholder.Freeze();
        }

        private static SolidColorBrush From(byte r, byte g, byte b)
        {
            return new SolidColorBrush(Color.FromRgb(r, g, b));
        }

        private static SolidColorBrush FromArgb(byte a, byte r, byte g, byte b)
        {
            return new SolidColorBrush(Color.FromArgb(a, r, g, b));
        }
    }
}
