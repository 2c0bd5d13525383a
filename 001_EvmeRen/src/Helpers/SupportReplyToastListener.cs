using System;
using System.Collections.Generic;
using System.Linq;
using EvmeRen.Controls;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Server;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Shows a toast when a reply from support arrives in the system messages (an unread message
    /// whose category is "support"). The messages present at start only seed state, so launching
    /// the app never toasts.
    /// </summary>
    public sealed class SupportReplyToastListener
    {
        private readonly ISystemMessageService _messages;
        private readonly HashSet<long> _seen = new();
        private readonly object _gate = new();

        public SupportReplyToastListener(ISystemMessageService messages)
        {
            _messages = messages ?? throw new ArgumentNullException(nameof(messages));
            foreach (var m in _messages.Messages) _seen.Add(m.Id);
            _messages.Changed += OnChanged;
        }

        private void OnChanged()
        {
            try
            {
                List<Models.Messaging.SystemMessage> fresh;
                lock (_gate)
                {
                    fresh = _messages.Messages.Where(m => _seen.Add(m.Id)).ToList();
                }
                foreach (var reply in fresh.Where(m => !m.Read && string.Equals(m.Category, "support", StringComparison.OrdinalIgnoreCase)))
                    ShowToast(reply.Subject, reply.Sender);
            }
            catch { }
        }

        private static void ShowToast(string subject, string sender)
        {
            try
            {
                // The host panel is read through UiDispatch, because Changed may arrive off the
                // UI thread.
                var host = UiDispatch.Read(
                    () => (System.Windows.Application.Current?.MainWindow as MainWindow)?.MainContentGrid,
                    "support reply toast: main content panel");
                if (host == null) return;
                AchievementToast.ShowAchievementToast(
                    host,
                    emojiIcon: "💬",
                    achievementName: string.IsNullOrWhiteSpace(subject) ? LocalizationManager.Tr("Support replied") : subject,
                    achievementDescription: string.IsNullOrWhiteSpace(sender) ? LocalizationManager.Tr("Open your messages to read it") : sender,
                    accentColor: "#4FC3F7",
                    points: 0,
                    minutesPlayed: 0,
                    headerText: LocalizationManager.Tr("Support replied"),
                    msToDisplay: 0,
                    cornerImageUri: "",
                    cornerImageIconKind: "Icon.Message",
                    cornerImagePath: "");
            }
            catch { }
        }
    }
}
