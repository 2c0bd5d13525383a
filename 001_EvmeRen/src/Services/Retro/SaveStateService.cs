/*
 * Lists, launches, deletes and opens the folder of emulator save states for one game. ListAsync
 * picks a RetroArch scan or a standalone folder scan by emulator type, lets it fill a shared list,
 * then sorts the list newest first. RetroArch files get a slot number parsed from the file name
 * and an optional thumbnail found beside them. Standalone files always get slot -1, which
 * LaunchToStateAsync and GetRetroArchStateLaunchArgs reject. LaunchToStateAsync builds its command
 * line through GetRetroArchStateLaunchArgs, so a game with no resolvable core cannot be launched;
 * most failures surface as an empty list, false or null rather than an exception.
 */
using System.IO;
using EvmeRen.Helpers;
using EvmeRen.Models.Retro;

namespace EvmeRen.Services.Retro;

public class SaveStateService : ISaveStateService
{
    public Task<IReadOnlyList<SaveStateInfo>> ListAsync(RetroGame game, EmulatorConfig emulator)
    {
        var states = new List<SaveStateInfo>();

        // Only the RetroArch type uses RetroArch's naming and slot scheme; every other type falls
        // through to the standalone folder search.
        if (emulator.Type == EmulatorType.RetroArch)
        {
            ListRetroArchStates(game, emulator, states);
        }
        else
        {
            ListStandaloneStates(game, emulator, states);
        }

        // No file work is awaited, so the result is handed back as an already completed task;
        // sorting uses each file's last write time.
        return Task.FromResult<IReadOnlyList<SaveStateInfo>>(states.OrderByDescending(s => s.LastModified).ToList());
    }

