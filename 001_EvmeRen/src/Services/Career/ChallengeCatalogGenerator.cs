/*
 * Builds each day's three challenges from the date alone, so every client asking about the same
 * day gets the same titles, counts and rewards. A static constructor fills a dictionary for the
 * first 365 days of the current year. GetChallengesForDate reads from it and regenerates any other
 * date with the same routine, so cached and fresh results agree. Each day seeds a Random from its
 * year and day of year and draws Easy, Medium and Hard templates in that order. A matching US
 * holiday, computed per year, replaces the Hard pick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvmeRen.Models;

namespace EvmeRen.Services.Career
{
    /// <summary>
    /// Generates a catalog of challenges for the year
    /// One universal catalog for all clients, seeded by year and day-of-year
    /// </summary>
    public static class ChallengeCatalogGenerator
    {
        /// <summary>
        /// Assigned only in the static constructor; its keys are midnight DateTime values because
        /// GenerateCatalog steps from a midnight start, which is why lookups normalize with .Date.
        /// </summary>
        private static Dictionary<DateTime, List<Challenge>>? _catalog;
        
        // Easy challenge templates - 1-2 game interactions
        private static readonly List<ChallengeTemplate> EasyTemplates = new()
        {
            new ChallengeTemplate { Title = "First Launch", Description = "Launch 1 game", Activity = ActivityType.GameLaunched, Count = 1, Icon = "🚀" },
            new ChallengeTemplate { Title = "Game Inspector", Description = "View details for 2 games", Activity = ActivityType.GameDetailsViewed, Count = 2, Icon = "🔍" },
            new ChallengeTemplate { Title = "Game Searcher", Description = "Search for 1 game", Activity = ActivityType.SearchPerformed, Count = 1, Icon = "🔎" },
            new ChallengeTemplate { Title = "Game Editor", Description = "Edit 1 game's metadata", Activity = ActivityType.MetadataEdited, Count = 1, Icon = "✏️" },
            new ChallengeTemplate { Title = "First Finish", Description = "Mark 1 game complete", Activity = ActivityType.GameMarkedComplete, Count = 1, Icon = "✅" },
            new ChallengeTemplate { Title = "Game Rater", Description = "Rate 1 game", Activity = ActivityType.GameRated, Count = 1, Icon = "⭐" },
        };
        
        // Medium challenge templates - 2-5 game interactions
        private static readonly List<ChallengeTemplate> MediumTemplates = new()
        {
            new ChallengeTemplate { Title = "Double Launch", Description = "Launch 3 games", Activity = ActivityType.GameLaunched, Count = 3, Icon = "🎮" },
            new ChallengeTemplate { Title = "Game Inspector Pro", Description = "View details for 5 games", Activity = ActivityType.GameDetailsViewed, Count = 5, Icon = "🔍" },
            new ChallengeTemplate { Title = "Search Expert", Description = "Search for 3 games", Activity = ActivityType.SearchPerformed, Count = 3, Icon = "🔎" },
            new ChallengeTemplate { Title = "Metadata Master", Description = "Edit 2 games' metadata", Activity = ActivityType.MetadataEdited, Count = 2, Icon = "✏️" },
            new ChallengeTemplate { Title = "Double Finish", Description = "Mark 2 games complete", Activity = ActivityType.GameMarkedComplete, Count = 2, Icon = "🏅" },
            new ChallengeTemplate { Title = "Critic", Description = "Rate 2 games", Activity = ActivityType.GameRated, Count = 2, Icon = "⭐" },
        };
        
        // Hard challenge templates - 3+ game interactions
        private static readonly List<ChallengeTemplate> HardTemplates = new()
        {
            new ChallengeTemplate { Title = "Launch Marathon", Description = "Launch 5 games", Activity = ActivityType.GameLaunched, Count = 5, Icon = "🎮" },
            new ChallengeTemplate { Title = "Detail Master", Description = "View details for 8 games", Activity = ActivityType.GameDetailsViewed, Count = 8, Icon = "🔍" },
            new ChallengeTemplate { Title = "Search Master", Description = "Search for 5 games", Activity = ActivityType.SearchPerformed, Count = 5, Icon = "🔎" },
            new ChallengeTemplate { Title = "Metadata Expert", Description = "Edit 3 games' metadata", Activity = ActivityType.MetadataEdited, Count = 3, Icon = "✏️" },
            new ChallengeTemplate { Title = "Completionist", Description = "Mark 3 games complete", Activity = ActivityType.GameMarkedComplete, Count = 3, Icon = "🏆" },
            new ChallengeTemplate { Title = "Tough Critic", Description = "Rate 3 games", Activity = ActivityType.GameRated, Count = 3, Icon = "⭐" },
        };

        /// <summary>
        /// Runs before the class is first used, so the whole year is generated at that moment from
        /// the year of DateTime.Now then; dates in any other year are served by the fallback path.
        /// </summary>
        static ChallengeCatalogGenerator()
        {
            _catalog = GenerateCatalog();
        }
        
        // Template class for generation
        private class ChallengeTemplate
        {
            public string Title { get; set; }
            public string Description { get; set; }
            public ActivityType Activity { get; set; }
            /// <summary>
            /// Copied into RequiredCount while the Description text is written by hand beside it,
            /// so changing a count also means editing its description.
            /// </summary>
            public int Count { get; set; }
            public string Icon { get; set; }
        }
        
        // Reward values by difficulty
        private class RewardValues
        {
            public int XP { get; set; }
            public int Credits { get; set; }
            public int GameScore { get; set; }
        }
        
        /// <summary>
        /// Gets challenges for a specific date from the catalog
        /// </summary>
        public static List<Challenge> GetChallengesForDate(DateTime date)
        {
            // Dropping the time of day lets a call made with the current time still match the
            // midnight keys.
            var normalizedDate = date.Date;
            // A hit returns the stored list object itself, so a caller that changes it changes
            // what later callers see for that day; an uncached date gets a new list on each call.
            return _catalog.ContainsKey(normalizedDate)
                ? _catalog[normalizedDate]
                : GenerateFallbackChallenges(normalizedDate);
        }
        
        /// <summary>
        /// Generates the full year catalog (365 days × 3 challenges)
        /// </summary>
        private static Dictionary<DateTime, List<Challenge>> GenerateCatalog()
        {
            var catalog = new Dictionary<DateTime, List<Challenge>>();
            // Local-time year at type initialization, not the year of any date requested later.
            var startDate = new DateTime(DateTime.Now.Year, 1, 1);
            
            // Generate for 365 days
            for (int dayOffset = 0; dayOffset < 365; dayOffset++)
            {
                // 365 steps cover days 1 to 365, so the 366th day of a leap year is not cached and
                // goes through the fallback, which yields the same challenges.
                var date = startDate.AddDays(dayOffset);
                var dailyChallenges = GenerateDailyChallenges(date);
                catalog[date] = dailyChallenges;
            }
            
            return catalog;
        }
        
        /// <summary>
        /// Generates 3 challenges for a specific date
        /// </summary>
        private static List<Challenge> GenerateDailyChallenges(DateTime date)
        {
            var challenges = new List<Challenge>();
            // The seed is year × 1000 + day of year, so day 45 gives year×1000 + 45 and no two
            // days of one year share a seed; a Random built from the same seed repeats the same
            // draws, which makes each day's picks reproducible.
            var dayRng = new Random(date.Year * 1000 + date.DayOfYear);

            // The holiday lookup makes no random draws, so it does not shift the sequence the
            // picks below consume.
            var holidayChallenge = GetHolidayChallenge(date);
            if (holidayChallenge != null)
            {
                // Holiday takes the Hard slot.
                // Easy + Medium stay random (seeded) for cross-client determinism.
                challenges.Add(holidayChallenge);
                // On a holiday the holiday challenge sits at index 0, ahead of Easy, while on
                // plain days Hard is last; Easy and Medium still take the first and second draws,
                // so they match the picks that day would get with no holiday.
                challenges.Add(GenerateChallenge(date, ChallengeDifficulty.Easy, dayRng));
                challenges.Add(GenerateChallenge(date, ChallengeDifficulty.Medium, dayRng));
            }
            else
            {
                // Reordering these calls, or adding a draw before them, changes which template
                // every day receives and so breaks agreement with catalogs generated elsewhere.
                challenges.Add(GenerateChallenge(date, ChallengeDifficulty.Easy, dayRng));
                challenges.Add(GenerateChallenge(date, ChallengeDifficulty.Medium, dayRng));
                challenges.Add(GenerateChallenge(date, ChallengeDifficulty.Hard, dayRng));
            }

            return challenges;
        }
        
        /// <summary>
        /// Generates a single challenge
        /// </summary>
        private static Challenge GenerateChallenge(DateTime date, ChallengeDifficulty difficulty, Random rng)
        {
            var templates = GetTemplatesByDifficulty(difficulty);
            // Next(Count) returns 0 to Count−1, so each of the six templates in a tier is equally
            // likely; adding or reordering templates remaps every day's draw.
            var template = templates[rng.Next(templates.Count)];
            
            // Rewards depend only on the difficulty, not on the template's Count, so every
            // template in a tier pays the same.
            var rewards = GetRewardsByDifficulty(difficulty);
            
            // The Id is the date plus the first letter of the difficulty name, giving suffixes E,
            // M and H; a holiday's Id also ends in H, so a day's three Ids stay distinct whichever
            // branch built them.
            return new Challenge
            {
                Id = $"{date:yyyy-MM-dd}-{difficulty.ToString()[0]}",
                Date = date,
                Difficulty = difficulty,
                
                Title = template.Title,
                Description = template.Description,
                
                RequiredActivity = template.Activity,
                RequiredCount = template.Count,
                
                RewardType = RewardType.All,
                LevelXPReward = rewards.XP,
                CreditsReward = rewards.Credits,
                GameScoreReward = rewards.GameScore,
                
                Icon = template.Icon,
                IsHolidaySpecial = false
            };
        }
        
        /// <summary>
        /// Gets holiday-specific challenge (only 1 per day, takes the Hard slot)
        /// </summary>
        private static Challenge? GetHolidayChallenge(DateTime date)
        {
            var year = date.Year;
            // The holiday list is rebuilt for every date checked, so each of the 365 calls during
            // catalog generation recomputes that year's moving holidays.
            var holidays = GetUSHolidays(year);
            
            foreach (var holiday in holidays)
            {
                // The first entry in list order whose day matches is returned.
                if (date.Date == holiday.Date.Date)
                {
                    // Rewards follow the holiday's own difficulty, so an Easy holiday placed in
                    // the Hard slot pays the Easy tier.
                    var rewards = GetRewardsByDifficulty(holiday.Difficulty);
                    
                    return new Challenge
                    {
                        Id = $"{date:yyyy-MM-dd}-H",
                        Date = date,
                        Difficulty = holiday.Difficulty,
                        
                        Title = holiday.Title,
                        Description = holiday.Description,
                        
                        RequiredActivity = holiday.Activity,
                        RequiredCount = holiday.Count,
                        
                        RewardType = RewardType.All,
                        LevelXPReward = rewards.XP,
                        CreditsReward = rewards.Credits,
                        GameScoreReward = rewards.GameScore,
                        
                        Icon = holiday.Icon,
                        IsHolidaySpecial = true,
                        HolidayName = holiday.Name
                    };
                }
            }
            
            return null;
        }
        
        /// <summary>
        /// Generates fallback challenges if catalog doesn't have the date
        /// </summary>
        private static List<Challenge> GenerateFallbackChallenges(DateTime date)
        {
            // Same generation logic, but not cached
            return GenerateDailyChallenges(date);
        }
        
        /// <summary>
        /// Gets templates by difficulty
        /// </summary>
        private static List<ChallengeTemplate> GetTemplatesByDifficulty(ChallengeDifficulty difficulty)
        {
            // The default arm sends any other enum value to the Easy templates.
            return difficulty switch
            {
                ChallengeDifficulty.Easy => EasyTemplates,
                ChallengeDifficulty.Medium => MediumTemplates,
                ChallengeDifficulty.Hard => HardTemplates,
                _ => EasyTemplates
            };
        }
        
        /// <summary>
        /// Maps a challenge's difficulty to its pay tier.
        /// </summary>
        public static string PayTier(ChallengeDifficulty difficulty)
            => EvmeRen.Helpers.ChallengeRewardTable.PayTierFor(difficulty);

        /// <summary>
        /// Both GetRewardsByDifficulty here and any outside caller of RewardsFor go through the
        /// same pay-tier lookup, so a difficulty always maps to the same three numbers.
        /// </summary>
        public static (int XP, int Credits, int GameScore) RewardsFor(ChallengeDifficulty difficulty)
            => EvmeRen.Helpers.ChallengeRewardTable.For(PayTier(difficulty));
        
        /// <summary>
        /// Gets reward values by difficulty
        /// </summary>
        private static RewardValues GetRewardsByDifficulty(ChallengeDifficulty difficulty)
        {
            var (XP, Credits, GameScore) = RewardsFor(difficulty);
            return new RewardValues { XP = XP, Credits = Credits, GameScore = GameScore };
        }
        
        /// <summary>
        /// Gets US holidays for a given year
        /// </summary>
        private static List<HolidayChallenge> GetUSHolidays(int year)
        {
            // Fixed holidays use a constant month and day, and moving ones are computed from the
            // year; as with the templates, each Description is typed beside its Count and must be
            // kept in step with it by hand.
            var holidays = new List<HolidayChallenge>();
            
            // New Year's Day - January 1
            holidays.Add(new HolidayChallenge
            {
                Date = new DateTime(year, 1, 1),
                Name = "New Year's Day",
                Title = "Fresh Start",
                Description = "Mark 3 games complete",
                Activity = ActivityType.GameMarkedComplete,
                Count = 3,
                Difficulty = ChallengeDifficulty.Hard,
                Icon = "🎉"
            });
            
            // MLK Day - 3rd Monday of January
            var mlkDay = GetNthDayOfWeek(year, 1, DayOfWeek.Monday, 3);
            holidays.Add(new HolidayChallenge
            {
                Date = mlkDay,
                Name = "MLK Day",
                Title = "Dream Big",
                Description = "Launch 3 games",
                Activity = ActivityType.GameLaunched,
                Count = 3,
                Difficulty = ChallengeDifficulty.Medium,
                Icon = "🌟"
            });
            
            // Valentine's Day - February 14
            holidays.Add(new HolidayChallenge
            {
                Date = new DateTime(year, 2, 14),
                Name = "Valentine's Day",
                Title = "Love Your Games",
                Description = "Rate 2 games",
                Activity = ActivityType.GameRated,
                Count = 2,
                Difficulty = ChallengeDifficulty.Medium,
                Icon = "❤️"
            });
            
            // Presidents' Day - 3rd Monday of February
            var presidentsDay = GetNthDayOfWeek(year, 2, DayOfWeek.Monday, 3);
            holidays.Add(new HolidayChallenge
            {
                Date = presidentsDay,
                Name = "Presidents' Day",
                Title = "Leader's Choice",
                Description = "Launch 1 game",
                Activity = ActivityType.GameLaunched,
                Count = 1,
                Difficulty = ChallengeDifficulty.Easy,
                Icon = "🇺🇸"
            });
            
            // St. Patrick's Day - March 17
            holidays.Add(new HolidayChallenge
            {
                Date = new DateTime(year, 3, 17),
                Name = "St. Patrick's Day",
                Title = "Lucky Launch",
                Description = "Launch 5 games",
                Activity = ActivityType.GameLaunched,
                Count = 5,
                Difficulty = ChallengeDifficulty.Hard,
                Icon = "🍀"
            });
            
            // Easter - Sunday, varies
            var easterSunday = GetEasterDate(year);
            // Easter falls in March or April no earlier than the 22nd of March, so it can never
            // coincide with the fixed St. Patrick's entry above.
            holidays.Add(new HolidayChallenge
            {
                Date = easterSunday,
                Name = "Easter",
                Title = "Egg Hunt",
                Description = "View details for 5 games",
                Activity = ActivityType.GameDetailsViewed,
                Count = 5,
                Difficulty = ChallengeDifficulty.Medium,
                Icon = "🥚"
            });
            
            // Memorial Day - Last Monday of May
            var memorialDay = GetLastDayOfWeek(year, 5, DayOfWeek.Monday);
            holidays.Add(new HolidayChallenge
            {
                Date = memorialDay,
                Name = "Memorial Day",
                Title = "Remember Games",
                Description = "Mark 2 games complete",
                Activity = ActivityType.GameMarkedComplete,
                Count = 2,
                Difficulty = ChallengeDifficulty.Medium,
                Icon = "🎗️"
            });
            
            // Juneteenth - June 19
            holidays.Add(new HolidayChallenge
            {
                Date = new DateTime(year, 6, 19),
                Name = "Juneteenth",
                Title = "Freedom to Play",
                Description = "Launch 5 games",
                Activity = ActivityType.GameLaunched,
                Count = 5,
                Difficulty = ChallengeDifficulty.Hard,
                Icon = "🕊️"
            });
            
            // Independence Day - July 4
            holidays.Add(new HolidayChallenge
            {
                Date = new DateTime(year, 7, 4),
                Name = "Independence Day",
                Title = "Fireworks",
                Description = "Mark 3 games complete",
                Activity = ActivityType.GameMarkedComplete,
                Count = 3,
                Difficulty = ChallengeDifficulty.Medium,
                Icon = "🎆"
            });
            
            // Labor Day - 1st Monday of September
            var laborDay = GetNthDayOfWeek(year, 9, DayOfWeek.Monday, 1);
            holidays.Add(new HolidayChallenge
            {
                Date = laborDay,
                Name = "Labor Day",
                Title = "Hard Work",
                Description = "Edit 3 games' metadata",
                Activity = ActivityType.MetadataEdited,
                Count = 3,
                Difficulty = ChallengeDifficulty.Hard,
                Icon = "🔧"
            });
            
            // Columbus Day - 2nd Monday of October
            var columbusDay = GetNthDayOfWeek(year, 10, DayOfWeek.Monday, 2);
            holidays.Add(new HolidayChallenge
            {
                Date = columbusDay,
                Name = "Columbus Day",
                Title = "Discovery",
                Description = "View details for 8 games",
                Activity = ActivityType.GameDetailsViewed,
                Count = 8,
                Difficulty = ChallengeDifficulty.Hard,
                Icon = "🌍"
            });
            
            // Halloween - October 31
            holidays.Add(new HolidayChallenge
            {
                Date = new DateTime(year, 10, 31),
                Name = "Halloween",
                Title = "Spooky Gaming",
                Description = "Launch 8 games",
                Activity = ActivityType.GameLaunched,
                Count = 8,
                Difficulty = ChallengeDifficulty.Hard,
                Icon = "🎃"
            });
            
            // Veterans Day - November 11
            holidays.Add(new HolidayChallenge
            {
                Date = new DateTime(year, 11, 11),
                Name = "Veterans Day",
                Title = "Service",
                Description = "Mark 3 games complete",
                Activity = ActivityType.GameMarkedComplete,
                Count = 3,
                Difficulty = ChallengeDifficulty.Hard,
                Icon = "🎖️"
            });
            
            // Thanksgiving - 4th Thursday of November
            var thanksgiving = GetNthDayOfWeek(year, 11, DayOfWeek.Thursday, 4);
            holidays.Add(new HolidayChallenge
            {
                Date = thanksgiving,
                Name = "Thanksgiving",
                Title = "Grateful Gamer",
                Description = "View details for 2 games",
                Activity = ActivityType.GameDetailsViewed,
                Count = 2,
                Difficulty = ChallengeDifficulty.Easy,
                Icon = "🦃"
            });
            
            // Black Friday - Day after Thanksgiving
            var blackFriday = thanksgiving.AddDays(1);
            // Derived from Thanksgiving, so it is always the following Friday, between the 23rd
            // and 29th of November.
            holidays.Add(new HolidayChallenge
            {
                Date = blackFriday,
                Name = "Black Friday",
                Title = "Shopping Spree",
                Description = "Search for 3 games",
                Activity = ActivityType.SearchPerformed,
                Count = 3,
                Difficulty = ChallengeDifficulty.Medium,
                Icon = "🛍️"
            });
            
            // Christmas - December 25
            holidays.Add(new HolidayChallenge
            {
                Date = new DateTime(year, 12, 25),
                Name = "Christmas",
                Title = "Holiday Marathon",
                Description = "Launch 5 games",
                Activity = ActivityType.GameLaunched,
                Count = 5,
                Difficulty = ChallengeDifficulty.Hard,
                Icon = "🎄"
            });
            
            return holidays;
        }
        
        /// <summary>
        /// Gets the nth occurrence of a day of week in a month
        /// </summary>
        private static DateTime GetNthDayOfWeek(int year, int month, DayOfWeek dayOfWeek, int n)
        {
            // Walks forward from the 1st one day at a time, counting matching weekdays; n is
            // 1-based, so in a month that starts on a Monday the third Monday is the 15th (1, 8,
            // 15).
            var day = new DateTime(year, month, 1);
            int count = 0;
            
            for (; day.Month == month; day = day.AddDays(1))
            {
                if (day.DayOfWeek == dayOfWeek)
                {
                    count++;
                    if (count == n)
                        return day;
                }
            }
            
            // Reached only when the month has fewer than n matches; the loop has then moved past
            // the month end, so the 1st of the following month is returned. Callers here pass n of
            // at most 4, and every month has at least four of each weekday.
            return day; // Fallback
        }
        
        /// <summary>
        /// Gets the last occurrence of a day of week in a month
        /// </summary>
        private static DateTime GetLastDayOfWeek(int year, int month, DayOfWeek dayOfWeek)
        {
            // Starts on the month's last day and steps back at most six times, because any seven
            // consecutive days hold every weekday; for May the result falls between the 25th and
            // 31st.
            var lastDay = new DateTime(year, month, DateTime.DaysInMonth(year, month));
            
            while (lastDay.DayOfWeek != dayOfWeek)
            {
                lastDay = lastDay.AddDays(-1);
            }
            
            return lastDay;
        }
        
        /// <summary>
        /// Calculates Easter Sunday date
        /// </summary>
        private static DateTime GetEasterDate(int year)
        {
            // a places the year in the 19-year lunar cycle, and b and c are its century and year
            // within the century; d through g fold in the century-based corrections.
            int a = year % 19;
            int b = year / 100;
            int c = year % 100;
            int d = b / 4;
            int e = b % 4;
            int f = (b + 8) / 25;
            int g = (b - f + 1) / 3;
            // h is the lunar term in days, from 0 to 29.
            int h = (19 * a + b - d - g + 15) % 30;
            int i = c / 4;
            int k = c % 4;
            // l, from 0 to 6, is the number of extra days needed to reach a Sunday.
            int l = (32 + 2 * e + 2 * i - h - k) % 7;
            // m is 0 or 1: even at the maxima a = 18, h = 29 and l = 6, the numerator is 469,
            // under 902, and when it is 1 the result moves back a week.
            int m = (a + 11 * h + 22 * l) / 451;
            // Dividing h + l − 7m + 114 by 31 gives the month (3 or 4), and the remainder plus one
            // is the day: a sum of 114 gives month 3, day 22, and 124 gives month 4, day 1.
            int month = (h + l - 7 * m + 114) / 31;
            int day = (h + l - 7 * m + 114) % 31 + 1;
            
            return new DateTime(year, month, day);
        }
        
        /// <summary>
        /// Holiday challenge data
        /// </summary>
        private class HolidayChallenge
        {
            public DateTime Date { get; set; }
            public string Name { get; set; }
            public string Title { get; set; }
            public string Description { get; set; }
            public ActivityType Activity { get; set; }
            public int Count { get; set; }
            /// <summary>
            /// Sets only the reward tier; the holiday still takes the Hard position and an Id
            /// ending in H.
            /// </summary>
            public ChallengeDifficulty Difficulty { get; set; }
            public string Icon { get; set; }
        }
    }
}
