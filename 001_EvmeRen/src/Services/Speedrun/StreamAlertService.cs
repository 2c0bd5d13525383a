using System;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Models.Speedrun;

namespace EvmeRen.Services.Speedrun;

/// <summary>
/// Runs a Twitch EventSub client and a YouTube live-chat client with the stored tokens, relaying
/// their alerts to <see cref="AlertRaised"/>.
/// </summary>
public sealed class StreamAlertService : IDisposable
{
    private readonly SpeedrunStreamStore _store;
    private readonly TwitchStreamAuth _twitchAuth;
    private readonly YouTubeStreamAuth _youtubeAuth;
    private TwitchEventSubClient? _twitch;
    private YouTubeChatClient? _youtube;
    private bool _running;
    private bool _disposed;

    public event Action<StreamAlertInfo>? AlertRaised;

    /// <summary>Raised when the Twitch client reports that the user should reconnect.</summary>
    public event Action? TwitchReconnectSuggested;

    public StreamAlertService()
    {
        // Services are resolved once at construction; a missing registration leaves the field
        // null, which StartAsync checks before use.
        _store = App.Services.GetService<SpeedrunStreamStore>()!;
        _twitchAuth = App.Services.GetService<TwitchStreamAuth>()!;
        _youtubeAuth = App.Services.GetService<YouTubeStreamAuth>()!;
    }

    /// <summary>Connect to each provider that has stored tokens.</summary>
    public async Task StartAsync()
    {
        // A second StartAsync while running is ignored, so Stop must be called before settings
        // changes can take effect.
        if (_running || _disposed || _store is null) return;
        // Set before the awaits so an overlapping StartAsync call returns at once instead of
        // opening a second pair of clients.
        _running = true;

        // Wait for persisted config before deciding whether to open Twitch/YouTube connections.
        try { await _store.EnsureLoadedAsync().ConfigureAwait(true); } catch { }

        // Best-effort: top up Twitch tokens before EventSub connect.
        try { if (_twitchAuth is not null) await _twitchAuth.RefreshIfNeededAsync().ConfigureAwait(true); } catch { }

        var cfg = _store.Current;
        // EventSub needs both the access token and the broadcaster id; without either, Twitch
        // alerts stay off and no error is raised.
        if (cfg is not null && !string.IsNullOrEmpty(cfg.TwitchAccessToken) && !string.IsNullOrEmpty(cfg.TwitchBroadcasterId))
        {
            var clientId = LoginConfig.Get("stream.twitch_client_id", string.Empty);
            // Without a configured client id the Twitch client is not created at all.
            if (!string.IsNullOrWhiteSpace(clientId))
            {
                _twitch = new TwitchEventSubClient();
                _twitch.AlertReceived += OnAlert;
                _twitch.ReconnectNeeded += OnTwitchReconnectNeeded;
                _twitch.Start(cfg.TwitchAccessToken, clientId, cfg.TwitchBroadcasterId);
            }
        }

        // Best-effort: ensure YouTube access token is fresh before polling chat.
        try { if (_youtubeAuth is not null) await _youtubeAuth.RefreshIfNeededAsync().ConfigureAwait(true); } catch { }
        // Re-read after the YouTube refresh, which may have replaced the stored config with new
        // tokens.
        cfg = _store.Current;
        if (cfg is not null && !string.IsNullOrEmpty(cfg.YouTubeAccessToken))
        {
            _youtube = new YouTubeChatClient();
            _youtube.AlertReceived += OnAlert;
            _youtube.Start(cfg.YouTubeAccessToken);
        }
    }

    private void OnAlert(StreamAlertInfo info)
    {
        // Subscriber exceptions are swallowed so a failing handler cannot break the provider
        // client that raised the alert.
        try { AlertRaised?.Invoke(info); } catch { }
    }

    private void OnTwitchReconnectNeeded()
    {
        try { TwitchReconnectSuggested?.Invoke(); } catch { }
    }

    /// <summary>Stop both listeners and release their resources.</summary>
    public void Stop()
    {
        _running = false;

        // Fields are cleared before disposing, so a second Stop or a Dispose finds nothing left to
        // release.
        var twitch = _twitch;
        _twitch = null;
        if (twitch is not null)
        {
            try { twitch.AlertReceived -= OnAlert; } catch { }
            try { twitch.ReconnectNeeded -= OnTwitchReconnectNeeded; } catch { }
            try { twitch.Dispose(); } catch { }
        }

        var yt = _youtube;
        _youtube = null;
        if (yt is not null)
        {
            try { yt.AlertReceived -= OnAlert; } catch { }
            try { yt.Dispose(); } catch { }
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Stop();
    }
}
