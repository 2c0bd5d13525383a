/*
 * Keeps an encrypted on-disk cache of help-content JSON, one versioned entry per language, and
 * serves it synchronously to HelpContentService through its RemoteJsonProvider. The cache is
 * loaded lazily, once, by EnsureLoadedAsync under a semaphore. RefreshAsync asks the server for
 * content newer than the cached version, checks the reply, stores it, rewrites the cache file and
 * reloads the help service. Refreshes fire on the applier's HelpUpdated event, on language changes
 * and from WarmAsync at startup. Every failure is swallowed, so callers never see an exception and
 * the cache simply stays as it was.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Help;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Server
{
    public sealed class HelpContentRemoteClient
    {
        private const string CacheFileName = "H7QXZ.sysdat";

        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        private readonly ServerAuthBridge _auth;
        private readonly SecureFileService _secure;
        private readonly string _cachePath;

        // Serialises loading and writing of the encrypted cache so that concurrent callers
        // cannot overwrite each other's fetched entries.
        private readonly SemaphoreSlim _lock = new(1, 1);

        // Populated by EnsureLoadedAsync; entries are modified only under _lock.
        private CacheFile? _mem;

        private sealed class CacheEntry
        {
            public int Version { get; set; }
            public string Json { get; set; } = "";
        }

        private sealed class CacheFile
        {
            public Dictionary<string, CacheEntry> Entries { get; set; } =
                new(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Holds the most recently constructed client; each constructor call overwrites it, so only
        /// the last instance is reachable here.
        /// </summary>
        public static HelpContentRemoteClient? Current { get; private set; }

        public HelpContentRemoteClient(ServerAuthBridge auth, SecureFileService secure, PendingActionsApplier applier)
        {
            Current = this;
            _auth = auth;
            _secure = secure;
            _cachePath = Path.Combine(SettingsService.GetDataFolderPath(), CacheFileName);

            // No synchronous disk read at construction. File access happens inside the
            // async methods instead - see WarmAsync() and EnsureLoadedAsync().
            try { HelpContentService.Instance.RemoteJsonProvider = code => GetCachedJson(code); } catch { }

            try
            {
                // The payload is ignored; any help update starts a fire-and-forget refresh, whose
                // exceptions RefreshAsync catches itself.
                applier.HelpUpdated += _payload =>
                {
                    _ = RefreshAsync();
                };
            }
            catch { }

            try
            {
                LocalizationManager.Instance.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(LocalizationManager.CurrentLanguage))
                        _ = RefreshAsync();
                };
            }
            catch { }
        }

        private static string CurrentLang()
        {
            try
            {
                var l = LocalizationManager.Instance.CurrentLanguage;
                // A blank language, or any exception while reading it, falls back to "en", which
                // then also serves as the cache key.
                return string.IsNullOrWhiteSpace(l) ? "en" : l;
            }
            catch { return "en"; }
        }

        /// <summary>Synchronous cache read for HelpContentService's RemoteJsonProvider seam. Null until EnsureLoadedAsync() has run.</summary>
        private string? GetCachedJson(string code)
        {
            try
            {
                var m = _mem;
                // Returns null both before the cache has loaded and when the entry is missing or
                // holds only whitespace.
                if (m is null) return null;
                return m.Entries.TryGetValue(code, out var e) && !string.IsNullOrWhiteSpace(e.Json)
                    ? e.Json
                    : null;
            }
            catch { return null; }
        }

        private async Task EnsureLoadedAsync()
        {
            // Double-checked load: a fast path without the lock, then a second check after
            // acquiring it, because another caller may have finished loading while this one
            // waited.
            if (_mem is not null) return;
            await _lock.WaitAsync();
            try
            {
                if (_mem is not null) return;
                var loaded = await _secure
                    .ReadSecure<CacheFile>(_cachePath);
                // The loaded entries are copied into an OrdinalIgnoreCase dictionary so that "EN"
                // and "en" reach the same entry; keys differing only in case would make the copy
                // throw, which ends in the empty cache below.
                _mem = new CacheFile
                {
                    Entries = loaded is null
                        ? new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase)
                        : new Dictionary<string, CacheEntry>(loaded.Entries, StringComparer.OrdinalIgnoreCase),
                };
            }
            catch
            {
                // Any read or decrypt failure leaves an empty, non-null cache, so loading is not
                // retried and refreshes start from version 0.
                _mem = new CacheFile();
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>Cheap cold-cache path: if an entry already exists on disk, reload the help
        /// service so it picks it up immediately (no network). Then does the real, network-backed
        /// sync.</summary>
        public async Task WarmAsync()
        {
            try
            {
                await EnsureLoadedAsync();
                // The service is reloaded only if the current language already has an entry, so
                // disk content shows before the network call returns.
                if (GetCachedJson(CurrentLang()) is not null)
                {
                    try { HelpContentService.Instance.Reload(); } catch { }
                }
                await RefreshAsync();
            }
            catch { }
        }

        public async Task RefreshAsync()
        {
            try
            {
                await EnsureLoadedAsync();

                var lang = CurrentLang();
                // The cached version goes out as since, or 0 when there is no entry; for example,
                // a cached version 3 sends since=3, and the server may then answer unchanged.
                var since = _mem!.Entries.TryGetValue(lang, out var cur) ? cur.Version : 0;
                var token = _auth?.AccessToken;
                if (string.IsNullOrEmpty(token)) return;

                var url = $"https://api.example/api/help?lang={Uri.EscapeDataString(lang)}&since={since}";
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var resp = await Http.SendAsync(req);
                if (!resp.IsSuccessStatusCode) return;

                var body = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                if (!root.TryGetProperty("ok", out var okEl) || okEl.ValueKind != JsonValueKind.True) return;
                // A reply of unchanged means the cached version is current, so nothing is written.
                if (root.TryGetProperty("unchanged", out var un) && un.ValueKind == JsonValueKind.True) return;
                var version = root.TryGetProperty("version", out var ve) && ve.ValueKind == JsonValueKind.Number
                    ? ve.GetInt32()
                    : 0;
                var serverLang = root.TryGetProperty("lang", out var le) && le.ValueKind == JsonValueKind.String
                    ? le.GetString() ?? lang
                    : lang;
                if (!root.TryGetProperty("json", out var je) || je.ValueKind != JsonValueKind.String) return;
                var json = je.GetString() ?? "";
                // A missing or non-numeric version becomes 0 and is rejected here, along with
                // empty json.
                if (string.IsNullOrWhiteSpace(json) || version <= 0) return;
                // The embedded payload must itself parse as JSON, or it is not cached.
                try { using var sanity = JsonDocument.Parse(json); } catch { return; }

                await _lock.WaitAsync();
                try
                {
                    _mem.Entries[lang] = new CacheEntry { Version = version, Json = json };
                    // If the server answers for another language, such as "pt" for a request of
                    // "pt-BR", both keys get the same entry, and the next since for "pt-BR" is
                    // that version.
                    if (!string.Equals(serverLang, lang, StringComparison.OrdinalIgnoreCase))
                        _mem.Entries[serverLang] = new CacheEntry { Version = version, Json = json };
                    // The whole cache is rewritten while the lock is held, so concurrent refreshes
                    // for different languages keep each other's entries on disk.
                    await _secure.WriteSecure(_cachePath, _mem);
                }
                finally
                {
                    _lock.Release();
                }

                // The reload happens after the lock is released; the help service then pulls the
                // new JSON through GetCachedJson.
                try { HelpContentService.Instance.Reload(); } catch { }
            }
            catch { }
        }
    }
}