    public async Task<bool> LaunchToStateAsync(RetroGame game, SaveStateInfo state, EmulatorConfig emulator)
    {
        // A negative slot marks a standalone or non-standard file, which cannot be passed to
        // --stateSlot.
        if (emulator.Type != EmulatorType.RetroArch || state.SlotNumber < 0)
            return false;

        var launchArgs = GetRetroArchStateLaunchArgs(game, state, emulator);
        if (string.IsNullOrEmpty(launchArgs) || string.IsNullOrEmpty(emulator.ExecutablePath))
            return false;

        try
        {
            // The inner try keeps a keyboard-config failure from blocking the launch; the error is
            // only logged. If App.Services is null the step is skipped.
            try
            {
                App.Services?.GetService<IRetroArchConfigService>()
                    ?.EnsureKeyboardSafety(emulator);
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb($"EnsureKeyboardSafety (save-state launch, suppressed): {ex.Message}");
            }

            // The working directory is the executable's folder, so relative paths the emulator
            // opens resolve from there; an executable path with no directory gives an empty
            // string.
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = emulator.ExecutablePath,
                Arguments = launchArgs,
                WorkingDirectory = Path.GetDirectoryName(emulator.ExecutablePath) ?? "",
                UseShellExecute = false
            };

            var proc = System.Diagnostics.Process.Start(psi);
            // True only means a process started, not that the state was loaded.
            return await Task.FromResult(proc != null);
        }
        catch { return false; }
    }

    public Task<bool> DeleteAsync(SaveStateInfo state)
    {
        if (string.IsNullOrEmpty(state.FilePath) || !File.Exists(state.FilePath))
            return Task.FromResult(false);

        try
        {
            // The state file goes first; if the thumbnail delete then throws, the method returns
            // false although the state is already gone.
            File.Delete(state.FilePath);

            // Also delete thumbnail if exists
            if (!string.IsNullOrEmpty(state.ThumbnailPath) && File.Exists(state.ThumbnailPath))
                File.Delete(state.ThumbnailPath);

            return Task.FromResult(true);
        }
        catch { return Task.FromResult(false); }
    }

    public void OpenStateFolder(SaveStateInfo state)
    {
        if (string.IsNullOrEmpty(state.FilePath)) return;
        var folder = Path.GetDirectoryName(state.FilePath);
        // Shell execute on a folder hands it to the OS file browser; a missing folder does nothing
        // and a launch error is only logged.
        if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = folder,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb($"OpenStateFolder (suppressed): {ex.Message}");
            }
        }
    }

    public string? GetRetroArchStateLaunchArgs(RetroGame game, SaveStateInfo state, EmulatorConfig emulator)
    {
        if (emulator.Type != EmulatorType.RetroArch || state.SlotNumber < 0)
            return null;

        // Get the core path
        var coreDir = emulator.RetroArchCoresDir ?? Path.Combine(Path.GetDirectoryName(emulator.ExecutablePath) ?? "", "cores");
        // A per-game CoreOverride wins over the platform default; if neither gives a core id there
        // is nothing to load and null is returned.
        string? coreId = null;

        if (!string.IsNullOrEmpty(game.CoreOverride))
            coreId = game.CoreOverride;
        else if (emulator.DefaultCoresByPlatform.TryGetValue(game.PlatformId, out var defaultCore))
            coreId = defaultCore;

        if (string.IsNullOrEmpty(coreId)) return null;

        // The result has the form -L "<core file>" "<RomPath>" --stateSlot=3 for a state in slot
        // 3.
        var corePath = Path.Combine(coreDir, CoreBuildbotUrls.CoreDllName(coreId));
        // Use --stateSlot=N to launch to a specific save state slot
        return $"-L \"{corePath}\" \"{game.RomPath}\" --stateSlot={state.SlotNumber}";
    }

    private static void ListRetroArchStates(RetroGame game, EmulatorConfig emulator, List<SaveStateInfo> states)
    {
        // With no states folder configured, "states" beside the executable is used; with no
        // executable either, the empty path fails Directory.Exists and nothing is listed.
        var statesDir = emulator.RetroArchStatesDir;
        if (string.IsNullOrEmpty(statesDir))
        {
            statesDir = !string.IsNullOrEmpty(emulator.ExecutablePath)
                ? Path.Combine(Path.GetDirectoryName(emulator.ExecutablePath) ?? "", "states")
                : "";
        }

        if (!Directory.Exists(statesDir)) return;

        // RetroArch names state files after the ROM file name without its extension, so that name
        // is the search prefix.
        var romName = Path.GetFileNameWithoutExtension(game.RomPath);
        if (string.IsNullOrEmpty(romName)) return;

        // The filters keep "Zelda.state.auto" but drop other .auto names and .png/.bmp thumbnails
        // such as "Zelda.state1.png". A kept .state.auto parses to slot -1. Any exception ends the
        // scan silently, keeping states already added.
        try
        {
            // RetroArch state files: romname.state0, romname.state1, etc.
            // Also: romname.state, romname.state.auto, romname.state1.png (thumbnail)
            var stateFiles = Directory.GetFiles(statesDir, $"{romName}.state*")
                .Where(f => !f.EndsWith(".auto", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".state.auto", StringComparison.OrdinalIgnoreCase))
                .Where(f => !f.EndsWith(".png", StringComparison.OrdinalIgnoreCase) && !f.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase));

            foreach (var filePath in stateFiles)
            {
                var fi = new FileInfo(filePath);
                var fileName = Path.GetFileName(filePath);

                // Parse slot number from filename
                int slot = ParseSlotNumber(fileName, romName);

                // LastModified is local time from the file system and is the key ListAsync sorts
                // on.
                states.Add(new SaveStateInfo
                {
                    FilePath = filePath,
                    FileName = fileName,
                    SlotNumber = slot,
                    LastModified = fi.LastWriteTime,
                    FileSizeBytes = fi.Length,
                    ThumbnailPath = FindStateThumbnail(filePath),
                    EmulatorType = "RetroArch"
                });
            }
        }
        catch { }
    }

    private static void ListStandaloneStates(RetroGame game, EmulatorConfig emulator, List<SaveStateInfo> states)
    {
        var romName = Path.GetFileNameWithoutExtension(game.RomPath);
        // Without an executable path there is no base folder to search, so nothing is listed.
        if (string.IsNullOrEmpty(romName) || string.IsNullOrEmpty(emulator.ExecutablePath)) return;

        var baseDir = Path.GetDirectoryName(emulator.ExecutablePath) ?? "";

        // Common standalone emulator state directories
        var stateDirs = new[]
        {
            Path.Combine(baseDir, "States"),
            Path.Combine(baseDir, "Saves"),
            Path.Combine(baseDir, "SaveStates"),
            Path.Combine(baseDir, "sstates"),  // ePSXe
            Path.Combine(baseDir, "memcards"),  // DuckStation
        };

        // State file extensions from various emulators
        var stateExtensions = new[] { ".state", ".sav", ".ss*", ".gqs", ".savestate", ".p2s" };

        foreach (var dir in stateDirs)
        {
            // Each existing folder is searched once per extension; a missing folder is skipped.
            if (!Directory.Exists(dir)) continue;

            // The catch is per folder, so one unreadable folder does not stop the others and files
            // already added remain.
            try
            {
                foreach (var ext in stateExtensions)
                {
                    // The pattern is "*" plus the extension, so ".ss*" becomes "*.ss*" and matches
                    // any extension starting with "ss".
                    var pattern = ext.Contains('*') ? "*" + ext : $"*{ext}";
                    // The ROM name may appear anywhere in the file name, ignoring case, since
                    // standalone emulators name files differently.
                    var files = Directory.GetFiles(dir, pattern)
                        .Where(f => Path.GetFileName(f).Contains(romName, StringComparison.OrdinalIgnoreCase));

                    foreach (var filePath in files)
                    {
                        var fi = new FileInfo(filePath);
                        // Slot -1 lists these states but keeps them from being launched to a slot.
                        states.Add(new SaveStateInfo
                        {
                            FilePath = filePath,
                            FileName = Path.GetFileName(filePath),
                            SlotNumber = -1,
                            LastModified = fi.LastWriteTime,
                            FileSizeBytes = fi.Length,
                            EmulatorType = emulator.Name
                        });
                    }
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Every occurrence of romName is removed, not just the prefix. ".state" is 6 characters, so
    /// suffix[6..] is the text after it. Examples: "Zelda.state3" gives 3, "Zelda.state.7" gives 7,
    /// "Zelda.state" gives 0, "Zelda.state.auto" and "Zelda.stateX" give -1.
    /// </summary>
    private static int ParseSlotNumber(string fileName, string romName)
    {
        // Remove romName prefix and parse the remaining extension
        // e.g., "game.state0" -> 0, "game.state1" -> 1, "game.state" -> 0
        var suffix = fileName.Replace(romName, "", StringComparison.OrdinalIgnoreCase);

        if (suffix == ".state")
            return 0;

        if (suffix.StartsWith(".state") && suffix.Length > 6)
        {
            var numPart = suffix[6..].TrimStart('.');
            if (int.TryParse(numPart, out int slot))
                return slot;
        }

        return -1; // Non-standard state file
    }

    /// <summary>
    /// A .png beside the state is preferred over a .bmp; null means no thumbnail, so DeleteAsync
    /// has nothing extra to remove.
    /// </summary>
    private static string? FindStateThumbnail(string stateFilePath)
    {
        // RetroArch saves thumbnails alongside states: filename.png
        var pngPath = stateFilePath + ".png";
        if (File.Exists(pngPath)) return pngPath;

        // Also check .bmp
        var bmpPath = stateFilePath + ".bmp";
        if (File.Exists(bmpPath)) return bmpPath;

        return null;
    }
}
