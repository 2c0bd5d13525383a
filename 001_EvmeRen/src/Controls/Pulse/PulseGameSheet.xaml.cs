using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.Pulse;
using EvmeRen.Models;
using EvmeRen.Models.Pulse;
using EvmeRen.Resources.Converters;
using EvmeRen.Services.Data;
using EvmeRen.Services.Pulse;
using EvmeRen.Services.Server;
using BindingOperations = System.Windows.Data.BindingOperations;

namespace EvmeRen.Controls.Pulse
{
    // The Pulse game sheet. A bottom-right overlay that slides in when a search result is
    // activated: a hero with a huge ghost letter and the ownership sentence, the IN YOUR
    // LIBRARY facts, the description, prices, news coverage, and the wishlist / store actions.
    //
    // Library ownership is not only Steam: the result carries a LibraryGame pointer, so a
    // GOG / Epic / retro-collection game raises the same sheet.
    public partial class PulseGameSheet : UserControl
    {
        // Monotonic stamp for the "fill what search lacked" fetch: a newer Show - the user
        // moved on - invalidates an in-flight one before it paints onto a sheet that moved on.
        private int _detailsTicket;

        // Per-row art bounds for a news row.
        private const double NewsRowArtWidth = 72.0;
        private const double NewsRowArtHeight = 40.0;

        // Frozen once at class level: the light plate the row art wears when the brand
        // mark for the current source is dark.
        private static readonly Brush NewsRowLightPlateBrush = CreateNewsRowPlateBrush(244, 244, 242);

        // Frozen once at class level: the dark plate the art wears when the brand
        // mark for the current source is light.
        private static readonly Brush NewsRowDarkPlateBrush = CreateNewsRowPlateBrush(30, 30, 30);

