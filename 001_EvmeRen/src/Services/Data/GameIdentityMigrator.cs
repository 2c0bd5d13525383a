/*
 * Moves a game's stored data from an old internal ID to a new one: playtime, earnings, save-backup
 * settings, the saved-games folder name, the completed-game source ID and any live session. Each
 * step runs in its own wrapper, so a failing step is logged and the remaining steps still run.
 * Services left null are skipped. The run is written to a debug log file at its start and end.
 */
using System.Threading.Tasks;
using EvmeRen.Models;
using EvmeRen.Services.Career;
using EvmeRen.Services.Core;
using EvmeRen.Services.Completion;
using EvmeRen.Services.Data.SaveBackup;
using EvmeRen.Services.Economy;

namespace EvmeRen.Services.Data;

public sealed class GameIdentityMigrator
{
    private readonly GamePlaytimeService _playtime;
    private readonly GameEarningsService _earnings;
    private readonly SaveBackupSettingsStore _saveSettings;
    private readonly CompletedGameService _completed;
    private readonly GameSessionCoordinator _coordinator;

    public GameIdentityMigrator(
        GamePlaytimeService playtime,
        GameEarningsService earnings,
        SaveBackupSettingsStore saveSettings,
        CompletedGameService completed,
        GameSessionCoordinator coordinator)
    {
        _playtime = playtime;
        _earnings = earnings;
        _saveSettings = saveSettings;
        _completed = completed;
        _coordinator = coordinator;
    }

    /// <summary>
    /// Resolves services from App.Services; if the container or a service is missing, that field
    /// stays null, except the save settings store, which falls back to a new instance.
    /// </summary>
    public static GameIdentityMigrator FromServices()
    {
        var c = App.Services;
        return new GameIdentityMigrator(
            c?.GetService<GamePlaytimeService>(),
            c?.GetService<GameEarningsService>(),
            c?.GetService<SaveBackupSettingsStore>() ?? new SaveBackupSettingsStore(),
            c?.GetService<CompletedGameService>(),
            c?.GetService<GameSessionCoordinator>());
    }

    public async Task MigrateAsync(
        GameData game,
        string oldInternalId,
        string newInternalId,
        string oldSavedFolderName,
        string newSavedFolderName)
    {
        if (game == null) return;
        // Migration runs only for two non-empty IDs that differ under ordinal comparison, so "a"
        // to "A" migrates while an empty old ID does nothing.
        var idChanged = !string.IsNullOrEmpty(oldInternalId)
                        && !string.IsNullOrEmpty(newInternalId)
                        && !string.Equals(oldInternalId, newInternalId, System.StringComparison.Ordinal);
        if (!idChanged) return;

        Log($"MIGRATE '{game.Name}'  {oldInternalId} -> {newInternalId}");

        if (_playtime != null) await SafeAsync("playtime", () => _playtime.ReKeyAsync(oldInternalId, newInternalId));
        if (_earnings != null) await SafeAsync("earnings", () => _earnings.ReKeyAsync(oldInternalId, newInternalId));
        if (_saveSettings != null) Safe("save-settings", () => _saveSettings.ReKey(oldInternalId, newInternalId));

        // The folder rename runs whether or not any service is available, since it goes through a
        // static helper.
        Safe("saved-games-folder", () =>
            EvmeRen.Helpers.SaveBackup.SavedGamesPaths.TryRenameGameFolder(oldSavedFolderName, newSavedFolderName));

        if (_completed != null)
        {
            // The completed record is backfilled with the game's trimmed ID, or its trimmed AppId
            // when ID is blank; if both are blank, this step is skipped.
            var newSourceId = !string.IsNullOrWhiteSpace(game.ID) ? game.ID.Trim() : (game.AppId ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(newSourceId))
                await SafeAsync("completed-backfill", () => _completed.BackfillSourceGameIdAsync(game, newSourceId));
        }

        // The live session is re-keyed last, after all stored data has moved.
        if (_coordinator != null) Safe("live-session", () => _coordinator.ReKeyLiveSession(oldInternalId, newInternalId));

        Log($"MIGRATE done '{game.Name}'");
    }

    /// <summary>
    /// Awaits without capturing the context and logs the exception message under the step name
    /// instead of rethrowing.
    /// </summary>
    private static async Task SafeAsync(string step, System.Func<Task> action)
    {
        try { await action().ConfigureAwait(false); }
        catch (System.Exception ex) { Log($"step '{step}' FAILED (continuing): {ex.Message}"); }
    }

    private static void Safe(string step, System.Action action)
    {
        try { action(); }
        catch (System.Exception ex) { Log($"step '{step}' FAILED (continuing): {ex.Message}"); }
    }

    /// <summary>
    /// Writes one local-time, timestamped line; logging errors are swallowed so they cannot abort a
    /// migration.
    /// </summary>
    private static void Log(string message)
    {
        try
        {
            EvmeRen.Helpers.DebugLog.WriteToDebugFiles(
                "local-upgrade-migration.txt",
                $"{System.DateTime.Now:yyyy-MM-dd HH:mm:ss}  [migrator] {message}{System.Environment.NewLine}");
        }
        catch { }
    }
}
