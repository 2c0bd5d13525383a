namespace EvmeRen.Helpers.Platform
{
    /// <summary>
    /// Offline fact sheet for one system or storefront: its full name, maker, first release date
    /// (month and day may be unknown), flagship title and a short history.
    /// </summary>
    public sealed class SystemFact
    {
        public string FullName { get; init; } = string.Empty;
        public string Manufacturer { get; init; } = string.Empty;
        public int? ReleaseYear { get; init; }
        public int? ReleaseMonth { get; init; }
        public int? ReleaseDay { get; init; }
        public string FlagshipTitle { get; init; } = string.Empty;
        public string History { get; init; } = string.Empty;
    }
}
