/*
 * Checks whether a game's stored hero art scores below the HeroArtScoring threshold and, if it
 * does, tries to replace it with images from the Steam store API. The Steam app id is taken from
 * the game or found by a name search, and search results are cached. The candidate list is the raw
 * background plus up to three full screenshots. Each candidate's pixel size is probed from its
 * first bytes, and only images that could beat the best local score are downloaded; the first one
 * that really does is written as hero.jpg or hero.png. ImageDownloadLedger is read and updated
 * along the way to skip rejected URLs, reuse measured sizes and recognise content already on disk.
 * Nearly every failure is swallowed and reported as false, null or an unknown probe rather than
 * thrown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace EvmeRen.Services.Platform
{
    public static class HeroArtHealService
    {
        /// <summary>
        /// One client is shared by all Steam requests. It has a 20 second timeout and a
        /// browser-like User-Agent, both set in the static constructor.
        /// </summary>
        private static readonly HttpClient Http;

        /// <summary>
        /// {0} receives the URI-escaped game name. Results are asked for in English for the US
        /// store.
        /// </summary>
        private const string SteamSearchUrl = "https://store.steampowered.com/api/storesearch/?term={0}&l=english&cc=US";

        /// <summary>
        /// {0} receives a numeric app id. The response is an object keyed by that id as a string.
        /// </summary>
        private const string SteamDetailsUrl = "https://store.steampowered.com/api/appdetails?appids={0}&l=english&cc=us";

        private const int MaxScreenshotTries = 3;

        private const int ProbeHeaderBytes = 65536;

        private const int ProbeChunkBytes = 4096;

        /// <summary>
        /// 12 MiB (12 * 1024 * 1024). This caps both the declared Content-Length and the bytes
        /// actually received by DownloadImageAsync.
        /// </summary>
        private const int MaxDownloadBytes = 12582912;

        private const string HeroScope = "hero";

        /// <summary>
        /// Keyed by game name, ignoring case. A stored null means a search succeeded but found no
        /// usable id, so later lookups for that name return null without hitting the network again.
        /// </summary>
        private static readonly ConcurrentDictionary<string, int?> _appIdCache;

        /// <summary>
        /// Only 404 and 410 count as permanent. These are the only HTTP failures that mark a URL as
        /// rejected, so transient errors such as 500 or 503 leave it eligible on a later run.
        /// </summary>
        private static bool IsGoneForGood(HttpStatusCode status)
        {
            if (status != HttpStatusCode.NotFound)
            {
                return status == HttpStatusCode.Gone;
            }

            return true;
        }

        static HeroArtHealService()
        {
            Http = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(20.0)
            };
            _appIdCache = new ConcurrentDictionary<string, int?>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // If the header can't be added, the client is kept and still used without it.
                Http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64) EvmeRen");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the highest FillScore among the game's local hero candidates. It returns
        /// double.MinValue when there are none, or when no file's size can be read, because
        /// FillScore gives MinValue for non-positive sizes. An exception part way through still
        /// returns the best score seen before it.
        /// </summary>
        public static double BestLocalScore(string gameName)
        {
            double num = double.MinValue;
            try
            {
                List<string> heroArtworkCandidates = ImageStorageService.GetHeroArtworkCandidates(gameName);
                foreach (string path in heroArtworkCandidates)
                {
                    var readPixelSize = ReadPixelSize(path);
                    int item = readPixelSize.Item1;
                    int item2 = readPixelSize.Item2;
                    double num2 = HeroArtScoring.FillScore(item, item2);
                    if (num2 > num)
                    {
                        num = num2;
                    }
                }
            }
            catch
            {
            }

            return num;
        }

        /// <summary>
        /// Returns false once a heal has been attempted, whatever the art now scores. Otherwise it
        /// returns true when the best local score is below 2.7, and that includes a game with no
        /// local hero at all (score MinValue).
        /// </summary>
        public static bool NeedsBetterHero(EvmeRen.Models.GameData game)
        {
            if (game == null || string.IsNullOrWhiteSpace(game.Name))
            {
                return false;
            }

            if (game.HeroArtHealAttempted)
            {
                return false;
            }

            return !HeroArtScoring.IsGoodEnough(BestLocalScore(game.Name));
        }

        /// <summary>
        /// Wraps TryFetchHeroAsync for a game object and sets HeroArtHealAttempted after any
        /// finished run, whether it succeeded or not, so NeedsBetterHero stops offering the game. A
        /// cancelled run leaves the flag unset, so the game can be tried again.
        /// </summary>
        public static async Task<bool> TryHealAsync(EvmeRen.Models.GameData game, CancellationToken token = default(CancellationToken))
        {
            if (game == null || string.IsNullOrWhiteSpace(game.Name))
            {
                return false;
            }

            try
            {
                int value;
                // The stored AppId is used only for Steam games and only if it parses to a
                // positive int. For example, "440" gives 440, while "0", "" or a non-numeric value
                // gives null, which makes TryFetchHeroAsync search Steam by name instead.
                int? knownAppId = (game.IsSteamGame && int.TryParse(game.AppId, out value) && value > 0) ? new int?(value) : null;
                bool result = await TryFetchHeroAsync(game.Name, knownAppId, token).ConfigureAwait(continueOnCapturedContext: false);
                if (!token.IsCancellationRequested)
                {
                    game.HeroArtHealAttempted = true;
                }

                return result;
            }
            catch (OperationCanceledException)
            {
                // Cancellation returns false without marking the game, unlike the general catch
                // below.
                return false;
            }
            catch
            {
                if (!token.IsCancellationRequested)
                {
                    try
                    {
                        game.HeroArtHealAttempted = true;
                    }
                    catch
                    {
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Returns true only when SaveHero succeeds for some candidate. It returns false when local
        /// art is already good enough, no app id is found, or no candidate strictly beats the local
        /// best score. localBest is measured once, before any download, and every candidate is
        /// compared against that same value.
        /// </summary>
        public static async Task<bool> TryFetchHeroAsync(string gameName, int? steamAppId, CancellationToken token = default(CancellationToken))
        {
            if (string.IsNullOrWhiteSpace(gameName))
            {
                return false;
            }

            try
            {
                double localBest = BestLocalScore(gameName);
                if (HeroArtScoring.IsGoodEnough(localBest))
                {
                    return false;
                }

                // A positive caller-supplied id skips the search. A null or non-positive one falls
                // back to SearchSteamAppIdAsync, which may answer from its cache.
                int? appId = ((steamAppId.HasValue && steamAppId.Value > 0) ? steamAppId : (await SearchSteamAppIdAsync(gameName, token).ConfigureAwait(continueOnCapturedContext: false)));
                if (token.IsCancellationRequested || !appId.HasValue)
                {
                    return false;
                }

                List<string> urls = await GetCandidateUrlsAsync(appId.Value, token).ConfigureAwait(continueOnCapturedContext: false);
                if (token.IsCancellationRequested)
                {
                    return false;
                }

                // Candidates are tried in list order, background first and then screenshots, and
                // the first one that is saved ends the loop.
                foreach (string url in urls)
                {
                    if (token.IsCancellationRequested)
                    {
                        return false;
                    }

                    // URLs already rejected for the hero scope, by this run or an earlier one, are
                    // never fetched again.
                    if (ImageDownloadLedger.IsRejected(url, "hero"))
                    {
                        continue;
                    }

                    // Skips a URL whose recorded content already is the current hero file, so the
                    // same image isn't downloaded just to be found identical.
                    if (HeroAlreadyIsUrlContent(gameName, url))
                    {
                        continue;
                    }

                    ProbeResult probe = await ProbeImageSizeAsync(url, token).ConfigureAwait(continueOnCapturedContext: false);
                    // An Unusable probe means a non-success status or a non-image content type was
                    // seen. An Unknown probe is still downloaded, because its size can only be
                    // learned from the full bytes.
                    if (!probe.IsUsable)
                    {
                        continue;
                    }

                    // When the size is known in advance, a candidate that can't strictly improve
                    // on the local art is skipped before downloading. For example, an 800x600
                    // screenshot scores 1.75, so it loses to a local 1280x720 image that scores
                    // 2.6.
                    if (probe.IsKnown && HeroArtScoring.FillScore(probe.Width, probe.Height) <= localBest)
                    {
                        continue;
                    }

                    var download = await DownloadImageAsync(url, token).ConfigureAwait(continueOnCapturedContext: false);
                    if (!download.HasValue)
                    {
                        continue;
                    }

                    var (bytes, extension) = download.Value;
                    try
                    {
                        // Storing the content hash lets HeroAlreadyIsUrlContent recognise this
                        // URL's image on disk in later runs.
                        ImageDownloadLedger.RecordContent(url, bytes);
                    }
                    catch
                    {
                    }

                    var readPixelSizeFromBytes = ReadPixelSizeFromBytes(bytes);
                    int item = readPixelSizeFromBytes.Item1;
                    int item2 = readPixelSizeFromBytes.Item2;
                    double num = HeroArtScoring.FillScore(item, item2);
                    // The decoded size is checked in preference to the probed one. If the bytes
                    // can't be decoded to positive dimensions, the URL is rejected so it isn't
                    // downloaded again.
                    if (item > 0 && item2 > 0)
                    {
                        try
                        {
                            ImageDownloadLedger.RecordSize(url, item, item2);
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        try
                        {
                            ImageDownloadLedger.RecordRejected(url, "hero");
                        }
                        catch
                        {
                        }

                        continue;
                    }

                    // Equal scores are not an improvement, so an equally good image never replaces
                    // the existing one.
                    if (num <= localBest)
                    {
                        continue;
                    }

                    // If saving fails, the loop moves on to the next candidate instead of giving
                    // up.
                    if (SaveHero(gameName, bytes, extension))
                    {
                        return true;
                    }
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true only when the ledger holds a content hash for the URL and either hero.jpg
        /// or hero.png in the game's Data/img folder matches it. The folder path is built the same
        /// way as in SaveHero. Without a stored hash, or on any error, it returns false so the
        /// candidate is still tried.
        /// </summary>
        private static bool HeroAlreadyIsUrlContent(string gameName, string url)
        {
            try
            {
                if (string.IsNullOrEmpty(ImageDownloadLedger.GetContentHash(url)))
                {
                    return false;
                }

                string path = ImageStorageService.MakeSafeFolderName(gameName);
                string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                string path2 = Path.Combine(baseDirectory, "Data", "img", path);
                string[] array = new string[2] { "jpg", "png" };
                foreach (string ext in array)
                {
                    if (ImageDownloadLedger.FileAlreadyHasUrlContent(Path.Combine(path2, "hero." + ext), url))
                    {
                        return true;
                    }
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        private static async Task<int?> SearchSteamAppIdAsync(string gameName, CancellationToken token)
        {
            int id;
            int? cached;
            // A cached entry, including a cached null, is returned as is.
            if (_appIdCache.TryGetValue(gameName, out cached))
            {
                return cached;
            }

            int? found = null;
            bool definitive = false;
            try
            {
                using (HttpResponseMessage response = await Http.GetAsync(string.Format("https://store.steampowered.com/api/storesearch/?term={0}&l=english&cc=US", Uri.EscapeDataString(gameName)), token).ConfigureAwait(continueOnCapturedContext: false))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        // definitive is set only after a success status, so timeouts, network
                        // errors and non-success responses leave nothing in the cache and the
                        // search is retried on the next call.
                        definitive = true;
                        string json = await response.Content.ReadAsStringAsync(token).ConfigureAwait(continueOnCapturedContext: false);
                        using (JsonDocument doc = JsonDocument.Parse(json))
                        {
                            if (doc.RootElement.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
                            {
                                foreach (JsonElement item in items.EnumerateArray())
                                {
                                    // Only the first search result is looked at. If it has no
                                    // positive int id the result is null, even when later items do
                                    // have ids, because both branches break out of the loop.
                                    if (!item.TryGetProperty("id", out var idEl) || !idEl.TryGetInt32(out id) || id <= 0)
                                    {
                                        break;
                                    }

                                    found = id;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            if (definitive)
            {
                try
                {
                    _appIdCache[gameName] = found;
                }
                catch
                {
                }
            }

            return found;
        }

        /// <summary>
        /// Expects a response shaped like {"&lt;appId&gt;": {"success": true, "data": {...}}}. It
        /// returns background_raw first, followed by up to three screenshots' path_full values. Any
        /// failure returns the URLs gathered so far, which may be none. A success value that isn't
        /// a JSON boolean makes GetBoolean throw, and that path ends in the catch with an empty
        /// list.
        /// </summary>
        private static async Task<List<string>> GetCandidateUrlsAsync(int appId, CancellationToken token)
        {
            List<string> urls = new List<string>();
            try
            {
                using (HttpResponseMessage response = await Http.GetAsync(string.Format("https://store.steampowered.com/api/appdetails?appids={0}&l=english&cc=us", appId), token).ConfigureAwait(continueOnCapturedContext: false))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        return urls;
                    }

                    string json = await response.Content.ReadAsStringAsync(token).ConfigureAwait(continueOnCapturedContext: false);
                    using (JsonDocument doc = JsonDocument.Parse(json))
                    {
                        if (!doc.RootElement.TryGetProperty(appId.ToString(), out var appEl) || !appEl.TryGetProperty("success", out var okEl) || !okEl.GetBoolean() || !appEl.TryGetProperty("data", out var dataEl))
                        {
                            return urls;
                        }

                        if (dataEl.TryGetProperty("background_raw", out var bgEl) && bgEl.ValueKind == JsonValueKind.String)
                        {
                            string bg = bgEl.GetString();
                            if (!string.IsNullOrWhiteSpace(bg))
                            {
                                urls.Add(bg);
                            }
                        }

                        if (dataEl.TryGetProperty("screenshots", out var shotsEl) && shotsEl.ValueKind == JsonValueKind.Array)
                        {
                            int taken = 0;
                            foreach (JsonElement shot in shotsEl.EnumerateArray())
                            {
                                // The limit of three counts only screenshots actually added.
                                // Entries with no path_full, a non-string path_full or a blank one
                                // are passed over without using up a slot.
                                if (taken >= 3)
                                {
                                    break;
                                }

                                if (shot.TryGetProperty("path_full", out var pathEl))
                                {
                                    if (pathEl.ValueKind != JsonValueKind.String)
                                    {
                                        continue;
                                    }

                                    string p = pathEl.GetString();
                                    if (!string.IsNullOrWhiteSpace(p))
                                    {
                                        urls.Add(p);
                                        taken++;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return urls;
        }

        /// <summary>
        /// ResponseHeadersRead lets the status, content type and declared length be checked before
        /// the body is buffered. The file extension comes from the Content-Type header, not from
        /// the bytes, and only JPEG and PNG are accepted.
        /// </summary>
        private static async Task<(byte[] bytes, string extension)?> DownloadImageAsync(string url, CancellationToken token)
        {
            try
            {
                using HttpResponseMessage response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(continueOnCapturedContext: false);
                if (!response.IsSuccessStatusCode)
                {
                    if (IsGoneForGood(response.StatusCode))
                    {
                        try
                        {
                            ImageDownloadLedger.RecordRejected(url, "hero");
                        }
                        catch
                        {
                        }
                    }

                    return null;
                }

                string text = response.Content.Headers.ContentType?.MediaType?.ToLowerInvariant() ?? string.Empty;
                string extension;
                if (text == "image/jpeg" || text == "image/jpg")
                {
                    extension = "jpg";
                }
                else if (text == "image/png")
                {
                    extension = "png";
                }
                else
                {
                    try
                    {
                        ImageDownloadLedger.RecordRejected(url, "hero");
                    }
                    catch
                    {
                    }

                    return null;
                }

                long? contentLength = response.Content.Headers.ContentLength;
                // A missing Content-Length passes this check. In that case the size is enforced on
                // the buffered bytes below.
                if (contentLength.HasValue && contentLength.Value > MaxDownloadBytes)
                {
                    try
                    {
                        ImageDownloadLedger.RecordRejected(url, "hero");
                    }
                    catch
                    {
                    }

                    return null;
                }

                byte[] array = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(continueOnCapturedContext: false);
                // An empty or oversized body returns null without marking the URL as rejected,
                // unlike the header checks above.
                if (array.Length == 0 || array.Length > MaxDownloadBytes)
                {
                    return null;
                }

                return (array, extension);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Finds an image's pixel size while reading as little as possible. A size the ledger
        /// already knows needs no request. Otherwise the method reads at most 64 KiB of the body,
        /// tries to parse the header after the first read, and tries again each time at least 4 KiB
        /// more has arrived. Leaving the using block disposes the response and drops the rest of
        /// the body.
        /// </summary>
        private static async Task<ProbeResult> ProbeImageSizeAsync(string url, CancellationToken token)
        {
            int knownW;
            int knownH;
            if (ImageDownloadLedger.TryGetSize(url, out knownW, out knownH))
            {
                return ProbeResult.Measured(knownW, knownH);
            }

            try
            {
                using HttpResponseMessage response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(continueOnCapturedContext: false);
                if (!response.IsSuccessStatusCode)
                {
                    if (IsGoneForGood(response.StatusCode))
                    {
                        try
                        {
                            ImageDownloadLedger.RecordRejected(url, "hero");
                        }
                        catch
                        {
                        }
                    }

                    return ProbeResult.Unusable;
                }

                string text = response.Content.Headers.ContentType?.MediaType?.ToLowerInvariant() ?? string.Empty;
                // The same JPEG/PNG rule as DownloadImageAsync. An image of another type could
                // never be saved, so it is rejected here already.
                if (text != "image/jpeg" && text != "image/jpg" && text != "image/png")
                {
                    try
                    {
                        ImageDownloadLedger.RecordRejected(url, "hero");
                    }
                    catch
                    {
                    }

                    return ProbeResult.Unusable;
                }

                using Stream stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(continueOnCapturedContext: false);
                byte[] head = new byte[65536];
                int filled = 0;
                int nextParseAt = 0;
                while (filled < head.Length)
                {
                    int read = await stream.ReadAsync(head.AsMemory(filled, head.Length - filled), token).ConfigureAwait(continueOnCapturedContext: false);
                    if (read <= 0)
                    {
                        break;
                    }

                    filled += read;
                    // Traced with reads of 1000, 2000 and 3000 bytes: the first parse runs at 1000
                    // and sets nextParseAt to 5096, the check at 3000 is skipped, and the next
                    // parse runs at 6000.
                    if (filled < nextParseAt)
                    {
                        continue;
                    }

                    nextParseAt = filled + 4096;
                    if (EvmeRen.Helpers.Imaging.ImageHeaderReader.TryGetPixelSizeFromHeader(head, filled, out var w, out var h))
                    {
                        try
                        {
                            ImageDownloadLedger.RecordSize(url, w, h);
                        }
                        catch
                        {
                        }

                        return ProbeResult.Measured(w, h);
                    }
                }

                // The loop ends at end of stream or with the buffer full, and possibly just after
                // a skipped parse, so one last attempt is made on everything read.
                if (filled > 0 && EvmeRen.Helpers.Imaging.ImageHeaderReader.TryGetPixelSizeFromHeader(head, filled, out var fw, out var fh))
                {
                    try
                    {
                        ImageDownloadLedger.RecordSize(url, fw, fh);
                    }
                    catch
                    {
                    }

                    return ProbeResult.Measured(fw, fh);
                }

                // Unknown rather than Unusable, so the caller still downloads the image and
                // measures it from the full bytes. The catch below does the same.
                return ProbeResult.Unknown;
            }
            catch
            {
                return ProbeResult.Unknown;
            }
        }

        /// <summary>
        /// Writes the image to Data/img/&lt;safe folder&gt;/hero.&lt;ext&gt; under the application
        /// base directory, creating the folder if needed. It then deletes the hero file with the
        /// other extension, so one hero file is left in that folder. Returns false only when the
        /// write or path setup throws; a failed delete of the other file still returns true.
        /// </summary>
        private static bool SaveHero(string gameName, byte[] bytes, string extension)
        {
            try
            {
                string path = ImageStorageService.MakeSafeFolderName(gameName);
                string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                string text = Path.Combine(baseDirectory, "Data", "img", path);
                Directory.CreateDirectory(text);
                string text2 = Path.Combine(text, "hero." + extension);
                string path2 = Path.Combine(text, "hero." + ((extension == "jpg") ? "png" : "jpg"));
                // When the file already holds exactly these bytes, the write is skipped, but the
                // other-extension file is still removed and the call counts as a success.
                if (ImageDownloadLedger.FileMatchesBytes(text2, bytes))
                {
                    try
                    {
                        if (File.Exists(path2))
                        {
                            File.Delete(path2);
                        }
                    }
                    catch
                    {
                    }

                    return true;
                }

                File.WriteAllBytes(text2, bytes);
                // The file's content changed, so any hash the ledger cached for this path would
                // now be stale.
                ImageDownloadLedger.InvalidateFileHash(text2);
                try
                {
                    if (File.Exists(path2))
                    {
                        File.Delete(path2);
                    }
                }
                catch
                {
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        private static (int Width, int Height) ReadPixelSize(string path)
        {
            return EvmeRen.Helpers.Imaging.ImageHeaderReader.GetPixelSize(path);
        }

        private static (int Width, int Height) ReadPixelSizeFromBytes(byte[] bytes)
        {
            return EvmeRen.Helpers.Imaging.ImageHeaderReader.GetPixelSizeFromBytes(bytes);
        }

        /// <summary>
        /// Has three states. Unusable means skip the URL. Unknown means usable, but the size must
        /// come from downloading. Measured carries positive width and height, which alone makes
        /// IsKnown true.
        /// </summary>
        private readonly struct ProbeResult
        {
            public bool IsUsable { get; }
            public bool IsKnown { get; }
            public int Width { get; }
            public int Height { get; }

            public static ProbeResult Unusable => new ProbeResult(usable: false, known: false, 0, 0);

            public static ProbeResult Unknown => new ProbeResult(usable: true, known: false, 0, 0);

            public static ProbeResult Measured(int width, int height)
            {
                // A non-positive size from the ledger or the header parser falls back to Unknown,
                // so FillScore is never compared on an invalid size.
                if (width <= 0 || height <= 0)
                {
                    return Unknown;
                }

                return new ProbeResult(usable: true, known: true, width, height);
            }

            private ProbeResult(bool usable, bool known, int width, int height)
            {
                IsUsable = usable;
                IsKnown = known;
                Width = width;
                Height = height;
            }
        }
    }
}
