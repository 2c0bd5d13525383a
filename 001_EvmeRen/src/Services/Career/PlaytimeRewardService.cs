using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Career;

/// <summary>PT7VK.sysdat — lifetime + today rollup keyed by provider IDs.</summary>
public class PlaytimeRewardData
{
    public Dictionary<string, long> LifetimeMinutesByGame { get; set; } = new();
    public string TodayDate { get; set; } = string.Empty;
    public long MinutesPlayedToday { get; set; } = 0;
    public int HoursTickedToday { get; set; } = 0;

    /// <summary>ACTIVE minutes. Separate accumulators beside the wall-clock
    /// playtime ones above.</summary>
    public long ActiveMinutesPlayedToday { get; set; } = 0;
    public int ActiveHoursTickedToday { get; set; } = 0;

    /// <summary>Count of 5-minute active-play chunks already fired today;
    /// the next chunk index used in the idempotency key.</summary>
    public int ActiveChunksTickedToday { get; set; } = 0;

    /// <summary>Sibling of ActiveChunksTickedToday for the 10-minute
    /// chunk, tracked separately so the two awards fire independently.
    /// Old data without this field deserializes to 0.</summary>
    public int ActiveChunks10TickedToday { get; set; } = 0;

    public Dictionary<string, DateTime> OpenSessions { get; set; } = new();
    public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
    public string SchemaVersion { get; set; } = "1.0";
}

public class PlaytimeRewardService
{
    private readonly SecureFileService _secureFileService;
    private string _dataPath => Path.Combine(SettingsService.GetDataFolderPath(), "PT7VK.sysdat");
    private readonly SemaphoreSlim _saveLock = new(1, 1);
    /// <summary>Held by each update from its load to its last save, so concurrent updates run one after another.</summary>
    private readonly SemaphoreSlim _updateLock = new(1, 1);

    private const int MinSessionMinutesForStartAward = 5;
    private const int MinutesPerHourTick = 60;

    /// <summary>Active-play chunk size.</summary>
    private const int MinutesPerActiveChunk = 5;
    /// <summary>Daily cap on 5-minute chunks.</summary>
    private const int MaxActiveChunksPerDay = 48;

    /// <summary>10-minute chunk size.</summary>
    private const int MinutesPerActiveChunk10 = 10;
    /// <summary>Daily cap on 10-minute chunks.</summary>
    private const int MaxActiveChunks10PerDay = 24;

    private static readonly int[] LifetimePlaytimeMilestoneHours = { 1, 10, 25, 50, 100, 250, 500, 1000 };

    public PlaytimeRewardService(SecureFileService secureFileService)
    {
        _secureFileService = secureFileService ?? throw new ArgumentNullException(nameof(secureFileService));
    }

    public async Task StartSessionAsync(string gameId)
    {
        await _updateLock.WaitAsync();
        try
        {
            var data = await LoadAsync();
            data.OpenSessions[gameId] = DateTime.UtcNow;
            await SaveAsync(data);
        }
        finally
        {
            _updateLock.Release();
        }
    }

    /// <summary>
    /// Confirm the session looks like a real play attempt. Fires
    /// GamePlaySessionStarted.
    /// </summary>
    public async Task ConfirmSessionStartedAsync(string gameId)
    {
        var tracker = App.Services.GetService<ActivityTracker>();
        if (tracker != null)
            await tracker.Track(ActivityType.GamePlaySessionStarted, gameId);
    }

    public async Task EndSessionAsync(string gameId)
    {
        await _updateLock.WaitAsync();
        try
        {
            var data = await LoadAsync();
            // An end without a recorded start is treated as not real and fires no event.
            DateTime? startedUtc = data.OpenSessions.TryGetValue(gameId, out var startTs) ? startTs : null;
            data.OpenSessions.Remove(gameId);
            await SaveAsync(data);

            // Sessions shorter than 5 minutes by wall clock end quietly without GamePlaySessionEnded.
            bool sessionWasReal = startedUtc is { } ts && (DateTime.UtcNow - ts).TotalMinutes >= MinSessionMinutesForStartAward;

            var tracker = App.Services.GetService<ActivityTracker>();
            if (tracker != null && sessionWasReal)
                await tracker.Track(ActivityType.GamePlaySessionEnded, gameId);
        }
        finally
        {
            _updateLock.Release();
        }
    }

