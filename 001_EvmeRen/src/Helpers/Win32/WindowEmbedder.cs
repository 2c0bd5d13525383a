using System;
using System.Runtime.InteropServices;

namespace EvmeRen.Helpers.Win32
{
    /// <summary>
    /// Re-parents an external process's window (one we don't own) into one of our windows, or hosts it
    /// as a top-level popup owned by one of our windows, and puts it back afterwards.
    /// </summary>
    public static class WindowEmbedder
    {
        private const int GWL_STYLE = -16;
        /// <summary>
        /// WS_POPUP is the sign bit, so unchecked is needed for the cast into int.
        /// </summary>
        private const int WS_CHILD = 0x40000000, WS_POPUP = unchecked((int)0x80000000), WS_VISIBLE = 0x10000000;
        private const int WS_CAPTION = 0x00C00000, WS_THICKFRAME = 0x00040000,
                          WS_MINIMIZEBOX = 0x00020000, WS_MAXIMIZEBOX = 0x00010000, WS_SYSMENU = 0x00080000;
        /// <summary>
        /// For a top-level window this index holds the owner, not the parent; SetParent is what
        /// changes a true parent.
        /// </summary>
        private const int GWLP_HWNDPARENT = -8; // get/set a window's OWNER (SetWindowLongPtr index)
        private const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOZORDER = 0x0004,
                           SWP_NOACTIVATE = 0x0010, SWP_FRAMECHANGED = 0x0020;
        private static readonly IntPtr HWND_TOP = IntPtr.Zero;

        [StructLayout(LayoutKind.Sequential)] internal struct RECT { public int Left, Top, Right, Bottom; }

