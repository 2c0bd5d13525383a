using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using EvmeRen;
using EvmeRen.Controls.NowPlaying;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Animations;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.ViewModels;
using EvmeRen.Views.Windows;

namespace EvmeRen
{
    public partial class MainWindow
    {
        // ===== Now Playing backdrop =====
        //
        // The library and Now Playing keep SEPARATE backgrounds. Now Playing
        // has its own NowPlayingArtBackdrop; when its art fades in, the page
        // artwork fades out, and when it hides, the page artwork returns to
        // its natural opacity.

        /// <summary>
        /// One-time wiring of the Now Playing backdrop: when the performance
        /// settings change, re-apply the presentation; when the art starts
        /// fading in, fade the page artwork out; track when the art is fully
        /// opaque and when it is fully hidden.
        /// </summary>
        private void WireNowPlayingBackdrop()
        {
            // Runs at most once; a second call would subscribe every handler again and each event
            // would then fire its work twice.
            if (_npBackdropWired || NowPlayingArtBackdrop == null) return;
            _npBackdropWired = true;

            // PerformanceSettings.Changed may be raised off the UI thread, so the update is
            // marshalled onto the dispatcher when CheckAccess is false. Any exception is swallowed
            // so a settings change can never fault its raiser.
            PerformanceSettings.Changed += () =>
            {
                try
                {
                    if (Dispatcher.CheckAccess()) UpdateNowPlayingPresentation();
                    else Dispatcher.BeginInvoke(new Action(UpdateNowPlayingPresentation));
                }
                catch { }
            };

            // The page art fades out over the same duration as the incoming Now Playing art, so
            // the two cross-fade instead of leaving a gap or a double image.
            NowPlayingArtBackdrop.ArtFadeStarting += duration => FadePageArt(false, duration);

            // The opaque flag is set only once the art fade has finished, never when it starts.
            NowPlayingArtBackdrop.ArtFadeCompleted += () =>
            {
                try
                {
                    if (ViewModel != null) ViewModel.IsNowPlayingBackdropOpaque = true;
                }
                catch { }
            };

            // IsNowPlayingBackdropShowing drops only after the backdrop reports it is fully
            // hidden, not when the hide begins.
            NowPlayingArtBackdrop.FullyHidden += () =>
            {
                try
                {
                    if (ViewModel != null) ViewModel.IsNowPlayingBackdropShowing = false;
                }
                catch { }
            };
        }

        /// <summary>
        /// Leaves the Now Playing backdrop: the page artwork is pinned at zero
        /// and then faded back to its natural opacity while the Now Playing
        /// art hides.
        /// </summary>
        private void BeginNowPlayingBackdropHide()
        {
            try
            {
                // Pinning first stops any running page-art fade and captures each layer's natural
                // opacity, so the fade-in below starts from zero rather than from a partly faded
                // value.
                PinPageArtToZero();
                // Opaque is cleared before the art hides, so nothing reads the backdrop as still
                // covering the page during the exit.
                if (ViewModel != null) ViewModel.IsNowPlayingBackdropOpaque = false;
                // Fades back to each layer's captured natural opacity, not to 1.
                FadePageArt(true, PriorityMotion.BackdropOut);
                NowPlayingArtBackdrop?.Hide();
            }
            catch { }
        }

        /// <summary>The page's artwork layers (home and PC games).</summary>
        private List<FrameworkElement> PageArtLayers()
        {
            // Layers that are null are skipped, so the list may be empty and callers then do
            // nothing.
            var list = new List<FrameworkElement>();

            void Add(FrameworkElement layer)
            {
                if (layer != null) list.Add(layer);
            }

            Add(HomeBackgroundImage);
            Add(HomeAuroraBackground);
            Add(PCGamesBackgroundImage);
            Add(PCGamesAuroraBackground);
            return list;
        }

        /// <summary>
        /// The layer's natural opacity, captured the first time it is asked for.
        /// </summary>
        private double NaturalOpacityOf(FrameworkElement fe)
        {
            // The first opacity read wins and is cached for good. If the first call comes while a
            // layer is mid-fade, that partial value becomes its natural opacity from then on.
            if (!_pageArtNaturalOpacity.TryGetValue(fe, out var natural))
            {
                natural = fe.Opacity;
                _pageArtNaturalOpacity[fe] = natural;
            }
            return natural;
        }

        /// <summary>
        /// Cancels the page art's own opacity fade and freezes it at zero, so
        /// the artwork can't show through the page. The natural opacity is
        /// captured first so a later fade-in can restore it.
        /// </summary>
        private void PinPageArtToZero()
        {
            // Each layer has its own try, so one failing layer does not stop the rest from being
            // pinned.
            foreach (var layer in PageArtLayers())
            {
                try
                {
                    NaturalOpacityOf(layer);
                    PriorityMotion.CancelFade(layer);
                    layer.Opacity = 0;
                }
                catch { }
            }
        }

