/*
 * Finds, downloads and stores game artwork and metadata, and builds the thumbnail strip for a
 * selected game. FetchMetadata walks a sorted title list. For each game it calls
 * FetchAndProcessImageDeep four times, each time with GetHighestQualityImageUrl as the URL source.
 * That method asks SteamGridDB first, then IGDB, then FreeToGame, and keeps the largest candidate.
 * Downloaded bytes are deduplicated by MD5, decoded or resized on the UI dispatcher through
 * ImageDecodeGate, and saved by ImageStorageService. The paths are then set on the matching
 * GameData. All HTTP goes through one static HttpClient, while thumbnail loading and progress
 * reporting keep per-instance state that later calls cancel or overwrite.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;

namespace EvmeRen.Services.Platform
{
    /// <summary>
    /// Manages image fetching, GridDB integration, and thumbnail rendering.
    /// </summary>
    public class GameImageManager
    {
        /// <summary>
        /// A shared, reusable HttpClient instance.
        /// Creating a new HttpClient for every download leaks sockets under heavy use
        /// (Microsoft docs: "HttpClient is intended to be instantiated once and reused
        /// throughout the life of an application"). On .NET 6+ the per-host connection
        /// pool also keeps TCP+TLS warm between downloads, which is a real perf win when
        /// many games are being processed in sequence.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();

        /// <summary>
        /// Computed once when the type is first used, from the settings data folder, and shared by
        /// the save, load and clear methods below.
        /// </summary>
        private static string GlobalProcessStateFilePath = Path.Combine(SettingsService.GetDataFolderPath(), "RB6QK.sysdat");

        /// <summary>
        /// One possible image from a web service: its URL and the pixel size the service reported
        /// or the code assumed. Width times Height is the only ranking key, so a candidate with 0
        /// for either dimension ranks below every candidate with real dimensions.
        /// </summary>
        public class ImageCandidate
        {
            public string Url { get; set; } = string.Empty;
            public int Width { get; set; }
            public int Height { get; set; }
        }

        /// <summary>
        /// Read from ApiKeyStore on every access, so each SteamGridDB request sends whatever key is
        /// current at that moment.
        /// </summary>
        private static string SteamGridDbApiKey => Helpers.ApiKeyStore.SteamGridDbApiKey;

        /// <summary>
        /// True while a Background-priority progress callback is queued on the dispatcher. The
        /// download loop queues a new callback only when this is false, so bursts of finished games
        /// collapse into one UI update.
        /// </summary>
        private bool _metaProgressApplyQueued;
        /// <summary>
        /// Latest progress snapshot, overwritten after every game. The queued dispatcher callback
        /// reads whatever value is here when it finally runs, not the value at queue time.
        /// </summary>
        private (int Completed, int Total, string CurrentGame)? _pendingMetaProgress;
        
        //
        // For metadata downloads
        //
        /// <summary>
        /// Fetches an image from the URL returned by the fetcher, skips duplicates and saves it to disk.
        /// </summary>
        private async Task<string> FetchAndProcessImageDeep(
            string gameName, 
            string imageType, 
            HashSet<string> downloadedHashes, 
            Func<Task<string>> urlFetcher, 
            int? targetWidth = null, 
            int? targetHeight = null)
        {
            // Step 1: Sequentially process exactly ONE image, downloading and saving to disk before returning.
            // This guarantees only 1 HTTP request and file save occurs at a time for this download pipeline.
            try
            {
                // The fetcher does the whole candidate search. A null or empty URL means no
                // service had an image, and the method returns before any download.
                string url = await urlFetcher();
                if (string.IsNullOrEmpty(url)) return null;

                // SEQUENTIAL DOWNLOAD: Single await pipeline per API call.
                // Cap the download size before reading into memory; grid/hero art is well under 12 MB.
                const int maxImageBytes = 12 * 1024 * 1024;
                // ResponseHeadersRead makes the call return as soon as headers arrive, so the
                // Content-Length check below can reject an oversized image before the body is
                // buffered.
                using var imageResponse = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                if (!imageResponse.IsSuccessStatusCode) return null;
                var declaredImageLength = imageResponse.Content.Headers.ContentLength;
                // The declared length is checked when present. The actual byte count is checked
                // again after reading because the header can be missing, as with chunked
                // responses.
                if (declaredImageLength.HasValue && declaredImageLength.Value > maxImageBytes) return null;
                byte[] imageBytes = await imageResponse.Content.ReadAsByteArrayAsync();
                if (imageBytes.Length > maxImageBytes) return null;

                // Skip duplicates by content MD5 hash
                string hash = ComputeMD5(imageBytes);
                // HashSet.Add returns false for a hash already in the set. The set is shared by
                // the four image types of one game, so an image byte-identical to an earlier type
                // (for example a hero equal to the portrait) is not saved twice and yields null.
                if (!downloadedHashes.Add(hash))
                {
                    return null;
                }

                BitmapImage bitmap;
                // A resize happens only when both target dimensions are given. In FetchMetadata
                // only the landscape grid passes them; the other types keep their native size.
                if (targetWidth.HasValue && targetHeight.HasValue)
                {
                    bitmap = ResizeImageExact(imageBytes, targetWidth.Value, targetHeight.Value);
                }
                else
                {
                    bitmap = LoadBitmap(imageBytes);
                }

                // The source tag and the extension are worked out from the URL and the file
                // header, and both are passed to the storage service along with the bitmap.
                string apiSource = DetermineApiSource(url);
                string extension = DetermineExtension(imageBytes);

                // Synchronous Save: Write to disk immediately before advancing to the next download
                string savedPath = null;
                // Invoke blocks until the save has run on the UI thread, so savedPath is set
                // before the return. The returned string is what FetchMetadata stores as the image
                // path.
                Application.Current.Dispatcher.Invoke(() => 
                {
                    savedPath = ImageStorageService.SaveImageToTypeFolder(bitmap, gameName, imageType, extension, apiSource);
                });
                return savedPath;
            }
            catch 
            { 
            }

            // Any failure along the way (network, decode, size limit, save) ends here as null,
            // which callers treat the same as "no image of this type".
            return null;
        }

        /// <summary>
        /// Collects image candidates from all external services and determines the
        /// one with the absolute highest native resolution (area = Width * Height).
        /// </summary>
        private async Task<string> GetHighestQualityImageUrl(string gameName, string type)
        {
            // Candidates from different services are never ranked together; a later service is
            // asked only when every earlier candidate lacks a URL.
            var candidates = new List<ImageCandidate>();

            try
            {
                // SteamGridDB (High Priority - Always query first)
                var sgdbImages = await GetSteamGridDbImagesDeep(gameName, type);
                // Candidates with empty URLs can be present here, because GetSteamGridDbImagesDeep
                // keeps entries whose url field was missing; the checks below ignore them.
                candidates.AddRange(sgdbImages);

                // Consider other APIs if required
                if (!candidates.Any(c => !string.IsNullOrEmpty(c.Url)))
                {
                    // IGDB is asked only when SteamGridDB gave no usable URL, and FreeToGame only
                    // when IGDB also gave none. For example, a game missing from SteamGridDB but
                    // listed on FreeToGame gets its 365x206 thumbnail.
                    var igdbImages = await GetIgdbImagesDeep(gameName, type);
                    candidates.AddRange(igdbImages);

                    if (!candidates.Any(c => !string.IsNullOrEmpty(c.Url)))
                    {
                        var ftgImages = await GetFreeToGameImagesDeep(gameName, type);
                        candidates.AddRange(ftgImages);
                    }
                }

                // Pick the candidate featuring the absolute highest possible resolution
                ImageCandidate optimalCandidate = candidates
                    .Where(c => !string.IsNullOrEmpty(c.Url))
                    .OrderByDescending(c => (long)c.Width * c.Height)
                    .FirstOrDefault();

                // The cast to long keeps Width*Height from overflowing int on very large reported
                // sizes. Example: 920x430 (395600) beats 460x215 (98900). On equal areas the
                // earlier candidate wins because OrderByDescending keeps source order.
                return optimalCandidate?.Url;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// SteamGridDB GET helper with the Bearer header attached via a fresh
        /// HttpRequestMessage per call, so the shared HttpClient's default headers
        /// are never touched.
        /// </summary>
        private async Task<string> SgdbGetStringAsync(string url)
        {
            // A new request message per call carries the Bearer header, so no header state is
            // shared between concurrent SteamGridDB calls on the static client.
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", SteamGridDbApiKey);
            using var resp = await _httpClient.SendAsync(req);
            // Any non-2xx status throws here. GetSteamGridDbImagesDeep catches it and returns
            // whatever candidates it had collected, which before the image query is an empty list.
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// Queries SteamGridDB API to fetch the game's ID and its image grids with dimensions in a robust manner.
        /// </summary>
        public async Task<List<ImageCandidate>> GetSteamGridDbImagesDeep(string gameName, string type)
        {
            var results = new List<ImageCandidate>();
            try
            {
                // 1. First query autocomplete/games to get the precise Game ID
                string searchUrl = $"https://www.steamgriddb.com/api/v2/search/autocomplete/{Uri.EscapeDataString(gameName)}";
                // The autocomplete endpoint takes the name as a path segment, so it is escaped
                // with EscapeDataString. For example, spaces become %20 and a slash cannot split
                // the path.
                string searchResponse = await SgdbGetStringAsync(searchUrl);

                using var searchDoc = JsonDocument.Parse(searchResponse);
                // A response without a data property, or with an empty data array, means no match,
                // and the method returns an empty list.
                if (!searchDoc.RootElement.TryGetProperty("data", out var dataArray) || dataArray.GetArrayLength() == 0)
                {
                    return results;
                }

                // Only the first autocomplete hit is used. FirstOrDefault on JsonElement yields a
                // default element whose ValueKind is Undefined, which the check below catches
                // before reading the id.
                var firstGame = dataArray.EnumerateArray().FirstOrDefault();
                if (firstGame.ValueKind == JsonValueKind.Undefined || !firstGame.TryGetProperty("id", out var idElement))
                {
                    return results;
                }

                // GetInt32 throws if the id is not an integer; the outer catch then returns the
                // empty list.
                int gameId = idElement.GetInt32();

                // 2. Select the API endpoint for the requested asset type
                string endpoint = type switch
                {
                    "Portrait" => $"grids/game/{gameId}?dimensions=600x900",
                    "Landscape" => $"grids/game/{gameId}?dimensions=460x215,920x430",
                    "Hero" => $"heroes/game/{gameId}",
                    "Logo" => $"logos/game/{gameId}",
                    _ => string.Empty
                };

                if (string.IsNullOrEmpty(endpoint))
                {
                    return results;
                }

                string imagesUrl = $"https://www.steamgriddb.com/api/v2/{endpoint}";
                string imagesResponse = await SgdbGetStringAsync(imagesUrl);

                using var imgDoc = JsonDocument.Parse(imagesResponse);
                // A missing data property yields no candidates. If data is not an array,
                // EnumerateArray throws and the catch returns the empty list.
                if (!imgDoc.RootElement.TryGetProperty("data", out var imgDataArray))
                {
                    return results;
                }

                foreach (var img in imgDataArray.EnumerateArray())
                {
                    // Missing fields become an empty URL or 0 dimensions rather than failing the
                    // whole list. Such entries are filtered out or ranked last by
                    // GetHighestQualityImageUrl.
                    string url = img.TryGetProperty("url", out var urlElement) ? urlElement.GetString() ?? "" : "";
                    int width = img.TryGetProperty("width", out var widthElement) ? widthElement.GetInt32() : 0;
                    int height = img.TryGetProperty("height", out var heightElement) ? heightElement.GetInt32() : 0;

                    results.Add(new ImageCandidate { Url = url, Width = width, Height = height });
                }
            }
            catch (Exception)
            {
            }

            // If parsing throws partway through the loop, the candidates added before the failure
            // are still returned.
            return results;
        }

        /// <summary>
        /// Queries FreeToGame API for game assets (avoiding SteamGridDB).
        /// </summary>
        private async Task<List<ImageCandidate>> GetFreeToGameImagesDeep(string gameName, string type)
        {
            var results = new List<ImageCandidate>();
            try
            {
                string listUrl = "https://www.freetogame.com/api/games";
                // The full game list is fetched on every call and searched locally; nothing here
                // caches it between games or image types.
                string listResponse = await _httpClient.GetStringAsync(listUrl);
                
                using var listDoc = JsonDocument.Parse(listResponse);
                int? gameId = null;
                foreach (var game in listDoc.RootElement.EnumerateArray())
                {
                    // The match requires the whole title to equal the game name, ignoring case
                    // only; near matches are not found. GetProperty throws on an entry without
                    // title or id, which ends the search through the catch with no candidates.
                    if (string.Equals(game.GetProperty("title").GetString(), gameName, StringComparison.OrdinalIgnoreCase))
                    {
                        gameId = game.GetProperty("id").GetInt32();
                        break;
                    }
                }

                if (!gameId.HasValue) return results;

                string detailUrl = $"https://www.freetogame.com/api/game?id={gameId.Value}";
                string detailResponse = await _httpClient.GetStringAsync(detailUrl);

                using var detailDoc = JsonDocument.Parse(detailResponse);
                var root = detailDoc.RootElement;

                // Portrait and Landscape both use the same thumbnail. Its size is not read from
                // the API but fixed at 365x206, so it ranks by that area.
                if (type == "Portrait" || type == "Landscape")
                {
                    // FTG games thumbnail is 365x206, safe conservative resolution definition
                    results.Add(new ImageCandidate
                    {
                        Url = root.GetProperty("thumbnail").GetString() ?? "",
                        Width = 365,
                        Height = 206
                    });
                }
                else if (type == "Hero" && root.TryGetProperty("screenshots", out var screenshots))
                {
                    foreach (var shot in screenshots.EnumerateArray())
                    {
                        results.Add(new ImageCandidate
                        {
                            Url = shot.GetProperty("image").GetString() ?? "",
                            Width = 1920,
                            Height = 1080
                        });
                    }
                }
            }
            catch
            {
            }
            return results;
        }

        private async Task<List<ImageCandidate>> GetIgdbImagesDeep(string gameName, string type)
        {
            var results = new List<ImageCandidate>();

            // When IgdbClient reports it is not configured, no request is made and the result is
            // empty.
            if (!IgdbClient.IsConfigured) return results;

            try
            {
                // The name is escaped because it sits inside a quoted search string in the query.
                // limit 1 keeps only the top search hit, and the fields pull cover, artwork and
                // screenshot ids with sizes in one roundtrip.
                string query = $"search \"{IgdbClient.Escape(gameName)}\"; " +
                               "fields cover.image_id,cover.width,cover.height,artworks.image_id,artworks.width,artworks.height,screenshots.image_id,screenshots.width,screenshots.height; limit 1;";

                // ConfigureAwait(false) lets the rest run on a pool thread; nothing below touches
                // UI objects.
                string json = await IgdbClient.PostAsync("games", query).ConfigureAwait(false);
                if (string.IsNullOrEmpty(json)) return results;

                using var doc = JsonDocument.Parse(json);
                // A non-array or empty response means no match and gives no candidates.
                if (doc.RootElement.ValueKind != JsonValueKind.Array) return results;
                if (doc.RootElement.GetArrayLength() == 0) return results;

                var game = doc.RootElement[0];

                // Portrait takes only the cover. Hero and Landscape share artworks and
                // screenshots, so both types can rank the same images. Logo gets nothing from
                // IGDB.
                if (type == "Portrait" && game.TryGetProperty("cover", out var cover))
                {
                    results.Add(CreateIgdbCandidate(cover, "t_1080p"));
                }
                else if (type == "Hero" || type == "Landscape")
                {
                    if (game.TryGetProperty("artworks", out var artworks))
                    {
                        foreach (var art in artworks.EnumerateArray())
                        {
                            results.Add(CreateIgdbCandidate(art, "t_1080p"));
                        }
                    }
                    if (game.TryGetProperty("screenshots", out var shots))
                    {
                        foreach (var shot in shots.EnumerateArray())
                        {
                            // Screenshots use a different size modifier in the URL than covers and
                            // artworks.
                            results.Add(CreateIgdbCandidate(shot, "t_screenshot_huge"));
                        }
                    }
                }
            }
            catch
            {
            }

            return results;
        }

        /// <summary>
        /// Builds the image URL from image_id and the size modifier, and uses the element's own
        /// width and height or assumes 1920x1080. GetProperty throws on an element without
        /// image_id, and the caller's catch then keeps only the candidates added before it.
        /// </summary>
        private ImageCandidate CreateIgdbCandidate(JsonElement element, string sizeModifier)
        {
            string imageId = element.GetProperty("image_id").GetString() ?? string.Empty;
            return new ImageCandidate
            {
                Url = $"https://images.igdb.com/igdb/image/upload/{sizeModifier}/{imageId}.png",
                Width = element.TryGetProperty("width", out var w) ? w.GetInt32() : 1920,
                Height = element.TryGetProperty("height", out var h) ? h.GetInt32() : 1080
            };
        }

        /// <summary>
        /// Returns IGDB's aggregated_rating rounded to a whole-number string, e.g. 87.6 becomes
        /// "88". It returns null when the response is empty, not an array, has no match, lacks the
        /// rating, or when anything throws.
        /// </summary>
        public async Task<string?> FetchIgdbMetacriticScoreAsync(string gameName)
        {
            try
            {
                string query = $"search \"{IgdbClient.Escape(gameName)}\"; fields aggregated_rating; limit 1;";
                string? json = await IgdbClient.PostAsync("games", query).ConfigureAwait(false);
                if (string.IsNullOrEmpty(json)) return null;

                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.ValueKind != JsonValueKind.Array) return null;
                if (doc.RootElement.GetArrayLength() == 0) return null;

                var game = doc.RootElement[0];
                if (game.TryGetProperty("aggregated_rating", out var ratingElement))
                {
                    double rating = ratingElement.GetDouble();
                    return rating.ToString("0");
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// IGDB metadata fill: when other sources leave a game's Description, Genre,
        /// ReleaseDate, ReleaseYear, Developer, or Publisher blank, IGDB is a single
        /// extra roundtrip. Only fills fields that are currently blank/N/A — never
        /// overwrites user-provided values.
        /// Returns true when at least one field was filled (caller can persist).
        /// </summary>
        public async Task<bool> FetchIgdbMetadataAsync(EvmeRen.Models.GameData game)
        {
            // A null game or blank name returns false before any request is made.
            if (game == null || string.IsNullOrWhiteSpace(game.Name)) return false;
            try
            {
                // One query asks for the summary, expanded genre names, first release date and
                // expanded involved companies with their role flags, so every field below comes
                // from a single response.
                string query = $"search \"{IgdbClient.Escape(game.Name)}\"; " +
                    "fields name,summary,genres.name,first_release_date,involved_companies.company.name,involved_companies.developer,involved_companies.publisher; limit 1;";
                string? json = await IgdbClient.PostAsync("games", query).ConfigureAwait(false);
                if (string.IsNullOrEmpty(json)) return false;

                using var doc = System.Text.Json.JsonDocument.Parse(json);
                if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array) return false;
                if (doc.RootElement.GetArrayLength() == 0) return false;

                var node0 = doc.RootElement[0];
                bool filled = false;

                // Description (summary)
                if (IsBlankOrNaMeta(game.Description)
                    && node0.TryGetProperty("summary", out var summaryEl)
                    && summaryEl.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    string summary = summaryEl.GetString() ?? "";
                    if (!string.IsNullOrWhiteSpace(summary)) { game.Description = summary; filled = true; }
                }

                // Genre (comma joined)
                if (IsBlankOrNaMeta(game.Genre)
                    && node0.TryGetProperty("genres", out var genresEl)
                    && genresEl.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    var names = new System.Collections.Generic.List<string>();
                    foreach (var g in genresEl.EnumerateArray())
                    {
                        if (g.TryGetProperty("name", out var gn) && gn.ValueKind == System.Text.Json.JsonValueKind.String)
                        {
                            string name = gn.GetString() ?? "";
                            if (!string.IsNullOrWhiteSpace(name)) names.Add(name);
                        }
                    }
                    if (names.Count > 0) { game.Genre = string.Join(", ", names); filled = true; }
                }

                // Release date / year
                if (IsBlankOrNaMeta(game.ReleaseDate)
                    && node0.TryGetProperty("first_release_date", out var rdEl)
                    && rdEl.ValueKind == System.Text.Json.JsonValueKind.Number)
                {
                    try
                    {
                        // first_release_date is Unix seconds, and DateTimeOffset.DateTime gives
                        // the UTC clock time. Example: 1420070400 becomes 01/01/2015 and year
                        // "2015". The "/" in the format is the current culture's date separator.
                        // An out-of-range value throws in the inner try, which skips only this
                        // field.
                        long unix = rdEl.GetInt64();
                        var dt = DateTimeOffset.FromUnixTimeSeconds(unix).DateTime;
                        game.ReleaseDate = dt.ToString("MM/dd/yyyy");
                        game.ReleaseYear = dt.Year.ToString();
                        filled = true;
                    }
                    catch { }
                }

                // Developer / Publisher via involved_companies
                if ((IsBlankOrNaMeta(game.Developer) || IsBlankOrNaMeta(game.Publisher))
                    && node0.TryGetProperty("involved_companies", out var icEl)
                    && icEl.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    var devs = new System.Collections.Generic.List<string>();
                    var pubs = new System.Collections.Generic.List<string>();
                    foreach (var ic in icEl.EnumerateArray())
                    {
                        string? cname = null;
                        if (ic.TryGetProperty("company", out var comp)
                            && comp.ValueKind == System.Text.Json.JsonValueKind.Object
                            && comp.TryGetProperty("name", out var cn)
                            && cn.ValueKind == System.Text.Json.JsonValueKind.String)
                            cname = cn.GetString();
                        // Entries without a string company name are skipped. A company flagged
                        // both developer and publisher lands in both lists.
                        if (string.IsNullOrWhiteSpace(cname)) continue;

                        // Contains is case-sensitive, so it drops exact repeats only. The lists
                        // keep response order, e.g. two developer companies join as "A, B".
                        if (ic.TryGetProperty("developer", out var dv) && dv.ValueKind == System.Text.Json.JsonValueKind.True && !devs.Contains(cname!)) devs.Add(cname!);
                        if (ic.TryGetProperty("publisher", out var pb) && pb.ValueKind == System.Text.Json.JsonValueKind.True && !pubs.Contains(cname!)) pubs.Add(cname!);
                    }
                    if (IsBlankOrNaMeta(game.Developer) && devs.Count > 0) { game.Developer = string.Join(", ", devs); filled = true; }
                    if (IsBlankOrNaMeta(game.Publisher) && pubs.Count > 0) { game.Publisher = string.Join(", ", pubs); filled = true; }
                }

                return filled;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Treats null, whitespace, and "N/A" in any case with surrounding spaces (e.g. " n/a ") as
        /// empty.
        /// </summary>
        private static bool IsBlankOrNaMeta(string? value) =>
            string.IsNullOrWhiteSpace(value) || string.Equals(value.Trim(), "N/A", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Runs entirely on the UI thread through Dispatcher.Invoke, so the calling thread waits
        /// for decode, render and re-encode. The image is drawn with UniformToFill into a
        /// target-sized rectangle, so it is scaled to cover it and centred, with the overflow
        /// cropped. Example: 920x430 into 1332x565 scales by max(1.448, 1.314) = 1.448 to about
        /// 1332x623, trimming about 29 px from top and bottom.
        /// </summary>
        private BitmapImage ResizeImageExact(byte[] imageBytes, int targetWidth, int targetHeight)
        {
            return Application.Current.Dispatcher.Invoke(() =>
            {
                return ImageDecodeGate.Run(() =>
                {
                    var source = new BitmapImage();
                    using (var ms = new MemoryStream(imageBytes))
                    {
                        source.BeginInit();
                        source.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                        // OnLoad reads the whole stream during EndInit, which is what allows the
                        // MemoryStream to be disposed at the end of the using block.
                        source.CacheOption = BitmapCacheOption.OnLoad;
                        source.StreamSource = ms;
                        source.EndInit();
                    }

                    var visual = new DrawingVisual();
                    using (var dc = visual.RenderOpen())
                    {
                        var brush = new ImageBrush(source) { Stretch = System.Windows.Media.Stretch.UniformToFill };
                        dc.DrawRectangle(brush, null, new Rect(0, 0, targetWidth, targetHeight));
                    }

                    // Renders at 96 DPI, so the bitmap's pixel size equals the requested width and
                    // height.
                    var rtb = new RenderTargetBitmap(targetWidth, targetHeight, 96, 96, PixelFormats.Pbgra32);
                    rtb.Render(visual);

                    // The rendered frame is round-tripped through PNG bytes so the result is an
                    // ordinary BitmapImage, like the one LoadBitmap returns, for the storage
                    // service.
                    var encoder = new PngBitmapEncoder(); // keep lossless for cropping
                    encoder.Frames.Add(BitmapFrame.Create(rtb));

                    using (var outStream = new MemoryStream())
                    {
                        encoder.Save(outStream);
                        outStream.Position = 0;

                        var result = new BitmapImage();
                        result.BeginInit();
                        result.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                        result.CacheOption = BitmapCacheOption.OnLoad;
                        result.StreamSource = outStream;
                        result.EndInit();
                        // Freezing makes the bitmap usable from threads other than the one that
                        // created it.
                        result.Freeze();
                        return result;
                    }
                });
            });
        }

        /// <summary>
        /// Same decode path as ResizeImageExact without the resize: the image keeps its native
        /// pixel size and is frozen before it is returned.
        /// </summary>
        private BitmapImage LoadBitmap(byte[] imageBytes)
        {
            return Application.Current.Dispatcher.Invoke(() =>
            {
                return ImageDecodeGate.Run(() =>
                {
                    var bitmap = new BitmapImage();
                    using (var ms = new MemoryStream(imageBytes))
                    {
                        bitmap.BeginInit();
                        bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.StreamSource = ms;
                        bitmap.EndInit();
                    }
                    bitmap.Freeze();
                    return bitmap;
                });
            });
        }

        /// <summary>
        /// Used only as a content fingerprint for duplicate detection. The result is 32 lowercase
        /// hex characters with BitConverter's dashes removed.
        /// </summary>
        private string ComputeMD5(byte[] input)
        {
            using var md5 = MD5.Create();
            byte[] hash = md5.ComputeHash(input);
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Checks run in order and are case-sensitive; the first substring found in the URL decides
        /// the tag, and no match gives UNKNOWN.
        /// </summary>
        private string DetermineApiSource(string url)
        {
            if (url.Contains("steamgriddb")) return "SGDB";
            if (url.Contains("freetogame")) return "FTG";
            if (url.Contains("igdb")) return "IGDB";
            if (url.Contains("steampowered")) return "STEAM";
            if (url.Contains("fanart")) return "FANART";
            return "UNKNOWN";
        }

        private string DetermineExtension(byte[] bytes)
        {
            // These four bytes are the start of the PNG file signature. Every other format is
            // labelled jpg.
            if (bytes.Length > 8 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47) return "png";
            return "jpg";
        }

        //
        // For Thumbnails UI redraw
        //

        // True when the file sits inside an "achievements" subfolder of the game folder.
        private static bool IsUnderAchievementsSubfolder(string gameFolder, string file)
        {
            try
            {
                // The last part of the relative path is the file name, so the loop stops before it
                // and only folder names are matched. Example: "Achievements/a1.png" is true,
                // "achievements.png" at the top level is false. Any path error counts as not under
                // achievements.
                var rel = Path.GetRelativePath(gameFolder, file);
                var parts = rel.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
                for (int i = 0; i < parts.Length - 1; i++)
                    if (string.Equals(parts[i], "achievements", StringComparison.OrdinalIgnoreCase))
                        return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Collection of a game's display images from the per-game folder, capped at 50
        /// and with hidden-hash filtering.
        /// Shared by UpdateThumbnailsForSelectedGame and the image-count badge.
        /// </summary>
        private static List<string> GatherGameImagePaths(string safeFileName, GameData gameData)
        {
            // Despite the name, Directory.GetFiles returns paths that include the searched folder,
            // and callers load these paths as absolute URIs.
            var relativeImagePaths = new List<string>();
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // Game image folders are looked up under the application base directory, not under the
            // settings data folder used for the state files.
            string dataImgFolder = Path.Combine(baseDir, "data", "img");

            // Locate the game's own image folder under data/img.
            string? gameImagesFolder = null;
            if (Directory.Exists(dataImgFolder))
            {
                // The folder name is matched case-insensitively against the sanitized game name,
                // and the first match found is used.
                var safeMatchingFolders = Directory.GetDirectories(dataImgFolder)
                    .Where(f => Path.GetFileName(f).Equals(safeFileName, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (safeMatchingFolders.Count > 0)
                    gameImagesFolder = safeMatchingFolders[0];
            }

            if (!string.IsNullOrEmpty(gameImagesFolder) && Directory.Exists(gameImagesFolder))
            {
                // Searches all subfolders for the five listed extensions and applies the
                // exclusions below. Take(50) runs after those filters but before the hidden-image
                // filter, so the final list can hold fewer than 50 even when more images exist.
                // The order is whatever the file system returns.
                relativeImagePaths = Directory.GetFiles(gameImagesFolder, "*.*", SearchOption.AllDirectories)
                    .Where(f => f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
                           f.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase) ||
                           f.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ||
                           f.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase) ||
                           f.EndsWith(".gif", StringComparison.OrdinalIgnoreCase))
                    // Skip files under an "Achievements" folder — those are extracted
                    // achievement icons, not gallery images.
                    .Where(f => !IsUnderAchievementsSubfolder(gameImagesFolder, f))
                    // Skip logo_original.{png,jpg} — backup of the downloaded logo. It lives in
                    // the same folder as the actual logo but should never appear as a
                    // selectable thumbnail.
                    .Where(f => !Path.GetFileNameWithoutExtension(f).Equals("logo_original", StringComparison.OrdinalIgnoreCase))
                    .Take(50)
                    .ToList();
            }

            // Drop images the user has hidden (persisted in HiddenImageHashes).
            // Only computed while some hash is hidden, so the common path pays nothing.
            var hiddenHashes = gameData?.HiddenImageHashes;
            // Every file is hashed only when at least one hash is hidden. A file whose hash cannot
            // be computed (null) stays visible. The set ignores case, so stored hashes match in
            // either letter case.
            if (hiddenHashes != null && hiddenHashes.Count > 0 && relativeImagePaths.Count > 0)
            {
                var hiddenSet = new HashSet<string>(hiddenHashes, StringComparer.OrdinalIgnoreCase);
                relativeImagePaths = relativeImagePaths
                    .Where(p =>
                    {
                        string md5 = ImageStorageService.ComputeFileMd5(p);
                        return md5 == null || !hiddenSet.Contains(md5);
                    })
                    .ToList();
            }

            // Returns an empty list when the folder is missing.
            return relativeImagePaths;
        }

        /// <summary>
        /// Number of display images a game has, for the "X Images" card badge.
        /// Reuses GatherGameImagePaths so it matches what the detail/edit
        /// screen actually shows; runs off the UI thread. Never throws.
        /// </summary>
        public static async Task<int> CountImagesForGameAsync(string gameName, GameData gameData)
        {
            try
            {
                // A blank name yields 0 without touching the disk. Each invalid file-name
                // character becomes "_", e.g. "Half-Life: Alyx" becomes "Half-Life_ Alyx" on
                // Windows, matching the folder FetchMetadata creates.
                if (string.IsNullOrWhiteSpace(gameName)) return 0;

                string safeFileName = Path.GetInvalidFileNameChars()
                    .Aggregate(gameName, (current, c) => current.Replace(c.ToString(), "_"));

                // The directory scan and any hashing run on the thread pool, so the caller's
                // thread is not blocked by disk work.
                return await Task.Run(() => GatherGameImagePaths(safeFileName, gameData).Count);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Full display image paths for the fullscreen gallery, off the UI thread.
        /// Same gathering rules as the thumbnail strip and the Images count badge, so
        /// a count badge, the edit page, and the gallery always agree. Never throws.
        /// </summary>
        public static async Task<List<string>> GetImagePathsForGameAsync(string gameName, GameData gameData)
        {
            try
            {
                // Same sanitizing and gathering as CountImagesForGameAsync, so the gallery list
                // has exactly as many entries as the badge count for the same folder state.
                if (string.IsNullOrWhiteSpace(gameName)) return new List<string>();

                string safeFileName = Path.GetInvalidFileNameChars()
                    .Aggregate(gameName, (current, c) => current.Replace(c.ToString(), "_"));

                return await Task.Run(() => GatherGameImagePaths(safeFileName, gameData));
            }
            catch
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// One token source per instance. Each new thumbnail request cancels the previous one, so a
        /// quick change of selected game stops the older load from filling the panel with the wrong
        /// images.
        /// </summary>
        private CancellationTokenSource? _thumbnailLoadingCancellationTokenSource = null;

        /// <summary>
        /// Scans the game's image directory and updates the thumbnails strip for the selected game asynchronously.
        /// </summary>
        public async void UpdateThumbnailsForSelectedGame(
            string gameName, 
            WrapPanel thirdDetailGameThumbnails, 
            Dispatcher dispatcher, 
            GameData gameData = null, 
            Action<string> onThumbnailClicked = null, 
            Action<string> onSetAsRowImage = null, 
            Action<string> onSetAsLogoImage = null, 
            Action<string> onDeleteImage = null, 
            Action onAddCustomImage = null,
            Action onRestoreOriginalLogo = null,
            Action<int>? onBuilt = null)
        {
            // Cancel previous thumbnail creation if running
            try { _thumbnailLoadingCancellationTokenSource?.Cancel(); } catch { }
            // The new token source replaces the old one before any await, so a call that starts
            // while this one is running will cancel this token.
            _thumbnailLoadingCancellationTokenSource = new CancellationTokenSource();
            var cancellationToken = _thumbnailLoadingCancellationTokenSource.Token;

            // Sanitize the name: every invalid file-name character becomes '_', matching
            // the name of the game's image folder.
            string safeFileName = string.Concat((gameName ?? string.Empty)
                .Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));

            // -1 means the UI build never ran, because it was cancelled before the dispatcher step
            // or an error occurred before it. Otherwise the value is the number of tiles in the
            // panel.
            int built = -1; // track how many tiles actually got built (returned to caller via onBuilt)

            try
            {
                // Decoding happens on a pool thread with DecodePixelWidth 100, so each file is
                // decoded at thumbnail width rather than full size. Each bitmap is frozen so it
                // can be handed to the UI thread. A token cancelled before the task starts makes
                // the await throw OperationCanceledException.
                var decoded = await Task.Run(() =>
                {
                    var list = new List<KeyValuePair<string, BitmapImage>>();
                    var relativeImagePaths = GatherGameImagePaths(safeFileName, gameData);

                    foreach (var logicalPath in relativeImagePaths)
                    {
                        // Cancellation is checked per file, so a superseded load stops at the next
                        // image; the partial list is then discarded by the check after the await.
                        if (cancellationToken.IsCancellationRequested) break;
                        try
                        {
                            var bmp = ImageDecodeGate.Run(() =>
                            {
                                var bitmapImage = new BitmapImage();
                                bitmapImage.BeginInit();
                                bitmapImage.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                                bitmapImage.DecodePixelWidth = 100;
                                bitmapImage.UriSource = new Uri(logicalPath, UriKind.Absolute);
                                bitmapImage.EndInit();
                                bitmapImage.Freeze();
                                return bitmapImage;
                            });
                            // Files that fail to decode are skipped one by one, so a single broken
                            // image does not empty the strip.
                            if (bmp != null) list.Add(new KeyValuePair<string, BitmapImage>(logicalPath, bmp));
                        }
                        catch (Exception) { }
                    }
                    return list;
                }, cancellationToken);

                if (cancellationToken.IsCancellationRequested) return;

                await dispatcher.InvokeAsync(() =>
                {
                    // Checked again on the UI thread because a newer call may have cancelled this
                    // one while the dispatcher work was queued.
                    if (cancellationToken.IsCancellationRequested) return;
                    // Tiles from the previous game are removed only now, so the old strip stays
                    // visible until the new one is ready.
                    thirdDetailGameThumbnails.Children.Clear();

                    // The shared resource brush is used when present, otherwise a frozen fallback
                    // of the same colour.
                    Brush greenBrush = Application.Current?.TryFindResource("Brush_00C853") as Brush
                                               ?? CreateFallbackSelectionRingBrush();

                    foreach (var pair in decoded)
                    {
                        // Copied into a per-iteration local so every click and menu handler refers
                        // to its own tile's file.
                        string capturedImagePath = pair.Key;
                        try
                        {
                            BitmapImage bitmapImage = pair.Value;

                            // Construct UI Elements on UI thread
                            Border thumbnailBorder = new Border
                            {
                                Width = 100,
                                Height = 100,
                                Margin = new Thickness(4),
                                Background = Brushes.Transparent,
                                Cursor = System.Windows.Input.Cursors.Hand
                            };

                            var image = new System.Windows.Controls.Image
                            {
                                Source = bitmapImage,
                                Width = 100,
                                Height = 100,
                                Stretch = System.Windows.Media.Stretch.UniformToFill
                            };

                            var grid = new Grid();
                            grid.Children.Add(image);

                            Border selectionRing = new Border
                            {
                                CornerRadius = new CornerRadius(2),
                                BorderBrush = greenBrush,
                                BorderThickness = new Thickness(1.5),
                                SnapsToDevicePixels = true,
                                IsHitTestVisible = false,
                                Visibility = Visibility.Collapsed
                            };
                            grid.Children.Add(selectionRing);

                            thumbnailBorder.Child = grid;
                            // The selection ring is kept in Tag so SelectImageTile can find it on
                            // any tile without walking the visual tree.
                            thumbnailBorder.Tag = selectionRing;

                            // Preview events move the selection ring on left and right press
                            // before other handlers run, so opening the context menu also selects
                            // that tile.
                            thumbnailBorder.PreviewMouseLeftButtonDown += (s, e) =>
                                GameImageManager.SelectImageTile(thirdDetailGameThumbnails, thumbnailBorder);
                            thumbnailBorder.PreviewMouseRightButtonDown += (s, e) =>
                                GameImageManager.SelectImageTile(thirdDetailGameThumbnails, thumbnailBorder);

                            // Without gameData, tiles can still be selected but get no click
                            // action or context menu.
                            if (gameData != null)
                            {
                                thumbnailBorder.MouseLeftButtonUp += (sender, e) =>
                                {
                                    onThumbnailClicked?.Invoke(capturedImagePath);
                                };

                                var lm = Helpers.Localization.LocalizationManager.Instance;

                                ContextMenu menu = new ContextMenu();

                                if (onSetAsRowImage != null)
                                {
                                    MenuItem setAsRowItem = new MenuItem { Header = lm["MainWindow_CtxSetAsRowImage"] };
                                    setAsRowItem.Click += (s, ev) => onSetAsRowImage(capturedImagePath);
                                    menu.Items.Add(setAsRowItem);
                                }

                                if (onThumbnailClicked != null)
                                {
                                    MenuItem setAsBackgroundItem = new MenuItem { Header = lm["MainWindow_CtxSetAsBackgroundImage"] };
                                    setAsBackgroundItem.Click += (s, ev) => onThumbnailClicked(capturedImagePath);
                                    menu.Items.Add(setAsBackgroundItem);
                                }

                                if (onSetAsLogoImage != null)
                                {
                                    MenuItem setAsLogoItem = new MenuItem { Header = lm["MainWindow_CtxSetAsLogoImage"] };
                                    setAsLogoItem.Click += (s, ev) => onSetAsLogoImage(capturedImagePath);
                                    menu.Items.Add(setAsLogoItem);
                                }

                                if (onRestoreOriginalLogo != null)
                                {
                                    MenuItem restoreOriginalLogoItem = new MenuItem { Header = lm["RESTORE ORIGINAL LOGO"] };
                                    restoreOriginalLogoItem.Click += (s, ev) => onRestoreOriginalLogo();
                                    menu.Items.Add(restoreOriginalLogoItem);
                                }

                                // A separator is added only when items already exist above it and
                                // at least one of the add or delete items will follow.
                                if ((onAddCustomImage != null || onDeleteImage != null) && (menu.Items as System.Collections.ICollection)?.Count > 0) menu.Items.Add(new Separator());

                                // Add a custom image straight from the gallery.
                                if (onAddCustomImage != null)
                                {
                                    MenuItem addCustomImageItem = new MenuItem { Header = lm["MainWindow_CtxAddCustomImage"] };
                                    addCustomImageItem.Click += (s, ev) => onAddCustomImage();
                                    menu.Items.Add(addCustomImageItem);
                                }

                                if (onDeleteImage != null)
                                {
                                    MenuItem deleteImageItem = new MenuItem { Header = lm["MainWindow_CtxDeleteImage"] };
                                    deleteImageItem.Click += (s, ev) => onDeleteImage(capturedImagePath);
                                    menu.Items.Add(deleteImageItem);
                                }

                                // An empty menu is not attached, so right-clicking a tile without
                                // callbacks shows nothing.
                                if ((menu.Items as System.Collections.ICollection)?.Count > 0) thumbnailBorder.ContextMenu = menu;
                            }

                            thirdDetailGameThumbnails.Children.Add(thumbnailBorder);
                        }
                        catch (Exception) { }
                    }
                    // Counts the tiles actually added; tiles whose construction threw are not
                    // included.
                    built = thirdDetailGameThumbnails.Children.Count;
                });
            }
            catch (OperationCanceledException) { }
            catch (Exception) { }
            finally
            {
                // Always report the tile count (including 0 = no images) to the caller.
                try { onBuilt?.Invoke(built); } catch { /* caller errors must not break loading */ }
            }
        }

        // Fallback green selection ring used when the Brush_00C853 resource is missing.
        private static Brush CreateFallbackSelectionRingBrush()
        {
            // Frozen so the one brush can be shared by every ring and used from any thread.
            var brush = new SolidColorBrush(Color.FromRgb(0x00, 0xC8, 0x53));
            brush.Freeze();
            return brush;
        }

        // Green selection ring marks exactly one tile per gallery at a time.
        private static void SelectImageTile(System.Windows.Controls.Panel panel, Border tile)
        {
            // Shows the ring of the given tile and hides the ring of every other tile in the
            // panel, so at most one tile looks selected. Children without a ring in their Tag are
            // left alone.
            if (panel == null || tile == null) return;
            try
            {
                foreach (var child in panel.Children)
                {
                    if (child is Border b && b.Tag is Border ring)
                    {
                        ring.Visibility = ReferenceEquals(b, tile) ? Visibility.Visible : Visibility.Collapsed;
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Saves the global process state to an encrypted file. A state file left
        /// under the previous name is moved into place first.
        /// </summary>
        public void SaveGlobalProcessState(GlobalProcessState state)
        {
            try
            {
                // Creates the data folder on first save so the write below does not fail on a
                // fresh install.
                string directory = Path.GetDirectoryName(GlobalProcessStateFilePath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                try
                {
                    // Move the previous encrypted state file on disk to the current name.
                    string oldPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "K57GTC.sysdat");
                    // The older file is moved only when no file exists at the current path, so
                    // existing current state is never overwritten. A failed move is ignored and
                    // the save continues.
                    if (File.Exists(oldPath) && !File.Exists(GlobalProcessStateFilePath)) File.Move(oldPath, GlobalProcessStateFilePath);
                }
                catch { }

                // The whole state is serialized to JSON, encrypted, and written over the file. Any
                // failure is swallowed, so a failed save leaves the previous file in place and
                // tells no one.
                string json = JsonSerializer.Serialize(state);
                string encryptedContent = EncryptionService.EncryptString(json);
                File.WriteAllText(GlobalProcessStateFilePath, encryptedContent);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Loads the global process state from the encrypted file.
        /// </summary>
        public GlobalProcessState LoadGlobalProcessState()
        {
            try
            {
                // Returns a fresh default state when the file is missing, decryption returns null,
                // the JSON deserializes to null, or anything throws, so callers always get an
                // object.
                if (File.Exists(GlobalProcessStateFilePath))
                {
                    string encryptedContent = File.ReadAllText(GlobalProcessStateFilePath);
                    string? decryptedContent = EncryptionService.DecryptString(encryptedContent);
                    if (decryptedContent != null)
                    {
                        return JsonSerializer.Deserialize<GlobalProcessState>(decryptedContent) ?? new GlobalProcessState();
                    }
                }
            }
            catch (Exception)
            {
            }
            return new GlobalProcessState();
        }

        /// <summary>
        /// Clears the global process state by deleting the encrypted file.
        /// </summary>
        public void ClearGlobalProcessState()
        {
            try
            {
                // A missing file is not an error, and delete failures are swallowed, so the method
                // can be called at any time.
                if (File.Exists(GlobalProcessStateFilePath))
                {
                    File.Delete(GlobalProcessStateFilePath);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Represents persistent global state container.
        /// </summary>
        public class GlobalProcessState
        {
            /// <summary>
            /// Defaults describe an idle state: no download or add in progress, indices at 0, and
            /// empty name lists.
            /// </summary>
            public bool IsDownloadingMetadata { get; set; } = false;
            public int CurrentMetadataDownloadIndex { get; set; } = 0;
            public List<string> MetadataDownloadedGameNames { get; set; } = new List<string>();
            
            public bool IsAddingGames { get; set; } = false;
            public int CurrentGameAddIndex { get; set; } = 0;
            public List<string> AddedGameNames { get; set; } = new List<string>();
        }

        /// <summary>
        /// Immediately assigns a downloaded game portrait to the game object and triggers
        /// WPF bindings, without waiting for other images to be downloaded.
        /// </summary>
        private async Task UpdateGamePortraitImmediately(string gameName, string portraitPath, string baseDirectory, ObservableCollection<GameData> gamesCollection, Dispatcher dispatcher)
        {
            // portraitPath is combined with the base directory and must exist on disk before
            // anything is changed on the game.
            try
            {
                var fullPortraitPath = Path.Combine(baseDirectory, portraitPath);
                if (!File.Exists(fullPortraitPath))
                {
                    return;
                }

                await dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        // The first game whose Name equals gameName exactly (case-sensitive) is
                        // updated; no match leaves the collection unchanged.
                        var gameIndex = gamesCollection.FirstOrDefault(g => g.Name == gameName);
                        if (gameIndex == null)
                        {
                            return;
                        }

                        // Decode through the gate first, then assign CoverImagePath once.
                        ImageDecodeGate.Run(() =>
                        {
                            var bi = new BitmapImage();
                            bi.BeginInit();
                            bi.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                            bi.CacheOption = BitmapCacheOption.OnLoad;
                            bi.UriSource = new Uri(fullPortraitPath, UriKind.Absolute);
                            bi.DecodePixelWidth = 64;
                            bi.EndInit();
                            bi.Freeze();
                        });
                        // CoverImagePath is set on the UI thread so bound views update right away,
                        // before the logo, landscape and hero downloads for the same game finish.
                        gameIndex.CoverImagePath = portraitPath;
                    }
                    catch (Exception)
                    {
                    }
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Downloads grid, hero, and main logo running dynamically in text labels and progress updates.
        /// </summary>
        public async Task FetchMetadata(
            string[] titleArray,
            Grid downloadingMetadataContainer,
            TextBlock downloadingMetadataTextLabel,
            System.Windows.Controls.ProgressBar additionalImagesProgressBar,
            TextBlock additionalImagesDownloadPercentage,
            System.Windows.Controls.Image detailGameArt,
            WrapPanel thirdDetailGameThumbnails,
            ObservableCollection<GameData> gamesCollection,
            Dispatcher dispatcher)
        {
            int currentTitlesCount = 0;
            string titleArrayFilePath = Path.Combine(SettingsService.GetDataFolderPath(), "TA34J.sysdat");

            // --- LOAD GLOBAL PROCESS STATE ---
            var globalState = LoadGlobalProcessState();
            // A run resumes only when both the saved title file exists and the saved state says a
            // metadata download was in progress; either alone starts from the passed titles.
            bool isResuming = File.Exists(titleArrayFilePath) && globalState.IsDownloadingMetadata;

            if (isResuming)
            {
                // RESUME PATH: Re-acquire titles from the persisted title-array file
                string encryptedTitles = File.ReadAllText(titleArrayFilePath);
                string? decryptedTitles = EncryptionService.DecryptString(encryptedTitles);
                if (decryptedTitles != null)
                {
                    // The saved titles are newline-separated, and empty lines are dropped. They
                    // replace the passed array, so a resumed run processes the saved list. If
                    // decryption fails, the passed titles are used instead.
                    string[] titleArrayFromFile = decryptedTitles.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                    currentTitlesCount = titleArrayFromFile.Length;
                    titleArray = titleArrayFromFile;
                }
                else
                {
                    currentTitlesCount = titleArray.Length;
                }
            }
            else
            {
                currentTitlesCount = titleArray.Length;
            }
            
            int totalGames = currentTitlesCount;

            // BeginInvoke is not awaited; the progress bar reset and the banner are queued at
            // Background priority while the download loop starts.
            dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => 
            {
                try
                {
                    additionalImagesProgressBar.Maximum = totalGames;
                    additionalImagesProgressBar.Value = 0;
                    additionalImagesDownloadPercentage.Text = "0%";
                }
                catch { }
            }));

            dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                try
                {
                    downloadingMetadataContainer.Visibility = Visibility.Visible;
                    downloadingMetadataTextLabel.Text = Helpers.Localization.LocalizationManager.Tr("DOWNLOADING METADATA...");
                }
                catch { }
            }));

            // Sorting is in place, so when not resuming the caller's own array ends up reordered.
            // The order follows the default culture-aware string comparison.
            Array.Sort(titleArray);
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;

            for (int i = 0; i < titleArray.Length; i++)
            {
                string gameName = titleArray[i];
                // The folder name uses the same invalid-character replacement as the thumbnail and
                // gallery lookups, so they find what is downloaded here. The folder is created
                // even if no image is later saved.
                string gameImgFolder = Path.Combine(baseDirectory, "data", "img", Path.GetInvalidFileNameChars()
                    .Aggregate(gameName, (current, c) => current.Replace(c.ToString(), "_")));
                
                if (!Directory.Exists(gameImgFolder))
                {
                    Directory.CreateDirectory(gameImgFolder);
                }

                var gameImagePaths = new Dictionary<string, string>();
                // A new hash set per game means duplicates are detected only among one game's four
                // images, never across games.
                var downloadedImageHashes = new HashSet<string>();

                try
                {
                    // 1. Update Portrait Grid immediately on game card coverage
                    var portraitPath = await FetchAndProcessImageDeep(
                        gameName,
                        "PortraitGrid",
                        downloadedImageHashes,
                        async () => await GetHighestQualityImageUrl(gameName, "Portrait"));
                    if (!string.IsNullOrEmpty(portraitPath)) gameImagePaths["PortraitGrid"] = portraitPath;

                    // The portrait is pushed to the game card as soon as it is saved, so it is the
                    // one image shown before the rest of this game's downloads.
                    if (!string.IsNullOrEmpty(portraitPath))
                    {
                        await UpdateGamePortraitImmediately(gameName, portraitPath, baseDirectory, gamesCollection, dispatcher);
                    }

                    // 2. Download Main Logo
                    var logoPath = await FetchAndProcessImageDeep(
                        gameName,
                        "Logo",
                        downloadedImageHashes,
                        async () => await GetHighestQualityImageUrl(gameName, "Logo"));
                    if (!string.IsNullOrEmpty(logoPath)) gameImagePaths["Logo"] = logoPath;

                    // 3. Download Landscape Grid
                    (int Width, int Height) threeByOneGridProportion = (1332, 565);

                    var landscapePath = await FetchAndProcessImageDeep(
                        gameName,
                        "LandscapeGrid",
                        downloadedImageHashes,
                        async () => await GetHighestQualityImageUrl(gameName, "Landscape"),
                        threeByOneGridProportion.Width,
                        threeByOneGridProportion.Height);
                    if (!string.IsNullOrEmpty(landscapePath)) gameImagePaths["LandscapeGrid"] = landscapePath;

                    // 4. Download Hero (Background Image)
                    var heroPath = await FetchAndProcessImageDeep(
                        gameName,
                        "Hero",
                        downloadedImageHashes,
                        async () => await GetHighestQualityImageUrl(gameName, "Hero"));
                    if (!string.IsNullOrEmpty(heroPath)) gameImagePaths["Hero"] = heroPath;
                }
                catch (Exception)
                {
                }

                // Update game image paths in gamesCollection so binding reflects changes immediately
                GameData targetGame = null;
                // The lookup runs on the UI thread, but the assignments below run on the loop's
                // own thread. The portrait is not assigned here because
                // UpdateGamePortraitImmediately already set CoverImagePath.
                dispatcher.Invoke(() => 
                {
                    targetGame = gamesCollection.FirstOrDefault(g => g.Name == gameName);
                });

                if (targetGame != null)
                {
                    // Only types that produced a saved path overwrite the game's current path; a
                    // failed download keeps the existing image.
                    if (gameImagePaths.ContainsKey("Logo") && !string.IsNullOrEmpty(gameImagePaths["Logo"]))
                    {
                        targetGame.LogoImagePath = gameImagePaths["Logo"];
                    }
                    if (gameImagePaths.ContainsKey("LandscapeGrid") && !string.IsNullOrEmpty(gameImagePaths["LandscapeGrid"]))
                    {
                        targetGame.LandscapeImagePath = gameImagePaths["LandscapeGrid"];
                    }
                    if (gameImagePaths.ContainsKey("Hero") && !string.IsNullOrEmpty(gameImagePaths["Hero"]))
                    {
                        targetGame.HeroImagePath = gameImagePaths["Hero"];
                    }
                }

                // Example of the coalescing: if games 3, 4 and 5 finish before the dispatcher runs
                // the queued callback, a single update shows 5 of the total.
                _pendingMetaProgress = (i + 1, totalGames, gameName);
                if (!_metaProgressApplyQueued)
                {
                    _metaProgressApplyQueued = true;
                    dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                    {
                        // The flag is cleared before the snapshot is read, so a game finishing
                        // during this update queues another callback with its newer values.
                        _metaProgressApplyQueued = false;
                        var p = _pendingMetaProgress;
                        if (p == null) return;
                        try
                        {
                            additionalImagesProgressBar.Value = p.Value.Completed;
                            // The percentage is truncated, e.g. 2 of 3 gives 66%. A zero total
                            // shows 0% instead of dividing by zero.
                            int progressPercentage = p.Value.Total > 0
                                ? (int)((double)p.Value.Completed / p.Value.Total * 100)
                                : 0;

                            additionalImagesDownloadPercentage.Text = $"{progressPercentage}%";
                            downloadingMetadataTextLabel.Text = string.Format(Helpers.Localization.LocalizationManager.Tr("DOWNLOADING METADATA FOR {0}"), p.Value.CurrentGame.ToUpper());
                        }
                        catch { }
                    }));
                }
            }
            
            currentTitlesCount = 0;

            dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                try
                {
                    // The completion text and colour are shown once the loop has gone through
                    // every title.
                    downloadingMetadataTextLabel.Text = $"✓ {Helpers.Localization.LocalizationManager.Tr("DOWNLOADING METADATA COMPLETED")}";
                    downloadingMetadataTextLabel.Foreground = new SolidColorBrush(Color.FromRgb(0x00, 0x78, 0xD7));
                }
                catch { }
            }));

            // The completion message stays visible for about four seconds before the banner is
            // hidden.
            await Task.Delay(4000);

            dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                try
                {
                    // The banner's colour and text are reset to their defaults so the next run
                    // starts with a white label.
                    downloadingMetadataContainer.Visibility = Visibility.Collapsed;
                    downloadingMetadataTextLabel.Foreground = new SolidColorBrush(Colors.White);
                    downloadingMetadataTextLabel.Text = "";
                }
                catch { }
            }));
        }
    }
}
