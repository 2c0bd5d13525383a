/*
 * Shows one message in a card under an anchor strip and dismisses it when the user clicks outside
 * it. ShowFor builds a view model and picks a path. Plain bodies are drawn as TextBlock runs and
 * pill badges and animate in at once. HTML bodies go through BeginHtmlRender, which readies the
 * shared WebView2, rewrites image URLs to cached files, navigates, measures the page and then
 * calls FinishShow. Every show and hide bumps _generation, and async steps compare their captured
 * value to it so stale work stops. Link clicks inside the HTML are held in pending fields and
 * raised as events only after Hide's fade completes.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Animation;
using EvmeRen.Helpers.Messaging;
using EvmeRen.ViewModels.Messaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace EvmeRen.Controls
{
    // Inline message viewer positioned under the strip in MainWindow. Plain bodies
    // render in native TextBlocks; HTML broadcasts render in one long-lived WebView2
    // that is re-navigated per message (generation token) inside a measured, capped card.
    public partial class MessageDetailOverlay : UserControl
    {
        // --- Deep-link / web-link plumbing (message window → MainWindow) -----------
        private bool _webInit, _webWired;
        /// <summary>
        /// Set by OnDeepLinkClicked, cleared by ShowFor, and read and cleared once in Hide's
        /// fade-completion handler, which raises DeepLinkRequested with it.
        /// </summary>
        private string _pendingDeepLink;
        private string _pendingWebLink;
        /// <summary>
        /// Document height reported by MeasureStableAsync, or 240 when no positive height was
        /// measured; SizeWebHeight turns it into the WebView2 height.
        /// </summary>
        private double _measuredContentHeight;
        /// <summary>
        /// Card width limits for HTML: a host of 1000 gives min(760, max(360, 952)) = 760, and a
        /// host of 300 gives max(360, 252) = 360.
        /// </summary>
        private const double HtmlMaxWidth = 760;
        private const double HtmlMinWidth = 360;
        /// <summary>
        /// Virtual host name mapped to the image cache folder in EnsureWebAsync;
        /// LocalizeImagesAsync builds https URLs on this host.
        /// </summary>
        private const string MsgImgHost = "gsmsgimg.local";
        /// <summary>
        /// Remembered so the PreviewMouseDown handler can be detached from the same window it was
        /// attached to.
        /// </summary>
        private Window _hostWindow;
        public event Action<string> DeepLinkRequested;
        public event Action<string> WebLinkRequested;

        // ---- HTML render pipeline (resolve → measure-to-cap driver) ------------
        internal async void BeginHtmlRender(string bodyHtml, FrameworkElement anchor)
        {
            // Not awaited; every suspension re-checks the generation token so a stale
            // invocation can neither paint over a newer navigation nor reveal a blank
            // card. The card is parked off-screen while the content is measured.
            int gen = _generation;
            try
            {
                Canvas.SetLeft(Card, -100000);
                Canvas.SetTop(Card, 0);
                if (!await EnsureWebAsync())
                {
                    if (gen == _generation) FallbackPlain(anchor);
                    return;
                }
                if (gen != _generation) return;

                // Before the first layout ActualWidth is 0, so 1200 stands in and gives capW =
                // min(760, 1152) = 760.
                double hostW = ActualWidth > 0 ? ActualWidth : 1200;
                double capW = Math.Min(HtmlMaxWidth, Math.Max(HtmlMinWidth, hostW - 48));

                // Image downloads happen before navigation, so the page first loads with cached
                // file URLs and measurement waits only on local files.
                string localizedHtml = await LocalizeImagesAsync(bodyHtml);
                if (gen != _generation) return;

                Card.Width = capW;
                BroadcastWebView.Width = capW;
                // A fixed interim height keeps the control from keeping the previous message's
                // height while the new page loads and is measured.
                BroadcastWebView.Height = 240; // stop growing with old content
                // RunContinuationsAsynchronously stops the await below from resuming inline inside
                // the NavigationCompleted event handler.
                var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                void OnNav(object s, CoreWebView2NavigationCompletedEventArgs e) { try { tcs.TrySetResult(e.IsSuccess); } catch { } }
                BroadcastWebView.CoreWebView2.NavigationCompleted += OnNav;
                try
                {
                    BroadcastWebView.NavigateToString(WrapHtml(localizedHtml, capW));
                    // The wait ends on completion or after 10 s; the success flag is not read, so
                    // measuring goes ahead either way.
                    await Task.WhenAny(tcs.Task, Task.Delay(10000));
                }
                finally { try { BroadcastWebView.CoreWebView2.NavigationCompleted -= OnNav; } catch { } }
                if (gen != _generation) return;

                var (measuredW, measuredH) = await MeasureStableAsync(capW, gen);
                if (gen != _generation) return;
                // measuredW is not used; the card keeps capW, and a zero height falls back to 240.
                _measuredContentHeight = measuredH > 0 ? measuredH : 240;
                double cardW = capW;
                // Width goes back to auto so the control follows the card width that FinishShow
                // sets.
                BroadcastWebView.Width = double.NaN;

                FinishShow(cardW, anchor);
            }
            catch
            {
                // Any exception in the pipeline shows the plain layout, but only if no newer show
                // or hide has started.
                try { if (gen == _generation) FallbackPlain(anchor); } catch { }
            }
        }

        /// <summary>
        /// Two one-time steps under separate flags: _webInit creates the core once with creation
        /// properties, and _webWired applies settings and link handlers once. Returns false when
        /// the control or core is missing or any step throws.
        /// </summary>
        private async Task<bool> EnsureWebAsync()
        {
            try
            {
                if (BroadcastWebView == null) return false;
                if (!_webInit)
                {
                    // Matches the #0A0A0A page background set in WrapHtml.
                    BroadcastWebView.DefaultBackgroundColor = System.Drawing.Color.FromArgb(255, 10, 10, 10);
                    // CreationProperties only take effect when assigned before
                    // EnsureCoreWebView2Async creates the core.
                    BroadcastWebView.CreationProperties = new CoreWebView2CreationProperties
                    {
                        UserDataFolder = Helpers.WebView2DataFolder.GetPath("Messages"),
                        AdditionalBrowserArguments = "--disable-features=CalculateNativeWinOcclusion"
                    };
                    await BroadcastWebView.EnsureCoreWebView2Async();
                    _webInit = true;
                }
                // Wiring runs once per control, so the handlers are not added again for each
                // message that reuses the WebView2.
                if (!_webWired && BroadcastWebView.CoreWebView2 != null)
                {
                    // Control-mode message HTML: no native menu, no devtools, no browser
                    // chrome. Host-map the image cache so localized (offline) images render.
                    var core = BroadcastWebView.CoreWebView2;
                    try
                    {
                        core.Settings.AreDefaultContextMenusEnabled = false;
                        core.Settings.AreDevToolsEnabled = false;
                        core.Settings.IsStatusBarEnabled = false;
                        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
                    }
                    catch { }
                    try
                    {
                        // Lets https URLs on MsgImgHost load files from the image cache folder; a
                        // failure is swallowed and images keep their remote URLs.
                        core.SetVirtualHostNameToFolderMapping(
                            MsgImgHost,
                            Helpers.Imaging.MessageImageLoader.CacheFolder(),
                            CoreWebView2HostResourceAccessKind.Allow);
                    }
                    catch { }
                    // Intercept link navigation: deep-links close the card and are handed
                    // to MainWindow; other http/https links are cancelled in-window and
                    // surfaced via WebLinkRequested.
                    core.NavigationStarting += (s, e) =>
                    {
                        try
                        {
                            // about: and data: navigations pass through so the document loaded by
                            // NavigateToString is not cancelled.
                            var uri = e.Uri ?? string.Empty;
                            if (uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase) ||
                                uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                                return;
                            if (MainWindow.IsDeepLink(uri))
                            {
                                e.Cancel = true;
                                OnDeepLinkClicked(uri);
                                return;
                            }
                            // Only http and https are cancelled and raised; any other scheme that
                            // is not a deep link navigates normally.
                            if (uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                                uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                            {
                                e.Cancel = true;
                                OnWebLinkClicked(uri);
                            }
                        }
                        catch { }
                    };
                    // Handled = true stops a popup window. Deep links go to OnDeepLinkClicked, and
                    // any other non-blank URI, of any scheme, is raised as a web link.
                    core.NewWindowRequested += (s, e) =>
                    {
                        try
                        {
                            e.Handled = true;
                            var uri = e.Uri ?? string.Empty;
                            if (MainWindow.IsDeepLink(uri)) OnDeepLinkClicked(uri);
                            else if (!string.IsNullOrWhiteSpace(uri)) OnWebLinkClicked(uri);
                        }
                        catch { }
                    };
                    _webWired = true;
                }
                return BroadcastWebView.CoreWebView2 != null;
            }
            catch { return false; }
        }

        private async Task<(double w, double h)> MeasureStableAsync(double capW, int gen)
        {
            // Poll the #wrap width and document height until two consecutive samples
            // taken after the document and its images have loaded agree within 1 px.
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            // settledH is -1 until the first ready sample. With ready heights 300 then 300.4 the
            // second poll finds a gap under 1 and returns. With 300 then 340, 340 becomes the new
            // reference.
            double lastW = capW, lastH = 0, settledH = -1;
            for (int i = 0; i < 60; i++) // ~6 s safety cap
            {
                // A newer show or hide ends polling early; the caller checks the generation again
                // and discards the result.
                if (gen != _generation) return (lastW, lastH);
                try
                {
                    string res = (await BroadcastWebView.CoreWebView2.ExecuteScriptAsync(
                        "(function(){var w=document.getElementById('wrap');if(!w)return '0x0x0';" +
                        "var im=document.images,d=1,i;for(i=0;i<im.length;i++){if(!im[i].complete){d=0;break;}}" +
                        "var rd=document.readyState==='complete'?1:0;" +
                        "var de=document.documentElement,b=document.body,r=w.getBoundingClientRect();" +
                        "var h=Math.max(b?b.scrollHeight:0,Math.ceil(r.height));" +
                        "return Math.ceil(r.width)+'x'+h+'x'+((d&&rd)?1:0);})()")) ?.Trim('"') ?? "";
                    // The script returns width x height x readiness. A missing #wrap yields 0x0x0,
                    // and zero values leave the last samples unchanged.
                    var parts = res.Split('x');
                    if (parts.Length == 3)
                    {
                        if (double.TryParse(parts[0], System.Globalization.NumberStyles.Any, ci, out var pw) && pw > 0) lastW = pw;
                        if (double.TryParse(parts[1], System.Globalization.NumberStyles.Any, ci, out var ph) && ph > 0) lastH = ph;
                        // Readiness is 1 only when document.readyState is complete and every image
                        // reports complete, so heights taken while images load are never accepted
                        // as settled.
                        if (parts[2] == "1" && lastH > 0)
                        {
                            if (settledH > 0 && Math.Abs(lastH - settledH) < 1) return (lastW, lastH);
                            settledH = lastH;
                        }
                    }
                }
                catch { }
                // 60 polls with a 100 ms pause, plus script time, give the roughly 6 s cap.
                try { await Task.Delay(100); } catch { }
            }
            // If the height never settles, the last positive sample is used, or 0, which
            // BeginHtmlRender turns into 240.
            return (lastW, lastH);
        }

        /// <summary>
        /// Height is the measured content plus 14, capped by the card's MaxHeight minus the subject
        /// header and 2, never under 80. MaxHeight 600 and header 40 give avail 558: content 300
        /// gives 314, content 2000 gives 558. The avail floor is 120.
        /// </summary>
        internal void SizeWebHeight()
        {
            try
            {
                if (BroadcastWebView == null) return;
                double subjH = SubjectHeader?.ActualHeight ?? 0;
                double avail = Math.Max(120, Card.MaxHeight - subjH - 2);
                BroadcastWebView.Height = Math.Max(80, Math.Min(_measuredContentHeight + 14, avail));
            }
            catch { }
        }

        private async Task<string> LocalizeImagesAsync(string bodyHtml)
        {
            // Rewrite remote image URLs to the https://gsmsgimg.local host so the
            // message HTML shows already-fetched cache files. Each distinct URL is
            // fetched once, one after another, via MessageImageLoader.
            try
            {
                // Null input returns an empty string; empty input returns unchanged.
                if (string.IsNullOrEmpty(bodyHtml)) return bodyHtml ?? string.Empty;
                var matches = ImgSrcRe.Matches(bodyHtml);
                if (matches.Count == 0) return bodyHtml;
                var map = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (Match m in matches)
                {
                    // Group 2 is the URL; groups 1 and 3 hold the tag prefix and closing quote,
                    // which the replacement keeps.
                    var url = m.Groups[2].Value;
                    if (map.ContainsKey(url)) continue;
                    string local = null;
                    // A failed or throwing download leaves that URL out of the map, so its img
                    // keeps the remote address.
                    try { local = await Helpers.Imaging.MessageImageLoader.EnsureLocalAsync(url); } catch { }
                    // The returned path only marks success; the URL is built from CacheFileName
                    // under the mapped host.
                    if (local != null) map[url] = "https://" + MsgImgHost + "/" + Helpers.Imaging.MessageImageLoader.CacheFileName(url);
                }
                if (map.Count == 0) return bodyHtml;
                // Every occurrence of a mapped URL is replaced, including repeats skipped by the
                // ContainsKey check above.
                return ImgSrcRe.Replace(bodyHtml, mm =>
                    map.TryGetValue(mm.Groups[2].Value, out var repl) ? mm.Groups[1].Value + repl + mm.Groups[3].Value : mm.Value);
            }
            catch { return bodyHtml ?? string.Empty; }
        }

        /// <summary>
        /// Matches only absolute http(s) src values in single or double quotes inside img tags;
        /// unquoted or relative sources are left alone.
        /// </summary>
        private static readonly Regex ImgSrcRe = new Regex(
            "(<img\\b[^>]*?\\bsrc\\s*=\\s*[\"'])(https?://[^\"']+)([\"'])",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// #wrap is what MeasureStableAsync reads. It is inline-block inside a centered body, so it
        /// shrinks to its content up to the cap. A cap of 759.6 rounds to max-width 760.
        /// </summary>
        private static string WrapHtml(string bodyHtml, double capW)
        {
            int w = (int)Math.Round(capW);
            // 26px side padding keeps the content clear of the card edge.
            string css =
                "html,body{margin:0;padding:0;background:#0A0A0A;overflow-x:hidden;text-align:center;}" +
                "#wrap{display:inline-block;text-align:left;max-width:" + w + "px;padding:12px 26px 16px;box-sizing:border-box;color:#DDDDDD;font-family:'Segoe UI',sans-serif;font-size:14px;line-height:1.5;word-break:break-word;}" +
                "#wrap img{max-width:100%;height:auto;border-radius:8px;display:block;margin:18px auto 20px;}" +
                "#wrap p + img{margin-top:36px;}#wrap p{margin:9px 2px;}" +
                "#wrap h1,#wrap h2{color:#fff;margin:10px 0;}#wrap ul,#wrap ol{margin:6px 0 6px 22px;padding:0;}" +
                "#wrap a{color:#E6C15A;text-decoration:underline;text-decoration-color:rgba(230,193,90,.55);text-underline-offset:3px;cursor:pointer;}#wrap a:hover{text-decoration-color:#E6C15A;}" +
                "#wrap a[href^='gs://']{display:inline-block;text-decoration:none;padding:12px 34px;margin:8px 0;border:1px solid rgba(255,213,74,.6);border-radius:12px;box-shadow:0 2px 12px rgba(0,0,0,.35);transition:border-color .15s ease,box-shadow .15s ease,transform .08s ease;}#wrap a[href^='gs://']:hover{border-color:#FFD54A;box-shadow:0 0 18px rgba(255,213,74,.35);}#wrap a[href^='gs://']:active{transform:translateY(1px);}" +
                ".cr-metal,.gs-gold,.xp-teal{-webkit-background-clip:text;background-clip:text;-webkit-text-fill-color:transparent;color:transparent;font-weight:800;}" +
                ".cr-metal{background-image:linear-gradient(180deg,#69F0AE 0%,#00E060 50%,#00A344 50%,#0A7A34 100%);}" +
                ".gs-gold{background-image:linear-gradient(180deg,#FFE9A8 0%,#FFD54A 50%,#E6A81E 50%,#A9741A 100%);}" +
                ".xp-teal{background-image:linear-gradient(180deg,#B8F5FD 0%,#22D3EE 50%,#12A0BC 50%,#0A5A6B 100%);}" +
                "::-webkit-scrollbar{width:8px;height:8px;}" +
                "::-webkit-scrollbar-track{background:#0A0A0A;}" +
                "::-webkit-scrollbar-thumb{background:#2A2A2A;border-radius:4px;}" +
                "::-webkit-scrollbar-thumb:hover{background:#3A3A3A;}";
            // The base element resolves relative links to a fixed https origin, so clicking one
            // goes through the NavigationStarting http/https branch instead of loading in the
            // card.
            return "<!doctype html><html><head><meta charset='utf-8'>" +
                   "<meta name='color-scheme' content='dark'>" +
                   "<base href='https://evmeren.app/'>" +
                   "<style>" + css + "</style></head>" +
                   "<body><div id='wrap'>" + (bodyHtml ?? "") + "</div></body></html>";
        }

        /// <summary>
        /// Link handlers may be called off the UI thread, so the call is re-posted to the
        /// Dispatcher before touching state.
        /// </summary>
        private void OnDeepLinkClicked(string uri)
        {
            try
            {
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.BeginInvoke(new Action(() => OnDeepLinkClicked(uri)));
                    return;
                }
                // The link is only stored here; Hide's fade completion raises it after the card
                // has collapsed.
                _pendingDeepLink = uri;
                // Close the card first; the deep-link is raised once the close animation completes.
                Hide();
            }
            catch { }
        }

        /// <summary>
        /// Same path as deep links, ending in WebLinkRequested after the close animation.
        /// </summary>
        private void OnWebLinkClicked(string uri)
        {
            try
            {
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.BeginInvoke(new Action(() => OnWebLinkClicked(uri)));
                    return;
                }
                _pendingWebLink = uri;
                Hide();
            }
            catch { }
        }

        /// <summary>
        /// Used when WebView2 cannot start or the render throws. It switches the view model to its
        /// plain fallback and shows the card at the plain width.
        /// </summary>
        private void FallbackPlain(FrameworkElement anchor)
        {
            try
            {
                if (Card.DataContext is MessageDetailViewModel fvm)
                    fvm.MarkPlainFallback();
                double hostW = ActualWidth > 0 ? ActualWidth : 1200;
                // Host 800 gives min(620, max(360, 752)) = 620; host 300 gives 360.
                double cardW = Math.Min(620, Math.Max(HtmlMinWidth, hostW - 48));
                FinishShow(cardW, anchor);
            }
            catch { }
        }

        /// <summary>
        /// Set to whichever instance most recently raised Loaded.
        /// </summary>
        public static MessageDetailOverlay Current { get; private set; }

        public event EventHandler Opened;
        public event EventHandler Closed;

        public MessageDetailOverlay()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        /// <summary>
        /// Loaded can fire more than once. The handler moves only when the window changes, so
        /// PreviewMouseDown is never attached twice to the same window.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            Current = this;
            var win = Window.GetWindow(this);
            if (!ReferenceEquals(win, _hostWindow))
            {
                if (_hostWindow != null)
                    _hostWindow.PreviewMouseDown -= HostWindow_PreviewMouseDown;
                _hostWindow = win;
                if (_hostWindow != null)
                    _hostWindow.PreviewMouseDown += HostWindow_PreviewMouseDown;
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (_hostWindow != null)
            {
                _hostWindow.PreviewMouseDown -= HostWindow_PreviewMouseDown;
                _hostWindow = null;
            }
        }

        // Show the card for a message. `anchor` is the strip (placed under & right-aligned).
        public void ShowFor(MessageRowViewModel row, FrameworkElement anchor = null)
        {
            // A null row is ignored and leaves any open card unchanged.
            if (row == null) return;
            _dismissing = false;
            _generation++; // invalidates any in-flight dismiss / HTML render from a prior show
            _pendingDeepLink = null;
            // Clearing pending links stops a link clicked on an earlier card from being raised
            // when this card later closes.
            _pendingWebLink = null;

            var vm = new MessageDetailViewModel(row);
            Card.DataContext = vm;
            // Fills the rich TextBlocks for admin-action and referral-reward bodies before layout,
            // so their height counts in placement.
            BuildRichBody(vm);

            // HTML broadcasts are parked off-screen until measured, so WebView2 lays
            // out before the card lands at its final position.
            if (vm.IsHtmlBody)
            {
                Canvas.SetLeft(Card, -100000);
                Canvas.SetTop(Card, 0);
                BroadcastWebView.Visibility = Visibility.Visible; // mounted + laid out before measurement
            }
            else
            {
                BroadcastWebView.Visibility = Visibility.Collapsed;
            }

            Visibility = Visibility.Visible;
            // Forces layout so ActualWidth is current for the width math and WebView2 is laid out
            // before measuring.
            UpdateLayout();

            if (vm.IsHtmlBody)
            {
                // Not awaited; FinishShow or FallbackPlain runs later from inside the render,
                // guarded by the generation token.
                BeginHtmlRender(vm.Body, anchor);
            }
            else
            {
                // The image load is started but not awaited; the card is placed and animated at
                // once.
                vm.LoadImageAsync();
                double hostW = ActualWidth > 0 ? ActualWidth : 1200;
                double cardW = Math.Min(620, Math.Max(HtmlMinWidth, hostW - 48));
                FinishShow(cardW, anchor);
            }
        }

        /// <summary>
        /// Sets the width, anchors the card under the strip's right edge, clamps it to the host,
        /// sizes the HTML view, and opens the card. HTML opens instantly; plain opens with
        /// AnimateIn. It is the single place that raises Opened.
        /// </summary>
        internal void FinishShow(double cardW, FrameworkElement anchor)
        {
            var hostW = ActualWidth > 0 ? ActualWidth : 1200;
            var hostH = ActualHeight > 0 ? ActualHeight : 800;
            bool usingHtml = Card.DataContext is MessageDetailViewModel vm && vm.IsHtmlBody;

            Card.Width = cardW;
            // Hidden, unlike Collapsed, keeps the WebView2 in layout, so SubjectHeader and card
            // sizes stay meaningful while it is out of sight.
            if (usingHtml) BroadcastWebView.Visibility = Visibility.Hidden; // re-shown only after layout is final

            double x, y;
            if (anchor != null)
            {
                try
                {
                    // An anchor at x=900 with width 300 and card width 620 puts the card's left at
                    // 580, so both right edges line up at 1200.
                    var t = anchor.TransformToVisual(this);
                    var p = t.Transform(new Point(0, 0));
                    double aw = anchor.RenderSize.Width;
                    double ah = anchor.RenderSize.Height;
                    x = p.X + aw - cardW;   // right-align under the strip
                    y = p.Y + ah + 2;
                }
                catch { x = hostW - cardW - 24; y = 58; }
            }
            else
            {
                x = hostW - cardW - 24;
                y = 58;
            }

            // With host height 800 and y 58, MaxHeight is 726. The 220 floor holds on short hosts
            // even if the card then runs past the bottom.
            Card.MaxHeight = Math.Max(220, hostH - y - 16);
            // Layout first, so SubjectHeader.ActualHeight and MaxHeight are current when
            // SizeWebHeight reads them.
            UpdateLayout();
            if (usingHtml)
            {
                // Final height in the same pass as placement.
                SizeWebHeight();
            }

            // Keep the card inside the host horizontally and below the top edge.
            double maxX = Math.Max(12, hostW - cardW - 12);
            // With host 500 and card 620, maxX is max(12, -132) = 12, so a card wider than the
            // host is pinned to the left margin.
            x = Math.Min(Math.Max(x, 12), maxX);
            if (y < 12) y = 12;

            Canvas.SetLeft(Card, x);
            Canvas.SetTop(Card, y);
            // The top-right origin makes the scale grow and shrink toward the corner that sits
            // under the strip.
            Card.RenderTransformOrigin = new Point(1, 0);
            if (usingHtml)
            {
                // HTML cards open instantly at full scale and opacity.
                CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                // Removing the animations with null first is needed because a held animation value
                // would override these local values.
                CardScale.ScaleX = 1;
                CardScale.ScaleY = 1;
                Card.BeginAnimation(OpacityProperty, null);
                Card.Opacity = 1;
                UpdateLayout();
                BroadcastWebView.Visibility = Visibility.Visible;
            }
            else
            {
                AnimateIn();
            }
            Opened?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Plain cards fade 0 to 1 over 150 ms and scale 0.9 to 1 over 170 ms, starting from the
        /// 0.9 state that Hide's completion leaves.
        /// </summary>
        private void AnimateIn()
        {
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150)) { EasingFunction = ease };
            var scale = new DoubleAnimation(0.9, 1, TimeSpan.FromMilliseconds(170)) { EasingFunction = ease };
            SmoothMotion.HoldFor(Card, 170, 1);
            Card.BeginAnimation(OpacityProperty, fade);
            CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, scale);
            CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, scale);
        }

        /// <summary>
        /// Incremented by ShowFor and Hide. Async render steps and fade completions capture it and
        /// stop when it has moved on.
        /// </summary>
        private int _generation;
        /// <summary>
        /// True from the start of the close animation until its completion handler runs; ShowFor
        /// resets it.
        /// </summary>
        private bool _dismissing;

        public void Hide()
        {
            // A second Hide during the fade, or a Hide while not visible, collapses at once. The
            // pending fade completion still matches the generation and raises Closed and any link.
            if (_dismissing || Visibility != Visibility.Visible)
            {
                Visibility = Visibility.Collapsed;
                return;
            }
            _dismissing = true;
            int gen = ++_generation;
            var ease = new CubicEase { EasingMode = EasingMode.EaseIn };
            // The fade starts from the current opacity, so closing mid fade-in does not jump to
            // fully opaque.
            var fade = new DoubleAnimation(Card.Opacity, 0, TimeSpan.FromMilliseconds(120)) { EasingFunction = ease };
            var scale = new DoubleAnimation(1, 0.94, TimeSpan.FromMilliseconds(120)) { EasingFunction = ease };
            fade.Completed += (_, __) =>
            {
                if (gen != _generation) return; // a newer show superseded this close
                Card.BeginAnimation(OpacityProperty, null);
                CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                // Resets to the values AnimateIn starts from, so the next plain show animates from
                // the same place.
                Card.Opacity = 0;
                CardScale.ScaleX = 0.9;
                CardScale.ScaleY = 0.9;
                Visibility = Visibility.Collapsed;
                _dismissing = false;
                // Closed is raised before the link events, and both after Visibility is Collapsed,
                // so handlers see the card already gone.
                Closed?.Invoke(this, EventArgs.Empty);
                var dl = _pendingDeepLink;
                if (dl != null) { _pendingDeepLink = null; DeepLinkRequested?.Invoke(dl); }
                var wl = _pendingWebLink;
                if (wl != null) { _pendingWebLink = null; WebLinkRequested?.Invoke(wl); }
            };
            Card.BeginAnimation(OpacityProperty, fade);
            CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, scale);
            CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, scale);
        }

        // Click anywhere outside the card dismisses.
        private void HostWindow_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clicks while hidden or already closing are ignored.
            if (Visibility != Visibility.Visible || _dismissing) return;
            var src = e.OriginalSource as DependencyObject;
            // Preview events tunnel before the card sees them, so clicks inside the card are told
            // apart by walking up from the original source.
            if (src != null && IsDescendantOf(src, Card)) return;
            Hide();
        }

        /// <summary>
        /// Marking the bubbling MouseDown handled keeps clicks inside the card from reaching
        /// elements above it.
        /// </summary>
        private void Card_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Consume inside-card clicks.
            e.Handled = true;
        }

        // ---------- Plain-body rich rendering (pills / tints) ----------

        private void BuildRichBody(MessageDetailViewModel vm)
        {
            // Only admin-action and referral-reward bodies are rendered here; other kinds leave
            // both TextBlocks untouched.
            if (vm.IsAdminAction && RichBodyText != null)
                RenderSegments(RichBodyText, vm.BodySegments, vm, allowPill: true);
            else if (vm.IsReferralReward && RichReferralText != null)
                RenderSegments(RichReferralText, vm.BodySegments, vm, allowPill: false);
        }

        private void RenderSegments(TextBlock target, IReadOnlyList<BodySegment> segments, MessageDetailViewModel vm, bool allowPill)
        {
            target.Inlines.Clear();
            // A missing resource gives null, and AddRuns then leaves that text in the default
            // foreground.
            Brush crBrush = TryFindResource("CrMetalGreenTextBrush") as Brush;
            Brush gsBrush = TryFindResource("GsMetalGoldTextBrush") as Brush;
            Brush xpBrush = TryFindResource("XpMetalBlueTextBrush") as Brush;

            foreach (var seg in segments)
            {
                // With allowPill false, a pill segment is not skipped; its text falls through to
                // the tint checks below and renders as text.
                if (seg.IsPill && allowPill)
                {
                    var badge = new ProFlairBadge
                    {
                        Margin = new Thickness(2, 0, 2, 0),
                        IsAdmin = vm.PillIsAdmin,
                        IsModerator = vm.PillIsModerator,
                        IsFounder = vm.PillIsFounder,
                        IsPro = vm.PillIsPro
                    };
                    target.Inlines.Add(new InlineUIContainer(badge) { BaselineAlignment = BaselineAlignment.Center });
                    continue;
                }
                if (seg.IsCr) AddRuns(target, seg.Text, crBrush);
                else if (seg.IsGs) AddRuns(target, seg.Text, gsBrush);
                else if (seg.IsXp) AddRuns(target, seg.Text, xpBrush);
                else AddRuns(target, seg.Text, null);
            }
        }

        private static void AddRuns(TextBlock target, string text, Brush brush)
        {
            // Splits on newline, adding a LineBreak between pieces and skipping empty pieces:
            // "a\n\nb" yields Run a, LineBreak, LineBreak, Run b.
            if (string.IsNullOrEmpty(text)) return;
            var lines = text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                if (i > 0) target.Inlines.Add(new LineBreak());
                if (lines[i].Length == 0) continue;
                var run = new Run(lines[i]);
                if (brush != null) run.Foreground = brush;
                target.Inlines.Add(run);
            }
        }

        /// <summary>
        /// Runs and other content elements are not Visuals, so for them the walk uses the logical
        /// parent to reach the containing TextBlock and then the card.
        /// </summary>
        private static bool IsDescendantOf(DependencyObject node, DependencyObject ancestor)
        {
            while (node != null)
            {
                if (ReferenceEquals(node, ancestor)) return true;
                node = node is Visual || node is System.Windows.Media.Media3D.Visual3D
                    ? System.Windows.Media.VisualTreeHelper.GetParent(node)
                    : LogicalTreeHelper.GetParent(node);
            }
            return false;
        }
    }
}
