namespace EvmeRen.Helpers
{
    /// <summary>
    /// Reads an Xbox edition or console label ("Xbox 360", "Xbox360", "XBOX_360") to tell Xbox 360
    /// titles apart from Xbox One / Series titles of the same name.
    /// </summary>
    public static class XboxEditionLabel
    {
        public static bool IsXbox360(string? label)
        {
            if (string.IsNullOrWhiteSpace(label)) return false;
            var compact = new System.Text.StringBuilder(label.Length);
            foreach (char c in label)
                if (char.IsLetterOrDigit(c)) compact.Append(char.ToLowerInvariant(c));
            string s = compact.ToString();
            return s == "360" || s.Contains("xbox360");
        }
    }
}