        private static Brush CreateNewsRowPlateBrush(byte r, byte g, byte b)
        {
            // Frozen brushes are immutable and can be shared across every row and thread without
            // copying, which is why each colour is built once.
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        // Ceiling on the price load: the fetch's own budget plus five seconds. When a slow
        // fetch outlives it, the table settles instead of waiting on it.
        private static readonly TimeSpan PriceLoadBackstop =
            PulseFeedClient.PriceFetchBudget + TimeSpan.FromSeconds(5);

        // The hosted price table, created on first use.
        private PulsePriceTable _priceTable;

        // Monotonic stamp for the price fetch - a newer Show invalidates an in-flight one.
        private int _priceTicket;

        // Last price list rendered so a language swap can repaint without a refetch.
        private List<PulsePriceQuote> _lastPriceQuotes;

        // Slide-in: 40px over 180ms; the rest pose is 0 so nothing drifts when the user
        // reduces animations.
        private static readonly Duration SlideDuration = new Duration(TimeSpan.FromMilliseconds(180));
        private const double SlideDistance = 40.0;

        // True while a store-details fetch for the shown game is still outstanding, so the
        // IN YOUR LIBRARY rows know the fetched facts have not landed yet. Cleared once the
        // fetch lands.
        private bool _lastLookupPending;

        // True only when the local record and the fetched read both lack the field.
        internal static bool BothMissing(string local, string fetched)
        {
            // Both sides must be missing. A value in either the local record or the fetched read
            // counts as present.
            return PulseGameFactsBuilder.IsMissing(local) && PulseGameFactsBuilder.IsMissing(fetched);
        }

        // Provenance-tagged rows for the IN YOUR LIBRARY card; recomputed on show, per
        // details fill, and on a language swap.
        private readonly PulseGameFactsBuilder _facts = new PulseGameFactsBuilder();

        // Fill what search lacked, from the store's own store-page metadata. The network step
        // runs off the Show path so the sheet paints on frame one; the ticket guard below drops
        // a result the user moved off. A local field is never overwritten - details only fill
        // what's missing.
        private async void FillMissingDetails(PulseSearchResult result)
        {
            var ticket = ++_detailsTicket;
            try
            {
                if (result == null || !NeedsDetails(result))
                {
                    // Nothing to fetch.
                    return;
                }
                var appId = SteamAppIdFor(result);
                PulseGameDetails details = await PulseGameDetailsFetcher.FetchAsync(result.Title, appId);
                // A newer call to this method has bumped the ticket, so this result belongs to a
                // fill the user has moved past; dropping it keeps an old game's facts off the
                // sheet.
                if (ticket != _detailsTicket) return;
                // A second guard next to the ticket: even with a matching ticket, the fill paints
                // only while the sheet still shows this exact result instance.
                if (!ReferenceEquals(CurrentGame, result)) return;
                // The data context the show set; the repaint below lands only while it's THE
                // open sheet's - a dismiss nulls it, so a late fill drops rather than writing
                // onto a closed card.
                if (!(((FrameworkElement)SheetRoot).DataContext is PulseGameSheetState state)) return;
                if (details != null)
                {
                    // Only empty fields take the fetched value, so anything search or the local
                    // record supplied is kept as it was.
                    if (result.Developer.Length == 0) result.Developer = details.Developer;
                    if (result.Publisher.Length == 0) result.Publisher = details.Publisher;
                    if (result.Genre.Length == 0) result.Genre = details.Genre;
                    if (!result.ReleaseDate.HasValue) result.ReleaseDate = details.ReleaseDate;
                    if (result.Description.Length == 0) result.Description = details.Description;
                    if (result.StoreUrl.Length == 0) result.StoreUrl = details.StoreUrl;
                }
                // The fetch has landed either way: IN YOUR LIBRARY is rebuilt as settled.
                _lastLookupPending = false;
                state.Facts = _facts.Build(result, pending: false);
                FactsHost.ItemsSource = state.Facts;

                // Re-apply the description with the filled-in read.
                ApplyDescription(state, result.Description);

                // The store link: shown only when the record (or a Steam match) yields a
                // store page; there is no generic search fallback.
                ApplyStoreButton(state, StoreUrlFor(result));
            }
            catch
            {
                // Network is best-effort: the card keeps what local data supplied.
                if (ticket == _detailsTicket && ReferenceEquals(CurrentGame, result)
                    && ((FrameworkElement)SheetRoot).DataContext is PulseGameSheetState failed)
                {
                    _lastLookupPending = false;
                    failed.Facts = _facts.Build(result, pending: false);
                    FactsHost.ItemsSource = failed.Facts;
                }
            }
        }

        // True when a details field is missing.
        private static bool NeedsDetails(PulseSearchResult result)
        {
            GameData library = result.LibraryGame;
            // The library fields may be absent because LibraryGame is null. In that case
            // BothMissing sees null and relies on the result's own field alone.
            return BothMissing(library?.Developer, result.Developer)
                   || BothMissing(library?.Publisher, result.Publisher)
                   || BothMissing(library?.Genre, result.Genre)
                   || result.Description.Length == 0
                   || (!result.ReleaseDate.HasValue
                       && PulseGameFactsBuilder.IsMissing(library?.ReleaseDate));
        }

        // The id the Steam store-page fetch addresses: a listed Steam hit with a numeric
        // external id, else a Steam library copy's own AppId. Empty when neither exists.
        internal static string SteamAppIdFor(PulseSearchResult result)
        {
            bool isSteamStore = string.Equals(result.ExternalStore, "Steam", StringComparison.OrdinalIgnoreCase)
                                || string.Equals(result.Platform, "Steam", StringComparison.OrdinalIgnoreCase);
            var stream = (result.ExternalId ?? string.Empty).Trim();
            // Trimmed before the digit test, so " 440 " yields "440". A non-numeric external id
            // falls through to the library AppId check instead of being used.
            if (isSteamStore && stream.Length > 0 && IsAllDigits(stream)) return stream;

            GameData library = result.LibraryGame;
            if (library != null
                && string.Equals(library.Platform, "Steam", StringComparison.OrdinalIgnoreCase))
            {
                // Only a library copy on the Steam platform is consulted here, so an AppId
                // recorded for another platform never addresses the Steam fetch.
                var app = (library.AppId ?? string.Empty).Trim();
                if (app.Length > 0 && IsAllDigits(app)) return app;
            }
            return string.Empty;
        }

        private void ApplyDescription(PulseGameSheetState state, string description)
        {
            state.Description = description ?? string.Empty;
            // Whitespace-only text counts as no description, which hides the whole block and the
            // "more…" button.
            state.HasDescription = !string.IsNullOrWhiteSpace(state.Description);
            DescriptionText.Text = state.Description;
            DescriptionBlock.Visibility = state.HasDescription ? Visibility.Visible : Visibility.Collapsed;
            MoreBtn.Visibility = state.HasDescription ? Visibility.Visible : Visibility.Collapsed;
            // Reapplied after a fill because "more…" may have cleared the clamp for the previous
            // text.
            if (state.HasDescription) ApplyDescriptionClamp();
        }

        private void ApplyStoreButton(PulseGameSheetState state, string storeUrl)
        {
            state.StoreUrl = storeUrl ?? string.Empty;
            state.HasStoreUrl = !string.IsNullOrWhiteSpace(state.StoreUrl);
            StoreBtn.Visibility = state.HasStoreUrl ? Visibility.Visible : Visibility.Collapsed;
        }

        // PRICES anchors onto the price table already on the sheet rather than duplicating it.
        // Guarded, because a throw out of a click handler is a WPF dispatcher exception.
        private void Prices_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // This only scrolls the price block into view; nothing is fetched or rebuilt.
                PriceBlock?.BringIntoView();
            }
            catch
            {
            }
        }

