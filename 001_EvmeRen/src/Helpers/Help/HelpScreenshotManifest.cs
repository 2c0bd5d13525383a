using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvmeRen.Models.Help;
using EvmeRen.Services.Core;
using EvmeRen.Services.Help;

namespace EvmeRen.Helpers.Help;

/// <summary>
/// The single answer to "where do help screenshots live", and the manifest of every
/// image slot the current help content references.
///
/// CONVENTION:
///   Drop PNGs into:  &lt;data folder&gt;\img\help\
///   Name each file:
///       &lt;articleId&gt;\&lt;slot&gt;.png    e.g. home.timeline\opening-and-closing-a-session.png
/// </summary>
public static class HelpScreenshotManifest
{
    /// <summary>Naming convention for help images, relative to the data folder.</summary>
    public const string PathConvention = "data\\img\\help\\<articleId>\\<slot>.png";

    public static string GetHelpImageFolder()
        => Path.Combine(SettingsService.GetDataFolderPath(), "img", "help");

    /// <summary>Ensure the image folder exists.</summary>
    public static void EnsureFolder()
    {
        try
        {
            var folder = GetHelpImageFolder();
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
        }
        catch
        {
            // Best-effort.
        }
    }

    /// <summary>
    /// Resolve a screenshot slot's relative path to the full path the loader uses.
    /// Tolerant of forward slashes in the content JSON (normalised to the platform separator).
    /// </summary>
    public static string? ResolveScreenshotFullPath(string? screenshotRelPath)
    {
        // Null or blank input returns null; GetExpectedFullPaths drops those entries.
        if (string.IsNullOrWhiteSpace(screenshotRelPath)) return null;
        // Both slash kinds become the platform separator and leading separators are removed, so
        // "/home.timeline/x.png" stays under the image folder instead of being treated as rooted
        // by Path.Combine.
        var rel = screenshotRelPath
            .Replace('/', Path.DirectorySeparatorChar)
            .Replace('\\', Path.DirectorySeparatorChar)
            .TrimStart(Path.DirectorySeparatorChar);
        return Path.Combine(GetHelpImageFolder(), rel);
    }

    /// <summary>
    /// Every distinct image slot the current content references (body blocks + pro
    /// tips), sorted so the checklist is deterministic.
    /// </summary>
    public static IReadOnlyList<string> GetExpectedRelPaths()
    {
        // Case-insensitive sorted set: "A/x.png" and "a/x.png" count as one slot, and output order
        // is stable across runs.
        var set = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var article in HelpContentService.Instance.Articles)
        {
            CollectFrom(article.Body, set);
            CollectFrom(article.ProTips, set);
        }
        return set.ToList();
    }

    /// <summary>Full paths of every expected image slot.</summary>
    public static IReadOnlyList<string> GetExpectedFullPaths()
        => GetExpectedRelPaths().Select(ResolveScreenshotFullPath).Where(p => p != null).Select(p => p!).ToList();

    /// <summary>
    /// Checklist text: the naming convention first (even with zero slots), then every
    /// expected relative path.
    /// </summary>
    public static string BuildChecklistText()
    {
        var lines = new List<string>
        {
            "EvmeRen Help — screenshot drop-in checklist",
            "Convention: " + PathConvention,
            "Drop PNGs into: " + GetHelpImageFolder(),
            "",
        };
        var expected = GetExpectedRelPaths();
        if (expected.Count == 0)
            lines.Add("(no image slots in the current help content yet)");
        else
            lines.AddRange(expected);
        return string.Join(Environment.NewLine, lines);
    }

    static void CollectFrom(IReadOnlyList<HelpBlock>? blocks, SortedSet<string> into)
    {
        if (blocks == null) return;
        foreach (var block in blocks)
        {
            // Trimmed before adding, so slots that differ only in surrounding spaces collapse into
            // one entry.
            if (block.Kind == HelpBlockKind.ImageSlot && !string.IsNullOrWhiteSpace(block.ScreenshotRelPath))
                into.Add(block.ScreenshotRelPath!.Trim());
        }
    }
}
