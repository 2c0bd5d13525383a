using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Playtime;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace EvmeRen.Services.Career
{
    public sealed class GoalCoachingService
    {
        private const string DataFileName = "GOAL7.sysdat";
        private const int MinTarget = 1;
        private const int MaxTarget = 10080;
        private const string GoalsSyncDocKey = "content.goals";

        private readonly SemaphoreSlim _semaphore = new(1, 1);
        private readonly EvmeRen.Services.Core.SecureFileService _secureFileService;
        private readonly GamePlaytimeService _playtime;
        private EvmeRen.Models.Playtime.GoalCoachingData? _cached;
        private bool _initialized;
        private bool _goalsPullFailed;

        public event EventHandler? GoalsChanged;

        public GoalCoachingService(
            EvmeRen.Services.Core.SecureFileService secureFileService,
            GamePlaytimeService playtime)
        {
            _secureFileService = secureFileService ?? throw new ArgumentNullException(nameof(secureFileService));
            _playtime = playtime ?? throw new ArgumentNullException(nameof(playtime));
        }

        public void Initialize()
        {
            // Repeated calls do nothing, so the PlaytimeUpdated handler is attached only once.
            if (_initialized) return;
            _initialized = true;
            _playtime.PlaytimeUpdated += OnPlaytimeUpdated;
            // This load is not awaited. It warms the cache, may pull the account's goals onto a
            // new machine, and stamps the week.
            _ = LoadAsync();
        }

        public void Dispose()
        {
            // Resetting the flag lets Initialize subscribe again later without stacking handlers.
            _initialized = false;
            try { _playtime.PlaytimeUpdated -= OnPlaytimeUpdated; }
            catch { }
        }

        private void OnPlaytimeUpdated(object? sender, GamePlaytimeRecord e)
        {
            // Any playtime change may move goal progress, so listeners are told to refresh.
            try { GoalsChanged?.Invoke(this, EventArgs.Empty); }
            catch { }
        }

        private static string GetFilePath()
            => Path.Combine(EvmeRen.Services.Core.SettingsService.GetDataFolderPath(), DataFileName);

        public async Task<EvmeRen.Models.Playtime.GoalCoachingData> LoadAsync()
        {
            await _semaphore.WaitAsync();
            try
            {
                if (_cached != null)
                    return _cached;

                var data = await _secureFileService.ReadSecure<EvmeRen.Models.Playtime.GoalCoachingData>(GetFilePath());
                // Only a missing or unreadable local file counts as a fresh device. An existing
                // file with an empty goal list still takes the push branch, not the pull.
                bool freshDevice = data == null;
                _cached = data ?? new EvmeRen.Models.Playtime.GoalCoachingData();

                if (freshDevice)
                {
                    // This machine has no goals of its own — another PC may already have set some.
                    // Pull them when connected (one atomic doc, so no list is ever merged);
                    // otherwise stay empty.
                    var pulled = await TryPullGoalsFromServerAsync().ConfigureAwait(false);
                    // A fetch that brings nothing back (offline, or no goals yet) leaves the week
                    // unstamped, so no empty list replaces the account's goals on the server.
                    _goalsPullFailed = pulled == null;
                    // An empty server list is treated as "nothing to adopt". The new empty local
                    // data is not saved here and stays unwritten until a later save, such as the
                    // week-key stamp.
                    if (pulled != null && pulled.Count > 0)
                    {
                        _cached.Goals = pulled;        // adopt the account's existing goals
                        // Runs while _semaphore is held. SaveAsync must never try to take the lock
                        // itself.
                        await SaveAsync(_cached);      // persist; SaveAsync pushes the doc too
                    }
                }
                else
                {
                    // This device already has goals; make sure the account copy exists for new machines.
                    var goalsSnapshot = _cached.Goals;
                    EvmeRen.Helpers.Sync.SyncedStoreBridge.PushIfNeverPushed(GoalsSyncDocKey,
                        () => JsonSerializer.Serialize(goalsSnapshot));
                }
            }
            finally
            {
                _semaphore.Release();
            }

            // Runs after the lock is released because it takes _semaphore itself. SemaphoreSlim is
            // not re-entrant, so calling it inside the try would deadlock.
            await AdvanceWeekIfNeededAsync();
            return _cached!;
        }

        private async Task SaveAsync(EvmeRen.Models.Playtime.GoalCoachingData data)
        {
            // Every save, including the weekly key stamp, updates LastModifiedAt and pushes the
            // whole goal list to the server.
            data.LastModifiedAt = DateTime.UtcNow;
            await _secureFileService.WriteSecure(GetFilePath(), data);
            _cached = data;
            // This is fire-and-forget, so a slow or failed push never delays or fails the local
            // save. Two quick saves can reach the server in either order.
            _ = PushGoalsToServerAsync(data.Goals);
        }

        /// <summary>Write the goal list to the server as one atomic doc (no cross-device merge).</summary>
        private static async Task PushGoalsToServerAsync(List<EvmeRen.Models.Playtime.GameplayGoal> goals)
        {
            try
            {
                string json = JsonSerializer.Serialize(goals);
                await EvmeRen.Services.Server.UserSyncClient.PutDocAsync(GoalsSyncDocKey, json).ConfigureAwait(false);
            }
            catch { /* best-effort — local save already succeeded */ }
        }

        /// <summary>Try to fetch the goal list from the server doc. Null if offline or the account
        /// has no goals yet.</summary>
        private static async Task<List<EvmeRen.Models.Playtime.GameplayGoal>?> TryPullGoalsFromServerAsync()
        {
            try
            {
                string? json = await EvmeRen.Services.Server.UserSyncClient.GetDocAsync(GoalsSyncDocKey).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(json)) return null;
                return JsonSerializer.Deserialize<List<EvmeRen.Models.Playtime.GameplayGoal>>(json);
            }
            catch { return null; }
        }

        /// <summary>
        /// Must only be called while _semaphore is held. Unlike LoadAsync, it never pulls from the
        /// server, never pushes, and never advances the week.
        /// </summary>
        private async Task<EvmeRen.Models.Playtime.GoalCoachingData> LoadInternalAsync()
        {
            if (_cached != null)
                return _cached;

            var data = await _secureFileService.ReadSecure<EvmeRen.Models.Playtime.GoalCoachingData>(GetFilePath());
            _cached = data ?? new EvmeRen.Models.Playtime.GoalCoachingData();
            return _cached;
        }

        /// <summary>
        /// Stamps the current ISO week on the data and saves it the first time a load happens in a
        /// new week, unless the goal fetch on a fresh device brought nothing back. After that, loads
        /// in the same week write nothing.
        /// </summary>
        private async Task AdvanceWeekIfNeededAsync()
        {
            var week = IsoWeekKey(DateTime.Now);
            await _semaphore.WaitAsync();
            try
            {
                // If _cached is still null, the new object is saved and becomes the cache through
                // SaveAsync.
                var data = _cached ?? new EvmeRen.Models.Playtime.GoalCoachingData();
                if (!_goalsPullFailed && !string.Equals(data.LastWeekKey, week, StringComparison.Ordinal))
                {
                    data.LastWeekKey = week;
                    await SaveAsync(data);
                }
            }
            finally
            {
                _semaphore.Release();
            }
        }

        public async Task SetGoalAsync(string gameId, string gameName, int weeklyMinutes, bool isOverall)
        {
            // Out-of-range targets are clamped instead of rejected: 0 becomes 1 and 20000 becomes
            // 10080.
            weeklyMinutes = Math.Clamp(weeklyMinutes, MinTarget, MaxTarget);
            await _semaphore.WaitAsync();
            try
            {
                var data = await LoadInternalAsync();
                EvmeRen.Models.Playtime.GameplayGoal? existing;
                // There is at most one overall goal and one goal per game id, matched
                // case-insensitively. A second call for the same target updates it in place rather
                // than adding another.
                if (isOverall)
                    existing = data.Goals.FirstOrDefault(g => g.IsOverall);
                else
                    existing = data.Goals.FirstOrDefault(g =>
                        !g.IsOverall && string.Equals(g.GameId, gameId, StringComparison.OrdinalIgnoreCase));

                if (existing != null)
                {
                    existing.WeeklyMinutesTarget = weeklyMinutes;
                    // Overall goals always carry an empty GameId and the fixed name "Overall".
                    // Per-game goals take the newest name passed in.
                    existing.GameName = isOverall ? "Overall" : gameName;
                }
                else
                {
                    data.Goals.Add(new EvmeRen.Models.Playtime.GameplayGoal
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        GameId = isOverall ? string.Empty : gameId,
                        GameName = isOverall ? "Overall" : gameName,
                        WeeklyMinutesTarget = weeklyMinutes,
                        CreatedUtc = DateTime.UtcNow,
                        IsOverall = isOverall
                    });
                }

                await SaveAsync(data);
            }
            finally
            {
                _semaphore.Release();
            }

            // Raised outside the lock so handlers can call back into this service without
            // deadlocking. Exceptions thrown by handlers are swallowed.
            try { GoalsChanged?.Invoke(this, EventArgs.Empty); } catch { }
        }

        public async Task RemoveGoalAsync(string goalId)
        {
            if (string.IsNullOrEmpty(goalId)) return;

            await _semaphore.WaitAsync();
            try
            {
                var data = await LoadInternalAsync();
                var goal = data.Goals.FirstOrDefault(g => string.Equals(g.Id, goalId, StringComparison.Ordinal));
                if (goal != null)
                {
                    data.Goals.Remove(goal);
                    await SaveAsync(data);
                }
            }
            finally
            {
                _semaphore.Release();
            }

            // Raised even when no goal matched the id.
            try { GoalsChanged?.Invoke(this, EventArgs.Empty); } catch { }
        }

        public async Task<IReadOnlyList<EvmeRen.Models.Playtime.GameplayGoal>> GetGoalsAsync()
        {
            var data = await LoadAsync();
            // Returns a copy, so callers can iterate while a save changes the underlying list.
            return data.Goals.ToList();
        }

        public IReadOnlyList<EvmeRen.Models.Playtime.GameplayGoal> GetGoalsCached()
            => _cached?.Goals?.ToList() ?? new List<EvmeRen.Models.Playtime.GameplayGoal>();

        public int GetWeeklyProgressMinutes(string gameId)
        {
            // Saved session seconds for Monday-start this-week for the requested game (or all games).
            var weekStart = StartOfIsoWeek(DateTime.Now);
            // A null, empty or whitespace id means the sum covers all games. This is how overall
            // goals ask for progress.
            bool anyGame = string.IsNullOrWhiteSpace(gameId);

            long savedSeconds = 0;
            try
            {
                foreach (var session in _playtime.GetAllSessions())
                {
                    if (session == null) continue;
                    if (!anyGame && !string.Equals(session.GameId, gameId, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // A Local or Unspecified timestamp is relabelled as UTC, not converted. Stored
                    // start times are taken to already be UTC, so ToLocalTime then shifts them
                    // exactly once.
                    var startUtc = session.StartedUtc.Kind == DateTimeKind.Utc
                        ? session.StartedUtc
                        : DateTime.SpecifyKind(session.StartedUtc, DateTimeKind.Utc);
                    if (startUtc.ToLocalTime() >= weekStart)
                        savedSeconds += session.TotalSeconds;
                }
            }
            catch { savedSeconds = 0; }

            // Add the session in progress right now — otherwise a currently running game would
            // contribute nothing until it quits, and the goal could never fire mid-session.
            long liveSeconds = 0;
            try
            {
                // Looked up on every call. If the service is not registered, progress simply
                // leaves out the running session.
                var coordinator = App.Services?.GetService<EvmeRen.Services.Data.GameSessionCoordinator>();
                if (coordinator != null)
                    liveSeconds = coordinator.GetLiveTotalSeconds(anyGame ? null : gameId);
            }
            catch { liveSeconds = 0; }

            // Integer division truncates to whole minutes: 5,999 seconds counts as 99 minutes, not
            // 100. The cast to int is done only after the saved and live seconds have been added
            // as longs.
            return (int)((savedSeconds + liveSeconds) / 60);
        }

        /// <summary>
        /// True if the tracked game — or, for an overall goal, any tracked game — has recorded play.
        /// Used to tell "a goal that just hasn't been worked on yet" apart from "a game that's never
        /// been played at all":  0/5 because nothing's been played yet shouldn't taunt; 0/5 because
        /// you've been neglecting a 20-hour game should.
        /// </summary>
        private bool HasPriorPlay(EvmeRen.Models.Playtime.GameplayGoal goal)
        {
            try
            {
                // An overall goal, or a goal with no game id, counts play in any game.
                if (goal.IsOverall || string.IsNullOrWhiteSpace(goal.GameId))
                    return _playtime.GetAllRecords().Any(r => r != null && r.TotalSeconds > 0);

                var rec = _playtime.GetRecord(goal.GameId);
                return rec != null && rec.TotalSeconds > 0;
            }
            catch { return false; }
        }

        public string GetCoachingMessage(EvmeRen.Models.Playtime.GameplayGoal goal)
        {
            if (goal == null) return string.Empty;

            // Guards against a zero or negative target coming from the file or the server. Those
            // sources bypass the clamp in SetGoalAsync.
            int target = Math.Max(1, goal.WeeklyMinutesTarget);
            int played = GetWeeklyProgressMinutes(goal.IsOverall ? string.Empty : goal.GameId);

            if (played >= target)
                return string.Format(LocalizationManager.Tr("Goal smashed - {0}/{1} min this week!"), played, target);

            // Only point out an idle week when there has been play before; otherwise
            // fall through to the plain minutes-remaining message.
            if (played == 0 && HasPriorPlay(goal))
                return goal.IsOverall
                    ? LocalizationManager.Tr("Haven't played this week")
                    : string.Format(LocalizationManager.Tr("Haven't played {0} this week"), goal.GameName);

            int remaining = target - played;
            return goal.IsOverall
                ? string.Format(LocalizationManager.Tr("{0} min to hit your weekly goal!"), remaining)
                : string.Format(LocalizationManager.Tr("{0} min to hit your {1} goal!"), remaining, goal.GameName);
        }

        private static string IsoWeekKey(DateTime local)
        {
            var year = ISOWeek.GetYear(local);
            var week = ISOWeek.GetWeekOfYear(local);
            // The ISO week-numbering year can differ from the calendar year. For example, 1
            // January 2021 gives "2020-W53".
            return $"{year}-W{week:D2}";
        }

        // Monday 00:00 local of the ISO week containing `local`.
        private static DateTime StartOfIsoWeek(DateTime local)
        {
            // Maps DayOfWeek (Sunday = 0) to days since Monday: Sunday gives (0 + 6) % 7 = 6 and
            // Monday gives (1 + 6) % 7 = 0. So a Sunday 14 July starts its week on Monday 8 July.
            int daysFromMonday = ((int)local.DayOfWeek + 6) % 7;
            return local.Date.AddDays(-daysFromMonday);
        }
    }
}
