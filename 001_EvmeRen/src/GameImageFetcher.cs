using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

public static class GameImageFetcher
{
    private const string SgdbBase = "https://www.steamgriddb.com/api/v2";
    private const string SteamSearch = "https://store.steampowered.com/api/storesearch/?term={0}&l=english&cc=US";
    private const string SteamCdnBase = "https://cdn.akamai.steamstatic.com/steam/apps";
    private const string SteamStoreApi = "https://store.steampowered.com/api/appdetails";
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

    private static string SteamGridDbApiKey => EvmeRen.Helpers.ApiKeyStore.SteamGridDbApiKey;

    // Hard upper bound on how large an image we'll accept for the picture slots.
    private const int MaxImageBytes = 12 * 1024 * 1024;

    // ImageDownloadLedger scope for lookups (game ids, image URLs, Steam app ids) that came back definitively empty.
    private const string LookupScope = "lookup";

    // Per-process lookup caches. A definitive answer, including "nothing found" (null), is cached in memory;
    // empty answers are also recorded in the ImageDownloadLedger so later runs skip them. Inconclusive
    // outcomes (network failure, non-success status) are never cached.
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, int?> _sgdbIdCache
        = new(StringComparer.OrdinalIgnoreCase);
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string?> _sgdbUrlCache // key: $"{gameId}/{slot}"
        = new(StringComparer.Ordinal);
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, int?> _steamIdCache
        = new(StringComparer.OrdinalIgnoreCase);
    // appId → (header/wide image, capsule image, screenshot array).
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<int, (string? Header, string? Capsule, string[] Screens)> _steamStoreArtCache = new();

    private enum Slot { Portrait, Wide, Background, Logo }

    // Ledger scope for rejected image URLs: logos are tracked separately from the other art slots.
    private static string SlotScope(Slot slot) => slot == Slot.Logo ? "logo" : "art";

    // Permanently-gone image: 404/410. 403/429/5xx/network are transient throttles.
    private static bool IsGoneForGood(System.Net.HttpStatusCode status) =>
        status == System.Net.HttpStatusCode.NotFound || status == System.Net.HttpStatusCode.Gone;

    public static Task FetchAsync(string gameName) => FetchAsync(new[] { gameName });

    /// <summary>
    /// Convenience overload for a single game with a known Steam app id.
    /// </summary>
    public static Task FetchAsync(string gameName, int? steamAppId, bool skipHeroFetch = false)
        => FetchAsync(new[] { gameName }, new int?[] { steamAppId }, skipHeroFetch);

    /// <summary>
    /// Fetches missing art for each game: SteamGridDB first, then the Steam CDN and store API,
    /// then IGDB for the portrait/background slots neither could fill.
    /// </summary>
    public static async Task FetchAsync(string[] gameNames)
    {
        foreach (var name in gameNames)
            await ProcessGameAsync(name, providedSteamAppId: null);
    }

    public static async Task FetchAsync(string[] gameNames, int?[] steamAppIds, bool skipHeroFetch = false)
    {
        for (int i = 0; i < gameNames.Length; i++)
        {
            // A shorter app id array pads the remaining games with null, so they fall back to name
            // searches.
            var appId = i < steamAppIds.Length ? steamAppIds[i] : null;
            // skipHeroFetch lets callers that already ran the hero art step skip it here.
            await ProcessGameAsync(gameNames[i], appId, skipHeroFetch);
        }
    }

    /// <summary>
    /// Fetches a transparent logo (logo.png) for the game: SteamGridDB first, then the Steam CDN.
    /// A real (non-generated) logo already on disk is kept. Returns true if a real logo.png exists after the call.
    /// </summary>
    public static async Task<bool> FetchTransparentLogoAsync(string gameName, int? steamAppId = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(gameName)) return false;
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // Invalid file-name characters are replaced with "_" and the result is trimmed. Names
            // that differ only in those characters share one folder.
            string safeName = string.Join("_", gameName.Split(Path.GetInvalidFileNameChars())).Trim();
            string folder = Path.Combine(baseDir, "data", "img", safeName);
            Directory.CreateDirectory(folder);
            string logoPng = Path.Combine(folder, "logo.png");
            // Only a missing or generated placeholder logo gets replaced.
            if (File.Exists(logoPng) && !EvmeRen.Services.Platform.GeneratedGameArtService.IsGenerated(logoPng)) return true;

