using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EvmeRen.Helpers.Win32;
using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Speedrun;
using EvmeRen.ViewModels.Speedrun;

namespace EvmeRen.Views.Windows
{
    /// <summary>
    /// The speedrun container: the game in the middle and the stream layout's side panes around it
    /// (splits, webcam, chat, backgrounds). For a run the game window is hosted over the middle box
    /// as a popup owned by this window and kept inside it; in a stream session the game keeps its
    /// own window and the middle box mirrors it live.
    /// </summary>
    public partial class SpeedrunContainerWindow : Window
    {
        private static SpeedrunContainerWindow? _current;

        /// <summary>The open container, or null.</summary>
        public static SpeedrunContainerWindow? Current => _current;

        private readonly bool _streamContext;
        private readonly SpeedrunOverlayViewModel _overlay;
        private readonly DwmThumbnail _mirror = new();
        private WindowEmbedder.EmbeddedState? _embedded;
        private nint _gameHwnd;
        private IReadOnlyList<string> _expectedExe = Array.Empty<string>();
        private bool _fullscreen;
        private WindowState _restoreState;
        private WindowStyle _restoreStyle;

        /// <summary>Raised once when the window has closed and released the game.</summary>
        public event EventHandler? ContainerClosed;

        public SpeedrunContainerWindow(bool streamContext)
        {
            InitializeComponent();
            _streamContext = streamContext;
            _overlay = new SpeedrunOverlayViewModel(
                App.Services.GetService<SpeedrunTimerEngine>(),
                App.Services.GetService<SpeedrunOverlayStore>());
            SplitsPanel.DataContext = _overlay;
            // The panel menu's Close closes the container; OnClosed then releases the game.
            _overlay.CloseRequested += () => { try { Close(); } catch { } };
            // Webcam and chat are the shared pipelines, so the stage editor and this window show the same feed.
            WebcamView.UseSharedViewModel(StreamMediaHub.Instance.Webcam);
            TwitchChat.UseSharedViewModel(StreamMediaHub.Instance.TwitchChat);
            YouTubeChat.UseSharedViewModel(StreamMediaHub.Instance.YouTubeChat);
            LocationChanged += (_, _) => EnforceContainment();
            StateChanged += (_, _) => EnforceContainment();
            Closed += OnClosed;
            _current = this;
        }

        public IntPtr WindowHandle
        {
            get { try { return new WindowInteropHelper(this).Handle; } catch { return IntPtr.Zero; } }
        }

        public IntPtr GameWindowHandle => _gameHwnd;

        public async Task LoadAsync(SpeedrunTarget target, SpeedrunCategory category)
        {
            Title = string.IsNullOrWhiteSpace(target?.Title) ? "Speedrun" : target!.Title;
            await _overlay.LoadForTargetAsync(target, category).ConfigureAwait(true);
            var store = App.Services?.GetService<SpeedrunStreamLayoutStore>();
            if (store is not null)
            {
                await store.EnsureLoadedAsync().ConfigureAwait(true);
                if (store.Active is { } layout) ApplyLiveLayoutSnapshot(layout);
            }
            // The shared camera is opened by whichever view shows it first; here when the layout shows it.
            if (WebcamView.Visibility == Visibility.Visible) _ = StreamMediaHub.Instance.Webcam.InitializeAsync();
        }

        public void SetExpectedExecutables(IReadOnlyList<string> executables) =>
            _expectedExe = executables ?? Array.Empty<string>();

