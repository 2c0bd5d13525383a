/*
 * Per-game backup settings that keep manual source paths both in a list and in a single legacy
 * field, next to the results of the last backup. GetEffectiveManualPaths merges the two into one
 * trimmed, case-insensitively deduplicated list without changing any state. NormalizeManualPaths
 * moves the legacy value into the list and clears it.
 */
namespace EvmeRen.Models.SaveBackup;

/// <summary>
/// Per-game overrides stored under <see cref="SaveBackupConfig.PerGame"/>.
/// </summary>
public class EvmeRenBackupSetting
{
    public string GameId { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public bool? EnabledOverride { get; set; }
    public List<string> ManualOverridePaths { get; set; } = new();

    /// <summary>
    /// Legacy single-path field from builds before multi-path support.
    /// Kept readable for migration; saves normalize into
    /// <see cref="ManualOverridePaths"/> and clear this field.
    /// </summary>
    public string? ManualOverridePath { get; set; }

    public string? LastResolvedSourcePath { get; set; }
    public DateTime? LastBackupUtc { get; set; }
    public string? LastStatus { get; set; }
    public int LastFileCount { get; set; }
    public string? LastSnapshotSignature { get; set; }

    /// <summary>
    /// List entries come first in order, then the legacy path, with blanks skipped; e.g. list ["
    /// C:\Saves", "c:\saves"] and legacy "D:\X" yield ["C:\Saves", "D:\X"].
    /// </summary>
    public IReadOnlyList<string> GetEffectiveManualPaths()
    {
        var list = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void AddPath(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return;

            var n = raw.Trim();
            if (seen.Add(n)) list.Add(n);
        }

        // The setter can assign null, so the list is checked before it is enumerated.
        if (ManualOverridePaths != null)
        {
            foreach (var p in ManualOverridePaths)
                AddPath(p);
        }

        AddPath(ManualOverridePath);

        return list;
    }

    public void NormalizeManualPaths()
    {
        // Puts back an empty list if null was assigned, so the Add below cannot fail.
        ManualOverridePaths ??= new List<string>();

        if (string.IsNullOrWhiteSpace(ManualOverridePath))
            return;

        var legacy = ManualOverridePath.Trim();
        // Trims and ignores case the same way GetEffectiveManualPaths does, so the legacy path is
        // not added twice; existing entries stay untrimmed.
        var exists = ManualOverridePaths.Any(p =>
            !string.IsNullOrWhiteSpace(p) &&
            string.Equals(p.Trim(), legacy, StringComparison.OrdinalIgnoreCase));
        if (!exists) ManualOverridePaths.Add(legacy);
        // Cleared even when a matching entry already existed, so a second call returns early.
        ManualOverridePath = null;
    }
}
