using System;
using System.Collections.Generic;
using System.Globalization;
using EvmeRen.Models.Messaging;
using static EvmeRen.Helpers.Localization.LocalizationManager;

namespace EvmeRen.Helpers.Messaging
{
    /// <summary>
    /// Client-side localizer for the pre-rendered admin-message / thank-you bubbles.
    ///
    /// The server ships RAW fields (admin display name + pill key, CR
    /// amount, pro duration label/custom string) and this helper rebuilds
    /// the rendered subject / body using the client's own translation table.
    /// </summary>
    public static class AdminMessageLocalizer
    {
        /// <summary>Marks where the admin-name pill sits inside a rendered body.</summary>
        private static readonly string PillSentinel = '\u0001'.ToString();

        /// <summary>Subject line — client-side computed off the raw fields.</summary>
        public static string BuildSubject(AdminMessageEnvelope subj)
        {
            switch (subj.T)
            {
                case "admin_pro_subj":
                    {
                        // Pass the localized duration label as the {0} token.
                        return string.Format(
                            Tr("AdminMsg_Pro_Subject"),
                            DurationLabelText(subj.DurationLabel, subj.DurationCustom));
                    }
                case "admin_cr_subj":
                    {
                        // Only Dir equal to "deduct" counts as a deduction. Any other value,
                        // including null, builds the add subject with the amount.
                        bool deduct = subj.Dir == "deduct";
                        return deduct
                            ? Tr("AdminMsg_CrDeduct_Subject")
                            : string.Format(Tr("AdminMsg_CrAdd_Subject"), FormatCr(subj.Value));
                    }
                default:
                    return Tr("Messages_Title");
            }
        }

        /// <summary>
        /// Splits the localized body into two halves around the admin-name pill so
        /// the popup can drop the centered pill between the halves.
        /// </summary>
        public static (string before, string after) SplitAroundPill(AdminMessageEnvelope env)
        {
            string rendered;
            switch (env.T)
            {
                case "admin_pro":
                    // The Pro body template takes {0} name, {1} pill, {2} duration and {3} reason.
                    // Translations can move these tokens around but must keep {1} so the pill can
                    // be located.
                    rendered = string.Format(
                        Tr("AdminMsg_Pro_Body1"),
                        env.AdminName, PillSentinel,
                        DurationLabelText(env.DurationLabel, env.DurationCustom),
                        env.Reason);
                    break;
                case "admin_cr_add":
                    // The CR body templates order their tokens as {0} amount, {1} name, {2} pill
                    // and {3} reason.
                    rendered = string.Format(
                        Tr("AdminMsg_CrAdd_Body1"),
                        FormatCr(env.Value), env.AdminName, PillSentinel, env.Reason);
                    break;
                case "admin_cr_deduct":
                    rendered = string.Format(
                        Tr("AdminMsg_CrDeduct_Body1"),
                        FormatCr(env.Value), env.AdminName, PillSentinel, env.Reason);
                    break;
                default:
                    // Unknown types render as just the admin name followed by the pill, so the
                    // after half comes out empty.
                    rendered = env.AdminName + PillSentinel;
                    break;
            }

            var idx = rendered.IndexOf(PillSentinel, StringComparison.Ordinal);
            // When a translation drops the pill token, the whole text goes into the before half
            // and the caller still adds a pill after it.
            if (idx < 0) return (rendered, "");
            return (rendered.Substring(0, idx), rendered.Substring(idx + PillSentinel.Length));
        }

        /// <summary>Static thanks-text bubble under the body — every variant uses the same string.</summary>
        public static string ThanksText() => Tr("AdminMsg_Thanks");

        /// <summary>"Received DATE • TIME" footer. Uses the supplied WhenUtc directly and
        /// renders it in local time + culture.</summary>
        public static string WhenLine(AdminMessageEnvelope env)
        {
            var local = env.WhenUtc.ToLocalTime();
            var datePart = DateDisplayHelper.Date(local);
            var timePart = local.ToString("t", CultureInfo.CurrentCulture);
            var key = env.T switch
            {
                "admin_pro" => "AdminMsg_Pro_WhenLine",
                "admin_cr_add" => "AdminMsg_CrAdd_WhenLine",
                "admin_cr_deduct" => "AdminMsg_CrDeduct_WhenLine",
                _ => "AdminMsg_CrAdd_WhenLine"
            };
            return string.Format(Tr(key), datePart, timePart);
        }

