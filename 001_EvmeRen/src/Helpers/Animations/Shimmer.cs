using System.Windows;
using System.Windows.Documents;

namespace EvmeRen.Helpers.Animations
{
    /// <summary>Attached property that toggles a shimmer adorner.
    /// Set Shimmer.IsActive="True" on any FrameworkElement (typically a Panel)
    /// to start the shimmer; flip it False to remove. The adorner is added to
    /// the element's AdornerLayer; registration is deferred until the element
    /// is Loaded (or an adorner layer is available).</summary>
    public static class Shimmer
    {
        /// <summary>
        /// Only FrameworkElements react; on other objects the value is stored and does nothing.
        /// </summary>
        public static readonly DependencyProperty IsActiveProperty =
            DependencyProperty.RegisterAttached(
                "IsActive", typeof(bool), typeof(Shimmer),
                new PropertyMetadata(false, OnIsActiveChanged));

        public static bool GetIsActive(DependencyObject o) => (bool)o.GetValue(IsActiveProperty);
        public static void SetIsActive(DependencyObject o, bool v) => o.SetValue(IsActiveProperty, v);

        // Hung on the FrameworkElement that owns the shimmer.
        private static readonly DependencyProperty AdornerProperty =
            DependencyProperty.RegisterAttached(
                "Adorner", typeof(ShimmerAdorner), typeof(Shimmer),
                new PropertyMetadata(null));

        private static void OnIsActiveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The handler is removed before it is added so repeated True sets never hook Loaded
            // more than once.
            if (d is not FrameworkElement fe) return;
            if ((bool)e.NewValue)
            {
                if (fe.IsLoaded) Attach(fe);
                else { fe.Loaded -= OnLoaded; fe.Loaded += OnLoaded; }
            }
            else
            {
                // Cleared so a pending Loaded does not attach after the shimmer was turned off.
                fe.Loaded -= OnLoaded;
                Detach(fe);
            }
        }

        private static void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe) return;
            fe.Loaded -= OnLoaded;
            // IsActive is read again because it may have been turned off before Loaded fired.
            if (GetIsActive(fe)) Attach(fe);
        }

        private static void Attach(FrameworkElement fe)
        {
            try
            {
                // The stored adorner guards against adding a second shimmer to the same element.
                if (fe.GetValue(AdornerProperty) is not null) return;
                var layer = AdornerLayer.GetAdornerLayer(fe);
                if (layer is null)
                {
                    // With no layer yet, attaching is retried on the next Loaded.
                    fe.Loaded -= OnLoaded;
                    fe.Loaded += OnLoaded;
                    return;
                }
                var adorner = new ShimmerAdorner(fe);
                layer.Add(adorner);
                fe.SetValue(AdornerProperty, adorner);
            }
            catch { /* swallow */ }
        }

        private static void Detach(FrameworkElement fe)
        {
            try
            {
                if (fe.GetValue(AdornerProperty) is ShimmerAdorner existing)
                {
                    var layer = AdornerLayer.GetAdornerLayer(fe);
                    layer?.Remove(existing);
                    // The reference is cleared even when no layer is found, so a later Attach can
                    // add a new adorner.
                    fe.SetValue(AdornerProperty, null);
                }
            }
            catch { /* swallow */ }
        }
    }
}
