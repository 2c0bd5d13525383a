/*
 * Groups message search hits under one conversation partner and derives the group header text: a
 * name that falls back to the public id, two-letter initials and a localized hit count.
 */
#nullable enable
using System.Collections.ObjectModel;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Social;

namespace EvmeRen.ViewModels.Social
{
    public sealed class MessageSearchGroupViewModel : SocialObservableObject
    {
        public ObservableCollection<MessageSearchHit> Hits { get; } = new();

        public MessageSearchGroupViewModel(string publicId, string displayName, string? avatarPath)
        {
            PublicId = publicId ?? "";
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? PublicId : displayName;
            AvatarPath = avatarPath;
        }

        public string PublicId { get; }
        public string DisplayName { get; }
        public string? AvatarPath { get; }

        public string Initials
        {
            get
            {
                var d = DisplayName.Trim();
                if (d.Length == 0) return "?";
                // With two or more words, takes the first letter of each of the first two;
                // otherwise takes the first two characters. "Ann-Marie Lee" gives "AM", and "bob"
                // gives "BO".
                var parts = d.Split(new[] { ' ', '-', '_' }, StringSplitOptions.RemoveEmptyEntries);
                return (parts.Length >= 2
                        ? new string(parts[0][0], 1) + new string(parts[1][0], 1)
                        : d.Substring(0, Math.Min(2, d.Length))).ToUpperInvariant();
            }
        }

        /// <summary>
        /// Exactly one hit uses its own singular key instead of formatting the plural one.
        /// </summary>
        public string CountText
            => Hits.Count == 1
                ? LocalizationManager.Tr("1 message")
                : string.Format(LocalizationManager.Tr("{0} messages"), Hits.Count);
    }
}
