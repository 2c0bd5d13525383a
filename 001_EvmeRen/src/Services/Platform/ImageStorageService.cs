using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Services.Data;
using Microsoft.Win32;

namespace EvmeRen.Services.Platform
{
    /// <summary>
    /// ImageStorageService - Stores and manages images in project folder
    /// </summary>
    public static class ImageStorageService
    {
        // Project base folder for storing images
        private static readonly string BaseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string DataImgPath = System.IO.Path.Combine(BaseDirectory, "data", "img");

        /// <summary>
        /// Generic image save method for different image types.
        /// </summary>
        /// <param name="image">The image to save.</param>
        /// <param name="gameName">The name of the game.</param>
        /// <param name="imageType">
        /// The type of image to save (e.g., logo, header, background, coverart, screenshot).
        /// </param>
        /// <param name="extension">The file extension for the saved image (e.g., png, jpg).</param>
        /// <param name="apiSource">
        /// The source API providing the image. The folder is named using this value first,
        /// followed by the safe version of the game name.
        /// </param>
        /// <returns>
        /// The relative path of the saved image if successful; otherwise, null if saving fails.
        /// </returns>
        public static string? SaveImageToTypeFolder(BitmapImage image, string gameName, string imageType, string extension, string? apiSource = null)
        {
            try
            {
                string safeFileName = gameName;
                foreach (char c in System.IO.Path.GetInvalidFileNameChars())
                {
                    safeFileName = safeFileName.Replace(c, '_');
                }

                // Check if we have an API source and prepend it to the folder name
                if (!string.IsNullOrEmpty(apiSource))
                {
                    // The prefix goes into both the folder name and the file name. For example,
                    // apiSource "x" and game "Foo:Bar" give data/img/x_Foo_Bar/logo/x_Foo_Bar.png.
                    safeFileName = $"{apiSource}_{safeFileName}";
                }

                // Create main game folder in data/img using the combined name if available
                string gameImgDir = System.IO.Path.Combine(DataImgPath, safeFileName);

                if (!Directory.Exists(gameImgDir))
                {
                    Directory.CreateDirectory(gameImgDir);
                }

                // Create subfolder based on image type
                string typeDir = System.IO.Path.Combine(gameImgDir, imageType);
                if (!Directory.Exists(typeDir))
                {
                    Directory.CreateDirectory(typeDir);
                }

                // Create file path in the appropriate subfolder
                string fileName = $"{safeFileName}.{extension}";
                string imagePath = System.IO.Path.Combine(typeDir, fileName);

                // Determine the encoder based on extension
                BitmapEncoder encoder;
                if (extension.ToLower() == "png")
                    encoder = new PngBitmapEncoder();
                else
                    encoder = new JpegBitmapEncoder();

                // Save the image through the bounded decode gate.
                ImageDecodeGate.Run(() =>
                {
                    // The frame is created inside the gate, so the shared encoder and the source
                    // bitmap are touched only while the gate is held.
                    encoder.Frames.Add(BitmapFrame.Create(image));
                    // FileMode.Create truncates an existing file, so a second save for the same
                    // game and type replaces the first.
                    using (FileStream fileStream = new FileStream(imagePath, System.IO.FileMode.Create))
                    {
                        encoder.Save(fileStream);
                    }
                });

                // Return the path of the saved image relative to project directory
                return System.IO.Path.Combine("Data", "img", safeFileName, imageType, fileName);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Saves an image to the data/img folder inside the project directory
        /// </summary>
        /// <param name="image">The image to save</param>
        /// <param name="gameName">The name of the game</param>
        /// <returns>The path of the saved image or null if saving fails</returns>
        public static string? SaveLogoToImgFolder(BitmapImage image, string gameName, string? apiSource = null)
        {
            // Logos are always written as PNG, so transparency survives the save.
            return SaveImageToTypeFolder(image, gameName, "logo", "png", apiSource);
        }

        /// <summary>
        /// Saves an image to the appropriate type-specific folder
        /// </summary>
        /// <param name="image">The image to save</param>
        /// <param name="gameName">The name of the game</param>
        /// <param name="imageType">Type of the image (header, logo, background, coverart, screenshot)</param>
        /// <param name="extension">File extension for the saved image (png, jpg)</param>
        /// <returns>The path of the saved image or null if saving fails</returns>
        public static async Task<string?> SaveImageToTypeFolderAsync(BitmapImage image, string gameName, string imageType, string extension, string? apiSource = null)
        {
            // Offload directory creation and encoding to the thread pool.
            return await Task.Run(() => SaveImageToTypeFolder(image, gameName, imageType, extension, apiSource));
        }
        /// <summary>
        /// Loads an image from the data/img folder inside the project directory
        /// </summary>
        /// <param name="gameName">The name of the game</param>
        /// <returns>BitmapImage or null if not found</returns>
        public static BitmapImage? LoadImageFromImgFolder(string gameName)
        {
            try
            {
                string safeFileName = gameName;
                foreach (char c in System.IO.Path.GetInvalidFileNameChars())
                {
                    safeFileName = safeFileName.Replace(c, '_');
                }

                // The portrait folder is tried first. A flat data/img/{name}.jpg is used only when
                // the portrait file is missing.
                string portraitFolder = System.IO.Path.Combine(DataImgPath, "600x900");
                string imagePath = System.IO.Path.Combine(portraitFolder, $"{safeFileName}.jpg");

                if (!File.Exists(imagePath))
                {
                    // Try the old path as fallback
                    imagePath = System.IO.Path.Combine(DataImgPath, $"{safeFileName}.jpg");
                }

                if (File.Exists(imagePath))
                {
                    return ImageDecodeGate.Run(() =>
                    {
                        BitmapImage image = new BitmapImage();
                        using (FileStream fs = new FileStream(imagePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                        {
                            image.BeginInit();
                            image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                            // OnLoad reads the whole stream during EndInit, so the using block can
                            // close the file right after. The file is not held open while the
                            // image is shown.
                            image.CacheOption = BitmapCacheOption.OnLoad;
                            image.StreamSource = fs;
                            image.EndInit();
                        }
                        // Freezing makes the bitmap read-only, so it can be handed to the UI
                        // thread from whichever thread decoded it.
                        image.Freeze();
                        return image;
                    });
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Loads a logo from the data/img folder inside the project directory.
        /// The logo is stored inside the game's own art folder:
        /// data/img/{safeFileName}/logo/{safeFileName}.png
        /// </summary>
        /// <param name="gameName">The name of the game</param>
        /// <param name="apiSource">API source for the folder name</param>
        /// <returns>BitmapImage or null if not found</returns>
        public static BitmapImage? LoadLogoFromImgFolder(string gameName, string? apiSource = null, int decodePixelWidth = 0)
        {
            return LoadImageFromTypeFolder(gameName, "logo", "png", apiSource, decodePixelWidth);
        }

        /// <summary>
        /// Loads the wide header artwork stored for a game as
        /// data/img/{Game}/header/{Game}.jpg.
        /// </summary>
        public static BitmapImage? LoadHeaderFromImgFolder(string gameName, string? apiSource = null)
        {
            return LoadImageFromTypeFolder(gameName, "header", "jpg", apiSource, 0);
        }

        /// <summary>
        /// Loads an image from the appropriate type-specific folder in data/img
        /// </summary>
        /// <param name="gameName">The name of the game</param>
        /// <param name="imageType">Type of the image (header, logo, background, coverart, screenshot)</param>
        /// <param name="extension">File extension for the saved image (png, jpg)</param>
        /// <param name="apiSource">API source for the folder name</param>
        /// <returns>BitmapImage or null if not found</returns>
        public static BitmapImage? LoadImageFromTypeFolder(string gameName, string imageType, string extension, string? apiSource = null, int decodePixelWidth = 0)
        {
            try
            {
                string safeFileName = gameName;
                foreach (char c in System.IO.Path.GetInvalidFileNameChars())
                {
                    safeFileName = safeFileName.Replace(c, '_');
                }

                // If apiSource is provided, use it as folder name
                if (!string.IsNullOrEmpty(apiSource))
                {
                    safeFileName = $"{apiSource}_{safeFileName}";
                }

                // This must match the layout SaveImageToTypeFolder writes: the same prefix rule
                // for the folder and the file, then the type subfolder.
                string imagePath = System.IO.Path.Combine(DataImgPath, safeFileName, imageType, $"{safeFileName}.{extension}");

                if (File.Exists(imagePath))
                {
                    return ImageDecodeGate.Run(() =>
                    {
                        BitmapImage image = new BitmapImage();
                        using (FileStream fs = new FileStream(imagePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                        {
                            image.BeginInit();
                            image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                            image.CacheOption = BitmapCacheOption.OnLoad;
                            // A width of 0 or less keeps the native size. A positive width scales
                            // the height in proportion.
                            if (decodePixelWidth > 0) image.DecodePixelWidth = decodePixelWidth;
                            image.StreamSource = fs;
                            image.EndInit();
                        }
                        image.Freeze();
                        return image;
                    });
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Returns the filesystem-safe folder name a game's art is stored under
        /// (data/img/&lt;ThisName&gt;/...).
        /// </summary>
        public static string MakeSafeFolderName(string gameName)
        {
            // Null or empty input gives an empty name rather than a fallback such as "game".
            if (string.IsNullOrEmpty(gameName)) return string.Empty;
            string safe = gameName;
            foreach (char c in System.IO.Path.GetInvalidFileNameChars())
                safe = safe.Replace(c, '_');
            return safe;
        }

        /// <summary>Maximum number of hero candidates surfaced for a title.</summary>
        private const int MaxHeroCandidates = 16;

        /// <summary>
        /// Lists wide hero-artwork candidates previously downloaded for a game, largest file
        /// first. Walks the whole data/img/{Game} folder recursively and filters out known
        /// non-hero artwork (achievement badges, thumbnails, logos, icons) by path tokens.
        /// </summary>
        public static List<string> GetHeroArtworkCandidates(string gameName)
        {
            var results = new List<string>();
            try
            {
                string safeName = MakeSafeFolderName(gameName);
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string cacheRoot = System.IO.Path.Combine(baseDir, "Data", "img", safeName);
                // A missing folder gives an empty list, never null.
                if (!Directory.Exists(cacheRoot)) return results;

                var imageExts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                { ".jpg", ".jpeg", ".png", ".bmp", ".webp" };

                // Files are ordered by size so the largest variant is surfaced first.
                var sized = new List<FileInfo>();
                foreach (string file in Directory.EnumerateFiles(cacheRoot, "*", SearchOption.AllDirectories))
                {
                    // The extension test ignores case, so ".PNG" and ".Jpg" count.
                    if (!imageExts.Contains(System.IO.Path.GetExtension(file))) continue;
                    if (!IsPlausibleHeroArtwork(file)) continue;
                    // A file that vanishes or can't be read between enumeration and FileInfo is
                    // skipped rather than aborting the scan.
                    try { sized.Add(new FileInfo(file)); } catch { }
                }

                // Files are ranked by byte size, not pixel size, and at most 16 paths are
                // returned. A heavily compressed large banner can rank below a smaller PNG.
                results.AddRange(sized
                    .OrderByDescending(f => f.Length)
                    .Take(MaxHeroCandidates)
                    .Select(f => f.FullName));
            }
            catch (Exception)
            {
            }
            return results;
        }

        /// <summary>True when a cached artwork file could plausibly be a wide hero banner.
        /// Excludes the folders the scrapers put non-hero art into (achievement badges,
        /// thumbnails, logos, icons) and files named like logos, icons or thumbnails.</summary>
        private static bool IsPlausibleHeroArtwork(string path)
        {
            try
            {
                // Separators and case are normalised first so the folder tokens below match
                // whatever form the path arrived in.
                string p = path.Replace('/', '\\').ToLowerInvariant();
                // The folder tokens are wrapped in separators, so only whole folder names match.
                // For example, "\logos\" is not excluded by "\logo\".
                if (p.Contains("\\achievements\\") || p.Contains("\\thumbnails\\") ||
                    p.Contains("\\logo\\") || p.Contains("\\icon\\") || p.Contains("\\icons\\"))
                    return false;
                string name = System.IO.Path.GetFileNameWithoutExtension(p);
                // The file-name tests are looser. "game_logo", "logo2", "icon_big", "thumb01" and
                // "gameicon" are all rejected.
                if (name.StartsWith("logo") || name.EndsWith("logo") || name.Contains("_logo") ||
                    name.StartsWith("icon") || name.EndsWith("icon") || name.StartsWith("thumb") ||
                    name.Contains("thumbnail"))
                    return false;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Searches a specified folder for a cover art image based on common filenames or game name
        /// </summary>
        /// <param name="folderPath">The folder path to search for cover art</param>
        /// <param name="gameName">The name of the game</param>
        /// <returns>BitmapImage of the cover art or null if not found</returns>
        public static BitmapImage? SearchFolderForCoverArt(string folderPath, string gameName)
        {
            try
            {
                if (!Directory.Exists(folderPath))
                {
                    return null;
                }

                // Common cover art filenames/patterns
                var coverArtPatterns = new[] { "*.jpg", "*.jpeg", "*.png", "*.bmp", "*.webp" };
                // Matching is substring-based on the lowercased file name. With an empty gameName
                // the last keyword is "", which every name contains, so the first image found is
                // returned.
                var keywords = new List<string> { "cover", "box", "front", "folder", "icon", gameName.ToLower() };

                // Extension patterns are tried in this order, so a matching .jpg wins over a
                // matching .png in the same folder.
                foreach (var pattern in coverArtPatterns)
                {
                    var files = Directory.GetFiles(folderPath, pattern);
                    foreach (var imagePath in files)
                    {
                        var fileName = System.IO.Path.GetFileNameWithoutExtension(imagePath).ToLower();

                        foreach (var keyword in keywords)
                        {
                            // Decode at a capped width so the full bitmap isn't kept in memory.
                            if (fileName.Contains(keyword.ToLower()))
                            {
                                try
                                {
                                    // The first file that matches any keyword and decodes is
                                    // returned. A file that fails to decode falls through to the
                                    // next keyword and file.
                                    return ImageDecodeGate.Run(() =>
                                    {
                                        var bitmapImage = new BitmapImage();

                                        bitmapImage.BeginInit();
                                        bitmapImage.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                                        bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                                        bitmapImage.UriSource = new Uri(imagePath);
                                        // Only the width is fixed. The height scales to keep the
                                        // aspect ratio, so a 1200x1800 file decodes to 600x900.
                                        bitmapImage.DecodePixelWidth = 600; // Approximate cover-art display width
                                        bitmapImage.EndInit();
                                        bitmapImage.Freeze();
                                        return bitmapImage;
                                    });
                                }
                                catch (Exception)
                                {
                                    // Continue searching if loading fails
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Return null on any exception
            }
            return null;
        }

        /// <summary>
        /// Checks if an image is too wide (for backgrounds)
        /// </summary>
        /// <param name="imageBytes">The image as byte array</param>
        /// <returns>True if the width is too large</returns>
        public static bool IsImageTooWide(byte[] imageBytes)
        {
            try
            {
                // Rejects 2560x655 images, anything wider than 1920 pixels and
                // anything with an aspect ratio above 3:1.
                using (MemoryStream stream = new MemoryStream(imageBytes))
                {
                    return ImageDecodeGate.Run(() =>
                    {
                        // CacheOption None with only the frame header read keeps this a size
                        // probe. The stream must stay open until the frame's size is read, which
                        // it does inside the using block.
                        BitmapDecoder decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.None);
                        if (decoder.Frames.Count > 0)
                        {
                            BitmapFrame frame = decoder.Frames[0];
                            int width = frame.PixelWidth;
                            int height = frame.PixelHeight;

                            // This exact size is tested on its own before the general rule.
                            if (width == 2560 && height == 655)
                                return true;

                            // The height > 0 check keeps a zero height from counting as "wider
                            // than 3:1". For example, 1800x590 is rejected (1800 > 1770), while
                            // 1800x600 passes.
                            if (width > 1920 || (height > 0 && width > 3 * height))
                                return true;
                        }
                        return false;
                    });
                }
            }
            catch (Exception)
            {
                // If we can't determine, assume it's OK
            }
            // Undecodable or empty data falls through to false, so the image is not treated as too
            // wide.
            return false;
        }

        /// <summary>
        /// Fetches an image from a URL and saves it to the data/img folder
        /// </summary>
        /// <param name="imageUrl">URL of the image to fetch</param>
        /// <param name="gameName">Name of the game</param>
        /// <param name="imageType">Type of image (logo, header, background, coverart, screenshot)</param>
        /// <param name="apiSource">API source helping to determine the folder name</param>
        /// <returns>Path to the saved image or null if failed</returns>
        public static async Task<string?> FetchAndSaveImageAsync(string imageUrl, string gameName, string imageType, string extension, string? apiSource = null)
        {
            try
            {
                // Fetch image from URL
                byte[] imageBytes = await HttpClientService.Client.GetByteArrayAsync(imageUrl);

                // Create a memory stream from the image bytes
                BitmapImage bitmapImage = ImageDecodeGate.Run(() =>
                {
                    var image = new BitmapImage();
                    using (MemoryStream memoryStream = new MemoryStream(imageBytes))
                    {
                        image.BeginInit();
                        image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                        // OnLoad copies the bytes out before the MemoryStream is disposed. Without
                        // it the bitmap would point at a closed stream.
                        image.CacheOption = BitmapCacheOption.OnLoad;
                        image.StreamSource = memoryStream;
                        image.EndInit();
                    }
                    image.Freeze();
                    return image;
                });

                // Save the image to the appropriate folder
                var savedPath = SaveImageToTypeFolder(bitmapImage, gameName, imageType, extension, apiSource);

                return savedPath;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Generates a thumbnail for a game row and saves it to the cache folder.
        /// Small 80px-wide thumbnails are used in the UI instead of full-resolution images.
        /// </summary>
        /// <param name="sourceImagePath">The path to the source image</param>
        /// <param name="gameName">The name of the game</param>
        /// <returns>The relative path to the saved thumbnail or null if saving fails</returns>
        public static string? GenerateAndSaveRowThumbnail(string sourceImagePath, string gameName)
        {
            try
            {
                // A missing or empty source returns null before any folder is created.
                if (string.IsNullOrEmpty(sourceImagePath) || !File.Exists(sourceImagePath))
                    return null;

                string safeFileName = gameName;
                foreach (char c in System.IO.Path.GetInvalidFileNameChars())
                {
                    safeFileName = safeFileName.Replace(c, '_');
                }

                // Create directory for thumbnails
                string thumbnailDir = System.IO.Path.Combine(BaseDirectory, "data", "img", "thumbnails");
                if (!Directory.Exists(thumbnailDir))
                {
                    Directory.CreateDirectory(thumbnailDir);
                }

                // The thumbnail name comes from the game name only, so all source images for one
                // game share one thumbnail file.
                string thumbnailPath = System.IO.Path.Combine(thumbnailDir, $"{safeFileName}.jpg");

                // Check if thumbnail already exists
                if (File.Exists(thumbnailPath))
                {
                    return System.IO.Path.Combine("data", "img", "thumbnails", $"{safeFileName}.jpg");
                }

                // Load and generate thumbnail - decode directly to thumbnail size for memory efficiency
                ImageDecodeGate.Run(() =>
                {
                    BitmapImage bitmapImage = new BitmapImage();
                    using (FileStream fs = new FileStream(sourceImagePath, FileMode.Open, System.IO.FileAccess.Read))
                    {
                        bitmapImage.BeginInit();
                        bitmapImage.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                        bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                        // The height follows the aspect ratio, so a 600x900 cover becomes 80x120.
                        bitmapImage.DecodePixelWidth = 80; // Decode directly to thumbnail size - memory efficient
                        bitmapImage.StreamSource = fs;
                        bitmapImage.EndInit();
                    }
                    bitmapImage.Freeze();

                    // Save thumbnail
                    var encoder = new JpegBitmapEncoder { QualityLevel = 85 };
                    encoder.Frames.Add(BitmapFrame.Create(bitmapImage));
                    using (FileStream fileStream = new FileStream(thumbnailPath, System.IO.FileMode.Create))
                    {
                        encoder.Save(fileStream);
                    }
                });

                // The returned relative path uses lower-case "data", matching the folder created
                // above. It is also the form LoadCoverImageForRow prefixes with "rowthumb_" for
                // its cache key.
                return System.IO.Path.Combine("data", "img", "thumbnails", $"{safeFileName}.jpg");
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Saves a USER-CHOSEN cover for a game row. Distinct from
        /// <see cref="GenerateAndSaveRowThumbnail"/> on purpose: that one skips work when
        /// the thumbnail already exists, whereas an explicit user choice must REPLACE the
        /// file. The image is decoded at 200px width, written as {Game}_custom.jpg, and
        /// the same BitmapImage is returned for in-place display.
        /// </summary>
        public static (string RelativePath, BitmapImage Image)? SaveCustomRowImage(string sourceImagePath, string gameName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(sourceImagePath) || !System.IO.File.Exists(sourceImagePath))
                    return null;

                // A blank game name is stored as "game", so every unnamed game shares
                // game_custom.jpg.
                if (string.IsNullOrWhiteSpace(gameName)) gameName = "game";
                string safeFileName = gameName;
                foreach (char c in System.IO.Path.GetInvalidFileNameChars())
                    safeFileName = safeFileName.Replace(c, '_');

                string thumbnailDir = System.IO.Path.Combine(BaseDirectory, "data", "img", "thumbnails");
                if (!System.IO.Directory.Exists(thumbnailDir))
                    System.IO.Directory.CreateDirectory(thumbnailDir);

                // Separate name so the custom cover doesn't collide with the generated thumbnail.
                string thumbName = safeFileName + "_custom.jpg";
                string thumbnailPath = System.IO.Path.Combine(thumbnailDir, thumbName);
                string relativePath = System.IO.Path.Combine("data", "img", "thumbnails", thumbName);

                // 200px wide: 2x the displayed row art (cover displays ≤100px) so it
                // stays crisp on HiDPI.
                var bitmapImage = ImageDecodeGate.Run(() =>
                {
                    BitmapImage decoded = new BitmapImage();
                    using (var fs = new FileStream(sourceImagePath, FileMode.Open, System.IO.FileAccess.Read))
                    {
                        decoded.BeginInit();
                        decoded.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                        decoded.CacheOption = BitmapCacheOption.OnLoad;
                        decoded.DecodePixelWidth = 200;
                        decoded.StreamSource = fs;
                        decoded.EndInit();
                    }
                    decoded.Freeze();

                    var encoder = new JpegBitmapEncoder { QualityLevel = 88 };
                    encoder.Frames.Add(BitmapFrame.Create(decoded));
                    // FileMode.Create overwrites, which is the point of this method: a new user
                    // choice replaces the earlier custom file.
                    using (var fileStream = new FileStream(thumbnailPath, FileMode.Create))
                        encoder.Save(fileStream);
                    // The same frozen bitmap that was encoded is returned, so the caller can show
                    // it without reading the file back.
                    return decoded;
                });
                if (bitmapImage == null) return null;

                // The cache key must be built exactly as in LoadCoverImageForRow ("rowthumb_" +
                // relative path). Otherwise the row keeps showing the previously cached bitmap for
                // this path.
                ImageCacheService.Invalidate("rowthumb_" + relativePath);
                return (relativePath, bitmapImage);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the name-based thumbnail placeholder for a game: the game's initials
        /// on a color derived deterministically from a hash of the name, so every entry
        /// with the same name gets the same color. The PNG is rendered once per name and
        /// memoized (bounded); the returned BitmapImage is frozen and safe to share across rows.
        /// </summary>
        public static BitmapImage? GetPlaceholderRowImage(string gameName)
        {
            try
            {
                // Names are trimmed before keying, so "Doom" and " Doom " share one entry. Blank
                // names all map to "?".
                string key = string.IsNullOrWhiteSpace(gameName) ? "?" : gameName.Trim();
                // The lock is released while rendering, so two threads can render the same name at
                // once. Both results are valid, and the second insert below replaces the first.
                lock (_placeholderGate)
                {
                    if (_placeholderCache.TryGetValue(key, out var hit))
                        return hit;
                }

                // A null result means no dispatcher or a render failure. Either way the shared
                // fallback image is used instead.
                byte[]? png = RenderPlaceholderPngBytes(key);
                if (png == null)
                    return GetUltimateFallbackRowImage();

                var img = ImageDecodeGate.Run(() =>
                {
                    var bi = new BitmapImage();
                    using (var ms = new MemoryStream(png))
                    {
                        bi.BeginInit();
                        bi.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                        bi.CacheOption = BitmapCacheOption.OnLoad;
                        bi.StreamSource = ms;
                        bi.EndInit();
                    }
                    bi.Freeze();
                    return bi;
                });

                if (img == null)
                    return GetUltimateFallbackRowImage();

                lock (_placeholderGate)
                {
                    // Only new keys are enqueued, so the queue holds each key once and eviction
                    // order is insertion order (FIFO), not recency.
                    if (!_placeholderCache.ContainsKey(key))
                    {
                        _placeholderCache[key] = img;
                        _placeholderOrder.Enqueue(key);
                        // Once a 513th name is added, the oldest name is evicted. The Count guard
                        // stops an empty queue from throwing.
                        while (_placeholderCache.Count > PlaceholderCacheCap && _placeholderOrder.Count > 0)
                            _placeholderCache.Remove(_placeholderOrder.Dequeue());
                    }
                    else
                    {
                        // Another thread cached this key while this one was rendering. The value
                        // is replaced without enqueuing the key again.
                        _placeholderCache[key] = img;
                    }
                }
                return img;
            }
            catch
            {
                return GetUltimateFallbackRowImage();
            }
        }

        private const int PlaceholderCacheCap = 512;
        private static readonly Dictionary<string, BitmapImage?> _placeholderCache = new();
        private static readonly object _placeholderGate = new();
        private static readonly Queue<string> _placeholderOrder = new();

        /// <summary>
        /// Decoded blended-logo fallback. Shared, frozen, decoded on the UI thread once.
        /// </summary>
        private static BitmapImage? _blendedLogoFallback;
        private static readonly object _blendedLogoGate = new();

        /// <summary>
        /// Returns the shared blended-logo image used when no placeholder could be rendered.
        /// It is decoded once on the UI thread and cached; null when no dispatcher is available
        /// or decoding fails.
        /// </summary>
        private static BitmapImage? GetUltimateFallbackRowImage()
        {
            lock (_blendedLogoGate)
            {
                // This is a fast path. The lock is not held during the decode below, so concurrent
                // first calls may each decode, and the last non-null result is kept.
                if (_blendedLogoFallback != null)
                    return _blendedLogoFallback;
            }
            try
            {
                // Without a running WPF application there is no dispatcher, and no fallback is
                // produced.
                var disp = Application.Current?.Dispatcher;
                if (disp == null)
                    return null;
                // Invoke blocks the caller until the UI thread has decoded the packed resource. A
                // caller already on a blocked UI thread would wait here.
                BitmapImage? decoded = disp.Invoke(() => ImageDecodeGate.Run(() =>
                {
                    var bi = new BitmapImage();
                    bi.BeginInit();
                    bi.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.UriSource = new Uri("pack://application:,,,/img/ssbuttonlogo_blended.png", UriKind.Absolute);
                    bi.EndInit();
                    bi.Freeze();
                    return bi;
                }));
                lock (_blendedLogoGate)
                {
                    // A failed decode is not cached, so a later call tries again.
                    if (decoded != null)
                        _blendedLogoFallback = decoded;
                }
                return decoded;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The index into this table comes from StableIndex over the trimmed name, so the colour
        /// for a name stays the same across runs. String.GetHashCode is randomised per process and
        /// would not give that.
        /// </summary>
        private static readonly Color[] PlaceholderPalette =
        {
            Color.FromRgb(46, 74, 63),  Color.FromRgb(50, 58, 82),
            Color.FromRgb(74, 50, 70),  Color.FromRgb(82, 66, 46),
            Color.FromRgb(55, 74, 46),  Color.FromRgb(82, 50, 50),
            Color.FromRgb(52, 52, 79),  Color.FromRgb(46, 68, 79),
            Color.FromRgb(79, 68, 46),  Color.FromRgb(64, 46, 79),
        };

        private static byte[]? RenderPlaceholderPngBytes(string gameName)
        {
            // Drawing and RenderTargetBitmap run on the dispatcher thread. A missing dispatcher
            // returns null rather than rendering on the caller's thread.
            var disp = Application.Current?.Dispatcher;
            if (disp == null) return null;
            return disp.Invoke(() =>
            {
                try
                {
                    return ImageDecodeGate.Run(() =>
                    {
                    string initials = PlaceholderInitials(gameName);
                    var baseColor = PlaceholderPalette[StableIndex(gameName, PlaceholderPalette.Length)];

                    var dv = new DrawingVisual();
                    using (var dc = dv.RenderOpen())
                    {
                        // The gradient runs from the base colour +14 to base -12 per channel,
                        // clamped to 0..255. For example, (46,74,63) goes from (60,88,77) at the
                        // top-left to (34,62,51) at the bottom-right.
                        var bg = new LinearGradientBrush(
                            Color.FromRgb((byte)Math.Min(baseColor.R + 14, 255), (byte)Math.Min(baseColor.G + 14, 255), (byte)Math.Min(baseColor.B + 14, 255)),
                            Color.FromRgb((byte)Math.Max(baseColor.R - 12, 0), (byte)Math.Max(baseColor.G - 12, 0), (byte)Math.Max(baseColor.B - 12, 0)),
                            new Point(0, 0), new Point(1, 1));
                        // The badge is 144x80 device-independent units. At 96 DPI below, that is
                        // also 144x80 pixels.
                        dc.DrawRectangle(bg, null, new Rect(0, 0, 144, 80));

                        var ft = new FormattedText(
                            initials,
                            System.Globalization.CultureInfo.InvariantCulture,
                            FlowDirection.LeftToRight,
                            new Typeface(
                                new FontFamily("Segoe UI"), 
                                System.Windows.FontStyles.Normal, 
                                System.Windows.FontWeights.Bold, 
                                System.Windows.FontStretches.Normal),
                            34,
                            new SolidColorBrush(Color.FromRgb(234, 234, 234)),
                            1.25);
                        // The text is centred by its measured size. For example, a 50-wide,
                        // 45-high layout box starts at (47, 17.5). Text wider than 144 starts at a
                        // negative x and is clipped.
                        dc.DrawText(ft, new Point((144 - ft.Width) / 2, (80 - ft.Height) / 2));
                    }

                    // The 96 DPI here makes one drawing unit equal one pixel, which the sizes
                    // above rely on.
                    var rtb = new RenderTargetBitmap(144, 80, 96, 96, PixelFormats.Pbgra32);
                    rtb.Render(dv);
                    rtb.Freeze();

                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(rtb));
                    using var ms = new MemoryStream();
                    encoder.Save(ms);
                    // The badge leaves this method as PNG bytes and is decoded again by the
                    // caller. That gives a BitmapImage like every other row image.
                    return ms.ToArray();
                    });
                }
                catch { return null; }
            });
        }

        private static string PlaceholderInitials(string name)
        {
            // An empty or blank name gives "?".
            if (string.IsNullOrWhiteSpace(name)) return "?";
            // First letter or digit of the first two tokens, skipping punctuation.
            var tokens = name.Split(new[] { ' ', '-', '_', ':', '.' }, StringSplitOptions.RemoveEmptyEntries);
            var letters = new List<char>();
            foreach (var tok in tokens)
            {
                foreach (var c in tok)
                {
                    // The first letter or digit of each token is taken, so "(The) Game" gives
                    // "TG". A token with no letter or digit adds nothing.
                    if (char.IsLetterOrDigit(c))
                    {
                        letters.Add(char.ToUpperInvariant(c));
                        break;
                    }
                }
                // Scanning stops after two characters, so "Half-Life: Alyx" becomes "HL". A
                // one-word name gives a single initial.
                if (letters.Count >= 2) break;
            }
            // A name made only of punctuation, such as "!!!", falls back to "?".
            return letters.Count == 0 ? "?" : new string(letters.ToArray());
        }

        private static int StableIndex(string s, int mod)
        {
            // A non-positive modulus would divide by zero or give a negative index, so 0 is
            // returned.
            if (mod <= 0) return 0;
            int h = 0;
            // This is a 31-multiplier rolling hash. Masking to 31 bits keeps h non-negative, so
            // the modulo below is always in 0..mod-1. For example, "ab": 97, then 97*31+98 = 3105,
            // and 3105 % 10 = 5.
            foreach (var c in s) h = unchecked(h * 31 + c) & 0x7fffffff;
            return h % mod;
        }

        /// <summary>
        /// Ensures that the data/img folder exists in the project directory
        /// </summary>
        public static void EnsureImgFolderExists()
        {
            // Ensure img/600x900 subfolder exists (used by the artwork cache)
            string portraitFolder = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "img", "600x900");
            // CreateDirectory also succeeds when the folder exists, so the Exists test only skips
            // a call.
            if (!Directory.Exists(portraitFolder))
            {
                Directory.CreateDirectory(portraitFolder);
            }

            // Ensure the root img/logo folder exists
            string logoFolder = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "img", "logo");
            if (!Directory.Exists(logoFolder))
            {
                Directory.CreateDirectory(logoFolder);
            }
        }

        /// <summary>
        /// Loads up to 10 thumbnails from the game's folder in Data/img and displays them in the given panel
        /// </summary>
        /// <param name="thumbnailPanel">The panel to display thumbnails in</param>
        /// <param name="gameName">The name of the game</param>
        public static void LoadGameThumbnails(System.Windows.Controls.Panel thumbnailPanel, string gameName)
        {
            try
            {
                // Clear existing thumbnails first
                thumbnailPanel.Children.Clear();

                if (string.IsNullOrEmpty(gameName))
                {
                    return;
                }

                // Create safe folder name
                string safeFileName = gameName;
                foreach (char c in Path.GetInvalidFileNameChars())
                {
                    safeFileName = safeFileName.Replace(c, '_');
                }

                // Get the project base directory
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;

                // Look for game folder in Data/img
                string gameImgDir = Path.Combine(baseDir, "Data", "img", safeFileName);

                if (!Directory.Exists(gameImgDir))
                {
                    return;
                }

                // Get all image files from the game folder
                var imageExtensions = new[] { "*.jpg", "*.jpeg", "*.png", "*.bmp", "*.webp" };
                List<string> allImageFiles = [];

                foreach (var extension in imageExtensions)
                {
                    // Files are gathered pattern by pattern, so all .jpg files come before any
                    // .png. The first ten shown follow that order, not the file dates.
                    allImageFiles.AddRange(Directory.GetFiles(gameImgDir, extension, SearchOption.AllDirectories));
                }

                // Limit to 10 thumbnails
                int maxThumbnails = 10;
                int count = 0;

                foreach (var imagePath in allImageFiles)
                {
                    // count grows only when an image was added, so files that fail to load don't
                    // use up one of the ten slots.
                    if (count >= maxThumbnails)
                        break;

                    try
                    {
                        // Create Image control for thumbnail
                        var thumbnailImage = new System.Windows.Controls.Image();

                        // Decode directly at thumbnail size so lists don't hold full-res bitmaps
                        var bitmapSource = ImageDecodeGate.Run(() =>
                        {
                            var bi = new BitmapImage();
                            bi.BeginInit();
                            bi.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                            bi.CacheOption = BitmapCacheOption.OnLoad;
                            bi.UriSource = new Uri(imagePath, UriKind.Absolute);
                            // Only the width is bounded during decode. The 100x100 control with
                            // UniformToFill then crops the rest.
                            bi.DecodePixelWidth = 100; // Decode at thumbnail size, aspect preserved
                            bi.EndInit();
                            bi.Freeze();
                            return bi;
                        });

                        thumbnailImage.Source = bitmapSource;
                        thumbnailImage.Width = 100;
                        thumbnailImage.Height = 100;
                        thumbnailImage.Margin = new Thickness(5);
                        thumbnailImage.Stretch = System.Windows.Media.Stretch.UniformToFill;

                        thumbnailPanel.Children.Add(thumbnailImage);

                        count++;
                    }
                    catch (Exception)
                    {
                        // Continue with next image if loading fails
                    }
                }
            }
            catch (Exception)
            {
                // Allow method to gracefully fail
            }
        }

        /// <summary>
        /// Opens a file dialog for selecting an image for the header scanner.
        /// </summary>
        /// <param name="game">The game to set the header image for.</param>
        public static async Task OpenHeaderImageFileDialog(GameData game, Window ownerWindow, Func<GameData, string, Task> processImage)
        {
            try
            {
                var openFileDialog = new OpenFileDialog
                {
                    Filter = "Image Files|*.jpg;*.jpeg;*.png;*.bmp;*.gif|All Files|*.*",
                    Title = LocalizationManager.Instance["CHANGE IMAGE"],
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)
                };

                // ShowDialog returns null or false on cancel, and nothing is processed in that
                // case.
                if (openFileDialog.ShowDialog(ownerWindow) == true)
                {
                    // Exceptions from processImage are swallowed here as well, so the caller does
                    // not see them as a thrown error.
                    await processImage(game, openFileDialog.FileName);
                }
            }
            catch (Exception)
            {
                // Error handling in caller
            }
        }

        /// <summary>
        /// Opens a file dialog for selecting an image for the cover art scanner.
        /// </summary>
        /// <param name="game">The game to set the cover image for.</param>
        public static async Task OpenCoverImageFileDialog(GameData game, Window ownerWindow, Func<GameData, string, Task> processImage)
        {
            try
            {
                var openFileDialog = new OpenFileDialog
                {
                    Filter = "Image Files|*.jpg;*.jpeg;*.png;*.bmp;*.gif|All Files|*.*",
                    Title = LocalizationManager.Instance["CHANGE IMAGE"],
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)
                };

                if (openFileDialog.ShowDialog(ownerWindow) == true)
                {
                    await processImage(game, openFileDialog.FileName);
                }
            }
            catch (Exception)
            {
                // Error handling in caller
            }
        }

        /// <summary>
        /// Processes the selected header image: copies, saves, and loads the image.
        /// </summary>
        /// <param name="game">The game the image belongs to.</param>
        /// <param name="selectedImagePath">The path of the selected image.</param>
        public static async Task<(string SavedPath, BitmapImage NewImage)?> ProcessSelectedHeaderImage(GameData game, string selectedImagePath)
        {
            try
            {
                // Split and Join replace each invalid character with "_". For example, "a:b?"
                // gives "a_b_".
                var safeFileName = string.Join("_", game.Name.Split(System.IO.Path.GetInvalidFileNameChars()));
                var gameImgDir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "img", safeFileName);

                if (!Directory.Exists(gameImgDir))
                {
                    Directory.CreateDirectory(gameImgDir);
                }

                // The header is always written as wide.jpg and replaces any earlier one. The
                // source format doesn't matter, since it is re-encoded as JPEG.
                var destFileName = "wide.jpg";
                var destPath = System.IO.Path.Combine(gameImgDir, destFileName);

                // Load and copy image
                var selectedImage = ImageDecodeGate.Run(() =>
                {
                    BitmapImage decoded = new BitmapImage();
                    using (FileStream fs = new FileStream(selectedImagePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                    {
                        decoded.BeginInit();
                        decoded.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                        decoded.CacheOption = BitmapCacheOption.OnLoad;
                        decoded.StreamSource = fs;
                        decoded.EndInit();
                    }
                    decoded.Freeze();

                    var encoder = new JpegBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(decoded));
                    using (var fileStream = new FileStream(destPath, System.IO.FileMode.Create))
                    {
                        encoder.Save(fileStream);
                    }
                    // The decoded bitmap at full resolution is returned for display. It is the
                    // same image just written, not a re-read of the file.
                    return decoded;
                });

                // Return path suitable for saving to database (relative path)
                string relativePath = System.IO.Path.Combine("Data", "img", safeFileName, destFileName);

                return (relativePath, selectedImage);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Filesystem-safe folder/file name for a game title.</summary>
        private static string ToSafeName(string gameName) => string.IsNullOrEmpty(gameName)
            ? "game" : string.Join("_", gameName.Split(Path.GetInvalidFileNameChars()));

        /// <summary>
        /// MD5 of the file contents for imported-logo identity. MD5 is not used for
        /// security here — it is a stable content fingerprint.
        /// </summary>
        public static string? ComputeFileMd5(string? filePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return null;
                using var md5 = MD5.Create();
                using var fs = File.OpenRead(filePath);
                // The result is 32 lowercase hex characters. Null or a missing file gives null,
                // not a hash of nothing.
                return Convert.ToHexString(md5.ComputeHash(fs)).ToLowerInvariant();
            }
            catch { return null; }
        }

        /// <summary>
        /// Copies a user's screenshot/artwork file into the game's own
        /// data/img/{Game}/custom/ subfolder, taking the next free
        /// custom_{N}{ext} name (N starts at 1). Returns the full path of
        /// the copied file, or null on failure.
        /// </summary>
        public static string? CopyCustomImageIntoGameFolder(string? sourceImagePath, string gameName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(sourceImagePath) || !File.Exists(sourceImagePath))
                    return null;

                string safeFileName = ToSafeName(gameName);
                string customDir = Path.Combine(BaseDirectory, "data", "img", safeFileName, "custom");
                // CreateDirectory also creates the game folder and succeeds if it already exists.
                Directory.CreateDirectory(customDir);

                string extension = Path.GetExtension(sourceImagePath);
                // A source with no extension is stored with ".png".
                if (string.IsNullOrWhiteSpace(extension))
                    extension = ".png";

                string destPath;
                int index = 1;
                // The first free number is used. With custom_1.png and custom_2.png present, the
                // copy becomes custom_3.png. Gaps are reused: if only custom_2 exists, custom_1 is
                // taken.
                do
                {
                    destPath = Path.Combine(customDir, $"custom_{index}{extension}");
                    index++;
                }
                while (File.Exists(destPath) && index < 100000);

                File.Copy(sourceImagePath, destPath, overwrite: false);
                return destPath;
            }
            catch { return null; }
        }

        /// <summary>
        /// Saves a custom logo as PNG into the game's data/img/{Game}/logo.png,
        /// preserving any existing logo as the original first.
        /// </summary>
        public static string? SaveGameRootLogoPng(string? sourceImagePath, string gameName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(sourceImagePath) || !File.Exists(sourceImagePath))
                    return null;

                string safeFileName = ToSafeName(gameName);
                string gameImgDir = Path.Combine(BaseDirectory, "data", "img", safeFileName);
                Directory.CreateDirectory(gameImgDir);

                string destPath = Path.Combine(gameImgDir, "logo.png");
                // This must run before the new logo is written. Once logo.png is overwritten the
                // earlier one cannot be captured.
                PreserveOriginalRootLogo(gameImgDir, gameName);
                ImageDecodeGate.Run(() =>
                {
                    BitmapImage bitmapImage = new BitmapImage();
                    using (FileStream fs = new FileStream(sourceImagePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                    {
                        bitmapImage.BeginInit();
                        bitmapImage.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                        bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                        bitmapImage.StreamSource = fs;
                        bitmapImage.EndInit();
                    }
                    bitmapImage.Freeze();

                    PngBitmapEncoder encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(bitmapImage));
                    // FileMode.Create replaces the current logo.png. Only the copy made above
                    // keeps the earlier one.
                    using (FileStream fileStream = new FileStream(destPath, System.IO.FileMode.Create))
                    {
                        encoder.Save(fileStream);
                    }
                });

                return Path.Combine("data", "img", safeFileName, "logo.png");
            }
            catch { return null; }
        }

        /// <summary>
        /// This uses the same ToSafeName as SaveGameRootLogoPng, so it points at the file that
        /// method writes.
        /// </summary>
        public static string RootLogoRelativePath(string gameName) =>
            Path.Combine("data", "img", ToSafeName(gameName), "logo.png");

        /// <summary>
        /// Path of the preserved ORIGINAL logo for a game
        /// (data/img/{Game}/logo_original.png) — written once and never overwritten,
        /// so the original logo can always be restored after a different one was chosen.
        /// </summary>
        public static string OriginalRootLogoPath(string gameName) =>
            Path.Combine(BaseDirectory, "data", "img", ToSafeName(gameName), "logo_original.png");

        public static bool HasPreservedOriginalLogo(string gameName)
        {
            // Any path error counts as "no original".
            try { return File.Exists(OriginalRootLogoPath(gameName)); }
            catch { return false; }
        }

        /// <summary>
        /// Captures the current data/img/{Game}/logo.png as the immutable original
        /// the first time a logo is replaced. Never overwrites once the file exists.
        /// </summary>
        private static void PreserveOriginalRootLogo(string dir, string gameName)
        {
            try
            {
                string currentLogo = Path.Combine(dir, "logo.png");
                // With no current logo there is nothing to preserve, and no original is created.
                if (!File.Exists(currentLogo)) return;
                string originalLogo = OriginalRootLogoPath(gameName);
                // The first logo ever replaced is the one kept. Later replacements leave this file
                // alone.
                if (File.Exists(originalLogo)) return; // immutable — never overwritten
                string? parentDir = Path.GetDirectoryName(originalLogo);
                if (string.IsNullOrEmpty(parentDir)) return;
                Directory.CreateDirectory(parentDir);
                // Without the overwrite flag, a copy racing another caller throws, and the throw
                // is swallowed, so the first copy stays.
                File.Copy(currentLogo, originalLogo); // overwrite:false
            }
            catch { }
        }

        /// <summary>
        /// Copy the preserved original back over data/img/{Game}/logo.png.
        /// False when no original was ever captured.
        /// </summary>
        public static bool TryRestoreOriginalRootLogo(string gameName)
        {
            try
            {
                string originalLogo = OriginalRootLogoPath(gameName);
                if (!File.Exists(originalLogo)) return false;
                string dir = Path.Combine(BaseDirectory, "data", "img", ToSafeName(gameName));
                Directory.CreateDirectory(dir);
                // This overwrites the current logo. The original file itself is copied, not moved,
                // so it can be restored again.
                File.Copy(originalLogo, Path.Combine(dir, "logo.png"), true);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Deletes the game-folder logo.png. Returns true when no logo.png remains.
        /// </summary>
        public static bool DeleteRootLogo(string gameName)
        {
            try
            {
                string logoPath = Path.Combine(BaseDirectory, "data", "img", ToSafeName(gameName), "logo.png");
                if (File.Exists(logoPath)) File.Delete(logoPath);
                // logo_original.png is deliberately left in place so the original can still be restored.
                return !File.Exists(logoPath);
            }
            catch { return false; }
        }

        /// <summary>
        /// Loads and sets a cover image for a specific game row if not already loaded
        /// </summary>
        /// <param name="gameData">The game model to load cover image for</param>
        public static void LoadCoverImageForRow(GameData gameData)
        {
            if (gameData.RowThumbnail == null && !string.IsNullOrEmpty(gameData.RowThumbnailPath))
            {
                string fullPath;
                // Rooted paths are used as stored. Relative ones are taken from the application
                // folder.
                if (Path.IsPathRooted(gameData.RowThumbnailPath))
                {
                    fullPath = gameData.RowThumbnailPath;
                }
                else
                {
                    // Paths are relative to the data folder in project directory
                    fullPath = System.IO.Path.Combine(
                        AppDomain.CurrentDomain.BaseDirectory,
                        gameData.RowThumbnailPath);
                }

                // The key is the stored path string, so a relative and an absolute form of the
                // same file are cached separately. SaveCustomRowImage must invalidate using this
                // same format.
                var cacheKey = "rowthumb_" + gameData.RowThumbnailPath;
                gameData.RowThumbnail = ImageCacheService.GetOrLoad(cacheKey, () =>
                {
                    // A missing file yields null, and the fallbacks below run.
                    if (!File.Exists(fullPath)) return null;
                    try
                    {
                        BitmapImage bitmapImage = new BitmapImage();
                        bitmapImage.BeginInit();
                        bitmapImage.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                        bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                        // Row art is decoded at 100px wide. The height follows the aspect ratio.
                        bitmapImage.DecodePixelWidth = 100;
                        bitmapImage.UriSource = new Uri(fullPath, UriKind.Absolute);
                        bitmapImage.EndInit();
                        bitmapImage.Freeze();
                        return bitmapImage;
                    }
                    catch
                    {
                        return null;
                    }
                }, 100);
            }

            // No thumbnail could be loaded: resolve real artwork from disk, which also
            // generates the thumbnail and stores its path for later loads.
            if (gameData.RowThumbnail == null)
            {
                // Real art from disk is preferred over a placeholder. This may also change
                // RowThumbnailPath and CoverImagePath on the model.
                var real = ResolveRealRowArtFromDisk(gameData);
                if (real != null) gameData.RowThumbnail = real;
            }

            if (gameData.RowThumbnail == null)
            {
                // The placeholder is a shared frozen image. If even that fails, RowThumbnail stays
                // null.
                var placeholder = GetPlaceholderRowImage(gameData.Name);
                if (placeholder != null) gameData.RowThumbnail = placeholder;
            }
        }

        /// <summary>
        /// Last-resort real art for a row without a loadable thumbnail: picks the first
        /// existing image among the cover path, the portrait/wide/background/logo files in
        /// the game folder and the header, background and logo paths, generates a row
        /// thumbnail for it, and backfills CoverImagePath when empty.
        /// </summary>
        private static BitmapImage? ResolveRealRowArtFromDisk(GameData gameData)
        {
            try
            {
                if (gameData == null || string.IsNullOrWhiteSpace(gameData.Name)) return null;

                var candidates = new List<string>();
                // Rooted paths are kept as they are and relative ones are resolved against the app
                // folder. Only existing files are added, each at most once.
                void Add(string? p)
                {
                    if (string.IsNullOrWhiteSpace(p)) return;
                    string full = Path.IsPathRooted(p) ? p : Path.Combine(BaseDirectory, p);
                    if (System.IO.File.Exists(full) && !candidates.Contains(full)) candidates.Add(full);
                }

                Add(gameData.CoverImagePath);
                // The folder name is trimmed here, so a name with trailing spaces resolves to the
                // trimmed folder.
                string folder = string.Join("_", gameData.Name.Split(Path.GetInvalidFileNameChars())).Trim();
                string gameDir = Path.Combine(BaseDirectory, "data", "img", folder);
                string[] exts = { ".png", ".jpg", ".webp" };
                // For each kind, only the first existing extension is taken, in the order png,
                // jpg, webp. So the list gets at most one file per kind.
                foreach (string kind in new[] { "portrait", "wide", "background", "logo" })
                    foreach (string ext in exts)
                    {
                        string p = Path.Combine(gameDir, kind + ext);
                        if (System.IO.File.Exists(p) && !candidates.Contains(p))
                        {
                            candidates.Add(p);
                            break;
                        }
                    }
                Add(gameData.HeaderImagePath);
                Add(gameData.BackgroundImagePath);
                Add(gameData.LogoImagePath);

                // Only the first candidate is used. Priority is: cover path, then the portrait,
                // wide, background and logo files, then the header, background and logo paths.
                string? source = candidates.Count > 0 ? candidates[0] : null;
                if (source == null) return null;

                // This changes the model. A game without a cover path gets the chosen file's full
                // path stored as its cover.
                if (string.IsNullOrWhiteSpace(gameData.CoverImagePath)) gameData.CoverImagePath = source;
                try
                {
                    // A failed thumbnail leaves RowThumbnailPath unchanged. The bitmap below is
                    // still returned.
                    string? thumb = GenerateAndSaveRowThumbnail(source, gameData.Name);
                    if (!string.IsNullOrEmpty(thumb)) gameData.RowThumbnailPath = thumb;
                }
                catch { }

                return ImageDecodeGate.Run(() =>
                {
                    var bi = new BitmapImage();
                    using (var fs = new FileStream(source, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                    {
                        bi.BeginInit();
                        bi.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                        bi.CacheOption = BitmapCacheOption.OnLoad;
                        bi.DecodePixelWidth = 100;
                        bi.StreamSource = fs;
                        bi.EndInit();
                    }
                    bi.Freeze();
                    return bi;
                });
            }
            catch { return null; }
        }

        /// <summary>
        /// Loads a cover image for a game row only once (cached).
        /// </summary>
        /// <param name="gameData">The game model to load cover image for</param>
        public static void LoadCoverImageIfNotLoaded(GameData gameData)
        {
            if (gameData.RowThumbnail == null && !string.IsNullOrEmpty(gameData.RowThumbnailPath))
            {
                string fullPath;
                if (Path.IsPathRooted(gameData.RowThumbnailPath))
                {
                    fullPath = gameData.RowThumbnailPath;
                }
                else
                {
                    fullPath = System.IO.Path.Combine(
                        AppDomain.CurrentDomain.BaseDirectory,
                        gameData.RowThumbnailPath);
                }

                var cacheKey = "rowthumb_" + gameData.RowThumbnailPath;
                // This matches LoadCoverImageForRow but loads through GatedBitmap. The same cache
                // key means either method can reuse the other's entry.
                gameData.RowThumbnail = ImageCacheService.GetOrLoad(cacheKey, () => GatedBitmap.FromUri(fullPath, 100, 0), 100);
            }

            if (gameData.RowThumbnail == null)
            {
                var real = ResolveRealRowArtFromDisk(gameData);
                if (real != null) gameData.RowThumbnail = real;
            }

            if (gameData.RowThumbnail == null)
            {
                var placeholder = GetPlaceholderRowImage(gameData.Name);
                if (placeholder != null) gameData.RowThumbnail = placeholder;
            }
        }

        /// <summary>
        /// Sets a custom background image and stores its path relative to the application directory.
        /// </summary>
        /// <param name="game">The game data to update</param>
        /// <param name="imagePath">Absolute path to the selected image</param>
        /// <param name="backgroundImage">The image source to display</param>
        public static async Task SetCustomBackgroundImageAsync(GameData game, string imagePath, System.Windows.Media.ImageSource? backgroundImage,
            Func<Task> saveGamesAsync)
        {
            try
            {
                string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                string relativePath;

                // If the selected image is within the application directory, store a relative path
                if (imagePath.StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase))
                {
                    // For example, base "C:\App\" and "C:\App\data\x.jpg" give "data\x.jpg". The
                    // separator check below covers a base directory without a trailing separator.
                    relativePath = imagePath.Substring(baseDirectory.Length);

                    // Make sure the path doesn't start with a slash or backslash
                    if (relativePath.StartsWith("\\") || relativePath.StartsWith("/"))
                    {
                        relativePath = relativePath.Substring(1);
                    }
                }
                else
                {
                    // Otherwise store the absolute path
                    relativePath = imagePath;
                }

                // Paths outside the application folder are stored absolute, so they break if that
                // file moves.
                game.ApplyUserChosenBackground(relativePath);
                await saveGamesAsync();
            }
            catch (Exception)
            {
                // Error handling in caller
            }
        }

        /// <summary>
        /// Assigns a user-chosen file as the game's custom COVER art. Stores a path
        /// relative to the app directory when the file lives inside it, updates the
        /// detail image and grid, and persists via saveGamesAsync. Errors are swallowed.
        /// </summary>
        public static async Task SetCustomCoverArtAsync(GameData game, string sourceImagePath,
            Action<System.Windows.Media.ImageSource> setDetailImage,
            Action refreshDataGrid,
            Func<Task> saveGamesAsync)
        {
            try
            {
                string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                string relativePath;

                // If the selected image is within the application directory, store a relative path
                if (sourceImagePath.StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase))
                {
                    relativePath = sourceImagePath.Substring(baseDirectory.Length);

                    // Make sure the path doesn't start with a slash or backslash
                    if (relativePath.StartsWith("\\") || relativePath.StartsWith("/"))
                    {
                        relativePath = relativePath.Substring(1);
                    }
                }
                else
                {
                    // Otherwise store the absolute path
                    relativePath = sourceImagePath;
                }

                // The path is stored the same way as backgrounds: relative inside the app folder,
                // absolute outside it.
                game.CustomCoverImagePath = relativePath;

                // Update the detail image and refresh the grid so the cover shows now
                setDetailImage(game.Cover);
                refreshDataGrid();

                await saveGamesAsync();
            }
            catch
            {
            }
        }
    }

}
