using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using EvmeRen.Commands;
using EvmeRen.Controls.Speedrun;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.Win32;
using EvmeRen.Models;
using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Speedrun;
using EvmeRen.Views.Dialogs;
using EvmeRen.ViewModels.Speedrun;
using EvmeRen.ViewModels.Stream;

namespace EvmeRen.Views.Pages
{
    public partial class StreamPage : System.Windows.Controls.UserControl, IRecordHotkeySurface
    {
        private readonly StreamPageViewModel _vm;
        private bool _mainWindowHooked;

        // ────────── Record hotkey (shared toggle) ──────────

        private void InitRecordHotkey()
        {
            RefreshRecordHotkeyHint();

            Loaded += delegate
            {
                RecordHotkeyRouter.Register(this);
                // Removing before adding keeps the handler attached once, even when the page is
                // loaded again without an Unloaded in between.
                RecordHotkeyPreferences.Changed -= OnRecordHotkeyPrefsChanged;
                RecordHotkeyPreferences.Changed += OnRecordHotkeyPrefsChanged;
                RefreshRecordHotkeyHint();
            };
            Unloaded += delegate
            {
                RecordHotkeyPreferences.Changed -= OnRecordHotkeyPrefsChanged;
                // Unregistering while a session runs would leave the hotkey unable to stop it.
                if (!IsRecordingNow)
                    RecordHotkeyRouter.Unregister(this);
                // While recording the hotkey stays routed so the session can still be stopped
                // after the user navigates away.
            };
            LocalizationRefresh.OnLanguageChanged(this, RefreshRecordHotkeyHint);
        }

        private void OnRecordHotkeyPrefsChanged()
        {
            // The preferences event can be raised off the UI thread, and the hint TextBlock may
            // only be touched on the dispatcher thread.
            if (Dispatcher.CheckAccess())
                RefreshRecordHotkeyHint();
            else
            {
                // A failed dispatch only leaves the hint stale, so it is ignored.
                try { Dispatcher.BeginInvoke((Action)RefreshRecordHotkeyHint); } catch { }
            }
        }

        private void RefreshRecordHotkeyHint()
        {
            try
            {
                // The method also runs from InitRecordHotkey, and the hint is null if the named
                // element is missing from the markup.
                if (RecordHotkeyHint == null)
                    return;

                string combo = SpeedrunHotkeyText.Describe(RecordHotkeyPreferences.ShortcutModifiers,
                    RecordHotkeyPreferences.ShortcutVk);
                RecordHotkeyHint.Text = string.Format(LocalizationManager.Tr("Hotkey: {0}"), combo);
            }
            catch { }
        }

        /// <summary>True while the Stream page is visible.</summary>
        public bool IsRecordActive
        {
            get { return IsVisible; }
        }

        /// <summary>True while the VM's recording session is actually running.</summary>
        public bool IsRecordingNow
        {
            get { return _vm?.IsRecording ?? false; }
        }

        /// <summary>
        /// Toggles a recording session by executing the view model's record command. Routed here by
        /// <see cref="RecordHotkeyRouter"/> when the configured shortcut is pressed.
        /// </summary>
        public void ToggleRecord()
        {
            try
            {
                ICommand cmd = _vm?.RecordCommand;
                // CanExecute is checked first so the hotkey follows the same enabled rule as the
                // bound Record button.
                if (cmd != null && cmd.CanExecute(null)) cmd.Execute(null);
            }
            catch { }
        }

        // ────────── Live game mirror ──────────

        private readonly DwmThumbnail _mirror = new DwmThumbnail();

        private readonly DwmThumbnail _gameMirror = new DwmThumbnail();
        /// <summary>
        /// 400 ms polling keeps the mirror aligned with layout moves that raise no window event,
        /// such as the preview scrolling inside the page.
        /// </summary>
        private readonly DispatcherTimer _previewSyncTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };

