namespace EvmeRen.Services.Core;

/// <summary>
/// The account's connected platforms: OtherAccountConnectedPlatformsChanged is raised when another
/// account's connected platforms change, so the store locks are worked out again.
/// </summary>
public static class AccountService
{
    public static event Action? OtherAccountConnectedPlatformsChanged;

    public static void NotifyOtherAccountConnectedPlatformsChanged() => OtherAccountConnectedPlatformsChanged?.Invoke();
}
