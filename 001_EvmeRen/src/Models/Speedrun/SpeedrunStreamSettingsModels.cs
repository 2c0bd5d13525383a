/*
 * Stream settings models: StreamAuthResult reports how a provider sign-in ended and is built
 * through one factory per outcome. StreamConfig holds the mutable OBS connection details and, for
 * Twitch and YouTube separately, the tokens, ingest targets and account labels.
 */
namespace EvmeRen.Models.Speedrun;

public sealed class StreamAuthResult
{
    public StreamAuthOutcome Outcome { get; init; }

    public string Message { get; init; } = string.Empty;

    public string? AccountLabel { get; init; }

    /// <summary>
    /// True only for the Connected outcome; of the four factories, only Connected sets
    /// AccountLabel.
    /// </summary>
    public bool IsConnected => Outcome == StreamAuthOutcome.Connected;

    public static StreamAuthResult NotConfigured(string message) => new()
    {
        Outcome = StreamAuthOutcome.NotConfigured,
        Message = message
    };

    public static StreamAuthResult Cancelled(string message) => new()
    {
        Outcome = StreamAuthOutcome.Cancelled,
        Message = message
    };

    public static StreamAuthResult Failed(string message) => new()
    {
        Outcome = StreamAuthOutcome.Failed,
        Message = message
    };

    public static StreamAuthResult Connected(string message, string? account) => new()
    {
        Outcome = StreamAuthOutcome.Connected,
        Message = message,
        AccountLabel = account
    };
}

public sealed class StreamConfig
{
    public OverlaySourceMode OverlaySourceMode { get; set; } = OverlaySourceMode.WindowCapture;

    public bool UseObs { get; set; }

    public string ObsHost { get; set; } = "127.0.0.1";

    public int ObsPort { get; set; } = 4455;

    public string? ObsPassword { get; set; }

    /// <summary>
    /// Defaults to None, so IsConnected(Provider) is false on a fresh config.
    /// </summary>
    public StreamProvider Provider { get; set; } = StreamProvider.None;

    public string? TwitchAccessToken { get; set; }

    public string? TwitchRefreshToken { get; set; }

    public DateTime? TwitchTokenExpiresUtc { get; set; }

    public string? TwitchIngestUrl { get; set; }

    public string? TwitchStreamKey { get; set; }

    public bool TwitchReconnectNeeded { get; set; }

    public string? TwitchLogin { get; set; }

    public string? TwitchBroadcasterId { get; set; }

    public string? YouTubeAccessToken { get; set; }

    public string? YouTubeRefreshToken { get; set; }

    public DateTime? YouTubeTokenExpiresUtc { get; set; }

    public string? YouTubeIngestUrl { get; set; }

    public string? YouTubeStreamKey { get; set; }

    public string? YouTubeChannelTitle { get; set; }

    /// <summary>
    /// A provider counts as connected when both its access token and its stream key are non-empty;
    /// the expiry times and the reconnect flag play no part, and None or any other provider value
    /// returns false.
    /// </summary>
    public bool IsConnected(StreamProvider provider) => provider switch
    {
        StreamProvider.Twitch => !string.IsNullOrEmpty(TwitchAccessToken) && !string.IsNullOrEmpty(TwitchStreamKey),
        StreamProvider.YouTube => !string.IsNullOrEmpty(YouTubeAccessToken) && !string.IsNullOrEmpty(YouTubeStreamKey),
        _ => false
    };
}
