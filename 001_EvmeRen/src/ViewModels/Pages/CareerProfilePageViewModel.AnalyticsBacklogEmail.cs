/*
 * Partial view-model code for the career page that feeds its analytics charts, the backlog
 * statistics tab, the challenge reset countdowns and the inline change-email editor.
 * RebuildAnalyticsCharts calls each chart builder in turn, and each builder swaps whole series and
 * axis arrays through setters that raise change notifications. LoadBacklogStatsAsync runs once per
 * instance, copies a GameplayInsightsService result into properties and raises their notifications
 * in one block at the end. The countdown strings come from the shared ResetTimeService singleton,
 * so StartChallengeCountdown and StopChallengeCountdown must be called as a pair. The email flow
 * goes from BeginChangeEmail to ConfirmChangeEmailAsync or CancelChangeEmail, with the editor's
 * open state driving three computed visibility properties.
 */
using System;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using EvmeRen.Commands;
using EvmeRen.Models.Career;
using EvmeRen.Services.Career;
using EvmeRen.Helpers.Localization;
using LiveChartsCore;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.Painting.Effects;
using EvmeRen.Helpers.Charts;
using SkiaSharp;

namespace EvmeRen.ViewModels.Pages
{
    /// <summary>
    /// ViewModel for the Career Profile page.
    /// </summary>
    public sealed partial class CareerProfilePageViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Asks the server-side fetcher to reload the signed-in account, and does nothing when no
        /// fetcher is registered. Any exception is swallowed, so callers can await it at the end of
        /// a flow without a failed refresh undoing work already done.
        /// </summary>
        private static async Task RefreshAccountFromServerAsync()
        {
            try
            {
                var fetcher = App.Services?.GetService<EvmeRen.Services.Server.ServerMeFetcher>();
                if (fetcher != null) await fetcher.FetchAsync();
            }
            catch { }
        }

        /// <summary>
        /// Each chart property replaces its whole array, and its setter raises a notification for
        /// the new array; no existing array is ever changed in place.
        /// </summary>
        public LiveChartsCore.ISeries[]? EconomySeries { get => _economySeries; private set { _economySeries = value; OnChanged(); } }
        public LiveChartsCore.SkiaSharpView.Axis[]? EconomyXAxes { get => _economyXAxes; private set { _economyXAxes = value; OnChanged(); } }
        public LiveChartsCore.SkiaSharpView.Axis[]? EconomyYAxes { get => _economyYAxes; private set { _economyYAxes = value; OnChanged(); } }
        /// <summary>
        /// The override list, when it is set, wins even if it is empty, so an empty override
        /// reports no data while EconomyByDay still holds entries. This matches the source that
        /// BuildEconomyChart picks.
        /// </summary>
        public bool HasEconomyData => (_economyOverride?.Count ?? EconomyByDay.Count) > 0;

        public LiveChartsCore.ISeries[]? EarnedDonutSeries { get => _earnedDonutSeries; private set { _earnedDonutSeries = value; OnChanged(); } }
        public LiveChartsCore.ISeries[]? SpentDonutSeries { get => _spentDonutSeries; private set { _spentDonutSeries = value; OnChanged(); } }
        /// <summary>
        /// These flags are computed, so BuildReasonDonuts raises their notifications by name after
        /// it swaps the donut series.
        /// </summary>
        public bool HasEarnedData => EarnedByReason.Count > 0;
        public bool HasSpentData => SpentByReason.Count > 0;

        /// <summary>
        /// Rebuilds every analytics chart from the current collections. NotifyHeadline runs last,
        /// after the chart properties have been replaced.
        /// </summary>
        private void RebuildAnalyticsCharts()
        {
            BuildEconomyChart();
            BuildReasonDonuts();
            BuildPlaytimeCharts();
            BuildProgressionCharts();
            BuildProgressionGauges();
            BuildActivityHeatCharts();
            BuildPlayRhythmCharts();
            NotifyHeadline();
        }

