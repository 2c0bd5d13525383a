/*
 * Indexes the help articles from HelpContentService and answers text queries against that index.
 * BuildIndex flattens each article's body blocks and pro tips into one string and stores folded
 * copies of title, keywords and body. It runs at construction and again on every ContentChanged.
 * Search keeps only articles containing every query term, scores each term by its strongest field,
 * and sorts by score then title. Each result gets a snippet cut around the first query word found
 * in the body. The index list is swapped under a lock and read as a snapshot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using EvmeRen.Helpers;
using EvmeRen.Models.Help;

namespace EvmeRen.Services.Help
{
    /// <summary>Client-side Help index: TitleHit 100, KeywordHit 10, BodyHit 1. Substring matching.</summary>
    public sealed class HelpSearchService
    {
        /// <summary>
        /// Each term counts once, at the first field it matches. If the parsed terms are fuel and
        /// tank, with fuel in the title and tank only in the body, the score is 100 + 1 = 101.
        /// </summary>
        private const int TitleHit = 100;
        private const int KeywordHit = 10;
        private const int BodyHit = 1;

        public static HelpSearchService Instance { get; } = new();

        private readonly HelpContentService _content;
        private readonly object _gate = new();
        private List<IndexEntry> _index = new();

        /// <summary>
        /// Holds two folded bodies: BodyKey from SearchTerms.Fold for term matching, and BodyFold
        /// from the local Fold for locating snippet positions in BodyOriginal.
        /// </summary>
        private sealed class IndexEntry
        {
            public string ArticleId = string.Empty;
            public string Title = string.Empty;
            public string BodyOriginal = string.Empty;
            public string BodyFold = string.Empty;
            public string TitleKey = string.Empty;
            public string KeywordKey = string.Empty;
            public string BodyKey = string.Empty;
            public string CategoryTitle = string.Empty;
        }

        private HelpSearchService()
        {
            _content = HelpContentService.Instance;
            BuildIndex();
            // Rebuilding on ContentChanged keeps results aligned with whichever language and
            // remote content are loaded.
            _content.ContentChanged += (_, _) => BuildIndex();
        }

        public IReadOnlyList<HelpSearchResult> Search(string? query)
        {
            var terms = SearchTerms.Parse(query);
            // Queries that parse to no terms return an empty array. Snippet positions use a
            // separate whitespace split folded by the local Fold.
            if (terms.IsEmpty) return Array.Empty<HelpSearchResult>();
            var snippetTokens = Tokenize(query);

            List<IndexEntry> index;
            // Takes the current list under the lock and scans it unlocked, since BuildIndex
            // replaces the list rather than editing it.
            lock (_gate) index = _index;

            var scored = new List<(HelpSearchResult Result, int Score)>();
            foreach (var e in index)
            {
                // AND: every query word must appear (title/keyword/body). Score from strongest match.
                var score = 0;
                var matched = true;
                foreach (var term in terms.Tokens)
                {
                    if (e.TitleKey.Contains(term, StringComparison.Ordinal))
                        score += TitleHit;
                    else if (e.KeywordKey.Contains(term, StringComparison.Ordinal))
                        score += KeywordHit;
                    else if (e.BodyKey.Contains(term, StringComparison.Ordinal))
                        score += BodyHit;
                    else
                    {
                        matched = false;
                        break;
                    }
                }
                if (!matched) continue;

                var snippet = BuildSnippet(e, snippetTokens);
                scored.Add((new HelpSearchResult(e.ArticleId, e.Title, snippet, score, e.CategoryTitle), score));
            }

            // Highest score first; equal scores are ordered by TitleSnippet, ignoring case.
            scored.Sort(static (a, b) =>
            {
                if (a.Score != b.Score) return b.Score.CompareTo(a.Score);
                return string.Compare(a.Result.TitleSnippet, b.Result.TitleSnippet, StringComparison.OrdinalIgnoreCase);
            });

            var list = new List<HelpSearchResult>(scored.Count);
            foreach (var s in scored) list.Add(s.Result);
            return list;
        }

        private void BuildIndex()
        {
            // A repeated category id overwrites the earlier title. An article whose category id is
            // null or unknown gets an empty category title.
            var catTitles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in _content.Categories)
                catTitles[c.Id] = c.TitleKey;

            var entries = new List<IndexEntry>();
            foreach (var a in _content.Articles)
            {
                var body = FlattenForSearch(a);
                // Keywords are joined with spaces so that each one can match as a substring of a
                // single folded string.
                var kw = a.Keywords.Count == 0 ? string.Empty : string.Join(" ", a.Keywords);
                entries.Add(new IndexEntry
                {
                    ArticleId = a.Id,
                    Title = a.TitleKey ?? string.Empty,
                    BodyOriginal = body,
                    BodyFold = Fold(body),
                    TitleKey = SearchTerms.Fold(a.TitleKey),
                    KeywordKey = SearchTerms.Fold(kw),
                    BodyKey = SearchTerms.Fold(body),
                    CategoryTitle = catTitles.TryGetValue(a.CategoryId ?? string.Empty, out var ct) ? ct : string.Empty
                });
            }

            lock (_gate) _index = entries;
        }

        /// <summary>
        /// Body blocks come before pro tips, each piece is followed by a space, and the result is
        /// trimmed, so an article without text yields an empty string.
        /// </summary>
        private static string FlattenForSearch(HelpArticle a)
        {
            var sb = new StringBuilder();
            AppendBlocks(sb, a.Body);
            AppendBlocks(sb, a.ProTips);
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Collects the text-bearing fields of each block in a fixed order; null fields are
        /// skipped, and list items are flattened run by run.
        /// </summary>
        private static void AppendBlocks(StringBuilder sb, IReadOnlyList<HelpBlock> blocks)
        {
            foreach (var b in blocks)
            {
                if (b.Text is not null) sb.Append(b.Text).Append(' ');
                if (b.Runs is not null)
                    foreach (var r in b.Runs) sb.Append(r.Text).Append(' ');
                if (b.Items is not null)
                    foreach (var item in b.Items)
                        foreach (var r in item) sb.Append(r.Text).Append(' ');
                if (b.Label is not null) sb.Append(b.Label).Append(' ');
                if (b.Meaning is not null) sb.Append(b.Meaning).Append(' ');
                if (b.MenuItem is not null) sb.Append(b.MenuItem).Append(' ');
                if (b.Effect is not null) sb.Append(b.Effect).Append(' ');
                if (b.Caption is not null) sb.Append(b.Caption).Append(' ');
                if (b.Description is not null) sb.Append(b.Description).Append(' ');
                if (b.FeeNote is not null) sb.Append(b.FeeNote).Append(' ');
                if (b.Keys is not null)
                    foreach (var k in b.Keys) sb.Append(k).Append(' ');
            }
        }

        /// <summary>
        /// The first snippet token, in query order, that appears in BodyFold sets the position. The
        /// 180-character window starts 40 characters before it, pulled back to fit. Example: for a
        /// 500-character body, a match at 300 gives start 260 and length 180, with ellipses on both
        /// sides. A match at 480 gives start 320, which reaches the end, so there is no trailing
        /// ellipsis. With no match, HeadSnippet is used.
        /// </summary>
        private static string BuildSnippet(IndexEntry e, List<string> terms)
        {
            var body = e.BodyOriginal;
            if (body.Length == 0) return string.Empty;

            var windowLen = 180;
            var matchIdx = -1;
            foreach (var term in terms)
            {
                var idx = e.BodyFold.IndexOf(term, StringComparison.Ordinal);
                if (idx >= 0)
                {
                    matchIdx = idx;
                    break;
                }
            }

            if (matchIdx < 0)
                return HeadSnippet(body, windowLen);

            var start = Math.Max(0, Math.Min(matchIdx - 40, Math.Max(0, body.Length - windowLen)));
            var len = Math.Min(windowLen, body.Length - start);
            var snippet = body.Substring(start, len).Trim();
            if (start > 0) snippet = "…" + snippet;
            if (start + len < body.Length) snippet += "…";
            return snippet;
        }

        /// <summary>
        /// Bodies up to maxChars are returned whole. Longer ones are cut at the last space within
        /// the first maxChars characters, or hard at maxChars when there is none or it is the first
        /// character, then given a trailing ellipsis.
        /// </summary>
        private static string HeadSnippet(string body, int maxChars)
        {
            if (string.IsNullOrEmpty(body) || maxChars <= 0) return string.Empty;
            if (body.Length <= maxChars) return body;
            var cut = body.LastIndexOf(' ', maxChars - 1, maxChars);
            if (cut <= 0) cut = maxChars;
            return body[..cut].TrimEnd() + "…";
        }

        private static List<string> Tokenize(string? query)
        {
            var list = new List<string>();
            if (string.IsNullOrWhiteSpace(query)) return list;
            // A null separator array splits on whitespace; tokens that fold to nothing, such as
            // lone combining marks, are dropped.
            foreach (var raw in query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            {
                var t = Fold(raw);
                if (t.Length > 0) list.Add(t);
            }
            return list;
        }

        /// <summary>
        /// Lower-cases, decomposes to FormD, drops non-spacing marks and recomposes, so "Á" and "á"
        /// both become "a".
        /// </summary>
        private static string Fold(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            // Hungarian/accent-insensitive: strip diacritics via normalization.
            var normalized = s.ToLowerInvariant().Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(normalized.Length);
            foreach (var ch in normalized)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                    sb.Append(ch);
            }
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }
    }
}
