using System;
using EvmeRen.Services.Economy;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Single source of truth for whether the Crosshair Overlay may be used.
    /// Both gates must hold:
    ///   1. the user OWNS the Crosshair add-on
    ///      (<see cref="EntitlementsService.IsOwned"/>) or has Pro, and
    ///   2. the server's kill-switch flag <c>feature.crosshair</c> is on
    ///      (default-on; an absent/unreadable flag never disables, so the
    ///      feature degrades to "owned ⇒ works" offline).
    /// Every consumer checks this one method.
    /// </summary>
    public static class CrosshairAccess
    {
        /// <summary>The store/claim FeatureId of the add-on.</summary>
        public const string FeatureId = "crosshair";

        /// <summary>Owner check only (own add-on, or Pro). No server gate.</summary>
        public static bool IsOwned()
        {
            // Any failure while resolving or querying the service counts as not owned, so the gate
            // fails closed on ownership.
            try
            {
                var entitlements = App.Services.GetService<EntitlementsService>();
                // Pro ownership satisfies this gate without the add-on entitlement.
                return entitlements != null && (entitlements.IsOwned(FeatureId) || entitlements.IsPro);
            }
            catch { return false; }
        }

        /// <summary>Kill-switch check only: the <c>feature.crosshair</c> flag (default-on).</summary>
        public static bool IsServerEnabled()
        {
            // The flag fails open: a missing gate, a missing flag or an exception all count as
            // enabled, so the kill switch only acts when the flag is read as off.
            try { return App.FeatureGate?.IsEnabled("feature.crosshair") ?? true; }
            catch { return true; }
        }

        /// <summary>
        /// The effective gate every user-facing surface honours: owned AND
        /// the server flag isn't disabling it.
        /// </summary>
        public static bool IsAvailable() => IsOwned() && IsServerEnabled();
    }
}
