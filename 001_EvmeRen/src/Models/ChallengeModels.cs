/*
 * Three small enums for challenges: the cadence, the difficulty and the unit progress is counted
 * in.
 */
namespace EvmeRen.Models
{
    public enum ChallengeCadence
    {
        Daily,
        Weekly,
    }

    public enum ChallengeDifficulty
    {
        Easy,
        Medium,
        Hard,
    }

    public enum ChallengeProgressUnit
    {
        Count,
        Minutes,
    }
}
