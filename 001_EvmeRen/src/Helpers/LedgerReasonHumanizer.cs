/*
 * Turns ledger reason and detail strings into translated sentences and assigns each row a filter
 * bucket. Humanize trims the reason and lower-cases it for matching. It then pulls titles, ids,
 * levels or notes out of the detail through LedgerDetailParser and the name resolvers, and passes
 * the text through T or F for translation. Tokens it does not know go through Readable instead.
 * ActivityLine builds the activity rows, adding an article title, a game or a platform after the
 * label. Bucket works independently of Humanize and classifies by reason substrings first and the
 * type code second.
 */
using System;
using System.Linq;
using EvmeRen.Helpers.Ledger;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Helpers;

/// <summary>
/// Turns a transaction-ledger <c>(Reason, ReasonDetail)</c> row into plain language a user can
/// read, and sorts a row into its category-filter bucket.
/// </summary>
/// <remarks>
/// Unknown reason tokens are shown Title-Cased rather than verbatim.
/// </remarks>
public static class LedgerReasonHumanizer
{
    public static string Humanize(string? reason, string? reasonDetail = null)
    {
        if (string.IsNullOrWhiteSpace(reason)) return T("Activity");

        var key = reason.Trim();
        // A null detail becomes empty so the parser helpers and FirstToken always receive a
        // string.
        var detail = reasonDetail ?? "";

        // Matching ignores case and surrounding spaces; the trimmed key keeps its casing for the
        // Readable fallback.
        switch (key.ToLowerInvariant())
        {
            // ---------------- Activity ----------------------------------------------------------
            case "activity": case "active_play": case "play_activity":
                return ActivityLine(detail);

            // ---------------- Library -----------------------------------------------------------
            case "game_added":
                var addedTitle = LedgerDetailParser.TitleField(detail);
                return string.IsNullOrWhiteSpace(addedTitle)
                    ? T("Game added to your library")
                    : F("Added {0} to your library", addedTitle);

            case "mark_complete":
                var markedTitle = LedgerDetailParser.GameNameOrNull(LedgerDetailParser.MarkCompleteGameId(detail));
                return markedTitle is null
                    ? T("Marked a game as complete")
                    : F("Marked {0} as complete", markedTitle);

            // ---------------- Achievements --------------------------------------------------------
            case "achievement_claim":
            case "achievement_claim_unverified":
            case "achievement":
                var achievement = LedgerDetailParser.Field(detail, "achievement");
                // When no "achievement" field yields text, the part before the first colon is used
                // as the achievement id.
                if (string.IsNullOrWhiteSpace(achievement)) achievement = FirstToken(detail);
                if (string.IsNullOrWhiteSpace(achievement)) return T("Achievement unlocked");
                return F("Achievement unlocked: {0}",
                    LedgerAchievementNames.Resolve(achievement));

            case "challenge_complete": case "challenge_claim": case "challenge":
                // The difficulty is translated on its own before being placed into the translated
                // pattern.
                var difficulty = LedgerDetailParser.ChallengeDifficulty(detail);
                return difficulty is null
                    ? T("Daily challenge completed")
                    : F("Daily challenge completed ({0})", T(difficulty));

            case "daily_reward":
                return T("Daily reward claimed");

            case "streak_checkin":
                return T("Daily check-in");

            // ---------------- Store -------------------------------------------------------------
            case "purchase": case "store_purchase":
                // Purchases and refunds look for an "item" field, fall back to the first token,
                // and translate the resolved store item name.
                var purchased = LedgerDetailParser.Field(detail, "item");
                if (string.IsNullOrWhiteSpace(purchased)) purchased = FirstToken(detail);
                return string.IsNullOrWhiteSpace(purchased)
                    ? T("Purchase")
                    : F("Purchase: {0}", T(LedgerStoreItemNames.Resolve(purchased)));

            case "refund":
                var refunded = LedgerDetailParser.Field(detail, "item");
                if (string.IsNullOrWhiteSpace(refunded)) refunded = FirstToken(detail);
                return string.IsNullOrWhiteSpace(refunded)
                    ? T("Refund")
                    : F("Refund: {0}", T(LedgerStoreItemNames.Resolve(refunded)));

            // ---------------- Progress ----------------------------------------------------------
            case "level_up_reward": case "level_up":
                var level = LedgerDetailParser.Field(detail, "level");
                // IsNumber accepts only non-empty all-digit strings, so "12" gives "Reached level
                // 12", while "12a" or "-1" gives the generic line. char.IsDigit also accepts
                // non-ASCII decimal digits.
                return !string.IsNullOrWhiteSpace(level) && IsNumber(level)
                    ? F("Reached level {0}", level)
                    : T("Reached a new level");

            case "deferred_earn":
                return T("Saved-up credits paid out");

            case "backfill_drip":
                return T("Reward for a game you had already completed");

            case "retro_reward":
                // The two known tokens are compared ignoring case; any other first token gives the
                // generic retro line.
                var retro = FirstToken(detail);
                if (string.Equals(retro, "RetroFirstConsoleLaunch", StringComparison.OrdinalIgnoreCase))
                    return T("First retro console launched");
                if (string.Equals(retro, "RetroAchievementBatch", StringComparison.OrdinalIgnoreCase))
                    return T("Retro achievements earned");
                return T("Retro reward");

            // ---------------- Settings / social / onboarding ------------------------------------
            case "platform_link": case "platform_connected":
                var platform = LedgerDetailParser.PlatformDisplay(FirstToken(detail));
                return platform is null
                    ? T("Store account connected")
                    : F("Connected your {0} account", platform);

            case "discord_link":
                return T("Discord account connected");

            case "referral_reward":
                return T("Reward for inviting a friend");

            case "pro_stipend":
                return T("EvmeRen Pro monthly credits");

            case "signup_bonus":
                return T("Welcome bonus");

            case "bug_finder_fee":
                // The whole trimmed detail is shown, unless it is empty or looks like an id.
                var gamePart = detail.Trim();
                return string.IsNullOrEmpty(gamePart) || LedgerDetailParser.LooksLikeId(gamePart)
                    ? T("Thank-you reward for reporting a bug")
                    : F("Thank-you reward for reporting a bug ({0})", gamePart);

            case "admin_grant": case "admin_credit":
                var grantNote = LedgerDetailParser.AdminNote(detail);
                return grantNote is null
                    ? T("Gift from the EvmeRen team")
                    : F("Gift from the EvmeRen team ({0})", grantNote);

            case "admin_revoke": case "admin_debit":
                var revokeNote = LedgerDetailParser.AdminNote(detail);
                return revokeNote is null
                    ? T("Adjustment by the EvmeRen team")
                    : F("Adjustment by the EvmeRen team ({0})", revokeNote);
        }

        // Readable turns "season_bonus" into "Season bonus", and turns "CR.Bonus--x" into "Cr
        // bonus x", before translation.
        return T(Readable(key));
    }

