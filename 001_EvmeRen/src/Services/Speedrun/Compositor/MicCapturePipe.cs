/*
 * Captures audio from a WASAPI capture endpoint with NAudio and streams the raw bytes into a
 * single-client outbound named pipe for FFmpeg to read. Start picks the device, publishes its
 * sample rate, channel count and FFmpeg sample format name, opens the pipe, waits for a client
 * asynchronously, then starts recording. Captured buffers are dropped until a client connects.
 * Stop tears down the capture before the pipe, under the same lock the writer holds.
 */
using System;
using System.IO.Pipes;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace EvmeRen.Services.Speedrun.Compositor
{
    /// <summary>
    /// 麦克风/设备音频捕获：把麦克风 PCM 写进命名管道，供 FFmpeg 读取。
    /// 用 FFmpeg 的 dshow 读设备音频会报 "Could not find audio only device"（设备独占），
    /// 而命名管道输入与摄像头/游戏音频引入同一机制。
    ///
    /// 采用 WasapiCapture 的 DataAvailable 事件，
    /// <c>WaveInEventArgs.Buffer</c> 是可直接写入管道的字节数组。
    /// </summary>
    public sealed class MicCapturePipe : IDisposable
    {
        public string PipePath => @"\\.\pipe\" + _pipeName;

        readonly string _pipeName;
        readonly string _deviceId;
        WasapiCapture _capture;
        NamedPipeServerStream _pipe;
        private readonly object _ioLock = new object();
        /// <summary>
        /// These flags are volatile because the capture callback, the connection callback and Stop
        /// run on different threads.
        /// </summary>
        volatile bool _connected;
        volatile bool _disposed;
        volatile bool _stopping;

        public int SampleRate { get; private set; }
        public int Channels { get; private set; }
        /// <summary>送给 FFmpeg <c>-f</c> 参数的样本格式（WASAPI 通常返回 float32 → "f32le"）。</summary>
        public string FfmpegFormat { get; private set; } = "f32le";

        public MicCapturePipe(string pipeName, string deviceId)
        {
            _pipeName = pipeName;
            // A null device ID becomes empty, which makes Start fall back to the default device.
            _deviceId = deviceId ?? string.Empty;
        }

        /// <summary>
        /// 启动捕获。设备 ID 为空 / 设备找不到时回退到系统默认通信输入设备。
        /// 先枚举出对应的 MMDevice，再用它构造 WasapiCapture。
        /// </summary>
        public bool Start()
        {
            if (_disposed) return false;
            try
            {
                var device = ResolveDevice(_deviceId);
                if (device == null) return false;

                _capture = new WasapiCapture(device);
                var wf = _capture.WaveFormat;
                SampleRate = wf.SampleRate;
                Channels = wf.Channels;
                // IEEE float maps to f32le, and 16-bit and 32-bit integer formats map to s16le and
                // s32le. Any other width falls back to f32le.
                FfmpegFormat = wf.Encoding == WaveFormatEncoding.IeeeFloat ? "f32le"
                             : (wf.BitsPerSample == 16 ? "s16le"
                             : (wf.BitsPerSample == 32 ? "s32le" : "f32le"));

                // Creates one instance, out-only, in byte mode, with a 1,048,576-byte outbound
                // buffer and no inbound buffer. Only one client can be connected at a time.
                _pipe = new NamedPipeServerStream(_pipeName, PipeDirection.Out, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 1 << 20);
                // The callback only sets _connected. If the pipe is disposed before a client
                // arrives, EndWaitForConnection throws and the exception is swallowed.
                _pipe.BeginWaitForConnection(ar =>
                {
                    try
                    {
                        _pipe?.EndWaitForConnection(ar);
                        _connected = true;
                    }
                    catch { }
                }, null);

                // The handler is attached before recording begins, so the first captured buffer
                // reaches it.
                _capture.DataAvailable += OnData;
                _capture.StartRecording();
                return true;
            }
            catch
            {
                // Stop releases whatever was created before the failure, including a half-opened
                // pipe.
                Stop();
                return false;
            }
        }

        /// <summary>
        /// Looks for an active capture endpoint whose ID matches case-insensitively. Failing that
        /// it returns the default communications capture endpoint, else null. Enumeration errors
        /// also give null.
        /// </summary>
        static MMDevice ResolveDevice(string id)
        {
            var enumerator = new MMDeviceEnumerator();
            try
            {
                if (!string.IsNullOrEmpty(id))
                {
                    foreach (var d in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
                        if (string.Equals(d.ID, id, StringComparison.OrdinalIgnoreCase)) return d;
                }
                if (enumerator.HasDefaultAudioEndpoint(DataFlow.Capture, NAudio.CoreAudioApi.Role.Communications))
                    return enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, NAudio.CoreAudioApi.Role.Communications);
            }
            catch { }
            return null;
        }

        void OnData(object sender, WaveInEventArgs e)
        {
            // This unlocked check avoids taking the lock for every buffer while no client is
            // connected.
            if (_disposed || _stopping || !_connected) return;
            // Stop 会先置 _stopping 再 Dispose WasapiCapture 并释放 _pipe；这里快照
            // 管道引用并检查连接状态，避免退出时旧 capture 的异步回调误写已释放流。
            lock (_ioLock)
            {
                if (_disposed || _stopping) return;
                var pipe = _pipe;
                if (pipe == null || !pipe.IsConnected) return;
                // A failed write clears _connected, so later buffers are dropped without retrying,
                // and nothing in this class sets it back.
                try { pipe.Write(e.Buffer, 0, e.BytesRecorded); } catch { _connected = false; }
            }
        }

        public void Stop()
        {
            // Setting _stopping first makes any callback still in flight return before it touches
            // the pipe.
            _stopping = true;

            WasapiCapture capture = _capture;
            try { if (capture != null) capture.DataAvailable -= OnData; } catch { }
            try { capture?.StopRecording(); } catch { }
            try { capture?.Dispose(); } catch { }

            // Disposing the pipe under _ioLock waits for a write that is already in progress to
            // finish.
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
