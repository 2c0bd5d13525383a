using System.Text.Json;
using EvmeRen.Helpers.Pulse;
using EvmeRen.Models.Pulse;

namespace EvmeRen.Services.Pulse
{
    /// <summary>
    /// Claims a free game by opening the store's own claim page in the host's embedded browser.
    /// </summary>
    public sealed class PulseFreeGameClaimService
    {
        public static PulseFreeGameClaimService Instance { get; } = new PulseFreeGameClaimService();

        /// <summary>
        /// Hosts wire this to their browser. Null means no in-console browser exists, and claims
        /// report <see cref="PulseClaimOutcome.NoBrowser"/>.
        /// </summary>
        public static IPulseClaimBrowser Browser { get; set; }

        /// <summary>
        /// Clicks on the same URL within 4 seconds report Opened without navigating again; URLs are
        /// compared ignoring case.
        /// </summary>
        private static readonly TimeSpan MinReattemptGap = TimeSpan.FromSeconds(4);
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTime> _lastAttemptUtc =
            new System.Collections.Concurrent.ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Shared by the browser call and the injected script's own deadline, so both give up
        /// together after 6 seconds.
        /// </summary>
        private const int GiveUpMs = 6000;

        // Default button selectors, used when the config carries no selector of its own for that store.
        private const string EpicFallback = "[data-testid=\"purchase-cta-button\"], button[data-testid=\"purchase-cta-button\"]";
        private const string SteamFallback = "#freeGameBtn a, a[href*=\"freelicense\"], .game_area_purchase_game_wrapper .btn_addtocart a";
        private const string GogFallback = ".giveaway-banner__button, .giveaway__claim-button, a[href*=\"giveaway\"] button";

        /// <summary>
        /// In-console claim: navigate the embedded browser to the claim page and, only when
        /// pulse.claim.assisted.enabled is on and the store is known, inject a script that clicks
        /// that page's claim button once it is visible, giving up after a few seconds.
        /// </summary>
        public async Task<PulseClaimOutcome> ClaimAsync(string url, string store, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(url)) return PulseClaimOutcome.NoUrl;

            var browser = Browser;
            if (browser == null) return PulseClaimOutcome.NoBrowser;

            // Repeated presses on the same URL within a short gap are debounced.
            var now = DateTime.UtcNow;
            if (_lastAttemptUtc.TryGetValue(url, out var last) && now - last < MinReattemptGap)
                return PulseClaimOutcome.Opened;
            // The time is recorded before navigating, so a failed attempt still blocks a retry for
            // the gap.
            _lastAttemptUtc[url] = now;

            bool assisted = PulseConfig.IsOn("pulse.claim.assisted.enabled");
            string script = assisted ? ScriptFor(store) : null;

            try
            {
                // Continues on the captured context, presumably because the caller is UI code.
                bool clicked = await browser.OpenAndTryClickAsync(url, script, GiveUpMs, ct).ConfigureAwait(true);
                // Without a script no click is attempted, so a plain open reports Opened
                // regardless of the returned flag.
                if (script == null) return PulseClaimOutcome.Opened;
                return clicked ? PulseClaimOutcome.AutoClicked : PulseClaimOutcome.ButtonNotFound;
            }
            catch { return PulseClaimOutcome.Opened; }
        }

        /// <summary>
        /// Page-acting JS for the store's claim button, using the selector from config
        /// (pulse.claim.selector.epic / .steam / .gog) or its *Fallback constant above; null for an
        /// unknown store.
        /// </summary>
        public string ScriptFor(string store)
        {
            // Store names match after trimming and ignoring case; any other store gets no script
            // and the page is only opened.
            string selector = (store ?? "").Trim().ToLowerInvariant() switch
            {
                "epic" => Selector("pulse.claim.selector.epic", EpicFallback),
                "steam" => Selector("pulse.claim.selector.steam", SteamFallback),
                "gog" => Selector("pulse.claim.selector.gog", GogFallback),
                _ => null,
            };
            return selector == null ? null : BuildScript(selector);
        }

        private static string Selector(string key, string fallback) => PulseConfig.GetText(key, fallback);

        private static string BuildScript(string selector)
        {
            // JSON-encoded selector doubles as both the querySelectorAll argument and the JS string
            // literal, so an awkward selector character can never break out of either.
            string selectorLit = JsonSerializer.Serialize(selector);
            // Returns a Promise; the caller awaits it. try/catch so a broken selector never surfaces
            // an exception back into the embedded browser.
            return $@"
(function () {{
  try {{
    var sel = {selectorLit};
    var deadline = Date.now() + {GiveUpMs.ToString(System.Globalization.CultureInfo.InvariantCulture)};
    var done = false;

    function visible(el) {{
      if (!el) return false;
      if (el.disabled) return false;
      var r = el.getBoundingClientRect();
      return r.width > 0 && r.height > 0;
    }}

    function attempt() {{
      if (done) return true;
      var list = document.querySelectorAll(sel);
      for (var i = 0; i < list.length; i++) {{
        if (visible(list[i])) {{
          done = true;
          list[i].click();
          return true;
        }}
      }}
      return false;
    }}

    return new Promise(function (resolve) {{
      if (attempt()) {{ resolve(true); return; }}
      var timer = setInterval(function () {{
        if (attempt()) {{ clearInterval(timer); resolve(true); return; }}
        if (Date.now() > deadline) {{ clearInterval(timer); resolve(false); }}
      }}, 250);
    }});
  }} catch (e) {{
    return false;
  }}
}})();";
        }
    }
}