        /// <summary>Localized Pro-duration text — known labels collapse to a
        /// hand-picked string; everything else falls back to
        /// <see cref="LocalizeCustom"/> which re-localizes the unit suffix.</summary>
        public static string DurationLabelText(string? label, string? custom)
        {
            switch ((label ?? "").Trim().ToLowerInvariant())
            {
                case "1mo":      return Tr("AdminMsg_Dur_1Month");
                case "3mo":      return Tr("AdminMsg_Dur_3Months");
                case "12mo":     return Tr("AdminMsg_Dur_1Year");
                case "lifetime": return Tr("AdminMsg_Dur_Life");
                case "custom":   return LocalizeCustom(custom);
                // "custom" and any unrecognised label both end up here, so a bad label gives the
                // custom text or an empty string, not an error.
                default:         return LocalizeCustom(custom);
            }
        }

        /// <summary>
        /// Relocalizes each space-separated part by its unit suffix. For example "1y 6mo" becomes
        /// the Years unit with "1" joined by a space to the Months unit with "6".
        /// </summary>
        private static string LocalizeCustom(string? custom)
        {
            if (string.IsNullOrWhiteSpace(custom)) return "";
            var parts = custom.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var out_ = new List<string>(parts.Length);
            foreach (var p in parts)
            {
                // "mo" is checked before the one-letter suffixes. Parts with no known suffix are
                // passed through unchanged.
                if (p.EndsWith("mo", StringComparison.OrdinalIgnoreCase))
                    out_.Add(string.Format(Tr("AdminMsg_Dur_Unit_Months"), p.Substring(0, p.Length - 2)));
                else if (p.EndsWith("y", StringComparison.OrdinalIgnoreCase))
                    out_.Add(string.Format(Tr("AdminMsg_Dur_Unit_Years"), p.Substring(0, p.Length - 1)));
                else if (p.EndsWith("d", StringComparison.OrdinalIgnoreCase))
                    out_.Add(string.Format(Tr("AdminMsg_Dur_Unit_Days"), p.Substring(0, p.Length - 1)));
                else if (p.EndsWith("h", StringComparison.OrdinalIgnoreCase))
                    out_.Add(string.Format(Tr("AdminMsg_Dur_Unit_Hours"), p.Substring(0, p.Length - 1)));
                else out_.Add(p);
            }
            return string.Join(" ", out_);
        }

        /// <summary>Format a CR amount with the current culture's thousands separators.
        /// Shared by the subject + body so both lines use the same number shape.</summary>
        public static string FormatCr(long v) => v.ToString("N0", CultureInfo.CurrentCulture);

        /// <summary>Formatted CR amount with the " CR" coin suffix appended
        /// (e.g. "1,000 CR"). Single source of truth for the token shape; both
        /// the subject-splitter and the body-splitter use it so the two strings
        /// always stay in lockstep.</summary>
        public static string CrToken(long value) => FormatCr(value) + " CR";

        /// <summary>Split a rendered localized template around the formatted CR
        /// token so the caller can paint just that single chunk in its coin
        /// colour while the surrounding text stays theme-default.
        ///
        /// If the template doesn't contain the value, the helper
        /// returns the whole string in <c>Before</c> with empty Value/After so
        /// the caller can fall back to a plain text assignment.</summary>
        private static (string Before, string Value, string After) SplitAroundCrToken(string full, long value)
        {
            // The needle is the amount with " CR", so this only matches when the translation puts
            // " CR" straight after the amount. Otherwise the whole string stays uncoloured.
            var needle = CrToken(value);
            var idx = full.IndexOf(needle, StringComparison.Ordinal);
            if (idx < 0) return (full, "", "");
            return (full.Substring(0, idx), needle, full.Substring(idx + needle.Length));
        }

        /// <summary>Split the localized subject around the CR amount so the
        /// admin-thank-you popup can paint the formatted value in the coin colour
        /// while the rest of the line stays at the default text colour.
        ///
        /// Deduct + Pro subjects don't carry a colored token, so the helper
        /// returns the whole string in Before with empty Value/After — caller
        /// falls back to a plain TextBlock.Text assignment.</summary>
        public static (string Before, string Value, string After) SplitSubjectAroundCr(AdminMessageEnvelope subj)
        {
            if (subj.T == "admin_cr_subj" && subj.Dir != "deduct")
            {
                // This repeats the add branch of BuildSubject, so both places need to change
                // together to keep the split text the same as the plain subject.
                var rendered = string.Format(Tr("AdminMsg_CrAdd_Subject"), FormatCr(subj.Value));
                return SplitAroundCrToken(rendered, subj.Value);
            }
            return (BuildSubject(subj), "", "");
        }

