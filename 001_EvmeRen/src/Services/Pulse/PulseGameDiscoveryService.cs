using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models.Pulse;
using EvmeRen.Services.Pulse.Discovery;

namespace EvmeRen.Services.Pulse
{
    /// <summary>
    /// Finds store games for the discovery rows: games of a genre, and games like a seed game.
    /// Draws from Steam's public store lists and matches on the genres and makers that
    /// <see cref="PulseCandidateFactsService"/> remembers for each listed game; games whose facts
    /// are not known yet are asked for in the background and join a later pass.
    /// </summary>
    public sealed class PulseGameDiscoveryService
    {
        public static PulseGameDiscoveryService Instance { get; } = new();

        /// <summary>How long a similar-games pass waits for the seed's own facts.</summary>
        private static readonly TimeSpan SeedFactsWait = TimeSpan.FromSeconds(5);

        private readonly PulseCandidateFactsService _facts;
        private readonly Func<CancellationToken, Task<List<PulseDiscoveredGame>>> _pool;

        private PulseGameDiscoveryService()
            : this(PulseCandidateFactsService.Instance, SteamStoreDiscoverySource.AllAsync) { }

        internal PulseGameDiscoveryService(PulseCandidateFactsService facts,
            Func<CancellationToken, Task<List<PulseDiscoveredGame>>> pool)
        {
            _facts = facts;
            _pool = pool;
        }

        /// <summary>
        /// Listed games of <paramref name="genre"/>, started at an offset of
        /// <paramref name="rotation"/> so each visit leads with different games.
        /// </summary>
        public async Task<List<PulseDiscoveredGame>> ByGenreAsync(string genre, int rotation, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(genre)) return new List<PulseDiscoveredGame>();
            var pool = await PoolWithFactsAsync(ct).ConfigureAwait(false);
            var matches = pool.Where(g => g.Genres.Contains(genre.Trim(), StringComparer.OrdinalIgnoreCase)).ToList();
            return Rotate(matches, rotation);
        }

        /// <summary>
        /// Up to <paramref name="max"/> listed games most like the seed: a shared maker counts
        /// most, then each shared genre. The seed itself and games sharing nothing are left out.
        /// </summary>
        public async Task<List<PulseDiscoveredGame>> SimilarToAsync(string seedTitle, string seedSteamAppId, int max, CancellationToken ct = default)
        {
            var result = new List<PulseDiscoveredGame>();
            if (max <= 0 || string.IsNullOrWhiteSpace(seedSteamAppId)) return result;
            var seedFacts = await SeedFactsAsync(seedSteamAppId.Trim(), ct).ConfigureAwait(false);
            if (seedFacts == null || seedFacts.IsEmpty) return result;

            var pool = await PoolWithFactsAsync(ct).ConfigureAwait(false);
            string seedKey = Helpers.Pulse.PulseTitleKey.Normalize(seedTitle);
            return pool
                .Where(g => g.SteamAppId != seedSteamAppId.Trim() && (seedKey.Length == 0 || g.NormalizedTitle != seedKey))
                .Select(g => (Game: g, Score: Similarity(seedFacts, g)))
                .Where(x => x.Score > 0)
                .OrderByDescending(x => x.Score)
                .Take(max)
                .Select(x => x.Game)
                .ToList();
        }

        /// <summary>A shared maker is worth three shared genres.</summary>
        internal static int Similarity(PulseCandidateFactsService.Facts seed, PulseDiscoveredGame game)
        {
            int makers = game.Makers.Count(m => seed.Makers.Contains(m, StringComparer.OrdinalIgnoreCase));
            int genres = game.Genres.Count(g => seed.Genres.Contains(g, StringComparer.OrdinalIgnoreCase));
            return makers * 3 + genres;
        }

        private async Task<List<PulseDiscoveredGame>> PoolWithFactsAsync(CancellationToken ct)
        {
            var pool = await _pool(ct).ConfigureAwait(false);
            var unknown = new List<string>();
            foreach (var g in pool)
            {
                var facts = _facts.TryGet(g.SteamAppId);
                if (facts == null) { unknown.Add(g.SteamAppId); continue; }
                g.Genres = new List<string>(facts.Genres);
                g.Makers = new List<string>(facts.Makers);
            }
            if (unknown.Count > 0) _facts.RequestInBackground(unknown);
            return pool;
        }

        private async Task<PulseCandidateFactsService.Facts?> SeedFactsAsync(string appId, CancellationToken ct)
        {
            var known = _facts.TryGet(appId);
            if (known != null) return known;
            var landed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler onRefreshed = (_, _) => { if (_facts.TryGet(appId) != null) landed.TrySetResult(true); };
            _facts.Refreshed += onRefreshed;
            try
            {
                _facts.RequestInBackground(new[] { appId });
                await Task.WhenAny(landed.Task, Task.Delay(SeedFactsWait, ct)).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            finally { _facts.Refreshed -= onRefreshed; }
            return _facts.TryGet(appId);
        }

        private static List<PulseDiscoveredGame> Rotate(List<PulseDiscoveredGame> list, int rotation)
        {
            if (list.Count < 2) return list;
            int start = (int)(((long)rotation % list.Count + list.Count) % list.Count);
            return list.Skip(start).Concat(list.Take(start)).ToList();
        }
    }
}