        /// <summary>
        /// Fades the page's artwork layers in/out ON THEIR NATURAL OPACITY
        /// (captured once) rather than to a fixed value, so only the art
        /// fades. Cancels any in-flight fade first so the two can't fight.
        /// </summary>
        private void FadePageArt(bool fadeIn, TimeSpan duration)
        {
            foreach (var layer in PageArtLayers())
            {
                try
                {
                    // Capture runs before CancelFade, so the cached value is the opacity seen at
                    // the first call.
                    double natural = NaturalOpacityOf(layer);
                    // Cancelling first stops an older fade from fighting the new one over the same
                    // Opacity.
                    PriorityMotion.CancelFade(layer);
                    PriorityMotion.FadeTo(layer, fadeIn ? natural : 0, duration, PriorityMotion.EaseInOut(), null, null, 40);
                }
                catch { }
            }
        }

        /// <summary>
        /// Builds the Now Playing indicator IN: the account strip first, then
        /// the strip pieces staggered 55 ms apart, then the console chip host
        /// (if shown) after 110 ms.
        /// </summary>
        private void BuildInNowPlayingIndicator()
        {
            try
            {
                // Clears the hidden-once flag so a later build-out starts from a fresh state.
                _npIndicatorHiddenOnce = false;
                if (NowPlayingAccountStrip != null)
                {
                    // Make it visible, then build the whole layer in.
                    NowPlayingAccountStrip.Visibility = System.Windows.Visibility.Visible;
                    PriorityMotion.BuildIn(NowPlayingAccountStrip, PriorityMotion.Build, null, 7);
                }
                // Staggered entrance of the strip pieces, 55 ms apart.
                var pieces = new FrameworkElement[]
                {
                    NpStripCover, NpStripName, NpStripLiveState,
                    NpStripTotal, NpStripElapsed, NpStripMore,
                };
                // Delays grow with the index: Cover at 55 ms, Name at 110 ms, and so on up to More
                // at 330 ms. Null pieces are skipped but keep their slot, so the timing of the
                // others does not shift.
                for (int i = 0; i < pieces.Length; i++)
                {
                    if (pieces[i] == null) continue;
                    PriorityMotion.BuildIn(pieces[i], PriorityMotion.Build, TimeSpan.FromMilliseconds(55 * (i + 1)), 6);
                }
                // Only a host that is already Visible is animated. A collapsed console chip gets
                // no build-in.
                if (NowPlayingAccountConsoleHost != null &&
                    NowPlayingAccountConsoleHost.Visibility == System.Windows.Visibility.Visible)
                {
                    // A fixed 110 ms delay, the same as the second strip piece.
                    PriorityMotion.BuildIn(NowPlayingAccountConsoleHost, PriorityMotion.Build, TimeSpan.FromMilliseconds(110), 7);
                }
            }
            catch { /* presentation cosmetic — never block the transition */ }
        }

        /// <summary>
        /// Builds the indicator OUT. When the motion resolves: if the
        /// indicator is meant to be shown, the strip snaps back to built;
        /// otherwise the strip is collapsed and every piece is snapped.
        /// </summary>
        private void BuildOutNowPlayingIndicator()
        {
            try
            {
                var pieces = new FrameworkElement[]
                {
                    NpStripCover, NpStripName, NpStripLiveState,
                    NpStripTotal, NpStripElapsed, NpStripMore,
                };
                // The completion callback reads _npIndicatorShown when the motion finishes, not
                // when it starts. If the indicator was re-shown meanwhile, the strip is restored
                // rather than collapsed.
                PriorityMotion.BuildOutTo(NowPlayingAccountStrip, PriorityMotion.BuildOut,
                    () =>
                    {
                        try
                        {
                            // In the re-shown case only the strip is snapped; the pieces are left
                            // as they are.
                            if (_npIndicatorShown)
                            {
                                PriorityMotion.SnapBuilt(NowPlayingAccountStrip);
                            }
                            else
                            {
                                if (NowPlayingAccountStrip != null)
                                    NowPlayingAccountStrip.Visibility = System.Windows.Visibility.Collapsed;
                                // Each piece is snapped back to built while the strip is
                                // collapsed, so the next build-in starts from a known state.
                                foreach (var p in pieces)
                                    PriorityMotion.SnapBuilt(p);
                            }
                        }
                        catch { }
                    }, 4);
            }
            catch { /* presentation cosmetic — never block the exit */ }
        }
    }
}
