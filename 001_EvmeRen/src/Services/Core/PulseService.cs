using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using EvmeRen.Models;
using EvmeRen.Services.Pulse;
using EvmeRen.Services.Security;

namespace EvmeRen.Services.Core;

/// <summary>
/// The Pulse news list behind the classic feed: the Steam stories <see cref="PulseStoryStore"/>
/// keeps, joined with the library, plus the pages the user saved from the reader. Keeps the
/// read, bookmark and saved-page state in its own encrypted file, and pays each story's read
/// reward once through <see cref="PulseReadEarnStore"/>.
/// </summary>
public sealed partial class PulseService
{
    private const string SavedPagePrefix = "page:";
    private const string StoryPrefix = "story:";

    private readonly PulseStoryStore? _stories;
    private readonly object _lock = new();
    private State? _state;

    private static string Path_ => Path.Combine(SettingsService.GetDataFolderPath(), "PS4RB.sysdat");

    /// <param name="stories">The story store; null when none is registered, which leaves only saved pages.</param>
    public PulseService(PulseStoryStore? stories)
    {
        _stories = stories;
    }

    // ----- the news list ------------------------------------------------------------------

    /// <summary>
    /// Stored stories newest first, each flagged with its read and bookmark state and with the
    /// installed / hall-of-fame / last-played facts of its library game, followed by the saved
    /// pages (flagged IsSavedPage and bookmarked).
    /// </summary>
    public Task<List<PulseNewsItem>> GetNewsFeedAsync(List<GameData> games, List<GameData> historicalGames)
    {
        var items = new List<PulseNewsItem>();
        var byApp = new Dictionary<string, GameData>(StringComparer.OrdinalIgnoreCase);
        foreach (var g in (games ?? new List<GameData>()).Concat(historicalGames ?? new List<GameData>()))
        {
            var appId = (g?.AppId ?? string.Empty).Trim();
            // The library copy comes first, so it wins over a history entry with the same app id.
            if (appId.Length > 0 && !byApp.ContainsKey(appId)) byApp[appId] = g!;
        }

        lock (_lock)
        {
            var state = Load();
            foreach (var s in (_stories?.GetStories() ?? Array.Empty<PulseStoredStory>())
                         .OrderByDescending(s => s.HasPublishDate ? s.PublishedDateUtc : s.FetchedUtc))
            {
                if (s == null || string.IsNullOrWhiteSpace(s.Link)) continue;
                string id = MakeStoryId(s.Link);
                var item = new PulseNewsItem
                {
                    ArticleId = id,
                    GameName = s.GameName,
                    GameAppId = s.GameAppId,
                    Headline = s.Headline,
                    Description = s.Description,
                    Link = s.Link,
                    Source = s.Source,
                    PublishedDate = s.PublishedDateUtc,
                    HasPublishDate = s.HasPublishDate,
                    CoverImagePath = s.CoverImagePath,
                    HeaderImagePath = s.HeaderImagePath,
                    HeroImagePath = s.HeroImagePath,
                    LandscapeImagePath = s.LandscapeImagePath,
                    IsRead = state.ReadIds.Contains(id),
                    IsBookmarked = state.BookmarkedIds.Contains(id),
                };
                if (byApp.TryGetValue((s.GameAppId ?? string.Empty).Trim(), out var game))
                {
                    item.IsInstalled = string.Equals(game.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase);
                    item.IsHallOfFame = game.IsHallOfFame;
                    var last = game.LastPlayedUtcResolved;
                    item.HasLastPlayed = last.HasValue;
                    item.LastPlayedDate = last ?? default;
                }
                items.Add(item);
            }
            foreach (var page in state.SavedPages.OrderByDescending(p => p.AddedUtc))
                items.Add(SavedPageItem(page));
        }
        return Task.FromResult(items);
    }

    /// <summary>Stories not yet read; saved pages never count as unread.</summary>
    public int GetUnreadCount(IEnumerable<PulseNewsItem> items) =>
        items?.Count(i => i != null && !i.IsSavedPage && !i.IsRead) ?? 0;

