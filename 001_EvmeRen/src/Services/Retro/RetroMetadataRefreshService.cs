/*
 * Refreshes metadata, art, region and achievement progress for library games. It runs either as a
 * sweep over every game (optionally limited to one platform) or as an on-demand refresh of a
 * single game. RunAsync orders the games, reports through the Progress event, calls
 * RefreshOneAsync for each game and saves changed games in batches. The _running flag allows one
 * sweep at a time and makes a single-game refresh report Busy while a sweep runs. Pause, Resume
 * and Cancel steer the current sweep through _paused and the shared _cts. Errors inside each step
 * are swallowed so one game cannot stop the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Diagnostics;
using EvmeRen.Models.Retro;

namespace EvmeRen.Services.Retro;

public sealed class RetroMetadataRefreshService
{
    /// <summary>
    /// Result of RefreshSingleGameAsync: Busy while a sweep is running, and Failed for a null or
    /// id-less game, for cancellation and for any unexpected error.
    /// </summary>
    public enum SingleFetchOutcome
    {
        Updated,
        AlreadyCurrent,
        NothingFound,
        Busy,
        Failed
    }

    private readonly IRomLibraryService _library;
    private readonly RetroPlatformCatalog _catalog;
    private readonly RetroMetadataEnricher _enricher;
    private readonly IRetroMediaSource _artSource;
    private readonly TheGamesDbSource _theGamesDbSource;
    /// <summary>
    /// Optional; when it is null or not available, the authoritative refresh and the
    /// missing-box-faces check are skipped.
    /// </summary>
    private readonly ScreenScraperSource? _screenScraperSource;
    private readonly RetroImportActivity? _activity;

    /// <summary>
    /// Changed games are buffered and written together; for example, 450 changed games are saved at
    /// 200, at 400, and as a final 50 after the loop.
    /// </summary>
    private const int SaveBatchSize = 200;
    /// <summary>
    /// Counts processed games, not changed ones, so memory is trimmed at 250, 500 and so on
    /// whatever the outcomes.
    /// </summary>
    private const int TrimEveryGames = 250;

    /// <summary>
    /// Token source of the current sweep, null between sweeps; Cancel reads it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// 0 when idle and 1 while a sweep runs; it is set atomically at the start of RunAsync and
    /// cleared in its finally block.
    /// </summary>
    private int _running;
    /// <summary>
    /// Volatile because Pause and Resume write it from callers while the sweep loop polls it after
    /// awaits.
    /// </summary>
    private volatile bool _paused;

    public bool IsRunning => Volatile.Read(ref _running) != 0;

    public bool IsPaused => _paused;

    public void Pause() => _paused = true;

    public void Resume() => _paused = false;

    public event EventHandler<RetroRefreshProgress>? Progress;

    public RetroMetadataRefreshService(
        IRomLibraryService library,
        RetroPlatformCatalog catalog,
        RetroMetadataEnricher enricher,
        IRetroMediaSource artSource,
        TheGamesDbSource theGamesDbSource,
        RetroImportActivity activity,
        ScreenScraperSource? screenScraperSource = null)
    {
        _library = library;
        _catalog = catalog;
        _enricher = enricher;
        _artSource = artSource;
        _theGamesDbSource = theGamesDbSource;
        _activity = activity;
        _screenScraperSource = screenScraperSource;
    }

    /// <summary>
    /// Does nothing when no sweep is active; exceptions are swallowed because the sweep's finally
    /// block may dispose the source at the same moment.
    /// </summary>
    public void Cancel()
    {
        try { _cts?.Cancel(); } catch { }
    }

    /// <summary>
    /// Returns how many games changed. A call made while another sweep runs returns 0 at once,
    /// without touching the running sweep or raising any event.
    /// </summary>
    public async Task<int> RunAsync(string? platformId = null)
    {
        if (Interlocked.Exchange(ref _running, 1) != 0) return 0;
        // Clears a pause left from before, so a new sweep never starts paused.
        _paused = false;

        var cts = new CancellationTokenSource();
        _cts = cts;
        IDisposable? activityToken = null;
        int updated = 0, done = 0, total = 0;
        bool cancelled = false;
        try
        {
            try { activityToken = _activity?.Begin(); } catch { }

            var ct = cts.Token;
            // Skips null and id-less games, matches the platform case-insensitively, and sorts by
            // platform and then title, so progress moves through one platform at a time.
            var games = _library.Games
                .Where(g => g != null && !string.IsNullOrEmpty(g.Id))
                .Where(g => string.IsNullOrEmpty(platformId) ||
                            string.Equals(g.PlatformId, platformId, StringComparison.OrdinalIgnoreCase))
                .OrderBy(g => g.PlatformId, StringComparer.OrdinalIgnoreCase)
                .ThenBy(g => g.SortTitle ?? g.Title, StringComparer.OrdinalIgnoreCase)
                .ToList();
            total = games.Count;
            if (total == 0) return 0;

            var batch = new List<RetroGame>();

            foreach (var game in games)
            {
                if (ct.IsCancellationRequested) { cancelled = true; break; }
                // While paused, a paused progress event is raised every 400 ms; a cancelled delay
                // leaves the loop and the check below marks the run cancelled.
                while (_paused && !ct.IsCancellationRequested)
                {
                    Raise(new RetroRefreshProgress
                    {
                        Total = total,
                        Done = done,
                        CurrentGame = game,
                        CurrentAction = Tr("PAUSED"),
                        UpdatedCount = updated,
                        IsPaused = true
                    });
                    try { await Task.Delay(400, ct).ConfigureAwait(false); }
                    catch { break; }
                }
                if (ct.IsCancellationRequested) { cancelled = true; break; }
                Raise(new RetroRefreshProgress
                {
                    Total = total,
                    Done = done,
                    CurrentGame = game,
                    CurrentAction = DescribeWork(game),
                    UpdatedCount = updated
                });
                // Any error other than cancellation is ignored, and the game still counts as done
                // but not as updated.
                bool changed = false;
                try
                {
                    changed = await RefreshOneAsync(game, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    cancelled = true;
                    break;
                }
                catch { }
                done++;
                if (changed)
                {
                    updated++;
                    batch.Add(game);
                    if (batch.Count >= SaveBatchSize) await FlushAsync(batch).ConfigureAwait(false);
                }
                if (done % TrimEveryGames == 0)
                {
                    try { IdleMemoryTrimmer.TrimNow(); } catch { }
                }
            }

            // Writes the remaining partial batch, then asks the library to flush its own storage.
            await FlushAsync(batch).ConfigureAwait(false);
            try { await _library.FlushAsync().ConfigureAwait(false); } catch { }
            return updated;
        }
        catch
        {
            return updated;
        }
        finally
        {
            // Reset happens before the final event, so listeners of the finished event already see
            // IsRunning as false and can start another run.
            try { activityToken?.Dispose(); } catch { }
            try { cts.Dispose(); } catch { }
            _cts = null;
            _paused = false;
            Volatile.Write(ref _running, 0);
            try { _screenScraperSource?.ClearCache(); } catch { }
            try { EvmeRen.Services.Platform.ImageDownloadLedger.FlushNow(); } catch { }
            try { IdleMemoryTrimmer.TrimNow(); } catch { }
            // Always raised when the sweep got past the busy check, including when there were no
            // games, in which case Total is 0.
            Raise(new RetroRefreshProgress { Total = total, Done = done, UpdatedCount = updated, IsFinished = true, WasCancelled = cancelled });
        }
    }

    /// <summary>
    /// Mutates the game in place and saves it only when something changed; cancellation of ct is
    /// reported as Failed rather than thrown.
    /// </summary>
    public async Task<SingleFetchOutcome> RefreshSingleGameAsync(RetroGame game, CancellationToken ct = default)
    {
        if (game == null || string.IsNullOrEmpty(game.Id)) return SingleFetchOutcome.Failed;
        if (IsRunning) return SingleFetchOutcome.Busy;

        IDisposable? activityToken = null;
        try
        {
            try { activityToken = _activity?.Begin(); } catch { }
            bool changed = false;
            var outcome = SingleFetchOutcome.NothingFound;

            var platform = _catalog.GetById(game.PlatformId);

            // ScreenScraper's authoritative refresh runs first; an AlreadyCurrent result can still
            // be raised to Updated by the general refresh below.
            if (_screenScraperSource != null && _screenScraperSource.IsAvailable && platform != null)
            {
                var ssResult = await _screenScraperSource.RefreshAuthoritativeAsync(game, platform, ct).ConfigureAwait(false);
                if (ssResult == ScreenScraperSource.AuthoritativeResult.Updated)
                {
                    changed = true;
                    outcome = SingleFetchOutcome.Updated;
                }
                else if (ssResult == ScreenScraperSource.AuthoritativeResult.AlreadyCurrent)
                {
                    outcome = SingleFetchOutcome.AlreadyCurrent;
                }
            }

            try
            {
                if (await RefreshOneAsync(game, ct).ConfigureAwait(false))
                {
                    changed = true;
                    outcome = SingleFetchOutcome.Updated;
                }
            }
            catch (OperationCanceledException) { throw; }
            catch { }

            if (changed)
            {
                try { await _library.AddOrUpdateGameAsync(game).ConfigureAwait(false); } catch { }
            }
            return outcome;
        }
        catch (OperationCanceledException)
        {
            return SingleFetchOutcome.Failed;
        }
        catch
        {
            return SingleFetchOutcome.Failed;
        }
        finally
        {
            try { activityToken?.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Runs the per-game steps in a fixed order and returns true if any of them changed the game.
    /// Saving is left to the caller.
    /// </summary>
    private async Task<bool> RefreshOneAsync(RetroGame game, CancellationToken ct)
    {
        bool changed = false;

        // Region is only filled in when unknown, parsed from the raw file name or else from the
        // file name part of RomPath.
        if (game.Region == RegionCode.Unknown)
        {
            try
            {
                var fileName = !string.IsNullOrEmpty(game.RawFileName)
                    ? game.RawFileName
                    : Path.GetFileName(game.RomPath ?? string.Empty);
                if (!string.IsNullOrEmpty(fileName))
                {
                    var parsed = RomNameParser.Parse(fileName);
                    if (parsed != null && parsed.Region != RegionCode.Unknown)
                    {
                        game.Region = parsed.Region;
                        changed = true;
                    }
                }
            }
            catch { }
        }

        try
        {
            // Cancellation propagates to the caller; every other enricher error is ignored and
            // changes nothing.
            if (await _enricher.EnrichOneAsync(game, includeDescription: true, ct, true, false).ConfigureAwait(false)) changed = true;
        }
        catch (OperationCanceledException) { throw; }
        catch { }

        ct.ThrowIfCancellationRequested();
        // True only when ScreenScraper is available, media exists, and the back, spine or 3D
        // render is missing.
        bool needsBoxFaces = _screenScraperSource?.IsAvailable == true
            && game.Media is { } mBackCheck
            && (string.IsNullOrEmpty(mBackCheck.BoxBack) || string.IsNullOrEmpty(mBackCheck.BoxSpine) || string.IsNullOrEmpty(mBackCheck.Box3DRender));

        // Art sources run when the box front is missing or when box faces are missing; otherwise
        // the art and status step is skipped.
        if (game.Media?.HasBoxFront != true || needsBoxFaces)
        {
            var platform = _catalog.GetById(game.PlatformId);
            if (platform != null)
            {
                if (_screenScraperSource != null && _screenScraperSource.IsAvailable)
                {
                    try
                    {
                        var media = await _screenScraperSource.FetchMediaAsync(game, platform).ConfigureAwait(false);
                        if (media != null && MergeMedia(game, media)) changed = true;
                    }
                    catch { }
                }

                // Later sources are tried only while the box front is still missing. Because
                // MergeMedia never overwrites, the order ScreenScraper, TheGamesDb, then
                // _artSource decides which source wins each slot.
                if (game.Media?.HasBoxFront != true && _theGamesDbSource != null)
                {
                    try
                    {
                        var media = await _theGamesDbSource.FetchMediaAsync(game, platform).ConfigureAwait(false);
                        if (media != null && MergeMedia(game, media)) changed = true;
                    }
                    catch { }
                }

                if (game.Media?.HasBoxFront != true && _artSource != null && _artSource.IsAvailable)
                {
                    try
                    {
                        var media = await _artSource.FetchMediaAsync(game, platform).ConfigureAwait(false);
                        if (media != null && MergeMedia(game, media)) changed = true;
                    }
                    catch { }
                }

                // Complete with a box front, Partial with some other art, otherwise Failed; a
                // status change alone counts as a change worth saving.
                var status = game.Media?.HasBoxFront == true ? ScrapeStatus.Complete
                               : HasAnyArt(game) ? ScrapeStatus.Partial
                               : ScrapeStatus.Failed;
                if (game.ScrapeStatus != status)
                {
                    game.ScrapeStatus = status;
                    changed = true;
                }
            }
        }

        ct.ThrowIfCancellationRequested();
        try
        {
            // The achievements service is looked up at call time, and the whole step is skipped
            // when it is missing or not signed in.
            var ra = App.Services?.GetService<IRetroAchievementsService>();
            if (ra?.IsSignedIn == true)
            {
                var platform = _catalog.GetById(game.PlatformId);
                if (platform != null)
                {
                    if (!game.RetroAchievementsGameId.HasValue)
                    {
                        try { await ra.ResolveRaGameIdAsync(game, platform, ct).ConfigureAwait(false); } catch { }
                    }

                    // Only a change in earned or total counts marks the game changed; the
                    // compatibility check below never does.
                    if (game.RetroAchievementsGameId.HasValue)
                    {
                        int beforeEarned = game.AchievementsEarned;
                        int beforeTotal = game.AchievementsTotal;
                        try { await ra.GetProgressAsync(game, ct).ConfigureAwait(false); } catch { }
                        if (game.AchievementsEarned != beforeEarned || game.AchievementsTotal != beforeTotal)
                            changed = true;
                    }
                    else
                    {
                        try { await ra.CheckCompatibilityAsync(game, ct).ConfigureAwait(false); } catch { }
                    }
                }
            }
        }
        catch (OperationCanceledException) { throw; }
        catch { }

        return changed;
    }

    /// <summary>
    /// Copies each fetched slot only into an empty slot of the game. For example, with BoxFront
    /// already set and fetched BoxFront and Fanart, only Fanart is copied and the result is true.
    /// </summary>
    private static bool MergeMedia(RetroGame game, RetroMediaSet fetched)
    {
        // A game with null Media receives nothing from any source.
        if (game.Media == null || fetched == null) return false;
        bool changed = false;
        if (!string.IsNullOrEmpty(fetched.BoxFront) && string.IsNullOrEmpty(game.Media.BoxFront)) { game.Media.BoxFront = fetched.BoxFront; changed = true; }
        if (!string.IsNullOrEmpty(fetched.BoxBack)  && string.IsNullOrEmpty(game.Media.BoxBack))  { game.Media.BoxBack  = fetched.BoxBack;  changed = true; }
        if (!string.IsNullOrEmpty(fetched.BoxSpine) && string.IsNullOrEmpty(game.Media.BoxSpine)) { game.Media.BoxSpine = fetched.BoxSpine; changed = true; }
        if (!string.IsNullOrEmpty(fetched.Box3DRender) && string.IsNullOrEmpty(game.Media.Box3DRender)) { game.Media.Box3DRender = fetched.Box3DRender; changed = true; }
        if (!string.IsNullOrEmpty(fetched.ClearLogo) && string.IsNullOrEmpty(game.Media.ClearLogo)) { game.Media.ClearLogo = fetched.ClearLogo; changed = true; }
        if (!string.IsNullOrEmpty(fetched.TitleSnap) && string.IsNullOrEmpty(game.Media.TitleSnap)) { game.Media.TitleSnap = fetched.TitleSnap; changed = true; }
        if (!string.IsNullOrEmpty(fetched.GameplaySnap) && string.IsNullOrEmpty(game.Media.GameplaySnap)) { game.Media.GameplaySnap = fetched.GameplaySnap; changed = true; }
        if (!string.IsNullOrEmpty(fetched.Fanart) && string.IsNullOrEmpty(game.Media.Fanart)) { game.Media.Fanart = fetched.Fanart; changed = true; }
        if (!string.IsNullOrEmpty(fetched.VideoSnapPath) && string.IsNullOrEmpty(game.Media.VideoSnapPath)) { game.Media.VideoSnapPath = fetched.VideoSnapPath; changed = true; }
        if (!string.IsNullOrEmpty(fetched.BannerWide) && string.IsNullOrEmpty(game.Media.BannerWide)) { game.Media.BannerWide = fetched.BannerWide; changed = true; }
        if (!string.IsNullOrEmpty(fetched.Marquee) && string.IsNullOrEmpty(game.Media.Marquee)) { game.Media.Marquee = fetched.Marquee; changed = true; }
        // Adds source entries only for keys not yet present; these additions do not affect the
        // return value.
        foreach (var kv in fetched.SourceByType)
            if (!game.Media.SourceByType.ContainsKey(kv.Key))
                game.Media.SourceByType[kv.Key] = kv.Value;
        if (changed)
        {
            try { game.NotifyMediaDependentProperties(); } catch { }
        }
        return changed;
    }

    /// <summary>
    /// Box front is left out because callers check it first; a game whose only art is a spine or 3D
    /// render counts as having none.
    /// </summary>
    private static bool HasAnyArt(RetroGame game)
    {
        var m = game.Media;
        if (m == null) return false;
        return !string.IsNullOrEmpty(m.BoxBack) || !string.IsNullOrEmpty(m.TitleSnap)
            || !string.IsNullOrEmpty(m.GameplaySnap) || !string.IsNullOrEmpty(m.ClearLogo)
            || !string.IsNullOrEmpty(m.Fanart)
            || !string.IsNullOrEmpty(m.BannerWide) || !string.IsNullOrEmpty(m.Marquee)
            || m.Screenshots.Count > 0;
    }

    /// <summary>
    /// Builds the progress label from fields still missing; a game missing only publisher and
    /// description yields the translated "Fetching" text with those two labels joined by a comma.
    /// </summary>
    private static string DescribeWork(RetroGame game)
    {
        var missing = new List<string>();
        if (string.IsNullOrWhiteSpace(game.Developer)) missing.Add(Tr("DEVELOPER"));
        if (string.IsNullOrWhiteSpace(game.Publisher)) missing.Add(Tr("PUBLISHER"));
        if ((game.Genres?.Count ?? 0) == 0) missing.Add(Tr("GENRE"));
        if (string.IsNullOrWhiteSpace(game.ReleaseDate)) missing.Add(Tr("Release Date"));
        if (game.Region == RegionCode.Unknown) missing.Add(Tr("REGION"));
        if (game.Media?.HasBoxFront != true) missing.Add(Tr("BOX ART"));
        if (string.IsNullOrWhiteSpace(game.Description)) missing.Add(Tr("DESCRIPTION"));
        if (game.AchievementsTotal <= 0) missing.Add(Tr("ACHIEVEMENTS"));

        // When nothing is missing the game is still refreshed, so the label says metadata is being
        // checked.
        return missing.Count == 0
            ? Tr("Checking metadata")
            : string.Format(Tr("Fetching {0}"), string.Join(", ", missing));
    }

    private static string Tr(string s) => global::EvmeRen.Helpers.Localization.LocalizationManager.Tr(s);

    /// <summary>
    /// The batch is cleared even when saving throws, so those games are not written again by later
    /// flushes.
    /// </summary>
    private async Task FlushAsync(List<RetroGame> batch)
    {
        if (batch.Count == 0) return;
        try { await _library.AddOrUpdateRangeAsync(batch).ConfigureAwait(false); }
        catch { }
        batch.Clear();
    }

    /// <summary>
    /// Handlers run synchronously on the sweep's thread, and their exceptions are swallowed so a
    /// throwing listener cannot end the sweep.
    /// </summary>
    private void Raise(RetroRefreshProgress p)
    {
        try { Progress?.Invoke(this, p); } catch { }
    }
}
