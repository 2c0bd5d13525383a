using System;
using System.Collections.Generic;
using System.IO;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Models.Platform;
using EvmeRen.Services.GameAdding;
using EvmeRen.Services.Platform;

namespace EvmeRen.Services.Data
{
	public static class LibraryDeduplicator
	{
		/// <summary>
		/// Collapses rows of the same platform and normalised name that point at
		/// the same install folder (never matches a blank or "N/A" folder). The
		/// preferred row is kept and inherits the earliest first-seen timestamp.
		/// </summary>
		public static List<GameData> CollapseSameFolderDuplicates(List<GameData> games, out int removed)
		{
			// Rows with no usable name, platform or folder pass through untouched and never enter
			// the index, so they can't absorb or be absorbed.
			removed = 0;
			var kept = new List<GameData>();
			if (games == null) return kept;
			var index = new Dictionary<string, int>(StringComparer.Ordinal);
			foreach (var g in games)
			{
				if (g == null) continue;
				var nameNorm = GOGGameAdder.NormalizeGameName(g.Name ?? string.Empty);
				var platformNorm = (g.Platform ?? string.Empty).Trim().ToLowerInvariant();
				var folderNorm = NormalizeFolderForDuplicateKey(g.Path);
				if (nameNorm.Length == 0 || platformNorm.Length == 0 || folderNorm.Length == 0)
				{
					kept.Add(g);
					continue;
				}
				// Example key: "steam|<name>|c:\games\foo". The folder is part of the key, so the
				// same title in two install folders stays as two rows.
				var key = platformNorm + "|" + nameNorm + "|" + folderNorm;
				if (!index.TryGetValue(key, out var i))
				{
					// The index stores a position in kept, not a row, so a later winner can
					// replace the row in that slot while the output order is preserved.
					index[key] = kept.Count;
					kept.Add(g);
					continue;
				}
				var current = kept[i];
				var best = PrefersAsKeeper(g, current) ? g : current;
				var loser = ReferenceEquals(best, g) ? current : g;
				// The kept tile must carry the EARLIEST first-seen so Recently Played
				// doesn't rank this duplicate-fold winner as a fresh install.
				var firstSeen = best.AddedTimestampUtc;
				// A missing timestamp on the winner is filled from the loser. An earlier loser
				// timestamp overwrites the winner's. This mutates the surviving row.
				if (loser.AddedTimestampUtc.HasValue && (!firstSeen.HasValue || loser.AddedTimestampUtc.Value < firstSeen.Value))
					best.AddedTimestampUtc = loser.AddedTimestampUtc;
				kept[i] = best;
				removed++;
			}
			return kept;
		}

		/// <summary>
		/// Prefer the installed, AppId-bearing tile as the merge winner,
		/// falling back to the older first-seen tile on a tie.
		/// </summary>
		private static bool PrefersAsKeeper(GameData candidate, GameData current)
		{
			var candInstalled = string.Equals(candidate.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase);
			var curInstalled = string.Equals(current.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase);
			// Install state is decided first, then AppId presence, then age, so an older
			// uninstalled row never beats a newer installed one.
			if (candInstalled != curInstalled) return candInstalled;
			var candId = !string.IsNullOrWhiteSpace(candidate.AppId);
			var curId = !string.IsNullOrWhiteSpace(current.AppId);
			if (candId != curId) return candId;
			if (candidate.AddedTimestampUtc.HasValue && current.AddedTimestampUtc.HasValue)
				return candidate.AddedTimestampUtc.Value < current.AddedTimestampUtc.Value;
			// When neither row has a timestamp this returns false and the current row stays, so
			// the first row seen wins ties.
			return current.AddedTimestampUtc.HasValue && !candidate.AddedTimestampUtc.HasValue;
		}

		/// <summary>
		/// Same-folder discriminator: trim, expand to a full path, trim trailing
		/// separators and lower-case. Only ever matches real, non-empty, non-"N/A"
		/// folders, so it can't collapse two unrelated folder-less games.
		/// </summary>
		private static string NormalizeFolderForDuplicateKey(string? path)
		{
			if (string.IsNullOrWhiteSpace(path)) return string.Empty;
			var p = path.Trim();
			if (string.Equals(p, "N/A", StringComparison.OrdinalIgnoreCase)) return string.Empty;
			// GetFullPath throws on malformed paths. The trimmed raw text is then used as the key,
			// which can still match an identical raw string.
			try { p = Path.GetFullPath(p); } catch { /* keep as an approximation */ }
			// Trailing separators are trimmed so "C:\Games\X\" and "C:\Games\X" give the same key.
			// Lower-casing makes the match case-insensitive.
			return p.TrimEnd('\\', '/').ToLowerInvariant();
		}

