using System;
using System.Collections.Generic;
using System.Linq;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// The local half of the record-hotkey: the registry every surface
    /// that can start recording registers itself into. A surface that is
    /// recording always wins, so the bound key stops a live recording
    /// before it would start a new one.
    /// </summary>
    public static class RecordHotkeyRouter
    {
        private static readonly object _gate = new object();
        private static readonly List<IRecordHotkeySurface> _surfaces
            = new List<IRecordHotkeySurface>();

        /// <summary>
        /// Duplicate registration is ignored, so a surface is toggled at most once per press.
        /// </summary>
        public static void Register(IRecordHotkeySurface surface)
        {
            if (surface == null) return;
            lock (_gate)
            {
                if (!_surfaces.Contains(surface)) _surfaces.Add(surface);
            }
        }

        public static void Unregister(IRecordHotkeySurface surface)
        {
            if (surface == null) return;
            lock (_gate)
            {
                _surfaces.Remove(surface);
            }
        }

        /// <summary>
        /// Toggle the single active surface. Returns true when one handled
        /// it (recording surface → stop; else first record-active
        /// surface → start), false when none did.
        /// </summary>
        public static bool Toggle()
        {
            // Surfaces are copied under the lock and called outside it. A surface can then
            // register or unregister during ToggleRecord without deadlocking or breaking the loop.
            IRecordHotkeySurface[] live;
            lock (_gate)
            {
                live = _surfaces.ToArray();
            }
            // A recording surface wins over an eligible one, so when two
            // are registered the hotkey stops the live recording rather
            // than starting a second one.
            foreach (var s in live)
            {
                try
                {
                    if (s.IsRecordingNow)
                    {
                        s.ToggleRecord();
                        return true;
                    }
                }
                catch { /* closed/unloaded surface or disposed recorder: skip */ }
            }
            // No surface is recording: the first record-active surface in registration order
            // starts recording.
            foreach (var s in live)
            {
                try
                {
                    if (s.IsRecordActive)
                    {
                        s.ToggleRecord();
                        return true;
                    }
                }
                catch { }
            }
            return false;
        }
    }
}
