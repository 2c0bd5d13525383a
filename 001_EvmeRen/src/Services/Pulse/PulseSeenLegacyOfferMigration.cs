/*
 * Carries over deal items that were marked seen in an older single-string settings value into the
 * seen store. It rebuilds each live tile's old-style key. For every tile whose old key is present,
 * it marks the tile's new title-and-store key as seen in the deal category. Any failure returns 0.
 */
using System.Collections.Generic;
using EvmeRen.Helpers.Pulse;
using EvmeRen.Models.Pulse;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Pulse
{
    public static class PulseSeenLegacyOfferMigration
    {
        /// <summary>
        /// Old keys are joined with the ASCII unit separator character.
        /// </summary>
        private const char LegacyKeySeparator = '\u001F';

        public static int ConvertDealsFromLiveTiles(IEnumerable<PulseDealTile> liveTiles)
        {
            if (liveTiles == null) return 0;
            try
            {
                // Legacy store (single string). NEVER write it back.
                var legacy = SettingsService.GetPulseSeenDealKeys();
                if (string.IsNullOrWhiteSpace(legacy)) return 0;

                var legacyKeys = new HashSet<string>(System.StringComparer.Ordinal);
                foreach (var rec in legacy.Split(LegacyKeySeparator))
                {
                    if (rec.Length > 0) legacyKeys.Add(rec);
                }
                if (legacyKeys.Count == 0) return 0;

                var converted = new List<string>();
                foreach (var t in liveTiles)
                {
                    if (t == null) continue;
                    var oldKey = LegacyOfferKey(t.Title, t.StoreDisplay);
                    if (oldKey.Length == 0 || !legacyKeys.Contains(oldKey)) continue;
                    var newKey = PulseSeenItemStore.MakeKey(t.Title, t.StoreDisplay);
                    if (newKey.Length > 0) converted.Add(newKey);
                }
                if (converted.Count == 0) return 0;

                // Returns how many converted keys were new to the store, not how many matched.
                return PulseSeenItemStore.Instance.MarkManySeen(PulseSeenItemStore.DealCategory, converted);
            }
            catch { return 0; }
        }


        /// <summary>
        /// Keeps only letters and digits, lower-cased, around an '@': title "Space Miner 2" at
        /// store "Shop One" gives "spaceminer2@shopone". If both parts give nothing, only "@"
        /// remains, and the method returns empty instead.
        /// </summary>
        private static string LegacyOfferKey(string? title, string? store)
        {
            var sb = new System.Text.StringBuilder(48);
            void App(string? s)
            {
                if (string.IsNullOrEmpty(s)) return;
                foreach (var c in s)
                    if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            }
            App(title);
            sb.Append('@');
            App(store);
            var k = sb.ToString();
            return k.Length > 1 ? k : string.Empty;
        }
    }
}
