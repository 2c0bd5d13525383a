using System.Runtime.InteropServices;

namespace EvmeRen.Helpers.Win32
{
    /// <summary>
    /// One live DWM thumbnail: the desktop compositor draws a source window (the game) into a
    /// rectangle of a host window, with no copy through this process. Registering the same pair
    /// again keeps the thumbnail; a new pair replaces it.
    /// </summary>
    public sealed class DwmThumbnail : IDisposable
    {
        private const int DWM_TNP_RECTDESTINATION = 0x00000001;
        private const int DWM_TNP_OPACITY = 0x00000004;
        private const int DWM_TNP_VISIBLE = 0x00000008;
        private const int DWM_TNP_SOURCECLIENTAREAONLY = 0x00000010;

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        [StructLayout(LayoutKind.Sequential)]
        private struct DWM_THUMBNAIL_PROPERTIES
        {
            public int dwFlags;
            public RECT rcDestination;
            public RECT rcSource;
            public byte opacity;
            [MarshalAs(UnmanagedType.Bool)] public bool fVisible;
            [MarshalAs(UnmanagedType.Bool)] public bool fSourceClientAreaOnly;
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmRegisterThumbnail(IntPtr dest, IntPtr src, out IntPtr thumb);

        [DllImport("dwmapi.dll")]
        private static extern int DwmUnregisterThumbnail(IntPtr thumb);

        [DllImport("dwmapi.dll")]
        private static extern int DwmUpdateThumbnailProperties(IntPtr thumb, ref DWM_THUMBNAIL_PROPERTIES props);

        private IntPtr _thumb;
        private IntPtr _dest;
        private IntPtr _src;

        public bool IsRegistered => _thumb != IntPtr.Zero;

        /// <summary>Draws <paramref name="source"/> into <paramref name="host"/>; false when DWM refuses.</summary>
        public bool Register(IntPtr host, IntPtr source)
        {
            if (host == IntPtr.Zero || source == IntPtr.Zero) { Unregister(); return false; }
            if (_thumb != IntPtr.Zero && host == _dest && source == _src) return true;
            Unregister();
            try
            {
                if (DwmRegisterThumbnail(host, source, out var thumb) != 0 || thumb == IntPtr.Zero) return false;
                _thumb = thumb; _dest = host; _src = source;
                return true;
            }
            catch { return false; }
        }

        /// <summary>Places the thumbnail at a host-client rectangle (device pixels).</summary>
        public void SetDestination(int x, int y, int width, int height, bool visible)
        {
            if (_thumb == IntPtr.Zero) return;
            var props = new DWM_THUMBNAIL_PROPERTIES
            {
                dwFlags = DWM_TNP_RECTDESTINATION | DWM_TNP_VISIBLE | DWM_TNP_OPACITY | DWM_TNP_SOURCECLIENTAREAONLY,
                rcDestination = new RECT { Left = x, Top = y, Right = x + Math.Max(0, width), Bottom = y + Math.Max(0, height) },
                opacity = 255,
                fVisible = visible,
                fSourceClientAreaOnly = true
            };
            try { DwmUpdateThumbnailProperties(_thumb, ref props); } catch { }
        }

        public void Unregister()
        {
            var t = _thumb;
            _thumb = IntPtr.Zero; _dest = IntPtr.Zero; _src = IntPtr.Zero;
            if (t != IntPtr.Zero) { try { DwmUnregisterThumbnail(t); } catch { } }
        }

        public void Dispose() => Unregister();
    }
}
