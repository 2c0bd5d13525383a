using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Retro;
using EvmeRen.Models.Retro;

namespace EvmeRen.Services.Retro
{
    /// <summary>
    /// Pulls per-system metadata from the libretro-database metadat .dat files in
    /// libretro/libretro-database. There is one .dat per system and category —
    /// "Sony - PlayStation.dat", "Nintendo - Nintendo 64.dat", etc. — carrying
    /// developer / publisher / year / genre / max users fields. The game's display
    /// name (or its CRC32) becomes the match key.
    ///
    /// Example entry:
    ///game (
    ///    name "Cookie & Bibi 2 (Japan, Korea)"
    ///    developer "Hudson Soft"
    ///    publisher "Meldac"
    ///    releaseyear "1999"
    ///    genre "Action"
    ///    users "1"
    ///)
    ///
    /// IsAvailable is always true. Every network or parse failure yields a null
    /// result rather than an exception.
    /// </summary>
    public class LibretroDatabaseMetadataSource : IRetroMetadataService
    {
        /// <summary>
        /// Always the master branch of the database repo.
        /// </summary>
        private const string RawBase = "https://raw.githubusercontent.com/" +
            "libretro/libretro-database/master/";

        private readonly RetroPlatformCatalog _catalog;

        // Each category entry maps a metadat folder to an enrichment target on
        // RetroGame and the field name inside the .dat file. `field` is what the
        // parser reads off the raw dictionary.
        private static readonly (string Folder, string Target, string Field)[] Categories =
        {
            ("developer",   "developer",   "developer"),
            ("publisher",   "publisher",    "publisher"),
            ("genre",       "genre",        "genre"),
            ("releaseyear", "releaseyear",  "releaseyear"),
            ("maxusers",    "users",        "users"),
        };

        /// <summary>
        /// Separate client from the thumbnail source, with a shorter 20s timeout.
        /// </summary>
        private static readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(20) };

        // Cache: systemName|folder -> fully parsed index. Subsequent calls in this
        // session for any game in the same system reuse the parsed in-memory
        // indices without ever touching the network again.
        private static readonly ConcurrentDictionary<string, ClrMameProDatParser.CategoryIndex> _cache =
            new(StringComparer.OrdinalIgnoreCase);

        // Per-key gate so two concurrent fetches for the same (folder, system) only
        // hit the network once, then both read the cached value.
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _locks =
            new(StringComparer.OrdinalIgnoreCase);

        public LibretroDatabaseMetadataSource(RetroPlatformCatalog catalog)
        {
            _catalog = catalog;
        }

        /// <summary>The dat repo is served from raw.githubusercontent.com which has
        /// no auth requirement and no binary dependency. Always available.</summary>
        public bool IsAvailable => true;

        /// <summary>
        /// Fills empty fields of the game from libretro metadata. Returns false when
        /// nothing was found or nothing could be filled.
        /// </summary>
        public async Task<bool> EnrichAsync(RetroGame game, RetroPlatform platform)
        {
            var m = await FetchAsync(game, CancellationToken.None).ConfigureAwait(false);
            if (m == null) return false;

            // Only empty fields are filled, so calling this again never overwrites earlier values.
            bool any = false;
            // Only fill empty fields — never overwrite user-set or already-enriched values.
            if (!string.IsNullOrEmpty(m.Developer) && string.IsNullOrEmpty(game.Developer))
            {
                game.Developer = m.Developer;
                any = true;
            }
            if (!string.IsNullOrEmpty(m.Publisher) && string.IsNullOrEmpty(game.Publisher))
            {
                game.Publisher = m.Publisher;
                any = true;
            }
            if (m.Genres.Count > 0 && game.Genres.Count == 0)
            {
                // Assigns the metadata list itself, not a copy.
                game.Genres = m.Genres;
                any = true;
            }
            if (!string.IsNullOrEmpty(m.ReleaseDate) && string.IsNullOrEmpty(game.ReleaseDate))
            {
                game.ReleaseDate = m.ReleaseDate;
                any = true;
            }
            // MaxPlayers 0 counts as unset.
            if (m.MaxPlayers > 0 && game.MaxPlayers == 0)
            {
                game.MaxPlayers = m.MaxPlayers;
                any = true;
            }
            // Existing source tag is kept; "libretro" is only set when nothing claimed the game
            // before.
            if (any && game.MetadataSource == null)
                game.MetadataSource = "libretro";
            return any;
        }

