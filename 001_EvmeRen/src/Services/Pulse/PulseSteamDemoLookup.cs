using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models.Pulse;

namespace EvmeRen.Services.Pulse
{
    /// <summary>
    /// What is known this session about a Steam game's free demo: its demo app id, or known to
    /// have none. An app id that was never looked up is absent.
    /// </summary>
    public static class PulseSteamDemoCache
    {
        private static readonly ConcurrentDictionary<int, int?> Known = new();

        /// <summary>True when the app was looked up; <paramref name="demoAppId"/> is null when it has no demo.</summary>
        public static bool TryGet(int appId, out int? demoAppId) => Known.TryGetValue(appId, out demoAppId);

        internal static void Set(int appId, int? demoAppId) => Known[appId] = demoAppId;
    }

    /// <summary>
    /// Looks up a Steam game's demo in its store record (the "demos" list of the app details),
    /// one request per app per session, and remembers the answer in <see cref="PulseSteamDemoCache"/>.
    /// </summary>
    public static class PulseSteamDemoLookup
    {
        private static readonly ConcurrentDictionary<int, Task<int?>> InFlight = new();

        public static Task<int?> GetOrFetchAsync(int steamAppId)
        {
            if (steamAppId <= 0) return Task.FromResult<int?>(null);
            if (PulseSteamDemoCache.TryGet(steamAppId, out int? known)) return Task.FromResult(known);
            return InFlight.GetOrAdd(steamAppId, FetchAsync);
        }

        /// <summary>Starts lookups for the Steam games among the results, without waiting.</summary>
        public static void Prefetch(IEnumerable<PulseSearchResult> results)
        {
            if (results == null) return;
            foreach (var r in results)
            {
                if (r == null) continue;
                if (int.TryParse(SteamAppIdOf(r), NumberStyles.None, CultureInfo.InvariantCulture, out int appId))
                    _ = GetOrFetchAsync(appId);
            }
        }

        /// <summary>A Steam hit's numeric store id, else a Steam library copy's app id; empty otherwise.</summary>
        internal static string SteamAppIdOf(PulseSearchResult r)
        {
            bool steamHit = string.Equals(r.ExternalStore, "Steam", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(r.Platform, "Steam", StringComparison.OrdinalIgnoreCase);
            string ext = (r.ExternalId ?? string.Empty).Trim();
            if (steamHit && IsDigits(ext)) return ext;
            var lib = r.LibraryGame;
            if (lib != null && string.Equals(lib.Platform, "Steam", StringComparison.OrdinalIgnoreCase))
            {
                string app = (lib.AppId ?? string.Empty).Trim();
                if (IsDigits(app)) return app;
            }
            return string.Empty;
        }

        private static async Task<int?> FetchAsync(int appId)
        {
            try
            {
                string id = appId.ToString(CultureInfo.InvariantCulture);
                var data = await PulseGameDetailsFetcher.AppDataAsync(id, CancellationToken.None).ConfigureAwait(false);
                if (data == null) return null;   // unreadable: not remembered, so a later open asks again
                int? demo = DemoOf(data.Value);
                PulseSteamDemoCache.Set(appId, demo);
                return demo;
            }
            catch { return null; }
            finally { InFlight.TryRemove(appId, out _); }
        }

        /// <summary>The first demo's app id of a store record; null when it lists none.</summary>
        public static int? DemoOf(JsonElement data)
        {
            if (!data.TryGetProperty("demos", out var demos) || demos.ValueKind != JsonValueKind.Array) return null;
            foreach (var d in demos.EnumerateArray())
                if (d.TryGetProperty("appid", out var a) && a.TryGetInt32(out int demoId) && demoId > 0) return demoId;
            return null;
        }

        private static bool IsDigits(string s)
        {
            if (s.Length == 0) return false;
            foreach (char c in s) if (c < '0' || c > '9') return false;
            return true;
        }
    }
}
