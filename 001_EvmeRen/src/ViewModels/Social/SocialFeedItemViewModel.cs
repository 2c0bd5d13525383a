/*
 * Presents one social feed event as a card. It copies the fields of SocialFeedItem, then derives
 * verb phrases, relative time, a rarity badge, an accent colour and artwork. Achievement events
 * take their title and glyph from SocialAchievementNames rather than the raw object title. Artwork
 * is not loaded by the constructor: LoadArt loads it once on demand and tries a remote banner when
 * no local one exists. RaiseArt then re-notifies every art-dependent flag, so the view can switch
 * between banner, logo, glyph and gradient fallback. TimeAgoText changes only when RefreshTimeAgo
 * is called.
 */
#nullable enable
using System.Windows.Media;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.Social;
using EvmeRen.Models.Social;

namespace EvmeRen.ViewModels.Social
{
    public sealed class SocialFeedItemViewModel : SocialObservableObject
    {
        /// <summary>
        /// A percentage strictly below this counts as rare and switches the accent to gold. For
        /// example, 4.5 is rare and 10 is not.
        /// </summary>
        private const double RareThresholdPercent = 10.0;

        private readonly string _verb;

        private System.Windows.Media.ImageSource? _bannerArt;

        private System.Windows.Media.Imaging.BitmapImage? _logoArt;
        /// <summary>
        /// Set before any loading starts, so LoadArt does its work at most once, even when that
        /// work throws.
        /// </summary>
        private bool _artLoaded;

        private readonly string? _achievementGlyph;
        private readonly string? _achievementKey;
        private readonly string  _rawObjectTitle;

        public SocialFeedItemViewModel(SocialFeedItem m)
        {
            Id = m.Id;
            ActorPublicId = m.ActorPublicId ?? "";
            ActorDisplayName = string.IsNullOrWhiteSpace(m.ActorDisplayName)
                                ? ActorPublicId
                                : m.ActorDisplayName;
            ActorAvatarPath = m.ActorAvatarPath;
            _rawObjectTitle = m.ObjectTitle ?? "";
            ObjectImagePath = m.ObjectImagePath;
            ObjectImageUrl = m.ObjectImageUrl;
            ObjectLogoPath = m.ObjectLogoPath;
            Detail = m.Detail;
            RarityPercent = m.RarityPercent;
            CreatedUtc = m.CreatedUtc;
            Platform = m.Platform;
            _verb = m.Verb ?? "";
            _achievementKey = m.AchievementKey;
            // Only achievement events get a glyph, with a trophy as the default when the key has
            // no icon. A non-null glyph hides the text fallback on the art tile.
            if (_verb == "achievement_unlocked")
                _achievementGlyph = SocialAchievementNames.ResolveIcon(m.AchievementKey) ?? "🏆";
        }

        public long Id { get; }
        public string ActorPublicId { get; }
        public string ActorDisplayName { get; }
        public string? ActorAvatarPath { get; }

        /// <summary>
        /// Recomputed on each read, so the "an achievement" fallback follows the current language.
        /// </summary>
        public string ObjectTitle =>
            _verb == "achievement_unlocked"
                ? (SocialAchievementNames.Resolve(_achievementKey) ?? Tr("an achievement"))
                : _rawObjectTitle;
        public string? ObjectImagePath { get; }
        public string? ObjectImageUrl { get; }
        public string? ObjectLogoPath { get; }
        public string? Detail { get; }
        public double? RarityPercent { get; }
        public System.DateTime CreatedUtc { get; }
        public string? Platform { get; }

        public System.Windows.Media.ImageSource? BannerArt => _bannerArt;
        public System.Windows.Media.Imaging.BitmapImage? LogoArt => _logoArt;
        public bool HasBanner => _bannerArt != null;
        public bool HasLogo => _logoArt != null;
        /// <summary>
        /// The title text is shown only while no logo image stands in for it.
        /// </summary>
        public bool ShowTitleText => _logoArt == null && !string.IsNullOrWhiteSpace(ObjectTitle);
        /// <summary>
        /// Shown only when neither a banner nor an achievement glyph fills the tile.
        /// </summary>
        public bool ShowArtFallbackTitle => _bannerArt == null && _achievementGlyph == null && !string.IsNullOrWhiteSpace(ObjectTitle);

