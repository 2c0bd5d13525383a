/*
 * Shows one help block's image enlarged in a window that covers the owner's bounds, or the work
 * area when there is no owner. The user can zoom with the wheel, buttons, keys or a dragged
 * marquee, and can pan with the right button once zoomed in. All view state lives in the single
 * matrix on ZoomTransform. Each zoom and pan result passes through ClampMatrix, which keeps the
 * scale between 1 and 12 and keeps the content covering the viewport. A button-down handler sets a
 * drag flag and captures the mouse, MouseMove acts on that flag, and the matching button-up clears
 * it and releases capture.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using EvmeRen.Models.Help;
using Controls = System.Windows.Controls;

namespace EvmeRen.Views.Windows
{
    public partial class HelpImageViewerWindow : Window
    {
        /// <summary>
        /// Each step multiplies the scale by 1.25 and zoom-out divides by it, so five zoom-ins from
        /// 1.0 give 1.25^5 ≈ 3.05, which the label shows as 305%.
        /// </summary>
        private const double ZoomStep = 1.25;
        private const double MinScale = 1.0;
        private const double MaxScale = 12.0;
        /// <summary>
        /// A marquee narrower or shorter than 8 pixels is treated as a plain click, and no zoom
        /// happens.
        /// </summary>
        private const double DragThreshold = 8.0;

        /// <summary>
        /// MouseMove checks _isMarquee before _isPanning, so if both flags are set only the marquee
        /// updates.
        /// </summary>
        private bool _isMarquee = false;
        private bool _isPanning = false;
        /// <summary>
        /// This point is in viewport coordinates and is shared by the marquee and the pan,
        /// whichever one started last.
        /// </summary>
        private Point _dragStart;
        /// <summary>
        /// The pan sets absolute offsets from these starting values plus the total mouse movement,
        /// so small per-event deltas never add up rounding drift.
        /// </summary>
        private double _panStartOffsetX;
        private double _panStartOffsetY;

        public HelpImageViewerWindow(HelpBlock block, Window owner)
        {
            InitializeComponent();

            // A window cannot own itself, so a self reference falls through to sizing from the
            // work area.
            if (owner != null && !ReferenceEquals(owner, this))
            {
                Owner = owner;
                Rect r = OwnerRect(owner);
                Left = r.Left;
                Top = r.Top;
                Width = r.Width;
                Height = r.Height;
            }
            else
            {
                Rect wa = SystemParameters.WorkArea;
                Left = wa.Left;
                Top = wa.Top;
                Width = wa.Width;
                Height = wa.Height;
            }

            string caption;
            // The visual may be null, and ContentHost is given it either way; the caption comes
            // back through the out parameter.
            FrameworkElement visual = EvmeRen.Controls.Help.HelpImageSlot.CreateEnlargedVisual(block, out caption);
            if (visual != null)
            {
                visual.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                visual.VerticalAlignment = VerticalAlignment.Stretch;
            }
            ContentHost.Child = visual;
            if (!string.IsNullOrWhiteSpace(caption))
            {
                CaptionText.Text = caption;
                CaptionText.Visibility = Visibility.Visible;
            }

            ZoomTransform.Matrix = System.Windows.Media.Matrix.Identity;
            // ClampMatrix bounds depend on the viewport size, so any resize drops the zoom rather
            // than keeping offsets computed for the old size.
            Viewport.SizeChanged += delegate { ResetView(); };
            Loaded += delegate { UpdateZoomLabel(); };
        }

        private static Rect OwnerRect(Window owner)
        {
            try
            {
                // A maximized owner is mapped to the work area instead of its own Left and Top
                // values.
                if (owner.WindowState == WindowState.Maximized)
                    return SystemParameters.WorkArea;

                // ActualWidth is 0 before the owner has been laid out, so the declared Width is
                // used in that case.
                double width = owner.ActualWidth > 0 ? owner.ActualWidth : owner.Width;
                double height = owner.ActualHeight > 0 ? owner.ActualHeight : owner.Height;

                return new Rect(owner.Left, owner.Top, width, height);
            }
            catch
            {
                return SystemParameters.WorkArea;
            }
        }

        private void Viewport_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Only the sign of Delta is used, so each wheel event is exactly one step in or out.
            double factor = e.Delta > 0 ? ZoomStep : (1.0 / ZoomStep);
            Point center = e.GetPosition(Viewport);
            ZoomAt(center, factor);
            e.Handled = true;
        }

        private void ZoomIn_Click(object sender, RoutedEventArgs e)
        {
            ZoomAt(ViewportCenter(), ZoomStep);
        }

        private void ZoomOut_Click(object sender, RoutedEventArgs e)
        {
            ZoomAt(ViewportCenter(), 1.0 / ZoomStep);
        }

        private void ZoomAt(Point center, double factor)
        {
            System.Windows.Media.Matrix m = ZoomTransform.Matrix;
            // M11 holds the current scale because ClampMatrix always makes M11 equal M22 and
            // zeroes the skew terms.
            double currentScale = m.M11;

            double clampedScale = Clamp(currentScale * factor, MinScale, MaxScale);
            // This is the factor actually applied after clamping. At scale 10, zooming in gives
            // 12.5, which clamps to 12, so the applied factor is 1.2. At the limit the factor is 1
            // and the method returns without touching the matrix.
            double applied = (currentScale > 0) ? (clampedScale / currentScale) : 1.0;
            if (Math.Abs(applied - 1.0) < 0.0001)
                return;

            // ScaleAt keeps the point under the cursor, or the viewport centre, fixed on screen.
            m.ScaleAt(applied, applied, center.X, center.Y);
            ClampMatrix(ref m);

            ZoomTransform.Matrix = m;
            UpdateZoomLabel();
        }

        private void ResetView()
        {
            ZoomTransform.Matrix = System.Windows.Media.Matrix.Identity;
            UpdateZoomLabel();
        }

        private void Viewport_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double click resets the view instead of starting a marquee.
            if (e.ClickCount == 2)
            {
                ResetView();
                e.Handled = true;
                return;
            }

            _isMarquee = true;
            _dragStart = e.GetPosition(Viewport);
            System.Windows.Controls.Canvas.SetLeft(MarqueeBox, _dragStart.X);
            System.Windows.Controls.Canvas.SetTop(MarqueeBox, _dragStart.Y);
            MarqueeBox.Width = 0;
            MarqueeBox.Height = 0;
            MarqueeBox.Visibility = Visibility.Visible;
            // Capture keeps move and release events coming when the pointer leaves the viewport
            // during the drag.
            Viewport.CaptureMouse();
            e.Handled = true;
        }

        private void Viewport_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isMarquee)
                return;

            _isMarquee = false;
            Viewport.ReleaseMouseCapture();
            MarqueeBox.Visibility = Visibility.Collapsed;
            e.Handled = true;

            // Clamping the release point keeps the selected region inside the viewport.
            Point p = ClampToViewport(e.GetPosition(Viewport));
            double x = Math.Min(_dragStart.X, p.X);
            double y = Math.Min(_dragStart.Y, p.Y);
            double w = Math.Abs(p.X - _dragStart.X);
            double h = Math.Abs(p.Y - _dragStart.Y);

            // Both sides must reach the threshold, so a 100x5 drag is ignored.
            if (w < DragThreshold || h < DragThreshold)
                return;

            ZoomToRegion(new Rect(x, y, w, h));
        }

        private void ZoomToRegion(Rect region)
        {
            double vw = Viewport.ActualWidth;
            double vh = Viewport.ActualHeight;
            if (region.Width <= 0 || region.Height <= 0 || vw <= 0 || vh <= 0)
                return;

            // Scale multiplier that makes the region fit the viewport on its tighter axis. A
            // 100x50 region in a 400x300 viewport gives min(4, 6) = 4. Since this multiplies the
            // current scale, it is capped so the product stays within MaxScale.
            double fitScale = Math.Min(vw / region.Width, vh / region.Height);
            // The fit is a multiplier on the current scale. At scale 3 the cap is 12/3 = 4, so a
            // fit of 6 becomes 4 and the result lands exactly at MaxScale.
            fitScale = Math.Min(fitScale, MaxScale / ZoomTransform.Matrix.M11);
            Point regionCenter = new Point(region.X + region.Width / 2.0, region.Y + region.Height / 2.0);

            // The delta moves the region's centre to the origin, scales it, and then moves it to
            // the viewport centre.
            System.Windows.Media.Matrix delta = System.Windows.Media.Matrix.Identity;
            delta.Translate(-regionCenter.X, -regionCenter.Y);
            delta.Scale(fitScale, fitScale);
            delta.Translate(vw / 2.0, vh / 2.0);

            System.Windows.Media.Matrix newMatrix = ZoomTransform.Matrix;
            // The region is in viewport (screen) coordinates, so the delta is appended after the
            // current transform rather than prepended.
            newMatrix.Append(delta);
            // Near the edges the clamp can shift the view, so the region may not end up exactly
            // centred.
            ClampMatrix(ref newMatrix);

            ZoomTransform.Matrix = newMatrix;
            UpdateZoomLabel();
        }

        private void Viewport_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            System.Windows.Media.Matrix m = ZoomTransform.Matrix;
            // At scale 1 ClampMatrix pins the content in place, so a pan is only started above 1;
            // the small tolerance absorbs rounding.
            if (m.M11 <= 1.001)
                return;

            _isPanning = true;
            _dragStart = e.GetPosition(Viewport);
            _panStartOffsetX = m.OffsetX;
            _panStartOffsetY = m.OffsetY;
            Viewport.CaptureMouse();
            Viewport.Cursor = System.Windows.Input.Cursors.SizeAll;
            e.Handled = true;
        }

        private void Viewport_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isPanning)
                return;

            _isPanning = false;
            Viewport.ReleaseMouseCapture();
            Viewport.Cursor = null;
            e.Handled = true;
        }

        private void Viewport_MouseMove(object sender, MouseEventArgs e)
        {
            Point p = e.GetPosition(Viewport);

            if (_isMarquee)
            {
                Point clamped = ClampToViewport(p);
                double x = Math.Min(_dragStart.X, clamped.X);
                double y = Math.Min(_dragStart.Y, clamped.Y);
                double w = Math.Abs(clamped.X - _dragStart.X);
                double h = Math.Abs(clamped.Y - _dragStart.Y);

                System.Windows.Controls.Canvas.SetLeft(MarqueeBox, x);
                System.Windows.Controls.Canvas.SetTop(MarqueeBox, y);
                MarqueeBox.Width = w;
                MarqueeBox.Height = h;
            }
            else if (_isPanning)
            {
                System.Windows.Media.Matrix m = ZoomTransform.Matrix;
                // With a start offset of -200 and a drag of 50 pixels to the right, OffsetX
                // becomes -150 before clamping.
                m.OffsetX = _panStartOffsetX + (p.X - _dragStart.X);
                m.OffsetY = _panStartOffsetY + (p.Y - _dragStart.Y);
                ClampMatrix(ref m);
                ZoomTransform.Matrix = m;
            }
        }

        private void Fullscreen_Click(object sender, RoutedEventArgs e)
        {
            if (WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
                // The button's icon geometry is swapped together with the window state.
                FullscreenIcon.Data = Geometry.Parse("M 4,8 L 4,4 L 8,4 M 14,4 L 18,4 L 18,8 M 18,14 L 18,18 L 14,18 M 8,18 L 4,18 L 4,14");
            }
            else
            {
                WindowState = WindowState.Maximized;
                FullscreenIcon.Data = Geometry.Parse("M 8,4 L 8,8 L 4,8 M 18,8 L 14,8 L 14,4 M 14,18 L 14,14 L 18,14 M 4,14 L 8,14 L 8,18");
            }
        }

        private Point ViewportCenter()
        {
            return new Point(Viewport.ActualWidth / 2.0, Viewport.ActualHeight / 2.0);
        }

        private Point ClampToViewport(Point p)
        {
            return new Point(
                Clamp(p.X, 0, Viewport.ActualWidth),
                Clamp(p.Y, 0, Viewport.ActualHeight));
        }

        private void ClampMatrix(ref System.Windows.Media.Matrix m)
        {
            // Scale is forced to be uniform with no skew, so later code can read the scale from
            // M11 alone.
            double s = Clamp(m.M11, MinScale, MaxScale);
            m.M11 = s;
            m.M22 = s;
            m.M12 = 0;
            m.M21 = 0;

            double vw = Viewport.ActualWidth;
            double vh = Viewport.ActualHeight;
            // The content is treated as exactly viewport-sized at scale 1, so its scaled size is
            // the viewport size times s.
            double contentW = vw * s;
            double contentH = vh * s;

            double offX = m.OffsetX;
            double offY = m.OffsetY;

            // Content only fits inside the viewport at scale 1, where it is centred with offset 0.
            // Otherwise the offset is kept between vw - contentW and 0, which is -400 to 0 for a
            // 400-wide viewport at scale 2, so no empty gap shows at either edge.
            if (contentW <= vw)
                offX = (vw - contentW) / 2.0;
            else
                offX = Clamp(offX, vw - contentW, 0);

            if (contentH <= vh)
                offY = (vh - contentH) / 2.0;
            else
                offY = Clamp(offY, vh - contentH, 0);

            m.OffsetX = offX;
            m.OffsetY = offY;
        }

        private void UpdateZoomLabel()
        {
            try
            {
                // The scale is shown as a rounded percentage formatted with the invariant culture,
                // so 1.5625 reads 156%.
                int pct = (int)Math.Round(ZoomTransform.Matrix.M11 * 100.0);
                ZoomLabel.Text = pct.ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";
            }
            catch { }
        }

        private static double Clamp(double v, double lo, double hi)
        {
            // The caller must pass lo ≤ hi. With a 0-sized viewport, ClampToViewport therefore
            // returns 0 on that axis.
            if (v < lo) return lo;
            if (v > hi) return hi;
            return v;
        }

        private void Backdrop_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking the backdrop closes the viewer.
            try { Close(); } catch { }
        }

        private void Card_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marking card clicks as handled stops the mouse-down from bubbling further up to
            // ancestor handlers.
            e.Handled = true;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            try { Close(); } catch { }
        }

        /// <summary>
        /// PreviewKeyDown runs before focused controls see the key. Both the main keyboard and
        /// keypad plus and minus keys zoom around the viewport centre, and 0 resets the view.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Escape:
                    e.Handled = true;
                    try { Close(); } catch { }
                    break;
                case Key.OemPlus:
                case Key.Add:
                    e.Handled = true;
                    ZoomAt(ViewportCenter(), ZoomStep);
                    break;
                case Key.OemMinus:
                case Key.Subtract:
                    e.Handled = true;
                    ZoomAt(ViewportCenter(), 1.0 / ZoomStep);
                    break;
                case Key.D0:
                case Key.NumPad0:
                    e.Handled = true;
                    ResetView();
                    break;
            }
        }
    }
}
