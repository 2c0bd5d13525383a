using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.Social;
using EvmeRen.Models.Social;

namespace EvmeRen.Controls.Social
{
    // Global, app-wide emoji picker — a single shared instance is registered as
    // Current once loaded. Any message input can summon it next to itself via
    // Show(); picking an emoji hands it to a callback and closes.
    // Emoji tiles render via EmojiImageRenderer bitmaps, with a plain text glyph
    // as fallback when no bitmap is available.
    public partial class EmojiPicker : UserControl
    {
        /// <summary>
        /// Set on Loaded and never cleared on Unloaded, so it keeps pointing at the last picker
        /// that loaded.
        /// </summary>
        public static EmojiPicker? Current { get; private set; }

        private const double EdgePadding    = 12;
        private const int    MinSearchChars = 1;

        private Action<string>? _onChosen;
        private Window?         _hostWindow;
        private bool            _dismissing;
        /// <summary>
        /// Bumped by every ShowAt and Hide; a pending fade-out whose captured value no longer
        /// matches ignores its Completed callback, so a reopen during the fade is not collapsed.
        /// </summary>
        private int             _generation;
        private string?         _activeCategoryKey;
        /// <summary>
        /// Glyph of the first tile in the current grid (recents first, or first search result);
        /// Enter picks it. Null when the grid is empty.
        /// </summary>
        private string?         _firstGlyph;
        /// <summary>
        /// True while search results replace the sections, so an empty query knows to rebuild the
        /// default layout.
        /// </summary>
        private bool            _showingSearch;

        // Category key → its section header. Lets the rail scroll to any category —
        // including the recents row — entirely in memory.
        private readonly Dictionary<string, FrameworkElement> _sectionAnchors = new(StringComparer.Ordinal);

        // --- Lazy tile rendering ------------------------------------------------
        // Tiles start with a cheap text glyph and are upgraded to their image only
        // once they come near the visible part of the grid while the user scrolls.
        private readonly List<Border> _pendingTiles = new();           // tiles still holding a placeholder
        /// <summary>
        /// With a 300 px viewport, tiles whose top is between -120 and 420 px relative to the
        /// ScrollViewer are upgraded.
        /// </summary>
        private const double LookAheadPixels = 120.0;                  // fetch this far ahead of the viewport

        public EmojiPicker()
        {
            InitializeComponent();
            Loaded   += OnLoaded;
            Unloaded += OnUnloaded;
        }

        // --- Lifecycle ---------------------------------------------------------

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            Current = this;
            // The picker can be re-parented into another window, so the click-outside hook follows
            // whichever window hosts it now.
            var window = Window.GetWindow(this);
            if (window != _hostWindow)
            {
                if (_hostWindow != null)
                    _hostWindow.PreviewMouseDown -= HostWindow_PreviewMouseDown;
                _hostWindow = window;
                if (_hostWindow != null)
                    _hostWindow.PreviewMouseDown += HostWindow_PreviewMouseDown;
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Detaching here keeps the host window from holding the picker alive through its
            // event.
            if (_hostWindow != null)
            {
                _hostWindow.PreviewMouseDown -= HostWindow_PreviewMouseDown;
                _hostWindow = null;
            }
        }

        // --- Public API --------------------------------------------------------

        // Show next to a specific UI element (e.g. the emoji button in a message input).
        // Falls back to centred within the overlay if there is no anchor or it can't be located.
        public void Show(FrameworkElement anchor, Action<string> onChosen)
        {
            // Centred default; stays in effect when the anchor is null or TransformToVisual throws
            // because the anchor is in another visual tree.
            var left = (ActualWidth - Card.Width) / 2;
            var top  = (ActualHeight - Card.Height) / 2;

            if (anchor != null)
            {
                try
                {
                    var transform = anchor.TransformToVisual(this);
                    var anchorPos = transform.Transform(new Point(0, 0));
                    left = anchorPos.X + (anchor.RenderSize.Width - Card.Width) / 2;
                    // 8 px gap above the anchor. Only the top edge is checked before flipping;
                    // ShowAt clamps both axes afterwards.
                    top  = anchorPos.Y - Card.Height - 8; // open above by default
                    if (top < EdgePadding)
                        top = anchorPos.Y + anchor.RenderSize.Height + 8; // flip below if no room above
                }
                catch { }
            }

            ShowAt(left, top, onChosen);
        }

