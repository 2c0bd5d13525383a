/*
 * Describes a challenge: cadence, date, difficulty, the activity and count it requires, its reward
 * amounts, and optional holiday, platform, entitlement and backlog requirements. It also defines
 * the payload raised when a challenge is completed.
 */
using System;

namespace EvmeRen.Models
{
    public class Challenge
    {
        public string Id { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Icon { get; set; } = string.Empty;
        /// <summary>
        /// New challenges default to Daily cadence and Count units. Date has no initializer and
        /// stays DateTime.MinValue unless set.
        /// </summary>
        public ChallengeCadence Cadence { get; set; } = ChallengeCadence.Daily;
        public DateTime Date { get; set; }
        public ChallengeDifficulty Difficulty { get; set; }
        public ActivityType RequiredActivity { get; set; }
        public int RequiredCount { get; set; }
        public ChallengeProgressUnit Unit { get; set; } = ChallengeProgressUnit.Count;
        public RewardType RewardType { get; set; }
        public int LevelXPReward { get; set; }
        public int CreditsReward { get; set; }
        public int GameScoreReward { get; set; }
        public bool IsHolidaySpecial { get; set; }
        /// <summary>
        /// HolidayName, RequiredPlatform and RequiredEntitlementKey have no initializer, so they
        /// are null when unset, unlike Id and Title, which start empty.
        /// </summary>
        public string HolidayName { get; set; }
        public string RequiredPlatform { get; set; }
        public string RequiredEntitlementKey { get; set; }
        public bool RequiresBacklogGame { get; set; }
    }

    public class ChallengeCompletedEventArgs : EventArgs
    {
        public Challenge Challenge { get; set; } = new Challenge();
        public DateTime CompletedAt { get; set; } = DateTime.UtcNow;
    }
}