        [DllImport("user32.dll", SetLastError = true)] private static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);
        [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
        [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
        [DllImport("user32.dll")] private static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);
        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);
        [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern IntPtr GetParent(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll", SetLastError = true, EntryPoint = "GetWindowLongPtrW")] private static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);
        /// <summary>
        /// The pointer-width entry point is used so that an owner handle is not cut to 32 bits in a
        /// 64-bit process.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, EntryPoint = "SetWindowLongPtrW")] private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        public static bool IsValidWindow(IntPtr hwnd) => hwnd != IntPtr.Zero && IsWindow(hwnd);

        /// <summary>
        /// Parents <paramref name="child"/> (an external window) INTO <paramref name="parent"/>
        /// (one of our windows): strips the external window's frame styles so it's a plain WS_CHILD
        /// filling whatever it's resized to, then calls SetParent. Returns state for Release(), or
        /// null on failure (window gone, etc.).
        /// </summary>
        public static EmbeddedState Embed(IntPtr child, IntPtr parent)
        {
            try
            {
                if (!IsValidWindow(child) || !IsValidWindow(parent)) return null;

                int oldStyle = GetWindowLong(child, GWL_STYLE);
                var state = new EmbeddedState { Child = child, OriginalStyle = oldStyle };
                // The rect is in screen pixels and is read before reparenting, so Release can put
                // the window back where it was.
                if (GetWindowRect(child, out var r)) { state.OriginalRect = r; state.HasRect = true; }

                // Strip the captioned/framed popup look; keep just a borderless child.
                int newStyle = oldStyle & ~(WS_CAPTION | WS_THICKFRAME | WS_MINIMIZEBOX | WS_MAXIMIZEBOX | WS_SYSMENU | WS_POPUP) | WS_CHILD;
                // The style is set to WS_CHILD before SetParent so the window becomes a real
                // child, with coordinates relative to the parent.
                SetWindowLong(child, GWL_STYLE, newStyle);
                // SetParent returns the previous parent, or zero on failure; a zero result is told
                // apart from a top-level original by checking the parent actually changed.
                IntPtr prev = SetParent(child, parent);
                if (prev == IntPtr.Zero && GetParent(child) != parent) { SetWindowLong(child, GWL_STYLE, oldStyle); return null; }
                state.OriginalParent = prev;
                // FRAMECHANGED so the new styles actually take effect.
                SetWindowPos(child, HWND_TOP, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED);
                return state;
            }
            catch { return null; }
        }

        /// <summary>
        /// Re-asserts that <paramref name="child"/> is a borderless WS_CHILD of <paramref name="parent"/>:
        /// repairs the style and the parent only where they have drifted, and sends FRAMECHANGED only
        /// when something was repaired.
        /// </summary>
        public static void EnsureChild(IntPtr child, IntPtr parent)
        {
            try
            {
                if (!IsValidWindow(child) || !IsValidWindow(parent)) return;
                // The parent is compared before any style is written, so parent drift is caught
                // even when the style is already correct.
                bool needsSetParent = GetParent(child) != parent;
                int style = GetWindowLong(child, GWL_STYLE);
                int fixedStyle = (style & ~(WS_CAPTION | WS_THICKFRAME | WS_MINIMIZEBOX | WS_MAXIMIZEBOX | WS_SYSMENU | WS_POPUP)) | WS_CHILD;
                // The style is written only when it differs, so a repeated call on a healthy child
                // causes no frame change or repaint.
                if (fixedStyle != style) SetWindowLong(child, GWL_STYLE, fixedStyle);
                if (needsSetParent) SetParent(child, parent);
                // FRAMECHANGED makes the style change actually take effect.
                if (fixedStyle != style || needsSetParent)
                    SetWindowPos(child, HWND_TOP, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED);
            }
            catch { /* benign — host element may be going away */ }
        }

        /// <summary>
        /// Moves/resizes the (already-parented) child to fill its host element.
        /// </summary>
        public static void Position(IntPtr child, int x, int y, int w, int h)
        {
            try
            {
                if (!IsValidWindow(child) || w <= 0 || h <= 0) return;
                // For a child window, x and y are in the parent's client coordinates, not screen
                // coordinates.
                MoveWindow(child, x, y, w, h, bRepaint: true);
            }
            catch { }
        }

        /// <summary>
        /// "Pop-out" affordance: turns the window into a free top-level window at the given screen
        /// position — SetParent(NULL) + WS_POPUP|WS_VISIBLE + move/size — and brings it to the foreground.
        /// </summary>
        public static void PopOut(IntPtr child, int left, int top, int w, int h)
        {
            try
            {
                if (!IsValidWindow(child)) return;
                SetParent(child, IntPtr.Zero);
                // The whole style word is replaced, so every original bit the window had,
                // including its frame, is dropped.
                SetWindowLong(child, GWL_STYLE, WS_POPUP | WS_VISIBLE);
                // With no usable size the window keeps its current rect, and only the frame is
                // refreshed.
                if (w > 0 && h > 0)
                    SetWindowPos(child, HWND_TOP, left, top, w, h, SWP_NOACTIVATE | SWP_FRAMECHANGED);
                else
                    SetWindowPos(child, HWND_TOP, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED);
                // Windows may refuse a foreground request from another process; the return value
                // is ignored.
                SetForegroundWindow(child);
            }
            catch { }
        }

        public sealed class EmbeddedState
        {
            /// <summary>
            /// OriginalParent is zero when the window was top-level, so SetParent(zero) in Release
            /// matches it.
            /// </summary>
            internal IntPtr Child; internal IntPtr OriginalParent; internal int OriginalStyle; internal RECT OriginalRect; internal bool HasRect;
        }

        /// <summary>
        /// Hosts <paramref name="child"/> as a TOP-LEVEL popup OWNED by <paramref name="owner"/>, mirroring
        /// <see cref="Embed"/>'s state round trip (returns state for Release(), or null on failure).
        /// Being owned, the popup closes with its owner instead of being left floating.
        /// </summary>
        public static EmbeddedState HostTopLevel(IntPtr child, IntPtr owner, int left, int top, int w, int h)
        {
            try
            {
                if (!IsValidWindow(child) || !IsValidWindow(owner)) return null;

                int oldStyle = GetWindowLong(child, GWL_STYLE);
                // The current parent is saved rather than the SetParent result, because SetParent
                // is skipped here when there is no parent.
                var state = new EmbeddedState { Child = child, OriginalStyle = oldStyle, OriginalParent = GetParent(child) };
                if (GetWindowRect(child, out var r)) { state.OriginalRect = r; state.HasRect = true; }

                // WS_CHILD must be cleared before the window can carry an owner; a popup with an
                // owner stays above that owner.
                int newStyle = (oldStyle &
                    ~(WS_CHILD | WS_CAPTION | WS_THICKFRAME | WS_MINIMIZEBOX | WS_MAXIMIZEBOX | WS_SYSMENU))
                    | WS_POPUP | WS_VISIBLE;
                SetWindowLong(child, GWL_STYLE, newStyle);
                // SetParent is called only for a true child, since SetParent(zero) on a top-level
                // window would gain nothing.
                if ((oldStyle & WS_CHILD) != 0)
                    SetParent(child, IntPtr.Zero);
                // The owner is set after detaching; doing it while the window is still a child
                // would set its parent instead.
                SetWindowLongPtr(child, GWLP_HWNDPARENT, owner);              // set the owner
                if (w > 0 && h > 0)
                    SetWindowPos(child, HWND_TOP, left, top, w, h, SWP_NOACTIVATE | SWP_FRAMECHANGED);
                else
                    SetWindowPos(child, HWND_TOP, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED);
                // This has its own catch so a foreground failure cannot discard state that has
                // already been built.
                try { SetForegroundWindow(child); } catch { }                 // best-effort
                return state;
            }
            catch { return null; }
        }

        /// <summary>
        /// Idempotent repair for an ALREADY hosted top-level popup: turns a child-style window back
        /// into an owner-style popup (with FRAMECHANGED so the frame styles take effect) and restores
        /// its owner if it was cleared.
        /// </summary>
        public static void EnsureTopLevel(IntPtr child, IntPtr owner)
        {
            try
            {
                if (!IsValidWindow(child) || !IsValidWindow(owner)) return;
                int style = GetWindowLong(child, GWL_STYLE);
                // Only a drift back to a child style triggers a restyle, so a healthy popup keeps
                // its current frame bits.
                if ((style & WS_CHILD) != 0)
                {
                    int fixedStyle = (style & ~(WS_CHILD | WS_CAPTION | WS_THICKFRAME | WS_MINIMIZEBOX | WS_MAXIMIZEBOX | WS_SYSMENU))
                        | WS_POPUP | WS_VISIBLE;
                    SetWindowLong(child, GWL_STYLE, fixedStyle);
                    SetParent(child, IntPtr.Zero);
                    SetWindowPos(child, HWND_TOP, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED);
                }
                // This runs even when the style was fine, because the owner can be cleared on its
                // own.
                if (GetWindowLongPtr(child, GWLP_HWNDPARENT) != owner)
                    SetWindowLongPtr(child, GWLP_HWNDPARENT, owner);
            }
            catch { /* the next call retries */ }
        }

        /// <summary>
        /// Moves/resizes an already-owned hosted popup without reapplying any styling.
        /// </summary>
        public static void PositionTopLevel(IntPtr child, int left, int top, int w, int h)
        {
            try
            {
                if (!IsValidWindow(child) || w <= 0 || h <= 0) return;
                // Without SWP_NOZORDER the window is moved to the top of the Z-order on each call,
                // which keeps the popup above its owner.
                SetWindowPos(child, HWND_TOP, left, top, w, h, SWP_NOACTIVATE);
            }
            catch { }
        }

        /// <summary>
        /// Returns the child to a top-level window (useful if the host element is being torn down and the
        /// window should keep living, not die with the parent): clears the owner, detaches it and restores
        /// its original style and rect.
        /// </summary>
        public static void Release(EmbeddedState state)
        {
            if (state == null) return;
            try
            {
                IntPtr child = state.Child;
                if (!IsValidWindow(child)) return;
                // The owner is cleared first so the window does not close with our window once it
                // is released.
                try { SetWindowLongPtr(child, GWLP_HWNDPARENT, IntPtr.Zero); } catch { }
                SetParent(child, IntPtr.Zero);
                // The original style comes back after detaching, so a window that was a popup is
                // not left holding WS_CHILD with no parent.
                SetWindowLong(child, GWL_STYLE, state.OriginalStyle);
                SetWindowPos(child, HWND_TOP, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED);
                if (state.HasRect)
                {
                    int w = state.OriginalRect.Right - state.OriginalRect.Left;
                    int h = state.OriginalRect.Bottom - state.OriginalRect.Top;
                    // Screen coordinates are valid here because the window is top-level again by
                    // this point.
                    if (w > 0 && h > 0) MoveWindow(child, state.OriginalRect.Left, state.OriginalRect.Top, w, h, true);
                }
            }
            catch { }
        }
    }
}
