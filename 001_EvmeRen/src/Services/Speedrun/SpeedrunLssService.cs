/*
 * Reads and writes an XML splits format whose root is a Run element holding Segments made of
 * Segment entries. ImportAsync turns each Segment into a SpeedrunSplit carrying a personal-best
 * split time and a best segment time in milliseconds, and returns null on a missing file, a wrong
 * root or any parse error. ExportAsync writes the reverse, emitting only those two times per
 * segment and empty placeholders for the other elements. Times are stored as TimeSpan text in the
 * invariant "c" format.
 */
using System.IO;
using System.Xml.Linq;
using EvmeRen.Models.Speedrun;

namespace EvmeRen.Services.Speedrun;

public sealed class SpeedrunLssService
{
    public sealed class LssImportResult
    {
        public string GameName { get; set; } = string.Empty;
        public string CategoryName { get; set; } = string.Empty;
        public List<SpeedrunSplit> Splits { get; set; } = new();
        public int AttemptCount { get; set; }
    }

    public async Task<LssImportResult?> ImportAsync(string path)
    {
        // Null, blank or non-existent paths return null instead of throwing.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        try
        {
            var xml = await File.ReadAllTextAsync(path).ConfigureAwait(false);
            var doc = XDocument.Parse(xml);
            var run = doc.Root;
            // The root is matched by local name ignoring case, so a namespaced or differently
            // cased Run is still accepted.
            if (run == null || !string.Equals(run.Name.LocalName, "Run", StringComparison.OrdinalIgnoreCase)) return null;
            var result = new LssImportResult
            {
                GameName = (string?)run.Element("GameName") ?? string.Empty,
                CategoryName = (string?)run.Element("CategoryName") ?? string.Empty,
                AttemptCount = ParseInt((string?)run.Element("AttemptCount")),
            };
            var segments = run.Element("Segments");
            if (segments != null)
            {
                int order = 0;
                foreach (var seg in segments.Elements("Segment"))
                {
                    long? pb = null;
                    var splitTimes = seg.Element("SplitTimes");
                    if (splitTimes != null)
                    {
                        // Prefers the SplitTime named "Personal Best" in any case and falls back
                        // to the first SplitTime; a segment without a SplitTimes element keeps a
                        // null PB.
                        var pbNode = splitTimes.Elements("SplitTime").FirstOrDefault(e =>
                            string.Equals((string?)e.Attribute("name"), "Personal Best", StringComparison.OrdinalIgnoreCase))
                            ?? splitTimes.Elements("SplitTime").FirstOrDefault();
                        pb = ReadTimeMs(pbNode);
                    }
                    long? best = ReadTimeMs(seg.Element("BestSegmentTime"));
                    // order++ is evaluated before the name fallback, so an unnamed first segment
                    // becomes "Split 1" with Order 0.
                    result.Splits.Add(new SpeedrunSplit
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        Order = order++,
                        Name = (string?)seg.Element("Name") ?? $"Split {order}",
                        PbSplitMs = pb,
                        BestSegmentMs = best,
                    });
                }
            }
            return result;
        }
        catch { return null; }
    }

    public async Task ExportAsync(string gameName, SpeedrunCategory category, IReadOnlyList<SpeedrunSplit> splits, int attemptCount, string path)
    {
        var segmentsEl = new XElement("Segments");
        // Segments are written in Order, whatever the order of the incoming list.
        foreach (var s in splits.OrderBy(x => x.Order))
        {
            // XElement ignores null content, so a split without a PB produces an empty SplitTime
            // element that still keeps its name attribute.
            var splitTimes = new XElement("SplitTimes",
                new XElement("SplitTime",
                    new XAttribute("name", "Personal Best"),
                    s.PbSplitMs.HasValue ? new XElement("RealTime", FormatTime(s.PbSplitMs.Value)) : null));
            var bestSeg = new XElement("BestSegmentTime",
                s.BestSegmentMs.HasValue ? new XElement("RealTime", FormatTime(s.BestSegmentMs.Value)) : null);
            segmentsEl.Add(new XElement("Segment",
                new XElement("Name", s.Name ?? string.Empty),
                new XElement("Icon"),
                splitTimes,
                bestSeg,
                new XElement("SegmentHistory")));
        }
        var run = new XElement("Run",
            new XAttribute("version", "1.7.0"),
            new XElement("GameIcon"),
            new XElement("GameName", gameName ?? string.Empty),
            new XElement("CategoryName", category?.Name ?? string.Empty),
            new XElement("LayoutPath"),
            new XElement("Metadata",
                new XElement("Run", new XAttribute("id", string.Empty)),
                new XElement("Platform", new XAttribute("usesEmulator", "False")),
                new XElement("Region"),
                new XElement("Variables")),
            new XElement("Offset", "00:00:00"),
            new XElement("AttemptCount", attemptCount.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            new XElement("AttemptHistory"),
            segmentsEl,
            new XElement("AutoSplitterSettings"));
        var doc = new XDocument(new XDeclaration("1.0", "UTF-8", null), run);
        // The declaration text is written ahead of the root element so that the file starts with
        // the XML declaration.
        await File.WriteAllTextAsync(path, doc.Declaration + Environment.NewLine + run).ConfigureAwait(false);
    }

    /// <summary>
    /// Invariant integer parse, where any failure gives 0.
    /// </summary>
    private static int ParseInt(string? s) => int.TryParse(s, System.Globalization.NumberStyles.Integer,
        System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;

    private static long? ReadTimeMs(XElement? node)
    {
        if (node == null) return null;
        // RealTime takes precedence over GameTime, and an element with neither yields null.
        var text = (string?)node.Element("RealTime") ?? (string?)node.Element("GameTime");
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Tries the strict invariant "c" form first, for example "00:01:23.4560000" gives 83456
        // ms, and then a looser invariant parse; text that still fails gives null, and fractions
        // of a millisecond are truncated.
        if (TimeSpan.TryParseExact(text.Trim(), "c", System.Globalization.CultureInfo.InvariantCulture, out var ts) ||
            TimeSpan.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, out ts))
            return (long)ts.TotalMilliseconds;
        return null;
    }

    private static string FormatTime(long ms)
    {
        // Negative values are clamped to zero. Example: 83456 ms formats as "00:01:23.4560000",
        // which ReadTimeMs reads back to the same value.
        if (ms < 0) ms = 0;
        return TimeSpan.FromMilliseconds(ms).ToString("c", System.Globalization.CultureInfo.InvariantCulture);
    }
}
