using System;
using System.Globalization;
using System.IO;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;

namespace EvmeRen.Helpers.Help;

/// <summary>
/// Independent font sizing for the left (TOC) pane and the right (content) pane of the Help
/// window. Two multipliers persisted as one encrypted .sysdat so the reader can, eg, bump the
/// body text bigger while keeping the nav compact — or vice versa.
///
/// Storage: single encrypted line "0.9|1.1" (left|right), written through EncryptionService.
/// </summary>
public static class HelpFontScale
{
    /// <summary>
    /// Used as the left pane's starting value and as the replacement for NaN, infinite, zero or
    /// negative input in either pane.
    /// </summary>
    public const double Default    = 1.0;
    public const double RightDefault = 0.9; // content pane reads better slightly smaller than the nav default
    public const double Min        = 0.7;
    public const double Max        = 1.8;

    static double _left  = Default;
    static double _right = RightDefault;
    static bool   _loaded;

    static string FilePath => Path.Combine(SettingsService.GetDataFolderPath(), "HZ4PT.sysdat");

    public static double LeftScale
    {
        get
        {
            EnsureLoaded();
            return _left;
        }
        set
        {
            // Load first, or a set before any get would later be overwritten by the file's older
            // values.
            EnsureLoaded();
            _left = Clamp(value);
            Persist();
        }
    }

    public static double RightScale
    {
        get
        {
            EnsureLoaded();
            return _right;
        }
        set
        {
            EnsureLoaded();
            _right = Clamp(value);
            Persist();
        }
    }

    /// <summary>
    /// Bad numbers fall back to 1.0 instead of a bound, so 0 or NaN gives 1.0, 0.5 gives 0.7 and
    /// 2.5 gives 1.8.
    /// </summary>
    static double Clamp(double v)
    {
        if (double.IsNaN(v) || double.IsInfinity(v) || v <= 0) return Default;
        if (v < Min) return Min;
        if (v > Max) return Max;
        return v;
    }

    static void EnsureLoaded()
    {
        if (_loaded) return;
        // Set before the read so a failing or unreadable file is tried once only; later calls keep
        // whatever values are in memory.
        _loaded = true;
        try
        {
            if (!File.Exists(FilePath)) return;
            var raw = File.ReadAllText(FilePath);
            var plain = EncryptionService.DecryptString(raw);
            if (string.IsNullOrWhiteSpace(plain)) return;
            // Format: "left|right". A single value still loads as the left scale;
            // the right one then keeps its own default.
            var parts = plain.Trim().Split('|');
            // Invariant culture matches Persist, so "0.9|1.1" parses the same under a
            // comma-decimal locale; a part that fails to parse leaves that pane's current value.
            if (parts.Length >= 1 && double.TryParse(parts[0], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var l))
                _left = Clamp(l);
            if (parts.Length >= 2 && double.TryParse(parts[1], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var r))
                _right = Clamp(r);
        }
        catch
        {
            // Never crash the help window for sizing; the defaults stay in effect.
        }
    }

    /// <summary>
    /// Both panes are always written together, so changing one rewrites the other's stored value
    /// too.
    /// </summary>
    static void Persist()
    {
        try
        {
            var dir = Path.GetDirectoryName(FilePath);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            var payload = _left.ToString(CultureInfo.InvariantCulture) + "|"
                        + _right.ToString(CultureInfo.InvariantCulture);
            File.WriteAllText(FilePath, EncryptionService.EncryptString(payload));
        }
        catch
        {
            // Disk failure → silently keep the on-screen-only value.
        }
    }
}
