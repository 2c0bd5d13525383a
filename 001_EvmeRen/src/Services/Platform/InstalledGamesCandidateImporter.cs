/*
 * Decides, for each detected game folder candidate, whether to skip it, mark an existing owned
 * library row as installed, or build a new library entry. ProcessCandidateAsync first runs the
 * ignore-list filters, then tries an exact store-id lookup for the candidate's marker (Steam app
 * id, GOG id or Epic app name), then the name and path fallback in FindOwnedMatch. A hit goes to
 * FlipOwnedToInstalled, which edits the owned GameData in place; a miss goes to BuildNewGameAsync,
 * whose result is only returned in the outcome and never added to the passed list. Whether a new
 * row gets a store platform or the local "EvmeRen" platform depends on the optional sign-in
 * callback. All path comparisons go through NormalizePath, so case, separator style and trailing
 * separators don't affect a match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Models.Platform;
using EvmeRen.Services.Data;
using EvmeRen.Services.GameAdding;
using EvmeRen.Services.Profile;

namespace EvmeRen.Services.Platform
{
    /// <summary>
    /// Stateless apart from its three injected collaborators, so one instance can process many
    /// candidates in turn.
    /// </summary>
    public sealed class InstalledGamesCandidateImporter
    {
        /// <summary>
        /// Required (the constructor throws on null); it supplies the account display name, country
        /// and member-since text copied onto every local "EvmeRen" row.
        /// </summary>
        private readonly EvmeRenAccountStampProvider _stampProvider;
        /// <summary>
        /// Optional; when null, or when the GOG id is not positive, a signed-in GOG build skips the
        /// API call and produces a plain GOG row.
        /// </summary>
        private readonly GOGGameAdder? _gogAdder;
        /// <summary>
        /// Optional callback keyed by "GOG", "Epic" or "Steam"; when it is null every platform
        /// counts as signed out, so every new game is built as a local "EvmeRen" row.
        /// </summary>
        private readonly Func<string, bool>? _isSignedIn;

        public InstalledGamesCandidateImporter(
            EvmeRenAccountStampProvider stampProvider,
            GOGGameAdder? gogAdder = null,
            Func<string, bool>? isSignedIn = null)
        {
            _stampProvider = stampProvider ?? throw new ArgumentNullException(nameof(stampProvider));
            _gogAdder = gogAdder;
            _isSignedIn = isSignedIn;
        }

        /// <summary>
        /// Lowercase, backslash-delimited fragments tested against the lowercased exe path; a
        /// stored exe containing any of them is treated as a launcher or download artefact and
        /// replaced during a flip.
        /// </summary>
        private static readonly string[] LauncherDirFragments =
        {
            @"\gog galaxy\",
            @"\epic games\launcher\",
            @"\steamapps\downloading\",
            @"\steamapps\workshop\",
        };

        private bool IsSignedIn(string platform)
        {
            return _isSignedIn != null && _isSignedIn(platform);
        }

        /// <summary>
        /// Returns exactly one outcome per call with Action Skipped, Flipped or Added. The
        /// ignore-list and exe-signature checks run before the try block, so an exception from them
        /// reaches the caller instead of becoming a Skipped outcome.
        /// </summary>
        public async Task<CandidateImportOutcome> ProcessCandidateAsync(
            GamesFolderCandidate candidate,
            IReadOnlyList<GameData> ownedGames)
        {
            // The candidate is attached before any check, so even the null case reports what was
            // passed in.
            var outcome = new CandidateImportOutcome { Candidate = candidate };
            if (candidate == null)
            {
                outcome.Action = CandidateImportAction.Skipped;
                outcome.Reason = "null candidate";
                return outcome;
            }

            if (!candidate.IsConfirmedGame)
            {
                outcome.Action = CandidateImportAction.Skipped;
                outcome.Reason = "not a confirmed game";
                return outcome;
            }

            // The order of these filters decides which Reason text a caller sees when a candidate
            // fails more than one of them.
            if (ProcessIgnoreList.IsNonGameUtility(candidate.SteamAppId, candidate.DisplayName ?? candidate.Name, candidate.FolderPath))
            {
                outcome.Action = CandidateImportAction.Skipped;
                outcome.Reason = "non-game utility";
                return outcome;
            }

            if (ProcessIgnoreList.IsNonGameByName(candidate.DisplayName ?? candidate.Name))
            {
                outcome.Action = CandidateImportAction.Skipped;
                outcome.Reason = "non-game store entry";
                return outcome;
            }

            // Staff non-game list lookup by Steam app id.
            if (ProcessIgnoreList.IsNonGameByStoreId("steam", candidate.SteamAppId))
            {
                outcome.Action = CandidateImportAction.Skipped;
                outcome.Reason = "staff ruled not a game";
                return outcome;
            }

            // Staff non-game list lookup by the version-info signature
            // (product / company) of the chosen exe.
            if (!string.IsNullOrWhiteSpace(candidate.BestExePath))
            {
                // The version-info signature is read only when a best exe exists; a file without a
                // signature passes this filter.
                var scannedIdentity = ExeIdentitySignature.ReadFrom(candidate.BestExePath);
                if (scannedIdentity.HasSignature
                    && ProcessIgnoreList.IsNonGameBySignature(scannedIdentity.NormalizedProduct, scannedIdentity.NormalizedCompany))
                {
                    outcome.Action = CandidateImportAction.Skipped;
                    outcome.Reason = "staff ruled not a game";
                    return outcome;
                }
            }

            try
            {
                // A candidate carries a single marker, so at most one of the three exact lookups
                // below runs; their "match == null" guards only keep the chain uniform.
                GameData? match = null;

                // 1. Exact appId match for platforms with stable IDs.
                if (candidate.Marker == GamesFolderMarker.Steam
                    && !string.IsNullOrWhiteSpace(candidate.SteamAppId))
                {
                    match = FindOwnedByAppId(candidate.SteamAppId, ownedGames);
                }
                if (match == null
                    && candidate.Marker == GamesFolderMarker.Gog
                    && candidate.GogGameId > 0)
                {
                    match = FindOwnedByGogId(candidate.GogGameId, ownedGames);
                }
                if (match == null
                    && candidate.Marker == GamesFolderMarker.Epic
                    && !string.IsNullOrWhiteSpace(candidate.EpicAppName))
                {
                    match = FindOwnedEpicByAppName(candidate.EpicAppName, ownedGames);
                }

                // 2. Fuzzy title / folder fallback.
                if (match == null)
                {
                    // Runs for every marker, including candidates with no store marker or whose
                    // store id found nothing.
                    match = FindOwnedMatch(candidate, ownedGames);
                }

                if (match != null)
                {
                    // Flipped is reported even when no field differed; Changed tells the caller
                    // whether the row was actually edited and needs saving.
                    bool changed = FlipOwnedToInstalled(match, candidate);
                    outcome.Action = CandidateImportAction.Flipped;
                    outcome.Game = match;
                    outcome.Changed = changed;
                    return outcome;
                }

                // The new row is handed back in the outcome only; persisting it or adding it to
                // the library is left to the caller.
                var built = await BuildNewGameAsync(candidate).ConfigureAwait(false);
                if (built == null)
                {
                    outcome.Action = CandidateImportAction.Skipped;
                    outcome.Reason = "build returned null";
                    return outcome;
                }

                outcome.Action = CandidateImportAction.Added;
                outcome.Game = built;
                return outcome;
            }
            catch (Exception ex)
            {
                // Any failure while matching, flipping or building becomes a Skipped outcome
                // carrying the exception message.
                outcome.Action = CandidateImportAction.Skipped;
                outcome.Reason = "exception: " + ex.Message;
                return outcome;
            }
        }

        /// <summary>
        /// Two passes over ownedGames in list order. The first returns the first row whose
        /// normalized name equals a candidate name key or whose path or exe is related to the
        /// candidate folder or exe; name and path are tested per row, so an earlier row matching by
        /// path beats a later row matching by name. Only if nothing matches does the loose-key pass
        /// run.
        /// </summary>
        public GameData? FindOwnedMatch(
            GamesFolderCandidate candidate,
            IReadOnlyList<GameData> ownedGames)
        {
            if (candidate == null || ownedGames == null || ownedGames.Count == 0)
            {
                return null;
            }

            // Up to three title keys from DisplayName, Name and MatchedTitle; identical keys
            // collapse in the set and compare ordinally.
            var nameKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var raw in new[] { candidate.DisplayName, candidate.Name, candidate.MatchedTitle })
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                var key = GOGGameAdder.NormalizeGameName(raw);
                if (!string.IsNullOrWhiteSpace(key)) nameKeys.Add(key);
            }

            // Candidate folder and best exe, normalized, with blanks removed; either may be
            // absent.
            var folderKeys = new[] { candidate.FolderPath, candidate.BestExePath }
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(NormalizePath)
                .Where(p => p.Length > 0)
                .ToArray();

            foreach (var owned in ownedGames)
            {
                if (owned == null) continue;

                if (nameKeys.Count > 0 && !string.IsNullOrWhiteSpace(owned.Name))
                {
                    var key = GOGGameAdder.NormalizeGameName(owned.Name);
                    if (!string.IsNullOrWhiteSpace(key) && nameKeys.Contains(key))
                    {
                        return owned;
                    }
                }

                if (folderKeys.Length == 0) continue;
                foreach (var ownedPath in new[] { owned.Path, owned.PrimaryExecutablePath })
                {
                    if (string.IsNullOrWhiteSpace(ownedPath)) continue;
                    var ownedNorm = NormalizePath(ownedPath);
                    if (ownedNorm.Length == 0) continue;
                    foreach (var cp in folderKeys)
                    {
                        // Related means equal or one lies beneath the other, so candidate
                        // "d:\games\foo" matches an owned exe "d:\games\foo\bin\foo.exe".
                        if (PathsRelated(cp, ownedNorm))
                        {
                            return owned;
                        }
                    }
                }
            }

            // Loose matching fallback.
            var detectedPlatform = EvmeRen.Helpers.StoreInstallRoot.PlatformFor(candidate.FolderPath);
            var looseKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var raw in new[] { candidate.MatchedTitle, candidate.DisplayName, candidate.Name })
            {
                var key = EvmeRen.Helpers.GameMatchKey.Loose(raw);
                if (key.Length > 0) looseKeys.Add(key);
            }
            if (looseKeys.Count > 0)
            {
                GameData? firstMatch = null;
                foreach (var owned in ownedGames)
                {
                    if (owned == null || string.IsNullOrWhiteSpace(owned.Name)) continue;
                    var ownedKey = EvmeRen.Helpers.GameMatchKey.Loose(owned.Name);
                    if (ownedKey.Length == 0 || !looseKeys.Contains(ownedKey)) continue;

                    // A loose hit whose trimmed Platform equals the detected platform (ignoring
                    // case) wins immediately.
                    if (detectedPlatform.Length > 0
                        && string.Equals(
                            (owned.Platform ?? string.Empty).Trim(),
                            detectedPlatform,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        return owned;
                    }
                    // Keeps the first loose hit in list order as a fallback for when no platform
                    // was detected.
                    firstMatch ??= owned;
                }
                // When a platform was detected but no loose hit is on that platform, null is
                // returned, so a Steam-folder candidate never loosely matches a GOG row; without a
                // detected platform the first loose hit is accepted.
                if (detectedPlatform.Length == 0) return firstMatch;
                return null;
            }

            return null;
        }

        // Every owned row related to a detected folder. Unlike FindOwnedMatch
        // (first match only), this returns ALL rows related by name or path.
        public List<GameData> FindAllOwnedMatches(
            GamesFolderCandidate candidate,
            IReadOnlyList<GameData> ownedGames)
        {
            // Uses the same name keys and path relatedness as FindOwnedMatch's first pass but has
            // no loose-key pass, so rows that only match loosely are not returned. Rows keep list
            // order and each appears at most once.
            var matches = new List<GameData>();
            if (candidate == null || ownedGames == null || ownedGames.Count == 0)
            {
                return matches;
            }

            var nameKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var raw in new[] { candidate.DisplayName, candidate.Name, candidate.MatchedTitle })
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                var key = GOGGameAdder.NormalizeGameName(raw);
                if (!string.IsNullOrWhiteSpace(key)) nameKeys.Add(key);
            }

            var folderKeys = new[] { candidate.FolderPath, candidate.BestExePath }
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(NormalizePath)
                .Where(p => p.Length > 0)
                .ToArray();

            foreach (var owned in ownedGames)
            {
                if (owned == null) continue;

                bool related = false;
                if (nameKeys.Count > 0 && !string.IsNullOrWhiteSpace(owned.Name))
                {
                    var key = GOGGameAdder.NormalizeGameName(owned.Name);
                    if (!string.IsNullOrWhiteSpace(key) && nameKeys.Contains(key))
                    {
                        related = true;
                    }
                }

                if (!related && folderKeys.Length > 0)
                {
                    foreach (var ownedPath in new[] { owned.Path, owned.PrimaryExecutablePath })
                    {
                        if (string.IsNullOrWhiteSpace(ownedPath)) continue;
                        var ownedNorm = NormalizePath(ownedPath);
                        if (ownedNorm.Length == 0) continue;
                        // One related path is enough; the break stops checking the row's second
                        // path.
                        if (folderKeys.Any(cp => PathsRelated(cp, ownedNorm)))
                        {
                            related = true;
                            break;
                        }
                    }
                }

                if (related)
                {
                    matches.Add(owned);
                }
            }

            return matches;
        }

        // Exact store-appId match restricted to Steam rows.
        public GameData? FindOwnedByAppId(string? steamAppId, IReadOnlyList<GameData> ownedGames)
        {
            if (string.IsNullOrWhiteSpace(steamAppId) || ownedGames == null)
            {
                return null;
            }
            // AppId is compared trimmed and case-insensitively; a row qualifies as Steam through
            // either its IsSteamGame flag or a Platform of "Steam", and any other row is skipped
            // even if its AppId matches.
            var needle = steamAppId.Trim();
            foreach (var game in ownedGames)
            {
                if (game == null || string.IsNullOrWhiteSpace(game.AppId)) continue;
                if (!game.IsSteamGame && !string.Equals(game.Platform, "Steam", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (string.Equals(game.AppId.Trim(), needle, StringComparison.OrdinalIgnoreCase))
                {
                    return game;
                }
            }
            return null;
        }

        /// <summary>
        /// Matches rows whose Platform is "GOG" (ignoring case, untrimmed) and whose trimmed AppId
        /// equals the id's decimal text, so id 42 matches an AppId of " 42 ". Ids of zero or below
        /// never match.
        /// </summary>
        public GameData? FindOwnedByGogId(long gogGameId, IReadOnlyList<GameData> ownedGames)
        {
            if (gogGameId <= 0 || ownedGames == null)
            {
                return null;
            }
            var needle = gogGameId.ToString();
            foreach (var game in ownedGames)
            {
                if (game == null || string.IsNullOrWhiteSpace(game.AppId)) continue;
                if (!string.Equals(game.Platform, "GOG", StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(game.AppId.Trim(), needle, StringComparison.OrdinalIgnoreCase))
                {
                    return game;
                }
            }
            return null;
        }

        /// <summary>
        /// Same shape as the GOG lookup, but the needle is the trimmed Epic app name and only rows
        /// with Platform "Epic" are considered.
        /// </summary>
        public GameData? FindOwnedEpicByAppName(string? epicAppName, IReadOnlyList<GameData> ownedGames)
        {
            if (string.IsNullOrWhiteSpace(epicAppName) || ownedGames == null)
            {
                return null;
            }
            var needle = epicAppName.Trim();
            foreach (var game in ownedGames)
            {
                if (game == null || string.IsNullOrWhiteSpace(game.AppId)) continue;
                if (!string.Equals(game.Platform, "Epic", StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(game.AppId.Trim(), needle, StringComparison.OrdinalIgnoreCase))
                {
                    return game;
                }
            }
            return null;
        }

        /// <summary>
        /// Three independent updates, each able to set the returned flag: status, then folder path,
        /// then executable. Nothing is written when either argument is null.
        /// </summary>
        public bool FlipOwnedToInstalled(GameData owned, GamesFolderCandidate candidate)
        {
            if (owned == null || candidate == null) return false;

            bool changed = false;

            // Status-related edits happen only on a real transition, so re-flipping an already
            // installed row keeps its install date and history untouched.
            if (!string.Equals(owned.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase))
            {
                owned.Status = "INSTALLED";
                changed = true;

                // Record the install in the history store alongside the status flip.
                try { GameHistoryEventStore.RecordInstall(owned); } catch { }

                // Re-stamp the install date from the install folder's creation time
                // instead of keeping a stale one.
                string folder = string.IsNullOrWhiteSpace(candidate.FolderPath)
                    ? (owned.Path ?? string.Empty)
                    : candidate.FolderPath;
                // Uses the candidate folder, or the row's existing Path when the candidate has
                // none, to date the install.
                var (dateStr, timeStr) = ResolveInstallStamp(folder);
                owned.DateInstalled = dateStr;
                owned.TimeInstalled = timeStr;
                // A row coming back from a deletion loses its deletion date once it is installed
                // again.
                if (!string.IsNullOrEmpty(owned.DeletedOn))
                {
                    owned.DeletedOn = string.Empty;
                }
            }

            if (!string.IsNullOrWhiteSpace(candidate.FolderPath))
            {
                // Compared normalized, so a path differing only in case or trailing separator is
                // not replaced and does not count as a change.
                if (NormalizePath(owned.Path) != NormalizePath(candidate.FolderPath))
                {
                    owned.Path = candidate.FolderPath;
                    changed = true;
                }
            }

            if (!string.IsNullOrWhiteSpace(candidate.BestExePath))
            {
                // A stored exe is kept while it still exists, is not ignored, is not under a
                // launcher directory and lies inside the candidate folder; IsStoredExeValid skips
                // the inside-folder check when the candidate has no folder.
                if (!IsStoredExeValid(owned.PrimaryExecutablePath, candidate.FolderPath))
                {
                    // An invalid stored exe with the same normalized path as the best exe is left
                    // alone, so no change is reported for it.
                    if (NormalizePath(owned.PrimaryExecutablePath) != NormalizePath(candidate.BestExePath))
                    {
                        owned.PrimaryExecutablePath = candidate.BestExePath;
                        // Replaces the whole executable list with the single new exe rather than
                        // appending to it.
                        owned.ExecutablePaths = new List<string> { candidate.BestExePath };
                        owned.ExeConfirmed = true;
                        changed = true;
                    }
                }
            }

            return changed;
        }

        // Stamp the install date from the install folder's creation time, falling
        // back to "now" only when the folder has no usable creation time.
        private static (string Date, string Time) ResolveInstallStamp(string? folder)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
                {
                    // Directory.GetCreationTime returns local time; any creation time before year
                    // 2000 is treated as unusable and falls back to now.
                    var lastWrite = Directory.GetCreationTime(folder);
                    if (lastWrite.Year >= 2000)
                    {
                        // The custom format uses the current culture, so "/" becomes that
                        // culture's date separator; a creation time of 5 March 2021 14:07 gives
                        // "03/05/2021" and "14:07" with a slash separator.
                        return (lastWrite.ToString("MM/dd/yyyy"), lastWrite.ToString("HH:mm"));
                    }
                }
            }
            catch
            {
                // Falls through to "today" below.
            }

            var now = DateTime.Now;
            return (now.ToString("MM/dd/yyyy"), now.ToString("HH:mm"));
        }

        /// <summary>
        /// Dispatches on the candidate's marker. Signed-in GOG goes through the API builder,
        /// signed-in Epic gets a plain Epic row with no AppId, and signed-in Steam gets a Steam row
        /// carrying the app id. Signed-out stores get a local row that records the store as
        /// suspected, and unmarked candidates get a local row with no suspected store. Any
        /// exception returns null.
        /// </summary>
        public async Task<GameData?> BuildNewGameAsync(GamesFolderCandidate candidate)
        {
            if (candidate == null)
            {
                return null;
            }

            try
            {
                switch (candidate.Marker)
                {
                    case GamesFolderMarker.Gog:
                        if (IsSignedIn("GOG"))
                            return await BuildGogGameAsync(candidate).ConfigureAwait(false);
                        // A GOG id of 0 or below is recorded as an empty suspected id rather than
                        // "0".
                        return BuildEvmeRenGame(candidate, "GOG",
                            candidate.GogGameId > 0 ? candidate.GogGameId.ToString() : "");
                    case GamesFolderMarker.Epic:
                        if (IsSignedIn("Epic"))
                            return BuildSimplePlatformGame(candidate, "Epic");
                        return BuildEvmeRenGame(candidate, "Epic", "");
                    case GamesFolderMarker.Steam:
                        if (IsSignedIn("Steam"))
                            return BuildSteamGame(candidate);
                        return BuildEvmeRenGame(candidate, "Steam", candidate.SteamAppId ?? "");
                    default:
                        // No suspected platform is passed, so AddedAsLocalUnsigned and the
                        // suspected fields stay unset for these rows.
                        return BuildEvmeRenGame(candidate);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Prefers store metadata from the GOG API; a null result or any exception falls back to a
        /// plain GOG row built from the candidate alone.
        /// </summary>
        private async Task<GameData?> BuildGogGameAsync(GamesFolderCandidate candidate)
        {
            GameData? game = null;
            if (_gogAdder != null && candidate.GogGameId > 0)
            {
                try
                {
                    game = await _gogAdder.CreateGameDataFromGogApi(
                        candidate.GogGameId,
                        knownTitle: null,
                        knownStoreUrl: null,
                        isInstalled: true,
                        knownInstallDir: candidate.BestExePath,
                        apiHint: null).ConfigureAwait(false);
                }
                catch
                {
                    game = null;
                }
            }

            if (game == null)
            {
                return BuildSimplePlatformGame(candidate, "GOG");
            }

            // Whatever the API returned is forced to an installed, watched, scanner-added row, and
            // blank platform, path and action are filled from the candidate.
            game.AddedByInstalledScanner = true;
            if (string.IsNullOrWhiteSpace(game.Platform)) game.Platform = "GOG";
            if (!string.Equals(game.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase))
            {
                game.Status = "INSTALLED";
            }
            if (string.IsNullOrWhiteSpace(game.Path)) game.Path = candidate.FolderPath;
            if (string.IsNullOrWhiteSpace(game.Action)) game.Action = "PLAY";
            game.WatchEnabled = true;
            // The candidate exe is used only when the API row has no executables at all.
            if (game.ExecutablePaths.Count == 0 && !string.IsNullOrWhiteSpace(candidate.BestExePath))
            {
                SetExe(game, candidate.BestExePath);
            }

            // "N/A" counts as a missing install date; AddedTimestampUtc is reset only in this
            // branch, so an API row that already has a date keeps its own timestamp.
            if (string.IsNullOrWhiteSpace(game.DateInstalled)
                || string.Equals(game.DateInstalled, "N/A", StringComparison.OrdinalIgnoreCase))
            {
                game.DateInstalled = DateTime.Now.ToString("MM/dd/yyyy");
                game.AddedTimestampUtc = DateTime.UtcNow;
            }

            return game;
        }

        private GameData? BuildSteamGame(GamesFolderCandidate candidate)
        {
            var game = BuildSimplePlatformGame(candidate, "Steam");
            // BuildSimplePlatformGame never returns null, which the null-forgiving operator relies
            // on; a missing Steam id leaves AppId empty.
            game!.AppId = candidate.SteamAppId ?? "";
            game.IsSteamGame = true;
            return game;
        }

        /// <summary>
        /// Local entries use platform "EvmeRen" with the account stamp; the suspected store and id
        /// are kept so the entry can be tied to that store later.
        /// </summary>
        private GameData? BuildEvmeRenGame(GamesFolderCandidate candidate, string suspectedPlatform = "", string suspectedAppId = "")
        {
            var game = BuildSimplePlatformGame(candidate, "EvmeRen");
            // Unlike store rows, local rows prefer the matched title over the folder-derived
            // names.
            game.Name = FirstNonEmpty(candidate.MatchedTitle, candidate.DisplayName, candidate.Name);
            // The stamp is read on every build, so local rows pick up the account details current
            // at build time.
            var stamp = _stampProvider.GetStamp();
            game.PlatformUsername = stamp.DisplayName;
            game.PlatformCountry = stamp.CountryCode;
            game.PlatformFlag = stamp.CountryFlag;
            game.PlatformMemberSince = stamp.MemberSinceText;
            // The suspected fields and the unsigned flag are set only when a suspected store was
            // given.
            if (!string.IsNullOrWhiteSpace(suspectedPlatform))
            {
                game.LocalSuspectedPlatform = suspectedPlatform.Trim();
                game.LocalSuspectedAppId = (suspectedAppId ?? string.Empty).Trim();
                game.AddedAsLocalUnsigned = true;
            }
            return game;
        }

        /// <summary>
        /// Baseline for every new row: installed, watched, scanner-added, dated from the current
        /// clock rather than the folder's creation time, named from trimmed DisplayName then Name,
        /// or "" when both are blank.
        /// </summary>
        private static GameData BuildSimplePlatformGame(GamesFolderCandidate candidate, string platform)
        {
            var game = new GameData
            {
                Name = FirstNonEmpty(candidate.DisplayName, candidate.Name),
                Platform = platform,
                Status = "INSTALLED",
                Path = candidate.FolderPath,
                Action = "PLAY",
                WatchEnabled = true,
                DateInstalled = DateTime.Now.ToString("MM/dd/yyyy"),
                AddedTimestampUtc = DateTime.UtcNow,
                AddedByInstalledScanner = true,
            };
            SetExe(game, candidate.BestExePath);
            return game;
        }

        /// <summary>
        /// A blank exe leaves all executable fields at their defaults; otherwise the exe becomes
        /// both the primary path and the only list entry, marked confirmed.
        /// </summary>
        private static void SetExe(GameData g, string bestExePath)
        {
            if (string.IsNullOrWhiteSpace(bestExePath)) return;
            g.PrimaryExecutablePath = bestExePath;
            g.ExecutablePaths = new List<string> { bestExePath };
            g.ExeConfirmed = true;
        }

        /// <summary>
        /// All four checks must pass; an exception from File.Exists counts as invalid rather than
        /// propagating.
        /// </summary>
        private static bool IsStoredExeValid(string? storedExe, string? folderPath)
        {
            if (string.IsNullOrWhiteSpace(storedExe)) return false;
            try { if (!File.Exists(storedExe)) return false; } catch { return false; }
            if (ProcessIgnoreList.ShouldIgnore(storedExe)) return false;
            if (IsUnderLauncherDir(storedExe)) return false;
            if (!string.IsNullOrWhiteSpace(folderPath) && !IsInsideFolder(storedExe, folderPath)) return false;
            return true;
        }

        private static bool IsUnderLauncherDir(string exePath)
        {
            if (string.IsNullOrWhiteSpace(exePath)) return false;
            var lower = exePath.ToLowerInvariant();
            // Plain substring match on the lowercased path, so a fragment anywhere in the path
            // counts.
            foreach (var frag in LauncherDirFragments) if (lower.Contains(frag)) return true;
            return false;
        }

        private static bool IsInsideFolder(string path, string folder)
        {
            var ep = NormalizePath(path);
            var ef = NormalizePath(folder);
            if (ep.Length == 0 || ef.Length == 0) return false;
            // Requires equality or a separator right after the folder prefix, so
            // "c:\games\foo2\a.exe" is not inside "c:\games\foo".
            return ep == ef || ep.StartsWith(ef + Path.DirectorySeparatorChar, StringComparison.Ordinal);
        }

        /// <summary>
        /// Symmetric ancestor-or-equal test on already normalized paths; empty input is never
        /// related to anything.
        /// </summary>
        private static bool PathsRelated(string a, string b)
        {
            if (a.Length == 0 || b.Length == 0) return false;
            if (a == b) return true;
            var c = Path.DirectorySeparatorChar;
            return a.StartsWith(b + c, StringComparison.Ordinal)
                || b.StartsWith(a + c, StringComparison.Ordinal);
        }

        /// <summary>
        /// GetFullPath resolves relative segments against the current directory; if it throws, the
        /// trimmed input is used. Separators are unified, trailing ones removed and the result
        /// lowercased, so "C:/Games/Foo/" becomes "c:\games\foo" on Windows and a root such as
        /// "C:\" becomes "c:".
        /// </summary>
        private static string NormalizePath(string? p)
        {
            if (string.IsNullOrWhiteSpace(p)) return "";
            string full;
            try { full = Path.GetFullPath(p); }
            catch { full = p.Trim(); }
            full = full.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
            full = full.TrimEnd(Path.DirectorySeparatorChar);
            return full.ToLowerInvariant();
        }

        /// <summary>
        /// Returns the first value that is not null or whitespace, trimmed, or "" when none
        /// qualifies.
        /// </summary>
        private static string FirstNonEmpty(params string?[] values)
        {
            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
            }
            return "";
        }
    }
}
