/*
 * Pulls owned games from each platform provider and adds the ones the library does not already
 * have. Each added game is sorted into either an announceable new title or a new copy of a title
 * already owned elsewhere. SyncAsync copies the library and history on the UI thread and seeds
 * lookup sets from them: platform+id keys, computed internal ids, package family names, normalized
 * per-platform names and cross-platform match keys. It then drains each provider, checking every
 * candidate against those sets before calling GamePersistenceService.AddGameAsync. Duplicates of
 * existing rows have their playtime merged through MergeExtraAccountPlaytime, and the window saves
 * once at the end if any merge changed something. The sets grow as candidates are handled, so
 * later providers in the same run see earlier results.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Services.Platform;

namespace EvmeRen.Services.GameAdding
{
    public sealed class OwnedGamesSyncService
    {
        private readonly MainWindow _mainWindow;
        /// <summary>
        /// Games persisted by SyncAsync whose match key was not yet known. Entries are appended on
        /// every sync and never cleared by this class, so callers see the adds of all runs on this
        /// instance.
        /// </summary>
        public List<GameData> LastAnnounceableAdds { get; } = new List<GameData>();
        /// <summary>
        /// Games persisted by SyncAsync whose match key was already known, each paired with the
        /// display labels of the platforms it was seen on. Like LastAnnounceableAdds, this is
        /// append-only here.
        /// </summary>
        public List<EvmeRen.Models.Platform.NewPlatformCopy> LastCrossPlatformAdds { get; } = new List<EvmeRen.Models.Platform.NewPlatformCopy>();

        public OwnedGamesSyncService(MainWindow mainWindow)
        {
            _mainWindow = mainWindow ?? throw new System.ArgumentNullException(nameof(mainWindow));
        }

        /// <summary>
        /// Reduces a title to a platform-neutral key made only of lowercase letters and digits. For
        /// example, "Forza Horizon 5 - Standard Edition" becomes "forza horizon 5   standard
        /// edition" once separators turn into spaces. Removing the noise phrase then leaves the key
        /// "forzahorizon5".
        /// </summary>
        public static string GameMatchKey(string name)
        {
            // An empty key means "no key", and every caller checks for it before a lookup, so
            // blank names never match each other.
            if (string.IsNullOrWhiteSpace(name)) return string.Empty;

            var s = name.ToLowerInvariant();

            s = s.Replace("™", " ").Replace("®", " ").Replace("©", " ");

            // Drops one bracketed span of (), [] or {} at a time, up to the first closing bracket
            // of any kind. For example, "halo (pc)" becomes "halo  ".
            s = System.Text.RegularExpressions.Regex.Replace(s, @"[\(\[\{][^\)\]\}]*[\)\]\}]", " ");

            // Separators become spaces so the \b word boundaries around the noise phrases can
            // match. For example, "Xbox Series X|S" turns into "xbox series x s".
            s = System.Text.RegularExpressions.Regex.Replace(s, @"[:_\-–—/\|]", " ");

            // Phrases are removed in array order and each is replaced by a space. Longer phrases
            // must therefore stay ahead of their shorter parts: if "windows 10" ran before
            // "windows 10 edition", the leftover "edition" would stay in the key.
            foreach (var noise in _matchKeyNoise)
                s = System.Text.RegularExpressions.Regex.Replace(s, @"\b" + System.Text.RegularExpressions.Regex.Escape(noise) + @"\b", " ", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // Spaces and all other symbols are dropped here, so spacing differences left by the
            // earlier replacements do not affect the key.
            var sb = new System.Text.StringBuilder(s.Length);
            foreach (var ch in s)
                if (char.IsLetterOrDigit(ch)) sb.Append(ch);

            return sb.ToString();
        }

        /// <summary>
        /// Returns only the games that AddGameAsync actually accepted during this call. status
        /// receives (platform, message), log receives diagnostic lines, and progress receives the
        /// fraction of providers finished so far.
        /// </summary>
        public async Task<List<GameData>> SyncAsync(
            IReadOnlyList<IPlatformGameProvider> providers,
            Action<string, string>? status = null,
            Action<string>? log = null,
            Action<double>? progress = null)
        {
            var added = new List<GameData>();
            // With no providers, nothing is read from the UI and an empty list is returned.
            if (providers == null || providers.Count == 0) return added;

            // The scope is held for the whole sync and disposed on return. It is null when no
            // service container or gate is available.
            using var readinessScope = App.Services?.GetService<OwnedGamesReadinessGate>()?.BeginOwnedAdding();

            // App ids per platform, seeded from library rows only. These become the dedup state
            // handed to each provider.
            var existingByPlatform = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            // "Platform|AppId" keys. This is the first and cheapest duplicate check for each
            // candidate.
            var existingPlatformAppKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var existingNamesByPlatform = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            var existingCanonicalIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var existingPfns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Ordinal comparison is enough here because GameMatchKey already lowercases.
            var existingMatchKeys = new HashSet<string>(StringComparer.Ordinal);
            // Display labels of the platforms each match key was seeded from. These are filled
            // only by SeedFrom, never by candidates added during the run.
            var existingPlatformsByMatchKey = new Dictionary<string, List<string>>(StringComparer.Ordinal);

            // History rows contribute only match keys and platform labels. The id, package and
            // name sets come from library rows only, so a game that appears only in history is
            // reported as a new copy rather than blocked.
            void SeedFrom(IEnumerable<GameData> source, bool isLibrary)
            {
                if (source == null) return;

                foreach (var g in source)
                {
                    if (g == null) continue;

                    if (!string.IsNullOrEmpty(g.Name))
                    {
                        var key = GameMatchKey(g.Name);
                        if (!string.IsNullOrEmpty(key))
                        {
                            existingMatchKeys.Add(key);
                            var platLabel = PlatformDisplayNameConverter.ToDisplayName(g.Platform);
                            if (!string.IsNullOrWhiteSpace(platLabel))
                            {
                                if (!existingPlatformsByMatchKey.TryGetValue(key, out var onPlats))
                                {
                                    onPlats = new List<string>();
                                    existingPlatformsByMatchKey[key] = onPlats;
                                }
                                var already = false;
                                foreach (var op in onPlats)
                                    if (string.Equals(op, platLabel, StringComparison.OrdinalIgnoreCase)) { already = true; break; }
                                // Labels are kept unique case-insensitively, so two library rows
                                // on one platform list it once.
                                if (!already) onPlats.Add(platLabel!);
                            }
                        }
                    }

                    if (!isLibrary) continue;

                    // A row whose internal id cannot be computed is skipped for this set only;
                    // seeding continues.
                    try
                    {
                        var cid = Economy.InternalIdHelper.ComputeInternalId(g);
                        if (!string.IsNullOrEmpty(cid)) existingCanonicalIds.Add(cid);
                    }
                    catch { }

                    if (!string.IsNullOrWhiteSpace(g.PackageFamilyName))
                        existingPfns.Add(g.PackageFamilyName.Trim());

                    if (!string.IsNullOrEmpty(g.Platform) && !string.IsNullOrEmpty(g.AppId))
                    {
                        if (!existingByPlatform.TryGetValue(g.Platform, out var ids))
                        {
                            ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            existingByPlatform[g.Platform] = ids;
                        }
                        ids.Add(g.AppId);

                        existingPlatformAppKeys.Add(g.Platform + "|" + g.AppId);
                    }

                    if (!string.IsNullOrEmpty(g.Platform) && !string.IsNullOrEmpty(g.Name))
                    {
                        var norm = GOGGameAdder.NormalizeGameName(g.Name);
                        // The same ConsoleEditionGuard suffix is appended to candidate names
                        // further down. Both sides must build the key the same way or
                        // same-platform name matches stop working.
                        if (!string.IsNullOrEmpty(norm)) norm += ConsoleEditionGuard.NameKeySuffix(g);
                        if (!string.IsNullOrEmpty(norm))
                        {
                            if (!existingNamesByPlatform.TryGetValue(g.Platform, out var names))
                            {
                                names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                existingNamesByPlatform[g.Platform] = names;
                            }
                            names.Add(norm);
                        }
                    }
                }
            }

            try
            {
                var librarySnapshot = new List<GameData>();
                var historySnapshot = new List<GameData>();

                // The collections are copied on the UI thread and all later lookups use the
                // copies. If the view model or its Games is null, the snapshots stay empty and no
                // provider gets seeded.
                _mainWindow.Dispatcher.Invoke(() =>
                {
                    var mvm = _mainWindow.ViewModel;
                    if (mvm?.Games == null) return;
                    librarySnapshot.AddRange(mvm.LibraryGames);
                    historySnapshot.AddRange(mvm.HistoricalGames);
                });

                SeedFrom(librarySnapshot, isLibrary: true);
                SeedFrom(historySnapshot, isLibrary: false);
            }
            catch { }

            var persistence = new GamePersistenceService(_mainWindow);
            var pointsService = new GameAddingPointsService();

            int totalToAdd = 0;
            int addedAllSoFar = 0;
            bool totalToAddIsReal = true;
            int mergedPlaytimeCount = 0;

            // Counts providers per platform name. A count above 1 marks that platform as
            // multi-account for the rest of the run.
            var providerCountByPlatform = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var provider in providers)
            {
                if (provider == null || string.IsNullOrWhiteSpace(provider.PlatformName)) continue;
                providerCountByPlatform.TryGetValue(provider.PlatformName, out var count);
                providerCountByPlatform[provider.PlatformName] = count + 1;
            }
            log?.Invoke("seed policy: " + string.Join(", ", providerCountByPlatform.Select(kv =>
                kv.Key + "=" + kv.Value + (kv.Value > 1 ? " provider(s) -> UNSEEDED (multi-account merge)" : " provider -> seeded (skips known games)"))));

            int providerIndex = 0;
            foreach (var provider in providers)
            {
                providerIndex++;
                // A null provider still advances progress, so the final call always reports
                // providerIndex equal to providers.Count.
                if (provider == null) { try { progress?.Invoke((double)providerIndex / providers.Count); } catch { } continue; }
                try
                {
                    status?.Invoke(provider.PlatformName, LocalizationManager.Tr("Checking for new games"));

                    bool platformHasMultipleAccounts = false;
                    try
                    {
                        platformHasMultipleAccounts = providerCountByPlatform.TryGetValue(provider.PlatformName, out var providerCount) && providerCount > 1;
                    }
                    catch { }

                    // Single-account platforms pass the known ids as AddedGameIds. Multi-account
                    // platforms pass them as MinimalOnlyGameIds, which the seed-policy log calls
                    // unseeded; anything returned for those platforms can then reach the playtime
                    // merge below. With no known ids, dedup stays null.
                    PlatformResumeState? dedup = null;
                    existingByPlatform.TryGetValue(provider.PlatformName, out var ids);
                    if (ids != null && ids.Count > 0)
                    {
                        if (!platformHasMultipleAccounts)
                        {
                            dedup = new PlatformResumeState
                            {
                                IsInProgress = true,
                                AddedGameIds = new List<string>(ids),
                                AddedCount = ids.Count
                            };
                        }
                        else
                        {
                            dedup = new PlatformResumeState
                            {
                                IsInProgress = true,
                                MinimalOnlyGameIds = new List<string>(ids)
                            };
                        }
                    }

                    var listInfo = await provider.FetchGameListAsync(dedup);
                    log?.Invoke($"{provider.PlatformName}: owned total={listInfo?.TotalGames ?? 0}, " +
                                $"complete={listInfo?.Complete ?? true}, storeReportedTotal={listInfo?.ReportedTotal ?? 0}, " +
                                $"seedSkip={dedup?.AddedGameIds.Count ?? 0}, remaining~={listInfo?.ToAdd ?? 0}");

                    // Once any provider is multi-account or unseeded, the running total stops
                    // being trusted for the rest of the run, and status falls back to showing only
                    // the count.
                    if (platformHasMultipleAccounts || dedup == null)
                        totalToAddIsReal = false;
                    else if (listInfo != null && listInfo.ToAdd > 0)
                        totalToAdd += listInfo.ToAdd;

                    int addedThisProvider = 0;
                    // The loop ends when GetNextGameAsync returns null or throws. Skipped results
                    // and results without data are passed over.
                    while (true)
                    {
                        GameAddResult? result;
                        try { result = await provider.GetNextGameAsync(); }
                        catch { break; }
                        if (result == null) break;
                        if (result.WasSkipped || result.GameData == null) continue;

                        // The provider's PlatformGameId is compared against AppId values seeded as
                        // "Platform|AppId".
                        var key = provider.PlatformName + "|" + result.PlatformGameId;
                        if (existingPlatformAppKeys.Contains(key))
                        {
                            if (MergeExtraAccountPlaytime(result.GameData)) mergedPlaytimeCount++;
                            continue;
                        }

                        string candidateCanon = string.Empty;
                        try { candidateCanon = Economy.InternalIdHelper.ComputeInternalId(result.GameData); }
                        catch { }
                        var candidatePfn = (result.GameData.PackageFamilyName ?? string.Empty).Trim();

                        // An internal-id or package-family match counts as the same game. Its key
                        // is recorded so a repeat hits the cheaper check at the top of the loop.
                        if ((!string.IsNullOrEmpty(candidateCanon) && existingCanonicalIds.Contains(candidateCanon))
                            || (!string.IsNullOrEmpty(candidatePfn) && existingPfns.Contains(candidatePfn)))
                        {
                            if (MergeExtraAccountPlaytime(result.GameData)) mergedPlaytimeCount++;
                            existingPlatformAppKeys.Add(key);
                            if (!string.IsNullOrEmpty(candidateCanon)) existingCanonicalIds.Add(candidateCanon);
                            if (!string.IsNullOrEmpty(candidatePfn)) existingPfns.Add(candidatePfn);
                            continue;
                        }

                        string norm = GOGGameAdder.NormalizeGameName(result.GameData.Name ?? string.Empty);
                        if (!string.IsNullOrEmpty(norm)) norm += ConsoleEditionGuard.NameKeySuffix(result.GameData);

                        string candidateMatchKey = GameMatchKey(result.GameData.Name ?? string.Empty);

                        // This is evaluated before the add, against keys seeded from library and
                        // history plus keys announced earlier in this run.
                        bool alreadyOwnedElsewhere = !string.IsNullOrEmpty(candidateMatchKey)
                                                     && existingMatchKeys.Contains(candidateMatchKey);

                        // A same-platform normalized-name match is treated like an id match:
                        // playtime is merged and nothing is added.
                        if (!string.IsNullOrEmpty(norm)
                            && existingNamesByPlatform.TryGetValue(provider.PlatformName, out var platNames)
                            && platNames.Contains(norm))
                        {
                            if (MergeExtraAccountPlaytime(result.GameData)) mergedPlaytimeCount++;
                            existingPlatformAppKeys.Add(key);
                            continue;
                        }

                        // A false result means the persistence layer refused the game. Every set,
                        // including the match key, is still updated so a repeat in this run is not
                        // retried or announced.
                        bool landed = await persistence.AddGameAsync(result.GameData, isFromImport: false);
                        if (!landed)
                        {
                            existingPlatformAppKeys.Add(key);
                            if (!string.IsNullOrEmpty(candidateCanon)) existingCanonicalIds.Add(candidateCanon);
                            if (!string.IsNullOrEmpty(candidatePfn)) existingPfns.Add(candidatePfn);
                            if (!string.IsNullOrEmpty(norm))
                            {
                                if (!existingNamesByPlatform.TryGetValue(provider.PlatformName, out var p))
                                {
                                    p = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                    existingNamesByPlatform[provider.PlatformName] = p;
                                }
                                p.Add(norm);
                            }
                            if (!string.IsNullOrEmpty(candidateMatchKey)) existingMatchKeys.Add(candidateMatchKey);
                            log?.Invoke($"{provider.PlatformName}: NO-OP \"{result.GameData.Name}\" (id={result.PlatformGameId})" +
                                        " — the add funnel rejected it (already in the library / folded into an existing row); NOT counted, NOT announced, NOT awarded");
                            continue;
                        }

                        // The accepted path records the same keys as the rejected path, except
                        // that the match key is added only when announcing.
                        existingPlatformAppKeys.Add(key);
                        if (!string.IsNullOrEmpty(candidateCanon)) existingCanonicalIds.Add(candidateCanon);
                        if (!string.IsNullOrEmpty(candidatePfn)) existingPfns.Add(candidatePfn);
                        if (!string.IsNullOrEmpty(norm))
                        {
                            if (!existingNamesByPlatform.TryGetValue(provider.PlatformName, out var p))
                            {
                                p = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                existingNamesByPlatform[provider.PlatformName] = p;
                            }
                            p.Add(norm);
                        }
                        added.Add(result.GameData);
                        // The first game with a given match key is announced. Later games with
                        // that key in the same run become cross-platform copies, because its key
                        // is added below.
                        if (!alreadyOwnedElsewhere)
                        {
                            LastAnnounceableAdds.Add(result.GameData);
                            if (!string.IsNullOrEmpty(candidateMatchKey)) existingMatchKeys.Add(candidateMatchKey);
                            log?.Invoke($"{provider.PlatformName}: ANNOUNCE \"{result.GameData.Name}\" (id={result.PlatformGameId}) — new to the whole library");
                        }
                        else
                        {
                            var alreadyOwnedOn = new List<string>();
                            // For a key first seen during this run, existingPlatformsByMatchKey
                            // has no entry. The list then stays empty and the log says "another
                            // platform". The arriving platform's own label is excluded.
                            if (!string.IsNullOrEmpty(candidateMatchKey) && existingPlatformsByMatchKey.TryGetValue(candidateMatchKey, out var priorPlatforms))
                            {
                                var arrivingLabel = EvmeRen.Helpers.PlatformDisplayNameConverter.ToDisplayName(provider.PlatformName);
                                foreach (var prior in priorPlatforms)
                                    if (!string.Equals(prior, arrivingLabel, StringComparison.OrdinalIgnoreCase))
                                        alreadyOwnedOn.Add(prior);
                            }
                            LastCrossPlatformAdds.Add(new EvmeRen.Models.Platform.NewPlatformCopy(result.GameData, alreadyOwnedOn));
                            log?.Invoke($"{provider.PlatformName}: NEW COPY \"{result.GameData.Name}\" (id={result.PlatformGameId}) — " +
                                        $"announced as a new copy; already owned on {(alreadyOwnedOn.Count > 0 ? string.Join(", ", alreadyOwnedOn) : "another platform")} " +
                                        $"(match key '{candidateMatchKey}')");
                        }
                        addedThisProvider++;
                        addedAllSoFar++;
                        // Points are awarded only for accepted games; every rejected or duplicate
                        // candidate has already continued.
                        await pointsService.AwardPointsForGameAsync(result.GameData, provider.PlatformName, result.PlatformGameId);

                        var addedName = result.GameData.Name ?? string.Empty;
                        // A name longer than 34 characters is cut to its first 33, trailing spaces
                        // are trimmed and "…" is appended. For example, a 40-character name shows
                        // as at most 34 characters.
                        if (addedName.Length > 34) addedName = addedName.Substring(0, 33).TrimEnd() + "…";

                        // The count-only format ignores the third argument, so the same argument
                        // list serves both formats.
                        status?.Invoke(provider.PlatformName, string.Format(
                            totalToAddIsReal && totalToAdd > 0
                                ? LocalizationManager.Tr("Adding {0}  ({1} of {2})")
                                : LocalizationManager.Tr("Adding {0}  ({1})"),
                            addedName, addedAllSoFar, totalToAdd));

                        log?.Invoke($"{provider.PlatformName}: ADDED \"{result.GameData.Name}\" (id={result.PlatformGameId})");

                        // Only accepted games wait the 40 ms; skipped and duplicate candidates go
                        // straight to the next result.
                        await Task.Delay(40);
                    }

                    log?.Invoke($"{provider.PlatformName}: done, added={addedThisProvider}");
                }
                catch (Exception ex)
                {
                    log?.Invoke(provider.PlatformName + ": ERROR " + ex.Message);
                }
                try { progress?.Invoke((double)providerIndex / providers.Count); } catch { }
            }

            // Merges change existing rows in place, so a save is requested only when at least one
            // merge reported a change. A failed save is swallowed.
            if (mergedPlaytimeCount > 0)
            {
                log?.Invoke($"combined playtime from another account into {mergedPlaytimeCount} existing row(s)");
                try
                {
                    // With ConfigureAwait(false), the return after this point may run off the UI
                    // thread.
                    await _mainWindow.SaveGamesAsync().ConfigureAwait(false);
                }
                catch { }
            }
            return added;
        }

        /// <summary>
        /// Looks up the existing row matching the candidate's identifiers on the UI thread, then
        /// lets PlaytimeAccountLedger fold the candidate's playtime into it. Returns true only when
        /// that merge reports a change. No matching row, or any exception, gives false.
        /// </summary>
        private bool MergeExtraAccountPlaytime(GameData? candidate)
        {
            if (candidate == null) return false;
            bool merged = false;
            try
            {
                _mainWindow.Dispatcher.Invoke(() =>
                {
                    var existing = LibraryDuplicateIndex.FindSameGame(
                        _mainWindow.ViewModel?.Games, candidate.Platform, candidate.AppId,
                        candidate.Name, candidate.Path,
                        candidate.EffectivePlatformEdition, candidate.EpicNamespace,
                        candidate.EpicCatalogItemId);
                    if (existing == null) return;
                    merged = EvmeRen.Services.Platform.PlaytimeAccountLedger.MergeDuplicateAccountCopy(existing, candidate);
                });
            }
            catch { }
            return merged;
        }
        /// <summary>
        /// Entries are written lowercase, with spaces where titles use separators, because matching
        /// happens after separators become spaces. For example, "xbox series x s" matches "Xbox
        /// Series X|S". Keep longer phrases ahead of shorter ones they contain.
        /// </summary>
        private static readonly string[] _matchKeyNoise = new[]
        {
            "windows edition", "windows 10 edition", "game preview",
            "xbox one edition", "xbox series x s", "xbox series x", "xbox series s", "xbox one", "for windows",
            "for xbox", "windows 10", "standard edition", "deluxe edition", "ultimate edition",
            "complete edition", "definitive edition", "goty edition", "game of the year edition",
            "anniversary edition", "remastered", "remaster", "campaign",
            "2024 edition", "2023 edition", "2025 edition", "pc edition", "console edition",
            "bedrock edition", "java edition"
        };
    }
}
