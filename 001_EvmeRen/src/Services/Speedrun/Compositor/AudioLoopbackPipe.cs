using System;
using System.IO.Pipes;
using System.Threading;
using NAudio.Wave;

namespace EvmeRen.Services.Speedrun.Compositor;

// Captures the default output device via WASAPI loopback and streams PCM
// down a named pipe. ffmpeg demuxes the raw audio from the pipe and muxes it
// into our composited video. The pipe carries continuous interleaved float32
// PCM at the capture's own sample rate/channel count; the caller passes that
// format to ffmpeg.
public sealed class AudioLoopbackPipe : IDisposable
{
    private readonly string _pipeName;
    private NAudio.Wave.WasapiLoopbackCapture? _capture;
    private NamedPipeServerStream? _pipe;
    /// <summary>
    /// Set from the connection callback and cleared on a write failure; data is dropped while
    /// false.
    /// </summary>
    private volatile bool _connected;
    private volatile bool _disposed;
    private volatile bool _stopping;
    private Timer? _silenceTimer;
    private byte[]? _silenceChunk;
    /// <summary>
    /// Tick time of the last successful capture write, read from the timer thread, so it is accessed
    /// through Interlocked.
    /// </summary>
    private long _lastWriteTicks;
    /// <summary>
    /// Serialises pipe writes from the capture and timer threads with pipe disposal in Stop.
    /// </summary>
    private readonly object _ioLock = new();

    public string PipePath => @"\\.\pipe\" + _pipeName;
    public int SampleRate { get; private set; }
    public int Channels { get; private set; }

    public AudioLoopbackPipe(string pipeName) { _pipeName = pipeName; }

    public bool Start()
    {
        if (_disposed) return false;
        try
        {
            // Loopback of the whole default output device.
            _capture = new WasapiLoopbackCapture();
            WaveFormat fmt = _capture.WaveFormat;
            SampleRate = fmt.SampleRate;
            Channels = fmt.Channels;

            // One instance, outbound only, with a 1 MiB output buffer so brief stalls in the
            // reader don't block capture.
            _pipe = new NamedPipeServerStream(_pipeName, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 1 << 20);
            _pipe.BeginWaitForConnection(ar =>
            {
                // Connection happens asynchronously; until the reader attaches, captured audio is
                // discarded.
                try { _pipe?.EndWaitForConnection(ar); _connected = true; } catch { /* waiter canceled at dispose */ }
            }, null);

            _capture.DataAvailable += OnData;
            _capture.StartRecording();

            // Keep the pipe fed while the endpoint is quiet: every 20 ms, write
            // 20 ms of float32 silence if no captured audio went out in the last 40 ms.
            int frames = Math.Max(1, SampleRate / 50);
            _silenceChunk = new byte[frames * Math.Max(1, Channels) * 4];
            _lastWriteTicks = Environment.TickCount64;
            _silenceTimer = new Timer(_ =>
            {
                try { PumpSilence(); } catch { }
            }, null, 20, 20);
            return true;
        }
        catch (Exception) { Stop(); return false; }
    }

    private void OnData(object? sender, WaveInEventArgs e)
    {
        if (_disposed || _stopping || !_connected) return;
        WriteToPipe(e.Buffer, e.BytesRecorded);
    }

    private void PumpSilence()
    {
        if (_disposed || _stopping || !_connected) return;
        byte[]? chunk = _silenceChunk;
        if (chunk is null) return;
        // Silence is sent only after a 40 ms gap, so it never interleaves with live capture data.
        if (Environment.TickCount64 - Interlocked.Read(ref _lastWriteTicks) < 40) return;
        WriteToPipe(chunk, chunk.Length);
    }

    private void WriteToPipe(byte[] buffer, int count)
    {
        if (_disposed || _stopping || count <= 0) return;
        lock (_ioLock)
        {
            // Checked again under the lock because Stop may have disposed the pipe after the first
            // check.
            if (_disposed || _stopping) return;
            NamedPipeServerStream? pipe = _pipe;
            if (pipe is null || !pipe.IsConnected) return;
            try
            {
                pipe.Write(buffer, 0, count);
                if (!ReferenceEquals(buffer, _silenceChunk)) Interlocked.Exchange(ref _lastWriteTicks, Environment.TickCount64);
            }
            catch { _connected = false; }
        }
    }

    public void Stop()
    {
        // Set first so in-flight callbacks bail out before the capture and pipe are torn down.
        _stopping = true;
        try { _silenceTimer?.Dispose(); } catch { }
        _silenceTimer = null;
        WasapiLoopbackCapture? cap = _capture;
        // Unhooked before StopRecording so a late buffer cannot reach a disposed pipe.
        try { if (cap is not null) cap.DataAvailable -= OnData; } catch { }
        try { cap?.StopRecording(); } catch { }
        try { cap?.Dispose(); } catch { }
        lock (_ioLock)
        {
            try { _pipe?.Dispose(); } catch { }
            _pipe = null;
        }
        _capture = null; _connected = false;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Stop();
    }
}
