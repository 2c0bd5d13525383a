using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Twitch;

namespace EvmeRen.Services.Completion
{
    /// <summary>
    /// Searches IGDB (api.igdb.com v4) for games by name, returning a small normalized
    /// list (name, developer, publisher, genre, year, description, cover, platforms)
    /// ready to pre-fill a tracking card. IGDB is a POST endpoint with an Apicalypse
    /// query string and needs Client-Id + an app Bearer token (minted by
    /// <see cref="TwitchAppToken"/>). Returns an empty list on any failure so callers
    /// can always fall back to a blank entry.
    /// </summary>
    public sealed class IgdbGameSearchClient
    {
        /// <summary>
        /// One shared client for every search so sockets are reused; the 15 s timeout surfaces as
        /// an exception, which the catch turns into an empty list.
        /// </summary>
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

        public sealed class IgdbGame
        {
            public string Name { get; init; } = "";
            public string Developer { get; init; } = "";
            public string Publisher { get; init; } = "";
            public string Genre { get; init; } = "";
            public string Description { get; init; } = "";
            public string CoverUrl { get; init; } = "";
            public IReadOnlyList<string> Platforms { get; init; } = Array.Empty<string>();
            public IReadOnlyList<string> GameModes { get; init; } = Array.Empty<string>();
            public int Year { get; init; }
        }

        public async Task<IReadOnlyList<IgdbGame>> SearchAsync(string query, int limit, CancellationToken ct)
        {
            var results = new List<IgdbGame>();
            try
            {
                var q = (query ?? "").Trim();
                // Single-character terms are rejected before any token fetch or network call.
                if (q.Length < 2) return results;

                var clientId = ApiKeyStore.IgdbClientId;
                // Without a client id the request cannot be authorised, so no token is fetched
                // either.
                if (!ApiKeyStore.Has(clientId)) return results;

                var token = await GetTokenAsync(ct).ConfigureAwait(false);
                if (string.IsNullOrEmpty(token)) return results;

                // Strip quotes so the typed term can't break out of the Apicalypse string.
                var safe = q.Replace("\"", " ").Trim();
                // A term made only of quotes collapses below two characters here and is dropped.
                if (safe.Length < 2) return results;
                // Limit is clamped to 1..25; for example 0 becomes 1 and 100 becomes 25.
                if (limit < 1) limit = 1;
                if (limit > 25) limit = 25;

                using var req = new HttpRequestMessage(HttpMethod.Post, "https://api.igdb.com/v4/games");
                req.Headers.Add("Authorization", "Bearer " + token);
                req.Headers.Add("Client-ID", clientId);
                req.Headers.Add("Accept", "application/json");
                // Apicalypse query — IGDB returns JSON by default when Accept: application/json.
                req.Content = new StringContent(
                    $"search \"{safe}\"; fields name,summary,genres.name,first_release_date," +
                    $"involved_companies.company.name,involved_companies.developer,involved_companies.publisher," +
                    $"cover.url,game_modes.name,platforms.name; limit {limit};",
                    Encoding.UTF8, "application/json");

                using var res = await Http.SendAsync(req, ct).ConfigureAwait(false);
                if (!res.IsSuccessStatusCode) return results;

                var body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                // Parse errors are caught below, so malformed bodies yield the empty list.
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.ValueKind != JsonValueKind.Array) return results;

                foreach (var game in doc.RootElement.EnumerateArray())
                {
                    var name = game.TryGetProperty("name", out var n) ? (n.GetString() ?? "") : "";
                    // Entries without a usable name are skipped, so the result may hold fewer
                    // items than the limit.
                    if (string.IsNullOrWhiteSpace(name)) continue;

                    results.Add(new IgdbGame
                    {
                        Name = name.Trim(),
                        Developer = CompanyFlagged(game, "developer"),
                        Publisher = CompanyFlagged(game, "publisher"),
                        Genre = FirstGenre(game),
                        Description = game.TryGetProperty("summary", out var s) ? (s.GetString() ?? "") : "",
                        Year = ReleaseYear(game),
                        CoverUrl = CoverUrl(game),
                        GameModes = GameModeNames(game),
                        Platforms = PlatformNames(game)
                    });
                }
            }
            catch
            {
                // Network/auth/parse failure — empty list; caller falls back gracefully.
            }
            return results;
        }

