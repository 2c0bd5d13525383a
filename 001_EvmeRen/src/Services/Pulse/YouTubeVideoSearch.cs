using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models.Pulse;

namespace EvmeRen.Services.Pulse
{
    /// <summary>
    /// Keyless YouTube search for a game's videos: reads the public results page and takes the
    /// video entries out of the page's embedded initial data. A failed request throws (callers
    /// retry); a page with no matching video gives null or an empty list.
    /// </summary>
    public static class YouTubeVideoSearch
    {
        private static readonly HttpClient Http = CreateClient();

        // Background searches are spaced apart; a search the user asked for goes out at once.
        private static readonly SemaphoreSlim ThrottleGate = new(1, 1);
        private static readonly TimeSpan MinBackgroundSpacing = TimeSpan.FromMilliseconds(1200);
        private static DateTime _lastBackgroundUtc = DateTime.MinValue;

        private static long _answeredSearchCount;

        /// <summary>How many searches got an answer page from YouTube since start, found videos or not.</summary>
        public static long AnsweredSearchCount => Interlocked.Read(ref _answeredSearchCount);

        /// <summary>The top trailer for a title, or null when the results hold none that match it.</summary>
        public static Task<PulseGameVideo?> FindBestAsync(string title, CancellationToken ct) =>
            FindForKindAsync(title, PulseVideoKind.Trailer, ct);

        public static async Task<PulseGameVideo?> FindForKindAsync(string title, PulseVideoKind kind, CancellationToken ct)
        {
            var found = await FindManyForKindAsync(title, kind, 1, ct).ConfigureAwait(false);
            return found.Count > 0 ? found[0] : null;
        }

        public static async Task<IReadOnlyList<PulseGameVideo>> FindManyForKindAsync(
            string title, PulseVideoKind kind, int max, CancellationToken ct, bool userInitiated = false)
        {
            title = (title ?? string.Empty).Trim();
            if (title.Length < 2 || max <= 0) return Array.Empty<PulseGameVideo>();
            string html = await FetchResultsPageAsync(QueryFor(title, kind), userInitiated, ct).ConfigureAwait(false);
            return Pick(ParseResults(html, kind), title, kind, Array.Empty<string>(), max);
        }

        /// <summary>Videos of the kind whose ids are not in <paramref name="excludeVideoIds"/>; a second,
        /// broader query is tried when the first page runs short.</summary>
        public static async Task<IReadOnlyList<PulseGameVideo>> FindDifferentForKindAsync(
            string title, PulseVideoKind kind, IReadOnlyCollection<string> excludeVideoIds, int max, CancellationToken ct)
        {
            title = (title ?? string.Empty).Trim();
            if (title.Length < 2 || max <= 0) return Array.Empty<PulseGameVideo>();
            var exclude = excludeVideoIds ?? Array.Empty<string>();
            string html = await FetchResultsPageAsync(QueryFor(title, kind), true, ct).ConfigureAwait(false);
            var picked = Pick(ParseResults(html, kind), title, kind, exclude, max).ToList();
            if (picked.Count < max)
            {
                string more = await FetchResultsPageAsync(QueryFor(title, kind) + " video", true, ct).ConfigureAwait(false);
                var seen = new HashSet<string>(exclude.Concat(picked.Select(v => v.YouTubeId)), StringComparer.Ordinal);
                picked.AddRange(Pick(ParseResults(more, kind), title, kind, seen, max - picked.Count));
            }
            return picked;
        }

        internal static string QueryFor(string title, PulseVideoKind kind) => kind switch
        {
            PulseVideoKind.Gameplay => title + " gameplay",
            PulseVideoKind.Review => title + " review",
            PulseVideoKind.Walkthrough => title + " walkthrough",
            PulseVideoKind.Speedrun => title + " speedrun",
            _ => title + " official trailer",
        };

        private static async Task<string> FetchResultsPageAsync(string query, bool userInitiated, CancellationToken ct)
        {
            if (!userInitiated)
            {
                await ThrottleGate.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    var wait = (_lastBackgroundUtc + MinBackgroundSpacing) - DateTime.UtcNow;
                    if (wait > TimeSpan.Zero) await Task.Delay(wait, ct).ConfigureAwait(false);
                    _lastBackgroundUtc = DateTime.UtcNow;
                }
                finally { ThrottleGate.Release(); }
            }
            string url = "https://www.youtube.com/results?search_query=" + Uri.EscapeDataString(query) + "&hl=en";
            using var resp = await Http.GetAsync(url, ct).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            string html = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            Interlocked.Increment(ref _answeredSearchCount);
            return html;
        }

        /// <summary>The video entries of a results page, in page order. Each gets the searched kind
        /// unless its own title names another kind.</summary>
        internal static List<PulseGameVideo> ParseResults(string html, PulseVideoKind searchedKind)
        {
            var list = new List<PulseGameVideo>();
            string json = ExtractInitialData(html);
            if (json.Length == 0) return list;
            try
            {
                using var doc = JsonDocument.Parse(json);
                Walk(doc.RootElement, list, searchedKind);
            }
            catch (JsonException) { }
            return list;
        }