            // SteamGridDB search → /logos/game/{id} → image file.
            int? sgdbId = await SgdbSearchAsync(gameName, steamAppId);
            if (sgdbId.HasValue)
            {
                var url = await SgdbGetImageUrlAsync(sgdbId.Value, Slot.Logo);
                // The file check confirms that a .png was actually written, since success is
                // reported per slot.
                if (url != null && await TrySaveImageAsync(url, folder, Slot.Logo) && File.Exists(logoPng)) return true;
            }

            // Fallback: Steam CDN logo files.
            int? appId = steamAppId ?? await SteamSearchAsync(gameName);
            if (appId.HasValue)
                foreach (var url in SteamImageUrls(appId.Value, Slot.Logo))
                    if (await TrySaveImageAsync(url, folder, Slot.Logo) && File.Exists(logoPng)) return true;

            // This reached only after every source failed, so a generated placeholder still counts
            // as "no real logo".
            return File.Exists(logoPng) && !EvmeRen.Services.Platform.GeneratedGameArtService.IsGenerated(logoPng);
        }
        catch { return false; }
    }

    private static async Task ProcessGameAsync(string gameName, int? providedSteamAppId, bool skipHeroFetch = false)
    {
        // Each game gets its own folder under data/img, named after the game with invalid file-name characters replaced.
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        string safeName = string.Join("_", gameName.Split(Path.GetInvalidFileNameChars())).Trim();
        string folder = Path.Combine(baseDir, "data", "img", safeName);
        Directory.CreateDirectory(folder);
        // Hero art is resolved first, independently of the slot check below.
        if (!skipHeroFetch)
        {
            try
            {
                await EvmeRen.Services.Platform.HeroArtHealService.TryFetchHeroAsync(gameName, providedSteamAppId, CancellationToken.None).ConfigureAwait(false);
            }
            catch { /* best-effort */ }
        }
        // A slot counts as missing when it has no file, only a generated placeholder, or a wrong-shaped image.
        var allSlots = new[] { Slot.Portrait, Slot.Wide, Slot.Background, Slot.Logo };
        string[] exts = { ".png", ".jpg", ".webp" };
        var missing = new HashSet<Slot>();
        foreach (var slot in allSlots)
        {
            bool hasReal;
            var baseName = SlotFileName(slot);
            // A slot is filled if any one of the three extensions holds a real, correctly shaped
            // file.
            hasReal = exts.Any(ext =>
            {
                var p = Path.Combine(folder, baseName + ext);
                return File.Exists(p)
                    && !EvmeRen.Services.Platform.GeneratedGameArtService.IsGenerated(p)
                    && !IsWrongShapeForSlot(p, slot);
            });
            if (!hasReal) missing.Add(slot);
        }
        // Nothing is fetched, not even a Steam search, when all four slots are already real.
        if (missing.Count == 0) return;

        // Steam app id: the provided one, otherwise a Steam store search once SteamGridDB has left slots unfilled.
        System.Nullable<int> resolvedSteamAppId = providedSteamAppId;

        // ============ Phase 1 — SteamGridDB ============
        int? sgdbId = await SgdbSearchAsync(gameName, providedSteamAppId);
        if (sgdbId.HasValue)
        {
            // A copy is iterated because filled slots are removed from the set during the loop.
            foreach (var slot in missing.ToList())
            {
                var url = await SgdbGetImageUrlAsync(sgdbId.Value, slot);
                if (url != null && await TrySaveImageAsync(url, folder, slot))
                    missing.Remove(slot);
            }
        }
        if (missing.Count == 0) return;

        // The Steam search runs only after SteamGridDB has left slots unfilled, so games fully
        // covered by SteamGridDB skip it.
        if (!resolvedSteamAppId.HasValue)
            resolvedSteamAppId = await SteamSearchAsync(gameName);

        // ============ Phase 2 — Steam CDN, then Steam store API ============
        if (resolvedSteamAppId.HasValue)
        {
            foreach (var slot in missing.ToList())
            {
                bool saved = false;
                // Library CDN URLs first; fall back to the header / screenshot URLs from the Steam store response.
                foreach (var url in SteamImageUrls(resolvedSteamAppId.Value, slot))
                    if (await TrySaveImageAsync(url, folder, slot)) { saved = true; break; }
                if (!saved)
                    foreach (var url in await SteamStoreUrlsAsync(resolvedSteamAppId.Value, slot))
                        if (await TrySaveImageAsync(url, folder, slot)) { saved = true; break; }
                if (saved) missing.Remove(slot);
            }
        }
        if (missing.Count == 0) return;

        // ============ Phase 3 — IGDB (last resort, portrait and background only) ============
        var igdbSlots = missing.Where(s => s == Slot.Portrait || s == Slot.Background).ToList();
        if (igdbSlots.Count > 0)
        {
            var igdbGame = await IgdbSearchAsync(gameName);
            if (igdbGame != null)
            {
                foreach (var slot in igdbSlots)
                {
                    var url = IgdbImageUrl(igdbGame, slot);
                    if (url != null && await TrySaveImageAsync(url, folder, slot))
                        missing.Remove(slot);
                }
            }
        }

        // Still no portrait: let the composer build one from the game's other art.
        if (missing.Contains(Slot.Portrait))
        {
            try { EvmeRen.Services.Platform.PortraitComposer.EnsurePortrait(gameName); }
            catch { /* compositing is best-effort */ }
        }
    }

    private static string GetOrCreateFolder(string gameName)
    {
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        string safeName = string.Join("_", gameName.Split(Path.GetInvalidFileNameChars())).Trim();
        var folder = Path.Combine(baseDir, "data", "img", safeName);
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Returns the existing portrait image path for a game, or null if none is on disk.
    /// </summary>
    public static string? GetExistingPortraitPath(string gameName)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(gameName)) return null;
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string safeName = string.Join("_", gameName.Split(Path.GetInvalidFileNameChars())).Trim();
            var folder = Path.Combine(baseDir, "data", "img", safeName);
            if (!Directory.Exists(folder)) return null;
            // The first match of any extension is returned. Whether it is generated or
            // wrong-shaped is not checked here.
            var found = Directory.GetFiles(folder, "portrait.*");
            return found.Length > 0 ? found[0] : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Downloads ONE caller-supplied image URL into the game's cache folder as the given slot, reusing the
    /// fetcher's validation and ledgers. slotName is "portrait" | "wide" | "background" | "logo"; anything
    /// else is declined (returns false).
    /// </summary>
    public static async Task<bool> TrySaveCatalogArtAsync(string gameName, string slotName, string url)
    {
        if (string.IsNullOrWhiteSpace(gameName) || string.IsNullOrWhiteSpace(url)) return false;
        // Slot names are matched case-insensitively after trimming. A null name becomes empty and
        // is declined.
        var slot = (slotName ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "portrait"   => Slot.Portrait,
            "wide"       => Slot.Wide,
            "background" => Slot.Background,
            "logo"       => Slot.Logo,
            _            => (Slot?)null,
        };
        if (slot is null) return false;
        try
        {
            var folder = GetOrCreateFolder(gameName);
            return await TrySaveImageAsync(url, folder, slot.Value).ConfigureAwait(false);
        }
        catch { return false; }
    }

    private static string SlotFileName(Slot slot) => slot switch
    {
        Slot.Portrait => "portrait",
        Slot.Wide => "wide",
        Slot.Background => "background",
        Slot.Logo => "logo",
        _ => slot.ToString().ToLower()
    };

    private record SgdbSearchResponse([property: JsonPropertyName("data")] SgdbGameEntry[]? Data);
    // /games/steam/{appId} response (SGDB ID resolution)
    private record SgdbGameBySteamResponse([property: JsonPropertyName("data")] SgdbGameEntry? Data);
    private record SgdbGameEntry([property: JsonPropertyName("id")] int Id);
    private record SgdbImageResponse([property: JsonPropertyName("data")] SgdbImageEntry[]? Data);
    private record SgdbImageEntry(
        [property: JsonPropertyName("id")] int Id,
        [property: JsonPropertyName("url")] string Url,
        [property: JsonPropertyName("thumb")] string Thumb);
    private record SteamSearchResponse([property: JsonPropertyName("items")] SteamItem[]? Items);
    private record SteamItem([property: JsonPropertyName("id")] int Id);
    private record IgdbGame(
        [property: JsonPropertyName("id")] int Id,
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("cover")] IgdbImage? Cover,
        [property: JsonPropertyName("artworks")] IgdbImage[]? Artworks,
        [property: JsonPropertyName("screenshots")] IgdbImage[]? Screenshots = null);
    private record IgdbImage([property: JsonPropertyName("image_id")] string? ImageId,
        [property: JsonPropertyName("width")] int Width = 0,
        [property: JsonPropertyName("height")] int Height = 0);

    private static async Task<bool> TrySaveImageAsync(string url, string folder, Slot slot)
    {
        try
        {
            // Rejected URLs are remembered across runs. Network failures and 403/429/5xx are transient,
            // so only authoritative image misses (404/410) are persisted below.
            if (EvmeRen.Services.Platform.ImageDownloadLedger.IsRejected(url, SlotScope(slot))) return false;

            // ResponseHeadersRead lets the status, content type and declared length be checked
            // before the body is buffered.
            using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // Only 404/410 are persisted as rejected. Other failures stay retryable on later
                // calls.
                if (IsGoneForGood(response.StatusCode))
                    EvmeRen.Services.Platform.ImageDownloadLedger.RecordRejected(url, SlotScope(slot));
                return false;
            }

            var contentType = response.Content.Headers.ContentType?.MediaType ?? "";
            // Any content type other than PNG or WebP is saved with a .jpg extension. A non-image
            // type is rejected just below.
            string ext = contentType switch { "image/png" => ".png", "image/webp" => ".webp", _ => ".jpg" };
            // The logo slot needs a transparent PNG.
            if (slot == Slot.Logo && ext != ".png")
            {
                EvmeRen.Services.Platform.ImageDownloadLedger.RecordRejected(url, SlotScope(slot));
                return false;
            }
            if (!contentType.StartsWith("image/")) { EvmeRen.Services.Platform.ImageDownloadLedger.RecordRejected(url, SlotScope(slot)); return false; }

            var path = Path.Combine(folder, SlotFileName(slot) + ext);

            // Reject a declared oversized Content-Length before reading the body. The post-read size check
            // below still applies for chunked/undeclared responses.
            if (response.Content.Headers.ContentLength is long declaredLength
                && declaredLength > MaxImageBytes)
            {
                EvmeRen.Services.Platform.ImageDownloadLedger.RecordRejected(url, SlotScope(slot));
                return false;
            }

            var bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            // With a 12 MB limit, a body of 12,582,913 bytes or more is rejected. This catches
            // chunked responses that declared no length.
            if (bytes.Length > MaxImageBytes)
            {
                EvmeRen.Services.Platform.ImageDownloadLedger.RecordRejected(url, SlotScope(slot));
                return false;
            }

            // Reject suspiciously small payloads (< 5 KB) as 1x1 transparent pixels or error pages.
            if (bytes.Length < 5 * 1024)
            {
                EvmeRen.Services.Platform.ImageDownloadLedger.RecordRejected(url, SlotScope(slot));
                return false;
            }

            // Record the content hash for this URL from the in-memory bytes.
            EvmeRen.Services.Platform.ImageDownloadLedger.RecordContent(url, bytes);

            // A re-fetch that produced byte-identical content to the file already on disk is not written again.
            bool alreadyIdentical = EvmeRen.Services.Platform.ImageDownloadLedger.FileMatchesBytes(path, bytes);

            if (!alreadyIdentical)
            {
                await System.IO.File.WriteAllBytesAsync(path, bytes).ConfigureAwait(false);
                // The file hash cache for this path is dropped after the write, so the next
                // comparison reads the new bytes.
                EvmeRen.Services.Platform.ImageDownloadLedger.InvalidateFileHash(path);
            }

            // Real art now occupies this slot: clear its generated and composed markers, and remove generated
            // siblings with a different extension.
            try
            {
                EvmeRen.Services.Platform.GeneratedGameArtService.ClearGeneratedMarker(path);
                try { var composedMarker = path + ".gscomposed"; if (System.IO.File.Exists(composedMarker)) System.IO.File.Delete(composedMarker); } catch { }
                foreach (var otherExt in new[] { ".png", ".jpg", ".webp" })
                {
                    var sibling = Path.Combine(folder, SlotFileName(slot) + otherExt);
                    // The saved file itself is skipped, so only generated files with a different
                    // extension are deleted. Real art under another extension is kept.
                    if (string.Equals(sibling, path, StringComparison.OrdinalIgnoreCase)) continue;
                    if (File.Exists(sibling) && EvmeRen.Services.Platform.GeneratedGameArtService.IsGenerated(sibling))
                    {
                        EvmeRen.Services.Platform.GeneratedGameArtService.ClearGeneratedMarker(sibling);
                        File.Delete(sibling);
                    }
                }
            }
            catch { }

            // Identical content already passed validation when it was first written, so the decode
            // check is skipped.
            if (alreadyIdentical)
                return true;

            // Validate the bytes decode; an undecodable file is deleted and its URL rejected.
            try
            {
                // The decode runs at a 64-pixel width only to prove the bytes are a readable
                // image. Freezing and OnLoad release the stream before the MemoryStream is
                // disposed.
                var decodedOk = EvmeRen.Helpers.Imaging.ImageDecodeGate.Run(() =>
                {
                    using var ms = new MemoryStream(bytes);
                    var decoded = new BitmapImage();
                    decoded.BeginInit();
                    decoded.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                    decoded.StreamSource = ms;
                    decoded.CacheOption = BitmapCacheOption.OnLoad;
                    decoded.DecodePixelWidth = 64;
                    decoded.EndInit();
                    decoded.Freeze();
                    return decoded.PixelWidth > 0 && decoded.PixelHeight > 0;
                });
                // Any image that decodes to a zero-size result is deleted and its URL is rejected
                // for this slot scope.
                if (!decodedOk)
                {
                    try { File.Delete(path); } catch { }
                    EvmeRen.Services.Platform.ImageDownloadLedger.RecordRejected(url, SlotScope(slot));
                    return false;
                }
            }
            catch { /* If the decode check itself fails, the file is kept. */ }
            return true;
        }
        catch { return false; }
    }

    private static void ApplySgdbAuth(HttpRequestMessage request) =>
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", SteamGridDbApiKey);

    private static bool LookupKnownEmpty(string key)
    {
        // A ledger failure reads as "not known empty", so the lookup proceeds over the network.
        try { return EvmeRen.Services.Platform.ImageDownloadLedger.IsRejected(key, LookupScope); }
        catch { return false; }
    }
    private static void RememberLookupEmpty(string key)
    {
        try { EvmeRen.Services.Platform.ImageDownloadLedger.RecordRejected(key, LookupScope); }
        catch { /* best-effort */ }
    }

    /// <summary>SteamGridDB game id, by Steam app id when one is known, otherwise by name.</summary>
    private static async Task<int?> SgdbSearchAsync(string name, int? steamAppId = null)
    {
        // The cache key prefers the Steam app id, so the same game looked up by id and by name is
        // cached under two separate entries. A missing name becomes an empty key.
        var cacheKey = steamAppId is > 0 ? $"app:{steamAppId.Value}" : $"name:{name ?? string.Empty}";
        if (_sgdbIdCache.TryGetValue(cacheKey, out var cachedId)) return cachedId;
        // Lookups that were definitively empty in an earlier run are skipped.
        if (LookupKnownEmpty($"sgdb:game:{cacheKey}"))
        {
            try { _sgdbIdCache[cacheKey] = null; } catch { }
            return null;
        }

        var (definitive, resolved) = await SgdbSearchUncachedAsync(name, steamAppId);
        // Only a definitive answer is cached. A definitive null is also persisted to the ledger,
        // so later runs skip the lookup. A failed request returns (false, null) and is retried on
        // the next call.
        if (definitive) { try { _sgdbIdCache[cacheKey] = resolved; } catch { } if (resolved == null) RememberLookupEmpty($"sgdb:game:{cacheKey}"); }
        return resolved;
    }

    private static async Task<(bool Definitive, int? Id)> SgdbSearchUncachedAsync(string name, int? steamAppId)
    {
        try
        {
            // Known Steam app id: direct lookup via /games/steam/{appId}.
            if (steamAppId is > 0)
            {
                try
                {
                    using var req = new HttpRequestMessage(HttpMethod.Get, $"{SgdbBase}/games/steam/{steamAppId.Value}");
                    ApplySgdbAuth(req);
                    using var resp = await Http.SendAsync(req);
                    if (resp.IsSuccessStatusCode)
                    {
                        var data = await resp.Content.ReadFromJsonAsync<SgdbGameBySteamResponse>();
                        int id = data?.Data?.Id ?? 0;
                        // An id of 0 or a missing entry falls through to the name search instead
                        // of returning "not found", so an unmapped app id can still resolve by
                        // name.
                        if (id > 0) return (true, id);
                    }
                }
                catch { /* fall through to name search */ }
            }

            // Name search fallback.
            string url = $"https://www.steamgriddb.com/api/v2/search/autocomplete/{Uri.EscapeDataString(name)}";
            using var req2 = new HttpRequestMessage(HttpMethod.Get, url);
            ApplySgdbAuth(req2);
            using var resp2 = await Http.SendAsync(req2);
            // A non-success status counts as inconclusive, so nothing is cached and the ledger is
            // left alone.
            if (!resp2.IsSuccessStatusCode) return (false, null);
            var data2 = await resp2.Content.ReadFromJsonAsync<SgdbSearchResponse>();
            // The first autocomplete hit is taken as the game. An empty result list is a
            // definitive "nothing found".
            return (true, data2?.Data?.FirstOrDefault()?.Id);
        }
        catch { return (false, null); }
    }

    private static async Task<string?> SgdbGetImageUrlAsync(int gameId, Slot slot)
    {
        string cacheKey = $"{gameId}/{slot}";
        if (_sgdbUrlCache.TryGetValue(cacheKey, out var cachedUrl)) return cachedUrl;
        // Lookups that were definitively empty in an earlier run are skipped.
        if (LookupKnownEmpty($"sgdb:img:{cacheKey}"))
        {
            try { _sgdbUrlCache[cacheKey] = null; } catch { }
            return null;
        }

        var (definitive, resolved) = await SgdbGetImageUrlUncachedAsync(gameId, slot);
        // Empty or whitespace URLs are persisted as known-empty. The in-memory cache keeps the
        // resolved value exactly as returned.
        if (definitive) { try { _sgdbUrlCache[cacheKey] = resolved; } catch { } if (string.IsNullOrWhiteSpace(resolved)) RememberLookupEmpty($"sgdb:img:{cacheKey}"); }
        return resolved;
    }

    private static async Task<(bool Definitive, string? Url)> SgdbGetImageUrlUncachedAsync(int gameId, Slot slot)
    {
        try
        {
            string url = slot switch
            {
                Slot.Portrait => $"{SgdbBase}/grids/game/{gameId}?dimensions=600x900",
                Slot.Wide => $"{SgdbBase}/grids/game/{gameId}?dimensions=920x430&styles=alternate,blurred",
                Slot.Background => $"{SgdbBase}/heroes/game/{gameId}",
                Slot.Logo => $"{SgdbBase}/logos/game/{gameId}",
                _ => throw new ArgumentOutOfRangeException()
            };

            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            ApplySgdbAuth(request);
            using var response = await Http.SendAsync(request);
            if (!response.IsSuccessStatusCode) return (false, null);

            var data = await response.Content.ReadFromJsonAsync<SgdbImageResponse>();

            // Wide fallback: when no banner matches the style filter, retry the 920x430 grids without it.
            if (slot == Slot.Wide && (data?.Data == null || data.Data.Length == 0))
            {
                string portraitUrl = $"{SgdbBase}/grids/game/{gameId}?dimensions=920x430";
                using var portraitRequest = new HttpRequestMessage(HttpMethod.Get, portraitUrl);
                ApplySgdbAuth(portraitRequest);
                using var portraitResponse = await Http.SendAsync(portraitRequest);
                if (!portraitResponse.IsSuccessStatusCode) return (false, null);
                data = await portraitResponse.Content.ReadFromJsonAsync<SgdbImageResponse>();
            }

            // Only the first image entry is used. Its full-size Url is downloaded, not the
            // thumbnail.
            return (true, data?.Data?.FirstOrDefault()?.Url);
        }
        catch { return (false, null); }
    }

    private static async Task<int?> SteamSearchAsync(string name)
    {
        if (_steamIdCache.TryGetValue(name ?? string.Empty, out var cachedId)) return cachedId;
        // Names that had no Steam match in an earlier run are skipped.
        if (LookupKnownEmpty($"steam:app:{name ?? string.Empty}"))
        {
            try { _steamIdCache[name ?? string.Empty] = null; } catch { }
            return null;
        }

        int? resolved;
        bool definitive;
        try
        {
            var data = await Http.GetFromJsonAsync<SteamSearchResponse>(
                string.Format(SteamSearch, Uri.EscapeDataString(name)));
            resolved = data?.Items?.FirstOrDefault()?.Id;
            definitive = true;
        }
        catch { resolved = null; definitive = false; }
        // Name lookups are keyed by the raw name. Any exception, including a non-success status
        // thrown by GetFromJsonAsync, counts as inconclusive and is not cached.
        if (definitive) { try { _steamIdCache[name ?? string.Empty] = resolved; } catch { } if (resolved == null) RememberLookupEmpty($"steam:app:{name ?? string.Empty}"); }
        return resolved;
    }

    private static string[] SteamImageUrls(int appId, Slot slot) => slot switch
    {
        // Steam CDN library art, higher-resolution variants first.
        Slot.Portrait => new[] { $"{SteamCdnBase}/{appId}/library_600x900_2x.jpg", $"{SteamCdnBase}/{appId}/library_600x900.jpg" },
        Slot.Wide => new[] { $"{SteamCdnBase}/{appId}/header.jpg", $"{SteamCdnBase}/{appId}/capsule_616x353.jpg" },
        Slot.Background => new[] { $"{SteamCdnBase}/{appId}/library_hero_2x.jpg", $"{SteamCdnBase}/{appId}/library_hero.jpg" },
        Slot.Logo => new[] { $"{SteamCdnBase}/{appId}/library_logo_2x.png", $"{SteamCdnBase}/{appId}/library_logo.png", $"{SteamCdnBase}/{appId}/logo.png" },
        _ => Array.Empty<string>()
    };

    // Steam Store API fallback for wide/background art the CDN library paths don't have:
    // header_image, capsule_image and the full-size screenshots.
    private static async Task<(string? Header, string? Capsule, string[] Screens)> SteamStoreArtAsync(int appId)
    {
        if (_steamStoreArtCache.TryGetValue(appId, out var cached)) return cached;
        (string?, string?, string[]) empty = (null, null, Array.Empty<string>());
        try
        {
            var url = $"{SteamStoreApi}?appids={appId}&l=english";
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            using var resp = await Http.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return empty;
            await using var stream = await resp.Content.ReadAsStreamAsync();
            using var doc = await System.Text.Json.JsonDocument.ParseAsync(stream);
            // A missing app entry, success=false or a missing data object is cached in memory as
            // empty for this process. A non-success HTTP status and exceptions are not cached, so
            // they get retried.
            if (!doc.RootElement.TryGetProperty(appId.ToString(), out var appEl)) { _steamStoreArtCache[appId] = empty; return empty; }
            if (!appEl.TryGetProperty("success", out var succEl) || !succEl.GetBoolean()) { _steamStoreArtCache[appId] = empty; return empty; }
            if (!appEl.TryGetProperty("data", out var data)) { _steamStoreArtCache[appId] = empty; return empty; }
            var header = data.TryGetProperty("header_image", out var h) ? h.GetString() : null;
            var capsule = data.TryGetProperty("capsule_image", out var c) ? c.GetString() : null;
            var shots = new List<string>();
            if (data.TryGetProperty("screenshots", out var shotsEl) && shotsEl.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var s in shotsEl.EnumerateArray())
                {
                    // Screenshots are collected from path_full only. Entries with a blank path are
                    // dropped.
                    if (s.TryGetProperty("path_full", out var pf) && pf.GetString() is { } p && !string.IsNullOrWhiteSpace(p)) shots.Add(p);
                }
            }
            var result = (header, capsule, shots.ToArray());
            _steamStoreArtCache[appId] = result;
            return result;
        }
        catch { return empty; }
    }

    private static async Task<string[]> SteamStoreUrlsAsync(int appId, Slot slot)
    {
        // Store art only serves the wide and background slots. Portrait and logo get no candidates
        // here.
        if (slot != Slot.Wide && slot != Slot.Background) return Array.Empty<string>();
        var (header, capsule, shots) = await SteamStoreArtAsync(appId);
        var list = new List<string>();
        if (slot == Slot.Wide)
        {
            if (!string.IsNullOrWhiteSpace(header)) list.Add(header);
            if (!string.IsNullOrWhiteSpace(capsule)) list.Add(capsule);
        }
        else
        {
            // Background takes the first three store screenshots, then the header.
            list.AddRange(shots.Take(3));
            if (!string.IsNullOrWhiteSpace(header)) list.Add(header);
        }
        return list.ToArray();
    }

    /// <summary>
    /// True when <paramref name="path"/> is a portrait image that is square or landscape, i.e. clearly the wrong
    /// shape for a portrait cover, so a fetch may replace it. Other slots and unreadable files return false.
    /// </summary>
    private static bool IsWrongShapeForSlot(string path, Slot slot)
    {
        if (slot != Slot.Portrait) return false;
        try
        {
            var (w, h) = EvmeRen.Helpers.Imaging.ImageHeaderReader.GetPixelSize(path);
            if (w <= 0 || h <= 0) return false;
            // For example, a 600x600 or 920x430 file counts as wrong-shaped and gets refetched. A
            // 600x900 file is kept. Unreadable sizes count as fine.
            return w >= h;            // square/landscape can never be a real portrait cover
        }
        catch { return false; }
    }

    private static async Task<IgdbGame?> IgdbSearchAsync(string name)
    {
        try
        {
            // Last-resort fallback for titles neither SteamGridDB nor Steam covers.
            var query = "search \"" + EvmeRen.Services.Platform.IgdbClient.Escape(name) + "\"; " +
                        "fields id,name,cover.image_id,artworks.image_id,artworks.width,artworks.height," +
                        "screenshots.image_id,screenshots.width,screenshots.height; limit 1;";
            var json = await EvmeRen.Services.Platform.IgdbClient.PostAsync("games", query).ConfigureAwait(false);
            if (string.IsNullOrEmpty(json)) return null;
            var games = JsonSerializer.Deserialize<List<IgdbGame>>(json);
            return games?.FirstOrDefault();
        }
        catch { return null; }
    }

    private static string? IgdbImageUrl(IgdbGame game, Slot slot) => slot switch
    {
        // t_cover_big_2x: the large cover size.
        Slot.Portrait => game.Cover?.ImageId is { } coverId ? $"https://images.igdb.com/igdb/image/upload/t_cover_big_2x/{coverId}.jpg" : null,
        // t_original: full-resolution source of the largest artwork or screenshot.
        Slot.Background => LargestIgdbImageId(game) is { } bgId ? $"https://images.igdb.com/igdb/image/upload/t_original/{bgId}.jpg" : null,
        _ => null
    };

    // Picks the artwork or screenshot with the largest pixel area.
    private static string? LargestIgdbImageId(IgdbGame game)
    {
        string? bestId = null;
        long bestArea = -1;
        static void Consider(IgdbImage[]? images, ref string? bestId, ref long bestArea)
        {
            if (images is null) return;
            foreach (var image in images)
            {
                if (image is null || string.IsNullOrWhiteSpace(image.ImageId)) continue;
                // Widths and heights are clamped to zero and multiplied as long, so negative or
                // huge sizes cannot overflow or win. An image with no size still beats the initial
                // -1.
                long area = (long)Math.Max(0, image.Width) * Math.Max(0, image.Height);
                // Strict ">" keeps the first image on ties, and artworks are considered before
                // screenshots, so an artwork wins an equal-area tie.
                if (area > bestArea) { bestArea = area; bestId = image.ImageId; }
            }
        }
        Consider(game.Artworks, ref bestId, ref bestArea);
        // This returns null when neither list has an image with a usable id.
        Consider(game.Screenshots, ref bestId, ref bestArea);
        return bestId;
    }
}
