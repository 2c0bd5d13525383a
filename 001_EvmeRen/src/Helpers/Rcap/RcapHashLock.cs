namespace EvmeRen.Helpers.Rcap;

/// <summary>
/// The store-locked features of this account: a feature is locked while it is in the locked set;
/// the set is replaced when the store's entitlements change.
/// </summary>
public static class RcapHashLock
{
    private static volatile HashSet<string> _locked = new(StringComparer.OrdinalIgnoreCase);

    public static bool IsLocked(string feature) => !string.IsNullOrEmpty(feature) && _locked.Contains(feature);

    public static void SetLocked(IEnumerable<string> features) => _locked = new HashSet<string>(features, StringComparer.OrdinalIgnoreCase);
}
