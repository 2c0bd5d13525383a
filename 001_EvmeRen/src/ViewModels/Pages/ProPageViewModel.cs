/*
 * Backs the membership window: it turns the cached account snapshot into status text, plan cards
 * with subscribe, upgrade or downgrade labels, a founder countdown, a stat comparison against
 * global averages or a friend, and community roadmap polls. Snapshot changes arrive through the
 * cache's SnapshotChanged event, are moved onto the UI thread and funnel into RefreshFromSnapshot,
 * which repaints every bound property and rebuilds the cards; a language change re-runs the same
 * builders without re-reading Pro state. Purchase buttons either open a server-issued checkout or
 * portal link in the system browser, or run a preview, confirm and commit plan change. After a
 * purchase or change the view-model polls the server for up to three minutes until the snapshot
 * reports Pro. Results of background awaits are marshalled to the dispatcher before bound
 * collections change, and Dispose detaches the event handlers and cancels that poll.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using EvmeRen.Commands;
using EvmeRen.Controls;
using EvmeRen.Models.Pro;
using EvmeRen.Services.Server;
using EvmeRen.ViewModels;
using EvmeRen.Views.Dialogs;

namespace EvmeRen.ViewModels.Pages
{
    /// <summary>
    /// View-model for the standalone Pro / Membership window (opened from
    /// Settings). Drives the status strip, the plan / founder cards, and the
    /// Subscribe / Manage buttons.
    ///
    /// Stripe Checkout / Customer Portal both live on the user's external
    /// browser; we just hand over a server-side-issued URL.
    /// </summary>
    public sealed class ProPageViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Resolved lazily on first use by LoadCompareAsync or RebuildComparisonAsync, not in the
        /// constructor; it stays null if the service container has no registration, and friend rows
        /// then come back empty.
        /// </summary>
        private EvmeRen.Services.Server.PublicProfileClient? _profileClient;
        /// <summary>
        /// Created on demand with the auth bridge by whichever compare method needs it first, and
        /// then shared by both.
        /// </summary>
        private EvmeRen.Services.Server.ServerStatsClient? _statsClient;
        // Fetched once and reused by the "global" pick in RebuildComparisonAsync.
        private EvmeRen.Services.Server.ServerStatsClient.GlobalAverages?
            _globalAvg;
        /// <summary>
        /// Set once the Pro target list has been built, so the repeated LoadCompareAsync calls from
        /// every snapshot refresh do not fetch friends again.
        /// </summary>
        private bool _compareLoaded;
        /// <summary>
        /// Backing field for SelectedCompareTarget; RelocalizeCompareTargets writes it directly so
        /// a relabel does not start a new comparison fetch.
        /// </summary>
        private CompareTargetOption? _selectedCompareTarget;

        /// <summary>
        /// Service references resolved once in the constructor; each may be null, and every use
        /// below checks for that or reports a generic error.
        /// </summary>
        private readonly L6DB2Cache? _cache;
        private readonly ServerBillingClient? _billing;
        private readonly PendingActionsApplier? _pending;
        private readonly ServerAuthBridge? _auth;
        private readonly ServerMeFetcher? _meFetcher;
        /// <summary>
        /// Cancels the current activation poll; it is replaced by each StartActivationWatch call
        /// and cancelled by CelebrateActivation and Dispose.
        /// </summary>
        private System.Threading.CancellationTokenSource? _activationCts;
        /// <summary>
        /// Last seen raw Pro flag from the snapshot, used by HandleSnapshot to spot the moment the
        /// flag flips from false to true.
        /// </summary>
        private bool _wasProActive;
        /// <summary>
        /// Makes the activation toast fire at most once per view-model, even if Pro is lost and
        /// regained while the window is open.
        /// </summary>
        private bool _activationCelebrated;
        /// <summary>
        /// Guards Dispose so a second call does nothing.
        /// </summary>
        private bool _disposed;

        /// <summary>Set when the user picks a different comparison target; kicks
        /// off a rebuild of the stat rows.</summary>
        public CompareTargetOption? SelectedCompareTarget
        {
            // Returns the backing field; the setter below is the only path that starts a rebuild
            // of the comparison.
            get => _selectedCompareTarget;
            set
            {
                // SetProperty returns true only for a different value, so choosing the same target
                // again does not refetch; the rebuild task is discarded and posts its own result
                // through ApplyRows.
                if (SetProperty(ref _selectedCompareTarget, value))
                    _ = RebuildComparisonAsync();
            }
        }

        /// <summary>True when the user has Pro and the compare tool is live
        /// (the page hides its own content until then).</summary>
        public bool HasCompareTool => IsProActive;
        /// <summary>True for free users so the page tells them what Pro unlocks
        /// instead of silently hiding the section.</summary>
        public bool ShowCompareUpsell => !IsProActive;

        // Localization for the compare section/upsell.
        public string CompareTitle => EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Compare_Title"];
        /// <summary>
        /// Each compare string is read from the localization manager on every get, so raising
        /// PropertyChanged for it is enough to show the new language.
        /// </summary>
        public string CompareSub => EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Compare_Sub"];
        public string CompareUpsellText => EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Compare_Upsell"];
        public string CompareYouCol => EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Compare_You"];
        public string CompareThemCol => EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Compare_Them"];
        public string CompareComparedTo => EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Compare_ComparedTo"];

        /// <summary>
        /// Called when the section becomes visible. Pro-only: builds the target
        /// list (Global + accepted friends), then selects the first target
        /// (Global). Touching SelectedCompareTarget triggers the rebuild.
        /// </summary>
        private async System.Threading.Tasks.Task LoadCompareAsync()
        {
            // Surface the section for both free users (upsell) and Pro users.
            OnPropertyChanged(nameof(HasCompareTool));
            // Both flags are raised before the early return so free users still get the upsell
            // state refreshed.
            OnPropertyChanged(nameof(ShowCompareUpsell));
            // Free users leave before the flag is set, so a snapshot that later turns Pro still
            // builds the list; for Pro users the flag is set before the first await, so
            // overlapping calls from rapid snapshot changes load only once.
            if (!IsProActive || _compareLoaded) return;
            _compareLoaded = true;

            // Resolve the profile client and stats client only if no earlier call has created
            // them.
            if (_profileClient == null)
                _profileClient = App.Services?.GetService<EvmeRen.Services.Server.PublicProfileClient>();
            if (_statsClient == null)
                _statsClient = new EvmeRen.Services.Server.ServerStatsClient(_auth);

            // Global averages (server-computed, all users).
            try { _globalAvg = await _statsClient.GetGlobalAveragesAsync(); }
            catch { /* leaves _globalAvg null → no global row */ }

            // Friends → targets (first option is Global so it's always available).
            var targets = new System.Collections.Generic.List<CompareTargetOption>
            {
                new CompareTargetOption { Key = "global", DisplayName = EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Compare_Global"], IsGlobal = true }
            };
            // A missing social service, a null friends list or any exception all leave the list
            // with only the Global target.
            try
            {
                var api = App.Services?.GetService<EvmeRen.Services.Social.ISocialApiClient>();
                if (api != null)
                {
                    // Only friends whose status is exactly "accepted" are offered, sorted by
                    // display name with a culture-aware, case-insensitive comparison, after
                    // Global.
                    var friends = await api.GetFriendsAsync();
                    if (friends != null)
                    {
                        foreach (var f in friends
                            .Where(x => x.Status == "accepted")
                            .OrderBy(x => x.DisplayName, StringComparer.CurrentCultureIgnoreCase))
                        {
                            // The friend's public id becomes the target key, which
                            // RebuildComparisonAsync later passes to the profile client's
                            // FetchAsync.
                            targets.Add(new CompareTargetOption
                            {
                                Key = f.PublicId,
                                DisplayName = f.DisplayName,
                                IsGlobal = false
                            });
                        }
                    }
                }
            }
            catch { /* no friends section → just Global */ }

            // The awaits above may resume off the UI thread; marshal the
            // collection and property updates back to the dispatcher.
            var disp = System.Windows.Application.Current?.Dispatcher;
            // Runs the list swap on the UI thread because CompareTargets is bound and WPF rejects
            // collection changes raised from another thread.
            Action apply = () =>
            {
                // The collection is cleared and refilled, not replaced, because it is a get-only
                // property the view is already bound to.
                CompareTargets.Clear();
                foreach (var t in targets) CompareTargets.Add(t);
                // Goes through the property setter, not the field, so SetProperty starts
                // RebuildComparisonAsync; Global is always the first entry, so it becomes the
                // initial selection.
                SelectedCompareTarget = CompareTargets.FirstOrDefault();
                OnPropertyChanged(nameof(HasCompareTool));
                OnPropertyChanged(nameof(ShowCompareUpsell));
            };
            // With no application dispatcher, or when already on the UI thread, the update runs
            // inline; otherwise it is queued with BeginInvoke and this method does not wait for
            // it.
            if (disp != null && !disp.CheckAccess()) disp.BeginInvoke(apply);
            else apply();
        }

        /// <summary>
        /// Rebuild the 4 comparison rows for the selected target (mine = local
        /// snapshot, theirs = global aggregates or a friend's public profile).
        /// </summary>
        private async System.Threading.Tasks.Task RebuildComparisonAsync()
        {
            // The field is read once so a selection change during the awaits below does not mix
            // two targets in one rebuild.
            var target = _selectedCompareTarget;
            // No selection clears the rows instead of leaving stale numbers for an earlier target.
            if (target is null) { ApplyRows(new System.Collections.Generic.List<CompareStatRow>()); return; }

            // With no cached snapshot every local value is 0, so all four rows still render with
            // zeros on your side.
            var snap = _cache?.Current;
            double myLevel = snap?.Level ?? 0;
            double myCr = snap?.Cr ?? 0;
            double myGs = snap?.AllTimeGameScore ?? 0;
            double myCompleted = snap?.BacklogCompleted ?? 0;

            // Each branch below either assigns all four of these values or clears the rows and
            // returns.
            double theirLevel, theirCr, theirGs, theirCompleted;
            // The Global target uses the server averages; any other target is treated as a friend
            // key.
            if (target.IsGlobal)
            {
                // Reuses the averages fetched in LoadCompareAsync; when that fetch failed and left
                // the field null, this line tries once more and stores the result.
                var g = _globalAvg ??= await (_statsClient ??= new(_auth)).GetGlobalAveragesAsync();
                // Still no averages means no Global row data, so the rows are cleared.
                if (g is null) { ApplyRows(new System.Collections.Generic.List<CompareStatRow>()); return; }
                theirLevel = g.AvgLevel; theirCr = g.AvgCr; theirGs = g.AvgGameScore; theirCompleted = g.AvgCompleted;
            }
            else
            {
                // Resolve the profile client here too, since a selection can change before
                // LoadCompareAsync has set it.
                _profileClient ??= App.Services?.GetService<EvmeRen.Services.Server.PublicProfileClient>();
                var p = _profileClient is not null
                    ? await _profileClient.FetchAsync(target.Key) : null;
                // A missing profile or one marked Restricted yields no rows at all rather than
                // partial numbers.
                if (p is null || p.Restricted) { ApplyRows(new System.Collections.Generic.List<CompareStatRow>()); return; }
                theirLevel = p.Level; theirCr = p.Cr; theirGs = p.GameScore; theirCompleted = p.CompletedCount;
            }

            // The row order here (level, game score, completed, CR) must match the label array in
            // RelocalizeCompareRows, which relabels rows by position.
            var rows = new System.Collections.Generic.List<CompareStatRow>
            {
                Row(EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Compare_Level"], myLevel, theirLevel),
                Row(EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Compare_GameScore"], myGs, theirGs),
                Row(EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Compare_Completed"], myCompleted, theirCompleted),
                Row(EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Compare_Cr"], myCr, theirCr),
            };
            // ApplyRows marshals to the dispatcher, since this point can be reached after an await
            // that resumed off the UI thread.
            ApplyRows(rows);
        }

        /// <summary>
        /// Formats both values with "N0" in the current culture, so 12345.6 shows as "12,346" in an
        /// English culture; YouAhead is a strict greater-than, and Tie uses a 0.0001 tolerance, so
        /// 10 against 10.00005 gives Tie true and YouAhead false.
        /// </summary>
        private static CompareStatRow Row(string label, double you, double them) => new()
        {
            Label = label,
            YourValue = you.ToString("N0", System.Globalization.CultureInfo.CurrentCulture),
            TheirValue = them.ToString("N0", System.Globalization.CultureInfo.CurrentCulture),
            YouAhead = you > them,
            Tie = Math.Abs(you - them) < 0.0001
        };

        /// <summary>
        /// Replaces the rendered rows with the given list; an empty list simply clears the table.
        /// </summary>
        private void ApplyRows(System.Collections.Generic.List<CompareStatRow> rows)
        {
            // RebuildComparisonAsync calls this after an await (fetch) that can
            // resume on a pool thread; mutating the bound collection straight
            // from an off-thread CollectionChanged crashes WPF (see the
            // LoadCompareAsync note).
            var disp = System.Windows.Application.Current?.Dispatcher;
            // Clear then re-add keeps the same bound collection instance the view is already
            // observing.
            Action apply = () =>
            {
                CompareRows.Clear();
                foreach (var r in rows) CompareRows.Add(r);
            };
            // Same dispatcher rule as LoadCompareAsync: inline on the UI thread or with no
            // application, otherwise queued without waiting.
            if (disp != null && !disp.CheckAccess()) disp.BeginInvoke(apply);
            else apply();
        }

        /// <summary>
        /// On a language change, rebuilds the Global target's display name
        /// and keeps the current selection (or falls back to the first target).
        /// </summary>
        private void RelocalizeCompareTargets()
        {
            // Nothing to relabel before the target list has been loaded, which is the case for
            // free users.
            if (CompareTargets.Count == 0) return;
            // The selection is remembered by key, not by object, because the Global entry is
            // replaced by a new instance below.
            var selectedKey = _selectedCompareTarget?.Key;
            // Only the Global entry is rebuilt with the new display name; friend entries keep
            // their server-supplied names and are reused as they are.
            var recreated = CompareTargets
                .Select(t => t.IsGlobal
                    ? new CompareTargetOption
                    {
                        Key = t.Key,
                        DisplayName = EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Compare_Global"],
                        IsGlobal = true
                    }
                    : t)
                .ToList();
            // Clear and refill the bound list so the view sees the new Global label.
            CompareTargets.Clear();
            foreach (var t in recreated) CompareTargets.Add(t);
            // Picks the target with the saved key, or the first target when nothing was selected
            // or the key is gone; for example a selected Global entry maps to the new Global
            // object, which shares the key "global".
            _selectedCompareTarget = (selectedKey is null
                ? null
                : CompareTargets.FirstOrDefault(t => t.Key == selectedKey))
                  ?? CompareTargets.FirstOrDefault();
            // The field was set directly so no fetch runs, and this notification alone moves the
            // view's selection to the new object.
            OnPropertyChanged(nameof(SelectedCompareTarget));
        }

        /// <summary>
        /// Relabels the current comparison rows in place for a new language without refetching any
        /// values.
        /// </summary>
        private void RelocalizeCompareRows()
        {
            // Only a full four-row table is relabelled; an empty table, left by a missing target
            // or a restricted profile, has nothing to translate.
            if (CompareRows.Count != 4) return;
            // Same label order as the rows built in RebuildComparisonAsync: level, game score,
            // completed, CR.
            var labels = new[]
            {
                EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Compare_Level"],
                EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Compare_GameScore"],
                EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Compare_Completed"],
                EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Compare_Cr"],
            };
            // New row objects carry the same formatted values and flags, with only the label taken
            // by index from the array above.
            var recreated = CompareRows.Select((r, i) => new CompareStatRow
            {
                Label = labels[i],
                YourValue = r.YourValue,
                TheirValue = r.TheirValue,
                YouAhead = r.YouAhead,
                Tie = r.Tie
            }).ToList();
            // Swapping the rows through Clear and Add raises collection-changed events so the
            // table redraws with the new labels.
            CompareRows.Clear();
            foreach (var r in recreated) CompareRows.Add(r);
        }

        /// <summary>
        /// Comparison targets: Global first, then accepted friends, filled by LoadCompareAsync and
        /// relabelled by RelocalizeCompareTargets.
        /// </summary>
        public ObservableCollection<CompareTargetOption> CompareTargets { get; } = new();

        /// <summary>The side-by-side rows the UI renders for the selected target.</summary>
        public ObservableCollection<CompareStatRow> CompareRows { get; } = new();

        /// <summary>
        /// Plan cards rebuilt from scratch by RebuildPlans on every snapshot refresh and language
        /// change.
        /// </summary>
        public ObservableCollection<ProPlanCard> Plans { get; } = new();

        /// <summary>
        /// Both strings start empty so the view binds to an empty value until RefreshFromSnapshot
        /// runs in the constructor.
        /// </summary>
        private string _proStatusText = "";
        private string _founderCountdownText = "";

        /// <summary>
        /// Community-poll cards, populated from the server's roadmap fetch.
        /// </summary>
        public ObservableCollection<RoadmapPollItemViewModel> RoadmapPolls { get; } = new();

        /// <summary>
        /// Resolves services, wires the commands and events, paints once from whatever snapshot is
        /// cached, then starts the server refresh and roadmap load in the background.
        /// </summary>
        public ProPageViewModel()
        {
            // Each lookup may yield null; later code checks these fields before use or shows a
            // generic error.
            _cache = App.Services.GetService<L6DB2Cache>();
            _billing = App.Services.GetService<ServerBillingClient>();
            _pending = App.Services.GetService<PendingActionsApplier>();
            _auth = App.Services.GetService<ServerAuthBridge>();
            _meFetcher = App.Services.GetService<ServerMeFetcher>();
            // The command parameter is the card's plan id; anything that is not a string reaches
            // SubscribeAsync as null and shows the generic error.
            SubscribeCommand = new AsyncRelayCommand(
                p => SubscribeAsync(p as string));
            ManageSubscriptionCommand = new AsyncRelayCommand(_ => ManageAsync());

            // Captured before subscribing so the first SnapshotChanged compares against the state
            // the page was built with; a user already Pro at construction gets no activation
            // toast.
            _wasProActive = _cache?.Current?.IsProActive == true;
            // These subscriptions are removed in Dispose so the services no longer call into a
            // closed page.
            if (_cache != null) _cache.SnapshotChanged += OnSnapshotChanged;
            if (_pending != null) _pending.EntitlementGranted += OnEntitlementGranted;

            // Synchronous first paint so the window does not open blank while the server refresh
            // is pending.
            RefreshFromSnapshot();
            // Fire-and-forget; its result is not read here, and the page changes only when the
            // cache raises SnapshotChanged.
            _ = RefreshSnapshotFromServerAsync();
            // The roadmap is loaded only here, once per view-model, not on later snapshot changes.
            _ = LoadRoadmapAsync();

            // Re-raise all bound localized properties + rebuild the hardcoded plan cards
            // when the user flips language (same pattern as the other pages).
            EvmeRen.Helpers.Localization.LanguageChangeListener.Attach(this, OnLanguageChanged);
        }

        /// <summary>Re-evaluate every localized value for the CURRENT snapshot so the plan cards reflow immediately when the user switches language.</summary>
        private void OnLanguageChanged()
        {
            // An empty property name tells WPF bindings that every property changed, so all the
            // localized getters are read again.
            OnPropertyChanged(string.Empty);
            // Unlike RefreshFromSnapshot this does not recompute IsProActive or touch the compare
            // loading; it only rebuilds text from the current snapshot.
            var snap = _cache?.Current;
            ProStatusText = BuildStatusText(snap);
            // Same founder-window test as RefreshFromSnapshot: a deadline strictly in the future.
            var founderOk = snap?.FounderOfferEndsUtc is DateTime fe0
                && fe0 > DateTime.UtcNow;
            if (founderOk && snap?.FounderOfferEndsUtc is DateTime fe)
            {
                // Rounds up to whole days and never goes below 0; a deadline 36 hours away gives
                // TotalDays 1.5 and shows 2.
                var daysLeft = Math.Max(0, (int)Math.Ceiling((fe - DateTime.UtcNow).TotalDays));
                FounderCountdownText = string.Format(
                    EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Founder_Countdown"], daysLeft);
            }
            else FounderCountdownText = "";
            // Runs after FounderCountdownText is set because the founder card copies that text
            // into its UrgencyText.
            RebuildPlans(snap, founderOk);
            RelocalizeCompareTargets();
            RelocalizeCompareRows();
        }

        /// <summary>
        /// Detaches event handlers and stops any activation poll; each step is wrapped in its own
        /// try so one failure does not skip the others.
        /// </summary>
        public void Dispose()
        {
            // Repeat calls return here, so handlers are not removed twice and the token source is
            // not disposed twice.
            if (_disposed) return;
            _disposed = true;
            try
            {
                if (_cache != null) _cache.SnapshotChanged -= OnSnapshotChanged;
            }
            catch { }
            try
            {
                if (_pending != null) _pending.EntitlementGranted -= OnEntitlementGranted;
            }
            catch { }
            try
            {
                // Cancel is called before Dispose so the running poll loop sees the cancellation
                // on its next check.
                _activationCts?.Cancel();
                _activationCts?.Dispose();
                _activationCts = null;
            }
            catch { }
        }

        /// <summary>
        /// Both commands are created once in the constructor and run the async handlers below.
        /// </summary>
        public ICommand SubscribeCommand { get; }
        public ICommand ManageSubscriptionCommand { get; }

        /// <summary>
        /// Pro as the page presents it: false while the app previews a lower tier even if the
        /// account is Pro; written only by RefreshFromSnapshot.
        /// </summary>
        public bool IsProActive
        {
            get => _isProActive;
            private set => SetProperty(ref _isProActive, value);
        }

        /// <summary>True for active members whose membership isn't set to
        /// cancel at period end — drives the "thank you for the support"
        /// banner.</summary>
        public bool ShowThankYou
        {
            // Set in RefreshFromSnapshot from the presented Pro state and the cancel-at-period-end
            // flag.
            get => _showThankYou;
            private set => SetProperty(ref _showThankYou, value);
        }

        /// <summary>"Thank you for the support" message shown on the Pro
        /// header to members.</summary>
        public string ThankYouText => EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_ThankYou_Member"];

        /// <summary>
        /// Built by BuildStatusText and refreshed on every snapshot and language change.
        /// </summary>
        public string ProStatusText
        {
            get => _proStatusText;
            private set => SetProperty(ref _proStatusText, value);
        }

        /// <summary>True while the founder window is still open.</summary>
        public bool IsFounderOfferLive
        {
            // True only while the snapshot's founder deadline lies in the future.
            get => _isFounderOfferLive;
            private set => SetProperty(ref _isFounderOfferLive, value);
        }

        /// <summary>"Founder pricing ends in N days". Empty when offer is closed.</summary>
        public string FounderCountdownText
        {
            // Formatted with the days left while the founder window is open, empty otherwise; the
            // founder card copies it into its UrgencyText.
            get => _founderCountdownText;
            private set => SetProperty(ref _founderCountdownText, value);
        }

        /// <summary>Hero and mission copy for the page header.</summary>
        public string HeroHeadline => EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Hero_Headline"];
        /// <summary>
        /// Plain pass-through strings; RefreshFromSnapshot raises change notifications for them by
        /// name.
        /// </summary>
        public string HeroSub => EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Hero_Sub"];
        public string MissionText => EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Mission"];

        /// <summary>Label for the Manage subscription button.</summary>
        public string ManageButtonText => EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Manage"];

        // ---------- snapshot / pending queue wiring ----------

        private void OnSnapshotChanged(L6DB2Cache.Snapshot? snap)
        {
            // Cache events can be raised from any thread, so the handling is posted to the UI
            // thread without waiting for it.
            var disp = System.Windows.Application.Current?.Dispatcher;
            if (disp != null && !disp.CheckAccess())
            {
                disp.BeginInvoke(() => HandleSnapshot(snap));
                return;
            }
            // Already on the UI thread, or no application dispatcher exists: handle inline.
            HandleSnapshot(snap);
        }

        /// <summary>
        /// Detects the first activation, then repaints the page from the cache's current snapshot.
        /// </summary>
        private void HandleSnapshot(L6DB2Cache.Snapshot? snap)
        {
            // Uses the raw snapshot flag, so activation is celebrated even while a preview hides
            // Pro from the rest of the page.
            var isNowActive = snap?.IsProActive == true;
            // Only a false-to-true transition celebrates; a snapshot that repeats the Pro state
            // does nothing extra.
            if (isNowActive && !_wasProActive)
                CelebrateActivation();
            _wasProActive = isNowActive;
            // RefreshFromSnapshot reads the cache's Current rather than the event argument.
            RefreshFromSnapshot();
        }

        /// <summary>
        /// The payload is not inspected; the granted entitlement is only used as a cue to refetch
        /// the account.
        /// </summary>
        private void OnEntitlementGranted(JsonElement payload)
        {
            // Re-pull the canonical snapshot so the server stays the source
            // of truth.
            _ = RefreshSnapshotFromServerAsync();
        }

        /// <summary>
        /// Best-effort refetch of the account; any failure is swallowed and the page keeps showing
        /// its current snapshot.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshSnapshotFromServerAsync()
        {
            try { if (_meFetcher != null) await _meFetcher.FetchAsync(); } catch { }
        }

        /// <summary>"Preview as Free/Lite" hides paid state from the whole UI,
        /// so the Pro page must read as the free user it's pretending to be:
        /// no membership badge, no Manage button, pitch cards instead of
        /// "Current plan".</summary>
        private static bool PreviewHidesPro()
        {
            // Reads the preview service's SuppressPro flag; a missing service or any exception
            // counts as not previewing.
            try
            {
                return EvmeRen.App.Services
                    ?.GetService<EvmeRen.Services.Economy.ViewAsService>()
                    ?.SuppressPro == true;
            }
            catch { return false; }
        }

        /// <summary>Repaint all bindings from the current snapshot. Called on
        /// every snapshot change AND once on ctor so a page constructed after
        /// the startup fetch still renders the Pro state.</summary>
        private void RefreshFromSnapshot()
        {
            // Current cache snapshot, possibly null, in which case the page renders the free
            // state.
            var snap = _cache?.Current;
            // Presented Pro state: a real Pro account looks free while the app previews another
            // tier.
            var pro = !PreviewHidesPro() && snap?.IsProActive == true;
            IsProActive = pro;
            // Thank-you banner hides once the membership is set to cancel.
            ShowThankYou = pro && snap?.ProCancelAtPeriodEnd != true;
            OnPropertyChanged(nameof(ThankYouText));

            // The pattern test handles a null deadline and a past deadline the same way: the offer
            // is closed.
            var founderOk = snap?.FounderOfferEndsUtc is DateTime fe
                && fe > DateTime.UtcNow;
            IsFounderOfferLive = founderOk;
            if (founderOk && snap?.FounderOfferEndsUtc is DateTime fe2)
            {
                // Same rounding as OnLanguageChanged: ceiling of the remaining days, floored at 0.
                var daysLeft = Math.Max(0, (int)Math.Ceiling((fe2 - DateTime.UtcNow).TotalDays));
                FounderCountdownText = string.Format(
                    EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Founder_Countdown"], daysLeft);
            }
            else FounderCountdownText = "";

            // Status text also honours the preview, through BuildStatusText.
            ProStatusText = BuildStatusText(snap);
            OnPropertyChanged(nameof(HeroHeadline));
            OnPropertyChanged(nameof(HeroSub));
            OnPropertyChanged(nameof(MissionText));
            OnPropertyChanged(nameof(ManageButtonText));

            // Must follow the countdown update above, since the founder card copies
            // FounderCountdownText when it is built.
            RebuildPlans(snap, founderOk);

            // Comparison tool — section visibility + comparison-target list.
            OnPropertyChanged(nameof(HasCompareTool));
            OnPropertyChanged(nameof(ShowCompareUpsell));
            // Runs on every refresh; LoadCompareAsync itself decides whether anything needs
            // loading.
            _ = LoadCompareAsync();

            // Community support card.
            OnPropertyChanged(nameof(SupportStatusText));
            // SupportStatusText depends on IsProActive, so it is raised after IsProActive is set.
            OnPropertyChanged(nameof(SupportButtonText));
        }

        // ---------- plan builder ----------

        /// <summary>Lifetime snapshot shape: IsProActive=true, ProUntilUtc=null,
        /// ProPlan="pro_lifetime" (or the bare "lifetime" alias). Used by the
        /// status header and the founder-card hide.</summary>
        private static bool IsLifetime(L6DB2Cache.Snapshot? snap) =>
            snap?.IsProActive == true &&
            snap.ProUntilUtc is null &&
            (string.Equals(snap.ProPlan, "pro_lifetime", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(snap.ProPlan, "lifetime", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Picks one status line, checked in order: free (or previewing), lifetime, dated renewal
        /// or cancellation, then a generic active line.
        /// </summary>
        private string BuildStatusText(L6DB2Cache.Snapshot? snap)
        {
            // Any non-Pro snapshot, a null snapshot or an active preview shows the free status.
            if (PreviewHidesPro() || snap?.IsProActive != true)
                return EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Status_Free"];

            // Lifetime is checked before the end date, and it requires ProUntilUtc to be null.
            if (IsLifetime(snap))
                return EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Status_Founder"];

            // A dated plan shows "renews" or "cancelled until" with the same date; for example
            // ProCancelAtPeriodEnd true with an end date picks Pro_Status_CancelledUntil.
            if (snap.ProUntilUtc is DateTime until)
            {
                var key = snap.ProCancelAtPeriodEnd
                    ? "Pro_Status_CancelledUntil"
                    : "Pro_Status_ActiveRenews";
                return string.Format(
                    EvmeRen.Helpers.Localization.LocalizationManager.Instance[key],
                    EvmeRen.Helpers.DateDisplayHelper.Date(until));
            }

            // Pro with no end date and a plan id that is not a lifetime id falls back to the
            // generic active line.
            return EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Status_ActiveGeneric"];
        }

        /// <summary>
        /// Build the plan cards from current state. The card whose plan
        /// matches the user's active plan gets IsCurrentPlan = true. The
        /// founder card is hidden once the user already owns a lifetime plan,
        /// and once the founder window closes.
        /// </summary>
        private void RebuildPlans(L6DB2Cache.Snapshot? snap, bool founderLive)
        {
            // A plan set to cancel at period end counts as not active here, so its card is not
            // marked current and every card offers a fresh subscription.
            var proActive = !PreviewHidesPro() && snap?.IsProActive == true && snap?.ProCancelAtPeriodEnd != true;
            // Normalized plan id of an active, non-cancelling membership, or null.
            var curRecurringPlan = proActive ? NormalizePlanId(snap?.ProPlan) : null;
            // Only the three recurring plans can be changed in place; lifetime or an unknown plan
            // leaves this null, and every card then gets an empty change kind and the Subscribe
            // label.
            var frozenPlan = curRecurringPlan is "pro_1mo" or "pro_3mo" or "pro_12mo"
                ? curRecurringPlan : null;
            // Cards are rebuilt from nothing on each call, so a card dropped from the list
            // disappears from the view.
            Plans.Clear();

            // CTA kind and label come from ComputeCardCta; SubscribeAsync later reads ChangeKind
            // back from the card to choose between checkout and an in-place change.
            var monthlyCta = ComputeCardCta("pro_1mo", frozenPlan);
            Plans.Add(new ProPlanCard
            {
                PlanId = "pro_1mo",
                Title = EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Plan_Monthly_Title"],
                PriceText = "$9.99",
                PerMonthText = EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_PerMonth_Monthly"],
                IsCurrentPlan = curRecurringPlan == "pro_1mo",
                ChangeKind = monthlyCta.ChangeType,
                CtaText = monthlyCta.Label,
                Features =
                {
                    EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Feat_AllPages"],
                    EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Feat_Stipend"],
                    EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Feat_Status"],
                    EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Feat_Cosmetic"],
                    EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Feat_NoDonate"],
                },
            });

            // Same pattern as the monthly card, with its own price text and per-month copy.
            var quarterlyCta = ComputeCardCta("pro_3mo", frozenPlan);
            Plans.Add(new ProPlanCard
            {
                PlanId = "pro_3mo",
                Title = EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Plan_Quarterly_Title"],
                PriceText = "$24.99",
                PerMonthText = EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_PerMonth_Quarterly"],
                IsCurrentPlan = curRecurringPlan == "pro_3mo",
                ChangeKind = quarterlyCta.ChangeType,
                CtaText = quarterlyCta.Label,
                Features =
                {
                    EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Feat_AllPages"],
                    EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Feat_Stipend"],
                    EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Feat_Status"],
                    EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Feat_Cosmetic"],
                    EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Feat_NoDonate"],
                },
            });

            // Annual card adds a badge and one extra feature line compared with the monthly and
            // quarterly cards.
            var annualCta = ComputeCardCta("pro_12mo", frozenPlan);
            Plans.Add(new ProPlanCard
            {
                PlanId = "pro_12mo",
                Title = EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Plan_Annual_Title"],
                PriceText = "$89.99",
                PerMonthText = EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_PerMonth_Annual"],
                Badge = EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Badge_BestValue"],
                IsCurrentPlan = curRecurringPlan == "pro_12mo",
                ChangeKind = annualCta.ChangeType,
                CtaText = annualCta.Label,
                Features =
                {
                    EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Feat_AllPages"],
                    EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Feat_Stipend"],
                    EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Feat_Status"],
                    EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Feat_Cosmetic"],
                    EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Feat_BestValue"],
                    EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Feat_NoDonate"],
                },
            });

            // The founder card appears only while the founder window is open and the user does not
            // already own a lifetime plan.
            if (founderLive && !IsLifetime(snap))
            {
                // For a user on a recurring plan this card's kind is "lifetime"; for anyone else
                // it is an empty kind, which means a fresh checkout.
                var lifetimeCta = ComputeCardCta("pro_lifetime", frozenPlan);
                Plans.Add(new ProPlanCard
                {
                    PlanId = "pro_lifetime",
                    Title = EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Plan_Lifetime_Title"],
                    PriceText = "$149.99",
                    PerMonthText = EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_PerMonth_Lifetime"],
                    Badge = EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Badge_Founder"],
                    IsFounder = true,
                    UrgencyText = FounderCountdownText,
                    ChangeKind = lifetimeCta.ChangeType,
                    CtaText = lifetimeCta.Label,
                    Features =
                    {
                        EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Feat_AllPages"],
                        EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Feat_Stipend"],
                        EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Feat_FounderStatus"],
                        EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Feat_Cosmetic"],
                        EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Feat_Forever"],
                        EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Feat_NoDonate"],
                    },
                });
            }
        }

        /// <summary>
        /// Per-card CTA kind for upgrade-correctness. Returns
        /// (changeKind, displayLabel) so the page can write both into the
        /// card in one place.
        /// </summary>
        private static (string ChangeType, string Label) ComputeCardCta(
            string planId, string? curRecurringPlan)
        {
            // Decision order: no changeable plan means fresh subscribe; the same plan is
            // "current"; lifetime is its own kind; otherwise compare ranks. For example a user on
            // pro_3mo (rank 2) sees "upgrade" on pro_12mo (rank 3) and "downgrade" on pro_1mo
            // (rank 1).
            if (curRecurringPlan is null)
                return ("", EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Subscribe"]);
            // The current plan keeps the Subscribe label, and SubscribeAsync treats "current" the
            // same as a fresh checkout.
            if (planId == curRecurringPlan)
                return ("current", EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Subscribe"]);
            if (planId == "pro_lifetime")
                return ("lifetime", EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Cta_SwitchLifetime"]);
            var cur = LocalPlanRank(curRecurringPlan);
            var tgt = LocalPlanRank(planId);
            // Equal ranks cannot reach here because the same plan returned above, so anything not
            // higher is labelled a downgrade.
            return tgt > cur
                ? ("upgrade", EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Cta_Upgrade"])
                : ("downgrade", EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Cta_Downgrade"]);
        }

        /// <summary>
        /// Orders the recurring plans by term; any other id, lifetime included, ranks 0.
        /// </summary>
        private static int LocalPlanRank(string planId) => planId switch
        {
            "pro_1mo"    => 1,
            "pro_3mo"    => 2,
            "pro_12mo"   => 3,
            _            => 0,
        };

        /// <summary>Normalize a server-side plan token to the four canonical
        /// client-side plan ids; aliases map cleanly too.</summary>
        private static string? NormalizePlanId(string? plan)
        {
            // Null, empty or whitespace input means no plan.
            if (string.IsNullOrWhiteSpace(plan)) return null;
            // Trims and lowercases before matching, so " 12MO " becomes "pro_12mo"; an
            // unrecognised token returns null, which RebuildPlans treats as no current plan.
            return plan.Trim().ToLowerInvariant() switch
            {
                "pro_1mo" or "1mo"            => "pro_1mo",
                "pro_3mo" or "3mo"            => "pro_3mo",
                "pro_12mo" or "12mo"          => "pro_12mo",
                "pro_lifetime" or "lifetime"  => "pro_lifetime",
                _                             => null,
            };
        }

        // ---------- commands ----------

        private async System.Threading.Tasks.Task SubscribeAsync(string? planId)
        {
            // Purchases are refused outright while a preview hides Pro, before any billing call is
            // made.
            if (PreviewHidesPro())
            {
                ShowError(EvmeRen.Helpers.Localization.LocalizationManager.Instance["Purchases are switched off while you preview the app as another tier. Switch back to your real account in Settings to change your membership."]);
                return;
            }
            // A missing plan id or a missing billing client shows the generic error.
            if (string.IsNullOrEmpty(planId) || _billing == null)
            {
                ShowError(EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Err_Generic"]);
                return;
            }
            // Self-service upgrade/downgrade vs. a FRESH purchase — decided by
            // the card's CTA kind:
            //   no kind    → no entitlement → fresh checkout
            //   "current"  → same plan      → fresh checkout
            //   else       → self-service change
            var cta = FindCard(planId)?.ChangeKind ?? "";
            // Empty or "current" kinds go to checkout; any other kind means the user holds a
            // changeable recurring plan.
            if (cta.Length == 0 || cta == "current")
            {
                await FreshPurchaseAsync(planId);
                return;
            }
            // A second click while a change is running is dropped; the flag is reset in finally
            // even when the flow throws.
            if (_changeInFlight) return;
            _changeInFlight = true;
            try
            {
                await ChangePlanFlowAsync(planId);
            }
            finally
            {
                _changeInFlight = false;
            }
        }

        /// <summary>Free-user → first-checkout code path.</summary>
        private async System.Threading.Tasks.Task FreshPurchaseAsync(string planId)
        {
            // A throw from the billing client shows the generic error; a returned failure is
            // mapped to a message below.
            ServerBillingClient.BillingSessionResult result;
            try
            {
                result = await _billing.CreateCheckoutSessionAsync(planId);
            }
            catch
            {
                ShowError(EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Err_Generic"]);
                return;
            }

            // A result counts only with both Ok and a non-empty URL; the error codes
            // "not_signed_in" and "founder_offer_closed" get their own messages and all others the
            // generic one.
            if (!result.Ok || string.IsNullOrEmpty(result.Url))
            {
                ShowError(result.Error == "not_signed_in"
                    ? EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Err_SignIn"]
                    : result.Error == "founder_offer_closed"
                      ? EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Err_FounderClosed"]
                      : EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Err_Generic"]);
                return;
            }

            // The activation poll starts only if the browser actually opened; otherwise
            // OpenInBrowser has already shown an error.
            if (!OpenInBrowser(result.Url)) return;
            StartActivationWatch();
        }

        /// <summary>Self-service Pro upgrade/downgrade inside the app. A
        /// preview is fetched first and the user confirms what they're
        /// agreeing to; "needs_checkout" falls back to the checkout route.</summary>
        private async System.Threading.Tasks.Task ChangePlanFlowAsync(string planId)
        {
            // The card supplies the title and price for the confirmation text; if it has vanished
            // from Plans, the plan id and an empty price are used instead.
            var card = FindCard(planId);
            EvmeRen.Services.Server.PlanPreviewResult preview;
            try
            {
                // The preview call must not charge anything; the charge happens only in
                // CommitAndRouteAsync after the user confirms.
                preview = await _billing.ChangePlanPreviewAsync(planId);
            }
            catch
            {
                ShowError(EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Change_Err_Generic"]);
                return;
            }
            // Preview failures are mapped through MapChangeError, so known server codes get
            // specific messages.
            if (!preview.Ok)
            {
                ShowError(MapChangeError(preview.Error));
                return;
            }

            var targetTitle = card?.Title ?? planId;
            var targetPrice = card?.PriceText ?? "";
            string confirm;
            switch (preview.ChangeType)
            {
                // Guard order matters: a zero charge still takes this branch and shows "$0.00",
                // and only a negative charge falls through to the no-amount text.
                case "upgrade" when preview.ImmediateChargeCents >= 0:
                    confirm = string.Format(
                        EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Change_Confirm_Upgrade"],
                        targetTitle,
                        FormatCents(preview.ImmediateChargeCents, preview.Currency),
                        targetPrice);
                    break;
                case "upgrade":
                    // A negative immediate charge is never money owed to the
                    // user, so show the no-amount confirm instead.
                    confirm = string.Format(
                        EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Change_Confirm_Upgrade_NoAmount"],
                        targetTitle, targetPrice);
                    break;
                case "downgrade":
                    // The downgrade date shows as an empty string when the server gives no
                    // effective date.
                    var when = preview.EffectiveAtUtc.HasValue
                        ? EvmeRen.Helpers.DateDisplayHelper.Date(preview.EffectiveAtUtc.Value)
                        : "";
                    confirm = string.Format(
                        EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Change_Confirm_Downgrade"],
                        targetTitle,
                        when,
                        targetPrice);
                    break;
                case "to_lifetime":
                    // A missing or non-positive display price falls back to 14999 cents, which
                    // FormatCents renders as "$149.99", the same figure shown on the founder card.
                    confirm = string.Format(
                        EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Change_Confirm_Lifetime"],
                        FormatCents(
                            preview.PriceDisplayCents > 0 ? preview.PriceDisplayCents : 14999,
                            preview.Currency));
                    break;
                case "needs_checkout":
                    // Server can't change the live plan in place → ride the
                    // checkout route.
                    await CommitAndRouteAsync(planId);
                    return;
                // These server answers end the flow with a message and never reach the commit.
                case "same_plan":
                    ShowError(EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Change_Err_SamePlan"]);
                    return;
                case "already_lifetime":
                    ShowError(EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Change_Err_AlreadyLifetime"]);
                    return;
                default:
                    ShowError(EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Change_Err_Generic"]);
                    return;
            }

            // Answering No, or closing the dialog, ends the flow with no change made.
            if (!ConfirmYesNo(confirm, EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Change_Confirm_Title"])) return;
            await CommitAndRouteAsync(planId);
        }

        /// <summary>
        /// Commits the plan change and routes on the server's answer: a toast for upgrades and
        /// scheduled downgrades, or the browser for a checkout link.
        /// </summary>
        private async System.Threading.Tasks.Task CommitAndRouteAsync(string planId)
        {
            ChangePlanResult res;
            try
            {
                // A throw gives the generic change error; a returned failure code is mapped by
                // MapChangeError.
                res = await _billing.ChangePlanAsync(planId);
            }
            catch
            {
                ShowError(EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Change_Err_Generic"]);
                return;
            }
            if (!res.Ok)
            {
                ShowError(MapChangeError(res.Error));
                return;
            }

            var targetTitle = FindCard(planId)?.Title ?? planId;
            // Every successful route except an unknown result starts the activation poll so the
            // page picks up the new plan.
            switch (res.Result)
            {
                case "upgraded":
                    ShowSuccessToast(string.Format(
                        EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Change_Success_Upgraded"],
                        targetTitle));
                    StartActivationWatch();
                    break;
                case "downgrade_scheduled":
                    // The scheduled date shows as an empty string when the server gives none.
                    var when = res.EffectiveAtUtc.HasValue
                        ? EvmeRen.Helpers.DateDisplayHelper.Date(res.EffectiveAtUtc.Value)
                        : "";
                    ShowSuccessToast(string.Format(
                        EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Change_Success_Downgrade"],
                        targetTitle, when));
                    StartActivationWatch();
                    break;
                case "checkout":
                    // A checkout answer with no URL, or a browser that fails to open, does nothing
                    // further.
                    if (!string.IsNullOrEmpty(res.Url) && OpenInBrowser(res.Url))
                        StartActivationWatch();
                    break;
                default:
                    // An unknown result string is reported as a generic change error.
                    ShowError(EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Change_Err_Generic"]);
                    break;
            }
        }

        /// <summary>
        /// Linear, case-insensitive search by plan id through the current cards; null when the card
        /// is not currently shown, as with the founder card after its window closes.
        /// </summary>
        private ProPlanCard? FindCard(string planId)
        {
            foreach (var c in Plans)
                if (string.Equals(c.PlanId, planId, StringComparison.OrdinalIgnoreCase))
                    return c;
            return null;
        }

        /// <summary>Always a player-facing phrase for a server error code.</summary>
        private static string MapChangeError(string error) => error switch
        {
            "same_plan" => EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Change_Err_SamePlan"],
            "already_lifetime" => EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Change_Err_AlreadyLifetime"],
            "payment_failed" => EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Change_Err_PaymentFailed"],
            "founder_offer_closed" => EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Err_FounderClosed"],
            "not_signed_in" => EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Err_SignIn"],
            _ => EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Change_Err_Generic"],
        };

        /// <summary>Format a server cents amount as a plain "$49.99" display
        /// string. Always USD; negative amounts show as $0.00.</summary>
        private static string FormatCents(long cents, string? currency)
        {
            // Negative amounts are clamped first, so -50 shows as "$0.00"; the currency argument
            // is not used in the result.
            if (cents < 0) cents = 0;
            // Decimal division avoids binary rounding: 4999 becomes 49.99 and, with invariant
            // culture, "$49.99" whatever the user's locale.
            return "$" + (cents / 100m).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Confirm before any charge/scheduled change: the user must
        /// see what they're agreeing to with an explicit Yes, never a one-click
        /// auto-charge.</summary>
        private static bool ConfirmYesNo(string message, string title)
        {
            // The dialog needs a UI-thread caller, so an off-thread call re-enters itself through
            // the dispatcher.
            var disp = System.Windows.Application.Current?.Dispatcher;
            if (disp != null && !disp.CheckAccess())
                return disp.Invoke(() => ConfirmYesNo(message, title));
            // Only an explicit Yes returns true; No, or closing the box, counts as a refusal.
            return DarkMessageBox.Show(message, title,
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        /// <summary>Non-blocking success toast after a successful in-app
        /// change — best-effort only (never throws into the caller).</summary>
        private static void ShowSuccessToast(string message)
        {
            try
            {
                // Any exception from the toast is swallowed so a display failure cannot undo or
                // mask a change that already succeeded.
                EvmeRen.Controls.AchievementToast.ShowRecapToast(
                    message, "",
                    EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Change_Confirm_Title"], "", null,
                    "Store");
            }
            catch { }
        }

        /// <summary>
        /// Opens the server-issued customer portal link in the browser; unlike purchases it starts
        /// no activation poll.
        /// </summary>
        private async System.Threading.Tasks.Task ManageAsync()
        {
            if (_billing == null)
            {
                ShowError(EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Err_Generic"]);
                return;
            }

            ServerBillingClient.BillingSessionResult result;
            try
            {
                // A throw shows the generic error; a "no_customer" code means there is no
                // subscription to manage.
                result = await _billing.GetCustomerPortalLinkAsync();
            }
            catch
            {
                ShowError(EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Err_Generic"]);
                return;
            }

            if (!result.Ok || string.IsNullOrEmpty(result.Url))
            {
                ShowError(result.Error == "no_customer"
                    ? EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Err_NoSubscription"]
                    : EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Err_Generic"]);
                return;
            }

            // The return value is not needed here, since OpenInBrowser already reports its own
            // failure.
            OpenInBrowser(result.Url);
        }

        private bool OpenInBrowser(string url)
        {
            try
            {
                // UseShellExecute true hands the URL to the shell, which opens it in the default
                // browser instead of trying to run it as a program.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true,
                });
                return true;
            }
            catch
            {
                // Failure shows a browser error and returns false, so callers skip starting the
                // activation poll.
                ShowError(EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Err_Browser"]);
                return false;
            }
        }

        /// <summary>
        /// After opening Checkout/Portal, poll the authoritative refresh until
        /// the snapshot shows Pro. Best-effort; bounded to 3 minutes; cancelled
        /// on dispose.
        /// </summary>
        private void StartActivationWatch()
        {
            // Cancels any earlier poll so only one watch runs at a time, and each new watch gets a
            // fresh token.
            _activationCts?.Cancel();
            _activationCts = new System.Threading.CancellationTokenSource();
            var ct = _activationCts.Token;
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                // The deadline is fixed when the task starts; at one pass every 5 seconds that is
                // at most 36 passes.
                var deadline = DateTime.UtcNow.AddMinutes(3);
                while (!ct.IsCancellationRequested && DateTime.UtcNow < deadline)
                {
                    // The delay honours the token, so cancellation ends the wait at once and the
                    // catch leaves the loop.
                    try { await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(5), ct); }
                    catch { break; }
                    if (ct.IsCancellationRequested) break;
                    // Refresh the auth session and then refetch the account; errors on a single
                    // pass are swallowed and the loop tries again after the next delay.
                    try
                    {
                        if (_auth != null) await _auth.RefreshAsync(ct);
                        if (_meFetcher != null) await _meFetcher.FetchAsync(ct);
                    }
                    catch { }
                    // Stops as soon as the cache reports Pro; the snapshot change that causes this
                    // also reaches HandleSnapshot, which celebrates and cancels the token.
                    if (_cache?.Current?.IsProActive == true) break;
                }
            }, ct);
        }

        /// <summary>Best-effort "you're Pro" toast on activation. Non-blocking.</summary>
        private void CelebrateActivation()
        {
            // Shows the toast only the first time; later activations within this view-model do
            // nothing.
            if (_activationCelebrated) return;
            _activationCelebrated = true;
            // Activation is already visible, so the poll has nothing left to wait for.
            _activationCts?.Cancel();   // stop the poll — we're Pro now
            try
            {
                // A toast failure is swallowed because the activation itself has already been
                // applied.
                EvmeRen.Controls.AchievementToast.ShowRecapToast(
                    EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Activated_Title"],
                    EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Activated_Desc"],
                    EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Activated_Header"], "", null,
                    "Store");
            }
            catch { }
        }

        /// <summary>Marshals to the WPF dispatcher when called from a worker
        /// thread (e.g. the activation watch runs on Task.Run) — a modal
        /// DarkMessageBox must only ever be created on the UI thread.</summary>
        private static void ShowError(string message)
        {
            // Off the UI thread the box is queued without waiting; on the UI thread, or with no
            // application dispatcher, it is shown modally and blocks until dismissed.
            var disp = System.Windows.Application.Current?.Dispatcher;
            if (disp != null && !disp.CheckAccess())
                disp.BeginInvoke(() => DarkMessageBox.Show(message,
                    EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Title"], MessageBoxButton.OK, MessageBoxImage.None));
            else DarkMessageBox.Show(message,
                EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Title"], MessageBoxButton.OK, MessageBoxImage.None);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Returns false and raises nothing when the value is unchanged, which is what lets callers
        /// chain extra work only on a real change.
        /// </summary>
        private bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            // The caller's member name, filled in by CallerMemberName, becomes the property name
            // in the change event.
            OnPropertyChanged(name);
            return true;
        }

        /// <summary>
        /// Raised on the calling thread; the methods above move to the dispatcher before calling it
        /// for updates that follow background awaits.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        // Backing fields for view-model properties assigned above.
        private bool _isProActive;
        private bool _showThankYou;
        private bool _isFounderOfferLive;
        /// <summary>
        /// Set only around ChangePlanFlowAsync in SubscribeAsync, to stop overlapping in-place plan
        /// changes.
        /// </summary>
        private bool _changeInFlight;
        /// <summary>
        /// Created on first use with the auth bridge and shared by the roadmap fetch and vote
        /// calls.
        /// </summary>
        private ServerRoadmapClient? _roadmapClient;
        private bool _hasRoadmap;
        private bool _canVoteRoadmap;

        // ---------- community roadmap ----------

        /// <summary>True when the server returned at least one poll.</summary>
        public bool HasRoadmap
        {
            get => _hasRoadmap;
            // Only a real change re-raises ShowRoadmapUpsell, whose value depends on this flag.
            private set { if (SetProperty(ref _hasRoadmap, value)) OnPropertyChanged(nameof(ShowRoadmapUpsell)); }
        }

        /// <summary>True when the server grants voting and the app isn't
        /// previewing a lower tier.</summary>
        public bool CanVoteRoadmap
        {
            get => _canVoteRoadmap;
            // Same chaining as HasRoadmap, because the upsell row reads both flags.
            private set { if (SetProperty(ref _canVoteRoadmap, value)) OnPropertyChanged(nameof(ShowRoadmapUpsell)); }
        }

        /// <summary>"Unlock with Pro" upsell row — shown when polls exist but
        /// this user can't vote.</summary>
        public bool ShowRoadmapUpsell => HasRoadmap && !CanVoteRoadmap;

        // Roadmap section strings, localized at the binding boundary.
        public string RoadmapTitle => EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Roadmap_Title"];
        public string RoadmapSub => EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Roadmap_Sub"];
        public string RoadmapUpsellText => EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Roadmap_VoteWithPro"];

        private async System.Threading.Tasks.Task LoadRoadmapAsync()
        {
            try
            {
                // A failed result or any exception leaves the roadmap hidden, since HasRoadmap
                // stays false.
                _roadmapClient ??= new ServerRoadmapClient(_auth);
                var result = await _roadmapClient.FetchAsync();
                if (!result.Ok) return;

                // Same marshalling as LoadCompareAsync's tail above.
                var disp = System.Windows.Application.Current?.Dispatcher;
                // The vote permission is computed inside the dispatched action, so the preview
                // check runs on the UI thread when the polls are applied.
                Action apply = () =>
                {
                    var canVote = result.CanVote && !PreviewHidesPro();
                    RoadmapPolls.Clear();
                    // Each poll item receives the same permission and the vote callback below,
                    // which it calls with a poll id and an option index.
                    foreach (var p in result.Polls)
                        RoadmapPolls.Add(new RoadmapPollItemViewModel(p, canVote, CastRoadmapVoteAsync));
                    // Set before HasRoadmap; each setter raises ShowRoadmapUpsell when its value
                    // changes, so the upsell ends in the right state either way.
                    CanVoteRoadmap = canVote;
                    HasRoadmap = RoadmapPolls.Count > 0;
                };
                if (disp != null && !disp.CheckAccess()) disp.BeginInvoke(apply);
                else apply();
            }
            catch { }
        }

        private async System.Threading.Tasks.Task<ServerRoadmapClient.RoadmapVoteResult> CastRoadmapVoteAsync(
            long pollId, int optionIndex)
        {
            // Same lazy client as LoadRoadmapAsync, in case a vote is cast through a path that has
            // not created it yet.
            _roadmapClient ??= new ServerRoadmapClient(_auth);
            var res = await _roadmapClient.VoteAsync(pollId, optionIndex);
            if (!res.Ok)
            {
                // Known server codes get specific messages, and any other failure gets the general
                // vote-failed text.
                var msg = res.Error switch
                {
                    "pro_required" => EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Roadmap_VoteWithPro"],
                    "poll_closed" => EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Roadmap_Closed"],
                    "not_signed_in" => EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Err_SignIn"],
                    _ => EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Roadmap_VoteFailed"],
                };
                ShowError(msg);
            }
            // The result is returned even after a failure so the calling poll item can react to
            // it.
            return res;
        }

        // ---------- community support card ----------
        private const string ContactUrl = "https://studio.example/contact";

        /// <summary>
        /// Plain pass-through strings for the support card.
        /// </summary>
        public string SupportTitle => EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Support_Title"];
        public string SupportSub => EvmeRen.Helpers.Localization.LocalizationManager.Instance["Pro_Support_Sub"];

        /// <summary>Support status line: one message for members, another
        /// for free users.</summary>
        public string SupportStatusText => EvmeRen.Helpers.Localization.LocalizationManager.Instance[
            IsProActive ? "Pro_Support_ProMsg" : "Pro_Support_FreeMsg"];

        public string SupportButtonText => EvmeRen.Helpers.Localization.LocalizationManager.Tr("Contact EvmeRen Staff");

        /// <summary>
        /// The command is created on first read and reused on every later read.
        /// </summary>
        public System.Windows.Input.ICommand ContactStaffCommand =>
            _contactStaffCommand ??= new EvmeRen.Commands.RelayCommand(() => ContactStaff());

        private System.Windows.Input.ICommand? _contactStaffCommand;

        private void ContactStaff()
        {
            try
            {
                // Close the Pro window, bring the main window forward, then
                // open the contact page in its in-app browser.
                var app = System.Windows.Application.Current;
                // Without a running application there are no windows to work with.
                if (app is null) return;
                // The main window is taken from the membership window's owner when that is a
                // MainWindow, otherwise the first MainWindow in the application.
                var proWin = app.Windows.OfType<EvmeRen.Views.Windows.ProWindow>().FirstOrDefault();
                var main = proWin?.Owner as MainWindow
                    ?? app.Windows.OfType<MainWindow>().FirstOrDefault();
                // The membership window closes first, and a failure to close does not stop the
                // main window from opening the contact page.
                try { proWin?.Close(); } catch { /* closing is cosmetic */ }
                if (main is null) return;
                // Queued at Background priority, so it runs after the close and any other pending
                // higher-priority work on that dispatcher.
                main.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                    new Action(() =>
                    {
                        try
                        {
                            main.Activate();
                            // Opens the contact page inside the main window's own browser, with a
                            // localized title.
                            main.OpenInPulseBrowser(ContactUrl, EvmeRen.Helpers.Localization.LocalizationManager.Tr("Contact EvmeRen Staff"));
                        }
                        catch { /* best-effort */ }
                    }));
            }
            catch { /* a dispatch failure shouldn't crash the page */ }
        }
    }
}
