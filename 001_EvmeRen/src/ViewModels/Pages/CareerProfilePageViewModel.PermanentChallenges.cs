/*
 * Holds paging, filter and search state for the permanent challenges, together with their grouped
 * collection. The visible count starts at one page of tiles.
 */
using System.Collections.ObjectModel;
using System.Windows;
using EvmeRen.Commands;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Platform;
using EvmeRen.Models.Career;
using EvmeRen.Services.Core;

namespace EvmeRen.ViewModels.Pages
{
    public partial class CareerProfilePageViewModel
    {
        /// <summary>
        /// Page size in tiles; the first page shows 60.
        /// </summary>
        private const int PermanentPageSize = 60;

        private IReadOnlyList<PermanentChallengeTile> _allPermanentTiles = new List<PermanentChallengeTile>();

        private string _permanentFilter = "All";

        private string _permanentSearch = string.Empty;

        /// <summary>
        /// Starts at one page, that is 60 tiles.
        /// </summary>
        private int _permanentVisibleCount = PermanentPageSize;

        public ObservableCollection<PermanentChallengeGroup> PermanentChallengeGroups { get; } = new();
    }
}
