/*
 * Downloads the remote achievement icons of a game's set into a per-game folder under the
 * application directory, rewrites each entry's icon URLs to the relative local path, and hands the
 * changed set back to AchievementTileCacheStore.Put. A downloaded PNG larger than 64 KiB whose
 * longest side exceeds 256 pixels is re-encoded at that bound and written back through a temp
 * file. StartExistingIconShrinkWalk runs the same shrink once per process over the achievements
 * folders already on disk, after a delay and with a short pause per file. Failures fall back to
 * the remote URL or leave the file as it is, and nothing is thrown to callers.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;
using EvmeRen.Services.Platform;
using EvmeRen.Helpers.Imaging;
using System.Windows.Media.Imaging;

namespace EvmeRen.Services.Achievements
{
    public static class AchievementIconStore
    {
        /// <summary>
        /// Longest side, in pixels, that an oversize icon is decoded down to.
        /// </summary>
        private const int MaxIconDim = 256;

        /// <summary>
        /// Files at or below this size (64 KiB) are never re-encoded, whatever their pixel size.
        /// </summary>
        private const long ShrinkThresholdBytes = 65536;

        /// <summary>
        /// Set to 1 by the first StartExistingIconShrinkWalk call, so Interlocked.Exchange makes
        /// every later call return without starting another walk.
        /// </summary>
        private static int _shrinkWalkStarted = 0;

        /// <summary>
        /// scheduleFlush is forwarded to Put. When it is true the method first waits 3 seconds;
        /// when it is false it runs at once, which suits a caller that flushes on its own.
        /// strictMerge is forwarded unchanged.
        /// </summary>
        public static async Task LocalizeAndPersistAsync(string gameName, string cacheKey, GameAchievementSet set, bool scheduleFlush = true, bool strictMerge = false)
        {
            // An empty set, or a blank name or key, does nothing: no folder is created and Put is
            // not called.
            if (set?.Entries == null || set.Entries.Count == 0) return;
            if (string.IsNullOrWhiteSpace(gameName) || string.IsNullOrWhiteSpace(cacheKey)) return;

            if (scheduleFlush)
            {
                try { await Task.Delay(3000).ConfigureAwait(false); } catch { }
            }

            try
            {
                // Invalid file-name characters become underscores, e.g. "A:B" gives "A_B"; only an
                // empty result stops the method.
                var safe = SafeName(gameName);
                if (string.IsNullOrEmpty(safe)) return;
                // Entries store this relative path, while absDir is used only for writing the
                // files.
                var relDir = Path.Combine("data", "img", safe, "achievements");
                var absDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, relDir);
                // If the folder can't be created, the set is left untouched and nothing is saved.
                try { Directory.CreateDirectory(absDir); } catch { return; }

                bool anyChanged = false;
                foreach (var e in set.Entries)
                {
                    if (e == null) continue;
                    var earnedLocal = await LocalizeOneAsync(e.EarnedIconUrl, absDir, relDir, e.Id, "e").ConfigureAwait(false);
                    // When the locked and earned URLs match case-insensitively, the earned result
                    // is reused, so one download serves both and the locked slot points at the
                    // "-e" file.
                    var lockedLocal = string.Equals(e.LockedIconUrl, e.EarnedIconUrl, StringComparison.OrdinalIgnoreCase)
                        ? earnedLocal
                        : await LocalizeOneAsync(e.LockedIconUrl, absDir, relDir, e.Id, "l").ConfigureAwait(false);

                    // The comparison is ordinal, so an entry counts as changed only when
                    // LocalizeOneAsync returned something other than the stored value, such as a
                    // relative path in place of a URL.
                    if (!string.Equals(earnedLocal, e.EarnedIconUrl, StringComparison.Ordinal))
                    {
                        e.EarnedIconUrl = earnedLocal;
                        anyChanged = true;
                    }
                    if (!string.Equals(lockedLocal, e.LockedIconUrl, StringComparison.Ordinal))
                    {
                        e.LockedIconUrl = lockedLocal;
                        anyChanged = true;
                    }
                }

                // Put runs only when at least one URL was rewritten. If every icon was already
                // local or every download failed, the cache is not touched.
                if (anyChanged)
                    AchievementTileCacheStore.Put(cacheKey, set, scheduleFlush, strictMerge);
            }
            catch { }
        }

        /// <summary>
        /// Fire-and-forget: the walk runs on the thread pool and the caller doesn't wait for it.
        /// </summary>
        public static void StartExistingIconShrinkWalk()
        {
            if (Interlocked.Exchange(ref _shrinkWalkStarted, 1) != 0) return;
            _ = Task.Run(ShrinkAllExistingOversizedAsync);
        }

        private static async Task ShrinkAllExistingOversizedAsync()
        {
            try
            {
                // Waits 20 seconds before touching the disk.
                try { await Task.Delay(20000).ConfigureAwait(false); } catch { }

                string[] games;
                try
                {
                    var imgRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "img");
                    if (!Directory.Exists(imgRoot)) return;
                    // Each subfolder of data/img is treated as one game. Only those with an
                    // achievements subfolder are walked, and only the *.png files directly inside
                    // it.
                    games = Directory.GetDirectories(imgRoot);
                }
                catch { return; }

                foreach (var gameDir in games)
                {
                    var achDir = Path.Combine(gameDir, "achievements");
                    if (!Directory.Exists(achDir)) continue;

                    string[] files;
                    try { files = Directory.GetFiles(achDir, "*.png"); } catch { continue; }

                    foreach (var f in files)
                    {
                        try
                        {
                            var fi = new FileInfo(f);
                            // The size is checked here so small files are skipped without being
                            // read. TryShrinkExistingAsync checks it again because it is also
                            // called right after downloads.
                            if (!fi.Exists || fi.Length <= ShrinkThresholdBytes) continue;
                            await TryShrinkExistingAsync(f).ConfigureAwait(false);
                        }
                        catch { }
                        // The 40 ms pause follows every file, shrunk or not, so 500 files add
                        // about 20 seconds to the walk.
                        try { await Task.Delay(40).ConfigureAwait(false); } catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the relative path to store for one icon. The input comes back unchanged when it
        /// is blank (null becomes empty), when it doesn't start with "http", or when it could not
        /// be fetched.
        /// </summary>
        private static async Task<string> LocalizeOneAsync(string url, string absDir, string relDir, string id, string suffix)
        {
            if (string.IsNullOrWhiteSpace(url)) return url ?? string.Empty;
            // Anything not starting with "http" is taken as already local, so a second pass over a
            // localized set changes nothing.
            if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return url;

            try
            {
                // The file name is the id with invalid characters turned into underscores, plus
                // the suffix, e.g. id "ach/1" with suffix "e" gives "ach_1-e.png". A null or empty
                // id becomes "x".
                var safeId = string.Join("_", (string.IsNullOrEmpty(id) ? "x" : id).Split(Path.GetInvalidFileNameChars())).Trim();
                if (string.IsNullOrEmpty(safeId)) safeId = "x";
                var file = safeId + "-" + suffix + ".png";

                var abs = Path.Combine(absDir, file);
                var rel = Path.Combine(relDir, file);

                var result = await CachedImageDownloader.EnsureAsync(url, abs, "achievement-icon").ConfigureAwait(false);
                // Any result other than Rejected or Failed is taken to mean the file is present at
                // abs.
                if (result == CachedImageDownloader.ImageFetchResult.Rejected
                    || result == CachedImageDownloader.ImageFetchResult.Failed)
                    return url;

                // The relative path is returned even when shrinking fails, because the downloaded
                // file is still usable.
                await TryShrinkExistingAsync(abs).ConfigureAwait(false);
                return rel;
            }
            catch { return url; }
        }

        /// <summary>
        /// Reads the whole file and replaces it only when the re-encoded PNG is smaller than the
        /// original bytes. Any error leaves the file as it was.
        /// </summary>
        private static async Task TryShrinkExistingAsync(string abs)
        {
            try
            {
                var fi = new FileInfo(abs);
                if (!fi.Exists || fi.Length <= ShrinkThresholdBytes) return;

                var existing = await Task.Run(() => File.ReadAllBytes(abs)).ConfigureAwait(false);
                var small = TryDownscaleToPng(existing, MaxIconDim);
                if (small != null && small.Length < existing.Length)
                    await AtomicWriteAsync(abs, small).ConfigureAwait(false);
            }
            catch { }
        }

        /// <summary>
        /// Writes to abs + ".tmp" and then moves it over abs, so abs holds either the old file or
        /// the complete new one. On failure the temp file is deleted and the exception is rethrown.
        /// </summary>
        private static async Task AtomicWriteAsync(string abs, byte[] bytes)
        {
            var tmp = abs + ".tmp";
            try
            {
                await File.WriteAllBytesAsync(tmp, bytes).ConfigureAwait(false);
                File.Move(tmp, abs, overwrite: true);
            }
            catch
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Returns null when nothing should change: empty input, no frames, a zero size, or a
        /// longest side already within maxDim.
        /// </summary>
        private static byte[] TryDownscaleToPng(byte[] src, int maxDim)
        {
            if (src == null || src.Length == 0 || maxDim <= 0) return null;
            try
            {
                return ImageDecodeGate.Run(() =>
                {
                    int srcPxW, srcPxH;
                    using (var probe = new MemoryStream(src, writable: false))
                    {
                        // This first decode uses DelayCreation and reads only the pixel dimensions
                        // of the first frame.
                        var decoder = BitmapDecoder.Create(probe,
                            BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                        if (decoder.Frames.Count == 0) return null;
                        var frame = decoder.Frames[0];
                        srcPxW = frame.PixelWidth;
                        srcPxH = frame.PixelHeight;
                    }

                    if (srcPxW <= 0 || srcPxH <= 0) return null;
                    var maxSrc = Math.Max(srcPxW, srcPxH);
                    if (maxSrc <= maxDim) return null;

                    var bmp = new BitmapImage();
                    using (var ms = new MemoryStream(src, writable: false))
                    {
                        bmp.BeginInit();
                        bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                        // OnLoad reads the whole stream during EndInit, so the stream can be
                        // disposed right after.
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        // Only the longer side is set, so the decoder keeps the aspect ratio:
                        // 512x256 decodes to 256x128, and 300x600 decodes to 128x256.
                        if (srcPxW >= srcPxH) bmp.DecodePixelWidth = maxDim;
                        else bmp.DecodePixelHeight = maxDim;
                        bmp.StreamSource = ms;
                        bmp.EndInit();
                    }
                    // Freezing makes the bitmap read-only, so it can be used by the encoder on any
                    // thread.
                    bmp.Freeze();

                    var enc = new PngBitmapEncoder();
                    enc.Frames.Add(BitmapFrame.Create(bmp));
                    using var outMs = new MemoryStream();
                    enc.Save(outMs);
                    return outMs.ToArray();
                });
            }
            catch { return null; }
        }

        private static string SafeName(string gameName) =>
            string.Join("_", (gameName ?? string.Empty).Split(Path.GetInvalidFileNameChars())).Trim();
    }
}
