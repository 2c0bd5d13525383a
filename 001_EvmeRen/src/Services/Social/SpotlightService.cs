using System.IO;
using System.Text.RegularExpressions;
using EvmeRen.Services.Platform;

namespace EvmeRen.Services.Social;

/// <summary>
/// The Spotlight page's media library: every screenshot and clip in the capture folders that
/// <see cref="CaptureDiscoveryService"/> found, grouped into one album per game.
///
/// <para>A capture's game is the first folder between the capture root and the file (capture
/// tools file clips as <c>&lt;root&gt;\&lt;Game&gt;\clip.mp4</c>), skipping generic folder
/// names such as "Screenshots". A file directly in the root belongs to the tool's own album,
/// except for the Windows Game Bar, which names files "&lt;Game&gt; &lt;date&gt; &lt;time&gt;".</para>
///
/// <para>Lists come back newest first; albums are ordered by their newest capture.</para>
/// </summary>
public class SpotlightService
{
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".png", ".jpg", ".jpeg", ".bmp", ".tiff", ".tga", ".gif", ".webp" };
    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".mp4", ".avi", ".mkv", ".wmv", ".mov", ".webm", ".flv", ".m4v" };

    /// <summary>Folder names that say what a folder holds rather than which game.</summary>
    private static readonly HashSet<string> GenericFolders = new(StringComparer.OrdinalIgnoreCase)
        { "screenshots", "screenshot", "recordings", "clips", "captures", "videos", "replays", "highlights", "snaps" };

    /// <summary>The date and time a Game Bar capture's file name ends with.</summary>
    private static readonly Regex DatedSuffix = new(@"\s+\d{1,4}[-_.]\d{1,2}[-_.]\d{1,4}(\s.*)?$", RegexOptions.Compiled);

    private readonly object _lock = new();
    private Dictionary<string, SpotlightMediaItem> _media = new(StringComparer.OrdinalIgnoreCase);
    private CaptureDiscoveryService? _discovery;
    private Task? _scanTask;

    /// <summary>True once the first scan has finished.</summary>
    public bool IsReady { get; private set; }

    /// <summary>A capture that appeared since the previous scan (not raised by the first scan).</summary>
    public event EventHandler<SpotlightMediaItem>? MediaAdded;
    /// <summary>The path of a capture that is gone since the previous scan.</summary>
    public event EventHandler<string>? MediaRemoved;
    public event EventHandler? ScanCompleted;

    public void SetDiscoveryService(CaptureDiscoveryService discovery) => _discovery = discovery;

    /// <summary>
    /// Fire-and-forget start-up pass: refresh the discovered folders, then scan them.
    /// </summary>
    public void StartBackgroundScan()
    {
        _ = Task.Run(async () =>
        {
            try
            {
                if (_discovery != null) await _discovery.InitializeAsync().ConfigureAwait(false);
                await ScanAllCaptureDirectoriesAsync().ConfigureAwait(false);
            }
            catch (Exception ex) { Helpers.CrashLogger.Breadcrumb($"SpotlightService background scan: {ex.Message}"); }
        });
    }

    /// <summary>Scan every folder the discovery service knows.</summary>
    public Task ScanAllCaptureDirectoriesAsync()
    {
        IEnumerable<DiscoveredCapturePath> roots;
        try { roots = _discovery?.GetDiscoveredPaths() ?? new List<DiscoveredCapturePath>(); }
        catch { roots = new List<DiscoveredCapturePath>(); }
        return ScanAsync(roots);
    }

    /// <summary>
    /// Scan the given capture folders and replace the library with what they hold. A scan that
    /// is still running is returned instead of starting a second one.
    /// </summary>
    public Task ScanAsync(IEnumerable<DiscoveredCapturePath> roots)
    {
        var list = roots?.Where(r => r != null && !string.IsNullOrWhiteSpace(r.Path)).ToList() ?? new();
        lock (_lock)
        {
            if (_scanTask != null && !_scanTask.IsCompleted) return _scanTask;
            _scanTask = RunScanAsync(list);
            return _scanTask;
        }
    }

    private async Task RunScanAsync(List<DiscoveredCapturePath> roots)
    {
        var found = await Task.Run(() => Collect(roots)).ConfigureAwait(false);

        List<SpotlightMediaItem> added;
        List<string> removed;
        bool wasReady;
        lock (_lock)
        {
            wasReady = IsReady;
            added = found.Values.Where(i => !_media.ContainsKey(i.FilePath)).ToList();
            removed = _media.Keys.Where(k => !found.ContainsKey(k)).ToList();
            // Dimensions already learnt from the preview are kept for files still there.
            foreach (var item in found.Values)
                if (_media.TryGetValue(item.FilePath, out var old) && old.FileSize == item.FileSize)
                { item.Width = old.Width; item.Height = old.Height; }
            _media = found;
            IsReady = true;
        }

        if (wasReady)
        {
            foreach (var item in added) { try { MediaAdded?.Invoke(this, item); } catch { } }
            foreach (var path in removed) { try { MediaRemoved?.Invoke(this, path); } catch { } }
        }
        try { ScanCompleted?.Invoke(this, EventArgs.Empty); } catch { }
    }

    private static Dictionary<string, SpotlightMediaItem> Collect(List<DiscoveredCapturePath> roots)
    {
        var found = new Dictionary<string, SpotlightMediaItem>(StringComparer.OrdinalIgnoreCase);
        // Specific tool folders first, so a file also reached through a shallow Videos/Pictures
        // root keeps the tool's game and source.
        foreach (var root in roots.OrderBy(r => r.ShallowScan))
        {
            if (!Directory.Exists(root.Path)) continue;
            foreach (var file in EnumerateCaptureFiles(root))
            {
                if (found.ContainsKey(file)) continue;
                var item = TryMakeItem(root, file);
                if (item != null) found[file] = item;
            }
        }
        return found;
    }

    /// <summary>
    /// A shallow root (the whole Videos or Pictures folder) gives only the files one folder down,
    /// in the folders users make per game; any other root is searched to the bottom.
    /// </summary>
    private static IEnumerable<string> EnumerateCaptureFiles(DiscoveredCapturePath root)
    {
        var opts = new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = !root.ShallowScan };
        IEnumerable<string> folders = root.ShallowScan
            ? SafeDirectories(root.Path)
            : new[] { root.Path };
        foreach (var folder in folders)
        {
            IEnumerable<string> files;
            try { files = Directory.EnumerateFiles(folder, "*", opts).ToList(); }
            catch { continue; }
            foreach (var f in files)
            {
                var ext = Path.GetExtension(f);
                if (ImageExtensions.Contains(ext) || VideoExtensions.Contains(ext)) yield return f;
            }
        }
    }

    private static IEnumerable<string> SafeDirectories(string path)
    {
        try { return Directory.GetDirectories(path); }
        catch { return Array.Empty<string>(); }
    }

    private static SpotlightMediaItem? TryMakeItem(DiscoveredCapturePath root, string file)
    {
        try
        {
            var info = new FileInfo(file);
            return new SpotlightMediaItem
            {
                FilePath = info.FullName,
                GameName = ResolveGameName(root, info.FullName),
                MediaType = VideoExtensions.Contains(info.Extension) ? SpotlightMediaType.Video : SpotlightMediaType.Screenshot,
                CaptureDate = info.LastWriteTime,
                FileSize = info.Length,
                Source = root.Source ?? string.Empty,
            };
        }
        catch { return null; }
    }

    /// <summary>The game a capture belongs to, from where it sits under its root.</summary>
    public static string ResolveGameName(DiscoveredCapturePath root, string filePath)
    {
        var rel = Path.GetRelativePath(root.Path, filePath);
        var parts = rel.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < parts.Length - 1; i++)
            if (!GenericFolders.Contains(parts[i])) return parts[i];

        if (root.Source is "Windows Game Bar" or "Windows Game DVR")
        {
            var stem = DatedSuffix.Replace(Path.GetFileNameWithoutExtension(filePath), string.Empty).Trim();
            if (stem.Length > 0) return stem;
        }
        return string.IsNullOrWhiteSpace(root.Source) ? Helpers.Localization.LocalizationManager.Tr("Unknown") : root.Source;
    }

    private List<SpotlightMediaItem> Snapshot()
    {
        lock (_lock) return _media.Values.ToList();
    }

    /// <summary>Every capture, newest first.</summary>
    public Task<List<SpotlightMediaItem>> GetAllMediaAsync()
        => Task.FromResult(Snapshot().OrderByDescending(i => i.CaptureDate).ThenBy(i => i.FilePath, StringComparer.OrdinalIgnoreCase).ToList());

    /// <summary>
    /// One album per game (names compared ignoring case), captures newest first; the album with
    /// the newest capture comes first, ties by name.
    /// </summary>
    public Task<List<SpotlightAlbum>> GetAlbumsByGameAsync()
    {
        var albums = Snapshot()
            .GroupBy(i => i.GameName, StringComparer.OrdinalIgnoreCase)
            .Select(g => new SpotlightAlbum
            {
                GameName = g.First().GameName,
                Items = g.OrderByDescending(i => i.CaptureDate).ThenBy(i => i.FilePath, StringComparer.OrdinalIgnoreCase).ToList(),
            })
            .OrderByDescending(a => a.LatestCapture)
            .ThenBy(a => a.GameName, StringComparer.OrdinalIgnoreCase)
            .ToList();
        return Task.FromResult(albums);
    }

    public Task<SpotlightStorageInsight> GetStorageInsightAsync()
    {
        var all = Snapshot();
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
