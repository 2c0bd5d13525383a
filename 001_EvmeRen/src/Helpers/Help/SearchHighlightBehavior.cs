/*
 * Rebuilds a TextBlock's inlines whenever either of two attached strings, the text or the query,
 * changes, so they can be set in any order and each change redraws from scratch. The query is
 * split on whitespace into lowercase terms. Every non-overlapping occurrence of each term is found
 * in the lowercased text, and overlapping or touching ranges are merged. The text is then cut into
 * plain and emphasized Runs, which share one frozen brush.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace EvmeRen.Helpers.Help
{
    /// <summary>
    /// Attached behavior applied to <see cref="System.Windows.Controls.TextBlock"/>.
    /// Parses the Text against a space-separated, case-insensitive query and renders
    /// matched substrings as inline Runs with green accent + bold.
    /// </summary>
    public static class SearchHighlightBehavior
    {
        private static readonly Brush AccentBrush = CreateAccent();

        /// <summary>
        /// Both properties use OnChanged, so setting either one re-applies using the current value
        /// of the other.
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.RegisterAttached("Text", typeof(string),
                typeof(SearchHighlightBehavior),
                new PropertyMetadata(null, OnChanged));

        public static readonly DependencyProperty QueryProperty =
            DependencyProperty.RegisterAttached("Query", typeof(string),
                typeof(SearchHighlightBehavior),
                new PropertyMetadata(null, OnChanged));

        public static string GetText(DependencyObject o) => (string)o.GetValue(TextProperty);
        public static void  SetText(DependencyObject o, string v) => o.SetValue(TextProperty, v);

        public static string GetQuery(DependencyObject o) => (string)o.GetValue(QueryProperty);
        public static void  SetQuery(DependencyObject o, string v) => o.SetValue(QueryProperty, v);

        private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // On any element other than a TextBlock the values are stored but have no visible
            // effect.
            if (d is not System.Windows.Controls.TextBlock tb) return;
            Apply(tb, GetText(tb), GetQuery(tb));
        }

        private static void Apply(System.Windows.Controls.TextBlock tb, string text, string query)
        {
            // Clearing first means a null or empty text leaves the block blank instead of showing
            // stale inlines.
            tb.Inlines.Clear();
            if (string.IsNullOrEmpty(text)) return;

            var terms = LowerTerms(query);
            var source = text.ToLowerInvariant();

            // Skip highlight if lengths don't match — avoids index misalignment.
            if (terms.Count == 0 || source.Length != text.Length)
            {
                tb.Inlines.Add(new Run(text));
                return;
            }

            var all = new List<(int Start, int End)>();
            foreach (var term in terms)
            {
                // Advancing past each match keeps matches of one term from overlapping, so "aa" in
                // "aaa" is found only at 0. The loop stops once the remaining tail is shorter than
                // the term.
                for (int start = 0; start <= source.Length - term.Length; )
                {
                    int idx = source.IndexOf(term, start, StringComparison.Ordinal);
                    if (idx < 0) break;
                    all.Add((idx, idx + term.Length));
                    start = idx + term.Length;
                }
            }

            if (all.Count == 0) { tb.Inlines.Add(new Run(text)); return; }

            // Sorting by start allows merging in a single pass. For example, (0,3), (2,5) and
            // (5,7) collapse to (0,7), because a start equal to the previous end counts as
            // touching.
            all.Sort((a, b) => a.Start.CompareTo(b.Start));
            var merged = new List<(int Start, int End)>();
            foreach (var r in all)
            {
                if (merged.Count > 0 && r.Start <= merged[^1].End)
                {
                    // A range lying wholly inside the previous one is absorbed without changing
                    // its end.
                    if (r.End > merged[^1].End) merged[^1] = (merged[^1].Start, r.End);
                }
                else merged.Add(r);
            }

            // cursor marks the end of text already emitted, and any gap before a merged range
            // becomes a plain Run.
            int cursor = 0;
            foreach (var r in merged)
            {
                if (r.Start > cursor) tb.Inlines.Add(new Run(text.Substring(cursor, r.Start - cursor)));
                tb.Inlines.Add(new Run(text.Substring(r.Start, r.End - r.Start))
                {
                    FontWeight = FontWeights.Bold,
                    Foreground = AccentBrush
                });
                cursor = r.End;
            }
            // Emits the unmatched tail after the last highlighted range.
            if (cursor < text.Length) tb.Inlines.Add(new Run(text.Substring(cursor)));
        }

        private static List<string> LowerTerms(string query)
        {
            var list = new List<string>();
            if (string.IsNullOrWhiteSpace(query)) return list;
            // A null separator array splits on any whitespace, and removing empty entries absorbs
            // repeated spaces. Duplicate terms are kept, and their ranges merge later.
            foreach (var raw in query.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries))
            {
                var lower = raw.ToLowerInvariant();
                if (lower.Length > 0) list.Add(lower);
            }
            return list;
        }

        private static Brush CreateAccent()
        {
            var brush = new SolidColorBrush(Color.FromRgb(0x00, 0xC8, 0x53));
            brush.Freeze();
            return brush;
        }
    }
}
