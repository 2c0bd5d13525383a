using System;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Finds Steam game names stored in another script (a store region's local title) and looks up
    /// the English store name for them.
    /// </summary>
    public static class SteamEnglishTitleResolver
    {
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>
        /// True when the name holds a letter outside the Latin script (Cyrillic, Greek, CJK, Hangul,
        /// Arabic, Hebrew, Thai and the like). Digits, punctuation and accented Latin letters don't
        /// count, so "Pokémon" is not foreign and "Ведьмак 3" is.
        /// </summary>
        public static bool LooksForeign(string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            foreach (char ch in name)
            {
                if (!char.IsLetter(ch)) continue;
                // Basic Latin through Latin Extended-B and Latin Extended Additional.
                if (ch <= '\u024F' || (ch >= '\u1E00' && ch <= '\u1EFF')) continue;
                // Full-width Latin letters are Latin too.
                if (ch >= '\uFF21' && ch <= '\uFF5A') continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The English store name of the app, or the current name when the store has none or can't
        /// be reached.
        /// </summary>
        public static async Task<string> ResolveAsync(string? appId, string current)
        {
            if (string.IsNullOrWhiteSpace(appId) || !long.TryParse(appId, NumberStyles.None, CultureInfo.InvariantCulture, out _))
                return current;
            try
            {
                var url = $"https://store.steampowered.com/api/appdetails?appids={appId}&l=english&filters=basic";
                using var response = await _httpClient.GetAsync(url).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode) return current;
                using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                if (doc.RootElement.TryGetProperty(appId, out var app)
                    && app.TryGetProperty("success", out var ok) && ok.ValueKind == JsonValueKind.True
                    && app.TryGetProperty("data", out var data)
                    && data.TryGetProperty("name", out var nameElement))
                {
                    string name = nameElement.GetString()?.Trim() ?? string.Empty;
                    if (name.Length > 0) return name;
                }
            }
            catch { }
            return current;
        }
    }
}
