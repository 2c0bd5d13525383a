using System;
using System.Globalization;
using System.Windows.Data;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Pulse;
using EvmeRen.Services.Pulse;

namespace EvmeRen.Controls.Pulse
{
    /// <summary>
    /// Resolves the story-card badge's category label from the card's category
    /// <i>token</i> against the *current* language — or returns the card's
    /// fixed label verbatim when there's nothing token-based to resolve against.
    /// </summary>
    public sealed class PulseStoryCategoryTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Anything other than a story card gives empty text.
            if (value is not Models.Pulse.PulseStoryCard card) return string.Empty;
            // Without live localized text, or without a token to look up, the card's fixed label
            // is used as it stands.
            if (!card.HasLiveLocalizedText || string.IsNullOrEmpty(card.CategoryToken))
                return card.CategoryLabel;
            return LocalizationManager.Instance[card.CategoryToken];
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    /// <summary>
    /// Resolves the story-card footer's age text from the card's
    /// <c>PublishedUtc</c> against the *current* language, with a localized
    /// "Saved page" placeholder when the real publish time is unknown, or the
    /// card's fixed footer text when it has no live localized text.
    /// </summary>
    public sealed class PulseStoryFooterTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not Models.Pulse.PulseStoryCard card) return string.Empty;
            if (!card.HasLiveLocalizedText) return card.FooterText;
            // A default PublishedUtc means the publish time is unknown, so no age is computed from
            // it.
            if (card.PublishedUtc == default)
                return LocalizationManager.Instance["Saved page"];
            return PulseFrontPageMapper.Age(card.PublishedUtc);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
