/*
 * Normal is 0; the two free modes differ in whether purchases are kept.
 */
namespace EvmeRen.Services.Economy
{
    public enum ViewAsMode
    {
        Normal,
        FreeKeepPurchases,
        FreeBrandNew,
    }
}
