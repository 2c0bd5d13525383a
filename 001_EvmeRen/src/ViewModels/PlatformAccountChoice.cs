namespace EvmeRen.ViewModels
{
    using System.ComponentModel;

    /// <summary>
    /// One selectable platform account: its persisted PlatformCredentials, a display name,
    /// a caption and an avatar.
    /// </summary>
    public sealed class PlatformAccountChoice : INotifyPropertyChanged
    {
        /// <summary>
        /// Null when the choice has no stored account behind it.
        /// </summary>
        public EvmeRen.Services.GameAdding.PlatformCredentials? Credentials { get; init; } = null;
        public string DisplayName { get; init; } = string.Empty;
        public string Caption { get; init; } = string.Empty;

        private System.Windows.Media.ImageSource? _avatarSource;

        /// <summary>
        /// The account avatar. Settable; raises PropertyChanged when a different image is assigned.
        /// </summary>
        public System.Windows.Media.ImageSource? AvatarSource
        {
            get => _avatarSource;
            set
            {
                // Compares by reference, so assigning a different but equal-looking image still
                // raises the change.
                if (ReferenceEquals(_avatarSource, value)) return;
                _avatarSource = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AvatarSource)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
