/*
 * Tracks Steam game import progress: the set of app ids already added, two busy flags and an
 * owned-game count. Each setter assigns only when the value differs and raises no notification, so
 * it behaves like a plain property.
 */
using System.Collections.Generic;

namespace EvmeRen.Models
{
    // ======================= STEAM PROGRESS STATE =======================
    public class SteamProgressState
    {
        private HashSet<int> _addedGameAppIds = new HashSet<int>();
        private bool _isAddingGames = false;
        private bool _isDownloadingMetadata = false;
        private int _totalOwnedGames = 0;

        /// <summary>
        /// The set is compared by reference. Assigning null always installs a new empty set,
        /// because the current set is never null, so the getter never returns null.
        /// </summary>
        public HashSet<int> AddedGameAppIds
        {
            get => _addedGameAppIds;
            set
            {
                if (_addedGameAppIds != value)
                {
                    _addedGameAppIds = value ?? new HashSet<int>();
                }
            }
        }

        public bool IsAddingGames
        {
            get => _isAddingGames;
            set
            {
                if (_isAddingGames != value)
                {
                    _isAddingGames = value;
                }
            }
        }

        public bool IsDownloadingMetadata
        {
            get => _isDownloadingMetadata;
            set
            {
                if (_isDownloadingMetadata != value)
                {
                    _isDownloadingMetadata = value;
                }
            }
        }

        public int TotalOwnedGames
        {
            get => _totalOwnedGames;
            set
            {
                if (_totalOwnedGames != value)
                {
                    _totalOwnedGames = value;
                }
            }
        }
    }
}
