/*
 * Hosts a WebView2 browser that runs a Battle.net OAuth authorization-code sign-in and then uses
 * the same browser session to read the user's owned games and BattleTag. On load it navigates to
 * an authorize URL built with a fresh state value. NavigationStarting then watches for the
 * callback URL, cancels that navigation and checks the code and state. On a match it queues one
 * games-and-subs URL per host and navigates to each in turn; each NavigationCompleted runs an
 * in-page fetch, polls a page global for the result and parses it. The window closes on the first
 * probe that yields games, on an empty queue, or when a 40-second timer fires, leaving Code,
 * State, AuthSuccess, OwnedGames and BattleTag for the caller.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Animations;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Core;
using EvmeRen.Services.Platform.Battlenet;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace EvmeRen.Views.Windows
{
    /// <summary>
    /// Battle.net login window — OAuth 2.0 authorization code + /api/games-and-subs probe.
    /// </summary>
    public partial class BattleNetLoginWindow : Window
    {
        /// <summary>
        /// Read by the Loaded handler to decide whether cookies in the WebView2 profile are deleted
        /// before the authorize page loads.
        /// </summary>
        private readonly bool _clearSessionOnLoad;
        /// <summary>
        /// Set the first time a callback URL carrying code= or error= is seen, so any later
        /// callback navigation is not handled a second time.
        /// </summary>
        private bool _codeHandled;

        private const string LogFile = "battlenet-gamesandsubs.txt";

        /// <summary>
        /// True once the library read has begun; it enables NavigationCompleted handling and stops
        /// the status from flipping to "Navigating..." during probe navigations.
        /// </summary>
        private bool _reading;
        /// <summary>
        /// Set only by FinishRead, which makes the close path run once.
        /// </summary>
        private bool _readDone;
        /// <summary>
        /// Guards against a second NavigationCompleted starting a read while one is still awaiting
        /// script results.
        /// </summary>
        private bool _readBusy;
        private DispatcherTimer? _safetyTimer;
        /// <summary>
        /// At most one of these two is non-null; they are kept so a language change can rebuild the
        /// status text.
        /// </summary>
        private string? _lastStatusEnglishKey;
        private Exception? _lastStatusException;

        public string? Code { get; set; }
        public string? State { get; set; }
        public bool AuthSuccess { get; set; }
        public List<BattlenetOwnedGame> OwnedGames { get; private set; } = new();
        public string BattleTag { get; private set; } = "";
        /// <summary>
        /// State value sent in the authorize URL; the callback's state must equal it ordinally
        /// before the code is accepted.
        /// </summary>
        private string _state = "";

        private readonly Queue<string> _apiQueue = new();
        /// <summary>
        /// URL of the probe being navigated to; emptied once its read begins, so a repeated
        /// NavigationCompleted for the same page returns early.
        /// </summary>
        private string _currentProbe = "";

        public BattleNetLoginWindow(bool clearSession = false)
        {
            InitializeComponent();
            WebViewWindowMotion.Attach(this);

            _clearSessionOnLoad = clearSession;
            // WebView2 setup is asynchronous, so it runs in the Loaded handler rather than here.
            Loaded += BattleNetLoginWindow_Loaded;
            LocalizationRefresh.OnLanguageChanged(this, RebuildLiveLocalizedText);
        }

        /// <summary>
        /// Remembers the key and clears any exception so RebuildLiveLocalizedText re-translates
        /// this message.
        /// </summary>
        private void SetStatus(string englishKey)
        {
            _lastStatusEnglishKey = englishKey;
            _lastStatusException = null;
            StatusText.Text = LocalizationManager.Tr(englishKey);
        }

        private void SetStatusError(Exception ex)
        {
            _lastStatusEnglishKey = null;
            _lastStatusException = ex;
            StatusText.Text = LocalizationManager.Instance["Error: "] + FriendlyError.For(ex);
        }

        /// <summary>
        /// If neither a key nor an exception is stored, the current text is left unchanged.
        /// </summary>
        private void RebuildLiveLocalizedText()
        {
            if (_lastStatusException != null) StatusText.Text = LocalizationManager.Instance["Error: "] + FriendlyError.For(_lastStatusException);
            else if (_lastStatusEnglishKey != null) StatusText.Text = LocalizationManager.Tr(_lastStatusEnglishKey);
        }

        // =====================================================================
        //  WebView2 init (OAuth redirect interception)
        // =====================================================================

        private async void BattleNetLoginWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                SetStatus("Initializing WebView2...");

                // CreationProperties only take effect if set before EnsureCoreWebView2Async
                // initializes the control.
                BattlenetWebView.CreationProperties = new CoreWebView2CreationProperties
                {
                    UserDataFolder = WebView2DataFolder.GetPath("Battlenet")
                };

                await BattlenetWebView.EnsureCoreWebView2Async();

                double scale = ResolutionScalingService.CurrentScaleFactor;
                // Zoom is only lowered; for example a scale of 0.8 gives 80% zoom, while 1.0 or
                // higher keeps the default.
                if (scale < 0.99)
                    BattlenetWebView.ZoomFactor = scale;

                if (BattlenetWebView.CoreWebView2 != null && _clearSessionOnLoad)
                {
                    BattlenetWebView.CoreWebView2.CookieManager.DeleteAllCookies();
                }

                SetStatus("Navigating to Battle.net login...");

                // The state is generated before the URL is built, so the callback can later be
                // compared against it.
                _state = BattlenetOAuthClient.GenerateState();
                var authUrl = BattlenetOAuthClient.BuildAuthorizeUrl(_state);
                BattlenetWebView.Source = new Uri(authUrl);
            }
            catch (Exception ex)
            {
                SetStatusError(ex);
            }
        }

        private void BattlenetWebView_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            try
            {
                var url = e.Uri ?? "";

                // Matching is a case-insensitive substring test anywhere in the URL, not a parse
                // of its path.
                bool isCallback = url.Contains("/api/platform/battlenet/callback", StringComparison.OrdinalIgnoreCase);
                if (!_codeHandled && isCallback &&
                    url.Contains("code=", StringComparison.OrdinalIgnoreCase))
                {
                    _codeHandled = true;
                    // Cancelling keeps the callback page from loading; the code and state are read
                    // straight from the URL.
                    e.Cancel = true;
                    string code = ExtractQueryParam(url, "code");
                    string state = ExtractQueryParam(url, "state");
                    CompleteWithCode(code, state);
                    return;
                }

                if (!_codeHandled && isCallback &&
                    url.Contains("error=", StringComparison.OrdinalIgnoreCase))
                {
                    _codeHandled = true;
                    e.Cancel = true;
                    AuthSuccess = false;
                    SetStatus("Battle.net sign-in was cancelled.");
                    Close();
                    return;
                }

                // While probes are running, their navigations leave the status text as it is.
                if (!_reading) SetStatus("Navigating...");
            }
            catch (Exception ex)
            {
                SetStatusError(ex);
            }
        }

        // =====================================================================
        //  Completion
        // =====================================================================

        private async void BattlenetWebView_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Acts only during the read phase and only when a probe is pending, so navigations
            // before sign-in completes are ignored.
            if (!_reading || _readDone || _readBusy) return;
            if (string.IsNullOrEmpty(_currentProbe)) return;

            _readBusy = true;
            try { await ReadCurrentProbeAsync(); }
            catch (Exception ex) { Log($"NavigationCompleted read ERROR {ex.GetType().Name}: {ex.Message}"); }
            finally { _readBusy = false; }
        }

        private void CompleteWithCode(string? code, string? state)
        {
            try
            {
                // ExtractQueryParam returns an empty string when the value is empty or cannot be
                // parsed, which ends up here as a failure.
                if (string.IsNullOrEmpty(code))
                {
                    AuthSuccess = false;
                    SetStatus("Battle.net sign-in failed: no authorization code.");
                    Close();
                    return;
                }

                if (!string.Equals(state, _state, StringComparison.Ordinal))
                {
                    AuthSuccess = false;
                    SetStatus("Battle.net sign-in failed: security check did not match.");
                    Close();
                    return;
                }

                Code = code;
                State = state;
                AuthSuccess = true;
                // The browser keeps navigating while hidden; the overlay covers the probe pages.
                try { ReadingOverlay!.Visibility = Visibility.Visible; BattlenetWebView!.Visibility = Visibility.Hidden;
                } catch { }
                // Defers StartLibraryRead to a later dispatcher turn, after the NavigationStarting
                // handler that cancelled the callback has returned.
                Dispatcher.BeginInvoke(new Action(StartLibraryRead));
            }
            catch (Exception ex)
            {
                SetStatusError(ex);
                FinishRead();
            }
        }

        private void StartLibraryRead()
        {
            try
            {
                _reading = true;
                try { ReadingOverlay!.Visibility = Visibility.Visible; BattlenetWebView!.Visibility = Visibility.Hidden;
                } catch { }
                SetStatus("Signing in...");

                // Each probe can poll up to 8 s for its body and 8 s more for the tag, so six
                // hosts could take about 96 s; the timer closes the window at 40 s whatever
                // remains in the queue.
                _safetyTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(40) };
                _safetyTimer.Tick += (s, e) => { try { _safetyTimer?.Stop(); } catch { } FinishRead(); };
                _safetyTimer.Start();

                _apiQueue.Clear();
                // One URL per host, probed in ApiHosts order.
                foreach (var host in ApiHosts) _apiQueue.Enqueue(host + "/api/games-and-subs");

                StartNextProbe();
            }
            catch (Exception ex)
            {
                Log($"StartLibraryRead ERROR {ex.Message}");
                FinishRead();
            }
        }

        private void StartNextProbe()
        {
            // An empty queue means every host was tried without finding games; the window closes
            // with OwnedGames still empty, even though AuthSuccess may already be true.
            if (_apiQueue.Count == 0) { _currentProbe = ""; FinishRead(); return; }

            _currentProbe = _apiQueue.Dequeue();
            // If a navigation throws, that host is skipped and the next one is tried; the
            // recursion is no deeper than the number of queued URLs.
            try { BattlenetWebView!.Source = new Uri(_currentProbe); }
            catch (Exception ex)
            {
                Log($"nav ERROR {ex.Message}");
                _currentProbe = "";
                StartNextProbe();
            }
        }

        /// <summary>
        /// The order matters: the first host whose response parses to at least one game ends the
        /// search.
        /// </summary>
        private static readonly string[] ApiHosts = new[]
        {
            "https://account.blizzard.com",
            "https://us.account.blizzard.com",
            "https://eu.account.blizzard.com",
            "https://kr.account.blizzard.com",
            "https://tw.account.blizzard.com",
            "https://account.battle.net"
        };

        private async Task ReadCurrentProbeAsync()
        {
            // The probe URL is kept locally for logging and cleared on the field, so a second
            // completion event for this page does nothing.
            string probe = _currentProbe;
            _currentProbe = "";
            try
            {
                var core = BattlenetWebView!.CoreWebView2;
                if (core == null) { StartNextProbe(); return; }

                // The global is cleared before the fetch so the poll below only sees this fetch's
                // result.
                await core.ExecuteScriptAsync("window.__gsBnetBody=null;");
                // The script refetches the current page with cookies and a JSON Accept header
                // without awaiting it, then stores the text in the global. A non-OK response is
                // prefixed with "HTTP" and the status code, and a failure with "ERR:".
                await core.ExecuteScriptAsync(
                    "(function(){try{fetch(location.href,{credentials:'include',headers:{'Accept':'application/json, text/plain, */*','X-Requested-With':'XMLHttpRequest'}}).then(function(r){return r.text().then(function(t){window.__gsBnetBody=(r.ok?'':'HTTP'+r.status+':')+ (t||'');});}).catch(function(e){window.__gsBnetBody='ERR:'+e;});}catch(e){window.__gsBnetBody='ERR:'+e;}})();");

                string body = await PollGlobalAsync("window.__gsBnetBody", 8000);
                // Prefixed error bodies are rejected by LooksLikeJson even when the text after the
                // prefix is JSON.
                if (!string.IsNullOrEmpty(body) && LooksLikeJson(body))
                {
                    var games = BattlenetGamesAndSubsClient.ParseOwned(body);
                    // The BattleTag lookup runs after any JSON probe until a tag is captured, even
                    // if that probe has no games.
                    if (string.IsNullOrWhiteSpace(BattleTag)) await TryCaptureBattleTagFromApiAsync();
                    if (games.Count > 0)
                    {
                        FinishSuccess(games);
                        return;
                    }
                }
            }
            catch (Exception ex) { Log($"[{probe}] read ERROR {ex.GetType().Name}: {ex.Message}"); }
            // An exception, a non-JSON body or a probe with no games all move on to the next host.
            StartNextProbe();
        }

        private void FinishSuccess(List<BattlenetOwnedGame> games)
        {
            OwnedGames = games;
            // A failure to save the cache is ignored and does not affect the result.
            try { BattlenetOwnedCache.Save(games); } catch { }
            SetStatus("Signing in...");
            FinishRead();
        }

        private void FinishRead()
        {
            // Idempotent: the timer, the last probe and error paths can all call it, but only the
            // first call closes the window.
            if (_readDone) return;
            _readDone = true;
            try { _safetyTimer?.Stop(); } catch { }
            try { Close(); } catch { }
        }

        private async Task TryCaptureBattleTagFromApiAsync()
        {
            try
            {
                var core = BattlenetWebView!.CoreWebView2;
                if (core == null) return;

                await core.ExecuteScriptAsync("window.__gsBnetTag=null;");
                // The script tries relative account API paths on the current probe's origin in
                // order. In the first OK response it prefers a battleTag object with name and
                // code, which gives "name#code"; otherwise it falls back to battle_tag, battleTag,
                // accountName or fullName string fields. It stores a JSON object with the tag and
                // a tried list.
                await core.ExecuteScriptAsync(
                    "(async function(){var out={tag:'',tried:[]};" +
                    "var urls=['/api/account/battletag','/api/account','/api/user','/api/account/details','/api/account/summary','/api/account/country','/api/users/me','/api/account/fullbattletag'];" +
                    "for(var i=0;i<urls.length;i++){try{" +
                    " var r=await fetch(urls[i],{credentials:'include',headers:{'Accept':'application/json','X-Requested-With':'XMLHttpRequest'}});var t=await r.text();" +
                    " out.tried.push(urls[i]+' -> '+r.status+' len='+(t?t.length:0)+' :: '+(t?t.substring(0,300):''));" +
                    " if(r.ok&&t&&!out.tag){" +
                    "  var mo=t.match(/\\\"battleTag\\\"\\s*:\\s*\\{\\s*\\\"name\\\"\\s*:\\s*\\\"([^\\\"]+)\\\"\\s*,\\s*\\\"code\\\"\\s*:\\s*\\\"([^\\\"]+)\\\"/i);" +
                    "  if(mo){out.tag=mo[1]+'#'+mo[2];}else{" +
                    "   var m=t.match(/\\\"battle_?tag\\\"\\s*:\\s*\\\"([^\\\"]+)\\\"/i)||t.match(/\\\"battleTag\\\"\\s*:\\s*\\\"([^\\\"]+)\\\"/i)||t.match(/\\\"accountName\\\"\\s*:\\s*\\\"([^\\\"]+)\\\"/i)||t.match(/\\\"fullName\\\"\\s*:\\s*\\\"([^\\\"]+)\\\"/i);" +
                    "   if(m){out.tag=m[1];}" +
                    "  }" +
                    " }" +
                    "}catch(e){out.tried.push(urls[i]+' -> ERR '+e);}}" +
                    "window.__gsBnetTag=JSON.stringify(out);})();");

                string raw = await PollGlobalAsync("window.__gsBnetTag", 8000);
                if (string.IsNullOrWhiteSpace(raw)) return;
                // Only the tag is read from the result; the tried list is not used. Parse errors
                // are caught and logged below.
                using var doc = JsonDocument.Parse(raw);
                var root = doc.RootElement;
                string tag = root.TryGetProperty("tag", out var tg) && tg.ValueKind == JsonValueKind.String ? tg.GetString() ?? "" : "";
                if (!string.IsNullOrWhiteSpace(tag))
                {
                    BattleTag = tag.Trim();
                }
            }
            catch (Exception ex) { Log($"battletag probe ERROR {ex.GetType().Name}: {ex.Message}"); }
        }

        /// <summary>
        /// ExecuteScriptAsync returns the JSON encoding of the expression, and "null" means the
        /// global is not set yet. The first check happens after a 250 ms delay, so 8000 ms allows
        /// at most 32 checks before an empty string is returned.
        /// </summary>
        private async Task<string> PollGlobalAsync(string globalExpr, int maxMs)
        {
            var core = BattlenetWebView!.CoreWebView2;
            if (core == null) return "";
            int waited = 0;
            while (waited < maxMs)
            {
                await Task.Delay(250);
                waited += 250;
                string raw = await core.ExecuteScriptAsync(globalExpr);
                if (string.IsNullOrEmpty(raw) || raw == "null") continue;
                string decoded = SafeDecode(raw);
                if (!string.IsNullOrEmpty(decoded)) return decoded;
            }
            return "";
        }

        /// <summary>
        /// Unwraps a JSON string literal, so an encoded value with escaped quotes becomes the plain
        /// text inside. If the value is not a string literal, deserialization throws and the raw
        /// text is returned.
        /// </summary>
        private static string SafeDecode(string rawJsonEncoded)
        {
            if (string.IsNullOrEmpty(rawJsonEncoded) || rawJsonEncoded == "null") return "";
            try { return JsonSerializer.Deserialize<string>(rawJsonEncoded) ?? ""; }
            catch { return rawJsonEncoded; }
        }

        private static bool LooksLikeJson(string body)
        {
            if (string.IsNullOrWhiteSpace(body)) return false;
            if (body.StartsWith("HTTP", StringComparison.Ordinal) ||
                body.StartsWith("ERR:", StringComparison.Ordinal)) return false;
            var t = body.TrimStart();
            return t.StartsWith("{") || t.StartsWith("[");
        }

        private static string Truncate(string s, int max) => s.Length <= max ? s : s.Substring(0, max) + "...[truncated]";

        private static void Log(string msg)
        {
            // A timestamp is prepended to each line, and write failures are swallowed so logging
            // never stops the flow.
            try { DebugLog.WriteToDebugFiles(LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {msg}{Environment.NewLine}"); } catch { }
        }

        /// <summary>
        /// For "...callback?code=ab%2Fc&amp;state=xyz" and key "code" this returns "ab/c". The key
        /// match is exact and case-sensitive, and the first match wins. Without a '?', the whole
        /// URL is split on '&amp;'.
        /// </summary>
        private static string ExtractQueryParam(string url, string key)
        {
            try
            {
                int q = url.IndexOf('?');
                string query = q >= 0 ? url.Substring(q + 1) : url;
                foreach (var part in query.Split('&'))
                {
                    int eq = part.IndexOf('=');
                    // Parts with no '=' or with an empty name are skipped.
                    if (eq <= 0) continue;
                    if (part.Substring(0, eq) == key)
                        return Uri.UnescapeDataString(part.Substring(eq + 1));
                }
            }
            catch { }
            return "";
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        protected override void OnClosed(EventArgs e)
        {
            // The timer is stopped so its Tick cannot call FinishRead after the window has closed;
            // the WebView is then disposed.
            try { _safetyTimer?.Stop(); } catch { }
            try
            {
                BattlenetWebView?.Dispose();
            }
            catch (Exception)
            {
            }
            base.OnClosed(e);
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }

    }
}
