namespace EvmeRen.Services.Pulse
{
    /// <summary>
    /// Story tags are keys in <see cref="Helpers.Pulse.PulseTitleKey"/>'s alphabet (lower-case
    /// letters and digits). A game known to the wire by its store app id is tagged "app" followed
    /// by the id's digits.
    /// </summary>
    public static class PulseWireTagCodec
    {
        public const string AppPrefix = "app";

        /// <summary>The tag for an app id; empty when the id is blank or not all digits.</summary>
        public static string Encode(string? appId)
        {
            string id = (appId ?? string.Empty).Trim();
            if (id.Length == 0) return string.Empty;
            foreach (char c in id)
                if (c < '0' || c > '9') return string.Empty;
            return AppPrefix + id;
        }
    }
}
