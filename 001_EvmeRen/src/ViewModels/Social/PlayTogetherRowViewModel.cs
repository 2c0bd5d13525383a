/*
 * Wraps one PlayTogetherEntry as a list row, turning its presence, game and last-played time into
 * display strings and shared frozen brushes. The message command hands the row itself to the
 * callback supplied by its owner. Relative-time text is recomputed on every read, so
 * RefreshTimeAgo must be called for bindings to pick up the passing of time.
 */
#nullable enable
using System.Windows.Input;
using System.Windows.Media;
using EvmeRen.Commands;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Social;

namespace EvmeRen.ViewModels.Social
{
    public sealed class PlayTogetherRowViewModel : SocialObservableObject
    {
        private readonly PlayTogetherEntry _entry;
        private readonly Action<PlayTogetherRowViewModel> _onMessage;

        public PlayTogetherRowViewModel(PlayTogetherEntry entry, Action<PlayTogetherRowViewModel> onMessage)
        {
            _entry = entry;
            _onMessage = onMessage;
            MessageCommand = new RelayCommand(() => _onMessage?.Invoke(this));
        }

        public string PublicId => _entry.PublicId;
        public string DisplayName => _entry.DisplayName;
        public string? AvatarPath => _entry.AvatarPath;
        public bool IsPlayingNow => _entry.IsPlayingNow;

        public ICommand MessageCommand { get; }

        /// <summary>
        /// Any presence other than "online" or "away", including null, shows the offline grey.
        /// </summary>
        public Brush PresenceBrush => _entry.Presence switch
        {
            "online" => OnlineBrush,
            "away"   => AwayBrush,
            _        => OfflineBrush,
        };

        public string GameLine
            => string.IsNullOrWhiteSpace(_entry.GameTitle)
                ? Tr("No games played yet")
                : _entry.GameTitle!;

        public bool HasGame => !string.IsNullOrWhiteSpace(_entry.GameTitle);

        /// <summary>
        /// Empty when there is no game, which makes HasStatus hide the line. "Playing now" takes
        /// precedence over the last-played time.
        /// </summary>
        public string StatusText
            => !HasGame ? ""
             : IsPlayingNow ? Tr("Playing now")
             : LastPlayedText;

        public bool HasStatus => StatusText.Length > 0;

        public Brush StatusBrush => IsPlayingNow ? LiveBrush : MutedBrush;
        public Brush LivePipBrush => IsPlayingNow ? LiveBrush : TransparentBrush;

        /// <summary>
        /// A future timestamp gives a negative span and shows "Just now". For example, 90 minutes
        /// ago fails the under-60-minute test, truncates 1.5 hours to 1 and gives "1 hour ago".
        /// Thirty days or more falls back to the local day and month.
        /// </summary>
        public string LastPlayedText
        {
            get
            {
                if (_entry.LastPlayedUtc == null) return "";
                var ago = DateTime.UtcNow - _entry.LastPlayedUtc.Value;
                if (ago.TotalSeconds < 0) return Tr("Just now");
                if (ago.TotalMinutes < 1) return Tr("Just now");
                if (ago.TotalMinutes < 60) { var m = (int)ago.TotalMinutes; return string.Format(m == 1 ? Tr("{0} minute ago") : Tr("{0} minutes ago"), m); }
                if (ago.TotalHours < 24) { var h = (int)ago.TotalHours; return string.Format(h == 1 ? Tr("{0} hour ago") : Tr("{0} hours ago"), h); }
                if (ago.TotalDays < 30) { var d = (int)ago.TotalDays; return string.Format(d == 1 ? Tr("{0} day ago") : Tr("{0} days ago"), d); }
                return DateDisplayHelper.DayMonth(_entry.LastPlayedUtc.Value.ToLocalTime());
            }
        }

        /// <summary>
        /// Only these two properties depend on the clock, so they are the only ones re-raised.
        /// </summary>
        public void RefreshTimeAgo()
        {
            OnPropertyChanged(nameof(LastPlayedText));
            OnPropertyChanged(nameof(StatusText));
        }

        private static string Tr(string key) => LocalizationManager.Tr(key);

        /// <summary>
        /// Frozen brushes can be shared by every row as static instances, and WPF stops tracking
        /// changes on them.
        /// </summary>
        private static readonly Brush LiveBrush     = FrozenBrush("#00C853");
        private static readonly Brush OnlineBrush   = FrozenBrush("#00C853");
        private static readonly Brush AwayBrush     = FrozenBrush("#FFB300");
        private static readonly Brush OfflineBrush  = FrozenBrush("#5A5A5A");
        private static readonly Brush MutedBrush    = FrozenBrush("#8A8A8A");
        private static readonly Brush TransparentBrush = MakeTransparent();

        private static Brush FrozenBrush(string hex)
        {
            var b = new SolidColorBrush((System.Windows.Media.Color)
                System.Windows.Media.ColorConverter.ConvertFromString(hex));
            b.Freeze();
            return b;
        }

        private static Brush MakeTransparent()
        {
            var b = new SolidColorBrush(System.Windows.Media.Colors.Transparent);
            b.Freeze();
            return b;
        }
    }
}
