using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// System-wide hotkeys of the main window (RegisterHotKey on its handle): quick sticky note,
    /// mute, the in-game overlay, the GS Launcher, the basic overlay, the crosshair and recording.
    /// The chords of the last five come from their preference stores and are registered again
    /// whenever a store changes; the result of re-registering the overlay chords is reported
    /// through <see cref="OverlayRebindResult"/> and <see cref="BasicOverlayRebindResult"/>, so the
    /// settings page can roll back a chord another program holds.
    /// </summary>
    public sealed class GlobalHotkeyService : IDisposable
    {
        private const int WM_HOTKEY = 0x0312;
        private const int MOD_ALT = 0x0001;
        private const int MOD_CONTROL = 0x0002;
        private const int MOD_NOREPEAT = 0x4000;

        private const int IdQuickNote = 0x5301;
        private const int IdMute = 0x5302;
        private const int IdOverlay = 0x5303;
        private const int IdLauncher = 0x5304;
        private const int IdBasicOverlay = 0x5305;
        private const int IdCrosshair = 0x5306;
        private const int IdRecord = 0x5307;

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        public static event Action<bool>? OverlayRebindResult;
        public static event Action<bool>? BasicOverlayRebindResult;

        public event EventHandler? QuickNoteRequested;
        public event EventHandler? MuteToggleRequested;
        public event EventHandler? OverlayToggleRequested;
        public event EventHandler? LauncherToggleRequested;
        public event EventHandler? BasicOverlayToggleRequested;
        public event EventHandler? CrosshairToggleRequested;
        public event EventHandler? RecordToggleRequested;

        private readonly HashSet<int> _registered = new();
        private HwndSource? _source;
        private IntPtr _hwnd;
        private bool _disposed;

        /// <summary>Registers every chord on the window's handle (after it exists) and starts listening.</summary>
        public void Register(Window window)
        {
            if (window == null || _disposed) return;
            void Start()
            {
                _hwnd = new WindowInteropHelper(window).Handle;
                if (_hwnd == IntPtr.Zero) return;
                _source = HwndSource.FromHwnd(_hwnd);
                _source?.AddHook(WndProc);
                Bind(IdQuickNote, MOD_CONTROL | MOD_ALT, 'N');
                Bind(IdMute, MOD_CONTROL | MOD_ALT, 'M');
                Bind(IdOverlay, OverlayPreferences.ShortcutModifiers, OverlayPreferences.ShortcutVk);
                Bind(IdLauncher, GSLauncherPreferences.ShortcutModifiers, GSLauncherPreferences.ShortcutVk);
                Bind(IdBasicOverlay, BasicOverlayPreferences.ShortcutModifiers, BasicOverlayPreferences.ShortcutVk);
                Bind(IdCrosshair, CrosshairPreferences.ShortcutModifiers, CrosshairPreferences.ShortcutVk);
                Bind(IdRecord, RecordHotkeyPreferences.ShortcutModifiers, RecordHotkeyPreferences.ShortcutVk);
                OverlayPreferences.Changed += OnOverlayPreferencesChanged;
                GSLauncherPreferences.Changed += OnLauncherPreferencesChanged;
                BasicOverlayPreferences.Changed += OnBasicOverlayPreferencesChanged;
                CrosshairPreferences.Changed += OnCrosshairPreferencesChanged;
                RecordHotkeyPreferences.Changed += OnRecordPreferencesChanged;
            }
            if (new WindowInteropHelper(window).Handle != IntPtr.Zero) Start();
            else window.SourceInitialized += (_, _) => Start();
        }

        private bool Bind(int id, int modifiers, int vk)
        {
            if (_hwnd == IntPtr.Zero || _disposed) return false;
            try
            {
                if (_registered.Remove(id)) UnregisterHotKey(_hwnd, id);
                if (vk == 0) return false;
                bool ok = RegisterHotKey(_hwnd, id, (uint)(modifiers | MOD_NOREPEAT), (uint)vk);
                if (ok) _registered.Add(id);
                return ok;
            }
            catch { return false; }
        }

        private void OnOverlayPreferencesChanged()
        {
            bool ok = Bind(IdOverlay, OverlayPreferences.ShortcutModifiers, OverlayPreferences.ShortcutVk);
            try { OverlayRebindResult?.Invoke(ok); } catch { }
        }

        private void OnBasicOverlayPreferencesChanged()
        {
            bool ok = Bind(IdBasicOverlay, BasicOverlayPreferences.ShortcutModifiers, BasicOverlayPreferences.ShortcutVk);
            try { BasicOverlayRebindResult?.Invoke(ok); } catch { }
        }

        private void OnLauncherPreferencesChanged()
            => Bind(IdLauncher, GSLauncherPreferences.ShortcutModifiers, GSLauncherPreferences.ShortcutVk);

        private void OnCrosshairPreferencesChanged()
            => Bind(IdCrosshair, CrosshairPreferences.ShortcutModifiers, CrosshairPreferences.ShortcutVk);

        private void OnRecordPreferencesChanged()
            => Bind(IdRecord, RecordHotkeyPreferences.ShortcutModifiers, RecordHotkeyPreferences.ShortcutVk);

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg != WM_HOTKEY) return IntPtr.Zero;
            EventHandler? target = wParam.ToInt32() switch
            {
                IdQuickNote => QuickNoteRequested,
                IdMute => MuteToggleRequested,
                IdOverlay => OverlayToggleRequested,
                IdLauncher => LauncherToggleRequested,
                IdBasicOverlay => BasicOverlayToggleRequested,
                IdCrosshair => CrosshairToggleRequested,
                IdRecord => RecordToggleRequested,
                _ => null
            };
            if (target == null) return IntPtr.Zero;
            handled = true;
            try { target(this, EventArgs.Empty); } catch { }
            return IntPtr.Zero;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            OverlayPreferences.Changed -= OnOverlayPreferencesChanged;
            GSLauncherPreferences.Changed -= OnLauncherPreferencesChanged;
            BasicOverlayPreferences.Changed -= OnBasicOverlayPreferencesChanged;
            CrosshairPreferences.Changed -= OnCrosshairPreferencesChanged;
            RecordHotkeyPreferences.Changed -= OnRecordPreferencesChanged;
            try { _source?.RemoveHook(WndProc); } catch { }
            foreach (var id in _registered)
            {
                try { UnregisterHotKey(_hwnd, id); } catch { }
            }
            _registered.Clear();
        }
    }
}
