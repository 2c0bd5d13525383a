using System.IO;
using System.Text.Json;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;

namespace EvmeRen.Services.Social
{
    /// <summary>
    /// Encrypted per-conversation draft store backed by <see cref="SecureFileService"/>.
    ///
    /// Keyed by the conversation's <c>PublicId</c>, NOT by username.
    /// </summary>
    public static class DraftStore
    {
        private const string FileName = "ZK7MP.sysdat";
        // How long after the LAST change before the drafts are committed to disk, so typing doesn't
        // trigger an encrypted file write per keystroke.
        private const int DebounceMilliseconds = 2000;
        private const int MaxDraftLength = 4000;
        private static readonly object Gate = new();

        private static Dictionary<string, string>? _drafts;
        private static System.Threading.Timer? _saveTimer;
        private static bool _dirty;

        private static string PathOnDisk =>
            Path.Combine(SettingsService.GetDataFolderPath(), FileName);

        private static void EnsureLoaded()
        {
            // Callers must hold Gate; the file is read once per process and later reads use the
            // in-memory map.
            if (_drafts != null) return;
            // Keys compare case-insensitively, so two PublicIds differing only by case share one
            // draft.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var file = PathOnDisk;
                if (File.Exists(file))
                {
                    var json = SecureFileService.ReadDecryptedWithBackup(file);
                    if (!string.IsNullOrWhiteSpace(json))
                    {
                        var loaded = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                        if (loaded != null)
                        {
                            // Empty keys or values from disk are dropped, matching Set, which
                            // never stores an empty draft.
                            foreach (var kv in loaded)
                                if (!string.IsNullOrEmpty(kv.Key) && !string.IsNullOrEmpty(kv.Value))
                                    map[kv.Key] = kv.Value;
                        }
                    }
                }
            }
            catch { /* unreadable/corrupt — start fresh rather than block the caller */ }
            _drafts = map;
        }

        /// <summary>The saved draft for a conversation's PublicId, or "" if none.</summary>
        public static string Get(string publicId)
        {
            if (string.IsNullOrEmpty(publicId)) return "";
            lock (Gate)
            {
                EnsureLoaded();
                return _drafts!.TryGetValue(publicId, out var v) ? v : "";
            }
        }

        /// <summary>True if <paramref name="publicId"/> has a non-empty saved draft.</summary>
        public static bool Has(string publicId) => Get(publicId).Length > 0;

        /// <summary>
        /// Save (or clear, if blank) a draft for a conversation's PublicId. Skips the disk write
        /// entirely when the value hasn't actually changed. Async/debounced: set freely from the UI
        /// thread — the actual encrypted write happens <see cref="DebounceMilliseconds"/> after the
        /// last change, on a background timer.
        /// </summary>
        public static void Set(string publicId, string? text)
        {
            if (string.IsNullOrEmpty(publicId)) return;
            var value = (text ?? "").Trim();
            // Trimmed before capping, so the stored draft is at most 4000 characters with no outer
            // whitespace.
            if (value.Length > MaxDraftLength) value = value.Substring(0, MaxDraftLength);

            lock (Gate)
            {
                EnsureLoaded();
                bool had = _drafts!.TryGetValue(publicId, out var old);
                if (value.Length == 0)
                {
                    // Clearing a conversation with no draft is a no-op and raises no Changed
                    // event.
                    if (!had) return;
                    _drafts.Remove(publicId);
                }
                else
                {
                    if (had && string.Equals(old, value, StringComparison.Ordinal)) return;
                    _drafts[publicId] = value;
                }

                _dirty = true;
                ScheduleSave();
            }

            // Raised outside the lock; a handler exception is swallowed so it cannot break the
            // caller's typing.
            try { Changed?.Invoke(publicId); } catch { }
        }

        /// <summary>
        /// Fired after a draft is saved or cleared — carries the conversation's PublicId.
        /// </summary>
        public static event Action<string>? Changed;

        /// <summary>Remove the draft for a conversation's PublicId.</summary>
        public static void Clear(string publicId) => Set(publicId, "");

        /// <summary>(Re)start the debounce timer so a burst of edits results in one write.</summary>
        private static void ScheduleSave()
        {
            _saveTimer ??= new System.Threading.Timer(_ =>
            {
                try { Flush(); } catch { /* best-effort background save */ }
            }, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            // Each change pushes the single one-shot timer 2 s further out, so a burst of edits
            // produces one write.
            _saveTimer.Change(DebounceMilliseconds, System.Threading.Timeout.Infinite);
        }

        /// <summary>Write any pending debounced draft edits to disk immediately.</summary>
        public static void Flush()
        {
            string json;
            lock (Gate)
            {
                if (!_dirty || _drafts == null) return;
                // _dirty is cleared before writing; if the write then fails, the edits are saved
                // only after the next change.
                _dirty = false;
                // Serialized under the lock so the snapshot is consistent; encryption and disk I/O
                // happen outside it.
                json = JsonSerializer.Serialize(_drafts);
            }
            try
            {
                var enc = EncryptionService.EncryptString(json);
                SecureFileService.AtomicWriteAllText(PathOnDisk, enc);
            }
            catch { /* best-effort — a failed save just means the draft isn't persisted this pass */ }
        }
    }
}
