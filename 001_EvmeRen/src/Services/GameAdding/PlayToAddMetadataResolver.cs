/*
 * Decides whether an unmatched executable is a game and, if it is, resolves its name, metadata and
 * a locally saved cover image. ResolveAsync builds up to three search titles: the window title,
 * the PE product name or description, and the split exe stem. It rejects executables whose version
 * info names a known non-game application. It then tries each title against the Steam store
 * search, gated by token-overlap name matching and a type, category and genre check. If no title
 * resolves there, it tries IGDB. A result is only returned once a cover URL, from the source or
 * from SteamGridDB, has been downloaded to disk.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models;
using EvmeRen.Models.Playtime;
using EvmeRen.Services.Core;
using EvmeRen.Services.Platform;

namespace EvmeRen.Services.GameAdding
{
    public sealed class PlayToAddMetadataResolver
    {
        /// <summary>
        /// A single static client with a 20-second timeout, shared by every cover download across
        /// all calls.
        /// </summary>
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

        /// <summary>
        /// Matched with ordinal Contains against version-info text that has already been
        /// lowercased, so entries must stay lowercase. They match as substrings anywhere in that
        /// text.
        /// </summary>
        private static readonly string[] ApplicationDescriptorTokens = new[]
        {
            "voice changer", "soundboard", "screen recorder", "screen capture", "screen sharing",
            "web browser", "chat bot", "chatbot", "streaming bot", "twitch bot", "chat client", "email client",
            "mail client", "instant messenger", "password manager", "antivirus", "vpn client",
            "torrent client", "download manager", "remote desktop", "remote access", "virtual machine",
            "wallpaper engine", "photo editor", "video editor", "image viewer", "pdf reader", "pdf editor",
            "file manager", "backup software", "disk cleaner", "crypto wallet", "cryptocurrency",
            "word processor", "spreadsheet", "presentation software", "text editor", "code editor",
            "media player", "music player", "vtuber", "web conferencing", "video conferencing",
            "note-taking", "note taking", "broadcast software", "streaming software", "system monitor",
            "hardware monitor", "overclocking", "rgb lighting", "controller mapper", "cloud storage",
            "file sync",
        };

        /// <summary>
        /// Minimum NameScore accepted on both paths. For example, "hollow knight" against "hollow
        /// knight silksong" scores 2/3 ≈ 0.67 and passes, while a single shared token out of three
        /// scores 0.33 and fails.
        /// </summary>
        private const double NameMatchThreshold = 0.6;

        public async Task<PlayToAddResolveResult> ResolveAsync(UnmatchedGameCandidate candidate, CancellationToken ct = default)
        {
            try
            {
                // A missing exe path is reported as LookupFailed rather than NotAGame, because
                // nothing was examined.
                if (candidate == null || string.IsNullOrWhiteSpace(candidate.ExePath))
                    return new PlayToAddResolveResult(null, PlayToAddResolveOutcome.LookupFailed);

                // Titles keep DeriveSearchTitles order (window title first). Entries shorter than
                // two characters after trimming are dropped.
                var titles = DeriveSearchTitles(candidate)
                    .Where(t => !string.IsNullOrWhiteSpace(t) && t.Trim().Length >= 2)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // With no usable title there is nothing to search, so the candidate is classified
                // as not a game.
                if (titles.Count == 0)
                {
                    return new PlayToAddResolveResult(null, PlayToAddResolveOutcome.NotAGame);
                }

                // Reads the exe's version info again; the matched token returned through out is
                // discarded here.
                if (LooksLikeApplication(candidate, out _))
                {
                    return new PlayToAddResolveResult(null, PlayToAddResolveOutcome.NotAGame);
                }

                // Set only when a Steam search or metadata fetch returns without throwing. At the
                // end it separates NoMatch (a Steam query ran) from LookupFailed.
                bool anyQueryOk = false;

                // ---- Steam path with confidence gating + SteamGridDB art fallback ----
                var steam = App.Services?.GetService<EvmeRen.Services.GameAdding.Search.SteamStoreSearchService>();
                // When the Steam search service is not registered, the loop is skipped and only
                // the IGDB path runs.
                if (steam != null)
                {
                    foreach (var title in titles)
                    {
                        // Cancellation is reported as LookupFailed instead of throwing an
                        // OperationCanceledException.
                        if (ct.IsCancellationRequested)
                            return new PlayToAddResolveResult(null, PlayToAddResolveOutcome.LookupFailed);

                        System.Collections.Generic.IReadOnlyList<GameSearchHit>? hits = null;
                        // Any search exception, cancellation included, is swallowed and treated as
                        // no hits, so the next title is tried.
                        try
                        {
                            hits = await steam.SearchAsync(title, ct).ConfigureAwait(false);
                            anyQueryOk = true;
                        }
                        catch { hits = null; }
                        if (hits == null || hits.Count == 0) continue;

                        // The hit needs a score of at least 0.6 and an ExternalId, because that id
                        // drives the metadata fetch and becomes SteamAppId.
                        var best = SelectBestHit(title, hits, out var bestScore);
                        if (best == null || bestScore < NameMatchThreshold || string.IsNullOrEmpty(best.ExternalId))
                            continue;

                        GameMetadataResult? meta = null;
                        try
                        {
                            meta = await steam.FetchMetadataAsync(best.ExternalId, ct).ConfigureAwait(false);
                            anyQueryOk = true;
                        }
                        catch { meta = null; }

                        // Metadata that cannot be fetched, or that fails the type, category or
                        // genre gate, moves on to the next title.
                        if (meta == null || !IsConfidentGame(meta)) continue;

                        // Prefers the store's metadata name and falls back to the search hit's
                        // name; this name is also used for the SteamGridDB lookup below.
                        var name = !string.IsNullOrWhiteSpace(meta.Name) ? meta.Name : best.Name;

                        // Steam cover, then SteamGridDB fallback, else reject.
                        string? coverUrl = meta.CoverImageUrl;
                        // Cover order is the metadata cover, then the search thumbnail, then
                        // SteamGridDB. A title with no art is rejected.
                        if (string.IsNullOrWhiteSpace(coverUrl)) coverUrl = best.ThumbnailUrl;
                        if (string.IsNullOrWhiteSpace(coverUrl))
                            coverUrl = await SteamGridCoverAsync(name).ConfigureAwait(false);
                        if (string.IsNullOrWhiteSpace(coverUrl)) continue; // no art -> try next title

                        // The download is keyed by exe path, so resolving the same executable
                        // again overwrites the same file.
                        var coverLocal = await DownloadCoverAsync(coverUrl!, candidate.ExePath, ct).ConfigureAwait(false);
                        // A failed or too-small download also skips to the next title, even when
                        // the metadata matched.
                        if (string.IsNullOrWhiteSpace(coverLocal)) continue;

                        // Null text fields become empty strings, and ReleaseYear is 0 when no
                        // release date is known.
                        var g = new PlayToAddResolvedGame
                        {
                            ExePath = candidate.ExePath,
                            ResolvedName = name,
                            CoverLocalPath = coverLocal,
                            Developer = meta.Developer ?? string.Empty,
                            Publisher = meta.Publisher ?? string.Empty,
                            Genre = meta.Genre ?? string.Empty,
                            ReleaseYear = meta.ReleaseDate?.Year ?? 0,
                            Description = meta.Description ?? string.Empty,
                            SteamAppId = best.ExternalId,
                        };
                        return new PlayToAddResolveResult(g, PlayToAddResolveOutcome.Resolved);
                    }
                }

                // ---- IGDB-metadata path + SteamGridDB art ----
                foreach (var title in titles)
                {
                    // Same cancellation handling as the Steam loop: LookupFailed, no exception.
                    if (ct.IsCancellationRequested)
                        return new PlayToAddResolveResult(null, PlayToAddResolveOutcome.LookupFailed);

                    (bool ok, string name, string cover, string developer, string detail, string genre, int year, string summary) ig;
                    // IGDB exceptions skip only this title, and this path never sets anyQueryOk.
                    try { ig = await MetadataService.TryIdentifyIgdbGameAsync(title, ct).ConfigureAwait(false); }
                    catch { continue; }
                    if (!ig.ok || string.IsNullOrWhiteSpace(ig.name)) continue;

                    // Require the returned name to actually resemble the title so a
                    // fuzzy-weighted IGDB search can't attach unrelated cover art.
                    if (NameScore(title, ig.name) < NameMatchThreshold) continue;

                    // Uses the IGDB cover URL if present; otherwise SteamGridDB is searched by the
                    // IGDB name rather than the derived title.
                    string? coverUrl = ig.cover;
                    if (string.IsNullOrWhiteSpace(coverUrl))
                        coverUrl = await SteamGridCoverAsync(ig.name).ConfigureAwait(false);
                    if (string.IsNullOrWhiteSpace(coverUrl)) continue;

                    var coverLocal = await DownloadCoverAsync(coverUrl!, candidate.ExePath, ct).ConfigureAwait(false);
                    if (string.IsNullOrWhiteSpace(coverLocal)) continue;

                    // Publisher is empty and SteamAppId is null because the IGDB tuple carries
                    // neither value.
                    var g = new PlayToAddResolvedGame
                    {
                        ExePath = candidate.ExePath,
                        ResolvedName = ig.name,
                        CoverLocalPath = coverLocal,
                        Developer = ig.developer ?? string.Empty,
                        Publisher = string.Empty,
                        Genre = ig.genre ?? string.Empty,
                        ReleaseYear = ig.year,
                        Description = ig.summary ?? string.Empty,
                        SteamAppId = null,
                    };
                    return new PlayToAddResolveResult(g, PlayToAddResolveOutcome.Resolved);
                }

                // Reached when every title on both paths failed. It yields NoMatch if at least one
                // Steam query ran cleanly, otherwise LookupFailed.
                return new PlayToAddResolveResult(null, anyQueryOk ? PlayToAddResolveOutcome.NoMatch : PlayToAddResolveOutcome.LookupFailed);
            }
            catch
            {
                // Any exception not caught inside the loops, such as one from reading version info
                // during title derivation, becomes LookupFailed.
                return new PlayToAddResolveResult(null, PlayToAddResolveOutcome.LookupFailed);
            }
        }

        // ===================== title derivation =====================

        // Best-scoring candidate by token-set overlap; null if none scores above zero.
        private static GameSearchHit? SelectBestHit(string title, System.Collections.Generic.IReadOnlyList<GameSearchHit> hits, out double bestScore)
        {
            // The strict greater-than comparison means ties keep the earliest hit. Hits that share
            // no token never replace the initial score of 0, so null is returned.
            GameSearchHit? best = null;
            bestScore = 0;
            var t = Tokenize(title);
            // A title with no tokens left after stop-word and single-character filtering cannot
            // match anything.
            if (t.Count == 0) return null;
            foreach (var h in hits)
            {
                // Null or unnamed hits are skipped rather than scored.
                if (h == null || string.IsNullOrWhiteSpace(h.Name)) continue;
                var s = NameScore(t, Tokenize(h.Name));
                if (s > bestScore) { bestScore = s; best = h; }
            }
            return best;
        }

        // True if any PE version-info string matches a well-known non-game app
        // descriptor (e.g. "voice changer", "soundboard").
        private static bool LooksLikeApplication(UnmatchedGameCandidate c, out string signal)
        {
            signal = string.Empty;
            try
            {
                if (c == null || string.IsNullOrWhiteSpace(c.ExePath)) return false;
                var fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(c.ExePath);
                // The five fields are joined with " | " and lowercased so the lowercase descriptor
                // tokens match regardless of case. No token contains "|", so a token cannot match
                // across two fields.
                string blob = ((fvi.FileDescription ?? string.Empty) + " | "
                             + (fvi.ProductName ?? string.Empty) + " | "
                             + (fvi.Comments ?? string.Empty) + " | "
                             + (fvi.CompanyName ?? string.Empty) + " | "
                             + (fvi.LegalCopyright ?? string.Empty)).ToLowerInvariant();
                if (string.IsNullOrWhiteSpace(blob)) return false;
                // Tokens are tried in array order, and the first match becomes the signal.
                foreach (var token in ApplicationDescriptorTokens)
                {
                    if (blob.Contains(token, StringComparison.Ordinal))
                    {
                        signal = token;
                        return true;
                    }
                }
            }
            catch { }
            // An unreadable file or a missing version resource ends up here and is treated as not
            // an application.
            return false;
        }

        /// <summary>
        /// A lazy iterator: each title is produced only when enumerated. The case-insensitive seen
        /// set stops the same cleaned text from being yielded twice.
        /// </summary>
        private static IEnumerable<string> DeriveSearchTitles(UnmatchedGameCandidate c)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // 1) accurate currently-focused window title
            var wt = CleanTitle(c.WindowTitle);
            // The window title goes first, so it is searched before any PE-derived name.
            if (!string.IsNullOrWhiteSpace(wt) && seen.Add(wt)) yield return wt;

            // 2) PE metadata product / file description
            string product = string.Empty;
            try
            {
                // FileDescription is used only when ProductName cleans to an empty string.
                var fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(c.ExePath);
                product = CleanTitle(fvi.ProductName ?? string.Empty);
                if (string.IsNullOrWhiteSpace(product)) product = CleanTitle(fvi.FileDescription ?? string.Empty);
            }
            catch { product = string.Empty; }
            if (!string.IsNullOrWhiteSpace(product) && seen.Add(product)) yield return product;

            // 3) cleaned exe stem (lowest priority but very tolerant of noise)
            string stem;
            // For example, "HollowKnight.exe" gives the stem "HollowKnight", which SplitCamel
            // turns into "Hollow Knight".
            try { stem = CleanTitle(SplitCamel(Path.GetFileNameWithoutExtension(c.ExePath))); }
            catch { stem = string.Empty; }
            if (!string.IsNullOrWhiteSpace(stem) && seen.Add(stem)) yield return stem;
        }

        // Strip noise: trim, remove store/marketing suffixes after common separators, drop trademark marks.
        private static string CleanTitle(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
            string s = raw.Trim();
            // cut off at common window-title separators, but only keep the leading portion when it
            // still looks like a real title vs. version/lang tags (length threshold guards us).
            int cut = new[] { s.IndexOf(" - ", StringComparison.Ordinal), s.IndexOf(" | ", StringComparison.Ordinal), s.IndexOf(" :: ", StringComparison.Ordinal) }
                .Where(i => i > 2).DefaultIfEmpty(-1).Min();
            if (cut > 2) s = s.Substring(0, cut);
            // Trademark marks are removed after the cut, so they do not affect where the title is
            // cut.
            s = s.Replace("™", "").Replace("®", "").Trim();
            return s;
        }

        // Turn "xg_clash", "XGClash.Game", "Clash-BETA" into "xg clash", "XGClash Game", "Clash BETA".
        private static string SplitCamel(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
            var sb = new StringBuilder(raw.Length + 8);
            for (int i = 0; i < raw.Length; i++)
            {
                char ch = raw[i];
                // Underscores, hyphens and dots become spaces.
                if (ch == '_' || ch == '-' || ch == '.') { sb.Append(' '); continue; }
                // A space is inserted only before an uppercase letter that follows a lowercase
                // letter or a digit. "XGClash" stays whole, while "Level2Boss" becomes "Level2
                // Boss".
                if (i > 0 && char.IsUpper(ch) && (char.IsLower(raw[i - 1]) || char.IsDigit(raw[i - 1])))
                    sb.Append(' ');
                sb.Append(ch);
            }
            // Trim removes spaces created by leading or trailing separators.
            return sb.ToString().Trim();
        }

        // ===================== name matching =====================

        private static double NameScore(string a, string b) => NameScore(Tokenize(a), Tokenize(b));

        // Containment score: shared tokens / larger-set tokens, symmetric enough for name sanity.
        private static double NameScore(HashSet<string> a, HashSet<string> b)
        {
            // Empty token sets score 0 rather than dividing by zero.
            if (a == null || b == null || a.Count == 0 || b.Count == 0) return 0;
            int shared = a.Count(t => b.Contains(t));
            if (shared == 0) return 0;
            // Dividing by the larger set keeps the score symmetric and penalises extra words:
            // {hollow, knight} against {hollow, knight, silksong} gives 2 / 3.
            return (double)shared / Math.Max(a.Count, b.Count);
        }

        // Lowercase alnum tokens, drop small stop-words and editions. Single chars are noise.
        private static HashSet<string> Tokenize(string s)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(s)) return set;
            var sb = new StringBuilder();
            foreach (char ch in s)
            {
                // Letters and digits are lowercased into the current token, and any other
                // character ends it. "The Witcher 3: Wild Hunt" yields {witcher, wild, hunt},
                // because "the" is a stop word and "3" is a single character.
                if (char.IsLetterOrDigit(ch)) sb.Append(char.ToLowerInvariant(ch));
                else if (sb.Length > 0) { AddToken(set, sb.ToString()); sb.Clear(); }
            }
            // Flushes the final token when the string ends on a letter or digit.
            if (sb.Length > 0) AddToken(set, sb.ToString());
            return set;
        }

        /// <summary>
        /// Edition and article words are dropped so that, for example, a "Deluxe Edition" store
        /// name still scores fully against a plain title.
        /// </summary>
        private static readonly HashSet<string> Stop = new(StringComparer.OrdinalIgnoreCase)
            { "the","of","a","an","and","edition","definitive","game","ultimate","remastered","remaster","goty","deluxe","enhanced","anniversary","redux","complete","collection" };

        private static void AddToken(HashSet<string> set, string t)
        {
            // Single-character tokens are discarded, so "Portal 2" and "Portal" tokenize
            // identically.
            if (t.Length > 1 && !Stop.Contains(t)) set.Add(t);
        }

        // ===================== SteamGridDB cover fallback =====================

        private static async Task<string?> SteamGridCoverAsync(string name)
        {
            try
            {
                // Fetched from the app's service container; when the image manager is unavailable
                // or the name is blank, no fallback cover is returned.
                var gim = App.Services?.GetService<EvmeRen.Services.Platform.GameImageManager>();
                if (gim == null || string.IsNullOrWhiteSpace(name)) return null;
                // Only landscape images are requested. The first entry with a non-blank URL is
                // used, and exceptions yield null.
                var imgs = await gim.GetSteamGridDbImagesDeep(name, "Landscape").ConfigureAwait(false);
                return imgs?.FirstOrDefault(i => !string.IsNullOrWhiteSpace(i.Url))?.Url;
            }
            catch { return null; }
        }

        private static async Task<string?> DownloadCoverAsync(string url, string exePath, CancellationToken ct)
        {
            try
            {
                var bytes = await Http.GetByteArrayAsync(url, ct).ConfigureAwait(false);
                // Payloads under 512 bytes are treated as a failed download rather than an image.
                if (bytes == null || bytes.Length < 512) return null;
                // The extension is guessed from the URL text: png is checked before webp, and
                // anything else is saved as jpg. For example, "...cover.png?v=1" gives png.
                string ext = url.IndexOf(".png", StringComparison.OrdinalIgnoreCase) >= 0 ? "png"
                             : url.IndexOf(".webp", StringComparison.OrdinalIgnoreCase) >= 0 ? "webp" : "jpg";
                // Files are grouped under img/<ext> inside the app data folder; the folder is
                // created if missing.
                string dir = Path.Combine(SettingsService.GetDataFolderPath(), "img", ext);
                Directory.CreateDirectory(dir);
                // The name is "pta_" plus 16 hex characters from StableHash of the exe path, so
                // each executable maps to one file per extension.
                string path = Path.Combine(dir, "pta_" + StableHash(exePath) + "." + ext);
                await File.WriteAllBytesAsync(path, bytes, ct).ConfigureAwait(false);
                // The path is returned only if the file is actually present after writing.
                return File.Exists(path) ? path : null;
            }
            catch { return null; }
        }

        // ===================== genre gating =====================

        // Explicit categories indicating the item has a play mode (single/multi/co-op/PvP/shared).
        // A bare Genre tag is misleading: Steam tags both software AND many games "Indie".
        private static readonly HashSet<string> PlayerModeCategories = new(StringComparer.OrdinalIgnoreCase)
            { "Single-player", "Multi-player", "Multiplayer", "Co-op", "Online Co-op", "LAN Co-op", "Shared/Split Screen Co-op", "PvP", "Online PvP", "LAN PvP", "Shared/Split Screen PvP", "Cross-Platform Multiplayer", "Shared/Split Screen", "MMO" };

        // Steam Store genres (and their signature sub-variant set) that indicate a non-game app.
        private static readonly HashSet<string> SoftwareGenres = new(StringComparer.OrdinalIgnoreCase)
            { "Accounting","Animation & Modeling","Audio Production","Design & Illustration","Education","Photo Editing","Software Training","Utilities","Video Production","Web Publishing","Game Development" };

        // Genres that count as game votes against software genres. Includes the content tags
        // (Nudity/Sexual Content/Violent/Gore) that Steam puts on many niche adult games so
        // those aren't over-rejected.
        private static readonly HashSet<string> GameGenres = new(StringComparer.OrdinalIgnoreCase)
            { "Action","Adventure","Casual","Indie","Massively Multiplayer","Racing","RPG","Simulation","Sports","Strategy","Free to Play","Early Access","Sexual Content","Nudity","Violent","Gore" };

        // Accept only Store type==game items that present an explicit player-mode category,
        // and reject them when software genres are at least as many as game genres.
        private static bool IsConfidentGame(GameMetadataResult meta)
        {
            // Checks run in order: Store type must be "game", then a player-mode category must be
            // present, then the genre vote is taken.
            if (meta == null) return false;

            // Hard block type != game (DLC, music, video, soundtrack).
            if (string.IsNullOrWhiteSpace(meta.Type) || !meta.Type.Trim().Equals("game", StringComparison.OrdinalIgnoreCase))
                return false;

            // Categories are trimmed and compared case-insensitively; a null category list fails
            // the gate.
            bool modeCat = meta.Categories != null && meta.Categories.Any(c =>
                !string.IsNullOrWhiteSpace(c) && PlayerModeCategories.Contains(c.Trim()));
            if (!modeCat) return false;

            // Genre arrives as a single comma-separated string and is split into trimmed,
            // non-empty names.
            var genres = (meta.Genre ?? string.Empty)
                            .Split(',')
                            .Select(s => s.Trim())
                            .Where(s => s.Length > 0)
                            .ToList();

            // "Utilities, Indie" gives 1 software hit and 1 game hit and is rejected. "Utilities,
            // Indie, Action" gives 1 against 2 and is accepted.
            int softHits = genres.Count(g => SoftwareGenres.Contains(g));
            int gameHits = genres.Count(g => GameGenres.Contains(g));

            // Software genres present and game-genre votes don't outnumber them => reject.
            if (softHits > 0 && gameHits <= softHits) return false;

            // With no software genres at all, any genre mix passes once the type and category
            // checks have succeeded.
            return true;
        }

        private static string StableHash(string input)
        {
            // The path is lowercased before hashing, so paths that differ only in case share one
            // cover file; a null input hashes as empty text.
            var bytes = SHA256.HashData(Encoding.UTF8.GetBytes((input ?? string.Empty).ToLowerInvariant()));
            var sb = new StringBuilder(16);
            // Only the first 8 digest bytes are used, written as 16 lowercase hex characters with
            // the invariant culture.
            for (int i = 0; i < 8 && i < bytes.Length; i++)
                sb.Append(bytes[i].ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }
    }
}
