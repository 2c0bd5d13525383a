using System.IO;

namespace EvmeRen.Services.Platform;

/// <summary>
/// Known sibling Package Family Names (PFNs) for Xbox titles that ship as
/// multiple MSIX packages sharing one Xbox title ID / game profile / achievement
/// stream. Used to merge/dedup such installs into a single library card (the
/// preferred package) and to attribute a process to its game profile even when
/// the running package isn't the one the user added to the library.
/// </summary>
public static class XboxRelatedPackages
{
    /// <summary>
    /// First entry of MinecraftPfns; every identified Minecraft process is attributed to this PFN.
    /// </summary>
    private const string MinecraftRepresentativePfn = "Microsoft.4297127D64EC6_8wekyb3d8bbwe";

    // Minecraft for Windows sibling packages (launcher, release, beta, education);
    // all of them map to one library group.
    private static readonly string[] MinecraftPfns =
    {
        "Microsoft.4297127D64EC6_8wekyb3d8bbwe",
        "Microsoft.MinecraftUWP_8wekyb3d8bbwe",
        "Microsoft.MinecraftWindowsBeta_8wekyb3d8bbwe",
        "Microsoft.MinecraftEducationEdition_8wekyb3d8bbwe"
    };

    /// <summary>
    /// Add further sibling arrays here for GetGroup to find them; a PFN should sit in at most one
    /// group, since the first match wins.
    /// </summary>
    private static readonly string[][] Groups = { MinecraftPfns };

    /// <summary>
    /// Minecraft sibling/overlap group (MSIX packages and Store entries that share the same profile).
    /// </summary>
    public static IReadOnlyList<string> MinecraftGroupPfns => MinecraftPfns;

    /// <summary>
    /// Name fragments of Minecraft spin-off titles that do not belong to the Minecraft group.
    /// </summary>
    private static readonly string[] MinecraftExcludedNameFragments = { "dungeon", "legend", "story mode" };

