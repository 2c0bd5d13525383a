using System.IO;
using System.Collections.ObjectModel;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Retro;

namespace EvmeRen.ViewModels.Retro;

/// <summary>
/// The edit-metadata overlay: a working copy of one game's metadata, curation and launch
/// settings. SaveAsync writes the copy back to the game and stores it in the library.
/// </summary>
public class EditMetadataViewModel
{
    private readonly IRomLibraryService _library;
    private readonly RetroPlatformCatalog _catalog;
    private RetroGame? _game;

    public EditMetadataViewModel(IRomLibraryService library, RetroPlatformCatalog catalog)
    {
        _library = library;
        _catalog = catalog;
    }

    public RetroGame? Game => _game;

    public string Title { get; set; } = string.Empty;
    public string? SortTitle { get; set; }
    public string? Developer { get; set; }
    public string? Publisher { get; set; }
    public string? ReleaseDate { get; set; }
    public string? EsrbRating { get; set; }
    public int MaxPlayers { get; set; }
    public string? Version { get; set; }
    public string? Series { get; set; }
    public string? Description { get; set; }
    public int PersonalRating { get; set; }
    public bool IsFavorite { get; set; }
    public bool Completed { get; set; }
    public int CompletionPercent { get; set; }
    public bool Hidden { get; set; }
    public string RomPath { get; set; } = string.Empty;
    public string? EmulatorIdOverride { get; set; }
    public string? CoreOverride { get; set; }
    public string? LaunchArgsOverride { get; set; }
    public string? PreLaunchScript { get; set; }
    public string? PostLaunchScript { get; set; }
    /// <summary>A RegionCode name; "Unknown" when the ROM has no region.</summary>
    public string Region { get; set; } = nameof(RegionCode.Unknown);
    public string SelectedPlatformId { get; set; } = string.Empty;
    public ObservableCollection<string> Genres { get; } = new();
    public ObservableCollection<string> CustomTags { get; } = new();
    public ObservableCollection<AdditionalApp> AdditionalApps { get; } = new();

    public IReadOnlyList<string> RegionOptions { get; } = Enum.GetNames<RegionCode>();
    public IReadOnlyList<RetroPlatform> AllPlatforms => _catalog.Platforms;

    public void LoadGame(RetroGame game)
    {
        _game = game;
        Title = game.Title;
        SortTitle = game.SortTitle;
        Developer = game.Developer;
        Publisher = game.Publisher;
        ReleaseDate = game.ReleaseDate;
        EsrbRating = game.EsrbRating;
        MaxPlayers = game.MaxPlayers;
        Version = game.Version;
        Series = game.Series;
        Description = game.Description;
        PersonalRating = game.PersonalRating;
        IsFavorite = game.IsFavorite;
        Completed = game.Completed;
        CompletionPercent = game.CompletionPercent;
        Hidden = game.Hidden;
        RomPath = game.RomPath;
        EmulatorIdOverride = game.EmulatorIdOverride;
        CoreOverride = game.CoreOverride;
        LaunchArgsOverride = game.LaunchArgsOverride;
        PreLaunchScript = game.PreLaunchScript;
        PostLaunchScript = game.PostLaunchScript;
        Region = game.Region.ToString();
        SelectedPlatformId = game.PlatformId;
        Reset(Genres, game.Genres);
        Reset(CustomTags, game.CustomTags);
        AdditionalApps.Clear();
        foreach (var app in game.AdditionalApps) AdditionalApps.Add(app);
    }

    /// <summary>
    /// Writes the edits to the game and stores it. False (nothing written) without a game or with
    /// an empty title. Blank text fields become null, numbers are clamped to their ranges, and
    /// duplicate genres and tags are dropped.
    /// </summary>
    public async Task<bool> SaveAsync()
    {
        var game = _game;
        if (game == null || string.IsNullOrWhiteSpace(Title)) return false;

        game.Title = Title.Trim();
        game.SortTitle = Blank(SortTitle);
        game.Developer = Blank(Developer);
        game.Publisher = Blank(Publisher);
        game.ReleaseDate = Blank(ReleaseDate);
        game.EsrbRating = Blank(EsrbRating);
        game.MaxPlayers = Math.Max(0, MaxPlayers);
        game.Version = Blank(Version);
        game.Series = Blank(Series);
        game.Description = Blank(Description);
        game.PersonalRating = Math.Clamp(PersonalRating, 0, 5);
        game.IsFavorite = IsFavorite;
        game.Completed = Completed;
        game.CompletionPercent = Math.Clamp(CompletionPercent, 0, 100);
        game.Hidden = Hidden;
        if (!string.IsNullOrWhiteSpace(RomPath) && !string.Equals(RomPath.Trim(), game.RomPath, StringComparison.Ordinal))
        {
            game.RomPath = RomPath.Trim();
            game.RawFileName = Path.GetFileName(game.RomPath);
        }
        game.EmulatorIdOverride = Blank(EmulatorIdOverride);
        game.CoreOverride = Blank(CoreOverride);
        game.LaunchArgsOverride = Blank(LaunchArgsOverride);
        game.PreLaunchScript = Blank(PreLaunchScript);
        game.PostLaunchScript = Blank(PostLaunchScript);
        game.Region = Enum.TryParse<RegionCode>(Region, out var region) ? region : RegionCode.Unknown;
        if (_catalog.GetById(SelectedPlatformId) is { } platform) game.PlatformId = platform.Id;
        game.Genres = Distinct(Genres);
        game.CustomTags = Distinct(CustomTags);
        game.AdditionalApps = AdditionalApps.ToList();

        await _library.AddOrUpdateGameAsync(game);
        return true;
    }

    public void AddAdditionalApp(AdditionalApp app)
    {
        if (app != null) AdditionalApps.Add(app);
    }

    public void RemoveAdditionalApp(AdditionalApp app) => AdditionalApps.Remove(app);

    /// <summary>Lets the user pick the ROM file; true when one was chosen.</summary>
    public bool BrowseRomPath()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = Helpers.Localization.LocalizationManager.Tr("Select ROM File"), CheckFileExists = true };
        if (dialog.ShowDialog() != true) return false;
        RomPath = dialog.FileName;
        return true;
    }

    /// <summary>Lets the user pick the pre- or post-launch script; true when one was chosen.</summary>
    public bool BrowseScript(bool isPreLaunch)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = Helpers.Localization.LocalizationManager.Tr("Select Script"),
            Filter = "Scripts (*.bat;*.cmd;*.ps1;*.exe)|*.bat;*.cmd;*.ps1;*.exe|All files (*.*)|*.*",
            CheckFileExists = true,
        };
        if (dialog.ShowDialog() != true) return false;
        if (isPreLaunch) PreLaunchScript = dialog.FileName;
        else PostLaunchScript = dialog.FileName;
        return true;
    }

    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static List<string> Distinct(IEnumerable<string> values)
        => values.Select(v => v.Trim()).Where(v => v.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    private static void Reset(ObservableCollection<string> target, IEnumerable<string>? source)
    {
        target.Clear();
        foreach (var v in source ?? Enumerable.Empty<string>()) target.Add(v);
    }
}
