using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;

namespace EvmeRen.Services.Speedrun.Compositor;

// Owns an ffmpeg child process, exposes a BGRA frame write path and lifecycle
// methods. The encoder tries NVENC / MediaFoundation / openh264 and
// optionally reads raw-audio named pipes alongside the raw BGRA frames on
// stdin, so a single muxer produces synced RTMP or file output.
public sealed class CanvasFfmpegEncoder : IDisposable
{
    private readonly int _w;
    private readonly int _h;
    private readonly int _fps;
    private readonly int _bitrate;
    private readonly object _sync = new();
    private Process? _ff;
    private Stream? _stdin;
    private volatile bool _running;
    private volatile bool _disposed;

    // Bounded frame queue plus a writer thread that pulls from this queue
    // and writes to ffmpeg's stdin. Capped so a slow encoder cannot grow the
    // resident set without bound — drop-oldest at the cap.
    private const int MaxQueuedFrames = 4;
    /// <summary>
    /// Guarded by locking the queue itself; shared by WriteFrame callers and the writer thread.
    /// </summary>
    private readonly System.Collections.Generic.Queue<byte[]> _frameQueue = new();
    private readonly AutoResetEvent _frameSignal = new(false);
    private Thread? _writerThread;

    private string? _audioPipePath;
    private int _audioRate;
    private int _audioChannels;
    private string? _micPipePath;
    private int _micRate;
    private int _micChannels;
    private string _audioFormat = "f32le";
    private string _micFormat = "f32le";
    private double _micVolume = 1.0;

    public bool IsRunning => _running;

    public CanvasFfmpegEncoder(int width, int height, int fps, int bitrateBitsPerSecond)
    {
        _w = width; _h = height;
        _fps = Math.Max(1, fps);
        // A zero or negative bitrate falls back to 6 Mbit/s.
        _bitrate = bitrateBitsPerSecond > 0 ? bitrateBitsPerSecond : 6_000_000;
    }

    // Register the (optional) raw-audio pipe before Start. ffmpeg demuxes the
    // pipe and encodes AAC inside the video mux. A null pipe path means no
    // game audio input.
    public void SetAudio(string? pipePath, int sampleRate, int channels,
        string? ffmpegFormat = null) {
        _audioPipePath = pipePath;
        _audioRate = sampleRate; _audioChannels = channels;
        if (!string.IsNullOrEmpty(ffmpegFormat)) _audioFormat = ffmpegFormat;
    }

    // Register the (optional) microphone pipe. When both SetAudio and
    // SetMic have been called with valid pipes, we emit a filter_complex
    // amix with volume on the mic side so the encoder sees one audio
    // track.
    public void SetMic(string? pipePath, int sampleRate, int channels,
        string ffmpegFormat, double volume) {
        _micPipePath = pipePath;
        _micRate = sampleRate; _micChannels = channels;
        _micFormat = string.IsNullOrEmpty(ffmpegFormat) ? "f32le" : ffmpegFormat;
        // Mic gain is kept between 0 and 4, where 1 leaves the level unchanged.
        _micVolume = Math.Clamp(volume, 0.0, 4.0);
    }

    /// <summary>
    /// Returns true if already running; audio and mic settings are read only here, so they must be
    /// set beforehand.
    /// </summary>
    public bool Start(string ffmpegPath, string target, bool isRtmp)
    {
        if (_disposed || string.IsNullOrEmpty(ffmpegPath) || !File.Exists(ffmpegPath) || string.IsNullOrEmpty(target)) return false;
        lock (_sync)
        {
            if (_running) return true;
            try
            {
                // Hardware first, software fallback last. h264_nvenc needs an
                // NVIDIA GPU; h264_mf is the Media Foundation wrapper for
                // AMD/Intel/NVIDIA hardware via the OS's built-in encoder;
                // libopenh264 is the CPU floor.
                foreach (string vcodec in new[] { "h264_nvenc", "h264_mf", "libopenh264" })
                {
                    // Each codec gets a fresh process; the first one still alive after the startup
                    // wait wins.
                    if (TryLaunch(ffmpegPath, target, isRtmp, vcodec)) return true;
                }
                return false;
            }
            catch
            {
                SafeKill();
                return false;
            }
        }
    }

    private bool TryLaunch(string ffmpegPath, string target, bool isRtmp, string vcodec)
    {
        var psi = new ProcessStartInfo
        {
            FileName = ffmpegPath,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
        };
        foreach (string a in BuildArgs(target, isRtmp, vcodec)) psi.ArgumentList.Add(a);

        // Drain stderr/stdout so they don't fill the pipe and wedge the child.
        var ff = new Process { StartInfo = psi, EnableRaisingEvents = true };
        if (!ff.Start()) { try { ff.Dispose(); } catch { /* ignore */ } return false; }
        try { ff.BeginErrorReadLine(); } catch { /* non-fatal */ }
        try { ff.BeginOutputReadLine(); } catch { /* non-fatal */ }
        Stream stdin = ff.StandardInput.BaseStream;

        // If ffmpeg dies on init (e.g. encoder unavailable) WriteFrame would
        // wedge for ages; quickly verify with a tiny wait that it's still up.
        if (ff.WaitForExit(900)) { try { ff.Dispose(); } catch { /* ignore */ } return false; }

        _ff = ff;
        _stdin = stdin;
        _running = true;
        _writerThread = new Thread(WriterLoop) { IsBackground = true, Name = "CanvasFfmpegWriter" };
        _writerThread.Start();
        return true;
    }

