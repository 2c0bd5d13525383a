using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Brushes = System.Windows.Media.Brushes;
using FontFamily = System.Windows.Media.FontFamily;
using Size = System.Windows.Size;
using Application = System.Windows.Application;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using System.ComponentModel;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Animations;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Social;
using EvmeRen.Services.Core;
using EvmeRen.Services.Social;
using EvmeRen.ViewModels.Pages;
using DrawingColor = System.Drawing.Color;

namespace EvmeRen.Views.Pages
{
    // Rankings page code-behind: wires the ViewModel, the resizable rail and
    // profile columns, row reports, the search box, the auto-refresh poll and
    // the right-pane slide-in.
    public partial class RankingsPage : System.Windows.Controls.UserControl
    {
        // ----- Resizable board-selector rail ---------------------------------
        // The rail is the Grid's first column. Its width is fitted to the board
        // cards unless the user dragged the splitter; a double-click or the
        // splitter's context menu resets it.
        private const double RailBaseWidth = 296;    // SelectorRail.Width (BoardSelectorRail MinWidth)
        private const double RailMinWidth  = 150;    // below this the rail is collapsed/hidden
        private const double RailMaxWidth  = 1100;   // ceiling so a stale pref/huge window can't eat the middle
        private const double MinMiddleWidth = 680;   // room the middle pane keeps before handing width back to the rail
        private const double ProfileBaseWidth = 360; // RankingsProfileColumn base (matches the XAML column width)
        private const double ProfileMinWidth  = 240; // = the right book's ProfilePanel MinWidth (XAML floor)
        private const double ProfileMaxWidth  = 760;
        private const double MinHeaderTitleWidth = 340; // room the header title keeps next to the chips
        private const double MinHeaderChipsWidth = 260; // chip strip never shrinks below this
        private const double CardChromeWidth  = 108; // card padding, borders, dot and gaps around the title
        private const double PlatformLogoWidth = 24; // extra width for cards that show a platform logo
        private const double BoardTitleBaseFontSize = 13; // the board-card title's base font size -- must match the XAML's base
        private const double AntiTrimEpsilon  = 3;  // cards wider than the longest natural title
        private const double AppScrollBarWidth = 14; // must track AppTheme's scroll-bar width
        private const double TwoColumnFloorMaxRatio = 0.8; // the narrowest card floor for a 2-column layout may be at most this fraction of the widest card width
        private const string RailWidthSettingKey = "RankingsRailWidth";
        private const string ProfileWidthSettingKey = "RankingsProfileWidth";

        // Manual drag / double-click override. 0 = "no override" -> fit logic
        // decides. Once the user has dragged, this value wins until reset.
        private double _userRailWidth;
        private double _userProfileWidth;

        // Hidden probe for exact per-tile natural-width probing -- see
        // MeasureBoardCardWidths. Created on demand, reused.
        private TextBlock _titleMeasureProbe;

        private RankingsPageViewModel _vm;
        private readonly DispatcherTimer _autoRefreshTimer;

        private static readonly object ReportMenuItemTag = new();

        /// <summary>
        /// How many board cards fit per rail row (set by ApplyRailLayout; bound to
        /// the selector's items panel). 2 = the desired two-per-row once the
        /// fittable width allows it; back to 1 automatically when the fit shrinks.
        /// </summary>
        public static readonly DependencyProperty BoardRailColumnsProperty =
            DependencyProperty.Register(nameof(BoardRailColumns), typeof(int), typeof(RankingsPage),
                new PropertyMetadata(1));
        public int BoardRailColumns
        {
            get => (int)GetValue(BoardRailColumnsProperty);
            set => SetValue(BoardRailColumnsProperty, value);
        }

