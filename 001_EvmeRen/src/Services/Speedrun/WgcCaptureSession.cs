using System.IO;
using System.Runtime.InteropServices;
using EvmeRen.Services.Speedrun.Compositor;

namespace EvmeRen.Services.Speedrun;

/// <summary>
/// One capture-to-FFmpeg run shared by the built-in recorder and the built-in stream: frames of a
/// window (or of its whole monitor) are captured with Windows.Graphics.Capture, optionally
/// composited (the game drawn into a box of the container window), and piped with the game's audio
/// and the microphone into an FFmpeg encoder writing a file or an RTMP stream.
/// </summary>
internal sealed class WgcCaptureSession : IDisposable
{
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
    [DllImport("user32.dll")] private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);

    private readonly GameFrameCapturer _base = new();
    private GameFrameCapturer? _game;
    private CanvasFfmpegEncoder? _encoder;
    private ProcessLoopbackPipe? _gameAudio;
    private MicCapturePipe? _mic;
    private (double X, double Y, double W, double H)? _gameBox;
    private Thread? _thread;
    private volatile bool _running;
    private int _outW, _outH, _fps;

    public bool IsRunning => _running;

    /// <summary>
    /// Starts the run. <paramref name="target"/> is the captured window; with a composite,
    /// <paramref name="overlay"/> (the container) is the frame and the target is drawn into
    /// <paramref name="gameBox"/> of it. False when capture or the encoder cannot start.
    /// </summary>
    public async Task<bool> StartAsync(IntPtr target, IntPtr overlay, bool composite,
        (double X, double Y, double W, double H)? gameBox, bool wholeMonitor,
        string ffmpegPath, string output, bool isRtmp, int fps, int bitrate,
        bool mic, string? micDeviceId, double micVolume)
    {
        if (target == IntPtr.Zero || string.IsNullOrEmpty(ffmpegPath)) return false;
        bool useComposite = composite && overlay != IntPtr.Zero && gameBox is not null;
        bool ok = useComposite ? _base.CaptureWindow(overlay)
            : wholeMonitor ? _base.CaptureMonitor(MonitorFromWindow(target, 2 /* NEAREST */))
            : _base.CaptureWindow(target);
        if (!ok) { Dispose(); return false; }
        if (useComposite)
        {
            _game = new GameFrameCapturer();
            if (!_game.CaptureWindow(target)) { Dispose(); return false; }
            _gameBox = gameBox;
        }

        // The output size is the captured frame's, taken from the first frame (up to 3 s).
        for (int i = 0; i < 60 && _base.FrameWidth == 0; i++) await Task.Delay(50).ConfigureAwait(false);
        if (_base.FrameWidth == 0) { Dispose(); return false; }
        _outW = _base.FrameWidth & ~1;
        _outH = _base.FrameHeight & ~1;
        _fps = fps > 0 ? fps : 60;

        _encoder = new CanvasFfmpegEncoder(_outW, _outH, _fps, bitrate);
        try
        {
            GetWindowThreadProcessId(target, out uint pid);
            if (pid > 0)
            {
                var pipe = new ProcessLoopbackPipe("gsgame" + Guid.NewGuid().ToString("N")[..12], (int)pid);
                if (pipe.Start()) { _gameAudio = pipe; _encoder.SetAudio(pipe.PipePath, pipe.SampleRate, pipe.Channels, pipe.FfmpegFormat); }
                else pipe.Dispose();
            }
        }
        catch { }
        if (mic)
        {
            try
            {
                var m = new MicCapturePipe("gsmic" + Guid.NewGuid().ToString("N")[..12], micDeviceId ?? string.Empty);
                if (m.Start()) { _mic = m; _encoder.SetMic(m.PipePath, m.SampleRate, m.Channels, m.FfmpegFormat, micVolume); }
                else m.Dispose();
            }
            catch { }
        }
        if (!isRtmp) { try { Directory.CreateDirectory(Path.GetDirectoryName(output)!); } catch { } }
        if (!_encoder.Start(ffmpegPath, output, isRtmp)) { Dispose(); return false; }

        _running = true;
        _thread = new Thread(Loop) { IsBackground = true, Name = "WgcCaptureSession" };
        _thread.Start();
        return true;
    }

    /// <summary>Turning the mic off mid-run closes its input for the rest of the run.</summary>
    public void MuteMic()
    {
        try { _mic?.Stop(); } catch { }
    }

    private void Loop()
    {
        byte[]? baseFrame = null, gameFrame = null;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        long n = 0;
        while (_running)
        {
            try
            {
                if (_base.TryReadLatest(ref baseFrame, out int bw, out int bh))
                {
                    var outFrame = new byte[_outW * _outH * 4];
                    if (bw == _outW + (bw & 1) && bh == _outH + (bh & 1))
                    {
                        // Same size (bar an odd last column/row): rows are copied as they are.
                        for (int y = 0; y < _outH; y++) Buffer.BlockCopy(baseFrame!, y * bw * 4, outFrame, y * _outW * 4, _outW * 4);
                    }
                    else FrameBlit.DrawFit(outFrame, _outW, _outH, baseFrame, bw, bh, bw * 4, 0, 0, _outW, _outH);

                    if (_game is not null && _gameBox is { } box && _game.TryReadLatest(ref gameFrame, out int gw, out int gh))
                    {
                        int x = (int)box.X, y = (int)box.Y, w = (int)box.W, h = (int)box.H;
                        FrameBlit.Fill(outFrame, _outW, _outH, x, y, w, h, 0xFF000000u);
                        FrameBlit.DrawFit(outFrame, _outW, _outH, gameFrame, gw, gh, gw * 4, x, y, w, h);
                    }
                    _encoder?.WriteFrame(outFrame);
                }
            }
            catch { }
            n++;
            int wait = (int)(n * 1000 / _fps - clock.ElapsedMilliseconds);
            if (wait > 0) Thread.Sleep(wait);
        }
    }

    public void Dispose()
    {
        _running = false;
        try { _thread?.Join(1500); } catch { }
        _thread = null;
        try { _encoder?.Stop(); _encoder?.Dispose(); } catch { }
        try { _gameAudio?.Dispose(); } catch { }
        try { _mic?.Dispose(); } catch { }
        try { _game?.Dispose(); } catch { }
        try { _base.Dispose(); } catch { }
        _encoder = null; _gameAudio = null; _mic = null; _game = null;
    }
}
