/*
 * Turns a localization key written in XAML into a one-way binding on the indexer of
 * InstallerLoc.Instance, with the key as the index.
 */
using System;
using System.Windows.Data;
using System.Windows.Markup;

namespace EvmeRenSetup.Localization;

[MarkupExtensionReturnType(typeof(object))]
public sealed class LocExtension : MarkupExtension
{
    public string Key { get; set; } = "";

    public LocExtension() { }
    public LocExtension(string key) { Key = key; }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        var binding = new Binding("[" + EscapeForIndexerPath(Key) + "]")
        {
            Source = InstallerLoc.Instance,
            Mode = BindingMode.OneWay,
        };
        // Delegate to a Binding so the target element is resolved correctly at the call site.
        return binding.ProvideValue(serviceProvider);
    }

    private static string EscapeForIndexerPath(string key)
    {
        if (string.IsNullOrEmpty(key)) return string.Empty;
        // Escapes the indexer path's special characters with ^, replacing ^ first so the added
        // escapes aren't doubled: "a,b]" becomes "a^,b^]".
        return key.Replace("^", "^^").Replace(",", "^,").Replace("]", "^]");
    }
}
