/*
 * Publishes a live image of the splits panel to another process through a named shared-memory
 * section. Start runs on the application dispatcher: it creates or opens the section, builds an
 * off-screen SpeedrunOverlayPanel bound to a new view model, and starts a 16 ms timer. On each
 * tick RenderFrame lays out the panel, renders it at 1.5x scale, copies the pixels and writes the
 * header followed by the pixels. Every write is bracketed by the sequence number so a reader can
 * detect a frame caught mid-write. Stop publishes visible = 0 before releasing the view model and
 * the section.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using EvmeRen.Controls.Speedrun;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Models.Speedrun;
using EvmeRen.ViewModels.Speedrun;

namespace EvmeRen.Services.Speedrun;

/// <summary>
/// Renders the splits panel off-screen and publishes the premultiplied BGRA pixels through a named
/// shared-memory section, so an in-game overlay can draw it. The header holds a magic value, a
/// sequence number (odd while a frame is being written), the frame size, a visible flag and the stride;
/// the pixels follow at <see cref="PixelsOffset"/>.
/// </summary>
public sealed class SpeedrunInjectedOverlayService
{
    private const string MapName = "Local\\EvmeRenSplitsOverlay";
    private const int PixelsOffset = 64;
    private const int MaxDim = 2048;
    /// <summary>
    /// 64 + 2048 * 2048 * 4 = 16,777,280 bytes, which is the header area plus room for the largest
    /// frame that RenderFrame allows.
    /// </summary>
    private const long Capacity = PixelsOffset + (long)MaxDim * MaxDim * 4;
    private const uint Magic = 0x564F5347u;

    /// <summary>
    /// Each header field is a 4-byte value at its offset, leaving bytes 24 to 63 unused before the
    /// pixels.
    /// </summary>
    private const long OffMagic = 0L;
    private const long OffSeq = 4L;
    private const long OffWidth = 8L;
    private const long OffHeight = 12L;
    private const long OffVisible = 16L;
    private const long OffStride = 20L;

    private MemoryMappedFile _mmf;
    private MemoryMappedViewAccessor _view;
    private DispatcherTimer _timer;
    private SpeedrunOverlayViewModel _vm;
    private SpeedrunOverlayPanel _panel;
    private byte[] _pixelBuf;
    private RenderTargetBitmap _rtb;
    private int _rtbW;
    private int _rtbH;
    /// <summary>
    /// Odd while the header or pixels are being written and even once a write is complete. Stop and
    /// Start do not reset it, although Start writes 0 into the shared header.
    /// </summary>
    private uint _seq;
    private bool _running;

    /// <summary>
    /// Diagnostics only; any failure to write the log is swallowed.
    /// </summary>
    private static void Diag(string message)
    {
        try
        {
            DebugLog.WriteToDebugFiles("overlayhook-diag.txt", $"{DateTime.Now:HH:mm:ss.fff} [cs-overlay] {message}\n");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Called from another thread, it re-invokes itself synchronously on the dispatcher, and it
    /// returns silently when there is no application. Stop runs first, so a second Start replaces
    /// the earlier section, timer and view model.
    /// </summary>
    public void Start(SpeedrunTarget target, SpeedrunCategory category)
    {
        Dispatcher dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            return;
        }

        if (!dispatcher.CheckAccess())
        {
            try
            {
                dispatcher.Invoke(new Action(() => Start(target, category)));
            }
            catch
            {
            }
            return;
        }

        Stop();
        try
        {
            _mmf = MemoryMappedFile.CreateOrOpen(MapName, Capacity, MemoryMappedFileAccess.ReadWrite);
            _view = _mmf.CreateViewAccessor(0L, Capacity, MemoryMappedFileAccess.ReadWrite);
            // A reader that opens the section before the first frame sees the magic, visible 0 and
            // sequence 0.
            _view.Write(OffMagic, Magic);
            _view.Write(OffVisible, 0);
            _view.Write(OffSeq, 0u);

            SpeedrunTimerEngine engine = App.Services.GetService<SpeedrunTimerEngine>();
            SpeedrunOverlayStore store = App.Services.GetService<SpeedrunOverlayStore>();
            _vm = new SpeedrunOverlayViewModel(engine, store);
            // The load is not awaited, so early frames render whatever the view model holds at
            // that point.
            _vm.LoadForTargetAsync(target, category);

            _panel = new SpeedrunOverlayPanel { Width = 300d, DataContext = _vm };
            _panel.DisableShadowForCapture();

            // At this interval the timer ticks roughly 60 times per second; RenderFrame skips any
            // tick where the panel has no size yet.
            _timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(16) };
            _timer.Tick += (s, e) => RenderFrame();
            _timer.Start();
            _running = true;
        }
        catch (Exception ex)
        {
            // Stop then releases whatever was created before the failure.
            Diag("Start failed: " + ex.Message);
            Stop();
        }
    }

    /// <summary>
    /// Every disposal is null-checked, so Stop can be called when nothing is running.
    /// </summary>
    public void Stop()
    {
        Dispatcher dispatcher = Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            try
            {
                dispatcher.Invoke(new Action(Stop));
            }
            catch
            {
            }
            return;
        }

        _running = false;
        try
        {
            _timer?.Stop();
        }
        catch
        {
        }
        _timer = null;

        try
        {
            if (_view != null)
            {
                // Example: with _seq at 6, readers see 7 while visible is set to 0, then 8.
                _seq |= 1u;
                _view.Write(OffSeq, _seq);
                _view.Write(OffVisible, 0);
                _seq++;
                _view.Write(OffSeq, _seq);
            }
        }
        catch
        {
        }

        try
        {
            _vm?.Dispose();
        }
        catch
        {
        }
        _vm = null;
        _panel = null;
        _rtb = null;
        _rtbW = _rtbH = 0;

        try
        {
            _view?.Dispose();
        }
        catch
        {
        }
        _view = null;

        try
        {
            _mmf?.Dispose();
        }
        catch
        {
        }
        _mmf = null;
    }

    private void RenderFrame()
    {
        if (!_running || _panel == null || _view == null)
        {
            return;
        }

        try
        {
            // The panel's width is fixed at 300 and its height is unbounded. Example: a desired
            // size of 300 x 201.3 gives a layout of 300 x 202, a frame of 450 x 303, a stride of
            // 1800 and 545,400 bytes.
            _panel.Measure(new Size(_panel.Width, double.PositiveInfinity));
            Size desired = _panel.DesiredSize;
            int layoutW = (int)Math.Ceiling(desired.Width);
            int layoutH = (int)Math.Ceiling(desired.Height);
            if (layoutW <= 0 || layoutH <= 0)
            {
                return;
            }

            _panel.Arrange(new Rect(0d, 0d, layoutW, layoutH));
            _panel.UpdateLayout();

            // The 1.5 factor matches the bitmap's 144 dpi (144 / 96). Clamping to MaxDim keeps the
            // frame within Capacity.
            int w = (int)Math.Ceiling(layoutW * 1.5);
            int h = (int)Math.Ceiling(layoutH * 1.5);
            if (w > MaxDim) w = MaxDim;
            if (h > MaxDim) h = MaxDim;
            int stride = w * 4;
            int byteCount = stride * h;
            // The buffer only grows, so byteCount, not the buffer's length, limits what is copied
            // and published.
            if (_pixelBuf == null || _pixelBuf.Length < byteCount)
            {
                _pixelBuf = new byte[byteCount];
            }

            SpeedrunOverlayPanel panel = _panel;
            byte[] pixelBuf = _pixelBuf;
            ImageDecodeGate.Run(new Action(() =>
            {
                RenderTargetBitmap rtb;
                // The bitmap is rebuilt only when the size changes; otherwise Clear erases the
                // previous frame before rendering.
                if (_rtb == null || _rtbW != w || _rtbH != h)
                {
                    rtb = new RenderTargetBitmap(w, h, 144d, 144d, PixelFormats.Pbgra32);
                    _rtb = rtb;
                    _rtbW = w;
                    _rtbH = h;
                }
                else
                {
                    rtb = _rtb;
                    rtb.Clear();
                }
                rtb.Render(panel);
                rtb.CopyPixels(new Int32Rect(0, 0, w, h), pixelBuf, stride, 0);
            }));

            // The odd value marks the frame as in progress. The header fields and pixels are
            // written next, and the increment to the next even value marks the frame complete.
            _seq |= 1u;
            _view.Write(OffSeq, _seq);
            _view.Write(OffMagic, Magic);
            _view.Write(OffWidth, w);
            _view.Write(OffHeight, h);
            _view.Write(OffStride, stride);
            _view.Write(OffVisible, 1);
            _view.WriteArray(PixelsOffset, _pixelBuf, 0, byteCount);
            _seq++;
            _view.Write(OffSeq, _seq);
        }
        catch (Exception ex)
        {
            Diag("RenderFrame: " + ex.Message);
        }
    }
}
