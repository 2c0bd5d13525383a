using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers.Sync;
using EvmeRen.Services.Core;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Security;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Social;

/// <summary>
/// Per-user "favorite game" set used by the Spotlight page's gallery favorites
/// filter.
///
/// <para>Stored in a sealed file and synced with a cloud document: a missing
/// local list is seeded from the cloud, and every successful save is pushed
/// to the server.</para>
/// </summary>
public class SpotlightFavoritesService
{
    /// <summary>Data-seal label.</summary>
    private const string FeatureKey = "page.spotlight";

    /// <summary>Server sync document key.</summary>
    private const string SyncDocKey = "content.spotlightfavorites";

    /// <summary>
    /// The name stays fixed because existing sealed data is read back from this exact path.
    /// </summary>
    private readonly string _favoritesFilePath;
    private HashSet<string> _favorites = new(StringComparer.OrdinalIgnoreCase);

    public SpotlightFavoritesService()
    {
        _favoritesFilePath = Path.Combine(SettingsService.GetDataFolderPath(), "SF3KQ.sysdat");
    }

    /// <summary>
    /// True when the sealed file can't be read — the favorites are then
    /// treated as empty.
    /// </summary>
    public bool IsLocked { get; private set; }

    /// <summary>
    /// Resolved on every call, so a null service container locks loading and makes saves fail
    /// rather than throw.
    /// </summary>
    private static ServerSealedFile? Sealed
        => App.Services?.GetService<ServerSealedFile>();

    /// <summary>
    /// Reads the sealed file. If there is no local list yet, seeds it from
    /// the cloud sync doc.
    /// </summary>
    public async Task EnsureLoadedAsync(CancellationToken ct = default)
    {
        var sealedFile = Sealed;
        if (sealedFile == null)
        {
            _favorites = new(StringComparer.OrdinalIgnoreCase);
            IsLocked = true;
            return;
        }

        var r = await sealedFile
            .ReadSealedAsync<List<string>>(_favoritesFilePath, FeatureKey, ct)
            .ConfigureAwait(false);

        if (r.IsLocked)
        {
            _favorites = new(StringComparer.OrdinalIgnoreCase);
            IsLocked = true;
            return;
        }

        // A null value with no lock means there is no local list yet. Only that case seeds from
        // the cloud.
        bool fresh = r.Value == null;
        _favorites = new(r.Value ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
        IsLocked = false;

        if (fresh)
        {
            // Seed from cloud and persist.
            var cloud = await TryPullFromServerAsync(ct).ConfigureAwait(false);
            // An empty or unreadable cloud document leaves the empty local set as it is and writes
            // nothing.
            if (cloud != null && cloud.Count > 0)
            {
                _favorites = new(cloud, StringComparer.OrdinalIgnoreCase);
                await SaveAsync().ConfigureAwait(false);
            }
        }
        else
        {
            // First-ever push for an account that already has a local list:
            // seed the server once (no-op thereafter).
            SyncedStoreBridge.PushIfNeverPushed(SyncDocKey,
                () => JsonSerializer.Serialize(new List<string>(_favorites)));
        }
    }

    // ── Queries ─────────────────────────────────────────────────────────────

    /// <summary>True when the file path is a saved favorite.</summary>
    public bool IsFavorite(string filePath) => _favorites.Contains(filePath);

    /// <summary>Flip a file's favorite state and persist it; a successful
    /// save is pushed to the server.</summary>
    public async Task ToggleAsync(string filePath)
    {
        if (string.IsNullOrEmpty(filePath)) return;

        bool had = _favorites.Contains(filePath);
        // The set changes first, so SaveAsync persists the new state. The check below reverses the
        // change if the write fails.
        if (had) _favorites.Remove(filePath); else _favorites.Add(filePath);

        bool ok = await SaveAsync().ConfigureAwait(false);
        if (!ok)
        {
            // Couldn't persist — leave the in-memory set matching disk.
            if (had) _favorites.Add(filePath);
            else _favorites.Remove(filePath);
        }
    }

    /// <summary>Snapshot of every saved favorite's file path.</summary>
    public HashSet<string> GetAll() => new(_favorites, StringComparer.OrdinalIgnoreCase);

    /// <summary>Number of saved favorites.</summary>
    public int Count => _favorites.Count;

    // ── Persistence ─────────────────────────────────────────────────────────

    private async Task<bool> SaveAsync()
    {
        var sealedFile = Sealed;
        if (sealedFile == null) return false;

        // The list is copied before the await, so the write and the push both use the same
        // snapshot even if the set changes afterwards.
        var favorites = new List<string>(_favorites);

        var ok = await sealedFile
            .WriteSealedAsync(_favoritesFilePath, favorites, FeatureKey)
            .ConfigureAwait(false);

        if (ok)
        {
            // The push is fire-and-forget. Save success depends only on the local write, and push
            // errors are swallowed in PushToServerAsync.
            _ = PushToServerAsync(favorites);
        }

        return ok;
    }

    private static async Task PushToServerAsync(List<string> favorites)
    {
        try
        {
            var json = JsonSerializer.Serialize(favorites);
            await UserSyncClient.PutDocAsync(SyncDocKey, json).ConfigureAwait(false);
        }
        catch { /* offline or server down; gamer's local copy unaffected */ }
    }

    private static async Task<List<string>?> TryPullFromServerAsync(CancellationToken ct)
    {
        try
        {
            var json = await UserSyncClient.GetDocAsync(SyncDocKey, ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(json)) return null;
            // Malformed JSON throws and is caught, so any cloud failure gives null and is treated
            // as "nothing to seed".
            return JsonSerializer.Deserialize<List<string>>(json);
        }
        catch { return null; }
    }
}
