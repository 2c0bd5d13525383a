using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using EvmeRen.Controls.Rooms;
using EvmeRen.Models.Career;
using EvmeRen.Services.Career;
using EvmeRen.ViewModels.Pages;

namespace EvmeRen.Views.Pages.CareerTabs
{
    // Career Trophy Case. Its DataContext is CareerProfilePageViewModel.
    public partial class CareerTrophyCaseTab : UserControl
    {
        private static readonly TimeSpan HoldTime = TimeSpan.FromMilliseconds(1750);

        // Armory drag: slot by slot.
        private const double DragHandleHeight = 58;
        private const double DragThreshold = 4;
        private ContentPresenter? _dragContainer;
        private ArtifactSetDragState? _drag;

        // Spotlight metrics for the reveal, plus the one artifact record
        // card reused for every click.
        private const double SpotlightRadius = 86;
        private Storyboard? _revealStoryboard;
        private static ToolTip? _heldCard;

        public CareerTrophyCaseTab()
        {
            InitializeComponent();
            // A failure to prime the service must not stop the tab from being built.
            try { ArtifactStatsService.Instance.Prime(); } catch { }
            // Refresh earned-state as the tab appears.
            Loaded += (_, _) => RefreshProgress();
            IsVisibleChanged += (_, e) =>
            {
                // The refresh runs only when the tab becomes visible, not when it is hidden.
                if (Equals(e.NewValue, true)) RefreshProgress();
            };
            // Fresh progress whenever a tooltip opens.
            AddHandler(ToolTipOpeningEvent,
                new ToolTipEventHandler((_, _) => RefreshProgress()), true);
            RefreshProgress();
        }

        private static void RefreshProgress()
        {
            try { ArtifactProgressService.Instance.Refresh(); } catch { }
        }

        // ---------- Armory: drag the artifact sets into any order ----------

        private FurnitureReorderPanel? FurniturePanel
            => FindPanel(FurnitureList) as FurnitureReorderPanel;

        // Search the visual tree by type, no deep template path to match.
        private static DependencyObject? FindPanel(DependencyObject? node)
        {
            if (node == null) return null;
            int count = VisualTreeHelper.GetChildrenCount(node);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(node, i);
                if (child is FurnitureReorderPanel panel) return panel;
                DependencyObject? found = FindPanel(child);
                if (found != null) return found;
            }
            return null;
        }

        private void FurnitureList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                FurnitureReorderPanel? panel = FurniturePanel;
                if (panel == null) return;

                ContentPresenter? container = ContainerUnder(e.OriginalSource as DependencyObject);
                if (container == null) return;
                // Only the tile's top strip is the drag handle.
                if (e.GetPosition(container).Y > DragHandleHeight) return;

                int i = FurnitureList.Items.IndexOf(container.Content);
                // The press is ignored when the item has no arranged slot yet, because the slot
                // lists can be shorter than the items.
                if (i < 0 || i >= panel.SlotTops.Count) return;

                TranslateTransform? transform = FurnitureReorderPanel.EnsureTranslate(container);
                if (transform == null) return;

