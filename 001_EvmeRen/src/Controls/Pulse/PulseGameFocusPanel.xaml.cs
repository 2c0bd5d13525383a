/*
 * Shows an expanding detail panel for one game search result, with cover, ownership sentence,
 * facts, a price table, deal and free-game tiles, news and a video card. Show builds a
 * PulseGameFocusState bound to the XAML, resets each section and starts the async loads for
 * prices, demo lookup and video; it also raises NewsRequested so the host can answer through
 * ShowNews, while the host feeds offers through LoadOffersAsync. Each async load captures its own
 * ticket counter and drops its result once that counter has moved on, so the newest Show or
 * Dismiss wins. Every content change re-measures the content and animates GrowthHost to that
 * natural height, raising HeightMotionStarting and HeightMotionEnded so the host can move in step.
 * Dismiss collapses the panel to zero, then clears the state and raises Closed.
 */
using EvmeRen.Controls.Games;
using EvmeRen.Controls.PublicProfile;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Animations;
using EvmeRen.Helpers.Diagnostics;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.Pulse;
using EvmeRen.Models;
using EvmeRen.Models.Profile;
using EvmeRen.Models.Pulse;
using EvmeRen.Services.Data;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Platform.Launching;
using EvmeRen.Services.Pulse;
using EvmeRen.Services.Server;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace EvmeRen.Controls.Pulse
{
    public partial class PulseGameFocusPanel : UserControl
    {
        /// <summary>
        /// YouTube ids of the options now listed in the alternatives popup. "Find different" copies
        /// them as its exclusion list, so the current video is excluded as well.
        /// </summary>
        private readonly List<string> _videoListCurrentIds = new();
        /// <summary>
        /// Holds one video per kind for the current game. A kind's presence here enables its type
        /// button, and ResetVideoTypeRow clears it for each new load.
        /// </summary>
        private readonly Dictionary<PulseVideoKind, PulseGameVideo> _knownVideoKinds = new();
        private readonly PulseGameFactsBuilder _factsBuilder = new();
        /// <summary>
        /// Height motions: opening grows from zero in 280 ms with ease-out, closing shrinks in 220
        /// ms with ease-in, and content-driven resizes while open take 200 ms with ease-in-out.
        /// </summary>
        private static readonly TimeSpan HeightExpandDuration = TimeSpan.FromMilliseconds(280);
        private static readonly TimeSpan HeightCollapseDuration = TimeSpan.FromMilliseconds(220);
        private static readonly TimeSpan HeightResizeDuration = TimeSpan.FromMilliseconds(200);
        /// <summary>
        /// The cards fade in over 200 ms while rising over 240 ms, so the slide ends slightly after
        /// the fade.
        /// </summary>
        private static readonly TimeSpan CardFadeDuration = TimeSpan.FromMilliseconds(200);
        private static readonly TimeSpan CardRiseDuration = TimeSpan.FromMilliseconds(240);
        /// <summary>
        /// The price request is raced against this delay, which is the client's own fetch budget
        /// plus five seconds. If the delay wins, the table goes offline unless a known offer is
        /// already showing.
        /// </summary>
        private static readonly TimeSpan PriceLoadBackstop = PulseFeedClient.PriceFetchBudget + TimeSpan.FromSeconds(5);
        private static readonly TimeSpan VideoListLongPressDelay = TimeSpan.FromMilliseconds(500);
        /// <summary>
        /// Type buttons are created and added to VideoTypeRow in this order.
        /// </summary>
        private static readonly PulseVideoKind[] VideoTypeOrder =
        {
            PulseVideoKind.Gameplay,
            PulseVideoKind.Trailer,
            PulseVideoKind.Review,
            PulseVideoKind.Walkthrough,
            PulseVideoKind.Speedrun
        };
        /// <summary>
        /// Card i starts its reveal 45 × i ms after the first one, so the sixth card (i = 5) starts
        /// at 225 ms.
        /// </summary>
        private const double CardStaggerMs = 45;
        /// <summary>
        /// Cards start 12 px below their resting place and slide up to 0.
        /// </summary>
        private const double CardRiseFromY = 12;
        /// <summary>
        /// Pixel sizes passed to PulseStoryArtResolver for the featured story art and for each
        /// smaller news row thumbnail.
        /// </summary>
        private const double FeaturedArtWidth = 560;
        private const double FeaturedArtHeight = 315;
        private const double FocusNewsRowArtWidth = 86;
        private const double FocusNewsRowArtHeight = 50;
        /// <summary>
        /// Upper bound on deal tiles after finder tiles and price-derived tiles are combined.
        /// </summary>
        private const int MaxCombinedDealTiles = 4;
        /// <summary>
        /// Upper bound on options in the alternatives popup, counting the current video.
        /// </summary>
        private const int PulseVideoListCount = 10;
        /// <summary>
        /// Opacity of type buttons whose kind has no video yet.
        /// </summary>
        private const double VideoTypeDimOpacity = 0.35;

        /// <summary>
        /// Set from StartHeightMotion until EndHeightMotion. While it is true, the width handler
        /// skips re-measuring and ExpandFromZero resizes instead of restarting from zero.
        /// </summary>
        private bool _animating;
        /// <summary>
        /// Generation counter. Each start or cancel increments it, so the Completed handler of a
        /// superseded animation sees a mismatch and does nothing.
        /// </summary>
        private int _motionGen;
        /// <summary>
        /// Last measured content height, including GrowthHost's top and bottom border.
        /// </summary>
        private double _naturalHeight;

        /// <summary>
        /// Demo app id behind the install button. Null hides the button, and _demoTicket discards
        /// lookups made for an earlier game.
        /// </summary>
        private int? _currentDemoAppId;
        private int _demoTicket;

        /// <summary>
        /// Story shown in the featured card, kept so that an art refresh can redraw it.
        /// </summary>
        private PulseGameNewsRow _featuredStoryRow;
        /// <summary>
        /// These flags keep handlers attached once, however many times Show runs.
        /// </summary>
        private bool _featuredArtHandlerAttached;
        private bool _newsHandlerAttached;

        /// <summary>
        /// Incremented on each LoadOffersAsync call; results from an older call are dropped.
        /// </summary>
        private int _offersTicket;
        private bool _offersHandlersAttached;
        /// <summary>
        /// Null means the offers finder has not reported yet, which keeps the loading indicator on.
        /// An empty list means it finished with nothing.
        /// </summary>
        private List<PulseDealTile> _dealsFinderTiles;
        private List<PulseDealTile> _dealsPriceTiles;

        /// <summary>
        /// Created on first use by EnsurePriceTable and reused for every game afterwards.
        /// </summary>
        private PulsePriceTable _priceTable;
        private int _priceTicket;
        /// <summary>
        /// The last quotes shown, or whether the owned/free fallback row was shown. A language
        /// change uses them to repaint the table without fetching again.
        /// </summary>
        private List<PulsePriceQuote> _lastPriceQuotes;
        private bool _lastPriceFallbackShown;

        /// <summary>
        /// Embed for the video the card currently offers. Null means the card is looking or hidden,
        /// and OnVideoKindFound relies on that to decide whether to show a newly found video.
        /// </summary>
        private ProfileEmbed _activeVideoEmbed;
        /// <summary>
        /// Label of the live stop bar, kept so a language change can retranslate it.
        /// </summary>
        private TextBlock _activeStopBarLabel;
        /// <summary>
        /// Incremented whenever the card content changes, so a thumbnail that arrives late for an
        /// earlier video is dropped.
        /// </summary>
        private int _videoStillTicket;
        /// <summary>
        /// Video load ticket and its cancellation source. Dismiss and each new load bump the ticket
        /// and cancel the source.
        /// </summary>
        private int _videoTicket;
        private CancellationTokenSource _videoCts;
        /// <summary>
        /// Once the user has played or picked a video, later ShowVideo calls start playback
        /// immediately. ResetVideoTypeRow clears this.
        /// </summary>
        private bool _videoAutoplayArmed;
        /// <summary>
        /// Popup listing alternative videos for one kind, with its search cancellation and the kind
        /// it was opened for. Results for any other kind are ignored.
        /// </summary>
        private HeroVideoAlternativesPopup _videoListPopup;
        private CancellationTokenSource _videoListCts;
        private PulseVideoKind _videoListKind;
        /// <summary>
        /// Timer and flag for the press-and-hold gesture that opens the alternatives list from a
        /// type button.
        /// </summary>
        private DispatcherTimer _videoListLongPressTimer;
        private bool _videoListLongPressFired;
        private Dictionary<PulseVideoKind, Button> _videoTypeButtons;
        /// <summary>
        /// The kind currently shown, and whether the user chose it. Once the user has chosen,
        /// videos found later no longer switch the card.
        /// </summary>
        private PulseVideoKind? _activeVideoKind;
        private bool _userPickedVideoKind;

        public PulseGameFocusPanel()
        {
            InitializeComponent();
            PreviewKeyDown += OnPreviewKeyDown;
            SizeChanged += OnPanelSizeChanged;
            GameInfoBlock.SizeChanged += OnGameInfoBlockSizeChanged;
            // On a language change, strings built in code are rebuilt, because they do not come
            // from bindings.
            LocalizationRefresh.OnLanguageChanged(this, RebuildLocalizedText);
        }

        /// <summary>
        /// Raised before GrowthHost starts animating, with the target height, duration, easing and
        /// direction, so the host can run a matching animation.
        /// </summary>
        public event EventHandler<PulseGameFocusMotion> HeightMotionStarting;
        public event EventHandler HeightMotionEnded;
        public event EventHandler Closed;
        public event EventHandler<string> StorePageRequested;
        public event EventHandler<PulseSearchResult> WishlistToggleRequested;
        public event EventHandler<string> PriceViewRequested;
        public event EventHandler<PulseFreeGameTile> ClaimRequested;
        public event EventHandler<PulseDealTile> DealBuyRequested;

        public bool IsOpen { get; private set; }

        public PulseGameFocusState State { get; private set; }

        public PulseSearchResult CurrentGame { get; private set; }

        /// <summary>
        /// Order matters here: CurrentGame and State are set before the resets because ResetVideo
        /// reads CurrentGame, and the panel is made visible before ExpandFromZero measures it. A
        /// null result leaves everything as it was.
        /// </summary>
        public void Show(PulseSearchResult result, bool canReturnToResults = false)
        {
            // The probe marks bracket each reset step and record elapsed milliseconds, to locate
            // UI-thread stalls while the panel opens.
            UiStallProbe.Mark("PulseGameFocusPanel.Show ENTRY - Title='" + result?.Title + "'");
            if (result == null) return;
            CurrentGame = result;
            string title = result.Title ?? string.Empty;
            BackToResultsBtn.Visibility = canReturnToResults ? Visibility.Visible : Visibility.Collapsed;

            // ArtIndex comes from the title, so the same title always gets the same palette entry.
            var state = new PulseGameFocusState
            {
                Title = title,
                ImagePath = ResolveCoverPath(result),
                ArtIndex = PulseArtPalette.IndexForTitle(title),
                OwnershipLabel = OwnershipSentence(result),
                OwnershipTone = result.Ownership == PulseOwnership.Owned ? PulseChipTone.Positive : PulseChipTone.Neutral,
                NewsHeading = Tr("LATEST NEWS"),
                StoreUrl = StoreUrlFor(result)
            };
            state.HasStoreUrl = !string.IsNullOrWhiteSpace(state.StoreUrl);
            ApplyWishlistLabel(state, title);
            State = state;
            // Both the control and ContentRoot receive the state, so bindings resolve even if
            // ContentRoot has its own DataContext set elsewhere.
            DataContext = state;
            ContentRoot.DataContext = state;

            // Uses the result's own initial when given; otherwise the first character of the
            // trimmed title, upper-cased, or "?".
            CoverLetter.Text = !string.IsNullOrWhiteSpace(result.InitialLetter) ? result.InitialLetter : FirstLetterOf(title);
            GameSystemBadge.PlatformToken = result.Platform ?? string.Empty;
            GameSystemBadge.PlatformDisplayName = result.PlatformDisplay ?? string.Empty;
            ApplyFactsAndDescription(result);

            // Clears lists left over from the previous game before the panel becomes visible, so
            // old rows never flash under the new title.
            NewsHost.ItemsSource = null;
            DealsHost.ItemsSource = null;
            FreeHost.ItemsSource = null;
            Visibility = Visibility.Visible;
            GrowthHost.Visibility = Visibility.Visible;
            IsOpen = true;

            Stopwatch probeSw = Stopwatch.StartNew();
            UiStallProbe.Mark("PulseGameFocusPanel.Show - before ResetNews()");
            ResetNews();
            UiStallProbe.Mark("PulseGameFocusPanel.Show - after ResetNews(), elapsedMs=" + probeSw.ElapsedMilliseconds);
            probeSw.Restart();
            UiStallProbe.Mark("PulseGameFocusPanel.Show - before ResetVideo()");
            ResetVideo();
            UiStallProbe.Mark("PulseGameFocusPanel.Show - after ResetVideo(), elapsedMs=" + probeSw.ElapsedMilliseconds);
            ResetDemoButton(result);
            probeSw.Restart();
            UiStallProbe.Mark("PulseGameFocusPanel.Show - before LoadPricesAsync() kickoff");
            // Runs unawaited. It shows the known offer or a loading row straight away and fills in
            // the rest later under its own ticket.
            _ = LoadPricesAsync(result);
            UiStallProbe.Mark("PulseGameFocusPanel.Show - after LoadPricesAsync() kickoff, elapsedMs=" + probeSw.ElapsedMilliseconds);
            probeSw.Restart();
            UiStallProbe.Mark("PulseGameFocusPanel.Show - before NewsRequested?.Invoke");
            // The host is expected to fetch news and answer through ShowNews; until then ResetNews
            // has left the empty-news state showing.
            NewsRequested?.Invoke(this, result);
            UiStallProbe.Mark("PulseGameFocusPanel.Show - after NewsRequested?.Invoke, elapsedMs=" + probeSw.ElapsedMilliseconds);
            // Runs last, so the measured height includes every section in its reset state.
            ExpandFromZero();
            UiStallProbe.Mark("PulseGameFocusPanel.Show EXIT - Title='" + result.Title + "'");
        }

        /// <summary>
        /// IsOpen is cleared first, so any late ResizeTo call from a pending load returns early.
        /// Bumping _videoTicket and cancelling _videoCts stop video results from landing on a
        /// closing panel. Exceptions from Cancel are swallowed.
        /// </summary>
        public void Dismiss()
        {
            if (!IsOpen) return;
            IsOpen = false;
            CloseVideoList();
            StopVideoPlayback();
            _videoTicket++;
            try
            {
                _videoCts?.Cancel();
            }
            catch
            {
            }
            // Either animates to zero and tears down when the motion completes, or tears down at
            // once.
            CollapseToZero();
        }

        /// <summary>
        /// Final teardown once the panel's height is zero. Closed is raised only after the data
        /// contexts are cleared, so a handler may call Show again right away.
        /// </summary>
        private void CompleteDismiss()
        {
            GrowthHost.Height = 0;
            GrowthHost.Visibility = Visibility.Collapsed;
            Visibility = Visibility.Collapsed;
            NewsHost.ItemsSource = null;
            DealsHost.ItemsSource = null;
            FreeHost.ItemsSource = null;
            State = null;
            CurrentGame = null;
            ContentRoot.DataContext = null;
            DataContext = null;
            Closed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// For the host to call after the wishlist changes: recomputes the label and forces the
        /// button's binding to read it again.
        /// </summary>
        public void RefreshWishlistLabel()
        {
            if (State == null) return;
            ApplyWishlistLabel(State, State.Title ?? string.Empty);
            BindingOperations.GetBindingExpression(WishlistBtn, ContentControl.ContentProperty)?.UpdateTarget();
        }

        /// <summary>
        /// Returns when no game is shown. Failures in the state refresh are swallowed, but the
        /// video button and stop-bar texts are still rebuilt after them.
        /// </summary>
        private void RebuildLocalizedText()
        {
            if (State == null || CurrentGame == null) return;
            try
            {
                State.OwnershipLabel = OwnershipSentence(CurrentGame);
                State.NewsHeading = Tr("LATEST NEWS");
                ApplyWishlistLabel(State, State.Title ?? string.Empty);
                // The state is updated in place, so each affected binding is told to read its
                // target again.
                BindingOperations.GetBindingExpression(OwnershipText, TextBlock.TextProperty)?.UpdateTarget();
                BindingOperations.GetBindingExpression(NewsHeadingText, TextBlock.TextProperty)?.UpdateTarget();
                BindingOperations.GetBindingExpression(WishlistBtn, ContentControl.ContentProperty)?.UpdateTarget();
                ApplyFactsAndDescription(CurrentGame);
            }
            catch
            {
            }
            RebuildVideoTypeLocalizedText();
            RebuildVideoStopBarText();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Dismiss();

        private void BackToResults_Click(object sender, RoutedEventArgs e) => Dismiss();

        private void Wishlist_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentGame != null)
                WishlistToggleRequested?.Invoke(this, CurrentGame);
        }

        private void Store_Click(object sender, RoutedEventArgs e)
        {
            if (State != null && !string.IsNullOrWhiteSpace(State.StoreUrl))
                StorePageRequested?.Invoke(this, State.StoreUrl);
        }

        /// <summary>
        /// Runs in the preview phase, before child controls see the key. While the inline player is
        /// full screen, only the player's exit keys are acted on and the panel is never dismissed;
        /// otherwise Escape closes the panel.
        /// </summary>
        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            var player = VideoStage?.Tag as ProfileInlineVideo;
            if (player != null && player.IsFullScreen)
            {
                if (!ProfileInlineVideo.IsFullScreenExitKey(e)) return;
                player.ExitFullScreen();
                e.Handled = true;
            }
            else
            {
                if (e.Key != Key.Escape) return;
                e.Handled = true;
                Dismiss();
            }
        }

        private static string StoreUrlFor(PulseSearchResult result)
        {
            if (!string.IsNullOrWhiteSpace(result.StoreUrl) && result.StoreUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                return result.StoreUrl.Trim();
            GameData library = result.LibraryGame;
            if (library != null && !string.IsNullOrWhiteSpace(library.GameWebsite)
                && !library.GameWebsite.Equals("N/A", StringComparison.OrdinalIgnoreCase)
                && library.GameWebsite.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                return library.GameWebsite.Trim();
            string steamAppId = PulseGameSheet.SteamAppIdFor(result);
            return steamAppId.Length > 0 ? "https://store.steampowered.com/app/" + steamAppId + "/" : string.Empty;
        }

        /// <summary>
        /// The lookup is by title. A missing service or any exception counts as "not on the
        /// wishlist", so the button still shows an add label.
        /// </summary>
        private static void ApplyWishlistLabel(PulseGameFocusState state, string title)
        {
            bool onWishlist = false;
            try
            {
                WishlistService wishlist = App.Services?.GetService<WishlistService>();
                onWishlist = wishlist?.Contains(title) ?? false;
            }
            catch
            {
            }
            state.IsOnWishlist = onWishlist;
            state.WishlistLabel = onWishlist ? Tr("REMOVE FROM WISHLIST") : Tr("ADD TO WISHLIST");
        }

        private static string Tr(string s) => LocalizationManager.Instance[s];

        /// <summary>
        /// Finds the content's full height at the panel's current width. Width falls back from
        /// GrowthHost to the panel to the parent minus margins, because GrowthHost can report zero
        /// while collapsed. Example: panel 900 wide with a 1 px border each side measures at 898; a
        /// desired 640 returns 642.
        /// </summary>
        private double MeasureNaturalHeight()
        {
            try
            {
                double width = GrowthHost.ActualWidth;
                if (width <= 0) width = ActualWidth;
                if (width <= 0 && VisualTreeHelper.GetParent(this) is FrameworkElement parent)
                    width = parent.ActualWidth - Margin.Left - Margin.Right;
                width -= GrowthHost.BorderThickness.Left + GrowthHost.BorderThickness.Right;
                // A width of 1 px or less is treated as unknown, and the content is measured
                // without a width limit.
                if (width <= 1) width = double.PositiveInfinity;

                // Height is reset to NaN so the measure reports the content's own size, then
                // ContentRoot is fixed at that size. During a motion the content therefore keeps
                // its full layout while GrowthHost changes height around it.
                ContentRoot.Height = double.NaN;
                ContentRoot.Measure(new Size(width, double.PositiveInfinity));
                double height = ContentRoot.DesiredSize.Height;
                ContentRoot.Height = height;
                return height + GrowthHost.BorderThickness.Top + GrowthHost.BorderThickness.Bottom;
            }
            catch
            {
                // On any failure, reports the host's current height so callers end up not
                // resizing.
                return CurrentHostHeight();
            }
        }

        /// <summary>
        /// Height is NaN when unset, in which case the laid-out ActualHeight is the real value.
        /// During an animation, Height reports the animated value.
        /// </summary>
        private double CurrentHostHeight()
            => double.IsNaN(GrowthHost.Height) || GrowthHost.Height < 0 ? GrowthHost.ActualHeight : GrowthHost.Height;

        /// <summary>
        /// Cards are first set to transparent and lowered, then revealed in a stagger. If a motion
        /// is running or the host already has height (Show while open), the panel resizes from
        /// where it is instead of growing from zero.
        /// </summary>
        private void ExpandFromZero()
        {
            try
            {
                GrowthHost.Visibility = Visibility.Visible;
                SetCardsTo(0, CardRiseFromY);
                _naturalHeight = MeasureNaturalHeight();
                // With animations disabled, the panel jumps to full height and the cards appear at
                // once.
                if (PerformanceSettings.DisableAnimations)
                {
                    SnapOpen();
                    return;
                }
                if (_animating || CurrentHostHeight() > 0.5)
                    ResizeTo(_naturalHeight);
                else
                    StartHeightMotion(0, _naturalHeight, HeightExpandDuration, PriorityMotion.EaseOut(), true);
                RevealCards();
            }
            catch
            {
                SnapOpen();
            }
        }

        /// <summary>
        /// The animated path ends in AfterHeightMotion with opening false, which calls
        /// CompleteDismiss. A host already at or below 0.5 px, or disabled animations, tears down
        /// immediately. Errors still zero the height, raise HeightMotionEnded and complete the
        /// dismissal.
        /// </summary>
        private void CollapseToZero()
        {
            try
            {
                double current = CurrentHostHeight();
                if (!PerformanceSettings.DisableAnimations && current > 0.5)
                {
                    StartHeightMotion(current, 0, HeightCollapseDuration, PriorityMotion.EaseIn(), false);
                    return;
                }
                CancelHeightMotion();
                GrowthHost.Height = 0;
                EndHeightMotion();
                CompleteDismiss();
            }
            catch
            {
                try
                {
                    GrowthHost.Height = 0;
                }
                catch
                {
                }
                EndHeightMotion();
                CompleteDismiss();
            }
        }

        /// <summary>
        /// Moves an open panel towards a new natural height. Negative heights clamp to 0. A
        /// difference under half a pixel is applied directly with no motion. Otherwise the panel
        /// animates from its current height, which is the mid-flight value if a motion is already
        /// running.
        /// </summary>
        private void ResizeTo(double natural)
        {
            try
            {
                if (!IsOpen) return;
                if (natural < 0) natural = 0;
                _naturalHeight = natural;
                if (PerformanceSettings.DisableAnimations)
                {
                    SnapOpen();
                    return;
                }
                double current = CurrentHostHeight();
                if (Math.Abs(natural - current) < 0.5)
                {
                    CancelHeightMotion();
                    GrowthHost.Height = natural;
                    return;
                }
                StartHeightMotion(current, natural, HeightResizeDuration, new CubicEase { EasingMode = EasingMode.EaseInOut }, true);
            }
            catch
            {
                // If animating fails, the height is set directly and listeners are still told that
                // any motion ended.
                try
                {
                    GrowthHost.Height = natural;
                }
                catch
                {
                }
                EndHeightMotion();
            }
        }

        /// <summary>
        /// Opens to full height with no motion. The finally block raises HeightMotionEnded even
        /// when the inner steps fail, so a host waiting on it is never left hanging.
        /// </summary>
        private void SnapOpen()
        {
            try
            {
                try
                {
                    CancelHeightMotion();
                    GrowthHost.Visibility = Visibility.Visible;
                    // Reuses the height measured by ExpandFromZero when there is one and only
                    // measures again when it is zero.
                    _naturalHeight = _naturalHeight > 0 ? _naturalHeight : MeasureNaturalHeight();
                    GrowthHost.Height = _naturalHeight;
                    SetCardsTo(1, 0);
                }
                catch
                {
                }
            }
            finally
            {
                EndHeightMotion();
            }
        }

        /// <summary>
        /// The order of this array sets the reveal stagger: prices first, free games last, six
        /// cards in all.
        /// </summary>
        private (FrameworkElement Card, TranslateTransform Shift)[] RevealTargets() => new[]
        {
            ((FrameworkElement)CardPrices, CardPricesShift),
            ((FrameworkElement)CardVideo, CardVideoShift),
            ((FrameworkElement)CardFeatured, CardFeaturedShift),
            ((FrameworkElement)CardNews, CardNewsShift),
            ((FrameworkElement)CardDeals, CardDealsShift),
            ((FrameworkElement)CardFree, CardFreeShift)
        };

        /// <summary>
        /// Removes running animations before writing, because an active animation's value overrides
        /// the local value on the same property.
        /// </summary>
        private void SetCardsTo(double opacity, double y)
        {
            try
            {
                foreach ((FrameworkElement card, TranslateTransform shift) in RevealTargets())
                {
                    card.BeginAnimation(UIElement.OpacityProperty, null);
                    shift.BeginAnimation(TranslateTransform.YProperty, null);
                    card.Opacity = opacity;
                    shift.Y = y;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Each card fades and rises with its delay. For the third card (i = 2) both animations
        /// begin 90 ms after the first card's.
        /// </summary>
        private void RevealCards()
        {
            var targets = RevealTargets();
            for (int i = 0; i < targets.Length; i++)
            {
                TimeSpan delay = TimeSpan.FromMilliseconds(CardStaggerMs * i);
                RunCardDouble(targets[i].Card, UIElement.OpacityProperty, 0, 1, CardFadeDuration, delay);
                RunCardDouble(targets[i].Shift, TranslateTransform.YProperty, CardRiseFromY, 0, CardRiseDuration, delay);
            }
        }

        /// <summary>
        /// FillBehavior.Stop releases the property when the animation ends, and Completed then
        /// writes the end value as a local value. A later SetCardsTo can therefore change it
        /// without an animation holding it. If starting fails, the end value is set directly.
        /// </summary>
        private static void RunCardDouble(IAnimatable target, DependencyProperty property, double from, double to, TimeSpan duration, TimeSpan delay)
        {
            try
            {
                target.BeginAnimation(property, null);
                var animation = new DoubleAnimation(from, to, new Duration(duration))
                {
                    EasingFunction = PriorityMotion.EaseOut(),
                    FillBehavior = FillBehavior.Stop,
                    BeginTime = delay
                };
                Timeline.SetDesiredFrameRate(animation, 120);
                animation.Completed += (_, _) =>
                {
                    try
                    {
                        ((DependencyObject)target).SetValue(property, to);
                    }
                    catch
                    {
                    }
                };
                target.BeginAnimation(property, animation);
            }
            catch
            {
                try
                {
                    ((DependencyObject)target).SetValue(property, to);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Text wraps differently after a width change, so the natural height is measured again and
        /// applied with no motion. Height-only changes, a closed panel or a running motion skip
        /// this.
        /// </summary>
        private void OnPanelSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (!(IsOpen && e.WidthChanged) || _animating) return;
            _naturalHeight = MeasureNaturalHeight();
            try
            {
                GrowthHost.BeginAnimation(FrameworkElement.HeightProperty, null);
                GrowthHost.Height = _naturalHeight;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Cancels any running motion and captures a new generation. The Completed handler acts
        /// only if no other motion has started since. HeightMotionStarting is raised before the
        /// animation begins, so listeners can start a companion animation with the same duration
        /// and easing.
        /// </summary>
        private void StartHeightMotion(double from, double to, TimeSpan duration, IEasingFunction ease, bool opening)
        {
            CancelHeightMotion();
            int gen = ++_motionGen;
            _animating = true;
            // Sets the start height as a local value, so the host stays there if the animation is
            // later removed.
            GrowthHost.Height = from;

            var animation = new DoubleAnimation(from, to, new Duration(duration))
            {
                EasingFunction = ease,
                FillBehavior = FillBehavior.Stop
            };
            Timeline.SetDesiredFrameRate(animation, 120);
            // Because FillBehavior is Stop, the end height is written as a local value here before
            // AfterHeightMotion runs the follow-up for opening or closing.
            animation.Completed += (_, _) =>
            {
                if (gen != _motionGen) return;
                try
                {
                    GrowthHost.BeginAnimation(FrameworkElement.HeightProperty, null);
                    GrowthHost.Height = to;
                }
                catch
                {
                }
                EndHeightMotion();
                try
                {
                    AfterHeightMotion(opening, to);
                }
                catch
                {
                }
            };

            HeightMotionStarting?.Invoke(this, new PulseGameFocusMotion
            {
                TargetHeight = to,
                Duration = duration,
                Ease = ease,
                Opening = opening
            });
            GrowthHost.BeginAnimation(FrameworkElement.HeightProperty, animation);
        }

        /// <summary>
        /// Reads the current height before removing the animation, because removal drops Height
        /// back to its local value; writing the reading back freezes the panel where the motion
        /// stopped. Ended is raised only if a motion was running.
        /// </summary>
        private void CancelHeightMotion()
        {
            bool wasAnimating = _animating;
            double current = CurrentHostHeight();
            _motionGen++;
            try
            {
                GrowthHost.BeginAnimation(FrameworkElement.HeightProperty, null);
                if (wasAnimating) GrowthHost.Height = current;
            }
            catch
            {
            }
            if (wasAnimating) EndHeightMotion();
        }

        /// <summary>
        /// Exceptions from HeightMotionEnded handlers are swallowed, so the panel's own state still
        /// settles.
        /// </summary>
        private void EndHeightMotion()
        {
            _animating = false;
            try
            {
                HeightMotionEnded?.Invoke(this, EventArgs.Empty);
            }
            catch
            {
            }
        }

        /// <summary>
        /// After a collapse the teardown runs. After an opening motion, content may have changed
        /// during the motion, for example a width change the size handler skipped, so the height is
        /// measured again. Landed 600 with content now at 640 starts another resize to 640.
        /// </summary>
        private void AfterHeightMotion(bool opening, double landed)
        {
            if (!opening)
            {
                CompleteDismiss();
                return;
            }
            if (!IsOpen) return;
            _naturalHeight = MeasureNaturalHeight();
            if (Math.Abs(_naturalHeight - landed) > 0.5)
                ResizeTo(_naturalHeight);
            else
                GrowthHost.Height = _naturalHeight;
        }

        private static string ResolveCoverPath(PulseSearchResult result) => PulseCoverArtResolver.ResolvePortrait(result);

        /// <summary>
        /// The demo button starts hidden. A non-numeric or missing Steam id stops here. A cache hit
        /// holding null means a previous lookup found no demo, so no network call is made. A miss
        /// starts an async lookup tied to this ticket.
        /// </summary>
        private void ResetDemoButton(PulseSearchResult result)
        {
            ClearDemo();
            int ticket = ++_demoTicket;
            string steamAppId = PulseGameSheet.SteamAppIdFor(result);
            if (steamAppId.Length == 0 || !int.TryParse(steamAppId, out int appId)) return;
            if (PulseSteamDemoCache.TryGet(appId, out int? cachedDemoAppId))
            {
                if (cachedDemoAppId.HasValue)
                    SetDemoAvailable(cachedDemoAppId.Value);
            }
            else
            {
                _ = LookupDemoAsync(appId, ticket);
            }
        }

        /// <summary>
        /// Resumes on the UI thread, then drops the result if Show has run for another game since.
        /// </summary>
        private async Task LookupDemoAsync(int steamAppId, int ticket)
        {
            int? demoAppId = await PulseSteamDemoLookup.GetOrFetchAsync(steamAppId).ConfigureAwait(true);
            if (ticket != _demoTicket) return;
            if (demoAppId.HasValue)
                SetDemoAvailable(demoAppId.Value);
        }

        private void SetDemoAvailable(int demoAppId)
        {
            _currentDemoAppId = demoAppId;
            InstallDemoBtn.Visibility = Visibility.Visible;
        }

        private void ClearDemo()
        {
            _currentDemoAppId = null;
            InstallDemoBtn.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Tries to start the demo install through the Steam launcher. If that does not start, the
        /// host is asked to open the demo's store page instead.
        /// </summary>
        private async void InstallDemo_Click(object sender, RoutedEventArgs e)
        {
            if (_currentDemoAppId is not int demoAppId) return;
            var launcher = new SteamLauncher();
            bool started = await launcher.TryInstallAsync(new GameData { AppId = demoAppId.ToString() });
            if (!started)
                StorePageRequested?.Invoke(this, "https://store.steampowered.com/app/" + demoAppId + "/");
        }

        /// <summary>
        /// Example: "  zelda" becomes "Z"; a blank or null title gives "?".
        /// </summary>
        private static string FirstLetterOf(string title)
        {
            string t = (title ?? string.Empty).Trim();
            return t.Length > 0 ? t.Substring(0, 1).ToUpperInvariant() : "?";
        }

        /// <summary>
        /// The first four facts form the one-line summary and facts 4–7 form the owned-stats list.
        /// The owned list is shown only for a game with a library entry. Empty text collapses its
        /// element.
        /// </summary>
        private void ApplyFactsAndDescription(PulseSearchResult result)
        {
            IReadOnlyList<PulseGameFact> facts = _factsBuilder.Build(result, false);
            string factsLine = BuildFactsLine(facts);
            FactsLine.Text = factsLine;
            FactsLine.Visibility = factsLine.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

            string description = ResolveDescription(result);
            DescriptionText.Text = description;
            DescriptionText.Visibility = description.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

            List<PulseGameFact> ownedFacts = result.LibraryGame != null ? FilterOwnedFacts(facts) : new List<PulseGameFact>();
            OwnedStatsHost.ItemsSource = ownedFacts;
            OwnedBlock.Visibility = ownedFacts.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Needs at least four facts and reads them in the order 3, 0, 1, 2, skipping unknown
        /// values. Example: values a, b, —, d give "d · a · b".
        /// </summary>
        private static string BuildFactsLine(IReadOnlyList<PulseGameFact> facts)
        {
            if (facts == null || facts.Count < 4) return string.Empty;
            var parts = new List<string>(4);
            AddIfKnown(parts, facts[3].Value);
            AddIfKnown(parts, facts[0].Value);
            AddIfKnown(parts, facts[1].Value);
            AddIfKnown(parts, facts[2].Value);
            return string.Join(" · ", parts);
        }

        /// <summary>
        /// Takes facts 4 to 7 only when the list has at least eight entries and keeps the known
        /// ones, so it returns between zero and four facts.
        /// </summary>
        private static List<PulseGameFact> FilterOwnedFacts(IReadOnlyList<PulseGameFact> facts)
        {
            var owned = new List<PulseGameFact>(4);
            if (facts == null || facts.Count < 8) return owned;
            for (int i = 4; i <= 7; i++)
            {
                PulseGameFact fact = facts[i];
                if (fact != null && IsKnown(fact.Value))
                    owned.Add(fact);
            }
            return owned;
        }

        private static void AddIfKnown(List<string> parts, string value)
        {
            if (IsKnown(value))
                parts.Add(value.Trim());
        }

        /// <summary>
        /// An em dash is treated like an empty value: the fact is unknown.
        /// </summary>
        private static bool IsKnown(string value) => !string.IsNullOrWhiteSpace(value) && value != "—";

        /// <summary>
        /// Prefers the library description and falls back to the search result's description.
        /// Either is rejected when PulseGameFactsBuilder.IsMissing says so, giving an empty string.
        /// </summary>
        private static string ResolveDescription(PulseSearchResult result)
        {
            string libraryDescription = (result.LibraryGame?.Description ?? string.Empty).Trim();
            if (libraryDescription.Length > 0 && !PulseGameFactsBuilder.IsMissing(libraryDescription))
                return libraryDescription;
            string description = (result.Description ?? string.Empty).Trim();
            return PulseGameFactsBuilder.IsMissing(description) ? string.Empty : description;
        }

        /// <summary>
        /// A null row hides the featured card. In both cases the second card row is laid out again,
        /// because the number of visible cards may have changed.
        /// </summary>
        private void ApplyFeaturedStory(PulseGameNewsRow row)
        {
            _featuredStoryRow = row;
            if (row == null)
            {
                CardFeatured.Visibility = Visibility.Collapsed;
                ReflowRowTwo();
                return;
            }

            CardFeatured.Visibility = Visibility.Visible;
            FeaturedTitle.Text = row.Title;
            FeaturedMeta.Text = row.MetaText;
            bool hasReadTime = !string.IsNullOrWhiteSpace(row.ReadTimeText);
            FeaturedReadTime.Text = row.ReadTimeText;
            FeaturedReadTimeRow.Visibility = hasReadTime ? Visibility.Visible : Visibility.Collapsed;
            EnsureFeaturedArtHandlerAttached();
            UpdateFeaturedStoryArt(row);
            ReflowRowTwo();
        }

        /// <summary>
        /// Uses the resolver's cover first. If there is none and no brand mark, it uses the game's
        /// own cover. A brand mark is drawn only when no cover is shown. With no resolved cover, a
        /// background fetch is requested, and Refreshed later redraws the card.
        /// </summary>
        private void UpdateFeaturedStoryArt(PulseGameNewsRow row)
        {
            PulseStoryArtResolver.Resolution art = PulseStoryArtResolver.Resolve(row.Id, row.ImagePath, row.GameName, row.SourceName, FeaturedArtWidth, FeaturedArtHeight);
            string coverPath = art.CoverPath;
            if (coverPath.Length == 0 && !art.HasBrandMark)
                coverPath = State?.ImagePath ?? string.Empty;
            bool hasCover = coverPath.Length > 0;
            GatedImage.SetSource(FeaturedCoverImage, hasCover ? coverPath : null);
            FeaturedCoverImage.Visibility = hasCover ? Visibility.Visible : Visibility.Collapsed;

            ImageSource brandMark = art.BrandMark;
            bool showBrandMark = !hasCover && brandMark != null;
            if (showBrandMark)
            {
                FeaturedBrandMarkImage.Source = brandMark;
                // A dark brand mark gets the light plate; a light one gets the dark plate.
                FeaturedBrandMarkPlate.Background = art.BrandMarkIsDark ? FocusNewsRowLightPlateBrush : FocusNewsRowDarkPlateBrush;
            }
            FeaturedBrandMarkPlate.Visibility = showBrandMark ? Visibility.Visible : Visibility.Collapsed;

            if (art.CoverPath.Length == 0)
                PulseStoryArtResolver.RequestInBackground(row.Id, row.ImagePath, row.Link, row.GameName, row.SourceName);
        }

        /// <summary>
        /// Subscribes to the resolver's shared Refreshed event the first time a featured story is
        /// shown.
        /// </summary>
        private void EnsureFeaturedArtHandlerAttached()
        {
            if (_featuredArtHandlerAttached) return;
            _featuredArtHandlerAttached = true;
            PulseStoryArtResolver.Refreshed += OnFeaturedStoryArtRefreshed;
        }

        /// <summary>
        /// Marshals onto the panel's dispatcher before touching UI, and reads _featuredStoryRow
        /// when the callback runs, so the row current at that moment is redrawn.
        /// </summary>
        private void OnFeaturedStoryArtRefreshed(object sender, EventArgs e)
        {
            try
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_featuredStoryRow != null)
                        UpdateFeaturedStoryArt(_featuredStoryRow);
                }));
            }
            catch
            {
            }
        }

        public event EventHandler<PulseSearchResult> NewsRequested;
        public event EventHandler<PulseGameNewsRow> NewsStoryRequested;

        /// <summary>
        /// The first row becomes the featured story and the rest fill the list. Five rows give one
        /// featured story and four list rows. A single row gives only the featured card, with the
        /// empty-news message beside it.
        /// </summary>
        public void ShowNews(IReadOnlyList<PulseGameNewsRow> rows)
        {
            PulseGameNewsRow storyRow = rows != null && rows.Count > 0 ? rows[0] : null;
            ApplyFeaturedStory(storyRow);

            List<PulseGameNewsRow> listRows = rows != null && rows.Count > 1
                ? new List<PulseGameNewsRow>(rows).GetRange(1, rows.Count - 1)
                : null;
            bool hasRows = listRows != null && listRows.Count > 0;
            NewsHost.ItemsSource = hasRows ? listRows : null;
            NewsHost.Visibility = hasRows ? Visibility.Visible : Visibility.Collapsed;
            NewsEmpty.Visibility = hasRows ? Visibility.Collapsed : Visibility.Visible;
            ResizeTo(MeasureNaturalHeight());
        }

        /// <summary>
        /// One routed Click handler on NewsHost serves every row button, attached on the first
        /// Show. The news section returns to its empty state until ShowNews runs.
        /// </summary>
        private void ResetNews()
        {
            if (!_newsHandlerAttached)
            {
                _newsHandlerAttached = true;
                NewsHost.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(NewsRow_Click));
            }
            NewsHost.ItemsSource = null;
            NewsHost.Visibility = Visibility.Collapsed;
            NewsEmpty.Visibility = Visibility.Visible;
            ApplyFeaturedStory(null);
        }

        /// <summary>
        /// The clicked element inherits its row's DataContext from the item template, so the row is
        /// found without a handler per button.
        /// </summary>
        private void NewsRow_Click(object sender, RoutedEventArgs e)
        {
            if (!(e.OriginalSource is FrameworkElement fe)) return;
            OpenNewsRow(fe.DataContext as PulseGameNewsRow);
        }

        private void FeaturedStory_Click(object sender, RoutedEventArgs e)
            => OpenNewsRow(_featuredStoryRow);
        /// <summary>
        /// Rows without a link are ignored; otherwise the host is asked to open the story.
        /// </summary>
        private void OpenNewsRow(PulseGameNewsRow row)
        {
            if (row == null || string.IsNullOrWhiteSpace(row.Link)) return;
            NewsStoryRequested?.Invoke(this, row);
        }

        // A dark brand mark gets the light plate and a light one the dark,
        // so the mark reads whatever the plate sits on.
        private static readonly Brush FocusNewsRowLightPlateBrush = CreateFocusNewsRowPlateBrush(244, 244, 242);
        private static readonly Brush FocusNewsRowDarkPlateBrush = CreateFocusNewsRowPlateBrush(30, 30, 30);

        /// <summary>
        /// The brush is frozen so one immutable instance can be shared by every row and the
        /// featured card.
        /// </summary>
        private static Brush CreateFocusNewsRowPlateBrush(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Removing before adding keeps a single subscription no matter how many rows load. That
        /// one subscription redraws every realized row.
        /// </summary>
        private void NewsRow_Loaded(object sender, RoutedEventArgs e)
        {
            if (!(sender is FrameworkElement rowRoot)) return;
            PulseStoryArtResolver.Refreshed -= OnFocusNewsRowArtRefreshed;
            PulseStoryArtResolver.Refreshed += OnFocusNewsRowArtRefreshed;
            UpdateNewsRowArt(rowRoot);
        }

        /// <summary>
        /// Removes the shared subscription; the next row to load adds it back.
        /// </summary>
        private void NewsRow_Unloaded(object sender, RoutedEventArgs e)
        {
            PulseStoryArtResolver.Refreshed -= OnFocusNewsRowArtRefreshed;
        }

        /// <summary>
        /// Walks the list items on the UI thread and redraws each row's art. ContainerFromIndex
        /// returns null for items without a generated container, and those are skipped.
        /// </summary>
        private void OnFocusNewsRowArtRefreshed(object sender, EventArgs e)
        {
            try
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (NewsHost == null || NewsHost.ItemsSource == null) return;
                    for (int i = 0; i < NewsHost.Items.Count; i++)
                    {
                        DependencyObject container = NewsHost.ItemContainerGenerator.ContainerFromIndex(i);
                        if (container == null) continue;
                        FrameworkElement rowRoot = FindFocusNewsRowRoot(container);
                        if (rowRoot != null)
                            UpdateNewsRowArt(rowRoot);
                    }
                }));
            }
            catch
            {
            }
        }

        /// <summary>
        /// The container's first visual child is the template root, where the named image parts are
        /// found.
        /// </summary>
        private static FrameworkElement FindFocusNewsRowRoot(DependencyObject container)
        {
            if (VisualTreeHelper.GetChildrenCount(container) == 0) return null;
            return VisualTreeHelper.GetChild(container, 0) as FrameworkElement;
        }

        /// <summary>
        /// Same art rules as the featured card, at the smaller row size. Rows whose template lacks
        /// any of the three named parts are left alone.
        /// </summary>
        private void UpdateNewsRowArt(FrameworkElement rowRoot)
        {
            if (!(rowRoot.DataContext is PulseGameNewsRow row)) return;
            var coverImage = rowRoot.FindName("RowCoverImage") as System.Windows.Controls.Image;
            var brandPlate = rowRoot.FindName("RowBrandMarkPlate") as Border;
            var brandImage = rowRoot.FindName("RowBrandMarkImage") as System.Windows.Controls.Image;
            if (coverImage == null || brandPlate == null || brandImage == null) return;

            PulseStoryArtResolver.Resolution art = PulseStoryArtResolver.Resolve(row.Id, row.ImagePath, row.GameName, row.SourceName, FocusNewsRowArtWidth, FocusNewsRowArtHeight);
            string coverPath = art.CoverPath;
            if (coverPath.Length == 0 && !art.HasBrandMark)
                coverPath = State?.ImagePath ?? string.Empty;
            bool hasCover = coverPath.Length > 0;
            GatedImage.SetSource(coverImage, hasCover ? coverPath : null);
            coverImage.Visibility = hasCover ? Visibility.Visible : Visibility.Collapsed;

            ImageSource brandMark = art.BrandMark;
            bool showBrandMark = !hasCover && brandMark != null;
            if (showBrandMark)
            {
                brandImage.Source = brandMark;
                brandPlate.Background = art.BrandMarkIsDark ? FocusNewsRowLightPlateBrush : FocusNewsRowDarkPlateBrush;
            }
            brandPlate.Visibility = showBrandMark ? Visibility.Visible : Visibility.Collapsed;

            if (art.CoverPath.Length == 0)
                PulseStoryArtResolver.RequestInBackground(row.Id, row.ImagePath, row.Link, row.GameName, row.SourceName);
        }

        /// <summary>
        /// Both finder tasks start before either is awaited, so they run in parallel. Deals are
        /// shown as soon as they arrive, without waiting for free games. The ticket is checked
        /// after each await so an older call cannot overwrite a newer one. A null finder or blank
        /// title shows both empty states.
        /// </summary>
        public async Task LoadOffersAsync(
            PulseGameOffersFinder finder,
            string title,
            Func<(IReadOnlyList<GameData>, IReadOnlyList<GameData>)> readLibrary,
            CancellationToken ct)
        {
            int ticket = ++_offersTicket;
            ResetOffers();
            if (finder == null || string.IsNullOrWhiteSpace(title))
            {
                ShowDeals(null);
                ShowFree(null);
                return;
            }

            Task<List<PulseDealTile>> dealsTask = finder.DealsForAsync(title, ct);
            Task<List<PulseFreeGameTile>> freeTask = finder.FreeForAsync(title, readLibrary, ct);

            List<PulseDealTile> deals = await dealsTask.ConfigureAwait(true);
            if (ticket != _offersTicket) return;
            ShowDeals(deals);
            ResizeTo(MeasureNaturalHeight());

            List<PulseFreeGameTile> free = await freeTask.ConfigureAwait(true);
            if (ticket != _offersTicket) return;
            ShowFree(free);
            ResizeTo(MeasureNaturalHeight());
        }

        /// <summary>
        /// Any non-null list, even an empty one, marks the finder as done and ends the loading
        /// state.
        /// </summary>
        public void ShowDeals(IReadOnlyList<PulseDealTile> tiles)
        {
            _dealsFinderTiles = tiles != null ? new List<PulseDealTile>(tiles) : new List<PulseDealTile>();
            RepaintDealsCard();
        }

        /// <summary>
        /// Stores deal tiles built from price quotes and repaints the card, unless LoadOffersAsync
        /// has run again since the ticket was taken.
        /// </summary>
        private void MergePriceDealsIntoDeals(int offersTicket, IReadOnlyList<PulseDealTile> priceTiles)
        {
            if (offersTicket != _offersTicket) return;
            _dealsPriceTiles = priceTiles != null ? new List<PulseDealTile>(priceTiles) : new List<PulseDealTile>();
            RepaintDealsCard();
        }

        /// <summary>
        /// Finder tiles come first. A price tile is added only if no tile already uses the same
        /// store display name, compared case-insensitively. Example: finder A, B, C plus price b,
        /// D, E drops b, adds D and E, then cuts the five to A, B, C, D. Loading shows until tiles
        /// exist or the finder is done; the empty message shows only when the finder is done and
        /// there are no tiles.
        /// </summary>
        private void RepaintDealsCard()
        {
            var combined = new List<PulseDealTile>();
            if (_dealsFinderTiles != null)
                combined.AddRange(_dealsFinderTiles);
            if (_dealsPriceTiles != null)
            {
                foreach (PulseDealTile tile in _dealsPriceTiles)
                {
                    if (tile == null) continue;
                    bool sameStoreListed = combined.Exists(t => string.Equals(t.StoreDisplay, tile.StoreDisplay, StringComparison.OrdinalIgnoreCase));
                    if (!sameStoreListed)
                        combined.Add(tile);
                }
            }
            if (combined.Count > MaxCombinedDealTiles)
                combined = combined.GetRange(0, MaxCombinedDealTiles);

            bool hasTiles = combined.Count > 0;
            bool finderDone = _dealsFinderTiles != null;
            bool showEmpty = !hasTiles && finderDone;
            DealsHost.ItemsSource = hasTiles ? combined : null;
            DealsHost.Visibility = hasTiles ? Visibility.Visible : Visibility.Collapsed;
            if (showEmpty)
                SetDealsEmptyText();
            DealsEmpty.Visibility = showEmpty ? Visibility.Visible : Visibility.Collapsed;
            DealsLoading.Visibility = hasTiles || finderDone ? Visibility.Collapsed : Visibility.Visible;
        }

        private void SetDealsEmptyText()
        {
            bool owned = CurrentGame?.Ownership == PulseOwnership.Owned;
            SetLocalizedText(DealsEmpty, owned ? "You already own this - nothing to buy here." : "No deals on this game right now.");
        }

        /// <summary>
        /// Binds to the localization indexer, so the text follows language changes without being
        /// rebuilt. The characters ^ , ] are escaped with ^ as binding path syntax requires, so "a,
        /// b" becomes "[a^, b]". The key itself is shown if the binding fails.
        /// </summary>
        private static void SetLocalizedText(TextBlock target, string key)
        {
            string escaped = key.Replace("^", "^^").Replace(",", "^,").Replace("]", "^]");
            var binding = new Binding("[" + escaped + "]")
            {
                Source = LocalizationManager.Instance,
                Mode = BindingMode.OneWay,
                FallbackValue = key
            };
            target.SetBinding(TextBlock.TextProperty, binding);
        }

        /// <summary>
        /// Free games arrive in one piece, so the loading indicator is always hidden here.
        /// </summary>
        public void ShowFree(IReadOnlyList<PulseFreeGameTile> tiles)
        {
            bool hasTiles = tiles != null && tiles.Count > 0;
            FreeHost.ItemsSource = hasTiles ? tiles : null;
            FreeHost.Visibility = hasTiles ? Visibility.Visible : Visibility.Collapsed;
            FreeEmpty.Visibility = hasTiles ? Visibility.Collapsed : Visibility.Visible;
            FreeLoading.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Both offer cards return to their loading state. Deals count as loading because both tile
        /// lists are null.
        /// </summary>
        private void ResetOffers()
        {
            EnsureOffersHandlersAttached();
            _dealsFinderTiles = null;
            _dealsPriceTiles = null;
            RepaintDealsCard();
            FreeHost.ItemsSource = null;
            FreeHost.Visibility = Visibility.Collapsed;
            FreeEmpty.Visibility = Visibility.Collapsed;
            FreeLoading.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Handlers on the hosts catch clicks bubbling up from any button inside a tile, attached
        /// once.
        /// </summary>
        private void EnsureOffersHandlersAttached()
        {
            if (_offersHandlersAttached) return;
            _offersHandlersAttached = true;
            DealsHost.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(DealBuy_Click));
            FreeHost.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(Claim_Click));
        }

        /// <summary>
        /// The clicked element's DataContext identifies the tile, and the host carries out the
        /// purchase.
        /// </summary>
        private void DealBuy_Click(object sender, RoutedEventArgs e)
        {
            if ((e.OriginalSource as FrameworkElement)?.DataContext is PulseDealTile tile)
                DealBuyRequested?.Invoke(this, tile);
        }

        private void Claim_Click(object sender, RoutedEventArgs e)
        {
            if ((e.OriginalSource as FrameworkElement)?.DataContext is PulseFreeGameTile tile)
                ClaimRequested?.Invoke(this, tile);
        }

        /// <summary>
        /// Owned and history results first try a sentence naming copies under other titles, then
        /// fall back to a platform list. ROM results use PlatformDisplay or SubLabel. Any other
        /// ownership gets the "not in your library" text.
        /// </summary>
        private static string OwnershipSentence(PulseSearchResult result)
        {
            switch (result.Ownership)
            {
                case PulseOwnership.Owned:
                {
                    string copies = NamedCopiesSentence(result, "You own this - {0}");
                    if (copies.Length > 0) return copies;
                    string platform = SinglePlatformDisplay(result);
                    return platform.Length > 0 ? string.Format(Tr("In your library - {0}"), platform) : Tr("In your library");
                }
                case PulseOwnership.InHistory:
                {
                    string copies = NamedCopiesSentence(result, "You had this - {0}");
                    if (copies.Length > 0) return copies;
                    string platform = SinglePlatformDisplay(result);
                    return platform.Length > 0 ? string.Format(Tr("In your history - {0}"), platform) : Tr("In your history");
                }
                case PulseOwnership.RetroRom:
                {
                    string platform = result.PlatformDisplay ?? string.Empty;
                    if (platform.Length == 0) platform = result.SubLabel ?? string.Empty;
                    return platform.Length > 0 ? string.Format(Tr("In your ROM collection - {0}"), platform) : Tr("In your ROM collection");
                }
                default:
                    return Tr("Not in your library yet");
            }
        }

        /// <summary>
        /// Returns empty when there are no copies or when every copy matches the title exactly, so
        /// the caller uses the shorter platform wording. Example: copies ("Game Deluxe", PC) and
        /// ("Game", Switch) give "Game Deluxe - PC; Game - Switch" in the translated format.
        /// </summary>
        private static string NamedCopiesSentence(PulseSearchResult result, string formatKey)
        {
            IReadOnlyList<PulseOwnedCopy> copies = result.OwnedCopies;
            if (copies == null || copies.Count == 0) return string.Empty;
            if (copies.All(c => c.IsExactTitleMatch)) return string.Empty;
            string list = string.Join("; ", copies.Select(c => c.Title + " - " + c.Platform));
            return string.Format(Tr(formatKey), list);
        }

        /// <summary>
        /// With more than one owned copy, lists distinct platforms: PC, PC, Switch gives "PC,
        /// Switch". Otherwise it uses PlatformDisplay, then SubLabel.
        /// </summary>
        private static string SinglePlatformDisplay(PulseSearchResult result)
        {
            if (result.OwnedCopies != null && result.OwnedCopies.Count > 1)
                return string.Join(", ", result.OwnedCopies.Select(c => c.Platform).Distinct());
            string platform = result.PlatformDisplay ?? string.Empty;
            return platform.Length > 0 ? platform : result.SubLabel ?? string.Empty;
        }

        /// <summary>
        /// Caps the price table so its card is no taller than the game info block beside it.
        /// Example: info desired 420 with 10 + 10 margins gives 400; padding 12 + 12, a 24 px
        /// header and an 8 px header margin leave 344 for the table.
        /// </summary>
        private void SyncPriceCardHeightCap()
        {
            if (_priceTable == null) return;
            if (GameInfoBlock == null || PriceCardHeader == null || CardPrices == null) return;
            double infoHeight = GameInfoBlock.DesiredSize.Height - GameInfoBlock.Margin.Top - GameInfoBlock.Margin.Bottom;
            if (infoHeight <= 0) return;
            double chrome = CardPrices.Padding.Top + CardPrices.Padding.Bottom + PriceCardHeader.ActualHeight + PriceCardHeader.Margin.Bottom;
            _priceTable.SetAvailableHeight(infoHeight - chrome);
        }

        /// <summary>
        /// A taller or shorter info block changes the price cap and the panel height.
        /// </summary>
        private void OnGameInfoBlockSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (e.HeightChanged)
                ReMeasureAfterCardChange();
        }

        /// <summary>
        /// Builds a single row saying "FREE TO PLAY" or "OWNED" when the price service found
        /// nothing. Returns null unless the game is free or owned and a store name can be found.
        /// Free wording wins when both apply, and only a free row is marked cheapest.
        /// </summary>
        private static PulsePriceRow OwnedOrFreeFallbackRow(PulseSearchResult game, string steamAppId)
        {
            (bool isFree, bool isOwned) = OwnershipFacts(game);
            if (!isFree && !isOwned) return null;
            string store = ResolveStoreDisplay(game);
            if (store.Length == 0) return null;
            string url = ResolveStoreUrl(game, steamAppId);
            return new PulsePriceRow
            {
                StoreName = store,
                PriceText = isFree ? Tr("FREE TO PLAY") : Tr("OWNED"),
                WasText = string.Empty,
                HasWas = false,
                DiscountText = string.Empty,
                HasDiscount = false,
                DealUrl = url,
                HasLink = url.Length > 0,
                IsCheapest = isFree
            };
        }

        private static (bool IsFree, bool IsOwned) OwnershipFacts(PulseSearchResult game)
        {
            // Free if the result says so now, or if the library's stored price parses as free.
            bool isFree = game.IsFreeNow || PriceParser.IsFree(game.LibraryGame?.GamePrice);
            bool isOwned = game.Ownership == PulseOwnership.Owned;
            return (isFree, isOwned);
        }

        /// <summary>
        /// Store name taken from PlatformDisplay, then SubLabel, then ExternalStore, each trimmed.
        /// </summary>
        private static string ResolveStoreDisplay(PulseSearchResult game)
        {
            string store = (game.PlatformDisplay ?? string.Empty).Trim();
            if (store.Length == 0) store = (game.SubLabel ?? string.Empty).Trim();
            if (store.Length == 0) store = (game.ExternalStore ?? string.Empty).Trim();
            return store;
        }

        /// <summary>
        /// Note shown under the price table. When a game is both free and owned, the free wording
        /// is used. Empty when neither applies or no store name is found.
        /// </summary>
        private static string OwnershipNoteText(PulseSearchResult game)
        {
            (bool isFree, bool isOwned) = OwnershipFacts(game);
            if (!isFree && !isOwned) return string.Empty;
            string store = ResolveStoreDisplay(game);
            if (store.Length == 0) return string.Empty;
            return isFree
                ? string.Format(Tr("Free to play on {0}"), store)
                : string.Format(Tr("You already own this on {0}"), store);
        }

        /// <summary>
        /// Same precedence as StoreUrlFor, but the caller passes in the Steam id it already has.
        /// </summary>
        private static string ResolveStoreUrl(PulseSearchResult game, string steamAppId)
        {
            if (!string.IsNullOrWhiteSpace(game.StoreUrl) && game.StoreUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                return game.StoreUrl.Trim();
            GameData library = game.LibraryGame;
            if (library != null && !string.IsNullOrWhiteSpace(library.GameWebsite)
                && !library.GameWebsite.Equals("N/A", StringComparison.OrdinalIgnoreCase)
                && library.GameWebsite.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                return library.GameWebsite.Trim();
            return steamAppId.Length > 0 ? "https://store.steampowered.com/app/" + steamAppId + "/" : string.Empty;
        }

        /// <summary>
        /// Created on first need and kept. Retry reloads for whatever game is current, so after a
        /// dismissal it shows the empty table. The language hook is registered only here, so only
        /// once.
        /// </summary>
        private PulsePriceTable EnsurePriceTable()
        {
            if (_priceTable != null) return _priceTable;
            _priceTable = new PulsePriceTable();
            _priceTable.ViewRequested += (s, url) => PriceViewRequested?.Invoke(this, url);
            _priceTable.RetryRequested += (s, e) => { _ = LoadPricesAsync(CurrentGame); };
            PriceSlot.Content = _priceTable;
            LocalizationRefresh.OnLanguageChanged(this, RepaintPricesForLanguageChange);
            return _priceTable;
        }

        /// <summary>
        /// Shows a known offer at once, or a loading row, then races the price service against
        /// PriceLoadBackstop. Fresh quotes are merged with the known offer; an empty merge falls
        /// back to the owned/free row. Price discounts are also pushed into the deals card. Every
        /// later step checks the ticket so a newer call wins. Errors and timeouts go to the offline
        /// state.
        /// </summary>
        public async Task LoadPricesAsync(PulseSearchResult game)
        {
            UiStallProbe.Mark("PulseGameFocusPanel.Prices.LoadPricesAsync ENTRY - title='" + game?.Title + "'");
            PulsePriceTable table = EnsurePriceTable();
            int ticket = ++_priceTicket;
            _lastPriceQuotes = null;
            _lastPriceFallbackShown = false;

            if (game == null || string.IsNullOrWhiteSpace(game.Title))
            {
                table.ShowRows(null, string.Empty, string.Empty, "");
                ReMeasureAfterCardChange();
                return;
            }

            // A known offer comes from the search result, or is synthesized for a game that is
            // free now.
            PulsePriceQuote known = game.KnownOffer ?? FreeOffer(game);
            string ownershipNote = OwnershipNoteText(game);
            if (known != null)
            {
                var knownList = new List<PulsePriceQuote> { known };
                ShowQuotes(table, knownList, ownershipNote);
                _lastPriceQuotes = knownList;
            }
            else
            {
                table.ShowLoading();
            }
            ReMeasureAfterCardChange();

            string steamAppId = PulseGameSheet.SteamAppIdFor(game);
            try
            {
                PulseFeedClient client = PulseFeedClient.Current;
                if (client == null)
                {
                    ShowPricesOffline(ticket, known, table);
                    return;
                }

                Task<IReadOnlyList<PulsePriceQuote>> pricesTask = client.GetPricesAsync(game.Title, steamAppId.Length == 0 ? null : steamAppId);
                // WhenAny does not throw. It only tells which task finished first; if the delay
                // wins, the price task keeps running but its result is ignored.
                Task winner = await Task.WhenAny(pricesTask, Task.Delay(PriceLoadBackstop)).ConfigureAwait(true);
                if (ticket != _priceTicket) return;
                if (winner != pricesTask)
                {
                    ShowPricesOffline(ticket, known, table);
                    return;
                }

                // The task has already finished. Awaiting it again gets its result and rethrows
                // any exception into the catch below.
                IReadOnlyList<PulsePriceQuote> quotes = await pricesTask.ConfigureAwait(true);
                if (quotes == null)
                {
                    ShowPricesOffline(ticket, known, table);
                    return;
                }

                // When the game is free now, the known free offer replaces a fetched quote for the
                // same store.
                List<PulsePriceQuote> merged = Merge(quotes, known, game.IsFreeNow);
                if (merged.Count == 0)
                {
                    PulsePriceRow fallback = OwnedOrFreeFallbackRow(game, steamAppId);
                    if (fallback != null)
                    {
                        table.ShowRows(new List<PulsePriceRow> { fallback }, string.Empty, string.Empty, "");
                        _lastPriceFallbackShown = true;
                    }
                    else
                    {
                        // No fallback row is possible, so the table is given the empty quote list
                        // to draw its empty state.
                        ShowQuotes(table, merged, ownershipNote);
                    }
                }
                else
                {
                    ShowQuotes(table, merged, ownershipNote);
                    _lastPriceQuotes = merged;
                }
                ReMeasureAfterCardChange();
                MergePriceDealsIntoDeals(_offersTicket, BuildPriceDiscountTiles(game, merged));
            }
            catch
            {
                ShowPricesOffline(ticket, known, table);
            }
        }

        /// <summary>
        /// Only the latest call may switch to offline, and a known offer stays on screen instead of
        /// being replaced.
        /// </summary>
        private void ShowPricesOffline(int ticket, PulsePriceQuote known, PulsePriceTable table)
        {
            if (ticket != _priceTicket || known != null) return;
            table.ShowOffline();
            ReMeasureAfterCardChange();
        }

        /// <summary>
        /// Redraws the last quotes with a note in the new language, or rebuilds the fallback row.
        /// Loading, offline and empty states are left as they are.
        /// </summary>
        private void RepaintPricesForLanguageChange()
        {
            if (_priceTable == null || CurrentGame == null) return;
            try
            {
                List<PulsePriceQuote> lastQuotes = _lastPriceQuotes;
                if (lastQuotes != null && lastQuotes.Count > 0)
                {
                    ShowQuotes(_priceTable, _lastPriceQuotes, OwnershipNoteText(CurrentGame));
                    ReMeasureAfterCardChange();
                    return;
                }
                if (!_lastPriceFallbackShown) return;
                string steamAppId = PulseGameSheet.SteamAppIdFor(CurrentGame);
                PulsePriceRow fallback = OwnedOrFreeFallbackRow(CurrentGame, steamAppId);
                if (fallback == null) return;
                _priceTable.ShowRows(new List<PulsePriceRow> { fallback }, string.Empty, string.Empty, "");
                ReMeasureAfterCardChange();
            }
            catch
            {
            }
        }

        /// <summary>
        /// The price cap is applied before measuring, so the new height already includes the capped
        /// table.
        /// </summary>
        private void ReMeasureAfterCardChange()
        {
            SyncPriceCardHeightCap();
            ResizeTo(MeasureNaturalHeight());
        }

        /// <summary>
        /// Synthesizes a zero-price quote for a game that is free now. The store name comes from
        /// ExternalStore, then SubLabel, and without one no quote is made. FetchedUtc is the
        /// current time.
        /// </summary>
        private static PulsePriceQuote FreeOffer(PulseSearchResult game)
        {
            if (!game.IsFreeNow) return null;
            string store = (game.ExternalStore ?? string.Empty).Trim();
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

        /// <summary>
        /// The mapper supplies rows, the all-time-low line and the last-checked line from the same
        /// quotes.
        /// </summary>
        private static void ShowQuotes(PulsePriceTable table, IReadOnlyList<PulsePriceQuote> quotes, string ownershipNote = "")
        {
            table.ShowRows(
                PulsePriceTableMapper.Rows(quotes),
                PulsePriceTableMapper.AllTimeLowText(quotes),
                PulsePriceTableMapper.CheckedText(quotes),
                ownershipNote);
        }

        /// <summary>
        /// Keeps quotes with positive savings, a "was" price that PulseMoney wants shown, and a
        /// store name; one tile per such quote. Example: 1499 cents against 2999 retail at 50 %
        /// gives a tile with DiscountText "-50%" and an Id of title|store. A sale price of zero or
        /// less reads "FREE".
        /// </summary>
        private static List<PulseDealTile> BuildPriceDiscountTiles(PulseSearchResult game, IReadOnlyList<PulsePriceQuote> quotes)
        {
            var tiles = new List<PulseDealTile>();
            if (game == null || quotes == null || quotes.Count == 0) return tiles;
            string title = (game.Title ?? string.Empty).Trim();
            if (title.Length == 0) return tiles;

            int artIndex = PulseArtPalette.IndexForTitle(title);
            string steamAppId = PulseGameSheet.SteamAppIdFor(game);
            string imagePath = game.ThumbnailPath ?? string.Empty;
            string normalizedTitle = PulseTitleKey.Normalize(title);

            foreach (PulsePriceQuote quote in quotes)
            {
                if (quote == null) continue;
                if (quote.SavingsPercent <= 0) continue;
                if (!PulseMoney.ShowWas(quote.PriceCents, quote.RetailCents)) continue;
                string store = (quote.StoreName ?? string.Empty).Trim();
                if (store.Length == 0) continue;

                tiles.Add(new PulseDealTile
                {
                    Id = title + "|" + store,
                    Title = title,
                    ImagePath = imagePath,
                    ArtIndex = artIndex,
                    NowPriceText = quote.PriceCents <= 0 ? Tr("FREE") : PulseMoney.FromCents(quote.PriceCents),
                    WasPriceText = PulseMoney.FromCents(quote.RetailCents),
                    DiscountText = "-" + quote.SavingsPercent.ToString(CultureInfo.InvariantCulture) + "%",
                    SalePriceCents = quote.PriceCents,
                    NormalPriceCents = quote.RetailCents,
                    SavingsPercent = quote.SavingsPercent,
                    DealUrl = (quote.DealUrl ?? string.Empty).Trim(),
                    StoreDisplay = store,
                    StoreBrandName = store,
                    NormalizedTitle = normalizedTitle,
                    SteamAppId = steamAppId
                });
            }
            return tiles;
        }

        /// <summary>
        /// Collapses quotes for the same store, keeping the one with the later FetchedUtc. The
        /// known offer is appended when no store matches, and replaces the match only when
        /// knownWins. A known offer without a store name is ignored.
        /// </summary>
        private static List<PulsePriceQuote> Merge(IReadOnlyList<PulsePriceQuote> quotes, PulsePriceQuote known, bool knownWins = false)
        {
            var merged = new List<PulsePriceQuote>();
            if (quotes != null)
            {
                foreach (PulsePriceQuote quote in quotes)
                {
                    if (quote == null) continue;
                    int index = merged.FindIndex(m => SameStore(m, quote));
                    if (index < 0)
                        merged.Add(quote);
                    else if (quote.FetchedUtc > merged[index].FetchedUtc)
                        merged[index] = quote;
                }
            }
            if (known != null && !string.IsNullOrWhiteSpace(known.StoreName))
            {
                int index = merged.FindIndex(m => SameStore(m, known));
                if (index < 0)
                    merged.Add(known);
                else if (knownWins)
                    merged[index] = known;
            }
            return merged;
        }

        /// <summary>
        /// When both quotes have store ids, the ids alone decide, so ids "1" and "2" differ even
        /// with equal names. Otherwise equal non-empty names match, then equal non-empty deal URLs,
        /// all compared case-insensitively.
        /// </summary>
        internal static bool SameStore(PulsePriceQuote first, PulsePriceQuote second)
        {
            string firstId = (first.StoreId ?? string.Empty).Trim();
            string secondId = (second.StoreId ?? string.Empty).Trim();
            if (firstId.Length > 0 && secondId.Length > 0)
                return string.Equals(firstId, secondId, StringComparison.OrdinalIgnoreCase);

            string firstName = (first.StoreName ?? string.Empty).Trim();
            string secondName = (second.StoreName ?? string.Empty).Trim();
            if (firstName.Length > 0 && secondName.Length > 0 && string.Equals(firstName, secondName, StringComparison.OrdinalIgnoreCase))
                return true;

            string firstUrl = (first.DealUrl ?? string.Empty).Trim();
            string secondUrl = (second.DealUrl ?? string.Empty).Trim();
            return firstUrl.Length > 0 && string.Equals(firstUrl, secondUrl, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Lays out the second row as a six-column grid in the order video, featured, news. Three
        /// visible cards take two columns each at 0, 2 and 4; two take three each; one spans all
        /// six. With none visible the placements are left untouched.
        /// </summary>
        private void ReflowRowTwo()
        {
            try
            {
                var visibleCards = new List<FrameworkElement>(3);
                if (CardVideo.Visibility == Visibility.Visible) visibleCards.Add(CardVideo);
                if (CardFeatured.Visibility == Visibility.Visible) visibleCards.Add(CardFeatured);
                if (CardNews.Visibility == Visibility.Visible) visibleCards.Add(CardNews);
                switch (visibleCards.Count)
                {
                    case 3:
                        SetCell(visibleCards[0], 0, 2);
                        SetCell(visibleCards[1], 2, 2);
                        SetCell(visibleCards[2], 4, 2);
                        break;
                    case 2:
                        SetCell(visibleCards[0], 0, 3);
                        SetCell(visibleCards[1], 3, 3);
                        break;
                    case 1:
                        SetCell(visibleCards[0], 0, 6);
                        break;
                }
            }
            catch
            {
            }
        }

        private static void SetCell(FrameworkElement card, int column, int span)
        {
            Grid.SetColumn(card, column);
            Grid.SetColumnSpan(card, span);
        }

        private void ArmVideoAutoplay() => _videoAutoplayArmed = true;

        /// <summary>
        /// The resolver runs with ConfigureAwait(false), so the finish is marshalled back through
        /// the dispatcher. Progress reports reach the UI through the Progress object built in
        /// LoadVideoAsync. Resolver errors are swallowed; cancellation skips the finish.
        /// </summary>
        private async Task RunPhaseBAfterDelayAsync(PulseSearchResult game, IProgress<PulseGameVideo> progress, int ticket, CancellationToken ct)
        {
            try
            {
                await PulseGameVideoResolver.Current.CompleteKindsAsync(game, progress, ct).ConfigureAwait(false);
            }
            catch
            {
            }
            if (ct.IsCancellationRequested) return;
            try
            {
                await Dispatcher.InvokeAsync(() => OnPhaseBFinished(ticket));
            }
            catch
            {
            }
        }

        /// <summary>
        /// When phase B ends for the current load and no kind was ever found, the looking card is
        /// replaced by the hidden state.
        /// </summary>
        private void OnPhaseBFinished(int ticket)
        {
            if (ticket != _videoTicket) return;
            if (_knownVideoKinds.Count > 0) return;
            ShowNoVideo();
        }

        private void ResetVideo()
        {
            StopVideoPlayback();
            _ = LoadVideoAsync(CurrentGame);
        }

        /// <summary>
        /// Takes a new ticket and replaces the cancellation source, cancelling and disposing the
        /// old one. Phase A asks for an initial set and shows it when non-empty; otherwise the card
        /// stays in its looking state. Phase B then reports further kinds one by one. An exception
        /// hides the card only if this load is still current.
        /// </summary>
        private async Task LoadVideoAsync(PulseSearchResult game)
        {
            int ticket = ++_videoTicket;
            CancellationTokenSource previous = _videoCts;
            _videoCts = new CancellationTokenSource();
            CancellationTokenSource cts = _videoCts;
            if (previous != null)
            {
                try
                {
                    previous.Cancel();
                }
                catch
                {
                }
                try
                {
                    previous.Dispose();
                }
                catch
                {
                }
            }

            if (game == null || string.IsNullOrWhiteSpace(game.Title))
            {
                ShowNoVideo();
                return;
            }

            ShowVideoLooking();
            try
            {
                Stopwatch probeSw = Stopwatch.StartNew();
                UiStallProbe.Mark("PulseGameFocusPanel.Video.LoadVideoAsync - before GetVideosAsync await, title='" + game.Title + "'");
                IReadOnlyList<PulseGameVideo> videos = await PulseGameVideoResolver.Current.GetVideosAsync(game, cts.Token).ConfigureAwait(true);
                UiStallProbe.Mark("PulseGameFocusPanel.Video.LoadVideoAsync - after GetVideosAsync await, elapsedMs="
                    + probeSw.ElapsedMilliseconds + ", count=" + (videos?.Count ?? 0));
                if (ticket != _videoTicket) return;

                bool phaseAFoundSomething = videos != null && videos.Count > 0;
                if (phaseAFoundSomething)
                {
                    probeSw.Restart();
                    UiStallProbe.Mark("PulseGameFocusPanel.Video.LoadVideoAsync - before ShowInitialVideoAndKinds");
                    ShowInitialVideoAndKinds(videos);
                    UiStallProbe.Mark("PulseGameFocusPanel.Video.LoadVideoAsync - after ShowInitialVideoAndKinds, elapsedMs=" + probeSw.ElapsedMilliseconds);
                }
                else
                {
                    UiStallProbe.Mark("PulseGameFocusPanel.Video.LoadVideoAsync - phase A empty, leaving the card looking and letting phase B fill it, title='" + game.Title + "'");
                }

                // Progress is created on the UI thread, so each report is posted back to it and
                // OnVideoKindFound can touch controls. Reports are tied to this load's ticket.
                var progress = new Progress<PulseGameVideo>(v => OnVideoKindFound(ticket, v));
                UiStallProbe.Mark("PulseGameFocusPanel.Video.LoadVideoAsync - kicking off phase B CompleteKindsAsync (gameplay immediately, remaining kinds after the filler's own delay), title='" + game.Title + "'");
                _ = RunPhaseBAfterDelayAsync(game, progress, ticket, cts.Token);
            }
            catch
            {
                if (ticket == _videoTicket)
                    ShowNoVideo();
            }
        }

        /// <summary>
        /// Clearing the embed tells OnVideoKindFound the card is empty, and bumping the still
        /// ticket drops any pending thumbnail. The type row is reset for the new game.
        /// </summary>
        private void ShowVideoLooking()
        {
            _activeVideoEmbed = null;
            _videoStillTicket++;
            CardVideo.Visibility = Visibility.Visible;
            VideoStill.Source = null;
            VideoStill.Visibility = Visibility.Collapsed;
            VideoCaption.Text = string.Empty;
            VideoCaption.Visibility = Visibility.Collapsed;
            VideoSpoilerBar.Visibility = Visibility.Collapsed;
            VideoPlayBtn.Visibility = Visibility.Collapsed;
            VideoLookingBox.Visibility = Visibility.Visible;
            ResetVideoTypeRow();
            ReflowRowTwo();
            ReMeasureAfterVideoChange();
        }

        /// <summary>
        /// A blank id hides the card instead. Otherwise it shows the caption, spoiler bar and play
        /// button, starts loading a thumbnail under a new still ticket, and starts playback
        /// straight away if autoplay has been armed.
        /// </summary>
        public void ShowVideo(string youTubeId, string title, bool spoilerWarning)
        {
            StopVideoPlayback();
            youTubeId = (youTubeId ?? string.Empty).Trim();
            if (youTubeId.Length == 0)
            {
                ShowNoVideo();
                return;
            }

            _activeVideoEmbed = new ProfileEmbed(
                "https://www.youtube.com/watch?v=" + youTubeId,
                ProfileEmbedKind.YouTube,
                youTubeId,
                title ?? string.Empty,
                ProfileEmbedTarget.Video);
            CardVideo.Visibility = Visibility.Visible;
            VideoSpoilerBar.Visibility = spoilerWarning ? Visibility.Visible : Visibility.Collapsed;
            VideoCaption.Text = title ?? string.Empty;
            VideoCaption.Visibility = string.IsNullOrWhiteSpace(title) ? Visibility.Collapsed : Visibility.Visible;
            VideoStill.Source = null;
            VideoStill.Visibility = Visibility.Collapsed;
            VideoPlayBtn.Visibility = Visibility.Visible;
            VideoLookingBox.Visibility = Visibility.Collapsed;

            int stillTicket = ++_videoStillTicket;
            _ = LoadVideoStillAsync(stillTicket, _activeVideoEmbed);
            ReflowRowTwo();
            ReMeasureAfterVideoChange();
            if (_videoAutoplayArmed && _activeVideoEmbed != null)
                PlayVideo(_activeVideoEmbed);
        }

        /// <summary>
        /// Stops playback and drops any pending thumbnail before collapsing the card and its type
        /// row. The second card row is laid out again without it.
        /// </summary>
        public void ShowNoVideo()
        {
            StopVideoPlayback();
            _videoStillTicket++;
            _activeVideoEmbed = null;
            VideoStill.Source = null;
            VideoStill.Visibility = Visibility.Collapsed;
            VideoCaption.Text = string.Empty;
            VideoCaption.Visibility = Visibility.Collapsed;
            VideoSpoilerBar.Visibility = Visibility.Collapsed;
            VideoPlayBtn.Visibility = Visibility.Collapsed;
            VideoLookingBox.Visibility = Visibility.Collapsed;
            CardVideo.Visibility = Visibility.Collapsed;
            HideVideoTypeRow();
            ReflowRowTwo();
            ReMeasureAfterVideoChange();
        }

        /// <summary>
        /// Pressing play counts as a user choice, so videos found later no longer replace this one,
        /// and later picks autoplay.
        /// </summary>
        private void VideoPlay_Click(object sender, RoutedEventArgs e)
        {
            _userPickedVideoKind = true;
            ArmVideoAutoplay();
            if (_activeVideoEmbed != null)
                PlayVideo(_activeVideoEmbed);
        }

        /// <summary>
        /// VideoStage.Tag holds the live player, and while it is set a second player is never
        /// created. The stop handler removes itself and the right-click handler, so it is declared
        /// before assignment to refer to itself. Tag is cleared only if it still points at this
        /// player. Clicking the stop bar stops the player.
        /// </summary>
        private void PlayVideo(ProfileEmbed embed)
        {
            if (VideoStage.Tag is ProfileInlineVideo) return;
            var player = new ProfileInlineVideo();
            Border stopBar = BuildVideoStopBar();
            _activeStopBarLabel = stopBar.Child as TextBlock;
            VideoStage.Tag = player;
            VideoPlayBtn.Visibility = Visibility.Collapsed;
            VideoStopSlot.Content = stopBar;
            ReMeasureAfterVideoChange();

            EventHandler<Point> onRightClicked = (s, screenPoint) => ShowVideoRightClickMenu(player, screenPoint);
            Action onStopped = null;
            onStopped = () =>
            {
                player.Stopped -= onStopped;
                player.VideoRightClicked -= onRightClicked;
                try
                {
                    if (VideoStage.Tag == player)
                        VideoStage.Tag = null;
                    VideoStopSlot.Content = null;
                    _activeStopBarLabel = null;
                    VideoPlayBtn.Visibility = Visibility.Visible;
                    ReMeasureAfterVideoChange();
                }
                catch
                {
                }
            };
            player.VideoRightClicked += onRightClicked;
            player.Stopped += onStopped;
            stopBar.MouseLeftButtonUp += (s, ev) =>
            {
                ev.Handled = true;
                player.Stop();
            };
            player.PlayOver(VideoStage, embed);
        }

        /// <summary>
        /// The menu needs the main window and a known video for the active kind; otherwise
        /// right-click does nothing.
        /// </summary>
        private void ShowVideoRightClickMenu(ProfileInlineVideo player, Point screenPoint)
        {
            if (!(Application.Current.MainWindow is MainWindow mainWindow)) return;
            if (!_activeVideoKind.HasValue) return;
            if (!_knownVideoKinds.TryGetValue(_activeVideoKind.Value, out PulseGameVideo video)) return;
            mainWindow.ShowPulseVideoRightClickMenu(video, player, screenPoint);
        }

        /// <summary>
        /// Any exception from stopping is swallowed so a reset always goes on.
        /// </summary>
        private void StopVideoPlayback()
        {
            if (VideoStage.Tag is ProfileInlineVideo player)
            {
                try
                {
                    player.Stop();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Colours come from application resources. Hovering brightens the border and the label,
        /// and leaving restores the muted look.
        /// </summary>
        private Border BuildVideoStopBar()
        {
            var muted = (Brush)FindResource("Brush_8A8A8A");
            var bright = (Brush)FindResource("Brush_FFFFFF");
            var background = (Brush)FindResource("Brush_121212");
            var edge = (Brush)FindResource("Brush_1A1A1A");

            var label = new TextBlock
            {
                Text = Tr("STOP VIDEO"),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = muted,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            var bar = new Border
            {
                Background = background,
                BorderBrush = edge,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(0, 6, 0, 6),
                Margin = new Thickness(0, 10, 0, 0),
                Cursor = Cursors.Hand,
                Child = label
            };
            bar.MouseEnter += (_, _) =>
            {
                bar.BorderBrush = bright;
                label.Foreground = bright;
            };
            bar.MouseLeave += (_, _) =>
            {
                bar.BorderBrush = edge;
                label.Foreground = muted;
            };
            return bar;
        }

        /// <summary>
        /// VideoStillLoader tries the embed's thumbnail candidates. The still is shown only if the
        /// ticket is unchanged after the await, so a newer video, looking state or hidden card
        /// wins.
        /// </summary>
        private async Task LoadVideoStillAsync(int ticket, ProfileEmbed embed)
        {
            try
            {
                IReadOnlyList<string> candidates = embed.ThumbnailCandidates;
                if (candidates.Count == 0) return;
                ImageSource still = await VideoStillLoader.LoadFirstAsync(candidates).ConfigureAwait(true);
                if (still == null) return;
                if (ticket != _videoStillTicket) return;
                VideoStill.Source = still;
                VideoStill.Visibility = Visibility.Visible;
                ReMeasureAfterVideoChange();
            }
            catch
            {
            }
        }

        private void ReMeasureAfterVideoChange() => ResizeTo(MeasureNaturalHeight());

        private void RebuildVideoStopBarText()
        {
            if (_activeStopBarLabel != null)
                _activeStopBarLabel.Text = Tr("STOP VIDEO");
        }

        /// <summary>
        /// The alternatives list opens on right-click, on a 500 ms press-and-hold, or from the
        /// keyboard with the Apps key or Shift+F10. Releasing the button or leaving it cancels the
        /// hold.
        /// </summary>
        private void AttachVideoListHandlers(Button button, PulseVideoKind kind)
        {
            button.PreviewMouseRightButtonUp += (_, e) =>
            {
                e.Handled = true;
                OpenVideoList(button, kind);
            };
            button.PreviewMouseLeftButtonDown += (_, _) => BeginVideoListLongPress(button, kind);
            button.PreviewMouseLeftButtonUp += (_, _) => CancelVideoListLongPress();
            button.MouseLeave += (_, _) => CancelVideoListLongPress();
            button.KeyDown += (_, e) =>
            {
                bool opensList = e.Key == Key.Apps
                    || (e.Key == Key.F10 && (Keyboard.Modifiers & ModifierKeys.Shift) != 0);
                if (!opensList) return;
                e.Handled = true;
                OpenVideoList(button, kind);
            };
        }

        /// <summary>
        /// If the timer ticks before release, the list opens and the fired flag is set. The Click
        /// that follows the release is then swallowed by ConsumeVideoListLongPress instead of
        /// switching video.
        /// </summary>
        private void BeginVideoListLongPress(Button button, PulseVideoKind kind)
        {
            CancelVideoListLongPress();
            _videoListLongPressFired = false;
            _videoListLongPressTimer = new DispatcherTimer { Interval = VideoListLongPressDelay };
            _videoListLongPressTimer.Tick += (_, _) =>
            {
                CancelVideoListLongPress();
                _videoListLongPressFired = true;
                OpenVideoList(button, kind);
            };
            _videoListLongPressTimer.Start();
        }

        private void CancelVideoListLongPress()
        {
            if (_videoListLongPressTimer == null) return;
            try
            {
                _videoListLongPressTimer.Stop();
            }
            catch
            {
            }
            _videoListLongPressTimer = null;
        }

        /// <summary>
        /// Reads the flag and resets it, so only the first Click after a long press is suppressed.
        /// </summary>
        private bool ConsumeVideoListLongPress()
        {
            bool fired = _videoListLongPressFired;
            _videoListLongPressFired = false;
            return fired;
        }

        private static string VideoListHeaderFor(PulseVideoKind kind) => kind switch
        {
            PulseVideoKind.Gameplay => Tr("GAMEPLAY VIDEOS"),
            PulseVideoKind.Trailer => Tr("TRAILERS"),
            PulseVideoKind.Review => Tr("REVIEWS"),
            PulseVideoKind.Walkthrough => Tr(""),
            PulseVideoKind.Speedrun => Tr("SPEEDRUNS"),
            _ => Tr("GAMEPLAY VIDEOS")
        };

        /// <summary>
        /// Built once, on first use. The popup is added as a child of VideoTypeRow, and nothing
        /// happens while that row does not exist.
        /// </summary>
        private void EnsureVideoListPopupBuilt()
        {
            if (_videoListPopup != null) return;
            if (VideoTypeRow == null) return;
            _videoListPopup = new HeroVideoAlternativesPopup();
            _videoListPopup.OptionChosen += OnVideoListOptionChosen;
            _videoListPopup.FindDifferentRequested += OnVideoListFindDifferentRequested;
            VideoTypeRow.Children.Add(_videoListPopup);
        }

        /// <summary>
        /// Needs a title. Any earlier search is cancelled, the popup opens in a loading state for
        /// this kind, and the list fills asynchronously under a fresh token.
        /// </summary>
        private void OpenVideoList(Button anchor, PulseVideoKind kind)
        {
            string title = (CurrentGame?.Title ?? string.Empty).Trim();
            if (title.Length == 0) return;
            EnsureVideoListPopupBuilt();
            if (_videoListPopup == null) return;
            CancelVideoListSearch();
            _videoListCts = new CancellationTokenSource();
            CancellationToken ct = _videoListCts.Token;
            _videoListKind = kind;
            _videoListPopup.ShowFor(anchor, VideoListHeaderFor(kind));
            _videoListPopup.ShowLoading();
            _ = FillVideoListAsync(title, kind, ct);
        }

        /// <summary>
        /// The kind's current video is listed first and marked current; alternatives follow,
        /// skipping its id, up to ten entries in all. With one current video and twelve found, nine
        /// alternatives are shown. Cancellation or a change of kind discards the result. Other
        /// errors still show whatever was collected.
        /// </summary>
        private async Task FillVideoListAsync(string title, PulseVideoKind kind, CancellationToken ct)
        {
            var options = new List<HeroVideoOption>();
            string currentId = string.Empty;
            if (_knownVideoKinds.TryGetValue(kind, out PulseGameVideo known))
            {
                currentId = known.YouTubeId ?? string.Empty;
                if (currentId.Length > 0)
                    options.Add(ToVideoListOption(known, true));
            }

            try
            {
                IReadOnlyList<PulseGameVideo> found = await PulseGameVideoResolver.Current.GetAlternativesAsync(title, kind, ct, false).ConfigureAwait(true);
                if (ct.IsCancellationRequested) return;
                if (kind != _videoListKind) return;
                foreach (PulseGameVideo video in found)
                {
                    if (options.Count >= PulseVideoListCount) break;
                    if (video == null) continue;
                    string id = video.YouTubeId ?? string.Empty;
                    if (id.Length == 0) continue;
                    if (string.Equals(id, currentId, StringComparison.Ordinal)) continue;
                    options.Add(ToVideoListOption(video, false));
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch
            {
            }

            if (ct.IsCancellationRequested) return;
            if (kind != _videoListKind) return;
            SetVideoListOptions(options);
        }

        /// <summary>
        /// Remembers the listed ids for a later "find different" search before handing the options
        /// to the popup.
        /// </summary>
        private void SetVideoListOptions(List<HeroVideoOption> options)
        {
            _videoListCurrentIds.Clear();
            foreach (HeroVideoOption option in options)
            {
                if (!string.IsNullOrWhiteSpace(option.YouTubeId))
                    _videoListCurrentIds.Add(option.YouTubeId);
            }
            _videoListPopup?.SetOptions(options);
        }

        /// <summary>
        /// When the video has no thumbnail, one is built from its YouTube id.
        /// </summary>
        private static HeroVideoOption ToVideoListOption(PulseGameVideo video, bool isCurrent)
        {
            string id = video.YouTubeId ?? string.Empty;
            return new HeroVideoOption
            {
                YouTubeId = id,
                Title = video.Title ?? string.Empty,
                ChannelName = video.ChannelName ?? string.Empty,
                ThumbnailUrl = string.IsNullOrWhiteSpace(video.ThumbnailUrl) ? GameVideoMetadataService.ThumbnailUrlFor(id) : video.ThumbnailUrl,
                ViewCount = video.ViewCount,
                IsCurrent = isCurrent
            };
        }

        /// <summary>
        /// The chosen video replaces the known video for the popup's kind and becomes active.
        /// Autoplay is armed so it starts playing at once.
        /// </summary>
        private void OnVideoListOptionChosen(object sender, HeroVideoOption option)
        {
            if (option == null) return;
            string id = option.YouTubeId ?? string.Empty;
            if (id.Length == 0) return;
            var video = new PulseGameVideo
            {
                YouTubeId = id,
                Title = option.Title ?? string.Empty,
                Kind = _videoListKind,
                ChannelName = option.ChannelName,
                ThumbnailUrl = option.ThumbnailUrl,
                ViewCount = option.ViewCount
            };
            _userPickedVideoKind = true;
            ArmVideoAutoplay();
            RegisterKnownVideoKind(video, true);
            ShowVideo(video.YouTubeId, video.Title, video.ShowSpoilerWarning);
        }

        /// <summary>
        /// Asks for videos not already listed and replaces the list with up to ten of them. When
        /// none come back, or a call fails, a toast message is shown instead. It runs without a
        /// cancellation token, so a change of kind is checked after the await. Refreshing is
        /// switched off in every case.
        /// </summary>
        private async void OnVideoListFindDifferentRequested(object sender, EventArgs e)
        {
            PulseVideoKind kind = _videoListKind;
            string title = (CurrentGame?.Title ?? string.Empty).Trim();
            if (_videoListPopup == null || title.Length == 0) return;
            var excluded = new List<string>(_videoListCurrentIds);
            _videoListPopup.SetRefreshing(true);
            try
            {
                IReadOnlyList<PulseGameVideo> found = await PulseGameVideoResolver.Current.GetDifferentAlternativesAsync(title, kind, excluded, CancellationToken.None).ConfigureAwait(true);
                if (kind != _videoListKind) return;
                if (found == null || found.Count == 0)
                {
                    ShowVideoListMessage(Tr("No different videos found"));
                    return;
                }

                var options = new List<HeroVideoOption>();
                foreach (PulseGameVideo video in found)
                {
                    if (options.Count >= PulseVideoListCount) break;
                    if (video == null || string.IsNullOrWhiteSpace(video.YouTubeId)) continue;
                    options.Add(ToVideoListOption(video, false));
                }
                if (options.Count == 0)
                {
                    ShowVideoListMessage(Tr("No different videos found"));
                    return;
                }
                SetVideoListOptions(options);
            }
            catch
            {
                if (kind == _videoListKind)
                    ShowVideoListMessage(Tr("Could not find different videos right now"));
            }
            finally
            {
                _videoListPopup?.SetRefreshing(false);
            }
        }

        /// <summary>
        /// Reports through a toast in the main window's content grid, and does nothing if there is
        /// no main window.
        /// </summary>
        private static void ShowVideoListMessage(string text)
        {
            try
            {
                if (!(Application.Current?.MainWindow is MainWindow mainWindow)) return;
                Grid host = mainWindow.MainContentGrid;
                if (host == null) return;
                AchievementToast.ShowAchievementToast(host, string.Empty, text, string.Empty, "#00C853", 0, 0, Tr("VIDEOS"), 0, string.Empty, string.Empty, string.Empty);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The field is cleared before cancelling, so any code that runs during cancellation finds
        /// no active search. Cancel and Dispose errors are swallowed.
        /// </summary>
        private void CancelVideoListSearch()
        {
            CancellationTokenSource cts = _videoListCts;
            _videoListCts = null;
            if (cts == null) return;
            try
            {
                cts.Cancel();
            }
            catch
            {
            }
            try
            {
                cts.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Stops a pending long press, cancels the search and hides the popup.
        /// </summary>
        private void CloseVideoList()
        {
            CancelVideoListLongPress();
            CancelVideoListSearch();
            try
            {
                _videoListPopup?.Hide();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Built once, in VideoTypeOrder. Each button starts disabled and dimmed until a video of
        /// its kind is found, and gets both the click switch and the alternatives-list gestures.
        /// </summary>
        private void EnsureVideoTypeButtonsBuilt()
        {
            if (_videoTypeButtons != null) return;
            _videoTypeButtons = new Dictionary<PulseVideoKind, Button>();
            foreach (PulseVideoKind kind in VideoTypeOrder)
            {
                var button = new Button
                {
                    Style = (Style)FindResource("PulseFilterPillStyle"),
                    Content = LabelForKind(kind),
                    ToolTip = TooltipForKind(kind),
                    Padding = new Thickness(9, 4, 9, 4),
                    FontSize = 11,
                    IsEnabled = false,
                    Opacity = VideoTypeDimOpacity
                };
                PulseVideoKind capturedKind = kind;
                button.Click += (_, _) => VideoTypeButton_Click(capturedKind);
                AttachVideoListHandlers(button, capturedKind);
                _videoTypeButtons[kind] = button;
                VideoTypeRow.Children.Add(button);
            }
        }

        private static string LabelForKind(PulseVideoKind kind) => kind switch
        {
            PulseVideoKind.Gameplay => Tr("GAMEPLAY"),
            PulseVideoKind.Trailer => Tr("TRAILER"),
            PulseVideoKind.Review => Tr("REVIEW"),
            PulseVideoKind.Walkthrough => Tr(""),
            PulseVideoKind.Speedrun => Tr("SPEEDRUN"),
            _ => Tr("GAMEPLAY")
        };

        private static string TooltipForKind(PulseVideoKind kind) => kind switch
        {
            PulseVideoKind.Gameplay => Tr("Show the gameplay video"),
            PulseVideoKind.Trailer => Tr("Show the official trailer"),
            PulseVideoKind.Review => Tr("Show a review of this game"),
            PulseVideoKind.Walkthrough => Tr("Show a walkthrough of this game"),
            PulseVideoKind.Speedrun => Tr("Show a speedrun of this game"),
            _ => Tr("Show the gameplay video")
        };

        /// <summary>
        /// Clears the kind map, the active kind, the user-pick flag and autoplay, and closes the
        /// list. Every button goes back to disabled, dimmed and unselected, with the row visible.
        /// </summary>
        private void ResetVideoTypeRow()
        {
            EnsureVideoTypeButtonsBuilt();
            _knownVideoKinds.Clear();
            _activeVideoKind = null;
            _userPickedVideoKind = false;
            _videoAutoplayArmed = false;
            CloseVideoList();
            VideoTypeRow.Visibility = Visibility.Visible;
            foreach (KeyValuePair<PulseVideoKind, Button> entry in _videoTypeButtons)
            {
                entry.Value.IsEnabled = false;
                entry.Value.Opacity = VideoTypeDimOpacity;
                entry.Value.Style = (Style)FindResource("PulseFilterPillStyle");
            }
        }

        private void HideVideoTypeRow()
        {
            if (VideoTypeRow != null)
                VideoTypeRow.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The first video found for a kind is kept unless makeActive is set, which replaces it.
        /// The kind's button is enabled, and the styles are refreshed so the active kind looks
        /// selected.
        /// </summary>
        private void RegisterKnownVideoKind(PulseGameVideo video, bool makeActive)
        {
            EnsureVideoTypeButtonsBuilt();
            if (makeActive || !_knownVideoKinds.ContainsKey(video.Kind))
                _knownVideoKinds[video.Kind] = video;
            if (_videoTypeButtons.TryGetValue(video.Kind, out Button button))
            {
                button.IsEnabled = true;
                button.Opacity = 1;
            }
            if (makeActive)
                _activeVideoKind = video.Kind;
            RefreshVideoTypeButtonStyles();
        }

        /// <summary>
        /// Only kinds with a video are restyled. The others keep the plain style set by
        /// ResetVideoTypeRow.
        /// </summary>
        private void RefreshVideoTypeButtonStyles()
        {
            if (_videoTypeButtons == null) return;
            foreach (PulseVideoKind kind in _knownVideoKinds.Keys)
            {
                if (!_videoTypeButtons.TryGetValue(kind, out Button button)) continue;
                button.Style = (Style)FindResource(kind == _activeVideoKind ? "PulseFilterPillOnStyle" : "PulseFilterPillStyle");
            }
        }

        /// <summary>
        /// Starts a fresh row, registers every video and shows the first Gameplay video, or the
        /// first entry when none is Gameplay. Example: Trailer, Review, Gameplay shows the Gameplay
        /// video, with the Trailer and Review buttons enabled as well. The caller passes a
        /// non-empty list.
        /// </summary>
        private void ShowInitialVideoAndKinds(IReadOnlyList<PulseGameVideo> videos)
        {
            ResetVideoTypeRow();
            PulseGameVideo initial = videos[0];
            foreach (PulseGameVideo video in videos)
            {
                if (video != null && video.Kind == PulseVideoKind.Gameplay)
                {
                    initial = video;
                    break;
                }
            }
            foreach (PulseGameVideo video in videos)
                RegisterKnownVideoKind(video, false);
            _activeVideoKind = initial.Kind;
            RefreshVideoTypeButtonStyles();
            ShowVideo(initial.YouTubeId, initial.Title, initial.ShowSpoilerWarning);
        }

        /// <summary>
        /// Drops reports from an older load. If the card is empty and the user has not chosen, this
        /// video is shown. Otherwise a Gameplay video, once found, replaces another kind as long as
        /// the user has not chosen. Example: a Trailer shown from phase A gives way to Gameplay
        /// when it arrives, but a Review report does not change the card.
        /// </summary>
        private void OnVideoKindFound(int ticket, PulseGameVideo video)
        {
            if (ticket != _videoTicket) return;
            RegisterKnownVideoKind(video, false);
            if (_activeVideoEmbed == null && !_userPickedVideoKind)
            {
                _activeVideoKind = video.Kind;
                RefreshVideoTypeButtonStyles();
                ShowVideo(video.YouTubeId, video.Title, video.ShowSpoilerWarning);
                return;
            }
            if (_userPickedVideoKind) return;
            if (video.Kind != PulseVideoKind.Gameplay) return;
            if (_activeVideoKind == PulseVideoKind.Gameplay) return;
            _activeVideoKind = PulseVideoKind.Gameplay;
            RefreshVideoTypeButtonStyles();
            ShowVideo(video.YouTubeId, video.Title, video.ShowSpoilerWarning);
        }

        /// <summary>
        /// Ignored right after a long press, for the active kind and for kinds with no video. A
        /// real switch counts as a user choice and autoplays.
        /// </summary>
        private void VideoTypeButton_Click(PulseVideoKind kind)
        {
            if (ConsumeVideoListLongPress()) return;
            if (kind == _activeVideoKind) return;
            if (!_knownVideoKinds.TryGetValue(kind, out PulseGameVideo video)) return;
            _userPickedVideoKind = true;
            ArmVideoAutoplay();
            _activeVideoKind = kind;
            RefreshVideoTypeButtonStyles();
            ShowVideo(video.YouTubeId, video.Title, video.ShowSpoilerWarning);
        }

        /// <summary>
        /// Labels and tooltips are set in code, so they are reassigned in the new language.
        /// </summary>
        private void RebuildVideoTypeLocalizedText()
        {
            if (_videoTypeButtons == null) return;
            foreach (KeyValuePair<PulseVideoKind, Button> entry in _videoTypeButtons)
            {
                entry.Value.Content = LabelForKind(entry.Key);
                entry.Value.ToolTip = TooltipForKind(entry.Key);
            }
        }
    }
}
