using System.Diagnostics;
using System.IO;
using System.Windows;
using EvmeRen.Models.Speedrun;
using Vortice.Direct3D11;

namespace EvmeRen.Services.Speedrun.Compositor
{
    /// <summary>
    /// Process-wide owner of the live D3D11 streaming stack — the ONLY thing the rest of the app touches.
    ///
    /// The crux it solves : the Stream-designer preview window and the live game stream both want the same
    /// game feed and both want ONE shared texture. So the device, the <see cref="GameFrameCapturer"/> and the
    /// <see cref="StreamCompositor"/> are created here, ONCE, and survive window changes :
    ///
    ///   StartDesign()      — bring up the device + capture pool + canvas with no game yet. The designer
    ///                        preview displays the canvas texture immediately.
    ///   AttachGame(hwnd)   — point the running capturer at the tracked game window (placeholder until one
    ///                        is chosen). The preview only shows the game if this was called on the SAME
    ///                        device that owns the preview — which is why the designer REUSES this stack
    ///                        rather than building its own.
    ///   StartEncode()      — at go-live : attach the GPU hardware encoder to the canvas for a local
    ///                        recording file, or the FFmpeg pipe for an RTMP stream.
    ///   Stop()             — tear everything down.
    ///
    /// Lock : all access is serialized on one lock so the preview thread, the capture callbacks and the
    /// selector UI can never interleave a swap or a teardown mid-frame.
    /// </summary>
    public sealed class StreamCompositorHost
    {
        private static readonly StreamCompositorHost _instance = new();
        public static StreamCompositorHost Instance => _instance;

        private readonly object _sync = new();
        private GameFrameCapturer? _capturer;
        private StreamCompositor? _compositor;
        private IntPtr _gameHwnd;            // the window the capturer is currently bound to (zero = placeholder)
        private bool _gameplayOnly = false;  // persist the toggle across StopEncode → next go live
        private CompositorAudioRecorder? _audioRec; // isolated per-process audio capture for an encode run
        private string? _recordTarget;              // the file being recorded (set in StartEncodeAsync)
        private CanvasFfmpegEncoder? _encoder;
        private AudioLoopbackPipe? _audio;
        private MicCapturePipe? _mic;
        // Game-process audio pipe for the FFmpeg path, captured live in StartEncode.
        private ProcessLoopbackPipe? _gameAudioPipe;
        private int _encodeGen; // bumped by StopEncode so a pending start can see it was stopped

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        private StreamCompositorHost() { }

        /// <summary>True once the device + canvas are up (a designer or an attached game built them).</summary>
        public bool IsRunning
        {
            get { lock (_sync) return _compositor != null && _capturer?.HasDevice == true; }
        }

        /// <summary>True when a game window is currently attached and feeding the canvas.</summary>
        public bool HasGameAttached
        {
            get { lock (_sync) return _capturer?.IsRunning == true; }
        }

        public int CanvasWidth => 1920;
        public int CanvasHeight => 1080;

        // ---------------------------------------------------------------------------------- lifecycle --

        /// <summary>
        /// Start the stack WITHOUT a game (designer mode). Idempotent — if the stack is already running it
        /// just applies the layout and returns true, so the designer can call it on every preview open.
        /// Returns false if the device or canvas could not be created (caller surfaces an error).
        /// </summary>
        public bool StartDesign(SpeedrunStreamLayout layout)
        {
            // Reference size for the layout: the primary screen in WPF DIPs, falling back to
            // 1920×1080 when no screen can be read. Read before taking the lock.
            var (refWidth, refHeight) = ReadPreviewReference();
            lock (_sync)
            {
                // Reuse branch: a stack kept alive by DetachGame is reused, with layout and the
                // remembered gameplay-only flag reapplied.
                if (_compositor != null && _capturer?.HasDevice == true)
                {
                    _compositor.SetLayout(layout);
                    _compositor.SetGameplayOnly(_gameplayOnly);
                    return true;
                }
                // Clears any half-built state (for example a compositor with a lost device) before
                // rebuilding.
                StopLocked();
                try
                {
                    _capturer = new GameFrameCapturer();
                    // Device + shader + pool only — no capture item yet.
                    if (!_capturer.StartDeviceOnly()) { StopLocked(); return false; }

                    _compositor = new StreamCompositor();
                    if (!_compositor.Start(_capturer, layout, refWidth, refHeight))
                    {
                        StopLocked();
                        return false;
                    }
                    _compositor.SetGameplayOnly(_gameplayOnly);
                    _gameHwnd = IntPtr.Zero; // no game bound yet — designer shows "place your game here"
                    return true;
                }
                catch
                {
                    StopLocked();
                    return false;
                }
            }
        }

