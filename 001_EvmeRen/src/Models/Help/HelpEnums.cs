using System.Text.Json.Serialization;

namespace EvmeRen.Models.Help
{
    /// <summary>
    /// The ten presentation types of the Help Center.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter<HelpArticleType>))]
    public enum HelpArticleType
    {
        /// <summary>
        /// Serialized by name through the string converter, so renaming a member breaks help
        /// content that uses the old name.
        /// </summary>
        Tour,
        Tutorial,
        MiniTutorial,
        Guide,
        Reference,
        Troubleshooting,
        Faq,
        Glossary,
        Tip,
        WhatsNew,
    }

    /// <summary>
    /// The fixed set of content-block kinds used by Help Center articles.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter<HelpBlockKind>))]
    public enum HelpBlockKind
    {
        /// <summary>
        /// Also serialized by name; each kind needs its own renderer in the help view.
        /// </summary>
        Heading,
        Paragraph,
        BulletList,
        IconGlossaryRow,
        ContextMenuRow,
        ProTip,
        ImageSlot,
        KeyHint,
        NumberedSteps,
        Note,
    }

    /// <summary>
    /// How the Help Center opened.
    /// </summary>
    public enum HelpCenterMode
    {
        /// <summary>
        /// Home is the landing view, Scoped is filtered to a context, and Reader shows one article.
        /// </summary>
        Home,
        Scoped,
        Reader,
    }
}
