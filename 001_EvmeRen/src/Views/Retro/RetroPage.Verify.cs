using System;
using System.Linq;

namespace EvmeRen.Views.Retro
{
    public partial class RetroPage
    {
        /// <summary>
        /// Verify-time hook: selects the first listed ROM whose title matches, ignoring case.
        /// False while the list has no such row yet, so the caller retries.
        /// </summary>
        internal bool VerifySelectRomByTitle(string title)
        {
            if (_viewModel == null || string.IsNullOrWhiteSpace(title)) return false;
            var game = _viewModel.DisplayedGames.FirstOrDefault(g =>
                g != null && string.Equals(g.Title, title.Trim(), StringComparison.OrdinalIgnoreCase));
            if (game == null) return false;
            _viewModel.SelectedGame = game;
            return true;
        }
    }
}
