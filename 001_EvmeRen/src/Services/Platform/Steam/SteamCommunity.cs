using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using EvmeRen.Models;

namespace EvmeRen.Services.Platform.Steam
{
    internal static class SteamCommunityHttp
    {
        internal static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        internal static async Task<string?> GetAsync(string url, CancellationToken ct = default)
        {
            try
            {
                using var resp = await Http.GetAsync(url, ct).ConfigureAwait(false);
                return resp.IsSuccessStatusCode ? await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false) : null;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { return null; }
        }
    }

    /// <summary>
    /// A profile's achievements for one game from its public stats page
    /// (steamcommunity.com/profiles/&lt;id&gt;/stats/&lt;appid&gt;/achievements/?xml=1).
    /// </summary>
    public sealed class SteamAchievementListClient
    {
        public enum FetchStatus { Ok, None, Private, Failed }

        public sealed class FetchResult
        {
            public FetchStatus Status { get; init; }
            public List<GameAchievementEntry> Entries { get; init; } = new();
        }

        public async Task<FetchResult> FetchAsync(string steamId, string appId, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(steamId) || string.IsNullOrWhiteSpace(appId)) return new FetchResult { Status = FetchStatus.Failed };
            string? xml = await SteamCommunityHttp.GetAsync(
                "https://steamcommunity.com/profiles/" + Uri.EscapeDataString(steamId.Trim()) + "/stats/" + Uri.EscapeDataString(appId.Trim()) + "/achievements/?xml=1&l=english", ct).ConfigureAwait(false);
            return xml == null ? new FetchResult { Status = FetchStatus.Failed } : Parse(xml);
        }

