using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows;

namespace EvmeRen.Helpers.Localization
{
    /// <summary>
    /// Singleton translation source for the whole UI; bindings and the Loc markup extension attach
    /// to Instance, so the manager is never recreated.
    /// </summary>
    public sealed class LocalizationManager : INotifyPropertyChanged
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();

        /// <summary>
        /// Replaced wholesale by SetLanguage, never edited in place; for "en" it is the same
        /// dictionary object as _fallback.
        /// </summary>
        private Dictionary<string, string> _current = new();
        /// <summary>
        /// English table, loaded once in Initialize; the indexer falls back to it for any key the
        /// current language lacks.
        /// </summary>
        private Dictionary<string, string> _fallback = new();

        /// <summary>
        /// Semantic log so the trace file shows exactly what the loader did.
        /// </summary>
        public static void Trace(string message)
        {
            // Tracing must never disturb the caller, so every failure including a missing folder
            // is swallowed.
            try
            {
                if (!DebugLog.IsDevMachine)
                    return;
                File.AppendAllText(
                    Path.Combine(@"P:\Windsurf Projects\DEBUG FILES", "localization-trace.txt"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + message + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>The supported UI languages.</summary>
        public static readonly string[] Supported =
        {
            "en", "en-US", "en-GB", "es", "fr", "de", "pt-BR", "it", "ja", "ko", "zh-Hans", "nl",
            "ru", "ar", "fa", "hi", "vi", "zh-Hant", "tr", "pl", "uk", "th", "id", "sv", "nb",
            "da", "fi", "cs", "hu", "ro", "el", "bn", "ur", "ta", "te", "fil", "ms", "he",
            "pt-PT", "bg", "es-419"
        };

        /// <summary>
        /// Positional twin of Supported: entry i is the native name of Supported[i], so both arrays
        /// must stay the same length and order.
        /// </summary>
        public static readonly string[] NativeNames =
        {
            "English", "English (US)", "English (UK)", "Español", "Français", "Deutsch", "Português (BR)", "Italiano", "日本語", "한국어",
            "简体中文", "Nederlands", "Русский", "العربية", "فارسی", "हिन्दी", "Tiếng Việt", "繁體中文", "Türkçe", "Polski",
            "Українська", "ไทย", "Bahasa Indonesia", "Svenska", "Norsk", "Dansk", "Suomi", "Čeština", "Magyar", "Română",
            "Ελληνικά", "বাংলা", "اردو", "தமிழ்", "తెలుగు", "Filipino", "Bahasa Melayu", "עברית", "Português (PT)", "Български",
            "Español (Latinoamérica)"
        };

        /// <summary>True when the active language reads right-to-left — drives window FlowDirection.</summary>
        public bool IsRightToLeft => RightToLeft.Contains(CurrentLanguage);

        /// <summary>Matching WPF FlowDirection for document roots.</summary>
        public FlowDirection FlowDirection => IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

        /// <summary>Get a translation by its English phrase. Falls back to English, then the phrase itself.</summary>
        public string this[string key] =>
            string.IsNullOrEmpty(key) ? string.Empty :
            _current.TryGetValue(key, out var v) ? v :
            _fallback.TryGetValue(key, out var f) ? f : key;

        /// <summary>C# helper — localized text for an already-loaded UI object.</summary>
        public static string Tr(string? english) =>
            !string.IsNullOrEmpty(english) ? Instance[english] : (english ?? string.Empty);

        /// <summary>
        /// Persist the chosen language. Read ONLY by the loader (Initialize) —
        /// nothing else may consult this file for display. A failure here is
        /// traced, never swallowed silently.
        /// </summary>
        private static string LanguageFilePath =>
            Path.Combine(Services.Core.SettingsService.GetDataFolderPath(), "VR9TK.sysdat");

        /// <summary>
        /// Returns what actually reads back from disk, not the argument: null means the write or
        /// the read failed or the stored code is unsupported.
        /// </summary>
        public static string PersistLanguage(string code)
        {
            try
            {
                var dir = Path.GetDirectoryName(LanguageFilePath)!;
                // The data folder may not exist yet on first run.
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(LanguageFilePath, Services.Security.EncryptionService.EncryptString(code));
            }
            catch (Exception ex) { Trace("PersistLanguage: write threw -> " + ex.Message); }
            // Runs even after a failed write, so the caller sees a previously stored value or null
            // rather than the requested code.
            return ReadPersistedLanguage(); // verified by an immediate round trip
        }

        private static string? ReadPersistedLanguage()
        {
            try
            {
                if (File.Exists(LanguageFilePath))
                {
                    var plain = Services.Security.EncryptionService.DecryptString(File.ReadAllText(LanguageFilePath));
                    // Trimmed before the check, so a stored code with stray whitespace still
                    // round-trips; an unsupported or empty code counts as nothing saved.
                    if (!string.IsNullOrWhiteSpace(plain) && IsSupported(plain.Trim())) return plain.Trim();
                }
            }
            catch (Exception ex) { Trace("ReadPersistedLanguage: read threw -> " + ex.Message); }
            return null;
        }

        /// <summary>Load the saved language, else the OS language.</summary>
        public void Initialize()
        {
            // Only the first call loads; later calls leave the chosen language alone, and language
            // changes go through SetLanguage.
            if (_initialized)
                return;
            _initialized = true;

            // Must load before SetLanguage, since SetLanguage reuses this dictionary directly for
            // "en".
            _fallback = Load("en");   // GENUINE English only — never reused as another language

            // ONE source of truth: the encrypted sysdat file. (1) load it;
            // (2) else migrate a pre-sysdat AppSettings choice once, writing
            // it NOW; (3) else the OS language.
            var saved = ReadPersistedLanguage();
            if (string.IsNullOrWhiteSpace(saved))
            {
                // A failure here is traced and treated as no legacy setting, so startup continues
                // to OS detection.
                try { saved = Services.Core.SettingsService.GetSetting<string?>("Language", null); }
                catch (Exception e) { Trace("Initialize: GetSetting('Language') threw -> " + e.Message); }
                if (!string.IsNullOrWhiteSpace(saved))
                {
                    // The return value is ignored; an unsupported legacy code is still used for
                    // this session and SetLanguage maps it to "en".
                    try { PersistLanguage(saved!); } // one-off migration; verified by round trip
                    catch { }
                }
            }
            if (string.IsNullOrWhiteSpace(saved))
                saved = DetectOsLanguage();

            // persist is false, so an OS-detected language is not written; the user's choice is
            // saved only when SetLanguage is called with the default.
            SetLanguage(saved!, persist: false);
        }

        public void SetLanguage(string code, bool persist = true)
        {
            // Null, blank or unknown codes fall back to "en" rather than loading an empty table.
            if (!IsSupported(code)) code = "en";

            CurrentLanguage = code;
            // "en" reuses the fallback dictionary instead of loading the resource a second time.
            _current = string.Equals(code, "en", StringComparison.OrdinalIgnoreCase) ? _fallback : Load(code);
            // Culture is set before the notifications below, so converters that re-run see the new
            // thread culture.
            ApplyCulture(code);

            // Better-than-nothing write: on failure the chosen language this
            // session still comes from this manager.
            if (persist)
            {
                PersistLanguage(code);
            }

            // Notify every binding that the vocabulary changed (index[] covers all keys).
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            // LocalizationRefresh handlers react only to this property name, so the name must stay
            // nameof(CurrentLanguage).
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentLanguage)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRightToLeft)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FlowDirection)));
            // Pushed directly as well, since windows created in code may not bind to
            // FlowDirection.
            ApplyFlowDirectionToOpenWindows();
            // Forces converter and StringFormat bindings that do not depend on Item[] to
            // re-evaluate in the new language.
            LocalizedTextBindingRefresh.RefreshOpenWindows();
        }

        private static void ApplyCulture(string code)
        {
            // Target culture = the picked code; en → en-US. A tag the host
            // can't materialise keeps the CURRENT culture — a throw here
            // would propagate out of SetLanguage (and out of the startup
            // Initialize path).
            try
            {
                string n = string.Equals(code, "en", StringComparison.OrdinalIgnoreCase) ? "en-US" : code;
                // GetCultureInfo returns a cached read-only instance; the same object is shared by
                // every thread that takes the default.
                var ci = CultureInfo.GetCultureInfo(n);      // throws CultureNotFoundException if unknown
                // The two defaults cover threads created later; the two lines after them cover the
                // current thread, which already has its culture set.
                CultureInfo.DefaultThreadCurrentCulture = ci;
                CultureInfo.DefaultThreadCurrentUICulture = ci;
                Thread.CurrentThread.CurrentCulture = ci;
                Thread.CurrentThread.CurrentUICulture = ci;
            }
            catch (Exception ex)
            {
                Trace($"ApplyCulture: '{code}' threw -> {ex.Message} (culture left unchanged)");
            }
        }

        /// <summary>
        /// Push the current language direction to all open windows so dynamically
        /// built chrome/content flows in the right direction for RTL languages.
        /// </summary>
        public void ApplyFlowDirectionToOpenWindows()
        {
            try
            {
                var app = System.Windows.Application.Current;
                if (app == null)
                    return;
                // Read once so every window gets the same value even if the language changes
                // during the loop.
                var flow = FlowDirection;
                foreach (System.Windows.Window w in app.Windows)
                {
                    // One window refusing the change does not stop the rest.
                    try { w.FlowDirection = flow; }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Case-insensitive, so "PT-br" passes; callers still hold the caller's casing, not the
        /// canonical entry from Supported.
        /// </summary>
        public static bool IsSupported(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return false;
            foreach (var s in Supported)
                if (string.Equals(s, code, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>
        /// Only these four codes switch the layout to right-to-left; a new RTL language must be
        /// added here too.
        /// </summary>
        public static readonly HashSet<string> RightToLeft = new(StringComparer.OrdinalIgnoreCase) { "ar", "fa", "ur", "he" };

        private static string DetectOsLanguage()
        {
            try
            {
                // Resolve is already written never to throw; this catch is a second guard so
                // startup always gets a code.
                return OsLanguageResolver.Resolve(CultureInfo.CurrentUICulture, CultureInfo.CurrentCulture);
            }
            catch { return "en"; }
        }

        /// <summary>
        /// Read a language's key set from its embedded loc.{code}.json.gz or
        /// loc.{code}.json resource. A missing or unreadable resource yields
        /// an empty set, so the caller falls back to English.
        /// </summary>
        private static Dictionary<string, string> Load(string code)
        {
            try
            {
                // Resources are read from this assembly, so the tables must be embedded in the
                // same project as this class.
                var asm = Assembly.GetExecutingAssembly();

                // A. Compressed .gz resource.
                using (var raw = asm.GetManifestResourceStream("loc." + code + ".json.gz"))
                {
                    // The .gz form wins when both exist; the plain JSON is read only when no
                    // compressed resource is embedded.
                    if (raw != null)
                    {
                        using var gz = new GZipStream(raw, CompressionMode.Decompress);
                        using var r = new StreamReader(gz, Encoding.UTF8);
                        // A JSON null literal deserializes to null, hence the empty-dictionary
                        // fallback.
                        return JsonSerializer.Deserialize<Dictionary<string, string>>(r.ReadToEnd()) ?? new();
                    }
                }
                // B. Plain JSON resource (SINGLE-FILE SAFE: opened as a stream, never a
                //    filesystem path).
                using (var rs = asm.GetManifestResourceStream("loc." + code + ".json"))
                {
                    if (rs == null)
                        return new();
                    // The reader detects UTF-8 by default, as the .gz branch states it explicitly.
                    using var r = new StreamReader(rs);
                    return JsonSerializer.Deserialize<Dictionary<string, string>>(r.ReadToEnd()) ?? new();
                }
            }
            catch (Exception ex)
            {
                // Malformed JSON lands here; an empty table means every key falls through to
                // English.
                Trace($"Load('{code}'): EXCEPTION {ex.GetType().Name} {ex.Message} -> EMPTY");
                return new();
            }
        }

        /// <summary>
        /// Only "en" until Initialize or SetLanguage runs, so Tr works before startup finishes, but
        /// without English text until _fallback is loaded.
        /// </summary>
        public string CurrentLanguage { get; private set; } = "en";
        private bool _initialized;

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
