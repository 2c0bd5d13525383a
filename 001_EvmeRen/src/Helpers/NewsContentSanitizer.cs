using System.Net;
using System.Text.RegularExpressions;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Turns a news headline or body as stores and feeds send it (HTML, Steam's BBCode tags, HTML
    /// entities, image and video embeds) into plain one-paragraph text for cards and read-time
    /// counts.
    /// </summary>
    public static class NewsContentSanitizer
    {
        private static readonly Regex BlockTags = new(@"<\s*(script|style)[^>]*>.*?<\s*/\s*\1\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
        private static readonly Regex HtmlTags = new(@"<[^>]+>", RegexOptions.Compiled);
        // [img]…[/img] and [previewyoutube=…][/previewyoutube] carry no readable text.
        private static readonly Regex BbEmbeds = new(@"\[(img|previewyoutube|video)[^\]]*\].*?\[/\1\]", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
        private static readonly Regex BbTags = new(@"\[/?[a-z*][a-z0-9*]*(=[^\]]*)?\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        // Steam's {STEAM_CLAN_IMAGE}/… clan-image placeholders.
        private static readonly Regex ClanImages = new(@"\{STEAM_CLAN_IMAGE\}\S*", RegexOptions.Compiled);
        private static readonly Regex Spaces = new(@"\s+", RegexOptions.Compiled);

        /// <summary>Plain text with single spaces; empty for null or markup-only input.</summary>
        public static string Clean(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            string s = BlockTags.Replace(text, " ");
            s = BbEmbeds.Replace(s, " ");
            s = HtmlTags.Replace(s, " ");
            s = BbTags.Replace(s, " ");
            s = ClanImages.Replace(s, " ");
            s = WebUtility.HtmlDecode(s);
            return Spaces.Replace(s, " ").Trim();
        }
    }
}
