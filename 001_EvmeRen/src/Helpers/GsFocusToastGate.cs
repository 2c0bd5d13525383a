#nullable enable

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Process-wide flag telling toast helpers whether GS Gaming Focus has toasts muted.
    /// Static so every caller shares one flag with no other plumbing.
    /// </summary>
    public static class GsFocusToastGate
    {
        /// <summary>
        /// Volatile so that a value written on one thread is seen by readers on other threads
        /// without a lock.
        /// </summary>
        private static volatile bool _muted;

        /// <summary>True while GS Gaming Focus has toasts muted.</summary>
        public static bool IsMuted
        {
            get => _muted;
            set => _muted = value;
        }
    }
}
