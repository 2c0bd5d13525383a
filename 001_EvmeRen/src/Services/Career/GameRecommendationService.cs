/*
 * Builds up to max recommendation cards for the game library by combining a snapshot of the main
 * window's games with playtime records, play sessions and completion status. Each candidate rule
 * (weekend habit, most recent play, nearest hour milestone, long-untouched game, and a
 * platform-minutes fallback when no records exist) adds at most one card with a fixed SortWeight.
 * Cards are then merged per game, keeping the highest weight, sorted and cut to max. Remaining
 * slots are filled from the library. Cover paths are resolved per card, and decoded cover bitmaps
 * are attached only to the final list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Models.Playtime;
using EvmeRen.Services.Completion;
using EvmeRen.Services.Economy;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Career
{
    public class GameRecommendationService
    {
        /// <summary>
        /// Hour thresholds in ascending order; the near-milestone loop relies on this order to stop
        /// at the first tier above a game's hours.
        /// </summary>
        private static readonly int[] MilestoneTiers = { 1, 10, 25, 50, 100, 250, 500, 1000 };

        public async Task<List<RecommendationCard>> BuildAsync(int max = 4)
        {
            var result = new List<RecommendationCard>();
            // An empty snapshot returns an empty list before any playtime or completion service is
            // touched.
            var games = SnapshotGames();
            if (games.Count == 0) return result;

            // Keyed case-insensitively; a later game with the same id replaces an earlier one, and
            // games with an empty id are left out, so no card can point at them.
            var byId = new Dictionary<string, GameData>(StringComparer.OrdinalIgnoreCase);
            foreach (var g in games)
            {
                if (g == null) continue;
                var id = InternalIdHelper.ComputeInternalId(g);
                if (!string.IsNullOrEmpty(id)) byId[id] = g;
            }

            var playtime = App.Services?.GetService<GamePlaytimeService>();
            if (playtime != null)
            {
                // Load failures are swallowed, and the records below are whatever the service
                // already holds.
                try { await playtime.LoadAsync(); } catch { }
            }
            // Without the playtime service, both collections are empty, so only the platform
            // fallback and the library fill can produce cards.
            var records = playtime?.GetAllRecords() ?? Array.Empty<GamePlaytimeRecord>();
            var sessions = playtime?.GetAllSessions() ?? Array.Empty<GamePlaySession>();

            var completed = App.Services?.GetService<CompletedGameService>();
            // The weekday is taken in UTC, not local time.
            var now = DateTime.UtcNow;
            var today = now.DayOfWeek;

            var cards = new List<RecommendationCard>();

            // The card is offered from Friday to Sunday, but only sessions that started on
            // Saturday or Sunday are counted.
            if (sessions.Count > 0 && (today == DayOfWeek.Friday || today == DayOfWeek.Saturday || today == DayOfWeek.Sunday))
            {
                // Example: game A has two Saturday sessions of 1800 and 2400 seconds (4200 in
                // total) and game B has one of 3000, so A is chosen.
                var weekend = sessions
                    .Where(s => s.StartedUtc.DayOfWeek == DayOfWeek.Saturday
                                || s.StartedUtc.DayOfWeek == DayOfWeek.Sunday)
                    .GroupBy(s => s.GameId)
                    .Select(grp => new { GameId = grp.Key, Sec = grp.Sum(x => x.ActiveSeconds) })
                    .OrderByDescending(x => x.Sec)
                    .FirstOrDefault();
                if (weekend != null && weekend.Sec > 0 && byId.TryGetValue(weekend.GameId, out var wg))
                {
                    cards.Add(new RecommendationCard
                    {
                        GameId = weekend.GameId,
                        Name = wg.Name ?? string.Empty,
                        CoverPath = ResolveBestCover(wg),
                        Kind = "weekend",
                        Reason = string.Format(LocalizationManager.Tr("You usually play {0} on weekends"), wg.Name),
                        CtaText = LocalizationManager.Tr("Play now"),
                        SortWeight = 90
                    });
                }
            }

            // The most recently played game that is still in the library; when the completion
            // service is missing, no game is excluded as completed.
            var resumeRec = records
                .Where(r => r.LastPlayedUtc != default && byId.ContainsKey(r.GameId))
                .Where(r => completed == null || !completed.IsAlreadyCompleted(r.GameId))
                .OrderByDescending(r => r.LastPlayedUtc)
                .FirstOrDefault();
            if (resumeRec != null && byId.TryGetValue(resumeRec.GameId, out var rg))
            {
                cards.Add(new RecommendationCard
                {
                    GameId = resumeRec.GameId,
                    Name = rg.Name ?? string.Empty,
                    CoverPath = ResolveBestCover(rg),
                    Kind = "resume",
                    Reason = LocalizationManager.Tr("Pick up where you left off"),
                    CtaText = LocalizationManager.Tr("Resume"),
                    SortWeight = 100
                });
            }

            // bestGap is shared across all records, so only the single game closest to its next
            // tier gets a card.
            RecommendationCard near = null;
            double bestGap = double.MaxValue;
            foreach (var r in records)
            {
                if (!byId.TryGetValue(r.GameId, out var ng)) continue;
                double hours = r.TotalSeconds / 3600.0;
                // Records with zero or negative total time are skipped.
                if (hours <= 0) continue;
                foreach (var tier in MilestoneTiers)
                {
                    // Example: 8.5 hours skips tier 1 and stops at tier 10 with a gap of 1.5
                    // hours.
                    if (hours >= tier) continue;
                    double gap = tier - hours;
                    // Later tiers only give larger gaps for this record, so a gap that is not
                    // better ends the search; on ties, the earlier record keeps the card.
                    if (gap >= bestGap) break;
                    bestGap = gap;
                    // Example: a gap of 1.5 hours gives 90 minutes; a gap of 0.001 hours gives
                    // ceil(0.06), which is 1.
                    int minsLeft = Math.Max(1, (int)Math.Ceiling(gap * 60));
                    near = new RecommendationCard
                    {
                        GameId = r.GameId,
                        Name = ng.Name ?? string.Empty,
                        CoverPath = ResolveBestCover(ng),
                        Kind = "near_milestone",
                        Reason = string.Format(LocalizationManager.Tr("{0} min from a {1}h milestone in {2}"), minsLeft, tier, ng.Name),
                        CtaText = LocalizationManager.Tr("Play now"),
                        SortWeight = 80
                    };
                    break;
                }
            }
            if (near != null) cards.Add(near);

            // Requires at least one launch, a real last-played time 30 or more days ago and at
            // least one hour in total; among those games, the one with the most total time wins.
            var neglectedRec = records
                .Where(r => r.LaunchCount > 0
                            && r.LastPlayedUtc != default
                            && (now - r.LastPlayedUtc).TotalDays >= 30
                            && r.TotalSeconds >= 3600
                            && byId.ContainsKey(r.GameId))
                .OrderByDescending(r => r.TotalSeconds)
                .FirstOrDefault();
            if (neglectedRec != null && byId.TryGetValue(neglectedRec.GameId, out var ngm))
            {
                // Truncated: 45.7 days since the last play shows as 45.
                int days = (int)(now - neglectedRec.LastPlayedUtc).TotalDays;
                cards.Add(new RecommendationCard
                {
                    GameId = neglectedRec.GameId,
                    Name = ngm.Name ?? string.Empty,
                    CoverPath = ResolveBestCover(ngm),
                    Kind = "neglected",
                    Reason = string.Format(LocalizationManager.Tr("You haven't touched {0} in {1} days"), ngm.Name, days),
                    CtaText = LocalizationManager.Tr("Jump back in"),
                    SortWeight = 70
                });
            }

            // Used only when there are no playtime records at all; it picks the game with the most
            // platform-reported minutes, at weight 60, below every record-based kind.
            if (records.Count == 0)
            {
                var steamResume = games
                    .Where(g => g != null && g.PlaytimeMinutes > 0)
                    .OrderByDescending(g => g.PlaytimeMinutes)
                    .FirstOrDefault();
                if (steamResume != null)
                {
                    var id = InternalIdHelper.ComputeInternalId(steamResume);
                    if (!string.IsNullOrEmpty(id))
                    {
                        cards.Add(new RecommendationCard
                        {
                            GameId = id,
                            Name = steamResume.Name ?? string.Empty,
                            CoverPath = ResolveBestCover(steamResume),
                            Kind = "resume",
                            Reason = LocalizationManager.Tr("Pick up where you left off"),
                            CtaText = LocalizationManager.Tr("Resume"),
                            SortWeight = 60
                        });
                    }
                }
            }

            // One game can earn several cards (for example resume and near-milestone); only its
            // highest-weight card survives. Example: distinct games with weights 100, 90, 80 and
            // 70 and max 4 come out in that order.
            result = cards
                .Where(c => !string.IsNullOrEmpty(c.GameId))
                .GroupBy(c => c.GameId, StringComparer.OrdinalIgnoreCase)
                .Select(grp => grp.OrderByDescending(c => c.SortWeight).First())
                .OrderByDescending(c => c.SortWeight)
                .Take(max)
                .ToList();

            // Library fill runs only when fewer than max cards survive.
            if (result.Count < max)
            {
                var have = new HashSet<string>(result.Select(c => c.GameId), StringComparer.OrdinalIgnoreCase);
                // Ordering: games not yet completed come first (false sorts before true), then
                // more effective minutes, then name.
                var fill = byId
                    .Where(kv => !have.Contains(kv.Key))
                    .Select(kv => new
                    {
                        Id = kv.Key,
                        Game = kv.Value,
                        Mins = PlaytimeDisplayResolver.EffectiveGameMinutes(kv.Value),
                        Done = completed != null && completed.IsAlreadyCompleted(kv.Key)
                    })
                    .OrderBy(x => x.Done)
                    .ThenByDescending(x => x.Mins)
                    .ThenBy(x => x.Game.Name ?? string.Empty)
                    .ToList();

                foreach (var f in fill)
                {
                    if (result.Count >= max) break;
                    // At 60 or more effective minutes, the reason shows whole hours; below that,
                    // it falls back to the resume text.
                    string reason = f.Mins >= 60
                        ? string.Format(LocalizationManager.Tr("{0}h played"), (f.Mins / 60).ToString("F0"))
                        : LocalizationManager.Tr("Pick up where you left off");
                    result.Add(new RecommendationCard
                    {
                        GameId = f.Id,
                        Name = f.Game.Name ?? string.Empty,
                        CoverPath = ResolveBestCover(f.Game),
                        Kind = "from_library",
                        Reason = reason,
                        CtaText = LocalizationManager.Tr("Play now"),
                        SortWeight = 10
                    });
                }
            }

            // Bitmaps are decoded only for the returned cards; fill cards come from byId, so every
            // card id resolves here.
            foreach (var c in result)
            {
                if (byId.TryGetValue(c.GameId, out var cg))
                    c.CoverImage = ResolveCoverImage(cg);
            }

            return result;
        }

        /// <summary>
        /// Returns the first candidate path that decodes to a frozen 120-pixel-wide bitmap,
        /// otherwise whatever RowThumbnail holds after ImageStorageService has tried to load it,
        /// which may be null.
        /// </summary>
        private static System.Windows.Media.ImageSource ResolveCoverImage(GameData g)
        {
            if (g == null) return null;
            // Unlike ResolveBestCover, this list has no RowThumbnailPath; the row thumbnail is
            // reached only through the fallback below.
            var candidates = new[] { g.CustomCoverImagePath, g.CoverImagePath, g.HeaderImagePath, g.LogoImagePath };
            foreach (var p in candidates)
            {
                var frozen = TryLoadCoverFrozen(p);
                if (frozen != null) return frozen;
            }
            try { ImageStorageService.LoadCoverImageForRow(g); } catch { }
            return g.RowThumbnail;
        }

        private static System.Windows.Media.ImageSource TryLoadCoverFrozen(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            // Only local files are decoded here; pack and http paths return null so the next
            // candidate is tried.
            if (path.StartsWith("pack:", StringComparison.OrdinalIgnoreCase)) return null;
            if (path.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return null;

            try
            {
                // Relative paths are resolved against the application base directory, the same way
                // as in ResolveBestCover.
                var full = System.IO.Path.IsPathRooted(path)
                    ? path
                    : System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
                if (!System.IO.File.Exists(full)) return null;

                // The cache key holds the full path and the decode width, so each file is decoded
                // at this width once per cache lifetime.
                return EvmeRen.Services.Data.ImageCacheService.GetOrLoad(
                    $"rec_{full}_120",
                    () =>
                    {
                        try
                        {
                            var bmp = new System.Windows.Media.Imaging.BitmapImage();
                            bmp.BeginInit();
                            bmp.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreColorProfile;
                            // OnLoad reads the whole file during EndInit, so the file is not kept
                            // open afterwards.
                            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                            // Decoding at 120 pixels wide keeps memory small compared with
                            // full-size covers.
                            bmp.DecodePixelWidth = 120;
                            bmp.UriSource = new Uri(full, UriKind.Absolute);
                            bmp.EndInit();
                            // Freezing makes the bitmap read-only and usable from threads other
                            // than the one that created it.
                            bmp.Freeze();
                            return bmp;
                        }
                        catch { return null; }
                    },
                    120);
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns a path string, never null: the first candidate that is a pack or http URI, or a
        /// local file that exists, otherwise the bundled default image.
        /// </summary>
        private static string ResolveBestCover(GameData g)
        {
            if (g == null) return "pack://application:,,,/img/ssbuttonlogo_blended.png";

            var candidates = new[]
            {
                g.CustomCoverImagePath,
                g.CoverImagePath,
                g.RowThumbnailPath,
                g.HeaderImagePath,
                g.LogoImagePath
            };
            foreach (var p in candidates)
            {
                if (string.IsNullOrWhiteSpace(p)) continue;
                // Resource and web paths are returned without checking that they exist.
                if (p.StartsWith("pack:", StringComparison.OrdinalIgnoreCase) ||
                    p.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    return p;
                try
                {
                    var full = System.IO.Path.IsPathRooted(p)
                        ? p
                        : System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, p);
                    // Local paths must exist on disk; path errors are ignored, and the next
                    // candidate is tried.
                    if (System.IO.File.Exists(full)) return full;
                }
                catch { }
            }
            return "pack://application:,,,/img/ssbuttonlogo_blended.png";
        }

        /// <summary>
        /// Copies the main window's library on the UI thread so the list can be read after
        /// BuildAsync resumes elsewhere; a missing application, dispatcher or window, or any
        /// exception, yields an empty list.
        /// </summary>
        private static List<GameData> SnapshotGames()
        {
            var snap = new List<GameData>();
            try
            {
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher == null) return snap;
                // Invoke blocks until the UI thread has run the copy.
                dispatcher.Invoke(() =>
                {
                    var mw = System.Windows.Application.Current?.MainWindow as MainWindow;
                    if (mw?.ViewModel?.Games != null)
                        snap.AddRange(mw.ViewModel.LibraryGames);
                });
            }
            catch { }
            return snap;
        }

        /// <summary>
        /// Gives the same call-to-action text that BuildAsync sets for resume and neglected cards;
        /// every other kind, including unknown strings, gets Play now.
        /// </summary>
        public static string CtaTextForKind(string kind) => kind switch
        {
            "resume" => LocalizationManager.Tr("Resume"),
            "neglected" => LocalizationManager.Tr("Jump back in"),
            _ => LocalizationManager.Tr("Play now"),
        };

        /// <summary>
        /// Returns null for kinds whose reason needs numbers (near_milestone, neglected,
        /// from_library) or for any unknown kind.
        /// </summary>
        public static string ReasonForKind(string kind, string gameName) => kind switch
        {
            "weekend" => string.Format(LocalizationManager.Tr("You usually play {0} on weekends"), gameName),
            "resume" => LocalizationManager.Tr("Pick up where you left off"),
            _ => null
        };
    }
}
