using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using EvmeRen.Helpers;
using EvmeRen.Models;

namespace EvmeRen.ViewModels
{
    /// <summary>
    /// One column of the backlog board: the games whose backlog status is this lane's code.
    /// </summary>
    public sealed class BacklogBoardLane
    {
        public BacklogBoardLane(string code)
        {
            Code = code;
        }

        public string Code { get; }

        public string Title => BacklogStatusCatalog.LabelFor(Code);

        public ObservableCollection<GameData> Games { get; } = new();
    }

    /// <summary>
    /// The backlog board: one lane for each status of BacklogStatusCatalog, in its order, and the
    /// card selected in the drawer.
    /// </summary>
    public sealed class BacklogBoardViewModel : INotifyPropertyChanged
    {
        private GameData? _selectedBoardGame;

        public BacklogBoardViewModel()
        {
            foreach (var code in BacklogStatusCatalog.OrderedCodes)
                Lanes.Add(new BacklogBoardLane(code));
        }

        public ObservableCollection<BacklogBoardLane> Lanes { get; } = new();

        public GameData? SelectedBoardGame
        {
            get => _selectedBoardGame;
            set
            {
                if (ReferenceEquals(_selectedBoardGame, value)) return;
                _selectedBoardGame = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Refills the lanes. A backlog game goes to the lane of its status (blank or unknown
        /// counts as WANT); the beaten games fill the BEATEN lane. The selection stays while its
        /// game is still on the board.
        /// </summary>
        public void Rebuild(IEnumerable<GameData> backlog, IEnumerable<GameData> beaten)
        {
            foreach (var lane in Lanes) lane.Games.Clear();
            foreach (var game in backlog ?? Enumerable.Empty<GameData>())
            {
                if (game == null) continue;
                LaneFor(StatusOf(game)).Games.Add(game);
            }
            var beatenLane = LaneFor(BacklogStatusCatalog.Beaten);
            foreach (var game in beaten ?? Enumerable.Empty<GameData>())
            {
                if (game == null || beatenLane.Games.Contains(game)) continue;
                beatenLane.Games.Add(game);
            }
            if (_selectedBoardGame != null && !Lanes.Any(l => l.Games.Contains(_selectedBoardGame)))
                SelectedBoardGame = null;
        }

        /// <summary>Moves a card from whichever lane holds it to the end of the lane of the code.</summary>
        public void MoveGameToLane(GameData game, string code)
        {
            if (game == null) return;
            foreach (var lane in Lanes) lane.Games.Remove(game);
            LaneFor(BacklogStatusCatalog.IsKnown(code) ? code.Trim().ToUpperInvariant() : BacklogStatusCatalog.Want).Games.Add(game);
        }

        private static string StatusOf(GameData game)
            => BacklogStatusCatalog.IsKnown(game.BacklogStatus) ? game.BacklogStatus!.Trim().ToUpperInvariant() : BacklogStatusCatalog.Want;

        private BacklogBoardLane LaneFor(string code)
            => Lanes.First(l => string.Equals(l.Code, code, StringComparison.Ordinal));

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