        // Primary-screen WPF size in DIPs; falls back to the fixed 1920×1080 when no screen size is readable.
        private static (double w, double h) ReadPreviewReference()
        {
            double w = 1920d, h = 1080d;
            try
            {
                var app = System.Windows.Application.Current;
                // SystemParameters is read on the WPF dispatcher thread; with no Application the
                // defaults are returned.
                app?.Dispatcher.Invoke(() =>
                {
                    double pw = SystemParameters.PrimaryScreenWidth;
                    double ph = SystemParameters.PrimaryScreenHeight;
                    // Values under 200 DIPs or NaN are ignored and the 1920×1080 default kept for
                    // that axis.
                    if (!double.IsNaN(pw) && pw >= 200) w = pw;
                    if (!double.IsNaN(ph) && ph >= 200) h = ph;
                });
            }
            catch { }
            return (w, h);
        }

        /// <summary>
        /// Go live WITH a game — bind the capturer to it. If the stack isn't running yet it starts in
        /// design mode first, so this is the one call the go-live path needs. This is what lets the feed
        /// keep flowing the instant a game is chosen, without rebuilding anything.
        /// </summary>
        public bool AttachGame(IntPtr gameHwnd, SpeedrunStreamLayout layout)
        {
            if (gameHwnd == IntPtr.Zero) return false;

            // Peek (don't hold) whether the shared stack exists, but do NOT build it here — building `_capturer`/
            // `_compositor` belongs to StartDesign. If there's no stack yet we start it via StartDesign() (which
            // takes the lock internally and releases it before returning), then re-acquire below.
            lock (_sync)
            {
                if (_compositor != null && _capturer?.HasDevice == true)
                {
                    // stack already up — fall through to rebind the game window
                }
                else
                {
                    // not running yet — fall through to StartDesign() after releasing the lock
                }
            }
            // The lock is released here, so another thread can start or stop the stack between
            // this check and the lock below; the null check there covers a stack that failed to
            // start or was stopped.
            if (!IsRunning) StartDesign(layout);

            lock (_sync)
            {
                // StartDesign's failure result is ignored; a failed start is caught here as null
                // fields.
                if (_capturer == null || _compositor == null) return false;
                _compositor.SetLayout(layout);
                bool ok = _capturer.CaptureWindow(gameHwnd);
                if (ok) _gameHwnd = gameHwnd;
                return ok;
            }
        }

        /// <summary>Alias kept for the Go-Live path — equivalent to AttachGame with a guard for a null window.</summary>
        public bool Start(IntPtr gameHwnd, SpeedrunStreamLayout layout)
        {
            if (gameHwnd == IntPtr.Zero) return false;
            return AttachGame(gameHwnd, layout);
        }

        /// <summary>Swap the bound game without rebuilding (e.g. the player picks a different window).
        /// Returns true if the stack was running and the swap applied.</summary>
        public bool ReattachGameWindow(IntPtr gameHwnd)
        {
            if (gameHwnd == IntPtr.Zero) return false;
            lock (_sync)
            {
                if (_capturer == null || _compositor == null || !_capturer.HasDevice) return false;
                // Rebinding to the same window is skipped; AttachGame does not have this shortcut
                // and always rebinds.
                if (_gameHwnd == gameHwnd) return true; // already bound to it
                bool ok = _capturer.CaptureWindow(gameHwnd);
                if (ok) _gameHwnd = gameHwnd;
                return ok;
            }
        }

        /// <summary>
        /// Detach from the current game window but KEEP the D3D device, canvas texture and frame pool alive,
        /// so the next preview-open can reuse them. Unlike <see cref="Stop"/> this does not tear the device down.
        /// </summary>
        public void DetachGame()
        {
            lock (_sync)
            {
                try { _capturer?.Stop(); } catch { }
                _gameHwnd = IntPtr.Zero;
                // _compositor / _capturer stay allocated — StartDesign's reuse branch keeps them next open.
            }
        }

