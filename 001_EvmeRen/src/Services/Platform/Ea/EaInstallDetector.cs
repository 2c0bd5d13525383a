using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;

namespace EvmeRen.Services.Platform.Ea
{
    /// <summary>
    /// Finds EA games installed on this machine: the EA app / Origin registry entries (Install Dir
    /// per game), uninstall entries published by Electronic Arts, and EA install folders carrying
    /// __Installer\installerdata.xml. Lookups match game names loosely (letters and digits only).
    /// </summary>
    public sealed class EaInstallDetector
    {
        public sealed class EaInstallInfo
        {
            public string Name { get; init; } = string.Empty;
            public string InstallPath { get; init; } = string.Empty;
            public string PackageFamilyName { get; init; } = string.Empty;
        }

        private readonly List<EaInstallInfo> _installs = new();

        public IReadOnlyList<EaInstallInfo> Installs => _installs;

        public void Scan()
        {
            _installs.Clear();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void Add(string? name, string? path)
            {
                if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(path)) return;
                string full = path.Trim().TrimEnd('\\', '/');
                if (!Directory.Exists(full) || !seen.Add(full)) return;
                _installs.Add(new EaInstallInfo { Name = name.Trim(), InstallPath = full });
            }

            if (OperatingSystem.IsWindows())
            {
                foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
                {
                    foreach (string root in new[] { @"SOFTWARE\WOW6432Node\Origin Games", @"SOFTWARE\Origin Games", @"SOFTWARE\WOW6432Node\Electronic Arts", @"SOFTWARE\Electronic Arts" })
                    {
                        try
                        {
                            using var key = hive.OpenSubKey(root);
                            if (key == null) continue;
                            foreach (string sub in key.GetSubKeyNames())
                            {
                                using var game = key.OpenSubKey(sub);
                                if (game == null) continue;
                                string? dir = game.GetValue("Install Dir") as string ?? game.GetValue("InstallDir") as string;
                                string? name = game.GetValue("DisplayName") as string ?? sub;
                                Add(name, dir);
                            }
                        }
                        catch { }
                    }
                    foreach (string root in new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
                    {
                        try
                        {
                            using var key = hive.OpenSubKey(root);
                            if (key == null) continue;
                            foreach (string sub in key.GetSubKeyNames())
                            {
                                using var app = key.OpenSubKey(sub);
                                if (app == null) continue;
                                string publisher = app.GetValue("Publisher") as string ?? string.Empty;
                                if (!publisher.Contains("Electronic Arts", StringComparison.OrdinalIgnoreCase)) continue;
                                Add(app.GetValue("DisplayName") as string, app.GetValue("InstallLocation") as string);
                            }
                        }
                        catch { }
                    }
                }
            }

            foreach (string root in DefaultLibraryRoots())
            {
                try
                {
                    if (!Directory.Exists(root)) continue;
                    foreach (string dir in Directory.GetDirectories(root))
                    {
                        string xml = Path.Combine(dir, "__Installer", "installerdata.xml");
                        Add(File.Exists(xml) ? ReadInstallerTitle(xml) ?? Path.GetFileName(dir) : Path.GetFileName(dir), dir);
                    }
                }
                catch { }
            }
        }

        public EaInstallInfo? FindByName(string? name)
        {
            string key = Compact(name);
            if (key.Length == 0) return null;
            return _installs.FirstOrDefault(i => Compact(i.Name) == key)
                ?? _installs.FirstOrDefault(i => Compact(Path.GetFileName(i.InstallPath)) == key)
                ?? _installs.FirstOrDefault(i => Compact(i.Name).StartsWith(key, StringComparison.Ordinal) || key.StartsWith(Compact(i.Name), StringComparison.Ordinal) && Compact(i.Name).Length >= 4);
        }

        internal static string? ReadInstallerTitle(string xmlPath)
        {
            try
            {
                var doc = XDocument.Load(xmlPath);
                var title = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "gameTitle" && ((string?)e.Attribute("locale") ?? "en_US").StartsWith("en", StringComparison.OrdinalIgnoreCase))
                            ?? doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "gameTitle");
                string? text = title?.Value?.Trim();
                return string.IsNullOrEmpty(text) ? null : text;
            }
            catch { return null; }
        }

        private static IEnumerable<string> DefaultLibraryRoots()
        {
            string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            foreach (string p in new[] { pf, pf86 })
                if (!string.IsNullOrEmpty(p)) { yield return Path.Combine(p, "EA Games"); yield return Path.Combine(p, "Origin Games"); }
        }

        private static string Compact(string? s)
            => new string((s ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
    }
}
