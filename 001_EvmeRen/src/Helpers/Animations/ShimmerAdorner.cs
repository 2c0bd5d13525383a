using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace EvmeRen.Helpers.Animations
{
    // Paints a bright, soft diagonal highlight band sweeping across an adorned element.
    // Fully framework-level (Grid + Rectangle + OpacityMask + key-frame animation), no 3D.
    internal sealed class ShimmerAdorner : Adorner
    {
        private const double BandWidth = 26;   // px
        private const double StartX = -34;     // far enough left to clear the skewed band

        private readonly VisualCollection _children;
        private readonly Grid _root;
        private readonly Rectangle _band;
        private readonly TranslateTransform _shift;
        private readonly HostWindowActivationWatcher _watcher;
        private bool _wantRun;

        public ShimmerAdorner(UIElement adornedElement) : base(adornedElement)
        {
            IsHitTestVisible = false;
            _children = new VisualCollection(this);

            // Diagonal slant comes from a skewed X render transform on the band rect;
            // the translate animates it across the card.
            _shift = new TranslateTransform(StartX, 0);
            var xform = new TransformGroup();
            xform.Children.Add(new SkewTransform(-20, 0));
            xform.Children.Add(_shift);

            _band = new Rectangle
            {
                Width = BandWidth,
                HorizontalAlignment = HorizontalAlignment.Left,
                IsHitTestVisible = false,
                RenderTransform = xform,
                Fill = BuildBandBrush()
            };

            // Clip band to the card's own silhouette via OpacityMask of the adorned element.
            _root = new Grid { ClipToBounds = true };
            _root.Children.Add(_band);
            // The VisualBrush paints the adorned element itself as the mask, so the band shows
            // only where the card has opaque pixels, such as inside rounded corners.
            _root.OpacityMask = new VisualBrush(adornedElement);

            _children.Add(_root);

            if (adornedElement is FrameworkElement fe)
            {
                // A width change alters the travel distance and the timing, so layout is
                // invalidated and the animation is rebuilt with the new numbers.
                fe.SizeChanged += (_, _) => { InvalidateMeasure(); Restart(); };
                _watcher = new HostWindowActivationWatcher(fe, _ => Restart());
            }
            else
            {
                // Without a FrameworkElement to watch, the adorner itself is used to find the host
                // window.
                _watcher = new HostWindowActivationWatcher(this, _ => Restart());
            }

            Loaded += (_, _) => { _wantRun = true; Restart(); };
            Unloaded += (_, _) => { _wantRun = false; Stop(); };
        }

        private static Brush BuildBandBrush()
        {
            var lg = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 0)
            };
            lg.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 255, 255), 0.0));
            lg.GradientStops.Add(new GradientStop(Color.FromArgb(38, 255, 255, 255), 0.5));
            lg.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 255, 255), 1.0));
            // The brush is frozen so the one shared instance cannot be changed and costs less to
            // render.
            lg.Freeze();
            return lg;
        }

        private void Restart()
        {
            // The band runs only while the adorner is loaded and the host window is active;
            // otherwise it is parked at StartX so no animation keeps ticking.
            if (!_wantRun || !_watcher.IsActive) { Stop(); return; }

            var w = AdornedElement.RenderSize.Width;
            // Before the first layout pass RenderSize is zero, so there is nothing to sweep; a
            // later SizeChanged calls Restart again.
            if (w <= 0) { Stop(); return; }

            // Width-relative travel: constant PIXEL speed (durations scale with width),
            // periodic resting gap so the shimmer reads as occasional, not nonstop.
            var end = w + 8;                                  // band exits slightly past the right edge
            // Travel runs from StartX to the right edge at 150 px/s, floored at 0.8 s; a 300 px
            // card travels 342 px, so the sweep takes 2.28 s.
            var sweep = System.Math.Max(0.8, (end - StartX) / 150.0);
            // The last 5 s hold the band at the end position, off the card, which gives the
            // resting gap before the repeat starts over at StartX.
            var period = sweep + 5.0;

            var anim = new DoubleAnimationUsingKeyFrames
            {
                RepeatBehavior = RepeatBehavior.Forever
            };
            anim.KeyFrames.Add(new LinearDoubleKeyFrame(StartX, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            anim.KeyFrames.Add(new LinearDoubleKeyFrame(end, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(sweep))));
            anim.KeyFrames.Add(new LinearDoubleKeyFrame(end, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(period))));

            _shift.BeginAnimation(TranslateTransform.XProperty, anim);
        }

        private void Stop()
        {
            // Clearing the animation first is required; otherwise the animated value would hide
            // the local X set on the next line.
            _shift.BeginAnimation(TranslateTransform.XProperty, null);
            _shift.X = StartX;
        }

        protected override Size MeasureOverride(Size constraint)
        {
            // The adorner takes the size of the adorned element rather than the size offered, so
            // the band covers the card exactly.
            var size = AdornedElement.RenderSize;
            _root.Measure(size);
            return size;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            _root.Arrange(new Rect(new Point(0, 0), AdornedElement.RenderSize));
            return finalSize;
        }

        protected override int VisualChildrenCount => _children.Count;
        protected override Visual GetVisualChild(int index) => _children[index];
    }
}
