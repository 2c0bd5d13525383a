namespace EvmeRen.Services.Core;

/// <summary>
/// Renews the platform sign-in tokens in the background; App starts it after the bootstrap
/// providers are queued on the token renewal service.
/// </summary>
public sealed class PlatformTokenRefreshService
{
    public void Start() => TokenRenewalService.Start();
}