        // Show at an explicit top-left position within this overlay's canvas.
        public void ShowAt(double left, double top, Action<string> onChosen)
        {
            _onChosen = onChosen;
            _dismissing = false;
            // Invalidates any fade-out still running from a previous Hide, so it cannot collapse
            // the reopened picker.
            _generation++;
            // Setting the text fires TextChanged, which may build sections on its own; the flags
            // below are reset afterwards so ShowDefaultSection always rebuilds.
            SearchBox.Text = "";
            _activeCategoryKey = null;
            _showingSearch = false;
            BuildCategoryRail();
            ShowDefaultSection();
            HighlightRail();
            Visibility = Visibility.Visible;
            // Forces layout so ActualWidth/ActualHeight are valid for clamping on the first show.
            UpdateLayout();

            // 1200x800 is used only when layout still reports zero size.
            var boundsW = ActualWidth > 0  ? ActualWidth  : 1200;
            var boundsH = ActualHeight > 0 ? ActualHeight : 800;
            // Keeps the 360x400 card 12 px inside the overlay. On a 1000 px wide overlay, left is
            // limited to 12..628. If the overlay is narrower than the card, Max wins and left
            // becomes 12.
            left = Math.Max(EdgePadding, Math.Min(left, boundsW - Card.Width  - EdgePadding));
            top  = Math.Max(EdgePadding, Math.Min(top,  boundsH - Card.Height - EdgePadding));
            Canvas.SetLeft(Card, left);
            Canvas.SetTop(Card, top);

            AnimateIn();
            SearchBox.Focus();

            // The grid is built synchronously, most of it off screen. Defer the first
            // upgrade pass until the ScrollViewer has measured and arranged the tiles.
            Dispatcher.BeginInvoke(new Action(UpgradeVisibleTiles),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }

        // --- Content -----------------------------------------------------------

        private void ShowDefaultSection()
        {
            Sections.Children.Clear();
            _sectionAnchors.Clear();
            // Old tiles are dropped from the pending list along with the grid, so no upgrade pass
            // touches detached elements.
            _pendingTiles.Clear();
            _firstGlyph = null;

            var recents = RecentEmojiStore.Recent;
            if (recents.Count > 0)
                AddSection("recent", LocalizationManager.Tr("Recent"),
                    recents.Select(g => EmojiCatalog.ByGlyph(g)
                        ?? new EmojiEntry { Glyph = g }).ToList());

            foreach (var cat in EmojiCatalog.Categories)
                AddSection(cat.Key, cat.DisplayName, cat.Emoji);

            EmptyState.Visibility  = Visibility.Collapsed;
            GridScroll.Visibility  = Visibility.Visible;
            GridScroll.ScrollToTop();

            // Keeps a category chosen from the rail; otherwise highlights recents, or the first
            // category when there are none.
            if (_activeCategoryKey == null)
                _activeCategoryKey = recents.Count > 0 ? "recent"
                    : EmojiCatalog.Categories.FirstOrDefault()?.Key;
        }

        private void AddSection(string key, string? header, IReadOnlyList<EmojiEntry> entries)
        {
            // Empty sections add no header or anchor, so the rail button for that key scrolls
            // nowhere.
            if (entries == null || entries.Count == 0) return;

            var headerText = new TextBlock
            {
                Text       = (header ?? "").ToUpperInvariant(),
                Foreground = new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88)),
                FontSize   = 10,
                FontFamily = new FontFamily("Segoe UI"),
                FontWeight = FontWeights.SemiBold,
                Margin     = new Thickness(4, 6, 0, 6)
            };
            Sections.Children.Add(headerText);
            // A duplicate key replaces the earlier anchor; the last section with that key wins.
            _sectionAnchors[key] = headerText;

            var wrap = new WrapPanel { Orientation = Orientation.Horizontal, ItemWidth = 38, ItemHeight = 34 };
            foreach (var entry in entries)
            {
                // Only the first entry of the first non-empty section sets it.
                _firstGlyph ??= entry.Glyph;
                wrap.Children.Add(BuildEmojiTile(entry.Glyph));
            }
            Sections.Children.Add(wrap);
        }

        private void ScrollToSection(string key)
        {
            if (!_sectionAnchors.TryGetValue(key, out var anchor)) return;
            // BringIntoView scrolls the ScrollViewer until the header is visible; exceptions are
            // ignored so a rail click never throws.
            try { anchor.BringIntoView(); } catch { }
        }

        private void BuildCategoryRail()
        {
            CategoryRail.Children.Clear();
            // The recents button always appears, even when there is no recents section to scroll
            // to.
            CategoryRail.Children.Add(BuildRailButton("recent", "🕑", LocalizationManager.Tr("Recent")));
            foreach (var cat in EmojiCatalog.Categories)
                CategoryRail.Children.Add(BuildRailButton(cat.Key, cat.Icon, cat.DisplayName));
        }