    public bool ShouldAutoCheck() => _stories != null && !_stories.IsChecking && _stories.IsCheckDue();

    public bool IsCheckingForStories => _stories?.IsChecking ?? false;

    /// <summary>New stories found (-1 while another check runs; 0 without a story store).</summary>
    public Task<int> CheckForNewStoriesAsync(IReadOnlyList<GameData> games) =>
        _stories == null ? Task.FromResult(0) : _stories.CheckForNewStoriesAsync(games);

    // ----- read state and the read reward -------------------------------------------------

    public void MarkAsRead(string articleId)
    {
        if (string.IsNullOrWhiteSpace(articleId)) return;
        lock (_lock)
        {
            var state = Load();
            if (!state.ReadIds.Add(articleId)) return;
            Save(state);
        }
        // The week's "stories read" stat counts from this log.
        PulseReadLog.Instance.Record(articleId);
    }

    public bool IsRead(string articleId)
    {
        if (string.IsNullOrWhiteSpace(articleId)) return false;
        lock (_lock) return Load().ReadIds.Contains(articleId);
    }

    /// <summary>
    /// True only the first time a story's reward is paid; the activity is then reported so the
    /// server credits it.
    /// </summary>
    public bool AwardReadReward(string articleId)
    {
        if (!PulseReadEarnStore.Instance.TryMarkEarned(articleId)) return false;
        ReportActivity(ActivityType.PulseArticleRead, articleId);
        return true;
    }

    public bool HasEarnedReadReward(string articleId) => PulseReadEarnStore.Instance.HasEarned(articleId);

    /// <summary>Sends an activity to the points service; implemented where that service is reachable.</summary>
    partial void ReportActivity(ActivityType activity, string context);

    // ----- bookmarks ----------------------------------------------------------------------

    /// <summary>Flips the bookmark and returns the new state.</summary>
    public bool ToggleBookmark(string articleId)
    {
        if (string.IsNullOrWhiteSpace(articleId)) return false;
        bool now;
        lock (_lock)
        {
            var state = Load();
            now = state.BookmarkedIds.Add(articleId);
            if (!now) state.BookmarkedIds.Remove(articleId);
            Save(state);
        }
        if (now) ReportActivity(ActivityType.PulseArticleBookmarked, articleId);
        return now;
    }

    public bool IsBookmarked(string articleId)
    {
        if (string.IsNullOrWhiteSpace(articleId)) return false;
        lock (_lock) return Load().BookmarkedIds.Contains(articleId);
    }

    // ----- saved pages --------------------------------------------------------------------

    /// <summary>The id a saved page's news item carries: stable for the same URL.</summary>
    public static string MakeSavedPageId(string url) => SavedPagePrefix + Hash(NormalizeUrl(url));

    /// <summary>The id a stored story's news item carries, from its link.</summary>
    public static string MakeStoryId(string link) => StoryPrefix + Hash(NormalizeUrl(link));

    public bool IsPageSaved(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        lock (_lock) return Find(Load(), url) != null;
    }

    /// <summary>Saved, and its thumbnail is missing or gone from disk.</summary>
    public bool SavedPageNeedsThumbnail(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        lock (_lock)
        {
            var page = Find(Load(), url);
            return page != null && (string.IsNullOrWhiteSpace(page.ThumbnailPath) || !File.Exists(page.ThumbnailPath));
        }
    }

    /// <summary>
    /// Saves the page, or removes it when it is already saved. Returns the new state and, when
    /// saved, the news item that stands for the page.
    /// </summary>
    public (bool saved, PulseNewsItem? item) ToggleSavedPageItem(string url, string title)
    {
        if (string.IsNullOrWhiteSpace(url)) return (false, null);
        lock (_lock)
        {
            var state = Load();
            var existing = Find(state, url);
            if (existing != null)
            {
                state.SavedPages.Remove(existing);
                Save(state);
                return (false, null);
            }
            var page = new PulseSavedPage
            {
                Url = url.Trim(),
                Title = string.IsNullOrWhiteSpace(title) ? url.Trim() : title.Trim(),
                AddedUtc = DateTime.UtcNow,
            };
            state.SavedPages.Add(page);
            Save(state);
            return (true, SavedPageItem(page));
        }
    }

