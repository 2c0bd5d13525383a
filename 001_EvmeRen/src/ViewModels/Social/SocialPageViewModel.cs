/*
 * Backs the social page: the friend lists, the hub deck (feed rows, spotlight, friend board,
 * play-together), the docked conversation and the user's own presence. Friend, presence, message
 * and pin events all lead to RebuildLists. That method recomputes every list from the friend
 * service but refills only the lists whose content signature changed. LoadAsync refreshes the
 * roster and conversations, rebuilds the lists, then fetches the hub snapshot and applies it
 * through ApplyHub on the UI thread. Row buttons reach the page through the callbacks passed to
 * each row, and Dispose unhooks the service events and releases the rows.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using EvmeRen.Commands;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Social;
using EvmeRen.Services.Social;
using EvmeRen.Helpers.Social;

namespace EvmeRen.ViewModels.Social
{
    public sealed partial class SocialPageViewModel : SocialObservableObject, IDisposable
    {
        /// <summary>
        /// All four services are required; the constructor throws ArgumentNullException for a null
        /// one.
        /// </summary>
        private readonly IFriendService _friends;
        private readonly IPresenceService _presence;
        private readonly IMessagingService _messaging;
        private readonly ISocialApiClient _api;

        private bool _isSearching;
        private bool _isLoading;
        private string _selectedTab = "Friends";
        private PresenceStatus _currentStatus = PresenceStatus.Online;
        private string _searchQuery = "";

        public ObservableCollection<FriendListItemViewModel> FriendsList { get; } = new();
        public ObservableCollection<FriendListItemViewModel> PinnedFriends { get; } = new();
        public ObservableCollection<FriendListItemViewModel> IncomingRequests { get; } = new();
        public ObservableCollection<FriendListItemViewModel> OutgoingRequests { get; } = new();
        public ObservableCollection<FriendListItemViewModel> BlockedList { get; } = new();
        public ObservableCollection<FriendListItemViewModel> SearchResults { get; } = new();
        public ObservableCollection<SocialFeedItemViewModel> Feed { get; } = new();
        public ObservableCollection<SocialFeedItemViewModel> RecentlyPlayed { get; } = new();
        public ObservableCollection<SocialFeedItemViewModel> Achievements { get; } = new();
        public ObservableCollection<SocialFeedItemViewModel> Library { get; } = new();
        public ObservableCollection<SocialFeedItemViewModel> Milestones { get; } = new();
        public ObservableCollection<FriendBoardRowViewModel> Board { get; } = new();
        public ObservableCollection<PlayTogetherRowViewModel> PlayTogether { get; } = new();

        /// <summary>
        /// Last signature string per list, keyed by names such as "friends" and "blocked"; read and
        /// written only by SignatureChanged.
        /// </summary>
        private readonly Dictionary<string, string> _listSignatures = new();

        /// <summary>Pinned-conversation state.</summary>
        public bool HasPinnedFriends => PinnedFriends.Count > 0;

        // ---- deck: spotlight ----
        private SocialFeedItemViewModel? _spotlight;
        public SocialFeedItemViewModel? Spotlight
        {
            get => _spotlight;
            private set
            {
                if (!SetField(ref _spotlight, value)) return;
                OnPropertyChanged(nameof(HasSpotlight));
                OnPropertyChanged(nameof(SpotlightEmpty));
            }
        }

        /// <summary>
        /// HasSpotlight and SpotlightEmpty are opposites; the Spotlight setter raises both.
        /// </summary>
        public bool HasSpotlight => _spotlight != null;
        public bool SpotlightEmpty => _spotlight == null;

        // ---- your spot on the friend board (leaderboard = the single source) ----
        private FriendBoardRowViewModel? _selfRow;
        public FriendBoardRowViewModel? SelfRow
        {
            get => _selfRow;
            private set
            {
                if (!SetField(ref _selfRow, value)) return;
                OnPropertyChanged(nameof(HasSelfRow));
                OnPropertyChanged(nameof(NotRanked));
                OnPropertyChanged(nameof(SelfRankPill));
            }
        }

        public bool HasSelfRow => _selfRow != null;
        public bool NotRanked => _selfRow == null;
        /// <summary>
        /// Example: a self row with Rank 7 gives "#7". Not ranked gives an empty string.
        /// </summary>
        public string SelfRankPill => _selfRow is { } ? "#" + _selfRow.Rank : "";

        /// <summary>
        /// These three are copied from the hub snapshot in ApplyHub and feed SelfGapText and
        /// SelfPercentileText.
        /// </summary>
        private int _selfRank;
        private long _gapToNext;
        private double _selfPercentile;

        /// <summary>Jump to the full GameScore board — it shows the same rank in context.</summary>
        public event Action? ViewAllBoardsRequested;

        // ---- docked conversation ----
        private ConversationViewModel? _currentConversation;
        public ConversationViewModel? CurrentConversation
        {
            get => _currentConversation;
            private set
            {
                if (!SetField(ref _currentConversation, value)) return;
                OnPropertyChanged(nameof(HasConversation));
                OnPropertyChanged(nameof(NoConversation));
            }
        }

        public bool HasConversation => _currentConversation != null;
        public bool NoConversation => _currentConversation == null;

        public ICommand SelectTabCommand { get; }
        public ICommand ViewAllBoardsCommand { get; }
        public ICommand SearchCommand { get; }
        public ICommand ShareRankCommand { get; }
        public ICommand CloseConversationCommand { get; }
        /// <summary>
        /// Created in SubscribeToServices with a getter for the current conversation, and disposed
        /// in Dispose.
        /// </summary>
        private EvmeRen.Helpers.Social.MessageActionPushRouter? _actionPushes;

        public SocialPageViewModel(IFriendService friends, IPresenceService presence,
            IMessagingService messaging, ISocialApiClient api)
        {
            _friends = friends ?? throw new ArgumentNullException(nameof(friends));
            _presence = presence ?? throw new ArgumentNullException(nameof(presence));
            _messaging = messaging ?? throw new ArgumentNullException(nameof(messaging));
            _api = api ?? throw new ArgumentNullException(nameof(api));

            // Seeds the status picker from the presence service so it starts in sync.
            _currentStatus = _presence.CurrentStatus;

            // A null parameter selects the Friends tab.
            SelectTabCommand = new RelayCommand(p => SelectedTab = p?.ToString() ?? "Friends");
            ViewAllBoardsCommand = new RelayCommand(() => ViewAllBoardsRequested?.Invoke());
            // SearchAsync catches its own exceptions, so this async lambda never throws into the
            // command.
            SearchCommand = new RelayCommand(async () => await SearchAsync());
            // Must run in the constructor because the message-search commands are declared null!
            // and assigned there.
            InitMessageSearchCommands();
            ShareRankCommand = new RelayCommand(() => ShareRank());
            // Closing just drops the reference; the conversation view model is not disposed here.
            CloseConversationCommand = new RelayCommand(() => CurrentConversation = null);

            // Runs last, after the fields and commands are set, because the event handlers use
            // them.
            SubscribeToServices();
        }

        // ---------------- Labels ----------------

        public string PageTitle => Tr("SOCIAL");
        public string PageSubtitle => Tr("Your gaming world — friends, activity, and where you rank.");
        public string BoardHeader => Tr("FRIEND BOARD");
        public string BoardWindowLabel => Tr("BY GAMESCORE");
        public string RecentlyPlayedHeader => Tr("RECENTLY PLAYED");
        public string AchievementsHeader => Tr("ACHIEVEMENTS");
        public string LibraryHeader => Tr("LIBRARY");
        public string MilestonesHeader => Tr("MILESTONES");
        public string ShareHeader => Tr("SHARE YOUR RANK");
        public string ShareButtonText => Tr("SHARE CARD");
        public string ShareEmptyText => Tr("Play to earn a rank, then share your card.");
        public string SpotlightHeader => Tr("SPOTLIGHT");
        public string PlayTogetherHeader => Tr("PLAY TOGETHER");
        public string MessageButtonText => Tr("MESSAGE");

        // Row empty-state copy.
        public string RecentlyPlayedEmptyText => Tr("No games played recently.");
        public string AchievementsEmptyText => Tr("No unlocks yet.");
        public string LibraryEmptyText => Tr("No games added recently.");
        public string MilestonesEmptyText => Tr("No completions yet.");
        public string PlayTogetherEmptyText => Tr("Add a friend to see what they're playing.");
        public string BoardEmptyText => Tr("Add friends to start a board.");
        public string SpotlightEmptyText => Tr("No unlocks this month — yet.");

        // ---------------- Tabs ----------------

        public string SelectedTab
        {
            get => _selectedTab;
            set
            {
                // The four Is*Tab flags are raised together because at most one of them is true.
                if (!SetField(ref _selectedTab, value)) return;
                OnPropertyChanged(nameof(IsFriendsTab));
                OnPropertyChanged(nameof(IsRequestsTab));
                OnPropertyChanged(nameof(IsBlockedTab));
                OnPropertyChanged(nameof(IsAddTab));
            }
        }

        /// <summary>
        /// Tab names are compared exactly and case-sensitively, so "friends" matches no tab.
        /// </summary>
        public bool IsFriendsTab => _selectedTab == "Friends";
        public bool IsRequestsTab => _selectedTab == "Requests";
        public bool IsBlockedTab => _selectedTab == "Blocked";
        public bool IsAddTab => _selectedTab == "Add";

        /// <summary>
        /// Blank names are ignored, unlike SelectTabCommand, which maps null to "Friends".
        /// </summary>
        public void SelectTab(string tab)
        {
            if (!string.IsNullOrWhiteSpace(tab)) SelectedTab = tab;
        }

        // ---------------- List headers ----------------

        public int FriendCount => FriendsList.Count;
        /// <summary>
        /// Only the lowercase string "online" counts as online.
        /// </summary>
        public int OnlineFriendCount => FriendsList.Count(f => f.Presence == "online");
        /// <summary>
        /// FriendsList holds only unpinned friends, so pinned friends are left out of both numbers.
        /// Example: 3 of 10 online gives "FRIENDS — 3 / 10 ONLINE".
        /// </summary>
        public string FriendsHeader => string.Format(Tr("FRIENDS — {0} / {1} ONLINE"), OnlineFriendCount, FriendCount);

        public bool FriendsEmpty => FriendsList.Count == 0;
        public bool IncomingEmpty => IncomingRequests.Count == 0;
        public bool OutgoingEmpty => OutgoingRequests.Count == 0;
        public bool BlockedEmpty => BlockedList.Count == 0;
        public bool SearchEmpty => SearchResults.Count == 0;

        public string FriendsEmptyText => Tr("No friends yet — add one from the Add tab.");
        public string IncomingEmptyText => Tr("No pending requests.");
        public string OutgoingEmptyText => Tr("No sent requests.");
        public string BlockedEmptyText => Tr("You haven't blocked anyone.");

        public bool IsSearching
        {
            get => _isSearching;
            private set => SetField(ref _isSearching, value);
        }

        public bool IsLoading
        {
            get => _isLoading;
            private set => SetField(ref _isLoading, value);
        }

        // ---------------- Own presence ----------------

        public IReadOnlyList<string> StatusOptions => new[] { Tr("Online"), Tr("Away"), Tr("Invisible"), Tr("Offline") };

        public string SelectedStatusLabel
        {
            // Labels are mapped to statuses by comparing against the localized text, so the picker
            // and StatusFromLabel must use the same Tr keys.
            get => ToLabel(_currentStatus);
            set
            {
                var status = StatusFromLabel(value);
                // An unknown label or the current status changes nothing.
                if (status is null || status.Value == _currentStatus) return;
                _currentStatus = status.Value;
                OnPropertyChanged(nameof(SelectedStatusLabel));
                // The local status and label change before the call, and the task's result is not
                // observed.
                _ = _presence.SetStatusAsync(status.Value);
            }
        }

        private PresenceStatus? StatusFromLabel(string label)
        {
            if (string.IsNullOrWhiteSpace(label)) return null;
            if (label == Tr("Online")) return PresenceStatus.Online;
            if (label == Tr("Away")) return PresenceStatus.Away;
            if (label == Tr("Invisible")) return PresenceStatus.Invisible;
            if (label == Tr("Offline")) return PresenceStatus.Offline;
            return null;
        }

        public string SearchQuery
        {
            get => _searchQuery;
            set
            {
                if (!SetField(ref _searchQuery, value)) return;
                // Every changed value is reported, one per keystroke; the friend search itself
                // runs only through SearchCommand.
                EvmeRen.Services.Career.SearchActivityReporter.Report("social", _searchQuery);
            }
        }

        // ---------------- Board ----------------

        public bool BoardEmpty => Board.Count == 0;
        public bool HasBoard => Board.Count > 0;

        /// <summary>
        /// Example: gap 1500 at rank 4 gives "+1,500 to #3" in an English culture (N0 adds group
        /// separators). A gap of zero or less gives "You're #1".
        /// </summary>
        public string SelfGapText => _gapToNext > 0
            ? string.Format(Tr("+{0} to #{1}"), _gapToNext.ToString("N0"), _selfRank - 1)
            : Tr("You're #1");

        /// <summary>
        /// The "0.#" format keeps at most one decimal: 12.0 shows as "12" and 3.46 as "3.5".
        /// </summary>
        public string SelfPercentileText => string.Format(Tr("Top {0}% globally"), _selfPercentile.ToString("0.#"));

        private static string Tr(string key) => LocalizationManager.Tr(key);

        /// <summary>
        /// Share the user's own leaderboard standing: GameScore rank and percentile.
        /// </summary>
        private void ShareRank()
        {
            var me = _selfRow;
            // Without a board row for the user there is nothing to share.
            if (me == null) return;
            var path = ShareAvatarResolver.ResolveSelfAvatar(null, me.AvatarPath);
            var score = Tr("CareerLeaderboardsTab_LeaderboardScore");
            var content = new Models.Social.ShareContent
            {
                Kind = Models.Social.ShareCardKind.LeaderboardRank,
                Title = SelfRankPill,
                Subtitle = Tr("Share_Subtitle_LeaderboardRank"),
                ImagePath = path,
                PlayerName = string.IsNullOrWhiteSpace(me.DisplayName) ? null : me.DisplayName,
                AccentColorHex = "#00C853",
                CaptionKey = "Share_Caption_LeaderboardRank",
            };
            // Caption placeholders are filled by position: index 0 is the rank and index 1 is the
            // score label.
            content.CaptionArgs.Add(SelfRankPill); // {0} rank
            content.CaptionArgs.Add(score);        // {1} GameScore
            content.Stats.Add(new Models.Social.ShareStatLine(score, me.ScoreText));
            content.Stats.Add(new Models.Social.ShareStatLine(
                Tr("CareerLeaderboardsTab_Percentile"), SelfPercentileText));
            // If no service provider or ShareService is available, the request is silently
            // dropped.
            App.Services?.GetService<Services.Social.ShareService>()?.RequestShare(content);
        }

        // ---------------- Lifecycle ----------------

        private void SubscribeToServices()
        {
            _friends.FriendsChanged += OnFriendsChanged;
            _presence.FriendPresenceChanged += OnFriendPresenceChanged;
            _presence.OwnStatusChanged += OnOwnStatusChanged;
            _messaging.NewMessageReceived += OnNewMessage;
            // A pin from a row's menu moves the row between PinnedFriends and FriendsList.
            ConversationStateRegistry.Changed += RebuildLists;
            _actionPushes = new EvmeRen.Helpers.Social.MessageActionPushRouter(
                _messaging, () => CurrentConversation);
        }

        public void Dispose()
        {
            // Every teardown step shares this one try, and any exception is swallowed.
            try
            {
                _friends.FriendsChanged -= OnFriendsChanged;
                _presence.FriendPresenceChanged -= OnFriendPresenceChanged;
                _presence.OwnStatusChanged -= OnOwnStatusChanged;
                _messaging.NewMessageReceived -= OnNewMessage;
                ConversationStateRegistry.Changed -= RebuildLists;
                _actionPushes?.Dispose();
                _actionPushes = null;
                // Rows hold their own subscriptions and are reused across rebuilds, so they are
                // released here as well.
                DisposeRows(PinnedFriends);
                DisposeRows(FriendsList);
            }
            catch { }
        }

        /// <summary>List rows are reused across syncs, so tearing the page down
        /// must release THEIR subscriptions too (not just the page-level ones).</summary>
        private static void DisposeRows(System.Collections.Generic.IEnumerable<FriendListItemViewModel> rows)
        {
            foreach (var r in rows) r.Dispose();
        }

        /// <summary>Friends roster + conversations + the live social feed (feed failure is non-fatal).</summary>
        public async Task LoadAsync()
        {
            IsLoading = true;
            try
            {
                // Each refresh failure is ignored, so the lists still rebuild from whatever the
                // services already hold.
                try { await _friends.RefreshAsync(); } catch { }
                try { await _messaging.RefreshConversationsAsync(); } catch { }
                RebuildLists();

                // A failed or null hub fetch leaves the deck as it was; the lists are already
                // rebuilt by then.
                var snap = await _api.GetHubAsync();
                if (snap != null) ApplyHub(snap);
            }
            catch { }
            finally
            {
                // IsLoading is cleared on every path, including failures.
                IsLoading = false;
            }
        }

        /// <summary>
        /// Refresh is the same full load.
        /// </summary>
        public Task RefreshAsync() => LoadAsync();

        private void ApplyHub(SocialHubSnapshot snap)
        {
            // OnUi runs synchronously, so the whole deck is replaced before ApplyHub returns.
            OnUi(() =>
            {
                // Play Together rows, in the hub's order.
                PlayTogether.Clear();
                foreach (var pt in snap.PlayTogether)
                {
                    // Each play-together row's action opens the conversation for that row's public
                    // id.
                    PlayTogether.Add(new PlayTogetherRowViewModel(pt,
                        row => OpenConversationByPublicId(row.PublicId)));
                }
                OnPropertyChanged(nameof(PlayTogetherEmpty));

                // Deck rows: categorise the one feed by verb.
                Feed.Clear();
                RecentlyPlayed.Clear();
                Achievements.Clear();
                Library.Clear();
                Milestones.Clear();
                foreach (var item in snap.Feed)
                {
                    // BuildCard also writes the art paths onto the feed item model itself.
                    var card = BuildCard(item);
                    if (card == null) continue;
                    Feed.Add(card);
                    // Items with any other verb appear only in Feed.
                    switch (item.Verb)
                    {
                        case "game_launched":           RecentlyPlayed.Add(card); break;
                        case "achievement_unlocked":    Achievements.Add(card); break;
                        case "game_added":              Library.Add(card); break;
                        case "game_completed":          Milestones.Add(card); break;
                    }
                }
                // Spotlight: the rarest unlock — the smallest rarity percent.
                Spotlight = Achievements
                    .Where(a => a.RarityPercent.HasValue)
                    .OrderBy(a => a.RarityPercent!.Value)
                    .FirstOrDefault();
                // Friend board rows and the user's own standing.
                Board.Clear();
                foreach (var row in snap.Board)
                    Board.Add(new FriendBoardRowViewModel(row));
                _selfRank = snap.SelfRank;
                _gapToNext = snap.GapToNext;
                _selfPercentile = snap.SelfPercentile;
                // SelfRow is the first board row flagged as self; null when the user is not on the
                // board, which makes NotRanked true.
                SelfRow = Board.FirstOrDefault(b => b.IsSelf);
                // The Spotlight and SelfRow setters raise their own flags; this raises the derived
                // deck flags and texts that depend on the collections and copied fields.
                RaiseDeckState();

                // Art after the row/deck raise.
                LoadArt();
            });
        }

        private SocialFeedItemViewModel? BuildCard(SocialFeedItem? item)
        {
            if (item == null) return null;
            // Paths are resolved for every card, including those only shown in Feed.
            item.ObjectImagePath = SocialArtLoaderArt(item, "wide");
            item.ObjectLogoPath = SocialArtLoaderArt(item, "logo");
            return new SocialFeedItemViewModel(item);
        }

        /// <summary>Local game art keyed by the object title; none for achievements.</summary>
        private static string? SocialArtLoaderArt(SocialFeedItem item, string baseName)
            => item.Verb == "achievement_unlocked"
                ? null
                : EvmeRen.Helpers.Imaging.SocialArtLoader.FindGameArtByTitle(item.ObjectTitle, baseName);

        private void RaiseDeckState()
        {
            OnPropertyChanged(nameof(RecentlyPlayedEmpty));
            OnPropertyChanged(nameof(AchievementsEmpty));
            OnPropertyChanged(nameof(LibraryEmpty));
            OnPropertyChanged(nameof(MilestonesEmpty));
            OnPropertyChanged(nameof(PlayTogetherEmpty));
            OnPropertyChanged(nameof(BoardEmpty));
            OnPropertyChanged(nameof(HasBoard));
            OnPropertyChanged(nameof(HasSpotlight));
            OnPropertyChanged(nameof(SelfGapText));
            OnPropertyChanged(nameof(SelfPercentileText));
        }

        public bool RecentlyPlayedEmpty => RecentlyPlayed.Count == 0;
        public bool AchievementsEmpty => Achievements.Count == 0;
        public bool LibraryEmpty => Library.Count == 0;
        public bool MilestonesEmpty => Milestones.Count == 0;
        public bool PlayTogetherEmpty => PlayTogether.Count == 0;

        /// <summary>Resolve game art for every feed card.</summary>
        public void LoadArt()
        {
            // Only cards in Feed are visited, but every deck row's card is also in Feed, so all
            // cards are covered.
            foreach (var card in Feed) card.LoadArt();
        }

        /// <summary>Refresh every card's relative timestamp.</summary>
        public void RefreshTimestamps()
        {
            foreach (var card in Feed) card.RefreshTimeAgo();
            foreach (var pt in PlayTogether) pt.RefreshTimeAgo();
        }

        /// <summary>
        /// Rebuild every list from the services.
        ///
        /// Each list skips its refill when its content signature is unchanged;
        /// a list whose rows changed is rebuilt in full.
        /// </summary>
        private void RebuildLists()
        {
            OnUi(() =>
            {
                var all = _friends.Friends;

                // Only accepted friends, ordered online (2), then away (1), then everything else
                // (0), with ties broken by name ignoring case.
                var accepted = all
                    .Where(f => f.Status == "accepted")
                    .OrderByDescending(f => PresenceRank(f.Presence))
                    .ThenBy(f => f.DisplayName, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Each accepted friend lands in exactly one list, depending on whether the
                // registry has it pinned.
                var pins = accepted.Where(f => ConversationStateRegistry.IsPinned(f.PublicId)).ToList();
                var mainFriends = accepted.Where(f => !ConversationStateRegistry.IsPinned(f.PublicId)).ToList();

                if (SignatureChanged("pinnedFriends", pins.Select(FriendSignature)))
                {
                    // HasPinnedFriends is raised only when the pinned list is refilled.
                    Fill(PinnedFriends, pins.Select(f => Row(f, FriendListItemViewModel.RowKind.Friend)));
                    OnPropertyChanged(nameof(HasPinnedFriends));
                }
                if (SignatureChanged("friends", mainFriends.Select(FriendSignature)))
                    Fill(FriendsList, mainFriends.Select(f => Row(f, FriendListItemViewModel.RowKind.Friend)));

                var incoming = all.Where(f => f.Direction == "incoming" && f.Status == "pending").ToList();
                if (SignatureChanged("incoming", incoming.Select(FriendSignature)))
                    Fill(IncomingRequests, incoming.Select(f => Row(f, FriendListItemViewModel.RowKind.Incoming)));

                var outgoing = all.Where(f => f.Direction == "outgoing" && f.Status == "pending").ToList();
                if (SignatureChanged("outgoing", outgoing.Select(FriendSignature)))
                    Fill(OutgoingRequests, outgoing.Select(f => Row(f, FriendListItemViewModel.RowKind.Outgoing)));

                // Blocked rows are built directly with presence "offline", no unread count and
                // relationship "blocked", plus the same badge and level fields.
                var blocked = _friends.Blocked.ToList();
                if (SignatureChanged("blocked", blocked.Select(BlockedSignature)))
                    Fill(BlockedList, blocked.Select(b => new FriendListItemViewModel(FriendListItemViewModel.RowKind.Blocked,
                        b.PublicId, b.DisplayName, b.AvatarPath, null, "offline", null, 0, "blocked",
                        OnMessage, OnAccept, OnDecline, OnCancel, OnRemove, OnBlock, OnUnblock, OnAdd)
                    {
                        IsPro = b.IsPro, IsFounder = b.IsFounder, IsAdmin = b.IsAdmin, IsModerator = b.IsModerator,
                        Level = b.Level, Prestige = b.Prestige,
                    }));

                // Headers are raised on every rebuild, even when no list changed.
                RaiseListHeaders();
            });
        }

        private bool SignatureChanged(string key, IEnumerable<string> rowSignatures)
        {
            var sig = string.Join("\u001E", rowSignatures);
            // The first call for a key always reports a change, so every list is filled once, even
            // when it is empty.
            if (_listSignatures.TryGetValue(key, out var prev) && prev == sig) return false;
            _listSignatures[key] = sig;
            return true;
        }

        /// <summary>Everything a row bakes for display (identity + state), nothing it reuses.</summary>
        private static string FriendSignature(FriendEntry f) => string.Join('\u001F',
            f.PublicId, f.Status, f.Direction, f.Presence, f.UnreadCount, f.DisplayName,
            f.AvatarPath ?? "", f.LastSeenUtc?.Ticks.ToString() ?? "",
            f.IsPro ? "1" : "0", f.IsFounder ? "1" : "0", f.IsAdmin ? "1" : "0", f.IsModerator ? "1" : "0");

        private static string BlockedSignature(BlockedUser b) => string.Join('\u001F',
            b.PublicId, b.DisplayName, b.AvatarPath ?? "", b.IsPro ? "1" : "0", b.IsFounder ? "1" : "0",
            b.IsAdmin ? "1" : "0", b.IsModerator ? "1" : "0");

        private FriendListItemViewModel Row(FriendEntry e, FriendListItemViewModel.RowKind kind) =>
            FriendListItemViewModel.FromFriend(e, kind,
                OnMessage, OnAccept, OnDecline, OnCancel, OnRemove, OnBlock, OnUnblock, OnAdd);

        private static void Fill(ObservableCollection<FriendListItemViewModel> target, IEnumerable<FriendListItemViewModel> rows)
        {
            // Old rows are disposed before the clear so their subscriptions don't outlive them.
            DisposeRows(target);
            target.Clear();
            foreach (var r in rows) target.Add(r);
        }

        private static int PresenceRank(string presence) => presence switch
        {
            "online" => 2,
            "away" => 1,
            _ => 0
        };

        private void RaiseListHeaders()
        {
            OnPropertyChanged(nameof(FriendCount));
            OnPropertyChanged(nameof(OnlineFriendCount));
            OnPropertyChanged(nameof(FriendsHeader));
            OnPropertyChanged(nameof(FriendsEmpty));
            OnPropertyChanged(nameof(IncomingEmpty));
            OnPropertyChanged(nameof(OutgoingEmpty));
            OnPropertyChanged(nameof(BlockedEmpty));
        }

        /// <summary>
        /// Every call builds a new conversation view model and replaces the current one. For an id
        /// not on the roster, the name falls back to the id, presence to "offline", level to 1 and
        /// prestige to 0.
        /// </summary>
        public void OpenConversationByPublicId(string publicId)
        {
            if (string.IsNullOrEmpty(publicId)) return;
            var entry = _friends.TryGet(publicId);
            CurrentConversation = new ConversationViewModel(_messaging, publicId,
                entry?.DisplayName ?? publicId, entry?.AvatarPath, entry?.Presence ?? "offline")
            {
                // Identity from the roster entry, so the header shows the same badges as the row.
                IsPro = entry?.IsPro ?? false, IsFounder = entry?.IsFounder ?? false, IsAdmin = entry?.IsAdmin ?? false, IsModerator = entry?.IsModerator ?? false,
                Level = entry?.Level ?? 1, Prestige = entry?.Prestige ?? 0,
            };
            // Fire-and-forget; OpenConversationAndJumpAsync waits on IsLoading for this load.
            _ = CurrentConversation.LoadInitialAsync();
        }

        private void OnMessage(FriendListItemViewModel item) => OpenConversationByPublicId(item.PublicId);
        private void OnAccept(FriendListItemViewModel item) => _ = MutateAsync(() => _friends.AcceptAsync(item.PublicId));
        private void OnDecline(FriendListItemViewModel item) => _ = MutateAsync(() => _friends.DeclineAsync(item.PublicId));
        private void OnCancel(FriendListItemViewModel item) => _ = MutateAsync(() => _friends.CancelAsync(item.PublicId));
        private void OnRemove(FriendListItemViewModel item) => _ = MutateAsync(() => _friends.RemoveAsync(item.PublicId));
        private void OnBlock(FriendListItemViewModel item) => _ = MutateAsync(() => _friends.BlockAsync(item.PublicId));
        private void OnUnblock(FriendListItemViewModel item) => _ = MutateAsync(() => _friends.UnblockAsync(item.PublicId));
        /// <summary>
        /// Unlike the other actions, adding updates the row's own sending/sent/failed state.
        /// </summary>
        private void OnAdd(FriendListItemViewModel item) => _ = AddFriendAsync(item);

        private async Task AddFriendAsync(FriendListItemViewModel item)
        {
            // CanAdd keeps a row from sending twice.
            if (item == null || !item.CanAdd) return;
            item.MarkRequestSending();
            try
            {
                var r = await _friends.SendRequestAsync(item.PublicId);
                // A failure whose error counts as already requested is treated as sent. A null
                // result or any other error marks the row as failed.
                if (r != null && (r.Ok || FriendsPageViewModel.IsAlreadyRequested(r.Error))) item.MarkRequestSent();
                else item.MarkRequestFailed();
            }
            catch { item.MarkRequestFailed(); }
        }

        private async Task MutateAsync(Func<Task<SocialActionResult?>> action)
        {
            // The action's result is not inspected, and exceptions are swallowed.
            try { await action(); }
            catch { }
        }

        private async Task SearchAsync()
        {
            var q = _searchQuery?.Trim() ?? "";
            // Same two-character minimum as message search, but with no debounce and only when
            // SearchCommand runs.
            if (q.Length < 2) return;
            IsSearching = true;
            try
            {
                var results = await _friends.SearchAsync(q);
                OnUi(() =>
                {
                    SearchResults.Clear();
                    foreach (var r in results)
                    {
                        // Search rows use presence "offline", zero unread and the relationship the
                        // search returned.
                        SearchResults.Add(new FriendListItemViewModel(FriendListItemViewModel.RowKind.SearchResult,
                            r.PublicId, r.DisplayName, r.AvatarPath, r.CountryCode, "offline", null, 0, r.Relationship,
                            OnMessage, OnAccept, OnDecline, OnCancel, OnRemove, OnBlock, OnUnblock, OnAdd)
                        {
                            IsPro = r.IsPro, IsFounder = r.IsFounder, Level = r.Level, Prestige = r.Prestige,
                        });
                    }
                    // SearchEmpty is raised only after a successful search; on failure the old
                    // results stay.
                    OnPropertyChanged(nameof(SearchEmpty));
                });
            }
            catch { }
            finally
            {
                IsSearching = false;
            }
        }

        /// <summary>
        /// Every friend or presence event triggers a full rebuild; the signatures keep unchanged
        /// lists from being refilled.
        /// </summary>
        private void OnFriendsChanged() => RebuildLists();
        private void OnFriendPresenceChanged(string publicId, string status, DateTime? lastSeen) => RebuildLists();

        // Off the UI thread, own-status changes coalesce into one background-priority hop;
        // the latest status wins.
        private PresenceStatus? _pendingOwnStatus;
        private bool _ownStatusApplyQueued;
        private void OnOwnStatusChanged(PresenceStatus status)
        {
            var d = System.Windows.Application.Current?.Dispatcher;
            if (d is null || d.CheckAccess())
            {
                // On the UI thread, or with no dispatcher, the status is applied at once.
                if (_currentStatus != status)
                {
                    _currentStatus = status;
                    OnPropertyChanged(nameof(SelectedStatusLabel));
                }
                return;
            }
            // Later calls overwrite the pending value before the hop runs. Example: Away then
            // Online arrive off-thread, one hop is queued and it applies Online.
            _pendingOwnStatus = status;
            if (_ownStatusApplyQueued) return;
            _ownStatusApplyQueued = true;
            try
            {
                d.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                {
                    // The flag is cleared before the pending value is read, so a status arriving
                    // during this callback queues a new hop.
                    _ownStatusApplyQueued = false;
                    var s = _pendingOwnStatus;
                    _pendingOwnStatus = null;
                    if (s is { } v)
                    {
                        try
                        {
                            if (_currentStatus != v)
                            {
                                _currentStatus = v;
                                OnPropertyChanged(nameof(SelectedStatusLabel));
                            }
                        }
                        catch { /* teardown race */ }
                    }
                }));
            }
            catch { _ownStatusApplyQueued = false; }
        }
        /// <summary>
        /// Each new message triggers a full rebuild of the lists.
        /// </summary>
        private void OnNewMessage(DirectMessage m) => RebuildLists(); // unread fold onto the roster

        private static string ToLabel(PresenceStatus s) => s switch
        {
            PresenceStatus.Online => Tr("Online"),
            PresenceStatus.Away => Tr("Away"),
            PresenceStatus.Invisible => Tr("Invisible"),
            _ => Tr("Offline")
        };

        /// <summary>
        /// Same dispatch rule as RunOnUiThread: inline when there is no dispatcher or when already
        /// on the UI thread, otherwise a blocking Invoke.
        /// </summary>
        private static void OnUi(Action action)
        {
            var d = System.Windows.Application.Current?.Dispatcher;
            if (d is null || d.CheckAccess()) action();
            else d.Invoke(action);
        }
    }
}
