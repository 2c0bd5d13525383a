using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvmeRen.ViewModels.Speedrun;

namespace EvmeRen.Controls.Speedrun
{
    /// <summary>
    /// Preview of the speedrun overlay panel for the editor.
    ///
    /// Hosts <see cref="SpeedrunOverlayPanel"/> bound either to a view model supplied by the host
    /// through <see cref="OverlayViewModel"/>, or - when none is supplied - to its own sample view
    /// model (<see cref="SpeedrunOverlayViewModel.SeedPreviewSample"/>).
    ///
    /// Custom elements bound through <see cref="Elements"/> are drawn on a drag layer; pressing on
    /// an element's handle and dragging moves it (<see cref="StageCustomElementRowViewModel.SetPosition"/>).
    /// </summary>
    public partial class SpeedrunOverlayPreview : UserControl
    {
        /// <summary>
        /// The view model is attached on Loaded, not in the constructor, so no sample copy is built
        /// for a preview that never loads.
        /// </summary>
        public SpeedrunOverlayPreview()
        {
            InitializeComponent();
            Loaded += OnPreviewLoaded;
            Unloaded += OnPreviewUnloaded;
        }

        /// <summary>
        /// When set, the preview shares that exact view model rather than owning a sample copy.
        /// </summary>
        public static readonly DependencyProperty OverlayViewModelProperty =
            DependencyProperty.Register(nameof(OverlayViewModel), typeof(SpeedrunOverlayViewModel), typeof(SpeedrunOverlayPreview), new PropertyMetadata(null, OnOverlayViewModelChanged));

        public SpeedrunOverlayViewModel? OverlayViewModel
        {
            get => (SpeedrunOverlayViewModel?)GetValue(OverlayViewModelProperty);
            set => SetValue(OverlayViewModelProperty, value);
        }

        /// <summary>
        /// Fires when the property is set or cleared. Clearing it falls back to the owned sample
        /// copy, but only once the control is loaded.
        /// </summary>
        private static void OnOverlayViewModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
            => ((SpeedrunOverlayPreview)d).ApplyDataContext();

        /// <summary>
        /// Standalone owned sample copy - null while an external <see cref="OverlayViewModel"/> is
        /// supplied. Created lazily in <see cref="ApplyDataContext"/> once the control is loaded.
        /// </summary>
        private SpeedrunOverlayViewModel? _ownVm;

        public static readonly DependencyProperty ElementsProperty =
            DependencyProperty.Register(nameof(Elements), typeof(IEnumerable), typeof(SpeedrunOverlayPreview), new PropertyMetadata(null));

        /// <summary>
        /// The custom elements shown on the drag layer. Dragging writes the element's own
        /// position directly (<see cref="StageCustomElementRowViewModel.SetPosition"/>), so changes
        /// land in the host's shared collection without a separate flush step.
        /// </summary>
        public IEnumerable? Elements
        {
            get => (IEnumerable?)GetValue(ElementsProperty);
            set => SetValue(ElementsProperty, value);
        }

        // Element move handle: each element's chrome Border handles the Preview (tunnel) mouse
        // events. The element moves by the cursor's delta from the press point, clamped to the
        // drag layer's bounds.
        private FrameworkElement? _handleEl;
        /// <summary>
        /// Set only while a drag is armed by a press on an element handle. Cleared on button-up.
        /// </summary>
        private StageCustomElementRowViewModel? _handleRow;
        private Point _handleDownPos;
        private double _handleStartX, _handleStartY;

        private void ElementHandle_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement el || el.DataContext is not StageCustomElementRowViewModel row) return;
            _handleEl = el;
            _handleRow = row;
            // Positions are taken relative to the drag layer, not the handle, so the handle moving
            // under the cursor does not distort the delta.
            _handleDownPos = e.GetPosition(ElementDragLayer);
            _handleStartX = row.X;
            _handleStartY = row.Y;
            // Capture keeps move and up events arriving at the handle even when the cursor leaves
            // it or the layer.
            el.CaptureMouse();
            e.Handled = true;
        }

        private void ElementHandle_MouseMove(object sender, MouseEventArgs e)
        {
            // A move with the button already released (for example, capture lost) is ignored
            // rather than continuing the drag.
            if (_handleEl is null || _handleRow is null || e.LeftButton != MouseButtonState.Pressed) return;
            var cur = e.GetPosition(ElementDragLayer);
            // Start position plus cursor delta. Pressing at (100,50) on an element at (20,10) and
            // moving to (130,40) gives (50,0).
            double nx = _handleStartX + (cur.X - _handleDownPos.X);
            double ny = _handleStartY + (cur.Y - _handleDownPos.Y);
            // The element's top-left stays within 0..size-1 of the layer. The element's own size
            // is not subtracted, so it can hang past the right and bottom edges. A layer that is
            // not yet measured clamps to 0.
            double maxX = Math.Max(0, ElementDragLayer.ActualWidth - 1);
            double maxY = Math.Max(0, ElementDragLayer.ActualHeight - 1);
            nx = Math.Max(0, Math.Min(nx, maxX));
            ny = Math.Max(0, Math.Min(ny, maxY));
            _handleRow.SetPosition(nx, ny);
            e.Handled = true;
        }

        private void ElementHandle_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // The button-up may reach an element whose own press never armed a drag; only
            // ReleaseMouseCapture needs the actual handle, the state reset is harmless.
            if (_handleEl is not null)
            {
                _handleEl.ReleaseMouseCapture();
                e.Handled = true;
            }
            _handleEl = null;
            _handleRow = null;
        }

        private void OnPreviewLoaded(object sender, RoutedEventArgs e) => ApplyDataContext();

        /// <summary>
        /// With <see cref="OverlayViewModel"/> set, binds the panel to the host's view model
        /// directly and disposes any standalone copy created earlier. Otherwise a standalone
        /// sample copy seeded with fake timer data is created (once) so the panel always has
        /// something to show.
        /// </summary>
        private void ApplyDataContext()
        {
            if (OverlayViewModel != null)
            {
                // An external view model takes precedence, and any sample copy made earlier is
                // disposed here rather than left running.
                DisposeOwnVm();
                PreviewPanel.DataContext = OverlayViewModel;
                return;
            }
            // Without an external view model, nothing is created before load. OnPreviewLoaded
            // calls back in once loaded.
            if (!IsLoaded) return;
            if (_ownVm != null)
            {
                PreviewPanel.DataContext = _ownVm;
                return;
            }
            // Built without dependencies (both arguments null) and filled with fake timer data
            // purely for display.
            _ownVm = new SpeedrunOverlayViewModel(null, null);
            _ownVm.SeedPreviewSample();
            PreviewPanel.DataContext = _ownVm;
        }

        private void OnPreviewUnloaded(object sender, RoutedEventArgs e)
        {
            // The panel is detached before disposing so that bindings do not read from a disposed
            // view model.
            PreviewPanel.DataContext = null;
            DisposeOwnVm();
        }

        private void DisposeOwnVm()
        {
            if (_ownVm == null) return;
            // Disposal errors are swallowed so unload always completes, and the field is cleared
            // either way.
            try { _ownVm.Dispose(); } catch { }
            _ownVm = null;
        }
    }
}
