using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using EvmeRen.Models.Messaging;
using static EvmeRen.Helpers.Localization.LocalizationManager;

namespace EvmeRen.Helpers.Messaging
{
    /// <summary>
    /// Client-side localizer for the referral-system messages. The server ships RAW fields
    /// (referee name/username, CR/GS/XP rewards, month counts); this rebuilds the localized
    /// text with the client's own loc table and paints whole-span colour regions so numbers
    /// sit on the coin/GS/XP palette (matching <see cref="AdminMessageLocalizer"/>).
    /// </summary>
    public static class ReferralMessageLocalizer
    {
        // Localized strings (subjects + bodies) come from the loc table via Tr() with the
        // English text as the key. Lifetime CR is capped at 10,000, shown in the
        // still-to-be-earned line.
        private const string RewardP1         = "{0} (@{1}) signed up with your invite and linked their own gaming platform.";
        private const string RewardP1NoUser   = "{0} signed up with your invite and linked their own gaming platform.";
        private const string RewardP2 = "You've been awarded {0}, {1} and {2} — credited to your account automatically.";
        private const string RewardP3 = "Earned so far: {0}";
        /// <summary>
        /// The cap appears only in the earned-so-far line, for example 2,500 / 10,000 CR. It does
        /// not limit any amount.
        /// </summary>
        private const long RewardCrCap = 10000;

        public static string BuildSubject(ReferralMessageEnvelope subj)
        {
            switch (subj.T)
            {
                case "referral_reward_subj":        return Tr("You earned an invite reward");
                case "referral_pro_granted_subj":   return Tr("You've been upgraded to EvmeRen Pro");
                case "referral_pro_extended_subj":  return Tr("Your EvmeRen Pro was extended");
                case "referral_pro_removed_subj":   return Tr("An update to your EvmeRen Pro time");
                default:                            return Tr("Invite a Friend");
            }
        }

        public static string BuildBody(ReferralMessageEnvelope env)
        {
            switch (env.T)
            {
                case "referral_reward":
                    var lines = new List<string> { RewardLine1(env), string.Format(Tr(RewardP2), CrTok(env.Cr), GsTok(env.Gs), XpTok(env.Xp)) };
                    // The earned-so-far line is left out when the total is zero or below.
                    if (env.CrTotal > 0) lines.Add(string.Format(Tr(RewardP3), TotalTok(env.CrTotal)));
                    return string.Join("\n\n", lines);
                case "referral_pro_granted":
                    return string.Format(Tr("{0} — a friend you invited — just went Pro on EvmeRen. As a thank-you, we've upgraded you to EvmeRen Pro for {1}, on the house. Invite more friends who go Pro and your Pro time keeps stacking."),
                        env.RefereeName, MonthsText(env.Months));
                case "referral_pro_extended":
                    return string.Format(Tr("Another friend you invited — {0} — went Pro on EvmeRen. We've added {1} of EvmeRen Pro to your account, stacked on top of what you already had. Thank you for spreading the word!"),
                        env.RefereeName, MonthsText(env.Months));
                case "referral_pro_removed":
                    return string.Format(Tr("A friend you invited — {0} — recently refunded their EvmeRen Pro purchase. Because your bonus Pro time came from their purchase, we've removed the matching {1} of Pro from your account. Any Pro you bought yourself, and the rewards from your other invites, are unchanged."),
                        env.RefereeName, MonthsText(env.Months));
                default:
                    return string.Empty;
            }
        }

