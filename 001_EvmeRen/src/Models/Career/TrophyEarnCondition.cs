namespace EvmeRen.Models.Career
{
    // Qué se mide para decidir si un trofeo se gana.
    public enum TrophyEarnMetric
    {
        None,
        FortifyOn,
        VelocityMax,
        DifficultyCustom,
        KitTimeSpent,
        SpawnArmored,
        SpawnRiot,
        RiotMeleeOn,
        ArmoryOn,
        VariantNonBakalaret,
        NotYetTracked,
    }

    public sealed record TrophyEarnCondition(TrophyEarnMetric Metric, double Threshold)
    {
        /// <summary>
        /// Shared instance with threshold zero for trophies whose metric is not measured yet.
        /// </summary>
        public static readonly TrophyEarnCondition NotTracked = new(TrophyEarnMetric.NotYetTracked, 0);
    }
}
