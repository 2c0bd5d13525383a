/*
 * Carries an unlocked achievement, its bonus points and thumbnail path to handlers. UnlockedAt
 * defaults to construction time in UTC.
 */
using System;
namespace EvmeRen.Models
{
    public class AchievementUnlockedEventArgs : EventArgs
    {
        public Achievement Achievement { get; set; } = new Achievement();
        public DateTime UnlockedAt { get; set; } = DateTime.UtcNow;
        public long BonusPointsAwarded { get; set; }
        public string ThumbnailPath { get; set; }
    }
}
