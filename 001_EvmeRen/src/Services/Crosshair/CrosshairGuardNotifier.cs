using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Crosshair;

namespace EvmeRen.Services.Crosshair;

/// <summary>
/// Tells a crosshair user, once per title (persisted), that the crosshair is hidden because a
/// guarded game is running. Nothing is shown while the crosshair is switched off, or for a
/// Tier 3 title the user has already opted in.
/// </summary>
public sealed class CrosshairGuardNotifier
{
    private readonly CrosshairGuardService _guard;
    private bool _started;

    public CrosshairGuardNotifier(CrosshairGuardService guard)
    {
        _guard = guard ?? throw new System.ArgumentNullException(nameof(guard));
    }

    public void Start()
    {
        if (_started) return;
        _started = true;
        _guard.VerdictChanged += OnVerdictChanged;
    }

    public void Stop()
    {
        if (!_started) return;
        _started = false;
        _guard.VerdictChanged -= OnVerdictChanged;
    }

    private void OnVerdictChanged(GuardVerdict verdict)
    {
        try
        {
            if (verdict?.IsGuarded != true || verdict.Title == null) return;
            if (!CrosshairPreferences.Enabled) return;
            if (CrosshairGuardService.IsOverrideAllowed(verdict)) return;
            var key = verdict.Title.Key;
            if (CrosshairPreferences.HasSeenGuardNotice(key)) return;
            CrosshairPreferences.MarkGuardNoticeSeen(key);
            Views.Windows.OverlayLaunchToastWindow.ShowNotice(
                LocalizationManager.Tr("Crosshair hidden"),
                CrosshairGuardReasonText.Describe(verdict.Title));
        }
        catch { }
    }
}
