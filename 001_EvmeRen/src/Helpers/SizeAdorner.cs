/*
 * Draws eight square handles on an element's corners and edge midpoints and lets the user drag
 * them to resize it. Pressing a handle records the element's starting size, canvas position and
 * pointer position and captures the mouse. Each move recomputes size and position from those saved
 * values and the total pointer offset, keeps both sides at least 20, and snaps to a 10-unit grid
 * while Shift is held. Dragging a top or left handle also moves the element so the opposite edge
 * stays put. Double-clicking a handle restores the size the element had when the adorner was
 * created. The handles are the adorner's only visual children, listed through GetVisualChild and
 * VisualChildrenCount.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace EvmeRen.Helpers
{
    public class SizeAdorner : Adorner
    {
        /// <summary>
        /// Handle side length; handles are placed half outside the element so each is centred on
        /// its corner or edge.
        /// </summary>
        private const double HandleSize = 8;
        /// <summary>
        /// Grid step used while Shift is held, applied to the pointer offset, the resulting size
        /// and the position.
        /// </summary>
        private const double GridSnapSize = 10.0;

        private readonly FrameworkElement _adornedElement;
        private readonly string? _containerName;

        private readonly Rectangle _topLeftHandle;
        private readonly Rectangle _topRightHandle;
        private readonly Rectangle _bottomLeftHandle;
        private readonly Rectangle _bottomRightHandle;
        private readonly Rectangle _topHandle;
        private readonly Rectangle _bottomHandle;
        private readonly Rectangle _leftHandle;
        private readonly Rectangle _rightHandle;

        /// <summary>
        /// Drag state written on mouse down and read by every mouse move until button up clears
        /// _isResizing.
        /// </summary>
        private bool _isResizing;
        private ResizeDirection _resizeDirection;
        private Point _startPoint;
        private double _originalWidth;
        private double _originalHeight;
        private double _originalLeft;
        private double _originalTop;

        /// <summary>
        /// The normal fill is drawn at alpha 200 of 255, so the element shows a little through a
        /// handle; hover swaps in the opaque brush.
        /// </summary>
        private readonly Brush _handleBrush = new SolidColorBrush(Color.FromArgb(200, 58, 122, 170));
        private readonly Brush _handleHoverBrush = new SolidColorBrush(Color.FromArgb(255, 74, 170, 255));
        private readonly Brush _handleStrokeBrush = new SolidColorBrush(Colors.White);

        /// <summary>
        /// Size restored by a double-click, taken once here; an element with no explicit Width or
        /// Height uses its laid-out size at this moment.
        /// </summary>
        private readonly double _defaultWidth;
        private readonly double _defaultHeight;

        public SizeAdorner(FrameworkElement adornedElement) : base(adornedElement)
        {
            _adornedElement = adornedElement;
            _containerName = DragAndResizeBehavior.GetContainerName(adornedElement);

            _defaultWidth = double.IsNaN(adornedElement.Width) ? adornedElement.ActualWidth : adornedElement.Width;
            _defaultHeight = double.IsNaN(adornedElement.Height) ? adornedElement.ActualHeight : adornedElement.Height;

            _topLeftHandle = CreateHandle();
            _topRightHandle = CreateHandle();
            _bottomLeftHandle = CreateHandle();
            _bottomRightHandle = CreateHandle();
            _topHandle = CreateHandle();
            _bottomHandle = CreateHandle();
            _leftHandle = CreateHandle();
            _rightHandle = CreateHandle();

            // Registering the handles as visual children lets them render and receive mouse input;
            // GetVisualChild must list them in this same order.
            AddVisualChild(_topLeftHandle);
            AddVisualChild(_topRightHandle);
            AddVisualChild(_bottomLeftHandle);
            AddVisualChild(_bottomRightHandle);
            AddVisualChild(_topHandle);
            AddVisualChild(_bottomHandle);
            AddVisualChild(_leftHandle);
            AddVisualChild(_rightHandle);
        }

        /// <summary>
        /// Every handle shares the same event handlers, which tell handles apart by comparing the
        /// sender with the stored fields.
        /// </summary>
        private Rectangle CreateHandle()
        {
            var handle = new Rectangle
            {
                Width = HandleSize,
                Height = HandleSize,
                Fill = _handleBrush,
                Stroke = _handleStrokeBrush,
                StrokeThickness = 1
            };
            handle.MouseLeftButtonDown += Handle_MouseLeftButtonDown;
            handle.MouseLeftButtonUp += Handle_MouseLeftButtonUp;
            handle.MouseMove += Handle_MouseMove;
            handle.MouseEnter += Handle_MouseEnter;
            handle.MouseLeave += Handle_MouseLeave;
            return handle;
        }

        private void Handle_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is Rectangle handle)
            {
                handle.Fill = _handleHoverBrush;
            }
        }

        private void Handle_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender is Rectangle handle)
            {
                handle.Fill = _handleBrush;
            }
        }

        private void Handle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double-click restores the default size but keeps the current position, and starts
            // no resize.
            if (e.ClickCount == 2)
            {
                _adornedElement.Width = _defaultWidth;
                _adornedElement.Height = _defaultHeight;
                e.Handled = true;
                return;
            }

            if (sender is Rectangle handle)
            {
                _isResizing = true;
                // The start point is taken relative to the element's container, which stays put
                // while the element moves during a drag from the top or left.
                _startPoint = e.GetPosition(_adornedElement.Parent as IInputElement);
                // An auto-sized element has NaN Width or Height, so the laid-out size is used as
                // the starting point instead.
                _originalWidth = double.IsNaN(_adornedElement.Width) ? _adornedElement.ActualWidth : _adornedElement.Width;
                _originalHeight = double.IsNaN(_adornedElement.Height) ? _adornedElement.ActualHeight : _adornedElement.Height;
                // An element with no Canvas.Left or Canvas.Top set is treated as sitting at 0.
                _originalLeft = double.IsNaN(Canvas.GetLeft(_adornedElement)) ? 0 : Canvas.GetLeft(_adornedElement);
                _originalTop = double.IsNaN(Canvas.GetTop(_adornedElement)) ? 0 : Canvas.GetTop(_adornedElement);
                _resizeDirection = GetResizeDirection(handle);
                // Capture keeps move and button-up events coming to this handle while the pointer
                // is outside its 8-by-8 square.
                handle.CaptureMouse();
                e.Handled = true;
            }
        }

        private void Handle_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {

            // Only ends the drag when one is active; the double-click branch below handles a
            // second click that started no resize.
            if (_isResizing)
            {
                _isResizing = false;
                if (sender is Rectangle handle)
                {
                    handle.ReleaseMouseCapture();
                }
                e.Handled = true;
            }
            else if (e.ClickCount == 2)
            {
                _adornedElement.Width = _defaultWidth;
                _adornedElement.Height = _defaultHeight;
                e.Handled = true;
            }

            // Runs on every left-button release on a handle, whether or not a resize took place.
            DragAndResizeBehavior.NotifyContainerPositionChanged();
        }

        private void Handle_MouseMove(object sender, MouseEventArgs e)
        {
            if (_isResizing && sender is Rectangle handle)
            {
                var currentPoint = e.GetPosition(_adornedElement.Parent as IInputElement);
                // The offset is measured from the press point, not the last move, so each move
                // rebuilds the result from the saved originals and no error builds up.
                double deltaX = currentPoint.X - _startPoint.X;
                double deltaY = currentPoint.Y - _startPoint.Y;

                bool shiftPressed = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
                if (shiftPressed)
                {
                    // Snaps the pointer offset first; for example an offset of 27 becomes 30 and
                    // one of 13 becomes 10.
                    deltaX = Math.Round(deltaX / GridSnapSize) * GridSnapSize;
                    deltaY = Math.Round(deltaY / GridSnapSize) * GridSnapSize;
                }

                double newWidth = _originalWidth;
                double newHeight = _originalHeight;
                double newLeft = _originalLeft;
                double newTop = _originalTop;

                switch (_resizeDirection)
                {
                    case ResizeDirection.TopLeft:
                        // For a left edge, dragging right shrinks the width, so the offset is
                        // subtracted; 20 is the smallest allowed side.
                        newWidth = Math.Max(20, _originalWidth - deltaX);
                        newHeight = Math.Max(20, _originalHeight - deltaY);
                        // Shifts the element by the amount the width lost so the right edge stays
                        // fixed: width 100 at left 50 with deltaX 30 gives width 70 at left 80,
                        // right edge 150 both times; with deltaX 95 the width stops at 20 and left
                        // becomes 130.
                        newLeft = _originalLeft + (_originalWidth - newWidth);
                        newTop = _originalTop + (_originalHeight - newHeight);
                        break;
                    case ResizeDirection.TopRight:
                        newWidth = Math.Max(20, _originalWidth + deltaX);
                        newHeight = Math.Max(20, _originalHeight - deltaY);
                        newTop = _originalTop + (_originalHeight - newHeight);
                        break;
                    case ResizeDirection.BottomLeft:
                        newWidth = Math.Max(20, _originalWidth - deltaX);
                        newHeight = Math.Max(20, _originalHeight + deltaY);
                        newLeft = _originalLeft + (_originalWidth - newWidth);
                        break;
                    case ResizeDirection.BottomRight:
                        newWidth = Math.Max(20, _originalWidth + deltaX);
                        newHeight = Math.Max(20, _originalHeight + deltaY);
                        break;
                    case ResizeDirection.Top:
                        newHeight = Math.Max(20, _originalHeight - deltaY);
                        newTop = _originalTop + (_originalHeight - newHeight);
                        break;
                    case ResizeDirection.Bottom:
                        newHeight = Math.Max(20, _originalHeight + deltaY);
                        break;
                    case ResizeDirection.Left:
                        newWidth = Math.Max(20, _originalWidth - deltaX);
                        newLeft = _originalLeft + (_originalWidth - newWidth);
                        break;
                    case ResizeDirection.Right:
                        newWidth = Math.Max(20, _originalWidth + deltaX);
                        break;
                }

                // The size is snapped again because an original size off the grid plus a snapped
                // offset can still be off it; since width and height are already at least 20,
                // rounding to tens keeps them at 20 or more.
                if (shiftPressed)
                {
                    // HasFlag also matches the corner values, so TopLeft counts as both Top and
                    // Left here.
                    if (_resizeDirection.HasFlag(ResizeDirection.Left) || _resizeDirection.HasFlag(ResizeDirection.Right))
                        newWidth = Math.Round(newWidth / GridSnapSize) * GridSnapSize;
                    if (_resizeDirection.HasFlag(ResizeDirection.Top) || _resizeDirection.HasFlag(ResizeDirection.Bottom))
                        newHeight = Math.Round(newHeight / GridSnapSize) * GridSnapSize;
                    
                    // Left and top are snapped whenever Shift is held, whichever handle is
                    // dragged, so the element's position lands on the grid as well.
                    newLeft = Math.Round(newLeft / GridSnapSize) * GridSnapSize;
                    newTop = Math.Round(newTop / GridSnapSize) * GridSnapSize;
                }

                // Width and Height become explicit values even if the element was auto-sized
                // before the drag.
                _adornedElement.Width = newWidth;
                _adornedElement.Height = newHeight;
                // Canvas.Left and Canvas.Top only affect layout when the element's parent is a
                // Canvas.
                Canvas.SetLeft(_adornedElement, newLeft);
                Canvas.SetTop(_adornedElement, newTop);

                e.Handled = true;
            }
        }

        private ResizeDirection GetResizeDirection(Rectangle handle)
        {
            if (handle == _topLeftHandle) return ResizeDirection.TopLeft;
            if (handle == _topRightHandle) return ResizeDirection.TopRight;
            if (handle == _bottomLeftHandle) return ResizeDirection.BottomLeft;
            if (handle == _bottomRightHandle) return ResizeDirection.BottomRight;
            if (handle == _topHandle) return ResizeDirection.Top;
            if (handle == _bottomHandle) return ResizeDirection.Bottom;
            if (handle == _leftHandle) return ResizeDirection.Left;
            if (handle == _rightHandle) return ResizeDirection.Right;
            // Any rectangle that is not one of the eight handles falls back to the bottom-right
            // behaviour.
            return ResizeDirection.BottomRight;
        }

        /// <summary>
        /// Flags values let each corner be the union of its two edges, which the HasFlag checks in
        /// Handle_MouseMove rely on.
        /// </summary>
        [Flags]
        private enum ResizeDirection
        {
            None = 0,
            Top = 1,
            Bottom = 2,
            Left = 4,
            Right = 8,
            TopLeft = Top | Left,
            TopRight = Top | Right,
            BottomLeft = Bottom | Left,
            BottomRight = Bottom | Right
        }

        /// <summary>
        /// Asks for the adorned element's own desired size, so the adorner covers the same area as
        /// the element.
        /// </summary>
        protected override Size MeasureOverride(Size constraint)
        {
            return new Size(_adornedElement.DesiredSize.Width, _adornedElement.DesiredSize.Height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {

            // The laid-out size is used because handles must sit on the edges actually drawn, even
            // for auto-sized elements.
            double width = _adornedElement.ActualWidth;
            double height = _adornedElement.ActualHeight;

            // All handles are made visible before being placed, so they draw and take clicks.
            // A drag can only start on a handle that is visible.
            _topLeftHandle.Visibility = Visibility.Visible;
            _topRightHandle.Visibility = Visibility.Visible;
            _topHandle.Visibility = Visibility.Visible;
            _bottomLeftHandle.Visibility = Visibility.Visible;
            _bottomRightHandle.Visibility = Visibility.Visible;
            _bottomHandle.Visibility = Visibility.Visible;
            _leftHandle.Visibility = Visibility.Visible;
            _rightHandle.Visibility = Visibility.Visible;

            // Subtracting half the handle size centres a handle on a corner; with size 8, the
            // top-right handle of a 100-wide element starts at x 96.
            ArrangeHandle(_topLeftHandle, -HandleSize / 2, -HandleSize / 2);
            ArrangeHandle(_topRightHandle, width - HandleSize / 2, -HandleSize / 2);
            ArrangeHandle(_bottomLeftHandle, -HandleSize / 2, height - HandleSize / 2);
            ArrangeHandle(_bottomRightHandle, width - HandleSize / 2, height - HandleSize / 2);

            // Edge handles are centred along their edge: for width 100 the top handle starts at
            // (100 - 8) / 2 = 46 and spans 46 to 54.
            ArrangeHandle(_topHandle, (width - HandleSize) / 2, -HandleSize / 2);
            ArrangeHandle(_bottomHandle, (width - HandleSize) / 2, height - HandleSize / 2);
            ArrangeHandle(_leftHandle, -HandleSize / 2, (height - HandleSize) / 2);
            ArrangeHandle(_rightHandle, width - HandleSize / 2, (height - HandleSize) / 2);

            return finalSize;
        }

        private void ArrangeHandle(Rectangle handle, double x, double y)
        {
            handle.Arrange(new Rect(x, y, HandleSize, HandleSize));
        }

        /// <summary>
        /// Index order matches the AddVisualChild calls in the constructor; an index outside 0 to 7
        /// returns null.
        /// </summary>
        protected override Visual GetVisualChild(int index)
        {
            return index switch
            {
                0 => _topLeftHandle,
                1 => _topRightHandle,
                2 => _bottomLeftHandle,
                3 => _bottomRightHandle,
                4 => _topHandle,
                5 => _bottomHandle,
                6 => _leftHandle,
                7 => _rightHandle,
                _ => null!
            };
        }

        /// <summary>
        /// Must equal the number of cases GetVisualChild answers, since WPF walks the children by
        /// index up to this count.
        /// </summary>
        protected override int VisualChildrenCount => 8;
    }
}
