/*
 * Returns a platform's saved credentials apart from the primary account, for a sweep over extra
 * linked accounts. Every stored credential is loaded; nulls and those with a blank account key are
 * skipped, and only the first credential per key is kept. Keys are compared in any letter case,
 * and a key equal to the trimmed primary id is left out. A failure returns whatever had been
 * collected so far.
 */
using System;
using System.Collections.Generic;
using EvmeRen.Services.GameAdding;
using EvmeRen.ViewModels;

namespace EvmeRen.Services.Platform
{
    public static class LinkedAccountsForSweep
    {
        public static IReadOnlyList<PlatformCredentials> Extras(string platform, string? primaryAccountId)
        {
            List<PlatformCredentials> result = new List<PlatformCredentials>();
            try
            {
                IReadOnlyList<PlatformCredentials>? all = PlatformCredentialStore.TryLoadAll(platform);
                if (all == null || all.Count == 0)
                {
                    return result;
                }

                string primaryKey = (primaryAccountId ?? string.Empty).Trim();
                // Seeding the set with the primary key excludes that account. For example, with
                // primary "Abc", keys "abc", "Def" and "DEF" return only the "Def" credential.
                HashSet<string?> seen = new HashSet<string?>(StringComparer.OrdinalIgnoreCase);
                if (primaryKey.Length > 0)
                {
                    seen.Add(primaryKey);
                }

                foreach (PlatformCredentials c in all)
                {
                    if (c == null)
                    {
                        continue;
                    }
                    string key = MultiPlatformAuthViewModel.AccountKey(c);
                    if (string.IsNullOrWhiteSpace(key))
                    {
                        continue;
                    }
                    if (!seen.Add(key))
                    {
                        continue;
                    }
                    result.Add(c);
                }
            }
            catch
            {
            }

            return result;
        }
    }
}
