/*
 * Captures the audio output of one process tree through the WASAPI process loopback virtual
 * device, using COM interop declared here. Start activates an IAudioClient asynchronously for the
 * given process ID, initializes it with a fixed 16-bit stereo PCM format, obtains the capture
 * client and starts a background thread. That thread polls every 10 ms, drains every pending
 * packet into a fresh byte array and raises DataAvailable with it. Stop ends the loop, waits
 * briefly for the thread, stops the client and releases both COM objects.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace EvmeRen.Services.Speedrun.Compositor
{
    /// <summary>
    /// WASAPI 进程级回环捕获（抓指定进程的音频）。
    ///
    /// 用 IAudioClient + PROCESS_LOOPBACK 虚拟音频设备抓取**指定进程树**的音频输出，
    /// 其他进程播放的声音不会混进游戏音轨。
    ///
    /// 捕获到的 PCM 通过 <see cref="DataAvailable"/> 交给调用方（管道输出给 FFmpeg）。
    ///
    /// 流参数：48kHz / 双声道 / 16bit S16LE。
    /// </summary>
    public sealed class ProcessLoopbackCapture : IDisposable
    {
        static readonly Guid IID_IAudioClient = new Guid("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2");
        static readonly Guid IID_IAudioCaptureClient = new Guid("C8ADBD64-E71E-48a0-A4DE-185C395CD317");

        // AudioClientActivationType / PROCESS_LOOPBACK 模式
        const int AUDIOCLIENT_ACTIVATION_TYPE_PROCESS_LOOPBACK = 1;
        const int PROCESS_LOOPBACK_MODE_INCLUDE = 0;
        /// <summary>
        /// Interface path of the virtual loopback device that activation targets instead of a real
        /// endpoint.
        /// </summary>
        const string VIRTUAL_AUDIO_DEVICE_PROCESS_LOOPBACK = @"VAD\Process_Loopback";

        // WAVEFORMATEX = 16 字节（cbSize 置 0）
        const int WAVE_FORMAT_PCM = 1;

        public const int SampleRate = 48000;
        public const int Channels = 2;
        public const int BitsPerSample = 16; // S16LE
        /// <summary>
        /// Bytes per frame are 2 channels times 2 bytes. At 48,000 frames per second that is
        /// 192,000 bytes per second.
        /// </summary>
        const int BlockAlign = Channels * (BitsPerSample / 8); // 4

        /// <summary>
        /// Start sets these fields and Cleanup clears them. The capture thread rereads
        /// _captureClient on each pass and exits once it is null.
        /// </summary>
        IAudioClient _audioClient;
        IAudioCaptureClient _captureClient;
        Thread _thread;
        volatile bool _running;
        volatile bool _disposed;

        // ActivateAudioInterfaceAsync（Mmdevapi 导出）
        [DllImport("Mmdevapi.dll", ExactSpelling = true, PreserveSig = true)]
        static extern int ActivateAudioInterfaceAsync(
            [MarshalAs(UnmanagedType.LPWStr)] string deviceInterfacePath,
            [In] ref Guid riid,
            IntPtr activationParams,
            IActivateAudioInterfaceCompletionHandler completionHandler,
            out IActivateAudioInterfaceAsyncOperation activationOperation);

        /// <summary>当捕获到音频数据时触发。buffer 为 S16 LE 交错数据，count 为有效字节数。</summary>
        public event Action<byte[], int> DataAvailable;

        /// <summary>根据指定 PID 启动进程回环捕获。</summary>
        public bool Start(int processId)
        {
            // Refuses a second Start while running, any Start after Dispose, and a non-positive
            // process ID.
            if (_disposed || _running || processId <= 0) return false;
            try
            {
                _audioClient = ActivateProcessLoopbackClient((uint)processId);
                if (_audioClient == null) return false;

                // 设备格式：48kHz / 双声道 / 16bit PCM（S16LE）
                var fmt = new ProcessLoopbackWaveFormat
                {
                    wFormatTag = WAVE_FORMAT_PCM,
                    nChannels = (ushort)Channels,
                    nSamplesPerSec = (uint)SampleRate,
                    wBitsPerSample = (ushort)BitsPerSample,
                    nBlockAlign = (ushort)BlockAlign,
                    nAvgBytesPerSec = (uint)(SampleRate * BlockAlign),
                    cbSize = 0
                };

                // BufferDuration: 10,000,000 = 1s（这里用 200ms）,
                // StreamFlags: AUTOCONVERTPCM | SRC_DEFAULT_QUALITY | LOOPBACK (0x88020000)
                int hr = _audioClient.Initialize(0, 0x88020000u, 2_000_000, 0, ref fmt, IntPtr.Zero);
                // Every failure after activation goes through Cleanup. It releases the COM objects
                // obtained so far and leaves _running false, so Start may be tried again.
                if (hr != 0) { Cleanup(); return false; }

                Guid iidCapture = IID_IAudioCaptureClient;
                hr = _audioClient.GetService(ref iidCapture, out object capObj);
                // GetService hands back a plain object; the type pattern both checks and casts it.
                if (hr != 0 || !(capObj is IAudioCaptureClient cap)) { Cleanup(); return false; }
                _captureClient = cap;

                hr = _audioClient.Start();
                if (hr != 0) { Cleanup(); return false; }

                // _running is set before the thread starts so the loop's first test passes.
                _running = true;
                _thread = new Thread(CaptureLoop) { IsBackground = true, Name = "GameAudioLoopback" };
                _thread.Start();
                return true;
            }
            catch { Cleanup(); return false; }
        }

        void CaptureLoop()
        {
            try
            {
                while (_running)
                {
                    // Polls instead of waiting on an event. Each 10 ms sleep is followed by
                    // draining all queued packets.
                    Thread.Sleep(10);
                    var cap = _captureClient;
                    if (cap == null) break;
                    while (_running)
                    {
                        int hr = cap.GetNextPacketSize(out uint packetLength);
                        // A zero packet size or an error code ends the inner drain. The outer loop
                        // then sleeps and tries again while _running holds.
                        if (hr != 0 || packetLength == 0) break;

                        IntPtr pData;
                        hr = cap.GetBuffer(out pData, out uint framesAvailable, out uint flags,
                                           out long devicePosition, out long qpcPosition);
                        if (hr != 0) break;

                        // Frames convert to bytes through BlockAlign, e.g. 480 frames (10 ms at 48
                        // kHz) become 1,920 bytes.
                        int bytes = (int)framesAvailable * BlockAlign;
                        if (bytes > 0)
                        {
                            // A new array per packet lets subscribers keep the buffer after the
                            // callback returns.
                            var buf = new byte[bytes];
                            // The tested flag bit marks a silent packet. Such a packet, or a null
                            // pointer, is delivered as a zero-filled buffer of the same length, so
                            // the byte stream keeps its timing.
                            bool silent = (flags & 0x2) != 0 || pData == IntPtr.Zero;
                            if (!silent)
                                Marshal.Copy(pData, buf, 0, bytes);
                            // silent 块不复制（保持 buf 全 0），
                            // 避免从无效的 pData 读取。

                            try { DataAvailable?.Invoke(buf, bytes); } catch { }
                        }
                        // Each successful GetBuffer is paired with ReleaseBuffer for the same
                        // frame count. Subscriber exceptions are caught above, so they cannot skip
                        // this release.
                        cap.ReleaseBuffer(framesAvailable);
                    }
                }
            }
            catch { }
        }

        public void Stop()
        {
            _running = false;
            var t = _thread; _thread = null;
            // Waits up to 500 ms. It skips the join when Stop runs on the capture thread itself,
            // e.g. from a DataAvailable handler, since that thread cannot finish while blocked in
            // Join.
            try { if (t != null && t.IsAlive && t != Thread.CurrentThread) t.Join(500); } catch { }
            try { _audioClient?.Stop(); } catch { }
            Cleanup();
        }

        void Cleanup()
        {
            _running = false;
            // Releases the runtime wrappers' references. The fields are then nulled, so a repeated
            // Cleanup does nothing.
            try { if (_captureClient != null) Marshal.ReleaseComObject(_captureClient); } catch { }
            try { if (_audioClient != null) Marshal.ReleaseComObject(_audioClient); } catch { }
            _captureClient = null; _audioClient = null;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Stop();
        }

        // ---- AudioClient 激活（通过 ActivateAudioInterfaceAsync 异步完成）----
        static IAudioClient ActivateProcessLoopbackClient(uint pid)
        {
            // Builds two unmanaged blocks: the activation parameters, and a PROPVARIANT whose blob
            // points at them. The finally frees both on every return path.
            IntPtr activationParamsPtr = IntPtr.Zero;
            IntPtr innerBlob = IntPtr.Zero;
            try
            {
                // 激活参数：按 PID 包含目标进程树
                var fmt = new AUDIOCLIENT_ACTIVATION_PARAMS
                {
                    ActivationType = AUDIOCLIENT_ACTIVATION_TYPE_PROCESS_LOOPBACK,
                    TargetProcessId = pid,
                    ProcessLoopbackMode = PROCESS_LOOPBACK_MODE_INCLUDE
                };

                int activationParamsSize = Marshal.SizeOf<AUDIOCLIENT_ACTIVATION_PARAMS>();
                innerBlob = Marshal.AllocHGlobal(activationParamsSize);
                Marshal.StructureToPtr(fmt, innerBlob, false);

                // The PROPVARIANT carries the parameters as a blob of cbSize bytes at pBlobData,
                // which is the form the activation call reads.
                var propVariant = new PROPVARIANT_BLOB
                {
                    vt = 0x0041, r1 = 0, r2 = 0, r3 = 0,
                    cbSize = (uint)activationParamsSize,
                    pBlobData = innerBlob
                };

                activationParamsPtr = Marshal.AllocHGlobal(Marshal.SizeOf<PROPVARIANT_BLOB>());
                Marshal.StructureToPtr(propVariant, activationParamsPtr, false);

                var handler = new ActivationHandler();
                Guid iid = IID_IAudioClient;
                IActivateAudioInterfaceAsyncOperation op;
                int hr = ActivateAudioInterfaceAsync(
                    VIRTUAL_AUDIO_DEVICE_PROCESS_LOOPBACK,
                    ref iid,
                    activationParamsPtr,
                    handler,
                    out op);

                // A failing HRESULT or a missing operation object returns null without waiting for
                // a completion.
                if (hr != 0 || op == null) return null;

                // 等 ActivationHandler 被通知
                if (!handler.Wait(3000)) { try { Marshal.ReleaseComObject(op); } catch { } return null; }

                // Reached only after the handler signalled within 3 seconds. The result HRESULT
                // and object are read, then the operation is released.
                op.GetActivateResult(out int resultHr, out object resultObj);
                try { Marshal.ReleaseComObject(op); } catch { }
                // A failing result and an object that is not an IAudioClient both give null, which
                // Start reports as failure.
                if (resultHr != 0 || !(resultObj is IAudioClient client)) return null;
                return client;
            }
            catch { return null; }
            finally
            {
                if (activationParamsPtr != IntPtr.Zero) Marshal.FreeHGlobal(activationParamsPtr);
                if (innerBlob != IntPtr.Zero) Marshal.FreeHGlobal(innerBlob);
            }
        }

        // ---- 回调对象 ----
        [ClassInterface(ClassInterfaceType.None)]
        sealed class ActivationHandler : IActivateAudioInterfaceCompletionHandler
        {
            /// <summary>
            /// Starts unset. ActivateCompleted sets it when activation finishes, possibly on
            /// another thread, releasing the waiter.
            /// </summary>
            readonly ManualResetEventSlim _done = new ManualResetEventSlim(false);
            public int ActivateCompleted(IActivateAudioInterfaceAsyncOperation operation) { _done.Set(); return 0; }
            public bool Wait(int ms) => _done.Wait(ms);
        }

        // ---- 结构体布局 ----
        // 布局：ActivationType(int) | TargetProcessId(uint) | ProcessLoopbackMode(int) → 12 字节
        [StructLayout(LayoutKind.Sequential)]
        struct AUDIOCLIENT_ACTIVATION_PARAMS
        {
            public int ActivationType;
            public uint TargetProcessId;
            public int ProcessLoopbackMode;
        }
        // PROPVARIANT（VT_BLOB）= vt + 3 个保留 ushort + BLOB{cbSize, pBlobData}
        [StructLayout(LayoutKind.Sequential)]
        struct PROPVARIANT_BLOB
        {
            /// <summary>
            /// The three reserved ushorts pad the header to 8 bytes, so the blob's cbSize and
            /// pointer follow where PROPVARIANT's value begins.
            /// </summary>
            public ushort vt; public ushort r1, r2, r3;
            public uint cbSize;
            public IntPtr pBlobData;
        }
    }
}
