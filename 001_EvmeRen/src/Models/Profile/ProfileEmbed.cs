using System;
using System.Collections.Generic;

namespace EvmeRen.Models.Profile
{
    /// <summary>One embeddable media post on a gamer profile — a YouTube video,
    /// a Twitch VOD, or a Twitch clip. The <see cref="Url"/> stays the gamer's
    /// original paste; <see cref="PlayerUrl"/> is what the in-profile WebView
    /// actually loads.</summary>
    public sealed class ProfileEmbed
    {
        /// <summary>
        /// Null url, id or title arguments are turned into empty strings, so every string property
        /// is always non-null. An empty Id is what makes ThumbnailUrl, ThumbnailCandidates and
        /// PlayerUrl come back empty. Target defaults to Video, which is also the branch PlayerUrl
        /// uses for any Twitch target other than Channel or Clip.
        /// </summary>
        public ProfileEmbed(string url, ProfileEmbedKind kind, string id, string title, ProfileEmbedTarget target = ProfileEmbedTarget.Video)
        {
            // Url and Id are get-only and fixed here. Only Title can change after construction,
            // which lets the editor rename an embed without parsing it again.
            Url = url ?? string.Empty;
            Kind = kind;
            Id = id ?? string.Empty;
            Title = title ?? string.Empty;
            Target = target;
        }

        /// <summary>The gamer's original paste — preserved so the editor can round-trip it verbatim.</summary>
        public string Url { get; }

        /// <summary>
        /// Any kind outside YouTube and Twitch falls through to grey, "Link", no thumbnails and an
        /// empty player address, so adding a kind means updating every switch below.
        /// </summary>
        public ProfileEmbedKind Kind { get; }

        /// <summary>The bare platform id this post resolves to (YouTube id, Twitch video
        /// id, channel name or the clip's slug). Used to build both the thumbnail and the
        /// player URL on demand.</summary>
        public string Id { get; }

        /// <summary>Gamer-supplied title or caption shown beside the thumbnail.</summary>
        public string Title { get; set; }

        /// <summary>What the Twitch URL pointed at —
        /// <see cref="ProfileEmbedTarget.Video"/>, <see cref="ProfileEmbedTarget.Clip"/>
        /// or <see cref="ProfileEmbedTarget.Channel"/>.</summary>
        public ProfileEmbedTarget Target { get; }

        /// <summary>Platform accent colour used by the embed's title prefix.</summary>
        public string AccentHex => Kind switch
        {
            ProfileEmbedKind.YouTube => "#FF0033",
            ProfileEmbedKind.Twitch => "#9146FF",
            _ => "#B4B4B4",
        };

        /// <summary>Human-readable service name (used by the fallback caption).</summary>
        public string ServiceName => Kind switch
        {
            ProfileEmbedKind.YouTube => "YouTube",
            ProfileEmbedKind.Twitch => "Twitch",
            _ => "Link",
        };

        /// <summary>Thumbnail URL the profile page paints behind its "Play" button.
        /// YouTube videos get the public <c>img.youtube.com/vi/&lt;id&gt;/hqdefault.jpg</c>
        /// frame. Twitch items return an empty string.</summary>
        public string ThumbnailUrl => Kind == ProfileEmbedKind.YouTube && Id.Length > 0
            ? $"https://img.youtube.com/vi/{Id}/hqdefault.jpg"
            : string.Empty;

        /// <summary>Ordered list of preview-image candidates for the embed's tile, highest
        /// resolution first. YouTube videos expose several fixed frame sizes at
        /// <c>i.ytimg.com/vi/&lt;id&gt;/&lt;name&gt;.jpg</c>; higher resolutions exist only for
        /// HD uploads, so the host walks this list and keeps whichever resolves. Twitch
        /// items return an empty list.</summary>
        public IReadOnlyList<string> ThumbnailCandidates => Kind == ProfileEmbedKind.YouTube && Id.Length > 0
            ? new[]
            {
                $"https://i.ytimg.com/vi/{Id}/maxresdefault.jpg",
                $"https://i.ytimg.com/vi/{Id}/sddefault.jpg",
                $"https://i.ytimg.com/vi/{Id}/hqdefault.jpg",
            }
            : Array.Empty<string>();

        /// <summary>Iframe-safe player URL the profile WebView navigates to. Returns empty
        /// when the embed kind isn't recognised or the id is missing.</summary>
        public string PlayerUrl => Kind switch
        {
            // controls=1 keeps the scrubber / volume / quality menu visible; vq asks for
            // the best quality tier the stream offers.
            ProfileEmbedKind.YouTube when Id.Length > 0
                => $"https://www.youtube.com/embed/{Id}?autoplay=1&controls=1&rel=0&modestbranding=1&playsinline=1&vq=hd2160&origin=https%3A%2F%2Fprofile.example",
            // parent must match the WebView2 virtual host we navigate from.
            ProfileEmbedKind.Twitch when Id.Length > 0
                => Target switch
                {
                    ProfileEmbedTarget.Channel => $"https://player.twitch.tv/?channel={Id}&parent=profile.example&autoplay=true&muted=false",
                    ProfileEmbedTarget.Clip => $"https://clips.twitch.tv/embed?clip={Id}&parent=profile.example&autoplay=true&muted=false",
                    _ => $"https://player.twitch.tv/?video={Id}&parent=profile.example&autoplay=true&muted=false",
                },
            _ => string.Empty,
        };
    }
}
