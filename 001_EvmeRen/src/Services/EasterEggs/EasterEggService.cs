using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace EvmeRen.Services.EasterEggs
{
    /// <summary>
    /// Detects the hunt's secret triggers, persists the shared discovered-state, and awards the
    /// EGG_* achievements — registered on app startup so it observes the whole session.
    /// Detection runs in-process off direct app calls (key stream, click counters, game launches,
    /// page visits) — NO log tailing. Codes and quest passwords are matched against the typed
    /// character stream, click eggs fire at a fixed per-egg count, the konami is a key sequence.
    /// </summary>
    public sealed class EasterEggService
    {
        private readonly EvmeRen.Services.Core.SecureFileService _secure;
        private readonly SemaphoreSlim _lock = new(1, 1);
        private EasterEggState _state = new();
        private bool _loaded;

        // Rolling character buffer of typed keys — the code/password detectors read its tail.
        private string _typedBuffer = string.Empty;
        // Rolling window of recent arrow/letter keys for the konami detector.
        private readonly List<Key> _konami = new();
        // Rapid-click counts per click egg (key → (count, lastTickMs)).
        private readonly Dictionary<string, (int Count, long Last)> _clicks = new(StringComparer.OrdinalIgnoreCase);
        // Distinct pages visited this session (breadth egg).
        private readonly HashSet<string> _pagesThisSession = new(StringComparer.OrdinalIgnoreCase);
        // Active-app minutes toward the attract-mode egg.
        private int _attractMinutes;

        /// <summary>Secure easter-egg state file in the app's data folder.</summary>
        private string _path => System.IO.Path.Combine(
            EvmeRen.Services.Core.SettingsService.GetDataFolderPath(), "E7RXQ.sysdat");
        /// <summary>Fired when an egg is (re-)found, so the app can show a toast.</summary>
        public event Action<EasterEggDef, bool>? EggDiscovered;

        public EasterEggService(EvmeRen.Services.Core.SecureFileService secure)
        {
            _secure = secure ?? throw new ArgumentNullException(nameof(secure));
        }

        private static EvmeRen.Services.Career.AchievementEngine? Engine =>
            App.Services?.GetService<EvmeRen.Services.Career.AchievementEngine>();

        /// <summary>Loads persisted discovered-state. Safe to call once at app start.</summary>
        public async Task InitializeAsync()
        {
            // The lock serialises every read-modify-write of _state and the file, so a load, a
            // discovery and a save never interleave; it is released in finally even when loading
            // throws.
            await _lock.WaitAsync();
            try { await EnsureLoadedCore(); }
            catch { /* first run → empty state */ }
            finally { _lock.Release(); }
        }

        /// <summary>Whether a given egg key is already discovered (non-blocking read of shared state).</summary>
        public bool IsDiscovered(string key) => _state.Discovered.Contains(key);

        /// <summary>Count of single (non-quest) eggs found.</summary>
        public int DiscoveredSingles =>
            EasterEggDefinitions.SimpleEggKeys.Count(_state.Discovered.Contains);

        /// <summary>Number of quest passwords found (drives the quest-bar counter).</summary>
        public int QuestProgress => _state.QuestProgress;

        // ───────── key detector (codes / passwords / konami) ─────────

        /// <summary>Feed every keystroke here (wired on the main window's KeyDown). Suppressed
        /// while a text box has focus so real typing doesn't trip eggs.</summary>
        public void FeedKey(Key key, bool textBoxFocused)
        {
            try
            {
                if (textBoxFocused) return;
                FeedKonami(key);
                var c = MapKeyToChar(key);
                if (c.HasValue) FeedChar(c.Value);
            }
            catch { }
        }

        /// <summary>Konami: keeps a rolling window of arrow keys and A/B; a match against the
        /// konami sequence discovers the egg.</summary>
        private void FeedKonami(Key key)
        {
            bool konamiKey = key is Key.Up or Key.Down or Key.Left or Key.Right or Key.A or Key.B;
            if (!konamiKey) return;
            _konami.Add(key);
            // Trimming from the front keeps only the newest keys, so a sequence typed after stray
            // arrows still matches once its last key lands.
            if (_konami.Count > EasterEggTriggers.Konami.Count)
                _konami.RemoveRange(0, _konami.Count - EasterEggTriggers.Konami.Count);
            if (_konami.Count == EasterEggTriggers.Konami.Count &&
                _konami.SequenceEqual(EasterEggTriggers.Konami))
            {
                // Clearing after a match means a repeated sequence needs a full fresh entry rather
                // than re-firing on each further key.
                _konami.Clear();
                _ = DiscoverAsync("EGG_KONAMI");
            }
        }

        /// <summary>Append a typed character; after each keystroke check (a) the next quest
        /// password at the end of the typed buffer, then (b) the code list at the buffer's end.</summary>
        private void FeedChar(char c)
        {
            _typedBuffer = (_typedBuffer + char.ToLowerInvariant(c));
            // Capped at 20 characters, so any code or password longer than 20 can never match.
            if (_typedBuffer.Length > 20) _typedBuffer = _typedBuffer.Substring(_typedBuffer.Length - 20);

            // Quest passwords advance strictly in order.
            int p = _state.QuestProgress;
            // Only the next expected password is checked, so typing a later quest password early
            // does nothing; once progress reaches the list count this branch is skipped.
            if (p < EasterEggTriggers.QuestPasswords.Count)
            {
                var pw = EasterEggTriggers.QuestPasswords[p];
                if (_typedBuffer.EndsWith(pw, StringComparison.Ordinal))
                {
                    // Clearing the buffer stops the same tail from also matching a flat code or
                    // re-advancing the quest on the next key.
                    _typedBuffer = string.Empty;
                    _ = AdvanceQuestAsync();
                    return;
                }
            }
            // Flat code list: longest matching code wins.
            string? best = null, bestKey = null;
            foreach (var kv in EasterEggTriggers.Codes)
            {
                // Where one code is a suffix of another, both end the buffer together; the longer
                // one is taken so that, for example, a 6-letter code beats a 3-letter code that
                // ends it.
                if (_typedBuffer.EndsWith(kv.Key, StringComparison.Ordinal)
                    && (best == null || kv.Key.Length > best.Length)) { best = kv.Key; bestKey = kv.Value; }
            }
            if (bestKey != null)
            {
                _typedBuffer = string.Empty;
                _ = DiscoverAsync(bestKey);
            }
        }

        /// <summary>Map a WPF Key to a lowercase letter or digit char; null for anything else.</summary>
        private static char? MapKeyToChar(Key key)
        {
            // A–Z: WPF Key.A=44..Key.Z=69
            if (key >= Key.A && key <= Key.Z) return (char)('a' + (key - Key.A));
            // D0–D9: WPF Key.D0=34..Key.D9=43
            if (key >= Key.D0 && key <= Key.D9) return (char)('0' + (key - Key.D0));
            // NumPad0–NumPad9: WPF Key.NumPad0=74..Key.NumPad9=83
            if (key >= Key.NumPad0 && key <= Key.NumPad9) return (char)('0' + (key - Key.NumPad0));
            // Punctuation does NOT map.
            return null;
        }

        // ───────── click detector (rapid-click eggs) ─────────

        /// <summary>Register a click on a per-egg trigger. Counts within a 3s window; reaching
        /// the egg's threshold discovers it.</summary>
        public void RegisterClick(string eggKey)
        {
            try
            {
                int threshold = eggKey switch
                {
                    "EGG_LOGO_JACKPOT" => 10,
                    "EGG_VERSION_CRT" => 7,
                    "EGG_ONE_UP" => 5,
                    "EGG_COIN_BOX" => 8,
                    _ => int.MaxValue
                };
                // Unknown keys get int.MaxValue as a marker and are ignored, so no counter entry
                // is created for them.
                if (threshold == int.MaxValue) return;
                long now = Environment.TickCount64;
                // A gap over 3000 ms since the last click restarts the run at zero, so for a
                // threshold of 7 the clicks must each follow the previous one within 3 s.
                if (!_clicks.TryGetValue(eggKey, out var st) || now - st.Last > 3000) st = (0, now);
                st.Count++;
                _clicks[eggKey] = st;
                if (st.Count >= threshold)
                {
                    // Removing the counter lets the egg be re-triggered later, which then reports
                    // as already found.
                    _clicks.Remove(eggKey);
                    _ = DiscoverAsync(eggKey);
                }
            }
            catch { }
        }

        // ───────── platform-variety detector (distinct game-launch platforms this day) ─────────

        /// <summary>Note a launched game's platform. The day's distinct-platform SET persists,
        /// so relaunching Steam never double counts and the count survives restarts — 5 distinct
        /// launchers in one day fires EGG_WOW_OK. Tag drift ("Valdemex", "Valdemex Connect") is
        /// normalized to one bucket.</summary>
        public async Task RegisterGameLaunchAsync(string platform)
        {
            try
            {
                string plat = NormPlatform(platform);
                if (string.IsNullOrEmpty(plat)) return;
                bool trigger = false;
                await _lock.WaitAsync();
                try
                {
                    await EnsureLoadedCore();
                    // The day key uses local time, so the set resets at local midnight rather than
                    // after 24 hours.
                    string today = DateTime.Now.ToString("yyyy-MM-dd");
                    if (_state.PlatformDay != today)
                    {
                        _state.PlatformDay = today;
                        _state.PlatformsToday.Clear();
                    }
                    bool added = _state.PlatformsToday.Add(plat);
                    // Saving only when the set grows avoids a disk write on every repeat launch of
                    // the same platform.
                    if (added) await SaveCore();
                    if (_state.PlatformsToday.Count >= 5
                        && !_state.Discovered.Contains("EGG_WOW_OK")) trigger = true;
                }
                finally { _lock.Release(); }
                // DiscoverAsync takes the same non-reentrant semaphore, so it must run after the
                // release above or it would deadlock.
                if (trigger) await DiscoverAsync("EGG_WOW_OK");
            }
            catch { }
        }

        // ───────── other triggers ─────────

        /// <summary>Note a page the user browsed to this session; browsing ≥8 distinct pages
        /// fires the breadth egg.</summary>
        public void RegisterPageVisit(string page)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(page)) return;
                _pagesThisSession.Add(page.Trim().ToLowerInvariant());
                if (_pagesThisSession.Count >= 8
                    && !_state.Discovered.Contains("EGG_TIME_TRAVELER")) _ = DiscoverAsync("EGG_TIME_TRAVELER");
            }
            catch { }
        }

        /// <summary>Called once per active-app minute; 120 minutes fires the attract-mode egg.</summary>
        public void RegisterAppMinute()
        {
            try
            {
                _attractMinutes++;
                if (_attractMinutes >= 120
                    && !_state.Discovered.Contains("EGG_ARCADE_ATTRACT")) _ = DiscoverAsync("EGG_ARCADE_ATTRACT");
            }
            catch { }
        }

        // ───────── discovery engine ─────────

        /// <summary>
        /// The single discovery path: records a key (first time only), awards its achievement,
        /// and persists. Returns true only on the FIRST discovery (so callers/toasts can decide
        /// whether to celebrate). Other hunt features call this when THEIR triggers fire.
        /// </summary>
        public async Task<bool> DiscoverAsync(string key)
        {
            var def = EasterEggDefinitions.Get(key);
            if (def == null) return false;

            bool fresh;
            await _lock.WaitAsync();
            try
            {
                await EnsureLoadedCore();
                // A repeat find still raises the event below with alreadyFound true, but is not
                // saved again and returns false.
                if (_state.Discovered.Contains(key)) { fresh = false; }
                else
                {
                    _state.Discovered.Add(key);
                    await SaveCore();
                    fresh = true;
                }
            }
            catch { fresh = false; }
            finally { _lock.Release(); }

            if (!fresh)
            {
                RaiseDiscovered(def, alreadyFound: true);
                return false;
            }

            // Public egg feed. Emit for EVERY fresh find first, before EGG_MASTER.
            try { EvmeRen.Services.Server.ActivityEvents.RecordEasterEgg(def.Token); } catch { }

            // Award the matching achievement via the engine.
            try { var e = Engine; if (e != null) await e.TriggerAchievementAsync(def.Key); }
            catch { }

            RaiseDiscovered(def, alreadyFound: false);

            // Capstone: when every single egg and the quest are found, fire the master egg.
            if (!string.Equals(key, "EGG_MASTER", StringComparison.OrdinalIgnoreCase))
                await MaybeAwardMasterAsync();

            return true;
        }

        /// <summary>A typed quest password matched the expected next one — advance the quest.</summary>
        private async Task AdvanceQuestAsync()
        {
            EasterEggDef? partDef = null;
            await _lock.WaitAsync();
            try
            {
                await EnsureLoadedCore();
                // Returning here still runs finally, and partDef stays null, so nothing is emitted
                // past the last password.
                if (_state.QuestProgress >= EasterEggTriggers.QuestPasswords.Count) return;
                _state.QuestProgress++;
                int p = _state.QuestProgress;
                // Parts before the last are numbered from progress, and the last one becomes the
                // final key; with three passwords the results are P1, P2, then FINAL.
                string partKey = p < EasterEggTriggers.QuestPasswords.Count
                    ? $"EGG_QUEST_P{p}" // EGG_QUEST_P1 / EGG_QUEST_P2
                    : "EGG_QUEST_FINAL";
                _state.Discovered.Add(partKey);
                await SaveCore();
                partDef = EasterEggDefinitions.Get(partKey);
            }
            catch { }
            finally { _lock.Release(); }

            if (partDef == null) return;
            // Emit the quest part to the public feed FIRST, before the master can fire.
            try { EvmeRen.Services.Server.ActivityEvents.RecordEasterEgg(partDef.Token); } catch { }
            // Award the quest part's achievement by its own key.
            try { var e = Engine; if (e != null) await e.TriggerAchievementAsync(partDef.Key); } catch { }
            RaiseDiscovered(partDef, alreadyFound: false);
            await MaybeAwardMasterAsync();
        }

        private async Task MaybeAwardMasterAsync()
        {
            await _lock.WaitAsync();
            bool eligible;
            try
            {
                await EnsureLoadedCore();
                // Already has master.
                if (_state.Discovered.Contains("EGG_MASTER")) return;
                bool allSingles = EasterEggDefinitions.SimpleEggKeys.All(_state.Discovered.Contains);
                bool questDone = _state.QuestProgress >= EasterEggTriggers.QuestPasswords.Count;
                eligible = allSingles && questDone;
            }
            catch { eligible = false; }
            finally { _lock.Release(); }
            // Called after the release because DiscoverAsync takes the lock again.
            if (eligible) await DiscoverAsync("EGG_MASTER");
        }

        // ───────── shared helpers ─────────

        private void RaiseDiscovered(EasterEggDef def, bool alreadyFound)
        {
            try { EggDiscovered?.Invoke(def, alreadyFound); } catch { }
        }

        private async Task EnsureLoadedCore()
        {
            // The state is loaded at most once per session; later calls reuse the in-memory copy,
            // so callers must hold _lock.
            if (_loaded) return;
            try
            {
                var loaded = await _secure.ReadSecure<EasterEggState>(_path);
                _state = loaded ?? new EasterEggState();
            }
            catch { _state = new EasterEggState(); }
            // Deserialised sets may come back null, and a restored set may lose the
            // case-insensitive comparer the defaults use.
            _state.Discovered ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _state.PlatformsToday ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            // A state saved on an earlier day starts with an empty platform set, so yesterday's
            // launches never count toward today.
            if (_state.PlatformDay != today) { _state.PlatformDay = today; _state.PlatformsToday.Clear(); }
            _loaded = true;
        }

        private async Task SaveCore()
        {
            // Save failures are swallowed, so the in-memory state can be ahead of the file until
            // the next successful write.
            try { await _secure.WriteSecure(_path, _state); } catch { }
        }

        /// <summary>Collapse launcher tag drift ("Valdemex Connect", "Epic Games Store", "Microsoft Store") into one bucket; non-launcher names normalize to themselves.</summary>
        private static string NormPlatform(string platform)
        {
            string p = (platform ?? string.Empty).Trim().ToLowerInvariant();
            if (p.Length == 0) return string.Empty;
            // Order matters because matches are substring-based: a name is bucketed by the first
            // rule it contains, so an entry holding both "steam" and "epic" counts as steam.
            if (p.Contains("steam")) return "steam";
            if (p.Contains("epic")) return "epic";
            if (p.Contains("gog")) return "gog";
            if (p.Contains("xbox") || p.Contains("game pass") || p.Contains("gamepass")) return "xbox";
            if (p.Contains("valdemex") || p.Contains("renvito")) return "valdemex";
            // Any name containing the letters "ea" lands in this bucket unless an earlier rule
            // caught it.
            if (p.Contains("ea") || p.Contains("origin")) return "ea";
            if (p.Contains("itch")) return "itch";
            if (p.Contains("battle")) return "battlenet";
            if (p.Contains("psn") || p.Contains("playstation")) return "psn";
            if (p.Contains("retro") || p.Contains("emu") || p.Contains("rom")) return "retro";
            if (p.Contains("disc") && p.Contains("cord")) return "discord";
            return p;
        }
    }

    /// <summary>The shared discovered-state persisted via SecureFileService.</summary>
    public sealed class EasterEggState
    {
        /// <summary>Discovered egg KEYS (the EGG_* strings).</summary>
        public HashSet<string> Discovered { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>Quest progress: the number of quest passwords found so far.</summary>
        public int QuestProgress { get; set; }
        /// <summary>Day the platform set below belongs to (yyyy-MM-dd) — resets the set at midnight.</summary>
        public string PlatformDay { get; set; } = string.Empty;
        /// <summary>Distinct normalized launcher platforms launched today — the variety egg
        /// fires at 5 (persists so restarts can't double count).</summary>
        public HashSet<string> PlatformsToday { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
