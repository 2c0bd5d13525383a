/*
 * Looks games up on ScreenScraper by ROM hashes and turns the matched record into text metadata
 * and downloaded artwork. Each public entry point first checks IsAvailable, then goes through
 * LookupAsync, which holds a small per-game-id cache of recent JSON results so metadata and media
 * calls for one game share a single lookup. FetchAsync and EnrichAsync read the text fields, and
 * EnrichAsync fills only empty fields. SearchAsync ranks media candidates per slot,
 * FetchMediaAsync downloads them into empty slots without overwriting, and
 * RefreshAuthoritativeAsync drops the cached lookup and then overwrites both fields and files.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Text.Json;
using EvmeRen.Helpers.Retro;
using EvmeRen.Models.Retro;

namespace EvmeRen.Services.Retro;

/// <summary>
/// ScreenScraper.fr media source — hashes-first lookup, multi-media payload.
/// Requires a configured client and a signed-in ScreenScraper user.
/// </summary>
public sealed class ScreenScraperSource : IRetroMediaSource, IRetroMetadataService
{
    /// <summary>
    /// Performs the HTTP lookup and file downloads; its IsConfigured flag is half of IsAvailable.
    /// </summary>
    private readonly ScreenScraperClient _client;
    /// <summary>
    /// Supplies the signed-in state that makes up the other half of IsAvailable.
    /// </summary>
    private readonly IScreenScraperAuthService _auth;

    // ─── ScreenScraper media slot types we care about ───
    private const string MediaBoxFront    = "box-2D";      // 2D front cover
    private const string MediaBox3D       = "box-3D";      // perspective 3D box render
    private const string MediaWheel       = "wheel";       // clear logo (transparent wheel art)
    private const string MediaTitleScreen = "sstitle";     // emulator title screen
    private const string MediaScreenshot  = "ss";          // gameplay screenshot
    private const string MediaFanart      = "fanart";      // hero background
    private const string MediaSteamGrid   = "steamgrid";   // wide banner

    /// <summary>
    /// This id is stamped on every candidate and written into SourceByType for each slot this
    /// source fills.
    /// </summary>
    public string Id => "screenscraper";
    public bool RequiresAuth => false;
    /// <summary>
    /// Every public fetch, search and refresh method returns an empty or negative result when this
    /// is false.
    /// </summary>
    public bool IsAvailable => _client.IsConfigured && _auth.IsSignedIn;

    /// <summary>
    /// Whether the user has a valid ScreenScraper membership session on this
    /// device. Kept distinct from IsAvailable, which also requires the client
    /// to be configured.
    /// </summary>
    public bool IsMemberSignedIn => _auth.IsSignedIn;

    public ScreenScraperSource(ScreenScraperClient client, IScreenScraperAuthService auth)
    {
        _client = client;
        _auth = auth;
    }

    // Hash-based lookup is the expensive bit in the enrichment pipeline (it runs
    // once per field-fetch call site: metadata AND each media type), so the result
    // is cached per game id within the process.
    // Negative results are cached too, so a no-match game costs nothing after the first pass.
    //
    // ConcurrentDictionary instead of a plain Dictionary because this cache may be
    // touched from multiple worker threads.
    private readonly ConcurrentDictionary<string, JsonElement?> _lookupCache = new();
    /// <summary>
    /// Records game ids in the order they were first cached, so the oldest id can be evicted once
    /// the cache grows past MaxCachedLookups.
    /// </summary>
    private readonly ConcurrentQueue<string> _lookupOrder = new();
    private const int MaxCachedLookups = 32;

    /// <summary>
    /// Returns the matched game record as JSON, or null. A null result is cached like a hit, so
    /// callers can't tell a cached miss from a fresh one.
    /// </summary>
    private async Task<JsonElement?> LookupAsync(RetroGame game, CancellationToken ct)
    {
        // A missing game or id returns null without caching, because there is no key to cache it
        // under.
        if (game == null || string.IsNullOrEmpty(game.Id)) return null;
        if (_lookupCache.TryGetValue(game.Id, out var cached)) return cached;

        // Platforms with no ScreenScraper system id return null without caching, so each call
        // repeats this map check instead of filling a cache slot.
        if (!ScreenScraperSystemIds.TryGet(game.PlatformId, out var systemId))
        {
            return null;
        }

        string? romName = null;
        try
        {
            // Prefers RawFileName and falls back to the file-name part of RomPath. Both may be
            // blank, in which case only the hashes and size are sent.
            romName = !string.IsNullOrWhiteSpace(game.RawFileName)
                ? game.RawFileName
                : string.IsNullOrWhiteSpace(game.RomPath)
                    ? null
                    : Path.GetFileName(game.RomPath);
        }
        catch
        {
            // romName is an optional disambiguation hint
        }

        JsonElement? result = null;
        try
        {
            // The three hashes, the file name and the size are passed together; how they are
            // matched is decided inside the client.
            result = await _client.LookupGameAsync(
                systemId,
                game.Crc32,
                game.Md5,
                game.Sha1,
                romName,
                game.FileSizeBytes,
                ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch
        {
            // Network/auth hiccup — negative-cache so a bad row doesn't
            // re-hit the HTTP endpoint on every sibling enrichment call.
            result = null;
        }

        // Failed lookups are cached as a negative result to avoid re-hitting
        // the network for the same rom; the oldest entries are evicted first.
        if (_lookupCache.TryAdd(game.Id, result))
        {
            // Only the thread whose TryAdd wins enqueues the id, so each cached id appears in the
            // queue once. For example, adding a 33rd id brings the count to 33 > 32, so the oldest
            // id is dequeued and its entry removed.
            _lookupOrder.Enqueue(game.Id);
            while (_lookupOrder.Count > MaxCachedLookups && _lookupOrder.TryDequeue(out var oldest))
            {
                _lookupCache.TryRemove(oldest, out _);
            }
        }
        return result;
    }

    /// <summary>
    /// Empties the lookup cache, so the next call for each game goes back to the client.
    /// </summary>
    public void ClearCache() => _lookupCache.Clear();

    /// <summary>
    /// ROM-driven authoritative refresh used when a user moves/adds a ROM. Unlike
    /// FetchMediaAsync/FetchAsync (media-first/metadata-first backfill helpers that
    /// intentionally skip already-populated fields), this overwrites episodic fields
    /// with the identity resolved from the current ROM and replaces all ScreenScraper-
    /// sourced media slots. Local/user artwork is never touched.
    /// </summary>
    public enum AuthoritativeResult { Unavailable, NoMatch, AlreadyCurrent, Updated }

    /// <summary>
    /// Unavailable covers an unavailable source and null arguments. NoMatch means the fresh lookup
    /// found nothing. Updated means at least one field or media slot changed, and AlreadyCurrent
    /// means none did.
    /// </summary>
    public async Task<AuthoritativeResult> RefreshAuthoritativeAsync(RetroGame game, RetroPlatform platform, CancellationToken ct = default)
    {
        if (!IsAvailable || game == null || platform == null) return AuthoritativeResult.Unavailable;

        // Invalidate any result cached for this game id by a prior non-authoritative call.
        _lookupCache.TryRemove(game.Id, out _);
        // Because the entry was just removed, this call reaches the client and caches the result
        // again, so FetchAsync and SearchAsync below reuse it instead of looking up again.
        var jeu = await LookupAsync(game, ct).ConfigureAwait(false);
        if (jeu == null) return AuthoritativeResult.NoMatch;

        bool changed = false;
        var meta = await FetchAsync(game, ct).ConfigureAwait(false);
        if (meta != null)
        {
            // A field is overwritten only when the new value is non-blank and differs, so a blank
            // remote value never erases local data.
            if (!string.IsNullOrWhiteSpace(meta.Developer) && game.Developer != meta.Developer) { game.Developer = meta.Developer; changed = true; }
            if (!string.IsNullOrWhiteSpace(meta.Publisher) && game.Publisher != meta.Publisher) { game.Publisher = meta.Publisher; changed = true; }
            if (!string.IsNullOrWhiteSpace(meta.ReleaseDate) && game.ReleaseDate != meta.ReleaseDate) { game.ReleaseDate = meta.ReleaseDate; changed = true; }
            if (!string.IsNullOrWhiteSpace(meta.Description) && game.Description != meta.Description) { game.Description = meta.Description; changed = true; }
            // Genres are compared in order and case-insensitively, so ["Action"] and ["action"]
            // count as unchanged. A null local list is treated as empty.
            if (meta.Genres.Count > 0 && !meta.Genres.SequenceEqual(game.Genres ?? new List<string>(), System.StringComparer.OrdinalIgnoreCase))
            {
                game.Genres = new List<string>(meta.Genres);
                changed = true;
            }
            // Zero from ParsePlayers means unknown and leaves MaxPlayers alone.
            if (meta.MaxPlayers > 0 && game.MaxPlayers != meta.MaxPlayers) { game.MaxPlayers = meta.MaxPlayers; changed = true; }
        }

        try
        {
            var candidates = await SearchAsync(game, ct).ConfigureAwait(false);
            if (candidates.Count > 0)
            {
                var destDir = GetMediaDir(game, platform);
                // The per-game folder is created up front because downloads write straight into
                // it.
                Directory.CreateDirectory(destDir);
                game.Media ??= new RetroMediaSet();
                foreach (var candidate in candidates)
                {
                    var target = Path.Combine(destDir, candidate.FileName ?? "art.png");
                    // overwrite: true replaces any file already at the fixed slot name, such as
                    // boxfront.png, unlike DownloadAsync, which keeps existing files.
                    var saved = await _client.DownloadMediaAsync(candidate.Url, target, ct, overwrite: true).ConfigureAwait(false);
                    // A failed download leaves that slot's current path and source untouched.
                    if (string.IsNullOrEmpty(saved)) continue;
                    switch (candidate.MediaType)
                    {
                        case MediaType.BoxFront:      game.Media.BoxFront = saved; break;
                        case MediaType.ClearLogo:     game.Media.ClearLogo = saved; break;
                        case MediaType.TitleSnap:     game.Media.TitleSnap = saved; break;
                        case MediaType.GameplaySnap:  game.Media.GameplaySnap = saved; break;
                        case MediaType.Fanart:        game.Media.Fanart = saved; break;
                        case MediaType.BannerWide:    game.Media.BannerWide = saved; break;
                        case MediaType.Box3DRender:   game.Media.Box3DRender = saved; break;
                        case MediaType.BoxBack:       game.Media.BoxBack = saved; break;
                        case MediaType.BoxSpine:      game.Media.BoxSpine = saved; break;
                        // Unknown slot types skip the source stamp below, so they don't mark the
                        // game as changed.
                        default: continue;
                    }
                    // Records this source as the owner of the slot, so later callers can tell
                    // ScreenScraper art from other sources.
                    game.Media.SourceByType[candidate.MediaType] = Id;
                    changed = true;
                }
                // Raised once after the loop, and only when candidates were found, rather than
                // once per slot.
                game.NotifyMediaDependentProperties();
            }
        }
        catch (OperationCanceledException) { throw; }
        catch { /* media refresh is best-effort; metadata work above still stands */ }

        return changed ? AuthoritativeResult.Updated : AuthoritativeResult.AlreadyCurrent;
    }

    // ─── IRetroMediaSource ───

    public async Task<RetroMediaSet?> FetchMediaAsync(RetroGame game, RetroPlatform platform)
    {
        // Returns a new set with only the slots this call filled. The game's own Media object is
        // read but not modified.
        if (!IsAvailable) return null;

        var candidates = await SearchAsync(game, CancellationToken.None).ConfigureAwait(false);
        if (candidates.Count == 0) return null;

        var destDir = GetMediaDir(game, platform);
        var mediaSet = new RetroMediaSet();

        foreach (var candidate in candidates)
        {
            // Never overwrite a type the user (or a higher-priority source) already supplied.
            if (SlotAlreadyFilled(game, candidate.MediaType)) continue;

            // Uses overwrite: false, so an existing file at the target name is kept.
            var relativePath = await DownloadAsync(
                candidate, candidate.MediaType, destDir, CancellationToken.None).ConfigureAwait(false);
            if (string.IsNullOrEmpty(relativePath)) continue;

            switch (candidate.MediaType)
            {
                case MediaType.BoxFront:      mediaSet.BoxFront = relativePath; mediaSet.SourceByType[MediaType.BoxFront] = Id; break;
                case MediaType.ClearLogo:     mediaSet.ClearLogo = relativePath; mediaSet.SourceByType[MediaType.ClearLogo] = Id; break;
                case MediaType.TitleSnap:     mediaSet.TitleSnap = relativePath; mediaSet.SourceByType[MediaType.TitleSnap] = Id; break;
                case MediaType.GameplaySnap:  mediaSet.GameplaySnap = relativePath; mediaSet.SourceByType[MediaType.GameplaySnap] = Id; break;
                case MediaType.Fanart:        mediaSet.Fanart = relativePath; mediaSet.SourceByType[MediaType.Fanart] = Id; break;
                case MediaType.BannerWide:    mediaSet.BannerWide = relativePath; mediaSet.SourceByType[MediaType.BannerWide] = Id; break;
                case MediaType.Box3DRender:   mediaSet.Box3DRender = relativePath; mediaSet.SourceByType[MediaType.Box3DRender] = Id; break;
                case MediaType.BoxBack:       mediaSet.BoxBack = relativePath; mediaSet.SourceByType[MediaType.BoxBack] = Id; break;
                case MediaType.BoxSpine:      mediaSet.BoxSpine = relativePath; mediaSet.SourceByType[MediaType.BoxSpine] = Id; break;
            }
        }

        // Null means no slot was filled, either because all were already taken or because every
        // download failed.
        return string.IsNullOrEmpty(mediaSet.BoxFront)
               && string.IsNullOrEmpty(mediaSet.BoxBack)
               && string.IsNullOrEmpty(mediaSet.BoxSpine)
               && string.IsNullOrEmpty(mediaSet.Box3DRender)
               && string.IsNullOrEmpty(mediaSet.ClearLogo)
               && string.IsNullOrEmpty(mediaSet.TitleSnap)
               && string.IsNullOrEmpty(mediaSet.GameplaySnap)
               && string.IsNullOrEmpty(mediaSet.Fanart)
               && string.IsNullOrEmpty(mediaSet.BannerWide)
            ? null
            : mediaSet;
    }

    // True when the slot the candidate would fill already holds a local/higher-priority source's file.
    private static bool SlotAlreadyFilled(RetroGame game, MediaType type)
    {
        // A game without a media set counts as having every slot empty.
        var m = game?.Media;
        if (m == null) return false;
        return type switch
        {
            MediaType.BoxFront      => !string.IsNullOrEmpty(m.BoxFront),
            MediaType.BoxBack       => !string.IsNullOrEmpty(m.BoxBack),
            MediaType.BoxSpine      => !string.IsNullOrEmpty(m.BoxSpine),
            MediaType.Box3DRender   => !string.IsNullOrEmpty(m.Box3DRender),
            MediaType.ClearLogo     => !string.IsNullOrEmpty(m.ClearLogo),
            MediaType.TitleSnap     => !string.IsNullOrEmpty(m.TitleSnap),
            MediaType.GameplaySnap  => !string.IsNullOrEmpty(m.GameplaySnap),
            MediaType.Fanart        => !string.IsNullOrEmpty(m.Fanart),
            MediaType.BannerWide    => !string.IsNullOrEmpty(m.BannerWide),
            _ => false
        };
    }

    // ─── Shared candidate search (used by FetchMediaAsync and enrichment) ───

    public async Task<IReadOnlyList<MediaCandidate>> SearchAsync(
        RetroGame game, CancellationToken ct)
    {
        // Returns an empty list rather than null when unavailable or unmatched, so callers can
        // test Count.
        var candidates = new List<MediaCandidate>();

        if (!IsAvailable) return candidates;

        var jeu = await LookupAsync(game, ct).ConfigureAwait(false);
        if (jeu == null) return candidates;

        // The game's region is mapped to a ScreenScraper region code; for example, Europe becomes
        // "eu".
        var region = PreferredRegion(game.Region);
        var media = ParseMedia(jeu.Value);

        // Each slot lists a preferred ScreenScraper media type first, then any
        // alternate types to fall back on when the preferred one is missing.
        Add(MediaType.BoxFront,     "boxfront.png",    10, [MediaBoxFront]);
        // The priority numbers order the slots: 10 for the front box before 15 to 17 for the other
        // box views, up to 60 for the banner.
        Add(MediaType.Box3DRender,  "box3d.png",       15, [MediaBox3D]);
        Add(MediaType.BoxBack,      "boxback.png",     16, ["box-2D-back"]);
        Add(MediaType.BoxSpine,     "boxspine.png",    17, ["box-2D-side"]);
        // Two types are listed, so "wheel" is used when present and "wheel-hd" only when it is
        // missing.
        Add(MediaType.ClearLogo,    "clearlogo.png",   20, [MediaWheel, "wheel-hd"]);
        Add(MediaType.TitleSnap,    "titlescreen.png", 30, [MediaTitleScreen]);
        Add(MediaType.GameplaySnap, "snap.png",        40, [MediaScreenshot]);
        Add(MediaType.Fanart,       "fanart.png",      50, [MediaFanart, "background"]);
        // Fallbacks are tried left to right; the first type with any entries supplies the banner.
        Add(MediaType.BannerWide,   "banner.png",      60, [MediaSteamGrid, "mixrbv2", "mixrbv1", "screenmarquee"]);

        return candidates;

        // Local function: pick the first matching type and enqueue it.
        void Add(MediaType slot, string fileName, int priority, string[] ssTypes)
        {
            foreach (var t in ssTypes)
            {
                // The media lookup is case-insensitive, so type names match regardless of case.
                if (!media.TryGetValue(t, out var entries)) continue;
                var entry = PickBest(entries, region);
                if (entry == null) continue;
                candidates.Add(new MediaCandidate
                {
                    SourceId = Id,
                    GameTitle = game.Title,
                    PlatformId = game.PlatformId,
                    MediaType = slot,
                    Url = entry.Value.Url,
                    FileName = fileName,
                    Region = entry.Value.Region,
                    Priority = priority
                });
                // Stops after the first type that yields an entry, so each slot gets at most one
                // candidate.
                break;
            }
        }
    }

    /// <summary>
    /// Resolves to the saved path from the client, or null for a missing candidate or empty URL.
    /// </summary>
    public Task<string?> DownloadAsync(
        MediaCandidate candidate, MediaType type, string destPath, CancellationToken ct)
    {
        if (candidate == null || string.IsNullOrEmpty(candidate.Url))
            return Task.FromResult<string?>(null);

        // When FileName is null the name comes from the enum value, for example Fanart.png.
        var filePath = Path.Combine(destPath, candidate.FileName ?? $"{type}.png");
        return _client.DownloadMediaAsync(candidate.Url, filePath, ct, overwrite: false);
    }

    // ─── Media helpers ───

    private static string GetMediaDir(RetroGame game, RetroPlatform platform)
    {
        var basePath = RetroPaths.GetBasePath();
        // Media go under the base path in Images/<platform ShortCode>/<game Id>, so two games on
        // one platform never share a folder.
        return Path.Combine(basePath, "Images", platform.ShortCode, game.Id);
    }

    // Dictionary<mediaType, list-of-entries>: a slot can hold multiple entries across
    // regions (e.g. box-2D:us, box-2D:eu, box-2D:wor). PickBest() then applies the
    // user's preferred region before falling back to anything else.
    private readonly record struct MediaEntry(string Type, string? Region, string Url, string? Format);

    /// <summary>
    /// Groups the record's media entries by type, keeping every region's entry in response order.
    /// </summary>
    private static Dictionary<string, List<MediaEntry>> ParseMedia(JsonElement jeu)
    {
        var result = new Dictionary<string, List<MediaEntry>>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // A record without a medias array yields an empty map, so every slot in SearchAsync
            // finds nothing.
            if (!jeu.TryGetProperty("medias", out var medias)) return result;
            if (medias.ValueKind != JsonValueKind.Array) return result;

            foreach (var m in medias.EnumerateArray())
            {
                var type = ReadString(m, "type");
                var url = ReadString(m, "url");
                // Entries without a type or URL are dropped, so every list in the map holds at
                // least one usable URL.
                if (string.IsNullOrWhiteSpace(type) || string.IsNullOrWhiteSpace(url)) continue;
                if (!result.TryGetValue(type, out var list))
                {
                    list = new List<MediaEntry>();
                    result[type] = list;
                }
                list.Add(new MediaEntry(type, ReadString(m, "region"), url, ReadString(m, "format")));
            }
        }
        catch
        {
            // Malformed shape — return what we have (usually empty)
        }
        return result;
    }

    /// <summary>
    /// Always returns an entry when the list is non-empty. For example, with preferred "eu" and
    /// entries for us and jp, it tries eu, wor and ss without a match, then returns the us entry.
    /// </summary>
    private static MediaEntry? PickBest(List<MediaEntry> entries, string preferredRegion)
    {
        if (entries == null || entries.Count == 0) return null;

        // Preference order: user's preferred region → wor → ss → us → eu → jp → any
        foreach (var tryRegion in new[] { preferredRegion, "wor", "ss", "us", "eu", "jp" })
        {
            foreach (var e in entries)
                if (string.Equals(e.Region, tryRegion, StringComparison.OrdinalIgnoreCase))
                    return e;
        }
        // Any entry without a region beats picking blind
        foreach (var e in entries)
            if (string.IsNullOrWhiteSpace(e.Region))
                return e;
        // Reached only when every entry has a region outside the list, for example "fr" for a game
        // of another region; the first entry in response order wins.
        return entries[0];
    }

    /// <summary>
    /// Also used by ReadRegionalDate. Regions without a case, including unknown, map to "ss".
    /// </summary>
    private static string PreferredRegion(RegionCode region) => region switch
    {
        RegionCode.USA => "us",
        RegionCode.Europe => "eu",
        RegionCode.Japan => "jp",
        RegionCode.World => "wor",
        RegionCode.France => "fr",
        _ => "ss"
    };

    // ─── IRetroMetadataService ───
    //
    // Fills in text metadata fields. The heavy media download flow stays in
    // FetchMediaAsync so progress + cancellation remain separate.

    public async Task<bool> EnrichAsync(RetroGame game, RetroPlatform platform)
    {
        // Fills only fields that are empty on the game, unlike RefreshAuthoritativeAsync, which
        // overwrites them.
        if (!IsAvailable || game == null) return false;

        var meta = await FetchAsync(game, CancellationToken.None).ConfigureAwait(false);
        if (meta == null) return false;

        bool changed = false;
        if (string.IsNullOrWhiteSpace(game.Developer) && !string.IsNullOrWhiteSpace(meta.Developer))
        {
            game.Developer = meta.Developer;
            changed = true;
        }
        if (string.IsNullOrWhiteSpace(game.Publisher) && !string.IsNullOrWhiteSpace(meta.Publisher))
        {
            game.Publisher = meta.Publisher;
            changed = true;
        }
        if (string.IsNullOrWhiteSpace(game.ReleaseDate) && !string.IsNullOrWhiteSpace(meta.ReleaseDate))
        {
            game.ReleaseDate = meta.ReleaseDate;
            changed = true;
        }
        if (string.IsNullOrWhiteSpace(game.Description) && !string.IsNullOrWhiteSpace(meta.Description))
        {
            game.Description = meta.Description;
            changed = true;
        }
        if ((game.Genres == null || game.Genres.Count == 0) && meta.Genres.Count > 0)
        {
            game.Genres = new List<string>(meta.Genres);
            changed = true;
        }
        // A count of zero or below counts as unset.
        if (game.MaxPlayers <= 0 && meta.MaxPlayers > 0)
        {
            game.MaxPlayers = meta.MaxPlayers;
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Builds metadata from the cached lookup; text fields are read by the helpers below, so any
    /// missing JSON part simply leaves that field null or zero.
    /// </summary>
    public async Task<GameMetadata?> FetchAsync(RetroGame game, CancellationToken ct)
    {
        if (!IsAvailable) return null;

        var jeu = await LookupAsync(game, ct).ConfigureAwait(false);
        if (jeu == null) return null;

        var j = jeu.Value;
        // The language is read once and shared by the synopsis and the genre names.
        var language = PreferredTextLanguage();

        var meta = new GameMetadata
        {
            Source = Id,
            Developer = ReadNested(j, "developpeur", "text"),
            Publisher = ReadNested(j, "editeur", "text"),
            ReleaseDate = ReadRegionalDate(j, game.Region),
            Description = ReadLocalized(j, "synopsis", language),
            MaxPlayers = ParsePlayers(ReadNested(j, "joueurs", "text")),
            CommunityRating = ParseRating(ReadNested(j, "note", "text"))
        };

        // Genres are de-duplicated case-insensitively, and first-seen spelling and order are kept.
        foreach (var genre in ReadGenres(j, language))
            if (!meta.Genres.Contains(genre, StringComparer.OrdinalIgnoreCase))
                meta.Genres.Add(genre);
        return meta;
    }

    private static readonly string[] SupportedTextLanguages = ["en", "fr", "de", "es", "it", "pt"];

    /// <summary>
    /// Reduces a culture name to its language part, for example "fr-FR" to "fr". Unsupported codes
    /// such as "zh" and any error fall back to "en".
    /// </summary>
    private static string PreferredTextLanguage()
    {
        try
        {
            var current = Helpers.Localization.LocalizationManager.Instance.CurrentLanguage;
            if (string.IsNullOrWhiteSpace(current)) return "en";
            var sep = current.IndexOf('-');
            // sep > 0 keeps a string that starts with a dash whole instead of cutting it to empty.
            var code = sep > 0 ? current[..sep] : current;
            return SupportedTextLanguages.Contains(code, StringComparer.OrdinalIgnoreCase)
                ? code.ToLowerInvariant()
                : "en";
        }
        catch
        {
            return "en";
        }
    }

    /// <summary>
    /// Non-string JSON values come back as their text form, for example the number 4 as "4". A
    /// missing property returns null.
    /// </summary>
    private static string? ReadString(JsonElement element, string property)
    {
        try
        {
            if (!element.TryGetProperty(property, out var value)) return null;
            return value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : value.ToString();
        }
        catch
        {
            return null;
        }
    }

    private static string? ReadNested(JsonElement element, string property, string child)
    {
        try
        {
            if (!element.TryGetProperty(property, out var value)) return null;
            // Only object values are searched for the child property; arrays and scalars give
            // null.
            if (value.ValueKind != JsonValueKind.Object) return null;
            return ReadString(value, child);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Handles both a plain value and an array of language/text items. For example, with language
    /// "fr" and items de:"A" then en:"B", no fr item exists, so the en text "B" is returned.
    /// </summary>
    private static string? ReadLocalized(JsonElement element, string property, string language)
    {
        try
        {
            if (!element.TryGetProperty(property, out var value)) return null;
            // A non-array value is read directly, so a single-language string still works.
            if (value.ValueKind != JsonValueKind.Array)
                return ReadString(element, property);

            string? fallback = null;
            string? firstText = null;
            foreach (var item in value.EnumerateArray())
            {
                var lang = ReadString(item, "langue");
                var text = ReadString(item, "text");
                if (string.IsNullOrWhiteSpace(text)) continue;
                firstText ??= text;
                // An exact language match returns at once, even when an earlier en item was seen.
                if (string.Equals(lang, language, StringComparison.OrdinalIgnoreCase)) return text;
                // A later en item replaces an earlier one, so the last en text is kept.
                if (string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase)) fallback = text;
            }
            return fallback ?? firstText;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the date for the game's region or else the first non-empty date. For example, a USA
    /// game with dates for jp and us gets the us date, even though jp came first.
    /// </summary>
    private static string? ReadRegionalDate(JsonElement element, RegionCode region)
    {
        try
        {
            if (!element.TryGetProperty("dates", out var value)) return null;
            if (value.ValueKind != JsonValueKind.Array) return null;
            var preferred = PreferredRegion(region);
            string? firstDate = null;
            foreach (var item in value.EnumerateArray())
            {
                var itemRegion = ReadString(item, "region");
                var text = ReadString(item, "text");
                if (string.IsNullOrWhiteSpace(text)) continue;
                firstDate ??= text;
                if (string.Equals(itemRegion, preferred, StringComparison.OrdinalIgnoreCase))
                    return text;
            }
            return firstDate;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Each genre item carries localized names under "noms", which are resolved with the same
    /// language rules as the synopsis.
    /// </summary>
    private static IEnumerable<string> ReadGenres(JsonElement element, string language)
    {
        var genres = new List<string>();
        try
        {
            if (!element.TryGetProperty("genres", out var value)) return genres;
            if (value.ValueKind != JsonValueKind.Array) return genres;
            foreach (var item in value.EnumerateArray())
            {
                var name = ReadLocalized(item, "noms", language);
                if (!string.IsNullOrWhiteSpace(name)) genres.Add(name!);
            }
        }
        catch { }
        return genres;
    }

    /// <summary>Parses the upper bound of a ScreenScraper player-count range, e.g. "1-4" → 4.</summary>
    private static int ParsePlayers(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0;
        try
        {
            // Keeps only digits and dashes, so "4+" becomes "4" and "1-4" stays "1-4". Text with
            // no digits ends up as 0.
            var digits = new string(text.Where(c => char.IsDigit(c) || c == '-').ToArray());
            if (string.IsNullOrWhiteSpace(digits)) return 0;
            var parts = digits.Split('-', StringSplitOptions.RemoveEmptyEntries);
            int max = 0;
            foreach (var p in parts)
                if (int.TryParse(p, out var n) && n > max) max = n;
            return max;
        }
        catch { return 0; }
    }

    /// <summary>
    /// ScreenScraper publishes grades on a 0-20 scale (e.g. "17.18"); halve it
    /// to a 0-10 rating and round to one decimal.
    /// </summary>
    private static double? ParseRating(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (!double.TryParse(text, System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var raw)) return null;
        // A grade of zero or below is treated as no rating rather than as 0.
        if (raw <= 0) return null;
        // For example, "17.18" becomes 8.59, which rounds to 8.6.
        return Math.Round(raw / 2.0, 1);
    }

}
