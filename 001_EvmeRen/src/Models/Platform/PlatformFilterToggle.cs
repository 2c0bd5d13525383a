using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace EvmeRen.Models.Platform
{
    /// <summary>
    /// One platform logo in the PC games filter strip. Only connected platforms get a toggle;
    /// a selected toggle narrows the library to that platform.
    /// </summary>
    public sealed class PlatformFilterToggle : INotifyPropertyChanged
    {
        public string PlatformKey { get; }
        public string Label { get; }
        // Pack URI of the platform's logo, shown through PlatformLogoPackConverter.
        public string LogoPack { get; }

        public PlatformFilterToggle(string platformKey, string label, string logoPack)
        {
            PlatformKey = platformKey ?? string.Empty;
            Label = label ?? PlatformKey;
            LogoPack = logoPack ?? string.Empty;
        }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(); } }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
