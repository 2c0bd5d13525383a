using System.Windows.Controls;

namespace EvmeRen.Controls;

/// <summary>
/// A soft sheen that sweeps across a logo on a loop. Animates only a
/// transform, and only while the control is loaded, visible and its
/// window is active.
/// </summary>
public partial class LogoShineGlint : UserControl
{
    private readonly EvmeRen.Helpers.HostWindowActivationWatcher _windowWatcher;
    private System.Windows.Media.Animation.Storyboard? _glint;
    private bool _glinting;

    public LogoShineGlint()
    {
        InitializeComponent();
        _windowWatcher = new EvmeRen.Helpers.HostWindowActivationWatcher(this, _ => UpdateGlint());
        Loaded += (_, _) => UpdateGlint();
        Unloaded += (_, _) => UpdateGlint();
        IsVisibleChanged += (_, _) => UpdateGlint();
    }

    private void UpdateGlint()
    {
        // GlintHost is null until InitializeComponent has run; without it there is no target to
        // animate.
        if (GlintHost is null) return;
        _glint ??= Resources["LogoGlintStoryboard"] as System.Windows.Media.Animation.Storyboard;
        if (_glint is null) return;
        // IsLoaded is read directly, so Unloaded reaches the stop branch through the same check as
        // every other event.
        var shouldAnimate = IsLoaded && IsVisible && _windowWatcher.IsActive;
        if (shouldAnimate && !_glinting)
        {
            try
            {
                // Controllable begin lets Stop(this) halt it; _glinting is set only after Begin
                // succeeds, so a throw leaves it able to retry.
                _glint.Begin(this, true);
                _glinting = true;
            }
            catch
            {
            }
        }
        else if (!shouldAnimate && _glinting)
        {
            try
            {
                _glint.Stop(this);
                _glinting = false;
            }
            catch
            {
            }
        }
    }
}