        public string? AchievementGlyph => _achievementGlyph;
        public bool ShowAchievementGlyph => _bannerArt == null && _achievementGlyph != null;

        /// <summary>
        /// Drops a " - " suffix only when more than four characters come before it. "Halo 3 - ODST"
        /// becomes "Halo 3", while "Doom - Eternal" (dash at index 4) stays whole.
        /// </summary>
        public string ArtTileTitle
        {
            get
            {
                var t = ObjectTitle ?? "";
                var idx = t.IndexOf(" - ", System.StringComparison.Ordinal);
                if (idx > 4) t = t.Substring(0, idx);
                return t.Trim();
            }
        }

        /// <summary>
        /// Hashes the title, or the public id when the title is empty, with a multiply-by-31 hash.
        /// The hash is masked to stay non-negative, so the modulo always picks a valid pair. For
        /// "AB": 65, then 65*31+66 = 2081, and 2081 % 6 = 5, which picks the last gradient. A new
        /// frozen brush is built on every read.
        /// </summary>
        public Brush FallbackBrush
        {
            get
            {
                var t = string.IsNullOrEmpty(ObjectTitle) ? ActorPublicId : ObjectTitle;
                int h = 0;
                foreach (char c in t) h = (h * 31 + c) & 0x7fffffff;
                var pair = FallbackGradients[h % FallbackGradients.Length];
                var b = new System.Windows.Media.LinearGradientBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(pair[0]),
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(pair[1]),
                    new System.Windows.Point(0, 0), new System.Windows.Point(1, 1));
                b.Freeze();
                return b;
            }
        }

        /// <summary>
        /// Local banner and logo load synchronously and are announced at once. The remote banner is
        /// requested only when there is no local banner and a URL is present, and it is not
        /// awaited. An exception leaves any art not yet assigned as null.
        /// </summary>
        public void LoadArt()
        {
            if (_artLoaded) return;
            _artLoaded = true;
            try
            {
                _bannerArt = EvmeRen.Helpers.Imaging.SocialArtLoader.LoadBanner(ObjectImagePath);
                _logoArt = EvmeRen.Helpers.Imaging.SocialArtLoader.LoadLogo(ObjectLogoPath);
                RaiseArt();

                if (_bannerArt == null && !string.IsNullOrWhiteSpace(ObjectImageUrl))
                    _ = LoadRemoteBannerAsync(ObjectImageUrl!);
            }
            catch { }
        }

        /// <summary>
        /// A null result keeps the current state. Otherwise the banner is replaced and every art
        /// flag is raised again.
        /// </summary>
        private async System.Threading.Tasks.Task LoadRemoteBannerAsync(string url)
        {
            try
            {
                var img = await EvmeRen.ViewModels.Pages.AvatarUrlToImageConverter.GetOrLoadAsync(url);
                if (img == null) return;
                _bannerArt = img;
                RaiseArt();
            }
            catch { }
        }

        /// <summary>
        /// The art fields have no setters, so every property that reads them has to be raised here
        /// by hand.
        /// </summary>
        private void RaiseArt()
        {
            OnPropertyChanged(nameof(BannerArt));
            OnPropertyChanged(nameof(LogoArt));
            OnPropertyChanged(nameof(HasBanner));
            OnPropertyChanged(nameof(HasLogo));
            OnPropertyChanged(nameof(ShowTitleText));
            OnPropertyChanged(nameof(ShowArtFallbackTitle));
            OnPropertyChanged(nameof(ShowAchievementGlyph));
        }

        /// <summary>
        /// Produces the phrase that follows the actor name in ActorLine. Any unknown verb,
        /// including an empty one, reads "was active in".
        /// </summary>
        public string VerbText
        {
            get
            {
                switch (_verb)
                {
                    case "game_launched":
                        return Tr("played");
                    case "achievement_unlocked":
                        return Tr("unlocked");
                    case "game_added":
                        return Tr("added");
                    case "game_completed":
                        return Tr("completed");
                    case "now_playing":
                        return Tr("is playing");
                    case "rank_climbed":
                        return Tr("climbed the leaderboard in");
                    case "speedrun_pb":
                        return Tr("set a personal best in");
                    case "playtime_milestone":
                        return Tr("hit a playtime milestone in");
                    case "friend_added":
                        return Tr("made a new friend");
                    case "level_up":
                        return Tr("reached a new level");
                    default:
                        return Tr("was active in");
                }
            }
        }

