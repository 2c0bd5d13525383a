using System.Collections.Generic;

namespace EvmeRen.Models.Profile
{
    /// <summary>
    /// Everything a user can customise on their profile, serialised as a single JSON
    /// document.
    /// </summary>
    public sealed class ProfileCustomizationState
    {
        /// <summary>File format version — bumped on incompatible changes so old saves
        /// can be migrated by the loader instead of silently misread.</summary>
        public int Version { get; set; } = 1;

        // ---------- APPEARANCE ----------

        /// <summary>Theme colour name.</summary>
        public string? AccentColor { get; set; }

        /// <summary>Overall corner rounding of profile cards.</summary>
        public string? CornerStyle { get; set; }

        /// <summary>Everything / Trimmed / Minimal preset.</summary>
        public string? Density { get; set; }

        /// <summary>Banner preset (Full art / Compact / Thin strip / Hidden).</summary>
        public string? BannerStyle { get; set; }

        /// <summary>Hero column width as a share of the page; null → the default balance.</summary>
        public double? HeroWidthFraction { get; set; }

        /// <summary>Display-name text size multiplier; null → the default.</summary>
        public double? NameScale { get; set; }

        /// <summary>Profile background mode.</summary>
        public string? BackgroundMode { get; set; }

        /// <summary>Solid-fill hex (only meaningful when <see cref="BackgroundMode"/> = Color).</summary>
        public string? BackgroundColor { get; set; }

        /// <summary>Second gradient stop hex (only meaningful when <see cref="BackgroundMode"/> = Gradient).</summary>
        public string? BackgroundColorTwo { get; set; }

        /// <summary>Optional local image path for image backgrounds.</summary>
        public string? BackgroundImagePath { get; set; }

        /// <summary>Remote image URL fallback for image backgrounds.</summary>
        public string? BackgroundImageUrl { get; set; }

        /// <summary>0..1 dim multiplier applied on top of the background layer (makes busy
        /// backgrounds readable). Null → the default.</summary>
        public double? BackgroundDim { get; set; }

        // ---------- HERO ----------

        public string? BannerImagePath { get; set; }
        /// <summary>
        /// Remote banner image address, kept beside the local path in the same way as the
        /// background and rig photo pairs. Both are nullable, and which one wins when both are set
        /// is left to whoever reads the state.
        /// </summary>
        public string? BannerImageUrl { get; set; }
        /// <summary>Shows/hides the rank badge above the avatar. Null → shown (the default).</summary>
        public bool? ShowRankBadge { get; set; }
        /// <summary>Rank badge size (Small/Medium/Large); null → Medium.</summary>
        public string? BadgeSize { get; set; }
        /// <summary>Cosmetic title under the display name; null/empty → hidden.</summary>
        public string? Tagline { get; set; }
        /// <summary>The achievement title shown on the profile; null/empty → none.</summary>
        public string? EquippedTitle { get; set; }
        /// <summary>Shows/hides the next-milestone progress line under the hero.
        /// Null → shown (the default).</summary>
        public bool? ShowLevel { get; set; }

        // ---------- PLATFORMS ----------

        /// <summary>Whether non-Steam platforms (Epic, GOG, …) show on the profile;
        /// null → the default (on).</summary>
        public bool? ShowPlatforms { get; set; }

        /// <summary>Whether the online presence is shown on the profile; null → the default.</summary>
        public bool? ShowPresence { get; set; }

        // ---------- PRIVACY & CONTENT ----------

        /// <summary>Single Hide↔Show switch for every profile panel ("Hide" = private,
        /// "Show" = public); null → the default (Show).</summary>
        public string? Privacy { get; set; }

        /// <summary>Mastery chart type (Radar/Bars/Doughnut); null → radar.</summary>
        public string? MasteryChart { get; set; }
        /// <summary>How many months the activity heatmap shows; null → the default.</summary>
        public int? ActivityRangeMonths { get; set; }

        /// <summary>Opt-in: contribute your anonymised activity to the community
        /// pulse. Null → off.</summary>
        public bool? ShareActivity { get; set; }

        /// <summary>Panel keys hidden on the profile. Null/empty → everything shown.</summary>
        public List<string>? HiddenFields { get; set; }

        /// <summary>Activity Digest mode ("Range" or "Day"); null → the default.</summary>
        public string? ActivityDigest { get; set; }

        /// <summary>The pinned achievement the hero Spotlight clip shows; null → the default.</summary>
        public string? SpotlightClip { get; set; }

        /// <summary>Display name for the hardware rig panel; null/empty → the field is hidden.</summary>
        public string? RigName { get; set; }

        /// <summary>Optional local rig photo path.</summary>
        public string? RigPhotoPath { get; set; }

        /// <summary>Remote rig photo URL fallback.</summary>
        public string? RigPhotoUrl { get; set; }

        // ---------- CURATION ----------

        /// <summary>Achievement keys pinned to the top of the Gallery, in order.</summary>
        public List<string>? PinnedUnlocks { get; set; }

        /// <summary>Profile zones the user has collapsed. A null/empty list keeps
        /// every zone open.</summary>
        public List<string>? HiddenPanels { get; set; }

        /// <summary>Saved drag order of the movable showcase panels; null/empty → the
        /// default order.</summary>
        public List<string>? PanelOrder { get; set; }

        // ---------- LINKS & VIDEOS ----------

        /// <summary>External profile links (YouTube, Twitch, …) the user has saved.</summary>
        public List<SavedLink>? Links { get; set; }

        /// <summary>Embedded media entries the user wants on their profile (YouTube /
        /// Twitch videos, Twitch clips).</summary>
        public List<SavedEmbed>? Embeds { get; set; }

        /// <summary>One saved external profile link.</summary>
        public sealed class SavedLink
        {
            /// <summary>The profile URL (YouTube / Twitch / Twitter / …).</summary>
            public string? Url { get; set; }

            /// <summary>The user's chosen button label.</summary>
            public string? Label { get; set; }
        }

        /// <summary>One saved embed: the user's original URL plus the title they want
        /// shown (or null to let the profile page fall back to a generic caption).</summary>
        public sealed class SavedEmbed
        {
            /// <summary>
            /// The address exactly as the user pasted it. The serialised document never stores the
            /// resolved platform id, kind or target, so whoever loads it has to parse this string
            /// again to rebuild a ProfileEmbed.
            /// </summary>
            public string? Url { get; set; }
            /// <summary>
            /// Null means the profile page falls back to a generic caption. After loading into
            /// ProfileEmbed, a null title becomes an empty string, so that fallback has to treat
            /// empty the same as null.
            /// </summary>
            public string? Title { get; set; }
        }
    }
}
