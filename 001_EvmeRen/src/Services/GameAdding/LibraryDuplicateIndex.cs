using System;
using System.Collections.Generic;
using System.Windows;
using EvmeRen.Helpers;
using EvmeRen.Models;

namespace EvmeRen.Services.GameAdding
{
    /// <summary>
    /// Pre-indexed view of the library so duplicate checks run in O(1) per candidate
    /// instead of O(library): per platform we keep a HashSet of app ids and a HashSet of
    /// normalized names. Built from one snapshot under a single dispatcher invoke.
    /// </summary>
    public sealed class LibraryDuplicateIndex
    {
        /// <summary>
        /// Keys are trimmed platform strings compared case-insensitively; each set holds trimmed
        /// app ids, also case-insensitive.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _appIdsByPlatform =
            new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Every recorded row with a non-empty name key lands here, whether or not it has an app
        /// id.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _namesByPlatform =
            new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Names of rows that have no app id; a candidate with an app id matches by name only against these.</summary>
        private readonly Dictionary<string, HashSet<string>> _appIdLessNamesByPlatform =
            new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>     Build the index from the current library under one UI-thread invoke.</summary>
        public static LibraryDuplicateIndex Build(MainWindow mainWindow)
        {
            var index = new LibraryDuplicateIndex();
            try
            {
                // The snapshot of Games is read on the UI thread; Invoke blocks the calling thread
                // until RecordAll finishes.
                mainWindow.Dispatcher.Invoke(() =>
                {
                    index.RecordAll(mainWindow.ViewModel?.Games);
                });
            }
            catch { /* best-effort: an empty index just means no duplicate skips */ }
            // If the invoke throws, the index comes back empty or partly filled, and IsDuplicate
            // then returns false for anything missing.
            return index;
        }

        private void RecordAll(IEnumerable<GameData> src)
        {
            if (src is null) return;
            foreach (var g in src)
            {
                // Null rows are skipped; rows with a blank platform are dropped inside Record.
                if (g is not null) Record(g.Platform, g.AppId, g.Name, g.EffectivePlatformEdition);
            }
        }

        /// <summary>
        /// A candidate with an app id is a duplicate on an app id hit, or on a name hit against a
        /// row that had no app id. A candidate without one matches on name against any row.
        /// </summary>
        public bool IsDuplicate(string platform, string? appId, string? name, string? edition = null)
        {
            var plat = NormPlatform(platform);
            // Without a platform there is no bucket to look in, so nothing counts as a duplicate.
            if (plat.Length == 0) return false;
            var aid = (appId ?? string.Empty).Trim();
            // edition participates in the name key so Wii vs Wii U rows on one platform never collide
            if (aid.Length > 0 && _appIdsByPlatform.TryGetValue(plat, out var aids) && aids.Contains(aid)) return true;
            // The edition suffix is derived from the untrimmed platform, as in Record, so both
            // sides build the same key.
            var nk = NameKey(name, platform, edition);
            if (nk.Length == 0) return false;
            // Two rows with different app ids but the same title are not duplicates, so the name
            // check is limited to app-id-less rows.
            if (aid.Length > 0)
            {
                return _appIdLessNamesByPlatform.TryGetValue(plat, out var lls) && lls.Contains(nk);
            }
            return _namesByPlatform.TryGetValue(plat, out var names) && names.Contains(nk);
        }

        /// <summary>Record a row added after the index was built, so later duplicate checks see it.</summary>
        public void Record(string? platform, string? appId, string? name, string? edition = null)
        {
            // Rows with a blank platform are never indexed, which matches IsDuplicate returning
            // false for them.
            var plat = NormPlatform(platform);
            if (plat.Length == 0) return;
            var aid = (appId ?? string.Empty).Trim();
            if (aid.Length > 0) SetFor(_appIdsByPlatform, plat).Add(aid);
            var nk = NameKey(name, platform, edition);
            if (nk.Length > 0)
            {
                SetFor(_namesByPlatform, plat).Add(nk);
                // Only rows with no app id join this set. A later candidate that carries an app id
                // can then match them by name without colliding with rows that have a different
                // id.
                if (aid.Length == 0) SetFor(_appIdLessNamesByPlatform, plat).Add(nk);
            }
        }

        /// <summary>
        /// Creates the per-platform set on first use. The sets compare case-insensitively, so names
        /// that differ only by case share one entry.
        /// </summary>
        private static HashSet<string> SetFor(Dictionary<string, HashSet<string>> map, string platform)
        {
            if (!map.TryGetValue(platform, out var set))
            {
                set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                map[platform] = set;
            }
            return set;
        }

        private static string NormPlatform(string? p) => (p ?? string.Empty).Trim();

        /// <summary>
        /// Blank or whitespace names give an empty key, and an empty key is never stored or
        /// matched.
        /// </summary>
        private static string NormName(string? n) =>
            string.IsNullOrWhiteSpace(n) ? string.Empty : GOGGameAdder.NormalizeGameName(n);

        /// <summary>Name part of the key: the normalized name plus the console edition suffix, so the same title on two consoles gets two index entries.</summary>
        private static string NameKey(string? n, string platform, string? edition)
        {
            var nm = NormName(n);
            // An empty name stays empty even when an edition is given, so an edition alone never
            // forms a key.
            return nm.Length == 0 ? nm : nm + ConsoleEditionGuard.NameKeySuffix(platform, edition);
        }

