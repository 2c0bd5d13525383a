using EvmeRen.Services.Server;
using EvmeRen.Helpers;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Single source of truth for whether a viewer may browse EvmeRen
    /// freely. Free browsing is granted when ANY of these holds:
    ///
    ///   • The viewer is staff.
    ///   • The "feature.pulse.free_browsing" remote-config flag is on.
    ///     Absent / provider down reads as off (default-off posture).
    /// </summary>
    public static class PulseBrowsingGate
    {
        /// <summary>True iff the viewer is unlocked for free Pulse
        /// browsing by role or remote flag.</summary>
        public static bool IsFreeBrowsingAllowed()
            => IsStaff() || IsFreeBrowsingEnabledForMembers();

        /// <summary>Staff check against the cached snapshot's role.</summary>
        public static bool IsStaff()
        {
            // Any failure or missing cache reads as not staff, keeping the gate closed.
            try
            {
                var l6 = App.Services?.GetService<L6DB2Cache>();
                return StaffRole.IsStaff(l6?.Current?.Role);
            }
            catch { }
            return false;
        }

        /// <summary>True when the "feature.pulse.free_browsing" remote
        /// flag is explicitly on; false when the flag is absent or the
        /// provider is unavailable.</summary>
        public static bool IsFreeBrowsingEnabledForMembers()
        {
            // A missing provider or an exception reads as off, matching the default passed to
            // GetBool.
            try
            {
                var cfg = App.Services?.GetService<IRemoteConfigProvider>();
                if (cfg == null) return false;
                return cfg.GetBool("feature.pulse.free_browsing", false);
            }
            catch { }
            return false;
        }
    }
}
