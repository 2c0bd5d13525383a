using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace EvmeRen.Services.Platform
{
    /// <summary>Reads GOG install records (goggame-&lt;id&gt;.info) for the game's executable.</summary>
    public static class GOGManager
    {
        /// <summary>
        /// The primary play task's executable (a FileTask path relative to the install folder),
        /// else the first file task's; null when the info file names none or the file is missing.
        /// </summary>
        public static string? FindGameExePath(string infoFilePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(infoFilePath) || !File.Exists(infoFilePath)) return null;
                string folder = Path.GetDirectoryName(infoFilePath) ?? string.Empty;
                using var doc = JsonDocument.Parse(File.ReadAllText(infoFilePath));
                if (!doc.RootElement.TryGetProperty("playTasks", out var tasks) || tasks.ValueKind != JsonValueKind.Array) return null;
                var fileTasks = tasks.EnumerateArray()
                    .Where(t => t.TryGetProperty("path", out var p) && p.ValueKind == JsonValueKind.String
                             && (!t.TryGetProperty("type", out var ty) || string.Equals(ty.GetString(), "FileTask", StringComparison.OrdinalIgnoreCase)))
                    .ToList();
                var primary = fileTasks.FirstOrDefault(t => t.TryGetProperty("isPrimary", out var ip) && ip.ValueKind == JsonValueKind.True);
                var chosen = primary.ValueKind == JsonValueKind.Object ? primary : fileTasks.FirstOrDefault();
                if (chosen.ValueKind != JsonValueKind.Object) return null;
                string relative = chosen.GetProperty("path").GetString()!.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
                string full = Path.GetFullPath(Path.Combine(folder, relative));
                return File.Exists(full) ? full : null;
            }
            catch { return null; }
        }
    }
}
