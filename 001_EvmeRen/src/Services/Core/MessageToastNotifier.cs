using System;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using Microsoft.Toolkit.Uwp.Notifications;

namespace EvmeRen.Services.Core
{
    /// <summary>
    /// Fires a Windows notification for a new message when the launcher window can't show its own
    /// toast (minimized, hidden or gone). A click opens the conversation. Errors are swallowed.
    /// </summary>
    public static class MessageToastNotifier
    {
        public static void ShowNewMessage(string? senderName, string? preview, string? conversationId)
        {
            if (!ToastPreferences.IsEnabled("Desktop")) return;
            Task.Run(() =>
            {
                try { ShowCore(senderName, preview, conversationId); } catch { }
            });
        }

        private static void ShowCore(string? senderName, string? preview, string? conversationId)
        {
            string title = string.IsNullOrWhiteSpace(senderName)
                ? LocalizationManager.Tr("New message")
                : string.Format(LocalizationManager.Tr("New message from {0}"), senderName);

            var builder = new ToastContentBuilder()
                .AddArgument(ToastRoute.ActionKey, ToastRoute.OpenMessage)
                .AddArgument(ToastRoute.ConversationIdKey, conversationId ?? string.Empty)
                .AddText(title);
            if (!string.IsNullOrWhiteSpace(preview)) builder.AddText(preview);

            string logoPath = ToastImageProvider.EnsureBlendedLogoOnDisk();
            if (!string.IsNullOrEmpty(logoPath))
            {
                try { builder.AddAppLogoOverride(new Uri(logoPath), ToastGenericAppLogoCrop.None); } catch { }
            }

            builder.Show();
        }
    }
}
