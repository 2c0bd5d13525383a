/*
 * Reports Battlenet games as having no achievement data, without any network call: the product
 * code "WoW" gets Unsupported and any other code gets NotOwned.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models;

namespace EvmeRen.Services.Achievements
{
    public sealed class BattlenetGameAchievementSource : IGameAchievementSource
    {
        private const string WorldOfWarcraftProductCode = "WoW";

        /// <summary>
        /// Claims any game whose Platform is "Battlenet" in any case and whose AppId is not blank.
        /// </summary>
        public bool CanHandle(GameData game) =>
            game != null &&
            string.Equals(game.Platform, "Battlenet", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(game.AppId);

        public Task<GameAchievementSet> GetAsync(GameData game, CancellationToken ct)
        {
            var isWow = string.Equals(game?.AppId, WorldOfWarcraftProductCode, StringComparison.OrdinalIgnoreCase);
            return Task.FromResult(GameAchievementSet.Empty(
                "Battlenet",
                isWow ? GameAchievementStatus.Unsupported : GameAchievementStatus.NotOwned));
        }
    }
}