		/// <summary>
		/// Safety-net same-platform dedupe: collapse names equal under
		/// <see cref="GOGGameAdder.NormalizeGameName"/> (plus the edition suffix)
		/// within a platform, unless two different known entitlement ids keep
		/// the rows apart. The better-scored row is kept.
		/// </summary>
		public static List<GameData> DedupeSamePlatform(List<GameData> games, out int removed)
		{
			removed = 0;
			var kept = new List<GameData>();
			if (games == null) return kept;
			var index = new Dictionary<string, List<(int KeptIndex, string Id)>>(StringComparer.Ordinal);
			foreach (var g in games)
			{
				if (g == null) continue;
				var nameNorm = GOGGameAdder.NormalizeGameName(g.Name ?? string.Empty);
				var platformNorm = (g.Platform ?? string.Empty).Trim().ToLowerInvariant();
				// Rows with no name or no platform are kept as they are and never merged.
				if (nameNorm.Length == 0 || platformNorm.Length == 0) { kept.Add(g); continue; }

				// A game's edition belongs in its merge key, so editions that share
				// a name stay apart.
				var nameKey = platformNorm + "|" + nameNorm + ConsoleEditionGuard.NameKeySuffix(g);
				var entitlementId = StoreEntitlementId(g);
				if (!index.TryGetValue(nameKey, out var group))
				{
					group = new List<(int, string)>();
					index[nameKey] = group;
				}

				// The first compatible entry in the group wins. A row with an empty id can merge
				// into whichever id-bearing entry comes first.
				var match = -1;
				for (var i = 0; i < group.Count; i++)
				{
					if (!EntitlementsCanMerge(group[i].Id, entitlementId)) continue;
					match = i;
					break;
				}
				if (match < 0)
				{
					group.Add((kept.Count, entitlementId));
					kept.Add(g);
					continue;
				}

				var existing = group[match];
				// The position in kept stays the same, so the output order follows first
				// appearance. On equal Score the earlier row remains.
				if (Score(g) > Score(kept[existing.KeptIndex])) kept[existing.KeptIndex] = g;
				// Once a group entry learns a real id, later rows with a different known id no
				// longer merge into it.
				if (existing.Id.Length == 0 && entitlementId.Length > 0)
					group[match] = (existing.KeptIndex, entitlementId);
				removed++;
			}
			return kept;
		}

		/// <summary>
		/// Canonical per-store entitlement id: the trimmed AppId, lower-cased.
		/// Empty when the AppId is blank or the "Unknown" placeholder, so an
		/// unknown id never splits a game from itself.
		/// </summary>
		public static string StoreEntitlementId(GameData g)
		{
			if (g == null) return string.Empty;
			var id = (g.AppId ?? string.Empty).Trim();
			if (id.Length == 0) return string.Empty;
			// "Unknown" is treated like blank, so EntitlementsCanMerge lets it merge with any id.
			if (string.Equals(id, "Unknown", StringComparison.OrdinalIgnoreCase)) return string.Empty;
			return id.ToLowerInvariant();
		}

		/// <summary>
		/// Epic catalog identity for library dedupe: namespace + catalog item id.
		/// Empty when the row is not Epic or either field is absent.
		/// </summary>
		public static string EpicCatalogKey(GameData? g)
		{
			if (g == null) return string.Empty;
			if (!string.Equals((g.Platform ?? string.Empty).Trim(), "Epic", StringComparison.OrdinalIgnoreCase)) return string.Empty;
			var ns = (g.EpicNamespace ?? string.Empty).Trim();
			var item = (g.EpicCatalogItemId ?? string.Empty).Trim();
			if (ns.Length == 0 || item.Length == 0) return string.Empty;
			return "epic|" + ns.ToLowerInvariant() + "|" + item.ToLowerInvariant();
		}

		/// <summary>
		/// True when both rows are the same dual-listed Epic store entry
		/// (same namespace + catalog item id).
		/// </summary>
		public static bool SameEpicCatalogItem(GameData? a, GameData? b)
		{
			var key = EpicCatalogKey(a);
			// A non-Epic or incomplete left row never matches, even when the right row has a key.
			if (key.Length == 0) return false;
			return string.Equals(key, EpicCatalogKey(b), StringComparison.Ordinal);
		}

