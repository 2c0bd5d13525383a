using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.Retro;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Retro;

namespace EvmeRen.ViewModels.Retro;

/// <summary>
/// The retro settings overlay: the library's preferences (each change is stored at once) and its
/// maintenance actions — backup and restore, imports from RetroArch playlists and EmulationStation
/// gamelists, a ROM health check, refetching missing art and re-verifying covers by hash.
/// </summary>
public class RetroSettingsViewModel : INotifyPropertyChanged
{
    private readonly IRomLibraryService _library;
    private readonly IRetroBackupService? _backup;
    private readonly RetroPlatformCatalog _catalog;
    private string _statusText = string.Empty;

    public RetroSettingsViewModel(IRomLibraryService library, IRetroBackupService? backup, RetroPlatformCatalog catalog)
    {
        _library = library;
        _backup = backup;
        _catalog = catalog;
    }

    public RetroSettings Settings { get; private set; } = new();
    public string RetroBasePath { get; private set; } = string.Empty;

    /// <summary>Option lists in enum order; the view casts combo indexes to the enums.</summary>
    public IReadOnlyList<string> ViewModeOptions { get; } = new[] { "List", "Grid", "3D Boxes", "Banners", "Coverflow", "Coverflow 2D" }.Select(LocalizationManager.Tr).ToList();
    public IReadOnlyList<string> SortFieldOptions { get; } = new[] { "Title", "Last Played", "Most Played", "Rating", "Date Added", "Release Year", "Console" }.Select(LocalizationManager.Tr).ToList();
    public IReadOnlyList<string> FileHandlingOptions { get; } = new[] { "Copy", "Move", "Leave in place" }.Select(LocalizationManager.Tr).ToList();

    public string StatusText
    {
        get => _statusText;
        private set { _statusText = value; OnPropertyChanged(); }
    }

    public void Load()
    {
        Settings = _library.Settings;
        RetroBasePath = RetroPaths.GetBasePath();
    }

    public RetroViewMode ViewMode { get => Settings.ViewMode; set { Settings.ViewMode = value; Persist(); } }
    public SortField DefaultSortField { get => Settings.SortField; set { Settings.SortField = value; Persist(); } }
    public FileHandling DefaultFileHandling { get => Settings.DefaultFileHandling; set { Settings.DefaultFileHandling = value; Persist(); } }
    public bool FanartBackgroundEnabled { get => Settings.FanartBackgroundEnabled; set { Settings.FanartBackgroundEnabled = value; Persist(); } }
    public double FanartOpacity { get => Settings.FanartOpacity; set { Settings.FanartOpacity = Math.Clamp(value, 0, 1); Persist(); } }
    public bool AutoplayVideoOnHover { get => Settings.AutoplayVideoOnHover; set { Settings.AutoplayVideoOnHover = value; Persist(); } }
    public int ThumbnailQuality { get => Settings.ThumbnailQuality; set { Settings.ThumbnailQuality = Math.Clamp(value, 1, 100); Persist(); } }
    public bool ScrapeOnImport { get => Settings.ScrapeOnImport; set { Settings.ScrapeOnImport = value; Persist(); } }
    public bool CombineMultiDisc { get => Settings.CombineMultiDisc; set { Settings.CombineMultiDisc = value; Persist(); } }

    /// <summary>"xinput", "sdl2" or "dinput"; also written to the configured RetroArch.</summary>
    public string JoypadDriver
    {
        get => Settings.JoypadDriver;
        set
        {
            Settings.JoypadDriver = value;
            Persist();
            if (App.Services.GetService<IRetroArchConfigService>() is RetroArchConfigService config)
                foreach (var emulator in _library.Emulators.Where(e => e.Type == EmulatorType.RetroArch))
                    try { config.SetJoypadDriver(emulator, value); } catch { /* best-effort */ }
        }
    }

    private void Persist() => _ = _library.UpdateSettingsAsync(Settings);

    public void OpenRetroFolder() => OpenFolder(RetroPaths.GetBasePath());

    public void OpenLogFolder() => OpenFolder(Services.Core.SettingsService.GetDataFolderPath());

