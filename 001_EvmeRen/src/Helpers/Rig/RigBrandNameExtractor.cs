/*
 * Guesses a brand name from a device name the catalog did not recognise. The first word that is 3
 * to 24 characters long, is made only of letters, '&' or '-', and is not a generic hardware term
 * counts as the brand; Key reduces it to a lowercase alphanumeric lookup key. For "USB Composite
 * Device (Logitech G502)", USB, Composite and Device are rejected and Logitech is returned.
 */
namespace EvmeRen.Helpers.Rig;

public static class RigBrandNameExtractor
{
    private static readonly HashSet<string> NotABrand = new(StringComparer.Ordinal)
    {
        "USB", "PCI", "PCIE", "HID", "PNP", "ACPI", "SCSI", "SATA", "NVME", "ATA", "IDE",
        "BLUETOOTH", "WIRELESS", "WIRED", "GENERIC", "STANDARD", "DEFAULT", "COMPOSITE", "COMPATIBLE",
        "ROOT", "HUB", "DEVICE", "DEVICES", "CONTROLLER", "ADAPTER", "INTERFACE", "PORT", "BRIDGE",
        "ENCLOSURE", "VIRTUAL", "SYSTEM", "MICROSOFT'S", "UNKNOWN", "OTHER", "LOOPBACK", "MIRRORING",
        "AUDIO", "SOUND", "SPEAKER", "SPEAKERS", "HEADPHONE", "HEADPHONES", "HEADSET", "MICROPHONE",
        "MIC", "WEBCAM", "CAMERA", "KEYBOARD", "MOUSE", "MONITOR", "DISPLAY", "SCREEN", "PRINTER",
        "SCANNER", "GAMEPAD", "JOYSTICK", "WHEEL", "PEDALS", "TABLET", "CAPTURE", "CARD", "DISK",
        "DRIVE", "STORAGE", "VOLUME", "NETWORK", "ETHERNET", "MODEM", "ROUTER", "DOCK", "STATION",
        "HIGH", "DEFINITION", "DIGITAL", "ANALOG", "STEREO", "SURROUND", "GAMING", "GAME", "PRO",
        "ULTRA", "SUPER", "PLUS", "MINI", "MICRO", "SMART", "TRUE", "REAL", "EASY", "MULTI",
        "INPUT", "OUTPUT", "LINE", "REALTIME", "COMMUNICATIONS", "PRIMARY", "SECONDARY",
        "INTERNAL", "EXTERNAL", "BUILTIN", "INTEGRATED", "ONBOARD", "REMOVABLE", "PORTABLE",
        "SERIES", "MODEL",
    };

    public static string? Extract(string? hardwareName)
    {
        if (string.IsNullOrWhiteSpace(hardwareName)) return null;

        foreach (var word in SplitWords(hardwareName))
        {
            if (!IsPlausibleBrand(word)) continue;
            return word;
        }
        return null;
    }

    public static string? Key(string? hardwareName)
    {
        var name = Extract(hardwareName);
        if (name == null) return null;

        var sb = new System.Text.StringBuilder(name.Length);
        foreach (var c in name)
            if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));

        var key = sb.ToString();
        // Names built only from '&' and '-' pass Extract but leave an empty key, so "&&&" gives
        // null here.
        return key.Length >= 2 ? key : null;
    }

    private static IEnumerable<string> SplitWords(string value)
    {
        var buf = new System.Text.StringBuilder(value.Length);
        foreach (var ch in value)
        {
            // '&' and '-' stay inside words, so a name like "A&B" remains one word; all other
            // punctuation splits.
            if (char.IsLetterOrDigit(ch) || ch == '&' || ch == '-')
            {
                buf.Append(ch);
            }
            else if (buf.Length > 0)
            {
                yield return buf.ToString();
                buf.Clear();
            }
        }
        if (buf.Length > 0) yield return buf.ToString();
    }

    private static bool IsPlausibleBrand(string word)
    {
        // Hyphens are trimmed only for these checks; Extract still returns the untrimmed word.
        var w = word.Trim('-');
        if (w.Length < 3 || w.Length > 24) return false;

        foreach (var c in w)
        {
            // Any digit rejects the word, so model numbers like G502 never count.
            if (char.IsDigit(c)) return false;
            if (!char.IsLetter(c) && c != '&' && c != '-') return false;
        }

        // The stoplist holds uppercase terms, so the word is upper-cased before the lookup.
        return !NotABrand.Contains(w.ToUpperInvariant());
    }
}