        /// <summary>An error page saying private / not public is Private; other errors or no achievements are None.</summary>
        public static FetchResult Parse(string xml)
        {
            XElement? root;
            try { root = XDocument.Parse(xml).Root; }
            catch { return new FetchResult { Status = FetchStatus.Failed }; }
            if (root == null) return new FetchResult { Status = FetchStatus.Failed };
            string error = root.Element("error")?.Value ?? (root.Name.LocalName == "response" ? root.Element("error")?.Value ?? string.Empty : string.Empty);
            if (error.Length > 0)
                return new FetchResult { Status = error.Contains("private", StringComparison.OrdinalIgnoreCase) || error.Contains("not public", StringComparison.OrdinalIgnoreCase) ? FetchStatus.Private : FetchStatus.None };
            var list = new List<GameAchievementEntry>();
            foreach (var a in root.Element("achievements")?.Elements("achievement") ?? Enumerable.Empty<XElement>())
            {
                bool closed = (string?)a.Attribute("closed") == "1";
                DateTime? when = long.TryParse(a.Element("unlockTimestamp")?.Value, out long ts) && ts > 0
                    ? DateTimeOffset.FromUnixTimeSeconds(ts).UtcDateTime : null;
                list.Add(new GameAchievementEntry
                {
                    Id = (a.Element("apiname")?.Value ?? a.Element("name")?.Value ?? string.Empty).Trim(),
                    Name = (a.Element("name")?.Value ?? string.Empty).Trim(),
                    Description = (a.Element("description")?.Value ?? string.Empty).Trim(),
                    EarnedIconUrl = (a.Element("iconClosed")?.Value ?? string.Empty).Trim(),
                    LockedIconUrl = (a.Element("iconOpen")?.Value ?? string.Empty).Trim(),
                    IsEarned = closed,
                    UnlockedAt = closed ? when : null,
                });
            }
            return new FetchResult { Status = list.Count > 0 ? FetchStatus.Ok : FetchStatus.None, Entries = list };
        }
    }

    /// <summary>Earned / total achievement counts of a game for a profile, from the same public stats page.</summary>
    public sealed class SteamAchievementProgressClient
    {
        private readonly SteamAchievementListClient _list = new();

        public sealed class Progress
        {
            public bool Ok { get; init; }
            public int Total { get; init; }
            public int Unlocked { get; init; }
        }

        public async Task<Progress> FetchAsync(string steamId, string appId, CancellationToken ct = default)
        {
            var result = await _list.FetchAsync(steamId, appId, ct).ConfigureAwait(false);
            if (result.Status != SteamAchievementListClient.FetchStatus.Ok) return new Progress { Ok = false };
            return new Progress { Ok = true, Total = result.Entries.Count, Unlocked = result.Entries.Count(e => e.IsEarned) };
        }
    }

    /// <summary>Which achievements of a game are hidden (api name to flag), from the Web API schema with a sign-in access token.</summary>
    public sealed class SteamAchievementSchemaClient
    {
        public async Task<Dictionary<string, bool>> FetchAsync(string accessToken, string appId, CancellationToken ct = default)
        {
            var map = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(accessToken) || string.IsNullOrWhiteSpace(appId)) return map;
            string? json = await SteamCommunityHttp.GetAsync("https://api.steampowered.com/ISteamUserStats/GetSchemaForGame/v2/?access_token="
                + Uri.EscapeDataString(accessToken) + "&appid=" + Uri.EscapeDataString(appId.Trim()), ct).ConfigureAwait(false);
            if (json == null) return map;
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("game", out var game) && game.TryGetProperty("availableGameStats", out var stats)
                    && stats.TryGetProperty("achievements", out var achs) && achs.ValueKind == JsonValueKind.Array)
                {
                    foreach (var a in achs.EnumerateArray())
                    {
                        if (!a.TryGetProperty("name", out var n) || n.ValueKind != JsonValueKind.String) continue;
                        bool hidden = a.TryGetProperty("hidden", out var h) && h.ValueKind == JsonValueKind.Number && h.GetInt32() == 1;
                        map[n.GetString()!] = hidden;
                    }
                }
            }
            catch { }
            return map;
        }
    }

    /// <summary>Whether a profile and its game details are public, which the owned-games import needs.</summary>
    public static class SteamPrivacyChecker
    {
        public sealed class SteamPrivacyResult
        {
            public bool ProfilePublic { get; set; }
            public bool GameDetailsPublic { get; set; }
            /// <summary>False when either page could not be read, so nothing is known.</summary>
            public bool Determined { get; set; }
            public bool AllPublic => ProfilePublic && GameDetailsPublic;
        }

        public static async Task<SteamPrivacyResult> CheckAsync(string steamId64)
        {
            var result = new SteamPrivacyResult();
            if (string.IsNullOrWhiteSpace(steamId64)) return result;
            string id = Uri.EscapeDataString(steamId64.Trim());
            string? profile = await SteamCommunityHttp.GetAsync("https://steamcommunity.com/profiles/" + id + "/?xml=1").ConfigureAwait(false);
            string? games = await SteamCommunityHttp.GetAsync("https://steamcommunity.com/profiles/" + id + "/games/?tab=all&xml=1").ConfigureAwait(false);
            return Evaluate(profile, games);
        }

        public static SteamPrivacyResult Evaluate(string? profileXml, string? gamesXml)
        {
            var result = new SteamPrivacyResult();
            try
            {
                var profile = profileXml == null ? null : XDocument.Parse(profileXml).Root;
                var games = gamesXml == null ? null : XDocument.Parse(gamesXml).Root;
                if (profile == null || games == null) return result;
                result.ProfilePublic = string.Equals(profile.Element("privacyState")?.Value?.Trim(), "public", StringComparison.OrdinalIgnoreCase);
                result.GameDetailsPublic = games.Element("error") == null && games.Element("games") != null;
                result.Determined = true;
            }
            catch { }
            return result;
        }
    }

    /// <summary>
    /// The games of the Steam accounts used on this PC with their playtime, read from Steam's own
    /// files: each account's userdata\&lt;id&gt;\config\localconfig.vdf (apps and Playtime minutes)
    /// and, for names, the library app manifests.
    /// </summary>
    public sealed class LocalSteamLibraryReader
    {
        public IReadOnlyList<string>? LibraryRootsOverride { get; init; }

        public List<(int AppId, string Name, int Minutes)> ReadOwnedGames()
        {
            var minutes = new Dictionary<int, int>();
            var names = new Dictionary<int, string>();
            var roots = LibraryRootsOverride ?? SteamLibraryLocator.GetLibraryRoots();
            foreach (string root in roots)
            {
                try
                {
                    string steamapps = Path.Combine(root, "steamapps");
                    if (Directory.Exists(steamapps))
                        foreach (string acf in Directory.GetFiles(steamapps, "appmanifest_*.acf"))
                        {
                            var f = Helpers.SteamHelper.ParseAcfManifest(acf);
                            if (f.TryGetValue("appid", out var a) && int.TryParse(a, out int appId) && f.TryGetValue("name", out var n) && !string.IsNullOrWhiteSpace(n))
                                names[appId] = n;
                        }
                    string userdata = Path.Combine(root, "userdata");
                    if (!Directory.Exists(userdata)) continue;
                    foreach (string account in Directory.GetDirectories(userdata))
                    {
                        string config = Path.Combine(account, "config", "localconfig.vdf");
                        if (!File.Exists(config)) continue;
                        foreach (var (appId, mins) in ParseLocalConfigPlaytime(File.ReadAllText(config)))
                            minutes[appId] = Math.Max(minutes.TryGetValue(appId, out int m) ? m : 0, mins);
                    }
                }
                catch { }
            }
            return minutes.Keys.Union(names.Keys)
                .Select(id => (id, names.TryGetValue(id, out var n) ? n : string.Empty, minutes.TryGetValue(id, out int m) ? m : 0))
                .Where(x => x.Item2.Length > 0 || x.Item3 > 0)
                .OrderBy(x => x.Item1).ToList();
        }

        /// <summary>Each app under Software\Valve\Steam\apps (any case) with its Playtime value in minutes.</summary>
        public static List<(int AppId, int Minutes)> ParseLocalConfigPlaytime(string vdf)
        {
            var result = new List<(int, int)>();
            using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(vdf));
            var root = ValveKeyValue.KVSerializer.Create(ValveKeyValue.KVSerializationFormat.KeyValues1Text).Deserialize(stream);
            ValveKeyValue.KVObject? node = root;
            foreach (string key in new[] { "Software", "Valve", "Steam", "apps" })
            {
                node = node?.Children.FirstOrDefault(c => string.Equals(c.Name, key, StringComparison.OrdinalIgnoreCase));
                if (node == null) return result;
            }
            foreach (var app in node.Children)
            {
                if (!int.TryParse(app.Name, out int appId)) continue;
                var playtime = app.Children.FirstOrDefault(c => string.Equals(c.Name, "Playtime", StringComparison.OrdinalIgnoreCase));
                if (playtime != null && int.TryParse(playtime.Value?.ToString(CultureInfo.InvariantCulture), out int mins) && mins > 0)
                    result.Add((appId, mins));
            }
            return result;
        }
    }
}
