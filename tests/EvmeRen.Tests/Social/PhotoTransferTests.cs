using EvmeRen.Helpers.Social;
using EvmeRen.Services.Social;
using EvmeRen.Tests.Services;
using Xunit;

namespace EvmeRen.Tests.Social;

/// <summary>
/// Photos in messages: the sender serves the sealed bytes from this machine and the recipient
/// fetches, checks and stores them under the offer's token.
/// </summary>
[Collection(DataFolderCollection.Name)]
public class PhotoTransferTests
{
    [Fact]
    public async Task SentPhoto_IsFetchedFromTheSenderAndStoredUnderItsToken()
    {
        using var data = new TempDataFolder();
        var sender = new P2pImageTransferService(null);
        var photo = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray();

        var sent = await sender.BeginSendAsync(photo, ".JPG", 64, 48);
        Assert.Equal(photo, File.ReadAllBytes(sent.LocalPath));
        Assert.Equal(("jpg", 64, 48), (sent.Offer.Ext, sent.Offer.W, sent.Offer.H));
        // The wire form carries the whole offer.
        var wire = ImageMessageProtocol.BuildWire(sent.Offer);
        var offer = ImageMessageProtocol.TryParse(wire)!;
        Assert.Equal(sent.Offer.Key, offer.Key);

        // The recipient has no copy yet: it connects to the sender on this machine.
        File.Delete(sent.LocalPath);
        Assert.True(offer.Port > 0);
        offer.Ips = new[] { "127.0.0.1" };
        var receiver = new P2pImageTransferService(null);
        var path = await receiver.DownloadAsync(offer);
        Assert.Equal(photo, File.ReadAllBytes(path));
        Assert.Equal(path, P2pImageStore.FindLocal(offer.Token));
    }

    [Fact]
    public async Task WrongKeyOrUnknownToken_FetchesNothing()
    {
        using var data = new TempDataFolder();
        var sender = new P2pImageTransferService(null);
        var sent = await sender.BeginSendAsync(new byte[] { 1, 2, 3, 4 }, "png", 1, 1);
        File.Delete(sent.LocalPath);
        var receiver = new P2pImageTransferService(null);

        var wrongKey = ImageMessageProtocol.TryParse(ImageMessageProtocol.BuildWire(sent.Offer))!;
        wrongKey.Ips = new[] { "127.0.0.1" };
        wrongKey.Key = Convert.ToBase64String(new byte[32]);
        Assert.Null(await receiver.DownloadAsync(wrongKey));

        var unknown = ImageMessageProtocol.TryParse(ImageMessageProtocol.BuildWire(sent.Offer))!;
        unknown.Ips = new[] { "127.0.0.1" };
        unknown.Token = "00000000000000000000000000000000";
        Assert.Null(await receiver.DownloadAsync(unknown));
        Assert.Null(ImageMessageProtocol.TryParse("GSIMG1:{\"Token\":\"\"}"));
    }
}
