using EvmeRen.Models;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// The daily and weekly challenges' pay tiers and the rewards a card shows for each. The tier
    /// is what the server is told on completion ("easy", "medium", "hard", the prefix of the
    /// ChallengeCompleted ledger detail); the server pays the real amounts and they come back in
    /// its answer. Generated, dynamic and holiday challenges of one difficulty pay the same.
    /// </summary>
    public static class ChallengeRewardTable
    {
        public const string Easy = "easy";
        public const string Medium = "medium";
        public const string Hard = "hard";

        /// <summary>The pay tier of a difficulty; an unknown difficulty pays as easy.</summary>
        public static string PayTierFor(ChallengeDifficulty difficulty) => difficulty switch
        {
            ChallengeDifficulty.Medium => Medium,
            ChallengeDifficulty.Hard => Hard,
            _ => Easy,
        };

        /// <summary>XP, credits and GameScore of a pay tier (any case); an unknown tier pays as easy.</summary>
        public static (int XP, int Credits, int GameScore) For(string? payTier)
            => (payTier ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                Medium => (500, 20, 10),
                Hard => (1000, 40, 20),
                _ => (250, 10, 5),
            };
    }
}
