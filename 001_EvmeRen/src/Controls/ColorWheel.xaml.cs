/*
 * A hue/saturation/brightness colour picker: a disc drawn once on load, plus a vertical brightness
 * strip. Dragging on the disc sets hue from the pointer's angle and saturation from its distance
 * to the centre. Dragging on the strip sets brightness. Both drag paths update the visuals and
 * then go through CommitColor, which writes SelectedColor and raises ColorChanged. A change to
 * SelectedColor made from outside goes through OnSelectedColorChanged to SetColor instead.
 * SetColor repositions the visuals but raises no event. _suppressDpCallback stops CommitColor's
 * own write to SelectedColor from re-entering SetColor.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Imaging;

namespace EvmeRen.Controls
{
    public partial class ColorWheel : UserControl
    {
        /// <summary>
        /// Defaults to White; its change callback forwards only outside writes to SetColor.
        /// </summary>
        public static readonly DependencyProperty SelectedColorProperty =
            DependencyProperty.Register(nameof(SelectedColor), typeof(Color), typeof(ColorWheel),
                new FrameworkPropertyMetadata(Colors.White, OnSelectedColorChanged));

        /// <summary>
        /// Raised only for pointer-driven changes, never while SetColor is running.
        /// </summary>
        public event EventHandler<Color>? ColorChanged;

        public Color SelectedColor
        {
            get => (Color)GetValue(SelectedColorProperty);
            set => SetValue(SelectedColorProperty, value);
        }

        /// <summary>
        /// Hue is in degrees from 0 up to 360, measured clockwise from the positive x axis because
        /// screen y grows downward; saturation and value are in the range 0..1.
        /// </summary>
        private double _hue;
        private double _saturation;
        private double _value = 1;
        /// <summary>
        /// True for the duration of SetColor so that CommitColor skips ColorChanged.
        /// </summary>
        private bool _isProgrammatic;

        /// <summary>
        /// Set around CommitColor's write to SelectedColor so the property callback ignores that
        /// write.
        /// </summary>
        private bool _suppressDpCallback;

        private const int WheelSize = 240;
        private const double Center = 120;
        /// <summary>
        /// One pixel less than half of WheelSize, which leaves room inside the bitmap for the
        /// one-pixel alpha fade at the disc edge.
        /// </summary>
        private const double Radius = 119;
        private const double CrosshairHalf = 8;
        /// <summary>
        /// Strip height in pixels: y = 0 maps to value 1 and y = 236 maps to value 0.
        /// </summary>
        private const double BrightnessHeight = 236;
        private const double BrightnessThumbHalf = 4;

        private bool _isDraggingWheel;
        private bool _isDraggingBrightness;
        /// <summary>
        /// Loaded can fire again when the control is re-added to a visual tree; this flag keeps the
        /// bitmap from being rebuilt.
        /// </summary>
        private bool _rendered;

        public ColorWheel()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        // ── One-time wheel rasterize (i-tri-004/005) ─────────────

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_rendered) return;
            RenderWheel();
            _rendered = true;
            // Applies whatever SelectedColor already holds (White by default) to the crosshair,
            // strip and thumb now that they exist.
            SetColor(SelectedColor);
        }

        // ── External (non-drag) color changes ────────────────────

        private static void OnSelectedColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ColorWheel cw && !cw._suppressDpCallback)
                cw.SetColor((Color)e.NewValue);
        }

        public void SetColor(Color color)
        {
            try
            {
                _isProgrammatic = true;

                var (h, s, v) = ColorMathHelper.ColorToHsv(color);
                _hue = h;
                _saturation = s;
                _value = v;

                UpdateCrosshairPosition();
                UpdateBrightnessTrack();
                UpdateBrightnessThumb();
                // Writing SelectedColor here does not loop back, because CommitColor suppresses
                // the property callback.
                CommitColor(raiseEvent: false);
            }
            catch (Exception) { }
            finally
            {
                _isProgrammatic = false;
            }
        }

        // ── Wheel interaction ────────────────────────────────────

        private void WheelCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _isDraggingWheel = true;
            // Capturing the mouse keeps Move and Up events arriving after the pointer leaves the
            // disc, so a drag outside the disc still works with saturation clamped to 1.
            WheelCanvas.CaptureMouse();
            UpdateFromWheelPosition(e.GetPosition(WheelCanvas));
        }

        private void WheelCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDraggingWheel) return;
            UpdateFromWheelPosition(e.GetPosition(WheelCanvas));
        }

        private void WheelCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _isDraggingWheel = false;
            WheelCanvas.ReleaseMouseCapture();
        }

        private void UpdateFromWheelPosition(Point position)
        {
            try
            {
                double dx = position.X - Center;
                double dy = position.Y - Center;
                double dist = Math.Sqrt(dx * dx + dy * dy);

                // Example: the point (240,120) gives dx 120, dy 0 and dist 120, so saturation is
                // min(1, 120/119) = 1 and hue is 0; the point (120,0) gives dy -120, and atan2
                // returns -90, so hue becomes 270.
                _saturation = dist <= 0 ? 0 : Math.Min(1, dist / Radius);

                double angle = Math.Atan2(dy, dx) * (180.0 / Math.PI);
                if (angle < 0) angle += 360;
                _hue = angle;

                UpdateCrosshairPosition();
                // The strip shows the current hue and saturation at full value, so it must follow
                // disc changes; the thumb is unchanged because value is unchanged.
                UpdateBrightnessTrack();
                CommitColor(raiseEvent: true);
            }
            catch (Exception) { }
        }

        // ── Brightness interaction ───────────────────────────────

        private void BrightnessCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _isDraggingBrightness = true;
            BrightnessCanvas.CaptureMouse();
            UpdateFromBrightnessPosition(e.GetPosition(BrightnessCanvas));
        }

        private void BrightnessCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDraggingBrightness) return;
            UpdateFromBrightnessPosition(e.GetPosition(BrightnessCanvas));
        }

        private void BrightnessCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _isDraggingBrightness = false;
            BrightnessCanvas.ReleaseMouseCapture();
        }

        private void UpdateFromBrightnessPosition(Point position)
        {
            try
            {
                double y = Math.Max(0, Math.Min(BrightnessHeight, position.Y));
                // Example: y = 59 gives 1 - 59/236 = 0.75; a point above or below the strip is
                // clamped to value 1 or 0.
                _value = 1.0 - (y / BrightnessHeight);

                UpdateBrightnessThumb();
                CommitColor(raiseEvent: true);
            }
            catch (Exception) { }
        }

        // ── Commit & visuals ─────────────────────────────────────

        private void CommitColor(bool raiseEvent)
        {
            Color color = ColorMathHelper.HsvToColor(_hue, _saturation, _value);

            // The flag is reset in finally so a failing setter cannot leave external changes
            // ignored.
            _suppressDpCallback = true;
            try { SelectedColor = color; }
            finally { _suppressDpCallback = false; }

            if (raiseEvent && !_isProgrammatic)
                ColorChanged?.Invoke(this, color);
        }

        private void UpdateCrosshairPosition()
        {
            double angleRad = _hue * (Math.PI / 180.0);
            double dist = _saturation * Radius;

            double x = Center + dist * Math.Cos(angleRad);
            // This inverts UpdateFromWheelPosition: hue 270 with saturation 1 gives x = 120 and y
            // = 120 - 119 = 1, the top edge.
            double y = Center + dist * Math.Sin(angleRad);

            Canvas.SetLeft(WheelCrosshair, x - CrosshairHalf);
            Canvas.SetTop(WheelCrosshair, y - CrosshairHalf);
            Canvas.SetLeft(WheelCrosshairInner, x - CrosshairHalf);
            Canvas.SetTop(WheelCrosshairInner, y - CrosshairHalf);

            // The bitmap is drawn at full value, so the overlay darkens it instead: value 0.75
            // gives opacity 0.25.
            WheelDimOverlay.Opacity = 1.0 - _value;
        }

        private void UpdateBrightnessTrack()
        {
            Color hueColor = ColorMathHelper.HsvToColor(_hue, _saturation, 1);
            // The points are relative to the bounding box, so (0,0) to (0,1) runs top to bottom:
            // full-value colour at the top, black at the bottom.
            var gradient = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(0, 1)
            };
            gradient.GradientStops.Add(new GradientStop(hueColor, 0.0));
            gradient.GradientStops.Add(new GradientStop(Colors.Black, 1.0));
            // A new brush is built on every call; freezing makes each one immutable.
            gradient.Freeze();
            BrightnessTrack.Fill = gradient;
        }

        private void UpdateBrightnessThumb()
        {
            // The inverse of the strip mapping: value 0.75 gives y = 59, so the thumb's top is
            // placed at 55 to centre it.
            double y = (1.0 - _value) * BrightnessHeight;
            Canvas.SetTop(BrightnessThumb, y - BrightnessThumbHalf);
        }

        // ── One-time wheel bitmap ────────────────────────────────

        private void RenderWheel()
        {
            try
            {
                // The finished bitmap is frozen before it is returned, so it can be used on any
                // thread.
                BitmapSource bitmap = ImageDecodeGate.Run(() =>
                {
                    var wb = new WriteableBitmap(WheelSize, WheelSize, 96, 96,
                        System.Windows.Media.PixelFormats.Bgra32, null);

                    // Bgra32 stores four bytes per pixel in B, G, R, A order, so one row is 960
                    // bytes.
                    int stride = WheelSize * 4;
                    var pixels = new byte[WheelSize * stride];

                    for (int y = 0; y < WheelSize; y++)
                    {
                        // Sampling at the pixel centre (+0.5) keeps the disc symmetric about 120.
                        double dy = y + 0.5 - Center;
                        for (int x = 0; x < WheelSize; x++)
                        {
                            double dx = x + 0.5 - Center;
                            double dist = Math.Sqrt(dx * dx + dy * dy);
                            int i = y * stride + x * 4;

                            if (dist <= Radius)
                            {
                                // Uses the same angle and distance mapping as
                                // UpdateFromWheelPosition, so clicking a pixel selects the colour
                                // drawn there.
                                double sat = dist / Radius;
                                double angle = Math.Atan2(dy, dx) * (180.0 / Math.PI);
                                if (angle < 0) angle += 360;

                                var c = ColorMathHelper.HsvToColor(angle, sat, 1.0);

                                double dGap = Radius - dist;
                                // Pixels within one unit of the edge fade out: dist 118.5 gives
                                // dGap 0.5, and Math.Round(127.5) = 128 for alpha.
                                byte a = dGap >= 1.0 ? (byte)255 : (byte)Math.Round(Math.Max(0, dGap) * 255);
                                pixels[i + 0] = c.B;
                                pixels[i + 1] = c.G;
                                pixels[i + 2] = c.R;
                                pixels[i + 3] = a;
                            }
                            else
                            {
                                // Pixels outside the disc are fully transparent, so the corners
                                // show the background.
                                pixels[i + 0] = 0;
                                pixels[i + 1] = 0;
                                pixels[i + 2] = 0;
                                pixels[i + 3] = 0;
                            }
                        }
                    }

                    wb.WritePixels(new Int32Rect(0, 0, WheelSize, WheelSize), pixels, stride, 0);
                    wb.Freeze();
                    return (BitmapSource)wb;
                });

                WheelImage.Source = bitmap;
            }
            catch (Exception) { }
        }
    }
}
