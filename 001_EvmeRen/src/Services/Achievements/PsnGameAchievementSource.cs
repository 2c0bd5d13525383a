/*
 * Supplies PlayStation trophies for games whose Platform is "PSN". GetAsync needs the game's AppId
 * and a PSN access token, which it reads on the UI thread from the main window's credentials. It
 * takes a trophy summary from the local trophy-set index for legacy-console rows and otherwise
 * looks the title up online, recording the summary in the index and with the platinum service. It
 * reuses cached trophy detail unless a refresh is due, then maps each trophy into an entry with
 * tier-based fallback icons. Lookup failures become status values rather than exceptions, and
 * unexpected errors are written to a debug log file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Models.Platform;
using EvmeRen.Services.Career;
using EvmeRen.Services.GameAdding;
using EvmeRen.Services.Platform.Psn;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Achievements;

/// <summary>
/// PlayStation trophy source backed by PsnTrophyClient. Trophies without their
/// own icon render with the trophy-tier icons 7-10 embedded in the app.
/// </summary>
public sealed class PsnGameAchievementSource : IGameAchievementSource
{
    /// <summary>
    /// Compared ignoring case in CanHandle, and stamped as Platform on every set returned here.
    /// </summary>
    private const string PlatformKey = "PSN";
    private const string LogFileName = "psn-trophy-icons.txt";

    public bool CanHandle(GameData game)
        => game != null && string.Equals(game.Platform, PlatformKey, StringComparison.OrdinalIgnoreCase);

    /// <summary>Builds a summary for legacy-console rows from the local trophy-set
    /// index by AppId. Returns null for anything else.</summary>
    private static PsnTrophyClient.PsnTrophySummary? TryBuildLegacyConsoleSummary(GameData? game)
    {
        // Only rows flagged as legacy-console whose index entry has counts produce a summary. The
        // AppId also serves as NpTitleId and as the fallback communication id, and the service
        // name defaults to "trophy". Any exception gives null, so GetAsync falls back to the
        // online lookup.
        try
        {
            string appId = (game?.AppId ?? string.Empty).Trim();
            if (appId.Length == 0) return null;
            if (!EvmeRen.Services.Platform.Psn.PsnLegacyTrophyBackfill.IsLegacyConsoleRow(appId))
                return null;
            PsnTrophySetIndex.TrophySetRef? setRef = PsnTrophySetIndex.TryGet(appId);
            if (setRef == null || !setRef.HasCounts) return null;
            return new PsnTrophyClient.PsnTrophySummary
            {
                NpTitleId = appId,
                NpCommunicationId = string.IsNullOrWhiteSpace(setRef.NpCommunicationId)
                    ? appId : setRef.NpCommunicationId,
                NpServiceName = string.IsNullOrWhiteSpace(setRef.NpServiceName)
                    ? "trophy" : setRef.NpServiceName,
                TitleName = game?.Name ?? string.Empty,
                DefinedBronze = setRef.DefinedBronze,
                DefinedSilver = setRef.DefinedSilver,
                DefinedGold = setRef.DefinedGold,
                DefinedPlatinum = setRef.DefinedPlatinum,
                EarnedBronze = setRef.EarnedBronze,
                EarnedSilver = setRef.EarnedSilver,
                EarnedGold = setRef.EarnedGold,
                EarnedPlatinum = setRef.EarnedPlatinum,
            };
        }
        catch { return null; }
    }

    public async Task<GameAchievementSet> GetAsync(GameData game, CancellationToken ct)
    {
        if (game == null || string.IsNullOrWhiteSpace(game.AppId))
            return GameAchievementSet.Empty(PlatformKey, GameAchievementStatus.Unavailable);

        // Checked before any network call, so a missing token reports NotSignedIn rather than
        // Unavailable.
        string? npsso = ResolveAccessToken();
        if (string.IsNullOrWhiteSpace(npsso))
            return GameAchievementSet.Empty(PlatformKey, GameAchievementStatus.NotSignedIn);

        try
        {
            PsnTrophyClient client = new PsnTrophyClient();

            // Legacy-console rows are answered from the local trophy-set index.
            PsnTrophyClient.PsnTrophySummary? summary = TryBuildLegacyConsoleSummary(game);

            // No local summary: look the title up among the user's trophy titles.
            if (summary == null)
            {
                // Asks for a single id, and the result is read back from Summaries under that same
                // AppId.
                PsnTrophyClient.PsnSummaryLookup lookup = await client
                    .GetSummariesDetailedAsync(npsso, new[] { game.AppId }, ct)
                    .ConfigureAwait(false);
                lookup.Summaries.TryGetValue(game.AppId, out summary);
                if (summary == null)
                {
                    PsnTrophyClient.PsnLookupOutcome outcome = lookup?.Outcome
                        ?? PsnTrophyClient.PsnLookupOutcome.Failed;
                    // Forbidden maps to Private. Answered means the server replied without this
                    // title, so it maps to NotTracked. Rate limiting, failure and any other
                    // outcome map to Unavailable.
                    GameAchievementStatus downStatus = outcome switch
                    {
                        PsnTrophyClient.PsnLookupOutcome.Forbidden => GameAchievementStatus.Private,
                        PsnTrophyClient.PsnLookupOutcome.RateLimited
                            or PsnTrophyClient.PsnLookupOutcome.Failed => GameAchievementStatus.Unavailable,
                        PsnTrophyClient.PsnLookupOutcome.Answered => GameAchievementStatus.NotTracked,
                        _ => GameAchievementStatus.Unavailable,
                    };
                    return GameAchievementSet.Empty(PlatformKey, downStatus);
                }
            }

            // Failures in these bookkeeping calls are ignored so they cannot block returning
            // trophies.
            try { PsnTrophySetIndex.Record(summary); }
            catch { }
            try { PsnPlatinumAchievementService.RecordGameAsync(summary.NpCommunicationId, summary.HasPlatinum); }
            catch { }

            // A title with no defined trophies is reported as None instead of an empty Ok set.
            if (summary.DefinedTotal <= 0)
                return GameAchievementSet.Empty(PlatformKey, GameAchievementStatus.None);

            // Cached detail is used unless it needs refreshing; otherwise fetch it.
            bool wantsRefetch = PsnTrophyClient.NeedsDetailRefresh(summary);
            // When a refresh is due, the cache is bypassed entirely. An empty cached list is
            // refetched in the same way.
            List<PsnTrophy> detail = wantsRefetch
                ? null
                : PsnTrophyClient.GetCachedDetail(summary);
            if (detail == null || detail.Count == 0)
            {
                List<PsnTrophy> fetched = await client.GetTrophiesAsync(
                    npsso, summary.NpCommunicationId, summary.NpServiceName, ct)
                    .ConfigureAwait(false);
                // An empty or null fetch leaves detail as it was. After a forced refresh that
                // means null, which leads to the counts-only result below.
                if (fetched != null && fetched.Count > 0)
                    detail = fetched;
            }

            if (detail == null || detail.Count == 0)
            {
                // Counts stand from summary even when the detail fetch drops:
                // the view shows the stat row + "detail unavailable" message
                return new GameAchievementSet
                {
                    Platform = PlatformKey,
                    Status = GameAchievementStatus.Unavailable,
                    EarnedCount = summary.EarnedTotal,
                    TotalCount = summary.DefinedTotal,
                };
            }

            // Marked read and cached only once non-empty detail exists. Detail that came from the
            // cache is written back as well.
            PsnTrophyClient.MarkDetailRead(summary);
            PsnTrophyClient.CacheDetail(summary, detail);

            List<GameAchievementEntry> entries = new(detail.Count);
            for (int i = 0; i < detail.Count; i++)
                entries.Add(ToEntry(detail[i]));

            // Counts are recomputed from the entries rather than taken from the summary, so they
            // follow the detail list.
            return new GameAchievementSet
            {
                Platform = PlatformKey,
                Status = GameAchievementStatus.Ok,
                Entries = entries,
                EarnedCount = entries.Count(e => e.IsEarned),
                TotalCount = entries.Count,
            };
        }
        catch (Exception ex)
        {
            Log($"  EXCEPTION {ex.GetType().Name}: {ex.Message} -> Unavailable");
            return GameAchievementSet.Empty(PlatformKey, GameAchievementStatus.Unavailable);
        }
    }

    private static GameAchievementEntry ToEntry(PsnTrophy t)
    {
        // Bronze and any other grade fall through to icon 7.
        string defaultTierIcon = t.Grade switch
        {
            PsnTrophyGrade.Platinum => "pack://application:,,,/img/10.png",
            PsnTrophyGrade.Gold => "pack://application:,,,/img/9.png",
            PsnTrophyGrade.Silver => "pack://application:,,,/img/8.png",
            _ => "pack://application:,,,/img/7.png",
        };

        // A trophy is hidden when the client flags it or when it has no name. A blank name is
        // replaced by the localized "Hidden Trophy" label and forces the flag on.
        bool isHidden = PsnTrophyClient.IsHiddenTrophy(t.NpCommunicationId, t.TrophyId);
        string displayName = t.Name;
        if (string.IsNullOrWhiteSpace(displayName))
        {
            displayName = LocalizationManager.Tr("Hidden Trophy");
            isHidden = true;
        }

        return new GameAchievementEntry
        {
            Id = $"{t.NpCommunicationId}:{t.TrophyId}",
            Name = displayName,
            Description = t.Detail,
            // The trophy's own icon when present, otherwise the tier icon.
            EarnedIconUrl = !string.IsNullOrWhiteSpace(t.IconUrl) ? t.IconUrl : defaultTierIcon,
            LockedIconUrl = "pack://application:,,,/img/2.png",
            IsEarned = t.Earned,
            UnlockedAt = t.EarnedDateTimeUtc,
            IsHidden = isHidden,
        };
    }

    /// <summary>
    /// Credentials live on the main window, so they are read on the UI thread. Off that thread, the
    /// read is invoked at Send priority with a 5 s limit. With no Application there is no token,
    /// and any exception is logged and gives null.
    /// </summary>
    private static string? ResolveAccessToken()
    {
        try
        {
            System.Windows.Threading.Dispatcher? dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null) return null;
            if (dispatcher.CheckAccess()) return ReadTokenOnUiThread();
            return dispatcher.Invoke(
                ReadTokenOnUiThread,
                System.Windows.Threading.DispatcherPriority.Send,
                CancellationToken.None,
                TimeSpan.FromSeconds(5));
        }
        catch (Exception ex)
        {
            Log($"  token read failed: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    private static string? ReadTokenOnUiThread()
    {
        try
        {
            var window = System.Windows.Application.Current?.MainWindow as MainWindow;
            PlatformCredentials? creds = window?.AuthViewModel?.PsnCredentials;
            return string.IsNullOrWhiteSpace(creds?.AccessToken) ? null : creds.AccessToken;
        }
        catch { return null; }
    }

    /// <summary>
    /// Timestamps use local time. Errors while writing the log are swallowed so logging cannot
    /// break a lookup.
    /// </summary>
    private static void Log(string message)
    {
        try
        {
            DebugLog.WriteToDebugFiles(LogFileName,
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
        }
        catch { }
    }
}