    /// <summary>
    /// Xbox / gaming infrastructure packages that are not game titles and must never be
    /// surfaced as library games. Package family names without the publisher hash.
    /// </summary>
    private static readonly HashSet<string> SystemComponentFamilyNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Microsoft.GamingApp",
        "Microsoft.XboxApp",
        "Microsoft.GamingServices",
        "Microsoft.XboxGamingOverlay",
        "Microsoft.XboxGameOverlay",
        "Microsoft.XboxIdentityProvider",
        "Microsoft.Xbox.TCUI",
        "Microsoft.XboxSpeechToTextOverlay",
    };

    /// <summary>
    /// Matched exactly after trimming, ignoring case; partial names match only through the "Xbox
    /// App" prefix rule.
    /// </summary>
    private static readonly HashSet<string> SystemComponentAppNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Xbox",
        "Xbox App",
        "Xbox Console Companion",
        "Xbox Game Bar",
        "Game Bar",
        "Xbox Insider Hub",
        "Xbox Accessories",
        "Xbox Identity Provider",
        "Gaming Services",
        "Xbox Game Speech Window",
        "Xbox Networking",
        "Xbox Live",
        "Xbox Family Settings",
        "Xbox Avatar Editor",
        "Xbox One SmartGlass",
    };

    /// <summary>
    /// True for Minecraft packages and Minecraft titles that belong to the Minecraft library group
    /// (spin-off titles excluded).
    /// </summary>
    public static bool IsMinecraftLibraryEntry(Models.GameData? game)
    {
        if (game == null)
            return false;

        // A known PFN matches regardless of name, so spin-off exclusion applies only to the name
        // fallback.
        var pfn = (game.PackageFamilyName ?? string.Empty).Trim();
        if (pfn.Length > 0)
        {
            foreach (var known in MinecraftPfns)
            {
                if (known.Equals(pfn, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }

        // The name test is a substring match, so any title containing "minecraft" joins the group
        // unless it has an excluded fragment.
        var name = (game.Name ?? string.Empty).ToLowerInvariant();
        if (name.Length == 0 || !name.Contains("minecraft"))
            return false;

        // Keep e.g. "Minecraft Dungeons" / "Minecraft Legends" out of the main Minecraft rollup.
        foreach (var fragment in MinecraftExcludedNameFragments)
        {
            if (name.Contains(fragment))
                return false;
        }

        return true;
    }

    /// <summary>
    /// True when the supplied Package Family Name (with or without a
    /// <c>_publisherhash</c> suffix) refers to a known Xbox / gaming
    /// infrastructure package. Such packages are never game titles and must be
    /// filtered out of library ingest.
    /// </summary>
    public static bool IsSystemComponentPackageFamily(string? pfn)
    {
        if (string.IsNullOrWhiteSpace(pfn)) return false;
        var trimmed = pfn.Trim();
        var underscore = trimmed.IndexOf('_');
        // Strips the publisher hash suffix; a string starting with '_' is left whole and will not
        // match.
        if (underscore > 0) trimmed = trimmed.Substring(0, underscore);
        return SystemComponentFamilyNames.Contains(trimmed);
    }

    /// <summary>
    /// True when the supplied display name matches a known Xbox system component
    /// (e.g. "Gaming Services", "Xbox") even when the on-disk PackageFamilyName is
    /// unavailable. Comparison is exact (case-insensitive); names starting with
    /// "Xbox App" are also accepted.
    /// </summary>
    public static bool IsSystemComponentAppName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        var trimmed = name.Trim();
        if (SystemComponentAppNames.Contains(trimmed)) return true;
        return trimmed.StartsWith("Xbox App", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Convenience wrapper: matches either by family or by display name.</summary>
    public static bool IsSystemComponentApp(string? name, string? pfn)
    {
        // Null PFN becomes empty, which the family check treats as no match, leaving the name to
        // decide.
        return IsSystemComponentPackageFamily(pfn ?? string.Empty)
            || IsSystemComponentAppName(name);
    }

    /// <summary>True for the Minecraft launcher package family.</summary>
    public static bool IsLauncherOnlyPackageFamily(string? pfn)
    {
        if (string.IsNullOrWhiteSpace(pfn))
            return false;

        var trimmed = pfn.Trim();
        var underscore = trimmed.IndexOf('_');
        if (underscore > 0)
            trimmed = trimmed.Substring(0, underscore);

        // Compare families only (ignore Microsoft publisher hash suffix).
        var required = MinecraftRepresentativePfn;
        // The representative PFN is reduced to its family name the same way, so either form of
        // input matches.
        var reqUnderscore = required.IndexOf('_');
        if (reqUnderscore > 0)
            required = required.Substring(0, reqUnderscore);

        return trimmed.Equals(required, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the related group a PFN belongs to, a single-entry list with the PFN itself
    /// when it belongs to no known group, or an empty list for a blank PFN.
    /// </summary>
    public static IReadOnlyList<string> GetGroup(string pfn)
    {
        // A blank PFN has no group; callers get an empty list, not a single blank entry.
        if (string.IsNullOrWhiteSpace(pfn)) return Array.Empty<string>();
        var p = pfn.Trim();
        foreach (var group in Groups)
            if (group.Any(x => x.Equals(p, StringComparison.OrdinalIgnoreCase)))
                return group;
        // Unknown PFNs form a group of one, trimmed, so callers can treat every result the same
        // way.
        return new[] { p };
    }

    /// <summary>
    /// Identifies a running process as Minecraft gameplay: either <c>Minecraft.Windows</c>
    /// (by process name or executable), or <c>javaw.exe</c> / <c>java.exe</c> whose image
    /// path points into the Minecraft launcher package or another Minecraft directory.
    /// On success <paramref name="representativePfn"/> is the representative
    /// PackageFamilyName of the Minecraft group.
    /// </summary>
    public static bool TryIdentifyGameplayProcess(string? processName, string? imagePath, out string representativePfn)
    {
        representativePfn = string.Empty;
        if (!string.IsNullOrEmpty(processName) &&
            processName.Equals("Minecraft.Windows", StringComparison.OrdinalIgnoreCase))
        {
            representativePfn = MinecraftRepresentativePfn;
            return true;
        }

        if (string.IsNullOrEmpty(imagePath)) return false;

        string exe;
        // GetFileName can throw on malformed paths in some runtimes; such a path is treated as not
        // a game.
        try { exe = Path.GetFileName(imagePath); }
        catch { return false; }

        if (string.IsNullOrEmpty(exe)) return false;

        if (exe.Equals("Minecraft.Windows.exe", StringComparison.OrdinalIgnoreCase))
        {
            representativePfn = MinecraftRepresentativePfn;
            return true;
        }

        if (exe.Equals("javaw.exe", StringComparison.OrdinalIgnoreCase) ||
            exe.Equals("java.exe", StringComparison.OrdinalIgnoreCase))
        {
            var lower = imagePath.ToLowerInvariant();
            // Matches the launcher family fragment or any path mentioning "minecraft", ignoring
            // case, so other Java programs under such a folder are counted too.
            if (lower.Contains("4297127d64ec6") || lower.Contains("minecraft"))
            {
                representativePfn = MinecraftRepresentativePfn;
                return true;
            }
        }

        return false;
    }
}
