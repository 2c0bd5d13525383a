/*
 * Results of checking whether a game is still installed, and of renewing a platform token.
 */
namespace EvmeRen.Services.Platform
{
    public enum StillInstalledResult
    {
        StillInstalled,
        Uninstalled,
        UnknownOrDriveOffline,
    }

    public enum TokenRenewalOutcome
    {
        Renewed,
        Deferred,
        TemporaryFailure,
        Revoked,
    }
}
