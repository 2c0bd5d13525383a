/*
 * Reads persisted play sessions from GamePlaytimeService and reshapes the retro ones for display,
 * as a per-session timeline or as total minutes per weekday. Both methods resolve the service from
 * the app container and await LoadAsync first, returning an empty result if the service is absent
 * or loading throws. Only sessions whose GameId starts with "retro:" are kept, and each uses
 * active seconds, falling back to total seconds when active is not positive.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EvmeRen.Models.Retro;
using EvmeRen.ViewModels.Pages;

namespace EvmeRen.Services.Career
{
    /// <summary>
    /// One timeline row; DurationMinutes holds whole minutes, truncated, so 119 seconds becomes 1.
    /// </summary>
    public class SessionReplayEntry
    {
        public string GameName { get; set; } = string.Empty;
        public System.DateTime StartTime { get; set; }
        public int DurationMinutes { get; set; }
        public string Platform { get; set; } = string.Empty;
        public string CoverImagePath { get; set; } = string.Empty;
    }

    public class SessionReplayService
    {
        /// <summary>
        /// v1.39: reads GamePlaytimeService's persisted cross-launch session history
        /// (retro: ids).
        /// </summary>
        public async Task<List<SessionReplayEntry>> GetSessionTimelineAsync(IEnumerable<object> retroGames)
        {
            var result = new List<SessionReplayEntry>();
            var ps = EvmeRen.App.Services?.GetService<GamePlaytimeService>();
            if (ps == null) return result;
            try { await ps.LoadAsync(); } catch { return result; }

            var games = retroGames?.OfType<RetroGame>().ToList() ?? new List<RetroGame>();
            foreach (var s in ps.GetAllSessions())
            {
                if (s == null || !(s.GameId?.StartsWith("retro:") ?? false)) continue;
                // A retro game matches when "retro:" plus its Id equals the session id; an
                // unmatched session falls back to the id's suffix for the name and the session's
                // own platform, with no cover.
                var rg = games.FirstOrDefault(g => "retro:" + g.Id == s.GameId);
                var secs = s.ActiveSeconds > 0 ? s.ActiveSeconds : s.TotalSeconds;
                result.Add(new SessionReplayEntry
                {
                    GameName = rg?.Title ?? s.GameId["retro:".Length..],
                    Platform = !string.IsNullOrEmpty(rg?.PlatformId) ? rg.PlatformId : s.Platform ?? string.Empty,
                    StartTime = s.StartedUtc.ToLocalTime(),
                    DurationMinutes = (int)(secs / 60),
                    CoverImagePath = rg?.Media?.BoxFront ?? string.Empty
                });
            }
            return result;
        }

        public async Task<Dictionary<System.DayOfWeek, int>> GetHeatmapDataAsync()
        {
            // Seeding all seven days gives callers every key even with no sessions, and lets the
            // += below never miss a key.
            var heatmap = new Dictionary<System.DayOfWeek, int>
            {
                { System.DayOfWeek.Sunday, 0 }, { System.DayOfWeek.Monday, 0 },
                { System.DayOfWeek.Tuesday, 0 }, { System.DayOfWeek.Wednesday, 0 },
                { System.DayOfWeek.Thursday, 0 }, { System.DayOfWeek.Friday, 0 },
                { System.DayOfWeek.Saturday, 0 }
            };
            var ps = EvmeRen.App.Services?.GetService<GamePlaytimeService>();
            if (ps == null) return heatmap;
            try { await ps.LoadAsync(); } catch { return heatmap; }
            foreach (var s in ps.GetAllSessions())
            {
                if (s == null || !(s.GameId?.StartsWith("retro:") ?? false)) continue;
                var secs = s.ActiveSeconds > 0 ? s.ActiveSeconds : s.TotalSeconds;
                // Minutes are truncated per session before summing, so 90 seconds adds 1 and 59
                // seconds adds 0; the day comes from the local start time.
                heatmap[s.StartedUtc.ToLocalTime().DayOfWeek] += (int)(secs / 60);
            }
            return heatmap;
        }
    }
}