    private static string ActivityLine(string detail)
    {
        var (context, arg) = LedgerDetailParser.ActivityParts(detail);
        // An empty context gives the bare "Activity" label.
        if (string.IsNullOrWhiteSpace(context)) return T("Activity");

        var label = T(LedgerActivityNames.Resolve(context));

        // Article contexts are checked before IsGameBearing, so their argument is read as an
        // article title and never as a game id.
        if (string.Equals(context, "PulseArticleRead", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(context, "PulseArticleBookmarked", StringComparison.OrdinalIgnoreCase))
        {
            var articleTitle = PulseArticleTitle(arg);
            return articleTitle is null ? label : label + " — " + articleTitle;
        }

        if (!LedgerActivityNames.IsGameBearing(context) || string.IsNullOrWhiteSpace(arg))
            return label;

        // A resolvable game name wins; otherwise the argument is tried as an internal platform id,
        // and failing both the label stands alone.
        var gameName = LedgerDetailParser.GameNameOrNull(arg);
        if (gameName is not null) return label + " — " + gameName;

        var platformName = LedgerDetailParser.PlatformFromInternalId(arg);
        return platformName is null ? label : label + " — " + platformName;
    }

    // Only the article title after "title:" is shown.
    private static string? PulseArticleTitle(string? context)
    {
        if (string.IsNullOrWhiteSpace(context)) return null;
        var text = context!;
        // Text after the first "title:", found ignoring case, is taken as the title.
        var idx = text.IndexOf("title:", StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return null;
        var title = text[(idx + "title:".Length)..]
            .Trim();
        if (title.Length == 0) return null;
        // A 150-character title keeps its first 117 characters, drops trailing spaces, and gains
        // "...", so the result is at most 120 characters.
        if (title.Length > 120) title = title[..117].TrimEnd() + "...";
        return title;
    }

    private static string FirstToken(string detail)
    {
        if (string.IsNullOrWhiteSpace(detail)) return string.Empty;
        var trimmed = detail.Trim();
        var colon = trimmed.IndexOf(':');
        // "RetroAchievementBatch:5" yields "RetroAchievementBatch". A colon at index 0 is ignored,
        // so ":abc" stays ":abc".
        return (colon > 0 ? trimmed[..colon] : trimmed).Trim();
    }

    private static bool IsNumber(string s)
    {
        foreach (var c in s)
            if (!char.IsDigit(c)) return false;
        // The loop accepts an empty string, so the length check rejects it here.
        return s.Length > 0;
    }

    /// <summary>
    /// Fallback for any reason token a newer server starts emitting: humanize the
    /// snake_case rather than leaking it verbatim. Never invents a meaning.
    /// </summary>
    private static string Readable(string reason)
    {
        var words = reason.Replace('_', ' ').Replace('-', ' ').Replace('.', ' ').Trim();
        while (words.Contains("  ")) words = words.Replace("  ", " ");
        if (words.Length == 0) return "Activity";
        // Only the first character is upper-cased; the rest is lower-cased.
        return char.ToUpperInvariant(words[0]) + words[1..].ToLowerInvariant();
    }

    // ---------------- Translation helpers ---------------------------------------------------
    private static string T(string english)
    {
        var s = LocalizationManager.Tr(english);
        // An empty translation falls back to the English text.
        return string.IsNullOrEmpty(s) ? english : s;
    }

    private static string F(string english, string arg)
    {
        var pattern = LocalizationManager.Tr(english);
        if (string.IsNullOrEmpty(pattern)) pattern = english;
        // A localized pattern that uses a placeholder other than {0}, or has broken braces, throws
        // FormatException and the English pattern is used instead.
        try { return string.Format(pattern, arg); }
        catch { return string.Format(english, arg); } // a malformed localized pattern falls back to English
    }

    // ---------------- Category filter ----------------------------------------------------------
    public static string Bucket(string? type, string? reason)
    {
        var r = reason ?? "";
        // The order of checks matters: "admin_achievement_fix" lands in Admin, and
        // "daily_achievement" lands in Achievement.
        if (r.StartsWith("admin_", StringComparison.OrdinalIgnoreCase)) return "Admin";
        if (r.Contains("achievement", StringComparison.OrdinalIgnoreCase)) return "Achievement";
        if (r.Contains("purchase", StringComparison.OrdinalIgnoreCase) || r == "store_purchase" || r == "refund") return "Purchase";
        if (r.Contains("daily", StringComparison.OrdinalIgnoreCase)) return "Daily";
        // The type is compared upper-cased, so "xp" counts as XP; anything else, including null,
        // becomes Other.
        var t = (type ?? "").ToUpperInvariant();
        if (t == "CR") return "CR";
        if (t == "XP") return "XP";
        if (t == "GS") return "GS";
        return "Other";
    }
}