        public StreamPage()
        {
            InitializeComponent();

            _vm = new StreamPageViewModel();
            _vm.NotificationRequested += OnNotificationRequested;
            _vm.ConnectStreamRequested += OnConnectStreamRequested;
            _vm.PropertyChanged += OnVmPropertyChanged;
            DataContext = _vm;
            // The camera and mic controls are the stage editor's kind of media, whose mic callbacks
            // carry changes to a running stream or recording.
            try
            {
                CameraMicPanel.DataContext = StageLayoutEditorViewModel.CreateMedia();
            }
            catch { }

            // IsVisibleChanged also covers the page being shown again or hidden after it was loaded.
            Loaded += async delegate { try { await _vm.OnShownAsync(); } catch { } UpdateDock(); };
            IsVisibleChanged += async (_, e) =>
            {
                if (e.NewValue is bool visible)
                {
                    if (visible) { try { await _vm.OnShownAsync(); } catch { } }
                    else { try { _vm.OnHidden(); } catch { } }
                }

                UpdateDock();
            };

            // The timer only ticks while the preview is showing; UpdateDock stops it otherwise.
            _previewSyncTimer.Tick += (_, __) => UpdateDock();
            InitRecordHotkey();

            // The connected channels' follows, subs, raids and super chats show on the page's alert toast.
            var alerts = new StreamAlertService();
            alerts.AlertRaised += info => Dispatcher.BeginInvoke((Action)(() => AlertPreviewToast?.Enqueue(info)));
            // Twitch refused the token even after a refresh: Twitch alerts have stopped until the user signs in again.
            alerts.TwitchReconnectSuggested += () => Dispatcher.BeginInvoke((Action)(() => OnNotificationRequested(Tr("Reconnect Twitch"),
                Tr("Twitch refused the saved sign-in, so Twitch alerts have stopped. Open Settings, go to Speedrun, and sign in to Twitch again."))));
            Loaded += async delegate { try { await alerts.StartAsync(); } catch { } };
            Unloaded += delegate { alerts.Stop(); };
        }

        /// <summary>
        /// Reconciles the mirror's registration with whether the preview is showing, and keeps its
        /// position/size synced to the preview placeholder.
        /// </summary>
        private void UpdateDock()
        {
            try
            {
                // Hooking happens lazily because MainWindow may not exist yet when the page is
                // constructed.
                HookMainWindow();

                Window mainWindow = Application.Current?.MainWindow;
                if (mainWindow == null || LiveMirrorHost == null)
                {
                    _mirror.Unregister();
                    _gameMirror.Unregister();
                    return;
                }

                IntPtr gameWin = _vm.GameWindowHandle;

                double screenX, screenY, screenW, screenH;
                // Every exit here unregisters both thumbnails, so a hidden or closed preview never
                // leaves a live image drawn over the window.
                if (!_vm.IsContainerOpen || !IsVisible || MockPreview == null ||
                    !MockPreview.TryGetGameBoxScreenRect(out screenX, out screenY, out screenW, out screenH))
                {
                    _mirror.Unregister();
                    _gameMirror.Unregister();
                    // Preview not showing — no point polling its position to sync it.
                    _previewSyncTimer.Stop();
                    return;
                }

                _previewSyncTimer.Start();

                // DWM thumbnails draw above WPF content, so the mirror is removed while an
                // in-window overlay is open, or it would cover the overlay.
                if ((mainWindow as MainWindow)?.IsAnyInWindowOverlayOpen() == true)
                {
                    _gameMirror.Unregister();
                    return;
                }

                IntPtr hostWin = new WindowInteropHelper(mainWindow).Handle;
                // A zero handle means the host window has no HWND yet, and registration needs one.
                if (hostWin == IntPtr.Zero)
                {
                    _mirror.Unregister();
                    _gameMirror.Unregister();
                    return;
                }

                // Only _gameMirror is used for the live image; _mirror is always kept
                // unregistered.
                _mirror.Unregister();

                // Screen → coordinates relative to the host window's origin.
                Point hostScreenOrigin = mainWindow.PointToScreen(new Point(0, 0));
                // Thumbnail destinations are relative to the host window; e.g. a preview box at
                // screen 500,300 in a window at 100,50 gives 400,250.
                int dstX = (int)Math.Round(screenX - hostScreenOrigin.X);
                int dstY = (int)Math.Round(screenY - hostScreenOrigin.Y);
                int dstW = (int)Math.Round(screenW), dstH = (int)Math.Round(screenH);

                // Boxes of 8 px or less are skipped because the preview is too small to show
                // anything useful.
                if (gameWin != IntPtr.Zero && dstW > 8 && dstH > 8 && _gameMirror.Register(hostWin, gameWin))
                    _gameMirror.SetDestination(dstX, dstY, dstW, dstH, false);
                else
                    _gameMirror.Unregister();
            }
            catch { }
        }

