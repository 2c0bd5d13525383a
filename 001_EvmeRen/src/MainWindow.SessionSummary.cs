/*
 * Shows the brief pointer popups for a finished session and for an auto-save, each anchored to a
 * detail-panel button. The work runs through ForegroundPopupGuard.Present. Each indicator is
 * created on first use and reused afterwards, and failures are logged as breadcrumbs or swallowed
 * rather than thrown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using EvmeRen.Helpers;
using EvmeRen.Helpers.UI;
using EvmeRen.ViewModels;
using EvmeRen.ViewModels.NowPlaying;
using EvmeRen.Models;
using EvmeRen.Services;
using EvmeRen.Services.Core;
using EvmeRen.Services.Data;
using EvmeRen.Services.Platform;
using EvmeRen.Services.GameAdding;
using EvmeRen.Services.Server;
using EvmeRen.Services.Social;
using EvmeRen.Services.Career;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Playtime;
using System.Windows.Interop;

namespace EvmeRen;

public partial class MainWindow
{
    /// <summary>
    /// Each text element is null-checked separately, so a missing element does not stop the others.
    /// Amounts use the current culture, so cr of 1500 shows "+1,500 CR" under en-US. The indicator
    /// binds to the action button and popup on its first call and is reused with its three-second
    /// duration.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "MA0051:Method is too long",
        Justification = "Single-shot UI helper: resolves the pulse pointer on first use, then shows the floating credits/GS/XP session breakdown anchored to the action button.")]
    public void ShowSessionSummaryIndicator(string? gameName, string? timeText, long cr, long gs, long xp)
    {
        try
        {
            EvmeRen.Helpers.ForegroundPopupGuard.Present(this, () =>
            {
                try
                {
                    var culture = System.Globalization.CultureInfo.CurrentCulture;
                    if (SessionSummaryGameName != null) SessionSummaryGameName.Text = gameName ?? string.Empty;
                    if (SessionSummaryTimeText != null) SessionSummaryTimeText.Text = timeText ?? string.Empty;
                    if (SessionSummaryCrText != null) SessionSummaryCrText.Text = "+" + cr.ToString("N0", culture) + " CR";
                    if (SessionSummaryGsText != null) SessionSummaryGsText.Text = "+" + gs.ToString("N0", culture) + " GS";
                    if (SessionSummaryXpText != null) SessionSummaryXpText.Text = "+" + xp.ToString("N0", culture) + " XP";
                    _sessionSummaryIndicator ??= new EvmeRen.Helpers.ButtonPulseIndicator(DetailGameAction, SessionSummaryPointerPopup, TimeSpan.FromSeconds(3));
                    _sessionSummaryIndicator.Show();
                }
                catch (Exception ex)
                {
                    EvmeRen.Helpers.CrashLogger.Breadcrumb($"ShowSessionSummaryIndicator (suppressed): {ex.Message}");
                }
            });
        }
        catch { }
    }

    /// <summary>
    /// Works like the session summary, but points at the saved-games button. It sets no text.
    /// </summary>
    public void ShowAutoSavedIndicator()
    {
        try
        {
            EvmeRen.Helpers.ForegroundPopupGuard.Present(this, () =>
            {
                try
                {
                    _autoSavedIndicator ??= new EvmeRen.Helpers.ButtonPulseIndicator(
                        DetailSavedGames, AutoSavedPointerPopup, TimeSpan.FromSeconds(3));
                    _autoSavedIndicator.Show();
                }
                catch (Exception ex)
                {
                    EvmeRen.Helpers.CrashLogger.Breadcrumb($"ShowAutoSavedIndicator (suppressed): {ex.Message}");
                }
            });
        }
        catch { }
    }
}
