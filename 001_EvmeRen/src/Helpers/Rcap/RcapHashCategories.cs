namespace EvmeRen.Helpers.Rcap;

/// <summary>
/// Maps a launch feature to the store-lock feature it falls under: the part before the first '|' or
/// ':', lower-cased.
/// </summary>
public static class RcapHashCategories
{
    public static string ResolveStaticLockFeature(string feature)
    {
        if (string.IsNullOrWhiteSpace(feature)) return string.Empty;
        int cut = feature.IndexOfAny(new[] { '|', ':' });
        return (cut >= 0 ? feature.Substring(0, cut) : feature).Trim().ToLowerInvariant();
    }
}