        /// <summary>Apply a new layout to the running canvas (no-op when the stack is down).</summary>
        public void SetLayout(SpeedrunStreamLayout layout)
        {
            lock (_sync)
            {
                _compositor?.SetLayout(layout);
            }
        }

        /// <summary>Toggle gameplay-only output; remembered for the next start.</summary>
        public void SetGameplayOnly(bool on)
        {
            lock (_sync)
            {
                _gameplayOnly = on;
                _compositor?.SetGameplayOnly(on);
            }
        }

        /// <summary>Copy the latest composited preview frame into <paramref name="destination"/>.</summary>
        public bool TryGetPreviewFrame(byte[] destination)
        {
            // Only the reference is read under the lock; the copy runs outside it so a slow copy
            // does not block capture or UI callers, but the compositor can be torn down during the
            // copy.
            StreamCompositor? comp;
            lock (_sync) { comp = _compositor; }
            return comp?.TryGetPreviewFrame(destination) ?? false;
        }

        /// <summary>The shared canvas texture, or null when the stack is down.</summary>
        public ID3D11Texture2D? CanvasTexture
        {
            get { lock (_sync) return _compositor?.CanvasTexture; }
        }

        /// <summary>True while an encode is writing the canvas to file/RTMP.</summary>
        public bool IsEncoding
        {
            // Covers both paths: the FFmpeg encoder or the compositor's GPU file recording.
            get { lock (_sync) return _encoder?.IsRunning == true || _compositor?.IsGpuRecording == true; }
        }