        /// <summary>Shows the side panes, their sizes, backgrounds and components as the layout says.</summary>
        public void ApplyLiveLayoutSnapshot(SpeedrunStreamLayout layout)
        {
            if (layout is null) return;
            if (!CheckAccess()) { Dispatcher.BeginInvoke(new Action(() => ApplyLiveLayoutSnapshot(layout))); return; }
            LeftColumn.Width = new GridLength(layout.ShowLeftSide ? Math.Max(0, layout.LeftWidth) : 0);
            RightColumn.Width = new GridLength(layout.ShowRightSide ? Math.Max(0, layout.RightWidth) : 0);
            TopRow.Height = new GridLength(layout.ShowTopSide ? Math.Max(0, layout.TopHeight) : 0);
            BottomRow.Height = new GridLength(layout.ShowBottomSide ? Math.Max(0, layout.BottomHeight) : 0);
            LeftPane.Background = PaneBrush(layout.LeftBg, layout.LeftBgScale, layout.LeftOpacity);
            RightPane.Background = PaneBrush(layout.RightBg, layout.RightBgScale, layout.RightOpacity);
            TopPane.Background = PaneBrush(layout.TopBg, layout.TopBgScale, layout.TopOpacity);
            BottomPane.Background = PaneBrush(layout.BottomBg, layout.BottomBgScale, layout.BottomOpacity);

            // The components sit in the right pane, or the left one when only the left is shown.
            var host = !layout.ShowRightSide && layout.ShowLeftSide ? LeftStack : RightStack;
            foreach (UIElement el in new UIElement[] { SplitsPanel, WebcamView, TwitchChat, YouTubeChat })
            {
                if (el is FrameworkElement fe && fe.Parent is Panel p && !ReferenceEquals(p, host)) { p.Children.Remove(el); host.Children.Add(el); }
            }
            SplitsPanel.Visibility = layout.ShowSplits ? Visibility.Visible : Visibility.Collapsed;
            SplitsPanel.SetTransparentBackground(layout.SplitsTransparent);
            WebcamView.Visibility = layout.ShowWebcam ? Visibility.Visible : Visibility.Collapsed;
            TwitchChat.Visibility = layout.ShowTwitchChat ? Visibility.Visible : Visibility.Collapsed;
            YouTubeChat.Visibility = layout.ShowYouTubeChat ? Visibility.Visible : Visibility.Collapsed;
            UpdateLayout();
            EnforceContainment();
        }

        private static Brush? PaneBrush(string source, double scale, double opacity)
        {
            if (string.IsNullOrWhiteSpace(source)) return null;
            try
            {
                if (source.StartsWith('#') && ColorConverter.ConvertFromString(source) is Color c)
                    return new SolidColorBrush(c) { Opacity = Math.Clamp(opacity, 0, 1) };
                if (!File.Exists(source)) return null;
                var img = new BitmapImage();
                img.BeginInit();
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.UriSource = new Uri(source, UriKind.Absolute);
                img.EndInit();
                img.Freeze();
                double s = scale > 0 ? scale : 1.0;
                return new ImageBrush(img)
                {
                    Stretch = Stretch.UniformToFill,
                    Opacity = Math.Clamp(opacity, 0, 1),
                    Transform = new ScaleTransform(s, s, 0.5, 0.5)
                };
            }
            catch { return null; }
        }

        /// <summary>Hosts the game window over the middle box; false when it cannot be taken.</summary>
        public bool EmbedGame(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero || _streamContext) return false;
            if (_embedded is not null && _gameHwnd != hwnd) { WindowEmbedder.Release(_embedded); _embedded = null; }
            var r = GameBoxScreenPx();
            var state = WindowEmbedder.HostTopLevel(hwnd, WindowHandle, (int)r.Left, (int)r.Top, (int)r.Width, (int)r.Height);
            if (state is null) return false;
            _embedded = state;
            _gameHwnd = hwnd;
            WaitingText.Visibility = Visibility.Collapsed;
            return true;
        }