        public async Task<GameMetadata?> FetchAsync(RetroGame game, CancellationToken ct)
        {
            try
            {
                if (game == null) return null;
                if (!LibretroSystemNames.TryGet(game.PlatformId, out var system))
                    return null; // platform not covered by libretro-database

                // CRC is trimmed and lower-cased so it matches the index key form regardless of
                // input casing.
                var crc = string.IsNullOrWhiteSpace(game.Crc32)
                    ? null
                    : game.Crc32.Trim().ToLowerInvariant();

                // DAT-verified identity is the primary match key. Falling back to the raw
                // RetroGame.Title handles ROMs where identity resolution returns null.
                string? nameExact = null;
                try
                {
                    var (identity, _) = RetroMatchIdentity.Resolve(game);
                    nameExact = identity;
                }
                catch { /* best-effort; fall through to raw title */ }
                if (string.IsNullOrWhiteSpace(nameExact)) nameExact = game.Title;

                // Last resort: base name with region/variant suffix stripped, so
                // "Shadow Dancer - The Secret of Shinobi (Europe)" still hits the
                // libretro entry literally named "Shadow Dancer - The Secret of
                // Shinobi".
                var baseKey = ClrMameProDatParser.StripRegion(nameExact);
                // nameExact falls back to the raw title, so this returns null only when that is
                // blank too.
                if (string.IsNullOrEmpty(crc) && string.IsNullOrWhiteSpace(nameExact) && string.IsNullOrEmpty(baseKey))
                    return null;

                var meta = new GameMetadata { Source = "libretro" };
                bool any = false;
                foreach (var (folder, target, field) in Categories)
                {
                    ct.ThrowIfCancellationRequested();
                    // Each category is a separate .dat; a failed one is skipped and the others
                    // still fill.
                    var index = await GetCategoryAsync(system, folder, field, ct).ConfigureAwait(false);
                    if (index == null) continue; // fetch/parse error — try next category
                    // Match order:
                    //   1. CRC32 — byte-level identity, immune to region/rev naming drift.
                    //   2. Exact on the resolved name (DAT-verified identity or raw title).
                    //   3. Base name with region/variant suffix stripped.
                    string? value = index.Crc(crc) ?? index.Name(nameExact) ?? index.BaseName(baseKey);
                    if (string.IsNullOrEmpty(value)) continue;
                    switch (target)
                    {
                        case "developer":   meta.Developer = value; any = true; break;
                        case "publisher":   meta.Publisher = value; any = true; break;
                        case "genre":
                            // libretro may store several genres in one value — split off each
                            // entry so RetroGame.Genres (List<string>) gets clean values.
                            foreach (var g in value.Split(new[] { ',', '/' }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                var trimmed = g.Trim();
                                if (trimmed.Length > 0 && !meta.Genres.Contains(trimmed))
                                    meta.Genres.Add(trimmed);
                            }
                            if (meta.Genres.Count > 0) any = true;
                            break;
                        // The year string goes into ReleaseDate as is, not converted to a full
                        // date.
                        case "releaseyear": meta.ReleaseDate = value; any = true; break;
                        case "users":
                            // Zero, negative or non-numeric player counts are ignored.
                            if (int.TryParse(value, out var players) && players > 0)
                            {
                                meta.MaxPlayers = players;
                                any = true;
                            }
                            break;
                    }
                }
                // Null when no category matched, so the caller can tell "nothing found" from a
                // partial hit.
                return any ? meta : null;
            }
            catch (OperationCanceledException) { return null; }
            catch { return null; }
        }

        /// <summary>
        /// Returns the parsed per-category index — including a CRC32-keyed lookup —
        /// for the given (system, category). Hits the network only on the first call
        /// per (system, category) pair in the process; every subsequent call returns
        /// the in-memory cached index.
        /// </summary>
        private async Task<ClrMameProDatParser.CategoryIndex?> GetCategoryAsync(
            string systemName, string folder, string field, CancellationToken ct)
        {
            string key = $"{systemName}|{folder}";
            // Fast path without the gate; ConcurrentDictionary makes this lookup thread-safe.
            if (_cache.TryGetValue(key, out var cached)) return cached;

            var gate = _locks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Re-checked under the gate: a waiter that queued behind the first fetch reads its
                // result here.
                if (_cache.TryGetValue(key, out cached)) return cached;

                string? text = await DownloadDatAsync(folder, systemName, ct).ConfigureAwait(false);
                // Result is cached even when the download gave null text, so a missing .dat is not
                // fetched again.
                var index = ClrMameProDatParser.Parse(text, field);
                _cache[key] = index;
                return index;
            }
            catch (OperationCanceledException) { return null; }
            catch { return null; }
            finally { gate.Release(); }
        }

        private static async Task<string?> DownloadDatAsync(string folder, string systemName, CancellationToken ct)
        {
            string encoded = Uri.EscapeDataString(systemName);
            string url = $"{RawBase}metadat/{folder}/{encoded}.dat";
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.UserAgent.ParseAdd("EvmeRen/1.0");
                using var response = await _httpClient.SendAsync(request,
                    HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                // 404 → libretro hasn't got this .dat for this exact category.
                if (!response.IsSuccessStatusCode) return null;
                // Whole body is read into memory; each .dat holds a full system.
                string text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                // Empty / truncated responses are treated as missing.
                return string.IsNullOrWhiteSpace(text) || text.Length < 20 ? null : text;
            }
            catch (OperationCanceledException) { throw; }
            catch { throw; }
        }
    }
}
