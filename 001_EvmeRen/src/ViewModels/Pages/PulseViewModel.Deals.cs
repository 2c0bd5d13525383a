using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using EvmeRen.Helpers.Pulse;
using EvmeRen.Models.Pulse;

namespace EvmeRen.ViewModels.Pages
{
    public sealed partial class PulseViewModel
    {
        /// <summary>A wider deal list younger than this is counted as it is; an older one is fetched again.</summary>
        private static readonly TimeSpan WiderDealsCountMaxAge = TimeSpan.FromMinutes(10);

        /// <summary>
        /// The deal strip's "+N more deals" footer: the full catalog's size less the deals the
        /// collapsed row shows. Empty while the strip is expanded or nothing more is listed.
        /// </summary>
        public async Task<string> ResolveDealStripCountLabelAsync(PulseFrontPageSnapshot snapshot, bool expanded,
            IReadOnlyList<PulseDeal>? widerDeals, DateTime widerFetchedUtc)
        {
            if (expanded || snapshot == null) return string.Empty;
            int total = widerDeals != null && DateTime.UtcNow - widerFetchedUtc < WiderDealsCountMaxAge
                ? widerDeals.Count
                : (await GetAllDealsAsync().ConfigureAwait(true)).Count;
            return PulseDealRowRules.MoreDealsLabel(snapshot.Deals?.Count ?? 0, total);
        }
    }
}
