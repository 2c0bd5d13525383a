using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using EvmeRen.Helpers.Pulse;
using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;

namespace EvmeRen.Services.Data
{
    /// <summary>
    /// Store for the Pulse wishlist, kept self-contained around WishlistGame so it has
    /// no dependency on the backlog model the rest of the app hangs off GameData.
    /// Persisted to its own file; converting an entry to the backlog hands it back to
    /// the caller, which does the one-way insert into the backlog store.
    /// </summary>
    public sealed class WishlistService
    {
        /// <summary>
        /// This key must match the document the server stores, because push and pull both use it.
        /// </summary>
        private const string SyncDocKey = "content.wishlist";
        /// <summary>
        /// Payloads over this many UTF-8 bytes are not pushed, but the local save still happens.
        /// </summary>
        private const int MaxSyncDocBytes = 200_000;
        private readonly string _filePath;
        private List<WishlistGame>? _cache;
        /// <summary>
        /// Limits the server pull to one try per service instance, unless it comes back with
        /// nothing (see _pullPending).
        /// </summary>
        private bool _pullAttempted;
        /// <summary>
        /// Set while the pull has given nothing, which can't tell an empty server from an
        /// unreachable one: each load pulls again, and a push pulls first, so a short local list
        /// never replaces the server's.
        /// </summary>
        private bool _pullPending;
        private bool _loadFailed;
        private readonly object _lock = new();

        public WishlistService()
        {
            // Own file, own hidden name
            _filePath = Path.Combine(SettingsService.GetDataFolderPath(), "WL3QZ.sysdat");
        }

        public async Task<List<WishlistGame>> LoadAsync()
        {
            bool fileExistedBefore;
            // The file check must happen before Load, because Load never creates the file, and a
            // missing file is what signals a fresh install that may restore from the server.
            lock (_lock) { fileExistedBefore = File.Exists(_filePath); }
            var list = Load();

            if ((!fileExistedBefore && !_pullAttempted) || _pullPending)
            {
                _pullAttempted = true;
                var pulled = await TryPullFromServerAsync().ConfigureAwait(false);
                _pullPending = pulled is not { Count: > 0 };
                // Entries added locally meanwhile are kept beside the pulled ones.
                if (pulled is { Count: > 0 })
                    lock (_lock) { pulled.AddRange(list.Where(g => g != null && !pulled.Exists(p => p != null && p.Id == g.Id))); }
                // An empty or null pull is ignored, so a server with no data never overwrites the
                // local empty list.
                if (pulled is { Count: > 0 })
                {
                    await ReplaceAllAsync(pulled).ConfigureAwait(false);
                    // ReplaceAllAsync set _cache to the new list, so read it back under the lock.
                    lock (_lock) { list = _cache!; }
                }
            }
            return list;
        }

        /// <summary>
        /// Returns a point-in-time copy of the cached wishlist. It never touches disk: the
        /// cache is loaded once (by LoadAsync) and kept current by every Add/Remove/Update/
        /// ReplaceAll persist, so the on/off-wishlist checks table render performs per row
        /// don't each re-read and re-decrypt the whole file from disk. The copy keeps the
        /// caller's LINQ iteration safe against a concurrent mutation; it goes stale only if
        /// this process is handed a changed wishlist file externally.
        /// </summary>
        public IReadOnlyList<WishlistGame> Snapshot()
        {
            lock (_lock)
            {
                // Returns a copy, so callers can enumerate it while other threads add or remove
                // entries.
                return new List<WishlistGame>(Load());
            }
        }

        private List<WishlistGame> Load()
        {
            lock (_lock)
            {
                // The file is read and decrypted only once. After that, the cache is the source of
                // truth.
                if (_cache != null) return _cache;
                try
                {
                    if (File.Exists(_filePath))
                    {
                        string encrypted = File.ReadAllText(_filePath);
                        if (!string.IsNullOrWhiteSpace(encrypted))
                        {
                            string json = EncryptionService.DecryptString(encrypted);
                            if (!string.IsNullOrWhiteSpace(json))
                            {
                                _cache = JsonSerializer.Deserialize<List<WishlistGame>>(json);
                                // Keys are repaired before deduplication, although the dedupe
                                // itself recomputes its keys from the titles.
                                RepairStoredKeys(_cache);
                                DeduplicateEntries(_cache);
                            }
                            else _loadFailed = true;
                        }
                    }
                }
                catch { /* treat an unreadable file as an empty wishlist */ _cache = null; _loadFailed = true; }
                // If decryption or parsing fails, the result is an empty cache. Saves are then
                // skipped for this session, so the unreadable file is left in place.
                return _cache ??= new List<WishlistGame>();
            }
        }

