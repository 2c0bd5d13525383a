/*
 * Attached properties let markup give any FrameworkElement mouse dragging on a Canvas and a
 * SizeAdorner. Setting IsDraggable hooks Loaded and left-button-down. A press records the pointer
 * position in the parent's coordinates and the element's Canvas.Left/Top, then captures the mouse
 * and subscribes move, button-up and lost-capture handlers, which are unhooked when the drag ends.
 * Drag state lives in static fields, so at most one element is dragged at a time. Setting
 * IsResizable adds the adorner once the element is loaded and removes it on unload or when the
 * property is cleared. A completed drag raises the static ContainerPositionChanged event.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Attached behavior for making UI elements draggable and resizable.
    /// Supports mouse-based dragging and resizing with adorner selection handles.
    /// </summary>
    public static class DragAndResizeBehavior
    {
        // Grid snap size for positioning
        private const double GridSnapSize = 10;

        /// <summary>
        /// Event raised when any container's position changes due to dragging.
        /// </summary>
        public static event EventHandler ContainerPositionChanged;

        /// <summary>
        /// Notifies subscribers that a container position has changed.
        /// </summary>
        public static void NotifyContainerPositionChanged()
        {
            // The sender is null because the event is static, and the arguments are empty, so
            // handlers are not told which element moved.
            ContainerPositionChanged?.Invoke(null, EventArgs.Empty);
        }

        // Dependency properties
        public static readonly DependencyProperty IsDraggableProperty =
            DependencyProperty.RegisterAttached(
                "IsDraggable",
                typeof(bool),
                typeof(DragAndResizeBehavior),
                new PropertyMetadata(false, OnIsDraggableChanged));

        public static readonly DependencyProperty IsResizableProperty =
            DependencyProperty.RegisterAttached(
                "IsResizable",
                typeof(bool),
                typeof(DragAndResizeBehavior),
                new PropertyMetadata(false, OnIsResizableChanged));

        /// <summary>
        /// Defaults to an empty string. The name labels the element in the drag log line, and
        /// Element_Loaded checks it to skip seeding Canvas coordinates for GameDetailsMiddleColumn.
        /// </summary>
        public static readonly DependencyProperty ContainerNameProperty =
            DependencyProperty.RegisterAttached(
                "ContainerName",
                typeof(string),
                typeof(DragAndResizeBehavior),
                new PropertyMetadata(string.Empty));

        #region IsDraggable

        public static bool GetIsDraggable(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsDraggableProperty);
        }

        public static void SetIsDraggable(DependencyObject obj, bool value)
        {
            obj.SetValue(IsDraggableProperty, value);
        }

        private static void OnIsDraggableChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is FrameworkElement element)
            {
                if ((bool)e.NewValue)
                {
                    // A property-changed callback runs only when the value actually changes, so
                    // setting true again does not add a second pair of handlers.
                    element.Loaded += Element_Loaded;
                    element.MouseLeftButtonDown += Element_MouseLeftButtonDown;
                }
                else
                {
                    element.Loaded -= Element_Loaded;
                    element.MouseLeftButtonDown -= Element_MouseLeftButtonDown;
                }
            }
        }

        #endregion

        #region IsResizable

        public static bool GetIsResizable(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsResizableProperty);
        }

        public static void SetIsResizable(DependencyObject obj, bool value)
        {
            obj.SetValue(IsResizableProperty, value);
        }

        private static void OnIsResizableChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is FrameworkElement element)
            {
                if ((bool)e.NewValue)
                {
                    element.Loaded += Element_Loaded;
                    // An element that is already loaded gets no Loaded event until it reloads, so
                    // the adorner is added now. The -= before += keeps a single Unloaded
                    // subscription.
                    if (element.IsLoaded)
                    {
                        AddAdorner(element);
                        element.Unloaded -= Element_Unloaded;
                        element.Unloaded += Element_Unloaded;
                    }
                }
                else
                {
                    // Element_Loaded stays subscribed here, but it re-reads IsResizable, so a
                    // later load adds no adorner.
                    element.Unloaded -= Element_Unloaded;
                    RemoveAdorner(element);
                }
            }
        }

        #endregion

        #region ContainerName

        public static string GetContainerName(DependencyObject obj)
        {
            return (string)obj.GetValue(ContainerNameProperty);
        }

        public static void SetContainerName(DependencyObject obj, string value)
        {
            obj.SetValue(ContainerNameProperty, value);
        }

        #endregion

        #region Element Lifecycle

        private static void Element_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element)
            {
                // Both behaviors share this handler, so resizing is checked again rather than
                // assumed.
                if (GetIsResizable(element))
                {
                    AddAdorner(element);
                    element.Unloaded += Element_Unloaded;
                }

                // Ensure element has Canvas attached properties, but skip for the middle column container
                if (element.Parent is Canvas canvas)
                {
                    string containerName = GetContainerName(element);
                    if (containerName != "GameDetailsMiddleColumn")
                    {
                        // Canvas.GetLeft/GetTop return NaN when unset. A drag adds deltas to these
                        // values, and NaN plus any delta stays NaN, so the element would never
                        // move. Seeding happens only when both are unset.
                        if (double.IsNaN(Canvas.GetLeft(element)) && double.IsNaN(Canvas.GetTop(element)))
                        {
                            Canvas.SetLeft(element, 0);
                            Canvas.SetTop(element, 0);
                        }
                    }
                }
            }
        }

        private static void Element_Unloaded(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element)
            {
                // The handler detaches itself, so a later reload re-adds the adorner through
                // Element_Loaded.
                RemoveAdorner(element);
                element.Unloaded -= Element_Unloaded;
            }
        }

        #endregion

        #region Adorner Management

        private static void AddAdorner(FrameworkElement element)
        {
            // The layer is null when no adorner layer exists above the element, and then nothing
            // is added.
            var adornerLayer = AdornerLayer.GetAdornerLayer(element);
            if (adornerLayer != null)
            {
                // Clearing first keeps at most one SizeAdorner per element, even when AddAdorner
                // runs more than once.
                RemoveAdorner(element);
                var adorner = new SizeAdorner(element);
                adornerLayer.Add(adorner);
            }
        }

        private static void RemoveAdorner(FrameworkElement element)
        {
            var adornerLayer = AdornerLayer.GetAdornerLayer(element);
            if (adornerLayer != null)
            {
                // Null is returned when the element has no adorners. Only SizeAdorner instances
                // are removed, so other adorners on the element are left alone.
                var adorners = adornerLayer.GetAdorners(element);
                if (adorners != null)
                {
                    foreach (var adorner in adorners)
                    {
                        if (adorner is SizeAdorner)
                        {
                            adornerLayer.Remove(adorner);
                        }
                    }
                }
            }
        }

        #endregion

        #region Drag Handling

        /// <summary>
        /// These are shared by every draggable element and hold the single drag in progress between
        /// the down, move and up handlers.
        /// </summary>
        private static bool _isDragging = false;
        private static Point _dragStartPoint;
        private static double _originalLeft;
        private static double _originalTop;
        private static FrameworkElement _draggedElement;

        private static void Element_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement element && GetIsDraggable(element))
            {
                _isDragging = true;
                _draggedElement = element;
                // The start point is measured against the parent rather than the element, because
                // the element itself moves during the drag and positions relative to it would
                // shift.
                _dragStartPoint = e.GetPosition(element.Parent as FrameworkElement);
                _originalLeft = Canvas.GetLeft(element);
                _originalTop = Canvas.GetTop(element);
                
                // Capture keeps move and up events coming to this element even after the cursor
                // leaves it. Marking the event handled stops the press from reaching ancestors.
                element.CaptureMouse();
                element.MouseMove += Element_MouseMove;
                element.MouseLeftButtonUp += Element_MouseLeftButtonUp;
                element.LostMouseCapture += Element_LostMouseCapture;
                
                e.Handled = true;
            }
        }

        private static void Element_MouseMove(object sender, MouseEventArgs e)
        {
            if (_isDragging && _draggedElement != null)
            {
                var parent = _draggedElement.Parent as FrameworkElement;
                if (parent != null)
                {
                    var currentPosition = e.GetPosition(parent);
                    // Deltas are taken from the press point, not from the previous move, so errors
                    // do not accumulate. Example: start (100,50), cursor (137,58), original Left
                    // 20 and Top 30 give Left 57 and Top 38.
                    var deltaX = currentPosition.X - _dragStartPoint.X;
                    var deltaY = currentPosition.Y - _dragStartPoint.Y;

                    // Apply grid snapping if Shift is held
                    bool snapEnabled = (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift));
                    if (snapEnabled)
                    {
                        // With Shift held, the deltas 37 and 8 round to 40 and 10. Shift is read
                        // on every move, so pressing or releasing it mid-drag switches between
                        // snapped and free positions.
                        deltaX = Math.Round(deltaX / GridSnapSize) * GridSnapSize;
                        deltaY = Math.Round(deltaY / GridSnapSize) * GridSnapSize;
                    }

                    double newLeft = _originalLeft + deltaX;
                    double newTop = _originalTop + deltaY;

                    // Snap to grid if enabled
                    if (snapEnabled)
                    {
                        // The second rounding moves the element onto the grid when it did not
                        // start on it. Example: Left 23 plus 40 gives 63, which rounds to 60. A
                        // start that is already a multiple of 10 is left unchanged.
                        newLeft = Math.Round(newLeft / GridSnapSize) * GridSnapSize;
                        newTop = Math.Round(newTop / GridSnapSize) * GridSnapSize;
                    }

                    Canvas.SetLeft(_draggedElement, newLeft);
                    Canvas.SetTop(_draggedElement, newTop);
                    
                    e.Handled = true;
                }
            }
        }

        private static void Element_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_isDragging && _draggedElement != null)
            {
                // The flag is cleared before ReleaseMouseCapture because releasing raises
                // LostMouseCapture while that handler is still attached. The cleared flag makes
                // that handler do nothing.
                _isDragging = false;
                _draggedElement.ReleaseMouseCapture();
                _draggedElement.MouseMove -= Element_MouseMove;
                _draggedElement.MouseLeftButtonUp -= Element_MouseLeftButtonUp;
                _draggedElement.LostMouseCapture -= Element_LostMouseCapture;
                
                // Log the position
                string containerName = GetContainerName(_draggedElement);
                double left = Canvas.GetLeft(_draggedElement);
                double top = Canvas.GetTop(_draggedElement);
                // The logged values are the final Canvas coordinates, including any snapping from
                // the last move.
                Console.WriteLine($"Container '{containerName}' moved to: Left={left}, Top={top}");
                
                // Notify subscribers that position changed so they can update rendered output
                NotifyContainerPositionChanged();
                
                // The field is cleared only after subscribers are notified, so the element is
                // still set while handlers run.
                _draggedElement = null;
                e.Handled = true;
            }
        }

        /// <summary>
        /// This covers capture lost without a button-up, for example when another element takes
        /// capture. The drag ends without the log line or ContainerPositionChanged, and the element
        /// stays where the last move put it.
        /// </summary>
        private static void Element_LostMouseCapture(object sender, MouseEventArgs e)
        {
            if (_isDragging && _draggedElement != null)
            {
                _isDragging = false;
                _draggedElement.MouseMove -= Element_MouseMove;
                _draggedElement.MouseLeftButtonUp -= Element_MouseLeftButtonUp;
                _draggedElement.LostMouseCapture -= Element_LostMouseCapture;
                _draggedElement = null;
            }
        }

        #endregion
    }
}
