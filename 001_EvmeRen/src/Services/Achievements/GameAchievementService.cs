/*
 * Sends each achievement request to the first registered source whose CanHandle accepts the game,
 * in registration order. A CanHandle that throws is skipped. When no source matches, the result is
 * Unavailable, and a source that throws gives an empty set for the game's platform. _gate guards
 * the list, so registration and lookup can run on different threads.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models;

namespace EvmeRen.Services.Achievements
{
    public sealed class GameAchievementService
    {
        private readonly List<IGameAchievementSource> _sources = new();
        private readonly object _gate = new();

        public void Register(IGameAchievementSource source)
        {
            if (source == null) return;
            lock (_gate) { _sources.Add(source); }
        }

        private IGameAchievementSource Resolve(GameData game)
        {
            lock (_gate)
            {
                foreach (var s in _sources)
                {
                    try { if (s.CanHandle(game)) return s; }
                    catch { }
                }
            }
            return null;
        }

        public bool IsSupported(GameData game) => game != null && Resolve(game) != null;

        public async Task<GameAchievementSet> GetAsync(GameData game, CancellationToken ct)
        {
            // A null game gives an empty set with an empty platform.
            if (game == null) return GameAchievementSet.Empty(string.Empty);
            var source = Resolve(game);
            if (source == null) return GameAchievementSet.Empty(game.Platform ?? string.Empty, GameAchievementStatus.Unavailable);
            try
            {
                return await source.GetAsync(game, ct).ConfigureAwait(false);
            }
            catch
            {
                return GameAchievementSet.Empty(game.Platform ?? string.Empty);
            }
        }
    }
}
