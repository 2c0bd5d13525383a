/*
 * Records one VOD at a time through a WgcRecorder, either capturing the container window alone or
 * compositing a game window beneath the container used as an overlay, and writes an MP4 named from
 * the game title and local time into a VODs folder under the app's base directory. StartAsync
 * guards concurrent starts with a lock-protected starting flag and reports failure through
 * RecordingUnavailable and success through RecordingStateChanged(true). StopAsync clears the
 * recording flag before awaiting the recorder, then raises RecordingStateChanged(false).
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Models.Speedrun;

namespace EvmeRen.Services.Speedrun;

public sealed class StreamRecordingService
{
    private readonly WgcRecorder _recorder = new();
    private readonly object _startGate = new();
    private volatile bool _recording;
    private bool _starting;

    public event Action<bool>? RecordingStateChanged;
    public event Action? RecordingUnavailable;

    public bool IsRecording => _recording;

    public void SetMicEnabledLive(bool on) => _recorder.SetMicEnabledLive(on);
    public void SetMicVolumeLive(float volume) => _recorder.SetMicVolumeLive(volume);

    public static string GetVodsFolder()
        => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Stream", "VODs");

    public async Task<bool> StartAsync(
        nint containerWindowHandle,
        string? gameTitle,
        nint gameWindowHandle = default,
        (double X, double Y, double W, double H)? gameBoxPx = null)
    {
        if (containerWindowHandle == nint.Zero)
            return false;

        // Only one recorder instance — one VOD.
        lock (_startGate)
        {
            // A call made while recording is live returns true, but one made while another start
            // is still in flight returns false, because _recording is not set yet. Checking and
            // setting _starting under the same lock stops two concurrent callers from both going
            // on.
            if (_recording || _starting)
                return _recording;
            _starting = true;
        }

        try
        {
            if (!await _recorder.IsAvailableAsync().ConfigureAwait(false))
            {
                RecordingUnavailable?.Invoke();
                return false;
            }

            // Composite mode needs both a game handle and a box; a game handle without a box falls
            // back to capturing the container alone.
            bool composite = gameWindowHandle != nint.Zero && gameBoxPx is not null;
            if (composite)
            {
                _recorder.TargetWindowHandle = gameWindowHandle;
                _recorder.OverlayWindowHandle = containerWindowHandle;
                _recorder.FourSideContainerComposite = true;
                _recorder.GameBoxPx = gameBoxPx;
            }
            else
            {
                _recorder.TargetWindowHandle = containerWindowHandle;
                _recorder.OverlayWindowHandle = nint.Zero;
                _recorder.FourSideContainerComposite = false;
                _recorder.GameBoxPx = null;
            }

            // Bitrate is 12 Mbit/s, and PreferDisplayCapture is true only in the container-only
            // case.
            var cfg = new RecordingConfig
            {
                Engine = RecordingEngine.Wgc,
                Fps = 0,
                BitrateBitsPerSecond = 12_000_000,
                CaptureMicrophone = SpeedrunPreferences.StreamMicEnabled,
                MicDeviceId = SpeedrunPreferences.StreamMicDeviceId,
                MicVolume = SpeedrunPreferences.StreamMicVolume,
                PreferDisplayCapture = !composite
            };

            var outputPath = BuildOutputPath(gameTitle);
            var ok = await _recorder.StartAsync(outputPath, cfg).ConfigureAwait(false);
            if (ok)
            {
                // _recording becomes true only after the recorder reports success, so a failed
                // start leaves StopAsync as a no-op.
                _recording = true;
                RecordingStateChanged?.Invoke(true);
            }
            else
            {
                RecordingUnavailable?.Invoke();
            }

            return ok;
        }
        finally
        {
            // This runs on every exit path, including the unavailable return and exceptions from
            // the recorder, so a later StartAsync can retry.
            lock (_startGate)
            {
                _starting = false;
            }
        }
    }

    public async Task<string?> StopAsync()
    {
        // Returns null when nothing is recording; otherwise it passes back whatever path the
        // recorder reports.
        if (!_recording)
            return null;

        // Clear _recording before the awaited stop so a second StopAsync returns early
        // while the first stop is still finalizing.
        _recording = false;
        var path = await _recorder.StopAsync().ConfigureAwait(false);
        RecordingStateChanged?.Invoke(false);
        return path;
    }

    private static string BuildOutputPath(string? gameTitle)
    {
        var folder = GetVodsFolder();
        var slug = Slug(gameTitle);
        // The invariant culture keeps the year-month-day-hyphen-24-hour-time stamp free of locale
        // digits or separators.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        return Path.Combine(folder, $"{slug}_{stamp}.mp4");
    }

    private static string Slug(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return "stream";
        // Trace for "Celeste: Any%": the colon, space and percent each become '_', giving
        // "Celeste__Any_". Collapsing gives "Celeste_Any_", and trimming gives "Celeste_Any". The
        // letter test is Unicode-aware, so non-Latin letters are kept.
        var clean = new string(s.Trim().Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
        while (clean.Contains("__"))
            clean = clean.Replace("__", "_");
        clean = clean.Trim('_');
        // The 48-character cap is applied after trimming, so the cut can leave a trailing
        // underscore.
        if (clean.Length > 48)
            clean = clean[..48];
        // A title made only of symbols, such as "!!!", collapses to "_", trims to empty and falls
        // back to "stream".
        return clean.Length == 0 ? "stream" : clean;
    }
}