        // A store URL hands to the host through the StorePageRequested seam, which opens it in
        // the user's own browser.
        private void ClaimFree_Click(object sender, RoutedEventArgs e)
        {
            if (!(((FrameworkElement)SheetRoot).DataContext is PulseGameSheetState state)) return;
            // The same check as the store button. The claim action is a no-op when no store page
            // could be resolved.
            if (string.IsNullOrWhiteSpace(state.StoreUrl)) return;
            StorePageRequested?.Invoke(this, state.StoreUrl);
        }

        // The sheet's handler lists the game's coverage and hands rows back through ShowNews.
        public event EventHandler<PulseSearchResult> NewsRequested;

        // One article row was chosen.
        public event EventHandler<PulseGameNewsRow> NewsStoryRequested;

        // Called by the sheet's handler to list a game's coverage. The section stays hidden
        // until a row lands.
        public void ShowNews(IReadOnlyList<PulseGameNewsRow> rows)
        {
            // Null and empty lists both land on the empty state, so a handler may pass either one.
            bool any = rows != null && rows.Count > 0;
            NewsHost.ItemsSource = any ? rows : null;
            NewsHost.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
            NewsSlotEmpty.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
        }

        // Clears stale coverage rows and lands the section on its empty state.
        private void ResetNews()
        {
            NewsHost.ItemsSource = null;
            NewsHost.Visibility = Visibility.Collapsed;
            NewsSlotEmpty.Visibility = Visibility.Visible;
        }

