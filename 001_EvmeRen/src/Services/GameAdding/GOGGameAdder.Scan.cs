using System.Threading.Tasks;
using EvmeRen.Models;

namespace EvmeRen.Services.GameAdding
{
    public partial class GOGGameAdder
    {
        /// <summary>
        /// The form the installed-games scan uses: a GOG game found on disk by its goggame id. The
        /// row is built from GOG's product data with the linked account's playtime; the scan's
        /// executable is kept, and the known title and store page fill what the API leaves blank.
        /// </summary>
        public async Task<GameData?> CreateGameDataFromGogApi(long gameId, string? knownTitle, string? knownStoreUrl,
            bool isInstalled, string? knownInstallDir, string? apiHint)
        {
            var creds = _mainWindow.AuthViewModel.GogCredentials;
            var game = await CreateGameDataFromGogApi(gameId, creds?.AccessToken ?? "", creds?.UserId ?? "", isInstalled,
                string.IsNullOrWhiteSpace(knownInstallDir) ? null : knownInstallDir);
            if (game == null) return null;
            if (string.IsNullOrWhiteSpace(game.Name) && !string.IsNullOrWhiteSpace(knownTitle)) game.Name = knownTitle!;
            if ((string.IsNullOrWhiteSpace(game.GameWebsite) || game.GameWebsite == "N/A") && !string.IsNullOrWhiteSpace(knownStoreUrl))
                game.GameWebsite = knownStoreUrl!;
            return game;
        }
    }
}
