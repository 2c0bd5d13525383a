/*
 * Builds "on this day" memories for a target date. It merges the library and historical game lists
 * into one deduplicated list, then checks each game's install, completion, deletion and backlog
 * dates and every journal entry for a match on month and day in an earlier year. Each match
 * becomes a TimeMachineMemory carrying a years-ago count and localized text, and the results are
 * sorted by YearsAgo ascending. All work runs synchronously; the returned Task is already
 * complete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EvmeRen.Models;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Services.Data
{
    public class TimeMachineService
    {
        public Task<List<TimeMachineMemory>> GetMemoriesForDateAsync(
            IEnumerable<GameData> allGames,
            IEnumerable<GameData> historicalGames,
            DateTime date)
        {
            var rawResults = new List<TimeMachineMemory>();

            // Merge the library and historical lists and dedupe them. A game
            // that has left the library can also appear in the historical list,
            // so it is only taken once.
            var games = new List<GameData>();
            var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var g in allGames.Concat(historicalGames))
            {
                if (g == null) continue;

                // The key is the AppId when present, else the name, with "a:" and "n:" prefixes so
                // an AppId never matches a name key. Games with no AppId and a null or empty Name
                // all share the key "n:", so only the first of them is kept.
                string key = !string.IsNullOrEmpty(g.AppId)
                    ? "a:" + g.AppId
                    : "n:" + (g.Name ?? string.Empty);

                // HashSet.Add returns false for a key already seen, and allGames is enumerated
                // first, so a library entry wins over its historical copy.
                if (!seenIds.Add(key)) continue;
                games.Add(g);
            }
            // Gather every memory that falls on this day-and-month in an
            // earlier year.
            foreach (var game in games)
            {
                CheckDateField(game, game.DateInstalled, "Installed", date, rawResults);
                CheckDateField(game, game.DateCompleted, "Completed", date, rawResults);
                CheckDateField(game, game.DeletedOn, "Deleted", date, rawResults);

                // Add BacklogDateAdded check (DateTime?)
                if (game.BacklogDateAdded.HasValue)
                {
                    var evDate = game.BacklogDateAdded.Value;
                    // Example: target 2024-03-05 and event 2021-03-05 give yearsAgo 3. An event in
                    // the target year itself is excluded by the strict less-than, and a Feb 29
                    // event only matches a Feb 29 target.
                    if (evDate.Month == date.Month && evDate.Day == date.Day && evDate.Year < date.Year)
                    {
                        int yearsAgo = date.Year - evDate.Year;
                        rawResults.Add(new TimeMachineMemory
                        {
                            GameName = game.Name,
                            EventType = "Backlog Added",
                            EventDate = evDate,
                            YearsAgo = yearsAgo,
                            CoverImagePath = game.CoverImagePath ?? string.Empty,
                            Description = string.Format(LocalizationManager.Tr("Added {0} to your backlog {1} ago"), game.Name, YearsPhrase(yearsAgo))
                        });
                    }
                }

                // Journal memories are appended after the date-field memories for the same game.
                CheckJournalEntries(game, date, rawResults);
            }

            // Final sort by how long ago it happened
            var sortedResults = rawResults.OrderBy(m => m.YearsAgo).ToList();
            return Task.FromResult(sortedResults);
        }

        private static void CheckDateField(GameData game, string dateString, string eventType, DateTime targetDate, List<TimeMachineMemory> memories)
        {
            // Blank or whitespace values mean the event never happened and produce no memory.
            if (string.IsNullOrWhiteSpace(dateString)) return;

            // Dates may be stored in the app's localized format, so parse
            // with the format-tolerant helper.
            if (!DateDisplayHelper.TryParse(dateString, out DateTime evDate)) return;

            if (evDate.Month == targetDate.Month && evDate.Day == targetDate.Day && evDate.Year < targetDate.Year)
            {
                int yearsAgo = targetDate.Year - evDate.Year;
                memories.Add(new TimeMachineMemory
                {
                    GameName = game.Name,
                    EventType = eventType,
                    EventDate = evDate,
                    YearsAgo = yearsAgo,
                    CoverImagePath = game.CoverImagePath ?? string.Empty,
                    Description = DescribeEvent(eventType, game.Name, yearsAgo)
                });
            }
        }

        // Builds a localized "N year(s)" phrase.
        private static string YearsPhrase(int years) =>
            string.Format(LocalizationManager.Tr(years == 1 ? "{0} year" : "{0} years"), years);

        // Maps a memory event type to localized anniversary copy.
        private static string DescribeEvent(string eventType, string gameName, int yearsAgo)
        {
            string span = YearsPhrase(yearsAgo);
            // Only "Installed", "Completed" and "Deleted" are passed in by
            // GetMemoriesForDateAsync; any other type falls back to the install wording.
            return eventType switch
            {
                "Installed" => string.Format(LocalizationManager.Tr("You installed {0} {1} ago"), gameName, span),
                "Completed" => string.Format(LocalizationManager.Tr("You completed {0} {1} ago"), gameName, span),
                "Deleted" => string.Format(LocalizationManager.Tr("You uninstalled {0} {1} ago"), gameName, span),
                _ => string.Format(LocalizationManager.Tr("You installed {0} {1} ago"), gameName, span)
            };
        }

        private static void CheckJournalEntries(GameData game, DateTime targetDate, List<TimeMachineMemory> memories)
        {
            if (string.IsNullOrWhiteSpace(game.JournalEntriesJson)) return;

            try
            {
                // Malformed JSON throws JsonException, which is caught below so one bad journal
                // drops only that game's journal memories.
                var entries = System.Text.Json.JsonSerializer.Deserialize<List<JournalEntryCompact>>(game.JournalEntriesJson);
                if (entries == null) return;

                foreach (var j in entries)
                {
                    // An entry whose Date does not parse is skipped on its own without ending the
                    // loop.
                    if (!DateDisplayHelper.TryParse(j.Date, out DateTime jDate)) continue;

                    if (jDate.Month == targetDate.Month && jDate.Day == targetDate.Day && jDate.Year < targetDate.Year)
                    {
                        int yearsAgo = targetDate.Year - jDate.Year;
                        memories.Add(new TimeMachineMemory
                        {
                            GameName = game.Name,
                            EventType = "Journal Entry",
                            EventDate = jDate,
                            YearsAgo = yearsAgo,
                            CoverImagePath = game.CoverImagePath ?? string.Empty,
                            Description = string.Format(LocalizationManager.Tr("You wrote about {0} {1} ago"), game.Name, YearsPhrase(yearsAgo))
                        });
                    }
                }
            }
            catch (System.Text.Json.JsonException) { }
        }

        /// <summary>
        /// Shape used only to read stored journal JSON. Entry is never read here. Default
        /// System.Text.Json matching is case-sensitive, so these property names must match the
        /// stored keys exactly.
        /// </summary>
        private class JournalEntryCompact
        {
            public string Date { get; set; } = string.Empty;
            public string Entry { get; set; } = string.Empty;
        }
    }
}
