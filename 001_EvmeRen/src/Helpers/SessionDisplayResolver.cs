using System.IO;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Economy;
using EvmeRen.Services.Retro;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Turns a play session's game id (the internal id, "steam:123"; ROMs "retro:&lt;rom id&gt;")
    /// into what the session cards show: the title, the platform or system, the cover and the wide
    /// art. PC games are looked up among the main window's library rows, ROMs in the ROM library.
    /// Nothing here throws; an unknown id gives "Unknown Game" and empty paths.
    /// </summary>
    public static class SessionDisplayResolver
    {
        public const string RetroPrefix = "retro:";

        public static bool IsRetro(string? gameId)
            => !string.IsNullOrWhiteSpace(gameId) && gameId.Trim().StartsWith(RetroPrefix, StringComparison.OrdinalIgnoreCase);

        /// <summary>The ROM id of a "retro:" id; any other id comes back trimmed.</summary>
        public static string StripRetroPrefix(string? gameId)
        {
            var id = (gameId ?? string.Empty).Trim();
            return IsRetro(id) ? id.Substring(RetroPrefix.Length) : id;
        }

        /// <summary>The ROM behind a "retro:" id, or null.</summary>
        public static RetroGame? ResolveRetroGame(string? gameId)
        {
            if (!IsRetro(gameId)) return null;
            try
            {
                var romId = StripRetroPrefix(gameId);
                var games = App.Services?.GetService<IRomLibraryService>()?.Games;
                return games?.FirstOrDefault(g => g != null && string.Equals(g.Id, romId, StringComparison.OrdinalIgnoreCase));
            }
            catch { return null; }
        }

        /// <summary>The system's name of a ROM session ("Super Nintendo"); empty otherwise.</summary>
        public static string ResolveSystemName(string? gameId)
        {
            try
            {
                var rom = ResolveRetroGame(gameId);
                if (rom == null) return string.Empty;
                return App.Services?.GetService<RetroPlatformCatalog>()?.GetById(rom.PlatformId)?.Name ?? string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>The game's title; the localized "Unknown Game" when the id matches nothing.</summary>
        public static string ResolveName(string? gameId)
        {
            try
            {
                if (IsRetro(gameId))
                {
                    var rom = ResolveRetroGame(gameId);
                    if (!string.IsNullOrWhiteSpace(rom?.Title)) return rom!.Title;
                }
                else
                {
                    var game = FindLibraryGame(gameId);
                    if (!string.IsNullOrWhiteSpace(game?.Name)) return game!.Name;
                }
            }
            catch { }
            return LocalizationManager.Tr("Unknown Game");
        }

        /// <summary>A cover for small cards: the custom cover, the cover, the row thumbnail; a ROM's box front.</summary>
        public static string ResolveThumbnail(string? gameId)
        {
            try
            {
                if (IsRetro(gameId))
                {
                    var media = ResolveRetroGame(gameId)?.Media;
                    return FirstExisting(media?.BoxFront, media?.Box3DRender, media?.TitleSnap);
                }
                var g = FindLibraryGame(gameId);
                return g == null ? string.Empty
                    : FirstExisting(g.CustomCoverImagePath, g.CoverImagePath, g.RowThumbnailPath, g.CapsuleImagePath);
            }
            catch { return string.Empty; }
        }

        /// <summary>Wide art for banners: hero, header, landscape, background; a ROM's banner, fan art or snaps.</summary>
        public static string ResolveWideArt(string? gameId)
        {
            try
            {
                if (IsRetro(gameId))
                {
                    var media = ResolveRetroGame(gameId)?.Media;
                    return FirstExisting(media?.BannerWide, media?.Fanart, media?.GameplaySnap, media?.TitleSnap, media?.BoxFront);
                }
                return WideArtOf(FindLibraryGame(gameId));
            }
            catch { return string.Empty; }
        }

        /// <summary>Wide art of the first library game of this name (any case), for reports whose id no longer matches.</summary>
        public static string ResolveWideArtForName(string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return string.Empty;
            try
            {
                var wanted = name.Trim();
                return WideArtOf(LibraryGames().FirstOrDefault(g => g != null && string.Equals(g.Name?.Trim(), wanted, StringComparison.OrdinalIgnoreCase)));
            }
            catch { return string.Empty; }
        }

        private static string WideArtOf(GameData? g)
            => g == null ? string.Empty
                : FirstExisting(g.HeroImagePath, g.HeaderImagePath, g.LandscapeImagePath, g.CustomBackgroundImagePath, g.BackgroundImagePath);

        private static GameData? FindLibraryGame(string? gameId)
        {
            if (string.IsNullOrWhiteSpace(gameId)) return null;
            var id = gameId.Trim();
            return LibraryGames().FirstOrDefault(g => g != null && string.Equals(InternalIdHelper.ComputeInternalId(g), id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>A copy of the library rows, read on the UI thread; empty without a main window.</summary>
        private static List<GameData> LibraryGames()
        {
            var copy = new List<GameData>();
            try
            {
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                dispatcher?.Invoke(() =>
                {
                    if (System.Windows.Application.Current?.MainWindow is MainWindow w && w.ViewModel?.Games != null)
                        copy.AddRange(w.ViewModel.Games);
                });
            }
            catch { }
            return copy;
        }

        /// <summary>The first path that is a pack URI or an existing file (relative ones under the app folder).</summary>
        private static string FirstExisting(params string?[] paths)
        {
            foreach (var p in paths)
            {
                if (string.IsNullOrWhiteSpace(p)) continue;
                if (p.StartsWith("pack:", StringComparison.OrdinalIgnoreCase)) return p;
                try
                {
                    var full = Path.IsPathRooted(p) ? p : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, p);
                    if (File.Exists(full)) return p;
                }
                catch { }
            }
            return string.Empty;
        }
    }
}