        public event EventHandler? Changed;
        private void RaiseChanged()
        {
            // Subscribers run on whichever thread finished the mutation.
            try { Changed?.Invoke(this, EventArgs.Empty); }
            catch { /* a subscriber must never break a mutation */ }
        }

        public Task SaveAsync()
        {
            string? payload = null;
            lock (_lock)
            {
                if (_loadFailed) return Task.CompletedTask;
                try
                {
                    var list = _cache ?? new List<WishlistGame>();
                    var json = JsonSerializer.Serialize(list);
                    payload = json;
                    var encrypted = EncryptionService.EncryptString(json);
                    // The list is written to a temp file and then swapped into place, so a crash
                    // mid-write leaves the previous file intact instead of a truncated one.
                    string tempPath = _filePath + ".tmp";
                    File.WriteAllText(tempPath, encrypted);
                    if (File.Exists(_filePath))
                        File.Replace(tempPath, _filePath, null);
                    else
                        File.Move(tempPath, _filePath);
                }
                catch
                {
                    // No push follows a failed local write, so the server never gets ahead of the
                    // disk.
                    payload = null;
                    try { if (File.Exists(_filePath + ".tmp")) File.Delete(_filePath + ".tmp"); } catch { }
                }
            }
            // Cloud sync, off the lock and fire-and-forget so a slow
            // or offline network never blocks the local save.
            if (payload is not null) _ = _pullPending ? PullThenPushAsync(payload) : PushToServerAsync(payload);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Pulls again first (a pulled list is merged, saved and pushed by LoadAsync); pushes this
        /// payload only when the server still gives nothing, and stops pulling once it is stored.
        /// </summary>
        private async Task PullThenPushAsync(string payload)
        {
            await LoadAsync().ConfigureAwait(false);
            if (_pullPending) _pullPending = !await PushToServerAsync(payload).ConfigureAwait(false);
        }

        private static async Task<bool> PushToServerAsync(string json)
        {
            try
            {
                // The size check counts UTF-8 bytes, not characters. For example, 100,000 two-byte
                // characters come to exactly 200,000 bytes and are still pushed.
                if (System.Text.Encoding.UTF8.GetByteCount(json) > MaxSyncDocBytes) return false;
                return await EvmeRen.Services.Server.UserSyncClient.PutDocAsync(SyncDocKey, json).ConfigureAwait(false);
            }
            catch { return false; /* sync is best-effort; the local file already saved */ }
        }

        private static async Task<List<WishlistGame>?> TryPullFromServerAsync()
        {
            try
            {
                var json = await EvmeRen.Services.Server.UserSyncClient.GetDocAsync(SyncDocKey).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(json)) return null;
                return JsonSerializer.Deserialize<List<WishlistGame>>(json);
            }
            catch { return null; }
        }

        public async Task AddAsync(WishlistGame game)
        {
            if (game == null) return;
            // StampKeys runs before the insert, so the stored entry always carries its current
            // normalized title and timestamps.
            lock (_lock) { Load(); StampKeys(game); _cache!.Add(game); }
            await SaveAsync().ConfigureAwait(false);
            RaiseChanged();
        }

        /// <summary>
        /// One-shot sync import: append the game only if its title is not already on the
        /// wishlist (case/accent/punctuation-insensitive). Returns true when it was added,
        /// false when a matching entry already existed, so an auto-sync never duplicates a
        /// game the user already added from Pulse.
        /// </summary>
        public async Task<bool> AddIfNewAsync(WishlistGame game)
        {
            if (game == null) return false;
            lock (_lock)
            {
                Load();
                StampKeys(game);
                // Compares normalized titles, so "The Game!" and "the game" count as a match. A
                // title that normalizes to empty never counts as present.
                if (ContainsNormalized(KeyOf(game))) return false;
                _cache!.Add(game);
            }
            await SaveAsync().ConfigureAwait(false);
            RaiseChanged();
            return true;
        }

        /// <summary>True if a wishlist entry already exists for this title (normalized match).</summary>
        public bool Contains(string? title)
        {
            string key = PulseTitleKey.Normalize(title);
            lock (_lock) { Load(); return ContainsNormalized(key); }
        }

        public async Task UpdateAsync(WishlistGame game)
        {
            if (game == null || string.IsNullOrEmpty(game.Id)) return;
            lock (_lock)
            {
                Load();
                // Matches by Id only. An update that renames the title can leave two entries with
                // the same normalized title until the next load dedupes them.
                int i = _cache!.FindIndex(g => g.Id == game.Id);
                if (i < 0) return;
                // UpdatedUtc is set after StampKeys, so it always moves to now, which makes this
                // entry win later dedupes.
                StampKeys(game); game.UpdatedUtc = DateTime.UtcNow; _cache[i] = game;
            }
            await SaveAsync().ConfigureAwait(false);
            RaiseChanged();
        }