    // Push a frame onto the bounded queue. Drop-oldest on overflow so a
    // slow ffmpeg cannot grow the resident set without bound.
    public void WriteFrame(byte[] bgra)
    {
        if (!_running || _disposed || bgra is null) return;
        lock (_frameQueue)
        {
            // At the cap of 4 the oldest frame is discarded, so latency stays bounded and the
            // newest frame is always kept.
            if (_frameQueue.Count >= MaxQueuedFrames) _frameQueue.Dequeue();
            _frameQueue.Enqueue(bgra);
        }
        try { _frameSignal.Set(); } catch { /* stop released the signal */ }
    }

    private void WriterLoop()
    {
        while (_running && !_disposed)
        {
            // The 200 ms timeout lets the loop notice _running turning false even without a
            // signal.
            try { _frameSignal.WaitOne(200); } catch { /* ignore */ }
            while (true)
            {
                byte[]? buf = null;
                lock (_frameQueue)
                {
                    if (_frameQueue.Count > 0) buf = _frameQueue.Dequeue();
                }
                if (buf is null) break;
                Stream? s = _stdin;
                if (s is null) return;
                // Writes at most one frame's bytes, width times height times 4, so an oversized
                // buffer cannot shift later frames.
                try { s.Write(buf, 0, Math.Min(buf.Length, _w * _h * 4)); }
                catch { _running = false; return; }
            }
        }
    }

