using System.Text;

namespace EvmeRen.Helpers;

/// <summary>
/// Identity of a locally tracked (custom) game, which has no store id: its name folded to a key
/// that is the same on every device.
/// </summary>
public static class LocalGameIdentity
{
    /// <summary>
    /// Lowercase letters and digits of the name only, so "Half-Life 2: Episode One" and
    /// "half life 2 episode one" give the same key; empty for a blank name.
    /// </summary>
    public static string CrossDeviceKey(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return string.Empty;
        var sb = new StringBuilder(name.Length);
        foreach (var ch in name.Normalize(NormalizationForm.FormKC).ToLowerInvariant())
            if (char.IsLetterOrDigit(ch)) sb.Append(ch);
        return sb.ToString();
    }
}
