/*
 * Shows a single topmost overlay window over the game that is in the foreground, and routes the
 * overlay view model's requests into flows that run in the main window. ToggleInstance either
 * closes the open overlay or runs several gates before opening a new one: a controller, a
 * foreground running game, and no exclusive fullscreen. It records the foreground game handle
 * before Show. During startup, SourceInitialized makes the window topmost without taking focus,
 * and Loaded sizes it to the game, keeps it on top and plays the intro animation. All closing goes
 * through AnimateOutAndClose, which runs once, stops the timers and closes after the OverlayOut
 * storyboard. OnClosed then disposes the view model, clears the static instance and runs any
 * action deferred in _afterClose. Almost every step swallows exceptions, so one failing call does
 * not stop the ones after it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Win32;
using EvmeRen.Models;
using EvmeRen.Services.Data;
using EvmeRen.Services.Core;
using EvmeRen.ViewModels.Overlay;

namespace EvmeRen.Views.Windows
{
    public partial class OverlayWindow : Window
    {
        /// <summary>
        /// Owner name given to OverlayCornerService.ReleaseCorner when the window closes.
        /// </summary>
        private const string OwnerKey = "overlay";

        /// <summary>
        /// The one open overlay. ToggleInstance sets it before Show and clears it if opening
        /// throws; OnClosed clears it only while it still points at the closing window.
        /// </summary>
        private static OverlayWindow? _instance;
        /// <summary>
        /// Created in the constructor and set to null after Dispose in OnClosed, so later handlers
        /// reach it through null-conditional access.
        /// </summary>
        private EvmeRen.ViewModels.Overlay.InGameOverlayViewModel? _vm;
        /// <summary>
        /// One-second topmost re-assert timer, stopped by AnimateOutAndClose and again by OnClosed.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _topmostTimer;
        /// <summary>
        /// Short fast timer started after load; see StartSurfaceBurst.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _surfaceBurstTimer;
        /// <summary>
        /// Set on the first call to AnimateOutAndClose, so repeated close requests play the out
        /// animation only once. These can come from Escape, CloseRequested, the game stopping or
        /// the request handlers.
        /// </summary>
        private bool _closing;

        /// <summary>
        /// Hwnd of the live overlay window (0 when none).
        /// </summary>
        public static nint CurrentHandle
        {
            // Returns zero when no overlay exists or the helper throws. WindowInteropHelper also
            // reports zero before the native window has been created.
            get
            {
                try
                {
                    var inst = _instance;
                    if (inst is null) return nint.Zero;
                    return new System.Windows.Interop.WindowInteropHelper(inst).Handle;
                }
                catch { return nint.Zero; }
            }
        }

        /// <summary>
        /// Handle of the game window, captured while it was still in the foreground.
        /// </summary>
        private nint _gameHwnd;

        /// <summary>True while the overlay accepts keyboard input.</summary>
        private bool _interactive;

        /// <summary>
        /// Deferred action invoked by <see cref="OnClosed"/> once the window has closed.
        /// </summary>
        private Action? _afterClose;

        /// <summary>
        /// Whether the conversation scroller should follow new content to the bottom; starts true
        /// so a freshly opened thread shows its latest messages.
        /// </summary>
        private bool _overlayStickToBottom = true;

        public OverlayWindow()
        {
            InitializeComponent();
            _vm = new EvmeRen.ViewModels.Overlay.InGameOverlayViewModel();
            DataContext = _vm;

            _vm.MarkCompleteRequested += OnMarkCompleteRequested;
            _vm.OpenGamePageRequested += OnOpenGamePageRequested;
            _vm.RetroMarkCompleteRequested += OnRetroMarkCompleteRequested;
            _vm.RetroJournalRequested += OnRetroJournalRequested;
            _vm.StickyNoteRequested += OnStickyNoteRequested;
            // The view model's close request goes straight to the animated close path rather than
            // calling Close.
            _vm.CloseRequested += AnimateOutAndClose;

            SourceInitialized += OnSourceInitialized;
            Loaded += OnLoaded;
            Closed += OnClosed;

            // Escape is caught at the tunnelling stage, so it closes the overlay before child
            // controls such as the composer text box see the key.
            PreviewKeyDown += Window_PreviewKeyDown;
        }

        /// <summary>
        /// Toggles the overlay: closes it when open, otherwise opens it over the running game.
        /// </summary>
        public static void ToggleInstance()
        {
            try
            {
                // A second toggle while an overlay exists closes it instead of opening another.
                if (_instance is not null)
                {
                    _instance.AnimateOutAndClose();
                    return;
                }

                var controller = App.Services?.GetService<OverlayWindowController>();
                if (controller is null) return;
                // Returns without opening or notifying when the controller rejects the current
                // spotlight state.
                if (!controller.CanShowForSpotlight(out var spotlight)) return;

                // When the foreground window is not a running game, only a notice is shown; the
                // toast's own failure is ignored.
                if (!controller.IsForegroundRunningGame())
                {
                    try
                    {
                        string shortcut = OverlayShortcutText.Format();
                        OverlayLaunchToastWindow.ShowNotice(
                            title: "Open your game first",
                            message: "The EvmeRen overlay only appears over your running game. Switch back to it, then press " + shortcut + ".");
                    }
                    catch { }
                    return;
                }

                // An exclusive-fullscreen game can't be drawn over from another window,
                // so don't open; tell the user once the game exits instead.
                if (GameWindowProbe.IsD3dExclusiveFullscreenActive())
                {
                    try
                    {
                        // The notice is queued through the watcher to appear after the game exits,
                        // and nothing happens if the watcher service is not registered.
                        EvmeRen.Services.Core.OverlayFullscreenWatcher? watcher = App.Services?.GetService<EvmeRen.Services.Core.OverlayFullscreenWatcher>();
                        string shortcut = OverlayShortcutText.Format();
                        watcher?.RunOnExit(() => OverlayLaunchToastWindow.ShowNotice(
                            title: "Overlay needs Borderless mode",
                            message: "This game is running in exclusive fullscreen, so the overlay can't draw over it. " +
                                     "Set the game's display mode to Borderless / Windowed Fullscreen, then press " + shortcut + " again.  (Click to dismiss)",
                            persistent: true));
                    }
                    catch { }
                    return;
                }

                // _instance is assigned before Show, so a toggle that arrives while the window is
                // still opening sees it and closes it.
                var w = new OverlayWindow();
                _instance = w;

                // Capture the game window while it is still in the foreground.
                w._gameHwnd = OverlayWindowInterop.GetForegroundWindowHandle();

                // Loaded is handled during Show and reads _gameHwnd in SizeToGameMonitor, so the
                // handle has to be stored before this call.
                w.Show();
            }
            catch
            {
                // A failed open leaves no registered instance, so the next toggle tries to open
                // again.
                _instance = null;
            }
        }

        private void OnSourceInitialized(object? sender, EventArgs e)
        {
            try
            {
                EvmeRen.Helpers.Win32.OverlayWindowInterop.MakeTopmostNoActivate(this);

                // Render the overlay surface in software.
                if (System.Windows.PresentationSource.FromVisual(this) is System.Windows.Interop.HwndSource src
                    && src.CompositionTarget is not null)
                {
                    // A failure to switch the render mode is ignored, so the timer setup below
                    // still runs.
                    try { src.CompositionTarget.RenderMode = System.Windows.Interop.RenderMode.SoftwareOnly; }
                    catch { }
                }

                // This DispatcherTimer constructor overload starts the timer at once. The callback
                // runs every second on the window's dispatcher until one of the close paths stops
                // it.
                _topmostTimer = new System.Windows.Threading.DispatcherTimer(
                    TimeSpan.FromSeconds(1),
                    System.Windows.Threading.DispatcherPriority.Normal,
                    (_, _) =>
                    {
                        try { EvmeRen.Helpers.Win32.OverlayWindowInterop.ReassertTopmost(this); } catch { }
                    },
                    Dispatcher);
            }
            catch { }
        }

        private void OnLoaded(object? sender, RoutedEventArgs e)
        {
            try
            {
                // Refresh the signed-in user's snapshot so level and title render.
                try
                {
                    var fetcher = App.Services?.GetService<EvmeRen.Services.Server.ServerMeFetcher>();
                    // Fire-and-forget: the task is discarded and not awaited, so Loaded carries on
                    // while the fetch runs.
                    _ = fetcher?.FetchAsync();
                }
                catch { }

                // A click into a text box switches the overlay to interactive mode.
                try
                {
                    PreviewMouseLeftButtonDown += OnOverlayPreviewMouseDown;
                }
                catch { }

                // Close when no game is running any more; follow the current game in the strip.
                if (_vm is not null)
                {
                    _vm.PropertyChanged += (_, args) =>
                    {
                        // When the view model reports that no game is running any more, the
                        // overlay closes itself. Any other CurrentGame change re-points the
                        // achievement strip.
                        if (args.PropertyName == nameof(InGameOverlayViewModel.IsAnyGameRunning)
                            && !_vm!.IsAnyGameRunning)
                        {
                            AnimateOutAndClose();
                        }
                        else if (args.PropertyName == nameof(InGameOverlayViewModel.CurrentGame))
                        {
                            try { OverlayAchievementStrip?.ShowGame(_vm?.CurrentGame); }
                            catch { }
                        }
                    };
                    // Initial fill of the strip; the handler above only covers later changes.
                    try { OverlayAchievementStrip?.ShowGame(_vm.CurrentGame); }
                    catch { }
                }

                // Needs _gameHwnd, which ToggleInstance sets before Show.
                SizeToGameMonitor();

                // Re-assert topmost once the window is laid out.
                try { OverlayWindowInterop.ReassertTopmost(this); } catch { }

                // Keep re-asserting topmost for the first couple of seconds.
                StartSurfaceBurst();

                // Retro mode takes keyboard focus right away for its composer.
                if (_vm?.IsRetro == true)
                {
                    // Unlike EnterInteractiveMode, the retro path takes focus without checking
                    // whether the overlay is covered.
                    try
                    {
                        OverlayWindowInterop.EnterInteractiveFocus(this);
                        _interactive = true;
                    }
                    catch { }
                    try { Activate(); } catch { }
                    try { Focus(); } catch { }
                }

                // If the OverlayIn resource is missing or is not a Storyboard, the window simply
                // appears without animation.
                try { ((System.Windows.Media.Animation.Storyboard)Resources["OverlayIn"]).Begin(this); } catch { }

                // Tell the user when the overlay ends up covered by another window.
                ScheduleOcclusionHint();

                // Paired with SignalOverlayForeground(false) in OnClosed.
                SignalOverlayForeground(true);
            }
            catch { }
        }

        /// <summary>
        /// A click into a text box switches the overlay to interactive mode and focuses the box.
        /// </summary>
        private void OnOverlayPreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // OriginalSource is often an inner element of the box, such as its text host, so
                // the search walks up from there.
                var tb = FindAncestorTextBox(e.OriginalSource as System.Windows.DependencyObject);
                if (tb is not null)
                {
                    EnterInteractiveMode();
                    tb.Focus();
                    Keyboard.Focus(tb);
                    // Re-apply the focus once pending input has been processed.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try { tb.Focus(); Keyboard.Focus(tb); }
                        catch { }
                    }), System.Windows.Threading.DispatcherPriority.Input);
                }
            }
            catch { }
        }

        /// <summary>
        /// Lets the overlay take keyboard input, unless it is covered by another window.
        /// </summary>
        private void EnterInteractiveMode()
        {
            // Already interactive: nothing to do.
            if (_interactive) return;
            try
            {
                var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                // A covered overlay keeps out of keyboard focus. If the occlusion probe itself
                // throws, execution falls through and focus is taken anyway.
                if (GameWindowProbe.IsWindowOccluded(hwnd)) return;
            }
            catch { }
            try
            {
                OverlayWindowInterop.EnterInteractiveFocus(this);
                _interactive = true;
            }
            catch { }
        }

        /// <summary>
        /// Clears the flag before the Win32 call, so a throwing ExitInteractiveFocus still leaves
        /// the overlay marked non-interactive. Focus is handed back to the game handle captured at
        /// open.
        /// </summary>
        private void ExitInteractiveMode()
        {
            if (!_interactive) return;
            _interactive = false;
            try { OverlayWindowInterop.ExitInteractiveFocus(this, _gameHwnd); }
            catch { }
        }

        /// <summary>
        /// Walks up the visual + logical tree from a clicked element to the nearest TextBox.
        /// </summary>
        private static System.Windows.Controls.TextBox? FindAncestorTextBox(System.Windows.DependencyObject? d)
        {
            // Climbs one parent per pass and returns the first TextBox found, or null at the root.
            while (d is not null)
            {
                if (d is System.Windows.Controls.TextBox tb) return tb;
                System.Windows.DependencyObject? parent = null;
                // VisualTreeHelper.GetParent throws for elements that are not visuals, such as
                // text elements; the exception is caught and the logical tree is tried instead.
                try { parent = System.Windows.Media.VisualTreeHelper.GetParent(d); } catch { }
                if (parent is null)
                {
                    try { parent = System.Windows.LogicalTreeHelper.GetParent(d); } catch { }
                }
                d = parent;
            }
            return null;
        }

        /// <summary>
        /// Re-asserts topmost every 120ms; stops after 16 ticks.
        /// </summary>
        private void StartSurfaceBurst()
        {
            try
            {
                // Tick counter captured by the closure: 16 ticks at 120 ms stop the timer after
                // about 1.9 seconds.
                int ticks = 0;
                // Send is the highest dispatcher priority, so these re-asserts run ahead of other
                // queued work while the game may still be pulling itself back on top.
                _surfaceBurstTimer = new System.Windows.Threading.DispatcherTimer(
                    TimeSpan.FromMilliseconds(120),
                    System.Windows.Threading.DispatcherPriority.Send,
                    (_, _) =>
                    {
                        try { OverlayWindowInterop.ReassertTopmost(this); } catch { }
                        if (++ticks >= 16)
                        {
                            try { _surfaceBurstTimer?.Stop(); } catch { }
                        }
                    },
                    Dispatcher);
                _surfaceBurstTimer.Start();
            }
            catch { }
        }

        /// <summary>
        /// After the open animation, tells the user once when the overlay is covered by another window.
        /// </summary>
        private void ScheduleOcclusionHint()
        {
            try
            {
                // Retro mode never shows the hint.
                if (_vm?.IsRetro == true) return;
                // Fires 2600 ms after Loaded, and the first tick stops the timer, so the check
                // runs at most once.
                var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2600) };
                timer.Tick += (_, _) =>
                {
                    try { timer.Stop(); } catch { }
                    try
                    {
                        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                        // Only hint when another window covers the overlay.
                        if (!GameWindowProbe.IsWindowOccluded(hwnd)) return;
                        var watcher = App.Services?.GetService<EvmeRen.Services.Core.OverlayFullscreenWatcher>();
                        string shortcut = OverlayShortcutText.Format();
                        // Same persistent notice as the exclusive-fullscreen branch in
                        // ToggleInstance, queued to show after the game exits.
                        watcher?.RunOnExit(() => OverlayLaunchToastWindow.ShowNotice(
                            title: "Overlay needs Borderless mode",
                            message: "This game is running in exclusive fullscreen, so the overlay can't draw over it. " +
                                     "Set the game's display mode to Borderless / Windowed Fullscreen, then press " + shortcut + " again.  (Click to dismiss)",
                            persistent: true));
                    }
                    catch { }
                };
                timer.Start();
            }
            catch { }
        }

        /// <summary>
        /// Size the overlay to the game window, or to the foreground monitor's working area
        /// when the game window is missing or too small.
        /// </summary>
        private void SizeToGameMonitor()
        {
            try
            {
                // The game rectangle is used only if it is non-empty and at least 200×200. For
                // example, a 150×800 game rectangle falls back to the monitor work area.
                var rawGame = GameWindowProbe.GetWindowRectPx(_gameHwnd);
                var raw = (rawGame != Rect.Empty && rawGame.Width >= 200 && rawGame.Height >= 200)
                    ? rawGame
                    : GameWindowProbe.GetForegroundMonitorWorkArea();

                var pxRect = raw;
                var src = System.Windows.PresentationSource.FromVisual(this);
                if (src?.CompositionTarget is { } t)
                {
                    // Converts device pixels to WPF units: at 150% scaling, a 1920×1080 pixel
                    // rectangle becomes 1280×720.
                    var dpiFromDev = t.TransformFromDevice;
                    var tl = dpiFromDev.Transform(new Point(raw.Left, raw.Top));
                    var br = dpiFromDev.Transform(new Point(raw.Right, raw.Bottom));
                    pxRect = new Rect(tl, br);
                }

                // Checked again after conversion; a result under 200 in either direction leaves
                // the window at its XAML size.
                if (pxRect.Width < 200 || pxRect.Height < 200) return;

                // Max sizes are set alongside Width and Height so layout cannot grow the overlay
                // past the game or monitor bounds.
                MaxWidth = pxRect.Width;
                MaxHeight = pxRect.Height;
                Width = pxRect.Width;
                Height = pxRect.Height;
                Left = pxRect.Left;
                Top = pxRect.Top;
            }
            catch { }
        }

        private async void OnMarkCompleteRequested(GameData game)
        {
            try
            {
                if (game is null) return;
                // Metadata is ensured before the mapper reads the game, so the seeded completion
                // record starts from that data.
                await CompletionMetadataEnsurer.EnsureAsync(game);
                var seeded = LibraryGameToCompletedMapper.FromGameData(game);
                // The overlay is passed as owner of the completion flow, and the library game
                // travels with it.
                await CompletionFlowHelper.RunMarkCompleteFlowAsync(seeded, this, library: game);
            }
            catch { }
        }

        private async void OnRetroMarkCompleteRequested(EvmeRen.Models.Retro.RetroGame rg)
        {
            try
            {
                if (rg is null) return;
                var seeded = LibraryGameToCompletedMapper.FromRetroGame(rg);
                await CompletionFlowHelper.RunMarkCompleteFlowAsync(seeded, this, retroGame: rg);
            }
            catch { }
        }

        private async void OnRetroJournalRequested(EvmeRen.Models.Retro.RetroGame rg)
        {
            try
            {
                if (rg is null) return;

                // Check access and the entry cap before charging the fee.
                if (!await JournalAccessGate.EnsureUnlockedAsync()) { AnimateOutAndClose(); return; }
                var journalSvcForCap = App.Services?.GetService<EvmeRen.Services.Career.JournalService>();
                if (journalSvcForCap is not null)
                {
                    var jdata = await journalSvcForCap.LoadAsync();
                    // The cap is checked against the current entry count before the fee, so a
                    // refused entry is never charged.
                    if (!EvmeRen.Helpers.ProContentLimitGate.EnsureCanAdd(jdata.Entries.Count)) return;
                }
                if (!await EvmeRen.Services.Economy.ActionFeeService.TryChargeAsync(
                        EvmeRen.Services.Economy.ActionFeeService.CreateJournalEntry,
                        "create_journal_entry", "New journal entry"))
                {
                    return;
                }

                // Only a MainWindow can host the journal; with any other main window, the fee is
                // charged but no entry is added.
                var main = System.Windows.Application.Current?.MainWindow;
                if (main is MainWindow mw)
                {
                    mw.Activate();
                    // The journal page is opened and loaded before the entry is added, so
                    // JournalPageContent exists for the check below.
                    mw.Journal_Click(this, new RoutedEventArgs());
                    mw.EnsureJournalPageLoaded();
                    var journalSvc = App.Services.GetService<EvmeRen.Services.Career.JournalService>();
                    if (journalSvc is not null && mw.JournalPageContent is not null)
                    {
                        // The entry gets the retro game's title and an empty body.
                        await journalSvc.AddEntryAsync(rg.Title, string.Empty);
                        // Re-raises Loaded on the journal page via its dispatcher so its Loaded
                        // handlers run again after the new entry exists.
                        await mw.JournalPageContent.Dispatcher.InvokeAsync(
                            () => mw.JournalPageContent.RaiseEvent(new RoutedEventArgs(FrameworkElement.LoadedEvent)));
                    }
                }
            }
            catch (Exception ex)
            {
                EvmeRen.Helpers.CrashLogger.Breadcrumb("OnRetroJournalRequested (suppressed): " + ex.Message);
            }
            // Reached after the full flow or after an exception, but not after the early returns
            // above.
            AnimateOutAndClose();
        }

        /// <summary>
        /// Creates a sticky note for the game and opens it once this window has
        /// animated out and closed (see <see cref="OnClosed"/>).
        /// </summary>
        private async void OnStickyNoteRequested(string gameTitle)
        {
            try
            {
                var svc = App.Services?.GetService<EvmeRen.Services.Social.StickyNoteService>();
                var mgr = App.Services?.GetService<EvmeRen.Services.Social.StickyNoteWindowManager>();
                if (svc is null || mgr is null)
                {
                    AnimateOutAndClose();
                    return;
                }

                // Cap gate first—a refused note mustn't be charged.
                var stickyData = await svc.LoadAsync();
                // Returning here leaves the overlay open with no note and no charge.
                if (!EvmeRen.Helpers.ProContentLimitGate.EnsureCanAdd(stickyData.Notes.Count)) return;

                if (!await EvmeRen.Services.Economy.ActionFeeService.TryChargeAsync(
                        EvmeRen.Services.Economy.ActionFeeService.CreateStickyNote,
                        "sticky_create", "Created sticky note"))
                {
                    return; // refused/cancelled → don't create
                }
                // Created only after the fee has succeeded.
                var note = await svc.AddNoteAsync(gameTitle);

                // Position at the top-right corner of the screen.
                PositionNoteTopRight(note);

                // Open the note only after this window has closed.
                _afterClose = () =>
                {
                    // The returned task is not awaited; only exceptions thrown synchronously are
                    // caught.
                    try { mgr.OpenNoteAsync(note, true); }
                    catch { }
                };

                // Closing runs _afterClose from OnClosed.
                AnimateOutAndClose();
            }
            catch (Exception ex)
            {
                EvmeRen.Helpers.CrashLogger.Breadcrumb("OnStickyNoteRequested (suppressed): " + ex.Message);
                // Even after a failure the overlay still closes, which drops any note that was not
                // opened.
                try { AnimateOutAndClose(); } catch { }
            }
        }

        /// <summary>
        /// Places a newly-created sticky note in the top-right corner of the
        /// primary monitor's work area, with a margin.
        /// </summary>
        private static void PositionNoteTopRight(EvmeRen.Models.StickyNote note)
        {
            try
            {
                // SystemParameters.WorkArea is the primary monitor's work area in WPF units. With
                // Right 1920 and the default width, X = 1920 − 220 − 28 − 24 = 1648.
                var work = System.Windows.SystemParameters.WorkArea;
                // A note with no positive width is placed as if it were 220 wide.
                double noteW = note.Width > 0 ? note.Width : 220;
                const double margin = 24;
                note.X = work.Right - noteW - 28 - margin;
                note.Y = work.Top + margin;
            }
            catch { }
        }

        /// <summary>
        /// Reads the thread from the current DataContext, so it is null once the view model is gone
        /// or not an overlay view model.
        /// </summary>
        private EvmeRen.ViewModels.Social.ConversationViewModel? OverlayConversation
            => (DataContext as InGameOverlayViewModel)?.OverlayThread;

        private void OverlayThreadScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (sender is not ScrollViewer sv) return;
            // An unchanged extent means the user scrolled, so sticking is recomputed with a
            // one-unit tolerance. With ScrollableHeight 500, an offset of 499.5 keeps it true and
            // 480 turns it off.
            if (e.ExtentHeightChange == 0)
                _overlayStickToBottom = sv.VerticalOffset >= sv.ScrollableHeight - 1;
            else if (_overlayStickToBottom)
                sv.ScrollToBottom();
            // Distance from bottom is reported on every scroll change; for example, 500 − 480
            // gives 20.
            OverlayConversation?.ReportScrollDistanceFromBottom(sv.ScrollableHeight - sv.VerticalOffset);
        }

        /// <summary>
        /// Key handling for the composer is delegated to the shared handler.
        /// </summary>
        private async void OverlayComposer_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            await EvmeRen.Helpers.Social.ComposerKeyHandler.HandleAsync(sender, e);
        }

        private void OverlayComposerEmoji_Click(object sender, RoutedEventArgs e)
            => EvmeRen.Helpers.Social.ComposerEmojiInserter.OpenFromButton(sender);

        private async void OverlayImageAttach_Click(object sender, RoutedEventArgs e)
        {
            // The conversation is resolved from the button itself rather than from
            // OverlayConversation.
            var convo = EvmeRen.Helpers.Social.ComposerKeyHandler.ResolveConversation(sender);
            await EvmeRen.Helpers.Social.DmImageComposer.PickAndSendAsync(convo);
        }

        private void OverlayJumpToLatest_Click(object sender, RoutedEventArgs e)
        {
            // Re-enables sticking so later messages keep the view at the bottom.
            _overlayStickToBottom = true;
            OverlayThreadScroll?.ScrollToBottom();
            OverlayConversation?.NotifyJumpedToLatest();
        }

        /// <summary>
        /// Shows the game's page in the main window, then closes the overlay even when the game is
        /// null or the main window is not a MainWindow.
        /// </summary>
        private void OnOpenGamePageRequested(GameData game)
        {
            try
            {
                if (game is not null && System.Windows.Application.Current?.MainWindow is MainWindow mw)
                {
                    mw.Activate();
                    mw.PopulateDetailPanel(game);
                }
            }
            catch { }
            AnimateOutAndClose();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                AnimateOutAndClose();
            }
        }

        /// <summary>
        /// Bubbling-stage Escape handler that acts only when nothing has marked the key handled.
        /// The preview handler normally handles Escape first, and _closing blocks a second close
        /// anyway.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape && !e.Handled)
            {
                e.Handled = true;
                AnimateOutAndClose();
            }
        }

        private void AnimateOutAndClose()
        {
            if (_closing) return;
            _closing = true;
            // Focus goes back to the game before the out animation starts, not after it ends.
            ExitInteractiveMode();
            try { _topmostTimer?.Stop(); } catch { }
            try { _surfaceBurstTimer?.Stop(); } catch { }
            try
            {
                var outStoryboard = (System.Windows.Media.Animation.Storyboard)Resources["OverlayOut"];
                // Close waits for the storyboard to complete. If the resource is missing or the
                // cast fails, the catch below closes immediately instead.
                outStoryboard.Completed += (_, _) =>
                {
                    try { Close(); } catch { }
                };
                outStoryboard.Begin(this);
            }
            catch
            {
                try { Close(); } catch { }
            }
        }

        private void OnClosed(object? sender, EventArgs e)
        {
            // Also runs when the window is closed without AnimateOutAndClose, so it repeats the
            // same focus and timer teardown.
            try { SignalOverlayForeground(false); } catch { }
            try { ExitInteractiveMode(); } catch { }
            try { _topmostTimer?.Stop(); } catch { }
            try { _surfaceBurstTimer?.Stop(); } catch { }
            // Disposed and then nulled, so later view-model callbacks and OverlayConversation find
            // nothing to act on.
            try { _vm?.Dispose(); } catch { }
            _vm = null;
            try
            {
                App.Services?.GetService<EvmeRen.Services.Core.OverlayCornerService>()?.ReleaseCorner(OwnerKey);
            }
            catch { }
            // The reference check keeps a newer overlay registered if one already replaced this
            // window.
            if (ReferenceEquals(_instance, this)) _instance = null;
            try
            {
                // The action is taken and cleared before it runs, so it can run only once.
                var after = _afterClose;
                _afterClose = null;
                after?.Invoke();
            }
            catch { }
        }

        /// <summary>
        /// Passes the spotlight game id when the overlay gains the foreground, and an empty id when
        /// it loses it.
        /// </summary>
        private static void SignalOverlayForeground(bool focused)
        {
            try
            {
                var coordinator = App.Services?.GetService<GameSessionCoordinator>();
                if (coordinator is null) return;
                coordinator.SetOverlayForeground(focused ? coordinator.SpotlightGameId : string.Empty, focused);
            }
            catch { }
        }
    }
}
