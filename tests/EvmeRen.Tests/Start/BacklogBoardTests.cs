using EvmeRen.Models;
using EvmeRen.ViewModels;
using Xunit;

namespace EvmeRen.Tests.Start;

/// <summary>The backlog board's lanes: a card sits in the lane of its status and moves on a drop.</summary>
public class BacklogBoardTests
{
    private static List<string> Names(BacklogBoardViewModel board, string code)
        => board.Lanes.Single(l => l.Code == code).Games.Select(g => g.Name).ToList();

    [Fact]
    public void Rebuild_FilesCardsByStatus_UnknownAsWant_BeatenInItsLane_AndADropMovesTheCard()
    {
        var playing = new GameData { Name = "A", BacklogStatus = " playing " };
        var unknown = new GameData { Name = "B", BacklogStatus = "SOMEDAY" };
        var beaten = new GameData { Name = "C" };
        var board = new BacklogBoardViewModel();

        board.Rebuild(new[] { playing, unknown }, new[] { beaten });

        Assert.Equal(new[] { "WANT", "NEXT", "PLAYING", "ONHOLD", "BEATEN", "DROPPED" }, board.Lanes.Select(l => l.Code));
        Assert.Equal(new[] { "A" }, Names(board, "PLAYING"));
        Assert.Equal(new[] { "B" }, Names(board, "WANT"));
        Assert.Equal(new[] { "C" }, Names(board, "BEATEN"));

        board.MoveGameToLane(playing, "onhold");
        Assert.Empty(Names(board, "PLAYING"));
        Assert.Equal(new[] { "A" }, Names(board, "ONHOLD"));
    }

    [Fact]
    public void Rebuild_KeepsTheSelectionWhileItsCardStays_AndDropsItWhenTheCardLeaves()
    {
        var game = new GameData { Name = "A", BacklogStatus = "NEXT" };
        var board = new BacklogBoardViewModel { SelectedBoardGame = game };

        board.Rebuild(new[] { game }, Array.Empty<GameData>());
        Assert.Same(game, board.SelectedBoardGame);

        board.Rebuild(Array.Empty<GameData>(), Array.Empty<GameData>());
        Assert.Null(board.SelectedBoardGame);
    }
}
