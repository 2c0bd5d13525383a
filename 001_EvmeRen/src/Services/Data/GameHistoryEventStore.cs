/*
 * Keeps a log of install, reinstall and uninstall events per game in an encrypted JSON file in the
 * data folder. GetAll loads the file once into a static cache under a lock. The record methods
 * take the same lock, append an event and rewrite the whole file through Save. Events are matched
 * to games by ID, then AppId, then Name, and a repeat of the event already last recorded is not
 * added.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;

namespace EvmeRen.Services.Data;

public static class GameHistoryEventStore
{
    private static readonly object _lock = new object();
    private static List<GameHistoryEvent> _cache;
    
    private static string _filePath => Path.Combine(SettingsService.GetDataFolderPath(), "EVL7K.sysdat");

    public static List<GameHistoryEvent> GetAll()
    {
        lock (_lock)
        {
            // Once loaded, the same cached list instance is returned to every caller, not a copy.
            if (_cache != null) return _cache;
            try
            {
                if (File.Exists(_filePath))
                {
                    var raw = File.ReadAllText(_filePath);
                    if (!string.IsNullOrWhiteSpace(raw))
                    {
                        var decrypted = EncryptionService.DecryptString(raw);
                        if (!string.IsNullOrWhiteSpace(decrypted))
                        {
                            _cache = JsonSerializer.Deserialize<List<GameHistoryEvent>>(decrypted);
                        }
                        // An undecryptable file is kept as .bak, as in the catch below, before
                        // the next save replaces it.
                        else File.Copy(_filePath, _filePath + ".bak", true);
                    }
                }
            }
            catch
            {
                // A read, decrypt or parse failure leaves _cache null, so the file is backed up
                // and an empty list is cached below; if even the backup fails, an uncached empty
                // list is returned and the next call tries the load again.
                try { File.Copy(_filePath, _filePath + ".bak", true); }
                catch { return new List<GameHistoryEvent>(); }
            }
            return _cache ?? (_cache = new List<GameHistoryEvent>());
        }
    }

    /// <summary>
    /// Runs the load synchronously and wraps the result, so no work moves off the calling thread.
    /// </summary>
    public static Task<List<GameHistoryEvent>> GetAllAsync() => Task.FromResult(GetAll());

    /// <summary>
    /// Uses ID when set, else AppId, else Name, else empty; EventKey applies the same order to
    /// stored events so the two line up.
    /// </summary>
    private static string KeyFor(GameData g) => string.IsNullOrEmpty(g.ID) ? (string.IsNullOrEmpty(g.AppId) ? g.Name ?? "" : g.AppId) : g.ID;

    public static void RecordUninstall(GameData g)
    {
        if (g == null) return;
        try
        {
            lock (_lock)
            {
                // Loads _cache if needed; the lock is re-entrant on the same thread, so the nested
                // lock inside GetAll does not block.
                GetAll();
                var key = KeyFor(g);
                if (string.IsNullOrEmpty(key)) return;

                var existing = _cache.Where(e => EventKey(e) == key).ToList();
                // Only the most recent event for the key counts: an uninstall right after another
                // uninstall is dropped.
                if (existing.Count > 0 && string.Equals(existing[existing.Count - 1].EventType, "Uninstalled", StringComparison.OrdinalIgnoreCase))
                    return;

                _cache.Add(BuildEvent(g, "Uninstalled"));
                Save();
            }
        }
        catch { }
    }

    public static void RecordInstall(GameData g, bool forceReinstall = false)
    {
        if (g == null) return;
        try
        {
            lock (_lock)
            {
                GetAll();
                var key = KeyFor(g);
                if (string.IsNullOrEmpty(key)) return;

                var existing = _cache.Where(e => EventKey(e) == key).ToList();
                string type;
                // A forced call always records Reinstalled, even for a game with no history.
                if (forceReinstall)
                {
                    type = "Reinstalled";
                }
                else
                {
                    if (existing.Count == 0)
                    {
                        type = "Installed";
                    }
                    else
                    {
                        // If the last event was Installed or Reinstalled, nothing is added; after
                        // Uninstalled or any other type, the install counts as Reinstalled.
                        var last = existing[existing.Count - 1].EventType ?? "";
                        if (string.Equals(last, "Installed", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(last, "Reinstalled", StringComparison.OrdinalIgnoreCase))
                            return;
                        type = "Reinstalled";
                    }
                }

                _cache.Add(BuildEvent(g, type));
                Save();
            }
        }
        catch { }
    }

    private static string EventKey(GameHistoryEvent e)
        => string.IsNullOrEmpty(e.GameId) ? (string.IsNullOrEmpty(e.AppId) ? e.Name ?? "" : e.AppId) : e.GameId;

    /// <summary>
    /// Null identity fields are stored as empty strings, so a game with no ID and AppId "123" gives
    /// an event whose EventKey is "123", matching KeyFor.
    /// </summary>
    private static GameHistoryEvent BuildEvent(GameData g, string type) => new GameHistoryEvent
    {
        GameId = g.ID ?? "",
        AppId = g.AppId ?? "",
        Name = g.Name ?? "",
        Platform = g.Platform ?? "",
        EventType = type,
        TimestampUtc = DateTime.UtcNow
    };

    /// <summary>
    /// Rewrites the whole cached list, encrypted, over the file; callers hold _lock. Write errors
    /// are swallowed, so the event stays in memory even when the file is not updated.
    /// </summary>
    private static void Save()
    {
        try
        {
            var list = _cache ?? new List<GameHistoryEvent>();
            var json = JsonSerializer.Serialize(list);
            var encrypted = EncryptionService.EncryptString(json);
            File.WriteAllText(_filePath, encrypted);
        }
        catch { }
    }
}
