using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace EvmeRen.Helpers.Localization
{
    /// <summary>
    /// XAML markup extension: &lt;TextBlock Text="{loc:Loc Key=Settings}"/&gt;.
    /// Resolves through LocalizationManager.Instance's indexer, so
    /// SetLanguage's PropertyChanged fan-out re-resolves every open binding
    /// automatically. Key is the ENGLISH phrase; the indexer supplies
    /// per-language text and returns the key itself when no translation exists.
    /// </summary>
    [MarkupExtensionReturnType(typeof(string))]
    public class LocExtension : MarkupExtension
    {
        /// <summary>
        /// Key is empty until set, which yields an empty indexer argument and an empty string.
        /// </summary>
        public LocExtension() { }
        /// <summary>
        /// Allows the positional form {loc:Loc Settings} besides Key=.
        /// </summary>
        public LocExtension(string key) { Key = key; }

        public string Key { get; set; } = string.Empty;

        public override object ProvideValue(System.IServiceProvider serviceProvider)
        {
            // Bind one-way to the manager's indexer, with the key as fallback.
            // EscapeForIndexerPath, not the raw key: a ',' would otherwise
            // split the indexer argument into bogus positional arguments.
            var path = "[" + EscapeForIndexerPath(Key) + "]";
            // A PropertyPath of "[key]" binds to the indexer, and SetLanguage's "Item[]"
            // notification re-evaluates it.
            var binding = new Binding(path)
            {
                Source = LocalizationManager.Instance,
                Mode = BindingMode.OneWay,
                FallbackValue = Key,
            };
            // Returns the evaluated binding, not a fixed string, so the text updates when the
            // language changes.
            return binding.ProvideValue(serviceProvider);
        }

        /// <summary>
        /// Indexer binding-path argument for an arbitrary key: '^', ',' and ']'
        /// are '^'-escaped ('^' first, so later escapes are not doubled) and
        /// the key reaches the indexer as one argument. An empty key gives an
        /// empty argument.
        /// </summary>
        private static string EscapeForIndexerPath(string key) =>
            string.IsNullOrEmpty(key)
                ? string.Empty
                : key.Replace("^", "^^").Replace(",", "^,").Replace("]", "^]");
    }
}
