/*
 * Builds an achievement set for GOG games through GogAchievementProgressClient. Credentials come
 * from the async delegate. The user id resolved from the access token is used first, then the
 * delegate's id, then the game's GogUserId. The game's client id is looked up only when it is
 * blank and is then stored on the game. When the entry list is empty, GogGameFeatureClient decides
 * whether the status is Unsupported or None.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models;
using EvmeRen.Services.GameAdding;
using EvmeRen.Services.Platform.GOG;

namespace EvmeRen.Services.Achievements
{
    public sealed class GogGameAchievementSource : IGameAchievementSource
    {
        private readonly GogAchievementProgressClient _client;
        private readonly Func<Task<(string UserId, string AccessToken)>> _getCreds;
        /// <summary>
        /// Static, so all instances share one feature client.
        /// </summary>
        private static readonly GogGameFeatureClient _features = new();

        public GogGameAchievementSource(GogAchievementProgressClient client, Func<Task<(string UserId, string AccessToken)>> getCreds)
        {
            _client = client ?? new GogAchievementProgressClient();
            _getCreds = getCreds ?? (() => Task.FromResult((string.Empty, string.Empty)));
        }

        public bool CanHandle(GameData game) =>
            game != null &&
            string.Equals(game.Platform, "GOG", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(game.AppId);

        public async Task<GameAchievementSet> GetAsync(GameData game, CancellationToken ct)
        {
            if (game == null) return GameAchievementSet.Empty("GOG");

            string userId;
            string accessToken;
            try
            {
                (userId, accessToken) = await _getCreds().ConfigureAwait(false);
            }
            catch
            {
                return GameAchievementSet.Empty("GOG", GameAchievementStatus.NotSignedIn);
            }

            // Only a blank token is rejected here; a blank user id can still be filled from the
            // token or from the game.
            if (string.IsNullOrWhiteSpace(accessToken))
                return GameAchievementSet.Empty("GOG", GameAchievementStatus.NotSignedIn);

            var tokenUser = await GogTokenUser.ResolveAsync(accessToken, ct).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(tokenUser)) userId = tokenUser;
            if (string.IsNullOrWhiteSpace(userId)) userId = game.GogUserId ?? string.Empty;
            if (string.IsNullOrWhiteSpace(userId))
                return GameAchievementSet.Empty("GOG", GameAchievementStatus.NotSignedIn);

            var clientId = game.GogClientId;
            if (string.IsNullOrWhiteSpace(clientId))
            {
                clientId = await _client.ResolveClientIdAsync(game.AppId, ct).ConfigureAwait(false) ?? string.Empty;
                // Stored on the game, so later calls for the same game skip the lookup.
                if (!string.IsNullOrWhiteSpace(clientId)) game.GogClientId = clientId;
            }
            if (string.IsNullOrWhiteSpace(clientId))
                return GameAchievementSet.Empty("GOG", GameAchievementStatus.Unavailable);

            var result = await _client.FetchEntriesAsync(clientId, userId, accessToken, ct).ConfigureAwait(false);

            if (!result.Ok)
                return GameAchievementSet.Empty("GOG", GameAchievementStatus.Unavailable);

            var entries = result.Entries;

            if (entries.Count == 0)
            {
                var has = await _features.HasAchievementsAsync(game.AppId, ct).ConfigureAwait(false);
                // Only a true answer gives Unsupported; any other answer gives None.
                return GameAchievementSet.Empty("GOG", has == true ? GameAchievementStatus.Unsupported : GameAchievementStatus.None);
            }

            int earned = entries.Count(e => e.IsEarned);
            return new GameAchievementSet
            {
                Platform = "GOG",
                Status = GameAchievementStatus.Ok,
                Entries = entries,
                EarnedCount = earned,
                TotalCount = entries.Count
            };
        }
    }
}