        /// <summary>Body fragments for the admin-message popup. Produces
        /// Text(before) + Pill + Text(after), and for CR variants further splits
        /// the text parts around the CR amount into Text + Cr(token) + Text so the
        /// renderer can pop the amount out into a coloured inline TextBlock.
        ///
        /// The Pill segment sits where <see cref="PillSentinel"/> was: it means
        /// "render a PillBadge here" (uses the env's AdminPill + AdminName).
        /// Cr segments carry the formatted token (e.g. "1,000 CR").</summary>
        public static List<BodySegment> SplitBodySegments(AdminMessageEnvelope env)
        {
            var (before, after) = SplitAroundPill(env);
            // Only the CR body variants are searched for a CR token. Pro bodies and unknown types
            // stay plain text around the pill.
            bool hasCrToken = env.T == "admin_cr_add" || env.T == "admin_cr_deduct";
            var segs = new List<BodySegment>();
            AppendTextMaybeSplitCr(segs, before, env, hasCrToken);
            // A pill segment is always added, even when the template dropped the sentinel and the
            // after text is empty.
            segs.Add(BodySegment.MakePill());
            AppendTextMaybeSplitCr(segs, after, env, hasCrToken);
            return segs;
        }

        private static void AppendTextMaybeSplitCr(
            List<BodySegment> segments,
            string text,
            AdminMessageEnvelope env,
            bool hasCr)
        {
            if (!hasCr || text.Length == 0)
            {
                if (text.Length > 0) segments.Add(BodySegment.MakeText(text));
                return;
            }
            // Sub-split this text segment around the formatted CR token, if it's
            // inside this part.
            var (head, v, tail) = SplitAroundCrToken(text, env.Value);
            // The amount may sit in the other half of the pill split, and in that case this half
            // stays as plain text.
            if (v.Length == 0)
            {
                segments.Add(BodySegment.MakeText(text));
                return;
            }
            if (head.Length > 0) segments.Add(BodySegment.MakeText(head));
            segments.Add(BodySegment.MakeCr(v));
            if (tail.Length > 0) segments.Add(BodySegment.MakeText(tail));
        }

        /// <summary>One-line preview for the chat-inbox row — collapses the
        /// multi-line body to a single sentence by replacing the pill sentinel
        /// with the localized pill word.</summary>
        public static string BuildPreview(AdminMessageEnvelope env)
        {
            var (before, after) = SplitAroundPill(env);
            var label = PillLabelWord(env.AdminPill);
            var collapsed = before + label + after;
            // Replace any embedded newlines with spaces so the 1-line preview row can't visually break.
            collapsed = collapsed.Replace("\r", " ").Replace("\n", " ");
            while (collapsed.Contains("  ")) collapsed = collapsed.Replace("  ", " ");
            return collapsed.Trim();
        }

        /// <summary>Map pill key to the short localized word ("Admin" / "Moderator" /
        /// "Founder" / fallback "PRO").</summary>
        public static string PillLabelWord(string? pill)
        {
            switch ((pill ?? "").Trim().ToLowerInvariant())
            {
                case "admin":     return Tr("Admin_Badge_Label");
                case "moderator": return Tr("Moderator_Badge_Label");
                case "founder":   return Tr("Pro_Badge_Founder");
                // Unknown or missing pill keys show the Pro label.
                default:          return Tr("Nav_Pro");
            }
        }
    }

    /// <summary>One piece of body text or one centered pill, for the admin-message popup.
    /// <c>Kind</c> is the discriminator so the renderer can decide which element to show.
    ///
    /// <c>Cr</c>, <c>Gs</c> and <c>Xp</c> are inline-only kinds for currency amounts:
    /// they are kept as atomic spans and rendered as coloured TextBlocks rather than
    /// centered chips.</summary>
    public sealed class BodySegment
    {
        public enum SegmentKind { Text, Cr, Pill, Gs, Xp }

        public SegmentKind Kind { get; private set; }
        public string Text { get; private set; } = string.Empty;
        public bool IsText => Kind == SegmentKind.Text;
        public bool IsCr => Kind == SegmentKind.Cr;
        public bool IsGs => Kind == SegmentKind.Gs;
        public bool IsXp => Kind == SegmentKind.Xp;
        public bool IsPill => Kind == SegmentKind.Pill;

        public static BodySegment MakeText(string text) => new() { Kind = SegmentKind.Text, Text = text };
        public static BodySegment MakeCr(string token) => new() { Kind = SegmentKind.Cr, Text = token };
        public static BodySegment MakeGs(string token) => new() { Kind = SegmentKind.Gs, Text = token };
        public static BodySegment MakeXp(string token) => new() { Kind = SegmentKind.Xp, Text = token };
        public static BodySegment MakePill() => new() { Kind = SegmentKind.Pill };
    }
}
