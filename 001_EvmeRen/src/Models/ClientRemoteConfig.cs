/*
 * Typed lookups into a string dictionary of tuning values. Each getter returns the caller's
 * default when the key is absent, and the numeric getters also return it when the value fails to
 * parse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace EvmeRen.Models
{
    /// <summary>
    /// The merged live-tuning dictionary as the UI consumes it.
    /// </summary>
    public sealed class ClientRemoteConfig
    {
        /// <summary>
        /// The ordinal comparer makes keys case-sensitive: "Foo" and "foo" are distinct entries.
        /// </summary>
        public Dictionary<string, string> Values { get; set; } = new(StringComparer.Ordinal);
        public int Version { get; set; }

        public long GetLong(string key, long def)
        {
            // NumberStyles.Any with invariant culture accepts padded or grouped forms such as "
            // 1,000 " and always treats '.' as the decimal point, whatever the user's locale.
            if (Values.TryGetValue(key, out var v) &&
                long.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var n))
                return n;
            return def;
        }

        public double GetDouble(string key, double def)
        {
            if (Values.TryGetValue(key, out var v) &&
                double.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var n))
                return n;
            return def;
        }

        public bool GetBool(string key, bool def)
        {
            if (!Values.TryGetValue(key, out var v)) return def;
            // Only the exact strings true, 1 and True count as true. Any other value that is
            // present, including TRUE or yes, yields false rather than the default.
            return v == "true" || v == "1" || v == "True";
        }

        public string GetString(string key, string def)
            => Values.TryGetValue(key, out var v) ? v : def;

        public bool Has(string key) => Values.ContainsKey(key);
    }
}
