/*
 * Seven activation states, with Activated as 0 and Unknown last as 6.
 */
namespace EvmeRen.Services.Core
{
    public enum ActivationState
    {
        Activated,
        NeedsActivation,
        Rejected,
        Banned,
        Suspended,
        GraceExpired,
        Unknown,
    }
}