        /// <summary>
        /// Start recording the running stack. A local FILE target uses the GPU-direct hardware encoder
        /// straight off the D3D canvas texture. An RTMP endpoint uses the FFmpeg-process path because it
        /// needs the live network pipe; it is also used for a file when the GPU path refuses it.
        /// </summary>
        public async Task<bool> StartEncodeAsync(string target, bool isRtmp, int bitrateBitsPerSecond)
        {
            StreamCompositor? comp;
            int gen;
            lock (_sync) { comp = _compositor; gen = _encodeGen; }
            if (comp == null) return false;

            // A file target tries the GPU path first; only if StartGpuFileRecording returns false
            // does it fall through to the FFmpeg block below with the same target.
            if (!isRtmp)
            {
                // Stop any leftover FFmpeg/audio pipeline from a prior RTMP run.
                lock (_sync)
                {
                    _encoder?.Dispose();  _encoder = null;
                    _audio?.Dispose();    _mic?.Dispose();   _gameAudioPipe?.Dispose();
                    _audio = null; _mic = null; _gameAudioPipe = null;
                }
                GameFrameCapturer? cap;
                lock (_sync) { cap = _capturer; }
                // GPU-direct: record the canvas straight into a hardware encoder. Sample the game's frame
                // rate first so the encoder can be told the measured rate.
                int measuredFps = await Task.Run(() =>
                {
                    if (cap == null) return 0;
                    var sw = Stopwatch.StartNew();
                    // stableGpu starts at -1 so the first sample can never match; stableCount
                    // needs two matches, so at least three samples (about 1.5 s) before an early
                    // return.
                    int stableGpu = -1, stableCount = 0, lastGpu = 0;
                    // Sample for up to 6 s, twice a second.
                    while (sw.ElapsedMilliseconds < 6000)
                    {
                        Thread.Sleep(500);
                        int rate = cap.CurrentGameFps;
                        if (rate > 0) lastGpu = rate;
                        // Two consecutive similar samples of at least 40 fps count as a stable measurement.
                        if (rate >= 40 && stableGpu > 0 && Math.Abs(rate - stableGpu) <= Math.Max(6, stableGpu / 5))
                        {
                            if (++stableCount >= 2) return rate;
                        }
                        else stableCount = 0;
                        // The comparison is always against the immediately previous sample,
                        // including a zero, so a dropped reading resets the streak.
                        stableGpu = rate;
                    }
                    // No stable measure — use the last observed rate (0 if none was seen).
                    return lastGpu;
                }).ConfigureAwait(false);
                bool gpuStarted;
                lock (_sync)
                {
                    if (_compositor != comp || _encodeGen != gen) return false;
                    gpuStarted = comp.StartGpuFileRecording(target, CompositorConstants.Fps, bitrateBitsPerSecond,
                        measuredFps, CompositorConstants.VariableFrameRate);
                }
                if (gpuStarted)
                {
                    // The composited file is video-only, so also start the captured-app audio recorder. It
                    // captures the tracked game's process (plus the mic when enabled); StopEncode muxes the
                    // result into the finished file.
                    try
                    {
                        // The game pid comes from the bound window; with no game bound it stays 0
                        // and the recorder gets pid 0.
                        nint hwnd; lock (_sync) { hwnd = _gameHwnd; }
                        int gamePid = 0;
                        if (hwnd != IntPtr.Zero)
                        {
                            try { GetWindowThreadProcessId(hwnd, out uint pid); gamePid = (int)pid; } catch { }
                        }
                        bool includeMic = EvmeRen.Helpers.SpeedrunPreferences.StreamMicEnabled;
                        string micId = EvmeRen.Helpers.SpeedrunPreferences.StreamMicDeviceId;
                        string workDir = Path.Combine(Path.GetTempPath(), "EvmeRenAudio");
                        var rec = new CompositorAudioRecorder();
                        if (rec.Start(gamePid, includeMic, micId, workDir))
                        {
                            // _recordTarget is set only when the audio recorder started, so
                            // StopEncode muxes only when there is captured audio to add.
                            lock (_sync) { _audioRec?.Dispose(); _audioRec = rec; _recordTarget = target; }
                        }
                        else
                        {
                            rec.Dispose();
                            lock (_sync) { _recordTarget = null; }
                        }
                    }
                    catch { }
                    return true;
                }
                // GPU path refused — fall through to the FFmpeg encoder for the same target.
            }

            // RTMP (or the file fallback) — the FFmpeg-process encoder.
            string? ffmpeg = await ResolveFfmpegAsync().ConfigureAwait(false);
            if (string.IsNullOrEmpty(ffmpeg)) return false;
            lock (_sync)
            {
                if (_compositor == null) return false;
                _encoder?.Dispose();
                _audio?.Dispose();
                _mic?.Dispose();
                _gameAudioPipe?.Dispose();
                _audio = null; _mic = null; _gameAudioPipe = null;
                _encoder = new CanvasFfmpegEncoder(CanvasWidth, CanvasHeight, CompositorConstants.Fps, bitrateBitsPerSecond);
                try
                {
                    nint hwnd = _gameHwnd;
                    int gamePid = 0;
                    if (hwnd != IntPtr.Zero)
                    {
                        try { GetWindowThreadProcessId(hwnd, out uint pid); gamePid = (int)pid; } catch { }
                    }
                    // Game audio is attached only when a pid could be read; otherwise the FFmpeg
                    // output carries no game audio track.
                    if (gamePid > 0)
                    {
                        // Pipe names get a random 12-hex suffix so a new run never collides with a
                        // pipe a prior run left open.
                        var gpipe = new ProcessLoopbackPipe("gsgame" + Guid.NewGuid().ToString("N").Substring(0, 12), gamePid);
                        if (gpipe.Start()) { _gameAudioPipe = gpipe; _encoder.SetAudio(gpipe.PipePath, gpipe.SampleRate, gpipe.Channels, gpipe.FfmpegFormat); }
                        else gpipe.Dispose();
                    }
                }
                catch { }
                try
                {
                    if (EvmeRen.Helpers.SpeedrunPreferences.StreamMicEnabled)
                    {
                        var mic = new MicCapturePipe("gsmic" + Guid.NewGuid().ToString("N").Substring(0, 12),
                            EvmeRen.Helpers.SpeedrunPreferences.StreamMicDeviceId);
                        if (mic.Start()) { _mic = mic; _encoder.SetMic(mic.PipePath, mic.SampleRate, mic.Channels, mic.FfmpegFormat, EvmeRen.Helpers.SpeedrunPreferences.StreamMicVolume); }
                        else mic.Dispose();
                    }
                }
                catch { }
                // SetAudio and SetMic must be called before Start so the encoder knows the pipe
                // inputs when it launches.
                if (!_encoder.Start(ffmpeg, target, isRtmp))
                {
                    _encoder.Dispose();
                    _encoder = null;
                    try { _audio?.Dispose(); } catch { }
                    try { _gameAudioPipe?.Dispose(); } catch { }
                    try { _mic?.Dispose(); } catch { }
                    _audio = null; _gameAudioPipe = null; _mic = null;
                    return false;
                }
                // The compositor only starts feeding frames after the encoder has started
                // successfully.
                _compositor.SetEncoder(_encoder);
                return true;
            }
        }