        private void BuildEconomyChart()
        {
            // Copies EconomyByDay into a list so the four projections below read one fixed
            // snapshot.
            var days = _economyOverride ?? EconomyByDay.ToList();
            if (days.Count == 0)
            {
                // With no days, empty arrays rather than null are assigned, so bound charts get a
                // definite empty state instead of holding on to the previous series.
                EconomySeries = Array.Empty<ISeries>();
                EconomyXAxes = Array.Empty<Axis>();
                EconomyYAxes = Array.Empty<Axis>();
                OnChanged(nameof(HasEconomyData));
                return;
            }

            // Each day yields one value in all four lists, so index i of earned, spent, balance
            // and labels always describes the same day.
            var earned  = days.Select(p => (double)p.Earned).ToList();
            var spent   = days.Select(p => (double)p.Spent).ToList();
            var balance = days.Select(p => (double)p.Balance).ToList();
            var labels  = days.Select(p => p.Label).ToList();

            // Balance runs on its own axis on the far side of the chart.
            var balanceLine = CareerChartTheme.Line<double>(balance, CareerChartTheme.Gold, L("Balance"), false);
            // Index 1 refers to the second Y axis in EconomyYAxes, which is balanceAxis. Without
            // it the balance line would share the earned and spent scale, and one large balance
            // could flatten the daily columns.
            balanceLine.ScalesYAt = 1;
            EconomySeries = new ISeries[]
            {
                CareerChartTheme.StackedColumn<double>(earned, CareerChartTheme.CrGreen, L("CR In"), "0"),
                CareerChartTheme.StackedColumn<double>(spent, CareerChartTheme.Danger, L("CR Out"), "0"),
                balanceLine,
            };

            // The X axis gets the day labels in the same order as the series values, so label i
            // sits under column i.
            var xAxis = CareerChartTheme.CategoryAxis(null, null);
            xAxis.Labels = labels;
            EconomyXAxes = new[] { xAxis };

            var flowAxis    = CareerChartTheme.CategoryAxis(L("CR in/out"), null);
            var balanceAxis = CareerChartTheme.CategoryAxis(L("Balance"), null);
            // Moves the balance axis to the end side of the chart. Its place in the array must
            // stay at index 1 to match ScalesYAt above.
            balanceAxis.Position = AxisPosition.End;
            EconomyYAxes = new[] { flowAxis, balanceAxis };
            OnChanged(nameof(HasEconomyData));
        }

        private void BuildReasonDonuts()
        {
            // Each reason bucket becomes a label and amount pair, with the amount widened to
            // double for the chart library, and each donut gets its own palette.
            EarnedDonutSeries = BuildDonut(EarnedByReason.Select(b => (b.Label, (double)b.Amount)), EarnedPalette);
            SpentDonutSeries  = BuildDonut(SpentByReason.Select(b => (b.Label, (double)b.Amount)), SpentPalette);
            OnChanged(nameof(HasEarnedData));
            OnChanged(nameof(HasSpentData));
        }

        public LiveChartsCore.ISeries[]? PlatformDonutSeries { get => _platformDonutSeries; private set { _platformDonutSeries = value; OnChanged(); } }
        public bool HasPlatformData => PlaytimeByPlatform.Count > 0;

        public LiveChartsCore.ISeries[]? GenreBarSeries { get => _genreBarSeries; private set { _genreBarSeries = value; OnChanged(); } }
        public LiveChartsCore.SkiaSharpView.Axis[]? GenreXAxes { get => _genreXAxes; private set { _genreXAxes = value; OnChanged(); } }
        public LiveChartsCore.SkiaSharpView.Axis[]? GenreYAxes { get => _genreYAxes; private set { _genreYAxes = value; OnChanged(); } }
        public bool HasGenreData => PlaytimeByGenre.Count > 0;

        public LiveChartsCore.ISeries[]? TopGamesSeries { get => _topGamesSeries; private set { _topGamesSeries = value; OnChanged(); } }
        public LiveChartsCore.SkiaSharpView.Axis[]? TopGamesXAxes { get => _topGamesXAxes; private set { _topGamesXAxes = value; OnChanged(); } }
        public LiveChartsCore.SkiaSharpView.Axis[]? TopGamesYAxes { get => _topGamesYAxes; private set { _topGamesYAxes = value; OnChanged(); } }
        public bool HasTopGames => TopGames.Count > 0;

