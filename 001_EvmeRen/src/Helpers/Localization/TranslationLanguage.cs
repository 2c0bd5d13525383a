namespace EvmeRen.Helpers.Localization
{
    /// <summary>
    /// A translation language offered by the language picker —
    /// the code the .json loader resolves plus the display strings.
    /// </summary>
    public sealed class TranslationLanguage
    {
        /// <summary>
        /// Must match a Supported entry and an embedded loc.{Code} resource; an unmatched code
        /// loads nothing.
        /// </summary>
        public string Code { get; init; } = string.Empty;        // e.g. "pt-BR" (file: loc.pt-BR.json)
        public string DisplayName { get; init; } = string.Empty; // English name
        public string NativeName { get; init; } = string.Empty;  // own script
        /// <summary>
        /// Free text used only to group entries in the picker.
        /// </summary>
        public string Region { get; init; } = string.Empty;      // grouping bucket
        public string FlagCode { get; init; } = string.Empty;    // ISO region for flag rendering
    }
}
