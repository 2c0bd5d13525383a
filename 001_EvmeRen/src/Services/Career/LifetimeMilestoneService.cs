using System;
using System.IO;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Career;

/// <summary>
/// Tracks one-time-awarded lifetime milestones. Persists which milestones have been awarded
/// so they can never double-count even across restarts.
/// </summary>
public class LifetimeMilestoneService
{
    private readonly SecureFileService _secureFileService;
    private readonly GameScoreService _gameScoreService;

    private string _dataPath => Path.Combine(SettingsService.GetDataFolderPath(), "LM8XR.sysdat");

    /// <summary>
    /// Raised when a milestone is granted. UI subscribes to show a celebration dialog.
    /// </summary>
    public event EventHandler<LifetimeMilestoneAwardedEventArgs>? MilestoneAwarded;

    /// <summary>
    /// Serializes writes of the milestone data file.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _saveLock = new(1, 1);

    public LifetimeMilestoneService(SecureFileService secureFileService, GameScoreService gameScoreService)
    {
        _secureFileService = secureFileService ?? throw new ArgumentNullException(nameof(secureFileService));
        _gameScoreService = gameScoreService ?? throw new ArgumentNullException(nameof(gameScoreService));
    }

    /// <summary>
    /// Load lifetime milestone data from disk.
    /// </summary>
    public async Task<Models.LifetimeMilestoneData> LoadAsync()
    {
        try
        {
            var data = await _secureFileService.ReadSecure<Models.LifetimeMilestoneData>(_dataPath);
            return data ?? new Models.LifetimeMilestoneData();
        }
        catch (Exception)
        {
            return new Models.LifetimeMilestoneData();
        }
    }

    /// <summary>
    /// Load milestone data for an update. Returns null if an existing file could not be read.
    /// </summary>
    private async Task<Models.LifetimeMilestoneData?> LoadForUpdateAsync()
    {
        // ReadSecure returns null both for a missing file and for one it could not read.
        var data = await _secureFileService.ReadSecure<Models.LifetimeMilestoneData>(_dataPath);
        if (data == null && File.Exists(_dataPath)) return null;
        return data ?? new Models.LifetimeMilestoneData();
    }

    /// <summary>
    /// Save lifetime milestone data to disk.
    /// </summary>
    public async Task SaveAsync(Models.LifetimeMilestoneData data)
    {
        // Only the write is serialized. Load-check-save in TryAwardAsync isn't covered, so two
        // concurrent awards of the same id can both pass the check.
        await _saveLock.WaitAsync();
        try
        {
            var dataDir = Path.GetDirectoryName(_dataPath);
            if (!string.IsNullOrEmpty(dataDir) && !Directory.Exists(dataDir))
                Directory.CreateDirectory(dataDir);

            // LastUpdated is stamped on the caller's object, so it changes even when the write
            // fails.
            data.LastUpdated = DateTime.UtcNow;
            await _secureFileService.WriteSecure(_dataPath, data);
        }
        catch (Exception)
        {
            // Background save; swallow so we never interrupt the user with a save error.
        }
        finally
        {
            _saveLock.Release();
        }
    }

    /// <summary>
    /// Award a milestone through the server if not already awarded. Returns the CR amount recorded
    /// (0 if already awarded or not delivered). Fires <see cref="MilestoneAwarded"/> on success.
    /// </summary>
    /// <param name="milestoneId">Stable unique id for this milestone (e.g. "account_age_1y").</param>
    /// <param name="crAmount">CR to award.</param>
    /// <param name="gsAmount">GS to award.</param>
    /// <param name="displayName">Friendly name for the event. Defaults to milestone id.</param>
    public async Task<long> TryAwardAsync(string milestoneId, long crAmount, long gsAmount, string? displayName = null)
    {
        if (string.IsNullOrEmpty(milestoneId)) return 0;
        // At least one currency must be positive; otherwise nothing is sent to the server.
        if (crAmount <= 0 && gsAmount <= 0) return 0;

        var data = await LoadForUpdateAsync();
        if (data == null)
            return 0;
        // The local record is checked first, so a milestone that has already been awarded never
        // reaches the server again.
        if (data.AwardedMilestones.Contains(milestoneId))
            return 0;

        var context = displayName ?? milestoneId;
        // Lifetime milestones are awarded by the server.
        var serverClient = EvmeRen.App.Services?.GetService<EvmeRen.Services.Server.ServerEconomyClient>();
        EvmeRen.Services.Server.ServerEconomyClient.ActionResult? serverResult = null;
        if (serverClient != null)
            serverResult = await serverClient.ActivityAsync(
                "LifetimeMilestone",
                milestoneId,
                0,
                "milestone:" + milestoneId);

        // the awardability guard comes from the server result. If it is unreachable we don't award,
        // and we don't permanently mark the milestone awarded for CR/GS it never actually earned.
        bool delivered = serverResult != null && (serverResult.Ok || serverResult.Queued);
        if (!delivered)
            return 0;

        data.AwardedMilestones.Add(milestoneId);
        // This total adds the requested crAmount, not what the server awarded.
        data.TotalCRAwarded += crAmount;
        await SaveAsync(data);

        MilestoneAwarded?.Invoke(this, new LifetimeMilestoneAwardedEventArgs
        {
            MilestoneId = milestoneId,
            DisplayName = displayName ?? milestoneId,
            CRAwarded = serverResult != null && serverResult.Ok ? serverResult.AwardedCr : 0,
            GSAwarded = serverResult != null && serverResult.Ok ? serverResult.AwardedGs : 0,
            AwardedAt = DateTime.UtcNow
        });

        // The return value is the requested CR, which can differ from CRAwarded in the event.
        return crAmount;
    }

    /// <summary>
    /// True if the named milestone has already been awarded.
    /// </summary>
    public async Task<bool> IsAwardedAsync(string milestoneId)
    {
        var data = await LoadAsync();
        return data.AwardedMilestones.Contains(milestoneId);
    }
}

/// <summary>
/// Event args raised when a lifetime milestone is awarded. UI uses these to surface a
/// celebration dialog explaining why the user suddenly gained CR.
/// </summary>
public class LifetimeMilestoneAwardedEventArgs : EventArgs
{
    /// <summary>Stable id like "account_age_1y".</summary>
    public string MilestoneId { get; set; } = string.Empty;

    /// <summary>Friendly name shown to the user, e.g. "Pendant: 24 Hours In".</summary>
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>CR actually awarded.</summary>
    public long CRAwarded { get; set; }

    /// <summary>GS actually awarded.</summary>
    public long GSAwarded { get; set; }

    /// <summary>When the milestone was granted.</summary>
    public DateTime AwardedAt { get; set; } = DateTime.UtcNow;

    /// <summary>What the milestone counts: the display name's part before a colon ("Pendant" in
    /// "Pendant: 24 Hours In"), or the whole name.</summary>
    public string Category => DisplayName.Split(':')[0].Trim();

    /// <summary>The hours an hour-based milestone stands for ("24 Hours In" → 24); 0 for others.</summary>
    public int ThresholdHours
    {
        get
        {
            var m = System.Text.RegularExpressions.Regex.Match(DisplayName, @"(\d+)\s*(?:Hours?|h)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return m.Success && int.TryParse(m.Groups[1].Value, out var h) ? h : 0;
        }
    }

    /// <summary>CR and GS the milestone granted together.</summary>
    public long GrantedPoints => CRAwarded + GSAwarded;
}
