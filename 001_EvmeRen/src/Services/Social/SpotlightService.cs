using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using EvmeRen.Services.Platform;

namespace EvmeRen.Services.Social;

/// <summary>One screenshot or video found in a capture folder.</summary>
public sealed class SpotlightMediaItem
{
    public string FilePath { get; set; } = "";
    public string GameName { get; set; } = "";
    public SpotlightMediaType MediaType { get; set; }
    public DateTime CaptureDate { get; set; }
    public long FileSize { get; set; }
    /// <summary>Pixel size, 0 until the viewer has read it from the file.</summary>
    public int Width { get; set; }
    public int Height { get; set; }
}

/// <summary>The captures of one game.</summary>
public sealed class SpotlightAlbum
{
    public string GameName { get; set; } = "";
    public List<SpotlightMediaItem> Items { get; set; } = new();
    public int ItemCount => Items.Count;
    public DateTime LatestCapture => Items.Count == 0 ? default : Items.Max(i => i.CaptureDate);
}

/// <summary>
/// The Spotlight library: every screenshot and video in the capture folders the discovery service
/// found (GeForce, Game Bar, Steam, OBS and the rest), grouped by game. A scan reads the folders
/// (a shallow folder only at its top level), and file watchers report captures added or removed
/// between scans.
/// </summary>
public sealed class SpotlightService : IDisposable
{
    private const int MaxDepth = 4;
    private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp", ".jxr", ".tga", ".tiff" };
    private static readonly string[] VideoExtensions = { ".mp4", ".mkv", ".mov", ".webm", ".avi", ".wmv", ".flv", ".m4v" };
    private static readonly HashSet<string> GenericFolders = new(StringComparer.OrdinalIgnoreCase)
        { "screenshots", "screenshot", "captures", "capture", "videos", "video", "recordings", "clips", "thumbnails", "output", "movies", "remote" };
    private static readonly Regex DatedName = new(@"^(.*?)[\s_\-]*\(?\d{4}[-_.]\d{2}[-_.]\d{2}", RegexOptions.Compiled);

    private readonly object _gate = new();
    private readonly SemaphoreSlim _scanLock = new(1, 1);
    private readonly List<FileSystemWatcher> _watchers = new();
    private Dictionary<string, SpotlightMediaItem> _items = new(StringComparer.OrdinalIgnoreCase);
    private List<DiscoveredCapturePath> _roots = new();
    private CaptureDiscoveryService? _discovery;

    public bool IsReady { get; private set; }

    public event EventHandler<SpotlightMediaItem>? MediaAdded;
    public event EventHandler<string>? MediaRemoved;
    public event EventHandler? ScanCompleted;

    /// <summary>The folders come from this discovery service; its own scans trigger a rescan.</summary>
    public void SetDiscoveryService(CaptureDiscoveryService discovery)
    {
        if (discovery == null || ReferenceEquals(discovery, _discovery)) return;
        if (_discovery != null) _discovery.ScanCompleted -= OnDiscoveryScanned;
        _discovery = discovery;
        _discovery.ScanCompleted += OnDiscoveryScanned;
    }

    /// <summary>Finds the capture folders, then reads them, off the UI thread.</summary>
    public void StartBackgroundScan()
    {
        _ = Task.Run(async () =>
        {
            try { if (_discovery != null) await _discovery.InitializeAsync().ConfigureAwait(false); }
            catch { /* the known folders are still scanned */ }
            await ScanAllCaptureDirectoriesAsync().ConfigureAwait(false);
        });
    }

    private void OnDiscoveryScanned(object? sender, EventArgs e) => _ = ScanAllCaptureDirectoriesAsync();

