/*
 * Shows two tabbed lists of sales rows, a best-selling list and a lifetime list, which are
 * supplied through dependency properties. Setting either list stores it, with null becoming empty,
 * resets that list's fitter, binds the whole list and calls ApplyFit. ApplyFit takes the smaller
 * of the row count and the fitter's FitRows, clamps that to the vertical room below the scroll
 * viewer, and sets the scroll viewer's Height to shown rows times a measured row height.
 * Measurements can be stale right after binding, so height changes and size or visibility events
 * queue one deferred recheck per list at Loaded priority. Lifetime rows get their cover image
 * filled or upgraded in the background at most once per row, and the lifetime tab logo comes from
 * a cache or a background request.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.Pulse;
using EvmeRen.Models.Pulse;
using EvmeRen.Services.Pulse;
using EvmeRen.Services.Server;

namespace EvmeRen.Controls.Pulse
{
    public partial class PulseTopSellersRail : UserControl
    {
        /// <summary>
        /// Best-selling rows; every new value goes through OnItemsChanged to ApplyItems.
        /// </summary>
        public static readonly DependencyProperty ItemsProperty =
            DependencyProperty.Register(
                nameof(Items),
                typeof(IReadOnlyList<PulseTopSellerRow>),
                typeof(PulseTopSellersRail),
                new PropertyMetadata(null, OnItemsChanged));

        /// <summary>
        /// Rows for the lifetime tab; every new value goes through OnVgChartzItemsChanged to
        /// ApplyVgChartzItems.
        /// </summary>
        public static readonly DependencyProperty VgChartzItemsProperty =
            DependencyProperty.Register(
                nameof(VgChartzItems),
                typeof(IReadOnlyList<PulseVgChartzRow>),
                typeof(PulseTopSellersRail),
                new PropertyMetadata(null, OnVgChartzItemsChanged));

        /// <summary>
        /// Shown in PeriodLine only while the best-selling tab is active and the text is non-empty.
        /// </summary>
        public static readonly DependencyProperty PeriodTextProperty =
            DependencyProperty.Register(
                nameof(PeriodText),
                typeof(string),
                typeof(PulseTopSellersRail),
                new PropertyMetadata(string.Empty, OnPeriodTextChanged));

        /// <summary>
        /// Never null, because both start empty and null inputs are replaced with empty arrays, so
        /// the Count reads throughout the control need no null check.
        /// </summary>
        private IReadOnlyList<PulseTopSellerRow> _rows = System.Array.Empty<PulseTopSellerRow>();
        private IReadOnlyList<PulseVgChartzRow> _vgRows = System.Array.Empty<PulseVgChartzRow>();

        /// <summary>
        /// Kept in fields so RebuildLocalizedText can translate them again after a language change.
        /// </summary>
        private string _bestSellingSubtitle = Tr("Combining real charts from Steam, GOG, itch.io and Xbox");
        private string _lifetimeSubtitle = Tr("Lifetime sales from Wikipedia - some figures cover all platforms, others PC only");

        private const string CoverFillLogFile = "pulse-topsellers-igdb-coverfill.txt";
        /// <summary>
        /// Last positive row height measured for each list, used when no realized container has a
        /// height yet; 48 is used until one is measured.
        /// </summary>
        private double _measuredRowHeightBest;
        private double _measuredRowHeightVg;

        /// <summary>
        /// True while a recheck for that list is queued on the dispatcher, so further triggers do
        /// not queue duplicates.
        /// </summary>
        private bool _heightRecheckQueuedBest;
        private bool _heightRecheckQueuedVg;

        /// <summary>
        /// Serves as both the row-count delegate and the last argument of the lifetime fitter.
        /// </summary>
        private const int VgMaxRows = 500;
        private const string LifetimeBrandKey = "wikipedia";
        private const string LifetimeBrandDisplayName = "Wikipedia";
        private const int MinCollapsedRows = 8;
        private const double FallbackRowHeight = 48.0;

        private bool _isLifetimeTabActive;
        /// <summary>
        /// Created lazily by EnsureVgClosingLine and stays null if VgScroll is not inside a Panel.
        /// </summary>
        private TextBlock _vgClosingLine;

        private readonly PulseRowFitter _fitter;
        private readonly PulseRowFitter _vgFitter;

        public PulseTopSellersRail()
        {
            InitializeComponent();

            // This fitter reads the live _rows count through the lambda, so it follows each new
            // Items list, and it is given ApplyRowSlicing as its callback.
            _fitter = new PulseRowFitter(
                this,
                BestScroll,
                () => _rows.Count,
                ApplyRowSlicing,
                MinCollapsedRows,
                40);

            // Unlike the best-selling fitter, this one gets the constant VgMaxRows rather than the
            // live _vgRows count.
            _vgFitter = new PulseRowFitter(
                this,
                VgScroll,
                () => VgMaxRows,
                ApplyVgRowSlicing,
                MinCollapsedRows,
                VgMaxRows);

            // The rail starts on the best-selling tab, because _isLifetimeTabActive starts false.
            SubtitleLine.Text = _bestSellingSubtitle;
            RefreshTabVisuals();

            // Only the active tab is re-fitted on resize or show; the hidden tab is rechecked when
            // SetActiveTab switches to it.
            SizeChanged += (s, e) => QueueHeightRecheck(_isLifetimeTabActive);
            IsVisibleChanged += (s, e) => { if (IsVisible) QueueHeightRecheck(_isLifetimeTabActive); };

            // Retranslate the hardcoded UI text when the user switches language.
            LocalizationRefresh.OnLanguageChanged(this, RebuildLocalizedText);

            // The static BrandLogoClient.Refreshed event is subscribed on Loaded and dropped on
            // Unloaded, so the static event does not hold the rail after it leaves the tree.
            Loaded += PulseTopSellersRail_Loaded;
            Unloaded += PulseTopSellersRail_Unloaded;
        }

        public IReadOnlyList<PulseTopSellerRow> Items
        {
            get => (IReadOnlyList<PulseTopSellerRow>)GetValue(ItemsProperty);
            set => SetValue(ItemsProperty, value);
        }

        public IReadOnlyList<PulseVgChartzRow> VgChartzItems
        {
            get => (IReadOnlyList<PulseVgChartzRow>)GetValue(VgChartzItemsProperty);
            set => SetValue(VgChartzItemsProperty, value);
        }

        public string PeriodText
        {
            get => (string)GetValue(PeriodTextProperty);
            set => SetValue(PeriodTextProperty, value);
        }

        public event EventHandler<PulseTopSellerRow> RowActivated;

        public event EventHandler<PulseVgChartzRow> VgChartzRowActivated;

        private static void OnItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not PulseTopSellersRail rail)
                return;

            // The as-cast turns null or a value of another type into null, which ApplyItems maps
            // to an empty list.
            rail.ApplyItems(e.NewValue as IReadOnlyList<PulseTopSellerRow>);
        }

        private void ApplyItems(IReadOnlyList<PulseTopSellerRow> items)
        {
            _rows = items ?? System.Array.Empty<PulseTopSellerRow>();
            // The fitter is reset before the new list is fitted, so the fit for the previous list
            // is not reused.
            _fitter.Reset();
            ApplyRowSlicing();
        }

        private void ApplyRowSlicing()
        {
            // The whole list is bound; how many rows are visible is limited by the scroll viewer's
            // height, not by trimming the source.
            RowsHost.ItemsSource = _rows;
            // ApplyFit runs before RefreshTabVisuals. When a list goes from empty to filled,
            // BestScroll is still collapsed at this point, so RoomForRows returns 0 and the clamp
            // is skipped. The height change then queues a recheck, which runs after the scroll
            // viewer has been made visible.
            ApplyFit(BestScroll, RowsHost, _fitter, _rows.Count);
            RefreshTabVisuals();
        }

        private void TabBestSelling_Click(object sender, RoutedEventArgs e) => SetActiveTab(lifetime: false);

        private void TabLifetime_Click(object sender, RoutedEventArgs e) => SetActiveTab(lifetime: true);

        private void SetActiveTab(bool lifetime)
        {
            // Clicking the tab that is already active does nothing.
            if (_isLifetimeTabActive == lifetime)
                return;

            _isLifetimeTabActive = lifetime;

            // If a style resource is missing, TryFindResource yields null and the button gets a
            // null Style.
            var onStyle = (Style)TryFindResource("PulseSectionPillOnStyle");
            var offStyle = (Style)TryFindResource("PulseSectionPillOffStyle");

            TabBestSellingButton.Style = lifetime ? offStyle : onStyle;
            TabLifetimeButton.Style = lifetime ? onStyle : offStyle;

            SubtitleLine.Text = lifetime ? _lifetimeSubtitle : _bestSellingSubtitle;

            UpdatePeriodLineVisibility();
            RefreshTabVisuals();

            (lifetime ? _vgFitter : _fitter).Reset();
            // The newly shown tab's scroll viewer was collapsed until RefreshTabVisuals, and
            // RoomForRows returns 0 for a collapsed viewer. Its fitter is therefore reset and a
            // recheck is queued so it is fitted after layout.
            QueueHeightRecheck(lifetime);
        }

        private void RefreshTabVisuals()
        {
            // Tab 1 - best selling rows, N computed by _fitter
            var onBestSelling = !_isLifetimeTabActive;
            // Each tab shows either its scroll viewer with its column header or its empty line,
            // never both.
            var bestSellingEmpty = _rows.Count == 0;
            BestScroll.Visibility = onBestSelling && !bestSellingEmpty
                ? Visibility.Visible
                : Visibility.Collapsed;
            ColumnHeaderRow.Visibility = onBestSelling && !bestSellingEmpty
                ? Visibility.Visible
                : Visibility.Collapsed;
            EmptyLine.Visibility = onBestSelling && bestSellingEmpty
                ? Visibility.Visible
                : Visibility.Collapsed;

            // Tab 2 - Wikipedia lifetime rows, N computed by _vgFitter
            var onLifetime = _isLifetimeTabActive;
            var vgEmpty = _vgRows.Count == 0;
            VgScroll.Visibility = onLifetime && !vgEmpty ? Visibility.Visible : Visibility.Collapsed;
            VgColumnHeaderRow.Visibility = onLifetime && !vgEmpty ? Visibility.Visible : Visibility.Collapsed;
            VgEmptyLine.Visibility = onLifetime && vgEmpty ? Visibility.Visible : Visibility.Collapsed;

            // The capacity is the number of rows that fit the current room; when the room cannot
            // be measured, the fitter's FitRows is used instead. The closing line appears only
            // when the whole list fits with room to spare. For example, 6 rows with room for 10
            // shows "6 games have a lifetime sales figure...".
            EnsureVgClosingLine();
            var vgCapacity = RoomRowCapacity(VgScroll, VgRowsHost);
            if (vgCapacity <= 0)
                vgCapacity = _vgFitter.FitRows;
            var showVgClosingLine = onLifetime && !vgEmpty && _vgRows.Count < vgCapacity;
            if (_vgClosingLine != null)
            {
                _vgClosingLine.Visibility = showVgClosingLine
                    ? Visibility.Visible
                    : Visibility.Collapsed;

                if (showVgClosingLine)
                {
                    // A count of exactly one gets its own singular sentence.
                    _vgClosingLine.Text = _vgRows.Count == 1
                        ? Tr("1 game has a lifetime sales figure from Wikipedia so far.")
                        : string.Format(
                            Tr("{0} games have a lifetime sales figure from Wikipedia so far."),
                            _vgRows.Count);
                }
            }
        }

        private static void OnPeriodTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not PulseTopSellersRail rail)
                return;

            // A null period becomes an empty string, which also hides the line.
            var text = e.NewValue as string ?? string.Empty;
            rail.PeriodLine.Text = text;
            rail.UpdatePeriodLineVisibility();
        }

        private void UpdatePeriodLineVisibility()
        {
            // The period applies only to the best-selling tab, so the lifetime tab always hides
            // it.
            var visible = !_isLifetimeTabActive && !string.IsNullOrEmpty(PeriodText);
            PeriodLine.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        private void RebuildLocalizedText()
        {
            _bestSellingSubtitle = Tr("Combining real charts from Steam, GOG, itch.io and Xbox");
            _lifetimeSubtitle = Tr("Lifetime sales from Wikipedia - some figures cover all platforms, others PC only");
            // Reapplies the subtitle for whichever tab is active, and refreshes so the
            // closing-line sentence is translated again too.
            SubtitleLine.Text = _isLifetimeTabActive ? _lifetimeSubtitle : _bestSellingSubtitle;
            RefreshTabVisuals();
        }

        private static string Tr(string english) => LocalizationManager.Tr(english);

        private static void LogFill(string message)
        {
            // Passes a millisecond-timestamped line for the cover-fill log file to DebugLog.
            DebugLog.WriteToDebugFiles(
                CoverFillLogFile,
                $"[{System.DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}{System.Environment.NewLine}");
        }

        private void Row_Click(object sender, RoutedEventArgs e)
        {
            // The click is marked handled before the type check, so it stops bubbling even when
            // the DataContext is not a row.
            e.Handled = true;

            if (sender is Button button && button.DataContext is PulseTopSellerRow row)
                RowActivated?.Invoke(this, row);
        }

        /// <summary>
        /// A row is processed both when its container loads and when the container's DataContext
        /// changes, so a row assigned to an already loaded container is still handled.
        /// </summary>
        private void VgRow_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement element)
                return;

            ProcessRow(element.DataContext as PulseVgChartzRow, "LOADED");
        }

        private void VgRow_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            ProcessRow(e.NewValue as PulseVgChartzRow, "DATACONTEXTCHANGED");
        }

        /// <summary>
        /// Every path past the null check sets CoverArtFillAttempted before any async work starts.
        /// Repeated Loaded and DataContextChanged events for the same row therefore never start a
        /// second fetch.
        /// </summary>
        private void ProcessRow(PulseVgChartzRow row, string source)
        {
            if (row == null)
                return;

            if (row.CoverArtFillAttempted)
                return;

            // Filling a missing cover takes precedence; the Steam portrait upgrade is only
            // considered for rows that do not need a fill.
            var needsFill = PulseCoverArtTrustRule.NeedsIgdbFill(row.ImagePath);

            if (needsFill)
            {
                row.CoverArtFillAttempted = true;
                // Fire-and-forget; FillCoverArtAsync catches and logs its own exceptions.
                _ = FillCoverArtAsync(row);
                return;
            }

            // Check whether the Steam url points at a wide (landscape) image that
            // should really be the portrait library cover.
            if (PulseSteamPortraitRewriter.IsWideSteamCandidate(row.ImagePath, out var steamHost, out var steamAppId))
            {
                row.CoverArtFillAttempted = true;
                _ = TryUpgradeToPortraitAsync(row, steamHost, steamAppId);
                return;
            }

            // Not a candidate - nothing to do, and don't re-check it later.
            row.CoverArtFillAttempted = true;
        }

        private async Task FillCoverArtAsync(PulseVgChartzRow row)
        {
            try
            {
                // ConfigureAwait(false) lets the rest of the method run off the UI thread, which
                // is why ImagePath is set through the dispatcher below.
                var url = await PulseTopSellersCoverArtResolver.ResolveAsync(row.Title).ConfigureAwait(false);

                // An empty result leaves the image unchanged, with no retry because
                // CoverArtFillAttempted stays set.
                if (string.IsNullOrWhiteSpace(url))
                    return;

                // Without a dispatcher there is no way to reach the UI thread, so the result is
                // dropped.
                var dispatcher = Dispatcher;
                if (dispatcher == null)
                    return;

                await dispatcher.InvokeAsync(() =>
                {
                    row.ImagePath = url;
                });
            }
            catch (System.Exception ex)
            {
                LogFill($"IGDB-FILL-EXCEPTION title='{row.Title}' ex={ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Follows the same pattern as FillCoverArtAsync: resolve off the UI thread, skip empty
        /// results, set ImagePath on the dispatcher, and log any exception.
        /// </summary>
        private async Task TryUpgradeToPortraitAsync(PulseVgChartzRow row, string host, int appId)
        {
            try
            {
                var portraitUrl = await PulseSteamPortraitRewriter.TryGetVerifiedPortraitUrlAsync(host, appId).ConfigureAwait(false);

                if (string.IsNullOrWhiteSpace(portraitUrl))
                    return;

                var dispatcher = Dispatcher;
                if (dispatcher == null)
                    return;

                await dispatcher.InvokeAsync(() =>
                {
                    row.ImagePath = portraitUrl;
                });
            }
            catch (System.Exception ex)
            {
                LogFill($"PORTRAIT-FILL-EXCEPTION title='{row.Title}' ex={ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Looks at up to the first three containers and returns the first one with a positive
        /// ActualHeight, caching it for that list; containers not yet generated or still at zero
        /// height are skipped. If none qualify, the cached height is used, or 48 if nothing has
        /// been measured. For example, with no realized containers and an earlier measurement of
        /// 52, it returns 52.
        /// </summary>
        private double MeasuredRowHeight(ItemsControl host)
        {
            // Identify which cached value belongs to this host so Best Selling and
            // Lifetime each keep their own row-height measurement.
            var lifetime = ReferenceEquals(host, VgRowsHost);

            try
            {
                if (host?.Items != null && host.Items.Count > 0)
                {
                    var sample = System.Math.Min(3, host.Items.Count);

                    for (var i = 0; i < sample; i++)
                    {
                        if (host.ItemContainerGenerator.ContainerFromIndex(i) is not FrameworkElement container)
                            continue;

                        var actual = container.ActualHeight;
                        if (actual <= 0)
                            continue;

                        if (lifetime)
                            _measuredRowHeightVg = actual;
                        else
                            _measuredRowHeightBest = actual;

                        return actual;
                    }
                }
            }
            catch
            {
            }

            var cached = lifetime ? _measuredRowHeightVg : _measuredRowHeightBest;
            return cached > 0 ? cached : FallbackRowHeight;
        }

        /// <summary>
        /// The room is the control's height minus the scroll viewer's top offset, visible later
        /// siblings in its panel, the panel's bottom margin, and an enclosing Border's bottom
        /// thickness and padding. For example, 600 - 120 - (40 + 8 + 1 + 12) = 419. It returns 0
        /// when the viewer is hidden, the size is unknown, or anything throws, and callers treat 0
        /// as unknown.
        /// </summary>
        private double RoomForRows(ScrollViewer scroll)
        {
            try
            {
                if (scroll == null || scroll.Visibility != Visibility.Visible)
                    return 0.0;

                var available = ActualHeight;
                if (available <= 0 || double.IsNaN(available))
                    return 0.0;

                // The usable room is the control's height minus everything between
                // the scroll's top edge and the control's bottom edge.
                var scrollTop = scroll.TranslatePoint(new Point(0, 0), this).Y;
                // A top above the control's origin, or a non-finite one, is treated as
                // unmeasurable.
                if (double.IsNaN(scrollTop) || double.IsInfinity(scrollTop) || scrollTop < 0)
                    return 0.0;

                double siblingHeights = 0.0;
                if (scroll.Parent is Panel parentPanel)
                {
                    var scrollIndex = parentPanel.Children.IndexOf(scroll);
                    if (scrollIndex < 0)
                        return 0.0;

                    for (int i = scrollIndex + 1; i < parentPanel.Children.Count; i++)
                    {
                        if (parentPanel.Children[i] is FrameworkElement sibling
                            && sibling.Visibility == Visibility.Visible)
                        {
                            siblingHeights += sibling.DesiredSize.Height;
                        }
                    }

                    siblingHeights += parentPanel.Margin.Bottom;

                    if (parentPanel.Parent is Border parentShell)
                        siblingHeights += parentShell.BorderThickness.Bottom + parentShell.Padding.Bottom;
                }

                var usableBottom = available - scrollTop - siblingHeights;
                return usableBottom > 0 ? usableBottom : 0.0;
            }
            catch (System.Exception)
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Only ever lowers the proposed count, and it leaves it unchanged when room or row height
        /// is unknown. The +0.5 allows for a sub-pixel shortfall: room 143.7 at 48 per row gives
        /// floor(144.2/48) = 3. At least one row is kept; for example, 10 proposed with room 419
        /// gives floor(419.5/48) = 8.
        /// </summary>
        private int ClampToRoom(ScrollViewer scroll, ItemsControl host, int shown)
        {
            if (shown <= 0)
                return shown;

            var room = RoomForRows(scroll);
            if (room <= 0)
                return shown;

            var rowHeight = MeasuredRowHeight(host);
            if (rowHeight <= 0)
                return shown;

            var roomRows = (int)System.Math.Floor((room + 0.5) / rowHeight);
            if (roomRows < 1)
                roomRows = 1;

            return System.Math.Min(shown, roomRows);
        }

        /// <summary>
        /// Uses the same formula as ClampToRoom but has no minimum of one, and returns 0 to mean
        /// unknown; for example, room 20 at 48 per row gives 0.
        /// </summary>
        private int RoomRowCapacity(ScrollViewer scroll, ItemsControl host)
        {
            var room = RoomForRows(scroll);
            if (room <= 0)
                return 0;

            var rowHeight = MeasuredRowHeight(host);
            if (rowHeight <= 0)
                return 0;

            var roomRows = (int)System.Math.Floor((room + 0.5) / rowHeight);
            return roomRows > 0 ? roomRows : 0;
        }

        /// <summary>
        /// For example, 25 rows, a FitRows of 12 and room for 8 give 8 shown rows and a height of 8
        /// × 48 = 384. The final count is stored back in fitter.ShownRows.
        /// </summary>
        private void ApplyFit(
            ScrollViewer scroll,
            ItemsControl host,
            PulseRowFitter fitter,
            int rowsAvailable)
        {
            var proposed = System.Math.Min(System.Math.Max(0, rowsAvailable), fitter.FitRows);
            var finalShown = ClampToRoom(scroll, host, proposed);
            fitter.ShownRows = finalShown;
            ApplyScrollHeight(scroll, host, finalShown);
        }

        private void ApplyScrollHeight(ScrollViewer scroll, ItemsControl host, int shownRows)
        {
            if (scroll == null)
                return;

            var rowHeight = MeasuredRowHeight(host);
            var targetHeight = System.Math.Max(0, shownRows) * rowHeight;

            // Skipping changes under half a pixel also ends the recheck cycle. Each real height
            // change queues a recheck, and the cycle stops once the recomputed height matches.
            if (System.Math.Abs(targetHeight - scroll.Height) < 0.5)
                return;

            // Clears any animation on Height first, because an active animation would override the
            // local value set next.
            scroll.BeginAnimation(FrameworkElement.HeightProperty, null);
            scroll.Height = targetHeight;

            var lifetime = ReferenceEquals(host, VgRowsHost);
            QueueHeightRecheck(lifetime);
        }

        // A freshly populated ItemsControl may not have its containers realized yet,
        // so a synchronous measurement can return a wrong intermediate value; this
        // re-checks after layout settles at Loaded priority and only reacts when
        // something actually changed.
        private void ReapplyScrollHeight(bool lifetime)
        {
            // Reads the current rows, fitter and controls when it runs, not when it was queued.
            var scroll = lifetime ? VgScroll : BestScroll;
            var host = lifetime ? VgRowsHost : RowsHost;
            var fitter = lifetime ? _vgFitter : _fitter;
            var rowsAvailable = lifetime ? _vgRows.Count : _rows.Count;

            if (scroll == null || host == null)
                return;

            ApplyFit(scroll, host, fitter, rowsAvailable);
        }

        // Batches height re-checks into one queued pass per rail (_heightRecheckQueuedBest /
        // _heightRecheckQueuedVg), so a burst of triggers (several Loaded events, a
        // SizeChanged) costs a single queued callback instead of one each.
        // The queued invoke always reads the CURRENT state of the rail - no argument is
        // captured at queue time, so the reapplied height is never a stale fallback.
        private void QueueHeightRecheck(bool lifetime)
        {
            if (lifetime ? _heightRecheckQueuedVg : _heightRecheckQueuedBest)
                return;

            if (lifetime)
                _heightRecheckQueuedVg = true;
            else
                _heightRecheckQueuedBest = true;

            try
            {
                Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Loaded,
                    new Action(() =>
                    {
                        // The flag is cleared before the reapply, so a height change made during
                        // the reapply can queue one follow-up check.
                        if (lifetime)
                            _heightRecheckQueuedVg = false;
                        else
                            _heightRecheckQueuedBest = false;

                        try
                        {
                            ReapplyScrollHeight(lifetime);
                        }
                        catch
                        {
                        }
                    }));
            }
            catch
            {
                // If queuing throws, the flag is cleared so later triggers can still queue a
                // recheck.
                if (lifetime)
                    _heightRecheckQueuedVg = false;
                else
                    _heightRecheckQueuedBest = false;
            }
        }

        private static void OnVgChartzItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not PulseTopSellersRail rail)
                return;

            rail.ApplyVgChartzItems(e.NewValue as IReadOnlyList<PulseVgChartzRow>);
        }

        private void ApplyVgChartzItems(IReadOnlyList<PulseVgChartzRow> items)
        {
            // Mirrors ApplyItems for the lifetime list: null becomes empty, the fitter is reset,
            // then the list is bound and fitted.
            _vgRows = items ?? System.Array.Empty<PulseVgChartzRow>();
            _vgFitter.Reset();
            ApplyVgRowSlicing();
        }

        private void ApplyVgRowSlicing()
        {
            VgRowsHost.ItemsSource = _vgRows;
            ApplyFit(VgScroll, VgRowsHost, _vgFitter, _vgRows.Count);
            RefreshTabVisuals();
        }

        /// <summary>
        /// Inserts the closing TextBlock once, directly after VgScroll in its parent panel. When
        /// visible it is one of the later siblings that RoomForRows subtracts from the lifetime
        /// room.
        /// </summary>
        private void EnsureVgClosingLine()
        {
            if (_vgClosingLine != null)
                return;

            if (VgScroll.Parent is not Panel parent)
                return;

            var line = new TextBlock
            {
                Margin = new Thickness(14, 10, 0, 4),
                TextWrapping = TextWrapping.Wrap,
                Visibility = Visibility.Collapsed
            };

            // The dim text style is applied only if the resource is found; otherwise the line
            // keeps the default TextBlock style.
            if (TryFindResource("PulseTextDimSmall") is Style style)
                line.Style = style;

            var insertAt = parent.Children.IndexOf(VgScroll);
            parent.Children.Insert(insertAt >= 0 ? insertAt + 1 : parent.Children.Count, line);
            _vgClosingLine = line;
        }

        private void VgRow_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;

            if (sender is Button button && button.DataContext is PulseVgChartzRow row)
                VgChartzRowActivated?.Invoke(this, row);
        }

        /// <summary>
        /// Unsubscribing before subscribing keeps a single handler when Loaded fires more than
        /// once.
        /// </summary>
        private void PulseTopSellersRail_Loaded(object sender, RoutedEventArgs e)
        {
            BrandLogoClient.Refreshed -= OnBrandLogoArrived;
            BrandLogoClient.Refreshed += OnBrandLogoArrived;
            UpdateBrandMark();
        }

        private void PulseTopSellersRail_Unloaded(object sender, RoutedEventArgs e) =>
            BrandLogoClient.Refreshed -= OnBrandLogoArrived;

        // Lifetime tab logo: cache-only plus a background request, so the list never
        // blocks on a network call. The mark is applied once the logo arrives.
        private void UpdateBrandMark()
        {
            try
            {
                if (LifetimeTabLogo is null)
                    return;

                // A cached logo is shown right away; otherwise the logo is hidden and a background
                // request is made. Each Refreshed event calls this method again, so the logo
                // appears once TryGetCached returns it.
                var logo = BrandLogoClient.TryGetCached(LifetimeBrandKey);
                if (logo is not null)
                {
                    LifetimeTabLogo.Source = logo;
                    LifetimeTabLogo.Visibility = Visibility.Visible;
                    return;
                }

                // No fallback glyph: the Lifetime data source only has this one brand.
                LifetimeTabLogo.Visibility = Visibility.Collapsed;
                BrandLogoClient.RequestInBackground(LifetimeBrandKey, LifetimeBrandDisplayName);
            }
            catch { }
        }

        // The refresh can fire from a background HTTP callback.
        private void OnBrandLogoArrived(object sender, System.EventArgs e)
        {
            try
            {
                // Refreshed may be raised off the UI thread, so the update is posted to the
                // dispatcher before LifetimeTabLogo is touched.
                Dispatcher.BeginInvoke(new Action(UpdateBrandMark));
            }
            catch { }
        }
    }
}