    public void SetSavedPageThumbnail(string url, string thumbnailPath)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        lock (_lock)
        {
            var state = Load();
            var page = Find(state, url);
            if (page == null) return;
            page.ThumbnailPath = thumbnailPath ?? string.Empty;
            Save(state);
        }
    }

    /// <summary>The saved pages, newest first.</summary>
    public List<PulseSavedPage> GetSavedPages()
    {
        lock (_lock) return Load().SavedPages.OrderByDescending(p => p.AddedUtc).ToList();
    }

    private static PulseNewsItem SavedPageItem(PulseSavedPage page) => new()
    {
        ArticleId = MakeSavedPageId(page.Url),
        Headline = page.Title,
        Link = page.Url,
        Source = HostOf(page.Url),
        HeaderImagePath = page.ThumbnailPath ?? string.Empty,
        PublishedDate = page.AddedUtc,
        HasPublishDate = true,
        IsSavedPage = true,
        IsBookmarked = true,
        IsRead = true,
    };

    private static PulseSavedPage? Find(State state, string url)
    {
        string key = NormalizeUrl(url);
        return state.SavedPages.FirstOrDefault(p => NormalizeUrl(p.Url) == key);
    }

    private static string HostOf(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host : string.Empty;

    /// <summary>Trimmed, lower-cased, without fragment or trailing slash.</summary>
    internal static string NormalizeUrl(string? url)
    {
        string n = (url ?? string.Empty).Trim();
        int frag = n.IndexOf('#');
        if (frag >= 0) n = n.Substring(0, frag);
        return n.TrimEnd('/').ToLowerInvariant();
    }

    private static string Hash(string text)
    {
        byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(text));
        return Convert.ToHexString(digest, 0, 8).ToLowerInvariant();
    }

    // ----- persistence --------------------------------------------------------------------

    private sealed class State
    {
        public HashSet<string> ReadIds { get; set; } = new(StringComparer.Ordinal);
        public HashSet<string> BookmarkedIds { get; set; } = new(StringComparer.Ordinal);
        public List<PulseSavedPage> SavedPages { get; set; } = new();
    }

    /// <summary>Loads once; a missing or unreadable file starts empty.</summary>
    private State Load()
    {
        if (_state != null) return _state;
        _state = new State();
        try
        {
            var path = Path_;
            if (!File.Exists(path)) return _state;
            string sealedText = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(sealedText)) return _state;
            string json = EncryptionService.DecryptString(sealedText);
            if (string.IsNullOrWhiteSpace(json)) return _state;
            var loaded = JsonSerializer.Deserialize<State>(json);
            if (loaded != null)
            {
                _state.ReadIds = new HashSet<string>(loaded.ReadIds ?? new HashSet<string>(), StringComparer.Ordinal);
                _state.BookmarkedIds = new HashSet<string>(loaded.BookmarkedIds ?? new HashSet<string>(), StringComparer.Ordinal);
                _state.SavedPages = (loaded.SavedPages ?? new List<PulseSavedPage>())
                    .Where(p => p != null && !string.IsNullOrWhiteSpace(p.Url)).ToList();
            }
        }
        catch { }
        return _state;
    }

    /// <summary>Temp file then swap, so an interrupted save keeps the previous file.</summary>
    private static void Save(State state)
    {
        var path = Path_;
        string tmp = path + ".tmp";
        try
        {
            File.WriteAllText(tmp, EncryptionService.EncryptString(JsonSerializer.Serialize(state)));
            if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
        }
        catch
        {
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
        }
    }
}