    private static void OpenFolder(string path)
    {
        try
        {
            Directory.CreateDirectory(path);
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true });
        }
        catch (Exception ex) { Helpers.CrashLogger.Breadcrumb("RetroSettings.OpenFolder (suppressed): " + ex.Message); }
    }

    public async Task BackupLibraryAsync()
    {
        if (_backup == null) return;
        var path = await _backup.BackupAsync();
        StatusText = string.Format(LocalizationManager.Tr("Library backed up to {0}"), path);
    }

    public async Task RestoreLibraryAsync(string path)
    {
        if (_backup == null) return;
        try
        {
            await _backup.RestoreAsync(path);
            StatusText = LocalizationManager.Tr("Library restored");
        }
        catch (Exception ex)
        {
            StatusText = string.Format(LocalizationManager.Tr("Restore failed: {0}"), ex.Message);
        }
    }

    /// <summary>
    /// Adds the entries of a RetroArch playlist (.lpl) whose ROM exists and is not in the library
    /// yet; the console comes from the playlist's database name, else from the ROM's extension.
    /// </summary>
    public async Task ImportRetroArchPlaylistAsync(string lplPath)
    {
        int added = 0;
        using (var doc = JsonDocument.Parse(await File.ReadAllTextAsync(lplPath)))
        {
            if (!doc.RootElement.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array) { StatusText = LocalizationManager.Tr("Not a RetroArch playlist"); return; }
            var known = new HashSet<string>(_library.Games.Select(g => g.RomPath), StringComparer.OrdinalIgnoreCase);
            var removed = App.Services.GetService<IRemovedRomService>();
            foreach (var item in items.EnumerateArray())
            {
                var path = item.TryGetProperty("path", out var p) ? p.GetString() : null;
                // RetroArch writes "file.zip#inner.rom" for archives; the archive is the ROM file.
                if (path != null && path.Contains('#')) path = path[..path.IndexOf('#')];
                if (string.IsNullOrEmpty(path) || !File.Exists(path) || !known.Add(path)) continue;
                if (removed != null && removed.Contains(path)) continue;
                var dbName = item.TryGetProperty("db_name", out var db) ? Path.GetFileNameWithoutExtension(db.GetString()) : null;
                var platform = _catalog.Platforms.FirstOrDefault(pl => LibretroSystemNames.TryGet(pl.Id, out var n) && string.Equals(n, dbName, StringComparison.OrdinalIgnoreCase))
                               ?? _catalog.GetByExtension(Path.GetExtension(path)).FirstOrDefault();
                var parsed = Helpers.RomNameParser.Parse(Path.GetFileName(path));
                var label = item.TryGetProperty("label", out var l) ? l.GetString() : null;
                await _library.AddOrUpdateGameAsync(new RetroGame
                {
                    Title = string.IsNullOrWhiteSpace(label) ? parsed.CleanTitle : label!,
                    SortTitle = parsed.SortTitle,
                    RomPath = path,
                    RawFileName = Path.GetFileName(path),
                    PlatformId = platform?.Id ?? "unknown",
                    Region = parsed.Region,
                    FileSizeBytes = new FileInfo(path).Length,
                    ScrapeStatus = ScrapeStatus.None,
                });
                added++;
            }
        }
        await _library.SaveAsync();
        StatusText = string.Format(LocalizationManager.Tr("Imported {0} games from the playlist"), added);
    }

    public async Task ImportEmulationStationGamelistAsync(string gamelistPath)
    {
        var importer = new EmulationStationGamelistImporter(_library, _catalog);
        var added = await importer.ImportAsync(gamelistPath);
        StatusText = string.Format(LocalizationManager.Tr("Imported {0} games from the gamelist"), added);
    }

    /// <summary>Marks every game whose ROM file is gone as missing, and found ones back.</summary>
    public async Task VerifyRomHealthAsync()
    {
        int missing = 0;
        foreach (var game in _library.Games)
        {
            bool exists = !string.IsNullOrEmpty(game.RomPath) && (File.Exists(game.RomPath) || game.AdditionalRomPaths.Any(File.Exists));
            if (exists) { if (game.IsMissing) await _library.MarkFoundAsync(game.Id); }
            else { missing++; await _library.MarkMissingAsync(game.Id); }
        }
        StatusText = missing == 0
            ? LocalizationManager.Tr("All ROM files are present")
            : string.Format(LocalizationManager.Tr("{0} ROM file(s) are missing"), missing);
    }

    /// <summary>Queues a media scrape for every game that has no box art.</summary>
    public Task RebuildThumbnailsAsync()
    {
        var queue = App.Services.GetService<IMediaScrapeQueue>();
        if (queue == null) return Task.CompletedTask;
        int queued = 0;
        foreach (var game in _library.Games.Where(g => !g.Hidden && !g.HasBox))
        {
            queue.Enqueue(new ScrapeJob { GameId = game.Id, GameTitle = game.Title, PlatformId = game.PlatformId, ScrapeMedia = true, ScrapeMetadata = false });
            queued++;
        }
        StatusText = string.Format(LocalizationManager.Tr("Fetching art for {0} games"), queued);
        return Task.CompletedTask;
    }

    public async Task ReverifyCoversByHashAsync()
    {
        var import = App.Services.GetService<IRomImportService>();
        if (import == null) return;
        var progress = new Progress<(int done, int total, string current)>(p =>
            StatusText = string.Format(LocalizationManager.Tr("Verifying {0}/{1}: {2}"), p.done, p.total, p.current));
        var changed = await import.ReverifyAllByHashAsync(progress, CancellationToken.None);
        StatusText = string.Format(LocalizationManager.Tr("{0} games re-identified by hash"), changed);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
