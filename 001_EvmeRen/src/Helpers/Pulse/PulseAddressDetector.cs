using System;

namespace EvmeRen.Helpers.Pulse;

/// <summary>
/// Decides whether free text in the Pulse zone is a web address (URL or
/// domain) rather than a game name, and normalizes it to a navigable URL.
///
/// A web address is: an http(s):// prefix, OR a single token whose host is
/// "localhost" or has a dot followed by a TLD of two or more letters.
/// </summary>
public static class PulseAddressDetector
{
    /// <summary>True when the raw input looks like a web address, not a game
    /// name. Normalization is separate (<see cref="ToUrl"/>).</summary>
    public static bool IsWebAddress(string? raw)
    {
        // Trimmed first, so leading or trailing spaces never count as inner whitespace.
        var s = (raw ?? string.Empty).Trim();
        if (s.Length == 0)
            return false;

        // Any http(s) prefix is accepted at once, even with spaces after it.
        if (s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            s.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return true;

        // Single token: no whitespace allowed inside an address.
        foreach (var ch in s)
        {
            if (char.IsWhiteSpace(ch))
                return false;
        }

        // Host = everything before the first '/', '?' or '#'.
        var host = s;
        var cut = host.IndexOfAny(new[] { '/', '?', '#' });
        if (cut >= 0)
            host = host.Substring(0, cut);
        if (host.Length == 0)
            return false;

        // Ignore a :port suffix on the host for shape checks.
        var forShape = host;
        var colon = forShape.LastIndexOf(':');
        // colon > 0 so that a leading ':' is kept as part of the host.
        if (colon > 0)
            forShape = forShape.Substring(0, colon);

        if (string.Equals(forShape, "localhost", StringComparison.OrdinalIgnoreCase))
            return true;

        if (forShape.StartsWith(".") || forShape.EndsWith("."))
            return false;

        // Needs at least one dot, and the TLD (chars after the LAST dot) is
        // letters only — rejects things like "1.2" (numeric TLD).
        var lastDot = forShape.LastIndexOf('.');
        // lastDot <= 0 rejects both "com" with no dot and ".com" with a leading dot.
        if (lastDot <= 0)
            return false;
        var tld = forShape.Substring(lastDot + 1);
        if (tld.Length < 2)
            return false;
        // Letters only, so "1.2" or "v2.0" stays a game name; char.IsLetter also accepts non-ASCII
        // letters.
        foreach (var ch in tld)
        {
            if (!char.IsLetter(ch))
                return false;
        }

        return Uri.IsWellFormedUriString("https://" + s, UriKind.Absolute);
    }

    /// <summary>Normalize free text to an absolute URL: keep an existing
    /// http(s) scheme, otherwise prepend https://.</summary>
    public static string ToUrl(string? raw)
    {
        var s = (raw ?? string.Empty).Trim();
        if (s.Length == 0)
            return string.Empty;
        if (s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            s.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return s;
        return "https://" + s;
    }
}
