using System;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Services.Core;

/// <summary>
/// Surfaces a GS Focus recap via the app's existing in-app toast
/// (EvmeRen.Controls.AchievementToast) once a session's changes have been
/// undone. Nothing is shown when the session froze no apps.
///
/// Content is deliberately plain: how many apps were resumed and how much
/// memory was freed. No hashes, paths, or PIDs.
/// </summary>
public sealed class GsFocusToastPresenter
{
    private readonly object _lock = new();
    /// <summary>
    /// Holds the last apply's figures until the next restore consumes them. Guarded by _lock.
    /// </summary>
    private int _lastCount;
    private long _lastMb;

    public void Attach(GsFocusService service)
    {
        if (service is null) return;
        // Handlers are never removed, so calling Attach twice would show each recap twice.
        service.Applied += OnApplied;
        service.Restored += OnRestored;
    }

    private void OnApplied(int frozenCount, long releasedMb)
    {
        lock (_lock)
        {
            _lastCount = frozenCount;
            // Overwrites rather than adds. Only the most recent apply is reported.
            _lastMb = releasedMb;
        }
    }

    private void OnRestored()
    {
        int count;
        long mb;
        lock (_lock)
        {
            count = _lastCount;
            mb = _lastMb;
            // Zeroed on read, so a second restore without a new apply shows nothing.
            _lastCount = 0;
            _lastMb = 0;
        }

        // Nothing was frozen — nothing to report.
        if (count <= 0) return;

        try
        {
            var app = System.Windows.Application.Current;
            // Before WPF starts or after shutdown there is no dispatcher, and the recap is
            // dropped.
            if (app?.Dispatcher is null) return;
            // BeginInvoke because Restored is raised on a worker thread and the toast is UI.
            app.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    string title = LocalizationManager.Tr("GS FOCUS");
                    string headline = LocalizationManager.Tr("Everything's back where you left it");
                    // Singular and plural use separate localized strings instead of one format
                    // string.
                    string body = count == 1
                        ? string.Format(LocalizationManager.Tr("1 app resumed. {0} freed while you played."), FormatSize(mb))
                        : string.Format(LocalizationManager.Tr("{0} apps resumed. {1} freed while you played."),
                                        count.ToString("N0"), FormatSize(mb));
                    EvmeRen.Controls.AchievementToast.ShowRecapToast(
                        headline,
                        body,
                        title, "pack://application:,,,/img/ssbuttonlogo_blended.png",
                        null, "Recaps");
                }
                catch (Exception ex) { try { CrashLogger.Breadcrumb("GsFocusToastPresenter show (suppressed): " + ex.Message); } catch { } }
            }));
        }
        catch (Exception ex) { try { CrashLogger.Breadcrumb("GsFocusToastPresenter OnRestored (suppressed): " + ex.Message); } catch { } }
    }

    private static string FormatSize(long mb)
    {
        if (mb <= 0) return "0 MB";
        // 1536 MB → "1.5 GB" with a culture-specific decimal separator. 1023 MB stays "1,023 MB".
        if (mb >= 1024) return (mb / 1024.0).ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) + " GB";
        return mb.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " MB";
    }
}
