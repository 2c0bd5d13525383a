using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Retro;

namespace EvmeRen.ViewModels.Retro;

/// <summary>
/// The Change Emulator dialog: one row per console with the emulator that runs it. Browsing an
/// executable on a row stages a change; SaveAsync turns each change into an emulator entry of the
/// library (see <see cref="BuildForExecutable"/>).
/// </summary>
public class ChangeEmulatorViewModel
{
    private readonly IRomLibraryService _library;
    private readonly RetroPlatformCatalog _catalog;

    public ChangeEmulatorViewModel(IRomLibraryService library, RetroPlatformCatalog catalog, string? focusPlatformId = null)
    {
        _library = library;
        _catalog = catalog;
        // The console the dialog was opened for comes first.
        foreach (var p in catalog.Platforms.Where(p => p.IsEnabled)
                     .OrderBy(p => string.Equals(p.Id, focusPlatformId, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                     .ThenBy(p => p.SortOrder))
        {
            Consoles.Add(new ConsoleEmulatorRowViewModel(p, library.GetEmulatorForPlatform(p.Id)?.Name));
        }
    }

    public ObservableCollection<ConsoleEmulatorRowViewModel> Consoles { get; } = new();

    public async Task SaveAsync()
    {
        foreach (var row in Consoles.Where(r => r.BrowsedExe != null))
        {
            var emulators = _library.Emulators;
            var chosen = BuildForExecutable(row.BrowsedExe!, row.Platform, emulators);
            // Other emulators give the console up, so the chosen one is the one that runs it.
            foreach (var other in emulators.Where(e => e.Id != chosen.Id && e.DefaultCoresByPlatform.Remove(row.Platform.Id)))
                await _library.AddOrUpdateEmulatorAsync(other);
            await _library.AddOrUpdateEmulatorAsync(chosen);
            row.BrowsedExe = null;
        }
    }

    /// <summary>
    /// The emulator entry that runs <paramref name="platform"/> with the chosen executable: the
    /// existing entry for that executable if there is one, else RetroArch (with its folders and
    /// the console's default core), a known standalone emulator's profile, or a plain standalone
    /// entry started with the ROM as its only argument. The console is mapped to the entry.
    /// </summary>
    public static EmulatorConfig BuildForExecutable(string exePath, RetroPlatform platform, IEnumerable<EmulatorConfig> existing)
    {
        var emulator = existing.FirstOrDefault(e => string.Equals(e.ExecutablePath, exePath, StringComparison.OrdinalIgnoreCase));
        var dir = Path.GetDirectoryName(exePath) ?? string.Empty;
        if (emulator == null)
        {
            if (Path.GetFileName(exePath).StartsWith("retroarch", StringComparison.OrdinalIgnoreCase))
            {
                emulator = new EmulatorConfig
                {
                    Name = "RetroArch",
                    Type = EmulatorType.RetroArch,
                    RetroArchCoresDir = Path.Combine(dir, "cores"),
                    RetroArchSystemDir = Path.Combine(dir, "system"),
                    RetroArchSavesDir = Path.Combine(dir, "saves"),
                    RetroArchStatesDir = Path.Combine(dir, "states"),
                    RetroArchAutoconfigDir = Path.Combine(dir, "autoconfig"),
                };
            }
            else
            {
                var standaloneId = StandaloneEmulatorProfiles.DetectStandaloneId(exePath);
                emulator = (standaloneId != null ? StandaloneEmulatorProfiles.GetProfileById(standaloneId) : null)
                    ?? new EmulatorConfig
                    {
                        Name = Path.GetFileNameWithoutExtension(exePath),
                        Type = EmulatorType.Standalone,
                        ArgsTemplate = "\"{rom}\"",
                    };
            }
            emulator.ExecutablePath = exePath;
        }

        emulator.DefaultCoresByPlatform[platform.Id] = emulator.Type == EmulatorType.RetroArch
            ? (string.IsNullOrEmpty(platform.DefaultCore) || platform.DefaultCore == "[STD]" ? string.Empty : platform.DefaultCore)
            : StandaloneEmulatorProfiles.DetectStandaloneId(exePath) ?? Path.GetFileNameWithoutExtension(exePath);
        return emulator;
    }
}

/// <summary>One console row of the Change Emulator dialog.</summary>
public class ConsoleEmulatorRowViewModel : INotifyPropertyChanged
{
    private string? _emulatorName;

    public ConsoleEmulatorRowViewModel(RetroPlatform platform, string? emulatorName)
    {
        Platform = platform;
        _emulatorName = emulatorName;
    }

    public RetroPlatform Platform { get; }
    public string PlatformName => Platform.Name;
    public string? BrowsedExe { get; set; }

    /// <summary>The emulator that runs the console now, or the file just browsed.</summary>
    public string? EmulatorName
    {
        get => _emulatorName;
        private set { _emulatorName = value; OnPropertyChanged(); }
    }

    public void ApplyBrowsedExe(string exePath)
    {
        if (string.IsNullOrWhiteSpace(exePath)) return;
        BrowsedExe = exePath;
        EmulatorName = Path.GetFileName(exePath);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
