using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Services.Social;
using EvmeRen.Tests.Services;
using Xunit;

namespace EvmeRen.Tests.Screens;

/// <summary>
/// The sticky notes store as the program starts it: what the shelf lists, searches and reopens at
/// the next start. (Reading an existing notes file offers it to the sync bridge, which reaches
/// App.Services, a WPF class, so the restart itself is not replayed here.)
/// </summary>
[Collection(DataFolderCollection.Name)]
public class StickyNotesTests
{
    [Fact]
    public async Task StickyNotes_AFreshStoreHoldsTheWelcomeNote_NotesLeftOpenAreTheOnesReopened_AndSearchNeedsEveryWord()
    {
        using var data = new TempDataFolder();
        var service = new StickyNoteService(new SecureFileService());
        var store = await service.LoadAsync();
        var welcome = Assert.Single(store.Notes);
        Assert.Equal(StickyNoteService.WelcomeNoteId, welcome.Id);
        Assert.True(File.Exists(data.DataPath("STK9N.sysdat")));
        Assert.Empty(await service.GetOpenNotesAsync());

        store.Notes.Insert(0, new StickyNote { Title = "Boss route", GameName = "Hollow Knight", Tags = { "mantis" } });
        await service.SaveAsync(store);
        await service.SetNoteOpenState(welcome.Id, true, 40, 60, 300, 200);
        await service.SetNoteOpenState("no-such-note", true, 0, 0, 0, 0);

        var open = Assert.Single(await service.GetOpenNotesAsync());
        Assert.Equal((welcome.Id, 40d, 60d, 300d, 200d), (open.Id, open.X, open.Y, open.Width, open.Height));
        Assert.Equal("Boss route", Assert.Single(await service.SearchAsync("hollow MANTIS")).Title);
        Assert.Empty(await service.SearchAsync("hollow silksong"));
        Assert.Equal(2, (await service.SearchAsync("  ")).Count);
        // Notes without a game sit in "General", after every game.
        Assert.Equal(new[] { "Hollow Knight", "General" }, (await service.GetGroupedNotesAsync()).Select(g => g.Key));
    }
}
