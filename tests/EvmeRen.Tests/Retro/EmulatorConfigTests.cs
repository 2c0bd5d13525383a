using EvmeRen.Helpers;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Retro;
using EvmeRen.ViewModels.Retro;
using Xunit;

namespace EvmeRen.Tests.Retro;

/// <summary>Configuring RetroArch: the portable keys are merged into the retroarch.cfg beside the exe.</summary>
public class EmulatorConfigTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("evmeren-retroarch").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private EmulatorConfig RetroArch() => new() { Type = EmulatorType.RetroArch, ExecutablePath = Path.Combine(_dir, "retroarch.exe") };

    [Fact]
    public void WritingThePortableConfig_MergesItsKeys_KeepsTheUsersOwn_AndFillsTheFolders()
    {
        var cfg = Path.Combine(_dir, "retroarch.cfg");
        File.WriteAllLines(cfg, new[]
        {
            "# user settings",
            "video_driver = \"gl\"",
            "input_player1_a = \"x\"",
        });
        var emulator = RetroArch();
        emulator.RetroArchSavesDir = @"D:\MySaves";

        var service = new RetroArchConfigService();
        service.WritePortableConfig(emulator);

        var lines = File.ReadAllLines(cfg);
        Assert.Equal("# user settings", lines[0]);
        Assert.Contains("video_driver = \"d3d11\"", lines);
        Assert.Contains("input_player1_a = \"x\"", lines);
        Assert.Contains("system_directory = \":\\system\"", lines);
        Assert.Single(lines, l => l.StartsWith("video_driver"));
        // The file as it was before is kept beside it.
        Assert.Contains("video_driver = \"gl\"", File.ReadAllLines(cfg + ".bak"));
        // Unset folders point into the install; a folder the user chose stays.
        Assert.Equal(Path.Combine(_dir, "cores"), emulator.RetroArchCoresDir);
        Assert.Equal(@"D:\MySaves", emulator.RetroArchSavesDir);
        Assert.True(Directory.Exists(Path.Combine(_dir, "system")));
        Assert.Equal(cfg, service.GetCfgPath(emulator));
    }

    [Fact]
    public void AStandaloneEmulator_OrOneWithoutExe_IsLeftAlone()
    {
        var service = new RetroArchConfigService();
        service.WritePortableConfig(new EmulatorConfig { Type = EmulatorType.Standalone, ExecutablePath = Path.Combine(_dir, "dolphin.exe") });
        service.EnableControllerAutoconfig(new EmulatorConfig { Type = EmulatorType.RetroArch });

        Assert.Empty(Directory.EnumerateFileSystemEntries(_dir));
        Assert.Equal(string.Empty, service.GetCfgPath(new EmulatorConfig()));
    }
}

