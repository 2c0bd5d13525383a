namespace EvmeRen.Services.Polling;

/// <summary>
/// The consumable gate of the polling coordinator: IsConsumableLaunchBlocked says whether a
/// consumable's launch is store-locked; NotifyDeferralComplete logs that a deferred check was
/// released.
/// </summary>
public static class RcapHashGSActionService
{
    public static Func<string, bool>? IsConsumableLaunchBlocked { get; set; }

    public static bool IsBlocked(string raw) => IsConsumableLaunchBlocked?.Invoke(raw) ?? false;

    public static void NotifyDeferralComplete(string reason) => EvmeRen.Helpers.Log.Debug($"[Polling] deferral complete: {reason}");
}
