using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Windows;

namespace EvmeRenSetup.Localization;

/// <summary>Installer-side localization: embedded iloc.*.json resources with an
/// English-fallback dictionary, exposed as an INotifyPropertyChanged indexer so
/// bindings retranslate live on a language change.</summary>
public sealed class InstallerLoc : System.ComponentModel.INotifyPropertyChanged
{
    public static InstallerLoc Instance { get; } = new();

    public string CurrentLanguage { get; private set; } = "en";

    /// <summary>True for right-to-left scripts; drives the window FlowDirection so the
    /// whole UI mirrors on a runtime language switch.</summary>
    public bool IsRightToLeft => RightToLeftCodes.Contains(CurrentLanguage);
    public FlowDirection FlowDirection => IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    private static readonly HashSet<string> RightToLeftCodes =
        new(StringComparer.OrdinalIgnoreCase) { "ar", "fa", "ur", "he" };

    private Dictionary<string, string> _current = new();
    private Dictionary<string, string> _fallback = new();
    private bool _initialized;

    public string this[string key] =>
        string.IsNullOrEmpty(key) ? string.Empty
            : _current.TryGetValue(key, out string? v) ? v
            : _fallback.TryGetValue(key, out string? f) ? f : key;

    public static string T(string key) => Instance[key];

    /// <summary>Load the English fallback pack and switch to the OS language. Runs once.</summary>
    public void Initialize()
    {
        if (_initialized) return;
        _initialized = true;
        _fallback = Load("en");
        SetLanguage(DetectOsLanguage());
    }

    public void SetLanguage(string code)
    {
        if (string.IsNullOrWhiteSpace(code)) code = "en";
        CurrentLanguage = code;
        _current = IsEnglish(code) ? _fallback : Load(code);
        if (_current.Count == 0) _current = _fallback;
        ApplyCulture(code);
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(CurrentLanguage)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsRightToLeft)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(FlowDirection)));
        ApplyFlowDirectionToOpenWindows();
    }

    private static bool IsEnglish(string code) =>
        code.Equals("en", StringComparison.OrdinalIgnoreCase) ||
        code.Equals("en-US", StringComparison.OrdinalIgnoreCase) ||
        code.Equals("en-GB", StringComparison.OrdinalIgnoreCase);

    /// <summary>Apply the chosen language as the culture of the current thread and of
    /// new threads. "en" maps to en-US.</summary>
    private static void ApplyCulture(string code)
    {
        try
        {
            var culture = CultureInfo.GetCultureInfo(code.Equals("en", StringComparison.OrdinalIgnoreCase) ? "en-US" : code);
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
        }
        catch { }
    }

    /// <summary>Sets FlowDirection on every open window. LTR is written explicitly so a
    /// switch back from a right-to-left language undoes the earlier write.</summary>
    public void ApplyFlowDirectionToOpenWindows()
    {
        try
        {
            Application? app = Application.Current;
            if (app == null) return;
            foreach (Window w in app.Windows)
            {
                try { w.FlowDirection = FlowDirection; } catch { }
            }
        }
        catch { }
    }

    /// <summary>OS-culture → best installer pack: exact region (zh-CN/zh-TW, pt-BR/pt-PT)
    /// else two-letter base → else English.</summary>
    private static string DetectOsLanguage()
    {
        try
        {
            CultureInfo ui = CultureInfo.CurrentUICulture;
            if (ui.TwoLetterISOLanguageName.Equals("zh", StringComparison.OrdinalIgnoreCase))
            {
                string n = ui.Name.ToLowerInvariant();
                return (n.Contains("tw") || n.Contains("hk") || n.Contains("mo") || n.Contains("hant"))
                    ? "zh-Hant" : "zh-Hans";
            }
            if (ui.Name.StartsWith("pt", StringComparison.OrdinalIgnoreCase))
            {
                return ui.Name.Equals("pt-PT", StringComparison.OrdinalIgnoreCase) ? "pt-PT" : "pt-BR";
            }

            foreach (LanguageEntry lang in LanguageCatalog.All)
                if (lang.Code.Equals(ui.Name, StringComparison.OrdinalIgnoreCase)) return lang.Code;

            string two = ui.TwoLetterISOLanguageName;
            foreach (LanguageEntry lang in LanguageCatalog.All)
                if (lang.Code.Equals(two, StringComparison.OrdinalIgnoreCase)) return lang.Code;
            return "en";
        }
        catch { return "en"; }
    }

    private static Dictionary<string, string> Load(string code)
    {
        string resolved = IsEnglish(code) ? "en" : code;
        try
        {
            using Stream? stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream($"iloc.{resolved}.json");
            if (stream == null) return new();
            using StreamReader r = new(stream, Encoding.UTF8);
            return JsonSerializer.Deserialize<Dictionary<string, string>>(r.ReadToEnd())
                   ?? new Dictionary<string, string>();
        }
        catch { return new(); }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>A language the installer can be shown in, with its native name and flag image.</summary>
public sealed class LanguageEntry
{
    public LanguageEntry(string code, string nativeName, string flagFile)
    {
        Code = code;
        NativeName = nativeName;
        FlagFile = flagFile;
    }

    public string Code { get; }
    public string NativeName { get; }
    public string FlagFile { get; }
    public string FlagPath => "pack://application:,,,/Assets/flags/" + FlagFile;
}
