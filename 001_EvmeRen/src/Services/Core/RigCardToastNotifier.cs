using System;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using Microsoft.Toolkit.Uwp.Notifications;

namespace EvmeRen.Services.Core
{
    /// <summary>
    /// Fires a Windows notification after the PC card is copied, so the user knows the clipboard changed.
    /// Runs off the UI thread and swallows every error: a missing notification must never break the copy itself.
    /// </summary>
    public static class RigCardToastNotifier
    {
        public static void ShowCopiedToClipboard(bool alsoSavedToPictures)
        {
            if (!ToastPreferences.IsEnabled("Desktop")) return;
            // ToastPreferences is checked on the calling thread; only building and showing the
            // notice runs on the thread pool.
            Task.Run(() =>
            {
                try { ShowCore(alsoSavedToPictures); } catch { }
            });
        }

        private static void ShowCore(bool alsoSavedToPictures)
        {
            string title = LocalizationManager.Tr("Your PC card is ready to paste");
            string body = alsoSavedToPictures
                ? LocalizationManager.Tr("It is on your clipboard and saved in your Pictures folder. Press Ctrl+V to paste it.")
                : LocalizationManager.Tr("It is on your clipboard. Press Ctrl+V to paste it.");

            var builder = new ToastContentBuilder()
                .AddText(title)
                .AddText(body);

            // An empty path means no logo; the notice is still shown without it.
            string logoPath = ToastImageProvider.EnsureBlendedLogoOnDisk();
            if (!string.IsNullOrEmpty(logoPath))
            {
                // A logo path that will not form a Uri is dropped rather than losing the whole
                // notice.
                try { builder.AddAppLogoOverride(new Uri(logoPath), ToastGenericAppLogoCrop.None); } catch { }
            }

            builder.Show();
        }
    }
}
