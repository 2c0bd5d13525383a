using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using EvmeRen.Models;

namespace EvmeRen.Helpers;

/// <summary>
/// Registry-walk helpers for games registered under the Valdemex Launcher
/// Installs key, read through both the 32-bit and 64-bit registry views.
/// Pure registry and file-system reads; never launches or touches a running
/// Valdemex Connect instance.
/// </summary>
public static class ValdemexHelper
{
    // Launcher Installs key, both under WOW6432Node and the native path.
    private static readonly string[] InstallsKeyPaths = new[]
    {
        @"SOFTWARE\WOW6432Node\Valdemex\Launcher\Installs",
        @"SOFTWARE\Valdemex\Launcher\Installs",
    };

    // Explicit 32-bit and 64-bit views so either bitness process sees the entry.
    private static readonly RegistryView[] Views = new[]
    {
        RegistryView.Registry32,
        RegistryView.Registry64,
    };

    /// <summary>
    /// Walks both Launcher Installs paths across both registry views, for
    /// every subkey name. Returns every entry whose InstallDir resolves to an
    /// existing directory.
    /// </summary>
    /// <remarks>
    /// A stale entry whose directory has since been deleted fails the
    /// Directory.Exists check. No process is started and nothing is written.
    /// </remarks>
    public static IReadOnlyList<ValdemexInstalledGame> GetInstalledGames()
    {
        var results = new List<ValdemexInstalledGame>();
        // One case-insensitive set spans both views and both paths, so the first successfully
        // built occurrence of an id wins.
        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            // Registry32 is walked first, so its InstallDir wins when both views list the same id.
            foreach (var view in Views)
            {
                RegistryKey? hklm = null;
                try
                {
                    hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                }
                catch
                {
                    // A view that fails to open skips instead of aborting the
                    // other view's walk.
                    hklm = null;
                }
                if (hklm == null) continue;

                try
                {
                    foreach (var installsPath in InstallsKeyPaths)
                    {
                        RegistryKey? installsKey = null;
                        try
                        {
                            installsKey = hklm.OpenSubKey(installsPath);
                        }
                        catch
                        {
                            installsKey = null;
                        }
                        if (installsKey == null) continue;

                        try
                        {
                            string[] nameList;
                            try
                            {
                                nameList = installsKey.GetSubKeyNames();
                            }
                            catch
                            {
                                nameList = Array.Empty<string>();
                            }

                            // Subkey names are taken as renvito ids, and a name list that can't be
                            // read is treated as empty.
                            foreach (var renvitoId in nameList)
                            {
                                if (string.IsNullOrWhiteSpace(renvitoId)) continue;
                                // Dedupe across 32/64-bit views — same entry
                                // can appear in both WOW6432Node and native
                                // views.
                                if (seenNames.Contains(renvitoId)) continue;

                                var entry = TryBuildGame(installsKey, renvitoId);
                                if (entry == null) continue;

                                // The id is recorded only after a successful build, so an id whose
                                // entry fails under one path or view can still be found under
                                // another.
                                seenNames.Add(renvitoId);
                                results.Add(entry);
                            }
                        }
                        finally
                        {
                            try { installsKey.Dispose(); } catch { }
                        }
                    }
                }
                finally
                {
                    try { hklm.Dispose(); } catch { }
                }
            }
        }
        catch
        {
            // A missing or unreadable registry key means no results, never a crash.
        }

