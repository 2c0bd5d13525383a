/*
 * Shows a removal toast anchored to the bottom-right of the main window's MainContentGrid. Show
 * checks the library preference, defers while PopupTrafficController is busy, and then builds the
 * toast on the UI dispatcher. Every live toast is kept in the static _active list, and Reposition
 * stacks the list bottom-up. On Loaded the toast fills in its name and cover, shows Undo when a
 * callback was given, slides in and starts an auto-dismiss timer that hovering pauses. Dismiss
 * plays the slide-out animation; its Completed event, or an immediate fallback, calls Remove,
 * which takes the toast out of the list and the grid and restacks the rest.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Animation;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Models;

namespace EvmeRen.Controls
{
    /// <summary>
    /// (i-low-notif-045) Transient confirmation toast shown when a game that
    /// reached Completed is removed from the library. Shows the game's cover
    /// (or its initial), its name, an optional Undo action and Close. Toasts
    /// stack bottom-up in the main window's notification column.
    /// </summary>
    public partial class CompletedRemovedToast : UserControl
    {
        // ── tiny static stack coordinator (bottom-up) ─────────────────
        private static readonly List<CompletedRemovedToast> _active = new();
        /// <summary>
        /// Guards _active, which all toasts share.
        /// </summary>
        private static readonly object _lock = new();
        /// <summary>
        /// Vertical gap in pixels between stacked toasts.
        /// </summary>
        private const int Spacing = 10;

        private readonly GameData _game;
        private readonly Action? _onUndo;
        private Storyboard? _slideIn = null;
        private Storyboard? _slideOut = null;
        /// <summary>
        /// A fresh timer is created on each restart, and null means none is running.
        /// </summary>
        private DispatcherTimer? _autoDismiss;
        /// <summary>
        /// Makes Dismiss run only once, and stops MouseLeave from restarting the timer after
        /// closing has begun.
        /// </summary>
        private bool _closing;

        /// Undo stays on screen a little longer than the passive
        /// confirmation so the user has time to read and click it.
        private const int AutoDismissSeconds = 5;
        private const int UndoDismissSeconds = 12;

        private CompletedRemovedToast(GameData game, Action? onUndo)
        {
            InitializeComponent();

            // 380x152 is the 1.0 design size.
            Width = ToastCardMetrics.ScaledWidth(380, 152);

            _game = game;
            _onUndo = onUndo;
            _slideIn  = (Storyboard)FindResource("SlideInAnimation");
            _slideOut = (Storyboard)FindResource("SlideOutAnimation");
            // The toast leaves the grid only when the slide-out finishes, unless Dismiss falls
            // back to calling Remove directly.
            _slideOut.Completed += (_, _) => Remove();
            // Scales the slide distances to the actual width; for example, a width of 475 gives a
            // factor of 1.25.
            double scale = Width / 380.0;
            SmoothMotion.ScaleTravel(_slideIn, scale);
            SmoothMotion.ScaleTravel(_slideOut, scale);

            Loaded += OnLoaded;
            MouseEnter += (_, _) => StopAutoDismiss();
            // Leaving restarts the full interval, not the time that was left.
            MouseLeave += (_, _) => { if (!_closing) RestartAutoDismiss(); };
        }

        // ── Public: show a removal confirmation for a Completed game ─

        public static void Show(GameData game, Action? onUndo = null)
        {
            if (game == null) return;
            // Respect the user's library-notification preference.
            if (!ToastPreferences.IsEnabled("Library")) return;

            // Only one small popup at a time: defer until clear.
            if (EvmeRen.Services.Core.PopupTrafficController.IsBusy)
            {
                // The whole Show call is queued again, so the preference and busy checks run once
                // more when the queue clears.
                EvmeRen.Services.Core.PopupTrafficController.RunWhenClear(() => Show(game, onUndo));
                return;
            }

            try
            {
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        if (Application.Current.MainWindow is not MainWindow main) return;
                        if (main.MainContentGrid == null) return;

                        var toast = new CompletedRemovedToast(game, onUndo);
                        // It is added before Reposition; it is not loaded yet, so its slot uses
                        // the 84 px fallback height.
                        lock (_lock) { _active.Add(toast); }

                        // Anchor to the grid's bottom-right via Margin.
                        toast.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                        toast.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;

                        // Detach from any previous host before re-parenting.
                        if (toast.Parent is Panel oldPanel) oldPanel.Children.Remove(toast);
                        main.MainContentGrid.Children.Add(toast);

                        Reposition();
                    }
                    catch { /* best-effort */ }
                });
            }
            catch { /* dispatcher gone at shutdown */ }
        }

        // ── Lifecycle ────────────────────────────────────────────────

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // A blank name shows the localized "This game" text instead.
                NameText.Text = string.IsNullOrWhiteSpace(_game.Name)
                    ? LocalizationManager.Tr("This game") : _game.Name;

                LoadCover();

                if (_onUndo != null && UndoButton != null)
                    UndoButton.Visibility = Visibility.Visible;

                // Runs again now that ActualHeight is real, replacing the fallback height used at
                // insertion.
                Reposition();

                SmoothMotion.PlayEntrance(ToastBorder, _slideIn);
                RestartAutoDismiss();
            }
            catch { }
        }

        private void LoadCover()
        {
            // Tries the row thumbnail, then the cover, then the header, taking the first that
            // exists as a local file.
            string? path = FirstUsable(_game.RowThumbnailPath, _game.CoverImagePath, _game.HeaderImagePath);
            if (!string.IsNullOrWhiteSpace(path))
            {
                var bmp = GatedBitmap.FromUri(path, 96);
                // When no image can be loaded, the fallback shows the name's first character
                // instead.
                if (bmp != null) { CoverImage.Source = bmp; return; }
            }

            CoverImage.Visibility = Visibility.Collapsed;
            CoverFallback.Visibility = Visibility.Visible;
            string name = _game.Name ?? "";
            CoverFallbackText.Text = string.IsNullOrWhiteSpace(name)
                ? "?" : char.ToUpperInvariant(name.Trim()[0]).ToString();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            Dismiss();
        }

        private void UndoButton_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            // Any exception thrown by the undo callback is caught, and the toast still closes.
            try { _onUndo?.Invoke(); } catch { }
            Dismiss();
        }

        private void Dismiss()
        {
            if (_closing) return;
            _closing = true;
            try { _autoDismiss?.Stop(); } catch { }
            // Play returning false means no Completed event will come, so the toast is removed at
            // once.
            if (!SmoothMotion.Play(ToastBorder, _slideOut)) Remove();
        }

        private void RestartAutoDismiss()
        {
            StopAutoDismiss();
            try
            {
                // A toast offering Undo stays for 12 seconds, and one without it for 5.
                int seconds = _onUndo != null ? UndoDismissSeconds : AutoDismissSeconds;
                _autoDismiss = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
                // The timer is stopped first, so each timer fires at most once.
                _autoDismiss.Tick += (_, _) => { try { StopAutoDismiss(); Dismiss(); } catch { } };
                _autoDismiss.Start();
            }
            catch { }
        }

        private void StopAutoDismiss()
        {
            try { _autoDismiss?.Stop(); } catch { }
            _autoDismiss = null;
        }

        // ── Removal & bottom-up stacking ────────────────────────────

        private void Remove()
        {
            try
            {
                lock (_lock) { _active.Remove(this); }

                // Removes the toast only if it is still a child, so a second Remove just drops it
                // from the list and restacks.
                if (Application.Current.MainWindow is MainWindow main &&
                    main.MainContentGrid?.Children.Contains(this) == true)
                    main.MainContentGrid.Children.Remove(this);

                Reposition();
            }
            catch { }
        }

        /// <summary>
        /// Walks _active in insertion order, so the oldest toast sits lowest. Example: the first
        /// toast, loaded at 152 px, gets a bottom margin of 20, and the next gets 20 + 152 + 10 =
        /// 182; a toast that is not yet loaded takes 84 + 10 in place of its height.
        /// </summary>
        private static void Reposition()
        {
            lock (_lock)
            {
                double accumulatedHeight = 0;
                foreach (var toast in _active)
                {
                    toast.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                    toast.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
                    toast.Margin = new Thickness(0, 0, 20, 20 + accumulatedHeight);
                    accumulatedHeight += (toast.IsLoaded ? toast.ActualHeight : 84) + Spacing;
                }
            }
        }

        // ── Helpers ──────────────────────────────────────────────────

        private static string? FirstUsable(params string?[] paths)
        {
            foreach (var p in paths)
            {
                if (string.IsNullOrWhiteSpace(p)) continue;
                // Pack resource URIs are skipped; only paths that File.Exists confirms are
                // returned.
                if (p.StartsWith("pack:", StringComparison.OrdinalIgnoreCase)) continue;
                try { if (System.IO.File.Exists(p)) return p; } catch { }
            }
            return null;
        }
    }
}
