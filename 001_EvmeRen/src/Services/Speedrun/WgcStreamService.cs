using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Speedrun;

namespace EvmeRen.Services.Speedrun;

/// <summary>
/// The built-in broadcast: the game window (its monitor, or the stream container with the game in
/// its box) captured with Windows.Graphics.Capture and pushed by FFmpeg to the provider's ingest
/// with the game's audio and the microphone.
/// </summary>
public sealed class WgcStreamService
{
    private const int StreamBitrate = 6_000_000;

    private readonly FfmpegProvisioner _provisioner;
    private readonly SpeedrunStreamStore _streamStore;
    private readonly SpeedrunRecordingStore _recordingStore;
    private WgcCaptureSession? _session;
    private bool _micOn;

    public WgcStreamService(FfmpegProvisioner provisioner, SpeedrunStreamStore streamStore, SpeedrunRecordingStore recordingStore)
    {
        _provisioner = provisioner ?? throw new ArgumentNullException(nameof(provisioner));
        _streamStore = streamStore ?? throw new ArgumentNullException(nameof(streamStore));
        _recordingStore = recordingStore ?? throw new ArgumentNullException(nameof(recordingStore));
    }

    public event Action<bool>? LiveStateChanged;

    public bool IsLive => _session?.IsRunning == true;

    public IntPtr TargetWindowHandle { get; set; }
    public IntPtr OverlayWindowHandle { get; set; }
    public bool CaptureFullMonitor { get; set; }
    public bool FourSideContainerComposite { get; set; }
    public (double X, double Y, double W, double H)? GameBoxPx { get; set; }

    /// <summary>
    /// The RTMP address for the provider: the saved ingest server and stream key joined with a
    /// slash, or null when either is missing.
    /// </summary>
    public static string? ComposeIngestUrl(StreamProvider provider, StreamConfig cfg)
    {
        if (cfg is null) return null;
        string? server = provider switch
        {
            StreamProvider.Twitch => cfg.TwitchIngestUrl,
            StreamProvider.YouTube => cfg.YouTubeIngestUrl,
            _ => null
        };
        string? key = provider switch
        {
            StreamProvider.Twitch => cfg.TwitchStreamKey,
            StreamProvider.YouTube => cfg.YouTubeStreamKey,
            _ => null
        };
        if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(key)) return null;
        return server.Trim().TrimEnd('/') + "/" + key.Trim();
    }

    public async Task<GoLiveResult> StartAsync(StreamProvider provider, StreamConfig cfg)
    {
        if (IsLive) return GoLiveResult.Live(L("Speedrun_Stream_LiveMsg"));
        var url = ComposeIngestUrl(provider, cfg);
        if (string.IsNullOrEmpty(url)) return GoLiveResult.NotSignedIn(L("Speedrun_Stream_NotSignedInMsg"));
        if (TargetWindowHandle == IntPtr.Zero) return GoLiveResult.Failed(L("Speedrun_Stream_BuiltIn_FailedMsg"));
        string? ffmpeg = await _provisioner.EnsureAvailableAsync(null).ConfigureAwait(false);
        if (string.IsNullOrEmpty(ffmpeg)) return GoLiveResult.Failed(L("Speedrun_Stream_BuiltIn_FailedMsg"));

        await _recordingStore.EnsureLoadedAsync().ConfigureAwait(false);
        int fps = Math.Clamp(_recordingStore.Current.Fps, 1, 60);
        _micOn = SpeedrunPreferences.StreamMicEnabled;
        var session = new WgcCaptureSession();
        bool ok = await session.StartAsync(TargetWindowHandle, OverlayWindowHandle, FourSideContainerComposite, GameBoxPx,
            CaptureFullMonitor, ffmpeg!, url!, isRtmp: true, fps, StreamBitrate,
            _micOn, SpeedrunPreferences.StreamMicDeviceId, SpeedrunPreferences.StreamMicVolume).ConfigureAwait(false);
        if (!ok)
        {
            session.Dispose();
            return GoLiveResult.Failed(L("Speedrun_Stream_BuiltIn_FailedMsg"));
        }
        _session = session;
        LiveStateChanged?.Invoke(true);
        return GoLiveResult.Live(L("Speedrun_Stream_LiveMsg"));
    }

    public Task StopLiveAsync()
    {
        var s = _session;
        _session = null;
        if (s is null) return Task.CompletedTask;
        return Task.Run(() =>
        {
            s.Dispose();
            LiveStateChanged?.Invoke(false);
        });
    }

    /// <summary>Turning the mic off mid-broadcast silences it until the next go-live.</summary>
    public void SetMicEnabledLive(bool on)
    {
        if (!on && _micOn) _session?.MuteMic();
        _micOn = on;
    }

    /// <summary>The mic is mixed at the level the broadcast started with; a new level applies next time.</summary>
    public void SetMicVolumeLive(float volume) { }

    private static string L(string key) => LocalizationManager.Instance[key];
}