        return results;
    }

    /// <summary>
    /// Builds one ValdemexInstalledGame from an Installs/{renvitoId} subkey,
    /// or returns null if the registry entry has no usable InstallDir or
    /// the InstallDir doesn't resolve to an existing directory on disk.
    /// </summary>
    private static ValdemexInstalledGame? TryBuildGame(RegistryKey installsKey, string renvitoId)
    {
        try
        {
            RegistryKey? uninstKey = null;
            try
            {
                uninstKey = installsKey.OpenSubKey(renvitoId);
            }
            catch
            {
                uninstKey = null;
            }
            if (uninstKey == null) return null;

            string installDir;
            try
            {
                // A missing or non-string value reads as empty and rejects the entry.
                installDir = (uninstKey.GetValue("InstallDir") as string) ?? string.Empty;
            }
            catch
            {
                installDir = string.Empty;
            }
            finally
            {
                try { uninstKey.Dispose(); } catch { }
            }

            if (string.IsNullOrWhiteSpace(installDir)) return null;

            string trimmed;
            string fullInstallDir;
            try
            {
                // Trailing separators are removed so DirectoryInfo.Name yields the folder name:
                // "D:\Games\Foo\" gives "Foo" rather than an empty name.
                trimmed = installDir.TrimEnd('\\', '/');
                if (string.IsNullOrWhiteSpace(trimmed)) return null;
                fullInstallDir = Path.GetFullPath(trimmed);
            }
            catch
            {
                return null;
            }

            bool dirExists;
            try
            {
                dirExists = Directory.Exists(fullInstallDir);
            }
            catch
            {
                dirExists = false;
            }
            if (!dirExists) return null;

            string displayName;
            try
            {
                displayName = new DirectoryInfo(fullInstallDir).Name;
            }
            catch
            {
                displayName = string.Empty;
            }

            // PrimaryExePath: pick the largest top-level *.exe in the
            // install dir whose name doesn't look like an installer or tool.
            string primaryExePath = ResolvePrimaryExe(fullInstallDir);

            return new ValdemexInstalledGame
            {
                RenvitoId = renvitoId,
                InstallDir = fullInstallDir,
                DisplayName = displayName,
                PrimaryExePath = primaryExePath,
            };
        }
        catch
        {
            return null;
        }
    }

    private static string ResolvePrimaryExe(string installDir)
    {
        try
        {
            string[] files;
            try
            {
                // Only the top level is searched, so an exe in a subfolder is never chosen.
                files = Directory.GetFiles(installDir, "*.exe", SearchOption.TopDirectoryOnly);
            }
            catch
            {
                files = Array.Empty<string>();
            }

            string bestPath = string.Empty;
            // Starting at -1 lets even a zero-byte exe win. An empty string comes back when no
            // file qualifies.
            long bestSize = -1L;

            foreach (var path in files)
            {
                if (string.IsNullOrWhiteSpace(path)) continue;

                string fileName;
                try
                {
                    fileName = Path.GetFileNameWithoutExtension(path) ?? string.Empty;
                }
                catch
                {
                    fileName = string.Empty;
                }

                string lowered = fileName.ToLowerInvariant();
                if (IsIgnoredExe(lowered)) continue;

                long size;
                try
                {
                    size = new FileInfo(path).Length;
                }
                catch
                {
                    // A file whose size can't be read is skipped rather than treated as zero
                    // bytes.
                    continue;
                }

                // Strict greater-than, so on equal sizes the file enumerated first stays chosen.
                if (size > bestSize)
                {
                    bestSize = size;
                    bestPath = path;
                }
            }

            return bestPath;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static readonly string[] IgnoreExeTokens = new[]
    {
        // Uninstall helpers and crash reporters
        "unins", "crashreporter", "vcredist", "dxsetup",
        // Valdemex-specific launcher / anti-cheat helpers
        "renvito", "valdemexconnect", "valdemexgamelauncher", "easyanticheat",
        // Generic installer / redist patterns
        "setup", "redist", "launcher", "activation", "support",
    };

    private static bool IsIgnoredExe(string loweredFileNameNoExt)
    {
        // An empty name is not ignored; it competes on size like any other.
        if (string.IsNullOrEmpty(loweredFileNameNoExt)) return false;
        foreach (var token in IgnoreExeTokens)
        {
            // Substring match on the lowercased name, so "GameLauncher" or "Setup64" is skipped.
            // Any exe whose name merely contains a token is skipped too.
            if (loweredFileNameNoExt.Contains(token)) return true;
        }
        return false;
    }
}