        // ===== Armory artifact sets =====

        private static ArtifactSet BuildInsigniaSet() => new ArtifactSet(
            "armory.insignia",
            Tr("INSIGNIA & HONORS"),
            Tr("What gets pinned on rather than issued out. Earned, never drawn from stores."),
            TrophyFurnitureType.Shelf,
            RoomArmoryAccent,
            new ObservableCollection<ArtifactSlot>
            {
                A(Tr("Rank Pip"),        "RankPip",        ArtifactTier.Normal,    Tr("Reach level 15."), "", ""),
                A(Tr("Chevron Bar"),     "ChevronBar",     ArtifactTier.Normal,    Tr("Reach level 25."), "", ""),
                A(Tr("Service Bar"),     "ServiceBar",     ArtifactTier.Normal,    Tr("Spend 25 hours in EvmeRen."), "", ""),
                A(Tr("Collar Device"),   "CollarDevice",   ArtifactTier.Normal,    Tr("Open your Career page 10 times."), "", ""),
                A(Tr("Unit Patch"),      "UnitPatch",      ArtifactTier.Gold,      Tr("Complete 25 challenges."), "", ""),
                A(Tr("Campaign Ribbon"), "CampaignRibbon", ArtifactTier.Gold,      Tr("Prestige once."), "", ""),
                A(Tr("Wings Badge"),     "WingsBadge",     ArtifactTier.Legendary, Tr("Reach level 75."), "", ""),
                A(Tr("Merit Cross"),     "MeritCross",     ArtifactTier.Platinum,  Tr("Complete 10 hard challenges."), "", ""),
                A(Tr("Command Star"),    "CommandStar",    ArtifactTier.Ultra,     Tr("Hold 35 artifacts in The Armory."), "", ""),
            });

        /// <summary>
        /// Quartermaster set, shown in a cabinet: five slots from Normal up to Ultra, each unlocked
        /// by page visits, finished games, library size or hours spent.
        /// </summary>
        private static ArtifactSet BuildQuartermasterSet() => new ArtifactSet(
            "armory.quartermaster",
            Tr("THE QUARTERMASTER"),
            Tr("Whoever keeps the depot keeps the count. Every piece here is earned on the record you leave behind."),
            TrophyFurnitureType.Cabinet,
            RoomArmoryAccent,
            new ObservableCollection<ArtifactSlot>
            {
                A(Tr("Dog Tags"),        "DogTags",        ArtifactTier.Normal,    Tr("Open the Backlog page 25 times."), "", ""),
                A(Tr("Ammo Crate"),      "AmmoCrate",      ArtifactTier.Gold,      Tr("Finish 10 games and open the Completed page 25 times."), "", ""),
                A(Tr("Supply Manifest"), "SupplyManifest", ArtifactTier.Legendary, Tr("Open the History page 25 times."), "", ""),
                A(Tr("Footlocker"),      "Footlocker",     ArtifactTier.Platinum,  Tr("Hold 20 games in your library and spend 100 hours in EvmeRen."), "", ""),
                A(Tr("Depot Key"),       "DepotKey",       ArtifactTier.Ultra,     Tr("Finish 30 games and spend 250 hours in EvmeRen."), "", ""),
            });

        /// <summary>
        /// Requisition set, shown in a display case: every slot's text points to a source outside
        /// normal play rather than a gameplay goal.
        /// </summary>
        private static ArtifactSet BuildRequisitionSet() => new ArtifactSet(
            "armory.requisition",
            Tr("THE REQUISITION"),
            Tr("Signed for at the counter. Nothing in this cabinet is found by playing."),
            TrophyFurnitureType.DisplayCase,
            RoomArmoryAccent,
            new ObservableCollection<ArtifactSlot>
            {
                A(Tr("Ration Coin"),     "RationCoin",     ArtifactTier.Normal,    Tr("Available only from the Artifacts shelf in the Store."), "", ""),
                A(Tr("Issue Watch"),     "IssueWatch",     ArtifactTier.Gold,      Tr("Available only from the Artifacts shelf in the Store."), "", ""),
                A(Tr("Sealed Orders"),   "SealedOrders",   ArtifactTier.Legendary, Tr("Available only from the Artifacts shelf in the Store."), "", ""),
                A(Tr("Courier Satchel"), "CourierSatchel", ArtifactTier.Ultra,     Tr("Available only from the Artifacts shelf in the Store."), "", ""),
                A(Tr("Lucky Ears"),      "BunnyEars",      ArtifactTier.Ultra,     Tr("Visit France in the app and learn French."), "", ""),
            });

