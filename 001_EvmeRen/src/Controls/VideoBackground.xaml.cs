/*
 * Plays a looping background video whose file or URI comes from the VideoSource dependency
 * property, at the rate set by Speed. Playback runs only while the control is loaded and visible,
 * the host window is active and not minimized, and the global performance setting allows videos.
 * Every window, visibility and performance event goes through UpdatePlaybackState, which checks
 * all of these conditions again. Loaded hooks the host window and the static
 * PerformanceSettings.Changed event and then applies the source; Unloaded undoes both and stops
 * the player. Media errors clear the source silently.
 */
using System.Windows.Controls;
using EvmeRen.Helpers;

namespace EvmeRen.Controls;

public partial class VideoBackground : System.Windows.Controls.UserControl {
    /// <summary>
    /// True between Loaded and Unloaded. Source changes made before loading are held back until
    /// OnLoaded applies them.
    /// </summary>
    private bool _loaded;

    /// <summary>
    /// The window whose state and activation events are currently subscribed, so that they can be
    /// removed again.
    /// </summary>
    private System.Windows.Window _hostWindow;

    /// <summary>
    /// A shared frozen near-black brush used as the FallbackBrush default. Freezing makes the brush
    /// read-only, so one instance can serve all controls.
    /// </summary>
    private static readonly System.Windows.Media.Brush DarkFallbackBrush = CreateDarkFallbackBrush();

