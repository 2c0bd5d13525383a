/*
 * Builds an in-memory GameData for a user-entered game and copies the chosen images into a
 * per-name folder under the application directory. The trimmed name is run through ToSafeName to
 * pick that folder, and each image goes through SaveReencodedJpeg. A saved portrait then becomes
 * the cover and the source for a row thumbnail. A blank name or any unexpected exception yields
 * null, while a failed image only leaves its path unset. The game is returned to the caller
 * without being persisted here.
 */
using System;
using System.IO;
using System.Linq;
using EvmeRen.Models;

namespace EvmeRen.Services.Platform
{
    public static class ManualGameCreationService
    {
        /// <summary>
        /// Image paths are stored relative to this folder and resolved against it again when the
        /// thumbnail is made.
        /// </summary>
        private static readonly string BaseDirectory = AppDomain.CurrentDomain.BaseDirectory;

        public static GameData? CreateManualGame(
            string name,
            string developer,
            string publisher,
            string genre,
            string releaseYear,
            string description,
            string rowImageSourcePath,
            string largeImageSourcePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(name))
                    return null;

                // Trim the name once so the displayed name and the per-name
                // image folder always agree.
                name = name.Trim();

                // Each invalid file-name character becomes an underscore, so "Doom: Eternal" maps
                // to the folder "Doom_ Eternal". Names that differ only in such characters share
                // one folder.
                string safeName = ToSafeName(name);
                string gameFolder = Path.Combine(BaseDirectory, "data", "img", safeName);
                Directory.CreateDirectory(gameFolder);

                string? portraitRelativePath = null;
                if (!string.IsNullOrWhiteSpace(rowImageSourcePath) && File.Exists(rowImageSourcePath))
                {
                    string destPath = Path.Combine(gameFolder, "portrait.jpg");
                    // The portrait width is capped at 600 pixels. The relative path is recorded
                    // only when the write succeeds, so a failed decode leaves CoverImagePath
                    // unset.
                    if (SaveReencodedJpeg(rowImageSourcePath, destPath, decodePixelWidth: 600))
                        portraitRelativePath = Path.Combine("data", "img", safeName, "portrait.jpg");
                }

                if (!string.IsNullOrWhiteSpace(largeImageSourcePath) && File.Exists(largeImageSourcePath))
                {
                    string destPath = Path.Combine(gameFolder, "background.jpg");
                    // The result is not checked and no GameData property is set. The file is
                    // simply left at its fixed name in the game folder.
                    SaveReencodedJpeg(largeImageSourcePath, destPath, decodePixelWidth: 1920);
                }

                // Optional text fields are trimmed, and blank input becomes an empty string rather
                // than null.
                var newGame = new GameData
                {
                    Name = name,
                    Platform = "EvmeRen",
                    Status = "INSTALLED",
                    Action = "PLAY",
                    WatchEnabled = true,
                    DateInstalled = DateTime.Now.ToString("MM/dd/yyyy"),
                    AddedTimestampUtc = DateTime.UtcNow,
                    AddedAsLocalUnsigned = true,
                    Developer = string.IsNullOrWhiteSpace(developer) ? string.Empty : developer.Trim(),
                    Publisher = string.IsNullOrWhiteSpace(publisher) ? string.Empty : publisher.Trim(),
                    Genre = string.IsNullOrWhiteSpace(genre) ? string.Empty : genre.Trim()
                };

                if (!string.IsNullOrWhiteSpace(releaseYear))
                {
                    // The same trimmed year fills both the year and the date fields.
                    newGame.ReleaseYear = releaseYear.Trim();
                    newGame.ReleaseDate = releaseYear.Trim();
                }

                if (!string.IsNullOrWhiteSpace(description))
                    newGame.ApplyCustomDescription(description.Trim());

                if (!string.IsNullOrWhiteSpace(portraitRelativePath))
                {
                    newGame.CoverImagePath = portraitRelativePath;
                    // Small row thumbnail generated from the saved portrait.
                    try
                    {
                        string absolutePortrait = Path.Combine(BaseDirectory, portraitRelativePath);
                        // The thumbnail is generated from the re-encoded portrait on disk, not
                        // from the user's source file. Any failure here is swallowed so the game
                        // is still returned.
                        string? thumb = ImageStorageService.GenerateAndSaveRowThumbnail(absolutePortrait, name);
                        if (!string.IsNullOrWhiteSpace(thumb))
                            newGame.RowThumbnailPath = thumb;
                    }
                    catch { }
                }

                return newGame;
            }
            catch
            {
                // This covers folder-creation failures as well, so callers only ever see null,
                // never an exception.
                return null;
            }
        }

        // Decode fully into memory, then re-encode as JPEG, so the source file
        // is not held open. decodePixelWidth caps the decoded width; zero or
        // less keeps the source resolution.
        private static bool SaveReencodedJpeg(string sourcePath, string destFullPath, int decodePixelWidth)
        {
            try
            {
                // The value returned by the gate is passed through, and any exception escaping it
                // becomes false.
                return Helpers.Imaging.ImageDecodeGate.Run(() =>
                {
                    try
                    {
                        var decoder = new System.Windows.Media.Imaging.BitmapImage();
                        using (var stream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read))
                        {
                            decoder.BeginInit();
                            decoder.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreColorProfile;
                            // OnLoad reads every pixel during EndInit, which lets the stream be
                            // disposed right after. Freezing then makes the bitmap immutable
                            // before encoding.
                            decoder.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                            // Setting only the width keeps the aspect ratio, so a 3000x2000 source
                            // decodes to 600x400.
                            if (decodePixelWidth > 0)
                                decoder.DecodePixelWidth = decodePixelWidth;
                            decoder.StreamSource = stream;
                            decoder.EndInit();
                        }
                        decoder.Freeze();
                        var encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 90 };
                        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(decoder));
                        // FileMode.Create overwrites an existing image of the same name, so
                        // re-adding a game replaces its files.
                        using (var outStream = new FileStream(destFullPath, FileMode.Create))
                        {
                            encoder.Save(outStream);
                        }
                        return true;
                    }
                    catch { return false; }
                });
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Replacement runs once per invalid character over the whole name, and a blank name falls
        /// back to "game".
        /// </summary>
        private static string ToSafeName(string gameName) =>
            string.IsNullOrWhiteSpace(gameName)
                ? "game"
                : Path.GetInvalidFileNameChars().Aggregate(
                    gameName,
                    (current, c) => current.Replace(c.ToString(), "_")
                );
    }
}