        public void StopEncode()
        {
            string? target;
            CompositorAudioRecorder? audioRec;
            Task finalizeTask = Task.CompletedTask;
            lock (_sync) { _encodeGen++; }
            // Finish the GPU recording first so the captured game audio can be muxed into the finished file.
            try { finalizeTask = _compositor?.StopGpuFileRecording() ?? Task.CompletedTask; } catch { }
            lock (_sync)
            {
                // Taken and cleared under the lock so a second StopEncode or StopLocked cannot
                // stop or dispose the same recorder twice.
                audioRec = _audioRec; target = _recordTarget;
                _audioRec = null; _recordTarget = null;
            }
            if (audioRec != null)
            {
                try { audioRec.Stop(); } catch { }
                // Fire-and-forget: StopEncode returns at once while the mux runs in the
                // background; temp files and the recorder are released in finally even when muxing
                // fails or FFmpeg is missing.
                _ = Task.Run(async () =>
                {
                    try { await finalizeTask.ConfigureAwait(false); } catch { }
                    try
                    {
                        if (!string.IsNullOrEmpty(target))
                        {
                            string? ffmpeg = await ResolveFfmpegAsync().ConfigureAwait(false);
                            if (!string.IsNullOrEmpty(ffmpeg)) audioRec.MuxInto(ffmpeg, target);
                        }
                    }
                    catch { }
                    finally
                    {
                        try { audioRec.CleanupTempFiles(); } catch { }
                        try { audioRec.Dispose(); } catch { }
                    }
                });
            }
            // FFmpeg pipeline (RTMP) — stop + clear composition-pipe attachments.
            lock (_sync)
            {
                // Detach the encoder from the compositor before stopping it so no frame is pushed
                // into a stopped encoder.
                try { _compositor?.SetEncoder(null); } catch { }
                try { _audio?.Stop(); } catch { }
                try { _gameAudioPipe?.Stop(); } catch { }
                try { _mic?.Stop(); } catch { }
                try { _encoder?.Stop(); } catch { }
                try { _encoder?.Dispose(); } catch { }
                try { _audio?.Dispose(); } catch { }
                try { _gameAudioPipe?.Dispose(); } catch { }
                try { _mic?.Dispose(); } catch { }
                _encoder = null; _audio = null; _gameAudioPipe = null; _mic = null;
            }
        }

        /// <summary>The resolved FFmpeg binary for the FFmpeg encoder and the audio mux.</summary>
        private static async Task<string?> ResolveFfmpegAsync()
        {
            try
            {
                var prov = App.Services?.GetService<FfmpegProvisioner>();
                if (prov == null) return null;
                return await prov.EnsureAvailableAsync(null).ConfigureAwait(false);
            }
            catch { return null; }
        }

        /// <summary>Tear the whole stack down (app shutdown / after the session).</summary>
        public void Stop()
        {
            lock (_sync) StopLocked();
        }

        /// <summary>
        /// Caller must hold _sync. Order: audio recorder, then pipes and encoder stopped before
        /// disposed, then compositor before the capturer whose device it uses.
        /// </summary>
        private void StopLocked()
        {
            try { _audioRec?.Stop(); } catch { }
            try { _audioRec?.CleanupTempFiles(); } catch { }
            try { _audioRec?.Dispose(); } catch { }
            _audioRec = null; _recordTarget = null;
            try { _audio?.Stop(); } catch { }
            try { _gameAudioPipe?.Stop(); } catch { }
            try { _mic?.Stop(); } catch { }
            try { _encoder?.Stop(); } catch { }
            try { _encoder?.Dispose(); } catch { }
            try { _audio?.Dispose(); } catch { }
            try { _gameAudioPipe?.Dispose(); } catch { }
            try { _mic?.Dispose(); } catch { }
            _encoder = null;
            _audio = null;
            _gameAudioPipe = null;
            _mic = null;
            try { _compositor?.Dispose(); } catch { }
            try { _capturer?.Dispose(); } catch { }
            _compositor = null;
            _capturer = null;
            _gameHwnd = IntPtr.Zero;
        }
    }
}
