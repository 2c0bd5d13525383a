using System.Windows;

namespace EvmeRen.ViewModels.Pages;

/// <summary>Display-ready platform row for the Quick Launch &amp; Connect Platforms section.</summary>
public sealed record PlatformCard(
    string   Key,                    // "steam", "epic", "psn", etc.
    string   DisplayName,
    string   LogoLetter,             // single-char fallback for when we don't have an asset
    string   LogoColor,              // hex
    PlatformCardState State,
    string?  ProviderUsername,       // populated for Linked / NeedsAttention
    string?  ProviderAvatarUrl,      // populated when the connector exposes one
    DateTime? LinkedUtc,             // when Linked at
    string?  LinkedRelative,         // pre-formatted "3 minutes ago" etc
    int?     GamesOwned,             // library/owned-game count (0 valid)
    double?  HoursPlayed,            // aggregate hours across the user's library
    int?     AchievementsUnlocked,   // aggregate across all games
    long?    LifetimeCrFromPlatform, // direct CR sum from this platform
    long?    GsFromPlatform,         // CR / 8 — Game Score contribution
    long?    PerPlatformRank,        // Phase 22.h.3 — per-platform rank, null if unranked
    string?  TopGameName,
    string?  TopGameCoverUrl,
    string?  ComingSoonEta = null)   // "Q3 2026" / "TBD"
{
    /// <summary>
    /// The key passed in is the English format string itself; every translation must keep the {0}
    /// placeholder or string.Format throws.
    /// </summary>
    private static string L(string s) => EvmeRen.Helpers.Localization.LocalizationManager.Instance[s];
    public string LinkButtonText       => string.Format(L("Link {0}"), DisplayName);
    /// <summary>
    /// A null ETA formats as an empty string, leaving "Coming soon — ETA " with nothing after it.
    /// </summary>
    public string ComingSoonEtaText    => string.Format(L("Coming soon — ETA {0}"), ComingSoonEta ?? "");
    public string ComingSoonEtaShort   => string.Format(L("ETA {0}"), ComingSoonEta ?? "");
    // Phase 22.h.3: hide the whole inline block when no real data is present.
    // Pre-22.h.3 the chips force-rendered "0 games · 0.0h · 0 ach" which read as
    // an error rather than as "no data yet, sync to populate".
    public string GamesOwnedInline     => GamesOwned.HasValue         ? string.Format(L("  ·  {0} games"), GamesOwned.Value.ToString("N0")) : "";
    /// <summary>
    /// "F0" rounds to whole hours, so 12.6 shows as "13h"; the stat is blank only when HoursPlayed
    /// is null, so zero still shows "0h".
    /// </summary>
    public string HoursPlayedInline    => HoursPlayed.HasValue        ? string.Format(L("  ·  {0}h"), HoursPlayed.Value.ToString("F0"))      : "";
    public string AchInline            => AchievementsUnlocked.HasValue ? string.Format(L("  ·  {0} ach"), AchievementsUnlocked.Value.ToString("N0")) : "";

    // Phase 23.k.4: Discord-specific stat display. Only the Discord card
    // sets these; generic platforms leave all of them null.
    public int? DiscordMessagesSent    { get; init; }
    public int? DiscordServerCount     { get; init; }
    public int? DiscordConnectionCount { get; init; }

    // Phase 23.l: RetroAchievements stat display. Only the RA card sets these;
    // all three stay null on every other platform.
    public int? RaPoints        { get; init; }
    public int? RaRank          { get; init; }
    public int? RaGames         { get; init; }

    /// <summary>True for the Discord card — UI binds this to show/hide the
    /// "Messages" / "Servers" / "Connections" stat rows. Keeps the gaming-focused
    /// Hours / Games columns from rendering a useless 0.0h on a chat platform.</summary>
    public bool IsDiscord             => string.Equals(Key, "discord", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The key must match exactly apart from case; surrounding whitespace is not trimmed here,
    /// unlike IsNonGamingKey.
    /// </summary>
    public bool IsRetroAchievements   => string.Equals(Key, "retroachievements", StringComparison.OrdinalIgnoreCase);

    // Phase 23.l.3: Discord is no longer the lone non-gaming platform. Centralising
    // the list here lets connection-only platforms (Twitch, YouTube, Speedrun.com, etc.)
    // hide the gaming stats without touching each gate.
    public static bool IsNonGamingKey(string? key)
        => !string.IsNullOrWhiteSpace(key) && NonGamingKeys.Contains(key.Trim());
    /// <summary>
    /// Any key in NonGamingKeys, including Discord and RetroAchievements, counts as a connection.
    /// </summary>
    public bool IsConnection          => IsNonGamingKey(Key);

    /// <summary>
    /// Null Discord stats show an em-dash rather than zero, so a missing value is not read as a
    /// real count.
    /// </summary>
    public string MessagesDisplay     => DiscordMessagesSent.HasValue    ? DiscordMessagesSent.Value.ToString("N0")    : "—";
    public string ServersDisplay      => DiscordServerCount.HasValue     ? DiscordServerCount.Value.ToString("N0")     : "—";
    public string ConnectionsDisplay  => DiscordConnectionCount.HasValue ? DiscordConnectionCount.Value.ToString("N0") : "—";

    // RA display helpers: em-dash when the field has no value
    public string RaPointsDisplay   => RaPoints.HasValue ? RaPoints.Value.ToString("N0") : "—";
    /// <summary>
    /// A rank of zero or below is treated as unranked and shows an em-dash; 1234 renders as
    /// "#1,234" under an en-US culture.
    /// </summary>
    public string RaRankDisplay     => RaRank.HasValue && RaRank.Value > 0 ? "#" + RaRank.Value.ToString("N0") : "—";
    public string RaGamesDisplay    => RaGames.HasValue  ? RaGames.Value.ToString("N0")  : "—";

    /// <summary>XAML visibility helpers — collapse the stat row that doesn't apply.
    /// Discord cards show messages/servers/connections; RA cards show points/rank/games.</summary>
    public Visibility DiscordStatsVisibility    => IsDiscord            ? Visibility.Visible : Visibility.Collapsed;
    public Visibility RetroStatsVisibility      => IsRetroAchievements  ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// RetroAchievements is in the non-gaming set, so its card hides the generic
    /// games/hours/achievements row while RetroStatsVisibility shows its own stats.
    /// </summary>
    public Visibility GameStatsVisibility       => IsConnection         ? Visibility.Collapsed : Visibility.Visible;

    // Phase 23.v: expandable accounts list + per-platform "+ Add another account" CTA.
    // Defaults below preserve pre-v behaviour for any call-site that doesn't opt in:
    // empty Accounts list → expander arrow stays hidden, CanAddAccount=false → button
    // stays collapsed.
    public IReadOnlyList<PlatformAccountRow> Accounts { get; init; } = Array.Empty<PlatformAccountRow>();
    /// <summary>
    /// When this stays false, the add-account button stays collapsed.
    /// </summary>
    public bool CanAddAccount { get; init; }
    public Visibility AddAccountVisibility => CanAddAccount ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Matching ignores case, and IsNonGamingKey trims first, so " Discord " and "DISCORD" both
    /// count as non-gaming.
    /// </summary>
    private static readonly HashSet<string> NonGamingKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "discord", "retroachievements", "twitch", "youtube", "speedrun"
    };
}
