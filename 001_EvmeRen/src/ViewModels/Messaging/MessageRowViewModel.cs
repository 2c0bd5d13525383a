#nullable enable
using System.Text.RegularExpressions;
using System.Windows.Input;
using EvmeRen.Commands;
using EvmeRen.Helpers.Messaging;
using EvmeRen.Models.Messaging;
using EvmeRen.ViewModels.Social;

namespace EvmeRen.ViewModels.Messaging
{
    /// <summary>
    /// One message of the team inbox. Admin and referral notices arrive as structured envelopes
    /// and are written out here in the user's language; any other message shows its stored text.
    /// </summary>
    public sealed class MessageRowViewModel : SocialObservableObject
    {
        private bool _isRead;

        public MessageRowViewModel(SystemMessage message, Action<MessageRowViewModel>? onOpen = null)
        {
            Message = message ?? new SystemMessage();
            _isRead = Message.Read;
            OpenCommand = new RelayCommand(() => onOpen?.Invoke(this));

            AdminMessageEnvelope.TryParse(Message.Body, out var adminBody);
            ReferralMessageEnvelope.TryParse(Message.Body, out var referralBody);
            Admin = adminBody.IsAdminAction ? adminBody : null;
            Referral = referralBody.IsReferral ? referralBody : null;

            Title = BuildTitle(Message.Subject);
            Body = Admin != null ? AdminMessageLocalizer.BuildPreview(Admin)
                 : Referral != null ? ReferralMessageLocalizer.BuildPreview(Referral)
                 : PlainPreview(Message.Body);
        }

        public SystemMessage Message { get; }
        public long Id => Message.Id;
        public string Kind => Message.Kind;
        public string Sender => Message.Sender;
        public DateTime CreatedUtc => Message.CreatedUtc;
        public string? ImageUrl => Message.ImageUrl;

        /// <summary>The parsed admin notice, when the body is one.</summary>
        public AdminMessageEnvelope? Admin { get; }
        /// <summary>The parsed referral notice, when the body is one.</summary>
        public ReferralMessageEnvelope? Referral { get; }

        public string Title { get; }
        /// <summary>One line for the inbox row.</summary>
        public string Body { get; }

        public bool IsRead
        {
            get => _isRead;
            set
            {
                if (SetField(ref _isRead, value)) OnPropertyChanged(nameof(IsUnread));
            }
        }

        public bool IsUnread => !_isRead;

        public string WhenText => Message.CreatedUtc == default ? "" : Message.CreatedUtc.ToLocalTime().ToString("g");

        public ICommand OpenCommand { get; }

        private static string BuildTitle(string subject)
        {
            if (AdminMessageEnvelope.TryParse(subject, out var admin)) return AdminMessageLocalizer.BuildSubject(admin);
            if (ReferralMessageEnvelope.TryParse(subject, out var referral)) return ReferralMessageLocalizer.BuildSubject(referral);
            return subject ?? "";
        }

        /// <summary>Tags dropped and whitespace runs folded, for a one-line preview of any body.</summary>
        internal static string PlainPreview(string? body)
        {
            var text = Regex.Replace(body ?? "", "<[^>]+>", " ");
            text = System.Net.WebUtility.HtmlDecode(text);
            return Regex.Replace(text, @"\s+", " ").Trim();
        }
    }
}
