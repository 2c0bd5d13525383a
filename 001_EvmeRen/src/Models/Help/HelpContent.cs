using System;
using System.Collections.Generic;

namespace EvmeRen.Models.Help
{
    /// <summary>
    /// LinkArticleId, when set, names the article this run links to; null means plain text.
    /// </summary>
    public sealed record HelpRun(string Text, bool Bold = false, bool Italic = false, string? LinkArticleId = null);

    /// <summary>One block inside a section. Carries the kind + whatever payload that kind needs.</summary>
    public sealed record HelpBlock(
        HelpBlockKind Kind,
        string? Text = null,
        int Level = 0,
        IReadOnlyList<HelpRun>? Runs = null,
        IReadOnlyList<IReadOnlyList<HelpRun>>? Items = null,
        string? IconKey = null,
        string? Label = null,
        string? Meaning = null,
        string? MenuItem = null,
        string? Effect = null,
        string? FeeNote = null,
        string? DiagramId = null,        // diagram placeholder ID (Diagram)
        string? ScreenshotRelPath = null,// screenshot path (Screenshot)
        string? Caption = null,          // caption (Screenshot)
        IReadOnlyList<string>? Keys = null,   // keyboard keys (Shortcut)
        string? Description = null);

    /// <summary>A top-level category grouping.</summary>
    public sealed record HelpCategory(
        string Id,
        string TitleKey,
        int Order,
        string IconKey);

    /// <summary>The full parsed document.</summary>
    public sealed record HelpContentDocument(
        IReadOnlyList<HelpCategory>? Categories = null,
        IReadOnlyList<HelpArticle>? Articles = null)
    {
        /// <summary>
        /// Replaces the positional Categories parameter so a null argument, or none, becomes an
        /// empty array; consumers can iterate without null checks. An init on a with-expression can
        /// still assign null.
        /// </summary>
        public IReadOnlyList<HelpCategory> Categories { get; init; } = Categories ?? Array.Empty<HelpCategory>();

        /// <summary>
        /// Same null-to-empty rule as Categories, applied to Articles.
        /// </summary>
        public IReadOnlyList<HelpArticle> Articles { get; init; } = Articles ?? Array.Empty<HelpArticle>();
    }
}
