using System.Windows.Media;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Models.Career
{
    /// <summary>
    /// Tabla única de recompensas y tiers de las piezas del Silo.
    /// </summary>
    public static class ArtifactRewardTable
    {
        /// <summary>
        /// Pago de cada tier en tres ejes separados: Cr, Gs y Xp.
        /// </summary>
        public readonly record struct Payout(long Cr, long Gs, long Xp);

        /// <summary>
        /// Any tier value outside the five named ones pays nothing on all three axes.
        /// </summary>
        public static Payout For(ArtifactTier tier) => tier switch
        {
            ArtifactTier.Normal    => new Payout(50, 10, 50),
            ArtifactTier.Gold      => new Payout(125, 40, 150),
            ArtifactTier.Legendary => new Payout(300, 150, 500),
            ArtifactTier.Platinum  => new Payout(400, 200, 700),
            ArtifactTier.Ultra     => new Payout(500, 300, 1000),
            _ => new Payout(0, 0, 0),
        };

        /// <summary>
        /// Unknown tiers fall back to the Normal label, so the name alone cannot tell them apart
        /// from Normal.
        /// </summary>
        public static string DisplayName(ArtifactTier tier) => tier switch
        {
            ArtifactTier.Normal    => LocalizationManager.Tr("Normal"),
            ArtifactTier.Gold      => LocalizationManager.Tr("Gold"),
            ArtifactTier.Legendary => LocalizationManager.Tr("Legendary"),
            ArtifactTier.Platinum  => LocalizationManager.Tr("Platinum"),
            ArtifactTier.Ultra     => LocalizationManager.Tr("Ultra"),
            _ => LocalizationManager.Tr("Normal"),
        };

        // Color de luz con que brilla una pieza de cada tier.
        public static Color GlowFor(ArtifactTier tier) => tier switch
        {
            ArtifactTier.Normal    => Color.FromRgb(0xc9, 0xd4, 0xe8),
            ArtifactTier.Gold      => Color.FromRgb(0xc8, 0xa2, 0x4a),
            ArtifactTier.Legendary => Color.FromRgb(0xFF, 0x8F, 0x2E),
            ArtifactTier.Platinum  => Color.FromRgb(0xbf, 0xe0, 0xff),
            ArtifactTier.Ultra     => Color.FromRgb(0xff, 0xb3, 0x3d),
            _ => Color.FromRgb(0xc9, 0xd4, 0xe8),
        };
    }
}
