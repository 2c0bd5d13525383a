using EvmeRen.ViewModels;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using QRCoder;
using EvmeRen.Models;
using System.Windows.Data;
using System.Windows.Media.Animation;
using EvmeRen.Controls;
using EvmeRen.Controls.Games;
using EvmeRen.Controls.NowPlaying;
using EvmeRen.Controls.Onboarding;
using EvmeRen.Controls.Social;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Animations;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Helpers.Localization;
using EvmeRen.Views.Windows;

namespace EvmeRen
{
    public partial class MainWindow
    {
        #region Now Playing

        /// <summary>
        /// Scrolls the games list so the running card lands in the centre
        /// of the viewport, not just at the top edge. The .NET built-in
        /// ScrollIntoView only brings the item fully on-screen — if the
        /// card was already visible it leaves the scroll position alone,
        /// which means the user still sees the card hugging one edge
        /// after clicking "Back to game". Centring via a second-pass
        /// manual scroll makes the click feel like a real "snap to
        /// running card" gesture.
        ///
        /// Math: read the running row's viewport-relative Y position
        /// AFTER the framework's ScrollIntoView has settled the layout,
        /// then adjust the viewer's VerticalOffset by (rowCenterY -
        /// viewportCenterY). ScrollableHeight clamping handles the edge
        /// case where the row is already as close to centre as the
        /// content allows (e.g. last row in the list — can't scroll
        /// further down).
        /// </summary>
        private void ScrollNowPlayingGameIntoView()
        {
            try
            {
                // Needs both the view model and the list; otherwise it does nothing.
                if (NowPlayingVm == null || GamesListControl == null) return;

                // Pick the target. Order matters:
                //   1. The current Now Playing game — it MUST exist in the
                //      bound collection, else ScrollIntoView no-ops.
                //   2. Any game in the bound collection with IsRunning=true.
                object target = null;
                var current = NowPlayingVm.CurrentGame;
                // The cast assumes Items is a CollectionView. If it is not, the cast throws and
                // the outer catch ends the whole scroll silently.
                if (current != null &&
                    ((CollectionView)GamesListControl.Items).Contains(current))
                {
                    target = current;
                }
                if (target == null)
                {
                    // The fallback takes the first running game in list order.
                    foreach (var item in GamesListControl.Items)
                    {
                        if (item is GameData g && g.IsRunning) { target = item; break; }
                    }
                }
                if (target == null) return;

                // First pass: framework's ScrollIntoView gets us roughly at
                // the right area (brings the row into the viewport).
                GamesListControl.ScrollIntoView(target);
                // Forces a layout pass so the container exists and its position is current before
                // the centring math below.
                GamesListControl.UpdateLayout();

                // Second pass: re-centre the row in the viewport. Falls
                // back silently if any of the pieces aren't found (e.g.
                // the row's container hasn't been generated).
                var viewer = FindScrollViewer(GamesListControl);
                var container = GamesListControl.ItemContainerGenerator.ContainerFromItem(target)
                                as ListBoxItem;
                // A zero ViewportHeight means the viewer has not been laid out yet, and the
                // centring would be meaningless.
                if (viewer != null && container != null && viewer.ViewportHeight > 0)
                {
                    // Get the row's Y relative to the viewport.
                    var rowPos = container.TransformToAncestor(viewer).Transform(new Point(0, 0));
                    // Worked example: offset 300, row Y 50, viewport 600, row 100 gives 300 + 50 -
                    // 250 = 100, which puts the row's middle at the viewport's middle.
                    var desiredOffset = viewer.VerticalOffset + rowPos.Y
                                        - (viewer.ViewportHeight - container.ActualHeight) / 2.0;
                    // Clamp + apply.
                    if (desiredOffset < 0) desiredOffset = 0;
                    // Clamped to the range 0 to ScrollableHeight, so the first and last rows
                    // settle as close to centre as the content allows.
                    if (desiredOffset > viewer.ScrollableHeight) desiredOffset = viewer.ScrollableHeight;
                    viewer.ScrollToVerticalOffset(desiredOffset);
                }
            }
            catch { }
        }

        /// <summary>
        /// Mounts the Now Playing strip into MainContentGrid, bound to the
        /// current NowPlayingVm. Idempotent.
        /// </summary>
        private void MountNowPlayingStrip()
        {
            // Idempotent: the first mount is kept. Because it also waits for the view model and
            // the host, an early call is a no-op and a later call can still mount.
            if (_nowPlayingStrip != null) return;
            if (NowPlayingVm == null) return;
            var host = MainContentGrid;
            if (host == null) return;

            // Top strip lives at the top of the content, 176 from the top,
            // stretched across the content area.
            var stripView = new NowPlayingStrip
            {
                DataContext = NowPlayingVm,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 176, 0, 0),
            };

