using System.IO;
using System.Text.Json;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;

namespace EvmeRen.Services.Career;

/// <summary>
/// Persists which artifacts the player has already been notified about, so that the
/// "artifact unlocked" notification fires at most once per artifact — both within and
/// across app exits.
///
/// Storage: ZD5NQ.sysdat in the app's data folder — an encrypted JSON blob.
///
/// First run: if no artifact-seen file exists yet, <see cref="SeedIfFirstRun"/> should be
/// called once with the artifacts already owned, so that already-held artifacts don't
/// trigger a flood of "unlocked!" notifications.
/// </summary>
public static class ArtifactSeenStore
{
    /// <summary>
    /// Guards _cache and every file read or write, so concurrent MarkSeen calls cannot lose each
    /// other's keys.
    /// </summary>
    private static readonly object _lock = new();
    private static HashSet<string>? _cache;

    private static string FilePath =>
        Path.Combine(SettingsService.GetDataFolderPath(), "ZD5NQ.sysdat");

    private sealed class SeenState
    {
        public List<string> Keys { get; set; } = new();
    }

    private static HashSet<string> Load()
    {
        // After the first load the file is never reread; all later reads come from this set.
        if (_cache != null) return _cache;

        var set = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            if (File.Exists(FilePath))
            {
                string enc = File.ReadAllText(FilePath);
                string json = EncryptionService.DecryptString(enc);
                if (!string.IsNullOrWhiteSpace(json))
                {
                    var state = JsonSerializer.Deserialize<SeenState>(json);
                    if (state?.Keys != null)
                        foreach (var k in state.Keys)
                            if (!string.IsNullOrWhiteSpace(k)) set.Add(k);
                }
            }
        }
        catch { /* best-effort; treat as empty */ }

        // The result is cached even on failure, so a bad file is not retried on every call.
        _cache = set;
        return set;
    }

    private static void Save(HashSet<string> set)
    {
        try
        {
            string? dir = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            // The whole set is rewritten on each save; blank keys are never added, so none are
            // written.
            var state = new SeenState { Keys = new List<string>(set) };
            string json = JsonSerializer.Serialize(state);
            File.WriteAllText(FilePath, EncryptionService.EncryptString(json));
        }
        catch { /* non-fatal */ }
    }

    /// <summary>True if this artifact key has already been notified about (or seeded).</summary>
    public static bool HasSeen(string? artKey)
    {
        // Blank keys report as seen, so they never raise a notification.
        if (string.IsNullOrWhiteSpace(artKey)) return true;
        lock (_lock)
        {
            return Load().Contains(artKey);
        }
    }

    /// <summary>Marks an artifact as notified; persists immediately so a crash can't re-notify.</summary>
    public static void MarkSeen(string? artKey)
    {
        if (string.IsNullOrWhiteSpace(artKey)) return;
        lock (_lock)
        {
            var set = Load();
            // An already-present key skips the write, so repeated calls cost no disk I/O.
            if (!set.Add(artKey)) return;
            Save(set);
        }
    }

    /// <summary>
    /// First-run migration: if the artifact-seen file doesn't exist yet, seeds it with
    /// everything currently owned so already-held artifacts don't immediately trigger
    /// "unlocked" notifications. No-op if the file already exists.
    /// </summary>
    public static void SeedIfFirstRun(IEnumerable<string>? ownedArtKeys)
    {
        lock (_lock)
        {
            try
            {
                // A file-existence check that throws is treated as not first run, so nothing is
                // seeded.
                if (File.Exists(FilePath)) return; // Already seeded / not first run.
            }
            catch { return; }

            var set = Load();
            foreach (var k in ownedArtKeys ?? Array.Empty<string>())
                if (!string.IsNullOrWhiteSpace(k)) set.Add(k);
            // Saves even when no keys are owned, so the empty file marks the first run as done.
            Save(set);
        }
    }
}