        /// <summary>Stream sessions: the game keeps its window and the middle box mirrors it.</summary>
        public void SetStreamGameWindow(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero) return;
            _gameHwnd = hwnd;
            WaitingText.Visibility = Visibility.Collapsed;
            UpdateMirror();
        }

        /// <summary>Keeps the hosted game over the middle box (after moves, resizes and game-side changes).</summary>
        public void EnforceContainment()
        {
            if (_streamContext) { UpdateMirror(); return; }
            if (_embedded is null || _gameHwnd == IntPtr.Zero) return;
            var owner = WindowHandle;
            if (owner == IntPtr.Zero) return;
            WindowEmbedder.EnsureTopLevel(_gameHwnd, owner);
            var r = GameBoxScreenPx();
            WindowEmbedder.PositionTopLevel(_gameHwnd, (int)r.Left, (int)r.Top, (int)r.Width, (int)r.Height);
        }

        private void UpdateMirror()
        {
            var owner = WindowHandle;
            if (!_streamContext || _gameHwnd == IntPtr.Zero || owner == IntPtr.Zero || !IsVisible) { _mirror.Unregister(); return; }
            if (!_mirror.Register(owner, _gameHwnd)) return;
            var r = GameBoxClientPx();
            _mirror.SetDestination((int)r.Left, (int)r.Top, (int)r.Width, (int)r.Height, true);
        }

        private void GameHost_SizeChanged(object sender, SizeChangedEventArgs e) => EnforceContainment();

        /// <summary>The middle box as fractions of the window's client area (for the stream composite).</summary>
        public bool TryGetGameBoxFraction(out double fx, out double fy, out double fw, out double fh)
        {
            fx = 0; fy = 0; fw = 1; fh = 1;
            if (LayoutRoot.ActualWidth <= 0 || LayoutRoot.ActualHeight <= 0 || GameHost.ActualWidth <= 0) return false;
            var p = GameHost.TransformToAncestor(LayoutRoot).Transform(new Point(0, 0));
            fx = p.X / LayoutRoot.ActualWidth;
            fy = p.Y / LayoutRoot.ActualHeight;
            fw = GameHost.ActualWidth / LayoutRoot.ActualWidth;
            fh = GameHost.ActualHeight / LayoutRoot.ActualHeight;
            return true;
        }

        /// <summary>The middle box's screen rectangle in device pixels.</summary>
        public bool TryGetGameAreaScreenRectPx(out Rect rect)
        {
            rect = Rect.Empty;
            if (!IsLoaded || GameHost.ActualWidth <= 0 || GameHost.ActualHeight <= 0) return false;
            rect = GameBoxScreenPx();
            return !rect.IsEmpty;
        }

        private Rect GameBoxScreenPx()
        {
            try
            {
                var tl = GameHost.PointToScreen(new Point(0, 0));
                var br = GameHost.PointToScreen(new Point(GameHost.ActualWidth, GameHost.ActualHeight));
                return new Rect(tl, br);
            }
            catch { return Rect.Empty; }
        }

        private Rect GameBoxClientPx()
        {
            try
            {
                var screen = GameBoxScreenPx();
                var origin = PointToScreen(new Point(0, 0));
                return new Rect(screen.Left - origin.X, screen.Top - origin.Y, screen.Width, screen.Height);
            }
            catch { return Rect.Empty; }
        }

        public void ToggleFullscreen()
        {
            if (_fullscreen)
            {
                _fullscreen = false;
                WindowStyle = _restoreStyle;
                WindowState = _restoreState;
                Topmost = false;
            }
            else
            {
                _fullscreen = true;
                _restoreStyle = WindowStyle;
                _restoreState = WindowState;
                WindowStyle = WindowStyle.None;
                // Normal first so Maximized covers the taskbar with the borderless style.
                WindowState = WindowState.Normal;
                WindowState = WindowState.Maximized;
            }
            EnforceContainment();
        }

        public void BringToFrontFullscreen()
        {
            if (!_fullscreen) ToggleFullscreen();
            try { Activate(); } catch { }
        }

        private void OnClosed(object? sender, EventArgs e)
        {
            if (ReferenceEquals(_current, this)) _current = null;
            try { _mirror.Unregister(); } catch { }
            try { if (_embedded is not null) WindowEmbedder.Release(_embedded); } catch { }
            _embedded = null;
            _gameHwnd = IntPtr.Zero;
            try { _overlay.Dispose(); } catch { }
            try { ContainerClosed?.Invoke(this, EventArgs.Empty); } catch { }
        }
    }
}
