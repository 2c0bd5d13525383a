/*
 * Translates the description shown in the game detail panel, using the target value carried in the
 * clicked menu item's Tag and the DescriptionTranslateClient resolved from App.Services. On
 * success the text box, the game's stored custom description and the saved game list are all
 * updated, ServerMeFetcher.FetchAsync is started without being awaited, and a notification reports
 * the fee. On failure the server's error code is turned into a localized dialog by
 * ShowTranslateFailure. A refresh visual covers the request and is ended in a finally block, and
 * any exception that escapes the flow becomes a crash-log breadcrumb instead of reaching the
 * caller.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using Microsoft.Toolkit.Uwp.Notifications;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Services.Server;
using EvmeRen.Views.Dialogs;

namespace EvmeRen;

public partial class MainWindow
{
    /// <summary>
    /// The whole body sits inside one try, so a failure anywhere ends as a breadcrumb rather than
    /// an exception on the returned Task.
    /// </summary>
    private async Task TranslateDescriptionAsync(MenuItem item)
    {
        try
        {
            if (item is null) return;
            // A missing or non-string Tag becomes an empty target, and the method then returns
            // without any dialog.
            string target = item.Tag as string ?? string.Empty;
            if (string.IsNullOrEmpty(target)) return;

            // Captured before the await so the result is applied to the game shown when the
            // request began, even if the panel has since changed.
            var game = CurrentDetailGame;
            string source = (DetailGameDescription?.Text ?? string.Empty).Trim();
            // The localized placeholder text counts as no description, compared case-insensitively
            // under the current culture, so the placeholder itself is never sent.
            if (source.Length == 0
                || string.Equals(source, LocalizationManager.Tr("No description available."),
                    StringComparison.CurrentCultureIgnoreCase))
            {
                DarkMessageBox.Show(
                    LocalizationManager.Tr("There is no description here to translate yet."),
                    LocalizationManager.Tr("Nothing to translate"));
                return;
            }

            // Resolves to null while the service container or this client is not yet available,
            // which produces the not-ready dialog.
            var client = App.Services?.GetService<DescriptionTranslateClient>();
            if (client is null)
            {
                DarkMessageBox.Show(
                    LocalizationManager.Tr("EvmeRen is still starting up. Give it a moment and try again."),
                    LocalizationManager.Tr("Not ready yet"));
                return;
            }

            try { DetailGameDescription?.Focus(); } catch { }
            // Paired with EndDescriptionRefreshVisual in the finally below, so the visual is
            // cleared whether TranslateAsync returns or throws.
            BeginDescriptionRefreshVisual();

            DescriptionTranslateClient.TranslateResult result;
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, which the following writes to
                // controls and the view require.
                result = await client.TranslateAsync(game?.ID, source, target).ConfigureAwait(true);
            }
            finally
            {
                EndDescriptionRefreshVisual();
            }

            // Both conditions are needed; an Ok result with blank text is reported through
            // ShowTranslateFailure, using whatever Error it carries.
            if (result.Ok && !string.IsNullOrWhiteSpace(result.Text))
            {
                if (DetailGameDescription is not null) DetailGameDescription.Text = result.Text!;
                if (game is not null)
                {
                    game.ApplyCustomDescription(result.Text!);
                    // A failed save is ignored, so the new description stays applied in memory and
                    // on screen.
                    try { await SaveGamesAsync(); } catch { }
                    // Metadata is rebuilt only if the same game instance is still in the detail
                    // panel.
                    if (ReferenceEquals(CurrentDetailGame, game)) PopulateDetailMetadata(game);
                }

                try { App.Services?.GetService<ServerMeFetcher>()?.FetchAsync(); }
                catch { }

                // Fee is formatted with N0, so 1500 shows as "1,500" under an en-US culture.
                ShowNotificationText(string.Format(
                    LocalizationManager.Tr("Translated the description. That cost {0} CR."),
                    result.Fee.ToString("N0")));
                return;
            }

            ShowTranslateFailure(result);
        }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb("TranslateDescriptionAsync (suppressed): " + ex.Message);
        }
    }

    /// <summary>
    /// Maps the server error code to a title and message; a null or unrecognised code falls to the
    /// default message.
    /// </summary>
    private static void ShowTranslateFailure(DescriptionTranslateClient.TranslateResult result)
    {
        string title = LocalizationManager.Tr("Could not translate");
        string message;
        switch (result.Error)
        {
            case "insufficient_cr":
                // Only this case replaces the default title and reports both the fee and the
                // user's current CR balance.
                title = LocalizationManager.Tr("Not enough CR");
                message = string.Format(
                    LocalizationManager.Tr("A translation costs {0} CR and you have {1} CR."),
                    result.Fee.ToString("N0"), result.Cr.ToString("N0"));
                break;
            case "translation_budget_exhausted":
                message = LocalizationManager.Tr(
                    "Translation is unavailable for the rest of this month. Nothing was charged.");
                break;
            case "translation_unavailable":
                message = LocalizationManager.Tr("Translation is temporarily unavailable. Nothing was charged.");
                break;
            case "text_too_long":
                message = LocalizationManager.Tr(
                    "This description is too long to translate. Nothing was charged.");
                break;
            case "not_signed_in":
                message = LocalizationManager.Tr("Sign in to EvmeRen to translate a description.");
                break;
            default:
                message = LocalizationManager.Tr(
                    "The translation could not be completed. Nothing was charged.");
                break;
        }

        DarkMessageBox.Show(message, title);
    }
}
