/*
 * Encodes textures from a Direct3D 11 device into an H.264 MP4 through a Media Foundation sink
 * writer, without copying pixels to the CPU. Start must run first. It starts Media Foundation,
 * binds a DXGI device manager to the caller's device, and configures one stream with an H.264
 * output type and an RGB32 input type of the same size and rate. Each WriteTexture call wraps the
 * given texture in a surface buffer, stamps it either by frame count or by elapsed Stopwatch time,
 * and queues it. Stop finalizes the file, and Cleanup releases the writer, the device manager and
 * the Media Foundation startup, in that order.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Vortice.MediaFoundation;

namespace EvmeRen.Services.Speedrun.Compositor
{
    /// <summary>
    /// 将 GPU 合成出的纹理零拷贝送进 H.264 编码器（Media Foundation）。
    /// 合成纹理本身就带 D3D11_RESOURCE_MISC_SHARED，这里用 MFCreateDXGISurfaceBuffer
    /// 直接包装同一张纹理，整条链路（capture→compose→encode）都留在 GPU 上。
    /// </summary>
    public sealed class GpuDirectVideoSink : IDisposable
    {
        static readonly Guid MFVideoFormat_H264 = new("34363248-0000-0010-8000-00AA00389B71");
        static readonly Guid IID_ID3D11Texture2D = new("6f15aaf2-d208-4e89-9ab4-489535d34f9c");

        static readonly Guid MF_MT_MAJOR_TYPE = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
        static readonly Guid MF_MT_SUBTYPE = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
        static readonly Guid MF_MT_AVG_BITRATE = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
        static readonly Guid MF_MT_FRAME_SIZE = new("1652c33d-d6b2-4012-b834-72030849a37d");
        static readonly Guid MF_MT_FRAME_RATE = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
        static readonly Guid MF_MT_PIXEL_ASPECT_RATIO = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
        static readonly Guid MF_MT_INTERLACE_MODE = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
        static readonly Guid MF_MT_MPEG2_PROFILE = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
        static readonly Guid MF_MT_MPEG2_LEVEL = new("96f66574-11c5-4015-8666-bff516436da7");
        static readonly Guid MF_MT_ALL_SAMPLES_INDEPENDENT = new("c9173739-5e56-461c-b713-46fb995cb95f");

        static readonly Guid MF_SINK_WRITER_D3D_MANAGER = new("ec822da2-e1e9-4b29-a0d8-563c719f5269");
        static readonly Guid MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS = new("a634a91c-822b-41b9-a494-4de4643612b0");
        static readonly Guid MF_SINK_WRITER_DISABLE_THROTTLING = new("08b845d8-2b74-4afe-9d53-be16d2d5ae4f");
        static readonly Guid MF_TRANSCODE_CONTAINERTYPE = new("150ff23f-4abc-478b-ac4f-e1916fba1cca");
        static readonly Guid MFTranscodeContainerType_MPEG4 = new("DC6CD05D-B9D0-40EF-BD35-FA622C1AB28A");

        const uint MFVideoInterlace_Progressive = 2;
        const uint eAVEncH264VProfile_High = 100;

        /// <summary>
        /// _writer and _devMgr exist only between a successful Start and Cleanup. Both are null
        /// otherwise, which WriteTexture checks.
        /// </summary>
        IMFSinkWriter _writer;
        IMFDXGIDeviceManager _devMgr;
        int _streamIndex;
        int _w, _h, _fps;
        /// <summary>
        /// _frameIndex counts only samples that WriteSample accepted. It drives fixed-rate
        /// timestamps and the wall-clock origin reset.
        /// </summary>
        long _frameIndex;
        /// <summary>
        /// One frame in 100 ns units: for example, 60 fps gives 10,000,000 / 60 = 166,666 after
        /// integer division.
        /// </summary>
        long _frameDurationHns;
        long _startTicks;
        bool _wallClock;
        long _prevHns = -1;   // 上一帧写入的 MF 时间戳，保证严格递增（SinkWriter 要求单调）
        /// <summary>
        /// Records that MFStartup succeeded, so Cleanup calls MFShutdown once for it and then
        /// clears the flag.
        /// </summary>
        bool _mfStarted;
        bool _started;
        bool _disposed;
        readonly Action<string> _log;

        public GpuDirectVideoSink(Action<string> log = null) => _log = log;

        public bool IsRunning => _started && !_disposed;
        public long FramesWritten => _frameIndex;

        /// <summary>
        /// 打开编码输出。SinkWriter 会绑定设置给它的 D3D 设备管理器，
        /// 以后该设备上产生的 D3D 纹理才能喂进去（= GPU 直通编码）。
        /// </summary>
        public bool Start(ID3D11Device device, string mp4Path,
            int width, int height, int fps, int bitrate, bool wallClockTimestamps)
        {
            // Returns false without touching Media Foundation for a disposed sink, a null device
            // or an empty path. An fps below 1 is raised to 1 so the frame duration never divides
            // by zero.
            if (_disposed || device == null || string.IsNullOrEmpty(mp4Path)) return false;
            _w = width; _h = height; _fps = Math.Max(1, fps);
            // 合成偶尔会有帧超过 1/fps，硬按 1/fps 打时间戳会导致那几帧视频拉长 → 音画不同步。
            // 用墙钟时间戳：合成慢的帧自然推动后续时间戳，平均速率仍等于 fps；
            // 时间戳只保证严格递增（最小间距 1 个 100ns 单位），
            // 播放器按相邻两帧差值得到正确时长，音画不会拉开。
            _frameDurationHns = 10000000L / _fps;
            _wallClock = wallClockTimestamps;
            try
            {
                // CheckError turns a failing HRESULT into an exception. Any failure below lands in
                // the catch, which logs and calls Cleanup to undo whatever was created so far.
                MediaFactory.MFStartup(false).CheckError();
                _mfStarted = true;

                _devMgr = MediaFactory.MFCreateDXGIDeviceManager();
                // Binding the caller's device to the manager is what lets the writer accept
                // textures created on that device.
                _devMgr.ResetDevice(device).CheckError();

                // SinkWriter 配置
                using (var attrs = MediaFactory.MFCreateAttributes(5))
                {
                    attrs.Set(MF_SINK_WRITER_D3D_MANAGER, _devMgr);
                    attrs.Set(MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS, 1u); // 让编码器可以是 GPU(QSV/NVENC/AMF)
                    attrs.Set(MF_SINK_WRITER_DISABLE_THROTTLING, 1u);       // 关闭 SinkWriter 的节流
                    attrs.Set(MF_TRANSCODE_CONTAINERTYPE, MFTranscodeContainerType_MPEG4);
                    // The MPEG-4 container is chosen by attribute rather than by the file
                    // extension. The attribute bag is disposed once the writer exists.
                    _writer = MediaFactory.MFCreateSinkWriterFromURL(mp4Path, null, attrs);
                }

                // 输出媒体类型（H.264）
                using (var outType = MediaFactory.MFCreateMediaType())
                {
                    outType.Set(MF_MT_MAJOR_TYPE, MediaTypeGuids.Video);
                    outType.Set(MF_MT_SUBTYPE, MFVideoFormat_H264);
                    // A non-positive bitrate falls back to 12,000,000 bits per second. The start
                    // log still prints the value passed in.
                    outType.Set(MF_MT_AVG_BITRATE, (uint)(bitrate > 0 ? bitrate : 12_000_000));
                    outType.Set(MF_MT_INTERLACE_MODE, MFVideoInterlace_Progressive);
                    outType.Set(MF_MT_MPEG2_PROFILE, eAVEncH264VProfile_High);
                    // 高于 240fps 时显式指定 H.264 Level 6.2，其余情况交给编码器自行选择。
                    if (_fps > 240)
                        outType.Set(MF_MT_MPEG2_LEVEL, 62u);
                    // PackU64 puts the first value in the high 32 bits, so 1920x1080 packs to
                    // (1920 << 32) | 1080. Frame rate is packed as fps over 1.
                    outType.Set(MF_MT_FRAME_SIZE, PackU64((uint)_w, (uint)_h));
                    outType.Set(MF_MT_FRAME_RATE, PackU64((uint)_fps, 1u));
                    outType.Set(MF_MT_PIXEL_ASPECT_RATIO, PackU64(1, 1));
                    // AddStream returns the index that SetInputMediaType and every WriteSample
                    // call must use.
                    _streamIndex = _writer.AddStream(outType);
                }

                // 输入媒体类型 = 合成纹理格式 RGB32(BGRA)，帧尺寸/帧率与输出一致
                using (var inType = MediaFactory.MFCreateMediaType())
                {
                    inType.Set(MF_MT_MAJOR_TYPE, MediaTypeGuids.Video);
                    inType.Set(MF_MT_SUBTYPE, VideoFormatGuids.Rgb32);
                    inType.Set(MF_MT_INTERLACE_MODE, MFVideoInterlace_Progressive);
                    inType.Set(MF_MT_ALL_SAMPLES_INDEPENDENT, 1u);
                    inType.Set(MF_MT_FRAME_SIZE, PackU64((uint)_w, (uint)_h));
                    inType.Set(MF_MT_FRAME_RATE, PackU64((uint)_fps, 1u));
                    inType.Set(MF_MT_PIXEL_ASPECT_RATIO, PackU64(1, 1));
                    _writer.SetInputMediaType(_streamIndex, inType, null);
                }

                // After BeginWriting the stream types are fixed. _frameIndex is reset so this
                // file's timestamps start from zero.
                _writer.BeginWriting();
                _started = true;
                _frameIndex = 0;
                _log?.Invoke($"GpuDirectVideoSink: started {_w}x{_h}@{_fps} {bitrate}bps -> {mp4Path}");
                return true;
            }
            catch (Exception ex)
            {
                _log?.Invoke("GpuDirectVideoSink START failed: " + ex.GetType().Name + ": " + ex.Message);
                Cleanup();
                return false;
            }
        }

        /// <summary>
        /// 写入一帧合成纹理。纹理直接包装成 DXGI surface buffer 送入编码器。
        /// 时间戳按固定帧率递增，或在墙钟模式下按实际调用时间递增。
        /// </summary>
        public bool WriteTexture(ID3D11Texture2D tex)
        {
            // Rejects frames before Start, after Dispose, or after Cleanup has cleared the writer.
            if (!_started || _disposed || tex == null || _writer == null) return false;
            try
            {
                // Wraps subresource 0 of the texture in a media buffer. The false argument is the
                // bottom-up flag, so rows are treated as top-down.
                using (var buffer = MediaFactory.MFCreateDXGISurfaceBuffer(IID_ID3D11Texture2D, tex, 0, false))
                {
                    // Sets the valid length to a tightly packed 4-byte-per-pixel frame, e.g.
                    // 1920x1080 gives 8,294,400 bytes. A failure here is ignored and the sample is
                    // still written.
                    try { buffer.CurrentLength = _w * _h * 4; } catch { }
                    using (var sample = MediaFactory.MFCreateSample())
                    {
                        sample.AddBuffer(buffer);
                        if (_wallClock)
                        {
                            long nowTicks = Stopwatch.GetTimestamp();
                            // The first frame of a file fixes the time origin, so its wall-clock
                            // timestamp is 0 no matter how long after Start it arrives.
                            if (_frameIndex == 0) { _startTicks = nowTicks; _prevHns = -1; }
                            // Converts elapsed Stopwatch ticks to 100 ns units. With a 10 MHz
                            // Stopwatch, a 25,000-tick gap becomes 25,000 units, or 2.5 ms.
                            long tHns = (long)((nowTicks - _startTicks) * 10_000_000.0 / Stopwatch.Frequency);
                            if (tHns <= _prevHns) tHns = _prevHns + 1; // 严格递增（SinkWriter 要求单调）
                            sample.SampleTime = tHns;
                            // The first sample gets the nominal duration. Later samples get the
                            // gap to the previous one: a previous stamp of 166,666 and a current
                            // one of 566,666 give 400,000 (40 ms).
                            sample.SampleDuration = _prevHns < 0 ? _frameDurationHns : (tHns - _prevHns);
                            _prevHns = tHns;
                        }
                        else
                        {
                            // Fixed mode ignores real timing. Frame n starts at n times the
                            // duration, e.g. the fourth frame at 60 fps starts at 3 * 166,666 =
                            // 499,998.
                            sample.SampleTime = _frameIndex * _frameDurationHns;
                            sample.SampleDuration = _frameDurationHns;
                        }
                        _writer.WriteSample(_streamIndex, sample);
                        // Incremented only after WriteSample returns, so a failed write does not
                        // advance the fixed-rate timestamp.
                        _frameIndex++;
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs only while fewer than three frames have been written successfully. Once
                // three have been written, later failures just return false.
                if (_frameIndex < 3) _log?.Invoke("GpuDirectVideoSink WriteTexture error: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        public void Stop()
        {
            // Finalize runs only for a started writer. An error is logged, and Cleanup still runs
            // afterwards.
            try { if (_started && _writer != null) _writer.Finalize(); }
            catch (Exception ex) { _log?.Invoke("GpuDirectVideoSink finalize error: " + ex.Message); }
            _started = false;
            Cleanup();
        }

        /// <summary>
        /// Each release is guarded on its own, so one failing Dispose does not skip the rest.
        /// Fields are nulled and the flag cleared, so a repeated call finds nothing to release.
        /// </summary>
        void Cleanup()
        {
            try { _writer?.Dispose(); } catch { }
            _writer = null;
            try { _devMgr?.Dispose(); } catch { }
            _devMgr = null;
            if (_mfStarted)
            {
                try { MediaFactory.MFShutdown(); } catch { }
                _mfStarted = false;
            }
        }

        public void Dispose()
        {
            // Dispose acts at most once. It finalizes a running file through Stop; otherwise it
            // only releases what exists.
            if (_disposed) return;
            _disposed = true;
            if (_started) Stop();
            else Cleanup();
        }

        static ulong PackU64(uint high, uint low) => ((ulong)high << 32) | low;
    }
}