        private void InitRailLayout()
        {
            // Seed the persisted rail width, or default to the current base width.
            try
            {
                // Saved widths outside the allowed range leave the override at 0, so the fit logic
                // decides. The reset paths store 0.0 on purpose, so it lands in this branch.
                double saved = SettingsService.GetSetting<double>(RailWidthSettingKey, 0);
                if (saved >= RailMinWidth && saved <= RailMaxWidth)
                    _userRailWidth = saved;
                double savedProfile = SettingsService.GetSetting<double>(ProfileWidthSettingKey, 0);
                if (savedProfile >= ProfileMinWidth && savedProfile <= ProfileMaxWidth)
                    _userProfileWidth = savedProfile;
            }
            catch { }

            SizeChanged += RankingsPage_RailSizeChanged;
            Loaded += RankingsPage_RailLoaded;
            // The board list is sourced from the ViewModel (not XAML), so it arrives
            // after this constructor. PropertyChanged doesn't fire for collection
            // *content* changes, so subscribe to BoardGroups.CollectionChanged to
            // (re)compute the fit once the real boards are in place.
            try
            {
                // _vm is assigned in the constructor before InitRailLayout runs, so this
                // subscription sees the live BoardGroups collection. Every add or remove refits
                // the rail.
                if (_vm != null)
                    _vm.BoardGroups.CollectionChanged += (_, _) => ApplyRailLayout();
            }
            catch { }
            // A font-scale change alters measured title widths, so the fit is recomputed.
            try { FontScaleService.Instance.ScaleChanged += ApplyRailLayout; } catch { }
        }

        private void RankingsPage_RailLoaded(object sender, RoutedEventArgs e) => ApplyRailLayout();

        private void RankingsPage_RailSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (!e.WidthChanged) return; // height-only changes don't affect columns
            ApplyRailLayout();
        }

        /// <summary>
        /// Recomputes the rail and profile column widths and the rail's column
        /// count. Without a user override the rail is widened to hold two cards
        /// of the widest title when that fits, otherwise one; a user-dragged
        /// width wins but is clamped to the room left beside the middle pane.
        /// </summary>
        private void ApplyRailLayout()
        {
            try
            {
                if (RailColumn == null) return;
                double winW = ActualWidth;
                if (winW <= 0 || double.IsNaN(winW)) return; // not laid out yet

                // Right book keeps its width (and can still be dragged wider, which
                // the right splitter already implements).
                double profileTarget = _userProfileWidth > 0
                    ? _userProfileWidth
                    : ProfileBaseWidth;
                profileTarget = Math.Max(ProfileMinWidth, Math.Min(ProfileMaxWidth, profileTarget));
                // Profile ceiling: the middle pane keeps MinMiddleWidth and the rail keeps
                // RailMinWidth before the profile can grow. At winW 1100 this caps the profile at
                // 270, and it never drops below ProfileMinWidth even when the window is narrower
                // than that.
                double profileCeiling = Math.Max(ProfileMinWidth, winW - MinMiddleWidth - RailMinWidth);
                profileTarget = Math.Min(profileTarget, profileCeiling);

                // Fit as many cards per row as the remaining width allows, two is
                // the target. Measure the actual card content rather than
                // approximating text width from the widest title.
                double railAvailable = Math.Max(RailMinWidth, winW - profileTarget - MinMiddleWidth);
                double railCap = Math.Min(RailMaxWidth, railAvailable);

                double chrome = RailChromeWidth();
                List<double> widths = MeasureBoardCardWidths();
                double columnFloorBase = RailBaseWidth - chrome;
                // widths is sorted ascending, so the last entry is the widest card. With no
                // measurable boards, the base rail width minus chrome stands in for both wMax and
                // wPair.
                double wMax = widths.Count > 0 ? widths[^1] : columnFloorBase;
                double wPair = widths.Count > 0 ? widths[widths.Count / 2] : columnFloorBase;
                // The pair floor is the median card width, capped at 80% of the widest. With a
                // widest card of 200 and a median of 190, wPair becomes 160, so a dragged rail of
                // 337 (160*2+17) already shows two columns.
                wPair = Math.Min(wPair, wMax * TwoColumnFloorMaxRatio);
                double roomForTwoOverall = wMax + chrome;
                double twoColumnRailMin = wMax * 2 + chrome;
                double twoColumnFloor   = wPair * 2 + chrome;

                // User's drag always wins; otherwise prefer two columns by
                // widening the rail up to its cap when there is room for it.
                double railTarget;
                if (_userRailWidth > 0)
                {
                    // A dragged width is honored but clamped into [RailMinWidth, railCap]. The
                    // stored _userRailWidth itself is left unchanged, so widening the window
                    // restores the dragged width.
                    railTarget = Math.Max(RailMinWidth, Math.Min(_userRailWidth, railCap));
                }
                else
                {
                    // Two cards of the widest title when they fit, otherwise one.
                    railTarget = twoColumnRailMin <= railCap
                        ? twoColumnRailMin
                        : roomForTwoOverall;
                    // never below the rail base width.
                    railTarget = Math.Max(RailBaseWidth, Math.Min(railTarget, railCap));
                }
                RailColumn.Width = new GridLength(railTarget);
                if (ProfileColumn != null)
                    ProfileColumn.Width = new GridLength(profileTarget);

                ApplyHeaderChipCeiling(winW - railTarget - profileTarget);

                // Column count follows the usable width: two only once the rail
                // reaches the two-column width (the looser pair floor when the
                // user dragged the rail).
                double twoColumnUsable = _userRailWidth > 0 ? twoColumnFloor : twoColumnRailMin;
                // The one-pixel slack keeps rounding from dropping to a single column when
                // railTarget lands exactly on the two-column width. With winW 1600 and the profile
                // at 360, railCap is 560; a widest card of 180 with chrome 17 gives
                // twoColumnRailMin 377, so the rail becomes 377 wide and shows two columns.
                BoardRailColumns = railTarget >= twoColumnUsable - 1 ? 2 : 1;
            }
            catch { }
        }

