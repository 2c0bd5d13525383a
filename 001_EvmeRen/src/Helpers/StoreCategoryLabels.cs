using EvmeRen.Models;

namespace EvmeRen.Helpers;

/// <summary>
/// English display name of a store category (the category chip on a store card, the paywall and
/// the purchase confirmation); callers pass it through the localizer.
/// </summary>
public static class StoreCategoryLabels
{
    public static string For(StoreCategory category) => category switch
    {
        StoreCategory.ColorPicker => "Color Picker",
        StoreCategory.LoadingWindow => "Loading Window",
        _ => category.ToString(),
    };
}
