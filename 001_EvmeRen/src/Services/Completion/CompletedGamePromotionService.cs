using System;
using System.IO;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Services.Platform;

namespace EvmeRen.Services.Completion
{
    /// <summary>Builds a catalog <see cref="GameData"/> from a promoted <see cref="CompletedGame"/>.</summary>
    public sealed class CompletedGamePromotionService
    {
        /// <summary>True when the completion is eligible for library promotion (titled, not yet tied to a source game).</summary>
        public bool CanPromote(CompletedGame? completion)
        {
            if (completion == null) return false;
            if (!string.IsNullOrWhiteSpace(completion.SourceGameId)) return false;
            return !string.IsNullOrWhiteSpace(completion.GameTitle);
        }

        /// <summary>
        /// Produce a library entry that mirrors the completed row. Never mutates
        /// <paramref name="completion"/> — its metadata is only used as a fallback
        /// (the look-up result takes precedence when supplied).
        /// </summary>
        public async Task<GameData?> BuildPromotionAsync(CompletedGame? completion, GameData? lookedUpGame)
        {
            try
            {
                if (!CanPromote(completion)) return null;

                var title = (completion!.GameTitle ?? string.Empty).Trim();
                if (title.Length == 0) return null;

                // Start from live look-up result if we have one; otherwise a minimal shell
                // carrying only what the completion itself knows.
                var game = lookedUpGame ?? new GameData();
                if (string.IsNullOrWhiteSpace(game.Name)) game.Name = title;

                // Force the catalog flags.
                game.Platform = "EvmeRen";
                game.Status   = "NOT INSTALLED";
                game.Action   = "INSTALL";
                game.AddedTimestampUtc ??= DateTime.UtcNow;
                game.AddedAsLocalUnsigned = true;

                // Give the promoted entry a stable history id.
                if (string.IsNullOrWhiteSpace(game.InternalHistoryId)) game.InternalHistoryId = Guid.NewGuid().ToString();

                // Backfill promotion metadata from the completion row itself so the tile has
                // something to show even on offline look-up misses.
                if (string.IsNullOrWhiteSpace(game.Developer)) game.Developer = (completion.Developer ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(game.Publisher)) game.Publisher = (completion.Publisher ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(game.Genre))     game.Genre     = (completion.Genre     ?? string.Empty).Trim();

                // Cover cascade — only when the look-up didn't already supply one.
                if (string.IsNullOrWhiteSpace(game.CoverImagePath) &&
                    !string.IsNullOrWhiteSpace(completion.CoverImagePath))
                {
                    game.CoverImagePath = completion.CoverImagePath;
                }

                // Release date backfills the catalog's date fields.
                if (string.IsNullOrWhiteSpace(game.ReleaseDate) && completion.HasKnownReleaseDate)
                {
                    game.ReleaseDate = completion.ReleaseDate.ToString("yyyy-MM-dd");
                    if (string.IsNullOrWhiteSpace(game.ReleaseYear))
                        game.ReleaseYear = completion.ReleaseDate.Year.ToString();
                }

                // Promotion comes from a completed row, so the entry is marked completed.
                game.IsCompleted = true;

                if (string.IsNullOrWhiteSpace(game.DateCompleted) &&
                    completion.CompletedDate.Year > 1)
                {
                    game.DateCompleted = completion.CompletedDate.ToString("yyyy-MM-dd");
                }

                // Make sure the entry has row art.
                await EnsureRowImageAsync(game).ConfigureAwait(false);

                return game;
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb($"CompletedGamePromotionService.BuildPromotionAsync (suppressed): {ex.Message}");
                return null;
            }
        }

        private static async Task EnsureRowImageAsync(GameData game)
        {
            string name = (game.Name ?? string.Empty).Trim();
            if (name.Length == 0)
                return;

            // Reuse an existing cover when present.
            if (string.IsNullOrWhiteSpace(game.RowThumbnailPath) && !string.IsNullOrWhiteSpace(game.CoverImagePath))
            {
                TryMakeThumbnail(game, name);
            }

            if (string.IsNullOrWhiteSpace(game.RowThumbnailPath) && string.IsNullOrWhiteSpace(game.CoverImagePath))
            {
                // Light network attempt — offline is fine; generated art still lands below.
                try
                {
                    await GameImageFetcher.FetchAsync(name).ConfigureAwait(false);
                    var portrait = GameImageFetcher.GetExistingPortraitPath(name);
                    if (!string.IsNullOrWhiteSpace(portrait))
                        game.CoverImagePath = portrait;
                }
                catch { }

                if (!string.IsNullOrWhiteSpace(game.CoverImagePath))
                    TryMakeThumbnail(game, name);
            }

            if (string.IsNullOrWhiteSpace(game.RowThumbnailPath))
            {
                try { GeneratedGameArtService.EnsureRequiredArt(game); } catch { }
            }
        }

        private static void TryMakeThumbnail(GameData game, string name)
        {
            try
            {
                string source = ResolveFull(game.CoverImagePath ?? string.Empty);
                string? thumb = ImageStorageService.GenerateAndSaveRowThumbnail(source, name);
                if (!string.IsNullOrWhiteSpace(thumb))
                    game.RowThumbnailPath = thumb;
            }
            catch { }
        }

        private static string ResolveFull(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path)) return string.Empty;
                return System.IO.Path.IsPathRooted(path)
                    ? path
                    : System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
            }
            catch { return path; }
        }
    }
}
