using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvmeRen.Models.Overlay;
using EvmeRen.Services.Core;
using EvmeRen.Helpers.Sync;

using MediaColor = System.Windows.Media.Color;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Persistence layer for the Basic In-Game Overlay feature. Every getter falls through to
    /// the default if the stored value is missing; changes are pushed to the synced document.
    /// </summary>
    public static class BasicOverlayPreferences
    {
        // ---- Keys for IsolatedSettingsStore ----
        private const string KeyEnabled           = "BasicOverlay.Enabled";
        private const string KeyShortcutModifiers = "BasicOverlay.ShortcutModifiers";
        private const string KeyShortcutVk        = "BasicOverlay.ShortcutVk";
        private const string KeyCorner            = "BasicOverlay.Corner";
        private const string KeyTempUnit          = "BasicOverlay.TempUnit";
        private const string KeyLabelColor        = "BasicOverlay.LabelColor";
        private const string KeyValueColor        = "BasicOverlay.ValueColor";
        private const string KeyLabelMetal        = "BasicOverlay.LabelMetal";
        private const string KeyValueMetal        = "BasicOverlay.ValueMetal";
        private const string KeyFontScale         = "BasicOverlay.FontScale";
        private const string KeyBgOpacity         = "BasicOverlay.BgOpacity";
        private const string KeyLayout            = "BasicOverlay.Layout";

        private static readonly IsolatedSettingsStore _store =
            new("N3QW8.sysdat", new[]
            {
                KeyEnabled, KeyShortcutModifiers, KeyShortcutVk, KeyCorner, KeyTempUnit,
                KeyLabelColor, KeyValueColor, KeyLabelMetal, KeyValueMetal,
                KeyFontScale, KeyBgOpacity, KeyLayout,
            });

        /// <summary>Key of the synced settings document.</summary>
        private const string DocKey = "overlay.basic";

        private static string SyncFilePath =>
            Path.Combine(SettingsService.GetDataFolderPath(), "N3QW8.sysdat");

        // Defaults.
        public const int ModControl = 2;
        public const int ModShift   = 4;

        /// <summary>
        /// Ctrl (2) plus Shift (4) gives 6.
        /// </summary>
        public const int DefaultShortcutModifiers = 6;   // Ctrl + Shift
        public const int DefaultShortcutVk        = 66;  // B

        public const string DefaultLabelHex = "#FFE6E6E6";   // Gainsboro
        public const string DefaultValueHex = "#FF00E676";   // Material green

        static BasicOverlayPreferences()
        {
            // Pull the synced document when this device has no local settings file yet,
            // and upload the current values once if they were never pushed.
            SyncedStoreBridge.PullIfLocalMissing(
                DocKey,
                () => File.Exists(SyncFilePath),
                values =>
                {
                    // Pulled values are written straight into the store without calling Raise, so
                    // the pull does not immediately push the same values back.
                    _store.SetMany(values);
                    try { Changed?.Invoke(); }
                    catch { /* never let a UI subscriber poison the pull */ }
                });

            // Runs after the pull, so a device that just pulled uploads what it received rather
            // than local defaults.
            SyncedStoreBridge.PushIfNeverPushed(DocKey, () => SyncedStoreBridge.ToJson(BuildSyncValues()));
        }

        // ---- Public API ---------------------------------------------------

        /// <summary>
        /// Raised after any preference changes so live overlay instances can re-layout /
        /// re-bind their hotkey without waiting for an Activate/Deactivate cycle.
        /// </summary>
        public static event Action? Changed;

        private static void Raise()
        {
            // Subscribers are notified before the push, and a throwing subscriber still lets the
            // push happen.
            try { Changed?.Invoke(); } catch { /* never let a UI subscriber poison the setter */ }

            PushCurrent();
        }

        private static void PushCurrent() =>
            SyncedStoreBridge.Push(DocKey, SyncedStoreBridge.ToJson(BuildSyncValues()));

        private static System.Collections.Generic.Dictionary<string, object?> BuildSyncValues()
        {
            var values = new System.Collections.Generic.Dictionary<string, object?>(
                System.StringComparer.Ordinal)
            {
                [KeyEnabled] = _store.Get<bool>(KeyEnabled, false),
                [KeyShortcutModifiers] = _store.Get<double>(KeyShortcutModifiers, DefaultShortcutModifiers),
                [KeyShortcutVk] = _store.Get<double>(KeyShortcutVk, DefaultShortcutVk),
                [KeyCorner] = _store.Get<string>(KeyCorner, "TopRight") ?? "TopRight",
                [KeyTempUnit] = _store.Get<string>(KeyTempUnit, "C") ?? "C",
                [KeyLabelColor] = _store.Get<string>(KeyLabelColor, DefaultLabelHex) ?? DefaultLabelHex,
                [KeyValueColor] = _store.Get<string>(KeyValueColor, DefaultValueHex) ?? DefaultValueHex,
                [KeyLabelMetal] = _store.Get<bool>(KeyLabelMetal, false),
                [KeyValueMetal] = _store.Get<bool>(KeyValueMetal, false),
                [KeyFontScale] = _store.Get<double>(KeyFontScale, 0.9),
                [KeyBgOpacity] = _store.Get<double>(KeyBgOpacity, 0.55),
            };
            // The layout is only included when one has been saved, so an unset layout stays unset
            // on other devices.
            var layout = _store.Get<System.Collections.Generic.List<string>>(KeyLayout, null);
            if (layout is not null) values[KeyLayout] = layout;
            return values;
        }

        // -------------------------------------------------------------------

        public static bool Enabled
        {
            get => _store.Get<bool>(KeyEnabled, false);
            set { _store.Set(KeyEnabled, value); Raise(); }
        }

        /// <summary>Modifier bitmask for RegisterHotKey (Ctrl = 2, Shift = 4, …).</summary>
        public static int ShortcutModifiers
        {
            get
            {
                var raw = (int)_store.Get<double>(KeyShortcutModifiers, DefaultShortcutModifiers);
                // A stored 0 means no modifiers, which is treated as unset and replaced by
                // Ctrl+Shift.
                return raw == 0 ? DefaultShortcutModifiers : raw;
            }
            set { _store.Set(KeyShortcutModifiers, (double)value); Raise(); }
        }

        /// <summary>Virtual-key code (VK_A..VK_Z = 0x41..0x5A).</summary>
        public static int ShortcutVk
        {
            get
            {
                var raw = (int)_store.Get<double>(KeyShortcutVk, DefaultShortcutVk);
                // A stored 0 is not a usable key code, so it falls back to B (66).
                return raw == 0 ? DefaultShortcutVk : raw;
            }
            set { _store.Set(KeyShortcutVk, (double)value); Raise(); }
        }

        /// <summary>One of "TopLeft" / "TopRight" / "BottomLeft" / "BottomRight".</summary>
        public static string Corner
        {
            get
            {
                var raw = _store.Get<string>(KeyCorner, "TopRight") ?? "TopRight";
                // Any unknown stored string reads back as TopRight, the same value the setter
                // substitutes.
                return IsValidCorner(raw) ? raw : "TopRight";
            }
            set { _store.Set(KeyCorner, IsValidCorner(value) ? value : "TopRight"); Raise(); }
        }

        private static bool IsValidCorner(string v) => v is "TopLeft" or "TopRight" or "BottomLeft" or "BottomRight";

        /// <summary>"C" (default) or "F".</summary>
        public static string TempUnit
        {
            get
            {
                var raw = _store.Get<string>(KeyTempUnit, "C") ?? "C";
                return raw is "C" or "F" ? raw : "C";
            }
            // Anything other than exactly "F" is saved as "C", so the stored value is always one
            // of the two.
            set { _store.Set(KeyTempUnit, value == "F" ? "F" : "C"); Raise(); }
        }

        /// <summary>WPF colour, persisted as #AARRGGBB.</summary>
        public static MediaColor LabelColor
        {
            get => ParseColor(_store.Get<string>(KeyLabelColor, DefaultLabelHex), DefaultLabelHex);
            set { _store.Set(KeyLabelColor, ToHex(value)); Raise(); }
        }

        public static MediaColor ValueColor
        {
            get => ParseColor(_store.Get<string>(KeyValueColor, DefaultValueHex), DefaultValueHex);
            set { _store.Set(KeyValueColor, ToHex(value)); Raise(); }
        }

        public static bool LabelMetal
        {
            get => _store.Get<bool>(KeyLabelMetal, false);
            set { _store.Set(KeyLabelMetal, value); Raise(); }
        }

        public static bool ValueMetal
        {
            get => _store.Get<bool>(KeyValueMetal, false);
            set { _store.Set(KeyValueMetal, value); Raise(); }
        }

        /// <summary>Slider 0.7 .. 2.0, default 0.9.</summary>
        public static double FontScale
        {
            get
            {
                // Clamped on read as well as write, so an out-of-range synced or hand-edited value
                // still yields 0.7..2.0; for example 3.5 reads as 2.0.
                var raw = _store.Get<double>(KeyFontScale, 0.9);
                if (raw < 0.7) raw = 0.7;
                if (raw > 2.0) raw = 2.0;
                return raw;
            }
            set { _store.Set(KeyFontScale, Math.Max(0.7, Math.Min(2.0, value))); Raise(); }
        }

        /// <summary>0 (transparent) .. 1 (opaque panel). Default 0.55.</summary>
        public static double BackgroundOpacity
        {
            get
            {
                var raw = _store.Get<double>(KeyBgOpacity, 0.55);
                if (raw < 0) raw = 0;
                if (raw > 1) raw = 1;
                return raw;
            }
            set { _store.Set(KeyBgOpacity, Math.Max(0, Math.Min(1, value))); Raise(); }
        }

        /// <summary>
        /// Selected metrics in their persisted order, restricted to keys that still exist in
        /// the catalog, followed by any catalog metrics missing from the stored list.
        /// </summary>
        public static List<BasicOverlayLayoutItem> GetLayout()
        {
            var raw = _store.Get<List<string>>(KeyLayout, null!);
            var output = new List<BasicOverlayLayoutItem>();

            // No stored layout, or an empty one, yields every catalog metric in catalog order with
            // its default state.
            if (raw is null || raw.Count == 0)
            {
                foreach (var def in BasicOverlayCatalog.All)
                    output.Add(new BasicOverlayLayoutItem { Key = def.Key, Enabled = def.DefaultOn });
                return output;
            }

            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var entry in raw)
            {
                if (string.IsNullOrWhiteSpace(entry)) continue;
                // Split on the LAST ':' so the flag is never ambiguous even for keys
                // that contain colons.
                int colon       = entry.LastIndexOf(':');
                // No colon, or a colon at index 0, means the whole entry is treated as the key and
                // the metric is disabled.
                string key      = colon > 0 ? entry.Substring(0, colon) : entry;
                // Only a trailing "1" enables the metric; "Fps:0", "Fps:yes" and "Fps" all read as
                // disabled.
                bool   enabled  = colon > 0 && entry.Substring(colon + 1) == "1";

                // Unknown keys are checked before duplicates, so an unknown key never occupies a
                // slot in seen.
                if (BasicOverlayCatalog.ByKey(key) is null) continue;     // drop unknown
                if (!seen.Add(key)) continue;                              // drop duplicates
                output.Add(new BasicOverlayLayoutItem { Key = key, Enabled = enabled });
            }
            // Append any catalog entries that didn't make it through — a metric added in a
            // later build, or one whose key no longer matches the stored value. They get
            // their default state, as on a fresh install.
            foreach (var def in BasicOverlayCatalog.All)
                if (seen.Add(def.Key))
                    output.Add(new BasicOverlayLayoutItem { Key = def.Key, Enabled = def.DefaultOn });
            return output;
        }

        public static void SetLayout(IEnumerable<BasicOverlayLayoutItem> items)
        {
            // Entries are written as "key:1" or "key:0", the format GetLayout splits on the last
            // colon.
            var list = items.Where(i => i is not null && !string.IsNullOrEmpty(i.Key))
                            .Select(i => i.Key + ":" + (i.Enabled ? "1" : "0"))
                            .ToList();
            _store.Set(KeyLayout, list);
            Raise();
        }

        /// <summary>Restore every overlay preference to its default.</summary>
        public static void ResetToDefaults()
        {
            // After a reset Raise also pushes, so other devices receive the defaults too.
            _store.ResetToDefaults();
            Raise();
        }

        private static MediaColor ParseColor(string hex, string fallbackHex)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(hex))
                    return (MediaColor)System.Windows.Media.ColorConverter.ConvertFromString(hex);
            }
            catch { /* fall through to the fallback */ }

            // A fallback that itself fails to parse ends at White, so the getters never throw.
            try { return (MediaColor)System.Windows.Media.ColorConverter.ConvertFromString(fallbackHex); }
            catch { return System.Windows.Media.Colors.White; }
        }

        /// <summary>Serialise a colour to the canonical WPF #AARRGGBB format.</summary>
        private static string ToHex(MediaColor c) => $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}";
    }
}