        private void NewsRow_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is FrameworkElement row)) return;
            if (!(row.DataContext is PulseGameNewsRow story)) return;
            // Rows without a link are not forwarded, so subscribers never receive a story they
            // cannot open.
            if (string.IsNullOrWhiteSpace(story.Link)) return;
            NewsStoryRequested?.Invoke(this, story);
        }

        // Per-row art lifecycle. Loaded subscribes the resolver's refresh seam and paints the
        // row; Unloaded unsubscribes.
        private void NewsRow_Loaded(object sender, RoutedEventArgs e)
        {
            if (!(sender is FrameworkElement row)) return;
            // Refreshed is a static event and Loaded can run several times. Removing the handler
            // before adding it keeps one subscription instead of one per load.
            PulseStoryArtResolver.Refreshed -= OnNewsRowArtRefreshed;
            PulseStoryArtResolver.Refreshed += OnNewsRowArtRefreshed;
            UpdateNewsRowArt(row);
        }

        private void NewsRow_Unloaded(object sender, RoutedEventArgs e)
        {
            PulseStoryArtResolver.Refreshed -= OnNewsRowArtRefreshed;
        }

        // Walks the realised rows and re-applies each one's art; bounded by virtualisation.
        private void OnNewsRowArtRefreshed(object sender, EventArgs e)
        {
            try
            {
                // Posted to the dispatcher so the walk over rows and the image updates run on the
                // UI thread, whatever thread raises Refreshed.
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    if (NewsHost == null || NewsHost.ItemsSource == null) return;
                    for (int i = 0; i < NewsHost.Items.Count; i++)
                    {
                        // Under virtualisation, rows that are not realised have no container and
                        // return null; they are skipped and get painted by their own Loaded.
                        var container = NewsHost.ItemContainerGenerator.ContainerFromIndex(i)
                            as DependencyObject;
                        if (container == null) continue;
                        var row = FindNewsRowRoot(container);
                        if (row != null) UpdateNewsRowArt(row);
                    }
                }));
            }
            catch
            {
            }
        }

        private static FrameworkElement FindNewsRowRoot(DependencyObject container)
        {
            // A container that has not applied its template yet has no child, so there is no row
            // to paint.
            if (VisualTreeHelper.GetChildrenCount(container) == 0) return null;
            // The first visual child is the template root, the row Button. FindName on it resolves
            // the x:Name elements inside the template's namescope.
            return VisualTreeHelper.GetChild(container, 0) as FrameworkElement;
        }

        private void UpdateNewsRowArt(FrameworkElement root)
        {
            if (!(root.DataContext is PulseGameNewsRow story)) return;
            Image coverImg = root.FindName("RowCoverImage") as Image;
            Border markPlate = root.FindName("RowBrandMarkPlate") as Border;
            Image markImg = root.FindName("RowBrandMarkImage") as Image;
            // Any missing element means the template is not the expected one, so the row is left
            // untouched.
            if (coverImg == null || markPlate == null || markImg == null) return;

            PulseStoryArtResolver.Resolution res = PulseStoryArtResolver.Resolve(
                story.Id, story.ImagePath, story.GameName, story.SourceName,
                NewsRowArtWidth, NewsRowArtHeight);

            // The cover hands off through GatedImage; Visibility flips cleanly.
            GatedImage.SetSource(coverImg, res.HasCover ? res.CoverPath : null);
            // The cover and the brand plate exclude each other: a cover wins, and the plate shows
            // only when there is no cover but there is a mark.
            coverImg.Visibility = res.HasCover ? Visibility.Visible : Visibility.Collapsed;

            // Brand fallback when there is no cover.
            bool showMark = !res.HasCover && res.BrandMark != null;
            if (showMark)
            {
                markImg.Source = res.BrandMark;
                // A dark mark wants a light plate, and the reverse; both brushes are frozen
                // once at class level.
                markPlate.Background = res.BrandMarkIsDark
                    ? NewsRowLightPlateBrush
                    : NewsRowDarkPlateBrush;
            }
            markPlate.Visibility = showMark ? Visibility.Visible : Visibility.Collapsed;

            // No cover: request one in the background so the row eventually realises it.
            if (!res.HasCover)
            {
                // This call asks for art for each row without a cover on every paint. The resolver
                // is expected to raise Refreshed once art lands, which repaints the rows through
                // the walk above.
                PulseStoryArtResolver.RequestInBackground(
                    story.Id, story.ImagePath, story.Link, story.GameName, story.SourceName);
            }
        }

        // Forwards the hosted price table's view click with the chosen offer's URL.
        public event EventHandler<string> PriceViewRequested;

        // Materialise the price-table control on first use; the hosted table's view-click
        // forwards out through PriceViewRequested and its retry reloads the current game.
        private PulsePriceTable EnsurePriceTable()
        {
            // The table, its event hooks and the language subscription are set up only once. Later
            // calls return the same instance, so the handlers are never doubled.
            if (_priceTable != null) return _priceTable;
            _priceTable = new PulsePriceTable();
            _priceTable.ViewRequested += (s, url) => PriceViewRequested?.Invoke(this, url);
            // Retry reloads whichever game is on the sheet when it is pressed, not the game that
            // failed.
            _priceTable.RetryRequested += (s, e) => LoadPricesAsync(CurrentGame);
            PriceSlot.Content = _priceTable;
            // The "Loading prices…" text is hidden once, for good. From then on the table paints
            // its own loading, rows and offline states.
            PriceSlotEmpty.Visibility = Visibility.Collapsed;
            // Language swap repaints captions + header from the cached quote list.
            LocalizationRefresh.OnLanguageChanged(this, RepaintPricesForLanguageChange);
            return _priceTable;
        }

        // Resolve the price fetch for the rendered game: the table shows a known offer or
        // loading, then its rows land or the offline state paints. The returned task settles
        // when the latest fetch has resolved.
        public async System.Threading.Tasks.Task LoadPricesAsync(PulseSearchResult game)
        {
            var table = EnsurePriceTable();
            // Each load takes a new stamp, and every later paint checks it, so only the most
            // recent call for this sheet can paint the table.
            var ticket = ++_priceTicket;
            // Cleared first, so a language swap during this load cannot repaint the previous
            // game's quotes.
            _lastPriceQuotes = null;

            if (game == null || string.IsNullOrWhiteSpace(game.Title))
            {
                // A game without a title cannot be priced, so the table is cleared and no fetch is
                // made.
                table.ShowRows(null, string.Empty, string.Empty, "");
                return;
            }

            // A known offer occupies row one the moment the sheet opens; the async fetch
            // replaces it with the merged store set.
            var known = game.KnownOffer ?? FreeOffer(game);
            // A known offer, or a free offer built from the result, fills row one straight away,
            // so no spinner shows for a game that is free now.
            if (known != null)
            {
                var knownList = new List<PulsePriceQuote> { known };
                ShowQuotes(table, knownList);
                _lastPriceQuotes = knownList;
            }
            else
            {
                table.ShowLoading();
            }

            try
            {
                // With no client registered there is nothing to ask. The state depends only on
                // whether a known offer is already shown.
                var client = PulseFeedClient.Current;
                if (client == null)
                {
                    // No web tier: offline, unless a known offer already shows.
                    if (ticket == _priceTicket && known == null) table.ShowOffline();
                    return;
                }
                // The result settles when the fetch resolves OR the backstop runs out, so the
                // table never spins forever.
                var steamAppId = SteamAppIdFor(game);

                // The fetch carries the Steam appid when the result has one, so the server can
                // match a hit its catalog search misses.
                var pricesTask = client.GetPricesAsync(
                    game.Title, steamAppId.Length == 0 ? null : steamAppId);
                // The backstop only decides what the table shows. The fetch task is not cancelled
                // and may still complete later with nothing observing it.
                var winner = await System.Threading.Tasks.Task.WhenAny(
                    pricesTask, System.Threading.Tasks.Task.Delay(PriceLoadBackstop));
                // Checked right after the await: a newer Show or retry has started its own load,
                // and painting here would overwrite that game's table.
                if (ticket != _priceTicket) return;
                if (!ReferenceEquals(winner, pricesTask))
                {
                    // When a known offer is on screen it stays as the only row instead of being
                    // replaced by the offline state.
                    if (known == null) table.ShowOffline();
                    return;
                }
                // The task has already finished at this point. Awaiting it returns the quotes or
                // rethrows the fetch's exception into the catch below.
                var quotes = await pricesTask;
                if (quotes == null)
                {
                    if (known == null) table.ShowOffline();
                    return;
                }

                // The known offer is kept; on a free-now game it also replaces the fetched
                // row for the same store.
                var merged = Merge(quotes, known, knownWins: game.IsFreeNow);
                ShowQuotes(table, merged);
                _lastPriceQuotes = merged;
            }
            catch
            {
                // A fetch that cannot resolve is the offline state.
                if (ticket == _priceTicket && known == null) table.ShowOffline();
            }
        }

        // Repaint the table from the cached quote list under the now-active culture.
        private void RepaintPricesForLanguageChange()
        {
            if (_priceTable == null) return;
            var cached = _lastPriceQuotes;
            // An empty or missing cache means nothing was painted from quotes, so the loading or
            // offline state is left as it is.
            if (cached == null || cached.Count == 0) return;
            // Swallowed so that a failed repaint does not break the other language-change
            // handlers.
            try { ShowQuotes(_priceTable, cached); } catch { }
        }

        // A result that IsFreeNow and names its store offers that store as row one
        // without waiting on the fetch; null when the result is not a free one.
        private static PulsePriceQuote FreeOffer(PulseSearchResult game)
        {
            // Only free-now results get a synthetic row. It is priced at 0 cents with no savings
            // and stamped with the current time.
            if (!game.IsFreeNow) return null;
            var store = (game.ExternalStore ?? string.Empty).Trim();
            // When ExternalStore is blank, SubLabel stands in as the store name. Without either,
            // no row can be named.
            if (store.Length == 0) store = (game.SubLabel ?? string.Empty).Trim();
            if (store.Length == 0) return null;
            return new PulsePriceQuote
            {
                StoreName = store,
                PriceCents = 0,
                RetailCents = 0,
                SavingsPercent = 0,
                DealUrl = (game.StoreUrl ?? string.Empty).Trim(),
                FetchedUtc = DateTime.UtcNow
            };
        }

        // The table's view over the quote list; the mapper owns rows, all-time-low and
        // checked captions.
        private static void ShowQuotes(PulsePriceTable table, IReadOnlyList<PulsePriceQuote> quotes)
        {
            table.ShowRows(PulsePriceTableMapper.Rows(quotes),
                           PulsePriceTableMapper.AllTimeLowText(quotes),
                           PulsePriceTableMapper.CheckedText(quotes),
                           "");
        }

        // Fetched quotes dedupe by store, keeping the most recently fetched one; the known
        // offer is added when its store is absent and replaces the store's row when knownWins.
        private static System.Collections.Generic.List<PulsePriceQuote> Merge(
            IReadOnlyList<PulsePriceQuote> quotes, PulsePriceQuote known, bool knownWins = false)
        {
            var merged = new System.Collections.Generic.List<PulsePriceQuote>();
            if (quotes != null)
            {
                foreach (var q in quotes)
                {
                    if (q == null) continue;
                    // Stores are matched through SameStore rather than by exact name. Among
                    // duplicates, the newest FetchedUtc wins, and on equal stamps the first one
                    // seen is kept.
                    var idx = merged.FindIndex(m => PulseGameFocusPanel.SameStore(m, q));
                    if (idx < 0) merged.Add(q);
                    else if (q.FetchedUtc > merged[idx].FetchedUtc) merged[idx] = q;
                }
            }
            // A known offer without a store name is never merged, because it could not be matched
            // against a fetched row.
            if (known == null || string.IsNullOrWhiteSpace(known.StoreName)) return merged;
            var existing = merged.FindIndex(m => PulseGameFocusPanel.SameStore(m, known));
            if (existing < 0) merged.Add(known);
            else if (knownWins) merged[existing] = known;
            return merged;
        }

        public PulseGameSheet()
        {
            InitializeComponent();
            // Preview lets the sheet see Escape before any focused child does.
            PreviewKeyDown += OnPreviewKeyDown;
            // Language swap rebuilds the Facts rows + the hero status line from the same
            // result so the localized lookups pick up the new culture.
            LocalizationRefresh.OnLanguageChanged(this, RebuildLocalizedText);
        }

        private void RebuildLocalizedText()
        {
            // A language swap while no game has been shown, or after a dismiss, has nothing to
            // rebuild.
            if (CurrentGame == null) return;
            if (!(((FrameworkElement)SheetRoot).DataContext is PulseGameSheetState state)) return;
            try
            {
                state.OwnershipLabel = OwnershipSentence(CurrentGame);
                ApplyWishlistLabel(state, state.Title ?? string.Empty);
                // These bindings are refreshed by hand so the new labels show even though the
                // state object is kept, not replaced.
                OwnershipText.GetBindingExpression(TextBlock.TextProperty)?.UpdateTarget();
                WishlistBtn.GetBindingExpression(ContentControl.ContentProperty)?.UpdateTarget();
                // Rebuilt with the current pending flag, so a swap mid-fetch keeps the rows
                // pending.
                state.Facts = _facts.Build(CurrentGame, _lastLookupPending);
                FactsHost.ItemsSource = state.Facts;
            }
            catch
            {
            }
        }

        // Action seams the host subscribes: store opens the result's store page in the
        // browser; wishlist adds / removes the game.
        public event EventHandler<string> StorePageRequested;
        public event EventHandler<PulseSearchResult> WishlistToggleRequested;

        // The result shown on the sheet, set by Show.
        public PulseSearchResult CurrentGame { get; private set; }
        public bool IsOpen => Visibility == Visibility.Visible;

        // Fires when the sheet dismisses (close button, scrim click, or Escape) so the host
        // knows the sheet no longer owns Escape.
        public event EventHandler Closed;

        public void Show(PulseSearchResult result)
        {
            if (result == null) return;
            CurrentGame = result;

            var title = result.Title ?? string.Empty;
            // Flag a store-details fetch in flight so IN YOUR LIBRARY knows it is pending;
            // cleared when FillMissingDetails lands.
            bool willFill = NeedsDetails(result);
            // Set before the state is built so the first Facts build already knows whether a fetch
            // is coming.
            _lastLookupPending = willFill;
            var state = new PulseGameSheetState
            {
                Title = title,
                ImagePath = result.ThumbnailPath ?? string.Empty,
                ArtIndex = PulseArtPalette.IndexForTitle(title),
                OwnershipLabel = OwnershipSentence(result),
                // Any ownership reads as a success; no ownership is neutral.
                OwnershipTone = result.Ownership == PulseOwnership.NotOwned
                    ? PulseChipTone.Neutral
                    : PulseChipTone.Success,
                Facts = _facts.Build(result, pending: willFill),
                Description = result.Description ?? string.Empty,
                StoreUrl = StoreUrlFor(result),
                IsFreeNow = result.IsFreeNow,
            };
            ApplyDescription(state, state.Description);
            ApplyStoreButton(state, state.StoreUrl);
            ApplyWishlistLabel(state, title);
            // The context is replaced, not mutated, on each Show. This new instance is also what a
            // stale details fill checks against.
            SheetRoot.DataContext = state;
            FactsHost.ItemsSource = state.Facts;

            // The hero letter, falling back to the name's first letter when none was set.
            HeroLetter.Text = !string.IsNullOrWhiteSpace(result.InitialLetter)
                ? result.InitialLetter
                : title.Length > 0 ? title.Substring(0, 1).ToUpperInvariant() : "?";

            // The hero's platform badge: the platform token drives the accent, the display
            // name drives the text.
            GameSystemBadge.PlatformToken = result.Platform ?? string.Empty;
            GameSystemBadge.PlatformDisplayName = result.PlatformDisplay ?? string.Empty;

            // The clamp is rebound on every Show, so a previous "more…" expansion does not carry
            // over. The price load and the details fill that follow are started without awaiting,
            // and both handle their own failures.
            ApplyDescriptionClamp();
            MoreBtn.Visibility = state.HasDescription ? Visibility.Visible : Visibility.Collapsed;

            // The PRICES table for this game.
            LoadPricesAsync(result);

            // Fill what search lacked, off the Show path.
            if (willFill) FillMissingDetails(result);

            // Lazy-list the game's coverage; resets first so a late reply from the
            // previous game can't paint under this one.
            ResetNews();
            // News is reset before the request goes out, so rows that arrive synchronously from a
            // handler are not wiped afterwards.
            NewsRequested?.Invoke(this, result);

            Visibility = Visibility.Visible;
            // Focus is taken so that Escape reaches OnPreviewKeyDown.
            Focus();

            // Reduced animations land directly at the rest pose; otherwise slide in, and a
            // failed animation also falls back to the rest pose.
            if (!PerformanceSettings.DisableAnimations)
            {
                try
                {
                    // The slide always starts 40px to the right and ends at 0. A second Show
                    // restarts it from 40.
                    SheetSlide.BeginAnimation(TranslateTransform.XProperty,
                        new DoubleAnimation(SlideDistance, 0, SlideDuration));
                }
                catch
                {
                    SheetSlide.X = 0;
                }
            }
            else
            {
                SheetSlide.X = 0;
            }
        }

        public void Dismiss()
        {
            // A second dismiss is a no-op, so Closed fires once per opening.
            if (Visibility != Visibility.Visible) return;
            Visibility = Visibility.Collapsed;
            // Clearing the context also makes a late details fill drop.
            SheetRoot.DataContext = null;
            // The facts and news lists drop here explicitly; the next Show repopulates them.
            FactsHost.ItemsSource = null;
            // News is also reset here, so rows from a closed game cannot show on the next open
            // before its own reply.
            ResetNews();
            Closed?.Invoke(this, EventArgs.Empty);
        }

        // One-sentence ownership status for the hero: no match -> "You don't own this yet";
        // multiple copies that are not all exact-title matches -> the named copies; otherwise
        // the platform(s) the game is owned on.
        private static string OwnershipSentence(PulseSearchResult result)
        {
            switch (result.Ownership)
            {
                case PulseOwnership.Owned:
                    var ownNamed = NamedCopiesSentence(result, "You own this - {0}");
                    if (ownNamed.Length > 0) return ownNamed;
                    var ownPlatform = SinglePlatformDisplay(result);
                    return ownPlatform.Length > 0
                        ? string.Format(Tr("In your library · {0}"), ownPlatform)
                        : Tr("In your library");
                case PulseOwnership.InHistory:
                    var histNamed = NamedCopiesSentence(result, "You had this - {0}");
                    if (histNamed.Length > 0) return histNamed;
                    var histPlatform = SinglePlatformDisplay(result);
                    return histPlatform.Length > 0
                        ? string.Format(Tr("In your history · {0}"), histPlatform)
                        : Tr("In your history");
                case PulseOwnership.RetroRom:
                    var developerSide = result.PlatformDisplay ?? string.Empty;
                    if (developerSide.Length == 0) developerSide = result.SubLabel ?? string.Empty;
                    return developerSide.Length > 0
                        ? string.Format(Tr("In your ROM collection · {0}"), developerSide)
                        : Tr("In your ROM collection");
                default:
                    return Tr("You don't own this yet");
            }
        }

        private static string NamedCopiesSentence(PulseSearchResult result, string formatKey)
        {
            IReadOnlyList<PulseOwnedCopy> copies = result.OwnedCopies;
            if (copies == null || copies.Count == 0) return string.Empty;
            // When every copy is an exact title match the names add nothing, and the caller falls
            // back to the platform wording.
            if (copies.All(c => c.IsExactTitleMatch))
                return string.Empty;
            // For example: "Doom · Steam; Doom 64 · GOG".
            var named = string.Join("; ", copies.Select(c => c.Title + " · " + c.Platform));
            return string.Format(Tr(formatKey), named);
        }

        private static string SinglePlatformDisplay(PulseSearchResult result)
        {
            if (result.OwnedCopies != null && result.OwnedCopies.Count > 1)
                return string.Join(", ", result.OwnedCopies.Select(c => c.Platform).Distinct());
            var sub = result.PlatformDisplay ?? string.Empty;
            return sub.Length > 0 ? sub : (result.SubLabel ?? string.Empty);
        }

        // Resolves the store page the sheet's store action opens, in priority order: an
        // explicit store URL the search result carried; a library GameWebsite if one was
        // recorded; a Steam-platform numeric id forms the canonical store page. Anything else
        // resolves to empty so the store button hides.
        private static string StoreUrlFor(PulseSearchResult result)
        {
            // Only values beginning with "http" are accepted, so a bare name or other text never
            // becomes a store link.
            if (!string.IsNullOrWhiteSpace(result.StoreUrl)
                && result.StoreUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                return result.StoreUrl.Trim();

            var library = result.LibraryGame;
            // "N/A" is treated as no website, as are blank values and values without an http
            // prefix.
            if (library != null && !string.IsNullOrWhiteSpace(library.GameWebsite)
                && !library.GameWebsite.Equals("N/A", StringComparison.OrdinalIgnoreCase)
                && library.GameWebsite.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                return library.GameWebsite.Trim();

            bool isSteam = string.Equals(result.ExternalStore, "Steam", StringComparison.OrdinalIgnoreCase)
                           || string.Equals(result.Platform, "Steam", StringComparison.OrdinalIgnoreCase);
            // A non-blank ExternalId is always used ahead of the library AppId, even when it is
            // not numeric. In that case the digit test fails and no Steam URL is formed.
            var id = !string.IsNullOrWhiteSpace(result.ExternalId) ? result.ExternalId.Trim()
                : (library?.AppId ?? string.Empty).Trim();
            if (isSteam && id.Length > 0 && IsAllDigits(id)) return $"https://store.steampowered.com/app/{id}/";

            return string.Empty;
        }

        private static bool IsAllDigits(string s)
        {
            foreach (char c in s) { if (c < '0' || c > '9') return false; }
            // An empty string has no non-digit character, so the length test is what makes empty
            // return false.
            return s.Length > 0;
        }

        private static string Tr(string s) => LocalizationManager.Instance[s];

        private static void ApplyWishlistLabel(PulseGameSheetState state, string title)
        {
            bool wishlisted = false;
            try
            {
                // Any failure in locating or querying the wishlist service falls back to "not
                // wishlisted", so the label always gets a value.
                var wishlist = App.Services?.GetService<WishlistService>();
                // The lookup is by title string, so two games with the same title share a wishlist
                // state.
                wishlisted = wishlist?.Contains(title) == true;
            }
            catch
            {
            }

            state.IsWishlisted = wishlisted;
            state.WishlistLabel = wishlisted ? Tr("REMOVE FROM WISHLIST") : Tr("ADD TO WISHLIST");
        }

        // Called when the user wishlists or unwishlists the game so the sheet's wishlist
        // button flips label in place.
        public void RefreshWishlistLabel()
        {
            if (!(SheetRoot.DataContext is PulseGameSheetState state)) return;
            ApplyWishlistLabel(state, state.Title ?? string.Empty);
            WishlistBtn.GetBindingExpression(ContentControl.ContentProperty)?.UpdateTarget();
        }

        private void Wishlist_Click(object sender, RoutedEventArgs e)
        {
            // The sheet only raises the request. The host changes the wishlist and then calls
            // RefreshWishlistLabel.
            if (CurrentGame != null) WishlistToggleRequested?.Invoke(this, CurrentGame);
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Dismiss();

        // A click on the scrim dismisses too.
        private void Scrim_Click(object sender, MouseButtonEventArgs e) => Dismiss();

        // Clamp the description's height through the line-clamp converter; after "more…"
        // MaxHeight clears to infinity and the card grows to full size.
        private void ApplyDescriptionClamp()
        {
            var clampBinding = new Binding("FontSize")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.Self),
                Converter = new PulseLineClampConverter(),
                ConverterParameter = (7.0 + 5.0).ToString(System.Globalization.CultureInfo.InvariantCulture),
                Mode = BindingMode.OneWay,
            };
            // MaxHeight is bound to the block's own FontSize, so a font-size change recomputes the
            // clamp.
            DescriptionText.SetBinding(FrameworkElement.MaxHeightProperty, clampBinding);
        }

        private void More_Click(object sender, RoutedEventArgs e)
        {
            // The binding is removed first; otherwise it would keep the clamp in force.
            BindingOperations.ClearBinding(DescriptionText, FrameworkElement.MaxHeightProperty);
            DescriptionText.MaxHeight = double.PositiveInfinity;
            MoreBtn.Visibility = Visibility.Collapsed;
        }

        private void Store_Click(object sender, RoutedEventArgs e)
        {
            if (!(SheetRoot.DataContext is PulseGameSheetState state)) return;
            if (!string.IsNullOrWhiteSpace(state.StoreUrl)) StorePageRequested?.Invoke(this, state.StoreUrl);
        }

        // Escape dismisses the sheet and consumes the key so the hosting window doesn't also
        // navigate back.
        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape) return;
            // The key is marked handled before Dismiss, so it does not go on to the window even
            // when the sheet is already closed.
            e.Handled = true;
            Dismiss();
        }
    }
}
