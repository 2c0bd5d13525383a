/*
 * Converts an ActivityEvent into a HomeActivityLine for the home feed: an icon glyph, an accent
 * key, localized text and a relative time. The event's Context string is read three ways: as a
 * game name (optionally through a caller-supplied resolver), as a store name and as an achievement
 * name. Each event type uses the reading it needs and falls back to generic text when that reading
 * is null. Context values that look like ids or tokens are discarded instead of shown. Null events
 * and unlisted types give null.
 */
using System;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;

namespace EvmeRen.Helpers;

public static class ActivityLineHumanizer
{
    /// <summary>
    /// resolveGameName may return null or throw. Either way the raw context is tried as a readable
    /// name instead.
    /// </summary>
    public static HomeActivityLine? ToLine(ActivityEvent? e, Func<string?, string?>? resolveGameName = null)
    {
        if (e is null) return null;

        // All three readings are computed up front whatever the type, and most cases use at most
        // one of them.
        string? game = ResolveGame(e.Context, resolveGameName);
        string? platform = FriendlyPlatform(e.Context);
        string? ach = FriendlyName(e.Context);

        string icon;
        string accent;
        string text;

        switch (e.Type)
        {
            case ActivityType.GameLaunched:
            case ActivityType.GamePlaySessionStarted:
                // The accent values form a small set of keys ("play", "ac", "lv", "add", "cr",
                // "generic") shared by related event kinds.
                icon = "\uE768"; accent = "play";
                text = game is not null ? F("Played {0}", game) : T("Played a game");
                break;
            case ActivityType.GameReplayed:
                icon = "\uE72C"; accent = "play";
                text = game is not null ? F("Replayed {0}", game) : T("Replayed a game");
                break;
            case ActivityType.GameCompletedHistory:
            case ActivityType.GameMarkedComplete:
                icon = "\uE73E"; accent = "ac";
                text = game is not null ? F("Completed {0}", game) : T("Completed a game");
                break;
            case ActivityType.GameHundredPercented:
                icon = "\uE735"; accent = "ac";
                text = game is not null ? F("100%'d {0}", game) : T("100%'d a game");
                break;
            case ActivityType.AchievementUnlocked:
                icon = "\uE735"; accent = "ac";
                text = ach is not null ? F("Unlocked “{0}”", ach) : T("Unlocked an achievement");
                break;
            case ActivityType.LevelUp:
                icon = "\uE74A"; accent = "lv";
                text = T("Reached a new level");
                break;
            case ActivityType.PlatformConnected:
                icon = "\uE71B"; accent = "add";
                text = platform is not null ? F("Connected {0}", platform) : T("Connected a store");
                break;
            case ActivityType.GameAdded:
                icon = "\uE710"; accent = "add";
                text = game is not null ? F("Added {0}", game) : T("Added a game");
                break;
            case ActivityType.StorePurchase:
                icon = "\uE7BF"; accent = "cr";
                text = T("Made a store purchase");
                break;
            case ActivityType.DailyRewardClaimed:
                icon = "\uE734"; accent = "cr";
                text = T("Claimed your daily reward");
                break;
            case ActivityType.ChallengeCompleted:
                icon = "\uE7C1"; accent = "cr";
                text = T("Completed a challenge");
                break;
            case ActivityType.WeeklyActiveBonus:
            case ActivityType.MonthlyActiveBonus:
            case ActivityType.QuarterlyActiveBonus:
            case ActivityType.RolloverBankPayout:
                icon = "\uE734"; accent = "cr";
                text = T("Earned an activity bonus");
                break;
            case ActivityType.SaveBackupCreated:
                icon = "\uE74E"; accent = "generic";
                text = game is not null ? F("Backed up {0}", game) : T("Backed up a save");
                break;
            case ActivityType.ScreenshotCaptured:
                icon = "\uE722"; accent = "generic";
                text = T("Captured a screenshot");
                break;
            case ActivityType.JournalEntryCreated:
            case ActivityType.JournalEntryWritten:
                icon = "\uE70F"; accent = "generic";
                text = T("Wrote a journal entry");
                break;
            case ActivityType.FriendInviteAccepted:
                icon = "\uE8FA"; accent = "add";
                text = T("Added a friend");
                break;
            case ActivityType.LeaderboardTopTen:
            case ActivityType.LeaderboardTopThree:
            case ActivityType.LeaderboardFirstPlace:
                icon = "\uE735"; accent = "ac";
                text = T("Placed on a leaderboard");
                break;
            // Types without a case give null instead of a generic line, so the caller can skip
            // them.
            default:
                return null;
        }

        return new HomeActivityLine
        {
            IconGlyph   = icon,
            DisplayText = text,
            RelativeTime = RelativeTimeHelper.ToRelative(e.Timestamp),
            AccentKind  = accent,
        };
    }

