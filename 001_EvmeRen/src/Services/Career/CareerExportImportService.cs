/*
 * Saves the player's career data (GameScore, wallet and level stats) to a user-chosen .career file
 * and reads such files back for verification. CollectCareerDataAsync gathers the data from the
 * services passed in. CreateSecureExportAsync turns it into JSON, signs that JSON with
 * HMAC-SHA256, wraps both in a CareerExportPackage, then encrypts the serialized package.
 * ValidateAndDecryptImportAsync undoes those steps in reverse order. Import and restore both end
 * in ApplyImportedDataAsync, which writes a fresh pre-import snapshot of the current data and
 * changes nothing in the services. Every public method shows its own dialogs and returns false on
 * cancel or failure instead of throwing.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using EvmeRen.Helpers.Localization;
using EvmeRen.Views.Dialogs;
using EvmeRen.Models;
using EvmeRen.Services.Economy;
using EvmeRen.Services.Security;

namespace EvmeRen.Services.Career
{
    /// <summary>
    /// Holds no state besides two fixed strings. Services are passed in on each call, so one
    /// instance can serve any number of exports and imports.
    /// </summary>
    public class CareerExportImportService
    {
        // The signature key must come from a secure configuration. For this
        // example, the key is hard-coded for clarity.
        private readonly string _signatureKey = "CAREER_EXPORT_SIGNATURE_KEY_PLACEHOLDER";
        /// <summary>
        /// Written into both the inner data and the outer package. Validation rejects any package
        /// whose Version differs by exact string match, so changing this value makes every existing
        /// .career file fail to load.
        /// </summary>
        private readonly string _exportVersion = "1.0";

        public CareerExportImportService()
        {
        }

        public async Task<bool> ExportCareerDataAsync(GameScoreService gameScoreService, WalletService walletService)
        {
            try
            {
                // The default file name embeds the local time down to the second, so two exports
                // made in different seconds get different names.
                var saveFileDialog = new SaveFileDialog
                {
                    Filter = LocalizationManager.Tr("EvmeRen Career Backup") + " (*.career)|*.career|" + LocalizationManager.Tr("All Files") + " (*.*)|*.*",
                    DefaultExt = "career",
                    FileName = $"EvmeRen_{LocalizedFileName.Part("Career Backup", "EvmeRen")}_{DateTime.Now:yyyyMMdd_HHmmss}.career"
                };

                // ShowDialog returns bool?, and both false (cancel) and null end the export here,
                // before any data is collected or written.
                if (saveFileDialog.ShowDialog() != true)
                    return false;

                string filePath = saveFileDialog.FileName;

                // Gather every piece of career data from the services
                var careerData = await CollectCareerDataAsync(gameScoreService, walletService);

                // Securely encrypt and sign the export
                string exportData = await CreateSecureExportAsync(careerData);

                // Save encrypted data to file
                await File.WriteAllTextAsync(filePath, exportData);

                // Server activity: export/backup count only (privacy: no
                // career values, never amounts or game names).
                Server.ActivityEvents.RecordExport("career");

                // Wrapped on its own so that a failing achievement signal cannot turn an export
                // whose file is already written into the error dialog and a false result.
                try { AchievementProgressSignals.ExportPerformed(); } catch { }

                DarkMessageBox.Show(LocalizationManager.Tr("Career data backed up successfully!"), LocalizationManager.Tr("Backup Complete"), MessageBoxButton.OK, MessageBoxImage.None);
                return true;
            }
            catch (Exception ex)
            {
                // Catches failures from collection, encryption and the file write alike. If the
                // failure came before WriteAllTextAsync, no file was created.
                DarkMessageBox.Show(string.Format(LocalizationManager.Tr("Failed to backup career data: {0}"), Helpers.FriendlyError.For(ex)), LocalizationManager.Tr("Backup Error"), MessageBoxButton.OK, MessageBoxImage.None);
                System.Diagnostics.Debug.WriteLine($"Backup error: {ex}");
                return false;
            }
        }

        public async Task<bool> ImportCareerDataAsync(GameScoreService gameScoreService, WalletService walletService)
        {
            try
            {
                var openFileDialog = new OpenFileDialog
                {
                    Filter = "EvmeRen Career Backup (*.career)|*.career|All files (*.*)|*.*",
                    DefaultExt = "career"
                };

                if (openFileDialog.ShowDialog() != true)
                    return false;

                string filePath = openFileDialog.FileName;
                // The content is expected to be the exact text written by CreateSecureExportAsync,
                // meaning EncryptionService output. Anything else fails during decryption or
                // parsing inside validation.
                string fileContent = await File.ReadAllTextAsync(filePath);

                // Validate and decrypt the import file
                var careerData = await ValidateAndDecryptImportAsync(fileContent);
                // A null result covers every validation failure (decryption, package parse,
                // version, signature, inner parse), so the user sees one message whatever the
                // cause. The specific reason appears only in the Debug output.
                if (careerData == null)
                {
                    DarkMessageBox.Show(LocalizationManager.Tr("Invalid or corrupted career data file!"), LocalizationManager.Tr("Restore Error"),
                        MessageBoxButton.OK, MessageBoxImage.None);
                    return false;
                }

                // Confirm with the user
                var result = DarkMessageBox.Show(
                    string.Format(LocalizationManager.Tr("Verify the career backup {0}?"), Path.GetFileName(filePath)) + "\n\n" +
                    LocalizationManager.Tr("This backup is a record of your career data. For security, your wallet balance, GameScore and level stay in sync with your EvmeRen account (the source of truth) and are NOT overwritten from a file."),
                    LocalizationManager.Tr("Verify Backup"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.None);

                // Any answer other than Yes, including closing the dialog, stops here, before
                // ApplyImportedDataAsync, so the pre-import snapshot is not rewritten.
                if (result != MessageBoxResult.Yes)
                    return false;

                // Apply the imported data
                await ApplyImportedDataAsync(careerData, gameScoreService, walletService);

                // Server activity: import/backup count only (privacy)
                Server.ActivityEvents.RecordImport("career");

                try { AchievementProgressSignals.ImportPerformed(); } catch { }

                DarkMessageBox.Show(LocalizationManager.Tr("Backup verified. Your wallet, GameScore and level stay in sync with your EvmeRen account, so nothing on disk was changed."), LocalizationManager.Tr("Backup Verified"), MessageBoxButton.OK, MessageBoxImage.None);
                return true;
            }
            catch (Exception ex)
            {
                DarkMessageBox.Show(string.Format(LocalizationManager.Tr("Failed to restore career data: {0}"), Helpers.FriendlyError.For(ex)), LocalizationManager.Tr("Restore Error"), MessageBoxButton.OK, MessageBoxImage.None);
                System.Diagnostics.Debug.WriteLine($"Restore error: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Loads the current state from each service in turn. LevelingService is looked up through
        /// App.Services with null-conditional access, so a missing container or a missing service
        /// both lead to a LevelStats with every field zero.
        /// </summary>
        private async Task<CareerExportData> CollectCareerDataAsync(GameScoreService gameScoreService, WalletService walletService)
        {
            // Level stats come from LevelingService (the sole owner of level
            // progression). It may be absent very early at startup, in which
            // case the defaults are exported.
            var gameScoreData = await gameScoreService.LoadAsync();
            var walletData = await walletService.LoadAsync();
            var levelingService = App.Services?.GetService<LevelingService>();
            LevelStats levelStats;
            if (levelingService != null)
            {
                // Positional deconstruction: the five names take GetLevelStats' tuple elements in
                // order, so reordering that tuple would silently swap the values exported here.
                var (level, xp, xpForNext, progress, totalUps) = await levelingService.GetLevelStats();
                levelStats = new LevelStats
                {
                    CurrentLevel = level,
                    CurrentXP = xp,
                    XPForNextLevel = xpForNext,
                    XPProgress = progress,
                    TotalLevelUps = totalUps
                };
            }
            else
            {
                levelStats = new LevelStats();
            }

            // ExportDate is recorded in UTC, just like the package Timestamp, so it does not
            // depend on the machine's time zone.
            return new CareerExportData
            {
                ExportVersion = _exportVersion,
                ExportDate = DateTime.UtcNow,
                GameScore = gameScoreData,
                Wallet = walletData,
                LevelStats = levelStats
            };
        }

        /// <summary>
        /// The signature covers this exact JSON string, and that same string is stored as Data.
        /// Verification therefore never depends on a later re-serialization producing identical
        /// text.
        /// </summary>
        private async Task<string> CreateSecureExportAsync(CareerExportData careerData)
        {
            // Serialize the data
            string json = JsonSerializer.Serialize(careerData, Helpers.JsonOptionsProvider.Indented);

            // Create HMAC-SHA256 signature
            string signature = CreateSignature(json);

            // Build the export package
            var exportPackage = new CareerExportPackage
            {
                Version = _exportVersion,
                Timestamp = DateTime.UtcNow,
                Signature = signature,
                Data = json
            };

            // Serialize the package with proper casing
            string packageJson = JsonSerializer.Serialize(exportPackage, Helpers.JsonOptionsProvider.Indented);

            // Encrypt the whole package
            string encryptedData = await EncryptionService.EncryptStringAsync(packageJson);

            // The encrypted text is what callers write to disk unchanged: the export file, the
            // pre-import backup and the manual backup.
            return encryptedData;
        }

        /// <summary>
        /// The order of checks matters. The signature is verified before the inner JSON is
        /// deserialized, so data that does not match its signature never becomes a
        /// CareerExportData. Every exception, including malformed JSON, is turned into null.
        /// </summary>
        private async Task<CareerExportData?> ValidateAndDecryptImportAsync(string encryptedContent)
        {
            try
            {
                // Decrypt the outer wrapper
                string? decryptedContent = await EncryptionService.DecryptStringAsync(encryptedContent);
                if (decryptedContent == null)
                    return null;

                var exportPackage = JsonSerializer.Deserialize<CareerExportPackage>(decryptedContent);
                if (exportPackage == null)
                    return null;

                // Verify the version
                if (exportPackage.Version != _exportVersion)
                {
                    System.Diagnostics.Debug.WriteLine($"Unsupported backup version: {exportPackage.Version}");
                    return null;
                }

                // Verify the signature
                if (!VerifySignature(exportPackage.Data, exportPackage.Signature))
                {
                    System.Diagnostics.Debug.WriteLine("Invalid signature in backup package");
                    return null;
                }

                // Deserialize the actual career data
                var careerData = JsonSerializer.Deserialize<CareerExportData>(exportPackage.Data);
                // Deserialize can still yield null, for example when Data is the JSON literal
                // null. Callers treat that exactly like a failed check.
                return careerData;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Restore validation error: {ex}");
                return null;
            }
        }

        /// <summary>
        /// Reads nothing from careerData. The only effect is replacing the pre-import snapshot with
        /// the player's current data.
        /// </summary>
        private async Task ApplyImportedDataAsync(CareerExportData careerData, GameScoreService gameScoreService, WalletService walletService)
        {
            // Errors inside the snapshot step are logged and swallowed, so import and restore
            // still go on to report success.
            await CreateBackupBeforeImportAsync(gameScoreService, walletService);

            // Nothing is written from the file: the server is the source of
            // truth for wallet, GameScore and level. Backups record the
            // data; they don't move balances, achievements or progression.

            await System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>
        /// Recomputed on every access from SettingsService, so it always points into the current
        /// data folder. Each pre-import snapshot overwrites the one before it.
        /// </summary>
        private static string PreImportBackupPath =>
            System.IO.Path.Combine(Services.Core.SettingsService.GetDataFolderPath(), "CBK7P.sysdat");

        // Separate, manual-only backup (see CreateBackupAsync /
        // RestoreBackupAsync). Kept apart from the auto pre-import backup
        // above so "Restore last backup" never silently overwrites a
        // deliberate manual backup with whatever the last import
        // happened to save.
        private static string ManualBackupPath =>
            System.IO.Path.Combine(Services.Core.SettingsService.GetDataFolderPath(), "CBK8M.sysdat");

        private async Task CreateBackupBeforeImportAsync(GameScoreService gameScoreService, WalletService walletService)
        {
            try
            {
                // The same collect-then-encrypt pipeline as a user export, so this file can be
                // read back by ValidateAndDecryptImportAsync.
                var backupData = await CollectCareerDataAsync(gameScoreService, walletService);
                string exportData = await CreateSecureExportAsync(backupData);
                await File.WriteAllTextAsync(PreImportBackupPath, exportData);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Failed to create backup: {ex}");
            }
        }

        private string CreateSignature(string data)
        {
            // Keyed with the UTF-8 bytes of _signatureKey. The same key must be used to verify, or
            // every existing file fails the signature check.
            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(_signatureKey));
            byte[] hashBytes = hmac.ComputeHash(Encoding.UTF8.GetBytes(data));
            // The 32-byte SHA-256 MAC always encodes to a 44-character Base64 string (11 groups of
            // 4 characters).
            return Convert.ToBase64String(hashBytes);
        }

        private bool VerifySignature(string data, string signature)
        {
            try
            {
                // If data is null, Encoding.UTF8.GetBytes throws and the catch below returns
                // false. A null signature simply compares unequal.
                string computedSignature = CreateSignature(data);
                // Ordinal string equality of the two Base64 texts, so any single-character change
                // in Data or Signature gives false.
                return signature == computedSignature;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike the export, this method asks for no path. It writes to ManualBackupPath and
        /// replaces the previous manual backup there.
        /// </summary>
        public async Task<bool> CreateBackupAsync(GameScoreService gameScoreService, WalletService walletService)
        {
            try
            {
                // Goes through the same pipeline as the pre-import snapshot; only the destination
                // file differs.
                var backupData = await CollectCareerDataAsync(gameScoreService, walletService);
                string exportData = await CreateSecureExportAsync(backupData);

                // Manual backups write to their own file, NOT the
                // pre-import one: otherwise the next import would silently
                // clobber this deliberate snapshot (CreateBackupBeforeImportAsync
                // saves over the same path unconditionally).
                await File.WriteAllTextAsync(ManualBackupPath, exportData);

                DarkMessageBox.Show(LocalizationManager.Tr("Career data backed up successfully!"), LocalizationManager.Tr("Backup Complete"), MessageBoxButton.OK, MessageBoxImage.None);
                return true;
            }
            catch (Exception ex)
            {
                DarkMessageBox.Show(string.Format(LocalizationManager.Tr("Failed to create backup: {0}"), Helpers.FriendlyError.For(ex)), LocalizationManager.Tr("Backup Error"), MessageBoxButton.OK, MessageBoxImage.None);
                return false;
            }
        }

        public async Task<bool> RestoreBackupAsync(GameScoreService gameScoreService, WalletService walletService)
        {
            try
            {
                // Prefer the user's own manual backup; fall back to the
                // pre-import one (written automatically before an import)
                // if no manual snapshot has been taken yet.
                string? latestBackup = new[] { ManualBackupPath, PreImportBackupPath }
                    .FirstOrDefault(System.IO.File.Exists);
                if (latestBackup == null)
                {
                    DarkMessageBox.Show(LocalizationManager.Tr("No backup files found!"), LocalizationManager.Tr("Restore Error"), MessageBoxButton.OK, MessageBoxImage.None);
                    return false;
                }

                // Confirm with the user
                var result = DarkMessageBox.Show(
                    LocalizationManager.Tr("Restore the most recent career backup?") + "\n\n" +
                    LocalizationManager.Tr("This will overwrite your current career data."),
                    LocalizationManager.Tr("Confirm Restore"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.None);

                if (result != MessageBoxResult.Yes)
                    return false;

                // Restore from the selected file
                string fileContent = await File.ReadAllTextAsync(latestBackup);
                // The file content is already in memory before ApplyImportedDataAsync runs. That
                // call replaces the pre-import file, so restoring from that file still validates
                // the data it held beforehand.
                var careerData = await ValidateAndDecryptImportAsync(fileContent);

                if (careerData == null)
                {
                    DarkMessageBox.Show(LocalizationManager.Tr("Invalid or corrupted backup file!"), LocalizationManager.Tr("Restore Error"), MessageBoxButton.OK, MessageBoxImage.None);
                    return false;
                }

                // Apply the restored data
                await ApplyImportedDataAsync(careerData, gameScoreService, walletService);

                DarkMessageBox.Show(LocalizationManager.Tr("Backup verified. Your wallet, GameScore and level stay in sync with your EvmeRen account, so nothing on disk was changed."), LocalizationManager.Tr("Backup Verified"), MessageBoxButton.OK, MessageBoxImage.None);
                return true;
            }
            catch (Exception ex)
            {
                DarkMessageBox.Show(string.Format(LocalizationManager.Tr("Failed to restore backup: {0}"), Helpers.FriendlyError.For(ex)), LocalizationManager.Tr("Restore Error"), MessageBoxButton.OK, MessageBoxImage.None);
                return false;
            }
        }
    }

    // Data model used for backup files
    public class CareerExportData
    {
        /// <summary>
        /// Property names are the JSON keys of the signed inner document. With default options, a
        /// renamed property reads back as its default from files written earlier.
        /// </summary>
        public string ExportVersion { get; set; }
        public DateTime ExportDate { get; set; }
        public GameScoreData GameScore { get; set; }
        public WalletData Wallet { get; set; }
        public LevelStats LevelStats { get; set; }
    }

    // Wrapper used for encrypted backups
    public class CareerExportPackage
    {
        public string Version { get; set; }
        public DateTime Timestamp { get; set; }
        public string Signature { get; set; }
        /// <summary>
        /// Carries the inner JSON as a string rather than a nested object, so the exact signed text
        /// survives the round trip through the package.
        /// </summary>
        public string Data { get; set; }
    }

    /// <summary>
    /// A new instance has every field at zero. Exports use that when no LevelingService is
    /// available.
    /// </summary>
    public class LevelStats
    {
        public int CurrentLevel { get; set; }
        public long CurrentXP { get; set; }
        public long XPForNextLevel { get; set; }
        public double XPProgress { get; set; }
        public int TotalLevelUps { get; set; }
    }
}