        public async Task ReplaceAllAsync(IEnumerable<WishlistGame> games)
        {
            lock (_lock)
            {
                var list = new List<WishlistGame>();
                if (games != null)
                    foreach (var g in games)
                    {
                        if (g == null) continue;
                        StampKeys(g);
                        list.Add(g);
                    }
                // The incoming list replaces the cache without any deduplication.
                _cache = list;
            }
            await SaveAsync().ConfigureAwait(false);
            RaiseChanged();
        }

        public async Task RemoveAsync(string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            lock (_lock) { Load(); _cache!.RemoveAll(g => g.Id == id); }
            await SaveAsync().ConfigureAwait(false);
            RaiseChanged();
        }

        /// <summary>Removes every entry whose title matches the given title. Used when a game is added to the backlog via any path that does not already remove by id.</summary>
        public async Task<bool> RemoveByTitleAsync(string? title)
        {
            string key = PulseTitleKey.Normalize(title);
            // An empty key would match every untitled entry, so it is refused here.
            if (key.Length == 0) return false;
            int removed;
            lock (_lock) { Load(); removed = _cache!.RemoveAll(g => KeyOf(g) == key); }
            if (removed == 0) return false;
            await SaveAsync().ConfigureAwait(false);
            RaiseChanged();
            return true;
        }

        /// <summary>Must be called with _lock held, after Load().</summary>
        private bool ContainsNormalized(string key)
        {
            if (key.Length == 0) return false;
            return _cache!.Exists(g => KeyOf(g) == key);
        }

        /// <summary>Normalized title key for a wishlist entry, live from the title (never trusted from storage).</summary>
        private static string KeyOf(WishlistGame g) => PulseTitleKey.Normalize(g.Title);

        /// <summary>Stamps integrity keys onto an entry before it is stored or handed to the sync push. Always recomputed from the title.</summary>
        private static void StampKeys(WishlistGame game)
        {
            game.NormalizedTitle = PulseTitleKey.Normalize(game.Title);
            // Existing timestamps are kept, so a re-stamp does not reorder entries in a dedupe.
            if (game.UpdatedUtc == default) game.UpdatedUtc = DateTime.UtcNow;
            if (game.AddedUtc == default) game.AddedUtc = DateTime.UtcNow;
        }

        /// <summary>Recomputes and rewrites keys in place on a stale NormalizedTitle after a build upgrade alters the normalization rules, so the previous build's keys never linger forever.</summary>
        private static void RepairStoredKeys(List<WishlistGame>? list)
        {
            if (list == null) return;
            foreach (var g in list)
            {
                if (g == null) continue;
                var fresh = PulseTitleKey.Normalize(g.Title);
                if (!string.Equals(g.NormalizedTitle, fresh, StringComparison.Ordinal)) g.NormalizedTitle = fresh;
            }
        }

        /// <summary>Collapses entries that share a normalized title, keeping the entry with the newest UpdatedUtc and silently dropping the rest. Stored-data repair only; never raises Changed.</summary>
        private static void DeduplicateEntries(List<WishlistGame>? list)
        {
            if (list == null || list.Count < 2) return;
            var winners = new Dictionary<string, WishlistGame>(StringComparer.Ordinal);
            var loserIds = new List<WishlistGame>();
            foreach (var g in list)
            {
                if (g == null) continue;
                var key = PulseTitleKey.Normalize(g.Title);
                // Entries with an empty normalized title are never collapsed, so several untitled
                // entries all survive.
                if (key.Length == 0) continue;
                if (!winners.TryGetValue(key, out var incumbent))
                {
                    winners[key] = g;
                }
                else if (g.UpdatedUtc > incumbent.UpdatedUtc)
                {
                    loserIds.Add(incumbent);
                    winners[key] = g;
                }
                else
                {
                    loserIds.Add(g);
                }
            }
            // Removal is by reference equality unless WishlistGame overrides Equals.
            foreach (var loser in loserIds) list.Remove(loser);
        }

        /// <summary>Removes the entry and returns it so the caller can add it to the backlog.</summary>
        public async Task<WishlistGame?> ConvertToBacklogAsync(string id)
        {
            WishlistGame? found;
            lock (_lock)
            {
                Load();
                found = _cache!.FirstOrDefault(g => g.Id == id);
                if (found != null) _cache.Remove(found);
            }
            // Unlike the other mutations, this raises no Changed event.
            if (found != null) await SaveAsync().ConfigureAwait(false);
            return found;
        }
    }
}
