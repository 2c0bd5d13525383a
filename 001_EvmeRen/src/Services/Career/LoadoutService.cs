using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using EvmeRen.Helpers.Sync;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Career;

/// <summary>
/// Loadout stores a kept launch configuration (command-line args, working directory, notes, mods) per game, including
/// graphics and controller notes. Persists to an encrypted disk file so the kept setup survives a close.
///
/// The server holds one JSON document for all loadouts (content.loadouts), so a user's loadouts follow their account.
/// The disk file is the local cache: reads use it when present and pull from the server on a fresh install; saves
/// write disk first and push to the server best-effort.
/// </summary>
public class LoadoutService
{
    private const string SyncDocKey = "content.loadouts";
    /// <summary>
    /// This limit is in UTF-8 bytes of the serialized JSON; documents larger than this stay local
    /// only.
    /// </summary>
    private const int MaxSyncDocBytes = 200000;

    private bool _diskUnreadable;

    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>Resolve the loadout data file in the app's data folder.</summary>
    private string GetLoadoutFilePath()
    {
        var dataDir = Core.SettingsService.GetDataFolderPath();
        return Path.Combine(dataDir, "LD9KW.sysdat");
    }

    /// <summary>Get loadout for a specific game.</summary>
    public async Task<GameLoadout?> GetLoadoutAsync(string gameName)
    {
        var loadouts = await LoadAllFromDiskAsync();
        return loadouts.FirstOrDefault(l =>
            string.Equals(l.GameName, gameName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Save or update a loadout for a game.</summary>
    public async Task SaveLoadoutAsync(GameLoadout loadout)
    {
        var loadouts = await LoadAllFromDiskAsync();

        var existingIndex = loadouts.FindIndex(l =>
            string.Equals(l.GameName, loadout.GameName, StringComparison.OrdinalIgnoreCase));

        // LastUpdated is set on the passed instance, which then replaces the stored one, so the
        // caller's object is now the one kept.
        loadout.LastUpdated = DateTime.UtcNow;

        if (existingIndex >= 0)
        {
            loadouts[existingIndex] = loadout;
        }
        else
        {
            loadouts.Add(loadout);
        }

        await SaveAllToDiskAsync(loadouts);
    }

    /// <summary>List every loadout on disk.</summary>
    public async Task<List<GameLoadout>> GetAllLoadoutsAsync()
    {
        return await LoadAllFromDiskAsync();
    }

    /// <summary>Delete loadout for a game.</summary>
    public async Task DeleteLoadoutAsync(string gameName)
    {
        var loadouts = await LoadAllFromDiskAsync();
        var removed = loadouts.RemoveAll(l =>
            string.Equals(l.GameName, gameName, StringComparison.OrdinalIgnoreCase));

        if (removed > 0)
        {
            await SaveAllToDiskAsync(loadouts);
        }
    }

    /// <summary>
    /// Load all loadouts. Without a disk file the server copy seeds the cache; otherwise the disk file is read
    /// and handed to the sync bridge, which pushes it only if this user has never pushed before.
    /// </summary>
    private async Task<List<GameLoadout>> LoadAllFromDiskAsync()
    {
        var filePath = GetLoadoutFilePath();
        _diskUnreadable = false;

        // The server is read only when no file exists; once a file is present, the disk copy
        // always takes precedence.
        if (!File.Exists(filePath))
        {
            // Fresh install: pull the server copy down to seed the cache.
            var pulled = await TryPullFromServerAsync().ConfigureAwait(false);
            // An empty or failed pull writes no file, so the next load tries the server again.
            if (pulled != null && pulled.Count > 0)
            {
                await WriteLoadoutsFileAsync(pulled).ConfigureAwait(false);
                return pulled;
            }
            return new List<GameLoadout>();
        }

        try
        {
            var fileText = await File.ReadAllTextAsync(filePath);
            var decrypted = Security.EncryptionService.DecryptString(fileText);
            // A blank decryption result is treated as having no loadouts, and nothing is pushed.
            if (string.IsNullOrWhiteSpace(decrypted))
                return new List<GameLoadout>();

            var loadouts = JsonSerializer.Deserialize<List<GameLoadout>>(decrypted, JsonOptions);
            var localList = loadouts ?? new List<GameLoadout>();
            SyncedStoreBridge.PushIfNeverPushed(SyncDocKey, () =>
            {
                var json = JsonSerializer.Serialize(localList, JsonOptions);
                // Returning null tells the bridge to skip the push when the document is too large.
                return Encoding.UTF8.GetByteCount(json) > MaxSyncDocBytes ? null : json;
            });
            return localList;
        }
        catch (JsonException)
        {
            return new List<GameLoadout>();
        }
        catch (IOException)
        {
            _diskUnreadable = true;
            return new List<GameLoadout>();
        }
    }

    /// <summary>
    /// Writes disk first (immediate local save), then pushes to the server fire-and-forget so a server outage
    /// never blocks or fails the disk save.
    /// </summary>
    private async Task SaveAllToDiskAsync(List<GameLoadout> loadouts)
    {
        if (_diskUnreadable)
            throw new IOException("The loadout file could not be read, so it was not overwritten.");
        await WriteLoadoutsFileAsync(loadouts).ConfigureAwait(false);
        // This is not awaited. Overlapping saves can reach the server out of order, so the last
        // write there may not match the disk.
        _ = PushToServerAsync(loadouts);
    }

    /// <summary>Write the encrypted loadout file (no server push - callers decide).</summary>
    private async Task WriteLoadoutsFileAsync(List<GameLoadout> loadouts)
    {
        var filePath = GetLoadoutFilePath();
        var directory = Path.GetDirectoryName(filePath) ?? string.Empty;
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var json = JsonSerializer.Serialize(loadouts, JsonOptions);
        var encrypted = Security.EncryptionService.EncryptString(json);
        await File.WriteAllTextAsync(filePath, encrypted);
    }

    /// <summary>Best-effort push of the loadout document to the server; oversized documents are skipped.</summary>
    private static async Task PushToServerAsync(List<GameLoadout> loadouts)
    {
        try
        {
            var json = JsonSerializer.Serialize(loadouts, JsonOptions);
            if (Encoding.UTF8.GetByteCount(json) > MaxSyncDocBytes)
                return;
            await UserSyncClient.PutDocAsync(SyncDocKey, json).ConfigureAwait(false);
        }
        catch
        {
            // Server is secondary; a failed push never surfaces.
        }
    }

    /// <summary>Pull the server copy for the fresh-install path.</summary>
    private static async Task<List<GameLoadout>?> TryPullFromServerAsync()
    {
        try
        {
            var json = await UserSyncClient.GetDocAsync(SyncDocKey).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(json))
                return null;
            return JsonSerializer.Deserialize<List<GameLoadout>>(json, JsonOptions);
        }
        catch
        {
            return null;
        }
    }
}
