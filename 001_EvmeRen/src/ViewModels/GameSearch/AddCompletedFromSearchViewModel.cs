using System;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using EvmeRen.Commands;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Services.Completion;
using EvmeRen.Services.GameAdding.Search;
using EvmeRen.Views.Dialogs;

namespace EvmeRen.ViewModels.GameSearch
{
    /// <summary>
    /// "Add to Completed" completion modal. Shows the metadata for a chosen
    /// storefront search hit, then on the user's Yes:
    ///   1. Downloads the cover to data/img/&lt;ext&gt;/&lt;storefront&gt;--&lt;id&gt;.&lt;ext&gt;
    ///   2. Builds a CompletedGame stamped Source=SearchAdded + SourceGameId=&lt;key&gt;
    ///      (where &lt;key&gt; = "&lt;Storefront&gt;:&lt;ExternalId&gt;", e.g. "Epic:42527...")
    ///   3. Calls CompletedGameService.AddAsync
    ///   4. Fires AddedSuccessfully so the hosting code-behind closes its flyout
    ///
    /// Cancel button = "Not now", which simply closes the modal without writing.
    ///
    /// While the metadata fetch is in flight we show a spinner. If the fetch
    /// returns null (storefront refused the request, network error, etc.) we
    /// still let the user Add using the minimal title + cover URL from the hit —
    /// the record just won't have developer / genre / release date filled in.
    /// </summary>
    public class AddCompletedFromSearchViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The hit supplies the storefront, id, name and thumbnail; it is never replaced, so the
        /// source id and cover fallback always come from the original search result.
        /// </summary>
        private readonly GameSearchHit _hit;
        private readonly SteamStoreSearchService _steam;
        private readonly EpicStoreSearchService _epic;
        private readonly EvmeRen.Services.GameAdding.Search.GogStoreSearchService _gog;
        private readonly CompletedGameService _completedService;
        private readonly HttpClient _http;

        /// <summary>
        /// One token for the modal's lifetime: "Not now" cancels it, which aborts both the metadata
        /// fetch and any cover download still running.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        // Metadata state — populated by LoadAsync after construction.
        private GameMetadataResult? _metadata;

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Raised after the game has been persisted. The host hooks this to
        /// close itself and settle the flyout.
        /// </summary>
        public event Action? AddedSuccessfully;

        /// <summary>Raised when the user clicks "Not now".</summary>
        public event Action? Cancelled;

        public AddCompletedFromSearchViewModel(GameSearchHit hit,
                                               SteamStoreSearchService steam,
                                               EpicStoreSearchService epic,
                                               EvmeRen.Services.GameAdding.Search.GogStoreSearchService gog,
                                               CompletedGameService completedService,
                                               HttpClient http)
        {
            _hit = hit ?? throw new ArgumentNullException(nameof(hit));
            _steam = steam ?? throw new ArgumentNullException(nameof(steam));
            _epic = epic ?? throw new ArgumentNullException(nameof(epic));
            _gog = gog ?? throw new ArgumentNullException(nameof(gog));
            _completedService = completedService ?? throw new ArgumentNullException(nameof(completedService));
            _http = http ?? throw new ArgumentNullException(nameof(http));

            // Pre-fill so the modal isn't blank while the metadata fetch spins.
            _title = hit.Name;
            _coverImageUrl = hit.ThumbnailUrl;
            // Enum name upper-cased, e.g. Steam becomes "STEAM"; set once because the hit cannot
            // change.
            StorefrontLabel = hit.Storefront.ToString().ToUpperInvariant();

            // canExecute blocks Add while metadata is loading, so a record is never built from the
            // pre-fill values while the fetch could still overwrite them.
            AddToCompletedCommand = new RelayCommand(
                execute: async _ => await ConfirmAddAsync(),
                canExecute: _ => !IsLoading && !IsAdding);
            NotNowCommand = new RelayCommand(_ =>
            {
                // Cancel before raising Cancelled so any pending fetch ends as
                // OperationCanceledException, which LoadAsync swallows without showing an error.
                _cts.Cancel();
                Cancelled?.Invoke();
            });

            // The fee line below the buttons is built in C# (not a XAML {Binding})
            // so it still shows the right price number even if the X2 language
            // switches don't re-evaluate the binding — the language listener below
            // rebuilds it. (See Services/Economy/ActionFeeService.Label.)
            EvmeRen.Helpers.Localization.LanguageChangeListener.Attach(this, () =>
            {
                // LoadError is a translated string computed on read, so it must be re-raised for
                // the new language to show.
                OnPropertyChanged(nameof(LoadError));
                OnPropertyChanged(nameof(FeeLabel));
            });
        }

