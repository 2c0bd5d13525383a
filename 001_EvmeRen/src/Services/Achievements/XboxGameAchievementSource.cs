/*
 * Fetches Xbox achievements with a caller-supplied XUID and authorization header, sending Xbox 360
 * editions to a legacy client and other titles to the list client. Both paths map status alike: Ok
 * with entries gives Ok, Ok with no entries or None gives None, NotSignedIn passes through, and
 * any other status gives Unavailable. Totals are counted from the returned entries.
 */
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Services.Platform.Xbox;

namespace EvmeRen.Services.Achievements;

/// <summary>
/// Serves Xbox achievements for the signed-in account, using the legacy client
/// for Xbox 360 titles and <see cref="XboxAchievementListClient"/> otherwise.
/// </summary>
public sealed class XboxGameAchievementSource : IGameAchievementSource
{
    /// <summary>
    /// Client for titles that are not Xbox 360; it can be replaced through the constructor.
    /// </summary>
    private readonly XboxAchievementListClient _client;
    private readonly Func<(string Xuid, string AuthHeader)> _getAuth;
    /// <summary>
    /// Created here rather than injected, so the legacy path cannot be substituted through the
    /// constructor.
    /// </summary>
    private readonly Xbox360AchievementListClient _client360 = new();

    public XboxGameAchievementSource(
        Func<(string Xuid, string AuthHeader)> getAuth,
        XboxAchievementListClient? client = null)
    {
        _client = client ?? new XboxAchievementListClient();
        // A null auth delegate becomes one returning empty values, which GetAsync reports as
        // NotSignedIn.
        _getAuth = getAuth ?? (() => (string.Empty, string.Empty));
    }

    /// <summary>
    /// The AppId is required because both clients receive it as the title identifier.
    /// </summary>
    public bool CanHandle(GameData game)
        => game != null
           && (game.IsXboxGame || string.Equals(game.Platform, "Xbox", StringComparison.OrdinalIgnoreCase))
           && !string.IsNullOrWhiteSpace(game.AppId);

    public async Task<GameAchievementSet> GetAsync(GameData game, CancellationToken ct)
    {
        if (game == null) return GameAchievementSet.Empty("Xbox", GameAchievementStatus.Unavailable);

        string xuid;
        string authHeader;
        // Auth is read on every call; if the delegate throws, the result is NotSignedIn rather
        // than an exception.
        try
        {
            var auth = _getAuth();
            xuid = auth.Xuid ?? string.Empty;
            authHeader = auth.AuthHeader ?? string.Empty;
        }
        catch
        {
            return GameAchievementSet.Empty("Xbox", GameAchievementStatus.NotSignedIn);
        }

        // Both the XUID and the header must be present before either client is called.
        if (string.IsNullOrWhiteSpace(xuid) || string.IsNullOrWhiteSpace(authHeader))
            return GameAchievementSet.Empty("Xbox", GameAchievementStatus.NotSignedIn);

        // Xbox 360 titles are served by the legacy achievement client.
        if (XboxEditionLabel.IsXbox360(game.EffectivePlatformEdition))
        {
            var legacy = await _client360.FetchAsync(xuid, authHeader, game.AppId, ct).ConfigureAwait(false);
            switch (legacy.Status)
            {
                case Xbox360AchievementListClient.FetchStatus.Ok:
                    // TotalCount is the number of entries returned, so an Ok fetch with an empty
                    // list is reported as None.
                    var entries360 = legacy.Entries.ToList();
                    return new GameAchievementSet
                    {
                        Platform = "Xbox",
                        Status = entries360.Count > 0 ? GameAchievementStatus.Ok : GameAchievementStatus.None,
                        Entries = entries360,
                        EarnedCount = entries360.Count(e => e.IsEarned),
                        TotalCount = entries360.Count,
                    };
                case Xbox360AchievementListClient.FetchStatus.None:
                    return GameAchievementSet.Empty("Xbox", GameAchievementStatus.None);
                case Xbox360AchievementListClient.FetchStatus.NotSignedIn:
                    return GameAchievementSet.Empty("Xbox", GameAchievementStatus.NotSignedIn);
                default:
                    return GameAchievementSet.Empty("Xbox", GameAchievementStatus.Unavailable);
            }
        }

        // Any title whose effective edition is not identified as Xbox 360 is fetched here.
        var result = await _client.FetchAsync(xuid, authHeader, game.AppId, ct).ConfigureAwait(false);

        switch (result.Status)
        {
            case XboxAchievementListClient.FetchStatus.Ok:
                var entries = result.Entries.ToList();
                // Example: 30 entries with 12 earned give EarnedCount 12 and TotalCount 30.
                var earned = entries.Count(e => e.IsEarned);
                return new GameAchievementSet
                {
                    Platform = "Xbox",
                    Status = entries.Count > 0 ? GameAchievementStatus.Ok : GameAchievementStatus.None,
                    Entries = entries,
                    EarnedCount = earned,
                    TotalCount = entries.Count,
                };
            case XboxAchievementListClient.FetchStatus.None:
                return GameAchievementSet.Empty("Xbox", GameAchievementStatus.None);
            case XboxAchievementListClient.FetchStatus.NotSignedIn:
                return GameAchievementSet.Empty("Xbox", GameAchievementStatus.NotSignedIn);
            // Statuses without a case of their own map to Unavailable.
            default:
                return GameAchievementSet.Empty("Xbox", GameAchievementStatus.Unavailable);
        }
    }
}