        // ===== Backlog tab =====
        // Loaded lazily, once, when the tab is first opened.
        public int NeverLaunchedCount { get; private set; }
        /// <summary>
        /// Counts of backlog games flagged as dusty at the 30 and 90 thresholds, copied from the
        /// insights result.
        /// </summary>
        public int Dusty30Count { get; private set; }
        public int Dusty90Count { get; private set; }

        // Owned vs Played — the numeric twins of the donut below it, so the
        // strip and its chart can never disagree.
        public int OwnedCountStat  { get; private set; }
        /// <summary>
        /// These are auto-properties, so they raise no notification when assigned;
        /// LoadBacklogStatsAsync raises one for each of them after it has assigned them all.
        /// </summary>
        public int PlayedCountStat { get; private set; }

        // Cover art for the most/least played cards, looked up in the loaded library.
        public string MostPlayedCover  { get; private set; }
        /// <summary>
        /// May hold null when no library game matches the name or the lookup fails.
        /// </summary>
        public string LeastPlayedCover { get; private set; }

        /// <summary>
        /// Two pie slices: played games, and owned games not yet played.
        /// </summary>
        public LiveChartsCore.ISeries[] OwnedPlayedGaugeSeries
        {
            get => _ownedPlayedGaugeSeries;
            private set { _ownedPlayedGaugeSeries = value; OnChanged(); }
        }

