using EvmeRen.Models.Speedrun;

namespace EvmeRen.Services.Speedrun;

/// <summary>
/// The built-in recorder: Windows.Graphics.Capture frames of the game window (its monitor when
/// display capture is preferred, or the stream container with the game drawn into its box) encoded
/// by FFmpeg into an MP4, with the game's audio and, when enabled, the microphone.
/// </summary>
public sealed class WgcRecorder : ISpeedrunRecorder
{
    private WgcCaptureSession? _session;
    private string? _output;
    private bool _micOn = true;

    public RecordingEngine Engine => RecordingEngine.Wgc;
    public bool IsRecording => _session?.IsRunning == true;

    /// <summary>The window to record (the game, or the container for a composite).</summary>
    public IntPtr TargetWindowHandle { get; set; }

    /// <summary>The stream container the game is composited into.</summary>
    public IntPtr OverlayWindowHandle { get; set; }

    public bool FourSideContainerComposite { get; set; }

    /// <summary>The game box inside the container's client area, in device pixels.</summary>
    public (double X, double Y, double W, double H)? GameBoxPx { get; set; }

    /// <summary>Windows.Graphics.Capture needs Windows 10 1903 or later and an FFmpeg to encode with.</summary>
    public Task<bool> IsAvailableAsync()
    {
        try
        {
            bool ok = OperatingSystem.IsWindowsVersionAtLeast(10, 0, 18362)
                      && Windows.Graphics.Capture.GraphicsCaptureSession.IsSupported()
                      && App.Services?.GetService<FfmpegProvisioner>() is not null;
            return Task.FromResult(ok);
        }
        catch { return Task.FromResult(false); }
    }

    public async Task<bool> StartAsync(string outputPath, RecordingConfig config)
    {
        if (IsRecording || string.IsNullOrEmpty(outputPath) || config is null) return false;
        var prov = App.Services?.GetService<FfmpegProvisioner>();
        string? ffmpeg = prov is null ? null : await prov.EnsureAvailableAsync(null).ConfigureAwait(false);
        if (string.IsNullOrEmpty(ffmpeg)) return false;
        IntPtr target = TargetWindowHandle;
        if (target == IntPtr.Zero) return false;

        var session = new WgcCaptureSession();
        _micOn = config.CaptureMicrophone;
        bool ok = await session.StartAsync(target, OverlayWindowHandle, FourSideContainerComposite, GameBoxPx,
            config.PreferDisplayCapture && !FourSideContainerComposite,
            ffmpeg!, outputPath, isRtmp: false, config.Fps, config.BitrateBitsPerSecond,
            config.CaptureMicrophone, config.MicDeviceId, config.MicVolume).ConfigureAwait(false);
        if (!ok) { session.Dispose(); return false; }
        _session = session;
        _output = outputPath;
        return true;
    }

    public Task<string> StopAsync()
    {
        var s = _session;
        _session = null;
        string? path = _output;
        _output = null;
        if (s is null) return Task.FromResult<string>(null!);
        return Task.Run(() =>
        {
            s.Dispose();
            return path!;
        });
    }

    /// <summary>Turning the mic off mid-recording silences it for the rest of the file.</summary>
    public void SetMicEnabledLive(bool on)
    {
        if (!on && _micOn) _session?.MuteMic();
        _micOn = on;
    }

    /// <summary>
    /// The mic level is mixed in by FFmpeg at the level the file started with; the saved level
    /// (kept by the settings) applies from the next recording.
    /// </summary>
    public void SetMicVolumeLive(float volume) { }
}
