using System;
using System.Threading.Tasks;
using EvmeRen.Models;
using EvmeRen.Services.Career;

namespace EvmeRen.Services.Economy
{
    /// <summary>
    /// One-line entry points through which pages and session trackers report economy events.
    /// Each hands the event to the registered service (PlaytimeRewardService for playtime,
    /// ActivityTracker for the rest) without waiting; a missing service or a failure is
    /// swallowed, so reporting never breaks the caller.
    /// </summary>
    public static class EconomyHooks
    {
        /// <summary>Wall-clock minutes played (hour ticks and playtime milestones).</summary>
        public static void AccumulatePlaytimeMinutes(string gameId, int minutes, string? displayName = null)
        {
            if (minutes <= 0 || string.IsNullOrEmpty(gameId)) return;
            Run<PlaytimeRewardService>(s => s.AccumulatePlaytimeAsync(gameId, minutes, displayName));
        }

        /// <summary>Active (not idle) minutes played.</summary>
        public static void AccumulateActivePlaytimeMinutes(string gameId, int minutes, string? displayName = null)
        {
            if (minutes <= 0 || string.IsNullOrEmpty(gameId)) return;
            Run<PlaytimeRewardService>(s => s.AccumulateActivePlaytimeAsync(gameId, minutes, displayName));
        }

        /// <summary>Active minutes that only advance challenges, awarding nothing.</summary>
        public static void AccumulateChallengePlaytimeMinutes(string gameId, int minutes)
        {
            if (minutes <= 0) return;
            try { App.Services?.GetService<ActivityTracker>()?.TrackChallengePlayMinutes(gameId, minutes); }
            catch { }
        }

        /// <summary>The game's rating was set; the detail is its internal id, else its name.</summary>
        public static void GameRated(GameData? game)
        {
            if (game == null) return;
            string id = InternalIdHelper.ComputeInternalId(game);
            Track(ActivityType.GameRated, string.IsNullOrEmpty(id) ? game.Name : id);
        }

        public static void GameMarkedComplete(string? gameTitle) => Track(ActivityType.GameMarkedComplete, gameTitle);

        public static void GameHundredPercented(string? gameTitle) => Track(ActivityType.GameHundredPercented, gameTitle);

        public static void JournalEntryWritten(string? gameName) => Track(ActivityType.JournalEntryWritten, gameName);

        public static void MoodLogged(string? mood) => Track(ActivityType.MoodLogged, mood);

        private static void Track(ActivityType type, string? context)
            => Run<ActivityTracker>(t => t.Track(type, context));

        private static void Run<T>(Func<T, Task> action) where T : class
        {
            try
            {
                var service = App.Services?.GetService<T>();
                if (service == null) return;
                _ = Task.Run(async () =>
                {
                    try { await action(service); }
                    catch (Exception ex) { EvmeRen.Helpers.CrashLogger.Breadcrumb($"EconomyHooks {typeof(T).Name} (suppressed): {ex.Message}"); }
                });
            }
            catch { }
        }
    }
}
