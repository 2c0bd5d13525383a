using EvmeRen.Controls;
using EvmeRen.Models.Social;
using EvmeRen.Services.Social;
using EvmeRen.Views.Dialogs;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace EvmeRen.Helpers.Social;

/// <summary>
/// Shared entry point for every report surface.
/// Collects the reason through <see cref="ReportDialog"/>, hands the request to
/// <see cref="IReportService"/>, and turns the outcome into a toast on success or
/// a warning message on failure.
/// </summary>
public static class ReportFlow
{
    /// <summary>
    /// Run the full report flow. <paramref name="prefilled"/> carries what is being
    /// reported; the dialog collects the reason and the details. A null
    /// <paramref name="owner"/> is allowed — the dialog then opens unowned.
    /// </summary>
    public static async Task ReportAsync(Window? owner, ReportRequest? prefilled)
    {
        try
        {
            // Nothing to report without an offender id; returns silently with no message.
            if (prefilled is null || string.IsNullOrWhiteSpace(prefilled.OffenderPublicId)) return;
            // Both gate checks run before the dialog so the user isn't asked for a reason that
            // can't be sent.
            if (!ReportGate.Instance.CanReport)
            {
                ShowError(owner, Tr("Reporting is turned off for your account."));
                return;
            }
            if (ReportGate.Instance.HasReported(prefilled))
            {
                ShowError(owner, Tr("You have already reported this."));
                return;
            }

            var dialog = new ReportDialog(prefilled);
            try
            {
                // Owner is only set on a loaded window; WPF throws when the owner hasn't been
                // shown yet.
                if (owner is not null && owner.IsLoaded) dialog.Owner = owner;
            }
            catch { /* placement is cosmetic */ }

            // Modal; the rest of the flow resumes only after the dialog closes.
            dialog.ShowDialog();
            if (!dialog.WasSubmitted) return;

            // With no report service the user still gets a generic error rather than nothing.
            var svc = App.Services?.GetService<IReportService>();
            if (svc is null) { ShowError(owner, FriendlyError.Generic); return; }

            // The same prefilled object is sent, so the dialog must have written Reason and
            // details into it.
            var result = await svc.SubmitAsync(prefilled);
            if (result.Ok)
            {
                // Marked only after the server accepts it, so a failed submit can be retried.
                ReportGate.Instance.MarkReported(prefilled);
                var reasonLabel = ReportDialog.FriendlyLabel(prefilled.Reason);
                AchievementToast.ShowReportSubmittedToast(
                    prefilled.OffenderDisplayName,
                    prefilled.OffenderAvatarUrl,
                    prefilled.SurfaceLabel,
                    reasonLabel);
            }
            else
            {
                // Server codes compare trimmed and case-insensitive.
                var code = (result.Error ?? string.Empty).Trim().ToLowerInvariant();
                // Fold the duplicate-report reject into the report gate too, so the control
                // hides for the rest of the session even if the gate flag wasn't primed.
                if (code == "already_reported") ReportGate.Instance.MarkReported(prefilled);
                else if (code == "reporting_disabled") ReportGate.Instance.SetCanReport(false);

                // The raw code goes to FriendlyError, not the normalized one.
                ShowError(owner, FriendlyError.ForServerCode(result.Error, "ReportFlow.Submit"));
            }
        }
        catch
        {
            // Any unexpected failure ends in the generic message; this method never throws to its
            // caller.
            try { ShowError(owner, FriendlyError.Generic); } catch { /* dialog failure is non-fatal */ }
        }
    }

    private static void ShowError(Window? owner, string message)
    {
        try
        {
            DarkMessageBox.Show(message, Tr("Report Failed"),
                MessageBoxButton.OK, MessageBoxImage.Warning, owner);
        }
        catch { /* dialog failure is non-fatal */ }
    }

    // Localize the flow's own UI strings.
    private static string Tr(string key) => EvmeRen.Helpers.Localization.LocalizationManager.Tr(key);
}
