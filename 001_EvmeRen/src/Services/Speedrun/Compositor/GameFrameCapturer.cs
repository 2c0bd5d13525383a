using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;

namespace EvmeRen.Services.Speedrun.Compositor
{
    /// <summary>
    /// Captures one window with Windows.Graphics.Capture on its own Direct3D 11 device and keeps the
    /// newest frame. <see cref="StartDeviceOnly"/> brings the device up with no window yet;
    /// <see cref="CaptureWindow"/> binds (or re-binds) a window. A frame is read back to memory as
    /// BGRA on request; <see cref="CurrentGameFps"/> is the rate at which the window presents.
    /// </summary>
    public sealed class GameFrameCapturer : IDisposable
    {
        private static readonly Guid GraphicsCaptureItemIid = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");

        [ComImport, Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IGraphicsCaptureItemInterop
        {
            IntPtr CreateForWindow([In] IntPtr window, [In] ref Guid iid);
            IntPtr CreateForMonitor([In] IntPtr monitor, [In] ref Guid iid);
        }

        [ComImport, Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IDirect3DDxgiInterfaceAccess
        {
            IntPtr GetInterface([In] ref Guid iid);
        }

        [DllImport("d3d11.dll", EntryPoint = "CreateDirect3D11DeviceFromDXGIDevice")]
        private static extern int CreateDirect3D11DeviceFromDXGIDevice(IntPtr dxgiDevice, out IntPtr graphicsDevice);

        private readonly object _sync = new();
        private ID3D11Device? _device;
        private ID3D11DeviceContext? _context;
        private IDirect3DDevice? _winrtDevice;
        private GraphicsCaptureItem? _item;
        private Direct3D11CaptureFramePool? _pool;
        private GraphicsCaptureSession? _session;
        private ID3D11Texture2D? _latest;     // copy of the newest frame (GPU)
        private ID3D11Texture2D? _staging;    // CPU-readable copy for readback
        private int _w, _h;
        private long _frames;
        private long _windowStartTicks;
        private bool _disposed;

        public bool HasDevice => _device is not null;
        public bool IsRunning { get { lock (_sync) return _session is not null; } }
        public ID3D11Device? Device => _device;
        public ID3D11DeviceContext? Context => _context;

        /// <summary>Frames per second the captured window presented over the last half second.</summary>
        public int CurrentGameFps { get; private set; }

        public int FrameWidth { get { lock (_sync) return _latest is null ? 0 : _w; } }
        public int FrameHeight { get { lock (_sync) return _latest is null ? 0 : _h; } }

        /// <summary>Creates the Direct3D device (BGRA capable) and its WinRT wrapper; true when ready.</summary>
        public bool StartDeviceOnly()
        {
            lock (_sync)
            {
                if (_disposed) return false;
                if (_device is not null) return true;
                try
                {
                    var r = D3D11.D3D11CreateDevice((IDXGIAdapter?)null, DriverType.Hardware, DeviceCreationFlags.BgraSupport,
                        new[] { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0 }, out ID3D11Device device, out ID3D11DeviceContext context);
                    if (r.Failure || device is null || context is null) return false;
                    // Frames arrive on a pool thread while readback runs elsewhere.
                    using (var mt = device.QueryInterface<ID3D11Multithread>()) mt.SetMultithreadProtected(true);
                    using var dxgi = device.QueryInterface<IDXGIDevice>();
                    if (CreateDirect3D11DeviceFromDXGIDevice(dxgi.NativePointer, out IntPtr inspectable) != 0 || inspectable == IntPtr.Zero)
                    {
                        context.Dispose(); device.Dispose();
                        return false;
                    }
                    _winrtDevice = MarshalInterface<IDirect3DDevice>.FromAbi(inspectable);
                    Marshal.Release(inspectable);
                    _device = device;
                    _context = context;
                    return true;
                }
                catch { return false; }
            }
        }

        /// <summary>Starts capturing <paramref name="hwnd"/>, replacing any window captured before.</summary>
        public bool CaptureWindow(IntPtr hwnd) => Capture(hwnd, monitor: false);

        /// <summary>Starts capturing a whole monitor (its HMONITOR), replacing any earlier capture.</summary>
        public bool CaptureMonitor(IntPtr hmonitor) => Capture(hmonitor, monitor: true);

        private bool Capture(IntPtr handle, bool monitor)
        {
            if (handle == IntPtr.Zero || (!HasDevice && !StartDeviceOnly())) return false;
            lock (_sync)
            {
                StopCaptureLocked();
                try
                {
                    if (!GraphicsCaptureSession.IsSupported()) return false;
                    var interop = ActivationFactory.Get("Windows.Graphics.Capture.GraphicsCaptureItem")
                        .AsInterface<IGraphicsCaptureItemInterop>();
                    Guid iid = GraphicsCaptureItemIid;
                    IntPtr itemPtr = monitor ? interop.CreateForMonitor(handle, ref iid) : interop.CreateForWindow(handle, ref iid);
                    if (itemPtr == IntPtr.Zero) return false;
                    _item = GraphicsCaptureItem.FromAbi(itemPtr);
                    Marshal.Release(itemPtr);
                    _pool = Direct3D11CaptureFramePool.CreateFreeThreaded(_winrtDevice!,
                        DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, _item.Size);
                    _pool.FrameArrived += OnFrameArrived;
                    _session = _pool.CreateCaptureSession(_item);
                    try { _session.IsCursorCaptureEnabled = false; } catch { }
                    try { _session.IsBorderRequired = false; } catch { }
                    _frames = 0;
                    _windowStartTicks = Environment.TickCount64;
                    _session.StartCapture();
                    return true;
                }
                catch
                {
                    StopCaptureLocked();
                    return false;
                }
            }
        }

        private void OnFrameArrived(Direct3D11CaptureFramePool sender, object args)
        {
            try
            {
                using var frame = sender.TryGetNextFrame();
                if (frame is null) return;
                lock (_sync)
                {
                    if (!ReferenceEquals(sender, _pool) || _device is null || _context is null) return;
                    var access = frame.Surface.As<IDirect3DDxgiInterfaceAccess>();
                    Guid texIid = typeof(ID3D11Texture2D).GUID;
                    IntPtr texPtr = access.GetInterface(ref texIid);
                    if (texPtr == IntPtr.Zero) return;
                    using var tex = new ID3D11Texture2D(texPtr);
                    var d = tex.Description;
                    EnsureTextures((int)d.Width, (int)d.Height, d.Format);
                    _context.CopyResource(_latest!, tex);
                    // The pool follows the window's size, so a resized window keeps being captured whole.
                    var size = frame.ContentSize;
                    if (size.Width != _item!.Size.Width || size.Height != _item.Size.Height)
                        sender.Recreate(_winrtDevice!, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, size);
                    CountFrame();
                }
            }
            catch { }
        }

        private void CountFrame()
        {
            _frames++;
            long now = Environment.TickCount64;
            long span = now - _windowStartTicks;
            if (span >= 500)
            {
                CurrentGameFps = (int)(_frames * 1000 / span);
                _frames = 0;
                _windowStartTicks = now;
            }
        }

        private void EnsureTextures(int w, int h, Format format)
        {
            if (_latest is not null && _w == w && _h == h) return;
            _latest?.Dispose();
            _staging?.Dispose();
            var desc = new Texture2DDescription
            {
                Width = (uint)w, Height = (uint)h, MipLevels = 1, ArraySize = 1, Format = format,
                SampleDescription = new SampleDescription(1, 0), Usage = ResourceUsage.Default,
                BindFlags = BindFlags.ShaderResource, CPUAccessFlags = CpuAccessFlags.None
            };
            _latest = _device!.CreateTexture2D(desc);
            desc.Usage = ResourceUsage.Staging;
            desc.BindFlags = BindFlags.None;
            desc.CPUAccessFlags = CpuAccessFlags.Read;
            _staging = _device.CreateTexture2D(desc);
            _w = w; _h = h;
        }

        /// <summary>
        /// Copies the newest frame into <paramref name="buffer"/> as tightly packed BGRA (the buffer
        /// is replaced when its size does not fit). False before the first frame.
        /// </summary>
        public bool TryReadLatest(ref byte[]? buffer, out int width, out int height)
        {
            width = height = 0;
            lock (_sync)
            {
                if (_latest is null || _staging is null || _context is null) return false;
                _context.CopyResource(_staging, _latest);
                var map = _context.Map(_staging, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
                try
                {
                    int rowBytes = _w * 4;
                    if (buffer is null || buffer.Length != rowBytes * _h) buffer = new byte[rowBytes * _h];
                    for (int y = 0; y < _h; y++)
                        Marshal.Copy(map.DataPointer + (nint)(y * (long)map.RowPitch), buffer, y * rowBytes, rowBytes);
                }
                finally { _context.Unmap(_staging, 0); }
                width = _w; height = _h;
                return true;
            }
        }

        /// <summary>Stops capturing the window but keeps the device for the next window.</summary>
        public void Stop()
        {
            lock (_sync) StopCaptureLocked();
        }

        private void StopCaptureLocked()
        {
            try { if (_pool is not null) _pool.FrameArrived -= OnFrameArrived; } catch { }
            try { _session?.Dispose(); } catch { }
            try { _pool?.Dispose(); } catch { }
            _session = null; _pool = null; _item = null;
            CurrentGameFps = 0;
        }

        public void Dispose()
        {
            lock (_sync)
            {
                if (_disposed) return;
                _disposed = true;
                StopCaptureLocked();
                try { _latest?.Dispose(); } catch { }
                try { _staging?.Dispose(); } catch { }
                try { (_winrtDevice as IDisposable)?.Dispose(); } catch { }
                try { _context?.Dispose(); } catch { }
                try { _device?.Dispose(); } catch { }
                _latest = null; _staging = null; _winrtDevice = null; _context = null; _device = null;
            }
        }
    }
}
