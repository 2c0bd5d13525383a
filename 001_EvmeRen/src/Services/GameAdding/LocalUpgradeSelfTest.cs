using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Models;

namespace EvmeRen.Services.GameAdding
{
    /// <summary>
    /// Checks the local-to-store upgrade match (by tagged app id, by install path, by name) on
    /// sample rows and writes the outcome to the debug folder. Runs only on the dev machine and
    /// only while its trigger file is present; the trigger is removed so it runs once.
    /// </summary>
    public static class LocalUpgradeSelfTest
    {
        private const string TriggerFileName = "local-upgrade-selftest.trigger";
        private const string ReportFileName = "Local-upgrade-selftest.txt";

        public static Task RunIfEnabledAsync()
        {
            try
            {
                if (!DebugLog.IsDevMachine) return Task.CompletedTask;
                string trigger = Path.Combine(DebugLog.DebugFilesDir, TriggerFileName);
                if (!File.Exists(trigger)) return Task.CompletedTask;
                try { File.Delete(trigger); } catch { }
                return Task.Run(() => DebugLog.WriteToDebugFiles(ReportFileName, RunAll()));
            }
            catch { return Task.CompletedTask; }
        }

        private static string RunAll()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"=== Local upgrade self test {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC ===");
            var tagged = new GameData { Name = "Tagged Local", Platform = "EvmeRen", LocalSuspectedPlatform = "Steam", LocalSuspectedAppId = "4000" };
            var byPath = new GameData { Name = "Path Local", Platform = "EvmeRen", Path = @"C:\Games\PathGame" };
            var byName = new GameData { Name = "Name Local", Platform = "EvmeRen" };
            var library = new[] { tagged, byPath, byName };
            Check(sb, "app id", library, new GameData { Name = "Other", Platform = "Steam", AppId = "4000" }, tagged);
            Check(sb, "path", library, new GameData { Name = "Other", Platform = "Steam", Path = @"C:\Games\PathGame\bin" }, byPath);
            Check(sb, "name", library, new GameData { Name = "Name Local", Platform = "GOG" }, byName);
            Check(sb, "not a store", library, new GameData { Name = "Name Local", Platform = "EvmeRen" }, null);
            return sb.ToString();
        }

        private static void Check(StringBuilder sb, string label, GameData[] library, GameData incoming, GameData? expected)
        {
            GameData? found = null;
            try { found = LocalGameMatcher.FindLocalUpgradeTarget(library, incoming); }
            catch (Exception ex) { sb.AppendLine($"FAIL {label}: {ex.GetType().Name}: {ex.Message}"); return; }
            sb.AppendLine((ReferenceEquals(found, expected) ? "OK   " : "FAIL ") + $"{label}: expected '{expected?.Name ?? "none"}', got '{found?.Name ?? "none"}'");
        }
    }
}
