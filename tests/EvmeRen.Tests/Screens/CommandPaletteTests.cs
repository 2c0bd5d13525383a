using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Tests.Services;
using EvmeRen.ViewModels;
using Xunit;

namespace EvmeRen.Tests.Screens;

/// <summary>
/// The command palette (Ctrl+K) over the program's command registry and a library. Its commands
/// carry WPF key gestures (AppCommandDescriptor), which load only on Windows.
/// </summary>
public class CommandPaletteTests
{
    [WindowsFact]
    public void Palette_RanksPrefixOverPhraseOverScatteredLetters_LaunchesTheChoice_AndRunsCommandsById()
    {
        var games = new[] { "Halo", "The Portal Room", "Port Royale", "Portal 2", "Portal Knights", "" }
            .Select(n => new GameData { Name = n }).ToList();
        GameData? launched = null;
        string? ran = null;
        int closes = 0;
        var vm = new CommandPaletteViewModel(games, CommandRegistry.All, g => launched = g, id => ran = id);
        vm.CloseRequested += () => closes++;

        // Nothing typed: every command, navigation first, then the named games.
        Assert.Equal(CommandRegistry.All.Count + 5, vm.Results.Count);
        Assert.Equal("nav", vm.Results[0].Kind);
        vm.ActivateSelected();
        Assert.StartsWith("nav.", ran);

        vm.Query = "portal";
        Assert.Equal(new[] { "Portal 2", "Portal Knights", "The Portal Room", "Port Royale" }, vm.Results.Select(r => r.Display));
        vm.MoveSelection(10);
        Assert.Equal(3, vm.SelectedIndex);
        vm.MoveSelection(-2);
        vm.ActivateSelected();
        Assert.Equal("Portal Knights", launched?.Name);
        Assert.Equal(2, closes);

        vm.Query = "zzzz";
        Assert.False(vm.HasResults);
        Assert.Equal(-1, vm.SelectedIndex);
        vm.ActivateSelected();
        Assert.Equal(2, closes);
    }
}
