/*
 * Shows a game's achievements in a strip that can be collapsed, using a
 * GameAchievementStripViewModel that the constructor creates and sets as DataContext. ShowGame
 * stores the game and restores its saved collapsed state from DetailCardCollapseService under the
 * "achievements" key. It then starts the view model's load. Tile clicks are caught at strip level
 * by a preview-down handler, an up handler and a tile handler, which share the _openedThisGesture
 * flag so one press and release opens the detail overlay once. Context menus on hidden, unearned
 * tiles reveal or re-hide them through the view model.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using EvmeRen.Models;
using EvmeRen.Services.Data;
using EvmeRen.ViewModels.Pages;

namespace EvmeRen.Controls
{
    public partial class GameAchievementStrip : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Help article key opened by SteamPublicHelpLink_Click.
        /// </summary>
        private const string SteamPrivacyHelpArticleId = "feature.steam-privacy";

        // Section height dimensions.
        private const double ExpandedHeight = double.NaN;
        /// <summary>
        /// Both heights are NaN, which WPF treats as Auto, so the two states differ only in
        /// MinHeight: 150 when expanded and 0 when collapsed.
        /// </summary>
        private const double CollapsedHeight = double.NaN;
        private const double ExpandedMinHeight = 150;
        private const double CollapsedMinHeight = 0;

        /// <summary>
        /// Glyph strings used as fixed content of the collapse and expand buttons.
        /// </summary>
        private const string ChevronDown = "\uE70D";
        private const string ChevronUp = "\uE70E";

        private readonly GameAchievementStripViewModel _vm;
        private GameData _game;
        private bool _isCollapsed;
        /// <summary>
        /// Set when the preview mouse-down already opened the overlay, so the matching mouse-up or
        /// tile click does not open it a second time.
        /// </summary>
        private bool _openedThisGesture;
        /// <summary>
        /// Tile whose context menu opened last; ResolveMenuTile falls back to it when the clicked
        /// item's placement target carries no tile.
        /// </summary>
        private GameAchievementTileViewModel _ctxMenuTile;

        public GameAchievementStrip()
        {
            InitializeComponent();
            _vm = new GameAchievementStripViewModel();
            DataContext = _vm;
            // Preview events let us intercept clicks anywhere inside a badge border.
            AddHandler(PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(Strip_PreviewLeftDown), true);
            AddHandler(MouseLeftButtonUpEvent, new MouseButtonEventHandler(Strip_LeftUp), true);
            // Re-translate titles/descriptions on language change.
            Helpers.Localization.LocalizationRefresh.OnLanguageChanged(this, () => ApplyCollapsedState(_isCollapsed));
        }

        /// <summary>True when the strip has anything to render in either state (loading, achievements, summary, error).</summary>
        public bool HasContentToShow => _vm != null && _vm.HasAnyContent;

        /// <summary>Host calls this when the user toggles the per-page visibility checkbox.</summary>
        public void SetSectionVisible(bool visible)
        {
            if (_vm != null) _vm.IsSectionEnabled = visible;
        }

        public void ShowGame(GameData game)
        {
            _game = game;
            // The saved state is applied first, without being written back. LoadAsync is not
            // awaited, so this returns before the data arrives.
            ApplyCollapsedState(DetailCardCollapseService.IsCollapsed(game, "achievements"));
            _vm.LoadAsync(game);
        }

        private void CollapsedBar_Click(object sender, MouseButtonEventArgs e)
        {
            // The bar only ever expands; a click while expanded does nothing.
            if (!_isCollapsed) return;
            SetCollapsed(false);
        }

        private void CollapsedBar_Press(object sender, MouseButtonEventArgs e)
        {
            if (!_isCollapsed) return;
            // A press on a button inside the collapsed bar is left to that button's own handler.
            if (IsWithinButton(e.OriginalSource as DependencyObject)) return;
            SetCollapsed(false);
        }

        /// <summary>
        /// Walks up the ancestors and returns true at the first ButtonBase. It follows the visual
        /// parent for visuals and the logical parent otherwise.
        /// </summary>
        private static bool IsWithinButton(DependencyObject node)
        {
            while (node != null)
            {
                if (node is System.Windows.Controls.Primitives.ButtonBase) return true;
                DependencyObject next = null;
                if (node is Visual || node is System.Windows.Media.Media3D.Visual3D) next = VisualTreeHelper.GetParent(node);
                // The logical parent is also used when a visual has no visual parent.
                next ??= LogicalTreeHelper.GetParent(node);
                node = next;
            }
            return false;
        }

        private void CollapseToggle_Click(object sender, RoutedEventArgs e)
        {
            SetCollapsed(!_isCollapsed);
        }

        private void SetCollapsed(bool collapsed)
        {
            try
            {
                // An unchanged state is neither reapplied nor saved. Exceptions from applying or
                // saving are swallowed, so a toggle never throws out of a click handler.
                if (collapsed == _isCollapsed) return;
                ApplyCollapsedState(collapsed);
                DetailCardCollapseService.SetCollapsed(_game, "achievements", _isCollapsed);
            }
            catch { }
        }

        /// <summary>
        /// Updates only the visuals and the flag, without saving, which is why ShowGame and the
        /// language-change hook use it. Tooltips are re-translated on each call.
        /// </summary>
        private void ApplyCollapsedState(bool collapsed)
        {
            _isCollapsed = collapsed;
            if (StripExpandedRoot != null)
                StripExpandedRoot.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
            if (StripCollapsedRoot != null)
                StripCollapsedRoot.Visibility = collapsed ? Visibility.Visible : Visibility.Collapsed;
            Height = collapsed ? CollapsedHeight : ExpandedHeight;
            MinHeight = collapsed ? CollapsedMinHeight : ExpandedMinHeight;
            if (StripCollapseToggle != null)
            {
                StripCollapseToggle.Content = ChevronDown;
                StripCollapseToggle.ToolTip = Helpers.Localization.LocalizationManager.Tr("Collapse");
            }
            if (StripExpandToggle != null)
            {
                StripExpandToggle.Content = ChevronUp;
                StripExpandToggle.ToolTip = Helpers.Localization.LocalizationManager.Tr("Expand");
            }
        }

        private void Strip_PreviewLeftDown(object sender, MouseButtonEventArgs e)
        {
            // Stays false when the press misses a tile or hits a skeleton tile.
            _openedThisGesture = TryOpenCardFromSource(e.OriginalSource as DependencyObject);
        }

        private void Strip_LeftUp(object sender, MouseButtonEventArgs e)
        {
            if (_openedThisGesture)
            {
                // Cleared here, so the next gesture starts fresh.
                _openedThisGesture = false;
                return;
            }

            // When the press opened nothing, the release gets its own attempt from its own source
            // element.
            TryOpenCardFromSource(e.OriginalSource as DependencyObject);
        }

        private void Tile_Click(object sender, MouseButtonEventArgs e)
        {
            // Skips a gesture the preview handler already handled. If it opens a tile itself, it
            // sets the flag so Strip_LeftUp does not open it again.
            if (_openedThisGesture) return;
            if (TryOpenCardFromSource(sender as DependencyObject))
                _openedThisGesture = true;
        }

        /// <summary>
        /// Returns true for any non-skeleton tile hit, even when no overlay exists or
        /// ShowForElement throws, so callers treat the gesture as used.
        /// </summary>
        private bool TryOpenCardFromSource(DependencyObject src)
        {
            var tile = FindTileFromSource(src, out var element);
            if (tile == null || element == null) return false;
            if (tile.IsSkeleton) return false;
            var overlay = AchievementDetailOverlay.Current;
            if (overlay == null) return true;
            try { overlay.ShowForElement(tile, element); } catch { }
            return true;
        }

        /// <summary>
        /// Walks up and keeps the outermost element in the unbroken run of ancestors whose
        /// DataContext is a tile view model. It stops at the first ancestor above that run. Because
        /// DataContext is inherited, the run usually ends at the tile's container.
        /// </summary>
        private static GameAchievementTileViewModel FindTileFromSource(DependencyObject node, out FrameworkElement element)
        {
            element = null;
            GameAchievementTileViewModel found = null;
            while (node is not null)
            {
                if (node is FrameworkElement fe && fe.DataContext is GameAchievementTileViewModel t)
                {
                    found = t;
                    element = fe;
                }
                else if (found is not null)
                {
                    break;
                }
                // Unlike IsWithinButton, this does not fall back to the logical parent when a
                // visual's parent is null.
                node = (node is Visual || node is System.Windows.Media.Media3D.Visual3D) ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node);
            }
            return found;
        }

        /// <summary>
        /// Turns the vertical wheel into horizontal scrolling. One wheel-up notch (Delta +120)
        /// lowers the offset by 120, which moves the strip left.
        /// </summary>
        private void BadgeScroller_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is not ScrollViewer sv)
            {
                sv = FindDescendantScrollViewer(sender as DependencyObject);
            }
            if (sv != null)
            {
                sv.ScrollToHorizontalOffset(sv.HorizontalOffset - e.Delta);
                // Marked handled so an outer scroll viewer does not also scroll vertically.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Depth-first search in child order that includes root itself and returns null when no
        /// ScrollViewer is found.
        /// </summary>
        private static ScrollViewer FindDescendantScrollViewer(DependencyObject root)
        {
            if (root == null) return null;
            if (root is ScrollViewer sv) return sv;
            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                var found = FindDescendantScrollViewer(VisualTreeHelper.GetChild(root, i));
                if (found != null) return found;
            }
            return null;
        }

        private void SteamPublicHelpLink_Click(object sender, RoutedEventArgs e)
        {
            try { Services.Help.HelpWindowController.Instance.Open(SteamPrivacyHelpArticleId); } catch { }
        }

        private void TileBorder_ContextMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
        {
            var border = sender as System.Windows.FrameworkElement;
            var tile = border?.DataContext as GameAchievementTileViewModel;
            // Only hidden, unearned, non-skeleton tiles get the menu. Setting Handled cancels it
            // for every other tile.
            bool applicable = tile != null && !tile.IsSkeleton && tile.IsHidden && !tile.IsEarned;
            if (!applicable || border?.ContextMenu == null)
            {
                e.Handled = true;
                return;
            }

            _ctxMenuTile = tile;

            var ctx = border.ContextMenu;
            bool rev = tile.IsRevealed;
            // Example: this tile is revealed and one other tile is still hidden. ShowHidden is
            // collapsed, HideAgain is shown, and ShowAllHidden stays because hasOtherHidden is
            // true.
            bool hasOtherHidden = System.Linq.Enumerable.Any(_vm.Achievements, a => a != null && !ReferenceEquals(a, tile) && a.IsHidden && !a.IsEarned && !a.IsRevealed);
            SetMenuItemVisible(ctx, "ShowHidden", !rev);
            SetMenuItemVisible(ctx, "HideAgain", rev);
            SetMenuItemVisible(ctx, "ShowAllHidden", !rev || hasOtherHidden);
        }

        /// <summary>
        /// Matches items by Tag string and changes only the first match. With no match, the menu is
        /// left as it is.
        /// </summary>
        private static void SetMenuItemVisible(System.Windows.Controls.ContextMenu ctx, string tag, bool visible)
        {
            foreach (var item in ctx.Items)
            {
                if (item is System.Windows.Controls.MenuItem mi && mi.Tag as string == tag)
                {
                    mi.Visibility = visible ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                    return;
                }
            }
        }

        private GameAchievementTileViewModel ResolveMenuTile(object sender)
        {
            // The tile comes from the menu's placement target when possible, so the target element
            // is used even if _ctxMenuTile is stale.
            if (sender is System.Windows.Controls.MenuItem mi &&
                mi.Parent is System.Windows.Controls.ContextMenu ctx &&
                ctx.PlacementTarget is System.Windows.FrameworkElement fe &&
                fe.DataContext is GameAchievementTileViewModel t)
                return t;
            return _ctxMenuTile;
        }

        private void ShowHiddenMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Failures from the view model are swallowed so menu clicks never throw.
            try { _vm.SetTileRevealed(ResolveMenuTile(sender), true); } catch { }
        }

        private void HideAgainMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try { _vm.SetTileRevealed(ResolveMenuTile(sender), false); } catch { }
        }

        private void ShowAllHiddenMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try { _vm.RevealAllHidden(); } catch { }
        }
    }
}