        /// <summary>Reward bubble as atomic segments (mirrors AdminMessageLocalizer.SplitBodySegments)
        /// so the per-currency amounts can be painted the site colours inline with pre-line line breaks,
        /// while plain text uses the default colour. Other message types can stay plain.</summary>
        public static List<BodySegment> BuildRewardSegments(ReferralMessageEnvelope env)
        {
            var segs = new List<BodySegment>();
            // Only reward messages are split into segments. Other types return an empty list, and
            // the caller uses BuildBody as plain text.
            if (env.T != "referral_reward") return segs;
            segs.Add(BodySegment.MakeText(RewardLine1(env)));
            segs.Add(BodySegment.MakeText("\n\n"));
            // Find the three currency tokens in the localized format string via sentinel
            // characters, so they are found regardless of how a translation orders them.
            var p2 = string.Format(Tr(RewardP2), '\u0001', '\u0002', '\u0003').ToString();
            AppendColoredSplit(segs, p2, '\u0001', CrTok(env.Cr), '\u0002', GsTok(env.Gs), '\u0003', XpTok(env.Xp));
            if (env.CrTotal > 0)
            {
                segs.Add(BodySegment.MakeText("\n\n"));
                var p3 = string.Format(Tr(RewardP3), '\u0001').ToString();
                // The p3 template only holds U+0001, and the empty tokens for the other two
                // sentinels mean nothing is added if one of them appears.
                AppendColoredSplit(segs, p3, '\u0001', TotalTok(env.CrTotal), '\u0002', string.Empty, '\u0003', string.Empty);
            }
            return segs;
        }

        /// <summary>One-line preview for the chat-list row — the body with whitespace runs
        /// collapsed to single spaces.</summary>
        public static string BuildPreview(ReferralMessageEnvelope env)
        {
            var body = Regex.Replace(BuildBody(env), @"\s+", " ").Trim();
            return body;
        }

        private static string RewardLine1(ReferralMessageEnvelope env) =>
            string.IsNullOrWhiteSpace(env.RefereeUsername)
                ? string.Format(Tr(RewardP1NoUser), env.RefereeName)
                : string.Format(Tr(RewardP1), env.RefereeName, env.RefereeUsername);

        // Coin tokens carry the "CR"/"GS"/"XP" suffix and are formatted with the
        // current culture's thousand separators (e.g. 1,000 CR).
        private static string CrTok(long v) => F(v) + " CR";
        private static string GsTok(long v) => F(v) + " GS";
        private static string XpTok(long v) => F(v) + " XP";
        /// <summary>
        /// The total token has its own shape, for example "3,000 / 10,000 CR", and is formatted
        /// with the same culture grouping as the other tokens.
        /// </summary>
        private static string TotalTok(long v) => F(v) + " / " + F(RewardCrCap) + " CR";

        /// <summary>Atomize <paramref name="text"/>, turning each placeholder sentinel into a coin
        /// segment of the given kind while runs of surrounding text become plain segments.</summary>
        private static void AppendColoredSplit(List<BodySegment> segs, string text,
            char crS, string? crTok, char gsS, string? gsTok, char xpS, string? xpTok)
        {
            var sb = new StringBuilder();
            foreach (var ch in text)
            {
                // Text collected before a sentinel is flushed first so segment order follows the
                // translated string. An empty token adds no coin segment.
                if (ch == crS) { Flush(segs, sb); if (!string.IsNullOrEmpty(crTok)) segs.Add(BodySegment.MakeCr(crTok!)); }
                else if (ch == gsS) { Flush(segs, sb); if (!string.IsNullOrEmpty(gsTok)) segs.Add(BodySegment.MakeGs(gsTok!)); }
                else if (ch == xpS) { Flush(segs, sb); if (!string.IsNullOrEmpty(xpTok)) segs.Add(BodySegment.MakeXp(xpTok!)); }
                else sb.Append(ch);
            }
            Flush(segs, sb);
        }

        private static void Flush(List<BodySegment> segs, StringBuilder sb)
        {
            if (sb.Length > 0) { segs.Add(BodySegment.MakeText(sb.ToString())); sb.Clear(); }
        }

        // months==1 uses the localized singular; other counts format "{0} months" with the number.
        private static string MonthsText(int m) => m == 1 ? Tr("1 month") : string.Format(Tr("{0} months"), m);
        private static string F(long v) => v.ToString("N0", CultureInfo.CurrentCulture);

        /// <summary>
        /// This wraps the manager's Tr so the simple name used in this class resolves to one
        /// method.
        /// </summary>
        private static string Tr(string valueKey) => EvmeRen.Helpers.Localization.LocalizationManager.Tr(valueKey);
    }
}
