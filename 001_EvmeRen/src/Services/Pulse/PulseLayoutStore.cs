/*
 * Stores the user's chosen order of Pulse sections as encrypted JSON in the data folder and
 * mirrors the plain JSON to an account sync document. Save writes to disk first and pushes in the
 * background only if the write succeeded. PrimeFromServerAsync pulls the account copy only when
 * this device has no file yet, and writes it without pushing it back. Load parses the file and
 * drops it if it carries another version. ResolveOrder merges the saved order with the live list
 * of sections. Every failure is logged as a breadcrumb and swallowed, and the caller gets null,
 * false or the live order instead.
 */
namespace EvmeRen.Services.Pulse;

using System.IO;
using System.Text.Json;
using EvmeRen.Helpers;
using EvmeRen.Models.Pulse;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;
using EvmeRen.Services.Server;

internal static class PulseLayoutStore
{
    /// <summary>
    /// A document with any other Version is ignored by OrderFromJson, and Load deletes such a local
    /// file.
    /// </summary>
    private const int CurrentVersion = 2;

    private const string FileName = "PLB4K.sysdat";
    private const string SyncDocKey = "content.pulselayout";
    /// <summary>
    /// A push larger than this many UTF-8 bytes is skipped silently, but the local save still
    /// stands.
    /// </summary>
    private const int MaxSyncDocBytes = 200_000;

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    private static string PathOnDisk()
    {
        var folder = SettingsService.GetDataFolderPath();
        return Path.Combine(folder, FileName);
    }

    internal static void Save(IReadOnlyList<PulseLayoutSection> order) => SaveCore(order, pushToAccount: true);

    /// <summary>
    /// pushToAccount is false when priming from the server, so a layout downloaded from the account
    /// is not sent straight back to it.
    /// </summary>
    private static void SaveCore(IReadOnlyList<PulseLayoutSection> order, bool pushToAccount)
    {
        string? syncJson = null;
        try
        {
            if (order is null)
                return;

            var state = new PulseLayoutState
            {
                Version = CurrentVersion,
                Order = new List<string>(order.Count),
                SavedUtc = DateTime.UtcNow.ToString("o"),
            };

            // Sections are stored by enum member name. A token that no longer names a member is
            // dropped when the file is read back.
            foreach (var section in order)
                state.Order.Add(section.ToString());

            var plain = JsonSerializer.Serialize(state, Json);
            var encrypted = EncryptionService.EncryptString(plain);
            SecureFileService.AtomicWriteAllText(PathOnDisk(), encrypted);
            // Only the plaintext JSON is kept for syncing; the encrypted text goes to disk only.
            // If anything above throws, the catch clears syncJson, so a failed local save never
            // reaches the account.
            if (pushToAccount)
                syncJson = plain;
        }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb("Pulse layout store save (suppressed): " + ex.Message);
            syncJson = null;
        }