    private static System.Windows.Media.Brush CreateDarkFallbackBrush() {
        System.Windows.Media.SolidColorBrush brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb((byte)5, (byte)7, (byte)10));
        ((System.Windows.Freezable)brush).Freeze();
        return brush;
    }

    public static readonly System.Windows.DependencyProperty VideoSourceProperty = System.Windows.DependencyProperty.Register("VideoSource", typeof(string), typeof(VideoBackground), new System.Windows.PropertyMetadata((object)null, OnVideoSourceChanged));

    public string VideoSource {
        get {
            return (string)this.GetValue(VideoSourceProperty);
        }
        set {
            this.SetValue(VideoSourceProperty, value);
        }
    }
         /// <summary>
         /// Passed to the player as its SpeedRatio, for example 0.5 for half speed.
         /// </summary>
         public static readonly System.Windows.DependencyProperty SpeedProperty = System.Windows.DependencyProperty.Register("Speed", typeof(double), typeof(VideoBackground), new System.Windows.PropertyMetadata((object)1.0, OnSpeedChanged));

    public double Speed {
        get {
            return (double)this.GetValue(SpeedProperty);
        }
        set {
            this.SetValue(SpeedProperty, value);
        }
    }
    /// <summary>
    /// Applies a new speed at once, even before load. VideoPlayer already exists after
    /// InitializeComponent.
    /// </summary>
    private static void OnSpeedChanged(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e) {
        if (d is VideoBackground vb) {
            vb.ApplySpeed();
        }
    }

    private void ApplySpeed() {
        try {
            // Zero or negative speeds are ignored, and the player keeps its previous ratio.
            if (Speed > 0) {
                this.VideoPlayer.SpeedRatio = Speed;
            }
        }
        catch {
        }
    }
         public static readonly System.Windows.DependencyProperty VideoOpacityProperty = System.Windows.DependencyProperty.Register("VideoOpacity", typeof(double), typeof(VideoBackground), new System.Windows.PropertyMetadata((object)1.0));

    public double VideoOpacity {
        get {
            return (double)this.GetValue(VideoOpacityProperty);
        }
        set {
            this.SetValue(VideoOpacityProperty, value);
        }
    }
         public static readonly System.Windows.DependencyProperty FallbackBrushProperty = System.Windows.DependencyProperty.Register("FallbackBrush", typeof(System.Windows.Media.Brush), typeof(VideoBackground), new System.Windows.PropertyMetadata((object)DarkFallbackBrush));

    public System.Windows.Media.Brush FallbackBrush {
        get {
            return (System.Windows.Media.Brush)this.GetValue(FallbackBrushProperty);
        }
        set {
            this.SetValue(FallbackBrushProperty, value);
        }
    }
    public VideoBackground() {
        this.InitializeComponent();
        // These three handlers drive the whole lifecycle, so playback follows tree attachment and
        // visibility without any call from the outside.
        base.Loaded += new System.Windows.RoutedEventHandler(OnLoaded);
        base.Unloaded += new System.Windows.RoutedEventHandler(OnUnloaded);
        base.IsVisibleChanged += new System.Windows.DependencyPropertyChangedEventHandler(OnIsVisibleChanged);
    }

    private static void OnVideoSourceChanged(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e) {
        // Before Loaded only the property value is stored, and OnLoaded applies it later.
        if (d is VideoBackground vb && vb._loaded) {
            vb.ApplySource();
        }
    }

    private void OnLoaded(object sender, System.Windows.RoutedEventArgs e) {
        this._loaded = true;
        this.HookHostWindow();
        // The static event holds a reference to this control until OnUnloaded removes it.
        EvmeRen.Helpers.PerformanceSettings.Changed += OnPerformanceChanged;
        this.ApplySource();
    }

    private void OnPerformanceChanged() {
        try {
            // Queued onto this control's dispatcher so the player is touched on its own thread,
            // whichever thread raised Changed.
            base.Dispatcher.BeginInvoke(() => { this.UpdatePlaybackState(); });
        } catch {
        }
    }
    private void HookHostWindow() {
        try {
            System.Windows.Window win = System.Windows.Window.GetWindow(this);
            // Returns early when the window has not changed, so repeated Loaded or visibility
            // events do not subscribe the same handlers twice.
            if ((object)win == this._hostWindow) {
                return;
            }
            // Moving to another window first detaches from the old one.
            this.UnhookHostWindow();
            this._hostWindow = win;
            if ((object)this._hostWindow != null) {
                this._hostWindow.StateChanged += this.OnHostWindowChanged;
                this._hostWindow.Activated += this.OnHostWindowChanged;
                this._hostWindow.Deactivated += this.OnHostWindowChanged;
            }
        }
        catch {
        }
    }

    private void UnhookHostWindow() {
        if ((object)this._hostWindow == null) {
            return;
        }
        try {
            this._hostWindow.StateChanged -= this.OnHostWindowChanged;
            this._hostWindow.Activated -= this.OnHostWindowChanged;
            this._hostWindow.Deactivated -= this.OnHostWindowChanged;
        }
        catch {
        }
        this._hostWindow = null;
    }

    /// <summary>
    /// Minimizing, restoring, activating and deactivating the window all re-evaluate whether the
    /// video should run.
    /// </summary>
    private void OnHostWindowChanged(object sender, System.EventArgs e) {
        this.UpdatePlaybackState();
    }

    private void UpdatePlaybackState() {
        try {
            // With no source there is nothing to play or pause. This also covers a source cleared
            // after a media failure.
            if (this.VideoPlayer.Source == (System.Uri)null) {
                return;
            }
            // No host window counts as visible. Otherwise the window must be both not minimized
            // and active, so a background window pauses its video.
            bool hostVisible = (object)this._hostWindow == null || (this._hostWindow.WindowState != System.Windows.WindowState.Minimized && this._hostWindow.IsActive);
            if (this._loaded && base.IsVisible && hostVisible && !EvmeRen.Helpers.PerformanceSettings.DisableVideos) {
                this.VideoPlayer.Play();
            } else {
                this.VideoPlayer.Pause();
            }
        }
        catch {
        }
    }

    private void ApplySource() {
        // A blank or unresolvable VideoSource stops the player and clears its source.
        System.Uri uri = VideoBackground.ResolveUri(this.VideoSource);
        if (uri == (System.Uri)null) {
            try {
                this.VideoPlayer.Stop();
                this.VideoPlayer.Source = (System.Uri)null;
            }
            catch {
            }
            return;
        }
        try {
            this.VideoPlayer.Source = uri;
            // Speed is applied again and play or pause is decided right after setting the source,
            // so a new video starts in the correct state.
            this.ApplySpeed();
            this.UpdatePlaybackState();
        }
        catch {
        }
    }

    /// <summary>
    /// Tries three forms in order: a rooted path to an existing file, then any absolute URI, then a
    /// path relative to the application base directory. For example, "Assets/bg.mp4" becomes
    /// BaseDirectory combined with that path. Anything that throws resolves to null.
    /// </summary>
    private static System.Uri ResolveUri(string src) {
        if (string.IsNullOrWhiteSpace(src)) {
            return null;
        }
        try {
            if (System.IO.Path.IsPathRooted(src) && System.IO.File.Exists(src)) {
                return new System.Uri(src, System.UriKind.Absolute);
            }
            System.Uri abs;
            if (System.Uri.TryCreate(src, System.UriKind.Absolute, out abs)) {
                return abs;
            }
            string candidate = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, src);
            return new System.Uri(candidate, System.UriKind.Absolute);
        }
        catch {
            return null;
        }
    }

    /// <summary>
    /// The window is hooked again here as well, since becoming visible can follow attachment to a
    /// new window.
    /// </summary>
    private void OnIsVisibleChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e) {
        this.HookHostWindow();
        this.UpdatePlaybackState();
    }

    /// <summary>
    /// Rewinds to the start and plays again, which makes the video loop.
    /// </summary>
    private void VideoPlayer_OnMediaEnded(object sender, System.Windows.RoutedEventArgs e) {
        try {
            this.VideoPlayer.Position = System.TimeSpan.Zero;
            this.VideoPlayer.Play();
        }
        catch {
        }
    }

    /// <summary>
    /// Clearing the source makes later UpdatePlaybackState calls return early until VideoSource
    /// changes.
    /// </summary>
    private void VideoPlayer_OnMediaFailed(object sender, System.Windows.ExceptionRoutedEventArgs e) {
        try {
            this.VideoPlayer.Stop();
            this.VideoPlayer.Source = (System.Uri)null;
        }
        catch {
        }
    }

    /// <summary>
    /// Removing the static subscription lets the event stop keeping a reference to an unloaded
    /// control.
    /// </summary>
    private void OnUnloaded(object sender, System.Windows.RoutedEventArgs e) {
        this._loaded = false;
        EvmeRen.Helpers.PerformanceSettings.Changed -= OnPerformanceChanged;
        this.UnhookHostWindow();
        try {
            this.VideoPlayer.Stop();
        }
        catch {
        }
    }
}
