using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Input;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.Retro;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Retro;

namespace EvmeRen.ViewModels.Retro;

/// <summary>
/// The game details overlay: display text and art of one game, and its actions — play, play with
/// another emulator, rate, favorite, tags and notes (saved after a pause), rescrape, locate a
/// missing ROM, remove from the library and share.
/// </summary>
public class RetroGameDetailsViewModel
{
    private readonly IRomLibraryService _library;
    private readonly IConsoleArtResolver _artResolver;
    private readonly IRetroLaunchService _launchService;
    private readonly RetroPlatformCatalog _catalog;
    private CancellationTokenSource? _notesSave;
    private string? _pendingNotes;

    public RetroGameDetailsViewModel(IRomLibraryService library, IConsoleArtResolver artResolver,
        IRetroLaunchService launchService, RetroPlatformCatalog catalog)
    {
        _library = library;
        _artResolver = artResolver;
        _launchService = launchService;
        _catalog = catalog;
        ShareCommand = new Commands.RelayCommand(_ => Share(), _ => Game != null);
    }

    public RetroGame? Game { get; private set; }
    public ObservableCollection<string> Tags { get; } = new();
    public ICommand ShareCommand { get; }

    public void LoadGame(RetroGame game)
    {
        Game = game;
        Tags.Clear();
        foreach (var t in game.CustomTags) Tags.Add(t);
    }

    private RetroMediaSet Media => Game?.Media ?? new RetroMediaSet();
    private RetroPlatform? Platform => Game == null ? null : _catalog.GetById(Game.PlatformId);

    public string Title => Game?.Title ?? string.Empty;
    public string? ClearLogoPath => Media.ClearLogo;
    public bool HasClearLogo => !string.IsNullOrEmpty(Media.ClearLogo) && File.Exists(Media.ClearLogo);
    public string? BoxArtPath => Game == null ? null : Media.BoxFront ?? _artResolver.ResolveBox(Game);
    public string? FanartPath => Media.Fanart ?? Media.GameplaySnap ?? Media.Screenshots.FirstOrDefault();
    public string? VideoSnapPath => Media.VideoSnapPath;
    public string? FallbackSnapPath => Media.GameplaySnap ?? Media.TitleSnap ?? Media.Screenshots.FirstOrDefault();
    public RetroMediaSet MediaSet => Media;

    public string ConsoleBadge => Platform?.ShortCode ?? Game?.PlatformId ?? string.Empty;
    public string Region => Game == null || Game.Region == RegionCode.Unknown ? "—" : RegionFlags.GetShortName(Game.Region);
    public string Developer => Dash(Game?.Developer);
    public string Publisher => Dash(Game?.Publisher);
    public string ReleaseDate => Dash(ReleaseDateHelper.Display(Game?.ReleaseDate));
    public string EsrbRating => Dash(Game?.EsrbRating);
    public string Genres => Game == null || Game.Genres.Count == 0 ? "—" : string.Join(", ", Game.Genres);
    public string MaxPlayers => Game == null || Game.MaxPlayers <= 0 ? "—" : Game.MaxPlayers.ToString();
    public string FileFormat => Game == null ? "—" : Dash(Path.GetExtension(Game.RomPath).TrimStart('.').ToUpperInvariant());
    public string FileSize => Game == null || Game.FileSizeBytes <= 0 ? "—" : FormatSize(Game.FileSizeBytes);
    public string CommunityRating => Game?.CommunityRating is double r && r > 0 ? (r <= 1 ? $"{r * 100:0}%" : $"{r:0.#}") : "—";
    public int PlayCount => Game?.PlayCount ?? 0;
    public string TotalPlaytime
    {
        get
        {
            var minutes = Game?.TotalPlaytimeMinutes ?? 0;
            if (minutes < 1) return "—";
            var t = TimeSpan.FromMinutes(minutes);
            return t.TotalHours >= 1 ? $"{(int)t.TotalHours}h {t.Minutes:D2}m" : $"{t.Minutes}m";
        }
    }
    public string LastPlayed => Game?.LastPlayed is DateTime d ? DateDisplayHelper.Date(d.ToLocalTime()) : LocalizationManager.Tr("Never");
    public bool HasDescription => !string.IsNullOrWhiteSpace(Game?.Description);
    public string Description => Game?.Description ?? string.Empty;
    public bool IsFavorite => Game?.IsFavorite ?? false;
    /// <summary>The ROM file is gone from disk (or was marked missing by a scan).</summary>
    public bool IsBroken => Game != null && (Game.IsMissing || string.IsNullOrEmpty(Game.RomPath) || !File.Exists(Game.RomPath));

