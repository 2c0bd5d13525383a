using System;
using System.IO;
using System.Linq;
using EvmeRen.Helpers.SaveBackup;

namespace EvmeRen.Services.Data.SaveBackup
{
    /// <summary>
    /// Keeps a game's newest snapshots up to the retention count. Protected snapshots count toward
    /// the limit but are never deleted; "pre-restore_" safety copies are not snapshots and are left
    /// alone.
    /// </summary>
    public class SaveRetentionPruner
    {
        public int Prune(string gameFolder, int keep)
        {
            if (string.IsNullOrWhiteSpace(gameFolder) || !Directory.Exists(gameFolder)) return 0;
            if (keep < 1) keep = 1;
            var snapshots = Directory.GetDirectories(gameFolder)
                .Where(d => !Path.GetFileName(d).StartsWith("pre-restore_", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(d => Path.GetFileName(d), StringComparer.Ordinal)
                .ToList();
            int excess = snapshots.Count - keep;
            int deleted = 0;
            // Oldest first, so the newest unprotected snapshots survive.
            for (int i = snapshots.Count - 1; i >= 0 && deleted < excess; i--)
            {
                if (SaveProtectStore.IsProtected(snapshots[i])) continue;
                try
                {
                    Directory.Delete(snapshots[i], true);
                    deleted++;
                }
                catch { }
            }
            return deleted;
        }
    }
}
