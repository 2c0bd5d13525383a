/*
 * Packs the account's .sysdat data files, the thumbnail images and the background JPEGs into a
 * zip, encrypts it with AES, signs the ciphertext with HMAC-SHA256 and writes a file laid out as
 * magic, version byte, HMAC, then IV and ciphertext. RestoreFromBackupAsync and PreviewBackupAsync
 * read that layout back in the same order: check magic and version, check the HMAC over everything
 * after the 37-byte header, then decrypt to a temp zip. Restore writes entries back into three
 * folders, skipping listed game-state files and any path that resolves outside its folder. Preview
 * writes nothing and instead parses selected data files into a BackupPreviewData summary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Services.Security;
using System.Text;
using System.Text.Json;


namespace EvmeRen.Services.Data
{
    public static class BackupService
    {
        /// <summary>
        /// Written as the fifth byte of every backup; restore and preview reject any other value,
        /// so changing this makes earlier backups unreadable by this code.
        /// </summary>
        private const byte FileVersion = 3;
        /// <summary>
        /// Thumbnails are scaled to fit inside an 800 by 1000 box before being zipped, keeping the
        /// aspect ratio.
        /// </summary>
        private const int MaxImageWidth = 800;
        private const int MaxImageHeight = 1000;
        private const int JpegQuality = 90;

        // Backup file magic header to identify valid backup files
        private static readonly byte[] FileMagic = Encoding.ASCII.GetBytes("SVSL");

        // Game-state files that are never written back on restore.
        // PreviewBackupAsync still READS them to populate the preview
        // numbers the user sees; only the WRITE step skips them.
        private static readonly HashSet<string> ServerOwnedNoRestoreFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "LM9QR.sysdat",     // level.sysdat               — XP/level
            "AC5KH.sysdat",     // achievements.sysdat        — unlocked achievements
            "wallet.sysdat",    // wallet.sysdat              — credit balance
            "XK9LP.sysdat",
            "game_score.sysdat",// game_score.sysdat          — score
            "GX7KM.sysdat",
            "KL5NP.sysdat",     // purchases_received.sysdat  — store purchase history
        };

        // ---- Key derivation & obfuscation ----
        // Deobfuscates a keyphrase stored as XOR-obfuscated bytes at runtime.
        // Applied at PBKDF2 input time — the intermediate keys are never stored on disk.
        private static byte[] DeobfuscateKey(byte[] obfuscated, byte xorKey)
        {
            // XOR is its own inverse, so passing the result back through with the same key returns
            // the input bytes.
            var result = new byte[obfuscated.Length];
            for (int i = 0; i < obfuscated.Length; i++) result[i] = (byte)(obfuscated[i] ^ xorKey);
            return result;
        }

        // Keyphrase segments (XOR with 179 for base, 199 for salt, 209 for HMAC salt)
        private static readonly byte[] BackupKeyBase = DeobfuscateKey(Encoding.ASCII.GetBytes("BACKUP_KEY_BASE_PLACEHOLDER"), 0xB3);
        /// <summary>
        /// The base and both salts are computed once, at type initialization; changing any of them
        /// changes the derived keys, so backups made with the old values fail the HMAC check and
        /// cannot be decrypted.
        /// </summary>
        private static readonly byte[] BackupKeySalt = DeobfuscateKey(Encoding.ASCII.GetBytes("BACKUP_KEY_SALT_PLACEHOLDER"), 0xC7);
        private static readonly byte[] HmacKeySalt = DeobfuscateKey(Encoding.ASCII.GetBytes("HMAC_KEY_SALT_PLACEHOLDER"), 0xD1);

        private static byte[] DeriveBackupKey()
        {
            // Recomputed on each call with 50,000 PBKDF2-SHA256 iterations, so each backup or
            // restore pays this cost once per derived key.
            return Rfc2898DeriveBytes.Pbkdf2(BackupKeyBase, BackupKeySalt, 50000, HashAlgorithmName.SHA256, 32);
        }

        private static byte[] DeriveHmacKey()
        {
            // Same base as the encryption key but a different salt, so the signing key and the
            // encryption key are two unrelated 32-byte values.
            return Rfc2898DeriveBytes.Pbkdf2(BackupKeyBase, HmacKeySalt, 50000, HashAlgorithmName.SHA256, 32);
        }

        /// <summary>
        /// Returns the Data folder under the application directory, creating it on first use; if
        /// creating it throws, the application directory itself is returned so callers still get a
        /// usable path.
        /// </summary>
        private static string GetDataFolderPath()
        {
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string folder = Path.Combine(baseDir, "Data");
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }
                return folder;
            }
            catch (Exception)
            {
                return AppDomain.CurrentDomain.BaseDirectory;
            }
        }

        /// <summary>
        /// Both paths are compared as strings, so the caller must pass fullPath already resolved
        /// with Path.GetFullPath.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string fullPath)
        {
            string root = Path.GetFullPath(baseFolder);
            // The trailing separator keeps a sibling such as C:\App\imgX from matching a root of
            // C:\App\img.
            if (!root.EndsWith(Path.DirectorySeparatorChar)) root += Path.DirectorySeparatorChar;
            // Case-insensitive to match Windows file name rules.
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Work runs on a pool thread, so the callback is posted to the WPF dispatcher without
        /// waiting; exceptions thrown by the callback, or a missing Application.Current, are
        /// swallowed so progress reporting can never abort a backup or restore.
        /// </summary>
        private static void ReportProgress(Action<string, int> progressCallback, string status, int percent)
        {
            try
            {
                Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                {
                    try { progressCallback(status, percent); } catch { }
                }));
            }
            catch { }
        }

        /// <summary>
        /// Returns JPEG bytes to store, or null to tell the caller to copy the original file
        /// unchanged; null is returned for a .jpg already inside the size box and for any decode or
        /// encode failure.
        /// </summary>
        private static byte[]? ResizeImageToJpeg(string filePath)
        {
            try
            {
                // ImageDecodeGate.Run wraps the decode and encode and passes back the lambda's
                // result.
                return ImageDecodeGate.Run(() =>
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri(filePath, UriKind.Absolute);
                    // OnLoad reads the whole image during EndInit, so the file handle is not held
                    // afterwards; Freeze makes the bitmap usable across threads.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                    bitmap.EndInit();
                    bitmap.Freeze();

                    int origW = bitmap.PixelWidth;
                    int origH = bitmap.PixelHeight;

                    // Only the .jpg extension is matched here, so .jpeg, .png, .bmp and .webp
                    // files always go on to be re-encoded even when small.
                    if (origW <= MaxImageWidth && origH <= MaxImageHeight && filePath.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase))
                    {
                        return null;
                    }

                    // Worked example: a 1600x1200 PNG gives scaleX 0.5 and scaleY 0.833, so scale
                    // is 0.5 and the output is 800x600; the smaller factor keeps both sides inside
                    // the box.
                    double scaleX = (double)MaxImageWidth / origW;
                    double scaleY = (double)MaxImageHeight / origH;
                    double scale = Math.Min(scaleX, scaleY);

                    if (scale >= 1.0 && filePath.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase))
                    {
                        return null;
                    }

                    // Images already inside the box are never enlarged: a 400x300 PNG gives scale
                    // 2.0, clamped to 1.0, and is re-encoded as JPEG at its own size.
                    if (scale >= 1.0) scale = 1.0;

                    int newW = (int)(origW * scale);
                    int newH = (int)(origH * scale);

                    var transformed = new TransformedBitmap(bitmap, new System.Windows.Media.ScaleTransform(scale, scale));
                    transformed.Freeze();

                    var encoder = new JpegBitmapEncoder();
                    encoder.QualityLevel = JpegQuality;
                    encoder.Frames.Add(BitmapFrame.Create(transformed));

                    using var ms = new MemoryStream();
                    encoder.Save(ms);
                    return ms.ToArray();
                });
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns true only after the output file is fully written; false when there is nothing to
        /// back up or any step throws, with the reason sent to progressCallback.
        /// </summary>
        public static async Task<bool> CreateBackupAsync(string outputFilePath, Action<string, int> progressCallback)
        {
            // Declared outside the task so the finally block can still delete whichever temp files
            // exist if a step throws part-way.
            string? tempZipPath = null;
            string? tempEncPath = null;

            try
            {
                return await Task.Run(() =>
                {
                    ReportProgress(progressCallback, "PREPARING BACKUP...", 2);

                    // The library and settings live in the account's folder; thumbnails stay in Data/img.
                    string dataFolder = EvmeRen.Services.Core.SettingsService.GetDataFolderPath();
                    string bgFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "img", "bg");
                    string thumbsFolder = Path.Combine(GetDataFolderPath(), "img");

                    var dataFiles = new List<(string EntryName, string FilePath)>();
                    var thumbnailFiles = new List<(string EntryName, string FilePath)>();
                    var backgroundFiles = new List<(string EntryName, string FilePath)>();

                    if (Directory.Exists(dataFolder))
                    {
                        foreach (string file in Directory.GetFiles(dataFolder, "*.sysdat", SearchOption.TopDirectoryOnly))
                        {
                            // Only top-level *.sysdat files are taken, each stored under a data/
                            // prefix that restore uses to route it back.
                            dataFiles.Add(("data/" + Path.GetFileName(file), file));
                        }
                    }

                    if (Directory.Exists(thumbsFolder))
                    {
                        foreach (string file in Directory.GetFiles(thumbsFolder, "*.*", SearchOption.AllDirectories))
                        {
                            string ext = Path.GetExtension(file).ToLowerInvariant();
                            // Files with any other extension under img are left out of the backup.
                            if (ext != ".jpg" && ext != ".jpeg" && ext != ".png" && ext != ".bmp" && ext != ".webp") continue;

                            // Strips the folder path and its separator and switches to forward
                            // slashes, e.g. ...\Data\img\snes\a.png becomes entry img/snes/a.png.
                            string relativePath = file.Substring(thumbsFolder.Length + 1).Replace('\\', '/');
                            thumbnailFiles.Add(("img/" + relativePath, file));
                        }
                    }

                    if (Directory.Exists(bgFolder))
                    {
                        foreach (string file in Directory.GetFiles(bgFolder, "*.jpg"))
                        {
                            backgroundFiles.Add(("bg/" + Path.GetFileName(file), file));
                        }
                    }

                    int totalFiles = dataFiles.Count + thumbnailFiles.Count + backgroundFiles.Count;
                    // With no files at all no archive is created and the output path is not
                    // touched.
                    if (totalFiles == 0)
                    {
                        ReportProgress(progressCallback, "NO DATA TO BACKUP", 0);
                        return false;
                    }

                    // GetTempFileName creates an empty file; FileMode.Create below overwrites it.
                    tempZipPath = Path.GetTempFileName();

                    ReportProgress(progressCallback, "COMPRESSING DATA FILES...", 5);

                    int processed = 0;
                    using (var zipFs = new FileStream(tempZipPath, FileMode.Create, FileAccess.Write))
                    using (var zip = new ZipArchive(zipFs, ZipArchiveMode.Create, leaveOpen: false))
                    {
                        // A file that cannot be read is skipped by the empty catch and the backup
                        // continues with the rest.
                        foreach (var (entryName, filePath) in dataFiles)
                        {
                            try
                            {
                                // Data files get the strongest compression; images and backgrounds
                                // below use NoCompression since JPEG data does not compress
                                // further.
                                var entry = zip.CreateEntry(entryName, CompressionLevel.SmallestSize);
                                using var entryStream = entry.Open();
                                // FileShare.ReadWrite allows reading files that another part of
                                // the application currently has open for writing.
                                using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                                fs.CopyTo(entryStream);
                            }
                            catch { }
                            processed++;
                        }

                        ReportProgress(progressCallback, $"OPTIMIZING IMAGES (0/{thumbnailFiles.Count})...", 8);
                        int imgProcessed = 0;
                        foreach (var (entryName, filePath) in thumbnailFiles)
                        {
                            try
                            {
                                // Entry names always end in .jpg; when ResizeImageToJpeg returns
                                // null the original bytes are written under that name as they are.
                                string jpegEntryName = Path.ChangeExtension(entryName, ".jpg");
                                byte[]? resizedBytes = ResizeImageToJpeg(filePath);

                                var entry = zip.CreateEntry(jpegEntryName, CompressionLevel.NoCompression);
                                using var entryStream = entry.Open();

                                if (resizedBytes != null)
                                {
                                    entryStream.Write(resizedBytes, 0, resizedBytes.Length);
                                }
                                else
                                {
                                    using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                                    fs.CopyTo(entryStream);
                                }
                            }
                            catch { }
                            imgProcessed++;
                            processed++;
                            // Reports every 25 images and once at the end; e.g. 50 of 100 gives 8
                            // + (int)(0.5 * 47) = 31 percent, so images span 8 to 55 percent.
                            if (imgProcessed % 25 == 0 || imgProcessed == thumbnailFiles.Count)
                            {
                                int imgPercent = 8 + (int)(((double)imgProcessed / Math.Max(thumbnailFiles.Count, 1)) * 47);
                                ReportProgress(progressCallback, $"OPTIMIZING IMAGES ({imgProcessed}/{thumbnailFiles.Count})...", imgPercent);
                            }
                        }

                        ReportProgress(progressCallback, "ADDING BACKGROUNDS...", 56);

                        foreach (var (entryName, filePath) in backgroundFiles)
                        {
                            try
                            {
                                var entry = zip.CreateEntry(entryName, CompressionLevel.NoCompression);
                                using var entryStream = entry.Open();
                                using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                                fs.CopyTo(entryStream);
                            }
                            catch { }
                            processed++;
                        }
                    }

                    ReportProgress(progressCallback, "ENCRYPTING...", 62);

                    tempEncPath = Path.GetTempFileName();
                    // The zip is closed by this point, so the encryptor sees the complete archive
                    // including its central directory.
                    AesEncryptFile(tempZipPath!, tempEncPath);

                    // The unencrypted zip is removed as soon as the encrypted copy exists; nulling
                    // the path stops finally from deleting it again.
                    try { File.Delete(tempZipPath); } catch { }
                    tempZipPath = null;

                    ReportProgress(progressCallback, "SIGNING...", 87);

                    byte[] hmac;
                    using (var hmacSha = new HMACSHA256(DeriveHmacKey()))
                    using (var encFs = new FileStream(tempEncPath!, FileMode.Open, FileAccess.Read))
                    {
                        // The HMAC covers the whole encrypted temp file, which is the IV followed
                        // by the ciphertext, so altering either fails verification on restore.
                        hmac = hmacSha.ComputeHash(encFs);
                    }

                    ReportProgress(progressCallback, "WRITING BACKUP FILE...", 92);

                    // Layout is 4 magic bytes, 1 version byte, 32 HMAC bytes, then the encrypted
                    // data; the readers rely on this 37-byte header size and order.
                    using (var outFs = new FileStream(outputFilePath, FileMode.Create, FileAccess.Write))
                    {
                        outFs.Write(FileMagic, 0, FileMagic.Length);

                        outFs.WriteByte(FileVersion);

                        outFs.Write(hmac, 0, hmac.Length);

                        using (var encFs = new FileStream(tempEncPath!, FileMode.Open, FileAccess.Read))
                        {
                            byte[] buffer = new byte[81920];
                            int read;
                            while ((read = encFs.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                outFs.Write(buffer, 0, read);
                            }
                        }
                    }

                    try { File.Delete(tempEncPath); } catch { }
                    tempEncPath = null;

                    ReportProgress(progressCallback, "BACKUP COMPLETE!", 100);
                    return true;

                });
            }
            catch (Exception ex)
            {
                // Any exception from the task lands here; the finally block then removes leftover
                // temp files.
                progressCallback($"BACKUP FAILED: {ex.Message}", 0);
                return false;
            }
            finally
            {
                if (tempZipPath != null)
                {
                    try { File.Delete(tempZipPath); } catch { }
                }
                if (tempEncPath != null)
                {
                    try { File.Delete(tempEncPath); } catch { }
                }
            }
        }

        /// <summary>
        /// Returns true once every entry has been considered; files that fail individually are
        /// skipped without changing the result, while header, version or HMAC failures stop before
        /// anything is written and return false.
        /// </summary>
        public static async Task<bool> RestoreFromBackupAsync(string inputFilePath, Action<string, int> progressCallback)
        {
            string? tempDecPath = null;

            try
            {
                return await Task.Run(() =>
                {
                    ReportProgress(progressCallback, "READING BACKUP FILE...", 2);

                    using (var fs = new FileStream(inputFilePath, FileMode.Open, FileAccess.Read))
                    {
                        // 37 bytes: magic, version and the stored HMAC.
                        byte[] header = new byte[4 + 1 + 32];
                        if (fs.Read(header, 0, header.Length) < header.Length)
                        {
                            ReportProgress(progressCallback, "INVALID BACKUP FILE — FILE IS TOO SMALL.", 0);
                            return false;
                        }

                        bool magicValid = header[0] == FileMagic[0] && header[1] == FileMagic[1]
                                          && header[2] == FileMagic[2] && header[3] == FileMagic[3];
                        if (!magicValid)
                        {
                            ReportProgress(progressCallback, "INVALID BACKUP FILE — NOT A EVMEREN BACKUP.", 0);
                            return false;
                        }

                        // Only the exact current version is accepted, with no upgrade path for
                        // other values.
                        byte version = header[4];
                        if (version != FileVersion)
                        {
                            ReportProgress(progressCallback, $"UNSUPPORTED BACKUP VERSION ({version}).", 0);
                            return false;
                        }

                        byte[] storedHmac = new byte[32];
                        Array.Copy(header, 5, storedHmac, 0, 32);

                        ReportProgress(progressCallback, "VERIFYING FILE INTEGRITY...", 8);

                        using (var hmacSha = new HMACSHA256(DeriveHmacKey()))
                        {
                            // Hashing starts right after the header, matching what was signed at
                            // creation; ComputeHash reads the stream to its end.
                            fs.Position = 37;
                            byte[] computedHmac = hmacSha.ComputeHash(fs);

                            // FixedTimeEquals compares every byte regardless of where the first
                            // difference is.
                            if (!CryptographicOperations.FixedTimeEquals(storedHmac, computedHmac))
                            {
                                ReportProgress(progressCallback, "INTEGRITY CHECK FAILED — THIS FILE HAS BEEN MODIFIED OR CORRUPTED.", 0);
                                return false;
                            }
                        }

                        ReportProgress(progressCallback, "DECRYPTING...", 15);

                        tempDecPath = Path.GetTempFileName();
                        // The hash consumed the stream, so it is rewound to the IV before
                        // decryption.
                        fs.Position = 37;
                        AesDecryptStream(fs, tempDecPath);
                    }

                    ReportProgress(progressCallback, "EXTRACTING DATA...", 25);

                    string dataFolder = EvmeRen.Services.Core.SettingsService.GetDataFolderPath();
                    string thumbsFolder = Path.Combine(GetDataFolderPath(), "img");
                    string bgFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "img", "bg");

                    using (var fs = new FileStream(tempDecPath!, FileMode.Open, FileAccess.Read))
                    using (var zip = new ZipArchive(fs, ZipArchiveMode.Read))
                    {
                        // Skipped entries still increment extracted, so the count can reach this
                        // total and the percentages stay in range.
                        int totalEntries = zip.Entries.Count;
                        int extracted = 0;

                        foreach (var entry in zip.Entries)
                        {
                            try
                            {
                                // Converted to backslashes so the prefix checks and Path.Combine
                                // work with Windows separators.
                                var relParts = entry.FullName.Replace('/', '\\');

                                string targetPath;
                                string baseFolder;
                                if (relParts.StartsWith("data\\"))
                                {
                                    // Strips the five-character data\ prefix; e.g.
                                    // data\settings.sysdat becomes settings.sysdat in the
                                    // account's data folder.
                                    string fileName = relParts.Substring(5);
                                    // Never write back server-owned game-state
                                    // files — see ServerOwnedNoRestoreFiles.
                                    if (ServerOwnedNoRestoreFiles.Contains(fileName))
                                    {
                                        extracted++;
                                        continue;
                                    }
                                    baseFolder = dataFolder;
                                    targetPath = Path.Combine(dataFolder, fileName);
                                }
                                else if (relParts.StartsWith("img\\"))
                                {
                                    string fileName = relParts.Substring(4);
                                    baseFolder = thumbsFolder;
                                    targetPath = Path.Combine(thumbsFolder, fileName);
                                }
                                else if (relParts.StartsWith("bg\\"))
                                {
                                    string fileName = relParts.Substring(3);
                                    baseFolder = bgFolder;
                                    targetPath = Path.Combine(bgFolder, fileName);
                                }
                                else
                                {
                                    // Entries outside the data, img and bg prefixes are ignored.
                                    extracted++;
                                    continue;
                                }

                                // Resolving the full path collapses any .. segments, so the
                                // containment check below sees where the file would really land.
                                targetPath = Path.GetFullPath(targetPath);
                                if (!IsInsideFolder(baseFolder, targetPath))
                                {
                                    extracted++;
                                    continue;
                                }

                                // Checks the resolved location as well as the raw name, so an
                                // entry such as data/x/../wallet.sysdat that resolves onto a
                                // listed file in the data folder is still skipped.
                                if (string.Equals(Path.GetDirectoryName(targetPath), Path.GetFullPath(dataFolder).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)
                                    && ServerOwnedNoRestoreFiles.Contains(Path.GetFileName(targetPath)))
                                {
                                    extracted++;
                                    continue;
                                }

                                string? targetDir = Path.GetDirectoryName(targetPath);
                                if (!string.IsNullOrEmpty(targetDir) && !Directory.Exists(targetDir))
                                {
                                    Directory.CreateDirectory(targetDir);
                                }

                                // FileMode.Create overwrites existing files; files already on disk
                                // that are not in the backup are left as they are.
                                using (var entryStream = entry.Open())
                                using (var outFs = new FileStream(targetPath, FileMode.Create, FileAccess.Write))
                                {
                                    entryStream.CopyTo(outFs);
                                }
                            }
                            catch { }

                            extracted++;
                            if (extracted % 25 == 0 || extracted == totalEntries)
                            {
                                // Restoring spans 25 to 95 percent; e.g. 25 of 100 entries gives
                                // 25 + (int)(0.25 * 70) = 42.
                                int restorePercent = 25 + (int)(((double)extracted / Math.Max(totalEntries, 1)) * 70);
                                ReportProgress(progressCallback, $"RESTORING ({extracted}/{totalEntries})...", restorePercent);
                            }
                        }
                    }

                    try { File.Delete(tempDecPath); } catch { }
                    tempDecPath = null;

                    ReportProgress(progressCallback, "RESTORE COMPLETE!", 100);
                    return true;

                });
            }
            catch (Exception ex)
            {
                ReportProgress(progressCallback, $"RESTORE FAILED: {ex.Message}", 0);
                return false;
            }
            finally
            {
                if (tempDecPath != null)
                {
                    try { File.Delete(tempDecPath); } catch { }
                }
            }
        }

        /// <summary>
        /// Reads only the header: checks length and magic but not the version or HMAC, and does not
        /// decrypt; returns null on any failure or unreadable file.
        /// </summary>
        public static BackupFileInfo? ReadBackupInfo(string filePath)
        {
            try
            {
                using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                byte[] header = new byte[4 + 1 + 32];
                if (fs.Read(header, 0, header.Length) < header.Length) return null;

                bool magicValid = header[0] == FileMagic[0] && header[1] == FileMagic[1]
                                  && header[2] == FileMagic[2] && header[3] == FileMagic[3];
                if (!magicValid) return null;

                var info = new BackupFileInfo
                {
                    Version = header[4],
                    FileSizeBytes = fs.Length,
                    FileName = Path.GetFileName(filePath)
                };

                return info;
            }
            catch
            {
                return null;
            }
        }

        private static void AesEncryptFile(string inputPath, string outputPath)
        {
            // The key is the same every time; the IV below is what differs between backups.
            byte[] key = DeriveBackupKey();

            using var aes = Aes.Create();
            aes.Key = key;
            // A fresh random IV per backup is written in clear ahead of the ciphertext, where
            // AesDecryptStream reads it back.
            aes.GenerateIV();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;

            using var outFs = new FileStream(outputPath, FileMode.Create, FileAccess.Write);
            outFs.Write(aes.IV, 0, aes.IV.Length);

            // The using declarations dispose in reverse order, so the CryptoStream flushes the
            // final padded block into outFs before outFs is closed.
            using var cryptoStream = new CryptoStream(outFs, aes.CreateEncryptor(), CryptoStreamMode.Write);
            using var inFs = new FileStream(inputPath, FileMode.Open, FileAccess.Read);
            byte[] buffer = new byte[81920];
            int read;
            while ((read = inFs.Read(buffer, 0, buffer.Length)) > 0)
            {
                cryptoStream.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// Expects inputFs positioned at the IV, right after the header; disposing the CryptoStream
        /// also disposes inputFs, so callers use this as their last read of that stream.
        /// </summary>
        private static void AesDecryptStream(FileStream inputFs, string outputPath)
        {
            byte[] key = DeriveBackupKey();

            using var aes = Aes.Create();
            aes.Key = key;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;

            byte[] iv = new byte[16];
            // ReadExactly throws if fewer than 16 bytes remain, so a truncated file fails here
            // instead of decrypting with a partial IV.
            inputFs.ReadExactly(iv, 0, 16);
            aes.IV = iv;

            // A wrong key or damaged ciphertext surfaces as a padding error while reading the last
            // block; the HMAC check normally rejects such files first.
            using var cryptoStream = new CryptoStream(inputFs, aes.CreateDecryptor(), CryptoStreamMode.Read);
            using var outFs = new FileStream(outputPath, FileMode.Create, FileAccess.Write);
            byte[] buffer = new byte[81920];
            int read;
            while ((read = cryptoStream.Read(buffer, 0, buffer.Length)) > 0)
            {
                outFs.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// Runs the same header, version and HMAC checks as restore but returns null on any failure
        /// instead of reporting; it decrypts to a temp zip, counts entries and parses known data
        /// files without writing anything into the application folders.
        /// </summary>
        public static async Task<BackupPreviewData?> PreviewBackupAsync(string filePath)
        {
            string? tempDecPath = null;
            try
            {
                return await Task.Run(() =>
                {
                    using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);

                    byte[] header = new byte[4 + 1 + 32];
                    if (fs.Read(header, 0, header.Length) < header.Length) return null;

                    bool magicValid = header[0] == FileMagic[0] && header[1] == FileMagic[1]
                                      && header[2] == FileMagic[2] && header[3] == FileMagic[3];
                    if (!magicValid) return null;

                    byte version = header[4];
                    if (version != FileVersion) return null;

                    byte[] storedHmac = new byte[32];
                    Array.Copy(header, 5, storedHmac, 0, 32);

                    fs.Position = 37;
                    // Position is set to 37 just before hashing so the signed range matches what
                    // CreateBackupAsync signed.
                    using (var hmacSha = new HMACSHA256(DeriveHmacKey()))
                    {
                        byte[] computedHmac = hmacSha.ComputeHash(fs);
                        if (!CryptographicOperations.FixedTimeEquals(storedHmac, computedHmac)) return null;
                    }

                    tempDecPath = Path.GetTempFileName();
                    // Rewound because ComputeHash read the stream to its end.
                    fs.Position = 37;
                    AesDecryptStream(fs, tempDecPath);

                    var preview = new BackupPreviewData
                    {
                        FileName = Path.GetFileName(filePath),
                        FileSizeBytes = new FileInfo(filePath).Length
                    };

                    using (var zipFs = new FileStream(tempDecPath!, FileMode.Open, FileAccess.Read))
                    using (var zip = new ZipArchive(zipFs, ZipArchiveMode.Read))
                    {
                        var platforms = new HashSet<string>();

                        foreach (var entry in zip.Entries)
                        {
                            string name = entry.FullName;

                            if (name.StartsWith("data/"))
                            {
                                // Counted before parsing, so data files whose content fails to
                                // parse still appear in the count.
                                preview.DataFileCount++;
                                string dataFileName = name.Substring(5);

                                try
                                {
                                    using var entryStream = entry.Open();
                                    using var reader = new StreamReader(entryStream);
                                    string content = reader.ReadToEnd();
                                    ParseDataFile(dataFileName, content, preview);
                                }
                                catch { }
                            }
                            else if (name.StartsWith("img/"))
                            {
                                preview.ImageFileCount++;
                                // The first folder under img/ is collected; e.g. img/snes/a.jpg
                                // adds snes, while a file directly in img/ adds nothing.
                                var parts = name.Substring(4).Split('/');
                                if (parts.Length >= 2)
                                {
                                    platforms.Add(parts[0]);
                                }
                            }
                            else if (name.StartsWith("bg/"))
                            {
                                preview.BackgroundCount++;
                            }
                        }

                        // Distinct first-level folder names, so several images in one folder count
                        // once.
                        preview.GameFolderCount = platforms.Count;
                    }

                    try { File.Delete(tempDecPath); } catch { }
                    tempDecPath = null;

                    return preview;

                });
            }
            catch
            {
                return null;
            }
            finally
            {
                if (tempDecPath != null)
                {
                    try { File.Delete(tempDecPath); } catch { }
                }
            }
        }

        /// <summary>
        /// Passes the text through EncryptionService.DecryptStableLocal and routes the JSON by file
        /// name; unlisted names are ignored and any exception leaves the preview as it was.
        /// </summary>
        private static void ParseDataFile(string fileName, string encryptedContent, BackupPreviewData preview)
        {
            try
            {
                string? json = null;
                json = EncryptionService.DecryptStableLocal(encryptedContent);
                if (string.IsNullOrEmpty(json)) return;

                const string gaSysdat = "GX7KM.sysdat";
                const string gsSysdat = "XK9LP.sysdat";

                // Two file names map to each of the score and wallet parsers; when both are
                // present, whichever entry comes later in the zip overwrites the shared fields.
                switch (fileName)
                {
                    case "R4GM5.sysdat":
                        ParseGamesList(json, preview);
                        break;
                    case "game_score.sysdat":
                    case gaSysdat:
                        ParseGameScore(json, preview);
                        break;
                    case "wallet.sysdat":
                    case gsSysdat:
                        ParseWallet(json, preview);
                        break;
                    case "LM9QR.sysdat":
                        ParseLevel(json, preview);
                        break;
                    case "KL5NP.sysdat":
                        ParsePurchases(json, preview);
                        break;
                    case "AC5KH.sysdat":
                        ParseAchievements(json, preview);
                        break;
                    default:
                        break;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Expects a JSON array; any other root leaves the counts unchanged.
        /// </summary>
        private static void ParseGamesList(string json, BackupPreviewData preview)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.ValueKind == JsonValueKind.Array)
                {
                    foreach (var game in doc.RootElement.EnumerateArray())
                    {
                        preview.TotalGames++;

                        string platform = "";
                        if (game.TryGetProperty("Platform", out var platProp))
                            platform = platProp.GetString() ?? "";

                        // Missing, null or empty Platform values are grouped under Other; e.g.
                        // [{Platform:"SNES"},{},{Platform:""}] gives 3 games, SNES 1 and Other 2.
                        string key = string.IsNullOrEmpty(platform) ? "Other" : platform;
                        if (!preview.GamesByPlatform.ContainsKey(key))
                            preview.GamesByPlatform[key] = 0;
                        preview.GamesByPlatform[key]++;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Each property is optional; a value of the wrong JSON kind throws in its Get call, so
        /// fields read before it keep their values and the rest stay at their defaults.
        /// </summary>
        private static void ParseGameScore(string json, BackupPreviewData preview)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                if (root.TryGetProperty("TotalGameScore", out var score))
                    preview.GameScore = score.GetInt64();

                if (root.TryGetProperty("TotalGamesAdded", out var galen))
                    preview.TotalGamesAdded = galen.GetInt32();

                if (root.TryGetProperty("TotalGamesLaunched", out var glaunched))
                    preview.TotalGamesLaunched = glaunched.GetInt32();

                if (root.TryGetProperty("TotalChallengesCompleted", out var glaunched2))
                    preview.ChallengesCompleted = glaunched2.GetInt32();

                if (root.TryGetProperty("TotalStorePurchases", out var purchased))
                    preview.StorePurchases = purchased.GetInt32();

                if (root.TryGetProperty("TotalCreditsSpent", out var gcredhistory))
                    preview.TotalCreditsSpent = gcredhistory.GetInt64();
            }
            catch { }
        }

        private static void ParseWallet(string json, BackupPreviewData preview)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // Balance and all-time earnings are read as 64-bit values.
                if (root.TryGetProperty("Balance", out var balance))
                    preview.WalletBalance = balance.GetInt64();

                if (root.TryGetProperty("AllTimeEarned", out var allTime))
                    preview.AllTimeCreditsEarned = allTime.GetInt64();
            }
            catch { }
        }

        private static void ParseLevel(string json, BackupPreviewData preview)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                if (root.TryGetProperty("CurrentLevel", out var level))
                    preview.CurrentLevel = level.GetInt32();

                if (root.TryGetProperty("CurrentXP", out var xp))
                    preview.CurrentXP = xp.GetInt64();
            }
            catch { }
        }

        /// <summary>
        /// Counts distinct non-empty ItemId values; e.g. ItemIds a, a, b give 2.
        /// </summary>
        private static void ParsePurchases(string json, BackupPreviewData preview)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.ValueKind == JsonValueKind.Array)
                {
                    var uniqueItems = new HashSet<string>();
                    foreach (var p in doc.RootElement.EnumerateArray())
                    {
                        if (p.TryGetProperty("ItemId", out var idProp))
                        {
                            string id = idProp.GetString() ?? "";
                            if (!string.IsNullOrEmpty(id)) uniqueItems.Add(id);
                        }
                    }
                    // When no element has a usable ItemId, the raw array length is used instead,
                    // so two elements without ItemId still give 2.
                    preview.PurchaseHistoryCount = uniqueItems.Count > 0 ? uniqueItems.Count : doc.RootElement.GetArrayLength();
                }
            }
            catch { }
        }

        private static void ParseAchievements(string json, BackupPreviewData preview)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // An explicit TotalUnlocked wins; otherwise the number of keys in the
                // UnlockedAchievements object is used, and with neither the count stays unchanged.
                if (root.TryGetProperty("TotalUnlocked", out var unlocked))
                {
                    preview.AchievementsUnlocked = unlocked.GetInt32();
                }
                else if (root.TryGetProperty("UnlockedAchievements", out var dict) && dict.ValueKind == JsonValueKind.Object)
                {
                    preview.AchievementsUnlocked = dict.EnumerateObject().Count();
                }
            }
            catch { }
        }
    }
}
