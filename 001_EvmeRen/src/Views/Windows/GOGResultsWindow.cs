using System.Collections.Generic;
using System.Collections.ObjectModel;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;

namespace EvmeRen.Views.Windows
{
    /// <summary>The import summary after a GOG library add: the Steam results window with GOG's wording.</summary>
    public class GOGResultsWindow : SteamResultsWindow
    {
        public GOGResultsWindow(int gamesAdded = 0, int gamesInstalled = 0, int gamesNotInstalled = 0,
            ObservableCollection<SkippedGame>? skippedGames = null, List<GameData>? addedGames = null)
            : base(gamesAdded, gamesInstalled, gamesNotInstalled, skippedGames!, addedGames!)
        {
            Title = "GOG";
            MessageText.Text = string.Format(LocalizationManager.Tr("SUCCESSFULLY ADDED {0} GOG GAMES TO YOUR LIBRARY!"), gamesAdded);
        }
    }
}
