using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Speedrun.Compositor;
using Xunit;

namespace EvmeRen.Tests.Speedrun;

/// <summary>How a recorded or streamed frame is laid out: the game box between the side panes and the game scaled into it.</summary>
public class CompositorTests
{
    [Fact]
    public void Stream_frame_puts_the_game_between_the_shown_panes()
    {
        var layout = new SpeedrunStreamLayout
        {
            ShowLeftSide = true, LeftWidth = 320,
            ShowRightSide = false, RightWidth = 500,
            ShowTopSide = true, TopHeight = 90
        };
        // Pane sizes are in a 1280x720 reference screen, the canvas is 1920x1080 (x1.5).
        var box = StreamCompositor.ComputeGameBox(layout, 1280, 720);
        Assert.Equal((480, 135, 1440, 945), box);

        // Panes wider than the canvas still leave the game a quarter of each side.
        var crowded = StreamCompositor.ComputeGameBox(new SpeedrunStreamLayout { ShowLeftSide = true, LeftWidth = 5000, ShowRightSide = false }, 1920, 1080);
        Assert.Equal((1440, 0, 480, 1080), crowded);
    }

    [Fact]
    public void Game_frame_is_scaled_to_fit_its_box_and_centred()
    {
        const int W = 8, H = 4;
        var canvas = new byte[W * H * 4];
        FrameBlit.Fill(canvas, W, H, 0, 0, W, H, 0xFF102030u);
        // A 2x2 source into the whole 8x4 canvas: scale 2, so a 4x4 square centred at x = 2.
        var src = new byte[2 * 2 * 4];
        FrameBlit.Fill(src, 2, 2, 0, 0, 2, 2, 0xFFFFFFFFu);
        var covered = FrameBlit.DrawFit(canvas, W, H, src, 2, 2, 8, 0, 0, W, H);

        Assert.Equal((2, 0, 4, 4), covered);
        uint Px(int x, int y) => BitConverter.ToUInt32(canvas, (y * W + x) * 4);
        Assert.Equal(0xFF102030u, Px(1, 1));
        Assert.Equal(0xFFFFFFFFu, Px(2, 0));
        Assert.Equal(0xFFFFFFFFu, Px(5, 3));
        Assert.Equal(0xFF102030u, Px(6, 2));
    }

    [Fact]
    public void Pane_colours_parse_from_layout_hex_and_fills_clip_to_the_canvas()
    {
        Assert.Equal(0xFF112233u, FrameBlit.ParseColor("#112233"));
        Assert.Equal(0xFF112233u, FrameBlit.ParseColor("#80112233"));
        Assert.Null(FrameBlit.ParseColor("C:/img/side.png"));

        var canvas = new byte[4 * 4 * 4];
        FrameBlit.Fill(canvas, 4, 4, 2, 2, 10, 10, 0xFFFFFFFFu);
        Assert.Equal(4 * 4, canvas.Count(b => b == 0xFF));
    }
}
