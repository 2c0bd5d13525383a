/*
 * Value-equality record for one help search hit with its snippets and score.
 */
namespace EvmeRen.Models.Help
{
    public sealed record HelpSearchResult(string ArticleId, string TitleSnippet, string BodySnippet, int Score, string CategoryTitle = "");
}
