using System.IO;
using EvmeRen.Services.Core;

namespace EvmeRen.Helpers.Retro;

/// <summary>
/// Resolves the Retro asset root and rewrites stored ROM / media paths that still point into
/// the legacy shared location under <see cref="AppContext.BaseDirectory"/>.
/// </summary>
public static class RetroPaths
{
    /// <summary>
    /// Directory that legacy (non-account) Retro mode uses: the Retro folder under the application's base directory.
    /// </summary>
    public static string GetLegacySharedBase() => Path.Combine(AppContext.BaseDirectory, "Retro");

    /// <summary>
    /// Current Retro asset root: per-account data folder when an account is active,
    /// otherwise the shared legacy location.
    /// </summary>
    public static string GetBasePath()
    {
        var userId = SettingsService.GetCurrentAccountUserId();
        // Only the presence of an account id matters, not its value.
        if (userId.HasValue)
            return Path.Combine(SettingsService.GetDataFolderPath(), "Retro");
        return GetLegacySharedBase();
    }

    /// <summary>
    /// Subtrees of the legacy base whose paths are rewritten to the current base.
    /// </summary>
    private static readonly string[] MovedSubtrees = { "ROMS", "Images" };

    /// <summary>
    /// If <paramref name="stored"/> points into the legacy shared Retro
    /// subtree, rewrite it to live under the current account's folder.
    /// Returns <paramref name="stored"/> unchanged when it doesn't start with
    /// the legacy base (custom user folders, already-migrated paths, blank).
    /// The remainder after the legacy base is kept exactly as stored.
    /// </summary>
    public static string RewriteLegacyRomOrMediaPath(string? stored)
    {
        if (string.IsNullOrEmpty(stored)) return stored!;
        var legacyBase = GetLegacySharedBase();
        var currentBase = GetBasePath();
        // With no account active both bases are equal, so nothing is rewritten.
        if (string.Equals(legacyBase, currentBase, StringComparison.OrdinalIgnoreCase))
            return stored;
        foreach (var subtree in MovedSubtrees)
        {
            var legacySub = Path.Combine(legacyBase, subtree);
            // A separator is required after the subtree name, so "ROMS2\x" under the legacy base
            // is not mistaken for "ROMS\x".
            if (stored.StartsWith(legacySub + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || stored.StartsWith(legacySub + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || string.Equals(stored, legacySub, StringComparison.OrdinalIgnoreCase))
            {
                // The cut is made at legacyBase, not at the subtree, so the subtree name and the
                // original separators are kept. For example, "<legacy>\ROMS\snes\a.sfc" becomes
                // "<current>\ROMS\snes\a.sfc".
                return currentBase + stored.Substring(legacyBase.Length);
            }
        }
        return stored;
    }
}
