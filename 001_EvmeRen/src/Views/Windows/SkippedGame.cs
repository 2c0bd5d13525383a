using System.Windows;

namespace EvmeRen.Views.Windows
{
    /// <summary>
    /// Holds one game that the import passed over, with the reason it was skipped and its data for
    /// adding it later.
    /// </summary>
    public class SkippedGame
    {
        private string? _name;
        private string? _reason;
        private Models.GameData? _gameData;

        public string? Name
        {
            get { return _name; }
            set
            {
                // The equality checks only skip redundant writes; no change notification is
                // raised, so a bound view will not refresh when a value changes.
                if (_name != value)
                {
                    _name = value;
                }
            }
        }

        public string? Reason
        {
            get { return _reason; }
            set
            {
                if (_reason != value)
                {
                    _reason = value;
                }
            }
        }

        public Models.GameData? GameData
        {
            get { return _gameData; }
            set
            {
                // Reference comparison is used, so a different GameData object with the same
                // contents still replaces the stored one.
                if (!ReferenceEquals(_gameData, value))
                {
                    _gameData = value;
                }
            }
        }
    }
}