		/// <summary>
		/// True when two Epic rows are the same reissued store listing: the
		/// catalog item ids match (<see cref="SameEpicCatalogItem"/>), OR both
		/// are Epic titles with the SAME normalised display name installing
		/// under the SAME folder. Requires both names non-empty so un-named
		/// rows can never collapse here.
		/// </summary>
		public static bool SameEpicReissuedGame(GameData? a, GameData? b)
		{
			if (a == null || b == null) return false;
			if (SameEpicCatalogItem(a, b)) return true;
			if (!string.Equals((a.Platform ?? "").Trim(), "Epic", StringComparison.OrdinalIgnoreCase)) return false;
			if (!string.Equals((b.Platform ?? "").Trim(), "Epic", StringComparison.OrdinalIgnoreCase)) return false;
			var aName = GOGGameAdder.NormalizeGameName(a.Name ?? string.Empty);
			if (aName.Length == 0) return false;
			if (!string.Equals(aName, GOGGameAdder.NormalizeGameName(b.Name ?? string.Empty), StringComparison.Ordinal)) return false;
			var apath = NormalizeInstallFolder(a.Path);
			// A blank left folder returns false here, so two folder-less rows never match by name
			// alone.
			if (apath.Length == 0) return false;
			return string.Equals(apath, NormalizeInstallFolder(b.Path), StringComparison.OrdinalIgnoreCase);
		}

        /// <summary>
        /// One same-platform duplicate group = one game row, unless TWO DIFFERENT known
        /// entitlement ids say otherwise; an unknown id never splits.
        /// </summary>
        public static bool EntitlementsCanMerge(string keptId, string candidateId)
            => keptId.Length == 0 || candidateId.Length == 0 || string.Equals(keptId, candidateId, StringComparison.Ordinal);

