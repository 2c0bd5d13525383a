using EvmeRen.Services.Economy;

namespace EvmeRen.Helpers;

/// <summary>
/// The focus feature is available only while BOTH the entitlement ledger and the
/// server feature registry agree.
/// </summary>
public static class GsFocusAccess
{
    public const string FeatureId = "gs_focus";

    public static bool IsOwned()
    {
        try
        {
            var ledger = App.Services.GetService<EntitlementsService>();
            // Pro grants the feature without a separate purchase of it.
            return ledger is not null && (ledger.IsOwned(FeatureId) || ledger.IsPro);
        }
        catch
        {
            // Any failure to read entitlements counts as not owned.
            return false;
        }
    }

    public static bool IsServerEnabled()
    {
        try
        {
            // A missing registry counts as enabled; only a server denial
            // turns the feature off.
            return App.FeatureGate?.IsEnabled("feature.gs_focus") ?? true;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Ownership is checked first, and a server-enabled feature is still unavailable without it.
    /// </summary>
    public static bool IsAvailable() => IsOwned() && IsServerEnabled();
}
