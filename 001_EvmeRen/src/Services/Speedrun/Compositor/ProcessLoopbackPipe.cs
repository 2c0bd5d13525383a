/*
 * Connects a ProcessLoopbackCapture for one process ID to a single-client outbound named pipe, so
 * FFmpeg can read its S16LE stereo stream. Start begins the capture, creates the pipe, waits for a
 * client asynchronously, and starts a 20 ms timer. Captured packets and timer-generated silence
 * both go through WriteToPipe, which serialises writes under one lock and drops data until a
 * client is connected. Stop halts the timer, then the capture, then disposes the pipe under that
 * lock.
 */
using System;
using System.IO.Pipes;
using System.Threading;

namespace EvmeRen.Services.Speedrun.Compositor
{
    /// <summary>
    /// 进程回环音频的管道输出。
    /// 对标 <see cref="MicCapturePipe"/>：ProcessLoopbackCapture 捕获 PCM（48kHz/双声道/S16LE），
    /// 通过命名管道输出给 FFmpeg 读取，录到 game_audio.mp4。
    /// </summary>
    public sealed class ProcessLoopbackPipe : IDisposable
    {
        public string PipePath => @"\\.\pipe\" + _pipeName;
        public int SampleRate => ProcessLoopbackCapture.SampleRate;       // 48000
        public int Channels => ProcessLoopbackCapture.Channels;            // 2
        /// <summary>
        /// Matches the 16-bit little-endian PCM format the capture is initialized with.
        /// </summary>
        public string FfmpegFormat => "s16le";

        readonly string _pipeName;
        readonly int _processId;
        ProcessLoopbackCapture _capture;
        NamedPipeServerStream _pipe;
        private readonly object _ioLock = new object();
        volatile bool _connected;
        volatile bool _disposed;
        volatile bool _stopping;
        Timer _silenceTimer;
        byte[] _silenceChunk;
        /// <summary>
        /// Holds the TickCount64 of the last captured-audio write. It is accessed with Interlocked
        /// because the timer and capture threads both touch it.
        /// </summary>
        long _lastWriteTicks;

        public ProcessLoopbackPipe(string pipeName, int processId)
        {
            _pipeName = pipeName;
            _processId = processId;
        }

        public bool Start()
        {
            if (_disposed || _processId <= 0) return false;
            try
            {
                var capture = new ProcessLoopbackCapture();
                capture.DataAvailable += OnData;
                // On failure the capture is disposed here, since it was never stored in _capture
                // for Stop to find.
                if (!capture.Start(_processId))
                {
                    capture.Dispose();
                    return false;
                }
                _capture = capture;

                // The pipe is created after the capture starts. Packets arriving before the pipe
                // or its client exist are dropped by OnData.
                _pipe = new NamedPipeServerStream(_pipeName, PipeDirection.Out, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 1 << 20);
                _pipe.BeginWaitForConnection(ar =>
                {
                    try { _pipe?.EndWaitForConnection(ar); _connected = true; } catch { }
                }, null);

                // 进程无声时回环不产生数据：每 20ms 检查一次，超过 40ms 没写入就补一块 20ms 静音，
                // 保证 FFmpeg 读到的音频流连续。
                int samplesPerChunk = Math.Max(1, SampleRate / 50);
                // 960 samples times 2 channels times 2 bytes gives a 3,840-byte chunk, which is 20
                // ms at 48 kHz.
                _silenceChunk = new byte[samplesPerChunk * Math.Max(1, Channels) * 2];
                // Starting the clock now delays the first padding chunk until at least 40 ms after
                // Start.
                _lastWriteTicks = Environment.TickCount64;
                // Timer callbacks run on thread-pool threads. Exceptions from PumpSilence are
                // swallowed so the timer keeps firing.
                _silenceTimer = new Timer(_ =>
                {
                    try { PumpSilence(); } catch { }
                }, null, 20, 20);

                return true;
            }
            catch { Stop(); return false; }
        }

        void OnData(byte[] buffer, int count)
        {
            if (_disposed || _stopping || !_connected) return;
            WriteToPipe(buffer, count);
        }

        void PumpSilence()
        {
            if (_disposed || _stopping || !_connected) return;
            var chunk = _silenceChunk;
            if (chunk == null) return;
            // Once real audio has been absent for 40 ms, each 20 ms tick writes one chunk, since
            // padding never refreshes the timestamp.
            if (Environment.TickCount64 - Interlocked.Read(ref _lastWriteTicks) < 40) return;
            WriteToPipe(chunk, chunk.Length);
        }

        void WriteToPipe(byte[] buffer, int count)
        {
            // Non-positive counts are ignored. The flags are checked again inside the lock because
            // Stop may have begun in between.
            if (_disposed || _stopping || count <= 0) return;
            lock (_ioLock)
            {
                if (_disposed || _stopping) return;
                var pipe = _pipe;
                if (pipe == null || !pipe.IsConnected) return;
                try
                {
                    pipe.Write(buffer, 0, count);
                    // Updated only after a successful write of captured audio, so failed writes
                    // and the padding itself do not suppress silence padding.
                    if (!ReferenceEquals(buffer, _silenceChunk)) Interlocked.Exchange(ref _lastWriteTicks, Environment.TickCount64);
                }
                catch { _connected = false; }
            }
        }

        public void Stop()
        {
            _stopping = true;
            // The timer is disposed first, so no padding write overlaps the teardown below.
            try { _silenceTimer?.Dispose(); } catch { }
            _silenceTimer = null;

            ProcessLoopbackCapture capture = _capture;
            try { if (capture != null) capture.DataAvailable -= OnData; } catch { }
            try { capture?.Stop(); } catch { }
            try { capture?.Dispose(); } catch { }

            // Taking _ioLock waits for any write in progress before the pipe is disposed.
            lock (_ioLock)
            {
                try { _pipe?.Dispose(); } catch { }
                _pipe = null;
            }
            _capture = null;
            _connected = false;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Stop();
        }
    }
}
