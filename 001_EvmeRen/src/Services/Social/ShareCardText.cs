using System.Linq;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Social;

namespace EvmeRen.Services.Social;

/// <summary>
/// The words a share card prints, worked out from its <see cref="ShareContent"/> before any
/// drawing: the kind's banner, the title and subtitle, up to <see cref="MaxStats"/> stat lines
/// with both label and value, and the footer with the player's name.
/// </summary>
public sealed class ShareCardText
{
    public const int MaxStats = 4;
    public const int MaxTitleLength = 80;

    public string Banner { get; init; } = "";
    public string Title { get; init; } = "";
    public string Subtitle { get; init; } = "";
    public IReadOnlyList<ShareStatLine> Stats { get; init; } = Array.Empty<ShareStatLine>();
    public string Footer { get; init; } = "";
    /// <summary>The accent as #RRGGBB or #AARRGGBB; the brand green when the content's is not a colour.</summary>
    public string AccentHex { get; init; } = DefaultAccent;

    public const string DefaultAccent = "#00C853";

    public static ShareCardText From(ShareContent content)
    {
        content ??= new ShareContent();
        var title = (content.Title ?? "").Trim();
        if (title.Length > MaxTitleLength) title = title.Substring(0, MaxTitleLength - 1).TrimEnd() + "…";
        var player = (content.PlayerName ?? "").Trim();
        return new ShareCardText
        {
            Banner = Banner_(content.Kind),
            Title = title,
            Subtitle = (content.Subtitle ?? "").Trim(),
            Stats = (content.Stats ?? new())
                .Where(s => s != null && !string.IsNullOrWhiteSpace(s.Label) && !string.IsNullOrWhiteSpace(s.Value))
                .Take(MaxStats)
                .Select(s => new ShareStatLine(s.Label.Trim().ToUpperInvariant(), s.Value.Trim()))
                .ToList(),
            Footer = player.Length > 0 ? player + "  ·  EvmeRen" : "EvmeRen",
            AccentHex = IsHexColour(content.AccentColorHex) ? content.AccentColorHex.Trim() : DefaultAccent,
        };
    }

    private static string Banner_(ShareCardKind kind) => LocalizationManager.Tr(kind switch
    {
        ShareCardKind.Achievement => "ACHIEVEMENT UNLOCKED",
        ShareCardKind.LeaderboardRank => "LEADERBOARD RANK",
        ShareCardKind.Profile => "PLAYER PROFILE",
        ShareCardKind.Session => "SESSION RECAP",
        ShareCardKind.RetroComplete => "RETRO COMPLETE",
        ShareCardKind.SpeedrunPb => "PERSONAL BEST",
        ShareCardKind.YearInReview => "YEAR IN REVIEW",
        ShareCardKind.GameAdded => "NEW IN MY LIBRARY",
        ShareCardKind.NewsStory => "NEWS",
        _ => "EVMEREN",
    });

    private static bool IsHexColour(string? hex)
    {
        var h = (hex ?? "").Trim();
        return h.Length is 7 or 9 && h[0] == '#' && h.Skip(1).All(Uri.IsHexDigit);
    }
}
