using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Models;

namespace EvmeRen.Services.Platform.Xbox
{
    /// <summary>
    /// Reads the account's Xbox 360 title history from the achievements service's legacy contract
    /// (<b>x-xbl-contract-version: 1</b>): the titles the modern title hub leaves out, with the
    /// earned achievement count and gamerscore. The legacy history carries no achievement total,
    /// so <see cref="XboxTitleInfo.TotalAchievementCount"/> stays 0 and callers backfill it per game.
    /// Failures give an empty list.
    /// </summary>
    public sealed class Xbox360HistoryClient
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public async Task<List<XboxTitleInfo>> GetXbox360TitlesAsync(string xuid, string authHeader)
        {
            if (string.IsNullOrWhiteSpace(xuid) || string.IsNullOrWhiteSpace(authHeader)) return new List<XboxTitleInfo>();
            try
            {
                string url = $"https://achievements.xboxlive.com/users/xuid({xuid})/history/titles?orderBy=unlockTime&maxItems=1000";
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.TryAddWithoutValidation("Authorization", authHeader);
                req.Headers.TryAddWithoutValidation("x-xbl-contract-version", "1");
                req.Headers.TryAddWithoutValidation("Accept-Language", "en-US");
                using var resp = await Http.SendAsync(req).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) return new List<XboxTitleInfo>();
                return ParseTitles(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
            }
            catch { return new List<XboxTitleInfo>(); }
        }

        /// <summary>Keeps the rows whose platform is Xbox 360 and that have a title id.</summary>
        public static List<XboxTitleInfo> ParseTitles(string body)
        {
            var list = new List<XboxTitleInfo>();
            using var doc = JsonDocument.Parse(body);
            if (!doc.RootElement.TryGetProperty("titles", out var arr) || arr.ValueKind != JsonValueKind.Array) return list;
            foreach (var t in arr.EnumerateArray())
            {
                if (!XboxEditionLabel.IsXbox360(GetStr(t, "platform"))) continue;
                string titleId = t.TryGetProperty("titleId", out var id) ? id.ToString() : string.Empty;
                if (string.IsNullOrWhiteSpace(titleId)) continue;
                DateTime? last = DateTime.TryParse(GetStr(t, "lastUnlock"), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt) ? dt : null;
                list.Add(new XboxTitleInfo
                {
                    TitleId = titleId,
                    Name = GetStr(t, "name"),
                    Type = "360Game",
                    IsGame = true,
                    IsXbox360 = true,
                    Devices = new List<string> { "Xbox360" },
                    UnlockedAchievementCount = GetInt(t, "earnedAchievements"),
                    CurrentGamerscore = GetInt(t, "currentGamerscore"),
                    TotalGamerscore = GetInt(t, "maxGamerscore"),
                    LastPlayedUtc = last,
                });
            }
            return list;
        }

        private static string GetStr(JsonElement el, string prop)
            => el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? string.Empty : string.Empty;

        private static int GetInt(JsonElement el, string prop)
            => el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n) ? n : 0;
    }
}
