/*
 * Fills a personal-records panel from the game list and the recorded play sessions. Refresh hides
 * the panel when there are no games. Otherwise it reads sessions from the playtime service and
 * keeps only those with positive length. It then derives each record (longest and average session,
 * most played, highest rated, fastest completion, best value, days active) and writes it to its
 * text element in refs. Any record with no qualifying game or session shows "—".
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using EvmeRen.Models;
using EvmeRen.Models.Playtime;
using EvmeRen.Services.Career;

namespace EvmeRen.Helpers
{
    public static class HistoryPersonalRecordsBuilder
    {
        public static void Refresh(
            HistoryPersonalRecordTextRefs refs,
            ObservableCollection<GameData> games)
        {
            // A null or empty list collapses the container and returns before any calculation, so
            // the text elements keep whatever they last showed.
            if (games == null || games.Count == 0)
            {
                refs.Container.Visibility = Visibility.Collapsed;
                return;
            }

            refs.Container.Visibility = Visibility.Visible;

            List<GamePlaySession> sessions;
            try
            {
                // Missing services or a missing playtime service give a null session list, which
                // becomes an empty list. Null and zero-length sessions are dropped so they do not
                // lower the average or count as active days.
                var service = App.Services?.GetService<GamePlaytimeService>();
                var allSessions = service?.GetAllSessions();
                sessions = allSessions != null
                    ? allSessions.Where(s => s != null && s.TotalSeconds > 0).ToList()
                    : new List<GamePlaySession>();
            }
            catch (Exception ex)
            {
                // A failure while reading sessions is only logged, and the records are then built
                // as if there were no sessions.
                CrashLogger.Breadcrumb($"HistoryPersonalRecordsBuilder sessions (suppressed): {ex.Message}");
                sessions = new List<GamePlaySession>();
            }

            // Session seconds become minutes so they can be compared with the retro games' cached
            // best-session minutes; the larger of the two sources wins.
            double longestSessionFromSessions = sessions.Count > 0
                ? sessions.Max(s => s.TotalSeconds) / 60.0
                : 0;
            double longestSessionFromCaches = games
                .Where(g => g.IsRetro && g.RetroBestSessionMinutes > 0)
                .Select(g => g.RetroBestSessionMinutes)
                .DefaultIfEmpty(0)
                .Max();
            double longestSession = Math.Max(longestSessionFromSessions, longestSessionFromCaches);
            if (longestSession > 0)
            {
                // Minutes split into whole hours and leftover minutes, truncated: 135.7 gives h=2
                // and m=15, shown as "2h 15m", while 45 shows as "45m".
                var h = (int)(longestSession / 60);
                var m = (int)(longestSession % 60);
                refs.LongestSession.Text = h > 0 ? $"{h}h {m}m" : $"{m}m";
            }
            else
            {
                refs.LongestSession.Text = "—";
            }

            // OrderByDescending is stable, so when playtimes tie the game that comes first in the
            // collection wins.
            var mostPlayed = games.Where(g => g.EffectivePlaytimeMinutes > 0)
                                  .OrderByDescending(g => g.EffectivePlaytimeMinutes)
                                  .FirstOrDefault();
            refs.MostPlayed.Text = mostPlayed != null ? mostPlayed.Name : "—";

            // The rating is parsed twice, first to drop unparseable or non-positive ratings and
            // then as the sort key; the fallback 0 never applies to games that passed the filter.
            var highest = games.Where(g => RatingParser.TryParse(g.PersonalRating, out var v) && v > 0)
                               .OrderByDescending(g => RatingParser.TryParse(g.PersonalRating, out var v) ? v : 0)
                               .FirstOrDefault();
            refs.HighestRated.Text = highest != null ? highest.Name : "—";

            // The fastest completion is the completed game with the smallest positive playtime.
            var fastest = games.Where(g => g.IsCompleted && g.EffectivePlaytimeMinutes > 0)
                               .OrderBy(g => g.EffectivePlaytimeMinutes)
                               .FirstOrDefault();
            refs.FastestComplete.Text = fastest != null ? fastest.Name : "—";

            // Only games with at least an hour played and a positive parsed price qualify. Value
            // is hours per price unit: 120 minutes at 20 gives 0.1, which beats 300 minutes at 60
            // (about 0.083).
            var bestValue = games
                .Where(g => g.EffectivePlaytimeMinutes >= 60)
                .Select(g =>
                {
                    if (PriceParser.TryParse(g.GamePrice, out var p) && p > 0)
                    {
                        var hours = g.EffectivePlaytimeMinutes / 60.0;
                        return new { Game = g, ValuePerDollar = hours / p };
                    }
                    return null;
                })
                .Where(x => x != null)
                .OrderByDescending(x => x.ValuePerDollar)
                .FirstOrDefault();
            refs.BestValue.Text = bestValue != null ? bestValue.Game.Name : "—";

            // Each session counts its local calendar date, using the start time or the end time if
            // the start is unset. Sessions with neither time are skipped, and conversion failures
            // are dropped before the distinct dates are counted.
            int daysActive = sessions
                .Select(s =>
                {
                    var ts = s.StartedUtc != default ? s.StartedUtc : s.EndedUtc;
                    if (ts == default) return (DateTime?)null;
                    try { return ts.ToLocalTime().Date; }
                    catch { return null; }
                })
                .Where(d => d.HasValue)
                .Select(d => d.Value)
                .Distinct()
                .Count();

            // With no datable sessions, the figure falls back to the number of distinct parseable
            // install dates.
            if (daysActive == 0)
            {
                var installDates = games
                    .Where(g => !string.IsNullOrEmpty(g.DateInstalled))
                    .Select(g => TryParseDate(g.DateInstalled))
                    .Where(d => d.HasValue)
                    .Select(d => d.Value)
                    .Distinct();
                daysActive = installDates.Count();
            }
            refs.DaysActive.Text = daysActive.ToString();

            if (sessions.Count > 0)
            {
                // The average uses the same filtered sessions and the same hour/minute truncation
                // as the longest session.
                var avgMin = sessions.Average(s => s.TotalSeconds) / 60.0;
                var h = (int)(avgMin / 60);
                var m = (int)(avgMin % 60);
                refs.AvgSession.Text = h > 0 ? $"{h}h {m}m" : $"{m}m";
            }
            else
            {
                refs.AvgSession.Text = "—";
            }
        }

        /// <summary>
        /// The time of day is dropped so installs on the same day collapse into one date.
        /// </summary>
        private static DateTime? TryParseDate(string s)
            => DateDisplayHelper.TryParse(s, out var dt) ? dt.Date : (DateTime?)null;
    }
}
