namespace EvmeRen.Models
{
    /// <summary>
    /// Result of a claim attempt.
    /// </summary>
    public sealed record AchievementClaimResult(
        bool Ok,
        string AchievementKey,
        string Error,
        long DeltaCr,
        long DeltaXp,
        long DeltaGs,
        long NewCr,
        long NewXp,
        long NewGs,
        int NewLevel)
    {
        /// <summary>True when the claim awarded anything.</summary>
        public bool Awarded => Ok && (DeltaCr > 0 || DeltaXp > 0 || DeltaGs > 0);
    }
}
