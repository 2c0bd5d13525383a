/*
 * Keeps collections of game IDs, built-in and custom, in a sealed file read and written through
 * the ServerSealedFile service from App.Services under the "page.history" feature key. Creating a
 * collection, adding a game and removing a game each hold a single-permit semaphore across the
 * whole read-modify-write, so concurrent calls in this process do not lose each other's updates.
 * When nothing is stored, five built-in default collections are used; they reach disk on the first
 * change that saves. A missing service or a locked read gives empty results and no write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Text.Json;
using System.Windows;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;


namespace EvmeRen.Services.Data;

public static class HistoryDataService
{
    private const string FeatureKey = "page.history";

    public static string CollectionsFilePath => Path.Combine(EvmeRen.Services.Core.SettingsService.GetDataFolderPath(), "VJ9KT.sysdat");

    /// <summary>
    /// Set only by LoadCollectionsAsync. It is true when the service is missing or the read is
    /// locked, which also returns an empty list, and so separates that case from a genuinely empty
    /// list. CreateCollectionAsync reads directly and does not update it.
    /// </summary>
    public static bool LastLoadLocked { get; private set; }

    /// <summary>
    /// SemaphoreSlim is not reentrant, so code that holds it must call only the unlocked
    /// LoadCollectionsAsync and SaveCollectionsAsync, never another locking method.
    /// </summary>
    private static readonly SemaphoreSlim _mutateLock = new(1, 1);

    /// <summary>
    /// Created is true with the new collection; DuplicateName is true with the existing collection.
    /// Both are false with null for a blank name, a missing service or a locked file.
    /// </summary>
    public readonly record struct CreateCollectionResult(bool Created, bool DuplicateName, HistoryCollection? Collection);

    public static async System.Threading.Tasks.Task<CreateCollectionResult> CreateCollectionAsync(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return new CreateCollectionResult(false, false, null);
        await _mutateLock.WaitAsync().ConfigureAwait(false);
        try
        {
            var sealedFile = App.Services?.GetService(typeof(ServerSealedFile)) as ServerSealedFile;
            if (sealedFile == null) return new CreateCollectionResult(false, false, null);
            var r = await sealedFile.ReadSealedAsync<List<HistoryCollection>>(CollectionsFilePath, FeatureKey).ConfigureAwait(false);
            if (r.IsLocked) return new CreateCollectionResult(false, false, null);
            var collections = r.Value ?? GetDefaultCollections();
            // Both names are trimmed and compared without regard to case, so " favorites " matches
            // the built-in "Favorites" and is reported as a duplicate.
            var existing = collections.FirstOrDefault(c => string.Equals(c.Name?.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase));
            if (existing != null)
                return new CreateCollectionResult(false, true, existing);
            var created = new HistoryCollection { Name = name.Trim(), Icon = "\ud83d\udcc1", IsBuiltIn = false };
            collections.Add(created);
            await SaveCollectionsAsync(collections).ConfigureAwait(false);
            return new CreateCollectionResult(true, false, created);
        }
        finally
        {
            _mutateLock.Release();
        }
    }

    /// <summary>
    /// Takes no lock itself; the mutating methods call it while they hold _mutateLock. It does
    /// nothing when the service is unavailable.
    /// </summary>
    public static async System.Threading.Tasks.Task SaveCollectionsAsync(List<HistoryCollection> collections)
    {
        var sealedFile = App.Services?.GetService(typeof(ServerSealedFile)) as ServerSealedFile;
        if (sealedFile == null) return;
        await sealedFile.WriteSealedAsync(CollectionsFilePath, collections, FeatureKey).ConfigureAwait(false);
    }

    public static async System.Threading.Tasks.Task<List<HistoryCollection>> LoadCollectionsAsync()
    {
        var sealedFile = App.Services?.GetService(typeof(ServerSealedFile)) as ServerSealedFile;
        if (sealedFile == null)
        {
            LastLoadLocked = true;
            return new List<HistoryCollection>();
        }
        var r = await sealedFile.ReadSealedAsync<List<HistoryCollection>>(CollectionsFilePath, FeatureKey).ConfigureAwait(false);
        if (r.IsLocked)
        {
            LastLoadLocked = true;
            return new List<HistoryCollection>();
        }
        LastLoadLocked = false;
        // Defaults are returned without being saved, so they persist only once a change writes the
        // list.
        return r.Value ?? GetDefaultCollections();
    }

    public static async System.Threading.Tasks.Task<List<HistoryCollection>> GetCustomCollectionsAsync()
    {
        var all = await LoadCollectionsAsync().ConfigureAwait(false);
        return all.Where(c => !c.IsBuiltIn).ToList();
    }

    public static async System.Threading.Tasks.Task AddGameToCollectionAsync(string collectionId, string gameId)
    {
        if (string.IsNullOrEmpty(collectionId) || string.IsNullOrEmpty(gameId)) return;
        await _mutateLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // A locked or unavailable file loads as an empty list, so no target is found and
            // nothing is written over the stored data.
            var collections = await LoadCollectionsAsync().ConfigureAwait(false);
            var target = collections.FirstOrDefault(c => c.Id == collectionId);
            if (target == null) return;
            target.GameIds ??= new List<string>();
            // Uses ordinal List.Contains, so adding an ID that is already present neither
            // duplicates it nor triggers a save.
            if (target.GameIds.Contains(gameId)) return;
            target.GameIds.Add(gameId);
            await SaveCollectionsAsync(collections).ConfigureAwait(false);
        }
        finally
        {
            _mutateLock.Release();
        }
    }

    public static async System.Threading.Tasks.Task RemoveGameFromCollectionAsync(string collectionId, string gameId)
    {
        if (string.IsNullOrEmpty(collectionId) || string.IsNullOrEmpty(gameId)) return;
        await _mutateLock.WaitAsync().ConfigureAwait(false);
        try
        {
            var collections = await LoadCollectionsAsync().ConfigureAwait(false);
            var target = collections.FirstOrDefault(c => c.Id == collectionId);
            if (target?.GameIds == null) return;
            // Removes only the first occurrence; an ID that is absent skips the save.
            if (!target.GameIds.Remove(gameId)) return;
            await SaveCollectionsAsync(collections).ConfigureAwait(false);
        }
        finally
        {
            _mutateLock.Release();
        }
    }

    /// <summary>
    /// Builds a new list on every call, so changes made by callers never leak into later defaults.
    /// The built-in IDs are fixed strings, so add and remove can target them before any file
    /// exists.
    /// </summary>
    private static List<HistoryCollection> GetDefaultCollections() => new List<HistoryCollection>
    {
        new HistoryCollection { Id = "builtin-hof",        Name = "Hall of Fame", Icon = "\ud83c\udfc6", IsBuiltIn = true },
        new HistoryCollection { Id = "builtin-favorites",  Name = "Favorites",    Icon = "\u2764\ufe0f",   IsBuiltIn = true },
        new HistoryCollection { Id = "builtin-toplay",     Name = "To Play",      Icon = "📋", IsBuiltIn = true },
        new HistoryCollection { Id = "builtin-completed",  Name = "Completed",    Icon = "✅", IsBuiltIn = true },
        new HistoryCollection { Id = "builtin-abandoned",  Name = "Abandoned",    Icon = "\ud83d\uddd1\ufe0f", IsBuiltIn = true }
    };
}
