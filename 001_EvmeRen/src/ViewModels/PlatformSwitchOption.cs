/*
 * Wraps one game as a choice in a platform switcher. The constructor reads the platform, pill
 * label, chip logo pack and installed state once. After construction only IsSelected changes, and
 * it notifies bindings.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using EvmeRen.Helpers.Achievements;
using EvmeRen.Models;

namespace EvmeRen.ViewModels
{
    public sealed class PlatformSwitchOption : INotifyPropertyChanged
    {
        private bool _isSelected;

        /// <summary>
        /// A null game still gives empty strings and IsInstalled false. The installed check
        /// compares Status with "INSTALLED" case-insensitively.
        /// </summary>
        public PlatformSwitchOption(GameData game)
        {
            Game = game;
            Platform = game?.Platform ?? string.Empty;
            Label = game?.PlatformPillLabel ?? string.Empty;
            LogoPack = AchievementIconMapper.ResolvePcPlatformChipLogo(Platform);
            IsInstalled = string.Equals(game?.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase);
        }

        public GameData Game { get; }

        public string Platform { get; }

        public string Label { get; }

        public string LogoPack { get; }

        public bool IsInstalled { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Notifies only on a real change, so toggling to the same value raises nothing.
                if (_isSelected == value) return;
                _isSelected = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
