/*
 * Contract for sending images and voice clips as raw bytes with their size or duration, and for
 * downloading an offer. Each download returns a string.
 */
namespace EvmeRen.Services.Social;

public interface IP2pImageTransferService
{
    Task<P2pSendResult> BeginSendAsync(byte[] imageBytes, string ext, int width, int height, CancellationToken ct = default);
    Task<string> DownloadAsync(ImageOffer offer, CancellationToken ct = default);
    Task<P2pVoiceSendResult> BeginSendVoiceAsync(byte[] wavBytes, int durationMs, CancellationToken ct = default);
    Task<string> DownloadVoiceAsync(VoiceOffer offer, CancellationToken ct = default);
}
