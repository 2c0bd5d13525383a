using EvmeRen.Models.Retro;

namespace EvmeRen.Helpers.Retro;

/// <summary>
/// Resolves the query + cache identity for a game's scrape cell from the data already on the game
/// (PlatformId, Title, RomPath, RawFileName — no filesystem I/O). Pure → unit-testable.
///
/// Rules:
///   - Arcade (PlatformId arcade/mame) → identity = ROM file name without extension; verified = YES.
///   - DAT-verified with a title → identity = game.Title; verified = YES.
///   - Otherwise → RomNameParser's MatchTitle for the raw file name, falling back to game.Title;
///     verified = NO.
/// </summary>
public static class RetroMatchIdentity
{
    /// <summary>
    /// Returns (identity, verified). The verified flag maps directly onto the cache
    /// directory suffix.
    /// </summary>
    public static (string Identity, bool Verified) Resolve(RetroGame game)
    {
        if (game == null) return (string.Empty, false);

        // Arcade/mame: the ROM set's file name is the lookup key, not the display title.
        var platformId = (game.PlatformId ?? string.Empty).ToLowerInvariant();
        // Only these two ids are treated as arcade. A null RomPath gives an empty identity that is
        // still marked verified.
        if (platformId == "arcade" || platformId == "mame")
            return (System.IO.Path.GetFileNameWithoutExtension(game.RomPath ?? string.Empty), true);

        // DAT-verified: the catalog title is authoritative.
        if (game.DatVerified && !string.IsNullOrWhiteSpace(game.Title))
            return (game.Title, true);

        // Unverified: parser identity from the raw file name.
        var parsed = RomNameParser.Parse(game.RawFileName ?? string.Empty);
        var title = parsed.MatchTitle;
        // The title fallback can itself be empty, so callers may receive an empty identity.
        if (string.IsNullOrWhiteSpace(title)) title = game.Title ?? string.Empty;
        return (title, false);
    }

    /// <summary>
    /// Query form of an identity: the text before the first "(" (when it isn't the first
    /// character), trimmed.
    /// </summary>
    public static string CleanForQuery(string identity)
    {
        if (string.IsNullOrWhiteSpace(identity)) return string.Empty;
        int paren = identity.IndexOf('(');
        // A "(" at index 0 is kept as is. For example, "(Beta) Foo" stays whole, while "Foo (USA)"
        // becomes "Foo".
        var head = paren > 0 ? identity.Substring(0, paren) : identity;
        return head.Trim();
    }
}
