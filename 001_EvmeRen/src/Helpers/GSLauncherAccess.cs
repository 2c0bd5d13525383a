#nullable enable
using EvmeRen.Services.Economy;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// GS Launcher access. Feature id "gs_launcher".
    /// Two gates stack: client-side ownership via
    /// <see cref="EntitlementsService.IsOwned(string)"/> and the server-side
    /// <c>feature.gs_launcher</c> kill switch.
    /// </summary>
    public static class GSLauncherAccess
    {
        public const string FeatureId = "gs_launcher";

        /// <summary>Paid add-on OR Pro membership satisfies the gate.</summary>
        public static bool IsOwned()
        {
            try
            {
                var entitlements = App.Services.GetService<EntitlementsService>();
                // A missing service counts as not owned. Pro membership grants access without
                // buying the feature.
                return entitlements is not null && (entitlements.IsOwned(FeatureId) || entitlements.IsPro);
            }
            catch
            {
                // Any failure, such as services that are not yet built, denies access.
                return false;
            }
        }

        /// <summary>Server kill switch. Fails OPEN — ownership is the real gate.</summary>
        public static bool IsServerEnabled()
        {
            try
            {
                // With no feature gate present, the kill switch reads as enabled.
                return App.FeatureGate?.IsEnabled("feature.gs_launcher") ?? true;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>True only when the user owns the feature AND the server allows it.</summary>
        public static bool IsAvailable() => IsOwned() && IsServerEnabled();
    }
}
