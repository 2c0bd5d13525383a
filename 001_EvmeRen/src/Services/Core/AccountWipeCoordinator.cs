using System.IO;
using System.Text.Json;
using EvmeRen.Services.Security;

namespace EvmeRen.Services.Core;

/// <summary>
/// Durable remote-wipe bookkeeping: remembers which wipe ids were already applied on this
/// machine and which account folders still need to be deleted, so a wipe interrupted by a
/// locked file or a crash is finished on a later launch. Only folders inside the global data
/// folder's <c>Users</c> subfolder are ever recorded or deleted.
/// </summary>
public sealed class AccountWipeCoordinator
{
    // Hard cap on the remembered-applied-wipe-id list; the oldest entries are trimmed.
    private const int MaxAppliedWipes = 64;

    /// <summary>
    /// One lock shared by all instances, because every instance reads and writes the same store
    /// file.
    /// </summary>
    private static readonly object _gate = new();

    // Global (not per-account): the account folder itself is what gets wiped, so this record
    // has to live outside it.
    private static string StorePath()
        => Path.Combine(SettingsService.GetGlobalDataFolderPath(), "WQ8XZ.sysdat");
    private static void Log(string msg)
    {
        try { EvmeRen.Helpers.DebugLog.WriteToDebugFiles("account-wipe-diag.txt", $"{DateTime.Now:HH:mm:ss.fff} [coordinator] {msg}{Environment.NewLine}"); } catch { }
    }

    private static string? SafeFull(string? path)
    {
        // Trailing separators are stripped so the same folder compares equal with or without a
        // final slash; an invalid or null path yields null.
        try { return Path.GetFullPath(path!).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
        catch { return null; }
    }

    private static State Load()
    {
        try
        {
            var path = StorePath();
            if (!File.Exists(path)) return new State();
            var raw = File.ReadAllText(path);
            var json = EncryptionService.DecryptString(raw);
            if (string.IsNullOrWhiteSpace(json)) return new State();
            // A missing, undecryptable or corrupt store reads as empty state, so pending deletes
            // recorded there are lost rather than crashing startup.
            return JsonSerializer.Deserialize<State>(json) ?? new State();
        }
        catch { return new State(); }
    }

    private static void Save(State s)
    {
        try
        {
            var path = StorePath();
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(path, EncryptionService.EncryptString(JsonSerializer.Serialize(s)));
        }
        catch { /* best-effort */ }
    }

    /// <summary>True if <paramref name="wipeId"/> was already applied on this machine.</summary>
    public bool HasAppliedWipe(string wipeId)
    {
        if (string.IsNullOrEmpty(wipeId)) return false;
        // Load runs under the lock so a concurrent Save can't be observed half-written.
        lock (_gate) return Load().AppliedWipes.Contains(wipeId);
    }

    /// <summary>Records <paramref name="wipeId"/> as applied, trimming the oldest entries once the
    /// list exceeds <see cref="MaxAppliedWipes"/>. Idempotent.</summary>
    public void RecordAppliedWipe(string wipeId)
    {
        if (string.IsNullOrEmpty(wipeId)) return;
        lock (_gate)
        {
            var s = Load();
            if (!s.AppliedWipes.Contains(wipeId)) s.AppliedWipes.Add(wipeId);
            // Keeps the newest 64 ids: with 65 entries, Skip(1) drops only the oldest.
            if (s.AppliedWipes.Count > MaxAppliedWipes)
                s.AppliedWipes = s.AppliedWipes.Skip(s.AppliedWipes.Count - MaxAppliedWipes).ToList();
            Save(s);
        }
    }

    /// <summary>
    /// Durable "this folder needs to be deleted" intent. Call BEFORE the deletion attempt (so a
    /// crash mid-attempt still leaves enough to retry next launch); <see cref="SweepPendingDeletions"/>
    /// then tries again on every subsequent launch until the folder is actually gone.
    /// Refuses anything outside the global folder's <c>Users\</c> subfolder.
    /// </summary>
    public void MarkFolderForDeletion(string? folderPath)
    {
        // The path check runs before anything is stored, so an outside folder is never recorded.
        if (string.IsNullOrWhiteSpace(folderPath) || !IsWithinUserData(folderPath)) return;
        lock (_gate)
        {
            var s = Load();
            var full = SafeFull(folderPath);
            // Paths compare case-insensitively, so the same folder with different casing is
            // recorded once.
            if (full != null && !s.PendingDeletes.Any(p => string.Equals(p, full, StringComparison.OrdinalIgnoreCase)))
            {
                s.PendingDeletes.Add(full);
                Save(s);
            }
        }
    }

    /// <summary>
    /// Retries every pending folder deletion. A folder whose deletion throws stays recorded for
    /// the next launch; entries outside the <c>Users\</c> subfolder are dropped.
    /// </summary>
    public void SweepPendingDeletions()
    {
        lock (_gate)
        {
            var s = Load();
            if (s.PendingDeletes.Count == 0) return;

            var remaining = new List<string>();
            foreach (var folder in s.PendingDeletes)
            {
                // Entries outside Users are left out of remaining, so they are removed from the
                // store on save.
                if (!IsWithinUserData(folder)) continue;
                try
                {
                    if (Directory.Exists(folder))
                    {
                        Directory.Delete(folder, recursive: true);
                    }
                }
                catch (Exception ex)
                {
                    remaining.Add(folder); // retry next launch instead of dropping the intent
                    Log("sweep FAILED (re-queued): '" + folder + "' -> " + ex.Message);
                }
            }

            // Saves only when something changed; a folder already gone counts as done even though
            // nothing was deleted.
            if (remaining.Count != s.PendingDeletes.Count)
            {
                s.PendingDeletes = remaining;
                Save(s);
            }
        }
    }

    // Must stay strictly inside the global folder's `Users\` subfolder - never the global
    // folder itself, nor anything else on the machine.
    private static bool IsWithinUserData(string? path)
    {
        try
        {
            var full = SafeFull(path);
            if (full == null) return false;
            var usersRaw = SafeFull(Path.Combine(SettingsService.GetGlobalDataFolderPath(), "Users"));
            if (usersRaw == null) return false;
            // The trailing separator makes sibling folders like "UsersOld" fail the prefix match,
            // and makes the Users folder itself fail too.
            var users = usersRaw.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                ? usersRaw
                : usersRaw + Path.DirectorySeparatorChar;
            return full.StartsWith(users, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>Wipe ids already applied AND the absolute paths of folders whose deletion
    /// hasn't been confirmed yet.</summary>
    private sealed class State
    {
        public List<string> PendingDeletes { get; set; } = new();
        public List<string> AppliedWipes { get; set; } = new();
    }
}