        private static string ExtractInitialData(string html)
        {
            if (string.IsNullOrEmpty(html)) return string.Empty;
            int at = html.IndexOf("ytInitialData", StringComparison.Ordinal);
            if (at < 0) return string.Empty;
            int start = html.IndexOf('{', at);
            if (start < 0) return string.Empty;
            // Brace matching that skips string contents, so a '}' inside a title doesn't end early.
            int depth = 0;
            bool inString = false;
            for (int i = start; i < html.Length; i++)
            {
                char c = html[i];
                if (inString)
                {
                    if (c == '\\') i++;
                    else if (c == '"') inString = false;
                    continue;
                }
                if (c == '"') inString = true;
                else if (c == '{') depth++;
                else if (c == '}' && --depth == 0) return html.Substring(start, i - start + 1);
            }
            return string.Empty;
        }

        private static void Walk(JsonElement e, List<PulseGameVideo> list, PulseVideoKind searchedKind)
        {
            if (e.ValueKind == JsonValueKind.Object)
            {
                foreach (var p in e.EnumerateObject())
                {
                    if (p.NameEquals("videoRenderer") && p.Value.ValueKind == JsonValueKind.Object)
                    {
                        var v = ToVideo(p.Value, searchedKind);
                        if (v != null) list.Add(v);
                    }
                    else Walk(p.Value, list, searchedKind);
                }
            }
            else if (e.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in e.EnumerateArray()) Walk(item, list, searchedKind);
            }
        }

        private static PulseGameVideo? ToVideo(JsonElement r, PulseVideoKind searchedKind)
        {
            string id = r.TryGetProperty("videoId", out var idEl) ? idEl.GetString() ?? string.Empty : string.Empty;
            if (id.Length == 0) return null;
            string name = TextOf(r, "title");
            string views = TextOf(r, "viewCountText");
            long? count = null;
            string digits = new string(views.Where(char.IsDigit).ToArray());
            if (digits.Length > 0 && long.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out long n)) count = n;
            var named = PulseGameVideoResolver.ClassifyByName(name);
            return new PulseGameVideo
            {
                YouTubeId = id,
                Title = name,
                // A title with no kind word classifies as Trailer; the searched kind is kept then.
                Kind = named == PulseVideoKind.Trailer ? searchedKind : named,
                ChannelName = TextOf(r, "ownerText"),
                ThumbnailUrl = "https://i.ytimg.com/vi/" + id + "/hqdefault.jpg",
                ViewCountText = views.Length > 0 ? views : null,
                ViewCount = count,
            };
        }

        /// <summary>Text of a YouTube text object: its simpleText, or its runs joined.</summary>
        private static string TextOf(JsonElement r, string property)
        {
            if (!r.TryGetProperty(property, out var t) || t.ValueKind != JsonValueKind.Object) return string.Empty;
            if (t.TryGetProperty("simpleText", out var s)) return s.GetString() ?? string.Empty;
            if (!t.TryGetProperty("runs", out var runs) || runs.ValueKind != JsonValueKind.Array) return string.Empty;
            var sb = new StringBuilder();
            foreach (var run in runs.EnumerateArray())
                if (run.TryGetProperty("text", out var txt)) sb.Append(txt.GetString());
            return sb.ToString();
        }

        /// <summary>Keeps videos of the wanted kind whose title names the game, skipping excluded ids
        /// and repeats, up to <paramref name="max"/>.</summary>
        internal static IReadOnlyList<PulseGameVideo> Pick(IEnumerable<PulseGameVideo> found, string title,
            PulseVideoKind kind, IEnumerable<string> excludeIds, int max)
        {
            var seen = new HashSet<string>(excludeIds, StringComparer.Ordinal);
            var words = Words(title);
            var picked = new List<PulseGameVideo>();
            foreach (var v in found)
            {
                if (picked.Count >= max) break;
                if (v.Kind != kind || !seen.Add(v.YouTubeId)) continue;
                if (!NamesGame(Words(v.Title), words)) continue;
                picked.Add(v);
            }
            return picked;
        }

        // At least two thirds of the game title's words must appear in the video title.
        private static bool NamesGame(HashSet<string> videoWords, HashSet<string> titleWords)
        {
            if (titleWords.Count == 0) return false;
            int hits = titleWords.Count(videoWords.Contains);
            return hits * 3 >= titleWords.Count * 2;
        }

        private static HashSet<string> Words(string text)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            var sb = new StringBuilder();
            foreach (char c in (text ?? string.Empty).ToLowerInvariant() + " ")
            {
                if (char.IsLetterOrDigit(c)) { sb.Append(c); continue; }
                if (sb.Length > 0) { set.Add(sb.ToString()); sb.Clear(); }
            }
            return set;
        }

        private static HttpClient CreateClient()
        {
            var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64)");
            client.DefaultRequestHeaders.AcceptLanguage.ParseAdd("en-US,en;q=0.8");
            return client;
        }
    }
}
