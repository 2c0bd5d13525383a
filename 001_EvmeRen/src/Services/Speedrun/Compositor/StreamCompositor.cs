using System.IO;
using EvmeRen.Models.Speedrun;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace EvmeRen.Services.Speedrun.Compositor
{
    /// <summary>
    /// Composes the stream canvas (1920×1080 BGRA) on its own thread at the compositor frame rate:
    /// the layout's side panes in their background colours and the captured game scaled into the
    /// box between them (or over the whole canvas in gameplay-only mode). Each frame becomes the
    /// preview frame, is uploaded to the canvas texture, and is handed to the GPU file recording
    /// or the FFmpeg encoder while one is attached.
    /// </summary>
    public sealed class StreamCompositor : IDisposable
    {
        private const int W = CompositorConstants.CanvasWidth;
        private const int H = CompositorConstants.CanvasHeight;
        private const uint DefaultPane = 0xFF15181Bu;
        private const uint Backdrop = 0xFF0B0D0Eu;

        private readonly object _sync = new();
        private GameFrameCapturer? _capturer;
        private ID3D11Texture2D? _canvas;
        private SpeedrunStreamLayout _layout = new();
        private double _refW = 1920, _refH = 1080;
        private bool _gameplayOnly;
        private byte[] _back = new byte[W * H * 4];
        private byte[] _front = new byte[W * H * 4];
        private bool _hasFrame;
        private byte[]? _gameBuffer;
        private CanvasFfmpegEncoder? _encoder;
        private GpuDirectVideoSink? _gpuSink;
        private Thread? _thread;
        private volatile bool _running;

        public ID3D11Texture2D? CanvasTexture { get { lock (_sync) return _canvas; } }
        public bool IsGpuRecording { get { lock (_sync) return _gpuSink?.IsRunning == true; } }

        public bool Start(GameFrameCapturer capturer, SpeedrunStreamLayout layout, double referenceWidth, double referenceHeight)
        {
            if (capturer?.Device is null) return false;
            lock (_sync)
            {
                _capturer = capturer;
                _layout = layout ?? new SpeedrunStreamLayout();
                _refW = referenceWidth > 0 ? referenceWidth : 1920;
                _refH = referenceHeight > 0 ? referenceHeight : 1080;
                try
                {
                    _canvas = capturer.Device.CreateTexture2D(new Texture2DDescription
                    {
                        Width = W, Height = H, MipLevels = 1, ArraySize = 1, Format = Format.B8G8R8A8_UNorm,
                        SampleDescription = new SampleDescription(1, 0), Usage = ResourceUsage.Default,
                        BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget
                    });
                }
                catch { return false; }
                _running = true;
                _thread = new Thread(RenderLoop) { IsBackground = true, Name = "StreamCompositor" };
                _thread.Start();
                return true;
            }
        }

        public void SetLayout(SpeedrunStreamLayout layout)
        {
            if (layout is null) return;
            lock (_sync) _layout = layout.Clone();
        }

        public void SetGameplayOnly(bool on)
        {
            lock (_sync) _gameplayOnly = on;
        }

        public void SetEncoder(CanvasFfmpegEncoder? encoder)
        {
            lock (_sync) _encoder = encoder;
        }

        public bool TryGetPreviewFrame(byte[] destination)
        {
            lock (_sync)
            {
                if (!_hasFrame || destination is null || destination.Length < _front.Length) return false;
                Buffer.BlockCopy(_front, 0, destination, 0, _front.Length);
                return true;
            }
        }

        /// <summary>Records the canvas straight from the GPU into an MP4 (hardware encoder); false when refused.</summary>
        public bool StartGpuFileRecording(string path, int fps, int bitrate, int measuredFps, bool variableFrameRate)
        {
            lock (_sync)
            {
                if (_capturer?.Device is null || string.IsNullOrEmpty(path)) return false;
                try { Directory.CreateDirectory(Path.GetDirectoryName(path)!); } catch { }
                var sink = new GpuDirectVideoSink();
                int rate = measuredFps > 0 ? measuredFps : fps;
                if (!sink.Start(_capturer.Device, path, W, H, rate, bitrate, variableFrameRate))
                {
                    sink.Dispose();
                    return false;
                }
                _gpuSink?.Dispose();
                _gpuSink = sink;
                return true;
            }
        }

        /// <summary>Finishes the GPU recording so the file is complete when the task ends.</summary>
        public Task StopGpuFileRecording()
        {
            GpuDirectVideoSink? sink;
            lock (_sync) { sink = _gpuSink; _gpuSink = null; }
            if (sink is null) return Task.CompletedTask;
            return Task.Run(() => { try { sink.Stop(); } finally { sink.Dispose(); } });
        }

        private void RenderLoop()
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            long frame = 0;
            while (_running)
            {
                try { RenderOnce(); } catch { }
                frame++;
                // Paced against the clock, so a slow frame does not drift the rate.
                long due = frame * 1000 / Math.Max(1, CompositorConstants.Fps);
                int wait = (int)(due - clock.ElapsedMilliseconds);
                if (wait > 0) Thread.Sleep(wait);
            }
        }

        private void RenderOnce()
        {
            SpeedrunStreamLayout layout;
            bool gameplayOnly;
            GameFrameCapturer? cap;
            lock (_sync) { layout = _layout; gameplayOnly = _gameplayOnly; cap = _capturer; }

            var box = gameplayOnly ? (X: 0, Y: 0, W: W, H: H) : ComputeGameBox(layout, _refW, _refH);
            FrameBlit.Fill(_back, W, H, 0, 0, W, H, gameplayOnly ? 0xFF000000u : Backdrop);
            if (!gameplayOnly)
            {
                if (layout.ShowTopSide) FrameBlit.Fill(_back, W, H, 0, 0, W, box.Y, PaneColor(layout.TopBg));
                if (layout.ShowBottomSide) FrameBlit.Fill(_back, W, H, 0, box.Y + box.H, W, H - box.Y - box.H, PaneColor(layout.BottomBg));
                if (layout.ShowLeftSide) FrameBlit.Fill(_back, W, H, 0, box.Y, box.X, box.H, PaneColor(layout.LeftBg));
                if (layout.ShowRightSide) FrameBlit.Fill(_back, W, H, box.X + box.W, box.Y, W - box.X - box.W, box.H, PaneColor(layout.RightBg));
                FrameBlit.Fill(_back, W, H, box.X, box.Y, box.W, box.H, 0xFF000000u);
            }
            if (cap is not null && cap.TryReadLatest(ref _gameBuffer, out int gw, out int gh))
                FrameBlit.DrawFit(_back, W, H, _gameBuffer, gw, gh, gw * 4, box.X, box.Y, box.W, box.H);

            CanvasFfmpegEncoder? encoder;
            GpuDirectVideoSink? sink;
            lock (_sync)
            {
                (_front, _back) = (_back, _front);
                _hasFrame = true;
                encoder = _encoder;
                sink = _gpuSink;
                if (_canvas is not null && cap?.Context is not null)
                    cap.Context.UpdateSubresource(_front, _canvas, 0, W * 4, W * H * 4);
            }
            if (sink is not null && _canvas is not null) sink.WriteTexture(_canvas);
            if (encoder is not null)
            {
                var copy = new byte[_front.Length];
                lock (_sync) Buffer.BlockCopy(_front, 0, copy, 0, copy.Length);
                encoder.WriteFrame(copy);
            }
        }

        /// <summary>
        /// The game box on the canvas: what the shown side panes leave, with the pane sizes given in
        /// the reference screen's units and scaled to the canvas.
        /// </summary>
        public static (int X, int Y, int W, int H) ComputeGameBox(SpeedrunStreamLayout layout, double refW, double refH)
        {
            double sx = W / (refW > 0 ? refW : W), sy = H / (refH > 0 ? refH : H);
            int left = layout.ShowLeftSide ? (int)Math.Round(Math.Max(0, layout.LeftWidth) * sx) : 0;
            int right = layout.ShowRightSide ? (int)Math.Round(Math.Max(0, layout.RightWidth) * sx) : 0;
            int top = layout.ShowTopSide ? (int)Math.Round(Math.Max(0, layout.TopHeight) * sy) : 0;
            int bottom = layout.ShowBottomSide ? (int)Math.Round(Math.Max(0, layout.BottomHeight) * sy) : 0;
            // The game keeps at least a quarter of each axis however wide the panes are set.
            int w = Math.Max(W / 4, W - left - right);
            int h = Math.Max(H / 4, H - top - bottom);
            left = Math.Min(left, W - w);
            top = Math.Min(top, H - h);
            return (left, top, w, h);
        }

        private static uint PaneColor(string? bg) => FrameBlit.ParseColor(bg) ?? DefaultPane;

        public void Dispose()
        {
            _running = false;
            try { _thread?.Join(1000); } catch { }
            _thread = null;
            GpuDirectVideoSink? sink;
            lock (_sync)
            {
                sink = _gpuSink; _gpuSink = null;
                _encoder = null;
                try { _canvas?.Dispose(); } catch { }
                _canvas = null;
                _capturer = null;
            }
            try { sink?.Stop(); sink?.Dispose(); } catch { }
        }
    }
}
