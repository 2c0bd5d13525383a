/*
 * Scans the given folders, optionally recursing, and returns one result per file the detector
 * recognises. Each result carries the platform candidates, the title and region parsed from the
 * file name, an archive flag and the file size. Files are first filtered by extension and by the
 * CD track set before the detector runs. The work runs on a thread-pool task; cancellation is
 * checked before each file.
 */
using System.IO;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Retro;
using EvmeRen.Models.Retro;

namespace EvmeRen.Services.Retro;

public class RomScannerService : IRomScannerService
{
    // Extensions that never contain a ROM — skip before invoking the detector.
    private static readonly HashSet<string> SkipExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".nfo", ".xml", ".json", ".jpg", ".jpeg", ".png", ".gif", ".bmp",
        ".pdf", ".htm", ".html", ".log", ".ini", ".cfg", ".dat", ".srm", ".sav",
        ".state", ".oops", ".bak", ".m3u"
    };

    public async Task<IReadOnlyList<RomScanResult>> ScanAsync(
        IEnumerable<string> folders, bool ignoreSubfolders, IPlatformDetector detector,
        IProgress<int>? progress, CancellationToken ct)
    {
        // The folder sequence is read once here, on the calling thread, before the background task
        // starts.
        var folderList = folders.ToList();
        return await Task.Run(() =>
        {
            var results = new List<RomScanResult>();
            int seen = 0;

            foreach (var root in folderList)
            {
                if (!Directory.Exists(root)) continue;

                var searchOpt = ignoreSubfolders ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories;
                List<string> files;
                // ToList forces the enumeration inside the try, so an access error raised while
                // walking the tree is caught and this root is skipped.
                try { files = Directory.EnumerateFiles(root, "*.*", searchOpt).ToList(); }
                catch (UnauthorizedAccessException) { continue; }

                // Multi-track CD sets: skip the individual track files so they don't each show up as a
                // separate "game".
                var cdTrackSkip = RetroDiscHeuristics.FindCdTrackPaths(files);

                foreach (var path in files)
                {
                    ct.ThrowIfCancellationRequested();

                    var ext = Path.GetExtension(path).ToLowerInvariant();
                    // Files without an extension are skipped as well.
                    if (string.IsNullOrEmpty(ext) || SkipExtensions.Contains(ext)) continue;
                    if (cdTrackSkip.Contains(path)) continue;

                    var candidates = detector.Detect(path, root);
                    if (candidates.Count == 0) continue;

                    var parsed = RomNameParser.Parse(Path.GetFileName(path));
                    var info = new FileInfo(path);

                    results.Add(new RomScanResult
                    {
                        FilePath = path,
                        CleanTitle = parsed.CleanTitle,
                        Region = parsed.Region,
                        Candidates = candidates.ToList(),
                        IsArchive = ArchivePeek.IsArchive(path),
                        FileSizeBytes = info.Length
                    });

                    seen++;
                    // seen counts only added results, so 120 results report 50 and 100 here, then
                    // 120 at the final report.
                    if (seen % 50 == 0) progress?.Report(seen);
                }
            }

            progress?.Report(seen);
            return (IReadOnlyList<RomScanResult>)results;
        }, ct);
    }
}
