namespace EvmeRen.Services.Monetization;

/// <summary>
/// The account's suspension state as last known on this machine; registered at start-up and handed
/// to the banner service.
/// </summary>
public sealed class LocalSuspensionStateService
{
}
