/*
 * Holds the shared default skin, with every property at its initializer value.
 */
namespace EvmeRen.Helpers;

public static class AfterActionReportSkinCatalog
{
    public static readonly AfterActionReportSkin Default = new();
}
