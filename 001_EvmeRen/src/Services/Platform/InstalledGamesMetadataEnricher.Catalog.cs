using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models;
using EvmeRen.Services.Server;
using Microsoft.Extensions.DependencyInjection;

namespace EvmeRen.Services.Platform
{
    /// <summary>The community-catalog side of the enricher: batch prefill before enriching, and the contribution flush after.</summary>
    public partial class InstalledGamesMetadataEnricher
    {
        private static GameMetaCatalogClient? _catalog;
        private static GameMetaCatalogClient Catalog =>
            _catalog ??= new GameMetaCatalogClient(App.Services?.GetService<ServerAuthBridge>() ?? new ServerAuthBridge());

        /// <summary>
        /// One catalog lookup for every game with a platform and app id; records fill blank fields
        /// only. Returns how many games received something.
        /// </summary>
        public async Task<int> PrefillFromCatalogAsync(IReadOnlyList<GameData> games, Action<int, int>? progress, CancellationToken ct)
        {
            if (games == null || games.Count == 0) return 0;
            var keyed = games.Where(g => g != null && !string.IsNullOrWhiteSpace(g.Platform) && !string.IsNullOrWhiteSpace(g.AppId)).ToList();
            if (keyed.Count == 0) return 0;
            var found = await Catalog.LookupAsync(keyed.Select(g => (g.Platform, g.AppId)).ToList(), ct).ConfigureAwait(false);
            int filled = 0, done = 0;
            foreach (var game in keyed)
            {
                ct.ThrowIfCancellationRequested();
                if (found.TryGetValue(GameMetaCatalogClient.MakeKey(game.Platform, game.AppId), out var record) && record != null)
                {
                    bool any = false;
                    if (NeedsDescription(game) && !string.IsNullOrWhiteSpace(record.Description)) { game.Description = record.Description; game.LongDescription = record.Description; any = true; }
                    if (NeedsGenre(game) && !string.IsNullOrWhiteSpace(record.Genres)) { game.Genre = record.Genres; any = true; }
                    if (NeedsDeveloper(game) && !string.IsNullOrWhiteSpace(record.Developer)) { game.Developer = record.Developer; any = true; }
                    if (Blank(game.Publisher) && !string.IsNullOrWhiteSpace(record.Publisher)) { game.Publisher = record.Publisher; any = true; }
                    if (Blank(game.ReleaseDate) && record.ReleaseDateUtc.HasValue)
                    {
                        game.ReleaseDate = record.ReleaseDateUtc.Value.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                        game.ReleaseYear = record.ReleaseDateUtc.Value.Year.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        any = true;
                    }
                    if (any) filled++;
                }
                progress?.Invoke(++done, keyed.Count);
            }
            return filled;
        }

        /// <summary>Sends the queued contributions to the community catalog; what fails to send is dropped.</summary>
        public async Task FlushPendingContributionsAsync()
        {
            var records = TakePendingContributions();
            if (records.Count == 0) return;
            try { await Catalog.ContributeAsync(records).ConfigureAwait(false); }
            catch { }
        }
    }
}
