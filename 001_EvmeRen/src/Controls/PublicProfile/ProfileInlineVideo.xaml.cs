/*
 * Plays a profile's video embed in a WebView2 that floats in an overlay layer above an anchor
 * element, so the video seems to sit inside the profile while it is drawn over it. PlayOver mounts
 * the control and prepares the browser once. It then navigates to a host page that OnPageRequested
 * generates on the fly, wrapping the player URL in an iframe. From then on Follow keeps the
 * overlay on the anchor's visible part as layout, scrolling and airspace change, and Stop tears
 * everything down when the anchor goes away. An injected script posts JSON messages that drive the
 * right-click event, a one-minute watch tracker and full screen, and a static field makes a new
 * start stop whichever instance was playing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using EvmeRen.Helpers;
using EvmeRen.Models.Profile;
using EvmeRen.Services.Server;

namespace EvmeRen.Controls.PublicProfile;

public partial class ProfileInlineVideo : UserControl
{
    /// <summary>
    /// Host and path that OnPageRequested answers. They must agree with the URL PlayOver navigates
    /// to and with the resource filter added in EnsurePlayerAsync, or the host page is never
    /// generated.
    /// </summary>
    private const string PageHost = "evmeren.app";
    private const string PagePath = "/gs-inline-video";
    /// <summary>
    /// Non-empty only between a successful navigation in PlayOver and the next Stop. Follow treats
    /// an empty value as nothing to place and returns at once.
    /// </summary>
    private string _currentUrl = string.Empty;
    /// <summary>
    /// Z-index for normal anchored playback. Full screen swaps in ZFullScreen, and LeaveFullScreen
    /// puts this value back.
    /// </summary>
    private const int ZAnchored = 98000;

    /// <summary>
    /// Set once the CoreWebView2 exists. After that EnsurePlayerAsync returns immediately, so the
    /// event handlers and the injected script are registered only on the first start.
    /// </summary>
    private bool _webReady;
    /// <summary>
    /// Guards the async void PlayOver, so a second call made while the first is awaiting the
    /// browser returns without touching anything.
    /// </summary>
    private bool _starting;
    private FrameworkElement? _anchor;
    /// <summary>
    /// Shared by all instances: the control currently playing, which a new PlayOver on another
    /// instance stops first.
    /// </summary>
    private static ProfileInlineVideo? _playing;
    /// <summary>
    /// The most recently created frame of the host page, which is the player iframe. Playback and
    /// full-screen scripts run in it and do nothing while it is null.
    /// </summary>
    private CoreWebView2Frame? _videoFrame;
    /// <summary>
    /// Keeps the BrowserAirspace subscription to one, however often PlayOver and Stop run.
    /// </summary>
    private bool _airspaceHooked;

    /// <summary>
    /// Every ScrollViewer above the anchor, nearest first, each subscribed to ScrollChanged.
    /// TryVisibleBox clips the anchor to all of their viewports.
    /// </summary>
    private readonly List<ScrollViewer> _scrollers = new();
    /// <summary>
    /// Last box written to Margin, Width and Height, in host coordinates. Resetting it to
    /// Rect.Empty makes the next Follow rewrite the placement, because Same never matches an empty
    /// rect.
    /// </summary>
    private Rect _placed = Rect.Empty;

    private static string Tr(string key) => EvmeRen.Helpers.Localization.LocalizationManager.Tr(key);

    public ProfileInlineVideo()
    {
        InitializeComponent();
        // Placement works by a left/top margin inside the overlay host, which needs top-left
        // alignment rather than stretch.
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Top;
        // LayoutUpdated is raised after every layout pass anywhere in the tree, so Follow runs
        // very often. It stays cheap while idle because it returns at once on an empty
        // _currentUrl.
        LayoutUpdated += (_, _) => Follow();
    }

    /// <summary>
    /// Claims the playing slot, hooks the anchor, its scrollers and the airspace, resets the watch
    /// tracker and mounts the overlay before the first await. Only then is the browser prepared and
    /// the host page loaded. Failures either fall back to ProfileLinksBlock.Open or show a status
    /// message, and finally always clears _starting.
    /// </summary>
    public async void PlayOver(FrameworkElement anchor, ProfileEmbed embed)
    {
        // Null arguments are ignored without any side effect.
        if (anchor == null || embed == null) return;
        var url = embed.PlayerUrl;
        if (string.IsNullOrWhiteSpace(url))
        {
            // An embed with no player URL cannot play inline, so its page URL goes to
            // ProfileLinksBlock.Open and any playback on this control is stopped.
            ProfileLinksBlock.Open(embed.Url);
            Stop();
            return;
        }
        // Checked before any state changes, so an overlapping call leaves the start already in
        // progress undisturbed.
        if (_starting) return;
        _starting = true;
        try
        {
            var previous = _playing;
            // Stopping the previous instance first lets it leave its own full screen and unmount
            // before this one takes the slot.
            if (previous != null && !ReferenceEquals(previous, this)) previous.Stop();
            _playing = this;
            // The old anchor must be unhooked here, while _anchor still holds it; WatchAnchor only
            // unhooks whatever _anchor holds when it runs, which by then is the new anchor.
            UnwatchAnchor();
            _anchor = anchor;
            WatchAnchor();
            WatchScrollers();
            WatchAirspace();

            // The watch state starts fresh for each start. Only YouTube embeds get a video id, so
            // other kinds run the timer but never record anything.
            _watchReallyPlaying = false;
            _watchContinuousSeconds = 0;
            _watchReported = false;
            _watchVideoId = embed.Kind == ProfileEmbedKind.YouTube
                ? (embed.Id ?? string.Empty).Trim()
                : string.Empty;
            StartWatchTimer();

            // If the overlay layer cannot take the control, the page URL is opened instead and
            // everything hooked above is undone by Stop.
            if (!OverlayHost.Mount(this, ZAnchored))
            {
                ProfileLinksBlock.Open(embed.Url);
                Stop();
                return;
            }

            HorizontalAlignment = HorizontalAlignment.Left;
            VerticalAlignment = VerticalAlignment.Top;
            // Forces the next Follow to write a placement even when the new box matches the old
            // one.
            _placed = Rect.Empty;

            // The anchor is scrolled into view first, so the box Follow computes is not clipped
            // away by its scrollers.
            try { anchor.BringIntoView(); } catch { }
            // Follow returns at once while _currentUrl is still empty from an earlier Stop. On a
            // restart over the same control, it repositions for the new anchor.
            Follow();

            StatusText.Text = Tr("Starting the video...");
            StatusText.Visibility = Visibility.Visible;
            // The browser stays collapsed while the status text is shown; Follow makes it visible
            // again after navigation.
            Player.Visibility = Visibility.Collapsed;

            // The first call creates the browser and can take a while; later calls return at once.
            var ready = await EnsurePlayerAsync();
            if (!ready)
            {
                // The control stays mounted with this message as its only visible content.
                StatusText.Text = Tr("This video cannot be played inside the app on this PC. It has been opened in your browser instead.");
                ProfileLinksBlock.Open(embed.Url);
                return;
            }

            _currentUrl = url;
            // The player URL travels as the src query value, escaped so its own separators
            // survive. For example, "v?a=1&b=2" becomes "v%3Fa%3D1%26b%3D2", and QueryValue
            // unescapes it back in OnPageRequested.
            Player.CoreWebView2.Navigate("https://evmeren.app/gs-inline-video?src=" + Uri.EscapeDataString(url));
            StatusText.Visibility = Visibility.Collapsed;
            // SetDrawn skips when the requested state equals _lastDrawn. Setting _lastDrawn to the
            // opposite of the expected state makes the Follow below always apply visibility to the
            // control and to the Player collapsed earlier.
            _lastDrawn = !ShouldBeDrawn();
            Follow();
        }
        catch
        {
            StatusText.Text = Tr("This video could not be started. Please try again in a moment.");
            StatusText.Visibility = Visibility.Visible;
            Player.Visibility = Visibility.Collapsed;
        }
        finally
        {
            _starting = false;
        }
    }

    /// <summary>
    /// Set while a deferred Stop is queued, so a burst of visibility, unload and Follow triggers
    /// queues only one Stop.
    /// </summary>
    private bool _stopQueued;

    /// <summary>
    /// Queues Stop on the dispatcher at Background priority instead of running it inside the event
    /// or layout pass that noticed the anchor was gone. If queueing throws, it stops synchronously
    /// instead.
    /// </summary>
    private void StopDeferred()
    {
        if (_stopQueued) return;
        _stopQueued = true;
        try
        {
            Dispatcher.BeginInvoke(new Action(() => { _stopQueued = false; Stop(); }),
                DispatcherPriority.Background);
        }
        catch
        {
            _stopQueued = false;
            Stop();
        }
    }

    /// <summary>
    /// Safe to call repeatedly or on a control that never started, since each step checks or guards
    /// its own state. Full screen is left first, so the app window and key hook are restored while
    /// the control is still mounted. The browser and _webReady are kept, so a later PlayOver reuses
    /// the same CoreWebView2 and its handlers.
    /// </summary>
    public void Stop()
    {
        LeaveFullScreen();
        // Clears the shared slot only if it still points here, so stopping an old instance cannot
        // clear a newer one.
        if (ReferenceEquals(_playing, this)) _playing = null;
        _currentUrl = string.Empty;
        _placed = Rect.Empty;
        UnwatchAnchor();
        UnwatchScrollers();
        UnwatchAirspace();
        _anchor = null;

        StopWatchTimer();
        _watchReallyPlaying = false;
        _watchContinuousSeconds = 0;
        _watchVideoId = string.Empty;

        try
        {
            // Navigating to about:blank unloads the host page and its iframe, which ends playback
            // and sound.
            if (_webReady && Player?.CoreWebView2 != null)
                Player.CoreWebView2.Navigate("about:blank");
        }
        catch { }
        try
        {
            if (Player != null) Player.Visibility = Visibility.Collapsed;
        }
        catch { }
        try
        {
            OverlayHost.Unmount(this);
        }
        catch { }
        try
        {
            // Raised last, after every field is reset; a throwing subscriber cannot interrupt the
            // teardown.
            Stopped?.Invoke();
        }
        catch { }
    }

    public event Action? Stopped;

    /// <summary>
    /// Creates the CoreWebView2 on first use and wires its settings, script and events. Returns
    /// false if the Player is missing or creation fails. Later calls return true at once through
    /// _webReady, so nothing is subscribed twice.
    /// </summary>
    private async Task<bool> EnsurePlayerAsync()
    {
        try
        {
            if (Player == null) return false;
            if (_webReady) return true;

            Player.DefaultBackgroundColor = System.Drawing.Color.Black;
            // CreationProperties only take effect when set before EnsureCoreWebView2Async creates
            // the browser. The autoplay argument lets the video start without a user gesture, and
            // the user data folder comes from WebView2DataFolder under the "ProfileVideo" name.
            Player.CreationProperties = new CoreWebView2CreationProperties
            {
                UserDataFolder = WebView2DataFolder.GetPath("ProfileVideo"),
                AdditionalBrowserArguments = "--autoplay-policy=no-user-gesture-required"
            };
            await Player.EnsureCoreWebView2Async();
            _webReady = Player.CoreWebView2 != null;
            if (!_webReady) return false;

            // Match the browser's own chrome to the app's dark palette.
            var core = Player.CoreWebView2;
            WebView2DarkScheme.Apply(core);

            try
            {
                // The browser's own menus, tools, status bar and accelerator keys are turned off;
                // the page script's contextmenu listener posts a videoMenu message instead.
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            }
            catch { }

            // In-page helpers: idle cursor hiding, click and full screen handling,
            // dark menus, best quality, context menu and play-state reporting.
            try
            {
                await core.AddScriptToExecuteOnDocumentCreatedAsync(_cursorIdleEmbedJs);
            }
            catch { }

            // The page that hosts the embed is served from a filtered virtual host.
            try
            {
                // Only document requests to this host reach OnPageRequested, so the player iframe
                // and its resources on other hosts load without passing through the filter.
                core.AddWebResourceRequestedFilter("https://evmeren.app/*", CoreWebView2WebResourceContext.Document);
                core.WebResourceRequested += OnPageRequested;
            }
            catch { }

            // Follow the page's full screen state so the control can cover the
            // whole window.
            try
            {
                core.ContainsFullScreenElementChanged += OnFullScreenChanged;
            }
            catch { }

            // The page and its frames post JSON messages (context menu, play
            // state, diagnostics); the created frame is kept for playback scripts.
            try
            {
                core.WebMessageReceived += (_, e) => OnPageMessage(e);
                // Each new frame overwrites _videoFrame and gets its own message handler, so the
                // player frame's messages reach OnPageMessage as well.
                core.FrameCreated += (_, fe) =>
                {
                    try
                    {
                        _videoFrame = fe.Frame;
                        fe.Frame.WebMessageReceived += (_, me) => OnPageMessage(me);
                    }
                    catch { }
                };
            }
            catch { }

            // Popups never open a second window; they go to the browser instead.
            try
            {
                core.NewWindowRequested += (_, e) =>
                {
                    // Marking the request handled stops WebView2 from opening its own popup
                    // window.
                    e.Handled = true;
                    try { ProfileLinksBlock.Open(e.Uri); } catch { }
                };
            }
            catch { }

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Runs in each new document. It hides the cursor after 3 s without mouse movement or while the
    /// player has its autohide class. It delays a single click on the picture by 250 ms so a double
    /// click can cancel it and toggle full screen. It replays that click to the player and calls
    /// play or pause itself if the paused state is unchanged 120 ms later. It also leaves full
    /// screen on Escape, F11 or Alt+Enter, repaints light menus dark, picks the first listed
    /// quality level, and posts videoMenu, playState, clickProbe and fsState messages.
    /// </summary>
    private const string _cursorIdleEmbedJs =
        "(function(){"
        + "  if (window.__gsCursorIdle) return; window.__gsCursorIdle = true;"
        + "  var t = null;"
        + "  function hide(){ try { document.documentElement.style.cursor = 'none'; } catch (e) {} }"
        + "  function show(){"
        + "    try { document.documentElement.style.cursor = ''; } catch (e) {}"
        + "    if (t) { clearTimeout(t); }"
        + "    t = setTimeout(hide, 3000);"
        + "  }"
        + "  document.addEventListener('mousemove', show, true);"
        + "  document.addEventListener('mousedown', show, true);"
        + "  show();"
        + "  try {"
        + "    var attach = function(){"
        + "      var p = document.querySelector('.html5-video-player');"
        + "      if (!p) { return false; }"
        + "      var sync = function(){"
        + "        if (p.className && p.className.indexOf('ytp-autohide') >= 0) { hide(); }"
        + "        else { try { document.documentElement.style.cursor = ''; } catch (e) {} }"
        + "      };"
        + "      new MutationObserver(sync).observe(p, { attributes: true, attributeFilter: ['class'] });"
        + "      sync();"
        + "      return true;"
        + "    };"
        + "    if (!attach()) {"
        + "      var tries = 0;"
        + "      var iv = setInterval(function(){ if (attach() || ++tries > 40) { clearInterval(iv); } }, 250);"
        + "    }"
        + "  } catch (e) {}"
        + "  try {"
        + "    var clickHold = 0;"
        + "    var INTERACTIVE = 'button,[role=button],a,input,select,textarea,[role=slider],[role=menu],[role=menuitem],[role=menuitemradio],[role=menuitemcheckbox],[role=option],[role=listbox],[role=dialog],[role=tab],[role=checkbox]';"
        + "    var onPicture = function(t){"
        + "      try { return !!t && t.nodeType === 1 && !(t.closest && t.closest(INTERACTIVE)); }"
        + "      catch (e) { return false; }"
        + "    };"
        + "    var gsp = function(){"
        + "      try { return document.querySelector('.html5-video-player'); } catch (e) { return null; }"
        + "    };"
        + "    var exitFs = function(){"
        + "      var p = gsp();"
        + "      try {"
        + "        if (document.fullscreenElement && p && typeof p.toggleFullscreen === 'function') {"
        + "          p.toggleFullscreen(); return;"
        + "        }"
        + "      } catch (e) {}"
        + "      try {"
        + "        if (document.fullscreenElement && document.exitFullscreen) { document.exitFullscreen(); }"
        + "      } catch (e) {}"
        + "    };"
        + "    var toggleFs = function(){"
        + "      if (document.fullscreenElement) { exitFs(); return; }"
        + "      var p = gsp();"
        + "      try { if (p && typeof p.toggleFullscreen === 'function') { p.toggleFullscreen(); return; } }"
        + "      catch (e) {}"
        + "      try {"
        + "        var b = document.querySelector('.ytp-fullscreen-button');"
        + "        if (b && b.click) { b.click(); return; }"
        + "      } catch (e) {}"
        + "      try {"
        + "        var t = p || document.documentElement;"
        + "        if (t.requestFullscreen) { t.requestFullscreen(); }"
        + "      } catch (e) {}"
        + "    };"
        + "    document.addEventListener('keydown', function(ev){"
        + "      try {"
        + "        if (!document.fullscreenElement) { return; }"
        + "        var k = ev.key;"
        + "        var leave = (k === 'Escape') || (k === 'F11') || ((k === 'Enter') && ev.altKey);"
        + "        if (!leave) { return; }"
        + "        ev.preventDefault(); ev.stopPropagation();"
        + "        exitFs();"
        + "      } catch (e) {}"
        + "    }, true);"
        + "    var togglePlay = function(cx, cy){"
        + "      var v = document.querySelector('video');"
        + "      if (!v) { return; }"
        + "      var wasPaused = v.paused;"
        + "      try {"
        + "        var target = gsp() || v;"
        + "        var m = new MouseEvent('click', {"
        + "          bubbles: true, cancelable: true, view: window, clientX: cx || 0, clientY: cy || 0"
        + "        });"
        + "        m.__gsReplay = true;"
        + "        target.dispatchEvent(m);"
        + "      } catch (e) {}"
        + "      setTimeout(function(){"
        + "        try {"
        + "          if (v.paused !== wasPaused) { return; }"
        + "          if (wasPaused) { v.play(); } else { v.pause(); }"
        + "        } catch (e) {}"
        + "      }, 120);"
        + "    };"
        + "    var probeClick = function(t, acted){"
        + "      try {"
        + "        if (!document.fullscreenElement) { return; }"
        + "        var msg = JSON.stringify({"
        + "          kind: 'clickProbe',"
        + "          fs: true,"
        + "          acted: !!acted,"
        + "          tag: (t && t.tagName) ? String(t.tagName) : '',"
        + "          cls: (t && t.className) ? String(t.className).substring(0, 120) : ''"
        + "        });"
        + "        if (window.chrome && window.chrome.webview) { window.chrome.webview.postMessage(msg); }"
        + "      } catch (e) {}"
        + "    };"
        + "    document.addEventListener('click', function(ev){"
        + "      try {"
        + "        if (ev.__gsReplay) { return; }"
        + "        var mine = onPicture(ev.target);"
        + "        probeClick(ev.target, mine);"
        + "        if (!mine) { return; }"
        + "        var v = document.querySelector('video');"
        + "        if (!v) { return; }"
        + "        ev.preventDefault(); ev.stopPropagation();"
        + "        if (clickHold) { clearTimeout(clickHold); clickHold = 0; return; }"
        + "        var cx = ev.clientX, cy = ev.clientY;"
        + "        clickHold = setTimeout(function(){"
        + "          clickHold = 0;"
        + "          try { togglePlay(cx, cy); } catch (e) {}"
        + "        }, 250);"
        + "      } catch (e) {}"
        + "    }, true);"
        + "    document.addEventListener('dblclick', function(ev){"
        + "      try {"
        + "        if (ev.__gsReplay) { return; }"
        + "        if (!onPicture(ev.target)) { return; }"
        + "        ev.preventDefault(); ev.stopPropagation();"
        + "        if (clickHold) { clearTimeout(clickHold); clickHold = 0; }"
        + "        toggleFs();"
        + "      } catch (e) {}"
        + "    }, true);"
        + "    document.addEventListener('fullscreenchange', function(){"
        + "      try {"
        + "        if (!document.fullscreenElement) { return; }"
        + "        var wake = function(){"
        + "          try {"
        + "            var t = gsp() || document.documentElement;"
        + "            t.dispatchEvent(new MouseEvent('mousemove', {"
        + "              bubbles: true, cancelable: true, view: window"
        + "            }));"
        + "          } catch (e) {}"
        + "        };"
        + "        wake();"
        + "        setTimeout(wake, 300);"
        + "        setTimeout(function(){"
        + "          try {"
        + "            var p = gsp();"
        + "            var bar = document.querySelector('.ytp-chrome-bottom');"
        + "            var r = bar ? bar.getBoundingClientRect() : null;"
        + "            var cs = bar ? getComputedStyle(bar) : null;"
        + "            var msg = JSON.stringify({"
        + "              kind: 'fsState',"
        + "              fs: !!document.fullscreenElement,"
        + "              href: String(location.href).substring(0, 300),"
        + "              bar: !!bar,"
        + "              opacity: cs ? cs.opacity : '',"
        + "              w: r ? Math.round(r.width) : 0,"
        + "              h: r ? Math.round(r.height) : 0,"
        + "              btns: document.querySelectorAll('button').length,"
        + "              ctrls: document.querySelectorAll('[class*=control]').length,"
        + "              cls: (p && p.className) ? String(p.className).substring(0, 200) : ''"
        + "            });"
        + "            if (window.chrome && window.chrome.webview) { window.chrome.webview.postMessage(msg); }"
        + "          } catch (e) {}"
        + "        }, 1200);"
        + "      } catch (e) {}"
        + "    }, true);"
        + "  } catch (e) {}"
        + "  try {"
        + "    var pre = document.createElement('style');"
        + "    pre.textContent ="
        + "      '[role=menu],[role=menubar],[role=dialog],[role=listbox],[role=tooltip],' +"
        + "      '[role=menuitem],[role=menuitemradio],[role=menuitemcheckbox],[role=option],' +"
        + "      '[role=alert],[role=status] {' +"
        + "      ' background-color: #0E0E0E !important; color: #F2F2F2 !important;' +"
        + "      ' border-color: #242424 !important; }';"
        + "    (document.head || document.documentElement).appendChild(pre);"
        + "  } catch (e) {}"
        + "  try {"
        + "    var DARK_BG = '#0E0E0E', DARK_TEXT = '#F2F2F2', DARK_EDGE = '#242424';"
        + "    var rgb = function(c){"
        + "      var m = c && c.match(/rgba?\\((\\d+)[,\\s]+(\\d+)[,\\s]+(\\d+)(?:[,\\s/]+([\\d.]+))?/);"
        + "      if (!m) { return null; }"
        + "      var a = (m[4] === undefined) ? 1 : parseFloat(m[4]);"
        + "      return { r: +m[1], g: +m[2], b: +m[3], a: a };"
        + "    };"
        + "    var isLight = function(c){"
        + "      var v = rgb(c);"
        + "      return !!v && v.a >= 0.5 && v.r > 200 && v.g > 200 && v.b > 200;"
        + "    };"
        + "    var isDarkInk = function(c){"
        + "      var v = rgb(c);"
        + "      return !!v && v.a >= 0.5 && v.r < 120 && v.g < 120 && v.b < 120;"
        + "    };"
        + "    var SKIP = { VIDEO: 1, IMG: 1, CANVAS: 1, SVG: 1, PATH: 1, USE: 1, G: 1, IFRAME: 1 };"
        + "    var lighten = function(el){"
        + "      try {"
        + "        if (isDarkInk(getComputedStyle(el).color)) {"
        + "          el.style.setProperty('color', DARK_TEXT, 'important');"
        + "        }"
        + "      } catch (e) {}"
        + "    };"
        + "    var repaint = function(el){"
        + "      if (!el || el.nodeType !== 1 || SKIP[el.tagName]) { return; }"
        + "      if (el.getAttribute('data-gs-dark') === '1') { return; }"
        + "      var cs;"
        + "      try { cs = getComputedStyle(el); } catch (e) { return; }"
        + "      if (!isLight(cs.backgroundColor)) { return; }"
        + "      el.setAttribute('data-gs-dark', '1');"
        + "      el.style.setProperty('background-color', DARK_BG, 'important');"
        + "      if (cs.borderTopWidth && parseFloat(cs.borderTopWidth) > 0) {"
        + "        el.style.setProperty('border-color', DARK_EDGE, 'important');"
        + "      }"
        + "      lighten(el);"
        + "      var kids = el.querySelectorAll('*');"
        + "      for (var k = 0; k < kids.length; k++) { lighten(kids[k]); }"
        + "    };"
        + "    var sweep = function(root){"
        + "      try {"
        + "        var base = root || document.body;"
        + "        if (!base || base.nodeType !== 1) { return; }"
        + "        repaint(base);"
        + "        var all = base.querySelectorAll('*');"
        + "        for (var i = 0; i < all.length; i++) { repaint(all[i]); }"
        + "      } catch (e) {}"
        + "    };"
        + "    var onMutations = function(list){"
        + "      try {"
        + "        for (var i = 0; i < list.length; i++) {"
        + "          var m = list[i];"
        + "          if (m.type === 'attributes') { sweep(m.target); continue; }"
        + "          var added = m.addedNodes;"
        + "          for (var j = 0; j < added.length; j++) {"
        + "            if (added[j].nodeType === 1) { sweep(added[j]); }"
        + "          }"
        + "        }"
        + "      } catch (e) {}"
        + "    };"
        + "    var start = function(){"
        + "      try {"
        + "        sweep(document.body);"
        + "        new MutationObserver(onMutations).observe(document.documentElement, {"
        + "          childList: true, subtree: true, attributes: true,"
        + "          attributeFilter: ['class', 'style', 'aria-hidden', 'hidden']"
        + "        });"
        + "      } catch (e) {}"
        + "    };"
        + "    if (document.body) { start(); }"
        + "    else { document.addEventListener('DOMContentLoaded', start, { once: true }); }"
        + "    try { document.documentElement.style.colorScheme = 'dark'; } catch (e) {}"
        + "  } catch (e) {}"
        + "  try {"
        + "    var best = function(){"
        + "      var p = document.querySelector('.html5-video-player');"
        + "      if (!p || !p.getAvailableQualityLevels || !p.setPlaybackQualityRange) { return false; }"
        + "      var levels = p.getAvailableQualityLevels();"
        + "      if (!levels || !levels.length) { return false; }"
        + "      var top = levels[0];"
        + "      try { p.setPlaybackQualityRange(top, top); } catch (e) {}"
        + "      try { if (p.setPlaybackQuality) { p.setPlaybackQuality(top); } } catch (e) {}"
        + "      return true;"
        + "    };"
        + "    var qt = 0;"
        + "    var qiv = setInterval(function(){ if (best() || ++qt > 60) { clearInterval(qiv); } }, 250);"
        + "    document.addEventListener('loadeddata', function(){ try { best(); } catch (e) {} }, true);"
        + "  } catch (e) {}"
        + "  document.addEventListener('contextmenu', function(ev){"
        + "    try {"
        + "      ev.preventDefault();"
        + "      var m = JSON.stringify({ kind: 'videoMenu', x: ev.screenX, y: ev.screenY });"
        + "      if (window.chrome && window.chrome.webview) { window.chrome.webview.postMessage(m); }"
        + "    } catch (e) {}"
        + "  }, true);"
        + "  try {"
        + "    var wTries = 0;"
        + "    var wAttach = function(){"
        + "      var v = document.querySelector('video');"
        + "      if (!v) { return false; }"
        + "      if (v.__gsWatchHooked) { return true; }"
        + "      v.__gsWatchHooked = true;"
        + "      var post = function(playing){"
        + "        try {"
        + "          var m = JSON.stringify({ kind: 'playState', playing: !!playing });"
        + "          if (window.chrome && window.chrome.webview) { window.chrome.webview.postMessage(m); }"
        + "        } catch (e) {}"
        + "      };"
        + "      v.addEventListener('playing', function(){ post(true); }, true);"
        + "      v.addEventListener('pause', function(){ post(false); }, true);"
        + "      v.addEventListener('waiting', function(){ post(false); }, true);"
        + "      v.addEventListener('stalled', function(){ post(false); }, true);"
        + "      v.addEventListener('ended', function(){ post(false); }, true);"
        + "      if (!v.paused && v.readyState >= 3) { post(true); }"
        + "      return true;"
        + "    };"
        + "    if (!wAttach()) {"
        + "      var wiv = setInterval(function(){ if (wAttach() || ++wTries > 60) { clearInterval(wiv); } }, 250);"
        + "    }"
        + "  } catch (e) {}"
        + "})();";

    /// <summary>
    /// Leaves full screen through the player's own toggle when it has one, otherwise through
    /// document.exitFullscreen. It does nothing when no element is in full screen.
    /// </summary>
    private const string _exitFullScreenJs =
        "(function(){"
        + "  try {"
        + "    var p = document.querySelector('.html5-video-player');"
        + "    if (document.fullscreenElement && p && typeof p.toggleFullscreen === 'function') {"
        + "      p.toggleFullscreen(); return;"
        + "    }"
        + "  } catch (e) {}"
        + "  try {"
        + "    if (document.fullscreenElement && document.exitFullscreen) { document.exitFullscreen(); }"
        + "  } catch (e) {}"
        + "})();";

    /// <summary>
    /// Last play state reported by the page: true on playing, false on pause, waiting, stalled or
    /// ended.
    /// </summary>
    private bool _watchReallyPlaying;
    /// <summary>
    /// Consecutive one-second ticks spent playing; any tick that is not playing resets it to zero.
    /// </summary>
    private int _watchContinuousSeconds;
    private DispatcherTimer? _watchTimer;
    /// <summary>
    /// Set once the threshold is reached, so a video is recorded at most once per PlayOver.
    /// </summary>
    private bool _watchReported;
    private string _watchVideoId = string.Empty;

    /// <summary>
    /// The count must reach this many uninterrupted playing seconds before the video counts as
    /// watched.
    /// </summary>
    private const int WatchThresholdSeconds = 60;

    /// <summary>
    /// Raised on the dispatcher with the page's screenX and screenY as the Point, so a caller can
    /// show its own menu there.
    /// </summary>
    public event EventHandler<Point>? VideoRightClicked;

    /// <summary>
    /// Handles messages from both the top document and the player frame. An empty string, malformed
    /// JSON or a non-string message throws or returns early and is swallowed, and kinds other than
    /// the four below are ignored.
    /// </summary>
    private void OnPageMessage(CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            string json = e.TryGetWebMessageAsString() ?? string.Empty;
            if (json.Length == 0) return;
            using var doc = JsonDocument.Parse(json);
            string kind = doc.RootElement.TryGetProperty("kind", out var k) ? k.GetString() ?? string.Empty : string.Empty;

            if (kind == "videoMenu")
            {
                // Missing coordinates become 0. A non-numeric value throws in GetDouble and drops
                // the whole message.
                double x = doc.RootElement.TryGetProperty("x", out var xv) ? xv.GetDouble() : 0;
                double y = doc.RootElement.TryGetProperty("y", out var yv) ? yv.GetDouble() : 0;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        VideoRightClicked?.Invoke(this, new Point(x, y));
                    }
                    catch { }
                }));
                return;
            }

            if (kind == "playState")
            {
                bool playing = doc.RootElement.TryGetProperty("playing", out var pv) && pv.GetBoolean();
                // Applied through the dispatcher, the thread OnWatchTick runs on. A missing or
                // false value counts as not playing.
                Dispatcher.BeginInvoke(new Action(() => _watchReallyPlaying = playing));
                return;
            }

            if (kind == "fsState")
            {
                // Diagnostics: the player's state shortly after entering full screen.
                try { EvmeRen.Helpers.Diagnostics.UiStallProbe.Mark("InlineVideo.FullScreen " + json); }
                catch { }
                return;
            }

            if (kind == "clickProbe")
            {
                // Diagnostics: what the page's click handler saw in full screen
                // and whether it acted on the click.
                try { EvmeRen.Helpers.Diagnostics.UiStallProbe.Mark("InlineVideo.Click " + json); }
                catch { }
                return;
            }
        }
        catch { }
    }

    /// <summary>
    /// Does nothing while a timer already exists, so a restart on the same control keeps one
    /// one-second timer.
    /// </summary>
    private void StartWatchTimer()
    {
        if (_watchTimer != null) return;
        _watchTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _watchTimer.Tick += OnWatchTick;
        _watchTimer.Start();
    }

    /// <summary>
    /// Unsubscribes and drops the timer, so the next StartWatchTimer creates a fresh one.
    /// </summary>
    private void StopWatchTimer()
    {
        if (_watchTimer == null) return;
        try { _watchTimer.Stop(); } catch { }
        _watchTimer.Tick -= OnWatchTick;
        _watchTimer = null;
    }

    /// <summary>
    /// Counts playing ticks, resets on any tick that is not playing, and at the threshold records
    /// the video once and stops itself. For example, 45 playing ticks, one paused tick (back to 0)
    /// and then 60 playing ticks reach the threshold on the 106th tick.
    /// </summary>
    private void OnWatchTick(object? sender, EventArgs e)
    {
        if (_watchReported) { StopWatchTimer(); return; }
        if (!_watchReallyPlaying) { _watchContinuousSeconds = 0; return; }
        _watchContinuousSeconds++;
        if (_watchContinuousSeconds < WatchThresholdSeconds) return;

        _watchReported = true;
        StopWatchTimer();
        // With an empty id (any non-YouTube embed), the tracker still marks itself reported and
        // stops, but records nothing.
        if (_watchVideoId.Length > 0)
        {
            try { ActivityEvents.RecordVideoWatched(_watchVideoId); } catch { }
        }
    }

    /// <summary>
    /// Pauses the first video element in the player frame. It is a no-op before any frame exists,
    /// and errors are swallowed because the method is async void.
    /// </summary>
    public async void PausePlayback()
    {
        try
        {
            if (_videoFrame == null) return;
            await _videoFrame.ExecuteScriptAsync(
                "(function(){var v=document.querySelector('video'); if(v){v.pause();}})();");
        }
        catch { }
    }

    public bool IsFullScreen => _fullScreen;

    /// <summary>
    /// Only asks the page to leave full screen. The control's own state changes later, when
    /// ContainsFullScreenElementChanged reaches OnFullScreenChanged and LeaveFullScreen runs.
    /// </summary>
    public async void ExitFullScreen()
    {
        try
        {
            if (!_fullScreen) return;
            string script = _exitFullScreenJs;
            var frame = _videoFrame;
            // The player lives in the frame; the top-level document is used only when no frame has
            // been created.
            if (frame != null)
            {
                await frame.ExecuteScriptAsync(script);
            }
            else
            {
                var core = Player?.CoreWebView2;
                if (core != null) await core.ExecuteScriptAsync(script);
            }
        }
        catch { }
    }

    public async void ResumePlayback()
    {
        try
        {
            if (_videoFrame == null) return;
            await _videoFrame.ExecuteScriptAsync(
                "(function(){var v=document.querySelector('video'); if(v){v.play();}})();");
        }
        catch { }
    }

    /// <summary>
    /// ExecuteScriptAsync returns the script result as JSON text, so a paused video yields "true".
    /// No frame, no video element or any error gives false.
    /// </summary>
    public async Task<bool> IsPausedAsync()
    {
        try
        {
            if (_videoFrame == null) return false;
            string? result = await _videoFrame.ExecuteScriptAsync(
                "(function(){var v=document.querySelector('video'); return v ? v.paused : false;})();");
            return string.Equals(result?.Trim(), "true", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    // The page hosting the embed is generated on request behind a resource
    // filter rather than shipped as a file.

    private void OnPageRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        try
        {
            var core = Player?.CoreWebView2;
            if (core == null) return;

            // Anything that is not an absolute URI on PageHost whose path starts with PagePath is
            // left alone. Returning without setting Response lets the request proceed as usual.
            if (!Uri.TryCreate(e.Request?.Uri ?? string.Empty, UriKind.Absolute, out var uri)) return;
            if (!string.Equals(uri.Host, PageHost, StringComparison.OrdinalIgnoreCase)) return;
            if (!uri.AbsolutePath.StartsWith(PagePath, StringComparison.Ordinal)) return;

            string src = QueryValue(uri, "src");
            // Without a src value there is nothing to wrap, so the request is left alone.
            if (src.Length == 0) return;

            // The page is encoded as UTF-8 into a memory stream that becomes the response body.
            // no-store keeps the browser from caching it between navigations.
            byte[] markup = Encoding.UTF8.GetBytes(PageHtml(src));
            var stream = new MemoryStream(markup);
            e.Response = core.Environment.CreateWebResourceResponse(stream, 200, "OK", "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store");
        }
        catch { }
    }

    // A dark, full-size page whose only content is the player iframe.
    private static string PageHtml(string src)
    {
        // src goes inside a quoted attribute, so it is HTML-encoded; for example, a double quote
        // becomes &quot;.
        string quoted = WebUtility.HtmlEncode(src);
        // The iframe fills the page, and its allow list grants autoplay, encrypted media,
        // picture-in-picture and full screen; the page script and ContainsFullScreenElementChanged
        // rely on the full-screen grant.
        return "<!doctype html><html><head><meta charset=\"utf-8\"><meta name=\"color-scheme\" content=\"dark\">"
            + "<style>html,body{margin:0;padding:0;height:100%;background:#000;overflow:hidden}"
            + "iframe{display:block;border:0;width:100%;height:100%}</style></head>"
            + "<body><iframe src=\"" + quoted + "\" allow=\"autoplay; encrypted-media; picture-in-picture; fullscreen\" allowfullscreen></iframe></body></html>";
    }

    // One query parameter, unescaped; empty when missing or malformed.
    private static string QueryValue(Uri uri, string key)
    {
        // For example, "?src=a%20b&t=1" with key "src" matches the pair "src=a%20b" and returns "a
        // b". Pairs with no '=' or with '=' first are skipped, the key match ignores case, the
        // first match wins, and '+' is not turned into a space.
        string query = uri.Query.TrimStart('?');
        if (query.Length == 0) return string.Empty;

        foreach (string pair in query.Split('&'))
        {
            int separator = pair.IndexOf('=');
            if (separator <= 0) continue;
            if (!string.Equals(pair.Substring(0, separator), key, StringComparison.OrdinalIgnoreCase)) continue;
            // A value that cannot be unescaped yields an empty string rather than throwing.
            try { return Uri.UnescapeDataString(pair.Substring(separator + 1)); }
            catch { return string.Empty; }
        }
        return string.Empty;
    }

    // ---------- follow the anchor ----------

    private void WatchAnchor()
    {
        // Drops any handler on the current anchor first, so repeated calls never double-subscribe.
        UnwatchAnchor();
        var anchor = _anchor;
        if (anchor == null) return;
        try
        {
            // Hiding or unloading the anchor ends playback, because the overlay has nothing left
            // to follow.
            anchor.IsVisibleChanged += OnAnchorVisibilityChanged;
            anchor.Unloaded += OnAnchorUnloaded;
        }
        catch { }
    }

    private void UnwatchAnchor()
    {
        var anchor = _anchor;
        if (anchor == null) return;
        try
        {
            anchor.IsVisibleChanged -= OnAnchorVisibilityChanged;
            anchor.Unloaded -= OnAnchorUnloaded;
        }
        catch { }
    }

    /// <summary>
    /// Only a change to not visible stops playback; becoming visible again does nothing.
    /// </summary>
    private void OnAnchorVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        var anchor = _anchor;
        if (anchor != null && !anchor.IsVisible) StopDeferred();
    }

    private void OnAnchorUnloaded(object sender, RoutedEventArgs e)
    {
        StopDeferred();
    }

    /// <summary>
    /// Walks every visual ancestor up to the root and subscribes to each ScrollViewer, so scrolling
    /// in any enclosing scroller moves the overlay. It must run after _anchor is set; with no
    /// anchor the loop ends at once.
    /// </summary>
    private void WatchScrollers()
    {
        UnwatchScrollers();
        try
        {
            DependencyObject? node = _anchor;
            while (node != null)
            {
                node = VisualTreeHelper.GetParent(node);
                if (node is ScrollViewer sv)
                {
                    _scrollers.Add(sv);
                    sv.ScrollChanged += OnAnchorScrolled;
                }
            }
        }
        catch { }
    }

    private void UnwatchScrollers()
    {
        foreach (var sv in _scrollers)
        {
            try { sv.ScrollChanged -= OnAnchorScrolled; } catch { }
        }
        _scrollers.Clear();
    }

    private void OnAnchorScrolled(object sender, ScrollChangedEventArgs e) => Follow();

    private void WatchAirspace()
    {
        // The flag, not the event, records whether this control is subscribed, so a second call
        // cannot add the handler twice.
        if (_airspaceHooked) return;
        _airspaceHooked = true;
        try { BrowserAirspace.Changed += OnAirspaceChanged; } catch { }
    }

    private void UnwatchAirspace()
    {
        if (!_airspaceHooked) return;
        _airspaceHooked = false;
        try { BrowserAirspace.Changed -= OnAirspaceChanged; } catch { }
    }

    /// <summary>
    /// If Changed is raised off this control's thread, Follow is posted to the dispatcher instead
    /// of being run directly.
    /// </summary>
    private void OnAirspaceChanged(object sender, EventArgs e)
    {
        try
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(Follow));
                return;
            }
            Follow();
        }
        catch { }
    }

    /// <summary>
    /// Decides in order: do nothing while no video is loaded; hide while airspace is suppressed;
    /// stretch over the host in full screen; stop if the anchor or host is gone, unloaded or
    /// hidden; hide if the anchor is 1 px or smaller or no 16 px visible part remains; otherwise
    /// cover the anchor's visible box.
    /// </summary>
    private void Follow()
    {
        try
        {
            if (_currentUrl.Length == 0) return;

            if (BrowserAirspace.IsSuppressed)
            {
                SetDrawn(false);
                return;
            }

            if (_fullScreen)
            {
                ApplyFullScreenPlacement();
                SetDrawn(true);
                return;
            }

            var anchor = _anchor;
            var host = OverlayHost.ResolveHost();
            if (anchor == null || host == null || !anchor.IsLoaded || !anchor.IsVisible)
            {
                StopDeferred();
                return;
            }
            if (anchor.ActualWidth <= 1 || anchor.ActualHeight <= 1)
            {
                SetDrawn(false);
                return;
            }

            bool visible = TryVisibleBox(anchor, host, out var box);
            if (!visible)
            {
                SetDrawn(false);
                return;
            }

            // Same ignores differences under half a pixel, so the placement is rewritten only when
            // the visible box really moves or resizes. Each rewrite invalidates layout, which
            // raises LayoutUpdated and calls Follow again.
            if (!Same(box, _placed))
            {
                _placed = box;
                Margin = new Thickness(box.Left, box.Top, 0, 0);
                Width = box.Width;
                Height = box.Height;
            }

            SetDrawn(true);
        }
        catch { }
    }

    /// <summary>
    /// A side-effect-free version of Follow's draw decision, used by PlayOver to prime _lastDrawn
    /// before calling Follow.
    /// </summary>
    private bool ShouldBeDrawn()
    {
        if (BrowserAirspace.IsSuppressed) return false;
        if (_fullScreen) return true;
        var anchor = _anchor;
        var host = OverlayHost.ResolveHost();
        return anchor != null && host != null && anchor.IsVisible
            && TryVisibleBox(anchor, host, out _);
    }

    /// <summary>
    /// Returns early when already stretched at zero margin, because LayoutUpdated calls this on
    /// every pass in full screen. _placed is cleared so that leaving full screen rewrites the
    /// anchored placement.
    /// </summary>
    private void ApplyFullScreenPlacement()
    {
        if (Margin.Left == 0 && Margin.Top == 0 && double.IsNaN(Width) && double.IsNaN(Height)
            && HorizontalAlignment == HorizontalAlignment.Stretch) return;
        Margin = new Thickness(0);
        Width = double.NaN;
        Height = double.NaN;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;
        _placed = Rect.Empty;
    }

    /// <summary>
    /// Empty rects never compare equal, so a cleared _placed always forces a write. Otherwise each
    /// edge and size must agree within 0.5.
    /// </summary>
    private static bool Same(Rect a, Rect b)
        => !a.IsEmpty && !b.IsEmpty
            && Math.Abs(a.Left - b.Left) < 0.5 && Math.Abs(a.Top - b.Top) < 0.5
            && Math.Abs(a.Width - b.Width) < 0.5 && Math.Abs(a.Height - b.Height) < 0.5;

    /// <summary>
    /// Clips the anchor's own rect to each scroller's viewport, both in anchor coordinates, and
    /// maps the result into host coordinates. For example, a 400x225 anchor whose top is 100 px
    /// above an 800x300 viewport, at x 50, gets the viewport mapped to (-50, 100, 800, 300). The
    /// intersection is (0, 100, 400, 125), so only the lower 125 px are covered.
    /// </summary>
    private bool TryVisibleBox(FrameworkElement anchor, Visual host, out Rect box)
    {
        box = Rect.Empty;
        try
        {
            var clip = new Rect(0, 0, anchor.ActualWidth, anchor.ActualHeight);
            foreach (var sv in _scrollers)
            {
                // A hidden scroller, or one with no usable size, means the anchor cannot be seen
                // at all.
                if (!sv.IsVisible) return false;
                double viewW = sv.ViewportWidth > 0 ? sv.ViewportWidth : sv.ActualWidth;
                double viewH = sv.ViewportHeight > 0 ? sv.ViewportHeight : sv.ActualHeight;
                if (viewW <= 0 || viewH <= 0) return false;
                var t = sv.TransformToDescendant(anchor);
                if (t == null) return false;
                var viewport = t.TransformBounds(new Rect(0, 0, viewW, viewH));
                clip.Intersect(viewport);
                if (clip.IsEmpty) return false;
            }
            // A visible part narrower or shorter than 16 px is treated as hidden, so no thin
            // sliver of video is drawn.
            if (clip.Width < 16 || clip.Height < 16) return false;
            var pos = anchor.TransformToAncestor(host);
            box = pos.TransformBounds(clip);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Cached drawn state; SetDrawn acts only when the requested state differs from it.
    /// </summary>
    private bool _lastDrawn;

    private void SetDrawn(bool drawn)
    {
        if (drawn == _lastDrawn) return;
        _lastDrawn = drawn;
        try
        {
            // Hidden keeps the control's layout slot while it is invisible; the browser itself is
            // collapsed.
            Visibility = drawn ? Visibility.Visible : Visibility.Hidden;
            if (Player != null) Player.Visibility = drawn ? Visibility.Visible : Visibility.Collapsed;
        }
        catch { }
    }

    private void OnFullScreenChanged(object? sender, object e)
    {
        try
        {
            var core = Player?.CoreWebView2;
            if (core == null) return;
            // The browser's own full-screen flag decides the direction, so entering and leaving
            // both follow the page.
            if (core.ContainsFullScreenElement) EnterFullScreen();
            else LeaveFullScreen();
        }
        catch { }
    }

    // ---------- full screen keys ----------

    // Escape, F11 and Alt+Enter leave full screen.
    public static bool IsFullScreenExitKey(KeyEventArgs? e)
    {
        if (e == null) return false;
        if (e.Key == Key.Escape) return true;
        if (e.Key == Key.F11) return true;
        // Alt+Enter arrives as Key.System, with the real key in SystemKey.
        if (e.Key == Key.System && e.SystemKey == Key.Return
            && (Keyboard.Modifiers & ModifierKeys.Alt) != 0) return true;
        return false;
    }

    // Hooked on the window's tunnelling (preview) key event.
    private void HookFullScreenKeys()
    {
        // Only one window is hooked at a time; UnhookFullScreenKeys clears this field again.
        if (_fullScreenKeyWindow != null) return;
        try
        {
            // Falls back to the application's main window when the control is not in a window of
            // its own.
            var window = Window.GetWindow(this) ?? System.Windows.Application.Current?.MainWindow;
            if (window == null) return;
            _fullScreenKeyWindow = window;
            window.PreviewKeyDown += OnFullScreenKeyDown;
        }
        catch { }
    }

    private void UnhookFullScreenKeys()
    {
        var window = _fullScreenKeyWindow;
        _fullScreenKeyWindow = null;
        if (window == null) return;
        try { window.PreviewKeyDown -= OnFullScreenKeyDown; } catch { }
    }

    private void OnFullScreenKeyDown(object sender, KeyEventArgs e)
    {
        if (!_fullScreen) return;
        if (!IsFullScreenExitKey(e)) return;
        ExitFullScreen();
        // Marked handled so the key stops here once it has asked the page to leave full screen.
        e.Handled = true;
    }

    // ---------- full screen ----------

    private bool _fullScreen;
    /// <summary>
    /// True only when EnterFullScreen switched the app window into full screen, so LeaveFullScreen
    /// switches it back only then. An app that was already in full screen stays there.
    /// </summary>
    private bool _tookAppFullscreen;
    private Window? _fullScreenKeyWindow;
    /// <summary>
    /// Larger than ZAnchored, so the control sorts above anything placed at the anchored level.
    /// </summary>
    private const int ZFullScreen = 999999380;

    // Lifts the control above everything, stretches it over the host and puts
    // the app window into full screen if it was not already.
    private void EnterFullScreen()
    {
        if (_fullScreen) return;
        _fullScreen = true;
        try
        {
            Panel.SetZIndex(this, ZFullScreen);
            ApplyFullScreenPlacement();
            HookFullScreenKeys();

            // The app-level switch applies only when the main window is a MainWindow that is not
            // already in full screen.
            var main = System.Windows.Application.Current?.MainWindow as MainWindow;
            if (main != null && !main.IsAppFullscreen)
            {
                main.SetAppFullscreen(true);
                _tookAppFullscreen = true;
            }
            SetDrawn(true);
        }
        catch { }
    }

    // Undoes EnterFullScreen and goes back to following the anchor.
    private void LeaveFullScreen()
    {
        // Restores the anchored z-index and alignment, then calls Follow at once instead of
        // waiting for the next layout pass.
        if (!_fullScreen) return;
        _fullScreen = false;
        UnhookFullScreenKeys();
        if (_tookAppFullscreen)
        {
            _tookAppFullscreen = false;
            try
            {
                var main = System.Windows.Application.Current?.MainWindow as MainWindow;
                if (main != null && main.IsAppFullscreen) main.SetAppFullscreen(false);
            }
            catch { }
        }
        try
        {
            Panel.SetZIndex(this, ZAnchored);
            HorizontalAlignment = HorizontalAlignment.Left;
            VerticalAlignment = VerticalAlignment.Top;
            _placed = Rect.Empty;
            Follow();
        }
        catch { }
    }
}