        /// <summary>
        /// Caps the header's right block so the title keeps MinHeaderTitleWidth
        /// of the middle pane; no cap while the middle width is unknown.
        /// </summary>
        private void ApplyHeaderChipCeiling(double middleWidth)
        {
            try
            {
                if (HeaderRightBlock == null) return;
                // 48 is the middle StackPanel's horizontal margin (24 on each side). With a middle
                // width of 900, usable is 852 and the chips are capped at 852-340 = 512.
                double usable = middleWidth - 48;
                if (usable <= 0 || double.IsNaN(usable) || double.IsInfinity(usable))
                {
                    // A non-positive or non-finite width means layout is not known yet, so the cap
                    // is lifted rather than squeezing the chips.
                    HeaderRightBlock.MaxWidth = double.PositiveInfinity;
                    return;
                }
                // The chip strip keeps MinHeaderChipsWidth even when that leaves the title less
                // than MinHeaderTitleWidth.
                HeaderRightBlock.MaxWidth = Math.Max(
                    MinHeaderChipsWidth, usable - MinHeaderTitleWidth);
            }
            catch { }
        }

        /// <summary>
        /// Measures every board card's natural width and returns the widths
        /// sorted ascending; callers index from the end (the widest title
        /// sets the width cards get equalized to). Each title is measured with
        /// a hidden TextBlock (page font, SemiBold, scaled 13) that must match
        /// the real card's title.
        /// </summary>
        private List<double> MeasureBoardCardWidths()
        {
            List<double> widths = new();
            try
            {
                IEnumerable<RankingsBoardGroup>? groups = _vm?.BoardGroups;
                if (groups == null) return widths;
                TextBlock probe = TitleMeasureProbe();
                foreach (RankingsBoardGroup group in groups)
                {
                    if (group?.Items == null) continue;
                    foreach (RankingsTabItem tab in group.Items)
                    {
                        // Cards with an empty title are skipped, so they never set the rail width.
                        if (tab == null || string.IsNullOrEmpty(tab.Title)) continue;
                        probe.Text = tab.Title;
                        probe.Measure(new Size(
                            double.PositiveInfinity, double.PositiveInfinity));
                        // Title + card chrome, plus the platform logo column
                        // when the card shows one.
                        widths.Add(probe.DesiredSize.Width + CardChromeWidth
                            + (tab.HasPlatformLogo ? PlatformLogoWidth : 0) + AntiTrimEpsilon);
                    }
                }
            }
            catch { }
            // Sorting runs even after a partial failure, so callers still get whatever widths were
            // gathered, in ascending order.
            widths.Sort();
            return widths;
        }

        /// <summary>
        /// Lazily created, non-wrapping probe. Must match the title TextBlock's
        /// effective font exactly or probed widths are wrong.
        /// </summary>
        private TextBlock TitleMeasureProbe()
        {
            // The probe is never added to the visual tree. Only Measure is used, so its font must
            // be set explicitly here rather than inherited.
            _titleMeasureProbe ??= new TextBlock { TextWrapping = TextWrapping.NoWrap };
            // Font properties are reapplied on every call because the page font and the scale can
            // change between layouts.
            _titleMeasureProbe.FontFamily = FontFamily;
            _titleMeasureProbe.FontWeight = FontWeights.SemiBold;
            // Same Scaled() size the title uses at runtime, or measured widths
            // drift from the rendered title.
            _titleMeasureProbe.FontSize = FontScaleService.Scaled(BoardTitleBaseFontSize);
            // This forces a fresh measure even when the font values are unchanged.
            _titleMeasureProbe.InvalidateMeasure();
            return _titleMeasureProbe;
        }