    /// <summary>
    /// The resolver's answer counts only if it is not blank. Otherwise the context itself must pass
    /// the FriendlyName filter.
    /// </summary>
    private static string? ResolveGame(string? ctx, Func<string?, string?>? resolver)
    {
        if (string.IsNullOrWhiteSpace(ctx)) return null;
        if (resolver is not null)
        {
            try
            {
                string? n = resolver(ctx);
                if (!string.IsNullOrWhiteSpace(n)) return n;
            }
            catch { }
        }
        return FriendlyName(ctx);
    }

    private static string? FriendlyName(string? ctx)
    {
        if (string.IsNullOrWhiteSpace(ctx)) return null;
        string s = ctx!.Trim();
        // A long string with no spaces is taken for an id: a 16-character hash-like value gives
        // null, while "Half-Life 2" is kept.
        if (s.Length >= 16 && !s.Contains(' ')) return null;
        if (LooksLikeToken(s)) return null;
        return s;
    }

    /// <summary>
    /// A value counts as a token only when it has no spaces, no lowercase letters and at least one
    /// underscore. "GAME_ID_42" is one, while "Doom" and "DOOM" are not.
    /// </summary>
    private static bool LooksLikeToken(string s)
    {
        bool hasLower = false, hasSpace = false;
        foreach (char ch in s)
        {
            if (char.IsLower(ch)) hasLower = true;
            if (ch == ' ') hasSpace = true;
        }
        if (hasSpace) return false;
        return !hasLower && s.Contains('_');
    }

    private static string? FriendlyPlatform(string? ctx)
    {
        if (string.IsNullOrWhiteSpace(ctx)) return null;
        // Known store aliases match case-insensitively, so "Origin" and "ea" both display as "EA".
        switch (ctx!.Trim().ToLowerInvariant())
        {
            case "steam":                   return "Steam";
            case "gog":                     return "GOG";
            case "epic":                    return "Epic";
            case "xbox":                    return "Xbox";
            case "ea": case "origin":       return "EA";
            case "valdemex": case "renvito":   return "Valdemex";
            case "itch": case "itch.io":    return "itch.io";
            case "battlenet":
            case "blizzard":                return "Battle.net";
            case "riot":                    return "Riot Games";
            case "psn": case "playstation": return "PlayStation";
            case "discord":                 return "Discord";
        }
        string s = ctx!.Trim();
        // Unknown store names are shown as written only when they are at most 12 characters and
        // not token-like. "Humble" is kept and "MY_STORE" gives null.
        return s.Length <= 12 && !LooksLikeToken(s) ? s : null;
    }

    private static string T(string key)
    {
        string v = LocalizationManager.Tr(key);
        // An empty translation falls back to the English key, so a line is never blank.
        return string.IsNullOrEmpty(v) ? key : v;
    }

    private static string F(string key, string arg)
    {
        string v = LocalizationManager.Tr(key);
        if (string.IsNullOrEmpty(v)) v = key;
        // If the translated pattern has broken placeholders, formatting is retried with the
        // English key.
        try { return string.Format(v, arg); } catch { return string.Format(key, arg); }
    }
}