        // ---------------------------------------------------------------
        // Bindables
        // ---------------------------------------------------------------

        /// <summary>Small storefront tag above the title — "STEAM", "EPIC"
        /// or "GOG".</summary>
        public string StorefrontLabel { get; }

        /// <summary>The two-choice modal's below-button fee line:
        /// "ADD TO COMPLETED: 200XP". Computed in C# (not a {Binding}) so the
        /// price shows even if the X2 language switch doesn't re-evaluate the
        /// binding; OnPropertyChanged("FeeLabel") rebuilds it on a switch.</summary>
        public string FeeLabel => EvmeRen.Services.Economy.ActionFeeService.Label(
            "ADD TO COMPLETED",
            EvmeRen.Services.Economy.ActionFeeService.MarkComplete);

        public ICommand AddToCompletedCommand { get; }
        public ICommand NotNowCommand { get; }

        private string _title;
        public string Title { get => _title; private set { _title = value; OnPropertyChanged(); } }

        private string _developer = string.Empty;
        public string Developer { get => _developer; private set { _developer = value; OnPropertyChanged(); } }

        private string _publisher = string.Empty;
        public string Publisher { get => _publisher; private set { _publisher = value; OnPropertyChanged(); } }

        private string _genre = string.Empty;
        public string Genre { get => _genre; private set { _genre = value; OnPropertyChanged(); } }

        private string _releaseDateText = string.Empty;
        public string ReleaseDateText { get => _releaseDateText; private set { _releaseDateText = value; OnPropertyChanged(); } }

        private string _description = string.Empty;
        public string Description { get => _description; private set { _description = value; OnPropertyChanged(); } }

        private string _coverImageUrl;
        public string CoverImageUrl { get => _coverImageUrl; private set { _coverImageUrl = value; OnPropertyChanged(); } }

        private bool _isLoading = true;
        public bool IsLoading { get => _isLoading; private set { _isLoading = value; OnPropertyChanged(); } }

        private bool _isAdding;
        public bool IsAdding { get => _isAdding; private set { _isAdding = value; OnPropertyChanged(); } }

        private bool _hasLoadError;
        public string? LoadError => _hasLoadError
            ? LocalizationManager.Tr("Couldn't fetch full metadata. You can still add the game with the basics shown.")
            : null;

        // ---------------------------------------------------------------
        // Metadata fetch (called by code-behind on construction)
        // ---------------------------------------------------------------

