using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using EvmeRen.Helpers.Win32;

namespace EvmeRen.Views.Windows
{
    /// <summary>
    /// Chrome-less, draggable host for <see cref="Controls.PaywallOverlay"/>,
    /// presented as a modal dialog.
    /// </summary>
    public partial class PaywallDialogWindow : Window
    {
        /// <summary>
        /// Minimum size of the paywall card. The window never shrinks below it, even on a smaller
        /// work area.
        /// </summary>
        private const double CardMinFootprintWidth = 800;
        private const double CardMinFootprintHeight = 480;

        public PaywallDialogWindow()
        {
            InitializeComponent();

            MouseLeftButtonDown += (_, e) =>
            {
                // The whole chrome-less surface drags the window. DragMove needs the left button
                // to be down.
                if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed) DragMove();
            };

            PaywallControl.PurchaseCompleted += (_, _) =>
            {
                // Setting DialogResult on a window shown with ShowDialog also closes it. The Close
                // call follows as well.
                DialogResult = true;
                Close();
            };
            PaywallControl.Dismissed += (_, _) =>
            {
                DialogResult = false;
                Close();
            };
        }

        /// <summary>
        /// Shrinks the window to the work area of the screen it appears on, less a 20px
        /// margin each side, but never below the 800×480 card footprint.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            double availW, availH;
            try
            {
                IntPtr h = new WindowInteropHelper(this).Handle;
                // Throwing here sends the code into the fallback, which uses the primary work
                // area.
                if (h == IntPtr.Zero) throw new InvalidOperationException("No window handle yet.");
                System.Drawing.Rectangle wa = System.Windows.Forms.Screen.FromHandle(h).WorkingArea;
                DpiScale dpi = VisualTreeHelper.GetDpi(this);
                // Guards against a zero or NaN DPI scale. WinForms gives pixels, so they are
                // divided by the scale to get WPF units.
                double sx = dpi.DpiScaleX > 0 && !double.IsNaN(dpi.DpiScaleX) ? dpi.DpiScaleX : 1.0;
                double sy = dpi.DpiScaleY > 0 && !double.IsNaN(dpi.DpiScaleY) ? dpi.DpiScaleY : 1.0;
                // 40 is a 20-unit margin on each side.
                availW = wa.Width / sx - 40;
                availH = wa.Height / sy - 40;
            }
            catch
            {
                Rect wa = SystemParameters.WorkArea;
                availW = wa.Width - 40;
                availH = wa.Height - 40;
            }

            // Never larger than the XAML size, never smaller than the card footprint. With 1280
            // available the result is min(Width, 1240).
            Width = Math.Min(Width, Math.Max(CardMinFootprintWidth, availW));
            Height = Math.Min(Height, Math.Max(CardMinFootprintHeight, availH));
        }

        /// <summary>
        /// Sets the feature, its name, description, unlock price and optional preview
        /// image before <see cref="Window.ShowDialog"/>.
        /// </summary>
        public void InitializePaywall(
            string featureId,
            string featureName,
            string description,
            int price,
            string previewImage = null)
        {
            PaywallControl.FeatureId         = featureId;
            PaywallControl.FeatureName       = featureName;
            PaywallControl.FeatureDescription = description;
            PaywallControl.UnlockPrice       = price;
            PaywallControl.PreviewImagePath  = previewImage;
        }
    }
}
