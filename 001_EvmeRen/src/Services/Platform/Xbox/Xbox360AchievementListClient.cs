using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models;

namespace EvmeRen.Services.Platform.Xbox
{
    /// <summary>
    /// Pulls an Xbox 360 title's achievement list from the achievements service's legacy contract
    /// (<b>x-xbl-contract-version: 1</b>) and maps it to <see cref="GameAchievementEntry"/> rows.
    /// The legacy rows carry an <c>unlocked</c> flag and an <c>imageId</c> in place of the modern
    /// progressState and mediaAssets; the icon url is built from the title id and the image id.
    /// Same outcome shape as <see cref="XboxAchievementListClient"/>: failures are absorbed and
    /// surface through <see cref="FetchStatus"/>.
    /// </summary>
    public sealed class Xbox360AchievementListClient
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public enum FetchStatus { Ok, None, NotSignedIn, Error }

        public sealed record Result(FetchStatus Status, IReadOnlyList<GameAchievementEntry> Entries)
        {
            public static Result Of(FetchStatus s) => new(s, Array.Empty<GameAchievementEntry>());
        }

        /// <summary>Fetch the full list for one (decimal) title id.</summary>
        public async Task<Result> FetchAsync(string xuid, string authHeader, string titleId, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(xuid) || string.IsNullOrWhiteSpace(authHeader)) return Result.Of(FetchStatus.NotSignedIn);
            if (string.IsNullOrWhiteSpace(titleId)) return Result.Of(FetchStatus.None);

            string body;
            try
            {
                string url = $"https://achievements.xboxlive.com/users/xuid({xuid})/achievements?titleId={titleId}&maxItems=1000";
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.TryAddWithoutValidation("Authorization", authHeader);
                req.Headers.TryAddWithoutValidation("x-xbl-contract-version", "1");
                req.Headers.TryAddWithoutValidation("Accept-Language", "en-US");
                using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) return Result.Of(FetchStatus.Error);
                body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            }
            catch { return Result.Of(FetchStatus.Error); }

            return Parse(body, titleId);
        }

        /// <summary>Maps a legacy achievements body; a body without rows is None, bad JSON is Error.</summary>
        public static Result Parse(string body, string titleId)
        {
            if (string.IsNullOrWhiteSpace(body)) return Result.Of(FetchStatus.Error);
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (!doc.RootElement.TryGetProperty("achievements", out var arr) || arr.ValueKind != JsonValueKind.Array
                    || arr.GetArrayLength() == 0)
                    return Result.Of(FetchStatus.None);

                long.TryParse(titleId, NumberStyles.Integer, CultureInfo.InvariantCulture, out long titleNum);
                var entries = new List<GameAchievementEntry>(arr.GetArrayLength());
                foreach (var a in arr.EnumerateArray())
                {
                    string id = a.TryGetProperty("id", out var idEl) ? idEl.ToString() : string.Empty;
                    string name = GetStr(a, "name");
                    string desc = GetStr(a, "description");
                    if (string.IsNullOrEmpty(desc)) desc = GetStr(a, "lockedDescription");
                    bool earned = a.TryGetProperty("unlocked", out var u) && u.ValueKind == JsonValueKind.True;

                    string icon = string.Empty;
                    if (titleNum > 0 && a.TryGetProperty("imageId", out var img) && img.TryGetInt64(out long imageId) && imageId > 0)
                        icon = $"https://image-ssl.xboxlive.com/global/t.{titleNum:x8}/ach/0/{imageId:x}";

                    DateTime? when = null;
                    string ts = GetStr(a, "timeUnlocked");
                    if (earned && DateTime.TryParse(ts, CultureInfo.InvariantCulture,
                            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt) && dt.Year > 1)
                        when = dt.ToLocalTime();

                    entries.Add(new GameAchievementEntry
                    {
                        Id = !string.IsNullOrEmpty(id) ? id : name,
                        Name = name,
                        Description = desc,
                        EarnedIconUrl = icon,
                        LockedIconUrl = icon,
                        IsEarned = earned,
                        UnlockedAt = when,
                        IsHidden = a.TryGetProperty("isSecret", out var s) && s.ValueKind == JsonValueKind.True,
                    });
                }
                return new Result(FetchStatus.Ok, entries);
            }
            catch { return Result.Of(FetchStatus.Error); }
        }

        private static string GetStr(JsonElement el, string prop)
            => el.ValueKind == JsonValueKind.Object && el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() ?? string.Empty
                : string.Empty;
    }
}
