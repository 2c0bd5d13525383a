using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Speedrun.Compositor;

namespace EvmeRen.Services.Speedrun;

/// <summary>
/// Orchestrates the user's EvmerenSpeedrun broadcast. Supports two engines:
///
/// <list type="bullet">
///   <item><b>Built-in (default)</b> — Windows.Graphics.Capture (WGC) engine in
///     <see cref="WgcStreamService"/>: Direct3D11 capture → NV12 →
///     Media Foundation H.264/AAC → RTMPS straight to the chosen platform. Zero
///     external dependencies.</item>
///   <item><b>OBS</b> — pushes ingest into a user-installed OBS Studio over its
///     WebSocket 5.x port; OBS does the encode/send. Opt-in via
///     <c>StreamConfig.UseObs</c>.</item>
/// </list>
///
/// The engine is chosen by <c>StreamConfig.UseObs</c> and surfaced by
/// the Settings UI as the segmented Built-in / OBS selector.
/// </summary>
public sealed class SpeedrunStreamService
{
    private readonly SpeedrunStreamStore _store;
    private readonly ObsWebSocketClient _obs;
    private readonly WgcStreamService _wgc;
    private const string OverlayInputName = "EvmeRen Speedrun Overlay";

    private bool _obsEngineLive;
    private bool _compositorEngineLive;
    private readonly SemaphoreSlim _gate = new(1, 1);

    // Which provider + engine the current live session started on, so the Stop
    // → VOD capture below knows which platform's API to query and whether the
    // session must be treated as "live" for the poll timeout. Captured outside
    // the gate so StopLiveAsync can snapshot them before tearing state down.
    private StreamProvider _liveProvider = StreamProvider.None;
    /// <summary>
    /// Written from the Twitch stream-id poller outside the gate, hence volatile; it stays null
    /// when no live stream id was found within the poll window, and then any newest archive VOD is
    /// accepted at stop.
    /// </summary>
    private volatile string? _twitchStreamIdAtGoLive;

    // Moment the current session reached LIVE, used server-side to stamp the
    // stream-length on the "Going Live" achievement; cleared on stop.
    private DateTime _liveStartedUtc;

    public SpeedrunStreamService(
        SpeedrunStreamStore store,
        ObsWebSocketClient obs,
        WgcStreamService wgc)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _obs = obs ?? throw new ArgumentNullException(nameof(obs));
        _wgc = wgc ?? throw new ArgumentNullException(nameof(wgc));