        /// <summary>
        /// Compact labels used by DeckActorLine, with "active" for unknown verbs.
        /// </summary>
        public string ShortVerbText
        {
            get
            {
                switch (_verb)
                {
                    case "game_launched":
                        return Tr("played");
                    case "now_playing":
                        return Tr("playing");
                    case "achievement_unlocked":
                        return Tr("unlocked");
                    case "game_added":
                        return Tr("added");
                    case "game_completed":
                        return Tr("completed");
                    case "rank_climbed":
                        return Tr("climbed");
                    case "speedrun_pb":
                        return Tr("new best");
                    case "playtime_milestone":
                        return Tr("milestone");
                    case "friend_added":
                        return Tr("new friend");
                    case "level_up":
                        return Tr("levelled up");
                    default:
                        return Tr("active");
                }
            }
        }

        public string ActorLine => ActorDisplayName + " " + VerbText;

        public string DeckActorLine => ActorDisplayName + " · " + ShortVerbText;

        public bool IsLive => _verb == "now_playing";
        public bool HasRarity => RarityPercent.HasValue && RarityPercent.Value > 0;
        /// <summary>
        /// Formats with "0.#", so 12.34 becomes "TOP 12.3%" using the current culture's decimal
        /// separator.
        /// </summary>
        public string RarityBadgeText => RarityPercent.HasValue
            ? string.Format(Tr("TOP {0}%"), RarityPercent.Value.ToString("0.#"))
            : "";
        public bool IsRare => RarityPercent.HasValue && RarityPercent.Value < RareThresholdPercent;

        private static readonly Brush RareBrush = FrozenBrush("#FFD24A");
        private static readonly Brush NormalBrush = FrozenBrush("#00C853");
        public Brush AccentBrush => IsRare ? RareBrush : NormalBrush;

        private static readonly string[][] FallbackGradients = new[]
        {
            new[] { "#1B3A5C", "#0A1622" },
            new[] { "#2E1B4E", "#120A1E" },
            new[] { "#0F3D2E", "#061710" },
            new[] { "#4E2A1B", "#1E0F0A" },
            new[] { "#3D1B33", "#170A14" },
            new[] { "#1B3D3D", "#0A1717" },
        };
        public bool HasDetail => !string.IsNullOrEmpty(Detail);

        /// <summary>
        /// A future CreatedUtc also shows "just now". For example, 3 days and 5 hours gives "3d
        /// ago", and from 7 days on the local day and month are shown instead.
        /// </summary>
        public string TimeAgoText
        {
            get
            {
                var ago = System.DateTime.UtcNow - CreatedUtc;
                if (ago.TotalMinutes < 1) return Tr("just now");
                if (ago.TotalMinutes < 60) return string.Format(Tr("{0}m ago"), (int)ago.TotalMinutes);
                if (ago.TotalHours < 24) return string.Format(Tr("{0}h ago"), (int)ago.TotalHours);
                if (ago.TotalDays < 7) return string.Format(Tr("{0}d ago"), (int)ago.TotalDays);
                return EvmeRen.Helpers.DateDisplayHelper.DayMonth(CreatedUtc.ToLocalTime());
            }
        }

        /// <summary>
        /// Only the time text depends on the clock, so it is the only property raised.
        /// </summary>
        public void RefreshTimeAgo() => OnPropertyChanged(nameof(TimeAgoText));

        private static string Tr(string key) => LocalizationManager.Tr(key);

        private static Brush FrozenBrush(string hex)
        {
            var b = new SolidColorBrush((System.Windows.Media.Color)
                System.Windows.Media.ColorConverter.ConvertFromString(hex));
            b.Freeze();
            return b;
        }
    }
}