        /// <summary>
        /// Returns the rows that are redundant duplicates of another row. Rows are
        /// grouped per platform by normalised name (plus edition) with compatible
        /// entitlement ids, by Epic catalog identity, by Epic name + install folder,
        /// and, for rows without an AppId, by install folder. In each group the
        /// best-scored row is kept and absorbs the others' install state.
        /// </summary>
        public static List<GameData> FindRedundantDuplicates(IReadOnlyList<GameData> games)
        {
            var redundant = new List<GameData>();
            // Fewer than two rows can't contain a duplicate.
            if (games == null || games.Count < 2) return redundant;
            var n = games.Count;
            // Union-find over indices: each key map links the current row to the first row seen
            // with that key. A row joined through different keys therefore lands in one group,
            // even if no single key matches all of its members.
            var parent = new int[n];
            for (var i = 0; i < n; i++) parent[i] = i;
            var byNameId = new Dictionary<string, List<(int Index, string Id)>>(StringComparer.Ordinal);
            var byFolder = new Dictionary<string, int>(StringComparer.Ordinal);
            var byEpicCatalog = new Dictionary<string, int>(StringComparer.Ordinal);
            for (var i = 0; i < n; i++)
            {
                var g = games[i];
                if (g == null) continue;
                var plat = (g.Platform ?? string.Empty).Trim().ToLowerInvariant();
                // Rows without a platform are never unioned, so each ends up alone in its own
                // group and is never reported.
                if (plat.Length == 0) continue;
                var name = GOGGameAdder.NormalizeGameName(g.Name ?? string.Empty);
                var nameId = StoreEntitlementId(g);
                if (name.Length > 0)
                {
                    // The merge key carries the game's edition so distinct editions
                    // sharing one id don't fold into one row.
                    var key = plat + "|n|" + name + ConsoleEditionGuard.NameKeySuffix(g);
                    if (!byNameId.TryGetValue(key, out var group))
                    {
                        group = new List<(int, string)>();
                        byNameId[key] = group;
                    }
                    var match = -1;
                    for (var k = 0; k < group.Count; k++)
                    {
                        if (!EntitlementsCanMerge(group[k].Id, nameId)) continue;
                        match = k;
                        break;
                    }
                    if (match < 0)
                    {
                        group.Add((i, nameId));
                    }
                    else
                    {
                        Union(i, group[match].Index, parent);
                        // The first compatible entry adopts the first known id, which narrows what
                        // can join it later (see DedupeSamePlatform).
                        if (group[match].Id.Length == 0 && nameId.Length > 0)
                            group[match] = (group[match].Index, nameId);
                    }
                }
                // Epic dual-listing by CATALOG identity (namespace + catalog item id).
                var epicKey = EpicCatalogKey(g);
                if (epicKey.Length > 0)
                {
                    if (byEpicCatalog.TryGetValue(epicKey, out var epicHit)) Union(i, epicHit, parent);
                    else byEpicCatalog[epicKey] = i;
                }
                // Same reissued-listing key, name flavour: same normalised name +
                // same install dir is the same store object (see SameEpicReissuedGame).
                if (name.Length > 0 && string.Equals(plat, "epic", StringComparison.OrdinalIgnoreCase))
                {
                    var epicPath = NormalizeInstallFolder(g.Path);
                    if (epicPath.Length > 0)
                    {
                        // The "epicname|" prefix keeps these keys from colliding with "epic|"
                        // catalog keys, even though both share one dictionary.
                        var epicNameKey = "epicname|" + name + "|" + epicPath;
                        if (byEpicCatalog.TryGetValue(epicNameKey, out var epicNameHit)) Union(i, epicNameHit, parent);
                        else byEpicCatalog[epicNameKey] = i;
                    }
                }
                // Install folder is the identity signal only for rows without an AppId.
                if (!string.IsNullOrWhiteSpace(g.AppId)) continue;
                var p = NormalizeInstallFolder(g.Path);
                if (p.Length == 0) continue;

                var folderKey = plat + "|p|" + p;
                if (byFolder.TryGetValue(folderKey, out var hit))
                    Union(i, hit, parent);
                else
                    byFolder[folderKey] = i;
            }

            var groups = new Dictionary<int, List<GameData>>();
            for (var i = 0; i < n; i++)
            {
                if (games[i] == null) continue;
                var root = Find(i, parent);
                if (!groups.TryGetValue(root, out var members))
                {
                    members = new List<GameData>();
                    groups[root] = members;
                }
                members.Add(games[i]);
            }

            foreach (var group in groups.Values)
            {
                if (group.Count < 2) continue;
                // Ties keep the earliest member by index, because only a strictly higher Score
                // replaces the keeper.
                var keeper = group[0];
                foreach (var c in group)
                    if (Score(c) > Score(keeper)) keeper = c;
                foreach (var loser in group)
                {
                    if (ReferenceEquals(loser, keeper)) continue;
                    // Carry the loser's install signal into the keeper BEFORE the caller drops it.
                    MergeInstallStateInto(keeper, loser);
                    redundant.Add(loser);
                }
            }
            return redundant;
        }

        private static int Find(int x, int[] parent)
        {
            // Path halving: each visited node is pointed at its grandparent, which keeps later
            // Find calls short.
            while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; }
            return x;
        }
        private static void Union(int a, int b, int[] parent)
        {
            int ra = Find(a, parent), rb = Find(b, parent);
            if (ra != rb) parent[ra] = rb;
        }

		private static string NormalizeInstallFolder(string? p) => InstallFolderKey.For(p);

