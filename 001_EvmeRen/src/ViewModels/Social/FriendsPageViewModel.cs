/*
 * Presents the friends page: accepted friends split into pinned, online and offline lists,
 * incoming and outgoing requests, blocked users, friend search, and one open direct-message
 * conversation. Data comes from the friend, presence and messaging services. Their events and pin
 * changes all funnel into RebuildLists, which runs on the UI thread, sorts and splits the entries,
 * and replaces a section's rows only when that section's signature has changed. Row buttons call
 * back into handlers here, which run service mutations, confirm destructive ones, and open or
 * close the conversation. Dispose must be called to detach every subscription, including the
 * static pin-registry event.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using EvmeRen.Commands;
using EvmeRen.Models.Social;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.Social;
using EvmeRen.Services.Social;
using EvmeRen.Views.Dialogs;

namespace EvmeRen.ViewModels.Social;

/// <summary>
/// Drives the friends/DM page: tabbed lists (Friends / Requests /
/// Blocked), search-to-add, and the current conversation. Wires itself to the
/// Friend/Presence/Messaging services for live updates, and re-raises
/// CollectionChanged-derived computed properties so headers and empty-states
/// stay in sync.
/// </summary>
public sealed class FriendsPageViewModel : SocialObservableObject, IDisposable
{
    /// <summary>
    /// Injected services, read for data and subscribed to for change events; the subscriptions made
    /// in the constructor are removed in Dispose.
    /// </summary>
    private readonly IFriendService    _friends;
    private readonly IPresenceService  _presence;
    private readonly IMessagingService _messaging;

    // Signature of the last-applied list contents, keyed by section, so a
    // rebuild that arrives for an unchanged list doesn't replace the rows
    // (clear + re-add) and doesn't churn avatar loads. See SignatureChanged.
    private readonly Dictionary<string, string> _listSignatures = [];

    // ── State ─────────────────────────────────────────────────────────
    private string _selectedTab = "Friends";
    /// <summary>
    /// Raw text as typed; callers trim it, and both SearchCommand and RunSearchAsync need at least
    /// 2 characters after trimming.
    /// </summary>
    private string _searchQuery = "";
    private bool _isSearching;
    /// <summary>
    /// Set after the first completed search and never cleared, so NoSearchResults stays false until
    /// a search has actually returned.
    /// </summary>
    private bool _searched;
    /// <summary>
    /// Local mirror of the user's own status that backs SelectedStatusLabel; seeded from the
    /// presence service and kept in step by OnOwnStatusChanged.
    /// </summary>
    private PresenceStatus _currentStatus = PresenceStatus.Online;
    private ConversationViewModel? _currentConversation;
    /// <summary>
    /// Created in the constructor with a getter lambda, so each push sees whichever conversation is
    /// open at that moment, not the one open at construction.
    /// </summary>
    private readonly MessageActionPushRouter _actionPushes;
    /// <summary>
    /// Makes Dispose idempotent: a second call returns before touching any event or row.
    /// </summary>
    private bool _disposed;

    public FriendsPageViewModel(IFriendService friends,
                                IPresenceService presence,
                                IMessagingService messaging)
    {
        _friends   = friends;
        _presence  = presence;
        _messaging = messaging;

        // A null parameter falls back to "Friends", so the tab never becomes null.
        SelectTabCommand       = new RelayCommand(p => SelectedTab = p?.ToString() ?? "Friends");
        // CanExecute mirrors RunSearchAsync's guard: " a " trims to "a" (length 1), so the command
        // is disabled; "ab" enables it.
        SearchCommand          = new AsyncRelayCommand(_ => RunSearchAsync(),
                                  _ => _searchQuery.Trim().Length >= 2);
        CloseConversationCommand = new RelayCommand(() => CurrentConversation = null);

        // Status is read before subscribing, so the dropdown starts on the service's current value
        // instead of the Online default.
        _currentStatus = _presence.CurrentStatus;

        // Every handler wired here must have a matching removal in Dispose, or the services keep
        // this view model reachable.
        _friends.FriendsChanged     += OnFriendsChanged;
        _friends.RequestReceived    += OnRequestReceived;
        _presence.FriendPresenceChanged += OnFriendPresenceChanged;
        _presence.OwnStatusChanged  += OnOwnStatusChanged;
        _messaging.NewMessageReceived += OnNewMessage;
        _messaging.ReceiptUpdated     += OnReceiptUpdated;
        // A pin from a row's menu moves the row between PinnedFriends and the other lists.
        ConversationStateRegistry.Changed += RebuildLists;

        // Routes message-action pushes with access to the open
        // conversation; disposed with this view model.
        _actionPushes = new MessageActionPushRouter(
            _messaging,
            () => CurrentConversation);
    }

    /// <summary>
    /// Releases subscriptions and per-row resources (avatar images).
    /// </summary>
    public void Dispose()
    {
        // The flag is set before any work, so an exception part-way through still leaves later
        // calls as no-ops.
        if (_disposed) return;
        _disposed = true;

        try
        {
            // The static ConversationStateRegistry.Changed event holds a reference to this
            // instance until it is removed, which is why the removal sits in this list.
            _friends.FriendsChanged         -= OnFriendsChanged;
            _friends.RequestReceived        -= OnRequestReceived;
            _presence.FriendPresenceChanged -= OnFriendPresenceChanged;
            _presence.OwnStatusChanged      -= OnOwnStatusChanged;
            _messaging.NewMessageReceived   -= OnNewMessage;
            _messaging.ReceiptUpdated       -= OnReceiptUpdated;
            ConversationStateRegistry.Changed -= RebuildLists;
            _actionPushes?.Dispose();

            // Rows may own avatar images; this releases the rows left in every list, search
            // results included.
            DisposeRows(PinnedFriends);
            DisposeRows(FriendsList);
            DisposeRows(OnlineFriends);
            DisposeRows(OfflineFriends);
            DisposeRows(IncomingRequests);
            DisposeRows(OutgoingRequests);
            DisposeRows(BlockedList);
            DisposeRows(SearchResults);
        }
        catch { /* best effort */ }
    }

    private static void DisposeRows(IEnumerable<FriendListItemViewModel> rows)
    {
        foreach (var r in rows) r.Dispose();
    }

    /// <summary>
    /// Unpinned accepted friends, sorted by RebuildLists; OnlineFriends and OfflineFriends hold
    /// these same row objects split by presence.
    /// </summary>
    public ObservableCollection<FriendListItemViewModel> FriendsList { get; } = new();
    /// <summary>Online friends subset, also used by the FRIENDS — X / Y ONLINE header.</summary>
    public ObservableCollection<FriendListItemViewModel> OnlineFriends { get; } = new();
    public ObservableCollection<FriendListItemViewModel> OfflineFriends { get; } = new();
    public ObservableCollection<FriendListItemViewModel> PinnedFriends { get; } = new();
    public ObservableCollection<FriendListItemViewModel> IncomingRequests { get; } = new();
    public ObservableCollection<FriendListItemViewModel> OutgoingRequests { get; } = new();
    public ObservableCollection<FriendListItemViewModel> BlockedList { get; } = new();

    public ObservableCollection<FriendListItemViewModel> SearchResults { get; } = new();

    /// <summary>
    /// Raised only when the pinned section is refilled in RebuildLists.
    /// </summary>
    public bool HasPinnedFriends => PinnedFriends.Count > 0;

    // ── Selection options ────────────────────────────────────────────
    // Options for the status dropdown.
    public IReadOnlyList<string> StatusOptions => new[]
    {
        LocalizationManager.Tr("Online"),
        LocalizationManager.Tr("Away"),
        LocalizationManager.Tr("Invisible"),
        LocalizationManager.Tr("Offline"),
    };

    // ── Bindings ─────────────────────────────────────────────────────

    public string SelectedTab
    {
        get => _selectedTab;
        set
        {
            // SetField returns false for an unchanged value, so re-selecting the current tab
            // raises nothing and leaves the help context alone.
            if (SetField(ref _selectedTab, value))
            {
                // Derived tab flags drive a row of source-bound RadioButtons.
                // Raise them from the same notification that changes
                // SelectedTab.
                OnPropertyChanged(nameof(IsFriendsTab));
                OnPropertyChanged(nameof(IsRequestsTab));
                OnPropertyChanged(nameof(IsBlockedTab));

                // F1 help follows the visible sub-tab.
                try
                {
                    // The Friends tab maps to the help key "list" (matched case-insensitively);
                    // any other tab name is passed through as is, and any failure from the help
                    // provider is ignored.
                    EvmeRen.Helpers.Help.HelpContextProvider.SetTab(
                        "friends", string.Equals(value, "Friends", StringComparison.OrdinalIgnoreCase) ? "list" : value);
                }
                catch { }
            }
        }
    }

    /// <summary>
    /// Exact, case-sensitive comparisons, so only the literal tab names "Friends", "Requests" and
    /// "Blocked" light a RadioButton.
    /// </summary>
    public bool IsFriendsTab  => _selectedTab == "Friends";
    public bool IsRequestsTab => _selectedTab == "Requests";
    public bool IsBlockedTab  => _selectedTab == "Blocked";

    /// <summary>
    /// Pinned friends are kept out of OnlineFriends and OfflineFriends, so the total adds all three
    /// lists. With 2 pinned (1 online), 3 online and 4 offline, FriendCount is 9.
    /// </summary>
    public int FriendCount => PinnedFriends.Count + OnlineFriends.Count + OfflineFriends.Count;
    /// <summary>
    /// Pinned rows are counted by their own Presence. In the example above, 3 + 1 gives 4 online
    /// and 4 + 1 gives 5 offline; an "away" pinned row counts as offline.
    /// </summary>
    public int OnlineFriendCount => OnlineFriends.Count + PinnedFriends.Count(f => f.Presence == "online");
    public int OfflineFriendCount => OfflineFriends.Count + PinnedFriends.Count(f => f.Presence != "online");
    public string FriendsHeader => string.Format(LocalizationManager.Tr("FRIENDS — {0} / {1} ONLINE"), OnlineFriendCount, FriendCount);
    public string FriendsOfflineHeader => string.Format(LocalizationManager.Tr("FRIENDS — {0} / {1} OFFLINE"), OfflineFriendCount, FriendCount);
    public bool HasOfflineFriends => OfflineFriends.Count > 0;
    public bool HasOnlineFriends  => OnlineFriends.Count  > 0;
    public bool FriendsEmpty      => FriendCount == 0;
    public bool IncomingEmpty     => IncomingRequests.Count == 0;
    public bool OutgoingEmpty     => OutgoingRequests.Count == 0;
    public bool BlockedEmpty      => BlockedList.Count == 0;
    /// <summary>
    /// True only after a finished search with zero rows, so the empty-state text shows neither
    /// before the first search nor while one is running.
    /// </summary>
    public bool NoSearchResults   => _searched && !_isSearching && SearchResults.Count == 0;

    public string SelectedStatusLabel
    {
        get => ToLabel(_currentStatus);
        set
        {
            // The label is mapped back through the localized strings; a label matching none of
            // them becomes Online.
            var target = FromLabel(value);
            // This equality check also absorbs the echo: when OnOwnStatusChanged later reports the
            // same status, nothing is raised again.
            if (target == _currentStatus) return;
            _currentStatus = target;
            OnPropertyChanged(nameof(SelectedStatusLabel));
            // Local state and the binding update at once; the service call runs without being
            // awaited, and its result or failure is not observed here.
            _ = _presence.SetStatusAsync(target);
        }
    }

    public string SearchQuery
    {
        get => _searchQuery;
        set
        {
            // Nothing else runs when the text is unchanged. Otherwise the command manager
            // re-evaluates SearchCommand's CanExecute, since WPF does not watch _searchQuery
            // itself.
            if (!SetField(ref _searchQuery, value)) return;
            CommandManager.InvalidateRequerySuggested();

            // Report this keystroke for search activity.
            EvmeRen.Services.Career.SearchActivityReporter.Report("friends", _searchQuery);
        }
    }

    public bool IsSearching
    {
        get => _isSearching;
        private set => SetField(ref _isSearching, value);
    }

    public ConversationViewModel? CurrentConversation
    {
        get => _currentConversation;
        private set
        {
            // HasConversation and NoConversation are computed from the field, so they are raised
            // here whenever the conversation is replaced or cleared.
            if (SetField(ref _currentConversation, value))
            {
                OnPropertyChanged(nameof(HasConversation));
                OnPropertyChanged(nameof(NoConversation));
            }
        }
    }

    public bool HasConversation => _currentConversation is not null;
    public bool NoConversation  => _currentConversation is null;

    // ── Commands ─────────────────────────────────────────────────────

    public ICommand SelectTabCommand { get; }
    public ICommand SearchCommand { get; }
    public ICommand CloseConversationCommand { get; }

    public async Task LoadAsync()
    {
        // The two refreshes run in sequence, and the lists are built only after both have
        // completed.
        await _friends.RefreshAsync();
        await _messaging.RefreshConversationsAsync();
        RebuildLists();
    }

    public void SelectTab(string tab)
    {
        SelectedTab = tab;
    }

    /// <summary>Open (and select) the conversation for a friend by
    /// public id. Falls back to the public id as display name and
    /// "offline" presence when the friend isn't known.</summary>
    public void OpenConversationByPublicId(string publicId)
    {
        // Null or empty ids are ignored, so no conversation opens without a target.
        if (string.IsNullOrEmpty(publicId)) return;
        var f = _friends.TryGet(publicId);
        // An unknown friend gets the id as display name, no avatar, "offline" presence, no badges,
        // Level 1 and Prestige 0.
        var displayName = f?.DisplayName ?? publicId;
        var avatarPath  = f?.AvatarPath;
        var presence    = f?.Presence ?? "offline";

        // Switch to the Friends tab so the side rail is visible
        // alongside the conversation, then select the friend.
        SelectedTab = "Friends";
        // A new ConversationViewModel is built on each call, with badges copied from the friend
        // entry when one exists.
        var vm = new ConversationViewModel(_messaging, publicId, displayName, avatarPath, presence);
        vm.IsPro   = f?.IsPro   ?? false;
        vm.IsFounder = f?.IsFounder ?? false;
        vm.IsAdmin = f?.IsAdmin ?? false;
        vm.IsModerator = f?.IsModerator ?? false;
        vm.Level = f?.Level ?? 1;
        vm.Prestige = f?.Prestige ?? 0;
        // The conversation is published before its history loads; LoadInitialAsync runs without
        // being awaited.
        CurrentConversation = vm;
        _ = vm.LoadInitialAsync();
    }

    private void RebuildLists()
    {
        // Everything below reads services and writes bound collections, so it runs through OnUi.
        // When called from the UI thread, as by OnFriendPresenceChanged, it runs inline.
        OnUi(() =>
        {
            // Friends with status "accepted" are ordered by PresenceRank, highest first, then by
            // name ignoring case. For al (online), Ann (away), Bob (online) and Cy (offline) the
            // order is al, Bob, Ann, Cy.
            var all = _friends.Friends;

            // ── Friends tab: Online ▸ Away ▸ Offline, alphabetical within ──
            var items = all
                .Where(f => f.Status == "accepted")
                .OrderByDescending(f => PresenceRank(f.Presence))
                .ThenBy(f => f.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // The sorted list is split by the pin registry, so each section keeps the
            // presence-then-name order.
            var pinned = items
                .Where(f => ConversationStateRegistry.IsPinned(f.PublicId))
                .ToList();
            var unpinned = items
                .Where(f => !ConversationStateRegistry.IsPinned(f.PublicId))
                .ToList();

            // Only replace a section's rows when its contents actually changed
            // (compared on a value signature), so a no-op refresh leaves the
            // bound rows — and their loaded avatars — alone.
            if (SignatureChanged("pinnedFriends", pinned.Select(FriendSignature)))
            {
                Fill(PinnedFriends, pinned.Select(f => Row(f, FriendListItemViewModel.RowKind.Friend)));
                OnPropertyChanged(nameof(HasPinnedFriends));
            }

            if (SignatureChanged("friends", unpinned.Select(FriendSignature)))
            {
                Fill(FriendsList, unpinned.Select(f => Row(f, FriendListItemViewModel.RowKind.Friend)));
                // The online/offline subsets are filled only after FriendsList, so they hold the
                // freshly built row objects instead of creating new ones.
                Fill(OnlineFriends, FriendsList.Where(f => f.Presence == "online"));
                Fill(OfflineFriends, FriendsList.Where(f => f.Presence != "online"));
                OnPropertyChanged(nameof(HasOnlineFriends));
                OnPropertyChanged(nameof(HasOfflineFriends));
            }

            // ── Requests tab ──
            var incomingAll = all.Where(f => f.Direction == "incoming" && f.Status == "pending").ToList();
            if (SignatureChanged("incoming", incomingAll.Select(FriendSignature)))
                Fill(IncomingRequests, incomingAll.Select(f => Row(f, FriendListItemViewModel.RowKind.Incoming)));

            var outgoingAll = all.Where(f => f.Direction == "outgoing" && f.Status == "pending").ToList();
            if (SignatureChanged("outgoing", outgoingAll.Select(FriendSignature)))
                Fill(OutgoingRequests, outgoingAll.Select(f => Row(f, FriendListItemViewModel.RowKind.Outgoing)));

            // ── Blocked tab ──
            var blocked = _friends.Blocked.ToList();
            if (SignatureChanged("blocked", blocked.Select(BlockedSignature)))
                Fill(BlockedList, blocked.Select(b => new FriendListItemViewModel(
                    FriendListItemViewModel.RowKind.Blocked,
                    b.PublicId, b.DisplayName, b.AvatarPath, null, "offline",
                    null, 0, "blocked",
                    onMessage: OnMessage, onAccept: OnAccept, onDecline: OnDecline,
                    onCancel: OnCancel, onRemove: OnRemove, onBlock: OnBlock,
                    onUnblock: OnUnblock, onAdd: OnAdd)
                {
                    IsPro = b.IsPro, IsFounder = b.IsFounder,
                    IsAdmin = b.IsAdmin, IsModerator = b.IsModerator,
                }));

            // Runs on every rebuild, even when no section changed, because the counts read several
            // lists.
            RaiseListHeaders();
        });
    }

    /// <summary>True when the section's content differs from the last one
    /// applied (and records the new content). The key scopes the comparison
    /// to one section.</summary>
    private bool SignatureChanged(string key, IEnumerable<string> rowSignatures)
    {
        // Rows are joined with the ASCII record separator and fields with the unit separator, so
        // row and field boundaries stay distinct unless a value contains those control characters.
        var signature = string.Join('\u001E', rowSignatures);
        // A matching previous signature skips the section. A key seen for the first time always
        // counts as changed and is stored.
        if (_listSignatures.TryGetValue(key, out var prev) && prev == signature)
            return false;
        _listSignatures[key] = signature;
        return true;
    }

    /// <summary>
    /// Only these fields decide whether a friend section is refilled. A change in UnreadCount, say
    /// from 0 to 1, rebuilds the section; a change only in fields not listed, such as Level or
    /// Prestige, leaves the existing rows in place.
    /// </summary>
    private static string FriendSignature(FriendEntry f) => string.Join('\u001F',
        f.PublicId, f.Status, f.Direction, f.Presence, f.UnreadCount, f.DisplayName,
        f.AvatarPath ?? "", f.LastSeenUtc?.Ticks.ToString() ?? "",
        f.IsPro ? "1" : "0", f.IsFounder ? "1" : "0",
        f.IsAdmin ? "1" : "0", f.IsModerator ? "1" : "0");

    /// <summary>
    /// The blocked-list equivalent of FriendSignature, covering identity, name, avatar and badge
    /// flags.
    /// </summary>
    private static string BlockedSignature(BlockedUser b) => string.Join('\u001F',
        b.PublicId, b.DisplayName, b.AvatarPath ?? "",
        b.IsPro ? "1" : "0", b.IsFounder ? "1" : "0",
        b.IsAdmin ? "1" : "0", b.IsModerator ? "1" : "0");

    /// <summary>
    /// Every friend-kind row gets the same handler set, and the row itself decides which of its
    /// buttons apply to its kind.
    /// </summary>
    private FriendListItemViewModel Row(FriendEntry e, FriendListItemViewModel.RowKind kind) =>
        FriendListItemViewModel.FromFriend(e, kind,
            onMessage: OnMessage, onAccept: OnAccept, onDecline: OnDecline,
            onCancel: OnCancel, onRemove: OnRemove, onBlock: OnBlock,
            onUnblock: OnUnblock, onAdd: OnAdd);

    /// <summary>
    /// All computed header and empty-state properties are raised together, since any list change
    /// can affect several of them.
    /// </summary>
    private void RaiseListHeaders()
    {
        OnPropertyChanged(nameof(FriendCount));
        OnPropertyChanged(nameof(OnlineFriendCount));
        OnPropertyChanged(nameof(OfflineFriendCount));
        OnPropertyChanged(nameof(FriendsHeader));
        OnPropertyChanged(nameof(FriendsOfflineHeader));
        OnPropertyChanged(nameof(HasOnlineFriends));
        OnPropertyChanged(nameof(HasOfflineFriends));
        OnPropertyChanged(nameof(FriendsEmpty));
        OnPropertyChanged(nameof(IncomingEmpty));
        OnPropertyChanged(nameof(OutgoingEmpty));
        OnPropertyChanged(nameof(BlockedEmpty));
    }

    // ── Row → action handlers ────────────────────────────────────────

    private void OnMessage(FriendListItemViewModel item)
    {
        // Avoid disposing & rebuilding the conversation when the user
        // clicks "Message" on the same friend whose conversation is
        // already open.
        if (_currentConversation is not null
            && string.Equals(_currentConversation.PublicId, item.PublicId, StringComparison.OrdinalIgnoreCase))
            return;

        var vm = new ConversationViewModel(
            _messaging,
            item.PublicId,
            item.DisplayName,
            item.AvatarPath,
            item.Presence)
        {
            IsPro = item.IsPro,
            IsFounder = item.IsFounder,
            IsAdmin = item.IsAdmin,
            IsModerator = item.IsModerator,
            Level = item.Level,
            Prestige = item.Prestige,
        };
        CurrentConversation = vm;
        _ = vm.LoadInitialAsync();
    }

    /// <summary>
    /// Accept, decline, cancel and unblock act without a confirmation step; the list itself is not
    /// edited here and changes only when RebuildLists runs again.
    /// </summary>
    private void OnAccept(FriendListItemViewModel item) =>
        _ = RunMutationAsync(() => _friends.AcceptAsync(item.PublicId), "accept");

    private void OnDecline(FriendListItemViewModel item) =>
        _ = RunMutationAsync(() => _friends.DeclineAsync(item.PublicId), "decline");

    private void OnCancel(FriendListItemViewModel item) =>
        _ = RunMutationAsync(() => _friends.CancelAsync(item.PublicId), "cancel");

    private void OnUnblock(FriendListItemViewModel item) =>
        _ = RunMutationAsync(() => _friends.UnblockAsync(item.PublicId), "unblock");

    private void OnRemove(FriendListItemViewModel item)
    {
        // Remove asks first; anything other than Yes leaves the friendship and any open
        // conversation untouched.
        var confirm = DarkMessageBox.Show(
            string.Format(LocalizationManager.Tr("Remove {0} from your friends? This removes the friendship for both of you."), item.DisplayName),
            LocalizationManager.Tr("Remove Friend"),
            MessageBoxButton.YesNo,
            MessageBoxImage.None);
        if (confirm != MessageBoxResult.Yes) return;
        // An open conversation with the removed friend is closed before the request is sent, so
        // the panel doesn't stay on a friendship that is being removed. OnBlock does the same.
        if (_currentConversation is not null
            && string.Equals(_currentConversation.PublicId, item.PublicId, StringComparison.OrdinalIgnoreCase))
            CurrentConversation = null;
        _ = RunMutationAsync(() => _friends.RemoveAsync(item.PublicId), "remove");
    }

    private void OnBlock(FriendListItemViewModel item)
    {
        var confirm = DarkMessageBox.Show(
            string.Format(LocalizationManager.Tr("Block {0}? They will be removed from your friends and cannot message or add you. They are not told."), item.DisplayName),
            LocalizationManager.Tr("Block User"),
            MessageBoxButton.YesNo,
            MessageBoxImage.None);
        if (confirm != MessageBoxResult.Yes) return;
        if (_currentConversation is not null
            && string.Equals(_currentConversation.PublicId, item.PublicId, StringComparison.OrdinalIgnoreCase))
            CurrentConversation = null;
        _ = RunMutationAsync(() => _friends.BlockAsync(item.PublicId), "block");
    }

    private void OnAdd(FriendListItemViewModel item) =>
        _ = AddFriendAsync(item);

    private async Task AddFriendAsync(FriendListItemViewModel? item)
    {
        // Rows that can't be added are ignored, so repeated clicks on an already sending or sent
        // row are no-ops.
        if (item is null || !item.CanAdd) return;
        // The row is marked as sending before the await, so its state changes while the request is
        // still in flight.
        item.MarkRequestSending();

        SocialActionResult r;
        try
        {
            r = await _friends.SendRequestAsync(item.PublicId);
        }
        catch
        {
            item.MarkRequestFailed();
            DarkMessageBox.Show(
                LocalizationManager.Tr("Couldn't send the friend request — check your connection."),
                LocalizationManager.Tr("Add Friend"),
                MessageBoxButton.OK, MessageBoxImage.None);
            return;
        }

        // A failed result whose error reads as "already requested" is shown as sent; any other
        // error resets the row and shows a mapped message.
        if (!r.Ok)
        {
            // A race (e.g. a second add of someone) can land on "already sent"
            // — that's effectively success, not an error.
            if (IsAlreadyRequested(r.Error))
            {
                item.MarkRequestSent();
                return;
            }

            item.MarkRequestFailed();
            DarkMessageBox.Show(
                FriendlyError(r.Error),
                LocalizationManager.Tr("Add Friend"),
                MessageBoxButton.OK, MessageBoxImage.None);
            return;
        }

        // After success the search is re-run. If the query has since been cut below 2 characters,
        // RunSearchAsync returns early and the row keeps its sent mark.
        item.MarkRequestSent();
        // Refresh search results so the row's state reconciles to 'outgoing'.
        await RunSearchAsync();
    }

    /// <summary>
    /// This is a case-insensitive substring test: "request_already_sent" or
    /// "pending_request_exists" match, while a null or empty error never does.
    /// </summary>
    internal static bool IsAlreadyRequested(string? error) =>
        !string.IsNullOrEmpty(error)
        && (error.Contains("already", StringComparison.OrdinalIgnoreCase)
            || error.Contains("pending", StringComparison.OrdinalIgnoreCase)
            || error.Contains("exists", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Only a completed result with Ok false produces a dialog, using FriendlyError with the
    /// "Friends" title. The verb argument isn't read in this method.
    /// </summary>
    private async Task RunMutationAsync(Func<Task<SocialActionResult>> action, string verb)
    {
        try
        {
            var r = await action();
            // Exceptions from the action are caught below, so a failed call shows no dialog.
            if (!r.Ok)
            {
                DarkMessageBox.Show(
                    FriendlyError(r.Error),
                    LocalizationManager.Tr("Friends"),
                    MessageBoxButton.OK, MessageBoxImage.None);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Public, so it can be called directly as well as through SearchCommand and AddFriendAsync.
    /// </summary>
    public async Task RunSearchAsync()
    {
        var q = _searchQuery.Trim();
        // Same 2-character trimmed minimum as the command's CanExecute.
        if (q.Length < 2) return;

        // The flag is set before the await so NoSearchResults stays false while the request runs.
        IsSearching = true;
        try
        {
            var results = await _friends.SearchAsync(q);
            OnUi(() =>
            {
                // The server's relationship value is passed to each row, and every result shows
                // "offline" because search results carry no presence.
                Fill(SearchResults, results.Select(r => new FriendListItemViewModel(
                    FriendListItemViewModel.RowKind.SearchResult,
                    r.PublicId, r.DisplayName, r.AvatarPath, r.CountryCode,
                    "offline", null, 0, r.Relationship,
                    onMessage: OnMessage,
                    onAccept:  OnAccept,
                    onDecline: OnDecline,
                    onCancel:  OnCancel,
                    onRemove:  OnRemove,
                    onBlock:   OnBlock,
                    onUnblock: OnUnblock,
                    onAdd:     OnAdd)
                {
                    IsPro = r.IsPro,
                    IsFounder = r.IsFounder,
                    IsAdmin = r.IsAdmin,
                    IsModerator = r.IsModerator,
                }));
                // Set inside the UI callback, after the results are in place, so NoSearchResults
                // sees the new count together with the flag.
                _searched = true;
                OnPropertyChanged(nameof(NoSearchResults));
            });
        }
        finally
        {
            // Runs even when SearchAsync throws, leaving the previous results in place, and raises
            // NoSearchResults again because it depends on IsSearching.
            IsSearching = false;
            OnPropertyChanged(nameof(NoSearchResults));
        }
    }

    // ── Service event handlers ───────────────────────────────────────

    private void OnFriendsChanged()
    {
        RebuildLists();
    }

    private void OnRequestReceived(FriendEntry e)
    {
    }

    private void OnFriendPresenceChanged(string publicId, string status, DateTime? lastSeen)
    {
        // In-place update of the row so the bound ObservableCollection
        // still notifies the presence-dot style.
        OnUi(() =>
        {
            // Only FriendsList and PinnedFriends are searched; the online and offline subsets
            // share FriendsList's row objects, so updating one row covers both.
            var row = FriendsList.FirstOrDefault(f => string.Equals(f.PublicId, publicId, StringComparison.OrdinalIgnoreCase))
                   ?? PinnedFriends.FirstOrDefault(f => string.Equals(f.PublicId, publicId, StringComparison.OrdinalIgnoreCase));
            if (row is not null)
            {
                // LastSeenUtc is kept when the event sends no value.
                row.Presence = status;
                if (lastSeen is not null) row.LastSeenUtc = lastSeen;
            }
            // Also propagate to the open conversation (its header chip).
            if (_currentConversation is not null
                && string.Equals(_currentConversation.PublicId, publicId, StringComparison.OrdinalIgnoreCase))
            {
                _currentConversation.UpdatePresence(status);
            }
            // Recount ONLINE / OFFLINE since one moved categories.
            RebuildLists();
            // These four are also raised by RaiseListHeaders inside RebuildLists; they are raised
            // again here after the in-place row update.
            OnPropertyChanged(nameof(OnlineFriendCount));
            OnPropertyChanged(nameof(OfflineFriendCount));
            OnPropertyChanged(nameof(FriendsHeader));
            OnPropertyChanged(nameof(FriendsOfflineHeader));
        });
    }

    private void OnOwnStatusChanged(PresenceStatus status)
    {
        OnUi(() =>
        {
            // Matches the setter's check, so an echo of a status the user just chose raises
            // nothing.
            if (_currentStatus == status) return;
            _currentStatus = status;
            OnPropertyChanged(nameof(SelectedStatusLabel));
        });
    }

    private void OnNewMessage(DirectMessage m)
    {
        // Delegate to the open conversation VM (if any).
        if (_currentConversation is not null
            && string.Equals(_currentConversation.PublicId, m.FromPublicId, StringComparison.OrdinalIgnoreCase))
        {
            // Only a message from the open conversation's friend is forwarded here; messages from
            // anyone else are not handled in this class.
            _currentConversation.AppendIncoming(m);
        }
    }

    private void OnReceiptUpdated(long conversationId, long upToMessageId, bool isRead)
    {
        // Forward to the open conversation, if any.
        _currentConversation?.ApplyReceipt(conversationId, upToMessageId, isRead);
    }

    // ── Misc helpers ─────────────────────────────────────────────────

    private static void Fill(
        ObservableCollection<FriendListItemViewModel> target,
        IEnumerable<FriendListItemViewModel> rows)
    {
        // Each row can own an avatar image — dispose the old rows before
        // replacing them.
        foreach (var old in target) old.Dispose();
        // Old rows are disposed before Clear, while the collection still references them; rows are
        // then added one by one, which raises one notification per row.
        target.Clear();
        foreach (var r in rows) target.Add(r);
    }

    /// <summary>
    /// Any presence other than "online" or "away", including unknown values, ranks with offline at
    /// 0.
    /// </summary>
    private static int PresenceRank(string presence) => presence switch
    {
        "online" => 2,
        "away"   => 1,
        _        => 0,
    };

    /// <summary>
    /// Any other enum value shows as the Online label.
    /// </summary>
    private static string ToLabel(PresenceStatus s) => s switch
    {
        PresenceStatus.Online    => LocalizationManager.Tr("Online"),
        PresenceStatus.Away      => LocalizationManager.Tr("Away"),
        PresenceStatus.Invisible => LocalizationManager.Tr("Invisible"),
        PresenceStatus.Offline   => LocalizationManager.Tr("Offline"),
        _                        => LocalizationManager.Tr("Online"),
    };

    /// <summary>
    /// Matching compares against the current localized strings, so it holds only as long as the
    /// language is the same as when the label was produced.
    /// </summary>
    private static PresenceStatus FromLabel(string label)
    {
        if (label == LocalizationManager.Tr("Away")) return PresenceStatus.Away;
        if (label == LocalizationManager.Tr("Invisible")) return PresenceStatus.Invisible;
        if (label == LocalizationManager.Tr("Offline")) return PresenceStatus.Offline;
        return PresenceStatus.Online;
    }

    /// <summary>
    /// Server error codes map to localized messages; null or unrecognized codes get the generic
    /// retry text.
    /// </summary>
    private static string FriendlyError(string? code) => code switch
    {
        "user_not_found"     => LocalizationManager.Tr("We couldn't find that EvmeRen member."),
        "cannot_friend_self" => LocalizationManager.Tr("You can't add yourself."),
        "blocked_by_you"     => LocalizationManager.Tr("You've blocked this user. Unblock them first."),
        "requests_not_allowed" => LocalizationManager.Tr("This user isn't accepting friend requests right now."),
        "not_friends"        => LocalizationManager.Tr("You're not friends with this user."),
        "no_pending_request" => LocalizationManager.Tr("That request is no longer pending."),
        "content_too_long"   => LocalizationManager.Tr("That message is too long."),
        "network"            => LocalizationManager.Tr("Network error — please try again."),
        _                    => LocalizationManager.Tr("Something went wrong — please try again."),
    };

    // Marshal to UI thread — ObservableCollections bound to the view
    // must be written from it.
    private static void OnUi(Action action)
    {
        // With no Application, as outside a running WPF app, the action runs inline on the calling
        // thread.
        var d = System.Windows.Application.Current?.Dispatcher;
        // Invoke is synchronous, so the caller waits until the UI thread has applied the change.
        if (d is null || d.CheckAccess()) action();
        else d.Invoke(action);
    }
}
