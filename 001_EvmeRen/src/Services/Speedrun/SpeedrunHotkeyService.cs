/*
 * Lets the speedrun hotkeys work while another application has focus. It registers them with
 * Windows against one WPF window's handle and turns WM_HOTKEY messages into events. Register
 * attaches a message hook once the window has a handle, waiting for SourceInitialized if it has
 * none yet. Enable then registers the user bindings from SpeedrunHotkeyPreferences plus NumPad0,
 * F11 and Alt+Enter, and those three all raise StageViewToggleRequested. Preference changes re-run
 * registration while enabled, and CanRegister tests whether a combination is free. _hwnd, _enabled
 * and _hooked are shared by all these paths, and Dispose drops the registrations, the hook and the
 * preference subscription.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using EvmeRen.Helpers;
using EvmeRen.Models.Speedrun;

namespace EvmeRen.Services.Speedrun;

/// <summary>
/// Registers the speedrun timer's global hotkeys on a window and raises events when they are pressed.
/// </summary>
public sealed class SpeedrunHotkeyService : IDisposable
{
    /// <summary>
    /// Ids must be distinct because WM_HOTKEY reports the id in wParam and WndProc dispatches on
    /// that value alone.
    /// </summary>
    private const int HOTKEY_ID_SPLIT = 9005;
    private const int HOTKEY_ID_PAUSE = 9006;
    private const int HOTKEY_ID_RESET = 9007;
    private const int HOTKEY_ID_UNDO = 9008;
    private const int HOTKEY_ID_SKIP = 9009;
    private const int HOTKEY_ID_STAGEVIEW = 9011;
    private const uint VK_NUMPAD0 = 0x60;
    private const int HOTKEY_ID_FULLSCREEN_F11 = 9012;
    private const int HOTKEY_ID_FULLSCREEN_ALTENTER = 9013;
    /// <summary>
    /// The probe id is used only by CanRegister and is not in AllIds, since a successful probe is
    /// released at once.
    /// </summary>
    private const int HOTKEY_ID_PROBE = 9016;
    private const uint VK_F11 = 0x7A;
    private const uint VK_RETURN = 0x0D;
    private const uint MOD_ALT = 0x0001;
    /// <summary>
    /// This flag is ORed into every registration so that holding a key down fires the hotkey once
    /// instead of repeating.
    /// </summary>
    private const uint MOD_NOREPEAT = 0x4000;
    private const int WM_HOTKEY = 0x0312;

    /// <summary>
    /// These are the ids released by Disable and UnregisterAll.
    /// </summary>
    private static readonly int[] AllIds =
    {
        HOTKEY_ID_SPLIT, HOTKEY_ID_PAUSE, HOTKEY_ID_RESET, HOTKEY_ID_UNDO, HOTKEY_ID_SKIP,
        HOTKEY_ID_STAGEVIEW, HOTKEY_ID_FULLSCREEN_F11, HOTKEY_ID_FULLSCREEN_ALTENTER
    };

    private Window _window;
    /// <summary>
    /// Stays zero until a handle is attached. While it is zero, RegisterAll and Disable do nothing
    /// and CanRegister returns false.
    /// </summary>
    private nint _hwnd;
    private HwndSource _source;
    /// <summary>
    /// Guards AddHook so that WndProc is attached to the source at most once.
    /// </summary>
    private bool _hooked;
    /// <summary>
    /// Set by Enable even before a handle exists, so OnSourceInitialized and OnPrefsChanged can
    /// register the hotkeys later.
    /// </summary>
    private bool _enabled;

    [DllImport("user32.dll", EntryPoint = "RegisterHotKey")]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", EntryPoint = "UnregisterHotKey")]
    private static extern bool UnregisterHotKey(nint hWnd, int id);

    public event EventHandler SplitRequested;
    public event EventHandler PauseResumeRequested;
    public event EventHandler ResetRequested;
    public event EventHandler UndoSplitRequested;
    public event EventHandler SkipSplitRequested;
    public event EventHandler StageViewToggleRequested;
    /// <summary>
    /// Raised with the action whose user binding RegisterHotKey rejected, for example when another
    /// program already holds that combination; a failure on the three fixed keys raises nothing.
    /// </summary>
    public event Action<SpeedrunHotkeyAction> RegistrationFailed;

    public bool IsEnabled => _enabled;

    public bool IsReady => _hwnd != IntPtr.Zero;

    public SpeedrunHotkeyService()
    {
        // This is a static event, so the instance stays referenced until Dispose unsubscribes it.
        SpeedrunHotkeyPreferences.Changed += OnPrefsChanged;
    }

    /// <summary>
    /// Only attaches the hook; the hotkeys themselves are registered by Enable. If the window has
    /// no handle, EnsureHandle tries to create one, and if that also fails the work is deferred to
    /// SourceInitialized. Exceptions are swallowed, so a failed call just leaves IsReady false.
    /// </summary>
    public void Register(Window window)
    {
        try
        {
            _window = window;
            var helper = new WindowInteropHelper(window);
            nint handle = helper.Handle;
            if (handle == IntPtr.Zero)
            {
                try
                {
                    handle = helper.EnsureHandle();
                }
                catch
                {
                    handle = IntPtr.Zero;
                }
            }

            if (handle == IntPtr.Zero)
            {
                // Removing before adding keeps repeated Register calls from stacking handlers.
                window.SourceInitialized -= OnSourceInitialized;
                window.SourceInitialized += OnSourceInitialized;
                return;
            }

            AttachHook(handle);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Unsubscribes itself so it runs only once, then hooks the new handle and registers the
    /// bindings if Enable was called in the meantime.
    /// </summary>
    private void OnSourceInitialized(object sender, EventArgs e)
    {
        try
        {
            if (_window == null)
            {
                return;
            }

            _window.SourceInitialized -= OnSourceInitialized;
            nint handle = new WindowInteropHelper(_window).Handle;
            if (handle != IntPtr.Zero)
            {
                AttachHook(handle);
                if (_enabled)
                {
                    RegisterAll();
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns early when already hooked to the same handle. Moving to a different handle first
    /// calls UnregisterAll, which also clears _enabled, so Enable must be called again afterwards.
    /// If the handle has no HwndSource, _hwnd is still set but no hook is added.
    /// </summary>
    private void AttachHook(nint handle)
    {
        if (_hwnd == handle && _hooked)
        {
            return;
        }

        if (_hwnd != IntPtr.Zero && _hwnd != handle)
        {
            UnregisterAll();
        }

        _hwnd = handle;
        _source = HwndSource.FromHwnd(_hwnd);
        if (_source == null)
        {
            return;
        }

        if (!_hooked)
        {
            _source.AddHook(WndProc);
            _hooked = true;
        }
    }

    public void Enable()
    {
        _enabled = true;
        RegisterAll();
    }

    /// <summary>
    /// Releases every id in AllIds but keeps the message hook attached, so a later Enable needs no
    /// new Register call.
    /// </summary>
    public void Disable()
    {
        _enabled = false;
        if (_hwnd == IntPtr.Zero)
        {
            return;
        }

        foreach (int id in AllIds)
        {
            try
            {
                UnregisterHotKey(_hwnd, id);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// For each user binding, the id is unregistered first so that a changed key combination
    /// replaces the one that id held before.
    /// </summary>
    private void RegisterAll()
    {
        if (_hwnd == IntPtr.Zero)
        {
            return;
        }

        foreach (SpeedrunHotkeyBinding binding in SpeedrunHotkeyPreferences.GetAll())
        {
            int id = IdFor(binding.Action);
            try
            {
                UnregisterHotKey(_hwnd, id);
            }
            catch
            {
            }

            bool ok;
            try
            {
                // The binding's modifiers and key are cast directly to the Win32 modifier flags
                // and virtual-key code, so their numeric values must match those.
                ok = RegisterHotKey(_hwnd, id, (uint)binding.Modifiers | MOD_NOREPEAT, (uint)binding.Vk);
            }
            catch
            {
                ok = false;
            }

            if (!ok)
            {
                RegistrationFailed?.Invoke(binding.Action);
            }
        }

        // The fixed keys are re-registered on every call and their results are ignored, so a clash
        // on them goes unreported.
        try
        {
            UnregisterHotKey(_hwnd, HOTKEY_ID_STAGEVIEW);
        }
        catch
        {
        }
        try
        {
            RegisterHotKey(_hwnd, HOTKEY_ID_STAGEVIEW, MOD_NOREPEAT, VK_NUMPAD0);
        }
        catch
        {
        }

        try
        {
            UnregisterHotKey(_hwnd, HOTKEY_ID_FULLSCREEN_F11);
        }
        catch
        {
        }
        try
        {
            RegisterHotKey(_hwnd, HOTKEY_ID_FULLSCREEN_F11, MOD_NOREPEAT, VK_F11);
        }
        catch
        {
        }

        try
        {
            UnregisterHotKey(_hwnd, HOTKEY_ID_FULLSCREEN_ALTENTER);
        }
        catch
        {
        }
        try
        {
            RegisterHotKey(_hwnd, HOTKEY_ID_FULLSCREEN_ALTENTER, MOD_ALT | MOD_NOREPEAT, VK_RETURN);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Registers the combination under the probe id and releases it again if that succeeded; the
    /// return value is that success. A zero key or a missing handle returns false without calling
    /// Windows, and a combination already registered by this window under another id also reports
    /// false.
    /// </summary>
    public bool CanRegister(int modifiers, int vk)
    {
        if (_hwnd == IntPtr.Zero || vk == 0)
        {
            return false;
        }

        bool ok;
        try
        {
            ok = RegisterHotKey(_hwnd, HOTKEY_ID_PROBE, (uint)modifiers | MOD_NOREPEAT, (uint)vk);
        }
        catch
        {
            ok = false;
        }

        if (ok)
        {
            try
            {
                UnregisterHotKey(_hwnd, HOTKEY_ID_PROBE);
            }
            catch
            {
            }
        }

        return ok;
    }

    private static int IdFor(SpeedrunHotkeyAction action)
    {
        // Any action not listed here falls back to the split id.
        return action switch
        {
            SpeedrunHotkeyAction.Split => HOTKEY_ID_SPLIT,
            SpeedrunHotkeyAction.PauseResume => HOTKEY_ID_PAUSE,
            SpeedrunHotkeyAction.Reset => HOTKEY_ID_RESET,
            SpeedrunHotkeyAction.UndoSplit => HOTKEY_ID_UNDO,
            SpeedrunHotkeyAction.SkipSplit => HOTKEY_ID_SKIP,
            _ => HOTKEY_ID_SPLIT,
        };
    }

    /// <summary>
    /// Runs for every message to the window. Only WM_HOTKEY is examined, and for ids not listed
    /// here handled stays false, so the message continues to other handlers.
    /// </summary>
    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg != WM_HOTKEY)
        {
            return IntPtr.Zero;
        }

        switch (wParam.ToInt32())
        {
            case HOTKEY_ID_SPLIT:
                SplitRequested?.Invoke(this, EventArgs.Empty);
                handled = true;
                break;
            case HOTKEY_ID_PAUSE:
                PauseResumeRequested?.Invoke(this, EventArgs.Empty);
                handled = true;
                break;
            case HOTKEY_ID_RESET:
                ResetRequested?.Invoke(this, EventArgs.Empty);
                handled = true;
                break;
            case HOTKEY_ID_UNDO:
                UndoSplitRequested?.Invoke(this, EventArgs.Empty);
                handled = true;
                break;
            case HOTKEY_ID_SKIP:
                SkipSplitRequested?.Invoke(this, EventArgs.Empty);
                handled = true;
                break;
            case HOTKEY_ID_STAGEVIEW:
            case HOTKEY_ID_FULLSCREEN_F11:
            case HOTKEY_ID_FULLSCREEN_ALTENTER:
                StageViewToggleRequested?.Invoke(this, EventArgs.Empty);
                handled = true;
                break;
        }

        return IntPtr.Zero;
    }

    /// <summary>
    /// The preference event may arrive on another thread. In that case registration is queued on
    /// the window's dispatcher with BeginInvoke, and _enabled is checked only when it runs; with no
    /// window, it runs inline.
    /// </summary>
    private void OnPrefsChanged()
    {
        Window window = _window;
        Action reregister = () =>
        {
            if (_enabled)
            {
                RegisterAll();
            }
        };

        if (window != null && !window.Dispatcher.CheckAccess())
        {
            try
            {
                window.Dispatcher.BeginInvoke(reregister);
            }
            catch
            {
            }
        }
        else
        {
            reregister();
        }
    }

    /// <summary>
    /// Called by AttachHook on a handle change and by Dispose. It clears _hooked and _enabled but
    /// leaves _hwnd and _source as they are.
    /// </summary>
    private void UnregisterAll()
    {
        if (_hwnd != IntPtr.Zero)
        {
            foreach (int id in AllIds)
            {
                try
                {
                    UnregisterHotKey(_hwnd, id);
                }
                catch
                {
                }
            }
        }

        try
        {
            if (_hooked && _source != null)
            {
                _source.RemoveHook(WndProc);
            }
        }
        catch
        {
        }

        _hooked = false;
        _enabled = false;
    }

    public void Dispose()
    {
        try
        {
            // Unsubscribing first means a preference change arriving during teardown no longer
            // reaches RegisterAll.
            SpeedrunHotkeyPreferences.Changed -= OnPrefsChanged;
        }
        catch
        {
        }

        UnregisterAll();
        _source = null;

        if (_window != null)
        {
            try
            {
                _window.SourceInitialized -= OnSourceInitialized;
            }
            catch
            {
            }
            _window = null;
        }
    }
}
