using System.ComponentModel;
using EvmeRen.Models.Platform;

namespace EvmeRen.Models
{
    /// <summary>One row of the add-local-games list: a scanned candidate with the details shown
    /// for it and whether the user keeps it ticked.</summary>
    public sealed class LocalGameCandidateItem : INotifyPropertyChanged
    {
        public LocalScanCandidate Candidate { get; init; } = null!;
        public string Name { get; init; } = "";
        public string FolderPath { get; init; } = "";
        public string CoverImagePath { get; init; } = "";
        public string ReleaseText { get; init; } = "";
        public string Genre { get; init; } = "";
        public string Developer { get; init; } = "";
        public string DetectedStore { get; init; } = "";

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public override string ToString() => Name;

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
