using System.Collections.Concurrent;
using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Platform.Steam;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Achievements;

/// <summary>
/// Serves Steam achievements for the game's AppId and the user's Steam account.
/// The profile defines which entries are unlocked; hidden flags then come from
/// the helper server or the schema client, and without them every locked
/// entry is treated as hidden.
/// </summary>
public sealed class SteamGameAchievementSource : IGameAchievementSource
{
    // A null client falls back to the default list client. The Steam token for
    // the schema call is read from the platform credential store.
    private readonly SteamAchievementListClient _client;
    /// <summary>
    /// Built once per source and reused for every game; the Steam token is passed per call rather
    /// than held.
    /// </summary>
    private readonly SteamAchievementSchemaClient _schemaClient = new();

    public SteamGameAchievementSource(SteamAchievementListClient? client = null)
        => _client = client ?? new SteamAchievementListClient();

    public bool CanHandle(GameData game)
        => game != null
           && (game.IsSteamGame || string.Equals(game.Platform, "Steam", StringComparison.OrdinalIgnoreCase))
           && !string.IsNullOrWhiteSpace(game.AppId);

    // Which accounts have ever come back with a real profile, so a later
    // private read falls to Protected instead of NotSignedIn —
    // stops a public profile flapping to "sign-in needed". Session lifetime.
    private static readonly ConcurrentDictionary<string, byte> _publicAccounts = new();

    /// <summary>
    /// Never throws for a missing game, account or AppId; each case maps to an empty set with a
    /// status the UI can tell apart.
    /// </summary>
    public async Task<GameAchievementSet> GetAsync(GameData game, CancellationToken ct)
    {
        if (game == null)
            return GameAchievementSet.Empty("Steam", GameAchievementStatus.Unavailable);

        // Prefer the per-game SteamUser id (multi-account), then the active app login.
        var steamId = !string.IsNullOrWhiteSpace(game.SteamAccountId)
            ? game.SteamAccountId
            : SettingsService.GetSteamAccountId() ?? string.Empty;
        // Checked before the AppId, so a game with no AppId and no account reports NotSignedIn
        // rather than None.
        if (string.IsNullOrWhiteSpace(steamId))
            return GameAchievementSet.Empty("Steam", GameAchievementStatus.NotSignedIn);
        if (string.IsNullOrWhiteSpace(game.AppId))
            return GameAchievementSet.Empty("Steam", GameAchievementStatus.None);

        var result = await _client.FetchAsync(steamId, game.AppId, ct).ConfigureAwait(false);

        switch (result.Status)
        {
            case SteamAchievementListClient.FetchStatus.Ok:
            {
                // Marking the account public here is what lets a later Private result fall to
                // Protected instead of NotSignedIn.
                _publicAccounts[steamId] = 1; // profile readable → remember public
                var entries = result.Entries;
                if (entries.Count == 0)
                    return GameAchievementSet.Empty("Steam", GameAchievementStatus.None);

                // Hidden flags, in priority order:
                //   1. helper server
                //   2. schema client with the stored Steam token
                //   3. fallback (no flags available): treat every locked entry as hidden
                try
                {
                    var hiddenSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    bool hiddenFlagsResolved = false;

                    var serverClient = App.Services?.GetService<SteamSchemaServerClient>();
                    IReadOnlyList<string>? fromServer = null;
                    if (serverClient != null)
                        fromServer = await serverClient.FetchHiddenAsync(game.AppId, ct).ConfigureAwait(false);

                    // A null list means the server gave no answer; an empty list is still a real
                    // answer and blocks the token fallback.
                    if (fromServer != null)
                    {
                        foreach (var n in fromServer) hiddenSet.Add(n);
                        hiddenFlagsResolved = true; // server answered (possibly empty)
                    }
                    else
                    {
                        var steamToken = PlatformCredentialStore.TryLoad("Steam")?.AccessToken ?? string.Empty;
                        var fromToken = await _schemaClient.FetchAsync(steamToken, game.AppId, ct).ConfigureAwait(false);
                        foreach (var kv in fromToken)
                            if (kv.Value) hiddenSet.Add(kv.Key);
                        // The schema call counts as resolved only when it returned at least one
                        // entry, since an empty map cannot be told apart from a failed call.
                        hiddenFlagsResolved = fromToken.Count > 0;
                    }

                    if (hiddenFlagsResolved)
                    {
                        foreach (var e in entries)
                            if (hiddenSet.Contains(e.Id)) e.IsHidden = true;   // true secrets only
                    }
                    else
                    {
                        // Earned entries are never hidden here, so unlocked achievements always
                        // show their names.
                        foreach (var e in entries)
                            if (!e.IsEarned) e.IsHidden = true;                // fallback: no flags available
                    }
                }
                catch
                {
                }

                // Any failure while resolving hidden flags is swallowed above, so the set is still
                // returned with whatever flags were applied before the throw.
                var earned = entries.Count(e => e.IsEarned);
                return new GameAchievementSet
                {
                    Platform = "Steam",
                    Status = GameAchievementStatus.Ok,
                    Entries = entries,
                    EarnedCount = earned,
                    TotalCount = entries.Count,
                };
            }
            case SteamAchievementListClient.FetchStatus.None:
                _publicAccounts[steamId] = 1;     // public profile, just no stats
                return GameAchievementSet.Empty("Steam", GameAchievementStatus.None);
            // Games with no known achievement total report None, so a private profile never
            // prompts sign-in for a game without achievements.
            case SteamAchievementListClient.FetchStatus.Private:
                // Previously public → treat as transient (don't flap to sign-in).
                if (_publicAccounts.ContainsKey(steamId))
                {
                    return GameAchievementSet.Empty("Steam",
                        game.TotalAchievements > 0 ? GameAchievementStatus.Protected : GameAchievementStatus.None);
                }
                return GameAchievementSet.Empty("Steam",
                    game.TotalAchievements > 0 ? GameAchievementStatus.NotSignedIn : GameAchievementStatus.None);
            default:
                return GameAchievementSet.Empty("Steam", GameAchievementStatus.Unavailable);
        }
    }
}
