using System;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Linq;
using EvmeRen.Helpers;
using EvmeRen.Models;

namespace EvmeRen.Services.Platform
{
    /// <summary>A Steam profile's public face: name, avatar, country, join date and privacy state.</summary>
    public sealed class SteamPlayerSummary
    {
        public string SteamId { get; set; } = string.Empty;
        public string ProfileName { get; set; } = string.Empty;
        public string AvatarUrl { get; set; } = string.Empty;
        /// <summary>The community profile page: the custom /id/ address when the profile has one.</summary>
        public string ProfileUrl { get; set; } = string.Empty;
        public string CountryCode { get; set; } = string.Empty;
        public string CountryFlagUrl { get; set; } = string.Empty;
        public string MemberSince { get; set; } = string.Empty;
        /// <summary>"public", "friendsonly" or "private"; empty when unknown.</summary>
        public string PrivacyState { get; set; } = string.Empty;
    }

    /// <summary>
    /// Steam lookups for the library: finding an app by name, filling a game's store details and
    /// news, and reading a profile's summary and privacy. Store and news data come from Steam's
    /// keyless endpoints; a profile is read from its public XML page, or from the Web API when a
    /// sign-in access token is given.
    /// </summary>
    public partial class SteamManager
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        public Task<string?> FetchSteamAppIdAsync(string gameName)
            => string.IsNullOrWhiteSpace(gameName) ? Task.FromResult<string?>(null) : SteamMetadataHelper.FindAppIdAsync(gameName);

        /// <summary>Store details, news and (when missing) the header image for a game found by app id.</summary>
        public async Task FetchSteamMetadataAsync(string appId, GameData gameData)
        {
            if (gameData == null || string.IsNullOrWhiteSpace(appId)) return;
            var details = await SteamMetadataHelper.FetchByAppIdAsync(appId).ConfigureAwait(false);
            if (details == null) return;
            await SteamMetadataHelper.FillNewsAsync(appId, details).ConfigureAwait(false);
            Apply(gameData, details);
            if (string.IsNullOrWhiteSpace(gameData.AppId)) gameData.AppId = appId.Trim();
            if (string.IsNullOrWhiteSpace(gameData.HeaderImagePath) && !string.IsNullOrWhiteSpace(details.HeaderImageUrl))
            {
                try
                {
                    string? saved = await ImageStorageService.FetchAndSaveImageAsync(details.HeaderImageUrl, gameData.Name, "header", "jpg").ConfigureAwait(false);
                    if (!string.IsNullOrWhiteSpace(saved)) gameData.HeaderImagePath = saved;
                }
                catch { }
            }
        }

        public Task FetchSteamGameDetailsAsync(int appId, GameData gameData)
            => FetchSteamGameDetailsAsync(appId.ToString(CultureInfo.InvariantCulture), gameData);

        /// <summary>Fills the store fields the game still has blank.</summary>
        public async Task FetchSteamGameDetailsAsync(string appId, GameData gameData)
        {
            if (gameData == null || string.IsNullOrWhiteSpace(appId)) return;
            var details = await SteamMetadataHelper.FetchByAppIdAsync(appId).ConfigureAwait(false);
            if (details != null) Apply(gameData, details);
        }

        public Task FetchSteamGameNewsAsync(int appId, GameData gameData)
            => FetchSteamGameNewsAsync(appId.ToString(CultureInfo.InvariantCulture), gameData);

