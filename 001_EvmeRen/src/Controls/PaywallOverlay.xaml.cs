/*
 * Runs a paywall overlay that moves through info, confirm, processing and success panels, charges
 * credits for one feature and reports the outcome to its host through events. The displayed price
 * starts from the caller's value and is replaced by the store catalog price when one resolves. A
 * purchase loads the wallet, resolves the store item, spends through the gatekeeper service,
 * records a page unlock and a purchase record, then runs a delayed success animation. The static
 * ShowPaywall helpers build the overlay, add it to a panel and stretch it over a Grid host. The
 * state field decides what Escape, outside clicks and language refreshes do.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Services;
using EvmeRen.Services.Career;
using EvmeRen.Services.Economy;
using EvmeRen.Services.Server;
using EvmeRen.Views.Dialogs;
using EvmeRen.Helpers.Animation;

namespace EvmeRen.Controls
{
    /// <summary>
    /// PaywallOverlay - A standalone paywall popup for unlocking premium features.
    /// Can be dropped into any panel/container to create a paywall overlay.
    /// </summary>
    public partial class PaywallOverlay : UserControl
    {
        #region Dependency Properties

        /// <summary>Display name of the feature being unlocked</summary>
        public static readonly DependencyProperty FeatureNameProperty =
            DependencyProperty.Register(
                nameof(FeatureName),
                typeof(string),
                typeof(PaywallOverlay),
                new FrameworkPropertyMetadata(L("Premium Feature"), OnFeatureNameChanged));

        /// <summary>Description shown in the paywall overlay</summary>
        public static readonly DependencyProperty FeatureDescriptionProperty =
            DependencyProperty.Register(
                nameof(FeatureDescription),
                typeof(string),
                typeof(PaywallOverlay),
                new FrameworkPropertyMetadata(L("Unlock this premium feature to enhance your EvmeRen experience."), OnFeatureDescriptionChanged));

        #endregion

        #region Properties

        /// <summary>Display name of the feature being unlocked</summary>
        public string FeatureName
        {
            // The getter reads the dependency property, but all display code reads _featureName,
            // which the change callback keeps in step.
            get => (string)GetValue(FeatureNameProperty);
            set => SetValue(FeatureNameProperty, value);
        }

        /// <summary>
        /// Runs only when the value actually changes, so the metadata default and the _featureName
        /// initializer must agree for the first render to match. Null becomes an empty string
        /// before the redraw.
        /// </summary>
        private static void OnFeatureNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is PaywallOverlay paywall)
            {
                paywall._featureName = e.NewValue as string ?? string.Empty;
                paywall.UpdateFeatureDisplay();
            }
        }

        /// <summary>Description shown in the paywall overlay</summary>
        public string FeatureDescription
        {
            get => (string)GetValue(FeatureDescriptionProperty);
            set => SetValue(FeatureDescriptionProperty, value);
        }

        /// <summary>
        /// Same pattern as the name callback: copy into _featureDescription, then redraw, because
        /// display code reads the field rather than the property.
        /// </summary>
        private static void OnFeatureDescriptionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is PaywallOverlay paywall)
            {
                paywall._featureDescription = e.NewValue as string ?? string.Empty;
                paywall.UpdateFeatureDisplay();
            }
        }

        /// <summary>Price in credits to unlock this feature</summary>
        public int UnlockPrice
        {
            // A plain field rather than a dependency property, so it can't be bound.
            // ResolveLivePriceAsync or RefreshConfirmFromServerAsync can overwrite it later with a
            // positive catalog price.
            get => _unlockPrice;
            set
            {
                // Redraws the price tag immediately. The confirm explainer and cost text only pick
                // up the new value the next time the confirm panel is built or refreshed.
                _unlockPrice = value;
                UpdateFeatureDisplay();
            }
        }

        /// <summary>Unique identifier for the feature being unlocked</summary>
        public string FeatureId
        {
            get => _featureId;
            set
            {
                // Changing the id re-decides whether Pro covers the feature, but it does not
                // re-run the live price lookup. That lookup runs at construction and whenever the
                // overlay becomes visible.
                _featureId = value;
                UpdateProAvailability();
            }
        }

        // The Get Pro CTA and the rent-or-own note are shown only when Pro includes this
        // feature; otherwise the data-safe line is refreshed for the credits-only unlock.
        private void UpdateProAvailability()
        {
            try
            {
                // Skips all work when neither the Pro button nor the rent-or-own note exists in
                // the visual tree.
                if (GetProButton == null && RentOrOwnText == null) return;
                var proInclusive = false;
                // Any exception from the service lookup or the entitlement check counts as "not
                // included", so the overlay falls back to the credits-only presentation.
                try { proInclusive = App.Services?.GetService<EntitlementsService>()?.IsProIncluded(_featureId) == true; }
                catch { proInclusive = false; }
                var vis = proInclusive ? Visibility.Visible : Visibility.Collapsed;
                if (GetProButton != null) GetProButton.Visibility = vis;
                if (RentOrOwnText != null) RentOrOwnText.Visibility = vis;
                // UpdateFeatureDisplay writes the generic Paywall_DataSafe text and then calls
                // this method. For credits-only features this string replaces it; for
                // Pro-inclusive features the earlier text stays.
                if (DataSafeText != null && !proInclusive)
                    DataSafeText.Text = string.Format(L("Your {0} data is safe - nothing was deleted. Unlock it to open it again."), L(_featureName));
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("PaywallOverlay.UpdateProAvailability (suppressed): " + ex.Message); }
        }

        /// <summary>Store item ID for server purchase validation (e.g. "retro-library")</summary>
        public string StoreItemId
        {
            get => _storeItemId;
            // Only stored here. ResolveLivePriceAsync reads it first and the purchase path reads
            // it as a fallback, so a value set after construction takes effect on the next
            // visibility change or purchase.
            set => _storeItemId = value;
        }

        /// <summary>Achievement ID to trigger upon successful purchase</summary>
        public string AchievementId
        {
            get => _achievementId;
            // Read only after a successful spend. An empty value skips the achievement trigger.
            set => _achievementId = value;
        }

        /// <summary>Whether this paywall auto-dismisses after showing</summary>
        public bool AutoDismiss
        {
            get => _autoDismiss;
            // When true, Dismiss fades the overlay out and removes it from a Panel parent. When
            // false, Dismiss only raises Dismissed and the host must remove it.
            set => _autoDismiss = value;
        }

        /// <summary>Optional image path for feature preview (can be relative or absolute)</summary>
        public string PreviewImagePath
        {
            get => _previewImagePath;
            set
            {
                _previewImagePath = value;
                // Setting the path immediately retries the pack resource and then the file system,
                // or shows the placeholder.
                UpdatePreviewImage();
            }
        }

        #endregion

        #region Events

        /// <summary>Event raised when purchase is successfully completed</summary>
        public event EventHandler<PurchaseCompletedEventArgs> PurchaseCompleted;

        /// <summary>Event raised when an unlock is requested</summary>
        public event EventHandler<UnlockRequestedEventArgs> UnlockRequested;

        /// <summary>Event raised when the popup is closed</summary>
        public event EventHandler Dismissed;

        #endregion

        #region Private Fields

        /// <summary>
        /// Localized once per instance, so these defaults mirror the dependency property metadata
        /// and reflect the language active when the overlay is created.
        /// </summary>
        private string _featureName = L("Premium Feature");
        private string _featureDescription = L("Unlock this premium feature to enhance your EvmeRen experience.");
        /// <summary>
        /// Fixture price shown until a positive catalog price replaces it.
        /// </summary>
        private int _unlockPrice = 5000;
        private string _featureId = "";
        private string _storeItemId = "";
        private string _achievementId = "";
        private bool _autoDismiss = true;
        private string _previewImagePath;
        /// <summary>
        /// Created fresh each time the success countdown starts. Dismiss stops it so no ticks run
        /// against a closing overlay.
        /// </summary>
        private DispatcherTimer _counterTimer;
        /// <summary>
        /// Countdown pair: the displayed balance steps from _counterCurrentBalance down to
        /// _counterTargetBalance on each timer tick.
        /// </summary>
        private long _counterCurrentBalance;
        private long _counterTargetBalance;
        /// <summary>
        /// Cached catalog entry. Once set, the confirm panel shows its icon and category, and the
        /// purchase charges its Price under its Id and Name instead of the local fields.
        /// </summary>
        private StoreItem _resolvedStoreItem;
        /// <summary>
        /// Stops ResolveLivePriceAsync from starting a second lookup while one is still awaiting.
        /// Cleared in finally, so a failed lookup can be retried.
        /// </summary>
        private bool _livePriceResolveInFlight;

        // State tracking
        private enum PaywallState
        {
            /// <summary>
            /// Initial state. Escape or an outside click here dismisses the overlay.
            /// </summary>
            Info,
            /// <summary>
            /// Escape, an outside click or Cancel returns to Info. A language switch rebuilds this
            /// panel's texts.
            /// </summary>
            Confirm,
            /// <summary>
            /// Set only while a spend is in flight. Keyboard and mouse dismissal are ignored in
            /// this state and both confirm buttons are disabled.
            /// </summary>
            Processing,
            /// <summary>
            /// Reached after the post-purchase delay. Outside clicks and Escape are ignored, so the
            /// close button is the only way out.
            /// </summary>
            Success
        }

        /// <summary>
        /// Read by the Escape handler, the outside-click handler and ApplyLocalizedText to decide
        /// behaviour.
        /// </summary>
        private PaywallState _currentState = PaywallState.Info;

        #endregion

        #region Constructor

        public PaywallOverlay()
        {
            // Must run first, because InitializeControl and every display method touch named XAML
            // elements.
            InitializeComponent();
            InitializeControl();
            // Re-runs ApplyLocalizedText on each language change, because these texts are set in
            // code and are not XAML bindings.
            Helpers.Localization.LocalizationRefresh.OnLanguageChanged(this, () => ApplyLocalizedText());
        }

        private void InitializeControl()
        {
            // Focusable plus Focus lets the control receive KeyDown, so Escape can step back or
            // dismiss.
            this.KeyDown += PaywallOverlay_KeyDown;
            this.MouseDown += PaywallOverlay_MouseDown;
            this.Focusable = true;
            this.Focus();

            // Fills the texts from the field defaults. The setters in ShowPaywall's initializer
            // redraw again with the caller's values.
            UpdateFeatureDisplay();
            StartAnimations();
            // Live server price from the store catalog - authoritative over the
            // fixture values callers pass in.
            ResolveLivePriceAsync();
            // Each time the overlay becomes visible again the catalog price is fetched once more.
            // The in-flight flag absorbs rapid visibility toggles.
            IsVisibleChanged += (s, e) => { if (IsVisible) ResolveLivePriceAsync(); };
        }

        /// <summary>
        /// Fire-and-forget (async void). Every failure is swallowed, so the current price stays on
        /// screen.
        /// </summary>
        private async void ResolveLivePriceAsync()
        {
            if (_livePriceResolveInFlight) return;
            _livePriceResolveInFlight = true;
            try
            {
                var svc = App.Services?.GetService<EvmeRen.Services.Economy.StoreInventoryService>();
                if (svc == null) return;
                StoreItem item = null;
                // Tries the explicit store item id first and falls back to matching the catalog
                // entry whose FeatureFlagId equals _featureId.
                if (!string.IsNullOrEmpty(_storeItemId)) item = await svc.GetItemAsync(_storeItemId);
                if (item == null && !string.IsNullOrEmpty(_featureId))
                {
                    var catalog = await svc.GetCatalogAsync();
                    item = catalog.FirstOrDefault(i => i.FeatureFlagId == _featureId);
                }
                // A missing item or a price of zero or less leaves both the fixture price and
                // _resolvedStoreItem untouched.
                if (item == null || item.PriceCredits <= 0) return;
                _resolvedStoreItem = item;
                int livePrice = (int)item.PriceCredits;
                // Redraws only when the price actually differs, for example a fixture of 5000
                // against a catalog price of 4500.
                if (livePrice != _unlockPrice)
                {
                    _unlockPrice = livePrice;
                    var disp = Application.Current?.Dispatcher;
                    // The await may resume off the UI thread, so the redraw is marshalled onto the
                    // application dispatcher when access is not already held.
                    if (disp != null && !disp.CheckAccess()) disp.Invoke(UpdateFeatureDisplay);
                    else UpdateFeatureDisplay();
                }
            }
            catch { /* best-effort; fixture price remains */ }
            finally { _livePriceResolveInFlight = false; }
        }

        #endregion

        #region Public Methods

        /// <summary>Dismisses the paywall popup</summary>
        public void Dismiss()
        {
            try
            {
                // Stops the success countdown first, so no more ticks write to WalletCounterText.
                _counterTimer?.Stop();

                if (!_autoDismiss)
                {
                    // Non-auto mode: the host gets the event and the overlay stays in the tree at
                    // full opacity.
                    Dismissed?.Invoke(this, EventArgs.Empty);
                    return;
                }

                // 0.2 s fade from opaque to transparent. Removal and the Dismissed event wait for
                // it to complete.
                var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(0.2));
                fadeOut.Completed += (s, e) =>
                {
                    // Removal only happens when the parent is a Panel. Any other parent keeps the
                    // now-transparent overlay, and Dismissed is still raised.
                    if (this.Parent is Panel parent)
                    {
                        parent.Children.Remove(this);
                    }
                    Dismissed?.Invoke(this, EventArgs.Empty);
                };
                this.BeginAnimation(OpacityProperty, fadeOut);
            }
            catch
            {
                // Fallback if starting the fade throws: remove immediately, honouring AutoDismiss,
                // and still raise Dismissed so hosts awaiting it are released.
                if (_autoDismiss && this.Parent is Panel parent)
                {
                    parent.Children.Remove(this);
                }
                Dismissed?.Invoke(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Shows the paywall popup on the specified parent container.
        /// This is a convenience method for programmatic usage.
        /// </summary>
        /// <param name="parent">The panel to host the paywall popup</param>
        /// <param name="featureId">Feature identifier</param>
        /// <param name="featureName">Feature display name</param>
        /// <param name="featureDescription">Feature description</param>
        /// <param name="unlockPrice">Price in credits</param>
        /// <param name="previewImagePath">Optional path to feature preview image</param>
        /// <returns>The created PaywallOverlay instance</returns>
        public static PaywallOverlay ShowPaywall(
            Panel parent,
            string featureId,
            string featureName,
            string featureDescription,
            int unlockPrice,
            string previewImagePath = null)
        {
            // Dispatcher.Invoke runs synchronously on the UI thread, so this can be called from
            // any thread and returns the created overlay, or null if construction or adding fails.
            return Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    // Setters run in written order. FeatureId evaluates Pro availability with the
                    // default name, and the later FeatureName change redraws everything, including
                    // that check.
                    var paywall = new PaywallOverlay
                    {
                        FeatureId = featureId,
                        FeatureName = featureName,
                        FeatureDescription = featureDescription,
                        UnlockPrice = unlockPrice,
                        PreviewImagePath = previewImagePath
                    };

                    // A high z-index keeps the overlay above siblings in the same panel that have
                    // a lower ZIndex.
                    Panel.SetZIndex(paywall, 9999);
                    parent.Children.Add(paywall);

                    // Example: a Grid host with 3 row definitions and no column definitions gives
                    // RowSpan 3 and ColumnSpan Math.Max(1, 0) = 1. A non-Grid parent gives 1 and
                    // 1, and the attached properties are simply ignored there.
                    Grid.SetRow(paywall, 0);
                    Grid.SetColumn(paywall, 0);
                    // The overlay spans every row and column of the host grid, falling back to 1.
                    Grid.SetRowSpan(paywall, Math.Max(1, (parent as Grid)?.RowDefinitions.Count ?? 1));
                    Grid.SetColumnSpan(paywall, Math.Max(1, (parent as Grid)?.ColumnDefinitions.Count ?? 1));

                    return paywall;
                }
                catch
                {
                    return null;
                }
            });
        }

        /// <summary>
        /// Shows the paywall popup on the specified parent container (async version).
        /// </summary>
        public static async Task<bool> ShowPaywallAsync(
            Panel parent,
            string featureId,
            string featureName,
            string featureDescription,
            int unlockPrice)
        {
            // Completes only when one of the three handlers below fires, or when construction
            // fails. Removing the overlay by any other route leaves the returned task pending.
            var tcs = new TaskCompletionSource<bool>();

            // The synchronous Invoke only builds and attaches the overlay. The method's await then
            // waits for the user's choice.
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    var paywall = new PaywallOverlay
                    {
                        FeatureId = featureId,
                        FeatureName = featureName,
                        FeatureDescription = featureDescription,
                        UnlockPrice = unlockPrice
                    };

                    parent.Children.Add(paywall);

                    Grid.SetRow(paywall, 0);
                    Grid.SetColumn(paywall, 0);
                    Grid.SetRowSpan(paywall, Math.Max(1, (parent as Grid)?.RowDefinitions.Count ?? 1));
                    Grid.SetColumnSpan(paywall, Math.Max(1, (parent as Grid)?.ColumnDefinitions.Count ?? 1));

                    // A completed purchase and an unlock request both count as success.
                    // TrySetResult makes a second signal harmless.
                    paywall.PurchaseCompleted += (sender, e) => tcs.TrySetResult(true);
                    paywall.UnlockRequested += (sender, e) => tcs.TrySetResult(true);
                    paywall.Dismissed += (sender, e) =>
                    {
                        // Dismissal reports false only if no success was recorded first. The user
                        // closes the success panel, which raises PurchaseCompleted, before any
                        // Dismiss.
                        if (!tcs.Task.IsCompleted)
                            tcs.TrySetResult(false);
                    };
                }
                catch
                {
                    tcs.TrySetResult(false);
                }
            });

            // The task resolves to true on purchase or unlock, and false on dismissal or a failed
            // setup.
            return await tcs.Task;
        }

        #endregion

        #region Private Methods - Display

        /// <summary>
        /// Null or empty text returns empty without a lookup. Otherwise the text is used as a key
        /// into the localization manager, so raw English strings act as their own keys.
        /// </summary>
        private static string L(string s)
            => string.IsNullOrEmpty(s) ? string.Empty : Helpers.Localization.LocalizationManager.Instance[s];

        /// <summary>
        /// Normalizes a label to a lowercase ASCII alphanumeric key so different spellings of
        /// the same feature can be compared.
        /// </summary>
        private static string Canonical(string raw)
        {
            // Whitespace-only input returns empty, which makes the purchase path skip recording a
            // page unlock.
            if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
            var sb = new StringBuilder(raw.Length);
            foreach (var ch in raw)
                if (char.IsLetterOrDigit(ch) && ch < 128) sb.Append(char.ToLowerInvariant(ch));
            // Keeps only ASCII letters and digits, lowercased. Example: "Retro Library Page"
            // becomes "retrolibrarypage", then the trailing "page" is cut to give "retrolibrary";
            // "page" alone is only 4 characters long and stays "page".
            var s = sb.ToString();
            // Drop only a generic trailing "page" suffix; "page" can also appear inside
            // real feature names, where it must stay.
            if (s.EndsWith("page", StringComparison.Ordinal) && s.Length > 4) s = s[..^4];
            return s;
        }

        /// <summary>
        /// Single redraw point for the info panel. Each named element is null-checked, then the
        /// preview image and Pro availability are refreshed in that order, so the data-safe text
        /// can be overridden last.
        /// </summary>
        private void UpdateFeatureDisplay()
        {
            if (FeatureNameText != null) FeatureNameText.Text = L(_featureName);
            if (FeatureDescriptionText != null) FeatureDescriptionText.Text = L(_featureDescription);
            // N0 groups digits by the current culture with no decimals, for example 5000 renders
            // as "5,000 CR" under an English culture.
            if (PriceTagText != null) PriceTagText.Text = $"{_unlockPrice:N0}{" CR"}";
            if (DataSafeText != null) DataSafeText.Text = string.Format(L("Paywall_DataSafe"), L(_featureName));
            UpdatePreviewImage();
            UpdateProAvailability();
        }

        // Re-resolve the dynamic (code-behind) strings after a live language switch:
        // the name/description/price/data-safe labels, plus the confirm-state labels.
        private void ApplyLocalizedText()
        {
            // Repeats the info-panel redraw without reloading the preview image. It then rebuilds
            // the confirm-panel texts only if that panel is showing, because building them in
            // another state would fill hidden controls.
            try
            {
                if (FeatureNameText != null) FeatureNameText.Text = L(_featureName);
                if (FeatureDescriptionText != null) FeatureDescriptionText.Text = L(_featureDescription);
                if (PriceTagText != null) PriceTagText.Text = $"{_unlockPrice:N0}{" CR"}";
                if (DataSafeText != null) DataSafeText.Text = string.Format(L("Paywall_DataSafe"), L(_featureName));
                UpdateProAvailability();
                if (_currentState == PaywallState.Confirm)
                {
                    // The icon is left alone because it is not a localized string. The category is
                    // re-translated only when a store item has been resolved.
                    ConfirmItemName.Text = L(_featureName);
                    BuildConfirmExplainer();
                    if (_resolvedStoreItem != null)
                        ConfirmItemCategory.Text = Helpers.Localization.LocalizationManager.Tr(StoreCategoryLabels.For(_resolvedStoreItem.Category));
                    RefreshConfirmCostAndBalance();
                    // PROCESSING is a transient artifact of the in-flight purchase - never stamp it
                    // over the button it belongs to.
                    ConfirmPurchaseButton.Content = Helpers.Localization.LocalizationManager.Instance["PaywallOverlay_ConfirmPurchase"];
                }
                else if (_currentState == PaywallState.Processing)
                {
                    // The purchase is still in flight, so only the button label is refreshed. The
                    // confirm texts are rebuilt when RestoreConfirmState or a later switch runs.
                    ConfirmPurchaseButton.Content = L("PROCESSING");
                }
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("PaywallOverlay.ApplyLocalizedText (suppressed): " + ex.Message); }
        }

        private void UpdatePreviewImage()
        {
            // Returns early if the image elements are not in the tree, leaving both visibilities
            // unchanged.
            if (PreviewPlaceholder == null || PreviewImage == null) return;

            if (!string.IsNullOrEmpty(_previewImagePath))
            {
                try
                {
                    // First tries the path as a resource compiled into the application,
                    // normalising backslashes so Windows-style relative paths form a valid pack
                    // URI.
                    var packPath = _previewImagePath.Replace('\\', '/');
                    var packUri = new Uri($"pack://application:,,,/{packPath}", UriKind.Absolute);
                    var stream = Application.GetResourceStream(packUri);
                    if (stream != null)
                    {
                        // The stream only proves the resource exists. It is disposed at once and
                        // BitmapImage loads the URI itself.
                        stream.Stream.Dispose();
                        var bitmap = new System.Windows.Media.Imaging.BitmapImage(packUri);
                        // Freezing makes the bitmap immutable and usable across threads.
                        bitmap.Freeze();
                        PreviewImage.Source = bitmap;
                        PreviewImage.Visibility = Visibility.Visible;
                        PreviewPlaceholder.Visibility = Visibility.Collapsed;
                        return;
                    }
                }
                catch { }

                try
                {
                    // Second attempt: a loose file, taking rooted paths as given and resolving
                    // relative ones against the application base directory.
                    var path = System.IO.Path.IsPathRooted(_previewImagePath)
                        ? _previewImagePath
                        : System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _previewImagePath);

                    if (System.IO.File.Exists(path))
                    {
                        // Decode-at-natural-size routed through the resolution gate.
                        var bitmap = Helpers.Imaging.GatedBitmap.FromFile(path, 0, 0);
                        // A null result from the gated loader falls through to the placeholder
                        // instead of showing an empty image.
                        if (bitmap != null)
                        {
                            PreviewImage.Source = bitmap;
                            PreviewImage.Visibility = Visibility.Visible;
                            PreviewPlaceholder.Visibility = Visibility.Collapsed;
                            return;
                        }
                    }
                }
                catch { }
            }

            // Reached when no path is set or both lookups failed. The placeholder is shown instead
            // of the preview.
            PreviewImage.Visibility = Visibility.Collapsed;
            PreviewPlaceholder.Visibility = Visibility.Visible;
        }

        private void StartAnimations()
        {
            try
            {
                SmoothMotion.HoldFor(this, 350, 1);
                
                // FindResource throws if a storyboard key is missing. The empty catch lets the
                // overlay appear without the entrance animation in that case.
                var fadeInStoryboard = (Storyboard)FindResource("FadeInAnimation");
                fadeInStoryboard.Begin(this);

                var scaleInStoryboard = (Storyboard)FindResource("ScaleInAnimation");
                scaleInStoryboard.Begin(this);
            }
            catch { }
        }

        #endregion

        #region Private Methods - Events

        private void PaywallOverlay_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape steps back one level: Confirm to Info, Info to dismissed. Processing and
            // Success ignore it, so a purchase cannot be abandoned mid-flight.
            if (e.Key == Key.Escape)
            {
                if (_currentState == PaywallState.Confirm)
                {
                    TransitionToInfoState();
                }
                else if (_currentState == PaywallState.Info)
                {
                    Dismiss();
                }
            }
        }

        private void PaywallOverlay_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clicks are ignored during Processing and Success, so only the explicit close button
            // leaves the result screen.
            if (_currentState == PaywallState.Success || _currentState == PaywallState.Processing) return;

            Point clickPoint = e.GetPosition(this);
            HitTestResult hitTest = VisualTreeHelper.HitTest(this, clickPoint);
            
            if (hitTest?.VisualHit != null)
            {
                DependencyObject? depObj = hitTest.VisualHit;
                // Walks up the visual tree from the clicked element. Reaching MainCardBorder means
                // the click landed on the card, and reaching null means it landed on the backdrop.
                while (depObj != null && depObj != MainCardBorder)
                {
                    depObj = VisualTreeHelper.GetParent(depObj);
                }

                // Backdrop click: from Confirm it returns to Info rather than closing, otherwise
                // it dismisses. A click whose hit test finds nothing does nothing.
                if (depObj == null)
                {
                    if (_currentState == PaywallState.Confirm)
                    {
                        TransitionToInfoState();
                    }
                    else
                    {
                        Dismiss();
                    }
                }
            }
        }

        private void BuyNowButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any failure while building the confirm panel is swallowed, leaving the info
                // panel in place.
                TransitionToConfirmState();
            }
            catch { }
        }

        private void NotNowButton_Click(object sender, RoutedEventArgs e)
        {
            Dismiss();
        }

        private void GetProButton_Click(object sender, RoutedEventArgs e)
        {
            // Dismisses first. The Pro page is opened at Background priority, so the fade-out
            // starts before the navigation work runs.
            Dismiss();
            
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null)
            {
                dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
                {
                    try
                    {
                        if (Application.Current?.MainWindow is MainWindow mainWindow)
                        {
                            // Pro_Click is called directly with null arguments. The main-window
                            // check means nothing happens when another window is the main one.
                            mainWindow.Pro_Click(null, null!);
                        }
                    }
                    catch { }
                });
            }
            else
            {
                try
                {
                    if (Application.Current?.MainWindow is MainWindow mainWindow)
                    {
                        mainWindow.Pro_Click(null, null!);
                    }
                }
                catch { }
            }
        }

        private void ConfirmCancelButton_Click(object sender, RoutedEventArgs e)
        {
            TransitionToInfoState();
        }

        /// <summary>
        /// Async void handler wrapper. ProcessPurchaseAsync handles its own errors, and this catch
        /// keeps anything else from reaching the dispatcher.
        /// </summary>
        private async void ConfirmPurchaseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await ProcessPurchaseAsync();
            }
            catch { }
        }

        private void SuccessCloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Only raises the event and leaves removal of the overlay to the host.
            // ShowPaywallAsync turns this event into a true result.
            PurchaseCompleted?.Invoke(this, new PurchaseCompletedEventArgs(_featureId, _featureName));
        }

        #endregion

        #region Private Methods - State Transitions

        private void TransitionToInfoState()
        {
            // Restores the info panel and hides both the confirm panel and the success overlay,
            // without resetting any purchase fields.
            _currentState = PaywallState.Info;
            InfoPanel.Visibility = Visibility.Visible;
            ConfirmPanel.Visibility = Visibility.Collapsed;
            SuccessOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Rebuilt from scratch on each call, and Inlines.Clear prevents duplicate bullets. The
        /// price line reads _unlockPrice at build time, so a later catalog price needs another call
        /// to show.
        /// </summary>
        private void BuildConfirmExplainer()
        {
            if (ConfirmExplainerText == null) return;
            var crimson = new SolidColorBrush(Color.FromRgb(224, 224, 224));
            ConfirmExplainerText.Inlines.Clear();
            // The price is formatted outside the localized template, for example "(5,000 CR)", so
            // translators only see the {0} placeholder.
            ConfirmExplainerText.Inlines.Add(new System.Windows.Documents.Run("• " + string.Format(L("The cost is deducted from your wallet ({0})"), $"{_unlockPrice:N0}{" CR"}")));
            ConfirmExplainerText.Inlines.Add(new System.Windows.Documents.LineBreak());
            ConfirmExplainerText.Inlines.Add(new System.Windows.Documents.Run("• "));
            // Only the feature name is bold and recoloured, by splitting this bullet into three
            // runs.
            ConfirmExplainerText.Inlines.Add(new System.Windows.Documents.Run(L(_featureName)) { FontWeight = System.Windows.FontWeights.Bold, Foreground = crimson });
            ConfirmExplainerText.Inlines.Add(new System.Windows.Documents.Run(" " + L("unlocks instantly and is ready to use")));
            ConfirmExplainerText.Inlines.Add(new System.Windows.Documents.LineBreak());
            ConfirmExplainerText.Inlines.Add(new System.Windows.Documents.Run("• " + L("Access is permanent — no expiry, no subscription")));
            ConfirmExplainerText.Inlines.Add(new System.Windows.Documents.LineBreak());
            ConfirmExplainerText.Inlines.Add(new System.Windows.Documents.Run("• " + L("The purchase is logged in your store history and all sales are final")));
        }

        private void TransitionToConfirmState()
        {
            try
            {
                // The state is set before populating the panel, so a language switch during the
                // transition rebuilds the confirm texts.
                _currentState = PaywallState.Confirm;

                // Populate confirm panel
                ConfirmItemName.Text = L(_featureName);
                BuildConfirmExplainer();
                if (_resolvedStoreItem != null)
                {
                    // Icon and category come only from a resolved store item. Otherwise the XAML
                    // defaults stay until the server refresh below fills them.
                    ConfirmItemIcon.Text = _resolvedStoreItem.Icon;
                    ConfirmItemCategory.Text = Helpers.Localization.LocalizationManager.Tr(StoreCategoryLabels.For(_resolvedStoreItem.Category));
                }
                // Also sets the purchase button's enabled state from the wallet, so the panel must
                // be populated before it is shown.
                RefreshConfirmCostAndBalance();

                // Switch panels
                InfoPanel.Visibility = Visibility.Collapsed;
                ConfirmPanel.Visibility = Visibility.Visible;

                // If no resolved item, try fetching from server
                if (_resolvedStoreItem == null)
                {
                    // Fire-and-forget. The method catches its own errors and only touches the
                    // panel if Confirm is still the state.
                    _ = RefreshConfirmFromServerAsync();
                }
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("PaywallOverlay.TransitionToConfirmState (suppressed): " + ex.Message); }
        }

        private void RefreshConfirmCostAndBalance()
        {
            // The cost is written first, so it appears even when no WalletService is registered
            // and the method returns early.
            ConfirmCostText.Text = $"{_unlockPrice:N0}{" CR"}";

            var wallet = App.Services.GetService<WalletService>();
            if (wallet == null) return;

            long balance = wallet.Balance;
            // Example: a balance of 3,000 and a price of 5,000 give -2,000 after purchase, shown
            // with the fixed warning colour, and a shortage of 2,000 below.
            long balanceAfter = balance - _unlockPrice;
            ConfirmBalanceAfterText.Text = $"{balanceAfter:N0}{" CR"}";

            if (balanceAfter >= 0)
            {
                // Throws if the brush resource is missing. Callers catch and log it.
                ConfirmBalanceAfterText.Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("CrMetalGreenTextBrush");
            }
            else
            {
                ConfirmBalanceAfterText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 68, 68));
            }

            // Check insufficient funds
            if (balance < _unlockPrice)
            {
                long shortage = _unlockPrice - balance;
                InsufficientFundsWarning.Text = string.Format(L("Insufficient credits — you need {0} more"), $"{shortage:N0}{" CR"}");
                InsufficientFundsWarning.Visibility = Visibility.Visible;
                ConfirmPurchaseButton.IsEnabled = false;
            }
            else
            {
                InsufficientFundsWarning.Visibility = Visibility.Collapsed;
                ConfirmPurchaseButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Looks items up in the opposite order to ResolveLivePriceAsync: the catalog match by
        /// FeatureFlagId first, then the explicit store item id.
        /// </summary>
        private async Task RefreshConfirmFromServerAsync()
        {
            try
            {
                var storeInventoryService = App.Services.GetService<StoreInventoryService>();
                if (storeInventoryService == null) return;

                // Try to find item by feature ID via catalog
                var catalog = await storeInventoryService.GetCatalogAsync();
                var item = catalog.FirstOrDefault(i => i.FeatureFlagId == _featureId);
                if (item == null && !string.IsNullOrEmpty(_storeItemId))
                {
                    item = await storeInventoryService.GetItemAsync(_storeItemId);
                }

                if (item != null)
                {
                    _resolvedStoreItem = item;
                    // The cached item is kept even with a price of zero or less, but only a
                    // positive price replaces _unlockPrice.
                    if (item.PriceCredits > 0) _unlockPrice = (int)item.PriceCredits;

                    // Update confirm panel if still showing
                    if (_currentState == PaywallState.Confirm)
                    {
                        // The explainer is not rebuilt here, so its bullet keeps the price from
                        // when the panel opened while the cost line below updates.
                        ConfirmItemIcon.Text = item.Icon;
                        ConfirmItemCategory.Text = Helpers.Localization.LocalizationManager.Tr(StoreCategoryLabels.For(item.Category));
                        RefreshConfirmCostAndBalance();
                    }
                }
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("PaywallOverlay.RefreshConfirmFromServerAsync (suppressed): " + ex.Message); }
        }

        #endregion

        #region Private Methods - Purchase

        /// <summary>
        /// Order of steps: guard preview mode, lock the buttons, load the wallet, re-check funds,
        /// resolve the store item, spend through the gatekeeper, record the page unlock and the
        /// purchase, fire achievements, then show success. Any exception after the lock shows an
        /// error and returns to Confirm.
        /// </summary>
        private async Task ProcessPurchaseAsync()
        {
            // Guard: purchases must never spend against a previewed tier - the spend targets
            // the real account, while the preview makes the user believe they're buying as
            // the previewed one.
            var viewAs = App.Services?.GetService<ViewAsService>();
            if (viewAs != null && viewAs.IsSimulating)
            {
                DarkMessageBox.Show(
                    L("Purchases are switched off while you preview the app as another tier, so you can't spend CR by accident on something you already own. Switch back to your real account in Settings to buy."),
                    L("You're previewing another account tier"),
                    MessageBoxButton.OK, MessageBoxImage.None);
                // Put back in Confirm with both buttons enabled, even though Processing was not
                // yet entered.
                RestoreConfirmState();
                return;
            }
            // Set processing state
            _currentState = PaywallState.Processing;
            // Disabling both buttons, together with the Processing state, blocks a second submit
            // and a cancel while the spend is in flight.
            ConfirmPurchaseButton.IsEnabled = false;
            ConfirmCancelButton.IsEnabled = false;
            ConfirmPurchaseButton.Content = L("PROCESSING");

            try
            {
                var walletService = App.Services.GetService<WalletService>();
                var purchaseHistoryService = App.Services.GetService<PurchaseHistoryService>();
                var gatekeeper = App.Services.GetService<PointsGatekeeperService>();
                var storeInventoryService = App.Services.GetService<StoreInventoryService>();

                // WalletService and PurchaseHistoryService are required up front. The gatekeeper
                // is checked later and throws into the general error path.
                if (walletService == null || purchaseHistoryService == null)
                {
                    DarkMessageBox.Show(L("Failed to access required services."), L("Error"), MessageBoxButton.OK, MessageBoxImage.None);
                    RestoreConfirmState();
                    return;
                }

                // Load current wallet for balanceBefore
                var wallet = await walletService.LoadAsync();
                // Captured before the spend and used as the starting value of the success
                // countdown.
                long balanceBefore = wallet.CurrentCredits;

                // Double-check insufficient funds
                if (wallet.CurrentCredits < _unlockPrice)
                {
                    // Re-checked against freshly loaded credits, because the balance used when the
                    // panel opened may be stale.
                    DarkMessageBox.Show(L("Insufficient credits for this purchase."), L("Purchase Failed"), MessageBoxButton.OK, MessageBoxImage.None);
                    RestoreConfirmState();
                    return;
                }

                // Resolve store item ID and name
                if (_resolvedStoreItem == null && storeInventoryService != null)
                {
                    // Resolves the item here too, in case both earlier lookups failed or have not
                    // finished.
                    var catalog = await storeInventoryService.GetCatalogAsync();
                    _resolvedStoreItem = catalog.FirstOrDefault(i => i.FeatureFlagId == _featureId);
                    if (_resolvedStoreItem == null && !string.IsNullOrEmpty(_storeItemId))
                    {
                        _resolvedStoreItem = await storeInventoryService.GetItemAsync(_storeItemId);
                    }
                }

                // The amount charged is the item's Price, falling back to _unlockPrice when no
                // item resolved. This same value is recorded and animated on the success panel.
                long storePrice = _resolvedStoreItem?.Price ?? _unlockPrice;
                string itemId = _resolvedStoreItem?.Id ?? _storeItemId;
                string itemName = _resolvedStoreItem?.Name ?? _featureName;

                // The spend happens server-side through the gatekeeper, which unlocks and
                // charges in one step; there is no client-side wallet debit here.
                if (gatekeeper == null)
                    throw new InvalidOperationException("PointsGatekeeperService not available — DI not configured.");
                // If the spend throws, nothing below runs: no page unlock, no history record and
                // no success panel.
                await gatekeeper.SpendCreditsAsync(storePrice, itemId, itemName);

                // Record the page unlock so it shows among the bought pages.
                var idLower = (_featureId ?? string.Empty).ToLowerInvariant();
                var nameLower = (_featureName ?? string.Empty).ToLowerInvariant();
                string pageSlug;
                // The first keyword found in the id or the name wins, so order matters. For
                // example, an id "retro-history" maps to "history" because that check comes before
                // "retro". Ids with no keyword fall back to Canonical of the id, or of the name
                // when the id is empty.
                if (idLower.Contains("backlog") || nameLower.Contains("backlog")) pageSlug = "backlog";
                else if (idLower.Contains("history") || nameLower.Contains("history")) pageSlug = "history";
                else if (idLower.Contains("speedrun") || nameLower.Contains("speedrun")) pageSlug = "speedrun";
                else if (idLower.Contains("journal") || nameLower.Contains("journal")) pageSlug = "journal";
                else if (idLower.Contains("completed") || nameLower.Contains("completed")) pageSlug = "completed";
                else if (idLower.Contains("retro") || nameLower.Contains("retro")) pageSlug = "retro";
                else if (idLower.Contains("crosshair") || nameLower.Contains("crosshair")) pageSlug = "crosshair";
                else if (idLower.Contains("milestone") || nameLower.Contains("milestone")) pageSlug = "milestones";
                else if (idLower.Contains("stream") || nameLower.Contains("stream")) pageSlug = "stream";
                else pageSlug = Canonical(string.IsNullOrEmpty(idLower) ? nameLower : idLower);
                // An empty slug, for example from punctuation-only input, skips the unlock record.
                if (!string.IsNullOrWhiteSpace(pageSlug))
                {
                    ActivityEvents.RecordPageUnlock(pageSlug);
                }

                // The local clock time of the purchase is stored.
                var purchaseRecord = new PurchaseRecord
                {
                    ItemId = itemId,
                    ItemName = itemName,
                    CostCredits = storePrice,
                    PurchasedAt = DateTime.Now
                };
                // The history record is written after the spend, so a failure here surfaces as a
                // purchase error even though the charge has already gone through.
                await purchaseHistoryService.RecordPurchaseAsync(purchaseRecord);

                // Achievement signal for a paywall store buy. Best-effort, never affects the buy.
                try { EvmeRen.Services.Career.AchievementProgressSignals.StorePurchase(); } catch { /* Career is best-effort */ }

                // Clears any Visibility binding the host set, so the overlay stays visible through
                // the success display whatever the bound source reports once the feature is
                // unlocked.
                BindingOperations.ClearBinding(this, VisibilityProperty);
                Visibility = Visibility.Visible;

                // Trigger achievement if specified
                if (!string.IsNullOrEmpty(_achievementId))
                {
                    // Awaited, so an exception here goes to the error path and the success panel
                    // is not shown.
                    var achievementService = App.Services.GetService<EvmeRen.Services.Career.AchievementEngine>();
                    if (achievementService != null)
                    {
                        await achievementService.TriggerAchievementAsync(_achievementId);
                    }
                }

                // Swap to success state — keep popup visible for the result
                PrepareSuccessOverlay(balanceBefore, (int)storePrice, itemName);

                // Brief hold before revealing success overlay
                await Task.Delay(2000);
                // The success overlay is prepared while still hidden, then revealed after a fixed
                // two-second hold during which the button reads PROCESSING.
                RevealSuccessOverlay();
                
            }
            catch (Exception ex)
            {
                // Logged to the debugger, then shown to the user through the friendly error text.
                System.Diagnostics.Debug.WriteLine($"Purchase failed: {ex.Message}");
                DarkMessageBox.Show(
                    string.Format(L("Failed to complete purchase: {0}"), FriendlyError.For(ex)),
                    L("Purchase Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.None);
                RestoreConfirmState();
            }
        }

        /// <summary>
        /// Returns to a usable Confirm panel after any failed or blocked purchase, including the
        /// localized button label.
        /// </summary>
        private void RestoreConfirmState()
        {
            _currentState = PaywallState.Confirm;
            ConfirmPurchaseButton.IsEnabled = true;
            ConfirmCancelButton.IsEnabled = true;
            ConfirmPurchaseButton.Content = Helpers.Localization.LocalizationManager.Instance["PaywallOverlay_ConfirmPurchase"];
        }

        /// <summary>
        /// Example: balanceBefore 12,000 and a price of 5,000 set the countdown to run from 12,000
        /// down to 7,000, with "-5,000 CR" shown above it.
        /// </summary>
        private void PrepareSuccessOverlay(long balanceBefore, int price, string itemName)
        {
            _counterCurrentBalance = balanceBefore;
            _counterTargetBalance = balanceBefore - price;

            WalletCounterText.Text = $"{balanceBefore:N0}{" CR"}";
            DeductionText.Text = $"-{price:N0}{" CR"}";
            SuccessItemText.Text = string.Format(L("{0} UNLOCKED!"), L(itemName).ToUpper());

            DeductionText.Visibility = Visibility.Visible;
            DeductionText.Opacity = 1;
            SuccessCheckmark.Visibility = Visibility.Visible;
            SuccessText.Visibility = Visibility.Visible;
            SuccessItemText.Visibility = Visibility.Visible;
            SuccessCloseButton.Visibility = Visibility.Visible;

            // Kept collapsed, so the success content stays hidden until RevealSuccessOverlay fades
            // it in.
            SuccessOverlay.Visibility = Visibility.Collapsed;
        }

        private void RevealSuccessOverlay()
        {
            // Entering Success makes the mouse and keyboard handlers ignore input. Only
            // SuccessCloseButton remains.
            _currentState = PaywallState.Success;
            InfoPanel.Visibility = Visibility.Collapsed;
            ConfirmPanel.Visibility = Visibility.Collapsed;

            SuccessOverlay.Visibility = Visibility.Visible;
            SuccessOverlay.Opacity = 0;
            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.3));
            // The counter starts only after the 0.3 s fade-in completes, so the countdown is
            // visible from its first step.
            fadeIn.Completed += (s, e) =>
            {
                StartSubtractionAnimation();
            };
            SuccessOverlay.BeginAnimation(OpacityProperty, fadeIn);
        }

        /// <summary>
        /// Async void. A further 400 ms pause separates the fade-in from the countdown, and any
        /// error just leaves the starting balance shown.
        /// </summary>
        private async void StartSubtractionAnimation()
        {
            try
            {
                await Task.Delay(400);

                // A 16 ms interval asks for roughly sixty updates per second, which the dispatcher
                // may not always meet.
                _counterTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
                _counterTimer.Tick += CounterTimer_Tick;
                _counterTimer.Start();

                AnimateDeductionFloatUp();
            }
            catch { }
        }

        /// <summary>
        /// Each tick removes one fortieth of the remaining gap, at least 1, and never passes the
        /// target. Example: a gap of 5,000 steps by 125, then 121 from 4,875, and so on, slowing as
        /// it nears the target; the final branch stops the timer and pins the exact value.
        /// </summary>
        private void CounterTimer_Tick(object sender, EventArgs e)
        {
            if (_counterCurrentBalance > _counterTargetBalance)
            {
                long difference = _counterCurrentBalance - _counterTargetBalance;
                long step = Math.Max(1, difference / 40);
                _counterCurrentBalance = Math.Max(_counterTargetBalance, _counterCurrentBalance - step);
                WalletCounterText.Text = $"{_counterCurrentBalance:N0}{" CR"}";
            }
            else
            {
                _counterTimer?.Stop();
                _counterCurrentBalance = _counterTargetBalance;
                WalletCounterText.Text = $"{_counterCurrentBalance:N0}{" CR"}";
            }
        }

        private void AnimateDeductionFloatUp()
        {
            // Over 1.5 s the deduction text moves 80 units up with an ease-out curve while fading
            // to transparent in parallel.
            var floatUp = new DoubleAnimation(0, -80, TimeSpan.FromSeconds(1.5))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(1.5));

            // A fresh transform is assigned each run, so the float starts from offset zero even
            // after an earlier animation.
            DeductionText.RenderTransform = new TranslateTransform(0, 0);
            ((TranslateTransform)DeductionText.RenderTransform).BeginAnimation(TranslateTransform.YProperty, floatUp);
            DeductionText.BeginAnimation(OpacityProperty, fadeOut);
        }

        private void AnimateCheckmarkBounce()
        {
            var checkmark = SuccessCheckmark;
            // The checkmark starts at zero scale around the fixed point (28, 28) and grows to full
            // size on both axes over 0.4 s.
            checkmark.RenderTransform = new ScaleTransform(0, 0, 28, 28);

            var scaleUp = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.4))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            var scaleUpY = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.4))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            ((ScaleTransform)checkmark.RenderTransform).BeginAnimation(ScaleTransform.ScaleXProperty, scaleUp);
            ((ScaleTransform)checkmark.RenderTransform).BeginAnimation(ScaleTransform.ScaleYProperty, scaleUpY);
        }

        private void AnimateFadeIn(UIElement element, double durationSec)
        {
            // Opacity is set to 0 first, so the element does not flash at full opacity before the
            // animation takes over.
            element.Opacity = 0;
            var fade = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(durationSec));
            element.BeginAnimation(OpacityProperty, fade);
        }

        #endregion
    }
}
