using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using EvmeRen.Models;

namespace EvmeRen.Helpers.SaveBackup;

/// <summary>
/// Lists HKCU\Software keys whose names look like a game's, searching two levels deep.
/// </summary>
public static class RegistrySaveDetector
{
    // Vendor parents whose subkeys are apps, not this game. Without this list a game
    // whose name contains a vendor name would match an entire vendor hive and queue
    // unrelated settings. Exact-name rule, not a blanket vendor ban.
    private static readonly HashSet<string> NonGameVendorKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "microsoft", "google", "mozilla", "nvidia", "nvidia corporation", "amd", "ati", "intel",
        "khronos", "classes", "policies", "wow6432node", "clients", "registeredapplications",
        "valve", "steam", "epic games", "epicgames", "epic",
        "gog.com", "gog", "valdemex", "electronic arts", "electronicarts", "ea games", "ea sports",
        "blizzard entertainment", "rockstar games", "riot games", "discord", "slack", "spotify",
        "oracle", "adobe", "realtek", "synaptics", "windows", "wintab", "openal", "vulkan",
        "khronos group",
    };
    /// <summary>
    /// Returns full key paths with no duplicates, in discovery order; empty on any failure.
    /// </summary>
    public static List<string> GetCandidateKeys(GameData game)
    {
        var results = new List<string>();
        if (game == null) return results;

        // PSN games have no PC registry presence; scanning by name would only
        // match leftovers of the same title from other platforms.
        if (string.Equals((game.Platform ?? "").Trim(), "PSN", StringComparison.OrdinalIgnoreCase))
            return results;

        var tokens = BuildNameTokens(game);
        // Names shorter than 3 normalized chars give no tokens, so nothing is scanned.
        if (tokens.Count == 0) return results;

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            // Only HKCU is searched; machine-wide keys are never listed.
            using var softwareRoot = Registry.CurrentUser.OpenSubKey("Software");
            if (softwareRoot == null) return results;

            // Walk Software\<Publisher> and one level deeper.
            string[] vendors;
            try { vendors = softwareRoot.GetSubKeyNames(); }
            catch { vendors = Array.Empty<string>(); }

            foreach (var vendor in vendors)
            {
                if (string.IsNullOrWhiteSpace(vendor)) continue;
                // Skip known non-game vendors.
                if (NonGameVendorKeys.Contains(vendor)) continue;

                // A matching vendor key is added itself and pulls in all its
                // subkeys; otherwise only matching subkeys are added.
                var vendorMatches = NameMatches(vendor, tokens);
                // A vendor that matches is added itself and, below, every one of its subkeys.
                if (vendorMatches) AddKey(results, seen, $@"HKEY_CURRENT_USER\Software\{vendor}");

                string[] subkeys;
                try
                {
                    using var v = softwareRoot.OpenSubKey(vendor);
                    // A vendor key that vanished or can't be opened is skipped, not treated as an
                    // error.
                    if (v == null) continue;
                    try { subkeys = v.GetSubKeyNames(); }
                    catch { subkeys = Array.Empty<string>(); }
                }
                catch { continue; }

                foreach (var subkey in subkeys)
                {
                    if (string.IsNullOrWhiteSpace(subkey)) continue;
                    // The deny list also applies to subkeys, so Vendor\Microsoft is never taken.
                    if (NonGameVendorKeys.Contains(subkey)) continue;
                    var keyMatches = NameMatches(subkey, tokens);
                    // A matching vendor pulls in every child, even those whose names don't match.
                    if (vendorMatches || keyMatches)
                        AddKey(results, seen, $@"HKEY_CURRENT_USER\Software\{vendor}\{subkey}");
                }
            }
        }
        catch
        {
            // Registry access is best-effort and must never fail a scan.
        }

        return results;
    }

    private static void AddKey(List<string> results, HashSet<string> seen, string keyPath)
    {
        if (string.IsNullOrWhiteSpace(keyPath)) return;
        // The seen set makes repeats a no-op while keeping first-seen order.
        if (seen.Add(keyPath)) results.Add(keyPath);
    }

    private static List<string> BuildNameTokens(GameData game)
    {
        var tokens = new List<string>();
        AddToken(game.Name, tokens);
        try
        {
            if (!string.IsNullOrWhiteSpace(game.PrimaryExecutablePath))
                AddToken(System.IO.Path.GetFileNameWithoutExtension(game.PrimaryExecutablePath), tokens);
        }
        catch { /* path may be malformed */ }
        return tokens;
    }

    // Match when the normalized registry name contains a candidate token or vice-
    // versa.
    private static bool NameMatches(string keyName, List<string> tokens)
    {
        if (tokens.Count == 0) return false;
        var normKey = Normalize(keyName);
        // Avoid matching everything on short names (1-2 chars).
        if (normKey.Length < 3) return false;
        foreach (var token in tokens)
        {
            if (token.Length < 3) continue;
            // Two-way containment: "limbo" matches key "HelloLimbo", and key "Hello" matches token
            // "hellolimbo".
            if (normKey.Contains(token) || token.Contains(normKey)) return true;
        }
        return false;
    }

    // Lowercase, strip every non-letter-or-digit character, so a game named
    // "Hello Limbo" matches a registry key named "HelloLimbo" or "Hello_Limbo"
    // or "hellolimbo_save".
    private static string Normalize(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return string.Empty;
        var sb = new StringBuilder(s.Length);
        foreach (var c in s.ToLowerInvariant())
            if (char.IsLetterOrDigit(c)) sb.Append(c);
        return sb.ToString();
    }

    private static void AddToken(string? s, List<string> tokens)
    {
        var t = Normalize(s ?? "");
        // Tokens under 3 chars are dropped and duplicates skipped, so name and exe can give one
        // token.
        if (t.Length >= 3 && !tokens.Contains(t)) tokens.Add(t);
    }
}