            // Bind its Visibility to the vm's StripVisibility computed property.
            stripView.SetBinding(
                System.Windows.UIElement.VisibilityProperty,
                new System.Windows.Data.Binding("StripVisibility")
                {
                    Source = NowPlayingVm,
                    Mode = System.Windows.Data.BindingMode.OneWay,
                });

            // Z-index 60 places the strip above the rail card (55) in the same grid.
            System.Windows.Controls.Panel.SetZIndex(stripView, 60);
            host.Children.Add(stripView);
            _nowPlayingStrip = stripView;
        }

        /// <summary>
        /// Mounts the account-bar CONSOLE chip into the header ContentControl
        /// slot. The host's visibility is bound to the vm's
        /// AccountStripConsoleVisibility; the divider, which lives in XAML, is
        /// bound to AccountStripDividerVisibility. Idempotent.
        /// </summary>
        private void MountAccountBarConsoleChip()
        {
            // Like the other mounts, this keeps its first chip and needs both the view model and
            // the host slot.
            if (_accountBarConsoleChip != null) return;
            if (NowPlayingVm == null) return;
            var host = NowPlayingAccountConsoleHost;
            if (host == null) return;

            var chip = new NowPlayingConsoleChip
            {
                DataContext = NowPlayingVm,
            };
            host.Content = chip;

            // The binding is set on the host, not the chip, so the whole slot, padding included,
            // collapses with it.
            host.SetBinding(
                System.Windows.UIElement.VisibilityProperty,
                new System.Windows.Data.Binding("AccountStripConsoleVisibility")
                {
                    Source = NowPlayingVm,
                    Mode = System.Windows.Data.BindingMode.OneWay,
                });

            // The divider is its own element beside the host — bind it to the
            // divider policy.
            NowPlayingAccountConsoleDivider?.SetBinding(
                System.Windows.UIElement.VisibilityProperty,
                new System.Windows.Data.Binding("AccountStripDividerVisibility")
                {
                    Source = NowPlayingVm,
                    Mode = System.Windows.Data.BindingMode.OneWay,
                });
            _accountBarConsoleChip = chip;
        }

        /// <summary>
        /// Mounts the HUD pill into MainContentGrid, bound to NowPlayingVm. Idempotent in the same
        /// way as the other mounts.
        /// </summary>
        private void MountNowPlayingHudPill()
        {
            if (_nowPlayingHudPill != null) return;
            if (NowPlayingVm == null) return;
            var host = MainContentGrid;
            if (host == null) return;

            var hud = new NowPlayingHudPill
            {
                DataContext = NowPlayingVm,
            };
            // Bind Visibility to vm.HudPillVisibility.
            hud.SetBinding(
                System.Windows.UIElement.VisibilityProperty,
                new System.Windows.Data.Binding("HudPillVisibility")
                {
                    Source = NowPlayingVm,
                    Mode = System.Windows.Data.BindingMode.OneWay,
                });

            // The z-index is taken from UserActiveWindowMs; its value decides how the pill stacks
            // against the strip (60) and the rail card (55).
            System.Windows.Controls.Panel.SetZIndex(hud, UserActiveWindowMs);
            host.Children.Add(hud);
            _nowPlayingHudPill = hud;
        }

        /// <summary>
        /// Mounts the "Now Playing" rail card on demand in the top-right
        /// corner of the content. Idempotent.
        /// </summary>
        private void MountNowPlayingRailCard()
        {
            if (_nowPlayingRailCard != null) return;
            if (NowPlayingVm == null) return;
            var host = MainContentGrid;
            if (host == null) return;

            var rail = new NowPlayingRailCard
            {
                DataContext = NowPlayingVm,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 34, 20, 0),
            };
            rail.SetBinding(
                System.Windows.UIElement.VisibilityProperty,
                new System.Windows.Data.Binding("RailCardVisibility")
                {
                    Source = NowPlayingVm,
                    Mode = System.Windows.Data.BindingMode.OneWay,
                });
            // 55 keeps the rail card below the strip's 60.
            System.Windows.Controls.Panel.SetZIndex(rail, 55);
            host.Children.Add(rail);
            _nowPlayingRailCard = rail;
        }

        #endregion
    }
}
