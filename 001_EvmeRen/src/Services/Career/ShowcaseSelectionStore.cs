/*
 * Keeps the user's showcase pins (at most three per category: achievements, challenges,
 * leaderboard ranks) in one process-wide cache backed by an encrypted local file and a
 * server-synced document. Each public async method takes _gate, loads the cache on first use
 * through EnsureLoadedUnlockedAsync, and hands out clones so callers never hold the cached object.
 * Writes clone the selection again, write the file atomically and then start a server push.
 * Changed is raised after _gate is released, with a clone of the new state. When no local file
 * exists, the first load pulls the server copy and saves it locally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers.Sync;
using EvmeRen.Models.Career;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Career
{
    public static class ShowcaseSelectionStore
    {
        private const string FileName = "V7QDX.sysdat";
        private const string SyncDocKey = "content.showcase";
        /// <summary>
        /// Enforced in two places: PinAsync refuses a fourth pin, and CloneList truncates any list
        /// read from disk, the server or a caller to this many entries.
        /// </summary>
        private const int MaxSlotsPerCategory = 3;

        private static string FilePath
            => Path.Combine(SettingsService.GetDataFolderPath(), FileName);

        /// <summary>
        /// One permit, so loads, reads and writes of _cache never overlap. SemaphoreSlim is not
        /// reentrant, which is why the private helpers assume the caller already holds it and why
        /// Changed is raised only after Release.
        /// </summary>
        private static readonly SemaphoreSlim _gate = new(1, 1);
        private static readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = false };

        /// <summary>
        /// Single in-memory copy, filled on first use under _gate. Pin and Unpin change it in place
        /// before the disk write and undo the change if that write fails.
        /// </summary>
        private static ShowcaseSelection? _cache;
        /// <summary>
        /// Handlers receive a clone, so changing it does not touch the cache; exceptions they throw
        /// are swallowed by RaiseChanged.
        /// </summary>
        public static event Action<ShowcaseSelection>? Changed;

        /// <summary>
        /// Returns a clone of the cached selection; any exception while loading yields an empty
        /// selection instead.
        /// </summary>
        public static async Task<ShowcaseSelection> LoadAsync()
        {
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                return Clone(await EnsureLoadedUnlockedAsync().ConfigureAwait(false));
            }
            catch
            {
                return new ShowcaseSelection();
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Replaces the whole selection: the sanitized copy becomes the cache before the disk
        /// write, exceptions are swallowed, and Changed fires outside _gate whenever the snapshot
        /// was taken.
        /// </summary>
        public static async Task SaveAsync(ShowcaseSelection selection)
        {
            if (selection == null) return;
            ShowcaseSelection? snapshot = null;
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Sanitize drops null and blank ids, duplicates and entries past three, and stamps
                // each pin with its list's kind; the caller's object itself is not kept.
                var sanitized = Sanitize(selection);
                _cache = sanitized;
                snapshot = Clone(sanitized);
                await WriteUnlockedAsync(sanitized).ConfigureAwait(false);
            }
            catch { }
            finally
            {
                _gate.Release();
            }
            if (snapshot != null) RaiseChanged(snapshot);
        }

        /// <summary>
        /// Appends a pin to one category. Returns false for a missing id or display name, a full
        /// category, an id already pinned (compared case-insensitively), an exception or a failed
        /// write; after a failed write the cache is put back as it was.
        /// </summary>
        public static async Task<bool> PinAsync(ShowcaseSlotKind kind, ShowcasePin pin)
        {
            if (pin == null) return false;
            if (string.IsNullOrWhiteSpace(pin.ItemId)) return false;
            if (string.IsNullOrWhiteSpace(pin.DisplayName)) return false;

            ShowcaseSelection? snapshot = null;
            bool pinned = false;
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                var current = await EnsureLoadedUnlockedAsync().ConfigureAwait(false);
                var slots = SlotsFor(current, kind);
                if (slots.Count >= MaxSlotsPerCategory) return false;
                if (ContainsId(slots, pin.ItemId)) return false;
                var stored = CopyPin(pin, kind);
                // A pin with no timestamp gets the current UTC time; a supplied one is kept.
                if (stored.PinnedAtUtc == default) stored.PinnedAtUtc = DateTime.UtcNow;
                slots.Add(stored);
                pinned = true;
                // The snapshot is taken before the write. If the write fails, it is cleared
                // and no event is raised.
                snapshot = Clone(current);
                if (!await WriteUnlockedAsync(current).ConfigureAwait(false))
                {
                    // Removes the added pin again so the cache goes back to its state before this
                    // call.
                    slots.Remove(stored);
                    pinned = false;
                    snapshot = null;
                }
            }
            catch
            {
                pinned = false;
                snapshot = null;
            }
            finally
            {
                _gate.Release();
            }
            if (pinned && snapshot != null) RaiseChanged(snapshot);
            return pinned;
        }

        /// <summary>
        /// Removes every pin in the category whose id matches case-insensitively; returns false
        /// when none matched, on an exception or when the write failed.
        /// </summary>
        public static async Task<bool> UnpinAsync(ShowcaseSlotKind kind, string itemId)
        {
            if (string.IsNullOrWhiteSpace(itemId)) return false;
            ShowcaseSelection? snapshot = null;
            bool removed = false;
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                var current = await EnsureLoadedUnlockedAsync().ConfigureAwait(false);
                var slots = SlotsFor(current, kind);
                // Copy taken before RemoveAll so a failed write can restore the exact list, order
                // included, and so the count comparison can tell whether anything was removed.
                var kept = new List<ShowcasePin>(slots);
                slots.RemoveAll(p => p != null && string.Equals(p.ItemId, itemId, StringComparison.OrdinalIgnoreCase));
                if (slots.Count == kept.Count) return false;
                removed = true;
                snapshot = Clone(current);
                if (!await WriteUnlockedAsync(current).ConfigureAwait(false))
                {
                    slots.Clear();
                    slots.AddRange(kept);
                    removed = false;
                    snapshot = null;
                }
            }
            catch
            {
                removed = false;
                snapshot = null;
            }
            finally
            {
                _gate.Release();
            }
            if (removed && snapshot != null) RaiseChanged(snapshot);
            return removed;
        }

        public static async Task<bool> IsPinnedAsync(ShowcaseSlotKind kind, string itemId)
        {
            if (string.IsNullOrWhiteSpace(itemId)) return false;
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                var current = await EnsureLoadedUnlockedAsync().ConfigureAwait(false);
                return ContainsId(SlotsFor(current, kind), itemId);
            }
            catch
            {
                return false;
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// True once the category holds three pins, the point where PinAsync starts refusing. An
        /// exception reports false, which reads as not full.
        /// </summary>
        public static async Task<bool> IsCategoryFullAsync(ShowcaseSlotKind kind)
        {
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                var current = await EnsureLoadedUnlockedAsync().ConfigureAwait(false);
                return SlotsFor(current, kind).Count >= MaxSlotsPerCategory;
            }
            catch
            {
                return false;
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Works on a selection the caller already has, without _gate or the cache. SlotsFor
        /// replaces a null list on that selection with an empty one; the returned list is a
        /// sanitized copy.
        /// </summary>
        public static List<ShowcasePin> GetPins(ShowcaseSelection selection, ShowcaseSlotKind kind)
        {
            if (selection == null) return new List<ShowcasePin>();
            return CloneList(SlotsFor(selection, kind), kind);
        }

        /// <summary>
        /// Clears the cache without taking _gate; the next locked call reloads from disk, or from
        /// the server if the file is gone.
        /// </summary>
        public static void InvalidateCache()
        {
            _cache = null;
        }

        // ═══════════════ INTERNAL ═══════════════

        private static async Task<ShowcaseSelection> EnsureLoadedUnlockedAsync()
        {
            // Callers must hold _gate. Returns the cached object itself, not a copy, so PinAsync
            // and UnpinAsync can edit it in place. Whatever ReadFromDiskAsync returns is cached,
            // including the empty selection it gives on failure, until InvalidateCache or
            // SaveAsync replaces it.
            if (_cache != null) return _cache;
            _cache = await ReadFromDiskAsync().ConfigureAwait(false);
            return _cache;
        }

        /// <summary>
        /// Runs on the thread pool. Without a local file it tries the server document; a pulled
        /// copy is sanitized, saved locally (a failed save is ignored) and returned. With a file it
        /// decrypts it, sanitizes the result and asks the sync bridge to push it if it was never
        /// pushed. Any exception yields an empty selection.
        /// </summary>
        private static Task<ShowcaseSelection> ReadFromDiskAsync()
        {
            return Task.Run(async () =>
            {
                try
                {
                    string path = FilePath;
                    if (!File.Exists(path))
                    {
                        var pulled = await TryPullFromServerAsync().ConfigureAwait(false);
                        if (pulled != null)
                        {
                            var sanitizedPulled = Sanitize(pulled);
                            try
                            {
                                string cipher = EncryptionService.EncryptString(JsonSerializer.Serialize(sanitizedPulled, _jsonOptions));
                                SecureFileService.AtomicWriteAllText(path, cipher);
                            }
                            catch { }
                            return sanitizedPulled;
                        }
                        return new ShowcaseSelection();
                    }
                    string json = SecureFileService.ReadDecryptedWithBackup(path);
                    if (string.IsNullOrWhiteSpace(json)) return new ShowcaseSelection();
                    var loaded = JsonSerializer.Deserialize<ShowcaseSelection>(json);
                    var sanitized = loaded == null ? new ShowcaseSelection() : Sanitize(loaded);
                    SyncedStoreBridge.PushIfNeverPushed(SyncDocKey,
                        () => JsonSerializer.Serialize(sanitized, _jsonOptions));
                    return sanitized;
                }
                catch
                {
                    return new ShowcaseSelection();
                }
            });
        }

        private static async Task PushToServerAsync(ShowcaseSelection selection)
        {
            try
            {
                string json = JsonSerializer.Serialize(selection, _jsonOptions);
                await UserSyncClient.PutDocAsync(SyncDocKey, json).ConfigureAwait(false);
            }
            catch { }
        }

        /// <summary>
        /// Returns null for a blank document or any failure, which ReadFromDiskAsync treats as
        /// nothing on the server.
        /// </summary>
        private static async Task<ShowcaseSelection?> TryPullFromServerAsync()
        {
            try
            {
                string? json = await UserSyncClient.GetDocAsync(SyncDocKey).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(json)) return null;
                return JsonSerializer.Deserialize<ShowcaseSelection>(json);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The clone is taken on the calling thread while _gate is held, so later in-place edits to
        /// _cache cannot change what is serialized. Returns false if serializing, encrypting or the
        /// atomic write throws; the server push starts only after the local write succeeded.
        /// </summary>
        private static Task<bool> WriteUnlockedAsync(ShowcaseSelection selection)
        {
            var snapshot = Clone(selection);
            return Task.Run(() =>
            {
                try
                {
                    string json = JsonSerializer.Serialize(snapshot, _jsonOptions);
                    string cipher = EncryptionService.EncryptString(json);
                    SecureFileService.AtomicWriteAllText(FilePath, cipher);
                    PushToServerAsync(snapshot);
                    return true;
                }
                catch
                {
                    return false;
                }
            });
        }

        private static void RaiseChanged(ShowcaseSelection snapshot)
        {
            try
            {
                Changed?.Invoke(snapshot);
            }
            catch { }
        }

        /// <summary>
        /// Maps a kind to its list, creating the list when null so callers can add to it directly.
        /// Any kind other than Challenge or LeaderboardRank maps to Achievements.
        /// </summary>
        private static List<ShowcasePin> SlotsFor(ShowcaseSelection selection, ShowcaseSlotKind kind)
        {
            switch (kind)
            {
                case ShowcaseSlotKind.Challenge:
                    if (selection.Challenges == null) selection.Challenges = new List<ShowcasePin>();
                    return selection.Challenges;
                case ShowcaseSlotKind.LeaderboardRank:
                    if (selection.LeaderboardRanks == null) selection.LeaderboardRanks = new List<ShowcasePin>();
                    return selection.LeaderboardRanks;
                default:
                    if (selection.Achievements == null) selection.Achievements = new List<ShowcasePin>();
                    return selection.Achievements;
            }
        }

        private static bool ContainsId(List<ShowcasePin> slots, string itemId)
        {
            return slots.Any(p => p != null
                && string.Equals(p.ItemId, itemId, StringComparison.OrdinalIgnoreCase));
        }

        private static ShowcaseSelection Sanitize(ShowcaseSelection source)
        {
            return new ShowcaseSelection
            {
                Achievements = CloneList(source.Achievements, ShowcaseSlotKind.Achievement),
                Challenges = CloneList(source.Challenges, ShowcaseSlotKind.Challenge),
                LeaderboardRanks = CloneList(source.LeaderboardRanks, ShowcaseSlotKind.LeaderboardRank),
            };
        }

        private static ShowcaseSelection Clone(ShowcaseSelection source)
        {
            return Sanitize(source);
        }

        /// <summary>
        /// Keeps the first three usable pins in source order. Example: ids A, a, null, B, blank, C,
        /// D give A, B, C: the lowercase a is a case-insensitive duplicate, null and blank are
        /// skipped, and D comes after the cap.
        /// </summary>
        private static List<ShowcasePin> CloneList(List<ShowcasePin> source, ShowcaseSlotKind kind)
        {
            var result = new List<ShowcasePin>();
            if (source == null) return result;
            foreach (var p in source)
            {
                if (p == null) continue;
                if (string.IsNullOrWhiteSpace(p.ItemId)) continue;
                if (result.Count >= MaxSlotsPerCategory) break;
                if (ContainsId(result, p.ItemId)) continue;
                result.Add(CopyPin(p, kind));
            }
            return result;
        }

        /// <summary>
        /// Trims every string and sets Kind to the list the pin is stored in, whatever the source
        /// said; blank Detail and IconKey become null, while missing ItemId and DisplayName become
        /// empty strings.
        /// </summary>
        private static ShowcasePin CopyPin(ShowcasePin source, ShowcaseSlotKind kind)
        {
            return new ShowcasePin
            {
                Kind = kind,
                ItemId = (source.ItemId ?? string.Empty).Trim(),
                DisplayName = (source.DisplayName ?? string.Empty).Trim(),
                Detail = string.IsNullOrWhiteSpace(source.Detail) ? null : source.Detail.Trim(),
                IconKey = string.IsNullOrWhiteSpace(source.IconKey) ? null : source.IconKey.Trim(),
                PinnedAtUtc = source.PinnedAtUtc
            };
        }
    }
}