    /// <summary>Rereads every capture folder; one scan at a time.</summary>
    public async Task ScanAllCaptureDirectoriesAsync()
    {
        await _scanLock.WaitAsync().ConfigureAwait(false);
        try
        {
            var roots = (_discovery?.GetDiscoveredPaths() ?? new List<DiscoveredCapturePath>())
                .Where(r => !string.IsNullOrWhiteSpace(r.Path) && Directory.Exists(r.Path))
                .GroupBy(r => Path.GetFullPath(r.Path).TrimEnd(Path.DirectorySeparatorChar), StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();
            var found = await Task.Run(() =>
            {
                var map = new Dictionary<string, SpotlightMediaItem>(StringComparer.OrdinalIgnoreCase);
                foreach (var root in roots)
                    foreach (var file in Enumerate(root.Path, root.ShallowScan ? 0 : MaxDepth))
                        if (!map.ContainsKey(file) && TryRead(root.Path, file) is { } item) map[file] = item;
                return map;
            }).ConfigureAwait(false);
            lock (_gate)
            {
                _items = found;
                _roots = roots;
            }
            Watch(roots);
            IsReady = true;
        }
        finally { _scanLock.Release(); }
        try { ScanCompleted?.Invoke(this, EventArgs.Empty); } catch { /* page handler */ }
    }

    /// <summary>Newest capture first.</summary>
    public Task<List<SpotlightMediaItem>> GetAllMediaAsync()
    {
        lock (_gate) return Task.FromResult(_items.Values.OrderByDescending(i => i.CaptureDate).ToList());
    }

    /// <summary>One album per game, each newest first, the most recently captured game first.</summary>
    public Task<List<SpotlightAlbum>> GetAlbumsByGameAsync()
    {
        lock (_gate)
        {
            return Task.FromResult(_items.Values
                .GroupBy(i => i.GameName, StringComparer.OrdinalIgnoreCase)
                .Select(g => new SpotlightAlbum { GameName = g.First().GameName, Items = g.OrderByDescending(i => i.CaptureDate).ToList() })
                .OrderByDescending(a => a.LatestCapture)
                .ToList());
        }
    }

    public Task<SpotlightStorageInsight> GetStorageInsightAsync()
    {
        lock (_gate)
        {
            var all = _items.Values;
            return Task.FromResult(new SpotlightStorageInsight
            {
                TotalCaptures = all.Count,
                TotalGames = all.Select(i => i.GameName).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
                TotalSizeBytes = all.Sum(i => i.FileSize),
                ScreenshotCount = all.Count(i => i.MediaType == SpotlightMediaType.Screenshot),
                VideoCount = all.Count(i => i.MediaType == SpotlightMediaType.Video),
            });
        }
    }

    private static IEnumerable<string> Enumerate(string dir, int depth)
    {
        string[] files;
        try { files = Directory.GetFiles(dir); }
        catch { yield break; }
        foreach (var f in files) yield return f;
        if (depth <= 0) yield break;
        string[] subs;
        try { subs = Directory.GetDirectories(dir); }
        catch { yield break; }
        foreach (var s in subs)
            foreach (var f in Enumerate(s, depth - 1))
                yield return f;
    }

    /// <summary>A media file as an item; null for other files and unreadable ones.</summary>
    internal static SpotlightMediaItem? TryRead(string root, string file)
    {
        var ext = Path.GetExtension(file);
        SpotlightMediaType type;
        if (ImageExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase)) type = SpotlightMediaType.Screenshot;
        else if (VideoExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase)) type = SpotlightMediaType.Video;
        else return null;
        try
        {
            var info = new FileInfo(file);
            if (!info.Exists || info.Length == 0) return null;
            return new SpotlightMediaItem
            {
                FilePath = info.FullName,
                GameName = GameNameFor(root, info.FullName),
                MediaType = type,
                CaptureDate = info.CreationTime < info.LastWriteTime ? info.CreationTime : info.LastWriteTime,
                FileSize = info.Length,
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// Capture tools keep a folder per game (NVIDIA\Game\shot.png), so the first folder under the
    /// capture root names the game unless it is a generic one (Screenshots, Captures…); otherwise
    /// the file name's text before its date does ("Game 2024-05-01 20-14-03.png"). "Other" when
    /// neither gives a name.
    /// </summary>
    internal static string GameNameFor(string root, string file)
    {
        try
        {
            var rel = Path.GetRelativePath(root, Path.GetDirectoryName(file) ?? root);
            if (rel != "." && !rel.StartsWith("..", StringComparison.Ordinal))
            {
                foreach (var part in rel.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
                    if (part.Length > 0 && !GenericFolders.Contains(part) && !part.All(char.IsDigit)) return part;
            }
        }
        catch { }
        var m = DatedName.Match(Path.GetFileNameWithoutExtension(file));
        var fromName = m.Success ? m.Groups[1].Value.Trim(' ', '_', '-', '(') : "";
        return fromName.Length > 0 && !fromName.All(char.IsDigit) ? fromName : "Other";
    }

    private void Watch(List<DiscoveredCapturePath> roots)
    {
        lock (_gate)
        {
            foreach (var w in _watchers) w.Dispose();
            _watchers.Clear();
            foreach (var root in roots)
            {
                try
                {
                    var w = new FileSystemWatcher(root.Path) { IncludeSubdirectories = !root.ShallowScan, EnableRaisingEvents = false };
                    w.Created += (_, e) => _ = OnCreatedAsync(root.Path, e.FullPath);
                    w.Deleted += (_, e) => OnDeleted(e.FullPath);
                    w.Renamed += (_, e) => { OnDeleted(e.OldFullPath); _ = OnCreatedAsync(root.Path, e.FullPath); };
                    w.EnableRaisingEvents = true;
                    _watchers.Add(w);
                }
                catch { /* a folder that can't be watched is still rescanned */ }
            }
        }
    }

    private async Task OnCreatedAsync(string root, string path)
    {
        // The capture tool is usually still writing; give it a moment before reading the size.
        await Task.Delay(1500).ConfigureAwait(false);
        if (TryRead(root, path) is not { } item) return;
        lock (_gate)
        {
            if (_items.ContainsKey(item.FilePath)) return;
            _items[item.FilePath] = item;
        }
        try { MediaAdded?.Invoke(this, item); } catch { }
    }

    private void OnDeleted(string path)
    {
        bool removed;
        lock (_gate) removed = _items.Remove(path);
        if (removed)
        {
            try { MediaRemoved?.Invoke(this, path); } catch { }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            foreach (var w in _watchers) w.Dispose();
            _watchers.Clear();
        }
        if (_discovery != null) _discovery.ScanCompleted -= OnDiscoveryScanned;
    }
}
