/*
 * A store tile whose art and brushes are worked out from the stored keys each time they are read.
 */
using System.Windows;

namespace EvmeRen.Models.Spotlight
{
    public readonly record struct SpotlightStoreTile(string StoreItemId,string Name,string RarityName,string PriceText,string PaysBackText,string AccentHex,string BorderHex,string ArtKey)
    {
        /// <summary>
        /// Gives null when there is no current Application, when the key is not found, or when the
        /// resource is not a DrawingImage.
        /// </summary>
        public System.Windows.Media.DrawingImage? Art => Application.Current?.TryFindResource(ArtKey) as System.Windows.Media.DrawingImage;
        public System.Windows.Media.Brush AccentBrush => SpotlightBrush.From(AccentHex, "#C9D4E8");
        public System.Windows.Media.Brush BorderBrush => SpotlightBrush.From(BorderHex, "#2E3540");
    }
}
