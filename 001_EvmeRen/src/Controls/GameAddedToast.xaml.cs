/*
 * Shows a bottom-right toast in the main window's MainContentGrid for a game. The header is
 * replaced when metadata fetching finishes. Show drops null games and toasts with the "Library"
 * preference off, and defers through PopupTrafficController while a popup is busy. It then creates
 * the toast on the dispatcher, adds it to the shared _active list under _lock and restacks. On
 * Loaded each toast fills its text and cover, plays its slide-in and starts a 5-second dismiss
 * timer that pauses while the pointer is over it. Dismiss plays the slide-out, whose Completed
 * handler calls Remove to take the toast out of the list and the grid and restack the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using EvmeRen.Views.Dialogs;

namespace EvmeRen.Controls
{
    // Small bottom-right toast shown when a game is added to the library. Clicking anywhere
    // on it (except the X) opens the new game's details popup and dismisses the toast.
    public partial class GameAddedToast : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Toasts on screen in the order they were added. Reposition stacks them upward in this
        /// order, so the oldest sits lowest.
        /// </summary>
        private static readonly List<EvmeRen.Controls.GameAddedToast> _active = new List<EvmeRen.Controls.GameAddedToast>();
        private static readonly object _lock = new object();
        /// <summary>
        /// Vertical gap between stacked toasts, in device-independent units.
        /// </summary>
        private const int Spacing = 10;
        private const int AutoDismissSeconds = 5;

        private readonly EvmeRen.Models.GameData _game;
        private readonly string _headerOverride;
        private System.Windows.Threading.DispatcherTimer _autoDismiss;
        /// <summary>
        /// Set once Dismiss starts. It blocks a second Dismiss and stops MouseLeave from restarting
        /// the timer during the exit animation.
        /// </summary>
        private bool _closing;
        private Storyboard _slideIn;
        private Storyboard _slideOut;

        private GameAddedToast(EvmeRen.Models.GameData game, string headerOverride)
        {
            InitializeComponent();
            Width = EvmeRen.Helpers.ToastCardMetrics.ScaledWidth(380d, 152d);
            _game = game;
            _headerOverride = headerOverride;
            _slideIn = (Storyboard)FindResource("SlideInAnimation");
            _slideOut = (Storyboard)FindResource("SlideOutAnimation");
            // Removal waits for the slide-out to finish; Dismiss removes the toast directly if the
            // animation does not play.
            _slideOut.Completed += (s, e) => { try { Remove(); } catch { } };
            // Scale the slide travel with the card so entrance/exit distance matches the render scale.
            double toastScale = Width / 380d;
            EvmeRen.Helpers.Animation.SmoothMotion.ScaleTravel(_slideIn, toastScale);
            EvmeRen.Helpers.Animation.SmoothMotion.ScaleTravel(_slideOut, toastScale);
            Loaded += OnLoaded;
            ToastBorder.MouseLeftButtonUp += OnToastClicked;
            MouseEnter += (s, e) => StopAutoDismiss();
            // Leaving starts a new full 5-second countdown rather than resuming the old one.
            MouseLeave += (s, e) => { if (!_closing) RestartAutoDismiss(); };
        }

        public static void Show(EvmeRen.Models.GameData game)
        {
            Show(game, null);
        }

        // Queued "Fetching Metadata Complete" confirmation (shown after a mass add finishes the
        // metadata pipeline). Uses its own header text instead of the "Added to library" header.
        public static void ShowMetadataComplete(EvmeRen.Models.GameData game)
        {
            Show(game, Helpers.Localization.LocalizationManager.Tr("Fetching Metadata Complete"));
        }

        private static void Show(EvmeRen.Models.GameData game, string headerOverride)
        {
            if (game == null) return;
            if (!Helpers.ToastPreferences.IsEnabled("Library")) return;
            // Popup-traffic control: don't stack this toast on top of an open popup card (e.g. the
            // entry silently added while the player is editing/playing another game). Hold it and
            // show the moment that popup closes, so it always arrives at normal size in the corner.
            if (Services.Core.PopupTrafficController.IsBusy)
            {
                // The deferred call runs every check again, so it waits again if another popup is
                // busy by then.
                Services.Core.PopupTrafficController.RunWhenClear(() => Show(game, headerOverride));
                return;
            }
            try
            {
                (System.Windows.Application.Current)?.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        // Without a MainWindow that has its grid, the toast is silently not shown.
                        if (System.Windows.Application.Current.MainWindow is not MainWindow mw ||
                            mw.MainContentGrid == null) return;
                        var toast = new GameAddedToast(game, headerOverride);
                        lock (_lock) { _active.Add(toast); }
                        toast.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                        toast.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
                        if (toast.Parent is Panel oldParent) oldParent.Children.Remove(toast);
                        mw.MainContentGrid.Children.Add(toast);
                        // The new toast is not loaded yet, so its height is estimated; OnLoaded
                        // restacks once its real height is known.
                        Reposition();
                    }
                    catch { }
                });
            }
            catch { }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                NameText.Text = string.IsNullOrWhiteSpace(_game.Name) ? Helpers.Localization.LocalizationManager.Tr("New game") : _game.Name;
                SubText.Text = string.IsNullOrWhiteSpace(_game.Platform)
                    ? Helpers.Localization.LocalizationManager.Tr("Tap for details")
                    : _game.PlatformPillLabel + " • " + Helpers.Localization.LocalizationManager.Tr("Tap for details");
                if (!string.IsNullOrWhiteSpace(_headerOverride)) HeaderTextText.Text = _headerOverride;
                LoadCover();
                Reposition();
                Helpers.Animation.SmoothMotion.PlayEntrance(ToastBorder, _slideIn);
                RestartAutoDismiss();
            }
            catch { }
        }

        private void LoadCover()
        {
            // Prefers the row thumbnail, then the cover, then the header image.
            var path = FirstUsable(_game.RowThumbnailPath, _game.CoverImagePath, _game.HeaderImagePath);
            if (!string.IsNullOrWhiteSpace(path))
            {
                var bmp = Helpers.Imaging.GatedBitmap.FromUri(path, 96, 0);
                // A null bitmap falls through to the letter fallback.
                if (bmp != null) { CoverImage.Source = bmp; return; }
            }
            CoverImage.Visibility = System.Windows.Visibility.Collapsed;
            CoverFallback.Visibility = System.Windows.Visibility.Visible;
            var name = _game.Name ?? "";
            // For example, "  zelda" gives "Z", and a blank name gives "?".
            CoverFallbackText.Text = string.IsNullOrWhiteSpace(name) ? "?" : char.ToUpperInvariant(name.Trim()[0]).ToString();
        }

        private void OnToastClicked(object sender, MouseButtonEventArgs e)
        {
            // Clicks that come from inside the close button are left to CloseButton_Click.
            if (e.OriginalSource is DependencyObject src && IsWithinClose(src)) return;
            try
            {
                var details = new GameDetailsDialog(_game);
                if (System.Windows.Application.Current.MainWindow is MainWindow owner)
                {
                    try { details.Owner = owner; } catch { }
                }
                // ShowDialog blocks until the details window closes, so the toast is dismissed
                // afterwards. Dismiss also runs if opening the dialog fails.
                details.ShowDialog();
            }
            catch { }
            Dismiss();
        }

        /// <summary>
        /// Walks visual parents only, up to the root.
        /// </summary>
        private bool IsWithinClose(DependencyObject node)
        {
            while (node != null)
            {
                if (ReferenceEquals(node, CloseButton)) return true;
                node = System.Windows.Media.VisualTreeHelper.GetParent(node);
            }
            return false;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Marked handled so the click does not bubble further.
            e.Handled = true;
            Dismiss();
        }

        private void Dismiss()
        {
            if (_closing) return;
            _closing = true;
            try { _autoDismiss?.Stop(); } catch { }
            // When Play returns false, no Completed handler will fire, so the toast is removed
            // here.
            if (!EvmeRen.Helpers.Animation.SmoothMotion.Play(ToastBorder, _slideOut)) Remove();
        }

        private void RestartAutoDismiss()
        {
            StopAutoDismiss();
            try
            {
                // A fresh timer is created on each restart after the old one is stopped and
                // released.
                _autoDismiss = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(AutoDismissSeconds) };
                _autoDismiss.Tick += (s, ev) =>
                {
                    // Stopping first makes the tick fire only once.
                    try { StopAutoDismiss(); Dismiss(); } catch { }
                };
                _autoDismiss.Start();
            }
            catch { }
        }

        private void StopAutoDismiss()
        {
            try { _autoDismiss?.Stop(); } catch { }
            _autoDismiss = null;
        }

        private void Remove()
        {
            try
            {
                // Removing from the list first means the Reposition below stacks only the toasts
                // that remain.
                lock (_lock) { _active.Remove(this); }
                if (System.Windows.Application.Current.MainWindow is MainWindow mw &&
                    mw.MainContentGrid?.Children.Contains(this) == true)
                    mw.MainContentGrid.Children.Remove(this);
                Reposition();
            }
            catch { }
        }

        private static void Reposition()
        {
            lock (_lock)
            {
                double bottom = 0;
                foreach (var t in _active)
                {
                    t.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                    t.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
                    t.Margin = new Thickness(0, 0, 20, 20 + bottom);
                    // A toast that is not loaded counts as 84 units. With two loaded toasts 80
                    // high, the bottom margins are 20 and then 20 + 90 = 110.
                    bottom += (t.IsLoaded ? t.ActualHeight : 84) + Spacing;
                }
            }
        }

        private static string FirstUsable(params string[] paths)
        {
            foreach (var p in paths)
            {
                if (string.IsNullOrWhiteSpace(p)) continue;
                // Pack URIs are skipped because File.Exists cannot check them. An exception from
                // File.Exists just skips that path.
                if (p.StartsWith("pack:", StringComparison.OrdinalIgnoreCase)) continue;
                try { if (File.Exists(p)) return p; } catch { }
            }
            return null;
        }
    }
}
