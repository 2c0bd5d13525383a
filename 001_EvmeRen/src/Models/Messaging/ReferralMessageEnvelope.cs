/*
 * Reads a JSON message body into typed referral notice fields: referee identity, the cr, gs and xp
 * amounts, a crTotal, a month count and a time. Parsing mirrors the admin envelope step by step,
 * so both accept the same shapes and fail the same way. Blank, non-object, unknown-kind or
 * malformed input gives false and an empty envelope.
 */
using System;
using System.Globalization;
using System.Text.Json;

namespace EvmeRen.Models.Messaging
{
    /// <summary>
    /// Body parser for the `referral_*` notice kinds and their subject kinds.
    /// Reshapes the stored message body into structured values (amounts,
    /// referee name/username, months). Defensive — false on any parse failure,
    /// so ordinary plain-text messages fall back to the raw stored body.
    /// </summary>
    public sealed class ReferralMessageEnvelope
    {
        // `referral_generic_subj` is the fallback subject for any referral notice.
        private static bool IsKnownBody(string t) => t == "referral_reward" || t == "referral_pro_granted" || t == "referral_pro_extended" || t == "referral_pro_removed";
        private static bool IsKnownSubject(string t) => t == "referral_reward_subj" || t == "referral_pro_granted_subj" || t == "referral_pro_extended_subj" || t == "referral_pro_removed_subj" || t == "referral_generic_subj";
        /// <summary>
        /// False on an envelope from a failed parse, since T stays "".
        /// </summary>
        public bool IsReferral => IsKnownBody(T) || IsKnownSubject(T);

        public static bool TryParse(string raw, out ReferralMessageEnvelope env)
        {
            env = new ReferralMessageEnvelope();
            if (string.IsNullOrWhiteSpace(raw)) return false;
            var s = raw.TrimStart();
            // Anything that does not start with '{' after leading whitespace is treated as plain
            // text, without attempting a JSON parse.
            if (s.Length == 0 || s[0] != '{') return false;
            try
            {
                using var doc = JsonDocument.Parse(s);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return false;
                var t = Str(root, "t");
                // The kind filter runs before any field is read, so an object for another notice
                // family, such as an admin kind, is rejected.
                if (string.IsNullOrEmpty(t) || (!IsKnownBody(t) && !IsKnownSubject(t))) return false;
                env.T = t;
                env.RefereeName = Str(root, "refereeName");
                env.RefereeUsername = Str(root, "refereeUsername");
                // Each amount is 0 when absent, non-numeric or fractional; no field is required.
                env.Cr = Num(root, "cr");
                env.Gs = Num(root, "gs");
                env.Xp = Num(root, "xp");
                env.CrTotal = Num(root, "crTotal");
                // Months is read as a 64-bit value and narrowed to int.
                env.Months = (int)Num(root, "months");
                env.WhenUtc = ParseUtc(Str(root, "whenUtc"));
                return true;
            }
            catch
            {
                // Discards any partial state when Parse throws on malformed JSON.
                env = new ReferralMessageEnvelope();
                return false;
            }
        }

        static string Str(JsonElement e, string name) =>
            e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";
        // Amount fields are whole numbers, kept as long.
        static long Num(JsonElement e, string name) =>
            e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt64(out var v) ? v : 0L;
        static DateTime ParseUtc(string iso)
        {
            // A missing or unparseable whenUtc falls back to now. An ISO string with an offset is
            // converted to UTC, and one without an offset is taken as UTC.
            if (string.IsNullOrWhiteSpace(iso)) return DateTime.UtcNow;
            return DateTime.TryParse(iso, CultureInfo.InvariantCulture,
                       DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d)
                ? d
                : DateTime.UtcNow;
        }

        public string T { get; private set; } = "";
        public string RefereeName { get; private set; } = "";
        public string RefereeUsername { get; private set; } = "";
        public long Cr { get; private set; }
        public long Gs { get; private set; }
        public long Xp { get; private set; }
        public long CrTotal { get; private set; }
        public int Months { get; private set; }
        public DateTime WhenUtc { get; private set; }
    }
}
