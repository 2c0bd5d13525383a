using System;
using System.Collections.Generic;

namespace EvmeRen.ViewModels
{
    /// <summary>One "What's new" bullet: a title, its detail line and an optional icon key.</summary>
    public sealed record WhatsNewItem(string Title, string Detail, string? IconKey);

    /// <summary>
    /// The built-in "What's new" list the update modal falls back to when remote config has none
    /// for this version. Release notes are served through remote config
    /// (whatsnew.version + whatsnew.highlights_json), so the built-in list is empty.
    /// </summary>
    public static class WhatsNewContent
    {
        public static IReadOnlyList<WhatsNewItem> Highlights { get; } = Array.Empty<WhatsNewItem>();
    }
}