        /// <summary>Non-card pixels inside RailColumn (card chrome is measured in
        /// MeasureBoardCardWidths, not here).</summary>
        private static double RailChromeWidth()
        {
            return 17.0;
        }

        /// <summary>Dragging the rail/profile grid splitter: commit the new width as
        /// the user's override and persist it so it survives restarts until reset.</summary>
        private void RailSplitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            try
            {
                if (RailColumn == null) return;
                // ActualWidth isn't updated mid-drag for star-sized columns in all
                // cases, so read the committed column Width and clamp.
                double w = RailColumn.ActualWidth > 0 ? RailColumn.ActualWidth : RailColumn.Width.Value;
                w = Math.Max(RailMinWidth, Math.Min(RailMaxWidth, w));
                _userRailWidth = w;
                // The width is persisted before the refit, so the stored value is the clamped drag
                // result rather than the further clamp ApplyRailLayout may apply for the current
                // window.
                SettingsService.SetSetting(RailWidthSettingKey, w);
                ApplyRailLayout();
            }
            catch { }
        }

        private void ProfileSplitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            try
            {
                if (ProfileColumn == null) return;
                double w = ProfileColumn.ActualWidth > 0 ? ProfileColumn.ActualWidth : ProfileColumn.Width.Value;
                w = Math.Max(ProfileMinWidth, Math.Min(ProfileMaxWidth, w));
                _userProfileWidth = w;
                SettingsService.SetSetting(ProfileWidthSettingKey, w);
                ApplyRailLayout();
            }
            catch { }
        }

        private void RailSplitter_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ResetRailWidth();
            e.Handled = true;
        }

        private void ProfileSplitter_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ResetProfileWidth();
            e.Handled = true;
        }

        // Splitter context menu items.
        private void RankingsResetRailWidth_Click(object sender, RoutedEventArgs e) => ResetRailWidth();
        private void RankingsResetProfileWidth_Click(object sender, RoutedEventArgs e) => ResetProfileWidth();
        private void RankingsResetLayout_Click(object sender, RoutedEventArgs e)
        {
            ResetRailWidth();
            ResetProfileWidth();
        }

        private void ResetRailWidth()
        {
            try
            {
                _userRailWidth = 0;
                SettingsService.SetSetting(RailWidthSettingKey, 0.0);
                ApplyRailLayout(); // snap back to the fit logic
            }
            catch { }
        }

        private void ResetProfileWidth()
        {
            try
            {
                _userProfileWidth = 0;
                SettingsService.SetSetting(ProfileWidthSettingKey, 0.0);
                ApplyRailLayout();
            }
            catch { }
        }

        /// <summary>
        /// "Report user" on a table row: finds the right-clicked row's element
        /// (preferring one that already has a ContextMenu) and adds the report
        /// item to its menu. The player's own row gets none.
        /// </summary>
        private void LeaderboardTableBody_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Walk up to the table body, remembering the outermost element
                // carrying a LeaderboardRow and the first such one with a menu.
                DependencyObject? source = e.OriginalSource as DependencyObject;
                FrameworkElement? plainRoot = null;
                FrameworkElement? menuRoot = null;
                LeaderboardRow? row = null;
                int guard = 0;
                // The guard caps the climb at 60 ancestors. The walk stops at the table body, so
                // rows outside it are never considered.
                while (source != null && guard++ < 60)
                {
                    // Later matches overwrite plainRoot, so it ends as the outermost row-bound
                    // element below the table body, while menuRoot keeps the innermost one that
                    // already has a menu.
                    if (source is FrameworkElement fe && fe.DataContext is LeaderboardRow r)
                    {
                        row = r;
                        plainRoot = fe;
                        if (menuRoot == null && fe.ContextMenu != null)
                            menuRoot = fe;
                    }
                    if (ReferenceEquals(source, LeaderboardTableBody)) break;
                    // Non-visual sources such as Run have no visual parent, so the walk falls back
                    // to the logical tree for them.
                    source = source is Visual
                        ? VisualTreeHelper.GetParent(source)
                        : LogicalTreeHelper.GetParent(source);
                }
                // The player's own row never gets a report item.
                if (row == null || row.IsYou) return;
                FrameworkElement? rowRoot = menuRoot ?? plainRoot;
                if (rowRoot == null) return;
                AttachReportMenuItem(rowRoot, row);
            }
            catch { }
        }

        private void AttachReportMenuItem(FrameworkElement rowRoot, LeaderboardRow row)
        {
            ContextMenu? menu = rowRoot.ContextMenu;
            if (menu == null)
            {
                menu = new ContextMenu();
                rowRoot.ContextMenu = menu;
            }
            // Idempotent across repeated right-clicks.
            for (int i = menu.Items.Count - 1; i >= 0; i--)
                if (menu.Items[i] is FrameworkElement fe && ReferenceEquals(fe.Tag, ReportMenuItemTag))
                    menu.Items.RemoveAt(i);
            // A separator is added only when the menu already has other entries, so a menu created
            // here holds just the report item.
            if (menu.Items.Count > 0)
            {
                Separator sep = new() { Tag = ReportMenuItemTag };
                if (Application.Current?.TryFindResource("CtxSep") is Style sepStyle) sep.Style = sepStyle;
                menu.Items.Add(sep);
            }
            MenuItem item = new() { Header = LocalizationManager.Tr("Report user"), Tag = ReportMenuItemTag };
            item.Click += (_, _) => ReportLeaderboardRow(row);
            // An already-reported player gets a disabled item with the "already reported" label.
            // Otherwise, when reporting is unavailable, the item is disabled with an explanatory
            // tooltip.
            bool already = ReportGate.Instance.HasReported(
                ReportTargetKind.LeaderboardRow, row.PublicId, null, row.AvatarPath, row.DisplayName);
            if (already)
            {
                item.Header = ReportGate.AlreadyReportedLabel(ReportTargetKind.LeaderboardRow);
                item.IsEnabled = false;
            }
            else if (!ReportGate.Instance.CanReport)
            {
                item.IsEnabled = false;
                item.ToolTip = ReportGate.ReportingDisabledLabel();
            }
            menu.Items.Add(item);
        }

        private void ReportLeaderboardRow(LeaderboardRow row)
        {
            try
            {
                Window? owner = Window.GetWindow(this);
                // Reporting needs an owner window for its dialog; without one the click does
                // nothing.
                if (owner == null) return;
                string boardTitle = _vm?.SelectedBoardTitle ?? LocalizationManager.Tr("Rankings");
                string surfaceLabel = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    LocalizationManager.Tr("{0} leaderboard"), boardTitle);
                Helpers.Social.ReportFlow.ReportAsync(owner, new ReportRequest
                {
                    Kind = ReportTargetKind.LeaderboardRow,
                    OffenderPublicId = row.PublicId,
                    OffenderDisplayName = row.DisplayName,
                    OffenderAvatarUrl = row.AvatarPath,
                    ContentText = row.DisplayName,
                    ContentUrl = row.AvatarPath,
                    SurfaceLabel = surfaceLabel,
                });
            }
            catch { }
        }

        private void RailSearchClear_Click(object sender, RoutedEventArgs e)
        {
            if (_vm == null) return;
            _vm.SearchText = "";
            try { RailSearchBox?.Focus(); } catch { }
        }

        private void RailSearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (_vm == null) return;
            RankingsSearchDiag.Log("Key reached search box handler: " + e.Key);
            try
            {
                switch (e.Key)
                {
                    case Key.Escape:
                        // The first Escape only closes the results panel; a second Escape clears
                        // the query.
                        if (_vm.IsSearchOpen) _vm.CloseSearchResults();
                        else _vm.SearchText = "";
                        _vm.ClearSearchSelection();
                        e.Handled = true;
                        break;
                    case Key.Down:
                        ReopenSearchResultsIfClosed();
                        _vm.MoveSearchSelection(1);
                        ScrollSelectedSearchRowIntoView();
                        e.Handled = true;
                        break;
                    case Key.Up:
                        ReopenSearchResultsIfClosed();
                        _vm.MoveSearchSelection(-1);
                        ScrollSelectedSearchRowIntoView();
                        e.Handled = true;
                        break;
                    case Key.Enter:
                        _vm.ActivateSelectedSearchResult();
                        e.Handled = true;
                        break;
                }
            }
            catch { }
        }

        private void ReopenSearchResultsIfClosed()
        {
            if (_vm == null) return;
            if (_vm.IsSearchOpen) { RankingsSearchDiag.Log("ReopenSearchResultsIfClosed: already open, no-op"); return; }
            RankingsSearchDiag.Log("ReopenSearchResultsIfClosed: closed, reopening");
            _vm.ReopenSearchResults();
        }

        private void RailSearchBorder_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Clicks on the clear button must not reopen the results, or clearing would
            // immediately pop the panel back up.
            if (IsWithinClearButton(e.OriginalSource as DependencyObject))
            {
                RankingsSearchDiag.Log("Click(up) landed on the clear X -- no reopen");
                return; // let the ✕ click be handled normally
            }

            bool wasOpen = _vm?.IsSearchOpen ?? false;
            RankingsSearchDiag.Log($"Click(up) on search Border: wasOpen={wasOpen}, deferring reopen");
            // Defer to after this click is fully processed.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    if (_vm == null || string.IsNullOrEmpty(_vm.SearchText)) return;
                    ReopenSearchResultsIfClosed();
                    RankingsSearchDiag.Log($"Click(up) deferred reopen ran: isOpenNow={_vm.IsSearchOpen}");
                }
                catch { }
            }), DispatcherPriority.Background);
        }

        private bool IsWithinClearButton(DependencyObject? source)
        {
            try
            {
                if (RailSearchClearButton == null || source == null) return false;
                DependencyObject? current = source; // the click's hit visual
                while (current != null)
                {
                    if (ReferenceEquals(current, RailSearchClearButton)) return true;
                    current = VisualTreeHelper.GetParent(current);
                }
                return false;
            }
            catch { return false; }
        }

        private void RailSearchResultsList_Click(object sender, MouseButtonEventArgs e)
        {
            if (_vm == null || RailSearchResultsList == null) return;
            // ContainerFromElement maps the hit element, which may be text inside the row, to its
            // ListBoxItem. Clicks on empty list space find no row and are ignored.
            ListBoxItem? item = ItemsControl.ContainerFromElement(RailSearchResultsList, e.OriginalSource as DependencyObject) as ListBoxItem;
            RankingsSearchRow? clicked = (item as FrameworkElement)?.DataContext as RankingsSearchRow;
            if (clicked == null) return;
            RankingsSearchDiag.Log("Result row clicked: " + RankingsSearchDiag.Describe(clicked));
            // Handled is set before executing, so the ListBox does not also process the click as a
            // selection.
            e.Handled = true;
            if (clicked.IsPlayer && clicked.Player != null)
            {
                if (_vm.PickPlayerCommand.CanExecute(clicked.Player))
                    _vm.PickPlayerCommand.Execute(clicked.Player);
            }
            else if (clicked.IsBoard && clicked.Board != null)
            {
                if (_vm.PickBoardCommand.CanExecute(clicked.Board))
                    _vm.PickBoardCommand.Execute(clicked.Board);
            }
        }

        /// <summary>
        /// Keyboard navigation over the open results panel: scroll the newly
        /// selected row into view.
        /// </summary>
        private void ScrollSelectedSearchRowIntoView()
        {
            if (_vm?.SelectedSearchResult == null || RailSearchResultsList == null) return;
            try { RailSearchResultsList.ScrollIntoView(_vm.SelectedSearchResult); } catch { }
        }

        /// <summary>
        /// Brings the requested row into view and flashes it. When the row's
        /// container isn't realized yet, retried once at Loaded priority.
        /// </summary>
        private void OnScrollToRowRequested(LeaderboardRow row)
        {
            if (row == null) return;
            try
            {
                FrameworkElement? container = FindRowContainer(LeaderboardTableBody, row);
                if (container != null)
                {
                    FlashRowContainer(container);
                    return;
                }
                // A row not yet realized, for example right after a reload, is looked up once more
                // at Loaded priority. If it is still absent, no flash happens.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    FrameworkElement? c = FindRowContainer(LeaderboardTableBody, row);
                    if (c != null) FlashRowContainer(c);
                }), DispatcherPriority.Loaded);
            }
            catch { }
        }

        private void FlashRowContainer(FrameworkElement container)
        {
            try
            {
                container.BringIntoView();
                RowFlashAdorner.Flash(container);
            }
            catch { }
        }

        /// <summary>
        /// This is a depth-first search by reference on DataContext, so the first, outermost
        /// element bound to the row is returned.
        /// </summary>
        private static FrameworkElement? FindRowContainer(DependencyObject root, object target)
        {
            if (root == null || target == null) return null;
            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                if (child is FrameworkElement fe && ReferenceEquals(fe.DataContext, target))
                    return fe;
                FrameworkElement? found = FindRowContainer(child, target);
                if (found != null) return found;
            }
            return null;
        }

        public RankingsPage()
        {
            InitializeComponent();

            _vm = new RankingsPageViewModel();
            DataContext = _vm;
            _vm.PropertyChanged += OnVmPropertyChanged;
            _vm.ScrollToRowRequested += OnScrollToRowRequested;

            // The timer starts only through RefreshData or when the page becomes visible, and
            // stops on Unloaded.
            _autoRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
            _autoRefreshTimer.Tick += OnAutoRefreshTick;

            IsVisibleChanged += OnPageVisibilityChanged;
            // A page that is unloaded while visible stops polling here, because IsVisibleChanged
            // may not fire.
            Unloaded += (_, _) => _autoRefreshTimer.Stop();

            InitRailLayout();
        }

        /// <summary>
        /// Navigation-driven refresh: reloads the board and starts the 10 s
        /// auto-refresh poll.
        /// </summary>
        public void RefreshData()
        {
            _vm?.ReloadOnShow();
            _autoRefreshTimer.Start();
        }

        /// <summary>
        /// Asks the ViewModel to select the given board on its next load.
        /// </summary>
        public void RequestBoard(string boardKey)
        {
            _vm?.RequestBoardOnLoad(boardKey);
        }

        /// <summary>
        /// Polls only while the page is visible.
        /// </summary>
        private void OnPageVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible) _autoRefreshTimer.Start();
            else _autoRefreshTimer.Stop();
        }

        /// <summary>
        /// Auto-refresh tick: only while the page is visible and its window is active.
        /// </summary>
        private void OnAutoRefreshTick(object? sender, EventArgs e)
        {
            // Visibility is rechecked on each tick, and an inactive owner window skips the refresh
            // without stopping the timer, so polling resumes once the window is focused again.
            if (!IsVisible) return;
            Window? owner = Window.GetWindow(this);
            if (owner == null || !owner.IsActive) return;
            try { _vm?.AutoRefresh(); } catch { }
        }

        /// <summary>
        /// Plays the slide-in once per board switch (BoardContentToken change).
        /// </summary>
        private void OnVmPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only BoardContentToken changes animate; all other ViewModel notifications are
            // ignored here.
            if (e.PropertyName != nameof(RankingsPageViewModel.BoardContentToken))
                return;
            try { PlaySlideIn(); } catch { }
        }

        /// <summary>
        /// Opens the selected player's full profile in the main window.
        /// </summary>
        private void SeeFullProfile_Click(object sender, RoutedEventArgs e)
        {
            PublicProfile? profile = _vm?.SelectedProfile;
            if (profile == null) return;
            if (Application.Current?.MainWindow is MainWindow mw)
                mw.OpenPlayerProfile(profile, "Rankings");
        }

        /// <summary>
        /// Slide-in animation for the right pane (X 46->0 over 300 ms, opacity 0->1 over 260 ms).
        /// </summary>
        private void PlaySlideIn()
        {
            if (RightTransform == null || RightPane == null) return;
            // Back to the top on every board switch.
            try { MiddleScroller?.ScrollToTop(); } catch { }
            CubicEase ease = new() { EasingMode = EasingMode.EaseOut };
            DoubleAnimation tx = new() { From = 46, To = 0, Duration = TimeSpan.FromMilliseconds(300), EasingFunction = ease };
            DoubleAnimation op = new() { From = 0, To = 1, Duration = TimeSpan.FromMilliseconds(260), EasingFunction = ease };
            // Each BeginAnimation replaces any running slide, so rapid board switches restart the
            // slide from 46 and from zero opacity.
            RightTransform.BeginAnimation(TranslateTransform.XProperty, tx);
            RightPane.BeginAnimation(OpacityProperty, op);
        }
    }
}
