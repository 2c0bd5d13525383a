/*
 * Turns a JSON message body into typed admin notice fields. TryParse accepts only text whose first
 * non-blank character is '{', whose root is an object and whose "t" names a known body or subject
 * kind. Anything else returns false with an empty envelope. The field readers never throw: a
 * missing or mistyped field becomes "", 0 or the current UTC time.
 */
using System;
using System.Globalization;
using System.Text.Json;

namespace EvmeRen.Models.Messaging
{
    /// <summary>
    /// Body parser for the three Pro/CR admin notice kinds (`admin_pro`,
    /// `admin_cr_add`, `admin_cr_deduct`) and their subject kinds — the twin of
    /// <see cref="ReferralMessageEnvelope"/>, reading a JSON metadata object
    /// stored in the message body.
    /// </summary>
    public sealed class AdminMessageEnvelope
    {
        private static bool IsKnownBody(string t) => t == "admin_pro" || t == "admin_cr_add" || t == "admin_cr_deduct";
        // `admin_generic_subj` is the fallback subject for any admin-sent notice.
        private static bool IsKnownSubject(string t) => t == "admin_pro_subj" || t == "admin_cr_subj" || t == "admin_generic_subj";
        public bool IsAdminAction => IsKnownBody(T) || IsKnownSubject(T);

        /// <summary>False on an unparseable body (every ordinary message) = fall back to the stored raw text.</summary>
        public static bool TryParse(string raw, out AdminMessageEnvelope env)
        {
            // Assigned first so the out value is a usable empty envelope on every false return.
            env = new AdminMessageEnvelope();
            if (string.IsNullOrWhiteSpace(raw)) return false;
            var s = raw.TrimStart();
            // A cheap pre-check that skips JSON parsing for ordinary plain-text bodies.
            if (s.Length == 0 || s[0] != '{') return false;
            try
            {
                using var doc = JsonDocument.Parse(s);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return false;
                var t = Str(root, "t");
                // A well-formed object with a missing or unknown kind is rejected here, before any
                // field is copied.
                if (string.IsNullOrEmpty(t) || (!IsKnownBody(t) && !IsKnownSubject(t))) return false;
                env.T = t;
                env.AdminName = Str(root, "adminName");
                env.AdminPill = Str(root, "adminPill");
                env.DurationLabel = Str(root, "durationLabel");
                var custom = Str(root, "durationCustom");
                // An empty or absent custom duration is stored as null rather than "".
                env.DurationCustom = string.IsNullOrEmpty(custom) ? null : custom;
                env.Value = Num(root, "value");
                env.Dir = Str(root, "dir");
                env.Reason = Str(root, "reason");
                env.WhenUtc = ParseUtc(Str(root, "whenUtc"));
                return true;
            }
            catch
            {
                // Parse throws on malformed JSON, and env is replaced so a partly filled envelope
                // is never returned alongside false.
                env = new AdminMessageEnvelope();
                return false;
            }
        }

        static string Str(JsonElement e, string name) =>
            e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";
        /// <summary>
        /// Yields 0 for a missing field, for a string such as "5", or for a number that does not
        /// fit Int64, such as 1.5.
        /// </summary>
        static long Num(JsonElement e, string name) =>
            e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt64(out var v) ? v : 0L;
        static DateTime ParseUtc(string iso)
        {
            // A missing timestamp falls back to the moment of parsing, and so does an unparseable
            // one.
            if (string.IsNullOrWhiteSpace(iso)) return DateTime.UtcNow;
            return DateTime.TryParse(iso, CultureInfo.InvariantCulture,
                       DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d)
                ? d
                : DateTime.UtcNow;
        }

        public string T { get; private set; } = "";
        public string AdminName { get; private set; } = "";
        public string AdminPill { get; private set; } = "";
        public string DurationLabel { get; private set; } = "";
        public string DurationCustom { get; private set; }
        public long Value { get; private set; }
        public string Dir { get; private set; } = "";
        public string Reason { get; private set; } = "";
        public DateTime WhenUtc { get; private set; }
    }
}
