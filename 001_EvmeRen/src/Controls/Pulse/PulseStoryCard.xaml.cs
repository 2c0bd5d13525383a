/*
 * Shows one story as a card with a cover image or brand-mark plate, a reward chip, and a headline
 * and summary sized to fill the viewport of the nearest ScrollViewer above it. The card subscribes
 * to three static events (art refreshed, reward earned, font scale changed) on Loaded and removes
 * them on Unloaded, and each one re-runs a render step on the UI thread. Fitting starts from
 * several triggers: DataContext, own size, ancestor scroller size, LayoutUpdated and font scale.
 * Each trigger calls RecomputeFit, which finds the scroller, walks a font ladder and hands the
 * result to ApplyFit. Shared counters (pass budget, blind retries, stable streak) decide when the
 * LayoutUpdated retry handler is removed.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using EvmeRen.Helpers;
using EvmeRen.Models.Pulse;
using EvmeRen.Services.Pulse;

namespace EvmeRen.Controls.Pulse
{
    public partial class PulseStoryCard : UserControl
    {
        public PulseStoryCard()
        {
            InitializeComponent();
            // DataContextChanged handlers run in the order they are added, so a new story repaints
            // the chip and art, then clears the fit budget before the fit runs; reordering would
            // let a used-up budget block the new story's fit.
            DataContextChanged += (_, __) => UpdateRewardChip();
            DataContextChanged += static (a, _) => ((PulseStoryCard)a).UpdateArt();
            DataContextChanged += static (a, _) => ((PulseStoryCard)a).ResetFitBudget();
            DataContextChanged += static (a, _) => ((PulseStoryCard)a).RecomputeFit("DataContextChanged(ctor)");
            SizeChanged += static (a, _) => ((PulseStoryCard)a).RecomputeFit("SizeChanged");
            // AccountLevel follows the Level of the nearest MainWindow ancestor's AccountDisplayVm
            // and falls back to 1 when there is no such window or the value is null; each change
            // repaints the reward chip through OnAccountLevelChanged.
            SetBinding(AccountLevelProperty, new System.Windows.Data.Binding("AccountDisplayVm.Level")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(EvmeRen.MainWindow), 1),
                Mode = System.Windows.Data.BindingMode.OneWay,
                FallbackValue = 1,
                TargetNullValue = 1
            });
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Each handler is removed before it is added, because Loaded can fire more than once
            // for the same control in WPF; this keeps one subscription per event however often the
            // card is loaded.
            PulseStoryArtResolver.Refreshed -= OnArtRefreshed;
            PulseStoryArtResolver.Refreshed += OnArtRefreshed;
            PulseReadEarnStore.Earned -= OnRewardEarned;
            PulseReadEarnStore.Earned += OnRewardEarned;
            Services.Core.FontScaleService.Instance.ScaleChanged -= OnFontScaleChanged;
            Services.Core.FontScaleService.Instance.ScaleChanged += OnFontScaleChanged;
            UpdateArt();
            UpdateRewardChip();
            AttachLayoutRetry();
            RecomputeFit("Loaded");
            // A second fit is queued at Loaded priority so it runs after the current layout pass,
            // when the scroller viewport and chrome ActualHeight values are more likely to be
            // measured.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => RecomputeFit("Loaded+Dispatcher")));
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            PulseStoryArtResolver.Refreshed -= OnArtRefreshed;
            PulseReadEarnStore.Earned -= OnRewardEarned;
            Services.Core.FontScaleService.Instance.ScaleChanged -= OnFontScaleChanged;
            // Clears the cached scroller and its handler, so the next Loaded searches the visual
            // tree again instead of reusing a scroller from the old position.
            DetachAncestorScroller();
            DetachLayoutRetry();
        }

        private void OnFontScaleChanged()
        {
            // A new scale changes the sizes ResolveFontSize returns, so the budget is reset first;
            // otherwise a card that already used its passes would keep stale font sizes.
            ResetFitBudget();
            RecomputeFit("FontScaleChanged");
        }

        /// <summary>
        /// Art finished resolving for some story — re-run <see cref="UpdateArt"/>
        /// on the UI thread so a visible card swaps from its nameplate to the
        /// real cover.
        /// </summary>
        private void OnArtRefreshed(object? sender, EventArgs e)
        {
            try
            {
                // Queues the work on the card's own dispatcher, so UpdateArt runs on the UI thread
                // whichever thread raised the event.
                Dispatcher.BeginInvoke(new Action(UpdateArt));
            }
            catch
            {
                // Window already torn down — harmless.
            }
        }

        /// <summary>
        /// An article just paid out — re-run <see cref="UpdateRewardChip"/> on
        /// the UI thread so the chip shows its earned state. The chip always
        /// re-reads its own <c>DataContext</c>, so other cards' payouts are
        /// harmless repaints.
        /// </summary>
        private void OnRewardEarned(object? sender, string articleId)
        {
            try
            {
                Dispatcher.BeginInvoke(new Action(UpdateRewardChip));
            }
            catch
            {
                // Window already torn down — harmless.
            }
        }

        private void UpdateArt()
        {
            // The named elements are only assigned by InitializeComponent, and this can run from a
            // DataContextChanged before that has happened.
            if (CoverImage == null || BrandMarkPlate == null || BrandMarkImage == null) return;

            if (DataContext is not Models.Pulse.PulseStoryCard card)
            {
                CoverImage.Visibility = Visibility.Collapsed;
                BrandMarkPlate.Visibility = Visibility.Collapsed;
                return;
            }

            // Resolve the cover synchronously; without one, fall back to the
            // source's brand mark.
            var res = PulseStoryArtResolver.Resolve(
                card.Id,
                card.ImagePath,
                card.ArtTitle,
                card.SourceName,
                ArtBoxWidth,
                ArtBoxHeight);
            // Passes null as the source when there is no cover, so a card reused for another story
            // does not keep the previous cover.
            Helpers.Imaging.GatedImage.SetSource(CoverImage, res.HasCover ? res.CoverPath : null);
            CoverImage.Visibility = res.HasCover ? Visibility.Visible : Visibility.Collapsed;

            var brandMark = res.BrandMark;
            // The plate appears only when there is no cover and a brand mark exists; with neither,
            // both the cover and the plate end up collapsed.
            bool showPlate = !res.HasCover && brandMark != null;
            if (showPlate)
            {
                BrandMarkImage.Source = brandMark;
                // Dark marks sit on the light plate, light marks on the dark
                // one, so the logo never vanishes into its background.
                BrandMarkPlate.Background = res.BrandMarkIsDark ? LightPlateBrush : DarkPlateBrush;
            }
            BrandMarkPlate.Visibility = showPlate ? Visibility.Visible : Visibility.Collapsed;

            // No local cover yet — ask the resolver to fetch it; its Refreshed
            // event brings this card back here once it is ready.
            if (!res.HasCover)
            {
                // Runs on every UpdateArt without a cover, including the re-runs triggered by
                // Refreshed.
                PulseStoryArtResolver.RequestInBackground(card.Id, card.ImagePath, card.Link, card.ArtTitle, card.SourceName);
            }
        }

        /// <summary>
        /// Rebuilds the chip from the current DataContext and the earn store. The chip text is
        /// split into a GS part and an XP part, and each part is coloured by earned state and
        /// prestige.
        /// </summary>
        private void UpdateRewardChip()
        {
            if (RewardGsRun == null || RewardXpRun == null) return;
            var card = DataContext as Models.Pulse.PulseStoryCard;
            var text = card?.RewardChipText ?? string.Empty;
            var earned = PulseReadEarnStore.Instance.HasEarned(card?.Id);
            // The ✓ grant labels show only once the article has paid out.
            var earnEarnedVisibility = earned ? Visibility.Visible : Visibility.Collapsed;
            if (RewardCrEarnedLabel != null) RewardCrEarnedLabel.Visibility = earnEarnedVisibility;
            if (RewardGsXpEarnedLabel != null) RewardGsXpEarnedLabel.Visibility = earnEarnedVisibility;
            Helpers.Pulse.PulseEarnedChip.PaintAmount(RewardCrText, earned);
            // Splits on runs of two or more whitespace characters. For example, "+5 GS  +20 XP"
            // gives "+5 GS" and "+20 XP", while "+5 GS +20 XP" (single space) stays whole in the
            // GS run and leaves the XP run empty.
            var parsed = System.Text.RegularExpressions.Regex.Split(text.Trim(), @"\s{2,}");
            if (parsed.Length == 2 && parsed[0].Length > 0 && parsed[1].Length > 0)
            {
                RewardGsRun.Text = parsed[0];
                RewardXpRun.Text = parsed[1];
            }
            else
            {
                RewardGsRun.Text = text;
                RewardXpRun.Text = string.Empty;
            }
            // The XP amount uses the gold brush once the account level has a prestige above zero,
            // and the blue brush otherwise.
            var isPrestiged = EvmeRen.Helpers.CareerXpHelper.PrestigeForLevel(AccountLevel) > 0;
            Helpers.Pulse.PulseEarnedChip.PaintAmountRun(RewardGsRun, earned,
                ResolveMetalBrush("GsMetalGoldTextBrush"));
            Helpers.Pulse.PulseEarnedChip.PaintAmountRun(RewardXpRun, earned,
                ResolveMetalBrush(isPrestiged ? "GsMetalGoldTextBrush" : "XpMetalBlueTextBrush"));
        }

        /// <summary>
        /// White is used when the key is missing or the resource is not a Brush.
        /// </summary>
        private Brush ResolveMetalBrush(string resourceKey)
            => TryFindResource(resourceKey) is Brush b ? b : Brushes.White;

        /// <summary>
        /// Zeroes the pass count and sets the last target height to -1, so any real viewport counts
        /// as new. It also resets retry tracking, which re-attaches the LayoutUpdated handler.
        /// </summary>
        private void ResetFitBudget()
        {
            _fitPasses = 0;
            _lastFitTargetHeight = -1;
            ResetLayoutRetryTracking();
        }

        private ScrollViewer? FindAncestorScroller()
        {
            // Once a search has been latched, the cached result (possibly null) is returned
            // without walking the tree again, until DetachAncestorScroller clears it.
            if (_fitAncestorSearched) return _fitAncestorScroller;
            ScrollViewer? found = null;
            try
            {
                // Walks visual parents upward and stops at the first ScrollViewer, so a nested
                // scroller closer to the card wins over an outer one; any exception during the
                // walk counts as no scroller.
                DependencyObject? current = VisualTreeHelper.GetParent(this);
                while (current != null && !(current is ScrollViewer))
                    current = VisualTreeHelper.GetParent(current);
                found = current as ScrollViewer;
            }
            catch
            {
                found = null;
            }
            // Not connected to a window yet — keep retrying rather than
            // latching a missing scroller.
            if (found == null && !IsLoaded)
                return null;
            // After Loaded, the result is latched even when it is null, and a null latch makes
            // RecomputeFit leave the natural size in place.
            _fitAncestorSearched = true;
            _fitAncestorScroller = found;
            if (_fitAncestorScroller != null)
            {
                // Re-run the fit once the scroller's own layout settles.
                _ancestorScrollerSizeChangedHandler = (_, __) => RecomputeFit("AncestorScrollerSizeChanged");
                _fitAncestorScroller.SizeChanged += _ancestorScrollerSizeChangedHandler;
            }
            return _fitAncestorScroller;
        }

        private void DetachAncestorScroller()
        {
            if (_fitAncestorScroller != null && _ancestorScrollerSizeChangedHandler != null)
                _fitAncestorScroller.SizeChanged -= _ancestorScrollerSizeChangedHandler;
            _fitAncestorScroller = null;
            _ancestorScrollerSizeChangedHandler = null;
            _fitAncestorSearched = false;
        }

        /// <summary>
        /// Fits the card to the nearest ancestor <see cref="ScrollViewer"/>'s
        /// viewport height. Walks the headline/dek font ladder from the largest
        /// rung down and takes the first rung where the full headline and dek
        /// leave at least <see cref="ArtFloorHeight"/> for the art, which then
        /// takes all the remaining height. At the last rung the dek is dropped
        /// and the card may grow past the viewport rather than clip.
        /// </summary>
        private void RecomputeFit(string trigger = "unspecified")
        {
            LogFit("ENTER trigger=" + trigger);
            // ApplyFit raises this flag while it writes sizes and fonts, so a handler called
            // synchronously by those writes returns here instead of nesting a second fit.
            if (_recomputingFit)
            {
                LogFit("SHORT-CIRCUIT guard=reentrancy(_recomputingFit)");
                return;
            }
            // After eight applied fits, every trigger stops here until ResetFitBudget clears the
            // count. The target-height reset further down is not reached from this branch.
            if (_fitPasses >= MaxFitPasses)
            {
                LogFit($"SHORT-CIRCUIT guard=passBudget fitPasses={_fitPasses}/{MaxFitPasses}");
                DetachLayoutRetry();
                return;
            }
            try
            {
                // These are the elements the fit reads; they are null until InitializeComponent
                // has run.
                if (ArtHeaderGrid == null || HeadlineText == null || DekText == null
                    || CategoryChipBorder == null || FooterGrid == null || OuterBorder == null
                    || TextAreaGrid == null)
                {
                    LogFit("SHORT-CIRCUIT guard=notYetInitialized (named elements still null)");
                    return;
                }

                var scroller = FindAncestorScroller();
                LogFit($"ancestorScroller found={scroller != null} settled={_fitAncestorSearched} type={scroller?.GetType().Name ?? "(none)"} name={(string.IsNullOrEmpty(scroller?.Name) ? "(unnamed)" : scroller.Name)}");
                if (scroller == null)
                {
                    if (_fitAncestorSearched)
                    {
                        // In the tree but no scroller — leave the natural size.
                        LogFit("SHORT-CIRCUIT guard=noAncestorScroller (settled, fit disengaged, natural size stays)");
                        DetachLayoutRetry();
                    }
                    else
                    {
                        // Not connected to a window yet — wait for a later pass.
                        LogFit("SHORT-CIRCUIT guard=noAncestorScrollerYet (not connected yet, retrying)");
                        NoteBlindLayoutRetry();
                    }
                    return;
                }

                double viewportHeight = scroller.ViewportHeight;
                double extentHeight = scroller.ExtentHeight;
                double rawActual = scroller.ActualHeight;
                LogFit($"scroller metrics ViewportHeight={viewportHeight:0.##} ExtentHeight={extentHeight:0.##} ActualHeight={rawActual:0.##}");
                // A viewport that is zero, NaN or infinite has not been measured yet. It counts as
                // a blind retry, and after 180 blind retries in a row the LayoutUpdated handler is
                // removed.
                if (viewportHeight <= 0 || double.IsNaN(viewportHeight) || double.IsInfinity(viewportHeight))
                {
                    LogFit("SHORT-CIRCUIT guard=viewportNotReady (blind retry noted)");
                    NoteBlindLayoutRetry();
                    return;
                }
                double viewport = viewportHeight;
                LogFit($"targetHeight(perRow)={viewport:0.##}");
                if (viewport <= 0) { LogFit("SHORT-CIRCUIT guard=targetHeightZero"); return; }

                // A new target height gets a fresh pass budget.
                if (Math.Abs(viewport - _lastFitTargetHeight) > 0.5)
                {
                    _fitPasses = 0;
                    _lastFitTargetHeight = viewport;
                }

                double chipMeasured = CategoryChipBorder.ActualHeight;
                double footerMeasured = FooterGrid.ActualHeight;
                LogFit($"chrome measured chipHeight={chipMeasured:0.##} footerHeight={footerMeasured:0.##}");
                // The chip and footer sizes come from layout rather than from constants, so the
                // fit has to wait until both have a positive ActualHeight.
                if (chipMeasured <= 0 || footerMeasured <= 0)
                {
                    // Not laid out yet — the LayoutUpdated retry re-runs this
                    // once real measurements land.
                    LogFit("SHORT-CIRCUIT guard=chromeNotLaidOutYet (blind retry noted)");
                    NoteBlindLayoutRetry();
                    return;
                }
                // Only a pass that reached real measurements resets the blind-retry count and
                // counts toward the stable streak.
                NoteRealFitComputation(viewport);

                // Fixed-height chrome — never part of the dynamic fit math.
                double fixedChromeHeight =
                    OuterBorder.BorderThickness.Top + OuterBorder.BorderThickness.Bottom
                    + TextAreaGrid.Margin.Top + TextAreaGrid.Margin.Bottom
                    + chipMeasured + footerMeasured
                    + HeadlineText.Margin.Top + HeadlineText.Margin.Bottom;
                double dekMargin = DekText.Margin.Top + DekText.Margin.Bottom;
                LogFit($"fixedNonArtChrome={fixedChromeHeight:0.##} (border={OuterBorder.BorderThickness.Top + OuterBorder.BorderThickness.Bottom:0.##} innerMargin={TextAreaGrid.Margin.Top + TextAreaGrid.Margin.Bottom:0.##} chip={chipMeasured:0.##} headlineMargin={HeadlineText.Margin.Top + HeadlineText.Margin.Bottom:0.##} footer={footerMeasured:0.##})");

                // Walk from the largest headline/dek rung down; shrink the text
                // before ever giving up on the summary.
                for (int rung = 0; rung < HeadlineFontLadder.Length; rung++)
                {
                    // The two ladders are indexed by the same rung, so they must keep the same
                    // length.
                    bool isLastRung = rung == HeadlineFontLadder.Length - 1;

                    double headlineFontSize = ResolveFontSize(HeadlineFontLadder[rung]);
                    double dekFontSize = ResolveFontSize(DekFontLadder[rung]);

                    // Space is reserved for the maximum line count and rounded up. With base
                    // sizes, rung 0 gives ceil(16×1.42×3)=69 for the headline and
                    // ceil(15×1.42×2)=43 for the dek.
                    double neededHeadlineHeight = Math.Ceiling(headlineFontSize * LineSpacingFactor * HeadlineMaxLines);
                    double neededDekHeight = Math.Ceiling(dekFontSize * LineSpacingFactor * DekMaxLines);

                    // Example with viewport 500, chrome 120 and dek margin 8 at rung 0:
                    // 500−120−69−43−8 = 260, which is at least 64, so the art gets 260 and the
                    // card stays at 500.
                    double neededArtWithSummary = viewport - fixedChromeHeight - neededHeadlineHeight - neededDekHeight - dekMargin;

                    if (neededArtWithSummary >= ArtFloorHeight)
                    {
                        // Summary fully fits at this rung — the art absorbs
                        // all remaining height.
                        double artHeight = neededArtWithSummary;
                        LogFit($"DECISION rung={rung} headlineFont={headlineFontSize:0.##} dekFont={dekFontSize:0.##} artHeight={artHeight:0.##} dekVisible=true neededArtWithSummary={neededArtWithSummary:0.##} cardHeight={viewport:0.##}");
                        ApplyFit(artHeight, headlineFontSize, dekFontSize, dekVisible: true, cardHeight: viewport);
                        return;
                    }
                    else if (isLastRung)
                    {
                        // Won't fit even at the smallest rung — drop the dek,
                        // keep the art at or above its floor, and let the card
                        // grow past the viewport if the headline still needs it.
                        double neededArtNoSummary = viewport - fixedChromeHeight - neededHeadlineHeight;
                        // Logged only; it does not affect the applied fit.
                        double summaryShortfallAtArtFloor = (ArtFloorHeight + fixedChromeHeight + neededHeadlineHeight + neededDekHeight + dekMargin) - viewport;
                        double artHeight = Math.Max(ArtFloorHeight, neededArtNoSummary);
                        double cardHeight = Math.Max(viewport, artHeight + fixedChromeHeight + neededHeadlineHeight);
                        LogFit($"DECISION(floor,no-summary) rung={rung} headlineFont={headlineFontSize:0.##} dekFont={dekFontSize:0.##} artHeight={artHeight:0.##} dekVisible=false neededArtNoSummary={neededArtNoSummary:0.##} summaryShortfallAtArtFloor={summaryShortfallAtArtFloor:0.##} cardHeight={cardHeight:0.##}");
                        ApplyFit(artHeight, headlineFontSize, dekFontSize, dekVisible: false, cardHeight: cardHeight);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // The last applied fit stands; the next layout pass retries.
                LogFit("EXCEPTION " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Resolves the actual fit font size from a base size, looking up the
        /// matching scaled font-size resource first, and falling back to the
        /// base size if the resource is absent.
        /// </summary>
        private double ResolveFontSize(double baseSize)
        {
            // Looks up the font-scale resource for this base size. Only a positive double resource
            // is used, and anything else falls back to the unscaled size.
            var key = Services.Core.FontScaleService.KeyFor(baseSize);
            var res = TryFindResource(key);
            return res is double d && d > 0 ? d : baseSize;
        }

        private void ApplyFit(double artHeight, double headlineFontSize, double dekFontSize, bool dekVisible, double cardHeight)
        {
            // Skip writes that would change nothing, so the LayoutUpdated
            // retry doesn't keep re-triggering layout.
            bool contentChanged =
                Math.Abs(artHeight - ArtHeight) >= FitChangeTolerance
                || Math.Abs(headlineFontSize - HeadlineText.FontSize) >= 0.01
                || Math.Abs(dekFontSize - DekText.FontSize) >= 0.01
                || double.IsNaN(OuterBorder.Height)
                || Math.Abs(cardHeight - OuterBorder.Height) >= FitChangeTolerance;
            var targetDekVisibility = dekVisible ? Visibility.Visible : Visibility.Collapsed;
            if (DekText.Visibility != targetDekVisibility)
                contentChanged = true;
            if (!contentChanged)
            {
                LogFit($"APPLY-SKIPPED guard=changeTolerance currentArtHeight={ArtHeight:0.##} currentHeadlineFont={HeadlineText.FontSize:0.##} currentDekFont={DekText.FontSize:0.##} currentDekVisible={DekText.Visibility == Visibility.Visible} currentCardHeight={OuterBorder.Height:0.##}");
                return;
            }
            // The flag is cleared in finally, so an exception thrown by a setter cannot leave
            // RecomputeFit blocked for good.
            _recomputingFit = true;
            try
            {
                ArtHeight = artHeight;
                HeadlineText.FontSize = headlineFontSize;
                DekText.FontSize = dekFontSize;
                DekText.Visibility = targetDekVisibility;
                OuterBorder.Height = cardHeight;
            }
            finally
            {
                _recomputingFit = false;
            }
            // Only passes that wrote something use up budget; skipped applies are free, so a
            // settled card stops at the change check rather than the budget.
            _fitPasses++;
            LogFit($"APPLIED artHeight={artHeight:0.##} headlineFont={headlineFontSize:0.##} dekFont={dekFontSize:0.##} dekVisible={dekVisible} cardHeight={cardHeight:0.##} fitPassesNow={_fitPasses}");
        }

        private void AttachLayoutRetry()
        {
            // Does nothing if already attached, so calling it from both OnLoaded and
            // ResetLayoutRetryTracking never adds a second handler.
            if (_layoutUpdatedHandler != null) return;
            _layoutUpdatedHandler = (_, __) => RecomputeFit("LayoutUpdated");
            LayoutUpdated += _layoutUpdatedHandler;
        }

        private void DetachLayoutRetry()
        {
            if (_layoutUpdatedHandler == null) return;
            LayoutUpdated -= _layoutUpdatedHandler;
            _layoutUpdatedHandler = null;
        }

        private void ResetLayoutRetryTracking()
        {
            _priorRealTargetHeight = double.NaN;
            _stableRecomputeStreak = 0;
            _blindLayoutRetries = 0;
            AttachLayoutRetry();
        }

        private void NoteBlindLayoutRetry()
        {
            // Counts consecutive passes that could not measure anything; any real computation
            // resets the count to zero.
            if (++_blindLayoutRetries >= MaxBlindLayoutRetries)
                DetachLayoutRetry();
        }

        private void NoteRealFitComputation(double targetHeight)
        {
            _blindLayoutRetries = 0;
            // Each real pass whose target is within 0.5 of the previous one adds to the streak.
            // With targets 600, 600, 600, the second pass makes the streak 1 and the third makes
            // it 2, which removes the LayoutUpdated handler.
            if (!double.IsNaN(_priorRealTargetHeight) && Math.Abs(targetHeight - _priorRealTargetHeight) <= 0.5)
            {
                _stableRecomputeStreak++;
                if (_stableRecomputeStreak >= StableStreakToStopRetrying)
                    DetachLayoutRetry();
            }
            else
            {
                _stableRecomputeStreak = 0;
            }
            _priorRealTargetHeight = targetHeight;
        }

        private string FitLogId()
        {
            // The label is built once and cached, so it keeps the title the card had at its first
            // log line even after the DataContext changes.
            if (_fitLogId != null) return _fitLogId;
            var card = DataContext as Models.Pulse.PulseStoryCard;
            var title = card?.Title ?? "(no story yet)";
            if (title.Length > 28) title = title.Substring(0, 28);
            _fitLogId = $"#{GetHashCode():X6} \"{title}\"";
            return _fitLogId;
        }

        private void LogFit(string message)
        {
            if (!FitDiagnosticsEnabled) return;
            // The counter goes up before the write, so failed writes still count toward the
            // 200-line cap per card.
            if (_fitLogLinesWritten >= MaxFitLogLinesPerCard) return;
            _fitLogLinesWritten++;
            try
            {
                var stamp = $"{DateTime.Now:HH:mm:ss.fff} [{FitLogId()}] {message}{Environment.NewLine}";
                File.AppendAllText(FitLogPath, stamp);
            }
            catch
            {
                // Diagnostic only — never let logging break the fit itself.
            }
        }

        /// <summary>
        /// Smallest height the art cover is given while the full summary
        /// still has to fit.
        /// </summary>
        private const double ArtFloorHeight = 64.0;

        /// <summary>
        /// Smallest height or card-height difference, in device-independent pixels, that ApplyFit
        /// treats as a change worth writing.
        /// </summary>
        private const double FitChangeTolerance = 1.0;
        private const int MaxFitPasses = 8;
        private const double LineSpacingFactor = 1.42;
        private const int HeadlineMaxLines = 3;
        private const int DekMaxLines = 2;

        /// <summary>
        /// Paired rungs from largest to smallest. Rung i uses HeadlineFontLadder[i] with
        /// DekFontLadder[i], and the final pair is the last chance before the dek is dropped.
        /// </summary>
        private static readonly double[] HeadlineFontLadder = { 16, 15, 14.5, 14, 13.5, 13 };
        private static readonly double[] DekFontLadder = { 15, 14.5, 14, 13.5, 13, 12.5 };

        private bool _recomputingFit;
        private ScrollViewer? _fitAncestorScroller;
        private bool _fitAncestorSearched;
        private SizeChangedEventHandler? _ancestorScrollerSizeChangedHandler;
        /// <summary>
        /// -1 can never be a real viewport, because the fit returns early for viewports at or below
        /// zero, so the first real target always resets the pass budget.
        /// </summary>
        private double _lastFitTargetHeight = -1;

        private EventHandler? _layoutUpdatedHandler;
        private int _stableRecomputeStreak;
        private const int StableStreakToStopRetrying = 2;
        private const int MaxBlindLayoutRetries = 180;
        private int _blindLayoutRetries;
        /// <summary>
        /// NaN marks that no real target has been seen since the last reset, so the first real pass
        /// starts the streak at zero.
        /// </summary>
        private double _priorRealTargetHeight = double.NaN;

        /// <summary>
        /// The art size requested from the resolver; its height matches the ArtHeight default.
        /// </summary>
        private const double ArtBoxWidth = 300.0;
        private const double ArtBoxHeight = 146.0;

        public double ArtHeight
        {
            get => (double)GetValue(ArtHeightProperty);
            set => SetValue(ArtHeightProperty, value);
        }

        /// <summary>
        /// Defaults to 146 until the first fit writes a height derived from the viewport.
        /// </summary>
        public static readonly DependencyProperty ArtHeightProperty =
            DependencyProperty.Register(
                nameof(ArtHeight),
                typeof(double),
                typeof(PulseStoryCard),
                new PropertyMetadata(146.0));

        public int AccountLevel
        {
            get => (int)GetValue(AccountLevelProperty);
            set => SetValue(AccountLevelProperty, value);
        }

        public static readonly DependencyProperty AccountLevelProperty =
            DependencyProperty.Register(
                nameof(AccountLevel),
                typeof(int),
                typeof(PulseStoryCard),
                new PropertyMetadata(1, OnAccountLevelChanged));

        private static void OnAccountLevelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
            => (d as PulseStoryCard)?.UpdateRewardChip();

        /// <summary>
        /// Frozen brushes are immutable in WPF, so one instance can be shared by every card and
        /// used from any thread.
        /// </summary>
        private static readonly Brush LightPlateBrush = CreateFrozenPlateBrush(244, 244, 242);
        private static readonly Brush DarkPlateBrush = CreateFrozenPlateBrush(30, 30, 30);

        private static Brush CreateFrozenPlateBrush(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Applied fits since the last reset; RecomputeFit compares it with MaxFitPasses.
        /// </summary>
        private int _fitPasses = 0;

        // Per-card fit trace; off by default.
        private static readonly bool FitDiagnosticsEnabled = false;

        private const int MaxFitLogLinesPerCard = 200;
        private const string FitLogPath = "P:\\Windsurf Projects\\DEBUG FILES\\pulse-card-fit.txt";
        /// <summary>
        /// Per-card count of log lines attempted, capped by MaxFitLogLinesPerCard and never reset.
        /// </summary>
        private int _fitLogLinesWritten;
        private string? _fitLogId;
    }
}
