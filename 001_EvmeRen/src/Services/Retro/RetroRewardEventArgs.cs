using System;

namespace EvmeRen.Services.Retro
{
    /// <summary>
    /// Event args for a successful retro reward grant. Surfaced by
    /// <see cref="RetroRewardService.RewardGranted"/>.
    /// </summary>
    public class RetroRewardEventArgs : EventArgs
    {
        /// <summary>
        /// Human-readable cause shown for the grant, such as a milestone or mastered title.
        /// </summary>
        public string Reason { get; set; } = string.Empty;
        /// <summary>Title of the game whose launch, playtime or achievements brought the grant.</summary>
        public string GameName { get; set; } = string.Empty;
        public long GameScoreAwarded { get; set; }
        public long CreditsAwarded { get; set; }
        public long XpAwarded { get; set; }
    }
}
