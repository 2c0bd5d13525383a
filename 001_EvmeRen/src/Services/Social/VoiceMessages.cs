using System;
using System.Collections.Generic;
using System.Text.Json;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;

namespace EvmeRen.Services.Social
{
    // A voice message is still an ordinary chat message: the content is a short marker line the clients know how
    // to render as a player.
    /// <summary>The metadata a voice message carries: where to fetch it, how to decrypt it and how long it is; the token
    /// doubles as the "already played" key so a repeated delivery doesn't play twice.</summary>
    public sealed class VoiceOffer
    {
        /// <summary>
        /// A parsed offer always has a non-empty token; TryParse rejects offers without one.
        /// </summary>
        public string Token { get; set; } = "";
        public string[] Ips { get; set; } = Array.Empty<string>();
        public int Port { get; set; }
        public string Key { get; set; } = "";
        public long Size { get; set; }
        public int DurationMs { get; set; }
        public string Ext { get; set; } = "wav";
    }

    public static class VoiceMessageProtocol
    {
        public const string Marker = "GSVOX1:";

        /// <summary>
        /// The marker check is ordinal and case-sensitive, at the very start of the content.
        /// </summary>
        public static bool IsVoiceOffer(string? content) => !string.IsNullOrEmpty(content) && content!.StartsWith(Marker, StringComparison.Ordinal);

        public static string BuildWire(VoiceOffer offer)
        {
            try { return Marker + JsonSerializer.Serialize(offer); }
            // Never throws - if the offer can't even be serialized, this still produces a valid marker.
            catch { return Marker + "{}"; }
        }

        public static VoiceOffer? TryParse(string? content)
        {
            if (!IsVoiceOffer(content)) return null;
            try
            {
                string json = content!.Substring(Marker.Length);
                var offer = JsonSerializer.Deserialize<VoiceOffer>(json);
                // Valid JSON with an empty or missing token is treated as not being a voice offer.
                if (offer is null || string.IsNullOrEmpty(offer.Token)) return null;
                return offer;
            }
            catch { return null; }
        }

        public static string? TokenOf(string? content) => TryParse(content)?.Token;
    }

    /// <summary>Remembers which voice messages this user has already played, encrypted on disk.
    /// The same message can be delivered more than once, so without this each
    /// recipient would hear it several times. Small capped list.</summary>
    public static class VoicePlayedStore
    {
        private const string FileName = "T8QRV.sysdat";
        private const int DebounceMilliseconds = 2000;
        private const int MaxTokens = 4000;

        private static readonly object Gate = new object();
        private static List<string>? _tokens;
        private static HashSet<string>? _lookup;
        private static System.Threading.Timer? _saveTimer;
        private static bool _dirty;

        private static string PathOnDisk => System.IO.Path.Combine(SettingsService.GetDataFolderPath(), FileName);

        private static void EnsureLoaded()
        {
            // Callers hold Gate, so the list is loaded once, from the first caller.
            if (_tokens != null) return;
            var tokens = new List<string>();
            try
            {
                string path = PathOnDisk;
                if (System.IO.File.Exists(path))
                {
                    string? raw = SecureFileService.ReadDecryptedWithBackup(path);
                    if (!string.IsNullOrWhiteSpace(raw))
                    {
                        var parsed = System.Text.Json.JsonSerializer.Deserialize<List<string>>(raw!);
                        if (parsed != null)
                            foreach (string t in parsed) if (!string.IsNullOrEmpty(t)) tokens.Add(t);
                    }
                }
            }
            catch { /* a missing/corrupt list only costs a possible repeated chime */ }
            // The list keeps tokens in the order they were played, for trimming, and the set gives
            // fast lookups; both must always hold the same tokens.
            _tokens = tokens;
            _lookup = new HashSet<string>(tokens, StringComparer.Ordinal);
        }

        public static bool WasPlayed(string? token)
        {
            if (string.IsNullOrEmpty(token)) return false;
            lock (Gate) { EnsureLoaded(); return _lookup!.Contains(token!); }
        }

        public static void MarkPlayed(string? token)
        {
            if (string.IsNullOrEmpty(token)) return;
            lock (Gate)
            {
                EnsureLoaded();
                // A token that was already recorded changes nothing and does not schedule a save.
                if (!_lookup!.Add(token!)) return;
                _tokens!.Add(token!);
                // Past 4000 tokens, the oldest are dropped first; e.g. at 4001, the first token
                // leaves both the list and the set.
                if (_tokens.Count > MaxTokens)
                {
                    int drop = _tokens.Count - MaxTokens;
                    for (int i = 0; i < drop; i++) _lookup.Remove(_tokens[i]);
                    _tokens.RemoveRange(0, drop);
                }
                _dirty = true;
                ScheduleSave();
            }
        }

        private static void ScheduleSave()
        {
            if (_saveTimer == null)
                _saveTimer = new System.Threading.Timer(_ => { try { Flush(); } catch { } }, null,
                    System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            // Each new mark restarts the 2-second timer, so a burst of marks results in one write.
            _saveTimer.Change(DebounceMilliseconds, System.Threading.Timeout.Infinite);
        }

        public static void Flush()
        {
            string json;
            lock (Gate)
            {
                if (!_dirty || _tokens == null) return;
                // The dirty flag is cleared before writing, so a failed write is not retried until
                // the next mark.
                _dirty = false;
                // The snapshot is serialized under the lock, and encryption and writing happen
                // outside it.
                json = System.Text.Json.JsonSerializer.Serialize(_tokens);
            }
            try
            {
                string enc = EncryptionService.EncryptString(json);
                SecureFileService.AtomicWriteAllText(PathOnDisk, enc);
            }
            catch { /* worst case a once-played message chimes once more */ }
        }
    }
}
