using EvmeRen.Helpers.Imaging;
using EvmeRen.Models;
using EvmeRen.Models.Psn;
using EvmeRen.ViewModels.NowPlaying;
using Xunit;

namespace EvmeRen.Tests.Overlay;

/// <summary>Now Playing: the console history rows and the running game's backdrop art.</summary>
public sealed class NowPlayingTests : IDisposable
{
    private readonly string _art = Path.Combine(Path.GetTempPath(), "OverlayArt-" + Guid.NewGuid().ToString("N"));

    public NowPlayingTests() => Directory.CreateDirectory(_art);

    public void Dispose()
    {
        try { Directory.Delete(_art, true); } catch { }
    }

    private string Art(string name)
    {
        var path = Path.Combine(_art, name);
        File.WriteAllText(path, "x");
        return path;
    }

    [Theory]
    [InlineData("PS5", "Astro Bot", 3725, "Astro Bot", "PS5", "1h 2m")]
    [InlineData("XboxSeriesX", "Halo Infinite", 59, "Halo Infinite", "XSX", "0m")]
    [InlineData("XboxOne", "", 600, "An Xbox game", "XB1", "10m")]      // untitled Xbox session
    [InlineData("PS4", " ", -5, "A PlayStation game", "PS4", "0m")]     // untitled, bad length clamped
    public void A_finished_console_session_row_names_the_game_console_and_length(
        string console, string title, long seconds, string expectedTitle, string expectedBadge, string expectedLength)
    {
        var row = new PsnConsoleSessionRowViewModel(new PsnConsoleSession
        {
            ConsolePlatform = console, TitleName = title, TotalSeconds = seconds, EndedUtc = new DateTime(2024, 6, 1, 20, 0, 0, DateTimeKind.Utc),
        });

        Assert.Equal(expectedTitle, row.TitleText);
        Assert.Equal(expectedBadge, row.BadgeText);
        Assert.Equal(expectedLength, row.DurationText);
        Assert.NotEmpty(row.EndedText);
    }

    [Fact]
    public void A_session_with_no_end_time_shows_no_end()
    {
        Assert.Equal(string.Empty, new PsnConsoleSessionRowViewModel(new PsnConsoleSession { ConsolePlatform = "PS5" }).EndedText);
        Assert.Throws<ArgumentNullException>(() => new PsnConsoleSessionRowViewModel(null!));
    }

    [Fact]
    public void Backdrop_uses_a_mosaic_for_three_wide_arts_and_the_logo_as_watermark()
    {
        var game = new GameData
        {
            Name = "Hades", Platform = "Steam",
            HeroImagePath = Art("hero.jpg"), BackgroundImagePath = Art("bg.jpg"),
            LandscapeImagePath = Art("land.jpg"), HeaderImagePath = Art("header.jpg"), LogoImagePath = Art("logo.png"),
        };

        var plan = GameArtCollagePicker.Build(game);

        Assert.Equal("steam|hades", plan.GameKey);
        Assert.Equal(GameArtCollageLayout.Mosaic, plan.Layout);
        Assert.Equal(new[] { game.HeroImagePath, game.BackgroundImagePath, game.LandscapeImagePath }, plan.Panels);
        Assert.Equal(game.LogoImagePath, plan.LogoPath);
    }

    [Fact]
    public void Backdrop_falls_back_to_one_panel_and_skips_missing_or_repeated_files()
    {
        var bg = Art("bg.jpg");
        var withCustom = new GameData { Name = "A", CustomBackgroundImagePath = bg, BackgroundImagePath = bg, HeaderImagePath = Path.Combine(_art, "missing.jpg") };
        var plain = new GameData { Name = "B", HeaderImagePath = Art("header.jpg") };
        var none = new GameData { Name = "C", CoverImagePath = Art("cover.jpg") };

        var hero = GameArtCollagePicker.Build(withCustom);
        Assert.Equal(GameArtCollageLayout.Hero, hero.Layout);
        Assert.Equal(new[] { bg }, hero.Panels);

        Assert.Equal(GameArtCollageLayout.Single, GameArtCollagePicker.Build(plain).Layout);

        var empty = GameArtCollagePicker.Build(none);
        Assert.False(empty.HasArt);
        Assert.Null(empty.LogoPath);
        Assert.Equal(string.Empty, GameArtCollagePicker.BuildGameKey(null));
    }
}