        /// <summary>
        /// Loads the backlog tab's numbers once per view-model instance. The loaded flag is set
        /// before the first await, so a second call made while a load is still running returns at
        /// once; a load that fails or finds no service is not tried again.
        /// </summary>
        public async Task LoadBacklogStatsAsync()
        {
            if (_backlogStatsLoaded) return;
            _backlogStatsLoaded = true;
            try
            {
                var svc = App.Services?.GetService<EvmeRen.Services.Career.GameplayInsightsService>();
                if (svc == null) return;
                // The filter passed to the service keeps only non-null games that have a backlog
                // type and are not marked as completed.
                var ins = await svc
                    .BuildAsync(g => g != null && !string.IsNullOrEmpty(g.BacklogType) && !g.BacklogCompleted);

                NeverLaunchedCount = ins.NeverLaunchedCount;
                Dusty30Count       = ins.DustyCount30;
                Dusty90Count       = ins.DustyCount90;
                OwnedCountStat     = ins.OwnedCount;
                PlayedCountStat    = ins.PlayedCount;
                // The ratio is scaled to a percent and rounded to a whole number, so 0.3 shows as
                // "30%".
                OwnedVsPlayedRatioText = $"{ins.OwnedVsPlayedRatio * 100:0}%";
                // An empty game name shows a dash, but the cover lookup still gets the raw name
                // and returns null for it.
                MostPlayedName      = string.IsNullOrEmpty(ins.MostPlayedGameName)  ? "—" : ins.MostPlayedGameName;
                // Hours keep at most one decimal, so 12.0 shows as "12h" and 3.46 as "3.5h".
                MostPlayedHoursText = $"{ins.MostPlayedHours:0.#}h";
                MostPlayedCover     = FindCover(ins.MostPlayedGameName);
                LeastPlayedName      = string.IsNullOrEmpty(ins.LeastPlayedGameName) ? "—" : ins.LeastPlayedGameName;
                LeastPlayedHoursText = $"{ins.LeastPlayedHours:0.#}h";
                LeastPlayedCover     = FindCover(ins.LeastPlayedGameName);
                // The velocity always shows one decimal, so 2 shows as "2.0 / wk".
                CompletionVelocityText = $"{ins.CompletionVelocityPerWeek:0.0} / wk";

                // Owned vs Played donut — played games against what is
                // owned but still untouched.
                // The value is clamped at zero, so a played count above the owned count cannot
                // give the donut a negative slice. For example, owned 40 and played 12 gives 28 in
                // the backlog.
                int backlog = Math.Max(0, ins.OwnedCount - ins.PlayedCount);
                // The setter of this property raises its own notification, which is why it is
                // missing from the list of OnChanged calls below.
                OwnedPlayedGaugeSeries = new ISeries[]
                {
                    new PieSeries<double>
                    {
                        Name   = EvmeRen.Helpers.Localization.LocalizationManager.Instance["CareerBacklogStatsTab_Played"],
                        Values = new[] { (double)ins.PlayedCount },
                        Fill   = new SolidColorPaint(BacklogAccent),
                    },
                    new PieSeries<double>
                    {
                        Name   = EvmeRen.Helpers.Localization.LocalizationManager.Instance["CareerBacklogStatsTab_InBacklog"],
                        Values = new[] { (double)backlog },
                        Fill   = new SolidColorPaint(BacklogTrack),
                    },
                };

                // The existing collection is cleared and refilled in place rather than replaced,
                // so anything bound to DustCollectors keeps the same instance.
                DustCollectors.Clear();
                foreach (var d in ins.DustCollectors) DustCollectors.Add(d);

                // The counters and texts above are assigned without notifications, so the UI sees
                // them all here at once, after every value has been set.
                OnChanged(nameof(NeverLaunchedCount));
                OnChanged(nameof(Dusty30Count));
                OnChanged(nameof(Dusty90Count));
                OnChanged(nameof(OwnedCountStat));
                OnChanged(nameof(PlayedCountStat));
                OnChanged(nameof(OwnedVsPlayedRatioText));
                OnChanged(nameof(MostPlayedName));
                OnChanged(nameof(MostPlayedHoursText));
                OnChanged(nameof(MostPlayedCover));
                OnChanged(nameof(LeastPlayedName));
                OnChanged(nameof(LeastPlayedHoursText));
                OnChanged(nameof(LeastPlayedCover));
                OnChanged(nameof(CompletionVelocityText));
            }
            catch { /* Backlog tab degrades to zeros rather than throwing. */ }
        }

