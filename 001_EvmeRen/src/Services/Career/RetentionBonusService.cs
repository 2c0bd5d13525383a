/*
 * Tracks the UTC days with recorded activity and claims weekly, monthly and quarterly bonuses from
 * the server economy client. A claim is made once the current period has 3, 15 or 45 active days.
 * Each record call loads the data, adds today, runs the three checks on the same object and saves
 * once. A period is marked awarded only after the server call returns Ok or Queued. A period whose
 * call failed, or that had no client, is tried again on the next recorded activity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Career
{
    public class RetentionBonusService
    {
        private readonly SecureFileService _secureFileService;
        private readonly GameScoreService _gameScoreService;
        private string _dataPath => System.IO.Path.Combine(SettingsService.GetDataFolderPath(), "RB4QZ.sysdat");

        /// <summary>
        /// Serializes SaveAsync calls made on this instance; loading and the period checks are not
        /// covered by it.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _saveLock = new System.Threading.SemaphoreSlim(1, 1);

        public RetentionBonusService(SecureFileService secureFileService, GameScoreService gameScoreService)
        {
            _secureFileService = secureFileService ?? throw new ArgumentNullException(nameof(secureFileService));
            _gameScoreService = gameScoreService ?? throw new ArgumentNullException(nameof(gameScoreService));
        }

        public async Task RecordActivityTodayAsync()
        {
            try
            {
                // Throws when an existing file could not be read. The catch below then ends the
                // call before SaveAsync, so unreadable data is never replaced by a near-empty
                // object.
                var data = await LoadForUpdateAsync();
                var today = DateTime.UtcNow.Date;
                // Days are keyed by UTC date in yyyy-MM-dd form, and the HashSet ignores a second
                // call on the same day.
                var todayKey = today.ToString("yyyy-MM-dd");

                data.ActiveDates.Add(todayKey);
                
                // Today is added before the checks, so it counts toward each threshold. The checks
                // change data only in memory, and one SaveAsync persists all of their changes.
                await CheckWeeklyAsync(data);
                await CheckMonthlyAsync(data);
                await CheckQuarterlyAsync(data);

                await SaveAsync(data);
            }
            catch (Exception)
            {
            }
        }

        private async Task CheckWeeklyAsync(RetentionBonusData data)
        {
            var now = DateTime.UtcNow;
            // The ISO week-based year is used instead of the calendar year because days in early
            // January can belong to the last ISO week of the previous year. Week 5 gives a key
            // ending in W05.
            var year = System.Globalization.ISOWeek.GetYear(now);
            var week = System.Globalization.ISOWeek.GetWeekOfYear(now);
            var weekKey = $"{year}W{week:00}";

            if (data.AwardedWeeks.Contains(weekKey)) return;

            int activeDaysThisWeek = data.ActiveDates.Count(d => {
                // Entries that fail to parse are not counted. AssumeUniversal with
                // AdjustToUniversal keeps a stored date at UTC midnight, so the local time zone
                // cannot shift it into a neighbouring day.
                if (DateTime.TryParseExact(d, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var dt))
                {
                    return System.Globalization.ISOWeek.GetYear(dt) == year && System.Globalization.ISOWeek.GetWeekOfYear(dt) == week;
                }
                return false;
            });

            if (activeDaysThisWeek >= 3)
            {
                // Server-authoritative weekly activity bonus with the canonical key.
                var serverClient = global::EvmeRen.App.Services?.GetService(typeof(global::EvmeRen.Services.Server.ServerEconomyClient)) as global::EvmeRen.Services.Server.ServerEconomyClient;
                // A missing client leaves result null, so the week stays unawarded. The
                // idempotency key is built from the week key, so repeated claims for the same week
                // carry the same key.
                var result = serverClient == null ? null : await serverClient.ActivityAsync("WeeklyActiveBonus", weekKey, idempotencyKey: $"retention:weekly:{weekKey}");
                // Queued is treated like Ok, so the week key is recorded and this service does not
                // claim that week again.
                if (result != null && (result.Ok || result.Queued))
                {
                    data.AwardedWeeks.Add(weekKey);
                }
            }
        }

        private async Task CheckMonthlyAsync(RetentionBonusData data)
        {
            var now = DateTime.UtcNow;
            // The month is zero-padded, so the third month gives a key ending in -03. Counting
            // compares the year and month of each stored date against now.
            var monthKey = $"{now.Year:0000}-{now.Month:00}";

            if (data.AwardedMonths.Contains(monthKey)) return;

            int activeDaysThisMonth = data.ActiveDates.Count(d => {
                if (DateTime.TryParseExact(d, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var dt))
                {
                    return dt.Year == now.Year && dt.Month == now.Month;
                }
                return false;
            });

            if (activeDaysThisMonth >= 15)
            {
                // Server-authoritative monthly activity bonus with the canonical key.
                var serverClient = global::EvmeRen.App.Services?.GetService(typeof(global::EvmeRen.Services.Server.ServerEconomyClient)) as global::EvmeRen.Services.Server.ServerEconomyClient;
                var result = serverClient == null ? null : await serverClient.ActivityAsync("MonthlyActiveBonus", monthKey, idempotencyKey: $"retention:monthly:{monthKey}");
                if (result != null && (result.Ok || result.Queued))
                {
                    data.AwardedMonths.Add(monthKey);
                }
            }
        }

        private async Task CheckQuarterlyAsync(RetentionBonusData data)
        {
            var now = DateTime.UtcNow;
            // Maps months 1-3 to quarter 1, 4-6 to quarter 2 and so on. Month 5 gives (5 - 1) / 3
            // + 1 = 2, so the key ends in Q2.
            var quarter = (now.Month - 1) / 3 + 1;
            var quarterKey = $"{now.Year:0000}Q{quarter}";

            if (data.AwardedQuarters.Contains(quarterKey)) return;

            int startMonth = (quarter - 1) * 3 + 1;
            int endMonth = startMonth + 2;
            
            int activeDaysThisQuarter = data.ActiveDates.Count(d => {
                if (DateTime.TryParseExact(d, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var dt))
                {
                    return dt.Year == now.Year && dt.Month >= startMonth && dt.Month <= endMonth;
                }
                return false;
            });

            if (activeDaysThisQuarter >= 45)
            {
                // Server-authoritative quarterly activity bonus with the canonical key.
                var serverClient = global::EvmeRen.App.Services?.GetService(typeof(global::EvmeRen.Services.Server.ServerEconomyClient)) as global::EvmeRen.Services.Server.ServerEconomyClient;
                var result = serverClient == null ? null : await serverClient.ActivityAsync("QuarterlyActiveBonus", quarterKey, idempotencyKey: $"retention:quarterly:{quarterKey}");
                if (result != null && (result.Ok || result.Queued))
                {
                    data.AwardedQuarters.Add(quarterKey);
                }
            }
        }

        /// <summary>
        /// Any read failure yields a fresh empty object here. LoadAsync differs from
        /// LoadForUpdateAsync, which refuses to continue when the file exists but could not be
        /// read.
        /// </summary>
        public async Task<RetentionBonusData> LoadAsync()
        {
            try
            {
                var data = await _secureFileService.ReadSecure<RetentionBonusData>(_dataPath);
                return data ?? new RetentionBonusData();
            }
            catch (Exception)
            {
                return new RetentionBonusData();
            }
        }

        private async Task<RetentionBonusData> LoadForUpdateAsync()
        {
            if (!System.IO.File.Exists(_dataPath)) return new RetentionBonusData();
            var data = await _secureFileService.ReadSecure<RetentionBonusData>(_dataPath);
            // A file that could not be read stops the update without saving.
            if (data == null && _secureFileService.CouldNotRead(_dataPath))
                throw new System.IO.IOException("Retention data could not be read: " + _dataPath);
            return data ?? new RetentionBonusData();
        }

        public async Task SaveAsync(RetentionBonusData data)
        {
            await _saveLock.WaitAsync();
            try
            {
                var dataDir = System.IO.Path.GetDirectoryName(_dataPath);
                if (!string.IsNullOrEmpty(dataDir) && !System.IO.Directory.Exists(dataDir))
                    System.IO.Directory.CreateDirectory(dataDir);
                // LastUpdated is stamped on every save attempt. A failed write is swallowed, so
                // the caller's changes stay only in memory.
                data.LastUpdated = DateTime.UtcNow;
                await _secureFileService.WriteSecure(_dataPath, data);
            }
            catch (Exception)
            {
            }
            finally
            {
                _saveLock.Release();
            }
        }
    }

    /// <summary>
    /// Persisted state. The key formats in each set must match the ones the check methods build, or
    /// stored entries stop matching.
    /// </summary>
    public class RetentionBonusData
    {
        public HashSet<string> ActiveDates { get; set; } = new();
        public HashSet<string> AwardedWeeks { get; set; } = new();
        public HashSet<string> AwardedMonths { get; set; } = new();
        public HashSet<string> AwardedQuarters { get; set; } = new();
        public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
        public string SchemaVersion { get; set; } = "1.0";
    }
}
