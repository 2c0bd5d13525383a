/*
 * Two-value lock state; Unlocked is the first member and so the default value.
 */
namespace EvmeRen.Services.Security;

public enum SealState
{
    Unlocked,
    Locked,
}