        /// <summary>
        /// Subscribes once to the host window's size/state/activation/location changes, so a
        /// window move or resize can't leave the mirror stale until the next timer tick.
        /// </summary>
        private void HookMainWindow()
        {
            // Handlers are lambdas with no way to detach, so this flag is the only guard against
            // piling up duplicate subscriptions.
            if (_mainWindowHooked)
                return;

            Window mainWindow = Application.Current?.MainWindow;
            if (mainWindow == null)
                return;

            mainWindow.LocationChanged += (_, __) => UpdateDock();
            mainWindow.SizeChanged += (_, __) => UpdateDock();
            mainWindow.StateChanged += (_, __) => UpdateDock();
            mainWindow.Activated += (_, __) => UpdateDock();
            _mainWindowHooked = true;
        }

        private void OnVmPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only these two properties change where or whether the mirror shows; other changes
            // are ignored to avoid needless re-registration.
            if (e.PropertyName != nameof(StreamPageViewModel.IsContainerOpen) &&
                e.PropertyName != nameof(StreamPageViewModel.ContainerWindowHandle))
                return;

            if (Dispatcher.CheckAccess())
                UpdateDock();
            else
                Dispatcher.BeginInvoke((Action)UpdateDock);
        }

        private void LiveMirrorHost_SizeChanged(object sender, SizeChangedEventArgs e) { UpdateDock(); }

        // ────────── Public API (called from MainWindow) ──────────

        public void SetGame(GameData game) => _vm.SetGame(game);
        public void SetRom(EvmeRen.Models.Retro.RetroGame rom) => _vm.SetRom(rom);

        // ────────── Source picker ──────────

        private void PcSourceCard_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e) => _vm.ArmPc();
        private void RomSourceCard_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e) => _vm.ArmRom();

        // The ROM drop-down is sized from the combo box's rendered width (twice as wide).
        private void RomPickerCombo_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            double rendered = e.NewSize.Width;
            // Widths of 1 or less come from unmeasured layout passes and would collapse the
            // drop-down; e.g. 180 px rendered gives 360 px.
            if (rendered > 1) _vm.SourceDropdownWidth = rendered * 2;
        }

        // Console header rows carry no ROM and are disabled in the list, so only a ROM row is picked.
        private void RomPickerCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox cb && cb.SelectedItem is StreamRomItem item && item.Rom != null)
                _vm.SetRom(item.Rom);
        }

        private void SearchResult_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is StreamSearchResult sr)
                _vm.SelectSearchResult(sr);
        }

        // ────────── VM-raised dialogs ──────────

        private void OnNotificationRequested(string title, string message)
        {
            try
            {
                Window owner = Application.Current?.MainWindow;
                DarkMessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information, owner);
            }
            catch { }
        }

        private void OnConnectStreamRequested(StreamProvider provider)
        {
            try
            {
                Window owner = Application.Current?.MainWindow;
                // Any provider other than Twitch is shown as YouTube.
                string providerName = provider == StreamProvider.Twitch ? "Twitch" : "YouTube";
                string title = Tr("Connect to go live");
                string msg = string.Format(Tr("Connect your {0} account first: open Settings, go to Speedrun, and sign in. Then press GO LIVE again."),
                    providerName);
                DarkMessageBox.Show(msg, title, MessageBoxButton.OK, MessageBoxImage.Information, owner);
            }
            catch { }
        }

        // ────────── Alert preview helper ──────────

        private int _previewAlertIndex;

        /// <summary>Cycles through sample stream alerts so the "Preview Alert" button shows the toast overlay.</summary>
        private void PreviewAlert_Click(object sender, RoutedEventArgs e)
        {
            if (AlertPreviewToast == null)
                return;

            StreamAlertInfo[] samples =
            {
                new StreamAlertInfo { Kind = StreamAlertKind.Follow, Name = "NightbotFan42" },
                new StreamAlertInfo { Kind = StreamAlertKind.Sub, Name = "PixelQueen", Detail = "5 months" },
                new StreamAlertInfo { Kind = StreamAlertKind.Raid, Name = "SpeedGodTV", Detail = "128 raiders" },
                new StreamAlertInfo { Kind = StreamAlertKind.SuperChat, Name = "GenerousGamer", Detail = "$10.00" }
            };
            // The modulo wraps the index back to the first sample after the fourth click.
            AlertPreviewToast.Enqueue(samples[_previewAlertIndex % samples.Length]);
            _previewAlertIndex++;
        }

        private static string Tr(string key) => LocalizationManager.Instance[key];

        private void SearchClear_Click(object sender, RoutedEventArgs e) => SearchBoxClear.ClearSibling(sender);
    }
}
