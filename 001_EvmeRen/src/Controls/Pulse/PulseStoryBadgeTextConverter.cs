using System;
using System.Globalization;
using System.Windows.Data;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.Pulse;
using EvmeRen.Models.Pulse;

namespace EvmeRen.Controls.Pulse
{
    /// <summary>
    /// Decides which badge text the story strip card paints. Cards with
    /// <see cref="Models.Pulse.PulseStoryCard.HasLiveLocalizedText"/> resolve their badge
    /// at render time; everything else keeps the pre-resolved text the
    /// card shipped with.
    /// </summary>
    public sealed class PulseStoryBadgeTextConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is not Models.Pulse.PulseStoryCard card) return string.Empty;
            // Cards without live text keep the badge text they were built with, even after a
            // language change.
            if (!card.HasLiveLocalizedText) return card.BadgeText;

            // Review and price-drop cards show a fixed localized word. Every other kind gets a
            // read-time label made from the raw minutes, title and dek.
            return card.Kind switch
            {
                PulseStoryCardKind.Review => LocalizationManager.Instance["Review"],
                PulseStoryCardKind.PriceDrop => LocalizationManager.Instance["Deal"],
                _ => PulseReadTimeFormatter.FormatWireStory(card.RawReadMinutes, card.Title, card.Dek),
            };
        }

        /// <summary>
        /// One-way only: badge text is never written back to a card.
        /// </summary>
        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