        _wgc.LiveStateChanged += OnBuiltInLiveStateChanged;
    }

    public bool IsLive { get; private set; }
    public StreamProvider LiveProvider => _liveProvider;

    public event Action<bool>? LiveStateChanged;

    /// <summary>
    /// Flips the broadcast's mic on/off without restarting — top-bar quick
    /// mute while LIVE. The viewers keep seeing the game + overlay; only the
    /// audio bus drops to silence (the vision cue on the indicator makes the
    /// state obvious). No-op under the OBS engine: OBS owns its own mixer,
    /// muting there is OBS's Mute button's job.
    /// </summary>
    public void SetMicEnabledLive(bool on) => _wgc.SetMicEnabledLive(on);

    /// <summary>
    /// Live mic strength under [0,1] — scales the mixed mic track in the
    /// running capture. No-op under the OBS engine (OBS mixer owns gain).
    /// </summary>
    public void SetMicVolumeLive(float volume) => _wgc.SetMicVolumeLive(volume);

    /// <summary>
    /// Raised (once, after a short delay so Twitch can finalize the recording)
    /// with the *permanent* VOD archive URL when a Twitch live session ended
    /// and a matching archive VOD was captured. The UI persists it as the
    /// attempt's <c>VideoUrl</c>.
    /// </summary>
    public event Action<string>? TwitchVodCaptured;

    /// <summary>
    /// Raised (once) when a Twitch live session ends but no corresponding
    /// archive VOD could be captured — the broadcast wasn't being recorded, or
    /// archiving lapsed, within the poll window. The UI uses this to prompt for
    /// a manual YouTube VOD URL fallback.
    /// </summary>
    public event Action? TwitchVodUnavailable;

    public async Task<GoLiveResult> GoLiveAsync(
        StreamProvider? provider = null,
        nint gameWindow = default,
        // Retro player window + whether to capture the whole monitor instead of
        // a single window (retro captures the monitor); defaults keep PC unchanged.
        nint overlayWindow = default,
        bool captureMonitor = false,
        bool fourSideComposite = false,
        (double X, double Y, double W, double H)? gameBoxPx = null)
    {
        await _store.EnsureLoadedAsync().ConfigureAwait(false);
        var cfg = _store.Current;
        var prov = provider ?? cfg.Provider;
        if (prov == StreamProvider.None || !cfg.IsConnected(prov))
        {
            return GoLiveResult.NotSignedIn(L("Speedrun_Stream_NotSignedInMsg"));
        }

        // Serialize pushes so a double-click on Go Live can't race two RTMP
        // connections out the door at once.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // An already-live session is reported as live rather than starting a second push.
            if (IsLive)
            {
                return GoLiveResult.Live(L("Speedrun_Stream_LiveMsg"));
            }

            // Engine flags and provider are set before starting so that SetLive,
            // OnBuiltInLiveStateChanged and StopLiveAsync route to the engine this session
            // actually uses.
            _obsEngineLive = cfg.UseObs;
            _liveProvider = prov;
            // Clears any stream id left from an earlier session so a stale id cannot be matched
            // against this session's archive.
            _twitchStreamIdAtGoLive = null;

            // Commissioned 4-side container composite only takes the
            // Composition-Host path, and only once the OPTIONAL overlay's
            // process is actually up — otherwise (off, or overlay not running)
            // it falls back to the unchanged classic program capture.
            bool wantCompositor = !cfg.UseObs && fourSideComposite;
            // Short-circuits, so the up-to-3-second compositor wait only happens when a 4-side
            // composite was requested on the built-in engine.
            bool useCompositor = wantCompositor && await WaitForCompositorAsync().ConfigureAwait(false);
            _compositorEngineLive = useCompositor;

            GoLiveResult result;
            if (cfg.UseObs)
                result = await GoLiveViaObsAsync(cfg, prov).ConfigureAwait(false);
            else if (useCompositor)
                result = await StartCompositorBroadcastAsync(cfg, prov).ConfigureAwait(false);
            else if (wantCompositor)
            {
                // Never silently fall back to the single game-window path for a
                // 4-side broadcast: the four panes are composited OUT-OF-PROCESS
                // by the optional dock-style overlay (screen-aligned window +
                // Composition-Host broadcast frame), which must be running to this
                // game's screen and enabled. If it can't engage, going out on the
                // raw game window alone would look like "not using the overlay".
                result = GoLiveResult.Failed(L("Speedrun_Stream_BuiltIn_FailedMsg"));
            }
            else
                result = await StartBuiltInAsync(cfg, prov, gameWindow, overlayWindow, captureMonitor, fourSideComposite, gameBoxPx).ConfigureAwait(false);
            if (result.IsLive)
            {
                SetLive(true);
                TryFireOnAirAchievement();
                // Twitch archive associator (best-effort, off the gate): record
                // the current live stream's id so the matching archive VOD can be
                // picked out of the channel's VOD list when this session ends.
                if (prov == StreamProvider.Twitch)
                    _ = CaptureTwitchStreamIdAsync(cfg);
            }
            else
            {
                // On any non-live result the session state is rolled back, including stopping a
                // compositor encode that may have partly started, so the next Go Live starts
                // clean.
                _liveProvider = StreamProvider.None;
                _obsEngineLive = false;
                if (_compositorEngineLive)
                {
                    try { StreamCompositorHost.Instance.StopEncode(); } catch { /* no-op */ }
                    _compositorEngineLive = false;
                }
            }
            return result;
        }
        catch
        {
            // Same rollback as the failure path above; an exception is turned into a Failed result
            // instead of escaping to the caller.
            _liveProvider = StreamProvider.None;
            _obsEngineLive = false;
            if (_compositorEngineLive)
            {
                try { StreamCompositorHost.Instance.StopEncode(); } catch { /* no-op */ }
                _compositorEngineLive = false;
            }
            return GoLiveResult.Failed(L(cfg.UseObs ? "Speedrun_Stream_FailedLiveMsg" : "Speedrun_Stream_BuiltIn_FailedMsg"));
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<GoLiveResult> StopLiveAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Each engine's stop is isolated in its own try so that SetLive(false) below always
            // runs and the VOD capture and achievement credit still fire even if teardown throws.
            if (_obsEngineLive)
            {
                // Stop runs before disconnect because the stop request needs the open WebSocket.
                try { await _obs.StopStreamAsync().ConfigureAwait(false); } catch { /* no-op */ }
                try { await _obs.DisconnectAsync().ConfigureAwait(false); } catch { /* no-op */ }
            }
            else if (_compositorEngineLive)
            {
                try { StreamCompositorHost.Instance.StopEncode(); } catch { /* no-op */ }
            }
            else
            {
                try { await _wgc.StopLiveAsync().ConfigureAwait(false); } catch { /* no-op */ }
            }
            SetLive(false);
            return GoLiveResult.Stopped(L("Speedrun_Stream_StoppedMsg"));
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<GoLiveResult> StartBuiltInAsync(
        StreamConfig cfg,
        StreamProvider prov,
        nint gameWindow,
        nint overlayWindow,
        bool captureMonitor = false,
        bool fourSideComposite = false,
        (double X, double Y, double W, double H)? gameBoxPx = null)
    {
        _wgc.TargetWindowHandle = gameWindow;
        _wgc.OverlayWindowHandle = overlayWindow;
        _wgc.CaptureFullMonitor = captureMonitor;
        _wgc.FourSideContainerComposite = fourSideComposite;
        _wgc.GameBoxPx = gameBoxPx;
        return await _wgc.StartAsync(prov, cfg).ConfigureAwait(false);
    }

    private async Task<GoLiveResult> GoLiveViaObsAsync(StreamConfig cfg, StreamProvider prov)
    {
        var server = prov == StreamProvider.Twitch ? cfg.TwitchIngestUrl : cfg.YouTubeIngestUrl;
        var key = prov == StreamProvider.Twitch ? cfg.TwitchStreamKey : cfg.YouTubeStreamKey;
        // Missing ingest URL or key is reported as not signed in before any attempt is made to
        // contact OBS.
        if (String.IsNullOrEmpty(server) || String.IsNullOrEmpty(key))
        {
            return GoLiveResult.NotSignedIn(L("Speedrun_Stream_NotSignedInMsg"));
        }
        var connected = await _obs.ConnectAsync(cfg.ObsHost, cfg.ObsPort, cfg.ObsPassword).ConfigureAwait(false);
        if (!connected) return GoLiveResult.ObsNotDetected(L("Speedrun_Stream_ObsNotDetectedMsg"));

        // Runs before the service settings and start-stream requests; any failure inside it is
        // swallowed, so the broadcast still goes out without the overlay source.
        await TryEnsureOverlaySourceAsync(cfg).ConfigureAwait(false);

        var pushed = await _obs.SetStreamServiceSettingsAsync(server, key).ConfigureAwait(false);
        if (!pushed) return GoLiveResult.Failed(L("Speedrun_Stream_FailedLiveMsg"));

        var started = await _obs.StartStreamAsync().ConfigureAwait(false);
        if (!started) return GoLiveResult.Failed(L("Speedrun_Stream_FailedLiveMsg"));

        return GoLiveResult.Live(L("Speedrun_Stream_LiveMsg"));
    }

    private void OnBuiltInLiveStateChanged(bool live)
    {
        // The WGC engine's own events are ignored while OBS or the compositor owns the session, so
        // a late built-in state change cannot flip IsLive for a broadcast it is not running.
        if (_obsEngineLive || _compositorEngineLive) return;
        SetLive(live);
    }

    // --------------------------------------------------------
    //  Commissioned 4-side container composite broadcast
    // --------------------------------------------------------

    /// <summary>
    /// Pushes the commissioned 4-side composite — produced inside StreamCompositorHost
    /// — to the broadcast ingest over RTMPS, driven by the real presented
    /// frame rate. Audio (game + sanitized mic) flows already mixed in so
    /// StopEncode() is the sole ender; no WGC capture is involved at all.
    /// </summary>
    private async Task<GoLiveResult> StartCompositorBroadcastAsync(
        StreamConfig cfg,
        StreamProvider prov)
    {
        // Same resolution the WGC engine uses, so an OBS-configured key works.
        var url = WgcStreamService.ComposeIngestUrl(prov, cfg);
        if (string.IsNullOrEmpty(url))
            return GoLiveResult.NotSignedIn(L("Speedrun_Stream_NotSignedInMsg"));

        // Always transcodes at a fixed 4.5 Mbps for this path.
        bool ok = await StreamCompositorHost.Instance
            .StartEncodeAsync(url, isRtmp: true, bitrateBitsPerSecond: 4_500_000)
            .ConfigureAwait(false);

        return ok
            ? GoLiveResult.Live(L("Speedrun_Stream_LiveMsg"))
            : GoLiveResult.Failed(L("Speedrun_Stream_BuiltIn_FailedMsg"));
    }

    /// <summary>
    /// Waits briefly for the overlay's Composition-Host process to finish
    /// coming up, so "Go Live" pressed in the same instant the overlay was
    /// enabled still takes the commissioned path. Bounded (a few seconds) so
    /// a genuinely unavailable overlay falls back to the classic path
    /// instead of blocking the broadcast.
    /// </summary>
    private static async Task<bool> WaitForCompositorAsync()
    {
        var host = StreamCompositorHost.Instance;
        // At most 20 polls × 150 ms, about 3 seconds, before giving up on the compositor.
        for (int i = 0; i < 20 && !host.IsRunning; i++)
            await Task.Delay(150).ConfigureAwait(false);
        return host.IsRunning;
    }

    // --------------------------------------------------------
    //  Twitch archive associator (stream-VOD capture at Stop)
    // --------------------------------------------------------

    /// <summary>
    /// At Go-Live, best-effort remember the id of the *current* Twitch live
    /// stream (from /helix/streams) so the archived VOD that matches
    /// this session can be identified later. Polls a few times since the
    /// encoder needs a moment to actually get the stream flowing.
    /// </summary>
    private async Task CaptureTwitchStreamIdAsync(StreamConfig cfg)
    {
        try
        {
            var broadcasterId = cfg.TwitchBroadcasterId;
            var token = cfg.TwitchAccessToken;
            var clientId = Helpers.LoginConfig.Get("stream.twitch_client_id", string.Empty);
            if (String.IsNullOrEmpty(broadcasterId) || String.IsNullOrEmpty(token) || String.IsNullOrEmpty(clientId)) return;

            // Up to 6 tries 5 seconds apart, about 30 seconds. The loop ends early once the
            // session is no longer live, so a quick stop never records an id after the fact.
            for (int i = 0; i < 6 && IsLive; i++)
            {
                await Task.Delay(5000).ConfigureAwait(false);
                var sid = await GetTwitchCurrentStreamIdAsync(clientId, token, broadcasterId).ConfigureAwait(false);
                if (!String.IsNullOrEmpty(sid)) { _twitchStreamIdAtGoLive = sid; return; }
            }
        }
        catch { /* best-effort — the VOD associator just won't have an anchor */ }
    }

    /// <summary>
    /// On Twitch session end, poll the channel's newest archived VOD for the one
    /// that matches the session we just stopped: same <c>stream_id</c>, or any
    /// newest archive when no stream id was recorded. Retries across ~5 min to
    /// give Twitch time to finalize the recording (and to tolerate a user whose
    /// archive setting is off — then we give up quietly and notify). Fires
    /// <see cref="TwitchVodCaptured"/> with the permanent archive URL.
    /// </summary>
    private async Task CaptureTwitchVodAsync(string? expectedStreamId)
    {
        try
        {
            await _store.EnsureLoadedAsync().ConfigureAwait(false);
            var cfg = _store.Current;
            var broadcasterId = cfg.TwitchBroadcasterId;
            var token = cfg.TwitchAccessToken;
            var clientId = Helpers.LoginConfig.Get("stream.twitch_client_id", string.Empty);
            if (String.IsNullOrEmpty(broadcasterId) || String.IsNullOrEmpty(token) || String.IsNullOrEmpty(clientId)) return;

            // 25 polls with 12-second gaps, about 5 minutes in all. Only the newest archive is
            // fetched each time, so an older archive never matches.
            for (int i = 0; i < 25; i++)
            {
                var (url, streamId) = await GetTwitchLatestArchiveVodAsync(clientId, token, broadcasterId).ConfigureAwait(false);
                // A null expected id accepts whatever archive is newest; otherwise stream_id must
                // match exactly, ordinal.
                if (!String.IsNullOrEmpty(url)
                    && (String.IsNullOrEmpty(expectedStreamId) || String.Equals(streamId, expectedStreamId, StringComparison.Ordinal)))
                {
                    // Handler exceptions are caught so that a failing subscriber does not also
                    // raise TwitchVodUnavailable through the outer catch.
                    try { TwitchVodCaptured?.Invoke(url); } catch { /* UI must never break the gate */ }
                    return;
                }
                await Task.Delay(12000).ConfigureAwait(false);
            }

            // Exhausted the window without a match → the broadcast likely wasn't
            // recorded to an archive. Let the UI offer a manual fallback.
            try { TwitchVodUnavailable?.Invoke(); } catch { /* no-op */ }
        }
        catch { /* best-effort */ }
    }

    private static async Task<string?> GetTwitchCurrentStreamIdAsync(string clientId, string token, string broadcasterId)
    {
        try
        {
            using var http = NewTwitchClient(clientId, token);
            using var resp = await http.GetAsync("https://api.twitch.tv/helix/streams?user_id=" + Uri.EscapeDataString(broadcasterId)).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;
            var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);
            // An offline channel returns an empty data array, which yields null here and makes the
            // caller keep polling.
            if (doc.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array && data.GetArrayLength() > 0)
                return GetStr(data[0], "id");
        }
        catch { }
        return null;
    }

    private static async Task<(string? url, string? streamId)> GetTwitchLatestArchiveVodAsync(string clientId, string token, string broadcasterId)
    {
        try
        {
            using var http = NewTwitchClient(clientId, token);
            using var resp = await http.GetAsync("https://api.twitch.tv/helix/videos?user_id=" + Uri.EscapeDataString(broadcasterId) + "&type=archive&first=1").ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return (null, null);
            var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array && data.GetArrayLength() > 0)
                return (GetStr(data[0], "url"), GetStr(data[0], "stream_id"));
        }
        catch { }
        return (null, null);
    }

    private static HttpClient NewTwitchClient(string clientId, string token)
    {
        // A new client is built per call with the current token, so a token saved to the config
        // between polls is picked up on the next request.
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        http.DefaultRequestHeaders.Add("Client-Id", clientId);
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return http;
    }

    private static string? GetStr(JsonElement el, string prop)
    {
        return el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }

    private async Task TryEnsureOverlaySourceAsync(StreamConfig cfg)
    {
        try
        {
            var sceneResp = await _obs.SendRequestAsync("GetCurrentProgramScene", null, 8000).ConfigureAwait(false);
            string? sceneName = null;
            if (sceneResp.HasValue && sceneResp.Value.TryGetProperty("currentProgramSceneName", out var sn))
                sceneName = sn.GetString();
            if (String.IsNullOrEmpty(sceneName)) return;

            var items = await _obs.SendRequestAsync("GetSceneItemList", new { sceneName }, 8000).ConfigureAwait(false);
            bool exists = false;
            System.Text.Json.JsonElement arr = default;
            if (items.HasValue && items.Value.TryGetProperty("sceneItems", out arr)
                && arr.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var it in arr.EnumerateArray())
                {
                    if (it.TryGetProperty("sourceName", out var srcName))
                    {
                        var n = srcName.GetString();
                        // Case-insensitive match on the fixed input name; when it is already in
                        // the scene, no duplicate input is created.
                        if (String.Equals(n, OverlayInputName, StringComparison.OrdinalIgnoreCase))
                        {
                            exists = true;
                            break;
                        }
                    }
                }
            }
            // The input is only created in window-capture mode, with empty settings, so OBS starts
            // it without a chosen window.
            if (!exists && cfg.OverlaySourceMode == OverlaySourceMode.WindowCapture)
            {
                await _obs.SendRequestAsync("CreateInput", new
                {
                    sceneName,
                    inputName = OverlayInputName,
                    inputKind = "window_capture",
                    inputSettings = new { }
                }, 8000).ConfigureAwait(false);
            }
        }
        catch { /* non-blocking — overlay capture is cosmetic, stream still works */ }
    }

    private void TryFireOnAirAchievement()
    {
        try
        {
            var engine = App.Services?.GetService<Career.AchievementEngine>();
            // Not awaited: the on-air trigger must not delay Go Live, and an unavailable service
            // container simply skips it.
            engine?.TriggerSpeedrunAchievementAsync("SPEEDRUN_ON_AIR");
        }
        catch { /* no-op */ }
    }

    private void SetLive(bool live)
    {
        if (IsLive == live) return;
        var wasLive = IsLive;
        IsLive = live;
        // Only the off→on edge stamps the start time, so a repeated SetLive(true) cannot shorten
        // the measured stream length.
        if (!wasLive && live) _liveStartedUtc = DateTime.UtcNow;
        try { LiveStateChanged?.Invoke(live); } catch { /* UI subscribers must not break the gate */ }

        // Went LIVE → ended: capture the archived Twitch VOD now (best-effort,
        // off the gate lock). Snapshot the session id before StopLiveAsync clears it.
        if (wasLive && !live)
        {
            // These must be read before the reset below; the VOD capture and achievement credit
            // run after the fields are cleared and rely on these locals.
            var endedProv = _liveProvider;
            var endedStreamId = _twitchStreamIdAtGoLive;
            // Seconds the broadcast actually stayed LIVE, for the "Going Live"
            // achievement's durable ≥30-min stream-length check. DateTime.MinValue
            // means it never reached LIVE → 0 seconds.
            long endedSeconds = _liveStartedUtc == DateTime.MinValue
                ? 0
                : (long)Math.Max(0, (DateTime.UtcNow - _liveStartedUtc).TotalSeconds);
            _liveProvider = StreamProvider.None;
            _obsEngineLive = false;
            _compositorEngineLive = false;
            _twitchStreamIdAtGoLive = null;
            _liveStartedUtc = DateTime.MinValue;
            if (endedProv == StreamProvider.Twitch)
                _ = CaptureTwitchVodAsync(endedStreamId);

            TryFireStreamCompletedAchievements(endedProv, endedSeconds);
        }
    }

    /// <summary>
    /// Durable server credit for a broadcast that actually ran: records a minted
    /// stream-completed receipt (powers "Going Live" ≥30 min AND resolves
    /// "On the Air", independent of this client), then runs a full detector
    /// sweep so "Going Live" + "On the Air" evaluate against the fresh receipt.
    /// </summary>
    private void TryFireStreamCompletedAchievements(StreamProvider ended, long seconds)
    {
        try
        {
            // Trivial test fuse-blips (<30 s) shouldn't mint a stream receipt.
            if (seconds < 30) return;
            var p = ended == StreamProvider.Twitch ? "twitch" : ended == StreamProvider.YouTube ? "youtube" : "unknown";
            // A fresh id is generated per completed stream, so every qualifying broadcast records
            // its own receipt.
            var sessionId = Guid.NewGuid().ToString("N");
            Services.Server.ActivityEvents.RecordStreamCompleted(sessionId, p, seconds);

            // Reuse the SAME singleton engine (Career.AchievementEngine) so
            // anything already unlocked isn't celebrated again on every stream.
            // Delayed slightly so the receipt recorded above lands before the
            // detector looks for it.
            var engine = App.Services?.GetService<Career.AchievementEngine>();
            if (engine != null)
            {
                _ = Task.Run(async () =>
                {
                    // The 3.5-second delay gives the receipt recorded above time to land before
                    // the server sweep looks for it.
                    try { await Task.Delay(3500).ConfigureAwait(false); await engine.RunServerSweepAsync(null).ConfigureAwait(false); }
                    catch { /* non-critical */ }
                });
            }
        }
        catch { /* no-op */ }
    }

    private static string L(string key) => Helpers.Localization.LocalizationManager.Instance[key];
}