    public async Task AccumulatePlaytimeAsync(string gameId, int minutes, string? displayName = null)
    {
        if (minutes <= 0 || string.IsNullOrEmpty(gameId)) return;

        await _updateLock.WaitAsync();
        try
        {
            var data = await LoadAsync();
            var today = DateTime.UtcNow.Date.ToString("yyyy-MM-dd");
            // The day rolls over on the UTC date, resetting all daily counters together.
            if (data.TodayDate != today)
            {
                data.TodayDate = today;
                data.MinutesPlayedToday = 0;
                data.HoursTickedToday = 0;
                data.ActiveMinutesPlayedToday = 0;
                data.ActiveHoursTickedToday = 0;
                data.ActiveChunksTickedToday = 0;
                data.ActiveChunks10TickedToday = 0;
            }

            long previousLifetime = data.LifetimeMinutesByGame.GetValueOrDefault(gameId, 0);
            long newLifetime = previousLifetime + minutes;
            data.LifetimeMinutesByGame[gameId] = newLifetime;
            data.MinutesPlayedToday += minutes;

            // Ticks owed are whole hours today minus hours already ticked, e.g. 130 minutes with 1
            // ticked owes 1.
            int owedTicks = (int)(data.MinutesPlayedToday / MinutesPerHourTick) - data.HoursTickedToday;
            if (owedTicks < 0) owedTicks = 0;

            long prevHours = previousLifetime / MinutesPerHourTick;
            long newHours = newLifetime / MinutesPerHourTick;
            var crossedTiers = new List<int>();
            foreach (var tier in LifetimePlaytimeMilestoneHours)
            {
                // Every tier crossed by one large accrual fires, e.g. 0 to 720 minutes crosses 1h and
                // 10h.
                if (prevHours < tier && newHours >= tier) crossedTiers.Add(tier);
            }

            // Saved before awards are tracked; HoursTickedToday is updated only after tracking, below.
            await SaveAsync(data);

            var tracker = App.Services.GetService<ActivityTracker>();
            if (tracker != null)
            {
                for (int i = 0; i < owedTicks; i++)
                {
                    await tracker.Track(ActivityType.GamePlaytimeTickHour, gameId, playtimeMinutes: MinutesPerHourTick, displayName: displayName);
                }

                if (previousLifetime < MinutesPerHourTick && newLifetime >= MinutesPerHourTick)
                {
                    await tracker.Track(ActivityType.FirstHourPlayedNewGame, gameId, playtimeMinutes: MinutesPerHourTick, displayName: displayName);
                }

                foreach (var tier in crossedTiers)
                {
                    // The milestone key holds only tier and game, so each tier fires at most once per
                    // game.
                    await tracker.TrackWithIdempotencyAsync(
                        ActivityType.GamePlaytimeMilestone,
                        gameId,
                        idempotencyKey: $"playtime:{tier}:{gameId}",
                        displayName: displayName);
                }
            }

            // Fresh-load+atomic-delta: re-load fresh and only mutate when
            // TodayDate still matches.
            var fresh = await LoadAsync();
            // If the UTC day changed meanwhile, the owed ticks are not added to the new day.
            if (fresh.TodayDate == today)
            {
                fresh.HoursTickedToday += owedTicks;
                await SaveAsync(fresh);
            }
        }
        finally
        {
            _updateLock.Release();
        }
    }

