using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// A floating, semi-transparent ghost of a dragged row, drawn in an AdornerLayer.
    /// The caller supplies the ghost's size.
    /// </summary>
    public sealed class DragAdorner : Adorner
    {
        private readonly Rectangle _ghost;
        private double _left;
        private double _top;

        public DragAdorner(UIElement adornedElement, Visual dragVisual, Size size)
            : base(adornedElement)
        {
            // Both the adorner and the ghost ignore hit testing, so drag-over and drop events
            // reach the elements under the pointer.
            IsHitTestVisible = false; // never swallow the drop target

            _ghost = new Rectangle
            {
                Width = size.Width,
                Height = size.Height,
                IsHitTestVisible = false,
                Opacity = 0.78,
                Fill = new VisualBrush(dragVisual),
            };
            AddVisualChild(_ghost);
        }

        /// <summary>Moves the ghost to the given position and refreshes the layer.</summary>
        public void SetPosition(double left, double top)
        {
            _left = left;
            _top = top;

            (Parent as AdornerLayer)?.Update(AdornedElement);
        }

        protected override Size MeasureOverride(Size constraint)
        {
            _ghost.Measure(constraint);
            return _ghost.DesiredSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // The ghost is arranged at the origin with its own size. Its placement comes only from
            // the translate transform in GetDesiredTransform.
            _ghost.Arrange(new Rect(_ghost.DesiredSize));
            return finalSize;
        }

        /// <summary>
        /// The index is ignored because there is always exactly one child.
        /// </summary>
        protected override Visual GetVisualChild(int index) => _ghost;
        protected override int VisualChildrenCount => 1;

        /// <summary>
        /// Offsets the base transform by the last position set through <see cref="SetPosition"/>.
        /// </summary>
        public override GeneralTransform GetDesiredTransform(GeneralTransform transform)
        {
            var group = new GeneralTransformGroup();

            var parent = base.GetDesiredTransform(transform);
            if (parent != null) group.Children.Add(parent);

            // The translate is added last, so the offset is applied after the layer's own
            // transform, in the layer's coordinates.
            group.Children.Add(new TranslateTransform(_left, _top));
            return group;
        }
    }
}
