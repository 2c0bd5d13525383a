using System;
using System.Collections.Generic;

namespace EvmeRen.Models.Help
{
    /// <summary>
    /// One help article. Body and ProTips are distinct sections; Keywords
    /// serve the local search. Missing lists default to empty.
    /// </summary>
    public sealed record HelpArticle(
        string Id,
        string CategoryId,
        string TitleKey,
        IReadOnlyList<HelpBlock>? Body = null,
        IReadOnlyList<HelpBlock>? ProTips = null,
        IReadOnlyList<string>? Keywords = null,
        HelpArticleType Type = HelpArticleType.Guide)
    {
        /// <summary>
        /// The init re-assigns the positional value, so a null Body becomes an empty array and the
        /// property is never null.
        /// </summary>
        public IReadOnlyList<HelpBlock> Body { get; init; } = Body ?? Array.Empty<HelpBlock>();
        public IReadOnlyList<HelpBlock> ProTips { get; init; } = ProTips ?? Array.Empty<HelpBlock>();
        /// <summary>
        /// Never null, so search can enumerate without checks.
        /// </summary>
        public IReadOnlyList<string> Keywords { get; init; } = Keywords ?? Array.Empty<string>();
    }
}
