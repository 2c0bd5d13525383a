using EvmeRen.Models.Retro;
using EvmeRen.Services.Retro;
using EvmeRen.ViewModels.Retro;
using Xunit;

namespace EvmeRen.Tests.Retro;

/// <summary>Editing a game's metadata: the overlay's working copy is written back and stored.</summary>
public class EditMetadataTests
{
    [Fact]
    public async Task SavingTheEdits_WritesThemToTheGame_AndStoresIt()
    {
        var game = new RetroGame { Title = "Zelda", PlatformId = "snes", RomPath = @"C:\Roms\zelda.sfc", Genres = { "Adventure" } };
        var (service, library) = RetroTestLibrary.Create(game);
        var edit = new EditMetadataViewModel(service, new RetroPlatformCatalog());
        edit.LoadGame(game);

        edit.Title = "  The Legend of Zelda: A Link to the Past ";
        edit.Developer = "Nintendo";
        edit.Publisher = "   ";
        edit.Region = "Europe";
        edit.SelectedPlatformId = "gba";
        edit.PersonalRating = 9;
        edit.CompletionPercent = 140;
        edit.Genres.Add("adventure");
        edit.Genres.Add("Action");
        edit.CustomTags.Add("favourite");
        Assert.True(await edit.SaveAsync());

        Assert.Same(game, Assert.Single(library.Updated));
        Assert.Equal("The Legend of Zelda: A Link to the Past", game.Title);
        Assert.Equal("Nintendo", game.Developer);
        Assert.Null(game.Publisher);
        Assert.Equal(RegionCode.Europe, game.Region);
        Assert.Equal("gba", game.PlatformId);
        Assert.Equal(5, game.PersonalRating);
        Assert.Equal(100, game.CompletionPercent);
        Assert.Equal(new[] { "Adventure", "Action" }, game.Genres);
        Assert.Equal(new[] { "favourite" }, game.CustomTags);
    }

    [Fact]
    public async Task AnEmptyTitle_OrAnUnknownConsole_IsNotTaken()
    {
        var game = new RetroGame { Title = "Metroid", PlatformId = "nes" };
        var (service, library) = RetroTestLibrary.Create(game);
        var edit = new EditMetadataViewModel(service, new RetroPlatformCatalog());
        edit.LoadGame(game);

        edit.Title = " ";
        Assert.False(await edit.SaveAsync());
        Assert.Empty(library.Updated);

        edit.Title = "Metroid";
        edit.SelectedPlatformId = "not-a-console";
        edit.Region = "Atlantis";
        Assert.True(await edit.SaveAsync());
        Assert.Equal("nes", game.PlatformId);
        Assert.Equal(RegionCode.Unknown, game.Region);
    }
}
