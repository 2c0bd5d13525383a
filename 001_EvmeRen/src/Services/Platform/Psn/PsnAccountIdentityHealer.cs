using EvmeRen.Services.GameAdding;
using EvmeRen.ViewModels;

namespace EvmeRen.Services.Platform.Psn;

/// <summary>What PlayStation answered for one linked account: its online ID, avatar and country.</summary>
public sealed class PsnAccountIdentity
{
    /// <summary>The linked account it belongs to, as MultiPlatformAuthViewModel keys accounts.</summary>
    public string AccountKey { get; init; } = string.Empty;
    public string OnlineId { get; init; } = string.Empty;
    public string AvatarUrl { get; init; } = string.Empty;
    public string CountryCode { get; init; } = string.Empty;
}

/// <summary>
/// Asks PlayStation for the profile of each linked account that holds a token but has no profile
/// name. Accounts that can't be resolved are left out of the answer.
/// </summary>
public static class PsnAccountIdentityHealer
{
    public static async Task<List<PsnAccountIdentity>> ResolveMissingAsync(IEnumerable<PlatformCredentials> accounts, CancellationToken ct)
    {
        var healed = new List<PsnAccountIdentity>();
        if (accounts == null) return healed;
        var client = new PsnProfileClient();
        foreach (var account in accounts)
        {
            if (account == null || !string.IsNullOrWhiteSpace(account.ProfileName) || string.IsNullOrWhiteSpace(account.AccessToken)) continue;
            ct.ThrowIfCancellationRequested();
            string? knownId = string.IsNullOrWhiteSpace(account.AccountId) ? account.UserId : account.AccountId;
            var profile = await client.GetMyProfileAsync(account.AccessToken, knownId, ct).ConfigureAwait(false);
            if (profile == null || string.IsNullOrWhiteSpace(profile.OnlineId)) continue;
            healed.Add(new PsnAccountIdentity
            {
                AccountKey = MultiPlatformAuthViewModel.AccountKey(account),
                OnlineId = profile.OnlineId,
                AvatarUrl = profile.AvatarUrl ?? string.Empty,
                CountryCode = profile.CountryCode ?? string.Empty,
            });
        }
        return healed;
    }
}
