#nullable enable
using System.Windows.Input;
using EvmeRen.Commands;

namespace EvmeRen.ViewModels.Social
{
    /// <summary>One card of the friends dock: a new message ("message") or a friend request
    /// ("request").</summary>
    public sealed class FriendsDockItemViewModel : SocialObservableObject
    {
        private string _preview;
        private int _count = 1;

        public FriendsDockItemViewModel(string kind, string publicId, string displayName, string? avatarPath,
            string preview, Action<FriendsDockItemViewModel> onActivate, Action<FriendsDockItemViewModel> onDismiss)
        {
            Kind = kind;
            PublicId = publicId;
            DisplayName = displayName;
            AvatarPath = avatarPath;
            _preview = preview;
            ActivateCommand = new RelayCommand(() => onActivate(this));
            DismissCommand = new RelayCommand(() => onDismiss(this));
        }

        public string Kind { get; }
        public string PublicId { get; }
        public string DisplayName { get; }
        public string? AvatarPath { get; }

        public string Preview
        {
            get => _preview;
            set => SetField(ref _preview, value);
        }

        /// <summary>How many messages this card stands for.</summary>
        public int Count
        {
            get => _count;
            set => SetField(ref _count, value);
        }

        public ICommand ActivateCommand { get; }
        public ICommand DismissCommand { get; }
    }
}