        /// <summary>
        /// True if the library already has a row on this platform that is the same game, by the rules of
        /// <see cref="FindSameGame"/>.
        /// </summary>
        public static bool ContainsSamePlatform(IEnumerable<GameData>? library, string? platform, string? appId, string? name, string? edition = null)
            => FindSameGame(library, platform, appId, name, null, edition) != null;

        /// <summary>
        /// The row already in the library for this platform that is the same game, or null. Matches by
        /// app id, Epic namespace/catalog pair, normalized name, loose name, then install folder.
        /// </summary>
        /// <returns>The matching row, or null if the library has none.</returns>
        public static GameData? FindSameGame(IEnumerable<GameData>? library, string? platform, string? appId, string? name, string? path, string? edition = null, string? epicNamespace = null, string? epicCatalogItemId = null)
        {
            if (library is null) return null;
            var plat = NormPlatform(platform);
            // A blank platform never matches, in the index and in the scan alike.
            if (plat.Length == 0) return null;
            var aid = (appId ?? string.Empty).Trim();
            var ens = (epicNamespace ?? string.Empty).Trim();
            var ecid = (epicCatalogItemId ?? string.Empty).Trim();
            var haveEpic = ens.Length > 0 && ecid.Length > 0;
            var normName = NormName(name);
            var looseName = GameMatchKey.Loose(name);
            var normPath = NormInstallFolder(path);
            var hasAppId = aid.Length > 0;
            // must match SOMETHING identifying, or the loose rules would treat every app-id-less library
            // row as the same game
            if (aid.Length == 0 && normName.Length == 0 && normPath.Length == 0) return null;

            // Fast path: identity index (same result as the scan below — it returns the first match in
            // library order). The scan still runs when the index can't answer.
            var index = LibraryMatchIndex.For(library);
            if (index is not null)
            {
                // The lookup answers only when usable is true. Otherwise, such as when the
                // collection raises no change events or the lookup throws, the scan below runs.
                var hit = index.Find(plat, aid, ens, ecid, normName, looseName, normPath, edition, out var usable);
                if (usable) return hit;
            }

            try
            {
                foreach (var x in library)
                {
                    if (x is null) continue;
                    // Platforms are compared trimmed and case-insensitive, the same rule Bucket
                    // applies in LibraryMatchIndex.
                    if (!string.Equals((x.Platform ?? string.Empty).Trim(), plat, StringComparison.OrdinalIgnoreCase)) continue;
                    // console-variant rule: Wii / Wii U (and GC / Wii copies) are NEVER the same game
                    // even when the platform tags coincide.
                    if (ConsoleEditionGuard.AreDifferentConsoles(plat, edition, x.Platform, x.EffectivePlatformEdition)) continue;

                    // On each row the checks run in this order: app id, Epic pair, name, loose
                    // name, folder. The first row in library order that passes any of them wins,
                    // not the best key overall.
                    if (aid.Length > 0 && !string.IsNullOrWhiteSpace(x.AppId) && string.Equals(x.AppId.Trim(), aid, StringComparison.OrdinalIgnoreCase)) return x;
                    if (haveEpic && string.Equals((x.EpicNamespace ?? string.Empty).Trim(), ens, StringComparison.OrdinalIgnoreCase)
                                && string.Equals((x.EpicCatalogItemId ?? string.Empty).Trim(), ecid, StringComparison.OrdinalIgnoreCase))
                        return x;
                    // NAME MATCH — only when the candidate or the library row has no app id.
                    if (normName.Length > 0
                        && (aid.Length == 0 || string.IsNullOrWhiteSpace(x.AppId))
                        && NormName(x.Name) == normName) return x;
                    // LOOSE NAME MATCH — same app id rule.
                    if (looseName.Length > 0
                        && (aid.Length == 0 || string.IsNullOrWhiteSpace(x.AppId))
                        && string.Equals(GameMatchKey.Loose(x.Name), looseName, StringComparison.Ordinal)) return x;
                    // INSTALL-FOLDER FALLBACK.
                    if (normPath.Length > 0 && !hasAppId
                        && string.IsNullOrWhiteSpace(x.AppId))
                    {
                        var xPath = NormInstallFolder(x.Path);
                        if (xPath.Length > 0 && xPath == normPath) return x;
                    }
                }
                // FOLDER, NOT-INSTALLED PASS (MUST run after the trusted pass above, never instead of it).
                if (normPath.Length > 0 && !hasAppId)
                {
                    // A second full pass, reached only when the first loop found nothing. It lets
                    // a folder match against rows with an app id, but only those not marked
                    // INSTALLED.
                    foreach (var x in library)
                    {
                        if (x is null) continue;
                        if (!string.Equals((x.Platform ?? string.Empty).Trim(), plat, StringComparison.OrdinalIgnoreCase)) continue;
                        if (ConsoleEditionGuard.AreDifferentConsoles(plat, edition, x.Platform, x.EffectivePlatformEdition)) continue;
                        if (string.Equals((x.Status ?? string.Empty).Trim(), "INSTALLED", StringComparison.OrdinalIgnoreCase)) continue;
                        var xPath = NormInstallFolder(x.Path);
                        if (xPath.Length > 0 && xPath == normPath) return x;
                    }
                }
            }
            catch { }
            // A collection changed during the loop, or any other exception, ends the search with
            // null.
            return null;
        }

        /// <summary>
        /// Normalize an install folder for duplicate-detection, delegating to the shared
        /// <see cref="InstallFolderKey"/>.
        /// </summary>
        private static string NormInstallFolder(string? p) => InstallFolderKey.For(p);
    }
}
