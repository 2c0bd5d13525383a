using System;
using System.Collections.Generic;
using System.Text;

namespace EvmeRen.Helpers;

/// <summary>
/// Converts a trophy-case artifact's <c>ArtKey</c> into a readable
/// <em>fallback</em> display name for when no authored name exists for that key.
/// </summary>
/// <remarks>
/// The transform splits CamelCase/PascalCase at word boundaries, drops the
/// <c>Trinket.</c> prefix and keeps known acronyms uppercase.
/// </remarks>
public static class TrophyObjectNaming
{
    /// <summary>
    /// The key prefix stripped before splitting so it doesn't display as a
    /// stray leading word.
    /// </summary>
    private const string KeyPrefix = "Trinket.";

    /// <summary>
    /// Acronyms kept fully uppercase instead of ordinary Title Casing
    /// (“Xlr Cable” → “XLR Cable”).
    /// </summary>
    private static readonly HashSet<string> Acronyms = new(StringComparer.OrdinalIgnoreCase)
    {
        "XLR", "RGB", "RF", "LED", "USB", "HDMI", "CPU", "GPU", "SSD", "HDD",
        "PC", "VR", "AI", "DJ", "TV", "FPS", "HUD", "UAV", "EMP", "LAN",
        "API", "RAM", "ROM", "BIOS", "SFX", "VFX", "MMO", "RPG", "FOV",
        "CR", "GS", "XP", "UI", "IO", "NFC", "UV", "DPI", "HZ", "OLED",
    };

    /// <summary>Derives a readable fallback display name for <paramref name="artKey"/>.</summary>
    public static string DisplayNameFor(string? artKey)
    {
        // Null, empty or whitespace-only keys yield an empty string.
        if (string.IsNullOrWhiteSpace(artKey)) return string.Empty;

        // Ordinal, case-sensitive match, so a key starting with "trinket." keeps its prefix.
        string key = artKey.StartsWith(KeyPrefix, StringComparison.Ordinal)
            ? artKey[KeyPrefix.Length..]
            : artKey;

        // Split at a CamelCase/PascalCase word boundary: a space goes before a
        // capital when the preceding character is not uppercase
        // (“XlrCable” → “Xlr Cable”), or when an acronym's capital run is
        // followed by a new word (“HDMICable” → “HDMI Cable”).
        var sb = new StringBuilder(key.Length + 8);
        for (int i = 0; i < key.Length; i++)
        {
            char c = key[i];
            // For "HDMICable", at 'C' the previous 'I' is uppercase but the next 'a' is lowercase,
            // so a space goes in and gives "HDMI Cable". Digits are not uppercase, so "Mk2Laser"
            // becomes "Mk2 Laser".
            bool newWord = i > 0 && char.IsUpper(c)
                           && (!char.IsUpper(key[i - 1])
                               || (i + 1 < key.Length && char.IsLower(key[i + 1])));
            if (newWord) sb.Append(' ');
            sb.Append(c);
        }

        // Uppercase known acronyms per whole token.
        string[] tokens = sb.ToString().Split(' ');
        for (int i = 0; i < tokens.Length; i++)
        {
            if (Acronyms.Contains(tokens[i])) tokens[i] = tokens[i].ToUpperInvariant();
        }
        return string.Join(" ", tokens);
    }
}
