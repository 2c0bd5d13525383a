/*
 * A microphone entry for a list that can be bound to. It tells listeners about changes to
 * IsSelected, the only property that can change after construction.
 */
using System.ComponentModel;

namespace EvmeRen.Models.Speedrun
{
    public sealed class MicDevice : INotifyPropertyChanged
    {
        private bool _isSelected;

        /// <summary>
        /// A null id becomes an empty string. For example, name "  Headset " gives "Headset", and a
        /// blank name with id "abc" gives "abc".
        /// </summary>
        public MicDevice(string id, string name)
        {
            Id = id ?? string.Empty;
            Name = string.IsNullOrWhiteSpace(name) ? (id ?? string.Empty) : name.Trim();
        }

        /// <summary>Device endpoint ID.</summary>
        public string Id { get; }

        /// <summary>Trimmed friendly name, otherwise the raw ID.</summary>
        public string Name { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Setting the value it already has does nothing and raises no event, so listeners
                // only hear real changes.
                if (_isSelected == value) return;
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