                _dragContainer = container;
                _drag = new ArtifactSetDragState
                {
                    Item = container.Content,
                    StartMouseY = e.GetPosition(panel).Y,
                    StartArrangedY = panel.SlotTops[i],
                    Transform = transform,
                    OriginalZ = Panel.GetZIndex(container)
                };
            }
            catch { EndDrag(); }
        }

        private void FurnitureList_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_drag == null || _dragContainer == null) return;
            // The button was released where no mouse-up arrived here, for example before capture
            // was taken, so the stale drag is dropped.
            if (e.LeftButton != MouseButtonState.Pressed) { EndDrag(); return; }

            try
            {
                FurnitureReorderPanel? panel = FurniturePanel;
                if (panel == null) return;

                double mouseY = e.GetPosition(panel).Y;
                double delta = mouseY - _drag.StartMouseY;

                if (!_drag.Started)
                {
                    // Moves under 4 pixels keep this a click, so mouse-up opens the record card
                    // instead of reordering.
                    if (Math.Abs(delta) < DragThreshold) return;
                    _drag.Started = true;
                    panel.DraggedChild = _dragContainer;
                    // The held tile is raised above its siblings while it moves over them. Its
                    // original z-order is kept in the drag state and restored on drop.
                    Panel.SetZIndex(_dragContainer, 999);
                    _dragContainer.Opacity = 0.94;
                    // Capture keeps move and up events coming when the cursor leaves the list
                    // during the drag.
                    Mouse.Capture(FurnitureList);
                }

                int idx = FurnitureList.Items.IndexOf(_drag.Item);
                if (idx < 0 || idx >= panel.SlotTops.Count) return;

                // The held tile's wanted top is its top at press time plus the cursor travel. It
                // does not use the slot it sits in now, so it stays under the cursor after the set
                // is moved to a new slot.
                double target = _drag.StartArrangedY + delta;
                // Continuous motion, not an ease chase: drop the layout
                // animation's hold so the transform follows the cursor 1:1.
                _drag.Transform.BeginAnimation(TranslateTransform.YProperty, null);
                // The offset is measured from the tile's current slot top. For example, a set
                // pressed in a slot whose top is 120, with the cursor down 70, has a target of 190
                // and an offset of 70. Once the set moves to a slot whose top is 180, the offset
                // on the next move becomes 10.
                _drag.Transform.Y = target - panel.SlotTops[idx];

                // The tile's middle point, not the cursor, decides the slot, so a swap happens
                // once half the tile has crossed into its neighbour.
                int targetIndex = TargetIndexFor(panel,
                    target + panel.SlotHeights[idx] / 2, idx);
                if (targetIndex != idx && targetIndex >= 0
                    && targetIndex < FurnitureList.Items.Count)
                    MoveSet(idx, targetIndex);
            }
            catch { EndDrag(); }
        }

        private void FurnitureList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Started has to be read before EndDrag, because EndDrag clears the drag state.
            bool dragged = _drag?.Started == true;
            EndDrag();
            // A plain click (no drag) opens the record card.
            if (!dragged) OpenRecordCardForClick(e.OriginalSource as DependencyObject);
        }

        private static int TargetIndexFor(
            FurnitureReorderPanel panel, double heldCenter, int currentIndex)
        {
            for (int j = 0; j < panel.SlotTops.Count; j++)
            {
                double top = panel.SlotTops[j];
                double bottom = top + panel.SlotHeights[j];
                if (heldCenter >= top && heldCenter < bottom) return j;
            }
            if (panel.SlotTops.Count == 0) return currentIndex;
            // A middle point past every slot sticks to the nearer end: above the first slot gives
            // 0, and anything else gives the last index.
            return heldCenter < panel.SlotTops[0] ? 0 : panel.SlotTops.Count - 1;
        }

        // Reorder through the view model's collection.
        private void MoveSet(int from, int to)
        {
            if (DataContext is not CareerProfilePageViewModel vm) return;
            var sets = vm.ArmorySets;
            if (from < 0 || from >= sets.Count || to < 0 || to >= sets.Count || from == to) return;
            // Move keeps the same objects and raises a move notification, so the panel rearranges
            // the tiles without rebuilding them.
            sets.Move(from, to);
        }

        private void EndDrag()
        {
            // The fields are cleared before any other work. Releasing capture or calling back into
            // this code then sees no drag in progress, so the drag cannot end twice.
            ContentPresenter? container = _dragContainer;
            ArtifactSetDragState? state = _drag;
            _dragContainer = null;
            _drag = null;

            try
            {
                FurnitureReorderPanel? panel = FurniturePanel;
                if (panel != null) panel.DraggedChild = null;
                if (container == null || state == null) return;

                // Capture is released even if the drag never started. Capture is only taken once
                // the threshold is crossed.
                Mouse.Capture(null);
                container.Opacity = 1;
                Panel.SetZIndex(container, state.OriginalZ);

                if (state.Started)
                {
                    // The animation has no From value, so the settle runs from wherever the tile
                    // was dropped back to 0.
                    var settle = new DoubleAnimation(0, TimeSpan.FromMilliseconds(200))
                    {
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                        FillBehavior = FillBehavior.Stop
                    };
                    TranslateTransform transform = state.Transform;
                    // With FillBehavior.Stop, the property falls back to its base value when the
                    // settle ends. The handler clears the animation and sets the base value to 0
                    // so the tile does not jump back to the last drag offset.
                    settle.Completed += (_, _) =>
                    {
                        transform.BeginAnimation(TranslateTransform.YProperty, null);
                        transform.Y = 0;
                    };
                    transform.BeginAnimation(TranslateTransform.YProperty, settle);
                    // The order is saved only after a real drag. A click does not rewrite the
                    // layout.
                    PersistRoomLayout();
                }
            }
            catch { }
        }

        // The armory durably holds the sets' order through their ids.
        private void PersistRoomLayout()
        {
            try
            {
                if (DataContext is not CareerProfilePageViewModel vm) return;
                var ids = new List<string>();
                // Ids are saved in the collection's current order. That order is the full saved
                // layout for the armory.
                foreach (ArtifactSet set in vm.ArmorySets) ids.Add(set.Id);
                RoomLayoutStore.Instance.SaveOrder(TrophyRoomId.Armory.ToString(), ids);
            }
            catch { /* layout not saved; recoverable next drag */ }
        }

        // The nearest tile container under the node, bounded so a stray
        // source can never walk the whole tree.
        private ContentPresenter? ContainerUnder(DependencyObject? node)
        {
            int guard = 0;
            // The walk stops after 40 steps and returns null.
            while (node != null && guard++ < 40)
            {
                if (node is ContentPresenter container && container.Content is ArtifactSet)
                    return container;
                // Visuals are walked through their visual parent. Other nodes, such as text
                // elements, only have a logical parent.
                node = node is Visual || node is Visual3D
                    ? VisualTreeHelper.GetParent(node)
                    : LogicalTreeHelper.GetParent(node);
            }
            return null;
        }

        // ---------- Reveal an artifact ----------

        // Open the room holding the artifact, then spotlight its tile.
        public void RevealObject(string artKey)
        {
            if (string.IsNullOrWhiteSpace(artKey)) return;
            try
            {
                OpenRoomFor(artKey);
                // Let the room's tiles materialize before jumping to one.
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => ScrollAndReveal(artKey)));
            }
            catch { /* never crash the career tab over a search hit */ }
        }

        private void OpenRoomFor(string artKey)
        {
            if (DataContext is not CareerProfilePageViewModel vm) return;
            // Only the Armory holds artifacts.
            TrophyRoomId room = TrophyRoomId.Armory;
            if (vm.ActiveRoom == room) return;
            vm.OpenRoom(room);
        }

        // Scroll the artifact's tile into view, then spotlight it.
        private void ScrollAndReveal(string artKey)
        {
            try
            {
                FrameworkElement? tile = FindObjectTile(artKey);
                if (tile == null) return;
                tile.BringIntoView();

                // Next dispatcher turn: position the overlay over the tile now.
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => PositionAndRun(tile)));
            }
            catch { }
        }

        // A plain click on a case tile opens its record card, only when the
        // tile has a tooltip.
        private void OpenRecordCardForClick(DependencyObject? clicked)
        {
            try
            {
                DependencyObject? node = clicked;
                for (int guard = 0; node != null && guard++ < 24; node = node is Visual || node is Visual3D
                    ? VisualTreeHelper.GetParent(node)
                    : LogicalTreeHelper.GetParent(node))
                {
                    if (node is FrameworkElement element
                        && element.DataContext is ArtifactSlot
                        && element.ToolTip is ToolTip)
                    {
                        ShowRecordCardFor(element);
                        return;
                    }
                }
            }
            catch { /* no card this click */ }
        }

        // Open one shared card (a ToolTip held open by hand) for the nearest
        // artifact slot, placed to the right of its element.
        private static void ShowRecordCardFor(FrameworkElement tile)
        {
            // Fresh earned-state at the moment of reading.
            RefreshProgress();
            try
            {
                DependencyObject? node = tile;
                // This walk starts at the element itself, follows visual parents only, and gives
                // up after 12 steps.
                for (int guard = 0; node != null && guard++ < 12; node = VisualTreeHelper.GetParent(node))
                {
                    if (node is FrameworkElement fe && fe.DataContext is ArtifactSlot slot)
                    {
                        // The card is static, so one card is shared by every instance of this tab.
                        // Opening it for a new tile replaces whatever it showed before.
                        _heldCard ??= new ToolTip
                        {
                            Style = Application.Current?.TryFindResource("ArtifactRecordCard") as Style,
                            StaysOpen = false
                        };
                        // Close first: a second click while open must not
                        // queue a reshow behind the close.
                        _heldCard.IsOpen = false;
                        // Both DataContext and Content are set to the slot, so the card style can
                        // bind either way.
                        _heldCard.DataContext = slot;
                        _heldCard.Content = slot;
                        _heldCard.PlacementTarget = fe;
                        _heldCard.Placement = System.Windows.Controls.Primitives.PlacementMode.Right;
                        _heldCard.HorizontalOffset = 10;
                        _heldCard.IsOpen = true;
                        return;
                    }
                }
            }
            catch { /* no card this click */ }
        }

        // The visible tile whose artifact or trinket carries the key; the
        // key is compared with its "Trinket." prefix.
        private FrameworkElement? FindObjectTile(string artKey)
        {
            // Both forms of the key work. For example, "Sword" and "Trinket.Sword" both search for
            // "Trinket.Sword". Artifact keys are compared against this prefixed form too.
            string trinketKey = artKey.StartsWith("Trinket.", StringComparison.Ordinal)
                ? artKey : "Trinket." + artKey;
            return FindTileIn(TabRoot, trinketKey, 0);
        }

        private static FrameworkElement? FindTileIn(DependencyObject? node, string key, int depth)
        {
            // The depth cap limits the search to 40 levels below TabRoot.
            if (node == null || depth > 40) return null;
            int count = VisualTreeHelper.GetChildrenCount(node);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(node, i);
                // Elements with zero size are skipped, so collapsed or not yet arranged copies of
                // a tile are never chosen.
                if (child is FrameworkElement fe
                    && fe.ActualWidth > 0 && fe.ActualHeight > 0
                    && MatchesArtifact(fe.DataContext, key))
                {
                    return fe;
                }
                FrameworkElement? found = FindTileIn(child, key, depth + 1);
                if (found != null) return found;
            }
            return null;
        }

        private static bool MatchesArtifact(object? dataContext, string key)
            => dataContext switch
            {
                ArtifactSlot slot => string.Equals(slot.ArtKey, key, StringComparison.Ordinal),
                TrophyTrinketSlot trinket => string.Equals(trinket.IconKey, key, StringComparison.Ordinal),
                _ => false
            };

        // Place the spotlight and label over the tile's position, then run
        // the reveal sequence.
        private void PositionAndRun(FrameworkElement tile)
        {
            try
            {
                if (TabRoot == null || RevealOverlay == null) return;
                // Before the first layout the host has no size, and there is nothing to place the
                // overlay over.
                if (TabRoot.ActualWidth <= 0 || TabRoot.ActualHeight <= 0) return;

                // Where the tile actually is within the host.
                GeneralTransform transform = tile.TransformToAncestor(TabRoot);
                // This is the tile's top-left corner in TabRoot coordinates, after any scrolling
                // and transforms.
                var origin = transform.Transform(new Point(0, 0));
                double cx = origin.X + tile.ActualWidth / 2.0;
                double cy = origin.Y + tile.ActualHeight / 2.0;

                // Scrim: a hole around the tile area so the label reads
                // against the dim and the tile stays the focal point.
                RevealScrimRect.Rect = new Rect(0, 0, TabRoot.ActualWidth, TabRoot.ActualHeight);
                // The EvenOdd fill cuts this circle out of the full-size rectangle, leaving the
                // tile undimmed.
                RevealHole.Center = new Point(cx, cy);
                RevealHole.RadiusX = SpotlightRadius;
                RevealHole.RadiusY = SpotlightRadius;

                // Reveal ring: centered on the tile.
                RevealRing.Width = 2 * SpotlightRadius;
                RevealRing.Height = 2 * SpotlightRadius;
                RevealRing.Margin = new Thickness(
                    cx - SpotlightRadius, cy - SpotlightRadius, 0, 0);

                // Reveal word: positioned above the tile, its center-x over
                // the tile's center.
                RevealWord.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                double wordW = RevealWord.DesiredSize.Width;
                double wordH = RevealWord.DesiredSize.Height;
                double wordLeft = cx - wordW / 2.0;
                // The word sits 6 pixels above the ring. For example, with cy = 100, a radius of
                // 86 and a word height of 20, the top is -12. That is under 4, so the word moves
                // below the ring to 100 + 86 + 6 = 192.
                double wordTop = cy - SpotlightRadius - wordH - 6;
                if (wordTop < 4) wordTop = cy + SpotlightRadius + 6; // tile too high: label below
                if (wordLeft < 4) wordLeft = 4;
                RevealWord.Margin = new Thickness(wordLeft, wordTop, 0, 0);

                RunSequence(tile);
            }
            catch { HideOverlay(); }
        }

        // The reveal: scrim, ring and word in, a hold, then all out; the
        // record card opens at the end.
        private void RunSequence(FrameworkElement tile)
        {
            // A reveal already running is stopped so the new one starts from scratch. Stopping
            // needs the begin call below to make the storyboard controllable.
            _revealStoryboard?.Stop(this);

            RevealOverlay.Visibility = Visibility.Visible;
            RevealOverlay.Opacity = 0;
            RevealWord.Opacity = 0;
            RevealRing.Opacity = 0;
            // The start values are set by hand as well as by the From values, so nothing shows at
            // rest size in the gap before each delayed animation begins.
            RevealWordScale.ScaleX = 1.5;
            RevealWordScale.ScaleY = 1.5;
            RevealWordShift.Y = -9;
            RevealRingScale.ScaleX = 1.35;
            RevealRingScale.ScaleY = 1.35;

            var sb = new Storyboard();

            // Scrim fade-in.
            Add(sb, RevealOverlay, UIElement.OpacityProperty, 0, 1, 0, 220, null);

            // Reveal ring: pulse-in around the artifact.
            Add(sb, RevealRing, UIElement.OpacityProperty, 0, 1, 120, 180, null);
            var easeOut = new CubicEase { EasingMode = EasingMode.EaseOut };
            AddTransform(sb, RevealRingScale, ScaleTransform.ScaleXProperty, 1.35, 1, 120, 300, easeOut);
            AddTransform(sb, RevealRingScale, ScaleTransform.ScaleYProperty, 1.35, 1, 120, 300, easeOut);

            // Reveal word: scale-in with a small Y rise.
            var backOut = new BackEase
            {
                EasingMode = EasingMode.EaseOut,
                Amplitude = 0.35
            };
            Add(sb, RevealWord, UIElement.OpacityProperty, 0, 1, 180, 160, null);
            AddTransform(sb, RevealWordScale, ScaleTransform.ScaleXProperty, 1.5, 1, 180, 320, backOut);
            AddTransform(sb, RevealWordScale, ScaleTransform.ScaleYProperty, 1.5, 1, 180, 320, backOut);
            AddTransform(sb, RevealWordShift, TranslateTransform.YProperty, -9, 0, 180, 320, backOut);

            // Holding pause (HoldTime), then everything lifts as one.
            double exitBegin = 500 + HoldTime.TotalMilliseconds;
            Add(sb, RevealWord, UIElement.OpacityProperty, 1, 0, exitBegin, 420, null);
            Add(sb, RevealRing, UIElement.OpacityProperty, 1, 0, exitBegin, 420, null);
            Add(sb, RevealOverlay, UIElement.OpacityProperty, 1, 0, exitBegin + 180, 380, null);

            // The card opens only after the overlay is gone, so it is not shown under the scrim. A
            // storyboard that is stopped does not raise Completed, so a reveal that is replaced
            // opens no card.
            sb.Completed += (s, e) =>
            {
                HideOverlay();
                ShowRecordCardFor(tile);
            };

            _revealStoryboard = sb;
            // The second argument makes the storyboard controllable, which the Stop call at the
            // top of this method depends on.
            sb.Begin(this, true);
        }

        private void HideOverlay()
        {
            try
            {
                RevealOverlay.Visibility = Visibility.Collapsed;
                RevealOverlay.Opacity = 0;
            }
            catch { /* shell may be gone mid-reveal */ }
        }

        private static void Add(Storyboard sb, DependencyObject target, DependencyProperty property,
            double from, double to, double beginMs, double durationMs, IEasingFunction? ease)
        {
            var animation = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(durationMs))
            {
                BeginTime = TimeSpan.FromMilliseconds(beginMs),
                EasingFunction = ease
            };
            Storyboard.SetTarget(animation, target);
            Storyboard.SetTargetProperty(animation, new PropertyPath(property));
            sb.Children.Add(animation);
        }

        private static void AddTransform(Storyboard sb, Transform target, DependencyProperty property,
            double from, double to, double beginMs, double durationMs, IEasingFunction? ease)
            => Add(sb, target, property, from, to, beginMs, durationMs, ease);

        // State of one armory drag in progress.
        private sealed class ArtifactSetDragState
        {
            public required object Item { get; init; }
            public required double StartMouseY { get; init; }
            public required double StartArrangedY { get; init; }
            public required TranslateTransform Transform { get; init; }
            /// <summary>
            /// Started stays false until the cursor travels past the drag threshold. Until then, a
            /// mouse-up counts as a click.
            /// </summary>
            public bool Started { get; set; }
            /// <summary>
            /// The z-order before the drag is restored on drop.
            /// </summary>
            public int OriginalZ { get; init; }
        }
    }
}
