namespace EvmeRen.Services.GameAdding
{
    public partial class GOGGameAdder
    {
        /// <summary>
        /// Normalizes a game name by removing platform-specific suffixes (like "- Amazon Prime")
        /// and converting to lowercase for case-insensitive comparison.
        /// </summary>
        public static string NormalizeGameName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return string.Empty;

            // Remove trademark/copyright symbols
            var cleaned = System.Text.RegularExpressions.Regex.Replace(name, @"[™®©℠℗]", "");

            // Remove platform-specific suffixes (case-insensitive)
            cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, @"\s*-\s*Amazon\s*(Prime|Luna)", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, @"\s*-\s*Amazon\s*Prime", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, @"\s*-\s*Amazon\s*Luna", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            
            // Clean up extra spaces
            cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, @"\s+", " ").Trim();
            
            // The result is lowercase and whitespace-collapsed. Example: "Game™ - Amazon Prime"
            // becomes "game".
            return cleaned.ToLowerInvariant();
        }
    }
}
