using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Input;
using Microsoft.Toolkit.Uwp.Notifications;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Models.Platform;
using EvmeRen.Models.Playtime;
using EvmeRen.Services.Career;
using EvmeRen.Services.Data;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Retro;
using EvmeRen.ViewModels;
using EvmeRen.Views;
using EvmeRen.Views.Dialogs;
using System.Security.Cryptography;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.WPF;
using SkiaSharp;

namespace EvmeRen
{
    public partial class MainWindow : Window
    {
        private void ShowPcGamesBarToast(string message)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(message)) return;
                EvmeRen.Views.Dialogs.DarkMessageBox.Show(message, Tr("COPIED"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.None);
            }
            catch { }
        }

        /// <summary>CLEAR FILTERS: reset platform, secondary filter, account and search.</summary>
        private void PcGamesClearFiltersButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                if (ViewModel?.PlatformFilters != null)
                    foreach (var t in ViewModel.PlatformFilters) t.IsSelected = false;
                // Every filter source is reset before the single ApplyGamesFilter call, so the
                // list is rebuilt only once.
                ClearAccountFilter(false);
                ApplyGamesFilterType("All");
                SyncPcGamesViewFilterControl();
                if (SplitDetailSearchBox != null && !string.IsNullOrEmpty(SplitDetailSearchBox.Text))
                    SplitDetailSearchBox.Text = string.Empty;
                ApplyGamesFilter();
                UpdatePcGamesClearFiltersState();
            }
            catch (Exception ex) { CrashLogger.Breadcrumb($"PcGamesClearFiltersButton_Click (suppressed): {ex.Message}"); }
        }

        /// <summary>Colors CLEAR FILTERS only when PLATFORMS, secondary filter, search, or a narrow has something active.</summary>
        internal void UpdatePcGamesClearFiltersState()
        {
            try
            {
                if (PcGamesClearFiltersButton == null) return;
                bool anyPlatformSelected = ViewModel?.PlatformFilters?.Any(t => t.IsSelected) == true;
                bool nonAllGamesFilter = !string.IsNullOrEmpty(ViewModel?.CurrentGamesFilter)
                    && !string.Equals(ViewModel!.CurrentGamesFilter, "All", StringComparison.OrdinalIgnoreCase);
                bool searching = !string.IsNullOrWhiteSpace(SplitDetailSearchBox?.Text);
                bool narrowed = !string.IsNullOrEmpty(ActiveNarrowedPlatformKey);
                string newTag = (anyPlatformSelected || nonAllGamesFilter || searching || narrowed)
                    ? "active" : string.Empty;
                // The Tag is written only when it actually changes, which avoids re-triggering any
                // style triggers bound to it.
                if (!string.Equals(PcGamesClearFiltersButton.Tag as string, newTag, StringComparison.Ordinal))
                    PcGamesClearFiltersButton.Tag = newTag;
            }
            catch (Exception ex) { CrashLogger.Breadcrumb($"UpdatePcGamesClearFiltersState (suppressed): {ex.Message}"); }
        }

        /// <summary>
        /// Renders the detail panel now when the last build is at least a second old,
        /// otherwise defers it ~90 ms (immediate=true bypasses the gate).
        /// Rapid-fire restarts the timer so only the final selection builds.
        /// </summary>
        internal void QueueDetailPanelBuild(GameData? game, bool immediate = false)
        {
            // A null game also clears any queued build, so an earlier game cannot be painted into
            // the panel after the selection is gone.
            if (game == null)
            {
                CancelPendingDetailPanelBuild();
                return;
            }
            _pendingDetailGame = game;
            // The first selection after a quiet second renders at once. Selections that follow
            // sooner are coalesced through the timer. _pendingDetailGame is always overwritten, so
            // the timer builds the latest game, not the one that started it.
            if (immediate || (DateTime.UtcNow - _lastDetailBuildUtc).TotalMilliseconds >= 1000)
            {
                BuildPendingDetailPanel();
                return;
            }
            try
            {
                if (_detailBuildTimer == null)
                {
                    var t = new System.Windows.Threading.DispatcherTimer(DispatcherPriority.Background)
                    {
                        Interval = TimeSpan.FromMilliseconds(90)
                    };
                    // Stop comes first so the timer fires once per restart instead of repeating
                    // every 90 ms.
                    t.Tick += (_, _) => { t.Stop(); BuildPendingDetailPanel(); };
                    _detailBuildTimer = t;
                }
                // Stopping before starting restarts the 90 ms wait on each call. Building
                // therefore happens only after selection changes stop for that long.
                _detailBuildTimer.Stop();
                _detailBuildTimer.Start();
            }
            catch { }
        }

        /// <summary>Abandons any queued detail build so a stale selection cannot overwrite the detail host.</summary>
        internal void CancelPendingDetailPanelBuild()
        {
            try { _detailBuildTimer?.Stop(); } catch { }
            _pendingDetailGame = null;
        }

        /// <summary>
        /// Deferred detail-panel paint. Renders the panel for the queued game.
        /// Runs on the dispatcher from <see cref="_detailBuildTimer"/>.
        /// </summary>
        private void BuildPendingDetailPanel()
        {
            try
            {
                try { _detailBuildTimer?.Stop(); } catch { }
                var game = _pendingDetailGame;
                if (game == null) return;
                // The timestamp is stamped before the paint, so the one-second gate counts from
                // the start of the build, even if the paint throws.
                _lastDetailBuildUtc = DateTime.UtcNow;
                PopulateDetailPanel(game);
                RefreshPcImagesForSelectedGame(game);
                GameDataService.PopulateAccountContainerFromGame(game, ViewModel);
            }
            catch (Exception ex) { CrashLogger.Breadcrumb($"BuildPendingDetailPanel (suppressed): {ex.Message}"); }
        }

        static double PcGamesMeasuredWidth(System.Windows.FrameworkElement? element)
        {
            try
            {
                if (element == null) return MainWindow.PcGamesOptionalButtonFallbackWidth;
                // The width includes the margins. A control that is not yet measured falls back to
                // the fixed width so the layout math never uses zero.
                double w = element.ActualWidth + element.Margin.Left + element.Margin.Right;
                return w > 0 ? w : MainWindow.PcGamesOptionalButtonFallbackWidth;
            }
            catch { return MainWindow.PcGamesOptionalButtonFallbackWidth; }
        }

        /// <summary>Optional buttons in collapse order (the last one collapses first).</summary>
        private System.Collections.Generic.List<System.Windows.Controls.Button> PcGamesOptionalBarButtons()
        {
            var list = new System.Collections.Generic.List<System.Windows.Controls.Button>(6);
            // The add order is the collapse order: only the first visibleCount buttons stay
            // visible, so the copy button collapses first and group-by-title collapses last.
            if (PcGamesGroupByTitleButton != null) list.Add(PcGamesGroupByTitleButton);
            if (PcGamesRandomButton != null) list.Add(PcGamesRandomButton);
            if (PcGamesRefreshButton != null) list.Add(PcGamesRefreshButton);
            if (PcGamesJumpTopButton != null) list.Add(PcGamesJumpTopButton);
            if (PcGamesCopyListButton != null) list.Add(PcGamesCopyListButton);
            return list;
        }

        private void PcGamesFilterBar_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            HookPcGamesFilterBarLayout();
            UpdatePcGamesFilterBarLayout();
        }

        /// <summary>Re-run the bar layout when the bar, the left block, or the PLATFORMS strip resizes.</summary>
        private void HookPcGamesFilterBarLayout()
        {
            try
            {
                if (_pcGamesFilterBarHooked) return;
                _pcGamesFilterBarHooked = true;
                if (PcGamesFilterBar != null) PcGamesFilterBar.SizeChanged += PcGamesFilterBarPart_SizeChanged;
                if (PcGamesFilterLeftBlock != null) PcGamesFilterLeftBlock.SizeChanged += PcGamesFilterBarPart_SizeChanged;
                if (PlatformFilterLogoStrip != null) PlatformFilterLogoStrip.SizeChanged += PcGamesFilterBarPart_SizeChanged;
            }
            catch { }
        }

        private void PcGamesFilterBarPart_SizeChanged(object? sender, SizeChangedEventArgs e) => UpdatePcGamesFilterBarLayout();

        /// <summary>
        /// Visibility-only fit for the filter bar. Collapse order: optional action
        /// buttons first, then PLATFORMS scales down; the VIEW combo keeps its
        /// minimum. Sort stays visible.
        /// </summary>
        internal void UpdatePcGamesFilterBarLayout()
        {
            // Changing Visibility, Width or LayoutTransform below raises SizeChanged on the hooked
            // parts. This flag makes that nested call return at once instead of recursing. The
            // finally block always clears it, including on an early return.
            if (_inPcGamesFilterBarLayout) return;
            try
            {
                _inPcGamesFilterBarLayout = true;
                if (PcGamesFilterBar == null || PcGamesFilterLeftBlock == null || PlatformFilterLogoStrip == null || PcGamesSortButton == null) return;
                double barWidth = PcGamesFilterBar.ActualWidth;
                if (barWidth <= 0) return;

                var optionals = PcGamesOptionalBarButtons();
                // The slot width is taken from the first visible, measured optional button and
                // cached. This lets collapsed buttons, whose ActualWidth is zero, still be sized
                // on later passes. The fallback width is used only when nothing has ever been
                // measured.
                double slot = _pcGamesOptionalButtonWidth;
                foreach (var b in optionals)
                {
                    if (b.Visibility == System.Windows.Visibility.Visible && b.ActualWidth > 0)
                    {
                        slot = b.ActualWidth + b.Margin.Left + b.Margin.Right;
                        _pcGamesOptionalButtonWidth = slot;
                        break;
                    }
                }
                if (slot <= 0) slot = MainWindow.PcGamesOptionalButtonFallbackWidth;

                double logoMr = 15d;
                if (PlatformFilterLogoStrip.Parent is System.Windows.FrameworkElement chipHost) logoMr = chipHost.Margin.Left + chipHost.Margin.Right;
                double logoTotal = PlatformFilterLogoStrip.ActualWidth + logoMr;

                // A visible strip with zero width has not been measured yet. Sizing from it would
                // treat the logos as free space, so the pass is skipped until SizeChanged comes
                // back with a real width.
                if (PlatformFilterLogoStrip.Visibility == System.Windows.Visibility.Visible && PlatformFilterLogoStrip.ActualWidth <= 0)
                {
                    // Layout not measured this pass — skip. SizeChanged will re-enter when ready.
                    return;
                }

                double sortW = PcGamesMeasuredWidth(PcGamesSortButton);
                double clearW = PcGamesMeasuredWidth(PcGamesClearFiltersButton);

                double leftMargin = PcGamesFilterLeftBlock.Margin.Left + PcGamesFilterLeftBlock.Margin.Right;
                double fixedRight = leftMargin + PcGamesViewComboMinWidth + sortW + clearW + logoTotal;
                double spare = barWidth - fixedRight;
                // The 4 px keeps a small gap so the last button never sits flush against the edge.
                // Example: spare 200, slot 48 gives floor(196 / 48) = 4 visible buttons. With
                // spare at or below zero every optional button collapses.
                int visibleCount = spare <= 0 ? 0 : (int)System.Math.Floor((spare - 4d) / slot);
                if (visibleCount < 0) visibleCount = 0;
                if (visibleCount > optionals.Count) visibleCount = optionals.Count;

                for (int i = 0; i < optionals.Count; i++)
                {
                    System.Windows.Visibility want = i < visibleCount
                        ? System.Windows.Visibility.Visible
                        : System.Windows.Visibility.Collapsed;
                    if (optionals[i].Visibility != want) optionals[i].Visibility = want;
                }

                // The VIEW combo takes whatever width is left after the fixed parts and the
                // visible buttons, but never drops below its minimum. If the minimum wins, the row
                // can overflow, and the chip strip scaling below absorbs the difference.
                double viewW = barWidth - leftMargin - sortW - clearW - visibleCount * slot - logoTotal;
                if (viewW < PcGamesViewComboMinWidth) viewW = PcGamesViewComboMinWidth;
                if (PcGamesViewFilterCombo != null && System.Math.Abs(PcGamesViewFilterCombo.Width - viewW) > 0.5)
                {
                    PcGamesViewFilterCombo.Width = viewW;
                }

                if (PcGamesSortButton.Visibility != System.Windows.Visibility.Visible)
                {
                    try { if (PcGamesSortPopup != null) PcGamesSortPopup.IsOpen = false; } catch { }
                    // Sort is always kept visible. Its popup is closed before the button is
                    // re-shown, so the popup is not left open in front of a button that was
                    // hidden.
                    PcGamesSortButton.Visibility = System.Windows.Visibility.Visible;
                }

                FitPcGamesChipStrip(barWidth);
            }
            catch { }
            finally { _inPcGamesFilterBarLayout = false; }
        }

        private double PcGamesLeftBlockNaturalWidth()
        {
            try
            {
                double w = PcGamesFilterLeftBlock.DesiredSize.Width;
                if (w > 0) return w;
            }
            catch { }
            // DesiredSize is preferred when it is available. The fallback adds 15 to ActualWidth
            // to match the default margin used elsewhere in the layout.
            return PcGamesFilterLeftBlock.ActualWidth + 15d;
        }

        /// <summary>
        /// When the logos do not fit, scale only the chip strip (down to the minimum
        /// scale). Nothing changes until the row is too narrow.
        /// </summary>
        private void FitPcGamesChipStrip(double available)
        {
            try
            {
                if (PlatformFilterLogoStrip == null || PcGamesFilterLeftBlock == null) return;
                double strip = PlatformFilterLogoStrip.ActualWidth;
                if (strip <= 0) return;
                double chipMr = 15d;
                if (PlatformFilterLogoStrip.Parent is System.Windows.FrameworkElement chipHost) chipMr = chipHost.Margin.Right;
                double stripBudget = available - PcGamesLeftBlockNaturalWidth() - chipMr;
                double target = 1.0;
                // The strip is scaled only when it is wider than its budget. Example: budget 300,
                // strip 400 gives a scale of 0.75. If the budget is zero or negative, the scale
                // stays 1.0 before the minimum clamp, so the strip is left unscaled rather than
                // shrunk.
                if (stripBudget > 0 && strip > stripBudget) target = stripBudget / strip;
                if (target > 1d) target = 1d;
                if (target < MainWindow.PcGamesMinChipStripScale) target = MainWindow.PcGamesMinChipStripScale;
                // Changes smaller than half a percent are ignored. This stops the SizeChanged
                // round trips caused by the transform itself from bouncing between nearly equal
                // scales.
                if (System.Math.Abs(target - _pcGamesChipStripScale) < 0.005) return;
                _pcGamesChipStripScale = target;
                if (target >= 0.999)
                {
                    // Near 1.0 the strip gets the Identity transform instead of a 1:1 scale, so an
                    // unscaled strip carries no transform at all.
                    PlatformFilterLogoStrip.LayoutTransform = System.Windows.Media.Transform.Identity;
                }
                else
                {
                    var scale = new System.Windows.Media.ScaleTransform(target, target);
                    // Freezing the transform makes it immutable, so WPF can skip change tracking
                    // on it.
                    scale.Freeze();
                    PlatformFilterLogoStrip.LayoutTransform = scale;
                }
            }
            catch { }
        }

        /// <summary>
        /// True only when a list takeover is genuinely worth doing.
        ///
        /// WPF's ListBox handles Up/Down itself whenever the list has keyboard FOCUS,
        /// and it updates SelectedItem as it does. So when focus is already inside
        /// this ListBox AND the selection already agrees, we touch nothing and let
        /// WPF do it. Takeover only runs when focus is elsewhere or the selection
        /// and the focused row disagree.
        /// </summary>
        private bool ArrowNeedsTakeover()
        {
            try
            {
                var list = GamesListControl;
                if (list == null) return false;

                object? sel = list.SelectedItem;
                if (sel == null) return false;

                // Anything that says WPF can't or didn't act on it → take over.
                if (Keyboard.FocusedElement is not DependencyObject focused) return true;

                // ContainerFromElement walks up from the focused element to the row that holds it.
                // A null result means focus is outside this ListBox's rows.
                var container = ItemsControl.ContainerFromElement(list, focused) as ListBoxItem;
                if (container == null) return true; // focus is not on a game row

                // Both present but not the same game → take over rather than show a mismatch.
                return !ReferenceEquals(list.ItemContainerGenerator.ItemFromContainer(container), sel);
            }
            catch { return false; }
        }

        private bool TryArrowFromSelectedRow(Key key)
        {
            try
            {
                var list = GamesListControl;
                if (list == null) return false;

                int count = list.Items.Count;
                if (count == 0) return false;

                int selected = list.SelectedIndex;
                if (selected < 0) return false;

                int next = key == Key.Down ? selected + 1 : selected - 1;
                // At either end of the list the index stays where it is, so the key press never
                // wraps around.
                if (next < 0 || next >= count) next = selected;

                // Keep one source of truth: the ListBox's bound SelectedItem.
                list.SelectedIndex = next;

                // Scroll the item into view so the virtualized container can be realized
                // for the focus step that follows.
                var scrolled = list.Items[next];
                if (scrolled != null) list.ScrollIntoView(scrolled);

                // Focus the container when it is already realized.
                var container = list.ItemContainerGenerator.ContainerFromIndex(next) as ListBoxItem;
                if (container != null)
                {
                    container.Focus();
                }
                else
                {
                    // Fallback for virtualized containers that become available a frame later.
                    Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                    {
                        try
                        {
                            if (list.ItemContainerGenerator.ContainerFromIndex(next) is ListBoxItem deferred)
                                deferred.Focus();
                        }
                        catch { }
                    }));
                }

                return true;
            }
            catch { return false; }
        }

        /// <summary>Keeps PcGamesRowMenu_Closed / deferral knowledge of the active PC-games row menu.</summary>
        private void TrackPcGamesRowMenu(System.Windows.Controls.ContextMenu ctx)
        {
            if (ctx == null) return;
            _pcGamesRowMenu = ctx;
            // Only the first menu passed in gets the Closed handler. Later calls only replace the
            // reference used by IsPcGamesRowMenuOpen, so they are assumed to pass the same menu
            // instance.
            if (_pcGamesRowMenuClosedHooked) return;
            _pcGamesRowMenuClosedHooked = true;
            ctx.Closed += PcGamesRowMenu_Closed;
        }

        /// <summary>True while the PC-games row context menu is open.</summary>
        private bool IsPcGamesRowMenuOpen()
        {
            try { return _pcGamesRowMenu != null && _pcGamesRowMenu.IsOpen; }
            catch { return false; }
        }

        /// <summary>
        /// Gate for the rebuilds that swap the games ListBox's ItemsSource. While the
        /// PC-games row menu is open a rebuild would delete the menu's target row.
        /// Returns true = caller must NOT rebuild; the filter reruns once the menu closes.
        /// </summary>
        private bool DeferGamesFilterWhileRowMenuOpen()
        {
            if (!IsPcGamesRowMenuOpen()) return false;
            // Only a flag is set, so any number of rebuild requests made while the menu is open
            // collapse into one rerun when it closes.
            _gamesFilterDeferredWhileRowMenuOpen = true;
            return true;
        }

        /// <summary>True when the active page is a games list (or no page is set).</summary>
        private bool IsGamesListPageActive()
        {
            try
            {
                string p = ViewModel?.ActivePage ?? string.Empty;
                // An empty ActivePage counts as a games list, so rebuilds are not deferred before
                // any page is set. A failure also answers true for the same reason.
                if (p.Length == 0) return true;
                foreach (string page in GamesListPages)
                    if (string.Equals(p, page, StringComparison.OrdinalIgnoreCase)) return true;
                return false;
            }
            catch { return true; }
        }

        /// <summary>Hook ActivePage once so changeover can flush the last deferred rebuild.</summary>
        private void EnsureActivePageWatch()
        {
            // The hook is installed only once, and only when a ViewModel exists. A call made
            // before then just returns and tries again on the next defer.
            if (_activePageWatchHooked) return;
            var vm = ViewModel;
            if (vm == null) return;
            _activePageWatchHooked = true;
            vm.PropertyChanged += (_, e) =>
            {
                if (e?.PropertyName != nameof(MainViewModel.ActivePage)) return;
                if (IsGamesListPageActive()) RunDeferredGamesFilterIfOwed();
            };
        }

        /// <summary>
        /// Defer the games-list rebuild while another page owns the shared ListBox.
        /// Catch-up fires on ActivePage changeover.
        /// </summary>
        private bool DeferGamesFilterWhileOffList()
        {
            // Before initialization completes nothing is deferred, so the first list build always
            // runs even if no games page is active yet.
            if (!_isInitializationComplete) return false;
            EnsureActivePageWatch();
            if (IsGamesListPageActive()) return false;
            _gamesFilterDeferredWhileOffList = true;
            return true;
        }

        /// <summary>Run the owed off-page rebuild once we are back on a games list.</summary>
        private void RunDeferredGamesFilterIfOwed()
        {
            if (!_gamesFilterDeferredWhileOffList) return;
            // The flag is cleared before the rebuild is queued, so repeated page changes cannot
            // queue the same owed rebuild twice.
            _gamesFilterDeferredWhileOffList = false;
            // The rebuild is queued at background priority so it runs after the page switch has
            // finished laying out.
            try { Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => { try { ApplyGamesFilter(); } catch { } })); } catch { }
        }

        /// <summary>
        /// Context menu closed — run the filter rebuild a mid-menu click requested so
        /// the list is consistent once the menu is gone.
        /// </summary>
        private void PcGamesRowMenu_Closed(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!_gamesFilterDeferredWhileRowMenuOpen) return;
            _gamesFilterDeferredWhileRowMenuOpen = false;
            // The rebuild runs later, at background priority, so the ItemsSource is not swapped
            // while the menu's close is still being processed.
            try { Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => { try { ApplyGamesFilter(); } catch { } })); }
            catch { }
        }

        /// <summary>SORT: open/close the secondary-sort popup (toggle on re-click).</summary>
        private void PcGamesSortButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                if (PcGamesSortPopup == null) return;
                if (PcGamesSortPopup.IsOpen) { PcGamesSortPopup.IsOpen = false; return; }
                if (PcGamesSortOptionList != null) PcGamesSortOptionList.ItemsSource = BuildPcGamesSortOptions();
                PcGamesSortPopup.IsOpen = true;
            }
            catch (Exception ex) { CrashLogger.Breadcrumb($"PcGamesSortButton_Click (suppressed): {ex.Message}"); }
        }

        /// <summary>Options list rebuilt when the popup opens so the active-mode
        /// check and localized labels are current, with a divider before every
        /// pair after the first.</summary>
        private List<PcGamesSortOptionItem> BuildPcGamesSortOptions()
        {
            var current = PcGamesSortModeCurrent;
            var items = new List<PcGamesSortOptionItem>(PcGamesSortMenuOrder.Length);
            for (int i = 0; i < PcGamesSortMenuOrder.Length; i++)
            {
                var mode = PcGamesSortMenuOrder[i];
                items.Add(new PcGamesSortOptionItem
                {
                    Mode = mode,
                    Label = PcGamesSortLabel(mode),
                    IsActive = mode == current,
                    ShowSeparator = i > 0 && i % 2 == 0
                });
            }
            return items;
        }

        /// <summary>Sort option picked — close the popup and apply/persist the mode.</summary>
        private void PcGamesSortOption_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                if (sender is not FrameworkElement fe || fe.DataContext is not PcGamesSortOptionItem item) return;
                if (PcGamesSortPopup != null) PcGamesSortPopup.IsOpen = false;
                ApplyPcGamesSortMode(item.Mode);
            }
            catch (Exception ex) { CrashLogger.Breadcrumb($"PcGamesSortOption_Click (suppressed): {ex.Message}"); }
        }

        /// <summary>
        /// Active secondary-sort mode, loaded lazily from PcGamesSortStore on first
        /// use; falls back to NameAsc when loading fails.
        /// </summary>
        internal PcGamesSortMode PcGamesSortModeCurrent
        {
            get
            {
                // The sort store is read at most once, and the first failure pins NameAsc for the
                // session. Setting the property replaces the cached value without reading the
                // store again.
                if (_pcGamesSortMode == null)
                {
                    try { _pcGamesSortMode = PcGamesSortStore.Load(); }
                    catch { _pcGamesSortMode = PcGamesSortMode.NameAsc; }
                }
                return _pcGamesSortMode.Value;
            }
            private set => _pcGamesSortMode = value;
        }

        /// <summary>
        /// Re-apply the secondary sort on the games list. A ListCollectionView gets its
        /// sort descriptions cleared and is sorted by the row comparer alone; any other
        /// view falls back to name order.
        /// </summary>
        internal void ApplyPcGamesSort()
        {
            try
            {
                var view = System.Windows.Data.CollectionViewSource.GetDefaultView(ViewModel.Games);
                if (view == null) return;
                // Title totals and launch counts are refreshed before the comparer is built so it
                // ranks on current numbers.
                var titleTotals = GameTitleTotals.Build(ViewModel?.Games);
                RefreshRowLaunchCounts();
                if (view is System.Windows.Data.ListCollectionView lcv)
                {
                    // Sort descriptions are cleared first because they would otherwise compete
                    // with CustomSort. The comparer alone defines the order.
                    if (lcv.SortDescriptions.Count > 0) lcv.SortDescriptions.Clear();
                    lcv.CustomSort = new EvmeRen.Helpers.PcGamesRowComparer(PcGamesSortModeCurrent, titleTotals);
                }
                else
                {
                    view.SortDescriptions.Clear();
                    view.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
                }
            }
            catch (Exception ex) { CrashLogger.Breadcrumb($"ApplyPcGamesSort (suppressed): {ex.Message}"); }
        }

        /// <summary>
        /// Re-reads each row's launch count from the playtime store and ROM library,
        /// raising LaunchCount where the resolved count is higher.
        /// </summary>
        private void RefreshRowLaunchCounts()
        {
            try
            {
                var items = ViewModel?.Games;
                if (items == null || items.Count == 0) return;
                var store = App.Services?.GetService<EvmeRen.Services.Career.GamePlaytimeService>();
                var retroLibrary = App.Services?.GetService<EvmeRen.Services.Retro.IRomLibraryService>();
                foreach (var g in items)
                {
                    if (g == null) continue;
                    // One shared resolver with every other launch display surface.
                    int count = EvmeRen.Helpers.GameTitleTotals.ResolveLaunches(g, store, retroLibrary);
                    // A resolved count that is lower never reduces a value already shown on the
                    // row.
                    if (count > g.LaunchCount) g.LaunchCount = count; // only raises
                }
            }
            catch (Exception ex) { CrashLogger.Breadcrumb($"RefreshRowLaunchCounts (suppressed): {ex.Message}"); }
        }

        /// <summary>
        /// Switching to a play-time sort before the analytics store is loaded would
        /// rank on playtime 0 for every row — so when that happens, load the store
        /// and re-apply once it lands. No-op when the store is already loaded.
        /// </summary>
        private void EnsurePlaytimeStoreLoadedThenResort()
        {
            try
            {
                var store = App.Services?.GetService<EvmeRen.Services.Career.GamePlaytimeService>();
                // If the store is missing or already loaded, the caller's own ApplyPcGamesSort is
                // enough. Only a pending load schedules a second sort.
                if (store == null || store.IsLoaded) return;
                store.LoadAsync().ContinueWith(_ =>
                {
                    // LoadAsync continues on a pool thread, so the re-sort is marshalled back to
                    // the dispatcher before it touches the view.
                    try { Dispatcher.InvokeAsync(() => ApplyPcGamesSort()); } catch { }
                }, System.Threading.Tasks.TaskScheduler.Default);
            }
            catch (Exception ex) { CrashLogger.Breadcrumb($"EnsurePlaytimeStoreLoadedThenResort (suppressed): {ex.Message}"); }
        }

        /// <summary>
        /// Force a games-list view refresh after the sort comparer's input changed,
        /// so a re-sorted row moves without waiting for an unrelated rebuild.
        /// </summary>
        private void RefreshPcGamesOrder()
        {
            try { System.Windows.Data.CollectionViewSource.GetDefaultView(ViewModel.Games)?.Refresh(); }
            catch (Exception ex) { CrashLogger.Breadcrumb($"RefreshPcGamesOrder (suppressed): {ex.Message}"); }
        }

        /// <summary>Sort-mode MenuItem handler; the item's Tag names the mode.</summary>
        private void PcGamesSortMode_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                if (sender is not System.Windows.Controls.MenuItem mi) return;
                string? tag = mi.Tag as string;
                if (tag == null) return;
                if (!Enum.TryParse(tag, out PcGamesSortMode mode)) return;
                ApplyPcGamesSortMode(mode);
            }
            catch (Exception ex) { CrashLogger.Breadcrumb($"PcGamesSortMode_Click (suppressed): {ex.Message}"); }
        }

        /// <summary>Apply + persist the chosen sort mode and re-arrange the current PC games list.</summary>
        internal void ApplyPcGamesSortMode(PcGamesSortMode mode)
        {
            // The mode is cached and saved before the sort is applied, so ApplyPcGamesSort reads
            // the new mode through PcGamesSortModeCurrent.
            PcGamesSortModeCurrent = mode;
            PcGamesSortStore.Save(mode);
            EnsurePlaytimeStoreLoadedThenResort();
            ApplyPcGamesSort();
            ScrollPcGamesListToTop();
        }

        /// <summary>
        /// Scroll the games list back to the top. Runs once now and once more at
        /// background priority, after the view has re-laid out.
        /// </summary>
        private void ScrollPcGamesListToTop()
        {
            // The immediate scroll handles the case where nothing moved. The second scroll, at
            // background priority, catches the offset the re-sort produces once the view has
            // re-laid out.
            ScrollPcGamesListToTopNow();
            try { Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(ScrollPcGamesListToTopNow)); }
            catch { }
        }

        private void ScrollPcGamesListToTopNow()
        {
            try
            {
                if (GamesListControl == null) return;
                var sv = FindVisualChild<System.Windows.Controls.ScrollViewer>(GamesListControl);
                if (sv != null) { sv.ScrollToVerticalOffset(0); sv.ScrollToHorizontalOffset(0); }
            }
            catch (Exception ex) { CrashLogger.Breadcrumb($"ScrollPcGamesListToTopNow (suppressed): {ex.Message}"); }
        }

        /// <summary>
        /// Pin row to top: toggle and persist, then re-sort the view and keep the row
        /// selected and in view.
        /// </summary>
        private async void PcGamesPinToTop_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                var game = ResolveContextMenuGame();
                if (game == null) return;
                game.IsPinned = !game.IsPinned;
                // The pin state is saved before the re-sort. The comparer reads IsPinned, so the
                // refresh below shows the new position.
                await SaveGamesAsync();
                // Re-sort without a full-collection reload.
                RefreshPcGamesOrder();
                // After the refresh the row may have moved, so it is re-selected and scrolled into
                // view.
                try { if (GamesListControl != null) { GamesListControl.SelectedItem = game; GamesListControl.ScrollIntoView(game); } } catch { }
            }
            catch (Exception ex) { CrashLogger.Breadcrumb($"PcGamesPinToTop_Click (suppressed): {ex.Message}"); }
        }

        /// <summary>
        /// PC GAMES row menu: stamp the pin header, the sort header and the sort
        /// checkmark state.
        /// </summary>
        private void ApplyPcGamesPinAndSortMenuState(System.Windows.Controls.ContextMenu ctx, GameData? game)
        {
            try
            {
                var pin = FindItemByTag(ctx, "PinToTopItem");
                // A null game makes this dereference throw. The catch then skips the remaining
                // header updates.
                if (pin != null) pin.Header = "📌  " + (game.IsPinned ? LocalizationManager.Tr("UNPIN FROM TOP") : LocalizationManager.Tr("PIN TO TOP"));
                var sortRoot = FindItemByTag(ctx, "SortGameListItem");
                if (sortRoot != null) sortRoot.Header = "⇅  " + LocalizationManager.Tr("SORT GAME LIST");
                var mode = PcGamesSortModeCurrent;
                foreach (PcGamesSortMode sortMode in System.Enum.GetValues<PcGamesSortMode>())
                {
                    var sub = FindItemByTag(ctx, sortMode.ToString());
                    if (sub == null) continue;
                    bool isActive = sortMode == mode;
                    // Inactive items get blank padding in place of the check mark so their labels
                    // stay aligned with the checked one.
                    sub.Header = (isActive ? "✓   " : "      ") + PcGamesSortLabel(sortMode);
                }
            }
            catch (Exception ex) { CrashLogger.Breadcrumb($"ApplyPcGamesPinAndSortMenuState (suppressed): {ex.Message}"); }
        }
    }
}
