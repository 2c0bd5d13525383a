/*
 * Other code registers a token getter and a repair callback here, and HTTP callers can then ask
 * for a fresh token after a rejection. TryRenewAsync runs the repair, reads the current token, and
 * returns it only if it differs from the stale one. Every failure gives null.
 */
using System.Net;

namespace EvmeRen.Services.Platform.Psn;

public static class PsnTokenRenewal
{
    private static Func<string?>? _tokenProvider;
    private static Func<CancellationToken, Task<TokenRenewalOutcome>>? _repair;

    public static void Register(
        Func<string?> tokenProvider,
        Func<CancellationToken, Task<TokenRenewalOutcome>> repair)
    {
        _tokenProvider = tokenProvider;
        _repair = repair;
    }

    public static bool IsAvailable => _tokenProvider is not null && _repair is not null;

    public static async Task<string?> TryRenewAsync(string? staleToken, CancellationToken ct)
    {
        try
        {
            // Copying both fields to locals gives one consistent pair even if Register runs during
            // the call.
            var provider = _tokenProvider;
            var repair = _repair;
            if (provider is null || repair is null)
                return null;
            var outcome = await repair(ct).ConfigureAwait(false);
            // A Deferred outcome also goes on to read the provider.
            if (outcome != TokenRenewalOutcome.Renewed && outcome != TokenRenewalOutcome.Deferred)
                return null;
            var fresh = provider();
            if (string.IsNullOrWhiteSpace(fresh))
                return null;
            // Returning the same token would make the caller retry with a token that was just
            // rejected.
            if (!string.IsNullOrWhiteSpace(staleToken) &&
                string.Equals(fresh, staleToken, StringComparison.Ordinal))
                return null;
            return fresh;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A 401 and a 403 are both treated as a token problem.
    /// </summary>
    public static bool IsTokenRejection(HttpStatusCode status) =>
        status == HttpStatusCode.Unauthorized || status == HttpStatusCode.Forbidden;
}
