namespace EvmeRen.Models.Input
{
    /// <summary>
    /// Command categories for settings filtering and chord grouping.
    /// Navigation covers tab + focus moves, Window covers chrome actions,
    /// Search is the find-in-view layer, Bulk is multi-select ops.
    /// </summary>
    public enum AppCommandCategory
    {
        /// <summary>
        /// Filters settings and groups key chords.
        /// </summary>
        Navigation,
        Window,
        Search,
        Bulk,
    }
}