		/// <summary>
		/// Copies the durable, dedupe-relevant signal from a row being folded away
		/// into the keeper: an INSTALLED state, a real install Path, the launch
		/// executable(s) and the install date the keeper lacks.
		/// </summary>
public static void MergeInstallStateInto(GameData keeper, GameData loser)
{
if (keeper == null || loser == null) return;
try
{
// Only blank-or-missing fields are filled. Values the keeper already has are never overwritten.
if (!IsInstalled(keeper) && IsInstalled(loser)) keeper.Status = "INSTALLED";
if (IsBlankOrNa(keeper.Path) && !IsBlankOrNa(loser.Path)) keeper.Path = loser.Path;
// Fold in a resolved launch target the keeper doesn't have, else the
// survivor launches nothing.
if (string.IsNullOrWhiteSpace(keeper.PrimaryExecutablePath) && !string.IsNullOrWhiteSpace(loser.PrimaryExecutablePath))
{
keeper.PrimaryExecutablePath = loser.PrimaryExecutablePath;
// ExecutablePaths is copied only together with a newly adopted primary path. It is a fresh list,
// so the keeper does not share the loser's list.
if ((keeper.ExecutablePaths == null || keeper.ExecutablePaths.Count == 0) && loser.ExecutablePaths != null && loser.ExecutablePaths.Count > 0)
keeper.ExecutablePaths = new List<string>(loser.ExecutablePaths);
}
if (IsBlankOrNa(keeper.DateInstalled) && !IsBlankOrNa(loser.DateInstalled))
keeper.DateInstalled = loser.DateInstalled;
}
catch { }
}

private static bool IsBlankOrNa(string? s) =>
string.IsNullOrWhiteSpace(s) || string.Equals(s.Trim(), "N/A", StringComparison.OrdinalIgnoreCase);

/// <summary>
/// Removes an uninstalled row when the SAME game (normalized name) is
/// installed on another platform, unless the uninstalled row carries a
/// store id of its own on a real storefront.
/// </summary>
public static List<GameData> CollapseUninstalledCrossPlatformPhantoms(List<GameData> games, out int removed)
{
// First pass: for each normalised name, record the platforms on which some row is INSTALLED.
removed = 0;
if (games == null) return new List<GameData>();
var installedPlatformsByName = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
foreach (var g in games)
{
if (g == null) continue;
var nameNorm = EvmeRen.Services.GameAdding.GOGGameAdder.NormalizeGameName(g.Name ?? string.Empty);
if (nameNorm.Length == 0) continue;
// "Installed" for this purpose is status-authoritative.
if (!IsInstalled(g)) continue;
var platform = (g.Platform ?? string.Empty).Trim().ToLowerInvariant();
if (platform.Length == 0) continue;
if (!installedPlatformsByName.TryGetValue(nameNorm, out var set))
installedPlatformsByName[nameNorm] = set = new HashSet<string>(StringComparer.Ordinal);
set.Add(platform);
}
var kept = new List<GameData>(games.Count);
foreach (var g in games)
{
// Null rows are dropped from the output and not counted in removed.
if (g == null) continue;
var nameNorm = EvmeRen.Services.GameAdding.GOGGameAdder.NormalizeGameName(g.Name ?? string.Empty);
var platform = (g.Platform ?? string.Empty).Trim().ToLowerInvariant();
if (nameNorm.Length == 0 || platform.Length == 0 || !installedPlatformsByName.TryGetValue(nameNorm, out var set))
{
kept.Add(g);
continue;
}
if (IsInstalled(g))
{
kept.Add(g);
continue;
}
var installedOnOtherPlatform = false;
foreach (var p in set)
if (!string.Equals(p, platform, StringComparison.Ordinal)) { installedOnOtherPlatform = true; break; }
if (!installedOnOtherPlatform)
{
kept.Add(g);
continue;
}
// STORE-OWNED EXEMPTION. An uninstalled twin whose OWN store id proves the
// user owns it on a real storefront is never swept by an installed twin
// on another platform. A twin with no store id of its own stays phantom-eligible.
if (IsStorefrontOwned(g))
{
kept.Add(g);
continue;
}
removed++;
}
return kept;
}

/// <summary>
/// True when the row is on one of the real storefronts and carries a
/// non-blank AppId, ID or PackageFamilyName of its own.
/// </summary>
private static bool IsStorefrontOwned(GameData? g)
{
if (g == null) return false;
var platform = (g.Platform ?? string.Empty).Trim();
if (platform.Length == 0) return false;
var realStorefront = false;
foreach (var known in RealStorefronts)
if (string.Equals(known, platform, StringComparison.OrdinalIgnoreCase)) { realStorefront = true; break; }
if (!realStorefront) return false;
// An ID alone also counts as owned. A PackageFamilyName counts even when AppId and ID are both
// blank.
return !(string.IsNullOrWhiteSpace(g.AppId) && string.IsNullOrWhiteSpace(g.ID))
|| !string.IsNullOrWhiteSpace(g.PackageFamilyName);
}

/// <summary>"Installed" for the dedupe safety nets - the authoritative status string.</summary>
private static bool IsInstalled(GameData? g) =>
g != null && string.Equals(g.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase);

/// <summary>
/// Simple comparison: names only (case-insensitive)
/// </summary>
public static List<GameData> DedupeByName(List<GameData> games)
{
var nameSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
var dedupedGames = new List<GameData>();

foreach (var game in games)
{
    // Only the first row per name survives, compared case-insensitively with no normalisation.
    if (!nameSet.Contains(game.Name))
    {
        nameSet.Add(game.Name);
        dedupedGames.Add(game);
    }
}

return dedupedGames;
}

/// <summary>
/// Proper comparison: AppId if exists, otherwise name (case-insensitive)
/// </summary>
public static List<GameData> DedupeByAppIdElseName(List<GameData> games)
{
var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
var dedupedGames = new List<GameData>();

foreach (var game in games)
{
    // AppIds and names share one set, so a name equal to another row's AppId also collides.
    string identifier = string.IsNullOrEmpty(game.AppId) 
        ? game.Name 
        : game.AppId;

    if (seen.Add(identifier))
    {
        dedupedGames.Add(game);
    }
}

return dedupedGames;
}

/// <summary>
/// Removes rows that the process ignore list identifies as non-game
/// utilities by AppId, name or install/executable path.
/// </summary>
public static List<GameData> RemoveKnownUtilities(List<GameData> games, out int removed)
{
removed = 0;
var kept = new List<GameData>();
if (games == null) return kept;
foreach (var g in games)
{
if (g == null) continue;
if (ProcessIgnoreList.IsNonGameUtility(g.AppId, g.Name,
string.IsNullOrWhiteSpace(g.Path) ? g.PrimaryExecutablePath : g.Path))
{
removed++;
continue;
}
kept.Add(g);
}
return kept;
}

/// <summary>
/// Removes store entries that are not games: a non-game store content type,
/// a name in the curated non-game sets, or a console media app on the PSN
/// and Xbox platforms.
/// </summary>
public static List<GameData> RemoveNonGameStoreEntries(List<GameData> games, out int removed)
{
removed = 0;
var kept = new List<GameData>();
if (games == null) return kept;
foreach (var g in games)
{
if (g == null) continue;
if (ProcessIgnoreList.IsNonGameContentType(g.StoreContentType) ||
ProcessIgnoreList.IsNonGameByName(g.Name))
{
removed++;
continue;
}
// Console media/utility app by name, on the CONSOLE platforms only, so a
// desktop app of the same name is never removed.
var platform = (g.Platform ?? string.Empty).Trim();
if ((string.Equals(platform, "PSN", StringComparison.OrdinalIgnoreCase) ||
string.Equals(platform, "Xbox", StringComparison.OrdinalIgnoreCase)) &&
ProcessIgnoreList.IsConsoleMediaApp(g.Name))
{
removed++;
continue;
}
kept.Add(g);
}
return kept;
}

/// <summary>
/// Removes Windows system component apps (e.g. Xbox Game Bar, App Installer)
/// identified by their display name.
/// </summary>
public static List<GameData> RemoveSystemComponentApps(List<GameData> games, out int removed)
{
removed = 0;
var kept = new List<GameData>();
if (games == null) return kept;
foreach (var g in games)
{
if (g == null) continue;
if (XboxRelatedPackages.IsSystemComponentAppName(g.Name))
{
removed++;
continue;
}
kept.Add(g);
}
return kept;
}

/// <summary>
/// Clears a PackageFamilyName that names a Windows system component
/// package, so the row no longer dedupes by that family name.
/// </summary>
public static List<GameData> HealSystemPackageIdentities(List<GameData> games, out int healed)
{
healed = 0;
if (games == null) return new List<GameData>();
foreach (var g in games)
{
if (g == null) continue;
var pkg = (g.PackageFamilyName ?? string.Empty).Trim();
if (pkg.Length == 0) continue;
if (XboxRelatedPackages.IsSystemComponentPackageFamily(pkg))
{
// The row itself is kept; only the identity is cleared. The list returned is the same instance
// that was passed in.
g.PackageFamilyName = string.Empty;
healed++;
}
}
return games;
}

/// <summary>
/// Renames rows whose whole name is a locale-generic executable name to
/// the name of their install folder, resetting the name-derived metadata.
/// Logs one line per repaired row to generic-name-repair.txt.
/// </summary>
public static List<GameData> RepairGenericNames(List<GameData> games, out int repaired)
{
repaired = 0;
if (games == null) return new List<GameData>();
foreach (var g in games)
{
if (g == null) continue;
var name = (g.Name ?? string.Empty).Trim();
if (name.Length == 0) continue;
// The whole trimmed name must equal a generic executable name. Partial matches are not repaired.
if (!InstalledGamesMetadataEnricher.GenericExeNames.Contains(name))
continue;
var realName = RealNameFromInstallFolder(g);
if (string.IsNullOrWhiteSpace(realName))
continue;
// Repair the row IN PLACE: same row, same folder, same launch identity -
// only the display name, the name-derived art and the metadata change.
g.Name = realName;
RepointArtToNameFolder(g, realName);
g.Notes = string.Empty;
g.Description = string.Empty;
g.LongDescription = string.Empty;
g.Genre = string.Empty;
g.Developer = string.Empty;
g.Publisher = string.Empty;
g.ReleaseDate = string.Empty;
g.ReleaseYear = string.Empty;
// "N/A" is used here rather than empty, unlike the other cleared fields.
g.MetacriticScore = "N/A";
g.MetacriticUrl = string.Empty;
g.MetadataEnrichmentAttempted = false;
// Both the attempted flag and the give-up policy are reset so the new name gets a fresh metadata
// fetch.
MetadataFillGiveUpPolicy.Rearm(g);
repaired++;
try
{
Helpers.DebugLog.WriteToDebugFiles("generic-name-repair.txt", $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  '{name}' -> '{g.Name}' | platform={g.Platform} | path={g.Path}{Environment.NewLine}");
}
catch { }
}
return games;
}

// The install folder's name (from Path, or the primary executable's folder),
// unless it is too short or itself a generic executable name.
private static string? RealNameFromInstallFolder(GameData g)
{
var dir = g.Path;
// A Path with an extension that is not an existing folder is treated as a file, and its parent folder is used.
if (!string.IsNullOrWhiteSpace(dir) && Path.HasExtension(dir) && !Directory.Exists(dir))
{
try { dir = Path.GetDirectoryName(dir); } catch { dir = null; }
}
if (string.IsNullOrWhiteSpace(dir) && !string.IsNullOrWhiteSpace(g.PrimaryExecutablePath))
{
try { dir = Path.GetDirectoryName(g.PrimaryExecutablePath); } catch { dir = null; }
}
if (string.IsNullOrWhiteSpace(dir)) return null;
string? folder;
try { folder = Path.GetFileName(dir.TrimEnd('\\', '/')); }
catch { return null; }
folder = (folder ?? string.Empty).Trim();
// Folder names shorter than two characters and generic executable names are rejected, so repair
// never swaps one meaningless name for another.
if (folder.Length < 2) return null;
if (InstalledGamesMetadataEnricher.GenericExeNames.Contains(folder)) return null;
return folder;
}

// Repoint the tile's art at the new name's folder, using only files that
// actually exist; missing art is left empty for the next fetch to fill.
private static void RepointArtToNameFolder(GameData g, string name)
{
// Invalid filename characters become "_". Example: "A:B" gives the folder "A_B".
var folder = string.Join("_", name.Split(Path.GetInvalidFileNameChars())).Trim();
var rel = Path.Combine("data", "img", folder);
var abs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, rel);
g.CoverImagePath = ArtRelIfExists(abs, rel, "portrait");
g.HeaderImagePath = ArtRelIfExists(abs, rel, "wide");
g.BackgroundImagePath = ArtRelIfExists(abs, rel, "background");
g.LogoImagePath = ArtRelIfExists(abs, rel, "logo");
// The custom background follows the default one, including being cleared when no background file
// exists.
g.CustomBackgroundImagePath = g.BackgroundImagePath;
g.RowThumbnail = null;
g.RowThumbnailPath = string.Empty;
}

private static string ArtRelIfExists(string absFolder, string relFolder, string baseName)
{
// The first existing extension in this order wins.
foreach (var ext in new[] { ".png", ".jpg", ".webp" })
{
if (File.Exists(Path.Combine(absFolder, baseName + ext)))
return Path.Combine(relFolder, baseName + ext);
}
return string.Empty;
}

private static int Score(GameData? g)
{
if (g == null) return -1;
var s = 0;
// Weights are powers of two, so being installed (8) outweighs all other signals combined
// (4+2+1=7).
if (string.Equals(g.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase)) s += 8;
if (!string.IsNullOrWhiteSpace(g.Path)) s += 4;
if (!string.IsNullOrWhiteSpace(g.PrimaryExecutablePath)) s += 2;
if (!string.IsNullOrWhiteSpace(g.CoverImagePath) ||
!string.IsNullOrWhiteSpace(g.RowThumbnailPath)) s += 1;
return s;
}

private static readonly string[] RealStorefronts = { "Steam", "Xbox", "GOG", "Epic", "EA", "Valdemex", "itch", "Battlenet", "Riot", "PSN" };
}
}