        if (syncJson != null)
            _ = PushToServerAsync(syncJson);
    }

    private static async Task PushToServerAsync(string json)
    {
        try
        {
            if (System.Text.Encoding.UTF8.GetByteCount(json) <= MaxSyncDocBytes)
                await UserSyncClient.PutDocAsync(SyncDocKey, json).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb("Pulse layout store push (suppressed): " + ex.Message);
        }
    }

    internal static async Task<bool> PrimeFromServerAsync()
    {
        try
        {
            // An existing local file always wins, so an account copy never overwrites a layout
            // this device already has.
            if (File.Exists(PathOnDisk()))
                return false;

            var json = await UserSyncClient.GetDocAsync(SyncDocKey).ConfigureAwait(false);
            var order = OrderFromJson(json, out _);
            // An empty order counts as nothing to pull. This covers the blank document that Clear
            // pushes, so clearing on one device does not lay a blank board onto another.
            if (order is null || order.Count == 0)
                return false;

            SaveCore(order, pushToAccount: false);
            CrashLogger.Breadcrumb($"Pulse layout store: pulled a saved layout ({order.Count} sections) from the account for this device.");
            return true;
        }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb("Pulse layout store prime (suppressed): " + ex.Message);
            return false;
        }
    }

    internal static List<PulseLayoutSection>? Load()
    {
        try
        {
            var path = PathOnDisk();
            if (!File.Exists(path))
                return null;

            var plain = SecureFileService.ReadDecryptedWithBackup(path);
            var order = OrderFromJson(plain, out int fileVersion);
            if (order is not null)
                return order;

            // fileVersion stays 0 when the text is empty, unparseable or has no Order. Only a
            // readable file with a different version is deleted; other unreadable files are left
            // in place.
            if (fileVersion != 0 && fileVersion != CurrentVersion)
            {
                CrashLogger.Breadcrumb($"Pulse layout store: saved layout is version {fileVersion}, current is {CurrentVersion} - clearing this device's local copy once so it moves to the new default board (account copy left untouched).");
                ClearLocalFilesOnly();
            }
            return null;
        }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb("Pulse layout store load (suppressed): " + ex.Message);
            return null;
        }
    }

    private static void ClearLocalFilesOnly()
    {
        try
        {
            var path = PathOnDisk();
            if (File.Exists(path))
                File.Delete(path);
            // The .bak sibling is removed as well, so no copy of the old layout stays next to the
            // main file.
            var bak = path + ".bak";
            if (File.Exists(bak))
                File.Delete(bak);
        }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb("Pulse layout store clear-local (suppressed): " + ex.Message);
        }
    }

    internal static void Clear()
    {
        ClearLocalFilesOnly();

        string? clearedJson = null;
        try
        {
            // The account copy is not deleted. It is overwritten with an empty order at the
            // current version.
            var blank = new PulseLayoutState
            {
                Version = CurrentVersion,
                Order = new List<string>(),
                SavedUtc = DateTime.UtcNow.ToString("o"),
            };
            clearedJson = JsonSerializer.Serialize(blank, Json);
        }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb("Pulse layout store clear (suppressed): " + ex.Message);
            clearedJson = null;
        }

        if (clearedJson != null)
            _ = PushToServerAsync(clearedJson);
    }

    private static List<PulseLayoutSection>? OrderFromJson(string? plain, out int fileVersion)
    {
        fileVersion = 0;
        try
        {
            if (string.IsNullOrWhiteSpace(plain))
                return null;

            var state = JsonSerializer.Deserialize<PulseLayoutState>(plain, Json);
            if (state?.Order is null)
                return null;
            fileVersion = state.Version;
            if (state.Version != CurrentVersion)
                return null;

            var parsed = new List<PulseLayoutSection>(state.Order.Count);

            foreach (var token in state.Order)
            {
                // Names must match exactly, case included. TryParse also accepts numeric strings,
                // so IsDefined then rejects numbers that are not members. For repeated sections,
                // the first position is kept.
                if (!Enum.TryParse<PulseLayoutSection>(token, ignoreCase: false, out var section))
                    continue;
                if (!Enum.IsDefined(typeof(PulseLayoutSection), section))
                    continue;
                if (parsed.Contains(section))
                    continue;
                parsed.Add(section);
            }

            return parsed;
        }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb("Pulse layout store parse (suppressed): " + ex.Message);
            return null;
        }
    }

    internal static bool HasCustomLayout()
    {
        try { return File.Exists(PathOnDisk()); }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb("Pulse layout store check (suppressed): " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Worked example: live [A,B,C,D] and saved [C,A]. B is missing, so it is inserted at
    /// min(1,2)=1, giving [C,B,A]. D is inserted at min(3,3)=3, giving [C,B,A,D]. The counts match,
    /// so that order is returned.
    /// </summary>
    internal static List<PulseLayoutSection> ResolveOrder(IReadOnlyList<PulseLayoutSection> live)
    {
        var fallback = new List<PulseLayoutSection>(live);
        try
        {
            var saved = Load();
            if (saved is null || saved.Count == 0)
            {
                CrashLogger.Breadcrumb("Pulse layout store: no custom layout, using live default order.");
                return fallback;
            }

            var reconciled = new List<PulseLayoutSection>(saved);
            for (int i = 0; i < live.Count; i++)
            {
                var section = live[i];
                if (reconciled.Contains(section))
                    continue;
                // Each missing live section goes to its live index, clamped to the end when the
                // reconciled list is still shorter.
                int insertAt = Math.Min(i, reconciled.Count);
                reconciled.Insert(insertAt, section);
            }

            // Saved sections that are no longer live are removed.
            reconciled.RemoveAll(section => !ContainsSection(live, section));

            // If the merge did not produce exactly the live set, the method falls back to the live
            // order.
            if (reconciled.Count != live.Count)
            {
                CrashLogger.Breadcrumb("Pulse layout store: reconciled count mismatch, using live default order.");
                return fallback;
            }
            return reconciled;
        }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb("Pulse layout store resolve (suppressed): " + ex.Message);
            return fallback;
        }
    }

    private static bool ContainsSection(IReadOnlyList<PulseLayoutSection> list, PulseLayoutSection section)
    {
        for (int i = 0; i < list.Count; i++)
            if (list[i] == section)
                return true;
        return false;
    }
}
