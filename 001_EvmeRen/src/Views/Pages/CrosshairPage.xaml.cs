using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using EvmeRen.ViewModels.Pages;

namespace EvmeRen.Views.Pages
{
    /// <summary>
    /// The Crosshair page over <see cref="CrosshairPageViewModel"/>. The view model lives while
    /// the page is in the tree; the live preview re-renders on every PreviewTick.
    /// </summary>
    public partial class CrosshairPage : UserControl
    {
        private CrosshairPageViewModel? _viewModel;

        public CrosshairPage()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_viewModel != null) return;
            _viewModel = new CrosshairPageViewModel();
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            DataContext = _viewModel;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (_viewModel == null) return;
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _viewModel.Detach();
            _viewModel = null;
            DataContext = null;
        }

        // The preview's spec is the same object across edits, so the tick asks it to re-read.
        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(CrosshairPageViewModel.PreviewTick)) PreviewRenderer.Refresh();
        }
    }
}
