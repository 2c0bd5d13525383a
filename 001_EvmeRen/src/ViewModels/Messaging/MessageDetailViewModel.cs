#nullable enable
using System.Text.RegularExpressions;
using System.Windows.Media;
using EvmeRen.Helpers.Messaging;
using EvmeRen.ViewModels.Social;

namespace EvmeRen.ViewModels.Messaging
{
    /// <summary>
    /// The open message card: its subject and body, whether the body is an HTML broadcast (shown in
    /// a web view) or text, the pill and coloured amounts of admin and referral notices, and the
    /// banner image.
    /// </summary>
    public sealed class MessageDetailViewModel : SocialObservableObject
    {
        private static readonly Regex HtmlTag = new(@"<\s*(html|body|div|p|table|img|h[1-6]|br|span|a)\b", RegexOptions.IgnoreCase);
        private readonly MessageRowViewModel _row;
        private bool _isHtmlBody;
        private ImageSource? _image;

        public MessageDetailViewModel(MessageRowViewModel row)
        {
            _row = row;
            var raw = row.Message.Body ?? "";
            IsAdminAction = row.Admin != null;
            IsReferralReward = row.Referral?.T == "referral_reward";
            _isHtmlBody = !IsAdminAction && row.Referral == null && HtmlTag.IsMatch(raw);
            Body = IsAdminAction ? AdminMessageLocalizer.BuildPreview(row.Admin!)
                 : row.Referral != null ? ReferralMessageLocalizer.BuildBody(row.Referral)
                 : raw;
            BodySegments = IsAdminAction ? AdminMessageLocalizer.SplitBodySegments(row.Admin!)
                         : IsReferralReward ? ReferralMessageLocalizer.BuildRewardSegments(row.Referral!)
                         : new List<BodySegment>();

            var pill = (row.Admin?.AdminPill ?? "").Trim().ToLowerInvariant();
            PillIsAdmin = pill == "admin";
            PillIsModerator = pill == "moderator";
            PillIsFounder = pill == "founder";
            PillIsPro = IsAdminAction && !PillIsAdmin && !PillIsModerator && !PillIsFounder;
        }

        public string Subject => _row.Title;
        public string Sender => _row.Sender;
        public string WhenText => _row.WhenText;

        /// <summary>The HTML of a broadcast, or the message text.</summary>
        public string Body { get; private set; }

        public IReadOnlyList<BodySegment> BodySegments { get; }

        public bool IsHtmlBody
        {
            get => _isHtmlBody;
            private set
            {
                if (SetField(ref _isHtmlBody, value)) OnPropertyChanged(nameof(IsPlainBody));
            }
        }

        public bool IsPlainBody => !_isHtmlBody && !IsAdminAction && !IsReferralReward;
        public bool IsAdminAction { get; }
        public bool IsReferralReward { get; }

        public bool PillIsAdmin { get; }
        public bool PillIsModerator { get; }
        public bool PillIsFounder { get; }
        public bool PillIsPro { get; }

        public ImageSource? Image
        {
            get => _image;
            private set
            {
                if (SetField(ref _image, value)) OnPropertyChanged(nameof(HasImage));
            }
        }

        public bool HasImage => _image != null;

        /// <summary>The web view couldn't show the broadcast: show its text instead.</summary>
        public void MarkPlainFallback()
        {
            if (!_isHtmlBody) return;
            Body = Regex.Replace(System.Net.WebUtility.HtmlDecode(Regex.Replace(Body, @"<(br|/p|/div|/h[1-6])\s*/?>", "\n", RegexOptions.IgnoreCase)
                .Replace("<", " <")), "<[^>]+>", "").Trim();
            OnPropertyChanged(nameof(Body));
            IsHtmlBody = false;
        }

        /// <summary>Fetches the banner image once into the local message-image cache.</summary>
        public async void LoadImageAsync()
        {
            var url = _row.ImageUrl;
            if (string.IsNullOrWhiteSpace(url) || _image != null) return;
            try
            {
                var local = await EvmeRen.Helpers.Imaging.MessageImageLoader.EnsureLocalAsync(url);
                if (local != null) Image = EvmeRen.Helpers.Imaging.MessageImageLoader.LoadFromFile(local);
            }
            catch { /* the card shows without its banner */ }
        }
    }
}
