using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using EvmeRen.Services.Economy;
using EvmeRen.Services.Core;
using EvmeRen.Helpers;

namespace EvmeRen.Services.Career
{
    public class DailySummary
    {
        public DateTime Date { get; set; }
        public List<Models.ActivityEvent> Activities { get; set; } = new List<Models.ActivityEvent>();
        public long GameScoreEarned { get; set; }
        public long CreditsEarned { get; set; }
        public Dictionary<string, int> CapsUsed { get; set; } = new Dictionary<string, int>();

        // Convenience aliases expected by UI code
        public long ScoreEarned => GameScoreEarned;
        /// <summary>
        /// Counts every logged activity event for the day, whatever its kind; it is not the same
        /// figure as GamesPlayed.
        /// </summary>
        public int TotalActivities => Activities.Count;
        /// <summary>
        /// Same value as ScoreEarned and GameScoreEarned; the three names exist only so different
        /// callers can bind to one total.
        /// </summary>
        public long TotalPointsAwarded => GameScoreEarned;

        // New convenience members requested by UI / playtime code
        public int GamesPlayed { get; set; } = 0;     // number of games played this day
        /// <summary>
        /// Zero until set; nothing in this class adds it up from Activities.
        /// </summary>
        public int TotalMinutesPlayed { get; set; } = 0; // total minutes played across those games
    }
}
