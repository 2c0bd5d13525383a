/*
 * Fetches a game's Valdemex achievements with credentials read from a delegate on each call, then
 * maps the fetcher's result to the shared achievement set. Missing or failing credentials give
 * NotSignedIn, a null fetch result gives Unavailable, and an empty list gives None.
 */
using EvmeRen.Models;
using EvmeRen.Services.Platform.Valdemex;

namespace EvmeRen.Services.Achievements;

/// <summary>
/// Serves Valdemex Connect achievements for Valdemex titles with a known space id.
/// </summary>
public sealed class ValdemexGameAchievementSource : IGameAchievementSource
{
    private readonly Func<(string CookieHeader, string SessionId)> _getCreds;

    /// <summary>
    /// A null delegate is replaced by one returning empty credentials, which GetAsync then reports
    /// as NotSignedIn.
    /// </summary>
    public ValdemexGameAchievementSource(Func<(string CookieHeader, string SessionId)> getCreds)
        => _getCreds = getCreds ?? (() => (string.Empty, string.Empty));

    public bool CanHandle(GameData game)
        => game != null
            && string.Equals(game.Platform, "Valdemex", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(game.ValdemexSpaceId);

    public async Task<GameAchievementSet> GetAsync(GameData game, CancellationToken ct)
    {
        if (game == null) return GameAchievementSet.Empty("Valdemex", GameAchievementStatus.Unavailable);

        string cookie;
        string sid;
        // A throwing credential delegate is treated the same as having no sign-in, instead of
        // letting the exception escape.
        try
        {
            var c = _getCreds();
            cookie = c.CookieHeader ?? string.Empty;
            sid = c.SessionId ?? string.Empty;
        }
        catch
        {
            return GameAchievementSet.Empty("Valdemex", GameAchievementStatus.NotSignedIn);
        }

        // Only the cookie is required; an empty session id is still passed on to the fetcher.
        if (string.IsNullOrWhiteSpace(cookie) || string.IsNullOrWhiteSpace(game.ValdemexSpaceId))
            return GameAchievementSet.Empty("Valdemex", GameAchievementStatus.NotSignedIn);

        // AppId holds the numeric product id when one is known.
        int? productId = int.TryParse(game.AppId, out var pid) ? pid : null;

        var ach = await ValdemexAchievementFetcher.FetchAsync(cookie, sid, game.ValdemexSpaceId, productId).ConfigureAwait(false);
        if (ach == null)
            return GameAchievementSet.Empty("Valdemex", GameAchievementStatus.Unavailable);

        if (ach.TotalCount <= 0 || ach.Achievements.Count == 0)
            return GameAchievementSet.Empty("Valdemex", GameAchievementStatus.None);

        // Locked icons fall back to the earned icon when blank, and secret achievements start out
        // hidden.
        var entries = ach.Achievements.Select(a => new GameAchievementEntry
        {
            Id = a.Id,
            Name = a.Name,
            Description = a.Description,
            EarnedIconUrl = a.CompletedIconUrl,
            LockedIconUrl = string.IsNullOrWhiteSpace(a.NotCompletedIconUrl) ? a.CompletedIconUrl : a.NotCompletedIconUrl,
            IsEarned = a.IsCompleted,
            UnlockedAt = a.CompletedAt,
            IsHidden = a.IsSecret,
        }).ToList();

        // The total is the larger of the reported count and the entries returned: 50 reported with
        // 48 entries stays 50, while 40 reported with 42 entries becomes 42.
        return new GameAchievementSet
        {
            Platform = "Valdemex",
            Status = entries.Count > 0 ? GameAchievementStatus.Ok : GameAchievementStatus.None,
            Entries = entries,
            EarnedCount = entries.Count(e => e.IsEarned),
            TotalCount = Math.Max(ach.TotalCount, entries.Count),
        };
    }
}
