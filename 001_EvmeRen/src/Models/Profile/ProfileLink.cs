namespace EvmeRen.Models.Profile
{
    /// <summary>One external account/profile the gamer has saved (YouTube channel,
    /// Twitch channel, Twitter/X, Discord invite, Steam profile, GitHub, Kick,
    /// TikTok, Instagram). The <see cref="Label"/> is what the gamer actually sees
    /// as the button text.</summary>
    public sealed class ProfileLink
    {
        /// <summary>
        /// Null url or label become empty strings, so Url and Label are never null. Kind is kept as
        /// given and never checked against the url, which means a mismatched kind simply changes
        /// the colour and glyph.
        /// </summary>
        public ProfileLink(string url, string label, ProfileLinkKind kind)
        {
            Url = url ?? string.Empty;
            Label = label ?? string.Empty;
            Kind = kind;
        }

        /// <summary>The original paste; preserved so the user can see what they
        /// typed.</summary>
        public string Url { get; }

        /// <summary>The button caption; the user can rename any entry.</summary>
        public string Label { get; set; }

        /// <summary>
        /// Any value not listed in the switches below gets the neutral grey and "WWW", so a new
        /// enum member shows up as a generic link until both switches are extended.
        /// </summary>
        public ProfileLinkKind Kind { get; }

        /// <summary>Accent colour for the button tint.</summary>
        public string AccentHex => Kind switch
        {
            ProfileLinkKind.YouTube => "#FF0033",
            ProfileLinkKind.Twitch => "#9146FF",
            ProfileLinkKind.Twitter => "#1D9BF0",
            ProfileLinkKind.Discord => "#5865F2",
            ProfileLinkKind.Steam => "#66C0F4",
            ProfileLinkKind.GitHub => "#E6EDF3",
            ProfileLinkKind.Kick => "#53FC18",
            ProfileLinkKind.TikTok => "#25F4EE",
            ProfileLinkKind.Instagram => "#E1306C",
            _ => "#B4B4B4",
        };

        /// <summary>Small uppercase glyph rendered in the chip when no icon image is
        /// available, so each platform stays recognisable.</summary>
        public string Initial => Kind switch
        {
            ProfileLinkKind.YouTube => "YT",
            ProfileLinkKind.Twitch => "TW",
            ProfileLinkKind.Twitter => "X",
            ProfileLinkKind.Discord => "DC",
            ProfileLinkKind.Steam => "ST",
            ProfileLinkKind.GitHub => "GH",
            ProfileLinkKind.Kick => "KK",
            ProfileLinkKind.TikTok => "TT",
            ProfileLinkKind.Instagram => "IG",
            _ => "WWW",
        };
    }
}