        public async Task LoadAsync()
        {
            try
            {
                // An unknown storefront yields null, which takes the same load-error path as a
                // failed fetch.
                _metadata = _hit.Storefront switch
                {
                    GameStorefront.Steam => await _steam.FetchMetadataAsync(_hit.ExternalId, _cts.Token),
                    GameStorefront.Epic => await _epic.FetchMetadataAsync(_hit.ExternalId, _cts.Token),
                    GameStorefront.Gog => await _gog.FetchMetadataAsync(_hit.ExternalId, _cts.Token),
                    _ => null
                };

                if (_metadata != null)
                {
                    // Title and cover are only overwritten by non-empty values so the pre-filled
                    // hit name and thumbnail survive sparse metadata; the other fields are copied
                    // as they come.
                    if (!string.IsNullOrEmpty(_metadata.Name)) Title = _metadata.Name;
                    Developer = _metadata.Developer;
                    Publisher = _metadata.Publisher;
                    Genre = _metadata.Genre;
                    // No release date leaves the text empty; the record later stores
                    // DateTime.MinValue for the same case.
                    ReleaseDateText = _metadata.ReleaseDate.HasValue
                        ? DateDisplayHelper.Date(_metadata.ReleaseDate.Value)
                        : string.Empty;
                    Description = _metadata.Description;
                    if (!string.IsNullOrEmpty(_metadata.CoverImageUrl))
                        CoverImageUrl = _metadata.CoverImageUrl;
                }
                else
                {
                    // A null result is not an exception, so the error flag is raised here as well
                    // as in the catch below.
                    _hasLoadError = true;
                    OnPropertyChanged(nameof(LoadError));
                }
            }
            catch (OperationCanceledException) { /* user dismissed */ }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb($"AddCompletedFromSearch metadata fetch failed: {ex.Message}");
                _hasLoadError = true;
                OnPropertyChanged(nameof(LoadError));
            }
            finally
            {
                // Runs on every exit, including cancellation, so the Add command is never left
                // disabled by a stuck spinner.
                IsLoading = false;
            }
        }

        // ---------------------------------------------------------------
        // Add flow
        // ---------------------------------------------------------------

        private async Task ConfirmAddAsync()
        {
            // Guards against a second click arriving before the command re-queries canExecute.
            if (IsAdding) return;
            IsAdding = true;
            try
            {
                // Storefront sourceIds carry a prefix ("Epic:<id>") so the
                // HasCompletion check can distinguish different storefronts.
                var sourceId = $"{_hit.Storefront}:{_hit.ExternalId}";

                // Already completed?  Show warning and stop — no re-add, no toast,
                // modal stays open so the user can pick another game or cancel.
                bool alreadyCompleted = await _completedService.IsAlreadyCompletedAsync(sourceId);
                // The check runs before the fee so an existing completion is never charged.
                if (alreadyCompleted)
                {
                    DarkMessageBox.Show(
                        string.Format(LocalizationManager.Tr("\"{0}\" is already in your Completed Games."), Title)
                        + "\n\n" + LocalizationManager.Tr("A game can only be marked complete once."),
                        LocalizationManager.Tr("ALREADY COMPLETED"),
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);
                    // Return inside try still reaches finally, so IsAdding is reset and the modal
                    // stays usable.
                    return;
                }

                // X2 action fee (same "ADD TO COMPLETED" price as the other two
                // completion entries). Only on the genuine-add path — "Not now"
                // / Cancelled above stays free — and only once per actual record.
                if (!await EvmeRen.Services.Economy.ActionFeeService.TryChargeAsync(
                        EvmeRen.Services.Economy.ActionFeeService.MarkComplete,
                        "search_add_to_completed_fee",
                        "Completed via search: " + Title)) return;

                // Cover first — the downloaded file path goes straight into the
                // CompletedGame record.
                string coverPath = await DownloadCoverAsync(sourceId);

                // Fields come from the bound properties, so they hold metadata values when the
                // fetch succeeded and the hit basics otherwise.
                var game = new CompletedGame
                {
                    GameTitle = Title,
                    Developer = Developer,
                    Publisher = Publisher,
                    Genre = Genre,
                    ReleaseDate = _metadata?.ReleaseDate ?? DateTime.MinValue,
                    CompletedDate = DateTime.Today,
                    System = "PC",
                    Category = CompletionCategory.PcConsole,
                    Source = CompletionSource.SearchAdded,
                    SourceGameId = sourceId,
                    CoverImagePath = coverPath,
                    Comment = string.Empty
                };

                // By this point the fee is already charged; every failure after it is handled
                // below or lands in the general catch.
                bool added = await _completedService.AddAsync(game);

                // AddAsync returns false when the game is already completed under a
                // different sourceId, which IsAlreadyCompletedAsync can't see. The
                // fee was charged but the completion never lands, so a refund is
                // requested and the user is told the game is already there.
                if (!added)
                {
                    // The breadcrumb is written before the refund attempt so the charge is logged
                    // even if the refund call throws.
                    CrashLogger.Breadcrumb($"search-add race: MarkComplete fee charged but '{Title}' was already completed -- filing refund marker");
                    // Service lookup may return null; both that and a failing request only log,
                    // and the user still sees the already-completed message.
                    var serverStore = App.Services.GetService<EvmeRen.Services.Server.ServerStoreClient>();
                    if (serverStore != null)
                    {
                        try
                        {
                            await serverStore.RequestRefundAsync(
                                purchaseId: 0L,
                                reason: "search-add aborted - already completed: " + Title);
                        }
                        catch (Exception rex)
                        {
                            CrashLogger.Breadcrumb($"search-add refund request FAILED for '{Title}' (manual review needed): {rex.Message}");
                        }
                    }
                    else
                    {
                        CrashLogger.Breadcrumb($"search-add refund could not be filed for '{Title}': ServerStoreClient unavailable (manual review needed)");
                    }
                    DarkMessageBox.Show(
                        string.Format(LocalizationManager.Tr("\"{0}\" is already in your Completed Games."), Title),
                        LocalizationManager.Tr("ALREADY COMPLETED"),
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);
                    return;
                }

                // Only raised after AddAsync returned true; every other path leaves the modal
                // open.
                AddedSuccessfully?.Invoke();
            }
            catch (Exception ex)
            {
                // Any exception, including from the fee or the save, ends here; the fee is not
                // refunded on this path.
                DarkMessageBox.Show(
                    string.Format(LocalizationManager.Tr("Couldn't add game: {0}"), EvmeRen.Helpers.FriendlyError.For(ex)),
                    LocalizationManager.Tr("ADD FAILED"),
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                IsAdding = false;
            }
        }

        /// <summary>
        /// Pulls the storefront cover down into data/img/&lt;ext&gt;/&lt;storefront&gt;--&lt;id&gt;.&lt;ext&gt;
        /// and returns the absolute local path. Returns an empty string when the hit
        /// has no cover URL or the download fails — we don't block the record save
        /// over a missing cover.
        /// </summary>
        private async Task<string> DownloadCoverAsync(string sourceId)
        {
            // Prefers the metadata cover; falls back to the hit thumbnail, and with neither the
            // record saves with an empty cover path.
            string? url = !string.IsNullOrEmpty(CoverImageUrl) ? CoverImageUrl : _hit.ThumbnailUrl;
            if (string.IsNullOrEmpty(url)) return string.Empty;

            try
            {
                // The ':' in "Steam:123" is invalid in Windows file names, so it becomes
                // "Steam_123".
                string safeId = MakeFileSafe(sourceId);
                string ext = GuessExtension(url);
                // The folder is the extension without its dot, e.g. ".png" gives data/img/png.
                string type = ext.TrimStart('.').ToLowerInvariant();
                if (string.IsNullOrEmpty(type)) type = "jpg";

                string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "img", type);
                if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
                // The same source id always maps to the same file, so a repeat download overwrites
                // the earlier cover.
                string path = Path.Combine(folder, safeId + ext);

                using var resp = await _http.GetAsync(url, _cts.Token);
                // A non-success status returns an empty path instead of throwing, so the save
                // still proceeds.
                if (!resp.IsSuccessStatusCode) return string.Empty;

                byte[] bytes = await resp.Content.ReadAsByteArrayAsync(_cts.Token);
                await File.WriteAllBytesAsync(path, bytes, _cts.Token);
                return path;
            }
            catch
            {
                // Also catches cancellation and file-system errors; cover problems never stop the
                // add.
                return string.Empty; // best-effort — record still saves
            }
        }

        private static string MakeFileSafe(string s)
        {
            // Replaces each invalid character one at a time; the result keeps the input's length.
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s;
        }

        /// <summary>
        /// Returns the URL path extension when it has one of at most five characters including the
        /// dot, e.g. ".jpeg"; otherwise, or for an unparseable URL, ".jpg".
        /// </summary>
        private static string GuessExtension(string url)
        {
            try
            {
                // AbsolutePath excludes the query string, so "cover.png?w=600" still yields
                // ".png".
                string path = new Uri(url).AbsolutePath;
                string ext = Path.GetExtension(path);
                if (!string.IsNullOrEmpty(ext) && ext.Length <= 5) return ext;
            }
            catch { }
            return ".jpg";
        }

        // ---------------------------------------------------------------
        // INotifyPropertyChanged
        // ---------------------------------------------------------------

        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
