using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Services.Security;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http;

namespace EvmeRen.Services.Core;

/// <summary>
/// Persistent store of Steam news stories for the "Stories while you were away"
/// (Pulse) experience. Owns the encrypted file under the data folder, exposes the
/// loaded stories to the UI, fetches new ones from the public Steam Web API
/// (ISteamNews/GetNewsForApp/v0002), and keeps a small on-disk history even when
/// the app is closed.
/// </summary>
public sealed class PulseStoryStore
{
    /// <summary>How many stories a single check can pull in.</summary>
    public const int DefaultMaxNewPerCheck = 25;
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(24);

    /// <summary>
    /// Hard cap on how many library games one check fetches news for.
    /// Each check walks a different slice of the library (see _scanOffset).
    /// </summary>
    private const int MaxGamesScannedPerCheck = 80;

    /// <summary>
    /// Hard cap on stories kept on disk.
    /// Oldest stories (by publish date) are pruned first once over the cap.
    /// </summary>
    private const int MaxStoredStories = 500;

    private static readonly HttpClient _httpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(15) // prevent hanging checks
    };
    
    private static string _storePath =>
        Path.Combine(SettingsService.GetDataFolderPath(), "PN9WX.sysdat");

    private readonly object _lock = new();
    private readonly List<PulseStoredStory> _stories = new();

    // Normalized links already stored (or attempted). This is the dedup key:
    // Steam can change appid/gid for a story, and headlines collide constantly, so
    // links are the only stable identity.
    private readonly HashSet<string> _seenLinks = new(StringComparer.OrdinalIgnoreCase);

    private DateTime _lastCheckUtc;
    private int _scanOffset;
    private int _checking; // 0 = idle, 1 = a check is running (Interlocked guard)

    public PulseStoryStore()
    {
        TryLoad();
    }

    public bool IsChecking => Volatile.Read(ref _checking) == 1;

    public bool IsCheckDue()
    {
        lock (_lock) return DateTime.UtcNow - _lastCheckUtc >= CheckInterval;
    }

    public IReadOnlyList<PulseStoredStory> GetStories()
    {
        lock (_lock) return _stories.ToList();
    }

    /// <summary>
    /// Pull fresh stories for the given library games. Dedups by story link
    /// against everything stored. The scan is a rolling cursor over the library,
    /// limited per check.
    ///
    /// Returns the number of new stories and stamps the 24-hour timer.
    /// -1   = another check is already running (overlapping call)
    /// </summary>
    public async Task<int> CheckForNewStoriesAsync(IReadOnlyList<GameData> games, int maxNew = DefaultMaxNewPerCheck)
    {
        // Only one check may run at a time; an overlapping call returns -1 at once and leaves the
        // timer, the cursor and the file untouched.
        if (Interlocked.CompareExchange(ref _checking, 1, 0) != 0)
            return -1; // already running
            
        try
        {
        // Zero or a negative cap falls back to the default instead of making a check that can
        // never add anything.
        if (maxNew <= 0) maxNew = DefaultMaxNewPerCheck;

        // Pull every library game that has a valid Steam app id, deduped by appid.
        var byApp = new Dictionary<int, GameData>();
        if (games != null)
        {
            foreach (var g in games)
            {
                if (g == null) continue;
                // Games whose AppId is missing or not a plain integer are skipped, so a non-Steam
                // entry never reaches the news endpoint.
                if (!int.TryParse(g.AppId, NumberStyles.Integer, CultureInfo.InvariantCulture, out int appId))
                    continue;
                if (appId <= 0) continue;
                if (byApp.ContainsKey(appId)) continue;
                byApp[appId] = g;
            }
        }

        var appIds = byApp.Keys.ToList();
        // Sorting makes the stored offset point at the same game between runs even when the
        // library comes in a different order.
        appIds.Sort(); // stable order so the rolling offset is deterministic

        int count = appIds.Count;
        if (count == 0)
        {
            // An empty library still counts as checked, so IsCheckDue stays false for another 24
            // hours instead of retrying on every call.
            lock (_lock) _lastCheckUtc = DateTime.UtcNow; // empty library still resets the countdown
            Persist();
            return 0;
        }

        int startOffset;
        lock (_lock)
        {
            // Double modulo keeps the start inside 0..count-1 when the library has shrunk or a
            // loaded offset is negative, e.g. offset -3 with 10 games gives 7.
            startOffset = ((_scanOffset % count) + count) % count;
        }

        var newStories = new List<PulseStoredStory>();
        int scanned = 0;
        int nextOffset = startOffset;

        // The loop stops at whichever comes first: the whole library once, 80 games, or maxNew
        // stories. With 200 games the cursor moves 80 per check, so a full pass takes three
        // checks.
        for (int i = 0; i < count && scanned < MaxGamesScannedPerCheck && newStories.Count < maxNew; i++)
        {
            int idx = (startOffset + i) % count;
            int appId = appIds[idx];
            var game = byApp[appId];
            scanned++;
            // The cursor advances before the fetch, so a game that throws is still passed over and
            // the next check starts after it.
            nextOffset = (idx + 1) % count;

            List<PulseStoredStory> fetched;
            try
            {
                fetched = await FetchNewsForAppAsync(appId, game).ConfigureAwait(false);
            }
            catch
            {
                // Per-game failure must not kill the whole check; the rolling
                // offset has already advanced, so the next run tries fresh games.
                fetched = new List<PulseStoredStory>();
            }

            foreach (var story in fetched)
            {
                if (newStories.Count >= maxNew) break;
                string norm = NormalizeLink(story.Link);
                if (norm.Length == 0) continue;

                // A link is claimed under the lock as soon as it is seen; a second copy in the
                // same batch or in a later game's feed is then dropped.
                lock (_lock)
                {
                    if (_seenLinks.Contains(norm)) continue;
                    _seenLinks.Add(norm);
                }

                // FetchedUtc is the sort key for stories without a publish date when pruning.
                story.FetchedUtc = DateTime.UtcNow;
                newStories.Add(story);
            }

            // Small pause between games so a large library doesn't hammer the
            // Steam API. Skipped on the last iteration to keep the check snappy.
            if (i + 1 < count && scanned < MaxGamesScannedPerCheck && newStories.Count < maxNew)
                await Task.Delay(60).ConfigureAwait(false);
        }

        // Stories, cursor and timestamp change together under one lock so a concurrent Persist
        // never saves a half-applied check.
        lock (_lock)
        {
            _stories.AddRange(newStories);
            PruneToCap();
            _scanOffset = nextOffset;
            _lastCheckUtc = DateTime.UtcNow;
        }

        Persist();
        return newStories.Count;
        }
        finally
        {
            Interlocked.Exchange(ref _checking, 0);
        }
    }

    /// <summary>
    /// One GET per game against the Steam news endpoint, parsed with
    /// System.Text.Json. Only stories whose title and body rank as matching the
    /// current language are kept.
    /// </summary>
    private static async Task<List<PulseStoredStory>> FetchNewsForAppAsync(int appId, GameData game)
    {
        var result = new List<PulseStoredStory>();

        // count=20 caps each game's feed at 20 items and maxlength=500 trims each body before it
        // is parsed.
        string url = $"https://api.steampowered.com/ISteamNews/GetNewsForApp/v0002/" +
                     $"?appid={appId}&count=20&maxlength=500";

        // A non-success status returns an empty list; only network or parse errors throw, and the
        // caller absorbs those.
        using var resp = await _httpClient.GetAsync(url).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            return result;

        string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        using var doc = JsonDocument.Parse(json);

        if (!doc.RootElement.TryGetProperty("appnews", out var appnews) ||
            !appnews.TryGetProperty("newsitems", out var items) ||
            items.ValueKind != JsonValueKind.Array)
        {
            return result;
        }

        string appLang = NewsLanguageMatcher.CurrentLanguage();
        // Falls back to the row thumbnail, then to an empty string, so the stored path is never
        // null.
        string cover = game.CoverImagePath ?? game.RowThumbnailPath ?? string.Empty;

        foreach (var item in items.EnumerateArray())
        {
            string rawTitle = ReadStringProperty(item, "title");
            string rawContents = ReadStringProperty(item, "contents");
            string link = ReadStringProperty(item, "url");

            if (string.IsNullOrWhiteSpace(rawTitle) || string.IsNullOrWhiteSpace(link))
                continue;

            // Title and body are ranked together; a rank below 1 counts as not in the current
            // language and the story is dropped.
            int rank = NewsLanguageMatcher.Rank(rawTitle + " " + rawContents, appLang);
            if (rank < 1) continue;

            var published = ParseSteamNewsDate(item);

            result.Add(new PulseStoredStory
            {
                GameAppId = appId.ToString(CultureInfo.InvariantCulture),
                GameName = game.Name ?? string.Empty,
                Headline = NewsContentSanitizer.Clean(rawTitle),
                Description = NewsContentSanitizer.Clean(rawContents),
                Link = link,
                PublishedDateUtc = published,
                HasPublishDate = published != default,
                Source = "Steam",
                CoverImagePath = cover,
                // Carry the game's local artwork along with the story.
                HeaderImagePath = game.HeaderImagePath ?? string.Empty,
                HeroImagePath = game.HeroImagePath ?? string.Empty,
                LandscapeImagePath = game.LandscapeImagePath ?? string.Empty,
            });
        }

        return result;
    }

    private static DateTime ParseSteamNewsDate(JsonElement newsItem)
    {
        if (newsItem.TryGetProperty("date", out var d) &&
            d.ValueKind == JsonValueKind.Number &&
            d.TryGetInt64(out long secs) &&
            secs > 0)
        {
            // Steam sends the date as Unix seconds; e.g. 1700000000 becomes 2023-11-14 22:13:20
            // UTC.
            return DateTimeOffset.FromUnixTimeSeconds(secs).UtcDateTime;
        }
        return default;
    }

    private void PruneToCap()
    {
        // Caller holds _lock. Keep the newest MaxStoredStories by publish date
        if (_stories.Count <= MaxStoredStories) return;

        _stories.Sort((a, b) =>
        {
            // Stories without a publish date sort by when they were fetched instead of at the very
            // bottom as year 1.
            var da = a.HasPublishDate ? a.PublishedDateUtc : a.FetchedUtc;
            var db = b.HasPublishDate ? b.PublishedDateUtc : b.FetchedUtc;
            return db.CompareTo(da); // newest first
        });

        // Keeps exactly MaxStoredStories, the newest, after the newest-first sort.
        _stories.RemoveRange(MaxStoredStories, _stories.Count - MaxStoredStories);

        // Rebuild the link set so pruned links can be re-fetched later if they resurface
        _seenLinks.Clear();
        foreach (var s in _stories)
        {
            string n = NormalizeLink(s.Link);
            if (n.Length > 0) _seenLinks.Add(n);
        }
    }

    private static string NormalizeLink(string link)
    {
        if (string.IsNullOrWhiteSpace(link)) return string.Empty;
        string n = link.Trim();
        // The fragment is dropped, so the same page linked to two anchors counts as one story.
        int frag = n.IndexOf('#');
        if (frag >= 0) n = n.Substring(0, frag);
        // Trailing slashes and case are removed as well, so "…/Post/" and "…/post" share one key.
        n = n.TrimEnd('/');
        return n.ToLowerInvariant();
    }

    // --- persistence (encrypted, survives app close) ------------------------

    private sealed class PulseStoreData
    {
        public DateTime LastCheckUtc { get; set; }
        
        // Rolling cursor into the sorted appid list — see
        // CheckForNewStoriesAsync. 0 = start of the library.
        public int ScanOffset { get; set; }
        
        public List<PulseStoredStory> Stories { get; set; } = new();
    }

    private void TryLoad()
    {
        try
        {
            if (!File.Exists(_storePath)) return;
            string enc = File.ReadAllText(_storePath);
            string json = EncryptionService.DecryptString(enc);
            if (string.IsNullOrEmpty(json)) return;

            var data = JsonSerializer.Deserialize<PulseStoreData>(json);
            if (data == null) return;

            lock (_lock)
            {
                _lastCheckUtc = data.LastCheckUtc;
                _scanOffset = data.ScanOffset;
                _stories.Clear();
                _seenLinks.Clear();
                // Entries with no link or a link already seen are dropped while loading, so a file
                // carrying duplicates never reaches memory twice.
                foreach (var s in data.Stories ?? new List<PulseStoredStory>())
                {
                    if (s == null || string.IsNullOrWhiteSpace(s.Link)) continue;
                    string n = NormalizeLink(s.Link);
                    if (n.Length == 0 || _seenLinks.Contains(n)) continue;
                    _seenLinks.Add(n);
                    _stories.Add(s);
                }
            }
        }
        catch
        {
            // Corrupt/unreadable store must never block startup — start empty.
        }
    }

    private void Persist()
    {
        try
        {
            PulseStoreData data;
            lock (_lock)
            {
                // Only a copy is taken under the lock; encryption and file I/O run outside it.
                data = new PulseStoreData
                {
                    LastCheckUtc = _lastCheckUtc,
                    ScanOffset = _scanOffset,
                    Stories = _stories.ToList(),
                };
            }

            string json = JsonSerializer.Serialize(data);
            string dir = Path.GetDirectoryName(_storePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            string tmp = _storePath + ".tmp";
            // The new content goes to a temp file first, so a crash mid-write leaves the old store
            // file whole.
            File.WriteAllText(tmp, EncryptionService.EncryptString(json));

            // File.Replace needs an existing target, so the first save moves the temp file into
            // place instead.
            if (File.Exists(_storePath))
                File.Replace(tmp, _storePath, null);
            else
                File.Move(tmp, _storePath);
        }
        catch
        {
            // Persistence failure must never crash a background check — stories
            // stay in memory for the session, they just aren't durable this time.
        }
    }
    internal static string ReadStringProperty(JsonElement el, string prop) =>
        el.TryGetProperty(prop, out var v) ? v.GetString() ?? string.Empty : string.Empty;
}
