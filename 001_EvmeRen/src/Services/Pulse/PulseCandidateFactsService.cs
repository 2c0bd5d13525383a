/*
 * Keeps a cache of genre and developer/publisher names per Steam app id, fetched from the store's
 * appdetails endpoint and saved as an encrypted JSON dictionary. TryGet loads the file under the
 * lock on first use and never fetches; an entry with no names that is more than 30 days old reads
 * as missing. RequestInBackground picks up to 25 ids that are uncached and not yet asked for, then
 * starts one sequential fetch chain. FetchAllAsync stores each parsed result, saves once, clears
 * the in-flight flag and raises Refreshed. The dictionary, the asked set and the flag are all
 * guarded by one lock object, and Save trims the cache to the 4000 most recently fetched entries.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;

namespace EvmeRen.Services.Pulse
{
    /// <summary>
    /// On-device fetch of Steam store facts (genres + makers) from store.steampowered.com/api/appdetails,
    /// cached locally in an encrypted file.
    /// </summary>
    public sealed class PulseCandidateFactsService
    {
        public static PulseCandidateFactsService Instance { get; } = new PulseCandidateFactsService();

        /// <summary>
        /// An entry with no names counts as a miss once its FetchedUtc is older than this, so it
        /// can be fetched again. A newer empty entry is returned as is, which keeps an app the
        /// store had nothing for from being requested on every pass.
        /// </summary>
        private const int EmptyRetryDays = 30;
        /// <summary>
        /// Save keeps only this many entries, choosing the most recently fetched first.
        /// </summary>
        private const int MaxEntries = 4000;
        /// <summary>
        /// Cap on the ids queued per RequestInBackground call. For example, 60 new ids give one
        /// pass of 25, and the other 35 stay unasked, so a later call can pick them up.
        /// </summary>
        private const int MaxFetchesPerPass = 25;
        private readonly object _lock = new object();
        /// <summary>
        /// Holds ids queued during this process lifetime and is never cleared. An id whose fetch
        /// returned null stores nothing yet stays here, so it is not requested again in this
        /// session.
        /// </summary>
        private readonly HashSet<string> _asked = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Pause after each stored result; failed fetches skip it. A pass of 25 successful fetches
        /// waits about 6.25 seconds in delays alone.
        /// </summary>
        private static readonly TimeSpan BetweenFetches = TimeSpan.FromMilliseconds(250);
        private static readonly HttpClient Http = CreateClient();
        /// <summary>
        /// Null until EnsureLoaded first runs. Keys are cleaned numeric app id strings, compared
        /// ordinally.
        /// </summary>
        private Dictionary<string, Facts> _facts;
        /// <summary>
        /// Set while a FetchAllAsync chain runs. RequestInBackground returns early while it is set,
        /// so ids requested in that window are dropped, not queued.
        /// </summary>
        private bool _fetching;

        private static string Path_ => System.IO.Path.Combine(SettingsService.GetDataFolderPath(), "QF7XM.sysdat");

        /// <summary>
        /// Genres keep the store's order. Makers holds developers and then publishers, with
        /// case-insensitive duplicates left out. IsEmpty drives the 30-day retry rule.
        /// </summary>
        public sealed class Facts
        {
            public List<string> Genres { get; set; } = new List<string>();
            public List<string> Makers { get; set; } = new List<string>();
            public DateTime FetchedUtc { get; set; }
            public bool IsEmpty => Genres.Count == 0 && Makers.Count == 0;
        }

        private static HttpClient CreateClient()
        {
            var client = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
            client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "EvmeRen/1.0");
            return client;
        }

        public event EventHandler Refreshed;

        /// <summary>
        /// Returns null when the id isn't purely numeric, isn't cached, or is an expired empty
        /// entry; it never starts a fetch.
        /// </summary>
        public Facts TryGet(string steamAppId)
        {
            string id = Clean(steamAppId);
            if (id.Length == 0) return null;
            lock (_lock)
            {
                EnsureLoaded();
                if (_facts != null && _facts.TryGetValue(id, out Facts facts))
                {
                    // Same expiry test as TryGetLocked, applied here after this method's own load.
                    if (facts.IsEmpty && DateTime.UtcNow - facts.FetchedUtc > TimeSpan.FromDays(EmptyRetryDays)) return null;
                    return facts;
                }
            }
            return null;
        }

        /// <summary>
        /// Queues a background fetch for the given ids the cache doesn't have yet. Safe to call on
        /// every refresh; one chain at a time, and each id is attempted at most once per session.
        /// </summary>
        public void RequestInBackground(IEnumerable<string> steamAppIds)
        {
            if (steamAppIds == null) return;
            List<string> need;
            lock (_lock)
            {
                // While a chain is in flight, the whole request is ignored, including ids that
                // were never asked for.
                if (_fetching) return;
                EnsureLoaded();
                need = new List<string>();
                foreach (var raw in steamAppIds)
                {
                    string id = Clean(raw);
                    if (id.Length == 0) continue;
                    if (_asked.Contains(id)) continue;
                    // Skips ids that already have a usable entry. An expired empty entry yields
                    // null here, so it is fetched again.
                    if (TryGetLocked(id) != null) continue;
                    // Removes duplicates within one call. For example, "440" and " 440 " both
                    // clean to "440" and cause a single fetch.
                    if (!need.Contains(id, StringComparer.Ordinal)) need.Add(id);
                    if (need.Count >= MaxFetchesPerPass) break;
                }
                if (need.Count == 0) return;
                // The ids are marked and the flag is set inside the lock, before the task starts,
                // so a concurrent call cannot queue the same ids or start a second chain.
                foreach (var id in need) _asked.Add(id);
                _fetching = true;
            }
            // The task is not awaited. FetchAllAsync catches its own exceptions and clears
            // _fetching in its finally block.
            _ = FetchAllAsync(need);
        }

        /// <summary>
        /// Variant of TryGet with no load step; the caller must hold _lock and have called
        /// EnsureLoaded.
        /// </summary>
        private Facts TryGetLocked(string id)
        {
            if (_facts == null) return null;
            if (!_facts.TryGetValue(id, out Facts facts)) return null;
            if (facts.IsEmpty && DateTime.UtcNow - facts.FetchedUtc > TimeSpan.FromDays(EmptyRetryDays)) return null;
            return facts;
        }

        private async Task FetchAllAsync(List<string> ids)
        {
            bool learnedSomething = false;
            try
            {
                foreach (string id in ids)
                {
                    Facts facts = await FetchOneAsync(id).ConfigureAwait(false);
                    // A null result means a network error, a non-success status or unparsable
                    // JSON. Nothing is stored for it, and no delay follows.
                    if (facts == null) continue;
                    lock (_lock)
                    {
                        EnsureLoaded();
                        if (_facts == null) _facts = new Dictionary<string, Facts>(StringComparer.Ordinal);
                        // Overwrites any older entry for the id, including an expired empty one.
                        _facts[id] = facts;
                        learnedSomething = true;
                    }
                    await Task.Delay(BetweenFetches).ConfigureAwait(false);
                }
                if (learnedSomething) Save();
            }
            catch { }
            finally
            {
                // Cleared in finally, so an exception in the loop cannot leave later
                // RequestInBackground calls blocked.
                lock (_lock) { _fetching = false; }
            }
            if (learnedSomething)
            {
                // Raised outside the lock and after _fetching is cleared, so handlers may call
                // TryGet or RequestInBackground. Handler exceptions are swallowed.
                try { Refreshed?.Invoke(this, EventArgs.Empty); } catch { }
            }
        }

        /// <summary>
        /// Returns null only on failure. When the response parses but lacks the app's key, reports
        /// success false, or has no data, it returns an empty timestamped Facts, which is cached
        /// like any other result.
        /// </summary>
        private static async Task<Facts> FetchOneAsync(string appId)
        {
            try
            {
                // Asks for English text with the US country code.
                string url = "https://store.steampowered.com/api/appdetails?appids=" + Uri.EscapeDataString(appId) + "&l=english&cc=us";
                using (var resp = await Http.GetAsync(url).ConfigureAwait(false))
                {
                    if (!resp.IsSuccessStatusCode) return null;
                    string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    using (JsonDocument doc = JsonDocument.Parse(body))
                    {
                        var facts = new Facts { FetchedUtc = DateTime.UtcNow };
                        // The response root is keyed by the requested id, for example {"440":
                        // {"success": true, "data": {...}}}.
                        if (!doc.RootElement.TryGetProperty(appId, out var appEl)) return facts;
                        // GetBoolean throws if success isn't a JSON boolean; the outer catch turns
                        // that into null.
                        if (!appEl.TryGetProperty("success", out var okEl) || !okEl.GetBoolean()) return facts;
                        if (!appEl.TryGetProperty("data", out var dataEl)) return facts;

                        // Genre names come from each array object's description field. Unlike
                        // makers, they are not de-duplicated.
                        if (dataEl.TryGetProperty("genres", out var genresEl) && genresEl.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var g in genresEl.EnumerateArray())
                            {
                                if (!g.TryGetProperty("description", out var descEl)) continue;
                                string text = descEl.GetString();
                                if (!string.IsNullOrWhiteSpace(text)) facts.Genres.Add(text.Trim());
                            }
                        }
                        // Developers are added before publishers into the same list, so a studio
                        // that is both appears once.
                        AddStrings(dataEl, "developers", facts.Makers);
                        AddStrings(dataEl, "publishers", facts.Makers);
                        return facts;
                    }
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Does nothing when the property is missing or not an array. GetString throws on a
        /// non-string element, and FetchOneAsync then returns null for the whole app.
        /// </summary>
        private static void AddStrings(JsonElement parent, string property, List<string> into)
        {
            if (!parent.TryGetProperty(property, out var list) || list.ValueKind != JsonValueKind.Array) return;
            foreach (var el in list.EnumerateArray())
            {
                string text = el.GetString();
                if (string.IsNullOrWhiteSpace(text)) continue;
                string cleaned = text.Trim();
                // Case-insensitive de-duplication that keeps the first spelling, so "Valve"
                // followed by "VALVE" leaves only "Valve".
                if (!into.Contains(cleaned, StringComparer.OrdinalIgnoreCase)) into.Add(cleaned);
            }
        }

        /// <summary>
        /// Returns the trimmed text only if every character is a digit, otherwise an empty string.
        /// For example, " 570 " gives "570", and "570a" or a blank gives "".
        /// </summary>
        private static string Clean(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
            string trimmed = raw.Trim();
            foreach (char c in trimmed)
            {
                if (!char.IsDigit(c)) return string.Empty;
            }
            return trimmed;
        }

        /// <summary>
        /// Caller must hold _lock. The empty dictionary is assigned before reading, so any failure
        /// leaves a usable empty cache, and the file is not read again on later calls.
        /// </summary>
        private void EnsureLoaded()
        {
            if (_facts != null) return;
            _facts = new Dictionary<string, Facts>(StringComparer.Ordinal);
            try
            {
                string path = Path_;
                if (!File.Exists(path)) return;
                string encrypted = File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(encrypted)) return;
                string json = EncryptionService.DecryptString(encrypted);
                if (string.IsNullOrWhiteSpace(json)) return;
                var loaded = JsonSerializer.Deserialize<Dictionary<string, Facts>>(json);
                if (loaded != null)
                {
                    foreach (var kv in loaded)
                    {
                        // Drops blank keys and null values from the file.
                        if (string.IsNullOrWhiteSpace(kv.Key) || kv.Value == null) continue;
                        _facts[kv.Key] = kv.Value;
                    }
                }
            }
            catch { _facts = new Dictionary<string, Facts>(StringComparer.Ordinal); }
        }

        /// <summary>
        /// Builds the trimmed snapshot under the lock, then serializes, encrypts and writes it
        /// outside the lock. Any error is swallowed.
        /// </summary>
        private void Save()
        {
            try
            {
                Dictionary<string, Facts> snapshot;
                lock (_lock)
                {
                    if (_facts == null) return;
                    // Ordering by FetchedUtc descending and then taking 4000 removes the oldest
                    // fetches. With 4003 entries, the 3 oldest disappear from both the file and
                    // memory.
                    snapshot = _facts.OrderByDescending(p => p.Value.FetchedUtc).Take(MaxEntries)
                        .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
                    // Memory is replaced with the trimmed copy so it matches what is written.
                    _facts = new Dictionary<string, Facts>(snapshot, StringComparer.Ordinal);
                }
                string json = JsonSerializer.Serialize(snapshot);
                string path = Path_;
                // Writing to a side file first means a failed encrypt or write leaves the existing
                // cache file untouched.
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, EncryptionService.EncryptString(json));
                File.Copy(tmp, path, true);
                File.Delete(tmp);
            }
            catch { }
        }
    }
}
