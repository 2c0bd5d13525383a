using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.Retro;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Retro;

namespace EvmeRen.ViewModels.Retro;

/// <summary>One media type of a game in the media manager, with the file it has now.</summary>
public class MediaSlot : INotifyPropertyChanged
{
    private string? _filePath;

    public MediaSlot(MediaType type, string label, string? filePath)
    {
        Type = type;
        Label = label;
        _filePath = filePath;
    }

    public MediaType Type { get; }
    public string Label { get; }

    public string? FilePath
    {
        get => _filePath;
        set { _filePath = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FilePath))); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>
/// The media manager overlay: the art of one game by type, each of which can be fetched again
/// from the media sources, replaced by a file of the user's, or cleared.
/// </summary>
public class MediaManagerViewModel : INotifyPropertyChanged
{
    private static readonly (MediaType Type, string Label)[] SlotTypes =
    {
        (MediaType.BoxFront, "Box Front"), (MediaType.BoxBack, "Box Back"), (MediaType.BoxSpine, "Box Spine"),
        (MediaType.Box3DRender, "3D Box"), (MediaType.ClearLogo, "Clear Logo"), (MediaType.TitleSnap, "Title Screen"),
        (MediaType.GameplaySnap, "Gameplay"), (MediaType.Fanart, "Fanart"), (MediaType.Marquee, "Marquee"),
        (MediaType.BannerWide, "Banner"), (MediaType.Cartridge, "Cartridge"), (MediaType.Disc, "Disc"),
    };

    private readonly IRomLibraryService _library;
    private readonly IConsoleArtResolver _artResolver;
    private readonly RetroPlatformCatalog _catalog;
    private RetroGame? _game;
    private string _statusText = string.Empty;

    public MediaManagerViewModel(IRomLibraryService library, IConsoleArtResolver artResolver, RetroPlatformCatalog catalog)
    {
        _library = library;
        _artResolver = artResolver;
        _catalog = catalog;
    }

    public ObservableCollection<MediaSlot> MediaSlots { get; } = new();

    public string StatusText
    {
        get => _statusText;
        private set { _statusText = value; OnPropertyChanged(); }
    }

    public void LoadGame(RetroGame game)
    {
        _game = game;
        MediaSlots.Clear();
        foreach (var (type, label) in SlotTypes)
            MediaSlots.Add(new MediaSlot(type, LocalizationManager.Tr(label), game.Media?.GetPath(type)));
    }

    /// <summary>Fetches this type again from the first media source that offers it.</summary>
    public async Task RescrapeTypeAsync(MediaSlot slot)
    {
        var game = _game;
        if (game == null || slot == null) return;
        StatusText = string.Format(LocalizationManager.Tr("Searching {0}…"), slot.Label);
        foreach (var source in Sources())
        {
            IReadOnlyList<MediaCandidate> candidates;
            try { candidates = await source.SearchAsync(game, CancellationToken.None); }
            catch { continue; }
            var candidate = candidates.Where(c => c.MediaType == slot.Type).OrderBy(c => c.Priority).FirstOrDefault();
            if (candidate == null) continue;
            var saved = await source.DownloadAsync(candidate, slot.Type, MediaDir(game), CancellationToken.None);
            if (string.IsNullOrEmpty(saved)) continue;
            game.Media.SetPath(slot.Type, saved);
            game.Media.SourceByType[slot.Type] = source.Id;
            await SaveAsync(game, slot, saved);
            StatusText = string.Format(LocalizationManager.Tr("{0} updated from {1}"), slot.Label, source.Id);
            return;
        }
        StatusText = string.Format(LocalizationManager.Tr("No {0} found"), slot.Label);
    }

    /// <summary>Copies an image the user picks into the game's media folder and uses it for this type.</summary>
    public async Task SetCustomArtAsync(MediaSlot slot)
    {
        var game = _game;
        if (game == null || slot == null) return;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = string.Format(LocalizationManager.Tr("Choose {0}"), slot.Label),
            Filter = "Images (*.png;*.jpg;*.jpeg;*.webp;*.bmp)|*.png;*.jpg;*.jpeg;*.webp;*.bmp|All files (*.*)|*.*",
            CheckFileExists = true,
        };
        if (dialog.ShowDialog() != true) return;
        var dir = MediaDir(game);
        Directory.CreateDirectory(dir);
        var dest = Path.Combine(dir, "custom_" + slot.Type.ToString().ToLowerInvariant() + Path.GetExtension(dialog.FileName));
        File.Copy(dialog.FileName, dest, overwrite: true);
        game.Media.SetPath(slot.Type, dest);
        game.Media.SourceByType[slot.Type] = "custom";
        await SaveAsync(game, slot, dest);
        StatusText = string.Format(LocalizationManager.Tr("{0} set"), slot.Label);
    }

    /// <summary>Forgets this type's file; the file itself stays on disk.</summary>
    public async Task ClearTypeAsync(MediaSlot slot)
    {
        var game = _game;
        if (game == null || slot == null) return;
        game.Media.SetPath(slot.Type, null);
        await SaveAsync(game, slot, null);
        StatusText = string.Format(LocalizationManager.Tr("{0} cleared"), slot.Label);
    }

    /// <summary>Queues the game for a full media scrape that replaces what it has.</summary>
    public Task RescrapeAllAsync()
    {
        var game = _game;
        if (game == null) return Task.CompletedTask;
        var queue = App.Services.GetService<IMediaScrapeQueue>();
        if (queue == null)
        {
            StatusText = LocalizationManager.Tr("Media scraping is not available");
            return Task.CompletedTask;
        }
        queue.Enqueue(new ScrapeJob
        {
            GameId = game.Id, GameTitle = game.Title, PlatformId = game.PlatformId,
            ScrapeMedia = true, ScrapeMetadata = false, ForceRescrape = true,
        });
        StatusText = LocalizationManager.Tr("Rescrape queued");
        return Task.CompletedTask;
    }

    private IEnumerable<IRetroMediaSource> Sources()
    {
        var sources = new IRetroMediaSource?[]
        {
            App.Services.GetService<ScreenScraperSource>(),
            App.Services.GetService<TheGamesDbSource>(),
            App.Services.GetService<IRetroMediaSource>(),
        };
        return sources.OfType<IRetroMediaSource>().Where(s => s.IsAvailable);
    }

    private string MediaDir(RetroGame game)
    {
        var folder = _catalog.GetById(game.PlatformId)?.ShortCode ?? game.PlatformId;
        return Path.Combine(RetroPaths.GetBasePath(), "Images", folder, game.Id);
    }

    private async Task SaveAsync(RetroGame game, MediaSlot slot, string? path)
    {
        slot.FilePath = path;
        if (game.ScrapeStatus == ScrapeStatus.None && path != null) game.ScrapeStatus = ScrapeStatus.Partial;
        await _library.AddOrUpdateGameAsync(game);
        game.NotifyMediaDependentProperties();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
