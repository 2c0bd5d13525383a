/*
 * Shows an in-window notice that a downloaded update is ready, filled from the owner window's view
 * model when Show is called. The version and changelog text are cached so that a language switch
 * while the notice is visible can render them again, and the changelog is translated line by line.
 * Later fades the panel out and collapses it. Update runs the installer script off the UI thread
 * and then shuts the application down. The entrance and exit animations fall back to setting
 * opacity or visibility directly if animating throws.
 */
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Controls;

public partial class UpdateReadyOverlay : System.Windows.Controls.UserControl {
    /// <summary>
    /// Set by Show. Update_Click reads the downloaded installer path through this window's view
    /// model, so until Show has run, Update does nothing.
    /// </summary>
    private MainWindow _owner;

    /// <summary>
    /// Guards against a second Update click starting the script again while the first run is still
    /// awaited.
    /// </summary>
    private bool _restartInProgress;

    private string _lastVersion;

    private string _lastChangelog;

    /// <summary>
    /// Reports false instead of throwing while Root is null.
    /// </summary>
    public bool IsOpen {
        get {
            if ((object)this.Root != null) {
                return ((System.Windows.UIElement)this.Root).Visibility == System.Windows.Visibility.Visible;
            }
            return false;
        }
    }
    public UpdateReadyOverlay() {
        this.InitializeComponent();
        // Re-renders only while the panel is visible, using the cached values rather than reading
        // the view model again.
        global::EvmeRen.Helpers.Localization.LocalizationRefresh.OnLanguageChanged(this, delegate {
            if ((object)this.Root != null && ((System.Windows.UIElement)this.Root).Visibility == System.Windows.Visibility.Visible) {
                this.ApplyVersionText(this._lastVersion);
                this.ApplyChangelogText(this._lastChangelog);
            }
        });
    }

    public void Show(MainWindow owner) {
        this._owner = owner;
        // A null owner or view model leaves both cached values null, which the Apply methods turn
        // into an empty version and the fallback release-notes message.
        EvmeRen.ViewModels.MainViewModel mainViewModel = owner?.ViewModel;
        this._lastVersion = mainViewModel?.UpdateAvailableVersion;
        this._lastChangelog = mainViewModel?.UpdateChangelogText;
        this.ApplyVersionText(this._lastVersion);
        this.ApplyChangelogText(this._lastChangelog);
        ((System.Windows.UIElement)this.Root).Visibility = System.Windows.Visibility.Visible;
        this.PlayEntrance();
    }

    private void ApplyVersionText(string version) {
        string template = LocalizationManager.Tr("Version {0} is available");
        // The template is translated before the version is inserted, so a null version gives the
        // translated sentence with an empty slot.
        this.VersionText.Text = string.Format(template, version ?? string.Empty);
    }

    private void ApplyChangelogText(string changelog) {
        // Blank or whitespace-only notes show a translated placeholder instead of an empty block.
        this.ChangelogText.Text = (string.IsNullOrWhiteSpace(changelog) ? LocalizationManager.Tr("Release notes will be available after you update.") : UpdateReadyOverlay.LocalizeChangelogLines(changelog));
    }