        private Border BuildRailButton(string key, string icon, string tooltip)
        {
            var btn = new Border
            {
                Width        = 32,
                Height       = 26,
                CornerRadius = new CornerRadius(6),
                Background   = Brushes.Transparent,
                Child        = BuildGlyphVisual(icon, 18),
                Cursor       = Cursors.Hand,
                ToolTip      = tooltip,
                Tag          = key
            };
            btn.MouseLeftButtonUp += (_, e) =>
            {
                // Handled so the click stays entirely inside the picker.
                e.Handled = true;

                // Read before clearing, because clearing triggers a rebuild through TextChanged.
                var wasSearching = SearchBox.Text.Length > 0;
                // Clearing the box fires TextChanged, which restores the default
                // sections when leaving a search.
                SearchBox.Text = "";
                _activeCategoryKey = key;
                // Rebuilds directly only when TextChanged will not: no search was active and the
                // grid is empty.
                if (!wasSearching && Sections.Children.Count == 0)
                    ShowDefaultSection();
                ScrollToSection(key);
                HighlightRail();
            };
            return btn;
        }

        private static FrameworkElement BuildGlyphVisual(string glyph, int size)
        {
            var src = EmojiImageRenderer.Get(glyph, size);
            if (src == null)
                return BuildTextGlyph(glyph, size); // text fallback when no bitmap is available
            var image = new Image
            {
                Source                = src,
                Width                 = size,
                Height                = size,
                Stretch               = Stretch.Uniform,
                HorizontalAlignment   = HorizontalAlignment.Center,
                VerticalAlignment     = VerticalAlignment.Center
            };
            image.SnapsToDevicePixels = true;
            return image;
        }

        // Plain-emoji fallback shape — used when the renderer can't supply a bitmap
        // and as the placeholder for tiles not yet scrolled into view.
        private static TextBlock BuildTextGlyph(string glyph, int size) => new TextBlock
        {
            Text                = glyph,
            FontFamily          = new FontFamily("Segoe UI Emoji"),
            FontSize            = size * 0.86,
            Foreground          = new SolidColorBrush(Color.FromRgb(0xEC, 0xEC, 0xEC)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment   = VerticalAlignment.Center
        };

        // --- Viewport-only tile upgrades -----------------------------------------

        // Builds the real image visual for the tiles scrolled into view, dropping
        // them from the pending list. Runs on every scroll notification.
        private void UpgradeVisibleTiles()
        {
            if (_pendingTiles.Count == 0 || GridScroll.ActualHeight <= 0) return;

            const double top    = -LookAheadPixels;
            var          bottom = GridScroll.ActualHeight + LookAheadPixels;

            // Iterates backwards so RemoveAt does not shift entries still to be visited.
            for (var i = _pendingTiles.Count - 1; i >= 0; i--)
            {
                var tile = _pendingTiles[i];
                // Hidden tiles (collapsed grid, hidden picker) stay pending for a later pass.
                if (!tile.IsVisible) continue; // not shown right now

                double y;
                try { y = tile.TransformToAncestor(GridScroll).Transform(new Point(0, 0)).Y; }
                catch { continue; } // not in this visual tree yet; caught on the next pass

                // Tile rectangle versus the extended viewport; the test is inclusive at both
                // edges.
                if (y > bottom || y + tile.Height < top) continue;

                if (tile.Tag is string glyph && !string.IsNullOrEmpty(glyph))
                    tile.Child = BuildGlyphVisual(glyph, 24);
                _pendingTiles.RemoveAt(i);
                // Keep tile.Tag — it's the emoji's identity, not the pending marker.
            }
        }

        private void GridScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
            => UpgradeVisibleTiles();

        private void HighlightRail()
        {
            foreach (var child in CategoryRail.Children)
            {
                if (child is not Border b) continue;
                var isActive = string.Equals(b.Tag as string, _activeCategoryKey, StringComparison.Ordinal);
                b.Background = isActive
                    ? new SolidColorBrush(Color.FromRgb(0x14, 0x3A, 0x22))
                    : Brushes.Transparent;
            }
        }

        // Search results bypass the category sections entirely — one flat wrap grid.
        private void RenderGrid(string headerText, IReadOnlyList<EmojiEntry> entries)
        {
            Sections.Children.Clear();
            _sectionAnchors.Clear();
            _pendingTiles.Clear();
            _firstGlyph = null;
            AddSection("results", headerText, entries);

            var empty = entries.Count == 0;
            EmptyState.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            GridScroll.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
            GridScroll.ScrollToTop();
        }

        private Border BuildEmojiTile(string glyph)
        {
            var tile = new Border
            {
                Width        = 34,
                Height       = 30,
                CornerRadius = new CornerRadius(6),
                Background   = Brushes.Transparent,
                Child        = BuildTextGlyph(glyph, 24), // cheap placeholder until the tile is scrolled into view
                Cursor       = Cursors.Hand,
                Tag          = glyph // read back by UpgradeVisibleTiles
            };
            _pendingTiles.Add(tile);
            tile.MouseEnter += (_, _) =>
                tile.Background = new SolidColorBrush(Color.FromRgb(0x2A, 0x2A, 0x2A));
            tile.MouseLeave += (_, _) =>
                tile.Background = Brushes.Transparent;
            tile.MouseLeftButtonUp += (_, e) =>
            {
                // Handled so the click doesn't bubble to the card/overlay dismiss handlers.
                e.Handled = true;
                Choose(glyph);
            };
            return tile;
        }

        private void Choose(string glyph)
        {
            // Capture before Hide(), whose fade-out clears _onChosen when it completes.
            var callback = _onChosen;
            // Recorded before closing, so the next ShowAt lists it in recents.
            RecentEmojiStore.Note(glyph);
            Hide();
            // Callback errors are swallowed; the picker is already closing either way.
            try { callback?.Invoke(glyph); } catch { }
        }

        // --- Interactions ------------------------------------------------------

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var query = SearchBox.Text ?? "";
            SearchWatermark.Visibility = query.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

            // With MinSearchChars = 1, a query of only spaces counts as empty.
            if (query.Trim().Length < MinSearchChars)
            {
                // An empty query goes back to the default sectioned layout, rebuilt
                // only when leaving a search or when nothing is shown yet.
                if (_showingSearch || Sections.Children.Count == 0)
                {
                    _showingSearch = false;
                    ShowDefaultSection();
                }
                HighlightRail();
                return;
            }
            _showingSearch = true;

            // No rail category matches a flat result list.
            _activeCategoryKey = null;
            HighlightRail();
            RenderGrid(LocalizationManager.Tr("Search results"), EmojiCatalog.Search(query));
        }

