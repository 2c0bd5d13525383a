/*
 * Loads the player's referral status from the server and exposes it to a WPF invite dialog as
 * counters, progress labels, a share link and a roster of invited friends. LoadAsync fetches a
 * snapshot off the UI thread, then applies it on the dispatcher thread. ApplySnapshot copies the
 * values into fields, rebuilds the Friends rows through MapFriend, and raises change notifications
 * for every bound property. The raw friend list is cached so that a language change can rebuild
 * the rows, because each row holds text that was already translated. Until a snapshot arrives, the
 * per-invite and cap values keep their defaults.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Referrals;
using EvmeRen.Services.Server;
using EvmeRen.ViewModels.Social;
using MediaBrush = System.Windows.Media.SolidColorBrush;
using MediaColor = System.Windows.Media.Color;

namespace EvmeRen.ViewModels.Dialogs
{
    public sealed class InviteFriendViewModel : SocialObservableObject
    {
        /// <summary>
        /// Phase controls only the ShareUrl placeholder text. Loading shows the "preparing" text;
        /// Failed, or Loaded without a usable URL, shows the error text.
        /// </summary>
        private enum LoadPhase { Loading, Loaded, Failed }

        /// <summary>
        /// These five settings stay at their defaults unless a snapshot supplies a positive value.
        /// The earned counters below start at zero and are always overwritten by a snapshot.
        /// </summary>
        private int _rewardPerInvite = 500;
        private int _gsPerInvite = 5;
        private int _xpPerInvite = 100;
        private int _maxInvites = 20;
        private int _crCap = 10000;
        private int _invitesRewarded = 0;
        private int _crEarned = 0;
        private int _gsEarned = 0;
        private int _xpEarned = 0;
        private int _proMonthsStacked = 0;
        private bool _hasRealShareUrl;
        private string _shareUrl = string.Empty;
        private LoadPhase _phase = LoadPhase.Loading;

        public ObservableCollection<InvitedFriendItem> Friends { get; } = new ObservableCollection<InvitedFriendItem>();

        /// <summary>
        /// Cached copy of the last snapshot's friends, used to rebuild the localized rows. It stays
        /// empty until the first successful load.
        /// </summary>
        private IReadOnlyList<ReferralFriend> _lastFriends = Array.Empty<ReferralFriend>();

        public InviteFriendViewModel()
        {
            // Roster rows bake translated text (Initials, StatusLabel, SummaryLine);
            // re-derive them from the cached snapshot when the language changes.
            LanguageChangeListener.Attach(this, RelocalizeRoster);
        }

        private void RelocalizeRoster()
        {
            // With no cached friends there is nothing to rebuild. Friends is already empty in that
            // case, so returning early leaves the roster consistent.
            if (_lastFriends.Count == 0) return;
            Friends.Clear();
            // The current reward value is passed in so the rebuilt "+N CR" chips match the
            // counters.
            foreach (var f in _lastFriends) Friends.Add(MapFriend(f, _rewardPerInvite));
        }

        public int RewardPerInvite => _rewardPerInvite;
        public int GsPerInvite => _gsPerInvite;
        public int XpPerInvite => _xpPerInvite;
        public int MaxInvites => _maxInvites;
        public int CrCap => _crCap;
        public int InvitesRewarded => _invitesRewarded;
        public int CrEarned => _crEarned;
        public int GsEarned => _gsEarned;
        public int XpEarned => _xpEarned;
        public int ProMonthsStacked => _proMonthsStacked;

        /// <summary>
        /// There are three cases: a real URL, the loading placeholder, or the error text. A Loaded
        /// snapshot with a blank URL falls to the error text because the phase is no longer
        /// Loading.
        /// </summary>
        public string ShareUrl => _hasRealShareUrl
            ? (_shareUrl ?? string.Empty)
            : _phase == LoadPhase.Loading
                ? LocalizationManager.Tr("Preparing your personal invite link…")
                : LocalizationManager.Tr("We couldn't load your invite link — check your connection or sign in.");

        /// <summary>
        /// Only a real URL can be copied, so the placeholder or error text is never put on the
        /// clipboard.
        /// </summary>
        public bool CanCopyLink => _hasRealShareUrl;

        /// <summary>
        /// "N0" adds culture group separators. For example, 2500 earned against a cap of 10000
        /// reads "2,500 / 10,000 CR" in en-US.
        /// </summary>
        public string CrProgressLabel =>
            string.Format(LocalizationManager.Tr("{0} / {1} CR"),
                _crEarned.ToString("N0"), _crCap.ToString("N0"));

        public string InviteProgressLabel =>
            string.Format(LocalizationManager.Tr("{0} of {1} invites rewarded"), _invitesRewarded, _maxInvites);

        /// <summary>
        /// A zero or negative cap gives 0.0 instead of dividing by zero. Otherwise 2500 of 10000
        /// gives 0.25.
        /// </summary>
        public double CrProgressFraction => _crCap <= 0 ? 0.0 : (double)_crEarned / _crCap;

        /// <summary>
        /// This is a lazy filter over Friends that is re-run on each enumeration. RaiseAll notifies
        /// it so bound lists re-query after a reload.
        /// </summary>
        public IEnumerable<InvitedFriendItem> ProFriends
        {
            get
            {
                foreach (var f in Friends)
                    if (f.GotPro) yield return f;
            }
        }

        public string ProTotalLabel =>
            _proMonthsStacked == 1 ? LocalizationManager.Tr("1 month") : string.Format(LocalizationManager.Tr("{0} months"), _proMonthsStacked);

        /// <summary>
        /// Any failure in the fetch becomes the Failed state rather than an exception.
        /// Dispatcher.Invoke is synchronous, so the task completes only after the state has been
        /// applied.
        /// </summary>
        public async Task LoadAsync()
        {
            ReferralSnapshot snap = null;
            try
            {
                var client = new ReferralClient();
                snap = await client.GetAsync();
            }
            catch
            {
                // Swallow — leave snap null, the null-branch below shows the failed state.
                snap = null;
            }

            // Application.Current is null when no WPF application is running; the result is then
            // applied on the current thread.
            var disp = System.Windows.Application.Current?.Dispatcher;
            if (disp == null)
            {
                if (snap != null) ApplySnapshot(snap);
                else MarkFailed();
                return;
            }

            // The Friends collection and the notifications are updated on the UI thread, which
            // bound collections need.
            disp.Invoke(() =>
            {
                if (snap != null)
                {
                    ApplySnapshot(snap);
                }
                else
                {
                    MarkFailed();
                }
            });
        }

        /// <summary>
        /// Only the phase changes here. Counters, the share URL and the roster loaded earlier keep
        /// their values, and only the link properties are re-announced.
        /// </summary>
        private void MarkFailed()
        {
            _phase = LoadPhase.Failed;
            OnPropertyChanged(nameof(ShareUrl));
            OnPropertyChanged(nameof(CanCopyLink));
        }

        /// <summary>
        /// Non-positive settings keep the previous value. For example, MaxInvites 0 leaves it at
        /// 20. The earned counters are copied exactly as received.
        /// </summary>
        private void ApplySnapshot(ReferralSnapshot s)
        {
            // Partial / malformed snapshot → keep each existing default for a non-positive value.
            _rewardPerInvite = s.RewardPerInvite > 0 ? s.RewardPerInvite : _rewardPerInvite;
            _gsPerInvite = s.GsPer > 0 ? s.GsPer : _gsPerInvite;
            _xpPerInvite = s.XpPer > 0 ? s.XpPer : _xpPerInvite;
            _maxInvites = s.MaxInvites > 0 ? s.MaxInvites : _maxInvites;
            _crCap = s.CrCap > 0 ? s.CrCap : _crCap;
            _invitesRewarded = s.InvitesRewarded;
            _crEarned = s.CrEarned;
            _gsEarned = s.GsEarned;
            _xpEarned = s.XpEarned;
            _proMonthsStacked = s.ProMonthsStacked;
            _phase = LoadPhase.Loaded;

            // A whitespace-only URL counts as missing. The phase is already Loaded at this point,
            // so ShareUrl shows the error text.
            if (!string.IsNullOrWhiteSpace(s.ShareUrl))
            {
                _shareUrl = s.ShareUrl;
                _hasRealShareUrl = true;
            }
            else
            {
                _shareUrl = string.Empty;
                _hasRealShareUrl = false;
            }

            // A null friend list is treated as empty. The cache is set before the rows are built,
            // so later relocalization uses this same list.
            _lastFriends = s.Friends ?? Array.Empty<ReferralFriend>();
            Friends.Clear();
            foreach (var f in _lastFriends)
            {
                Friends.Add(MapFriend(f, _rewardPerInvite));
            }

            // Notifications are raised only after every field is set, so bindings never see a
            // half-applied snapshot.
            RaiseAll();
        }

        private void RaiseAll()
        {
            // Every property shown to bindings must be listed here, including computed ones. A
            // derived property added without an entry here would show stale values after a load.
            foreach (var name in new[]
            {
                nameof(RewardPerInvite), nameof(GsPerInvite), nameof(XpPerInvite), nameof(MaxInvites),
                nameof(CrCap), nameof(InvitesRewarded), nameof(CrEarned), nameof(GsEarned), nameof(XpEarned),
                nameof(ProMonthsStacked),
                nameof(ShareUrl), nameof(CanCopyLink), nameof(CrProgressLabel), nameof(InviteProgressLabel),
                nameof(CrProgressFraction), nameof(ProFriends), nameof(ProTotalLabel)
            })
            {
                OnPropertyChanged(name);
            }
        }

        /// <summary>
        /// Builds one roster row. Reward and Pro chip texts are empty strings when they don't
        /// apply, so the view can treat empty as hidden.
        /// </summary>
        private static InvitedFriendItem MapFriend(ReferralFriend f, int rewardPerInvite)
        {
            var green = FrozenBrush(0, 200, 83);      // #00C853
            var amber = FrozenBrush(255, 179, 0);     // approx amber
            var grey = FrozenBrush(138, 147, 166);    // muted

            // The local function reads f and the three brushes, and returns the summary, label,
            // colour and progress together.
            var (summary, status, statusBrush, progress) = deriveStatus();

            return new InvitedFriendItem
            {
                Name = f.Name,
                Initials = InitialsOf(f.Name),
                AvatarBrush = AvatarBrushFor(f.Name),
                PlatformsLinked = f.PlatformsLinked,
                GamesAdded = f.GamesAdded,
                SummaryLine = summary,
                StatusLabel = status,
                StatusBrush = statusBrush,
                IsRewarded = f.IsRewarded,
                RewardChipText = f.IsRewarded ? string.Format(LocalizationManager.Tr("+{0} CR"), rewardPerInvite) : string.Empty,
                GotPro = f.GotPro,
                ProChipText = f.GotPro ? string.Format(LocalizationManager.Tr("{0} mo Pro"), f.ProMonths) : string.Empty,
                ProMonths = f.ProMonths,
                Progress = progress,
            };

            (string Summary, string Status, MediaBrush StatusBrush, double Progress) deriveStatus()
            {
                // A rewarded friend takes precedence whatever their counts are, and shows full
                // progress. Linked platforms without a reward give 0.7. Anything else gives 0.4.
                if (f.IsRewarded)
                {
                    // Only the platform count gets a singular form; the games count is always
                    // formatted with the plural text.
                    string s = f.PlatformsLinked == 1
                        ? string.Format(LocalizationManager.Tr("1 platform · {0} games added"), f.GamesAdded)
                        : string.Format(LocalizationManager.Tr("{0} platforms · {1} games added"), f.PlatformsLinked, f.GamesAdded);
                    return (s, LocalizationManager.Tr("Rewarded"), green, 1.0);
                }
                if (f.PlatformsLinked > 0)
                {
                    return (
                        LocalizationManager.Tr("Linked a platform · add games to unlock your reward"),
                        LocalizationManager.Tr("Almost there"),
                        amber,
                        0.7);
                }
                return (
                    LocalizationManager.Tr("Signed up · link a platform to unlock your reward"),
                    LocalizationManager.Tr("Signed up"),
                    grey,
                    0.4);
            }
        }

        /// <summary>
        /// Blank names, and names containing '@', get "?". Multi-part names take the first letter
        /// of the first two tokens, so "jane_doe" gives "JD". Single-part names take up to two
        /// characters, so "Zed" gives "ZE" and "x" gives "X".
        /// </summary>
        private static string InitialsOf(string name)
        {
            string trimmed = (name ?? string.Empty).Trim();
            if (trimmed.Length == 0 || trimmed.Contains('@'))
                return "?";

            string[] tokens = trimmed.Split(new[] { ' ', '.', '_', '-' }, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length >= 2)
            {
                char first = char.ToUpperInvariant(tokens[0][0]);
                char second = char.ToUpperInvariant(tokens[1][0]);
                return $"{first}{second}".Trim();
            }

            // single token: first two chars upper
            return trimmed.Length >= 2 ? trimmed.Substring(0, 2).ToUpperInvariant() : trimmed.ToUpperInvariant();
        }

        /// <summary>
        /// The same name always gives the same colour. A null or empty name hashes to 0 and gets
        /// the first palette entry. For "A", the hash is 65, and 65 % 6 = 5 selects the last entry.
        /// </summary>
        private static MediaBrush AvatarBrushFor(string name)
        {
            // Deterministic-but-varied: hash folded into a fixed friendly palette.
            var palette = new (byte, byte, byte)[]
            {
                (76, 139, 245),   // #4C8BF5
                (176, 92, 240),   // #B05CF0
                (30, 200, 142),   // #1EC88E
                (224, 84, 107),   // #E0546B
                (240, 122, 60),   // #F07A3C
                (60, 184, 200),   // #3CB8C8
            };

            int hash = 0;
            foreach (char c in (name ?? string.Empty))
                hash = unchecked(hash * 31 + c) & int.MaxValue;

            var (r, g, b) = palette[hash % palette.Length];
            return FrozenBrush(r, g, b);
        }

        /// <summary>
        /// Freeze makes the brush immutable, which lets WPF share it across threads without change
        /// tracking.
        /// </summary>
        private static MediaBrush FrozenBrush(byte r, byte g, byte b)
        {
            var brush = new MediaBrush(MediaColor.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }
    }
}