    /// <summary>
    /// Translates each non-blank line on its own, after converting CRLF to LF, and joins the lines
    /// with LF. For example, "  - Fixed crash" is looked up as "- Fixed crash"; if Tr returns
    /// different text, the line becomes the two spaces plus that text. A line that Tr returns
    /// unchanged keeps its original form, including any trailing spaces.
    /// </summary>
    private static string LocalizeChangelogLines(string changelog) {
        try {
            string[] lines = changelog.Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i < lines.Length; i++) {
                string line = lines[i];
                string trimmed = line.Trim();
                if (trimmed.Length == 0) {
                    continue;
                }
                string translated = LocalizationManager.Tr(trimmed);
                if (!string.Equals(translated, trimmed, System.StringComparison.Ordinal)) {
                    // Keeps the original indentation so nested bullet lines still line up after
                    // translation.
                    string leadingWhitespace = line.Substring(0, line.Length - line.TrimStart().Length);
                    lines[i] = leadingWhitespace + translated;
                }
            }
            return string.Join("\n", lines);
        }
        catch {
            // On any failure the untranslated notes are shown as they came in.
            return changelog;
        }
    }

    private void Later_Click(object sender, System.Windows.RoutedEventArgs e) {
        this.Hide();
    }

    /// <summary>
    /// Fades from the current opacity rather than from 1, so a Hide that starts during the entrance
    /// fade does not jump. Visibility is collapsed only when the fade completes.
    /// </summary>
    private void Hide() {
        try {
            System.Windows.Media.Animation.CubicEase easing = new System.Windows.Media.Animation.CubicEase {
                EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn
            };
            System.Windows.Media.Animation.DoubleAnimation fadeOut = new System.Windows.Media.Animation.DoubleAnimation(((System.Windows.UIElement)this.Root).Opacity, 0.0, System.TimeSpan.FromMilliseconds(120.0)) {
                EasingFunction = easing
            };
            ((System.Windows.Media.Animation.Timeline)fadeOut).Completed += delegate {
                try {
                    ((System.Windows.UIElement)this.Root).Visibility = System.Windows.Visibility.Collapsed;
                }
                catch {
                }
            };
            ((System.Windows.UIElement)this.Root).BeginAnimation(System.Windows.UIElement.OpacityProperty, fadeOut);
        }
        catch {
            // If the animation cannot start, the panel is collapsed at once so it cannot stay on
            // screen.
            try {
                ((System.Windows.UIElement)this.Root).Visibility = System.Windows.Visibility.Collapsed;
            }
            catch {
            }
        }
    }

    /// <summary>
    /// Nothing happens if no downloaded installer path is known yet.
    /// </summary>
    private async void Update_Click(object sender, System.Windows.RoutedEventArgs e) {
        if (this._restartInProgress) {
            return;
        }
        string exePath = this._owner?.ViewModel?.UpdateDownloadedExePath;
        if (string.IsNullOrEmpty(exePath)) {
            return;
        }
        // Set before the await, so clicks that arrive while the script starts are ignored.
        this._restartInProgress = true;
        try {
            // Runs on the thread pool to keep the UI thread responsive. An exception thrown by the
            // script start reaches the outer catch through the await.
            await System.Threading.Tasks.Task.Run(() => EvmeRen.Services.Core.UpdateInstaller.StartUpdateScript(exePath));
            try {
                // The flag is left set on this path because the application is exiting.
                System.Windows.Application.Current.Shutdown();
            }
            catch {
            }
        }
        catch (System.Exception ex) {
            // Cleared only on failure, so the user can press Update again.
            this._restartInProgress = false;
            EvmeRen.Helpers.CrashLogger.Breadcrumb("UpdateReadyOverlay restart (suppressed): " + ex.Message);
        }
    }

    /// <summary>
    /// Starts from opacity 0 and 94% scale. The fade takes 140 ms and the scale 160 ms, with
    /// ease-out on both, so the card settles just after it becomes fully opaque.
    /// </summary>
    private void PlayEntrance() {
        try {
            ((System.Windows.UIElement)this.Root).Opacity = 0.0;
            this.CardScale.ScaleX = 0.94;
            this.CardScale.ScaleY = 0.94;
            System.Windows.Media.Animation.CubicEase ease = new System.Windows.Media.Animation.CubicEase {
                EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut
            };
            System.Windows.Media.Animation.DoubleAnimation fade = new System.Windows.Media.Animation.DoubleAnimation(0.0, 1.0, System.TimeSpan.FromMilliseconds(140.0)) {
                EasingFunction = ease
            };
            System.Windows.Media.Animation.DoubleAnimation scale = new System.Windows.Media.Animation.DoubleAnimation(0.94, 1.0, System.TimeSpan.FromMilliseconds(160.0)) {
                EasingFunction = ease
            };
            EvmeRen.Helpers.Animation.SmoothMotion.HoldFor(this.Root, 160, 1.0);
            ((System.Windows.UIElement)this.Root).BeginAnimation(System.Windows.UIElement.OpacityProperty, fade);
            ((System.Windows.Media.Animation.Animatable)this.CardScale).BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, scale);
            ((System.Windows.Media.Animation.Animatable)this.CardScale).BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, scale);
        }
        catch {
            // If any step throws, opacity is forced to 1 so a shown panel is never left invisible.
            try {
                ((System.Windows.UIElement)this.Root).Opacity = 1.0;
            }
            catch {
            }
        }
    }
}
