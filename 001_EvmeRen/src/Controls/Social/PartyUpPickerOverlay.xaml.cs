/*
 * Shows a modal overlay for choosing who to invite to play a given game. `Show` moves onto the UI
 * thread and opens one shared instance (`Current`). That instance mounts itself through
 * `OverlayHost`, fills the header from the game's cover and playtime, and lists accepted friends
 * (online first), followed by non-friends found by a debounced directory search. Clicking an
 * online friend sends a game invite through `ISocialApiClient`; on success the overlay closes
 * after a short pause and then tries to launch the matching game from the main window's list. A
 * generation counter is bumped on every open and dismiss, so delayed continuations from an earlier
 * showing do nothing. Friend-list change events are subscribed while open and unsubscribed on
 * dismiss.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Models;
using EvmeRen.Models.Social;
using EvmeRen.Services.Core;
using EvmeRen.Services.Data;
using EvmeRen.Services.Social;

namespace EvmeRen.Controls.Social
{
    public partial class PartyUpPickerOverlay : UserControl
    {
        /// <summary>
        /// Set by the constructor and again on `Loaded`. `ShowCore` reuses it, so repeated `Show`
        /// calls reopen one instance instead of building new ones; the popup-blocker predicate also
        /// reads it.
        /// </summary>
        public static PartyUpPickerOverlay? Current { get; private set; }

        /// <summary>
        /// Non-friend search results, already filtered and sorted. Replaced by each completed
        /// search, emptied when the query is too short or the overlay reopens, and pruned when a
        /// listed person becomes a friend.
        /// </summary>
        private List<FriendSearchResult> _directory = new();
        /// <summary>
        /// Game identity captured in `OpenFor`; sent with the invite and used by `FindSentGame` to
        /// locate the game to launch.
        /// </summary>
        private string _gameName = string.Empty;
        private string _platform = string.Empty;
        private string _appId = string.Empty;
        /// <summary>
        /// Trimmed queries shorter than this never reach the directory; typing "a" clears any
        /// directory rows, while "ab" schedules a search.
        /// </summary>
        private const int MinDirectoryQuery = 2;

        /// <summary>
        /// Debounce delay for directory searches; each keystroke restarts the timer, so a burst of
        /// typing produces one search 320 ms after the last key.
        /// </summary>
        private const int SearchDebounceMs = 320;
        private System.Windows.Threading.DispatcherTimer? _searchTimer;
        /// <summary>
        /// Bumped on every text change; a search response is applied only if this still equals the
        /// value it started with, so a slow earlier response cannot overwrite newer results.
        /// </summary>
        private int _searchGeneration;

        /// <summary>
        /// Guards against subscribing `OnFriendsChanged` twice when the overlay is reopened without
        /// an intervening dismiss.
        /// </summary>
        private bool _friendsHooked;
        /// <summary>
        /// Bumped by `OpenFor` and `Dismiss`. Async work and animation callbacks capture it and
        /// bail out when it has moved on.
        /// </summary>
        private int _generation;
        /// <summary>
        /// Makes `Dismiss` run its exit sequence once per showing; `OpenFor` clears it.
        /// </summary>
        private bool _dismissing;
        /// <summary>
        /// Collapsed start pose: 58% wide and 4.5% tall. Arrival grows from it and the exit shrinks
        /// back to it.
        /// </summary>
        private const double StartScaleX = 0.58;
        private const double StartScaleY = 0.045;
        private const int PriorityZIndex = 999999250;

        /// <summary>
        /// If the friend service cannot be resolved, the flag stays false, so the next `OpenFor`
        /// tries again.
        /// </summary>
        private void HookFriendUpdates()
        {
            if (_friendsHooked) return;
            try
            {
                var svc = App.Services?.GetService<IFriendService>();
                if (svc == null) return;
                svc.FriendsChanged += OnFriendsChanged;
                _friendsHooked = true;
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("PartyUpPickerOverlay.HookFriendUpdates (suppressed): " + ex.Message);
            }
        }

        /// <summary>
        /// The flag is cleared before the attempt, so a later `HookFriendUpdates` subscribes again
        /// even if this removal throws.
        /// </summary>
        private void UnhookFriendUpdates()
        {
            if (!_friendsHooked) return;
            _friendsHooked = false;
            try
            {
                var svc = App.Services?.GetService<IFriendService>();
                if (svc != null) svc.FriendsChanged -= OnFriendsChanged;
            }
            catch { }
        }

        /// <summary>
        /// The event may arrive on any thread, so the handler re-posts itself to the control's
        /// dispatcher and does the work there. Events received while hidden are ignored, because
        /// `OpenFor` reloads friends anyway.
        /// </summary>
        private void OnFriendsChanged()
        {
            try
            {
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.BeginInvoke(new Action(OnFriendsChanged));
                    return;
                }
                if (Visibility != Visibility.Visible) return;

                // Recomputes friends, then removes directory entries whose id now belongs to a
                // friend, so nobody is listed in both sections after a request is accepted.
                _allFriends = GetInvitableFriends();

                // Ids are compared ignoring case, with null ids treated as empty strings.
                var friendIds = new HashSet<string>(
                    _allFriends.Select(f => f.PublicId ?? string.Empty),
                    StringComparer.OrdinalIgnoreCase);
                _directory = _directory
                    .Where(d => !friendIds.Contains(d.PublicId ?? string.Empty))
                    .ToList();

                BuildFriendRows();
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("PartyUpPickerOverlay.OnFriendsChanged (suppressed): " + ex.Message);
            }
        }

        /// <summary>
        /// Called on every text change after the local friend list has been rebuilt. The generation
        /// bump happens before the length check, so even clearing the box invalidates a search
        /// already in flight.
        /// </summary>
        private void QueueDirectorySearch()
        {
            try
            {
                var q = (SearchBox?.Text ?? string.Empty).Trim();
                _searchGeneration++;

                if (q.Length < MinDirectoryQuery)
                {
                    _searchTimer?.Stop();
                    // `TextChanged` has already rebuilt the rows, so rebuild again only when there
                    // are stale directory rows to remove.
                    if (_directory.Count > 0)
                    {
                        _directory = new List<FriendSearchResult>();
                        BuildFriendRows();
                    }
                    return;
                }

                // Created lazily on this control's dispatcher, so `Tick` runs on the UI thread
                // where the search result can touch controls.
                _searchTimer ??= new System.Windows.Threading.DispatcherTimer(
                    System.Windows.Threading.DispatcherPriority.Normal, Dispatcher)
                { Interval = TimeSpan.FromMilliseconds(SearchDebounceMs) };
                _searchTimer.Stop();
                // Removing before adding keeps exactly one `Tick` handler, however many times this
                // runs.
                _searchTimer.Tick -= OnSearchTick;
                _searchTimer.Tick += OnSearchTick;
                _searchTimer.Start();
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("PartyUpPickerOverlay.QueueDirectorySearch (suppressed): " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the box text at fire time, paired with the current generation. Any exception is
        /// caught inside the search method, so the discarded task is never left faulted.
        /// </summary>
        private void OnSearchTick(object? sender, EventArgs e)
        {
            _searchTimer?.Stop();
            _ = RunDirectorySearchAsync((SearchBox?.Text ?? string.Empty).Trim(), _searchGeneration);
        }

        private async System.Threading.Tasks.Task RunDirectorySearchAsync(string query, int gen)
        {
            try
            {
                // Re-checked because this method receives the text as it stands when the timer
                // fires.
                if (query.Length < MinDirectoryQuery) return;

                var svc = App.Services?.GetService<IFriendService>();
                if (svc == null) return;

                // Resumes on the UI thread, which the following code needs to update `_directory`
                // and rebuild rows.
                var results = await svc.SearchAsync(query).ConfigureAwait(true);
                // Typing since the timer fired bumped the generation, so this response is stale
                // and dropped.
                if (gen != _searchGeneration) return;
                if (Visibility != Visibility.Visible) return;

                var friendIds = new HashSet<string>(
                    _allFriends.Select(f => f.PublicId ?? string.Empty),
                    StringComparer.OrdinalIgnoreCase);

                // A null result counts as empty. Entries without an id, existing friends and
                // blocked relationships are dropped, and the rest are sorted by display name,
                // case-insensitively in the current culture.
                _directory = (results ?? Array.Empty<FriendSearchResult>())
                    .Where(r => r != null && !string.IsNullOrWhiteSpace(r.PublicId))
                    .Where(r => !friendIds.Contains(r.PublicId))
                    .Where(r => !string.Equals(r.Relationship, "blocked", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(r => r.DisplayName ?? string.Empty, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();

                BuildFriendRows();
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("PartyUpPickerOverlay.RunDirectorySearch (suppressed): " + ex.Message);
            }
        }

        /// <summary>
        /// Builds a non-friend row: avatar, name, and a third column chosen by `Relationship`. It
        /// shows a dimmed "request sent" or "wants to be friends" label, or otherwise an
        /// `AddFriendButton` wired to `AddFriend_Send`. The row is a `Border`, not a `Button`, so
        /// `SetRowsEnabled` leaves it alone.
        /// </summary>
        private FrameworkElement BuildStrangerRow(FriendSearchResult r, int index)
        {
            var avatar = BuildAvatar(r.AvatarPath);

            var name = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(r.DisplayName) ? r.PublicId : r.DisplayName,
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontWeight = FontWeights.SemiBold,
                Foreground = (System.Windows.Media.Brush)FindResource("Brush_FFFFFF"),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // A resource reference rather than a fixed value, so the font size follows later
            // changes to the `Fs15` resource.
            name.SetResourceReference(TextBlock.FontSizeProperty, "Fs15");

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            Grid.SetColumn(avatar, 0);
            Grid.SetColumn(name, 1);

            grid.Children.Add(avatar);
            grid.Children.Add(name);

            if (string.Equals(r.Relationship, "pending_outgoing", StringComparison.OrdinalIgnoreCase))
            {
                var sent = MakeQuietLabel(Tr("REQUEST SENT"));
                Grid.SetColumn(sent, 2);
                grid.Children.Add(sent);
            }
            else if (string.Equals(r.Relationship, "pending_incoming", StringComparison.OrdinalIgnoreCase))
            {
                var wants = MakeQuietLabel(Tr("WANTS TO BE FRIENDS"));
                Grid.SetColumn(wants, 2);
                grid.Children.Add(wants);
            }
            else
            {
                var add = new EvmeRen.Controls.Shared.AddFriendButton
                {
                    PublicId = r.PublicId,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(12, 0, 2, 0)
                };
                add.Send += AddFriend_Send;
                Grid.SetColumn(add, 2);
                grid.Children.Add(add);
            }

            // Even indices get the striped background. `BuildFriendRows` restarts the index at
            // zero for this section, so its stripes start fresh under the heading.
            var border = new Border
            {
                Child = grid,
                Padding = new Thickness(10, 7, 10, 7),
                Background = (index % 2 == 0) ? (System.Windows.Media.Brush)FindResource("Brush_141414") : System.Windows.Media.Brushes.Transparent
            };

            return border;
        }

        /// <summary>
        /// Dimmed at 55% opacity, with the same margin as `AddFriendButton` so the third column
        /// lines up whichever variant a row shows.
        /// </summary>
        private TextBlock MakeQuietLabel(string text)
        {
            var label = new TextBlock
            {
                Text = text,
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontWeight = FontWeights.SemiBold,
                Foreground = (System.Windows.Media.Brush)FindResource("Brush_FFFFFF"),
                Opacity = 0.55,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 2, 0)
            };
            label.SetResourceReference(TextBlock.FontSizeProperty, "Fs11");
            return label;
        }

        /// <summary>
        /// The id is read from the sending button. On `Sent` or `AlreadyThere`, the cached
        /// directory entry is switched to `pending_outgoing`, so the rebuild replaces the button
        /// with the "request sent" label. The status text appears only for a new request;
        /// `AlreadyThere` passes null, which hides the status.
        /// </summary>
        private async void AddFriend_Send(object? sender, EventArgs e)
        {
            var button = sender as EvmeRen.Controls.Shared.AddFriendButton;
            var id = button?.PublicId;
            if (string.IsNullOrWhiteSpace(id)) return;

            var outcome = await FriendRequestSender.SendAsync(id).ConfigureAwait(true);

            if (outcome.Sent || outcome.AlreadyThere)
            {
                var row = _directory.FirstOrDefault(d => string.Equals(d.PublicId, id, StringComparison.OrdinalIgnoreCase));
                if (row != null) row.Relationship = "pending_outgoing";
                SetStatus(outcome.Sent ? Tr("Friend request sent.") : null);
                BuildFriendRows();
                return;
            }

            // For other outcomes a status is shown only when the sender supplied a message;
            // otherwise the row is left as it was.
            if (!string.IsNullOrWhiteSpace(outcome.Message)) SetStatus(outcome.Message, isProblem: true);
        }
        /// <summary>
        /// Accepted friends sorted online-first; the source for local filtering, for the offline
        /// check on click, and for excluding friends from directory results.
        /// </summary>
        private List<FriendEntry> _allFriends = new();

        /// <summary>
        /// Registers a blocker with `PopupTrafficController`. Its static predicate reports whether
        /// the current instance is visible, and any failure to register is ignored.
        /// </summary>
        public PartyUpPickerOverlay()
        {
            InitializeComponent();
            Current = this;
            Loaded += (_, _) => Current = this;
            try
            {
                PopupTrafficController.RegisterBlocker(
                    nameof(PartyUpPickerOverlay),
                    static () => Current?.Visibility == Visibility.Visible);
            }
            catch { }
        }

        private static string Tr(string key) => Helpers.Localization.LocalizationManager.Tr(key);

        /// <summary>
        /// Any failure resolving the lock service is treated as unlocked.
        /// </summary>
        private static bool IsOnboardingLocked()
        {
            try
            {
                return App.Services?.GetService<OnboardingLockService>()?.IsLocked == true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Public entry point. A null game or one with a blank name is ignored; calls from other
        /// threads are queued onto the application dispatcher.
        /// </summary>
        public static void Show(GameData game)
        {
            if (game == null || string.IsNullOrWhiteSpace(game.Name)) return;
            var app = System.Windows.Application.Current;
            if (app == null) return;
            try
            {
                if (app.Dispatcher.CheckAccess()) ShowCore(game);
                else app.Dispatcher.BeginInvoke(new Action(() => ShowCore(game)));
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("PartyUpPickerOverlay.Show dispatch (suppressed): " + ex.Message);
            }
        }

        /// <summary>
        /// While onboarding is locked nothing opens. Otherwise the existing instance is reused, or
        /// a new one is created and then becomes `Current`.
        /// </summary>
        private static void ShowCore(GameData game)
        {
            try
            {
                if (IsOnboardingLocked()) return;
                var overlay = Current ?? new PartyUpPickerOverlay();
                overlay.OpenFor(game);
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("PartyUpPickerOverlay.Show (suppressed): " + ex.Message);
            }
        }

        /// <summary>
        /// Bumping the generation first makes a pending exit animation's `Completed` handler from a
        /// previous dismiss return early, so it cannot collapse the reopened overlay. If mounting
        /// fails, it returns before any state changes. The pose is reset before the overlay becomes
        /// visible, so the first frame shows the start pose.
        /// </summary>
        private void OpenFor(GameData game)
        {
            _dismissing = false;
            int gen = ++_generation;

            if (!OverlayHost.Mount(this, PriorityZIndex))
            {
                CrashLogger.Breadcrumb("PartyUpPickerOverlay: no MainWindow to mount into — not shown.");
                return;
            }

            _gameName = game.Name ?? string.Empty;
            _platform = (game.Platform ?? string.Empty).Trim();
            // `AppId` " 123 " becomes "123". A blank `AppId` falls back to the trimmed
            // `PackageFamilyName`. If both are blank the result is empty, and `FindSentGame` then
            // matches by name only.
            _appId = !string.IsNullOrWhiteSpace(game.AppId) ? game.AppId!.Trim()
                   : (game.PackageFamilyName ?? string.Empty).Trim();

            // Each assignment is guarded on its own, so one failing control does not stop the rest
            // of the setup.
            try { GameNameText.Text = _gameName; } catch { }
            try { SearchBox.Text = string.Empty; } catch { }
            ApplyCover(game);
            ApplyGameStats(game);
            SetStatus(null);

            // Friends are reloaded and old directory results dropped, so nothing from a previous
            // showing carries over.
            _allFriends = GetInvitableFriends();
            _directory = new List<FriendSearchResult>();
            HookFriendUpdates();

            BuildFriendRows();
            ResetPose();
            Visibility = Visibility.Visible;
            RunArrival(gen);
        }

        /// <summary>
        /// The previous cover is cleared and the fallback shown first, so a game without a
        /// resolvable local cover never shows the last game's image. On any error the fallback
        /// stays visible.
        /// </summary>
        private void ApplyCover(GameData game)
        {
            try
            {
                GatedImage.SetSource(CoverImage, null);
                CoverFallback.Visibility = Visibility.Visible;

                var local = GameCoverResolver.Resolve(game, 260, 390, 1.15);
                if (string.IsNullOrWhiteSpace(local)) return;

                GatedImage.SetSource(CoverImage, local);
                CoverFallback.Visibility = Visibility.Collapsed;
            }
            catch
            {
                try { CoverFallback.Visibility = Visibility.Visible; } catch { }
            }
        }

        /// <summary>
        /// Shows total grouped playtime and last-played date in local time as MM/dd/yyyy with
        /// invariant formatting, or "NEVER" when there is none. On failure both fields are blanked
        /// rather than left showing the previous game.
        /// </summary>
        private void ApplyGameStats(GameData game)
        {
            try
            {
                double minutes = PlaytimeDisplayResolver.GroupTotalMinutes(game);
                TotalPlaytimeText.Text = PlaytimeDisplayResolver.FormatSmart(minutes);

                var last = PlaytimeDisplayResolver.LastPlayedUtc(game);
                LastPlayedText.Text = last == null
                    ? Tr("NEVER")
                    : last.Value.ToLocalTime().ToString("MM/dd/yyyy",
                        System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("PartyUpPickerOverlay.ApplyGameStats (suppressed): " + ex.Message);
                try { TotalPlaytimeText.Text = string.Empty; LastPlayedText.Text = string.Empty; } catch { }
            }
        }

        /// <summary>
        /// The clear button is shown only while there is text. Friends are filtered immediately,
        /// and the directory search is debounced afterwards.
        /// </summary>
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                SearchClear.Visibility = string.IsNullOrEmpty(SearchBox.Text)
                    ? Visibility.Collapsed : Visibility.Visible;
            }
            catch { }
            BuildFriendRows();
            QueueDirectorySearch();
        }

        /// <summary>
        /// Empties the box and returns focus to it, so the user can type a new search straight
        /// away.
        /// </summary>
        private void SearchClear_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SearchBox.Text = string.Empty;
                SearchBox.Focus();
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("PartyUpPickerOverlay.SearchClear (suppressed): " + ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds the whole list on each call: matching friends first, then a heading and the
        /// directory rows. The heading reads "not your friends yet" when friend rows appear above
        /// it, otherwise "other players".
        /// </summary>
        private void BuildFriendRows()
        {
            try
            {
                FriendList.Children.Clear();
                string filter = (SearchBox?.Text ?? string.Empty).Trim();

                var invitable = _allFriends.Where(f => Matches(f, filter)).ToList();

                // With no rows at all, the empty message depends on whether a filter is active: no
                // matches for the search, or a hint to add a friend first.
                if (invitable.Count == 0 && _directory.Count == 0)
                {
                    EmptyText.Text = filter.Length > 0
                        ? Tr("Nobody matches that search.")
                        : Tr("Add a friend first, then you can invite them to play.");
                    EmptyText.Visibility = Visibility.Visible;
                    return;
                }
                EmptyText.Visibility = Visibility.Collapsed;

                int row = 0;
                for (int i = 0; i < invitable.Count; i++)
                    FriendList.Children.Add(BuildRow(invitable[i], row++));

                if (_directory.Count > 0)
                {
                    FriendList.Children.Add(BuildSectionHeading(
                        invitable.Count > 0 ? Tr("NOT YOUR FRIENDS YET") : Tr("OTHER PLAYERS")));
                    row = 0;
                    for (int i = 0; i < _directory.Count; i++)
                        FriendList.Children.Add(BuildStrangerRow(_directory[i], row++));
                }
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("PartyUpPickerOverlay.BuildFriendRows (suppressed): " + ex.Message);
                try { EmptyText.Visibility = Visibility.Visible; } catch { }
            }
        }

        /// <summary>
        /// An empty filter matches everyone. Otherwise it is a substring match on display name
        /// (current culture, ignoring case) or on id (ordinal, ignoring case); for example, "ann"
        /// matches "Joanna".
        /// </summary>
        private static bool Matches(FriendEntry f, string filter)
        {
            if (filter.Length == 0) return true;
            return (f.DisplayName ?? string.Empty).IndexOf(filter, StringComparison.CurrentCultureIgnoreCase) >= 0
                || (f.PublicId ?? string.Empty).IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Keeps only non-null entries with an id and status "accepted", then orders online and
        /// away friends before the rest, each group by name. Any failure yields an empty list.
        /// </summary>
        private static List<FriendEntry> GetInvitableFriends()
        {
            try
            {
                var svc = App.Services?.GetService<IFriendService>();
                var friends = svc?.Friends;
                if (friends == null) return new List<FriendEntry>();

                return friends.Where(f => f != null
                                          && !string.IsNullOrWhiteSpace(f.PublicId)
                                          && string.Equals(f.Status, "accepted", StringComparison.OrdinalIgnoreCase))
                              .OrderByDescending(f => IsOnline(f.Presence))
                              .ThenBy(f => f.DisplayName ?? string.Empty, StringComparer.CurrentCultureIgnoreCase)
                              .ToList();
            }
            catch
            {
                return new List<FriendEntry>();
            }
        }

        /// <summary>
        /// Two stacked 38 px circles: the default avatar brush behind and the image circle on top,
        /// so the default shows wherever the image does not paint.
        /// </summary>
        private Grid BuildAvatar(string? avatarPath)
        {
            var back = new System.Windows.Shapes.Ellipse
            {
                Width = 38,
                Height = 38,
                Fill = (System.Windows.Media.Brush)FindResource("DefaultAvatarBrush")
            };

            var face = new System.Windows.Shapes.Ellipse { Width = 38, Height = 38 };
            SocialImage.SetSource(face, avatarPath);

            var grid = new Grid
            {
                Width = 38,
                Height = 38,
                Margin = new Thickness(0, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            grid.Children.Add(back);
            grid.Children.Add(face);
            return grid;
        }

        /// <summary>
        /// A bold grey label that separates the directory section from the friend rows.
        /// </summary>
        private FrameworkElement BuildSectionHeading(string text)
        {
            var heading = new TextBlock
            {
                Text = text,
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontWeight = FontWeights.Bold,
                Foreground = (System.Windows.Media.Brush)FindResource("Brush_777777"),
                Margin = new Thickness(10, 14, 10, 6)
            };
            heading.SetResourceReference(TextBlock.FontSizeProperty, "Fs10");
            return heading;
        }

        /// <summary>
        /// "away" counts as online, so away friends sort to the top and can be invited.
        /// </summary>
        private static bool IsOnline(string? presence) =>
            string.Equals(presence, "online", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(presence, "away", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Offline friends still get a clickable row; `FriendRow_Click` handles them by showing a
        /// status. `Tag` carries the id that the click handler looks up.
        /// </summary>
        private Button BuildRow(FriendEntry f, int index)
        {
            bool online = IsOnline(f.Presence);

            var avatar = BuildAvatar(f.AvatarPath);

            var name = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(f.DisplayName) ? f.PublicId : f.DisplayName,
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontWeight = FontWeights.SemiBold,
                Foreground = (System.Windows.Media.Brush)FindResource("Brush_FFFFFF"),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            name.SetResourceReference(TextBlock.FontSizeProperty, "Fs15");

            var presenceStack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 2, 0)
            };

            if (online)
            {
                presenceStack.Children.Add(new System.Windows.Shapes.Ellipse
                {
                    Width = 8,
                    Height = 8,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 7, 0),
                    Fill = (System.Windows.Media.Brush)FindResource("Brush_00C853")
                });
            }

            var presenceText = new TextBlock
            {
                Text = online ? Tr("ONLINE") : Tr("OFFLINE"),
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontWeight = FontWeights.SemiBold,
                Foreground = (System.Windows.Media.Brush)FindResource("Brush_FFFFFF"),
                VerticalAlignment = VerticalAlignment.Center
            };
            presenceText.SetResourceReference(TextBlock.FontSizeProperty, "Fs11");
            // Only the offline label is dimmed; online rows instead get the green dot added above.
            if (!online) presenceText.Opacity = 0.55;

            presenceStack.Children.Add(presenceText);

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            Grid.SetColumn(avatar, 0);
            Grid.SetColumn(name, 1);
            Grid.SetColumn(presenceStack, 2);

            grid.Children.Add(avatar);
            grid.Children.Add(name);
            grid.Children.Add(presenceStack);

            var btn = new Button
            {
                Content = grid,
                Style = (Style)FindResource("PartyUpFriendRowStyle"),
                Tag = f.PublicId,
                Background = (index % 2 == 0) ? (System.Windows.Media.Brush)FindResource("Brush_141414") : System.Windows.Media.Brushes.Transparent
            };
            btn.Click += FriendRow_Click;
            return btn;
        }

        /// <summary>
        /// Looks the friend up again in `_allFriends` to check presence. If the id is not found
        /// there, the presence check is skipped and the invite is sent.
        /// </summary>
        private void FriendRow_Click(object sender, RoutedEventArgs e)
        {
            var id = (sender as Button)?.Tag as string;
            if (string.IsNullOrWhiteSpace(id)) return;

            var friend = _allFriends.FirstOrDefault(f => string.Equals(f.PublicId, id, StringComparison.OrdinalIgnoreCase));
            if (friend != null && !IsOnline(friend.Presence))
            {
                SetStatus(
                    string.Format(Tr("{0} IS OFFLINE"), string.IsNullOrWhiteSpace(friend.DisplayName) ? friend.PublicId : friend.DisplayName),
                    isProblem: true);
                return;
            }

            _ = SendInviteAsync(id);
        }

        /// <summary>
        /// Captures the generation at the start, so a dismiss or reopen during the request makes
        /// later steps skip updating this showing. Friend rows are disabled while the request runs
        /// to prevent duplicate sends.
        /// </summary>
        private async System.Threading.Tasks.Task SendInviteAsync(string toPublicId)
        {
            int gen = _generation;
            try
            {
                var api = App.Services?.GetService<ISocialApiClient>();
                if (api == null)
                {
                    SetStatus(Tr("That invite couldn't be sent right now."), isProblem: true);
                    return;
                }

                SetRowsEnabled(false);
                SetStatus(Tr("Sending..."));

                var result = await api.SendGameInviteAsync(toPublicId, _gameName, _platform, _appId).ConfigureAwait(true);
                // The overlay was dismissed or reopened while waiting, so this result no longer
                // belongs to the visible list.
                if (gen != _generation) return;

                if (result != null && result.Ok)
                {
                    SetStatus(Tr("Invite sent."));
                    // Leaves "Invite sent." visible for 1.1 seconds. The overlay closes only if
                    // nothing changed meanwhile, and the launch attempt follows the dismiss.
                    await System.Threading.Tasks.Task.Delay(1100).ConfigureAwait(true);
                    if (gen == _generation) Dismiss();
                    await LaunchForSenderAsync().ConfigureAwait(true);
                }
                else
                {
                    // Rows are re-enabled so the user can retry. A "rate_limited" error gets its
                    // own message; every other failure, including a null result, gets the generic
                    // one.
                    SetRowsEnabled(true);
                    SetStatus(
                        string.Equals(result?.Error, "rate_limited", StringComparison.OrdinalIgnoreCase)
                            ? Tr("You're sending invites too quickly. Try again in a moment.")
                            : Tr("That invite couldn't be sent right now."),
                        isProblem: true);
                }
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("PartyUpPickerOverlay.SendInvite (suppressed): " + ex.Message);
                // The UI is restored only if the error belongs to the current showing.
                if (gen == _generation)
                {
                    SetRowsEnabled(true);
                    SetStatus(Tr("That invite couldn't be sent right now."), isProblem: true);
                }
            }
        }

        /// <summary>
        /// Does nothing unless the application's main window is `EvmeRen.MainWindow` and the sent
        /// game is found in its list; launch errors are logged and swallowed.
        /// </summary>
        private async System.Threading.Tasks.Task LaunchForSenderAsync()
        {
            try
            {
                if (System.Windows.Application.Current?.MainWindow is not EvmeRen.MainWindow main) return;
                var game = FindSentGame(main);
                if (game == null) return;
                await GameLaunchOrchestrator.PlayAsync(game, main).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("PartyUpPickerOverlay.LaunchForSender (suppressed): " + ex.Message);
            }
        }

        /// <summary>
        /// Matching is two-pass, with every comparison trimmed and case-insensitive. With a
        /// non-empty `_appId`, it first looks for the same platform whose `AppId` or
        /// `PackageFamilyName` equals it. Failing that, it falls back to the same name and
        /// platform. A blank name gives null.
        /// </summary>
        private GameData? FindSentGame(EvmeRen.MainWindow main)
        {
            try
            {
                var games = main.ViewModel?.Games;
                if (games == null) return null;

                if (_appId.Length > 0)
                {
                    var byId = games.FirstOrDefault(g => g != null
                        && string.Equals((g.Platform ?? string.Empty).Trim(), _platform, StringComparison.OrdinalIgnoreCase)
                        && (string.Equals((g.AppId ?? string.Empty).Trim(), _appId, StringComparison.OrdinalIgnoreCase)
                            || string.Equals((g.PackageFamilyName ?? string.Empty).Trim(), _appId, StringComparison.OrdinalIgnoreCase)));
                    if (byId != null) return byId;
                }

                string name = _gameName.Trim();
                if (name.Length == 0) return null;
                return games.FirstOrDefault(g =>
                    g != null
                    && string.Equals((g.Name ?? string.Empty).Trim(), name, StringComparison.OrdinalIgnoreCase)
                    && string.Equals((g.Platform ?? string.Empty).Trim(), _platform, StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Only direct `Button` children are toggled, which means friend rows; headings and
        /// stranger rows are untouched.
        /// </summary>
        private void SetRowsEnabled(bool enabled)
        {
            try
            {
                foreach (var child in FriendList.Children)
                    if (child is Button b) b.IsEnabled = enabled;
            }
            catch { }
        }

        /// <summary>
        /// Blank text hides the status with `Hidden` rather than `Collapsed`, so the layout does
        /// not shift when messages come and go. Problems use the amber brush, other messages the
        /// green one.
        /// </summary>
        private void SetStatus(string? text, bool isProblem = false)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(text))
                {
                    StatusText.Text = string.Empty;
                    StatusText.Visibility = Visibility.Hidden;
                    return;
                }
                StatusText.Text = text;
                StatusText.Foreground = isProblem
                    ? (System.Windows.Media.Brush)FindResource("Brush_E0A82E")
                    : (System.Windows.Media.Brush)FindResource("Brush_9BD7AC");
                StatusText.Visibility = Visibility.Visible;
            }
            catch { }
        }

        /// <summary>
        /// `BeginAnimation` with null removes running animations first. An active animation
        /// overrides local values, so without this the assignments below would have no visible
        /// effect on reopen. The offsets match the `fromY` values that `RunArrival` passes to
        /// `Rise`.
        /// </summary>
        private void ResetPose()
        {
            Card.BeginAnimation(OpacityProperty, null);
            CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            CardSlide.BeginAnimation(TranslateTransform.YProperty, null);
            HeaderHost.BeginAnimation(OpacityProperty, null);
            HeaderMove.BeginAnimation(TranslateTransform.YProperty, null);
            BodyHost.BeginAnimation(OpacityProperty, null);
            BodyMove.BeginAnimation(TranslateTransform.YProperty, null);
            FooterHost.BeginAnimation(OpacityProperty, null);
            FooterMove.BeginAnimation(TranslateTransform.YProperty, null);

            Card.Opacity = 0;
            CardScale.ScaleX = StartScaleX;
            CardScale.ScaleY = StartScaleY;
            CardSlide.Y = 0;
            HeaderHost.Opacity = 0;
            HeaderMove.Y = -14;
            BodyHost.Opacity = 0;
            BodyMove.Y = 18;
            FooterHost.Opacity = 0;
            FooterMove.Y = 14;
        }

        /// <summary>
        /// Skipped if another open or dismiss happened first. Timeline: the card fades in over 70
        /// ms and widens over 260 ms, while its height grows from 140 ms to 560 ms. Header, body
        /// and footer then rise in at 470, 510 and 550 ms.
        /// </summary>
        private void RunArrival(int gen)
        {
            if (gen != _generation) return;

            var ease = new QuarticEase { EasingMode = EasingMode.EaseOut };
            var cardEase = new CubicEase { EasingMode = EasingMode.EaseOut };
            var settle = new CubicEase { EasingMode = EasingMode.EaseOut };

            Card.BeginAnimation(OpacityProperty, Fps(new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(70)) { EasingFunction = settle }));
            CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, Fps(new DoubleAnimation(StartScaleX, 1, TimeSpan.FromMilliseconds(260)) { EasingFunction = ease }));
            CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, Fps(new DoubleAnimation(StartScaleY, 1, TimeSpan.FromMilliseconds(420)) { BeginTime = TimeSpan.FromMilliseconds(140), EasingFunction = cardEase }));
            // Runs from the slide's current value to zero; after `ResetPose` that value is zero.
            CardSlide.BeginAnimation(TranslateTransform.YProperty, Fps(new DoubleAnimation(CardSlide.Y, 0, TimeSpan.FromMilliseconds(160)) { EasingFunction = settle }));

            Rise(HeaderHost, HeaderMove, fromY: -14, delayMs: 470, durMs: 200, settle);
            Rise(BodyHost, BodyMove, fromY: 18, delayMs: 510, durMs: 220, settle);
            Rise(FooterHost, FooterMove, fromY: 14, delayMs: 550, durMs: 200, settle);
        }

        /// <summary>
        /// Requests 60 fps for the timeline; failure to set it is ignored and the animation is
        /// returned unchanged.
        /// </summary>
        private static DoubleAnimation Fps(DoubleAnimation animation)
        {
            try { Timeline.SetDesiredFrameRate(animation, 60); } catch { }
            return animation;
        }

        /// <summary>
        /// Fades the host from 0 to 1 and slides its transform from `fromY` to 0, both with the
        /// same delay, duration and easing, so the section settles as it appears.
        /// </summary>
        private static void Rise(UIElement host, TranslateTransform move, double fromY, int delayMs, int durMs, IEasingFunction ease)
        {
            var begin = TimeSpan.FromMilliseconds(delayMs);
            var dur = TimeSpan.FromMilliseconds(durMs);
            host.BeginAnimation(OpacityProperty, Fps(new DoubleAnimation(0, 1, dur) { BeginTime = begin, EasingFunction = ease }));
            move.BeginAnimation(TranslateTransform.YProperty, Fps(new DoubleAnimation(fromY, 0, dur) { BeginTime = begin, EasingFunction = ease }));
        }

        /// <summary>
        /// Clicking the backdrop closes the overlay the same way as the close button.
        /// </summary>
        private void Scrim_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => Dismiss();

        private void Close_Click(object sender, RoutedEventArgs e) => Dismiss();

        /// <summary>
        /// Runs at most once per showing. Bumping the generation makes in-flight invite results and
        /// old callbacks stand down, and the search timer is stopped so no directory search starts
        /// after closing. Exit timeline: sections fade within 110 ms; height shrinks from 80 ms to
        /// 380 ms and width from 330 ms to 510 ms; the card fades from 430 ms to 520 ms.
        /// </summary>
        internal void Dismiss()
        {
            if (_dismissing) return;
            _dismissing = true;
            int gen = ++_generation;

            UnhookFriendUpdates();
            try { _searchTimer?.Stop(); } catch { }

            try
            {
                var resolveExit = new CubicEase { EasingMode = EasingMode.EaseIn };
                var shrinkExit = new QuarticEase { EasingMode = EasingMode.EaseIn };
                var hold = TimeSpan.FromMilliseconds(150);

                foreach (var host in new UIElement[] { HeaderHost, BodyHost, FooterHost })
                    host.BeginAnimation(OpacityProperty, Fps(new DoubleAnimation(host.Opacity, 0, TimeSpan.FromMilliseconds(110)) { EasingFunction = resolveExit }));

                var remove = Fps(new DoubleAnimation(Card.Opacity, 0, TimeSpan.FromMilliseconds(90))
                { BeginTime = TimeSpan.FromMilliseconds(430), EasingFunction = resolveExit });
                // The overlay is hidden and unmounted only when the card fade finishes and no
                // reopen has happened since.
                remove.Completed += (_, _) =>
                {
                    if (gen != _generation) return;
                    Visibility = Visibility.Collapsed;
                    OverlayHost.Unmount(this);
                };

                CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, Fps(new DoubleAnimation(CardScale.ScaleY, StartScaleY, TimeSpan.FromMilliseconds(300)) { BeginTime = TimeSpan.FromMilliseconds(80), EasingFunction = resolveExit }));
                CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, Fps(new DoubleAnimation(CardScale.ScaleX, StartScaleX, TimeSpan.FromMilliseconds(180)) { BeginTime = TimeSpan.FromMilliseconds(330), EasingFunction = shrinkExit }));
                CardSlide.BeginAnimation(TranslateTransform.YProperty, Fps(new DoubleAnimation(CardSlide.Y, 0, hold) { EasingFunction = resolveExit }));
                Card.BeginAnimation(OpacityProperty, remove);
            }
            catch
            {
                // If building the exit animations fails, the overlay is hidden and unmounted at
                // once instead of lingering on screen.
                Visibility = Visibility.Collapsed;
                try { OverlayHost.Unmount(this); } catch { }
            }
        }
    }
}