    /// <summary>
    /// ACTIVE play time for a running game. Accrues the ACTIVE minutes
    /// accumulator and fires the 5-minute and 10-minute active-play awards,
    /// each daily-capped. The caller owns idle detection.
    /// </summary>
    public async Task AccumulateActivePlaytimeAsync(string gameId, int activeMinutes, string? displayName = null)
    {
        if (activeMinutes <= 0 || string.IsNullOrEmpty(gameId)) return;

        // Name used for every award below; falls back to the internal id
        // only when no display name is supplied.
        var spoken = string.IsNullOrWhiteSpace(displayName) ? gameId : displayName.Trim();

        // Provider derived from the internal id's prefix ({provider}:{key}).
        var store = ProviderOf(gameId);

        await _updateLock.WaitAsync();
        try
        {
            var data = await LoadAsync();
            var today = DateTime.UtcNow.Date.ToString("yyyy-MM-dd");
            if (data.TodayDate != today)
            {
                data.TodayDate = today;
                data.MinutesPlayedToday = 0;
                data.HoursTickedToday = 0;
                data.ActiveMinutesPlayedToday = 0;
                data.ActiveHoursTickedToday = 0;
                data.ActiveChunksTickedToday = 0;
                data.ActiveChunks10TickedToday = 0;
            }

            data.ActiveMinutesPlayedToday += activeMinutes;

            // ActiveChunksTickedToday is the count of chunks ALREADY fired today,
            // so loop i fires the chunk at index (already + i) -- deterministic
            // chunk identity, no clock dependency.
            int owedChunks = (int)(data.ActiveMinutesPlayedToday / MinutesPerActiveChunk) - data.ActiveChunksTickedToday;
            if (owedChunks < 0) owedChunks = 0;
            int remainingCap = MaxActiveChunksPerDay - data.ActiveChunksTickedToday;
            if (remainingCap < 0) remainingCap = 0;
            // At most 48 five-minute chunks per UTC day, i.e. 240 active minutes.
            if (owedChunks > remainingCap) owedChunks = remainingCap;

            await SaveAsync(data);

            var tracker = App.Services.GetService<ActivityTracker>();
            if (tracker != null)
            {
                for (int i = 0; i < owedChunks; i++)
                {
                    int chunkIndex = data.ActiveChunksTickedToday + i;
                    await tracker.TrackWithIdempotencyAsync(
                        ActivityType.GameActivePlayTick5Min,
                        spoken,
                        idempotencyKey: $"activeplay5:{gameId}:{today}:{chunkIndex}",
                        playtimeMinutes: MinutesPerActiveChunk,
                        platform: store);
                }
            }

            // Computed from the same snapshot, capped at 24 ten-minute chunks, also 240 minutes.
            int owedChunks10 = (int)(data.ActiveMinutesPlayedToday / MinutesPerActiveChunk10) - data.ActiveChunks10TickedToday;
            if (owedChunks10 < 0) owedChunks10 = 0;
            int remainingCap10 = MaxActiveChunks10PerDay - data.ActiveChunks10TickedToday;
            if (remainingCap10 < 0) remainingCap10 = 0;
            if (owedChunks10 > remainingCap10) owedChunks10 = remainingCap10;
            if (tracker != null)
            {
                for (int i = 0; i < owedChunks10; i++)
                {
                    int chunkIndex10 = data.ActiveChunks10TickedToday + i;
                    await tracker.TrackWithIdempotencyAsync(
                        ActivityType.GameActivePlayTick10Min,
                        spoken,
                        idempotencyKey: $"activeplay10:{gameId}:{today}:{chunkIndex10}",
                        playtimeMinutes: MinutesPerActiveChunk10,
                        platform: store);
                }
            }

            // Fresh-load+atomic-delta: re-load at save time and mutate ONLY the
            // counters the awards above were derived from.
            var fresh = await LoadAsync();
            if (fresh.TodayDate == today)
            {
                // Only these deltas are applied to fresh data.
                fresh.ActiveChunksTickedToday += owedChunks;
                fresh.ActiveChunks10TickedToday += owedChunks10;
                await SaveAsync(fresh);
            }
        }
        finally
        {
            _updateLock.Release();
        }
    }

    /// <summary>
    /// The PROVIDER prefix of an internal game id ({provider}:{key}).
    /// Returns the lowercased prefix, or NULL when the id has no prefix.
    /// </summary>
    private static string? ProviderOf(string? gameId)
    {
        if (string.IsNullOrWhiteSpace(gameId)) return null;
        int i = gameId.IndexOf(':');
        // A leading colon or no colon yields null, e.g. ":abc" has no provider.
        if (i <= 0) return null;
        var token = gameId.Substring(0, i).Trim().ToLowerInvariant();
        return token.Length == 0 ? null : token;
    }

    public async Task<PlaytimeRewardData> LoadAsync()
    {
        try
        {
            var data = await _secureFileService.ReadSecure<PlaytimeRewardData>(_dataPath);
            // A file that is there but could not be read (locked) stops the call without saving.
            if (data == null && _secureFileService.CouldNotRead(_dataPath))
                throw new IOException("Playtime data could not be read: " + _dataPath);
            return data ?? new PlaytimeRewardData();
        }
        catch (Exception ex) when (ex is not IOException)
        {
            // Any other failure starts from empty data, which resets lifetime totals on the next
            // save.
            return new PlaytimeRewardData();
        }
    }

    public async Task SaveAsync(PlaytimeRewardData data)
    {
        // The lock serialises writes; the update methods above hold _updateLock for their whole
        // load-modify-save.
        await _saveLock.WaitAsync();
        try
        {
            var dataDir = Path.GetDirectoryName(_dataPath);
            if (!string.IsNullOrEmpty(dataDir) && !Directory.Exists(dataDir))
                Directory.CreateDirectory(dataDir);
            data.LastUpdated = DateTime.UtcNow;
            await _secureFileService.WriteSecure(_dataPath, data);
        }
        catch (Exception)
        {
            // Swallow; next ping or session end will retry the accumulated state.
        }
        finally
        {
            _saveLock.Release();
        }
    }


}