        /// <summary>The latest announcement and outside article for the game.</summary>
        public async Task FetchSteamGameNewsAsync(string appId, GameData gameData)
        {
            if (gameData == null || string.IsNullOrWhiteSpace(appId)) return;
            var details = new SteamMetadataHelper.SteamGameDetails();
            await SteamMetadataHelper.FillNewsAsync(appId, details).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(details.NewsHeadline))
            {
                gameData.NewsHeadline = details.NewsHeadline;
                gameData.NewsLink = details.NewsLink;
                gameData.LatestNewsDescription = details.LatestNewsDescription;
                gameData.NewsDate = details.NewsDate;
            }
            if (!string.IsNullOrWhiteSpace(details.LatestArticleHeadline))
            {
                gameData.LatestArticleHeadline = details.LatestArticleHeadline;
                gameData.LatestArticleLink = details.LatestArticleLink;
                gameData.LatestArticleDescription = details.LatestArticleDescription;
                gameData.LatestArticleDate = details.LatestArticleDate;
            }
        }

        /// <summary>
        /// The profile summary for a SteamID64, null when it can't be read. With an access token
        /// the Web API answers (it carries the country); without one the public profile XML does.
        /// </summary>
        public async Task<SteamPlayerSummary?> FetchSteamPlayerSummaryAsync(string steamId, string? accessToken = null)
        {
            if (string.IsNullOrWhiteSpace(steamId)) return null;
            if (!string.IsNullOrWhiteSpace(accessToken))
            {
                var fromApi = await FromWebApiAsync(steamId.Trim(), accessToken!).ConfigureAwait(false);
                if (fromApi != null) return fromApi;
            }
            return await FromProfileXmlAsync(steamId.Trim()).ConfigureAwait(false);
        }

        /// <summary>"public", "friendsonly" or "private" from the profile page; empty when unknown.</summary>
        public async Task<string> FetchSteamProfilePrivacyAsync(string steamId)
        {
            var summary = await FromProfileXmlAsync((steamId ?? string.Empty).Trim()).ConfigureAwait(false);
            return summary?.PrivacyState ?? string.Empty;
        }

        private static async Task<SteamPlayerSummary?> FromWebApiAsync(string steamId, string accessToken)
        {
            try
            {
                string url = "https://api.steampowered.com/ISteamUser/GetPlayerSummaries/v2/?access_token="
                             + Uri.EscapeDataString(accessToken) + "&steamids=" + Uri.EscapeDataString(steamId);
                string json = await Http.GetStringAsync(url).ConfigureAwait(false);
                return ParsePlayerSummaries(json, steamId);
            }
            catch { return null; }
        }

        internal static SteamPlayerSummary? ParsePlayerSummaries(string json, string steamId)
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("response", out var resp)
                || !resp.TryGetProperty("players", out var players) || players.ValueKind != JsonValueKind.Array) return null;
            foreach (var p in players.EnumerateArray())
            {
                if (!string.Equals(Str(p, "steamid"), steamId, StringComparison.Ordinal)) continue;
                var s = new SteamPlayerSummary
                {
                    SteamId = steamId,
                    ProfileName = Str(p, "personaname"),
                    AvatarUrl = Str(p, "avatarfull"),
                    ProfileUrl = Str(p, "profileurl"),
                    CountryCode = Str(p, "loccountrycode").ToUpperInvariant(),
                };
                if (p.TryGetProperty("communityvisibilitystate", out var vis) && vis.ValueKind == JsonValueKind.Number)
                    s.PrivacyState = vis.GetInt32() == 3 ? "public" : "private";
                if (p.TryGetProperty("timecreated", out var created) && created.ValueKind == JsonValueKind.Number)
                    s.MemberSince = DateTimeOffset.FromUnixTimeSeconds(created.GetInt64()).UtcDateTime.ToString("MMMM d, yyyy", CultureInfo.InvariantCulture);
                s.CountryFlagUrl = FlagUrl(s.CountryCode);
                return s;
            }
            return null;
        }

        private static async Task<SteamPlayerSummary?> FromProfileXmlAsync(string steamId)
        {
            if (string.IsNullOrEmpty(steamId)) return null;
            try
            {
                string xml = await Http.GetStringAsync("https://steamcommunity.com/profiles/" + Uri.EscapeDataString(steamId) + "/?xml=1").ConfigureAwait(false);
                return ParseProfileXml(xml, steamId);
            }
            catch { return null; }
        }

        internal static SteamPlayerSummary? ParseProfileXml(string xml, string steamId)
        {
            var root = XDocument.Parse(xml).Root;
            if (root == null || root.Name.LocalName != "profile") return null;
            string Value(string name) => (root.Element(name)?.Value ?? string.Empty).Trim();
            return new SteamPlayerSummary
            {
                SteamId = steamId,
                ProfileName = Value("steamID"),
                AvatarUrl = Value("avatarFull"),
                ProfileUrl = Value("customURL").Length > 0
                    ? "https://steamcommunity.com/id/" + Value("customURL") + "/"
                    : "https://steamcommunity.com/profiles/" + steamId + "/",
                MemberSince = Value("memberSince"),
                PrivacyState = Value("privacyState").ToLowerInvariant(),
            };
        }

        private static string FlagUrl(string countryCode)
            => string.IsNullOrWhiteSpace(countryCode) ? string.Empty : $"https://flagcdn.com/w40/{countryCode.ToLowerInvariant()}.png";

        /// <summary>Copies the store facts into the game's blank fields; a set field is never overwritten.</summary>
        private static void Apply(GameData game, SteamMetadataHelper.SteamGameDetails d)
        {
            static bool Blank(string? v) => string.IsNullOrWhiteSpace(v) || string.Equals(v.Trim(), "N/A", StringComparison.OrdinalIgnoreCase)
                                           || string.Equals(v.Trim(), "No description available.", StringComparison.OrdinalIgnoreCase);
            if (Blank(game.Description) && !Blank(d.Description)) game.Description = d.Description;
            if (Blank(game.LongDescription) && !Blank(d.Description)) game.LongDescription = d.Description;
            if (Blank(game.Developer) && !Blank(d.Developer)) game.Developer = d.Developer;
            if (Blank(game.Publisher) && !Blank(d.Publisher)) game.Publisher = d.Publisher;
            if (Blank(game.Genre) && !Blank(d.Genre)) game.Genre = d.Genre;
            if (Blank(game.ReleaseDate) && !Blank(d.ReleaseDate))
            {
                game.ReleaseDate = d.ReleaseDate;
                game.ReleaseYear = UtilityHelpers.ExtractYearFromFormattedDate(d.ReleaseDate);
            }
            if (Blank(game.MetacriticScore) && !Blank(d.MetacriticScore)) game.MetacriticScore = d.MetacriticScore;
            if (Blank(game.MetacriticUrl) && !Blank(d.MetacriticUrl)) game.MetacriticUrl = d.MetacriticUrl;
            if (Blank(game.GamePrice) && !Blank(d.GamePrice)) game.GamePrice = d.GamePrice;
            if (Blank(game.GameWebsite) && !Blank(d.GameWebsite)) game.GameWebsite = d.GameWebsite;
            if (Blank(game.ControllerSupport) && !Blank(d.ControllerSupport)) game.ControllerSupport = d.ControllerSupport;
            if (Blank(game.GameMode) && !Blank(d.GameMode)) game.GameMode = d.GameMode;
            if (Blank(game.GameModes) && !Blank(d.GameModes)) game.GameModes = d.GameModes;
            if (d.SupportsPlayingTogether) game.SupportsPlayingTogether = true;
            if (Blank(game.StoreContentType) && !Blank(d.Type)) game.StoreContentType = d.Type;
            if (Blank(game.NewsHeadline) && !Blank(d.NewsHeadline))
            {
                game.NewsHeadline = d.NewsHeadline; game.NewsLink = d.NewsLink; game.LatestNewsDescription = d.LatestNewsDescription; game.NewsDate = d.NewsDate;
            }
            if (Blank(game.LatestArticleHeadline) && !Blank(d.LatestArticleHeadline))
            {
                game.LatestArticleHeadline = d.LatestArticleHeadline; game.LatestArticleLink = d.LatestArticleLink;
                game.LatestArticleDescription = d.LatestArticleDescription; game.LatestArticleDate = d.LatestArticleDate;
            }
        }

        private static string Str(JsonElement obj, string name)
            => obj.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? (p.GetString() ?? string.Empty).Trim() : string.Empty;
    }
}
