namespace EvmeRen.Services.Banners;

/// <summary>
/// Shows the account-blocked modal over the banners; registered at start-up.
/// </summary>
public sealed class AccountBlockedModalService
{
}
