/*
 * Finds and downloads box art, title screens and gameplay snaps for a retro game from the
 * libretro-thumbnails collection. SearchAsync maps the platform to a thumbnail system name. For
 * each of three folders, FindMatchingFileAsync then resolves a real file name from a cached copy
 * of the repository's file tree, which is fetched once per repository through the GitHub tree API.
 * Each match becomes a CDN URL candidate, and FetchMediaAsync downloads the candidates in turn
 * into a per-game folder. The HTTP client and both caches are static and shared by every instance,
 * and the caches are only read or filled while _cacheLock is held.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Retro;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Platform;

namespace EvmeRen.Services.Retro
{
    /// <summary>
    /// Needs no login or external tool. Its Id tags every candidate and every SourceByType entry it
    /// writes.
    /// </summary>
    public class FreeArtFallbackSource : IRetroMediaSource
    {
        private readonly RetroPlatformCatalog _catalog;

        // Shared static caches to persist across instances
        private static readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(30) };
        /// <summary>
        /// Maps "repo/folder" keys, such as "Sony_-_PlayStation/Named_Boxarts", to that folder's
        /// file names. An empty list from a failed fetch is cached too, so that key is not fetched
        /// again in this process.
        /// </summary>
        private static readonly Dictionary<string, List<string>> _repoFileCache = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Single permit that guards both caches. It is held across the network fetch, so
        /// concurrent lookups wait and then reuse the first result instead of fetching the same
        /// tree twice.
        /// </summary>
        private static readonly SemaphoreSlim _cacheLock = new(1, 1);
        /// <summary>
        /// Maps a repository name to its whole tree grouped by top-level folder, so the three
        /// folder lookups for one platform cost one API call.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, List<string>>> _treeCache = new(StringComparer.OrdinalIgnoreCase);

        // Fuzzy match threshold.
        private const double MinFuzzyScore = 0.90;

        public string Id => "libretro_thumbnails";
        public bool RequiresAuth => false;
        public bool IsAvailable => true; // No external executable required

        public FreeArtFallbackSource(RetroPlatformCatalog catalog)
        {
            _catalog = catalog;
        }

        /// <summary>
        /// Runs the search and the downloads without cancellation, one candidate after another.
        /// Returns null when nothing was found or every download failed, so the caller can try
        /// another source.
        /// </summary>
        public async Task<RetroMediaSet?> FetchMediaAsync(RetroGame game, RetroPlatform platform)
        {
            LogDebug($"FetchMediaAsync called for '{game.Title}' on platform '{game.PlatformId}'");
            var candidates = await SearchAsync(game, CancellationToken.None);
            if (candidates.Count == 0)
            {
                LogDebug($"No candidates for '{game.Title}' — platform '{game.PlatformId}' not in thumbnail dir map");
                return null;
            }
            LogDebug($"Found {candidates.Count} candidates for '{game.Title}', downloading...");

            // The folder is created before any download so DownloadAsync can write straight into
            // it. It is created even if every download later fails.
            string destDir = GetMediaDir(game, platform);
            Directory.CreateDirectory(destDir);

            var mediaSet = new RetroMediaSet();
            foreach (var candidate in candidates)
            {
                // Each candidate carries its own fixed file name (boxfront.png, titlescreen.png,
                // snap.png), so the downloads never overwrite each other.
                var downloaded = await DownloadAsync(candidate, candidate.MediaType, destDir, CancellationToken.None);
                if (downloaded != null)
                {
                    switch (candidate.MediaType)
                    {
                        case MediaType.BoxFront:
                            mediaSet.BoxFront = downloaded;
                            mediaSet.SourceByType[MediaType.BoxFront] = Id;
                            break;
                        case MediaType.TitleSnap:
                            mediaSet.TitleSnap = downloaded;
                            mediaSet.SourceByType[MediaType.TitleSnap] = Id;
                            break;
                        case MediaType.GameplaySnap:
                            mediaSet.GameplaySnap = downloaded;
                            mediaSet.SourceByType[MediaType.GameplaySnap] = Id;
                            break;
                    }
                }
            }

            // At least one of the three slots must be filled; a box front alone is enough.
            if (!mediaSet.HasBoxFront && string.IsNullOrEmpty(mediaSet.TitleSnap) && string.IsNullOrEmpty(mediaSet.GameplaySnap))
            {
                LogDebug($"No media downloaded for '{game.Title}' — all candidates failed");
                return null;
            }
            LogDebug($"Media fetched for '{game.Title}': box={mediaSet.HasBoxFront}, title={!string.IsNullOrEmpty(mediaSet.TitleSnap)}, snap={!string.IsNullOrEmpty(mediaSet.GameplaySnap)}");
            return mediaSet;
        }

        /// <summary>
        /// Returns zero to three candidates, one for each folder that has a match. An unmapped
        /// platform or a title that resolves to nothing gives an empty list.
        /// </summary>
        public async Task<IReadOnlyList<MediaCandidate>> SearchAsync(RetroGame game, CancellationToken ct)
        {
            var candidates = new List<MediaCandidate>();
            if (!LibretroSystemNames.TryGet(game.PlatformId, out var thumbDir))
            {
                // Platform not in our map, this source can't help
                return candidates;
            }

            // Repository names use underscores where the system name has spaces, so "Nintendo -
            // Nintendo 64" becomes "Nintendo_-_Nintendo_64". The CDN path keeps the spaces,
            // percent-encoded as %20.
            string repoName = thumbDir.Replace(" ", "_");
            string cdnBase = "https://thumbnails.libretro.com/" + Uri.EscapeDataString(thumbDir);

            // Fuzzy match against the real repo file list to handle trailing spaces, &/
            // substitution, custom suffixes, etc. We resolve the actual
            // filename from a cached repo tree first, then build a CDN URL from it.

            // Resolve identity title and exact match policy from DAT-verified matching
            var (identityTitle, exactOnly) = RetroMatchIdentity.Resolve(game);

            // The exactOnly flag from the identity resolver is passed through unchanged. In strict
            // mode each folder must therefore hold the sanitized title plus ".png" exactly.
            var matchedBoxart = await FindMatchingFileAsync(repoName, "Named_Boxarts", identityTitle, exactOnly, ct);
            var matchedTitle = await FindMatchingFileAsync(repoName, "Named_Titles", identityTitle, exactOnly, ct);
            var matchedSnap = await FindMatchingFileAsync(repoName, "Named_Snaps", identityTitle, exactOnly, ct);

            if (matchedBoxart != null)
            {
                candidates.Add(new MediaCandidate
                {
                    SourceId = Id,
                    GameTitle = game.Title,
                    PlatformId = game.PlatformId,
                    MediaType = MediaType.BoxFront,
                    Url = $"{cdnBase}/Named_Boxarts/{Uri.EscapeDataString(matchedBoxart)}",
                    FileName = "boxfront.png",
                    Priority = 10
                });
            }

            if (matchedTitle != null)
            {
                candidates.Add(new MediaCandidate
                {
                    SourceId = Id,
                    GameTitle = game.Title,
                    PlatformId = game.PlatformId,
                    MediaType = MediaType.TitleSnap,
                    Url = $"{cdnBase}/Named_Titles/{Uri.EscapeDataString(matchedTitle)}",
                    FileName = "titlescreen.png",
                    Priority = 20
                });
            }

            if (matchedSnap != null)
            {
                candidates.Add(new MediaCandidate
                {
                    SourceId = Id,
                    GameTitle = game.Title,
                    PlatformId = game.PlatformId,
                    MediaType = MediaType.GameplaySnap,
                    Url = $"{cdnBase}/Named_Snaps/{Uri.EscapeDataString(matchedSnap)}",
                    FileName = "snap.png",
                    Priority = 30
                });
            }

            return candidates;
        }

        /// <summary>
        /// Writes to destPath under the candidate's FileName, or under "&lt;type&gt;.png" such as
        /// "BoxFront.png" when none is set. Written and Skipped both count as success and return
        /// the path. Any other result, or any exception, returns null, so one failed image never
        /// stops the others.
        /// </summary>
        public async Task<string?> DownloadAsync(MediaCandidate candidate, MediaType type, string destPath, CancellationToken ct)
        {
            if (string.IsNullOrEmpty(candidate.Url)) return null;
            try
            {
                var filePath = Path.Combine(destPath, candidate.FileName ?? $"{type}.png");
                LogDebug($"Downloading: {candidate.Url}");

                var result = await CachedImageDownloader.EnsureAsync(
                    candidate.Url, filePath, "freeart", revalidate: false, ct, minimumBytes: 100).ConfigureAwait(false);

                if (result == CachedImageDownloader.ImageFetchResult.Written ||
                    result == CachedImageDownloader.ImageFetchResult.Skipped)
                {
                    LogDebug($"{type} ready for '{candidate.GameTitle}' from libretro-thumbnails ({result})");
                    return filePath;
                }

                LogDebug($"Failed/rejected {type} for '{candidate.GameTitle}': {candidate.Url}");
                return null;
            }
            catch (Exception ex)
            {
                LogDebug($"Failed to download {type} for '{candidate.GameTitle}': {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Gives &lt;base&gt;/Images/&lt;platform short code&gt;/&lt;game id&gt;, one folder per
        /// game.
        /// </summary>
        private static string GetMediaDir(RetroGame game, RetroPlatform platform)
        {
            string basePath = RetroPaths.GetBasePath();
            return Path.Combine(basePath, "Images", platform.ShortCode, game.Id);
        }

        /// <summary>
        /// Resolves a title to an actual file name in one repository folder, or returns null. An
        /// exact case-insensitive match wins. Otherwise, unless exactOnly is set, the file whose
        /// region-stripped name scores highest is returned if its score reaches MinFuzzyScore.
        /// </summary>
        private async Task<string?> FindMatchingFileAsync(
            string repoName,
            string folder,
            string? identityTitle,
            bool exactOnly,
            CancellationToken ct)
        {
            // Match against the CANONICAL identity ("Street Fighter III - 3rd Strike")
            // rather than the raw No-Intro filename ("Street Fighter III - 3rd Strike (USA)").
            if (string.IsNullOrWhiteSpace(identityTitle)) return null;
            string cacheKey = repoName + "/" + folder;

            await _cacheLock.WaitAsync(ct);
            List<string> fileList;
            try
            {
                if (!_repoFileCache.TryGetValue(cacheKey, out fileList!))
                {
                    fileList = await FetchRepoFileListAsync(repoName, folder, ct);
                    _repoFileCache[cacheKey] = fileList;
                }
            }
            finally
            {
                _cacheLock.Release();
            }

            // An empty list means the folder is absent from the tree or the fetch failed.
            if (fileList.Count == 0) return null;

            string cleanTitle = SanitizeForLibretro(identityTitle);
            if (string.IsNullOrWhiteSpace(cleanTitle)) return null;

            // Pass 1: Exact File Match (ordinal, case-insensitive) against the cleaned identity title
            string? exact = fileList.FirstOrDefault(f =>
                f.Equals(cleanTitle + ".png", StringComparison.OrdinalIgnoreCase));
            if (exact != null) return exact;

            // Strict mode: an exact identity match is required. Return null so
            // the caller can fall through to other sources or show no boxart.
            if (exactOnly) return null;

            // Pass 2: Fuzzy Match
            // Strip libretro-thumbnails' (Region) suffix and .png extension before comparing —
            // both are noise relative to the canonical title.
            string? best = null;
            double bestScore = 0.0;
            // Ties keep the earlier file, because only a strictly higher score replaces the best
            // one. For example, "Sonic The Hedgehog (USA, Europe).png" is compared as "Sonic The
            // Hedgehog". A '(' at index 0 leaves the whole name in place.
            foreach (var f in fileList)
            {
                if (!f.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) continue;
                string nameOnly = Path.GetFileNameWithoutExtension(f);
                int parenIdx = nameOnly.IndexOf('(');
                string baseName = parenIdx > 0 ? nameOnly.Substring(0, parenIdx).TrimEnd() : nameOnly;

                double score = FuzzyMatch.Similarity(cleanTitle, baseName);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = f;
                }
            }
            // The threshold is inclusive, so a best score of exactly 0.90 is accepted.
            return bestScore >= MinFuzzyScore ? best : null;
        }

        /// <summary>
        /// Each listed character becomes '_', so "Tom &amp; Jerry: Fists" becomes "Tom _ Jerry_
        /// Fists" before the ".png" comparison. Characters not listed pass through unchanged.
        /// </summary>
        private static string SanitizeForLibretro(string title)
        {
            // Libretro thumbnail filenames replace these characters with _
            return title.Replace("&", "_")
                        .Replace("*", "_")
                        .Replace("/", "_")
                        .Replace(":", "_")
                        .Replace("`", "_")
                        .Replace("<", "_")
                        .Replace(">", "_")
                        .Replace("?", "_")
                        .Replace("\\", "_")
                        .Replace("|", "_")
                        .Replace("\"", "_");
        }

        /// <summary>
        /// Any failure yields an empty list rather than an exception, and the caller caches that
        /// list. It must run with _cacheLock held, as in FindMatchingFileAsync, because it reads
        /// and writes the shared tree cache.
        /// </summary>
        private async Task<List<string>> FetchRepoFileListAsync(string repoName, string folder, CancellationToken ct)
        {
            try
            {
                // Check if we've already made a tree fetch for this repo
                if (!_treeCache.TryGetValue(repoName, out var folderMap))
                {
                    // ONE API call to get the ENTIRE tree of the repository
                    folderMap = await FetchFullTreeAsync(repoName, ct);
                    // Stored even when empty after a failed fetch, so the other folders of the
                    // same repository do not retry the API.
                    _treeCache[repoName] = folderMap;
                }

                // Return the files for our specific folder from the cached tree
                return folderMap.TryGetValue(folder, out var files) ? files : new List<string>();
            }
            catch (Exception ex)
            {
                LogDebug($"Failed to fetch file list for {repoName}/{folder}: {ex.Message}");
                return new List<string>();
            }
        }

        /// <summary>
        /// Groups the repository's .png files by the text before the first '/' in each path. A path
        /// like "Named_Boxarts/A/B.png" files "A/B.png" under "Named_Boxarts", and root-level files
        /// are skipped. Returns an empty dictionary on any failure.
        /// </summary>
        private async Task<Dictionary<string, List<string>>> FetchFullTreeAsync(string repoName, CancellationToken ct)
        {
            var result = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Try master first then main.
                string[] branches = new[] { "master", "main" };
                HttpResponseMessage? response = null;
                // Stops at the first successful branch. Failed responses are disposed and set to
                // null, so after the loop response is null only when both branches failed.
                foreach (var branch in branches)
                {
                    var url = $"https://api.github.com/repos/libretro-thumbnails/{repoName}/git/trees/{branch}?recursive=1";
                    using var request = new HttpRequestMessage(HttpMethod.Get, url);
                    request.Headers.UserAgent.ParseAdd("EvmeRen/1.0");
                    response = await _httpClient.SendAsync(request, ct);
                    if (response.IsSuccessStatusCode) break;
                    response.Dispose();
                    response = null;
                }
                if (response == null || !response.IsSuccessStatusCode)
                {
                    LogDebug($"GitHub tree API failed for {repoName} (tried master+main)");
                    response?.Dispose();
                    return result;
                }
                string json = await response.Content.ReadAsStringAsync(ct);
                response.Dispose();

                using var doc = JsonDocument.Parse(json);
                // GitHub tree API returns {"sha": ..., "url": ..., "tree": [...], "truncated": ...}
                if (doc.RootElement.TryGetProperty("tree", out var tree))
                {
                    foreach (var item in tree.EnumerateArray())
                    {
                        string? path = item.TryGetProperty("path", out var pProp) ? pProp.GetString() : null;
                        if (string.IsNullOrEmpty(path) || !path.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                            continue;

                        // Path format: "Named_Boxarts/Title.png"
                        int slashIdx = path.IndexOf('/');
                        if (slashIdx > 0)
                        {
                            string dir = path.Substring(0, slashIdx);
                            string fileName = path.Substring(slashIdx + 1);

                            if (!result.TryGetValue(dir, out var list))
                            {
                                list = new List<string>();
                                result[dir] = list;
                            }
                            list.Add(fileName);
                        }
                    }
                }
                LogDebug($"Cached {result.Values.Sum(l => l.Count)} files across {result.Count} folders from {repoName}");
            }
            catch (Exception ex)
            {
                LogDebug($"Failed to fetch tree for {repoName}: {ex.Message}");
            }
            return result;
        }

        private static void LogDebug(string message)
        {
            // No-op
        }
    }
}
