/*
 * Finds art for a speedrun target by building an ordered, de-duplicated list of candidate image
 * paths and taking the first one that loads. The order depends on the slot: Hero prefers wide
 * backdrops such as fanart and banners, the other slot prefers box covers and cartridges, and the
 * target's own paths always come after source-specific media. Load falls back to an existing row
 * thumbnail and then to a placeholder. HasRealArt answers the same question without decoding and
 * counts only existing files or a row thumbnail, so a placeholder never counts. Relative paths
 * resolve against the application base directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media.Imaging;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Models;
using EvmeRen.Models.Retro;
using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Data;
using EvmeRen.Services.Platform;

namespace EvmeRen.Helpers.Speedrun
{
    public static class SpeedrunArtImageLoader
    {
        /// <summary>
        /// decodePixelWidth feeds both the decode size and the cache key, so the same file
        /// requested at 300 and at 600 pixels is cached twice. A null result comes from a null
        /// target or from a throwing placeholder call.
        /// </summary>
        public static BitmapImage? Load(SpeedrunTarget target, SpeedrunArtSlot slot, int decodePixelWidth)
        {
            if (target == null) return null;

            foreach (var path in BuildCandidates(target, slot))
            {
                var img = LoadFromPath(path, decodePixelWidth);
                if (img != null) return img;
            }

            if (target.Source is GameData gd && gd.RowThumbnail != null) return gd.RowThumbnail;

            try { return ImageStorageService.GetPlaceholderRowImage(target.Title ?? string.Empty); }
            catch { return null; }
        }
        /// <summary>
        /// Checks existence only, so a file that exists but does not decode still counts here,
        /// while Load would move on to the next candidate.
        /// </summary>
        public static bool HasRealArt(SpeedrunTarget target, SpeedrunArtSlot slot)
        {
            if (target == null) return false;

            foreach (var path in BuildCandidates(target, slot))
            {
                if (ResolvedFileExists(path)) return true;
            }

            return target.Source is GameData gd && gd.RowThumbnail != null;
        }

        private static bool ResolvedFileExists(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            try
            {
                var full = System.IO.Path.IsPathRooted(path)
                    ? path
                    : System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
                return File.Exists(full);
            }
            catch { return false; }
        }

        private static IEnumerable<string?> PcBannerConventionPaths(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) yield break;
            // Each invalid file-name character becomes a split point joined back with an
            // underscore, so "Foo: Bar" becomes "Foo_ Bar".
            var safe = string.Join("_", name.Split(Path.GetInvalidFileNameChars()));
            if (string.IsNullOrWhiteSpace(safe)) yield break;
            // Candidates are relative paths under Data/img/<name>, tried as background before wide
            // and JPG before PNG.
            var dir = Path.Combine("Data", "img", safe);
            yield return Path.Combine(dir, "background.jpg");
            yield return Path.Combine(dir, "background.png");
            yield return Path.Combine(dir, "wide.jpg");
            yield return Path.Combine(dir, "wide.png");
        }

        private static IEnumerable<string?> BuildCandidates(SpeedrunTarget t, SpeedrunArtSlot slot)
        {
            // The set is case-insensitive, so paths that differ only in letter case are tried
            // once, and the first occurrence keeps its place in the priority order.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var list = new List<string?>();
            void add(string? p)
            {
                if (string.IsNullOrWhiteSpace(p)) return;
                if (seen.Add(p)) list.Add(p);
            }

            bool hero = slot == SpeedrunArtSlot.Hero;

            // When Source is a RetroGame with a media set, that media supplies the candidates;
            // otherwise a GameData source contributes its stored image paths.
            if (t.Source is RetroGame rg && rg.Media is { } m)
            {
                if (hero)
                {
                    add(m.Fanart);
                    add(m.BannerWide);
                    add(m.Marquee);
                    add(FirstScreenshot(m));
                    add(m.GameplaySnap);
                    add(m.TitleSnap);
                    add(m.BoxFront);
                    add(m.Box3DRender);
                    add(m.ClearLogo);
                }
                else
                {
                    add(m.BoxFront);
                    add(m.Box3DRender);
                    add(m.Cartridge);   
                    add(m.Disc);        
                    add(m.TitleSnap);
                    add(FirstScreenshot(m));
                    add(m.GameplaySnap);
                    add(m.ClearLogo);
                    add(m.Fanart);
                    add(m.BannerWide);
                    add(m.Marquee);
                }
            }
            else if (t.Source is GameData gd)
            {
                if (hero)
                {
                    // A user-chosen background comes first, followed by the folder convention
                    // paths, before the stored backdrop and header images.
                    add(gd.CustomBackgroundImagePath);
                    foreach (var p in PcBannerConventionPaths(gd.Name)) add(p);
                    add(gd.BackgroundImagePath);
                    add(gd.HeaderImagePath);
                    add(gd.LandscapeImagePath);
                    add(gd.HeroImagePath);
                    add(gd.CoverImagePath);
                    add(gd.CustomCoverImagePath);
                    add(gd.RowThumbnailPath);
                    add(gd.LogoImagePath);
                }
                else
                {
                    add(gd.CustomCoverImagePath);
                    add(gd.CoverImagePath);
                    add(gd.RowThumbnailPath);
                    add(gd.HeroImagePath);
                    add(gd.LogoImagePath);
                }
            }

            // In both slots the target's own paths are appended last and act as fallbacks; any
            // that repeat an earlier entry are dropped by add.
            if (hero)
            {
                add(t.HeroPath);
                add(t.CoverPath);
                add(t.RowThumbPath);
                add(t.LogoPath);
            }
            else
            {
                add(t.RowThumbPath);
                add(t.CoverPath);
                add(t.LogoPath);
                add(t.HeroPath);
            }

            return list;
        }

        private static string? FirstScreenshot(RetroMediaSet m)
            => m.Screenshots != null && m.Screenshots.Count > 0 ? m.Screenshots[0] : null;

        /// <summary>
        /// The cache key combines the width with the path as given; the loader resolves a relative
        /// path against the base directory before decoding.
        /// </summary>
        private static BitmapImage? LoadFromPath(string path, int decodePixelWidth)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;

            return ImageCacheService.GetOrLoad(
                $"srart_{decodePixelWidth}_{path}",
                () =>
                {
                    var resolved = System.IO.Path.IsPathRooted(path)
                        ? path
                        : System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
                    return GatedBitmap.FromFile(resolved, decodePixelWidth);
                },
                decodePixelWidth);
        }
    }
}
