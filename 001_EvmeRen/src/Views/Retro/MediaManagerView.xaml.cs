/*
 * Shows a media-management overlay for one game and hands its button clicks to a view model that
 * is created only once. The first Open gets three services from the app container, builds the view
 * model and copies its StatusText into the status label. Later Opens reuse that view model, load
 * the new game and rebind the slot list. Each slot button carries its MediaSlot in Tag. The async
 * handlers await the view model and record any exception as a breadcrumb instead of letting it
 * escape. Close collapses the overlay and then raises CloseRequested.
 */
using EvmeRen.Helpers.Imaging;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Retro;
using EvmeRen.ViewModels.Retro;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace EvmeRen.Views.Retro;

/// <summary>
/// The custom Media Manager Control Panel. A themed overlay that drives MediaManagerViewModel.
///
///   MediaManagerView.Open(game)     → populates + shows.
///   MediaManagerView.CloseRequested → raised after the overlay collapses.
/// </summary>
public partial class MediaManagerView : UserControl
{
    /// <summary>
    /// Stays null until an Open finds all three services, which is why every click handler checks
    /// it first.
    /// </summary>
    private MediaManagerViewModel? _viewModel;

    public event EventHandler? CloseRequested;

    public MediaManagerView()
    {
        InitializeComponent();
    }

    public void Open(RetroGame game)
    {
        if (_viewModel == null)
        {
            var library = App.Services.GetService(typeof(IRomLibraryService)) as IRomLibraryService;
            var art = App.Services.GetService(typeof(IConsoleArtResolver)) as IConsoleArtResolver;
            var catalog = App.Services.GetService(typeof(RetroPlatformCatalog)) as RetroPlatformCatalog;
            // If any service is missing, Open returns without loading the game or showing the
            // overlay.
            if (library == null || art == null || catalog == null) return;
            _viewModel = new MediaManagerViewModel(library, art, catalog);
            // This subscription happens once, because the view model is built once;
            // Dispatcher.Invoke runs the label update on the UI thread whatever thread raised the
            // change.
            _viewModel.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(MediaManagerViewModel.StatusText))
                    Dispatcher.Invoke(() => StatusLabel.Text = _viewModel.StatusText);
            };
        }

        _viewModel.LoadGame(game);
        GameTitleLabel.Text = game.Title;
        SlotsList.ItemsSource = _viewModel.MediaSlots;
        // Clears any status left over from the previously opened game.
        StatusLabel.Text = string.Empty;
        ManagerOverlayRoot.Visibility = Visibility.Visible;
        Focus();
    }

    public void Close()
    {
        ManagerOverlayRoot.Visibility = Visibility.Collapsed;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Decodes each slot's source file (the image's Tag holds its path) at 80 px.
    /// </summary>
    private void SlotImage_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is Image img && img.Tag is string tag && !string.IsNullOrEmpty(tag))
        {
            // A missing or empty path leaves the image's Source unchanged.
            if (System.IO.File.Exists(tag)) img.Source = GatedBitmap.FromUri(tag, 80, 0);
        }
    }

    private async void RescrapeSlot_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: MediaSlot slot } && _viewModel != null)
        {
            // The catch keeps an exception from escaping this async void handler, where it would
            // go to the dispatcher unhandled.
            try { await _viewModel.RescrapeTypeAsync(slot); }
            catch (Exception ex) { EvmeRen.Helpers.CrashLogger.Breadcrumb($"RescrapeSlot_Click (suppressed): {ex.Message}"); }
        }
    }

    private async void CustomArt_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: MediaSlot slot } && _viewModel != null)
        {
            try { await _viewModel.SetCustomArtAsync(slot); }
            catch (Exception ex) { EvmeRen.Helpers.CrashLogger.Breadcrumb($"CustomArt_Click (suppressed): {ex.Message}"); }
        }
    }

    private async void ClearSlot_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: MediaSlot slot } && _viewModel != null)
        {
            try { await _viewModel.ClearTypeAsync(slot); }
            catch (Exception ex) { EvmeRen.Helpers.CrashLogger.Breadcrumb($"ClearSlot_Click (suppressed): {ex.Message}"); }
        }
    }

    private async void RescrapeAll_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel != null)
        {
            try { await _viewModel.RescrapeAllAsync(); }
            catch (Exception ex) { EvmeRen.Helpers.CrashLogger.Breadcrumb($"RescrapeAll_Click (suppressed): {ex.Message}"); }
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    private void Scrim_Click(object sender, MouseButtonEventArgs e) => Close();
    /// <summary>
    /// Marks mouse presses inside the panel as handled so they do not bubble on to ancestor
    /// handlers.
    /// </summary>
    private void Panel_MouseDown(object sender, MouseButtonEventArgs e) => e.Handled = true;
    private void Manager_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { Close(); e.Handled = true; }
    }
}