/// <summary>Choosing an emulator executable for a console builds the entry that runs it.</summary>
public class ChangeEmulatorTests
{
    private static readonly RetroPlatformCatalog Catalog = new();
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "Emulators");

    private static string Exe(string folder, string name) => Path.Combine(Root, folder, name);

    [Fact]
    public void RetroArch_GetsItsFoldersAndTheConsolesDefaultCore()
    {
        var snes = Catalog.GetById("snes")!;
        var ra = ChangeEmulatorViewModel.BuildForExecutable(Exe("RetroArch", "retroarch.exe"), snes, Array.Empty<EmulatorConfig>());

        Assert.Equal(EmulatorType.RetroArch, ra.Type);
        Assert.Equal(snes.DefaultCore, ra.DefaultCoresByPlatform["snes"]);
        Assert.Equal(Path.Combine(Root, "RetroArch", "cores"), ra.RetroArchCoresDir);

        // Picking the same executable for another console adds it to that entry.
        var again = ChangeEmulatorViewModel.BuildForExecutable(Exe("RetroArch", "RetroArch.EXE"), Catalog.GetById("nes")!, new[] { ra });
        Assert.Same(ra, again);
        Assert.Equal(new[] { "nes", "snes" }, again.DefaultCoresByPlatform.Keys.OrderBy(k => k));
    }

    [Fact]
    public void StandaloneEmulators_UseTheirProfile_OrTheRomAsTheOnlyArgument()
    {
        var known = ChangeEmulatorViewModel.BuildForExecutable(Exe("Emu", "Dolphin.exe"), Catalog.GetById("gc")!, Array.Empty<EmulatorConfig>());
        var unknown = ChangeEmulatorViewModel.BuildForExecutable(Exe("Emu", "mednafen.exe"), Catalog.GetById("pcfx")!, Array.Empty<EmulatorConfig>());

        Assert.Equal(("standalone_dolphin", EmulatorType.Standalone, "Dolphin.exe"), (known.Id, known.Type, Path.GetFileName(known.ExecutablePath)));
        Assert.Contains("{rom}", known.ArgsTemplate);
        Assert.Equal("dolphin", known.DefaultCoresByPlatform["gc"]);
        Assert.Equal(("mednafen", EmulatorType.Standalone, "\"{rom}\""), (unknown.Name, unknown.Type, unknown.ArgsTemplate));
        Assert.True(unknown.DefaultCoresByPlatform.ContainsKey("pcfx"));
    }
}

/// <summary>
/// The command line a launch runs, built from the emulator's config. The launch hands the core it
/// chose; a console's default core is looked up through App.Services, which needs Windows.
/// </summary>
public class LaunchCommandTests
{
    private static readonly string Dir = Path.Combine(Path.GetTempPath(), "RA");
    private static readonly RetroGame Game = new() { Title = "Contra", PlatformId = "nes", RomPath = Path.Combine(Dir, "Contra (USA).nes") };

    [Fact]
    public void RetroArch_LoadsTheCoreFromItsCoresFolder_BeforeTheQuotedRom()
    {
        var ra = new EmulatorConfig { Type = EmulatorType.RetroArch, ExecutablePath = Path.Combine(Dir, "retroarch.exe") };

        var cmd = LaunchCommandBuilder.Build(Game, ra, coreOverride: "mesen")!;
        Assert.Equal($"-L \"{Path.Combine(Dir, "cores", "mesen_libretro.dll")}\" \"{Game.RomPath}\"", cmd.Arguments);
        Assert.Equal((ra.ExecutablePath, Dir), (cmd.ExecutablePath, cmd.WorkingDirectory));

        ra.RetroArchCoresDir = Path.Combine(Dir, "mycores");
        ra.ArgsTemplate = "-f -L {core} {rom}";
        Assert.Equal($"-f -L {Path.Combine(Dir, "mycores", "fceumm_libretro.dll")} \"{Game.RomPath}\"",
            LaunchCommandBuilder.Build(Game, ra, coreOverride: "fceumm")!.Arguments);
    }

    [Fact]
    public void AStandaloneTakesTheQuotedRom_AnOverrideWins_AndNoExeOrRomBuildsNothing()
    {
        var standalone = new EmulatorConfig { Type = EmulatorType.Standalone, ExecutablePath = Path.Combine(Dir, "mesen.exe"), WorkingDirectory = "W" };

        var cmd = LaunchCommandBuilder.Build(Game, standalone)!;
        Assert.Equal(($"\"{Game.RomPath}\"", "W"), (cmd.Arguments, cmd.WorkingDirectory));
        standalone.ArgsTemplate = "--fullscreen {rom}";
        Assert.Equal($"-b \"{Game.RomPath}\"", LaunchCommandBuilder.Build(Game, standalone, argsOverride: "-b {rom}")!.Arguments);
        Assert.Null(LaunchCommandBuilder.Build(Game, new EmulatorConfig()));
        Assert.Null(LaunchCommandBuilder.Build(new RetroGame(), standalone));
    }
}
