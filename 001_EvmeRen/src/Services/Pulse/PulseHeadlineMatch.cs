/*
 * Checks whether a normalized headline names a game key as whole space-separated words, also
 * accepting the key followed by a plural "s".
 */
namespace EvmeRen.Services.Pulse;

public static class PulseHeadlineMatch
{
    public static bool NamesGame(string normalizedHeadline, string normalizedGameKey)
    {
        if (string.IsNullOrEmpty(normalizedHeadline) || string.IsNullOrEmpty(normalizedGameKey))
            return false;
        var h = " " + normalizedHeadline + " ";
        return h.Contains(" " + normalizedGameKey + " ", StringComparison.Ordinal)
               || h.Contains(" " + normalizedGameKey + "s ", StringComparison.Ordinal);
    }
}
