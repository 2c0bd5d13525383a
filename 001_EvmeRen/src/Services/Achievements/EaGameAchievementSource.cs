/*
 * Builds an achievement set for EA games through EaJunoClient. The access token and persona id
 * come from the injected delegate, and any blank value is filled from the "EA" entry in
 * PlatformCredentialStore; if either is still blank, the result is NotSignedIn. A thrown fetch
 * gives Unavailable and an empty result gives None. Otherwise each detail becomes an entry, the
 * status is Ok, and the counts are taken from the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models;
using EvmeRen.Services.GameAdding;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Platform.Ea;

namespace EvmeRen.Services.Achievements
{
    public sealed class EaGameAchievementSource : IGameAchievementSource
    {
        private readonly Func<(string AccessToken, string PersonaId)> _getCreds;

        public EaGameAchievementSource(Func<(string AccessToken, string PersonaId)> getCreds)
        {
            // A null delegate is replaced by one that returns empty strings, so the credentials
            // then come only from the store.
            _getCreds = getCreds ?? (() => (string.Empty, string.Empty));
        }

        public bool CanHandle(GameData game) =>
            game != null &&
            string.Equals(game.Platform, "EA", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(game.AppId);

        public async Task<GameAchievementSet> GetAsync(GameData game, CancellationToken ct)
        {
            if (game == null) return GameAchievementSet.Empty("EA");

            string accessToken = string.Empty;
            string personaId = string.Empty;
            try
            {
                // A delegate that throws is treated like one that returns blanks.
                var (tok, persona) = _getCreds();
                accessToken = tok ?? string.Empty;
                personaId = persona ?? string.Empty;
            }
            catch { accessToken = string.Empty; personaId = string.Empty; }

            if (string.IsNullOrWhiteSpace(accessToken) || string.IsNullOrWhiteSpace(personaId))
            {
                try
                {
                    var stored = PlatformCredentialStore.TryLoad("EA");
                    if (stored != null)
                    {
                        // Each value is filled separately, so a token from the delegate can be
                        // paired with a stored persona id.
                        if (string.IsNullOrWhiteSpace(accessToken)) accessToken = stored.AccessToken ?? string.Empty;
                        if (string.IsNullOrWhiteSpace(personaId)) personaId = stored.PersonaId ?? string.Empty;
                    }
                }
                catch { }
            }

            if (string.IsNullOrWhiteSpace(accessToken) || string.IsNullOrWhiteSpace(personaId))
                return GameAchievementSet.Empty("EA", GameAchievementStatus.NotSignedIn);

            IReadOnlyList<EaJunoClient.EaAchievementDetail> details;
            try
            {
                var juno = new EaJunoClient();
                details = await juno.GetGameAchievementDetailsAsync(accessToken, game.AppId, personaId).ConfigureAwait(false);
            }
            catch
            {
                return GameAchievementSet.Empty("EA", GameAchievementStatus.Unavailable);
            }

            if (details == null || details.Count == 0)
                return GameAchievementSet.Empty("EA", GameAchievementStatus.None);

            var entries = new List<GameAchievementEntry>(details.Count);
            foreach (var d in details)
            {
                // One icon URL fills both states, so AchievementIconStore downloads it once, as
                // the earned file.
                entries.Add(new GameAchievementEntry
                {
                    Id = d.Id,
                    Name = d.Name,
                    Description = d.Description ?? string.Empty,
                    EarnedIconUrl = d.IconUrl ?? string.Empty,
                    LockedIconUrl = d.IconUrl ?? string.Empty,
                    IsEarned = d.IsUnlocked,
                    UnlockedAt = d.UnlockedUtc,
                    IsHidden = d.IsHidden
                });
            }

            // The counts come from the entries, e.g. 3 unlocked out of 10 gives EarnedCount 3 and
            // TotalCount 10.
            int earned = entries.Count(e => e.IsEarned);
            return new GameAchievementSet
            {
                Platform = "EA",
                Status = GameAchievementStatus.Ok,
                Entries = entries,
                EarnedCount = earned,
                TotalCount = entries.Count
            };
        }
    }
}
