using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace EvmeRen.Models.Platform
{
    /// <summary>
    /// One selectable console filter option for a given platform's console row in
    /// Settings — PS3/PS4/PS5 for PSN, Xbox 360 / Xbox One / Xbox Series for Xbox.
    /// Keyed by the normalized console family string.
    /// </summary>
    public sealed class PsnConsoleFilterOption : INotifyPropertyChanged
    {
        public string ConsoleKey   { get; }
        public string DisplayLabel { get; }
        public int    GameCount    { get; }
        public bool   IsEnabled    { get; }
        /// <summary>
        /// Which platform this option belongs to — "PSN" (default) or "Xbox".
        /// Drives the theme-token prefix choice (see <see cref="Res"/>).
        /// </summary>
        public string PlatformKey  { get; }
        /// <summary>
        /// Comparison ignores case, so "xbox" and "XBOX" both count as Xbox.
        /// </summary>
        public bool   IsXboxConsole => string.Equals(PlatformKey, "Xbox", System.StringComparison.OrdinalIgnoreCase);

        // Per-console tile FX colours, resolved from the current application
        // resources with a hardcoded fallback. The suffix picks the colour role
        // (fill edge/mid/core, glow ring/halo); the prefix is this option's
        // platform — "Xbox"/"Psn" via IsXboxConsole.
        public Color TileFillEdge      => Res("TileFillEdge",      2, 10, 3);
        /// <summary>
        /// Each role has its own fallback RGB, so a theme missing one key changes only that role.
        /// </summary>
        public Color TileFillMid       => Res("TileFillMid",       4, 32, 10);
        public Color TileFillCore      => Res("TileFillCore",      7, 59, 16);
        public Color TileGlowRing      => Res("TileGlowRing",      31, 168, 26);
        public Color TileGlowHalo      => Res("TileGlowHalo",      22, 198, 12);
        public Color TileGlowCoreLine  => Res("TileGlowCoreLine",  184, 255, 158);
        public Color TileGlowCoreHalo  => Res("TileGlowCoreHalo",  110, 255, 74);

        /// <summary>
        /// <c>Color_{Psn|Xbox}{suffix}</c> from the application resources,
        /// else the given RGB. Any failure during the lookup falls back too.
        /// </summary>
        private Color Res(string suffix, byte r, byte g, byte b)
        {
            // Any exception from the resource lookup is swallowed, so a colour getter never
            // throws.
            try
            {
                // The prefix is "Xbox" only for a case-insensitive "Xbox" platform key; every
                // other platform key resolves the "Psn" theme colours.
                var key = "Color_" + (IsXboxConsole ? "Xbox" : "Psn") + suffix;
                // Application.Current is null outside a running WPF app, and the fallback then
                // applies; a resource that is not a Color also falls back.
                if (System.Windows.Application.Current?.TryFindResource(key) is Color c)
                    return c;
            }
            catch { }
            return Color.FromRgb(r, g, b);
        }

        // Logo pack identifier for this filter row; null when the option has no logo.
        public string LogoPack { get; }
        /// <summary>
        /// The constructor turns blank or whitespace logo packs into null, so HasLogo is false for
        /// them.
        /// </summary>
        public bool HasLogo => LogoPack != null;

        public PsnConsoleFilterOption(string consoleKey, string displayLabel, int gameCount, bool isEnabled,
                                      string logoPack = null, string platformKey = "PSN")
        {
            ConsoleKey   = consoleKey ?? string.Empty;
            // A null label falls back to the raw console key, not the normalized one, and then to
            // empty.
            DisplayLabel = displayLabel ?? consoleKey ?? string.Empty;
            GameCount    = gameCount;
            IsEnabled    = isEnabled;
            LogoPack     = string.IsNullOrWhiteSpace(logoPack) ? null : logoPack;
            // A null or blank platform key becomes "PSN", so IsXboxConsole never sees blank input.
            PlatformKey  = string.IsNullOrWhiteSpace(platformKey) ? "PSN" : platformKey;
        }

        private bool _isActive;
        public bool IsActive
        {
            get => _isActive;
            // PropertyChanged is raised only when the value actually changes. IsActive is the only
            // property that notifies; all the others are fixed at construction.
            set { if (_isActive != value) { _isActive = value; OnPropertyChanged(); } }
        }

        /// <summary>
        /// Normalizes a console string (may be "PS4", "ps4", "PS 4",
        /// "XBOX ONE", …) down to the canonical ConsoleKey form:
        /// spaces removed, trimmed, upper-cased.
        /// </summary>
        public static string Normalize(string console)
            => string.IsNullOrWhiteSpace(console)
                ? string.Empty
                : console.Replace(" ", string.Empty).Trim().ToUpperInvariant();

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