        // Cover image path of the library game with this name, or null.
        private static string FindCover(string gameName)
        {
            // Null or empty names return null at once, without dispatching to the UI thread.
            if (string.IsNullOrEmpty(gameName)) return null;
            // The Games collection belongs to the UI thread, so it is read there.
            try
            {
                string path = null;
                // Invoke blocks until the delegate has run, so path is set before it is read
                // below. Without an application or dispatcher the delegate never runs and null is
                // returned.
                System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
                {
                    var mw = System.Windows.Application.Current?.MainWindow as MainWindow;
                    if (mw?.ViewModel?.Games != null)
                    {
                        // The match ignores case, and the first matching game wins when several
                        // share a name.
                        foreach (var g in mw.ViewModel.Games)
                            if (g != null && string.Equals(g.Name, gameName, StringComparison.OrdinalIgnoreCase))
                            { path = g.CoverImagePath; break; }
                    }
                });
                // A game found with no cover path set still returns that value, so callers can get
                // null here too.
                return path;
            }
            catch { return null; }
        }

        // ===== Challenges countdown =====
        // Both countdowns come from EvmeRen.Services.Core.ResetTimeService.
        // This view-model doesn't run its own timer or compute its own
        // TimeSpans — it just reflects the shared service's strings.
        public string DailyResetCountdown  { get => _dailyResetCountdown;  private set { if (_dailyResetCountdown  != value) { _dailyResetCountdown  = value; OnChanged(); } } }
        /// <summary>
        /// Each setter only raises a notification when the text actually changes, so a tick that
        /// leaves a string the same does not redraw it.
        /// </summary>
        public string WeeklyResetCountdown { get => _weeklyResetCountdown; private set { if (_weeklyResetCountdown != value) { _weeklyResetCountdown = value; OnChanged(); } } }
        public string DailyCapResetText    { get => _dailyCapResetText;    private set { if (_dailyCapResetText    != value) { _dailyCapResetText    = value; OnChanged(); } } }

        /// <summary>
        /// Subscribing links the singleton service to this instance through the handler.
        /// StopChallengeCountdown has to remove it, or the service keeps the view-model alive and
        /// goes on updating it.
        /// </summary>
        private void StartChallengeCountdown()
        {
            // Subscribe with a named handler so it can be removed again, and seed from the current strings right away so the page is not blank until the first tick.
            var svc = EvmeRen.Services.Core.ResetTimeService.Instance;
            svc.CountdownTick += OnResetTick;
            PullFromResetService(svc);
        }
        private void OnResetTick()
        {
            // Reads the singleton again on each tick rather than keeping a reference to it.
            PullFromResetService(EvmeRen.Services.Core.ResetTimeService.Instance);
        }
        private void PullFromResetService(EvmeRen.Services.Core.ResetTimeService svc)
        {
            try
            {
                // All three strings are read in one try, so an exception leaves any string not yet
                // assigned with its previous value.
                DailyCapResetText    = svc.DailyCapText;
                DailyResetCountdown  = svc.DailyChallengeText;
                WeeklyResetCountdown = svc.WeeklyText;
            }
            catch { /* page still renders without a countdown line */ }
        }
        private void StopChallengeCountdown()
        {
            // Removing the same named handler that StartChallengeCountdown added is what detaches
            // it; a lambda could not be removed this way.
            try { EvmeRen.Services.Core.ResetTimeService.Instance.CountdownTick -= OnResetTick; }
            catch { }
        }

        // --- Account: change email ---

        /// <summary>True while the inline email editor is open.</summary>
        public bool IsEditingEmail
        {
            // The setter returns early when the state does not change, so the two visibility
            // properties are only notified on a real toggle.
            get => _isEditingEmail;
            private set
            {
                if (_isEditingEmail == value) return;
                _isEditingEmail = value;
                OnChanged();
                // The editor and the Change Email button use opposite visibilities, so exactly one
                // of them shows at a time.
                OnChanged(nameof(EmailEditorVisibility));
                OnChanged(nameof(ChangeEmailButtonVisibility));
            }
        }

        /// <summary>What the user is typing in the new-email box.</summary>
        public string EditEmail
        {
            get => _editEmail;
            // This setter raises a notification on every assignment, even when the text is the
            // same.
            set { _editEmail = value; OnChanged(); }
        }

        /// <summary>Status line under the editor (sending, success, or error).</summary>
        public string EmailEditStatus
        {
            get => _emailEditStatus;
            private set
            {
                // The status feeds two computed properties, so both are notified with it; an empty
                // string hides the status line.
                _emailEditStatus = value;
                OnChanged();
                OnChanged(nameof(HasEmailEditStatus));
                OnChanged(nameof(EmailEditStatusVisibility));
            }
        }

        public bool HasEmailEditStatus => !string.IsNullOrEmpty(_emailEditStatus);
        /// <summary>
        /// These are computed and have no setters; IsEditingEmail and EmailEditStatus raise their
        /// notifications.
        /// </summary>
        public Visibility EmailEditorVisibility => _isEditingEmail ? Visibility.Visible : Visibility.Collapsed;
        public Visibility ChangeEmailButtonVisibility => _isEditingEmail ? Visibility.Collapsed : Visibility.Visible;
        public Visibility EmailEditStatusVisibility => HasEmailEditStatus ? Visibility.Visible : Visibility.Collapsed;

        private void InitChangeEmailCommands()
        {
            BeginChangeEmailCommand = new RelayCommand(_ => BeginChangeEmail());
            // The command starts the async confirm flow and discards the task, so the click
            // handler returns at once and the flow reports its outcome through EmailEditStatus.
            ConfirmChangeEmailCommand = new RelayCommand(_ => _ = ConfirmChangeEmailAsync());
            CancelChangeEmailCommand = new RelayCommand(_ => CancelChangeEmail());
        }

        private void BeginChangeEmail()
        {
            // The editor opens holding the current address, or an empty box when there is none,
            // and any old status is cleared.
            EditEmail = Email ?? "";
            EmailEditStatus = "";
            IsEditingEmail = true;
        }

        private void CancelChangeEmail()
        {
            // Closes the editor and clears the status. The typed text is kept, but
            // BeginChangeEmail overwrites it the next time the editor opens.
            IsEditingEmail = false;
            EmailEditStatus = "";
        }

        private async Task ConfirmChangeEmailAsync()
        {
            // The input is trimmed first, so surrounding spaces neither fail the format check nor
            // defeat the same-address comparison.
            var newEmail = (EditEmail ?? "").Trim();

            // Client-side sanity check only; the server is the authority.
            if (!IsPlausibleEmail(newEmail))
            {
                EmailEditStatus = L("Enter a valid email address.");
                return;
            }
            if (string.Equals(newEmail, (Email ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
            {
                EmailEditStatus = L("That's already your email address.");
                return;
            }

            var client = App.Services?.GetService<EvmeRen.Services.Server.ChangeEmailClient>();
            if (client == null)
            {
                EmailEditStatus = L("Email-change service unavailable.");
                return;
            }

            // This status stays visible while the request is in flight and is replaced by an error
            // or cleared when it finishes.
            EmailEditStatus = L("Sending confirmation...");

            EvmeRen.Services.Server.ChangeEmailClient.Result r;
            try
            {
                // A thrown exception and a result that is not Ok are reported apart: the first
                // goes through FriendlyError, the second maps the server's error code.
                r = await client.RequestAsync(newEmail);
            }
            catch (Exception ex)
            {
                EmailEditStatus = string.Format(L("Couldn't start the change: {0}"), EvmeRen.Helpers.FriendlyError.For(ex));
                return;
            }

            if (!r.Ok)
            {
                EmailEditStatus = string.Format(L("Couldn't start the change: {0}"), TranslateEmailError(r.Error));
                return;
            }

            // Prefers the old address returned by the server and falls back to the locally known
            // one when that is blank.
            var oldEmail = string.IsNullOrWhiteSpace(r.OldEmail) ? (Email ?? "") : r.OldEmail;
            EmailEditStatus = "";
            try
            {
                var win = System.Windows.Application.Current?.MainWindow;
                var dlg = new Views.Dialogs.ChangeEmailPendingDialog(oldEmail, newEmail) { Owner = win };
                // ShowDialog is modal, so the editor stays open until the dialog closes. A dialog
                // failure is ignored and the flow still closes the editor.
                dlg.ShowDialog();
            }
            catch { /* dialog is best-effort */ }
            IsEditingEmail = false;
            EditEmail = "";

            // Pull the account from the server so any change already applied shows up.
            await RefreshAccountFromServerAsync();
        }

        private static bool IsPlausibleEmail(string s)
        {
            // Anything longer than 254 characters is refused before the other checks run.
            if (string.IsNullOrWhiteSpace(s) || s.Length > 254) return false;
            if (s.Contains(' ')) return false;
            var at = s.IndexOf('@');
            if (at <= 0 || at != s.LastIndexOf('@') || at == s.Length - 1) return false;
            var domain = s.Substring(at + 1);
            return domain.Contains('.') && !domain.StartsWith(".") && !domain.EndsWith(".");
        }

        /// <summary>
        /// Maps known server error codes to messages for the user; an unknown or null code falls to
        /// the generic retry message.
        /// </summary>
        private static string TranslateEmailError(string error) => error switch
        {
            "email_in_use" => L("That email is already used by another account."),
            "invalid_email" => L("That email address isn't valid."),
            "disposable_email" => L("Disposable email addresses aren't allowed."),
            "same_email" => L("That's already your email address."),
            "not_signed_in" => L("You're not signed in."),
            "rate_limited" => L("Please wait a moment before trying again."),
            _ => L("Please try again.")
        };
    }
}