    public int PersonalRating
    {
        get => Game?.PersonalRating ?? 0;
        set { if (Game != null) _ = _library.SetRatingAsync(Game.Id, value); }
    }

    /// <summary>Set on every keystroke; stored 800 ms after the last one (or by FlushPendingNotesAsync).</summary>
    public string? Notes
    {
        get => _pendingNotes ?? Game?.Notes;
        set
        {
            if (Game == null) return;
            _pendingNotes = value;
            _notesSave?.Cancel();
            var cts = _notesSave = new CancellationTokenSource();
            _ = Task.Delay(800, cts.Token).ContinueWith(_ => FlushPendingNotesAsync(), cts.Token, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
        }
    }

    public async Task FlushPendingNotesAsync()
    {
        var game = Game;
        var notes = Interlocked.Exchange(ref _pendingNotes, null);
        _notesSave?.Cancel();
        if (game == null || notes == null) return;
        game.Notes = notes;
        await _library.SetNotesAsync(game.Id, notes);
    }

    public async Task ToggleFavoriteAsync()
    {
        if (Game != null) await _library.SetFavoriteAsync(Game.Id, !Game.IsFavorite);
    }

    public async Task UpdateTagsAsync()
    {
        if (Game != null)
            await _library.SetTagsAsync(Game.Id, Tags.Select(t => t.Trim()).Where(t => t.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList());
    }

    public async Task SetCompletionAsync(bool completed, int percent)
    {
        if (Game != null) await _library.SetCompletionAsync(Game.Id, completed, percent);
    }

    /// <summary>Launches with the game's emulator (its override, else its console's); throws when none can run it.</summary>
    public async Task PlayAsync()
    {
        var game = Game ?? throw new InvalidOperationException("No game loaded");
        var emulator = ResolveEmulator(game);
        if (emulator == null && App.Services.GetService<RetroArchAutoSetupService>() is { } autoSetup && await autoSetup.EnsureConfiguredAsync())
            emulator = ResolveEmulator(game);
        if (emulator == null || !await _launchService.LaunchAsync(game, emulator, game.CoreOverride, game.LaunchArgsOverride))
            throw new InvalidOperationException(_launchService.LastLaunchError ?? "No emulator is set for this console.");
    }

    /// <summary>Lets the user pick another emulator for this game, keeps it as the game's override and launches.</summary>
    public async Task PlayWithAsync()
    {
        var game = Game ?? throw new InvalidOperationException("No game loaded");
        var dialog = new Views.Dialogs.EmulatorBrowseDialog(game, Platform);
        dialog.ShowDialog();
        if (dialog.ResultEmulator == null) return;
        await _library.AddOrUpdateEmulatorAsync(dialog.ResultEmulator);
        game.EmulatorIdOverride = dialog.ResultEmulator.Id;
        await _library.AddOrUpdateGameAsync(game);
        await PlayAsync();
    }

    private EmulatorConfig? ResolveEmulator(RetroGame game)
    {
        if (!string.IsNullOrEmpty(game.EmulatorIdOverride) && _library.Emulators.FirstOrDefault(e => e.Id == game.EmulatorIdOverride) is { } chosen)
            return chosen;
        return _library.GetEmulatorForPlatform(game.PlatformId);
    }

    /// <summary>Queues a full media and metadata rescrape of the game.</summary>
    public Task RescrapeMediaAsync()
    {
        var game = Game;
        if (game != null)
            App.Services.GetService<IMediaScrapeQueue>()?.Enqueue(new ScrapeJob
            {
                GameId = game.Id, GameTitle = game.Title, PlatformId = game.PlatformId,
                ScrapeMedia = true, ScrapeMetadata = true, ForceRescrape = true,
            });
        return Task.CompletedTask;
    }

    public void OpenRomFolder()
    {
        var path = Game?.RomPath;
        if (string.IsNullOrEmpty(path)) return;
        try
        {
            var args = File.Exists(path) ? $"/select,\"{path}\"" : $"\"{Path.GetDirectoryName(path)}\"";
            Process.Start(new ProcessStartInfo("explorer.exe", args) { UseShellExecute = true });
        }
        catch (Exception ex) { CrashLogger.Breadcrumb("RetroDetails.OpenRomFolder (suppressed): " + ex.Message); }
    }

    /// <summary>Lets the user point a missing game at its ROM file; true when one was chosen.</summary>
    public async Task<bool> LocateRomAsync()
    {
        var game = Game;
        if (game == null) return false;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = string.Format(LocalizationManager.Tr("Locate {0}"), game.Title),
            CheckFileExists = true,
            FileName = game.RawFileName ?? Path.GetFileName(game.RomPath),
        };
        if (dialog.ShowDialog() != true) return false;
        await _library.UpdateRomPathAsync(game.Id, dialog.FileName);
        return true;
    }

    /// <summary>
    /// Removes the game from the library after the user confirms and the removal fee is paid: it
    /// is hidden and its ROM blocklisted so imports do not bring it back. The file stays on disk.
    /// </summary>
    public async Task<bool> RemoveGameAsync()
    {
        var game = Game;
        if (game == null) return false;
        long fee = Services.Economy.ActionFeeService.DeleteGame;
        var confirm = Views.Dialogs.DarkMessageBox.Show(
            string.Format(LocalizationManager.Tr("Remove '{0}' from your library? The ROM file stays on disk. ({1} CR)"), game.Title, fee),
            LocalizationManager.Tr("Remove from Library"),
            System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);
        if (confirm != System.Windows.MessageBoxResult.Yes) return false;
        if (!await Services.Economy.ActionFeeService.TryChargeAsync(fee, "delete_game", $"Removed '{game.Title}' from library"))
            return false;
        game.Hidden = true;
        await _library.AddOrUpdateGameAsync(game);
        await RemovedRomBlocklist.BlockAsync(App.Services.GetService<IRemovedRomService>(), game);
        return true;
    }

    private void Share()
    {
        var game = Game;
        if (game == null) return;
        var card = new Models.Social.ShareContent
        {
            Kind = Models.Social.ShareCardKind.Session,
            Title = game.Title,
            Subtitle = Platform?.Name ?? game.PlatformId,
            ImagePath = BoxArtPath,
        };
        card.Stats.Add(new Models.Social.ShareStatLine { Label = LocalizationManager.Tr("Playtime"), Value = TotalPlaytime });
        card.Stats.Add(new Models.Social.ShareStatLine { Label = LocalizationManager.Tr("Plays"), Value = PlayCount.ToString() });
        App.Services.GetService<Services.Social.ShareService>()?.RequestShare(card);
    }

    private static string Dash(string? value) => string.IsNullOrWhiteSpace(value) ? "—" : value;

    private static string FormatSize(long bytes) => bytes switch
    {
        < 1024 * 1024 => $"{bytes / 1024.0:0.#} KB",
        < 1024L * 1024 * 1024 => $"{bytes / (1024.0 * 1024):0.#} MB",
        _ => $"{bytes / (1024.0 * 1024 * 1024):0.##} GB",
    };
}
