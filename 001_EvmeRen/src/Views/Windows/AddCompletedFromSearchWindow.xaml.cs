/*
 * Hosts a view model that adds a completed game from a search hit, passing it the store search
 * services, the completion service and the HTTP client. The window copies the view model's cover
 * URL into an image and starts loading once the window has loaded. It closes with a dialog result
 * of true on success or false on cancel, and on success it first resets an owning search window.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Models;
using EvmeRen.Services;
using EvmeRen.Services.Completion;
using EvmeRen.Services.GameAdding.Search;
using EvmeRen.ViewModels.GameSearch;

namespace EvmeRen.Views.Windows;

public partial class AddCompletedFromSearchWindow : Window
{
    private readonly AddCompletedFromSearchViewModel _viewModel;

    public AddCompletedFromSearchWindow(
        GameSearchHit hit,
        SteamStoreSearchService steam,
        EpicStoreSearchService epic,
        GogStoreSearchService gog,
        CompletedGameService completedService,
        HttpClient http)
    {
        InitializeComponent();

        _viewModel = new AddCompletedFromSearchViewModel(hit, steam, epic, gog, completedService, http);
        _viewModel.AddedSuccessfully += OnAddedSuccessfully;
        _viewModel.Cancelled += OnCancelled;
        // The cover is set in code rather than bound, so each CoverImageUrl change must re-run
        // UpdateCoverImage.
        _viewModel.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(AddCompletedFromSearchViewModel.CoverImageUrl))
                UpdateCoverImage();
        };

        DataContext = _viewModel;
        // Called once here because a URL that was set before the handler was attached raises no
        // change event.
        UpdateCoverImage();

        // Loading waits for Loaded, so it runs only after the window and its controls exist.
        Loaded += async (s, e) => await _viewModel.LoadAsync();
    }

    private void UpdateCoverImage()
    {
        string imageUrl = _viewModel.CoverImageUrl;
        if (string.IsNullOrEmpty(imageUrl))
        {
            CoverImage.Source = null;
            return;
        }
        // Any failure to build the bitmap leaves the image empty instead of escaping the handler.
        try
        {
            var bitmap = GatedBitmap.FromUri(imageUrl);
            CoverImage.Source = bitmap;
        }
        catch
        {
            CoverImage.Source = null;
        }
    }

    private void OnAddedSuccessfully()
    {
        // The search window is reset before DialogResult is set and the window closes.
        if (Owner is GameSearchWindow gameSearch)
            gameSearch.ResetForNextSearch();

        DialogResult = true;
        Close();
    }

    private void OnCancelled()
    {
        DialogResult = false;
        Close();
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }
}