        private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Hide();
                return;
            }

            // Enter picks the first visible emoji.
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                if (!string.IsNullOrEmpty(_firstGlyph))
                    Choose(_firstGlyph);
            }
        }

        // --- Animations --------------------------------------------------------

        private void AnimateIn()
        {
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            Card.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(140)) { EasingFunction = ease });
            var scaleAnim = new DoubleAnimation(0.94, 1, TimeSpan.FromMilliseconds(160)) { EasingFunction = ease };
            CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnim);
            CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnim);
        }

        public void Hide()
        {
            // A second Hide during the fade, or a Hide while already hidden, collapses at once
            // without animating.
            if (_dismissing || Visibility != Visibility.Visible)
            {
                Visibility = Visibility.Collapsed;
                return;
            }
            _dismissing = true;
            var gen = ++_generation;

            var ease = new CubicEase { EasingMode = EasingMode.EaseIn };
            // Fades from the current opacity, so closing during the open animation does not jump.
            var anim = new DoubleAnimation(Card.Opacity, 0, TimeSpan.FromMilliseconds(110)) { EasingFunction = ease };
            anim.Completed += (_, _) =>
            {
                // Stale completion from a fade that a newer ShowAt or Hide has superseded.
                if (gen != _generation) return;
                // Detach the live animations before setting the resting values,
                // otherwise they would keep overriding them.
                Card.BeginAnimation(OpacityProperty, null);
                CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                Card.Opacity      = 0;
                CardScale.ScaleX  = 0.94;
                CardScale.ScaleY  = 0.94;
                Visibility = Visibility.Collapsed;
                _dismissing = false;
                // Cleared only after the fade, so Choose must capture it beforehand.
                _onChosen   = null;
            };
            Card.BeginAnimation(OpacityProperty, anim);
        }

        // --- Click-outside detection -------------------------------------------

        private void HostWindow_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Ignores clicks while hidden or already fading out.
            if (Visibility != Visibility.Visible || _dismissing) return;

            // OriginalSource is the element actually clicked; walk it up to see
            // whether the click landed inside the card.
            if (e.OriginalSource is DependencyObject src && IsDescendantOf(src, Card)) return;

            Hide();
        }

        private void Card_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Swallow clicks on the card surface so they don't bubble further.
            e.Handled = true;
        }

        private static bool IsDescendantOf(DependencyObject node, DependencyObject ancestor)
        {
            while (node != null)
            {
                if (node == ancestor) return true;
                // Content elements such as Run are not Visuals; the logical parent continues the
                // walk for them.
                node = node is Visual or System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(node)
                    : LogicalTreeHelper.GetParent(node);
            }
            return false;
        }
    }
}
