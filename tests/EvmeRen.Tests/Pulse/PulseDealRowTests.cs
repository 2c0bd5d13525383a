using EvmeRen.Helpers.Imaging;
using EvmeRen.Helpers.Pulse;
using EvmeRen.Models.Pulse;
using Xunit;

namespace EvmeRen.Tests.Pulse;

public class PulseDealRowTests
{
    private static PulseDealTile Deal(string id, int percent, int cents) =>
        new() { Id = id, SavingsPercent = percent, SalePriceCents = cents };

    [Fact]
    public void Sort_picks_reorder_the_row_and_the_feed_order_stays()
    {
        var deals = new List<PulseDealTile> { Deal("a", 50, 999), Deal("b", 80, 1999), Deal("c", 80, 499) };

        PulseDealRowRules.SortInPlace(deals, PulseDealRowRules.RecommendedId);
        Assert.Equal(new[] { "a", "b", "c" }, deals.Select(d => d.Id));

        // Ties keep the feed's order.
        PulseDealRowRules.SortInPlace(deals, PulseDealRowRules.DiscountId);
        Assert.Equal(new[] { "b", "c", "a" }, deals.Select(d => d.Id));

        PulseDealRowRules.SortInPlace(deals, PulseDealRowRules.PriceId);
        Assert.Equal(new[] { "c", "a", "b" }, deals.Select(d => d.Id));
    }

    [Fact]
    public void More_deals_footer_counts_past_the_shown_row_only()
    {
        Assert.Equal(string.Empty, PulseDealRowRules.MoreDealsLabel(6, 6));
        Assert.Equal(string.Empty, PulseDealRowRules.MoreDealsLabel(6, 2));
        Assert.Contains("1", PulseDealRowRules.MoreDealsLabel(6, 7));
        Assert.Contains("34", PulseDealRowRules.MoreDealsLabel(6, 40));
    }

    [Fact]
    public void A_cover_fits_a_box_only_in_its_shape()
    {
        string dir = Directory.CreateTempSubdirectory("pulse-cover").FullName;
        try
        {
            string portrait = Png(dir, "portrait.png", 600, 900);
            string wide = Png(dir, "wide.png", 920, 430);

            Assert.True(GameCoverResolver.Fits(portrait, 116, 174, 1.15));
            Assert.False(GameCoverResolver.Fits(wide, 116, 174, 1.15));
            Assert.False(GameCoverResolver.Fits(Path.Combine(dir, "missing.png"), 116, 174, 1.15));

            // The game's own art is tried in order; the wide row thumbnail never stands in for a cover.
            var game = new EvmeRen.Models.GameData { CoverImagePath = wide, RowThumbnailPath = portrait };
            Assert.Equal(portrait, GameCoverResolver.Resolve(game, 116, 174, 1.15));
            Assert.Null(GameCoverResolver.Resolve(new EvmeRen.Models.GameData { CoverImagePath = wide }, 116, 174, 1.15));
        }
        finally { Directory.Delete(dir, true); }
    }

    /// <summary>A PNG signature and IHDR chunk: enough for the header reader.</summary>
    private static string Png(string dir, string name, int width, int height)
    {
        var bytes = new List<byte> { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13 };
        bytes.AddRange("IHDR"u8.ToArray());
        bytes.AddRange(BigEndian(width));
        bytes.AddRange(BigEndian(height));
        bytes.AddRange(new byte[] { 8, 6, 0, 0, 0, 0, 0, 0, 0 });
        string path = Path.Combine(dir, name);
        File.WriteAllBytes(path, bytes.ToArray());
        return path;
    }

    private static byte[] BigEndian(int v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
}
