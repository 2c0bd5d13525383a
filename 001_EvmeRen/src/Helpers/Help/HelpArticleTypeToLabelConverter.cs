using System;
using System.Globalization;
using System.Windows.Data;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Help;

namespace EvmeRen.Helpers.Help
{
    /// <summary>
    /// Renders the article-type kicker label: HelpArticleType (TOUR / TUTORIAL /
    /// GUIDE / …) → its Help_Type_* localized string. The kicker above every
    /// article title derives its text from the typed Type property (via {Binding
    /// Type, Converter={StaticResource …}}) instead of a hardcoded literal, so
    /// the label always tracks the article's actual type and each locale gets
    /// the right word for it.
    ///
    /// Fallback ladder mirrors HelpSeeAlsoConverter:
    ///   active locale      → localized string from Help_Type_* key
    ///   active locale miss → English default string from EnglishLabel()
    /// </summary>
    public sealed class HelpArticleTypeToLabelConverter : IValueConverter
    {
        /// <summary>Maps a HelpArticleType to its Help_Type_* localization key.</summary>
        public static string KeyFor(HelpArticleType type) => type switch
        {
            HelpArticleType.Tour            => "Help_Type_Tour",
            HelpArticleType.Tutorial        => "Help_Type_Tutorial",
            HelpArticleType.MiniTutorial    => "Help_Type_MiniTutorial",
            HelpArticleType.Guide           => "Help_Type_Guide",
            HelpArticleType.Reference       => "Help_Type_Reference",
            HelpArticleType.Troubleshooting => "Help_Type_Troubleshooting",
            HelpArticleType.Faq             => "Help_Type_Faq",
            HelpArticleType.Glossary        => "Help_Type_Glossary",
            HelpArticleType.Tip             => "Help_Type_Tip",
            HelpArticleType.WhatsNew        => "Help_Type_WhatsNew",
            _                               => "Help_Type_Guide",
        };

        /// <summary>
        /// English fallback label rendered when the localized lookup misses.
        /// Matches the EnglishTitle() pattern in HelpSeeAlsoConverter.
        /// </summary>
        private static string EnglishLabel(HelpArticleType type) => type switch
        {
            HelpArticleType.Tour            => "TOUR",
            HelpArticleType.Tutorial        => "TUTORIAL",
            HelpArticleType.MiniTutorial    => "MINI TUTORIAL",
            HelpArticleType.Guide           => "GUIDE",
            HelpArticleType.Reference       => "REFERENCE",
            HelpArticleType.Troubleshooting => "TROUBLESHOOTING",
            HelpArticleType.Faq             => "FAQ",
            HelpArticleType.Glossary        => "GLOSSARY",
            HelpArticleType.Tip             => "TIP",
            HelpArticleType.WhatsNew        => "WHAT'S NEW",
            _                               => "GUIDE",
        };

        /// <summary>
        /// Resolves the localized kicker label for one enum value. A miss
        /// under the active locale (empty, or the key echoed back) falls back
        /// to the English label.
        /// </summary>
        public static string Label(HelpArticleType type)
        {
            // A value outside the known cases maps to the Guide key, so the lookup always has a
            // key.
            string key = KeyFor(type);
            try
            {
                // A missing key or a null LocalizationManager.Instance ends up in the catch, which
                // returns the English label.
                string v = LocalizationManager.Instance[key];
                // A table that echoes the key back on a miss would otherwise show "Help_Type_Tour"
                // as the label, so an echo counts as a miss.
                return string.IsNullOrEmpty(v) || string.Equals(v, key, StringComparison.Ordinal)
                    ? EnglishLabel(type)
                    : v;
            }
            catch
            {
                return EnglishLabel(type);
            }
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null or a value that isn't a HelpArticleType renders as the Guide label, never as
            // blank text.
            return value is HelpArticleType t ? Label(t) : Label(HelpArticleType.Guide);
        }

        /// <summary>
        /// Labels are display-only; two-way bindings on this converter throw.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
