using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace EvmeRen.Models.Platform
{
    /// <summary>
    /// One row of a platform's account menu in the PC games filter: an account group of the
    /// library (keyed "id:..." or "name:..." or "unknown"), a known login with no games yet, or
    /// the "All" row that clears the account narrowing.
    /// </summary>
    public sealed class PlatformAccountFilterOption : INotifyPropertyChanged
    {
        public string PlatformKey { get; }
        public string PlatformDisplay { get; }
        public string DisplayLabel { get; }
        public int GameCount { get; }
        // Empty for the "All" row.
        public string GroupKey { get; }
        public bool IsAllRow { get; }
        public string? AvatarUrl { get; }
        // Logo pack shown when the account has no avatar.
        public string? AvatarFallbackPack { get; }
        // The EvmeRen account picture, for the group that is the signed-in EvmeRen account.
        public System.Windows.Media.ImageSource? EvmeRenAccountImage { get; }

        public PlatformAccountFilterOption(string platformKey, string platformDisplay, string displayLabel, int gameCount,
                                           string groupKey, bool isAllRow, string? avatarUrl, string? avatarFallbackPack,
                                           System.Windows.Media.ImageSource? evmeRenAccountImage)
        {
            PlatformKey = platformKey ?? string.Empty;
            PlatformDisplay = platformDisplay ?? PlatformKey;
            DisplayLabel = displayLabel ?? string.Empty;
            GameCount = gameCount;
            GroupKey = groupKey ?? string.Empty;
            IsAllRow = isAllRow;
            AvatarUrl = string.IsNullOrWhiteSpace(avatarUrl) ? null : avatarUrl;
            AvatarFallbackPack = string.IsNullOrWhiteSpace(avatarFallbackPack) ? null : avatarFallbackPack;
            EvmeRenAccountImage = evmeRenAccountImage;
        }

        private bool _isActive;
        public bool IsActive
        {
            get => _isActive;
            set { if (_isActive != value) { _isActive = value; OnPropertyChanged(); } }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
