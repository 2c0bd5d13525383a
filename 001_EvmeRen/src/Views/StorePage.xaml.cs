/*
 * Runs the store page. It shows the catalog through a StorePageViewModel that is created on the
 * first Loaded event and then reloaded on every later load. It turns the view model's purchase,
 * artifact, redeem and error events into dialogs and toasts. It mirrors the wallet and GameScore
 * text pushed by MainWindow's static events, passing it through the account privacy mask. It also
 * drives the category sidebar, the search filter and the animated product-details overlay. Item
 * and category deep-links requested before the catalog has loaded are held in fields and replayed
 * by RunPendingDeepLink at the end of StorePage_Loaded.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Helpers.Localization;
using EvmeRen.Controls;
using EvmeRen.Services.Career;
using EvmeRen.ViewModels;
using EvmeRen.ViewModels.Pages;
using EvmeRen.Models;
using EvmeRen.Views.Dialogs;

namespace EvmeRen.Views
{
    public partial class StorePage : UserControl
    {
        /// <summary>
        /// Null until the first Loaded event, so every handler that uses it checks for null first;
        /// visibility changes and deep-links arriving earlier are ignored or deferred.
        /// </summary>
        private StorePageViewModel? _vm;
        /// <summary>
        /// Kept in a readonly field so the exact same delegate instance can be removed in Unloaded
        /// and re-added in Loaded; a fresh lambda would never match on removal.
        /// </summary>
        private readonly EventHandler<string> _walletDisplayHandler;
        private readonly EventHandler<string> _gameScoreDisplayHandler;
        /// <summary>Re-applies the privacy mask when the account privacy
        /// preference changes.</summary>
        private readonly Action _privacyChangedHandler;
        /// <summary>
        /// Text MainWindow pushes while a value is still loading; when privacy is off,
        /// ApplyWalletPrivacy swaps it for the loading-dots elements.
        /// </summary>
        private const string LoadingPlaceholder = "—";
        /// <summary>
        /// Set after ReleaseForHide and cleared after RehydrateForShow, so each hide is paired with
        /// exactly one show even if IsVisibleChanged repeats the same value.
        /// </summary>
        private bool _released;
        /// <summary>
        /// Id of the item the details overlay currently shows; the language-change callback reads
        /// it to re-render, and it is cleared only when the close fade-out completes.
        /// </summary>
        private string? _openDetailItemId;
        /// <summary>
        /// Deep-link item id waiting for the catalog to load; it takes precedence over the category
        /// field when both are set.
        /// </summary>
        private string? _pendingDeepLinkItemId;
        private string? _pendingDeepLinkCategory;

        public StorePage()
        {
            InitializeComponent();

            // Pause/rehydrate the catalog when the host swaps the visible page.
            IsVisibleChanged += StorePage_IsVisibleChanged;

            // The detail overlay resolves its localized texts at open time, so
            // a language change would leave them in the previous language.
            // Re-open the same item (without animation) while it's visible.
            LocalizationRefresh.OnLanguageChanged(this, () =>
            {
                if (ProductDetailsOverlay != null
                    && ProductDetailsOverlay.Visibility == Visibility.Visible
                    && !string.IsNullOrEmpty(_openDetailItemId))
                {
                    // animate: false rebuilds the texts in place without replaying the slide and
                    // fade, so the already-open overlay does not flicker on a language switch.
                    ShowProductDetails(_openDetailItemId, animate: false);
                }
            });

            // Subscribe to wallet display updates from MainWindow
            _walletDisplayHandler = (_, text) => Dispatcher.Invoke(() => {
                // The raw text is cached before masking so ApplyWalletPrivacy can re-render later
                // from the cache when only the privacy setting changes.
                _lastWalletText = text;
                ApplyWalletPrivacy();
            });
            _gameScoreDisplayHandler = (_, text) => Dispatcher.Invoke(() => {
                _lastGameScoreText = text;
                ApplyWalletPrivacy();
            });
            // These are static events, so the subscription keeps this page reachable until
            // StorePage_Unloaded removes it.
            MainWindow.WalletDisplayTextChanged += _walletDisplayHandler;
            MainWindow.GameScoreDisplayTextChanged += _gameScoreDisplayHandler;

            _privacyChangedHandler = () => Dispatcher.Invoke(ApplyWalletPrivacy);
            AccountPreferences.Changed += _privacyChangedHandler;
            Unloaded += StorePage_Unloaded;
            // Re-attach after a reload. Removing first keeps the first load from doubling them.
            Loaded += (_, _) =>
            {
                // The constructor has already subscribed once, so the first Loaded would add a
                // second copy without this removal; the remove-then-add pair leaves exactly one
                // subscription whether or not Unloaded ran in between.
                MainWindow.WalletDisplayTextChanged -= _walletDisplayHandler;
                MainWindow.WalletDisplayTextChanged += _walletDisplayHandler;
                MainWindow.GameScoreDisplayTextChanged -= _gameScoreDisplayHandler;
                MainWindow.GameScoreDisplayTextChanged += _gameScoreDisplayHandler;
                AccountPreferences.Changed -= _privacyChangedHandler;
                AccountPreferences.Changed += _privacyChangedHandler;
            };
        }

        // Last text pushed by MainWindow's display update, so the privacy
        // toggle can re-render the masked balance/GameScore even when the
        // text hasn't changed since the last push.
        private string _lastWalletText = "0 CR";
        /// <summary>
        /// Defaults shown until the first push or the sync in StorePage_Loaded replaces them.
        /// </summary>
        private string _lastGameScoreText = "0 GS";

        /// <summary>Applies the privacy mask to the score text and switches the
        /// balance/score displays between their text and their loading dots.
        /// Loading dots only show when privacy is off and the last pushed text
        /// is still the loading placeholder.</summary>
        private void ApplyWalletPrivacy()
        {
            // Masking overrides loading: with privacy on, the dots stay hidden even if the cached
            // text is the placeholder. Example: privacy off and wallet text "—" gives visible dots
            // and a collapsed balance; privacy on gives "••••" for the score and no dots.
            bool masked = AccountPreferences.PrivacyActive;
            bool crLoading = !masked && _lastWalletText == LoadingPlaceholder;
            bool gsLoading = !masked && _lastGameScoreText == LoadingPlaceholder;
            // Only the score's text is replaced here; the wallet elements get only their
            // visibility switched in this method.
            GameScoreText.Text = masked ? "••••" : _lastGameScoreText;
            // Text and dots visibilities are computed as opposites, so exactly one of each pair
            // shows.
            var crDotsVis = crLoading ? Visibility.Visible : Visibility.Collapsed;
            var crTextVis = crLoading ? Visibility.Collapsed : Visibility.Visible;
            var gsDotsVis = gsLoading ? Visibility.Visible : Visibility.Collapsed;
            var gsTextVis = gsLoading ? Visibility.Collapsed : Visibility.Visible;
            // The null checks guard against calls made before the XAML-named elements exist.
            if (WalletBalanceText != null) WalletBalanceText.Visibility = crTextVis;
            if (WalletLoadingDots != null) WalletLoadingDots.Visibility = crDotsVis;
            if (TopWalletText != null) TopWalletText.Visibility = crTextVis;
            if (TopWalletLoadingDots != null) TopWalletLoadingDots.Visibility = crDotsVis;
            if (GameScoreText != null) GameScoreText.Visibility = gsTextVis;
            if (GameScoreLoadingDots != null) GameScoreLoadingDots.Visibility = gsDotsVis;
        }

        private void StorePage_Unloaded(object sender, RoutedEventArgs e)
        {
            // Drops the static-event subscriptions so MainWindow's events no longer reference this
            // page after it leaves the tree; Loaded adds them back.
            MainWindow.WalletDisplayTextChanged -= _walletDisplayHandler;
            MainWindow.GameScoreDisplayTextChanged -= _gameScoreDisplayHandler;
            AccountPreferences.Changed -= _privacyChangedHandler;
        }

        /// <summary>Catalog teardown on hide / rebuild on show, via
        /// <see cref="StorePageViewModel.ReleaseForHide"/> and
        /// <see cref="StorePageViewModel.RehydrateForShow"/>.</summary>
        private void StorePage_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                // Before the first load there is no catalog to release, so visibility changes are
                // ignored until _vm exists.
                if (_vm == null) return;
                // NewValue is boxed; anything other than a true bool counts as hidden.
                bool visible = e.NewValue is bool b && b;
                if (!visible)
                {
                    // A repeated hide does nothing, so ReleaseForHide runs at most once per hidden
                    // period.
                    if (_released) return;
                    _released = true;
                    _vm.ReleaseForHide();
                }
                else
                {
                    // Showing without a prior release does nothing, which covers the first show
                    // right after loading.
                    if (!_released) return;
                    _released = false;
                    // A rehydrate failure is swallowed; _released is already false, so the next
                    // hide still releases.
                    try { _vm.RehydrateForShow(); } catch { /* best-effort */ }
                }
            }
            catch { }
        }

        private async void StorePage_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Piggyback a token-balance refresh on the store opening.
                try
                {
                    // The returned task is not awaited, so the page load carries on while the
                    // fetch runs; any synchronous throw is swallowed by the surrounding catch.
                    App.Services?.GetService<EvmeRen.Services.Server.ServerMeFetcher>()?.FetchAsync();
                }
                catch { }

                // Sync the masked balance/score text with MainWindow's current
                // display.
                try
                {
                    // The window lookup can yield null or another window type, in which case the
                    // cached defaults stay.
                    var window = Window.GetWindow(this);
                    if (window is MainWindow mw)
                    {
                        _lastWalletText = mw.WalletDisplayText;
                        _lastGameScoreText = mw.GameScoreDisplayText;
                        ApplyWalletPrivacy();
                    }
                }
                catch { }

                // Only create and initialize VM once
                if (_vm == null)
                {
                    _vm = new StorePageViewModel();
                    _vm.PurchaseConfirmationRequested += OnPurchaseConfirmationRequested;
                    _vm.ArtifactPurchaseRequested += OnArtifactPurchaseRequested;
                    // Prestige-Token redeem. Wired like PurchaseConfirmationRequested
                    // (the VM raises events, the page shows them) so the VM
                    // stays UI-agnostic.
                    _vm.RedeemConfirmationRequested += OnRedeemConfirmationRequested;
                    _vm.ErrorRequested += OnErrorRequested;
                    // DataContext is set only here, so bindings keep the same view model and
                    // commands across reloads.
                    DataContext = _vm;
                }

                // Refresh data WITHOUT replacing the VM or its commands
                await _vm.LoadAsync();

                // Apply any pending deep-link now that items are loaded.
                RunPendingDeepLink();
            }
            catch (Exception ex)
            {
                // Load failures go only to the debug output; the user sees whatever the page
                // already showed.
                Debug.WriteLine($"StorePage_Loaded error: {ex.Message}");
            }
        }

        private void OnErrorRequested(string message, string title)
        {
            // Dispatcher.Invoke lets the view model raise ErrorRequested from any thread while the
            // box still opens on the UI thread.
            Dispatcher.Invoke(() => DarkMessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.None));
        }

        private async void OnPurchaseConfirmationRequested(StoreItem item)
        {
            try
            {
                if (_vm == null) return;

                // The popup builds its own confirmation copy.
                var parentWindow = Window.GetWindow(this);

                // The popup receives the wallet and history from the view model and returns true
                // only when a purchase went through; a cancel or failure skips the reload.
                var purchased = await PurchaseConfirmationPopup.ShowPurchaseConfirmation(
                    parentWindow, _vm.Wallet, _vm.History, item);
                if (purchased)
                {
                    // Reloads catalog state such as owned flags and balances once a purchase has
                    // completed.
                    await _vm.ReloadAfterPurchaseAsync();
                }
            }
            catch (Exception ex)
            {
                // FriendlyError.For turns the exception into user text, which is then placed into
                // the localized template.
                DarkMessageBox.Show(
                    string.Format(LocalizationManager.Tr("Failed to complete purchase: {0}"), FriendlyError.For(ex)),
                    LocalizationManager.Tr("Purchase Error"), MessageBoxButton.OK, MessageBoxImage.None);
            }
        }

        private async void OnArtifactPurchaseRequested(StoreItem item)
        {
            try
            {
                if (_vm == null) return;
                var loc = LocalizationManager.Instance;

                // Price is formatted with N0 under the current culture, e.g. 25000 becomes
                // "25,000" with en-US. Only OK continues, so closing the box counts as a cancel.
                var confirm = DarkMessageBox.Show(
                    string.Format(loc["Buy {0} for {1} CR? It joins your Artifacts collection permanently, and it can only be bought once."], 
                        item.Name, item.PriceCredits.ToString("N0")),
                    loc["Buy this artifact?"],
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.None);
                if (confirm != MessageBoxResult.OK) return;

                // The outcome carries its own message; Success only picks the title of the result
                // box.
                var outcome = await _vm.PerformArtifactPurchaseAsync(item);
                DarkMessageBox.Show(outcome.Message,
                    outcome.Success ? loc["Artifact recovered"] : loc["Purchase not completed"],
                    MessageBoxButton.OK, MessageBoxImage.None);
            }
            catch (Exception ex)
            {
                DarkMessageBox.Show(
                    string.Format(LocalizationManager.Tr("Failed to complete purchase: {0}"), FriendlyError.For(ex)),
                    LocalizationManager.Tr("Purchase Error"), MessageBoxButton.OK, MessageBoxImage.None);
            }
        }

        /// <summary>
        /// "Redeem with Tokens" was chosen: the VM raises
        /// <see cref="StorePageViewModel.RedeemConfirmationRequested"/> and the
        /// page owns the feedback, the same split as purchases
        /// (PurchaseConfirmationRequested) and artifacts
        /// (ArtifactPurchaseRequested). Success fires the "REDEEMED"
        /// AchievementToast; failure shows a DarkMessageBox.
        /// </summary>
        private async void OnRedeemConfirmationRequested(StoreItem item)
        {
            try
            {
                if (_vm == null) return;
                var owner = Window.GetWindow(this);
                var loc = LocalizationManager.Instance;
                // Correct English pluralisation (1 Prestige Token / 2 Prestige
                // Tokens).
                string tokenWord = item.PriceTokens == 1
                    ? loc["Prestige Token"]
                    : loc["Prestige Tokens"];
                // Localized item name; falls back to the English original if
                // the catalog name isn't a translation key (LocalizationManager[]
                // returns the key verbatim).
                string itemName = string.IsNullOrEmpty(item.Name) ? item.Name : loc[item.Name];
                string confirmMsg = string.Format(
                    loc["Redeem \"{0}\" for {1} {2}? This can't be undone."],
                    itemName, item.PriceTokens, tokenWord);
                // This overload takes the owner window, so the prompt is parented to the page's
                // window.
                var choice = DarkMessageBox.Show(
                    confirmMsg,
                    loc["Redeem with Tokens"],
                    MessageBoxButton.YesNo, MessageBoxImage.None, owner, null);
                if (choice != MessageBoxResult.Yes) return;

                // Only an explicit Yes reaches the redeem; No or closing the box returns before
                // this.
                var result = await _vm.PerformRedeemAsync(item);
                if (result.Ok)
                {
                    // On success the result's own item name and message fill the toast.
                    AchievementToast.ShowRecapToast(
                        result.ItemName, result.Message,
                        loc["REDEEMED"], "", null, "Store");
                }
                else
                {
                    DarkMessageBox.Show(result.Message, loc["Redeem with Tokens"],
                        MessageBoxButton.OK, MessageBoxImage.None);
                }
            }
            catch (Exception ex)
            {
                DarkMessageBox.Show(
                    string.Format(LocalizationManager.Instance["Failed to complete redemption: {0}"], FriendlyError.For(ex)),
                    LocalizationManager.Instance["Redeem Error"], MessageBoxButton.OK, MessageBoxImage.None);
            }
        }

        private async void ProblemsWithPurchasesLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_vm != null)
                {
                    // Only the most recent purchase overall is offered here; a null result, or no
                    // view model yet, falls through to the no-history message.
                    var latest = await _vm.GetLatestPurchaseAsync();
                    if (latest != null)
                    {
                        var refundRequest = new RefundRequestDialog(latest) { Owner = Window.GetWindow(this) };
                        // ShowDialog blocks until the refund dialog closes; the return skips the
                        // fallback message.
                        refundRequest.ShowDialog();
                        return;
                    }
                }
                DarkMessageBox.Show(
                    LocalizationManager.Tr("No purchase history found. If you believe a charge was made in error, email support@evmeren.app."),
                    LocalizationManager.Tr("Problems with purchases"),
                    MessageBoxButton.OK,
                    MessageBoxImage.None);
            }
            catch { }
        }

        /// <summary>
        /// Opens <see cref="RefundRequestDialog"/> for a specific purchase-history row,
        /// not the store's last-overall purchase (which <see cref="ProblemsWithPurchasesLink_Click"/>
        /// does). Only rows with a server id are handled.
        /// </summary>
        private void PurchaseProblems_Click(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is the history row it was templated for; rows with ServerId
            // 0 or below are not server-backed and do nothing.
            if (sender is Button btn &&
                btn.DataContext is PurchaseHistoryItem entry &&
                entry.ServerId > 0)
            {
                // Copies the row into a new PurchaseRecord so the dialog works from a record
                // rather than from the bound history row.
                var snapshot = new PurchaseRecord
                {
                    ItemId = entry.ItemId,
                    ItemName = entry.ItemName,
                    CostCredits = entry.CostCredits,
                    PurchasedAt = entry.PurchasedAtUtc,
                    ServerId = entry.ServerId,
                    ServerStatus = entry.ServerStatus
                };
                var refundRequest = new RefundRequestDialog(snapshot) { Owner = Window.GetWindow(this) };
                refundRequest.ShowDialog();
            }
        }

        /// <summary>
        /// async void so the click handlers can call it directly; callers get no task back, so code
        /// after the call keeps running while SetCategoryAsync is still pending.
        /// </summary>
        private async void SetActiveCategory(Button selectedButton, string category)
        {
            try
            {
                // Reset search box when switching categories
                if (SearchBox != null) SearchBox.Text = "";

                // Reset all category buttons, then highlight the selected one
                var categoryButtons = new[] { AllItemsButton, FeaturesButton, PagesButton, BackgroundsButton, CosmeticsButton, PrestigeButton, ArtifactsButton };
                // Every button is reset to the inactive style first, so exactly one button holds
                // the active style afterwards.
                foreach (var btn in categoryButtons)
                {
                    btn.Style = (Style)Resources["SidebarCategoryStyle"];
                }

                selectedButton.Style = (Style)Resources["SidebarCategoryActiveStyle"];

                if (_vm != null)
                {
                    // Category keys are the plain strings passed in by the click handlers and the
                    // deep-link mapping, e.g. "Backgrounds".
                    await _vm.SetCategoryAsync(category);
                }

                // Apply fade-in animation to main content panel
                var fadeIn = new DoubleAnimation
                {
                    From = 0.0,
                    To = 1.0,
                    Duration = TimeSpan.FromMilliseconds(250),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };
                // The fade starts only after the category load has finished, so the new content
                // fades in rather than the old.
                MainContentPanel.BeginAnimation(UIElement.OpacityProperty, fadeIn);
            }
            catch { }
        }

        /// <summary>
        /// Each sidebar button passes itself and its category key; the key must match what
        /// SetCategoryAsync expects.
        /// </summary>
        private void AllItemsButton_Click(object sender, RoutedEventArgs e) => SetActiveCategory(AllItemsButton, "All");
        private void FeaturesButton_Click(object sender, RoutedEventArgs e) => SetActiveCategory(FeaturesButton, "Features");
        private void PagesButton_Click(object sender, RoutedEventArgs e) => SetActiveCategory(PagesButton, "Pages");
        private void BackgroundsButton_Click(object sender, RoutedEventArgs e) => SetActiveCategory(BackgroundsButton, "Backgrounds");
        private void CosmeticsButton_Click(object sender, RoutedEventArgs e) => SetActiveCategory(CosmeticsButton, "Cosmetics");
        private void PrestigeButton_Click(object sender, RoutedEventArgs e) => SetActiveCategory(PrestigeButton, "Prestige");
        private void ArtifactsButton_Click(object sender, RoutedEventArgs e) => SetActiveCategory(ArtifactsButton, "Artifacts");

        private void StoreSearchClear_Click(object sender, RoutedEventArgs e)
        {
            if (SearchBox == null) return;
            SearchBox.Text = string.Empty;
            // Focus goes back to the box so typing can continue right after clearing.
            SearchBox.Focus();
        }

        private void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            try
            {
                // Placeholder and clear button use opposite visibilities: empty text shows the
                // placeholder and hides the clear button.
                if (SearchPlaceholder != null)
                    SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text)
                        ? System.Windows.Visibility.Visible
                        : System.Windows.Visibility.Collapsed;

                if (StoreSearchClearButton != null)
                    StoreSearchClearButton.Visibility = string.IsNullOrEmpty(SearchBox.Text)
                        ? System.Windows.Visibility.Collapsed
                        : System.Windows.Visibility.Visible;

                // Career-counter instrumentation: record the store search.
                EvmeRen.Services.Career.SearchActivityReporter.Report(
                    "store",
                    SearchBox.Text);

                // Without an items source there is no collection view to filter yet.
                if (StoreItemsGrid?.ItemsSource == null) return;

                // The default view is shared by every control bound to the same source, so this
                // filter applies wherever that collection is shown.
                var view = System.Windows.Data.CollectionViewSource.GetDefaultView(StoreItemsGrid.ItemsSource);
                if (view == null) return;

                // Filter items by name and description.
                var terms = SearchTerms.Parse(SearchBox.Text);
                // Empty search terms remove the filter entirely, so the whole current category
                // shows again.
                if (terms.IsEmpty)
                {
                    view.Filter = null;
                    return;
                }

                // Item fields are read by reflection, so any item type with string Name and
                // Description properties can be filtered; a missing or non-string property counts
                // as an empty string.
                view.Filter = o =>
                {
                    if (o == null) return false;
                    var t = o.GetType();
                    string name = t.GetProperty("Name")?.GetValue(o) as string ?? string.Empty;
                    string desc = t.GetProperty("Description")?.GetValue(o) as string ?? string.Empty;
                    return terms.Matches(name, desc);
                };
            }
            catch { }
        }
        private void StoreCard_Click(object sender, MouseButtonEventArgs e)
        {
            // The card's Tag holds the item id; cards without a string Tag are ignored and the
            // click keeps bubbling.
            if (sender is Border border && border.Tag is string itemId)
            {
                ShowProductDetails(itemId, animate: true);
                // Marked handled so the same click does not also reach handlers on the card's
                // ancestors.
                e.Handled = true;
            }
        }

        /// <summary>
        /// async void: callers such as the language refresh and the deep-link path get no task and
        /// do not wait for the overlay to fill.
        /// </summary>
        private async void ShowProductDetails(string itemId, bool animate = true)
        {
            try
            {
                if (_vm == null) return;
                // Unknown ids return null and leave the overlay untouched, with no message.
                var item = await _vm.GetItemAsync(itemId);
                if (item == null) return;

                // Recorded before the UI update so a language change during rendering still knows
                // which item to re-open.
                _openDetailItemId = itemId;

                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Empty names and descriptions skip the localizer; otherwise the lookup
                    // returns the key itself when no translation exists.
                    DetailItemName.Text = string.IsNullOrEmpty(item.Name) ? item.Name : LocalizationManager.Instance[item.Name];
                    DetailDescription.Text = string.IsNullOrEmpty(item.Description) ? item.Description : LocalizationManager.Instance[item.Description];
                    // A zero price shows the localized free label; otherwise N0 formatting under
                    // the current culture, e.g. 1500 becomes "1,500 CR" with en-US.
                    DetailPrice.Text = item.PriceCredits == 0 ? LocalizationManager.Instance["StorePage_Free"] : $"{item.PriceCredits:N0} CR";

                    // Resolve the detail preview image: the item artwork
                    // first, then the catalog thumbnail, then the category icon.
                    var art = StoreImageResolver.ResolveArtwork(item);
                    // Artwork wins outright; the thumbnail path is looked up only when no artwork
                    // resolved.
                    if (art != null)
                    {
                        DetailPreviewImage.Source = art;
                        DetailPreviewImage.Visibility = Visibility.Visible;
                        DetailPreviewIcon.Visibility = Visibility.Collapsed;
                    }
                    // Empty when artwork exists, which makes the chain below skip straight past
                    // the thumbnail branch.
                    var detailThumb = art != null ? string.Empty : _vm.GetThumbnailPath(item);
                    if (art is not null)
                    {
                        // Artwork already bound above.
                    }
                    else if (!string.IsNullOrEmpty(detailThumb))
                    {
                        // Example: no artwork and a non-empty thumbnail path for which GatedBitmap
                        // returns null falls through to the category icon, as if no thumbnail
                        // existed.
                        var img = GatedBitmap.FromUri(detailThumb);
                        if (img != null)
                        {
                            DetailPreviewImage.Source = img;
                            DetailPreviewImage.Visibility = Visibility.Visible;
                            DetailPreviewIcon.Visibility = Visibility.Collapsed;
                        }
                        else
                        {
                            DetailPreviewImage.Visibility = Visibility.Collapsed;
                            DetailPreviewIcon.Text = _vm.GetCategoryIcon(item.Category);
                            DetailPreviewIcon.Visibility = Visibility.Visible;
                        }
                    }
                    else
                    {
                        DetailPreviewImage.Visibility = Visibility.Collapsed;
                        DetailPreviewIcon.Text = _vm.GetCategoryIcon(item.Category);
                        DetailPreviewIcon.Visibility = Visibility.Visible;
                    }

                    // Badge — routed through LocalizationManager so target-language
                    // catalogs hit their translated "NEW"/"HOT"/etc. (the store items
                    // themselves stay English).
                    if (!string.IsNullOrEmpty(item.BadgeLabel))
                    {
                        // The English label is the localization key, while the switch below keys
                        // the colour on the untranslated label.
                        DetailBadgeText.Text = LocalizationManager.Instance[item.BadgeLabel];
                        // Unlisted labels get the same default colour as "HOT".
                        DetailBadge.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(item.BadgeLabel switch
                        {
                            "NEW" => "#00C853",
                            "HOT" => "#FF6B35",
                            "SALE" => "#EF5350",
                            "PREMIUM" => "#C9A84C",
                            "BUNDLE" => "#00C853",
                            "POPULAR" => "#00E5C0",
                            _ => "#FF6B35"
                        }));
                        DetailBadge.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        DetailBadge.Visibility = Visibility.Collapsed;
                    }

                    // Requirements — same localization path so they render in
                    // the user's language.
                    if (!string.IsNullOrEmpty(item.Requirements))
                    {
                        DetailRequirementsText.Text = LocalizationManager.Instance[item.Requirements];
                        DetailRequirements.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        DetailRequirements.Visibility = Visibility.Collapsed;
                    }

                    // Features list — localize each entry through LocalizationManager.
                    // The items themselves hold English; target-language catalogs
                    // hit their translated strings.
                    if (item.Features != null && item.Features.Length > 0)
                    {
                        var locFeatures = LocalizationManager.Instance;
                        // Array.ConvertAll builds a new localized array, leaving the item's own
                        // Features untouched.
                        DetailFeaturesList.ItemsSource = Array.ConvertAll(item.Features, f => locFeatures[f]);
                        DetailFeaturesHeader.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        // Clearing the source prevents features of a previously opened item from
                        // lingering.
                        DetailFeaturesList.ItemsSource = null;
                        DetailFeaturesHeader.Visibility = Visibility.Collapsed;
                    }

                    // Buy button vs owned badge
                    bool owned = _vm.IsItemOwned(item);
                    if (owned)
                    {
                        DetailBuyButton.Visibility = Visibility.Collapsed;
                        DetailOwnedBadge.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        DetailBuyButton.Visibility = Visibility.Visible;
                        DetailOwnedBadge.Visibility = Visibility.Collapsed;
                        // Tag carries the id DetailBuyButton_Click reads; DataContext gives
                        // bindings in the button template the item itself.
                        DetailBuyButton.Tag = itemId;
                        DetailBuyButton.DataContext = item;
                        // Sold out takes precedence over coming soon; in both cases the button
                        // stays visible with changed text.
                        DetailBuyButton.Content = item.SoldOut ? LocalizationManager.Instance["StorePage_SoldOut"] :
                                                  item.ComingSoon ? LocalizationManager.Instance["StorePage_ComingSoon"] :
                                                  LocalizationManager.Instance["StorePage_BuyNow"];
                    }

                    // Show overlay with optional animation
                    ProductDetailsOverlay.Visibility = Visibility.Visible;

                    if (animate)
                    {
                        var fadeIn = new DoubleAnimation
                        {
                            From = 0.0,
                            To = 1.0,
                            Duration = TimeSpan.FromMilliseconds(220),
                            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                        };
                        ProductDetailsOverlay.BeginAnimation(UIElement.OpacityProperty, fadeIn);

                        // The panel starts 420 pixels to the right and decelerates into place over
                        // 280 ms, outlasting the 220 ms fade.
                        var slideIn = new DoubleAnimation
                        {
                            From = 420,
                            To = 0,
                            Duration = TimeSpan.FromMilliseconds(280),
                            // Decelerating slide-in.
                            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                        };
                        ProductDetailsPanelTranslate.BeginAnimation(
                            System.Windows.Media.TranslateTransform.XProperty, slideIn);
                    }
                });
            }
            catch { }
        }

        /// <summary>
        /// Public entry — find an item by Id in the store catalog and open its
        /// product details. If the page isn't loaded yet, the deep-link is held
        /// in <c>_pendingDeepLinkItemId</c> and resolved once the page has
        /// loaded its catalog.
        /// </summary>
        public void RequestItemDeepLink(string itemId)
        {
            // The id is always stored first; if the page is not loaded yet, StorePage_Loaded runs
            // it after LoadAsync.
            _pendingDeepLinkItemId = itemId;
            // Both a view model and IsLoaded are required, so a call between construction and the
            // first load only queues the request.
            if (_vm != null && IsLoaded)
                RunPendingDeepLink();
        }

        /// <summary>
        /// Routes a store category deeplink to the matching tab. Mirrors RequestItemDeepLink:
        /// if the page isn't loaded yet, the request is held until the catalog has loaded.
        /// </summary>
        public void RequestCategoryDeepLink(string category)
        {
            // A later call replaces any queued category, so only the newest request survives.
            _pendingDeepLinkCategory = category;
            if (_vm != null && IsLoaded) RunPendingDeepLink();
        }

        private void RunPendingDeepLink()
        {
            // Both fields are read and cleared before acting, so each request runs once even if
            // RunPendingDeepLink is called again on a later load.
            var itemId = _pendingDeepLinkItemId;
            var category = _pendingDeepLinkCategory;
            _pendingDeepLinkItemId = null;
            _pendingDeepLinkCategory = null;
            // An item link wins; a category queued alongside it is discarded, because opening the
            // item already switches to the item's own category.
            if (!string.IsNullOrWhiteSpace(itemId))
            {
                // The task is discarded; OpenItemDeepLinkAsync catches its own exceptions.
                _ = OpenItemDeepLinkAsync(itemId);
            }
            else if (!string.IsNullOrWhiteSpace(category))
            {
                OpenCategoryDeepLink(category);
            }
        }

        /// <summary>Activates the category button matching the deeplink string. Unknown
        /// categories fall back to "All" so a stale URL still renders a useful page.</summary>
        private void OpenCategoryDeepLink(string category)
        {
            try
            {
                // Matching is exact and case-sensitive: "artifacts" maps to All, while "Artifacts"
                // maps to the Artifacts tab.
                Button target = category switch
                {
                    "Artifacts" => ArtifactsButton,
                    "Features" => FeaturesButton,
                    "Pages" => PagesButton,
                    "Backgrounds" => BackgroundsButton,
                    "Cosmetics" => CosmeticsButton,
                    "Prestige" => PrestigeButton,
                    _ => AllItemsButton
                };
                // Any fallback to the All button also uses the "All" key, so an unrecognised
                // string never reaches the view model.
                var categoryKey = target == AllItemsButton ? "All" : category;
                SetActiveCategory(target, categoryKey);
            }
            catch { }
        }

        private async Task OpenItemDeepLinkAsync(string itemId)
        {
            try
            {
                if (_vm == null) return;
                // A null item still maps to the All tab below, and ShowProductDetails then returns
                // without opening anything.
                var item = await _vm.GetItemAsync(itemId);
                // Switch to the matching catalog category BEFORE opening
                // the details so the item is in view behind the overlay.
                var (button, category) = MapItemToCategoryButton(item);
                if (button != null)
                    SetActiveCategory(button, category);
                ShowProductDetails(itemId, animate: true);
            }
            catch { }
        }

        /// <summary>Maps a <see cref="StoreItem"/> to its catalog category button.</summary>
        private (Button? Button, string CategoryKey) MapItemToCategoryButton(StoreItem? item)
        {
            // A missing item falls back to the All tab rather than leaving the current category
            // selected.
            if (item == null) return (AllItemsButton, "All");
            // Several internal categories share the Features tab. Any category not listed here
            // falls to the All tab.
            return item.Category switch
            {
                StoreCategory.Pages => (PagesButton, "Pages"),
                StoreCategory.Backgrounds => (BackgroundsButton, "Backgrounds"),
                StoreCategory.Cosmetics or StoreCategory.ColorPicker => (CosmeticsButton, "Cosmetics"),
                StoreCategory.Themes or StoreCategory.Integrations or StoreCategory.Analytics
                    or StoreCategory.Profile or StoreCategory.Utilities or StoreCategory.Career
                    or StoreCategory.LoadingWindow or StoreCategory.Startup or StoreCategory.Filters
                    => (FeaturesButton, "Features"),
                StoreCategory.Artifacts => (ArtifactsButton, "Artifacts"),
                _ => (AllItemsButton, "All"),
            };
        }

        private void CloseDetailsButton_Click(object sender, RoutedEventArgs e) => CloseProductDetails();

        private void ProductDetailsOverlay_Close(object sender, MouseButtonEventArgs e) => CloseProductDetails();

        /// <summary>
        /// Marks the mouse event handled so it stops bubbling; if the panel sits inside the
        /// overlay, a click on the panel does not close it.
        /// </summary>
        private void ProductDetailsPanel_Click(object sender, MouseButtonEventArgs e) => e.Handled = true;

        private void CloseProductDetails()
        {
            // Mirrors the open animation in reverse: the panel slides 420 pixels back out while
            // the overlay fades over the same 220 ms.
            var slideOut = new DoubleAnimation
            {
                From = 0,
                To = 420,
                Duration = TimeSpan.FromMilliseconds(220),
                // Accelerating slide-out — pure EaseIn so the dismissal
                // gathers speed, symmetric with the EaseOut slide-in.
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };
            ProductDetailsPanelTranslate.BeginAnimation(
                System.Windows.Media.TranslateTransform.XProperty, slideOut);

            var fadeOut = new DoubleAnimation
            {
                From = 1.0,
                To = 0.0,
                Duration = TimeSpan.FromMilliseconds(220)
            };
            // The overlay stays visible and keeps its id until the fade ends; only then is it
            // collapsed and the language refresh told nothing is open.
            fadeOut.Completed += (s, e) =>
            {
                ProductDetailsOverlay.Visibility = Visibility.Collapsed;
                _openDetailItemId = null;
            };
            ProductDetailsOverlay.BeginAnimation(UIElement.OpacityProperty, fadeOut);
        }

        private void DetailBuyButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string itemId)
            {
                // The overlay is closed before the purchase flow starts, so any dialog the command
                // raises is not stacked over the details panel.
                CloseProductDetails();
                // The command receives the item id from the button's Tag; with no view model, the
                // click only closes the overlay.
                _vm?.BuyItemCommand.Execute(itemId);
            }
        }
    }
}
