using System;
using System.Text.Json;

namespace EvmeRen.Services.Social
{
    // A photo is an ordinary chat message too: the content is a short marker line with the offer,
    // and the bytes travel peer to peer, like a voice message.
    /// <summary>The metadata a photo message carries: where to fetch it, how to decrypt it, its
    /// size and its pixel dimensions. The token is the key of the local copy.</summary>
    public sealed class ImageOffer
    {
        /// <summary>
        /// A parsed offer always has a non-empty token; TryParse rejects offers without one.
        /// </summary>
        public string Token { get; set; } = "";
        public string[] Ips { get; set; } = Array.Empty<string>();
        public int Port { get; set; }
        public string Key { get; set; } = "";
        public long Size { get; set; }
        public string Ext { get; set; } = "png";
        public int W { get; set; }
        public int H { get; set; }
    }

    public static class ImageMessageProtocol
    {
        public const string Marker = "GSIMG1:";

        /// <summary>
        /// The marker check is ordinal and case-sensitive, at the very start of the content.
        /// </summary>
        public static bool IsImageOffer(string? content) => !string.IsNullOrEmpty(content) && content!.StartsWith(Marker, StringComparison.Ordinal);

        public static string BuildWire(ImageOffer offer)
        {
            try { return Marker + JsonSerializer.Serialize(offer); }
            catch { return Marker + "{}"; }
        }

        public static ImageOffer? TryParse(string? content)
        {
            if (!IsImageOffer(content)) return null;
            try
            {
                var offer = JsonSerializer.Deserialize<ImageOffer>(content!.Substring(Marker.Length));
                // Valid JSON with an empty or missing token is treated as not being an image offer.
                if (offer is null || string.IsNullOrEmpty(offer.Token)) return null;
                return offer;
            }
            catch { return null; }
        }
    }

    /// <summary>What starting a photo send gives back: the offer to put in the message and the
    /// sender's own local copy.</summary>
    public sealed class P2pSendResult
    {
        public ImageOffer Offer { get; init; } = new();
        public string LocalPath { get; init; } = "";
    }

    /// <summary>What starting a voice send gives back: the offer to put in the message and the
    /// sender's own local copy.</summary>
    public sealed class P2pVoiceSendResult
    {
        public VoiceOffer Offer { get; init; } = new();
        public string LocalPath { get; init; } = "";
    }
}
