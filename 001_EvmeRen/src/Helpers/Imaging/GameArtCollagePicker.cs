using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using EvmeRen.Models;

namespace EvmeRen.Helpers.Imaging
{
    /// <summary>
    /// Picks the art for a running game's Now Playing backdrop from the game's own local images.
    /// Wide art is taken in the order custom background, hero, background, landscape, header
    /// (each file once, only files on disk; relative paths are under the app folder). Three or
    /// more give a three-column Mosaic; otherwise the first is shown full bleed, as Hero when it
    /// is the user's background or the hero art, else as Single. No wide art gives no plan art.
    /// </summary>
    public static class GameArtCollagePicker
    {
        private const int MosaicPanels = 3;

        /// <summary>Stable per-game key ("platform|name", lower case); empty for no game or no name.</summary>
        public static string BuildGameKey(GameData? game)
        {
            if (game == null || string.IsNullOrWhiteSpace(game.Name)) return string.Empty;
            return ((game.Platform ?? string.Empty).Trim() + "|" + game.Name.Trim()).ToLowerInvariant();
        }

        /// <summary>Builds the plan off the UI thread (it checks files on disk).</summary>
        public static Task<GameArtCollagePlan> BuildAsync(GameData game) => Task.Run(() => Build(game));

        public static GameArtCollagePlan Build(GameData? game)
        {
            var key = BuildGameKey(game);
            if (game == null) return new GameArtCollagePlan { GameKey = key };

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var panels = new List<string>();
            bool heroFirst = false;
            void Add(string? path, bool isHero)
            {
                var full = Resolve(path);
                if (full == null || !seen.Add(full)) return;
                if (panels.Count == 0) heroFirst = isHero;
                panels.Add(full);
            }
            Add(game.CustomBackgroundImagePath, true);
            Add(game.HeroImagePath, true);
            Add(game.BackgroundImagePath, false);
            Add(game.LandscapeImagePath, false);
            Add(game.HeaderImagePath, false);

            var layout = panels.Count >= MosaicPanels ? GameArtCollageLayout.Mosaic
                : panels.Count == 0 ? GameArtCollageLayout.None
                : heroFirst ? GameArtCollageLayout.Hero
                : GameArtCollageLayout.Single;
            if (layout == GameArtCollageLayout.Mosaic) panels = panels.GetRange(0, MosaicPanels);
            else if (panels.Count > 1) panels = panels.GetRange(0, 1);

            return new GameArtCollagePlan
            {
                GameKey = key,
                Layout = layout,
                Panels = panels,
                LogoPath = Resolve(game.LogoImagePath),
            };
        }

        private static string? Resolve(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            try
            {
                var full = Path.IsPathRooted(path) ? path : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
                return File.Exists(full) ? Path.GetFullPath(full) : null;
            }
            catch { return null; }
        }
    }
}