        /// <summary>Display names of the IGDB game modes for this game ("Single player",
        /// "Multiplayer", "Co-operative", ...).</summary>
        private static IReadOnlyList<string> GameModeNames(JsonElement game)
        {
            try
            {
                if (!game.TryGetProperty("game_modes", out var modes)) return Array.Empty<string>();
                if (modes.ValueKind != JsonValueKind.Array) return Array.Empty<string>();
                // Entries that are not objects, lack a name or have a blank name are skipped
                // rather than failing the whole list.
                var list = new List<string>(6);
                foreach (var m in modes.EnumerateArray())
                {
                    if (m.ValueKind != JsonValueKind.Object) continue;
                    if (!m.TryGetProperty("name", out var name)) continue;
                    var s = name.GetString();
                    if (!string.IsNullOrWhiteSpace(s)) list.Add(s.Trim());
                }
                return list;
            }
            catch { return Array.Empty<string>(); }
        }

        /// <summary>Display names of the IGDB platforms this release ships on.</summary>
        private static IReadOnlyList<string> PlatformNames(JsonElement game)
        {
            try
            {
                if (!game.TryGetProperty("platforms", out var platforms)) return Array.Empty<string>();
                if (platforms.ValueKind != JsonValueKind.Array) return Array.Empty<string>();
                var list = new List<string>(4);
                foreach (var p in platforms.EnumerateArray())
                {
                    if (p.ValueKind != JsonValueKind.Object) continue;
                    if (!p.TryGetProperty("name", out var name)) continue;
                    var s = name.GetString();
                    if (!string.IsNullOrWhiteSpace(s)) list.Add(s.Trim());
                }
                return list;
            }
            catch { return Array.Empty<string>(); }
        }

        /// <summary>Name of the company with <paramref name="roleFlag"/> ("developer" /
        /// "publisher") true in involved_companies, or "" when none.</summary>
        private static string CompanyFlagged(JsonElement game, string roleFlag)
        {
            try
            {
                if (!game.TryGetProperty("involved_companies", out var ic)) return "";
                if (ic.ValueKind != JsonValueKind.Array) return "";
                foreach (var c in ic.EnumerateArray())
                {
                    // Only a literal JSON true counts; a missing flag, false or a string "true" is
                    // ignored. The first named match wins.
                    if (!c.TryGetProperty(roleFlag, out var flag) || flag.ValueKind != JsonValueKind.True) continue;
                    if (!c.TryGetProperty("company", out var company)) continue;
                    if (!company.TryGetProperty("name", out var cn)) continue;
                    var nm = cn.GetString() ?? "";
                    if (!string.IsNullOrWhiteSpace(nm)) return nm.Trim();
                }
            }
            catch { }
            return "";
        }

        /// <summary>First genre name on an IGDB game element, or "".</summary>
        private static string FirstGenre(JsonElement game)
        {
            try
            {
                // Only the first genre is read; a first entry without a name yields "" even if
                // later genres have names.
                if (game.TryGetProperty("genres", out var genres) &&
                    genres.ValueKind == JsonValueKind.Array && genres.GetArrayLength() > 0 &&
                    genres[0].TryGetProperty("name", out var gn))
                    return gn.GetString() ?? "";
            }
            catch { }
            return "";
        }

        private static int ReleaseYear(JsonElement game)
        {
            try
            {
                // first_release_date is a Unix timestamp (seconds since 1970).
                if (game.TryGetProperty("first_release_date", out var rd) &&
                    rd.ValueKind == JsonValueKind.Number)
                {
                    // Out-of-range timestamps throw and fall to 0, the same value as a missing
                    // date.
                    var dt = DateTimeOffset.FromUnixTimeSeconds(rd.GetInt64());
                    return dt.Year;
                }
            }
            catch { }
            return 0;
        }

        private static string CoverUrl(JsonElement game)
        {
            try
            {
                if (!game.TryGetProperty("cover", out var cover)) return "";
                if (!cover.TryGetProperty("url", out var u)) return "";
                var raw = u.GetString() ?? "";
                if (string.IsNullOrWhiteSpace(raw)) return "";
                // IGDB cover urls come back protocol-relative ("//images.igdb.com/...") and at
                // a tiny default size; swap t_thumb for t_cover_big and force https.
                if (raw.StartsWith("//", StringComparison.Ordinal)) raw = "https:" + raw;
                else if (!raw.StartsWith("http", StringComparison.OrdinalIgnoreCase)) raw = "https://" + raw;
                // Every occurrence of "t_thumb" in the whole URL is replaced, not only the size
                // segment.
                return raw.Replace("t_thumb", "t_cover_big");
            }
            catch { return ""; }
        }

        /// <summary>App access token via the shared token cache.</summary>
        private static Task<string> GetTokenAsync(CancellationToken ct)
            => TwitchAppToken.GetAsync(ct);
    }
}
