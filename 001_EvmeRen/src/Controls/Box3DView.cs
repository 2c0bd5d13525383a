/*
 * Shows a box in a Viewport3D that the user spins about the vertical axis by dragging. SetShape
 * stores the proportions, SetTextures builds six quads from the front, back and spine images, and
 * faces without an image get an edge colour sampled from the front image or a dark fallback.
 * SetBillboard instead shows a thin two-sided card sized to the art's aspect. Each rebuild and
 * each change to the rotation calls UpdateCamera, which moves the camera back just far enough for
 * the rotated shape to fit the view. The mouse handlers tell a click from a drag: a drag ends by
 * raising RotationCommitted with a normalized angle, anything else raises Clicked.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using EvmeRen.Helpers.Retro;

namespace EvmeRen.Controls
{
    public sealed class Box3DView : ContentControl
    {
        /// <summary>
        /// Scene units: the height stays 1, and width and depth are derived from it as ratios.
        /// </summary>
        private const double BoxHeight = 1.0;
        private const double BoxWidth = 0.72;
        private const double BoxDepth = 0.15;
    
        /// <summary>
        /// Limits applied by SetShape to the requested face aspect and depth ratio.
        /// </summary>
        private const double MinFaceAspect = 0.4;
        private const double MaxFaceAspect = 2.5;
        private const double MinDepthRatio = 0.03;
        private const double MaxDepthRatio = 0.5;
        private const double RestingAngle = -22.0;
        /// <summary>
        /// Drag sensitivity: 100 pixels of horizontal movement turn the box 55 degrees.
        /// </summary>
        private const double DegreesPerPixel = 0.55;
    
        /// <summary>
        /// The shape is fitted to 94% of the view's half-extent, which leaves a margin around it.
        /// </summary>
        private const double FillFraction = 0.94;
        /// <summary>
        /// WPF's PerspectiveCamera.FieldOfView is horizontal; UpdateCamera derives the vertical
        /// extent from the view's aspect.
        /// </summary>
        private const double FieldOfViewDegrees = 26.0;

        private readonly Viewport3D _viewport;
        private readonly PerspectiveCamera _camera;
        private readonly AxisAngleRotation3D _spin;
        /// <summary>
        /// Holds only the current face models. It is cleared and refilled on each SetTextures or
        /// SetBillboard call, while the lights stay in the scene.
        /// </summary>
        private readonly Model3DGroup _faces = new();

        /// <summary>
        /// Half extents of what is currently shown, either box or billboard; UpdateCamera fits
        /// these.
        /// </summary>
        private double _halfWidth = BoxWidth / 2.0;
        private double _halfHeight = BoxHeight / 2.0;
        private double _halfDepth = BoxDepth / 2.0;

        /// <summary>
        /// Requested by SetShape but used only when SetTextures next builds the box.
        /// </summary>
        private double _shapeWidth = BoxWidth;
        private double _shapeDepth = BoxDepth;

        private ImageSource? _lastFrontTexture;
        private ImageSource? _lastBackTexture;
        private ImageSource? _lastSpineTexture;
        /// <summary>
        /// Set to false by SetBillboard, so a later SetShape does not replace a billboard with a
        /// box.
        /// </summary>
        private bool _texturesApplied;

        private bool _dragging;
        private Point _dragStart;
        private double _angleAtDragStart;
        private bool _moved;

        /// <summary>
        /// ClickCount of the most recent press, so Clicked handlers can tell a double click.
        /// </summary>
        public int LastClickCount { get; private set; } = 1;

        public event EventHandler? Clicked;

        /// <summary>
        /// Carries the final angle, normalized into the range (-180, 180].
        /// </summary>
        public event EventHandler<double>? RotationCommitted;

        public static double DefaultAngle => RestingAngle;

        public Box3DView()
        {
            // Yaw about the world Y axis, starting at RestingAngle.
            _spin = new AxisAngleRotation3D(new Vector3D(0, 1, 0), RestingAngle);

            var scene = new Model3DGroup();
            scene.Children.Add(new AmbientLight(Color.FromRgb(154, 154, 154)));
            scene.Children.Add(new DirectionalLight(
                Color.FromRgb(180, 180, 180), new Vector3D(-0.45, -0.35, -1.0)));
            scene.Children.Add(new DirectionalLight(
                Color.FromRgb(80, 80, 80), new Vector3D(0.8, 0.2, 0.6)));
            scene.Children.Add(_faces);

            var world = new ModelVisual3D
            {
                Content = scene,
                Transform = new RotateTransform3D(_spin)
            };

            // This position is a placeholder that UpdateCamera replaces once the control has a
            // size.
            _camera = new PerspectiveCamera
            {
                Position = new Point3D(0, 0, 2.6),
                LookDirection = new Vector3D(0, 0, -1),
                UpDirection = new Vector3D(0, 1, 0),
                FieldOfView = FieldOfViewDegrees
            };

            _viewport = new Viewport3D
            {
                ClipToBounds = false,
                Camera = _camera
            };
            _viewport.Children.Add(world);

            Content = _viewport;
            // A transparent background, unlike a null one, is hit-testable, so presses on empty
            // parts of the control still start a drag.
            Background = Brushes.Transparent;
            Cursor = System.Windows.Input.Cursors.Hand;
            Focusable = false;

            // Every change to the spin, including drag moves and animation ticks, refits the
            // camera because the rotated footprint changes width.
            SizeChanged += (_, _) => UpdateCamera();
            _spin.Changed += (_, _) => UpdateCamera();
        }

        public void SetAngle(double degrees)
        {
            // Clears any running or held animation; otherwise its value would override the local
            // angle set next.
            _spin.BeginAnimation(AxisAngleRotation3D.AngleProperty, null);
            _spin.Angle = degrees;
        }

        public void SetShape(double faceAspect, double depthRatio)
        {
            // NaN or infinite inputs fall back to the default proportions, and other values are
            // clamped. Example: SetShape(3.0, 0.01) gives width 2.5 and depth 0.03.
            double a = double.IsNaN(faceAspect) || double.IsInfinity(faceAspect)
                ? BoxWidth
                : Math.Clamp(faceAspect, MinFaceAspect, MaxFaceAspect);
            double d = double.IsNaN(depthRatio) || double.IsInfinity(depthRatio)
                ? BoxDepth
                : Math.Clamp(depthRatio, MinDepthRatio, MaxDepthRatio);
            _shapeWidth  = BoxHeight * a;
            _shapeDepth  = BoxHeight * d;
            // An already built box is rebuilt with its last textures; otherwise the shape waits
            // for the next SetTextures call.
            if (_texturesApplied)
                SetTextures(_lastFrontTexture, _lastBackTexture, _lastSpineTexture);
        }

        private void UpdateCamera()
        {
            double viewWidth = ActualWidth;
            double viewHeight = ActualHeight;
            // Before layout the size is zero, and the camera keeps its previous position.
            if (viewWidth <= 0 || viewHeight <= 0) return;

            // Tangent of half the field of view (degrees × π / 360), shrunk by FillFraction.
            // Example: 26° gives tan 13° ≈ 0.231, times 0.94 ≈ 0.217; a 200×300 view gives a
            // vertical value of 0.326.
            double tanHalfHorizontal = Math.Tan(FieldOfViewDegrees * Math.PI / 360.0) * FillFraction;
            double tanHalfVertical = tanHalfHorizontal * viewHeight / viewWidth;
            if (tanHalfHorizontal <= 0 || tanHalfVertical <= 0) return;

            double radians = _spin.Angle * Math.PI / 180.0;
            double sin = Math.Sin(radians);
            double cos = Math.Cos(radians);

            double required = 0;
            // Rotates the four corners of the XZ footprint the same way the world transform does.
            // A corner at depth worldZ fits when the camera distance is at least |x| / tan +
            // worldZ, and the same holds for the half height. Example at angle 0 in a square view:
            // 0.5 / 0.217 + 0.075 ≈ 2.38.
            for (int i = 0; i < 4; i++)
            {
                double x = (i < 2 ? _halfWidth : -_halfWidth);
                double z = (i % 2 == 0 ? _halfDepth : -_halfDepth);
                double worldX = x * cos + z * sin;
                double worldZ = -x * sin + z * cos;
                required = Math.Max(required, Math.Abs(worldX) / tanHalfHorizontal + worldZ);
                required = Math.Max(required, _halfHeight / tanHalfVertical + worldZ);
            }
            _camera.Position = new Point3D(0, 0, required);
        }


        /// <summary>
        /// Remembers its inputs so SetShape can rebuild the box, then replaces all faces using the
        /// current shape.
        /// </summary>
        public void SetTextures(ImageSource? front, ImageSource? back, ImageSource? spine)
        {
            _lastFrontTexture = front;
            _lastBackTexture = back;
            _lastSpineTexture = spine;
            _texturesApplied = true;

            _faces.Children.Clear();

            _halfWidth = _shapeWidth / 2.0;
            _halfHeight = BoxHeight / 2.0;
            _halfDepth = _shapeDepth / 2.0;

            // Dark material used for any face that has neither an image nor a sampled colour.
            var missing = new DiffuseMaterial(new SolidColorBrush(Color.FromRgb(0x1A, 0x1A, 0x1A)));
            if (missing.CanFreeze) missing.Freeze();

            // The sampler may return null. A spine image covers both side faces; otherwise the
            // sides, like the top and bottom, use sampled edge colours. The back uses its image
            // when given.
            var edgeColors = RetroBoxEdgeColorSampler.Sample(front);
            var leftMaterial = spine is null
                ? MaterialFromSampled(edgeColors?.Left, missing)
                : MaterialFromImage(spine, missing);
            var rightMaterial = spine is null
                ? MaterialFromSampled(edgeColors?.Right, missing)
                : MaterialFromImage(spine, missing);
            var topMaterial = MaterialFromSampled(edgeColors?.Top, missing);
            var bottomMaterial = MaterialFromSampled(edgeColors?.Bottom, missing);
            var backMaterial = back is not null
                ? MaterialFromImage(back, missing)
                : MaterialFromSampled(edgeColors?.Back, missing);

            double w = _shapeWidth / 2.0;
            double h = BoxHeight / 2.0;
            double d = _shapeDepth / 2.0;

            // Corners are listed top-left, top-right, bottom-right, bottom-left as seen from
            // outside that face, so each texture appears upright from outside.
            AddFace(new Point3D(-w, h, d), new Point3D(w, h, d),
                    new Point3D(w, -h, d), new Point3D(-w, -h, d),
                    MaterialFromImage(front, missing)); // +Z
            AddFace(new Point3D(w, h, -d), new Point3D(-w, h, -d),
                    new Point3D(-w, -h, -d), new Point3D(w, -h, -d),
                    backMaterial); // -Z
            AddFace(new Point3D(-w, h, -d), new Point3D(-w, h, d),
                    new Point3D(-w, -h, d), new Point3D(-w, -h, -d),
                    leftMaterial); // -X
            AddFace(new Point3D(w, h, d), new Point3D(w, h, -d),
                    new Point3D(w, -h, -d), new Point3D(w, -h, d),
                    rightMaterial); // +X
            AddFace(new Point3D(-w, h, -d), new Point3D(w, h, -d),
                    new Point3D(w, h, d), new Point3D(-w, h, d),
                    topMaterial); // +Y
            AddFace(new Point3D(-w, -h, d), new Point3D(w, -h, d),
                    new Point3D(w, -h, -d), new Point3D(-w, -h, -d),
                    bottomMaterial); // -Y

            // The extents have changed, so the camera distance is recomputed.
            UpdateCamera();
        }

        /// <summary>
        /// Replaces the box with a flat card and forgets the box textures, so SetShape will not
        /// rebuild a box over it.
        /// </summary>
        public void SetBillboard(ImageSource? art)
        {
            _faces.Children.Clear();
            _lastFrontTexture = null;
            _lastBackTexture = null;
            _lastSpineTexture = null;
            _texturesApplied = false;

            double aspect = 1.0;
            try
            {
                // Bitmaps use pixel dimensions; other image sources use their size in
                // device-independent units. Failures and nonsensical results give 1.
                if (art is BitmapSource bmp && bmp.PixelHeight > 0)
                    aspect = (double)bmp.PixelWidth / bmp.PixelHeight;
                else if (art is not null && art.Height > 0)
                    aspect = art.Width / art.Height;
            }
            catch { aspect = 1.0; }
            if (double.IsNaN(aspect) || double.IsInfinity(aspect) || aspect <= 0) aspect = 1.0;

            // Fits the art inside a 1×1 square. Example: 400×300 gives aspect 1.333, width 1 and
            // height 0.75; 300×400 gives width 0.75 and height 1.
            double fitHeight = 1.0;
            double fitWidth = fitHeight * aspect;
            if (fitWidth > 1.0)
            {
                fitWidth = 1.0;
                fitHeight = 1.0 / aspect;
            }
            _halfWidth = fitWidth / 2.0;
            _halfHeight = fitHeight / 2.0;
            // Two faces 0.003 apart, one facing each way, make the card visible from both sides.
            _halfDepth = 0.0015;

            Material material;
            if (art is null)
            {
                material = new DiffuseMaterial(new SolidColorBrush(Color.FromRgb(0x1A, 0x1A, 0x1A)));
            }
            else
            {
                var brush = new ImageBrush(art) { Stretch = Stretch.Fill, ViewportUnits = BrushMappingMode.RelativeToBoundingBox };
                if (brush.CanFreeze) brush.Freeze();
                material = new DiffuseMaterial(brush);
            }

            double w = _halfWidth;
            double h = _halfHeight;
            double d = 0.0015;

            AddFace(new Point3D(-w, h, d), new Point3D(w, h, d),
                    new Point3D(w, -h, d), new Point3D(-w, -h, d), material);       // +Z (visible)
            // The corners are listed as seen from behind, so the art reads the same way from that
            // side instead of appearing mirrored.
            AddFace(new Point3D(w, h, -d), new Point3D(-w, h, -d),
                    new Point3D(-w, -h, -d), new Point3D(w, -h, -d), material);     // -Z back

            UpdateCamera();
        }

        private void AddFace(Point3D topLeft, Point3D topRight, Point3D bottomRight, Point3D bottomLeft, Material material)
        {
            var mesh = new MeshGeometry3D();
            mesh.Positions.Add(topLeft);
            mesh.Positions.Add(topRight);
            mesh.Positions.Add(bottomRight);
            mesh.Positions.Add(bottomLeft);

            // Maps the whole image onto the quad, with image top-left at the first corner.
            mesh.TextureCoordinates.Add(new System.Windows.Point(0, 0));
            mesh.TextureCoordinates.Add(new System.Windows.Point(1, 0));
            mesh.TextureCoordinates.Add(new System.Windows.Point(1, 1));
            mesh.TextureCoordinates.Add(new System.Windows.Point(0, 1));

            // Two triangles wound counter-clockwise as seen from outside. Only Material is set,
            // not BackMaterial, so the inner side of each quad is not drawn.
            mesh.TriangleIndices.Add(0);
            mesh.TriangleIndices.Add(2);
            mesh.TriangleIndices.Add(1);
            mesh.TriangleIndices.Add(0);
            mesh.TriangleIndices.Add(3);
            mesh.TriangleIndices.Add(2);
            mesh.Freeze();

            _faces.Children.Add(new GeometryModel3D(mesh, material));
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);

            // Clears a held snap animation so the angles written during the drag are what is
            // shown.
            _spin.BeginAnimation(AxisAngleRotation3D.AngleProperty, null);
            _dragging = true;
            _moved = false;
            LastClickCount = e.ClickCount;
            _dragStart = e.GetPosition(this);
            _angleAtDragStart = _spin.Angle;
            // Capture keeps move and release events coming when the pointer leaves the control.
            CaptureMouse();
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!_dragging) return;

            double dx = e.GetPosition(this).X - _dragStart.X;
            // More than 3 pixels makes the gesture a drag for good, even if the pointer comes back
            // to the start.
            if (!_moved && Math.Abs(dx) > 3) _moved = true;
            // The angle is measured from the press position rather than accumulated: 40 pixels to
            // the right gives the start angle + 22°.
            _spin.Angle = _angleAtDragStart + dx * DegreesPerPixel;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (!_dragging) return;
            _dragging = false;
            ReleaseMouseCapture();

            if (_moved)
            {
                // Normalizes into (-180, 180]. Example: -400 gives -40 from the remainder, then
                // 320, then -40.
                double angle = _spin.Angle % 360.0;
                if (angle < 0) angle += 360.0;
                if (angle > 180.0) angle -= 360.0;
                _spin.Angle = angle;
                RotationCommitted?.Invoke(this, angle);
            }
            else
            {
                // A press released without crossing the movement threshold counts as a click.
                Clicked?.Invoke(this, EventArgs.Empty);
            }
            e.Handled = true;
        }

     
        public void AnimateToDefault()
        {
            // Eases from the shown angle to RestingAngle over 340 ms. HoldEnd keeps the final
            // value until SetAngle or the next press clears the animation.
            var snap = new DoubleAnimation(_spin.Angle, RestingAngle,
                new Duration(TimeSpan.FromMilliseconds(340)))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.HoldEnd
            };
            _spin.BeginAnimation(AxisAngleRotation3D.AngleProperty, snap);
        }

        /// <summary>
        /// Without an image the shared fallback is returned; otherwise a frozen brush stretched
        /// over the face is used.
        /// </summary>
        private static Material MaterialFromImage(ImageSource? img, Material fallback)
        {
            if (img is null) return fallback;
            var brush = new ImageBrush(img)
            {
                Stretch = Stretch.Fill,
                ViewportUnits = BrushMappingMode.RelativeToBoundingBox
            };
            if (brush.CanFreeze) brush.Freeze();
            return new DiffuseMaterial(brush);
        }

        private static Material MaterialFromSampled(
            System.Windows.Media.Color? sampled, Material fallback)
        {
            // Without a sampled colour the shared fallback is returned.
            if (!sampled.HasValue) return fallback;
            var brush = new System.Windows.Media.SolidColorBrush(sampled.Value);
            if (brush.CanFreeze) brush.Freeze();
            return new DiffuseMaterial(brush);
        }
    }
}
