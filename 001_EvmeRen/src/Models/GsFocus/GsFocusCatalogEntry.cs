/*
 * Plain data for one process entry: display text, an explanation, whether it starts enabled and
 * typical memory.
 */
namespace EvmeRen.Models.GsFocus
{
    public sealed class GsFocusCatalogEntry
    {
        public string ProcessName { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string Why { get; set; } = string.Empty;
        public bool DefaultOn { get; set; }
        /// <summary>Typical steady-state memory figure, in MB.</summary>
        public int TypicalMemoryMb { get; set; }
    }
}