    public void Stop()
    {
        lock (_sync)
        {
            _running = false;
            // Release any writer that's waiting for a frame signal so the
            // join below is bounded.
            try { _frameSignal.Set(); } catch { /* ignore */ }
            try { _writerThread?.Join(2000); } catch { /* ignore */ }
            _writerThread = null;
            // Queued frames are dropped, not flushed, on stop.
            lock (_frameQueue) _frameQueue.Clear();
            try { _stdin?.Flush(); } catch { /* ignore */ }
            // Closing stdin signals end of input so ffmpeg can finalise the output; it is killed
            // only if it takes more than 6 s.
            try { _stdin?.Close(); } catch { /* ignore */ }
            _stdin = null;
            if (_ff is not null)
            {
                try { if (!_ff.WaitForExit(6000)) _ff.Kill(entireProcessTree: true); } catch { /* ignore */ }
                try { _ff.Dispose(); } catch { /* ignore */ }
                _ff = null;
            }
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Stop();
    }

    private IEnumerable<string> BuildArgs(string target, bool isRtmp, string vcodec)
    {
        bool withAudio = !string.IsNullOrEmpty(_audioPipePath) && _audioRate > 0 && _audioChannels > 0;
        bool withMic = !string.IsNullOrEmpty(_micPipePath) && _micRate > 0 && _micChannels > 0;
        bool muxAudio = withAudio || withMic;

        var args = new System.Collections.Generic.List<string>
        {
            "-hide_banner", "-loglevel", "warning",
            // input 0: raw BGRA video on stdin
            "-thread_queue_size", "1024",
            "-f", "rawvideo",
            "-pixel_format", "bgra",
            "-video_size", $"{_w}x{_h}",
            "-framerate", _fps.ToString(),
            "-use_wallclock_as_timestamps", "1",
            "-i", "pipe:0",
        };
        // Input indices follow the order inputs are added: video is 0, game audio comes next if
        // present, then the mic.
        int nextIdx = 1;
        int audioIdx = -1;
        int micIdx = -1;
        // Next input: raw game audio from the named pipe (optional). The
        // sample format defaults to f32le; SetAudio may override it.
        if (withAudio)
        {
            args.Add("-thread_queue_size"); args.Add("1024");
            args.Add("-use_wallclock_as_timestamps"); args.Add("1");
            args.Add("-f"); args.Add(_audioFormat);
            args.Add("-ar"); args.Add(_audioRate.ToString());
            args.Add("-ac"); args.Add(_audioChannels.ToString());
            args.Add("-i");
            args.Add(_audioPipePath!);
            audioIdx = nextIdx++;
        }
        // Next input: microphone raw audio (optional), on its own named pipe.
        if (withMic)
        {
            args.Add("-thread_queue_size"); args.Add("1024");
            args.Add("-use_wallclock_as_timestamps"); args.Add("1");
            args.Add("-f"); args.Add(_micFormat);
            args.Add("-ar"); args.Add(_micRate.ToString());
            args.Add("-ac"); args.Add(_micChannels.ToString());
            args.Add("-i");
            args.Add(_micPipePath!);
            micIdx = nextIdx++;
        }
        if (withAudio && withMic)
        {
            // Normalise each input to a common 48k stereo, then run amix on
            // the two streams to layer them into a single track. Resample
            // first so mismatched hardware rates don't choke the mixer.
            string volStr = _micVolume.ToString(System.Globalization.CultureInfo.InvariantCulture);
            string filter =
                $"[{audioIdx}:a]aresample=48000,aformat=channel_layouts=stereo[s];" +
                $"[{micIdx}:a]aresample=48000,aformat=channel_layouts=stereo,volume={volStr}[m];" +
                "[s][m]amix=inputs=2:duration=longest:normalize=0[a]";
            args.Add("-filter_complex");
            args.Add(filter);
            args.Add("-map"); args.Add("0:v");
            args.Add("-map"); args.Add("[a]");
        }
        else if (withMic && !withAudio)
        {
            // Mic-only publish: still route the named-pipe stream through
            // a small volume filter so the saved mic level is applied.
            string volStr = _micVolume.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Input 1 is hard-coded here and below; that is valid only because just one audio
            // input was added.
            string filter = $"[1:a]aresample=48000,aformat=channel_layouts=stereo,volume={volStr}[a]";
            args.Add("-filter_complex");
            args.Add(filter);
            args.Add("-map"); args.Add("0:v");
            args.Add("-map"); args.Add("[a]");
        }
        else if (withAudio)
        {
            // Game-only audio gets the same aresample + aformat so the output
            // rate/format match the mixed path.
            args.Add("-filter_complex");
            args.Add("[1:a]aresample=48000,aformat=channel_layouts=stereo[a]");
            args.Add("-map"); args.Add("0:v");
            args.Add("-map"); args.Add("[a]");
        }

        args.Add("-c:v"); args.Add(vcodec);
        if (vcodec == "h264_nvenc")
        {
            args.Add("-preset"); args.Add("p4");
            args.Add("-tune"); args.Add(isRtmp ? "ll" : "hq");
            args.Add("-rc"); args.Add(isRtmp ? "cbr" : "vbr");
        }
        // h264_mf and libopenh264 use their built-in rate control; their
        // -preset/-tune/-rc names are different (or absent) so we keep the
        // shared args minimal and let each encoder pick its own default.
        args.Add("-b:v"); args.Add(_bitrate.ToString());
        args.Add("-pix_fmt"); args.Add("nv12");
        // A keyframe every two seconds, for example 60 at 30 fps; the equal keyint_min keeps the
        // interval fixed.
        int gop = Math.Max(1, _fps * 2);
        args.Add("-g"); args.Add(gop.ToString());
        args.Add("-keyint_min"); args.Add(gop.ToString());

        if (muxAudio)
        {
            // Media Foundation AAC.
            args.Add("-c:a"); args.Add("aac_mf");
            args.Add("-b:a"); args.Add("160k");
            args.Add("-ar"); args.Add("48000");
            // Zero interleave delta makes the muxer wait for both streams rather than flushing one
            // ahead of the other.
            args.Add("-max_interleave_delta"); args.Add("0");
        }

        if (isRtmp)
        {
            // RTMP output gets constant frame rate, with duplicate or dropped frames filling
            // wallclock gaps; file output keeps the variable timing.
            args.Add("-fps_mode"); args.Add("cfr");
            args.Add("-r"); args.Add(_fps.ToString());
            args.Add("-f"); args.Add("flv");
            // A live FLV stream cannot seek back to write duration and size, so ffmpeg is told to
            // skip them.
            args.Add("-flvflags"); args.Add("no_duration_filesize");
            args.Add(target);
        }
        else
        {
            args.Add("-fps_mode"); args.Add("vfr");
            // Fragmented mp4: each fragment is independent, so ffmpeg never
            // needs to seek back to fix the moov after a crash or kill and the
            // file stays playable throughout the session.
            // frag_keyframe: flush a fragment at every keyframe (2 s GOP)
            // empty_moov: write a zero-duration placeholder moov first so players
            //             can identify the tracks before any media data lands
            // default_base_moof: offsets in each fragment are relative to its moof
            args.Add("-movflags"); args.Add("+frag_keyframe+empty_moov+default_base_moof");
            args.Add("-y"); args.Add(target);
        }
        return args;
    }

    private void SafeKill()
    {
        // Called from Start's failure path with _sync held; the writer thread is not joined here.
        try { if (_ff is not null && !_ff.HasExited) _ff.Kill(entireProcessTree: true); } catch { /* ignore */ }
        try { _ff?.Dispose(); } catch { /* ignore */ }
        _ff = null;
        _stdin = null;
        _running = false;
    }
}
