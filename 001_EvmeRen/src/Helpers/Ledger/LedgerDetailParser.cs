using System;
using System.Collections.Generic;

namespace EvmeRen.Helpers.Ledger;

/// <summary>
/// Pure, UI-free parsing + rendering rules for ledger <c>Detail</c> strings, split out of
/// the Career page so the formats and the game-title handling are covered by tests.
/// </summary>
public static class LedgerDetailParser
{
    /// <summary>
    /// Read a <c>key:value</c> field out of a '|'-delimited detail string, matching the key
    /// case-insensitively and trimming the value. Returns null when the key is absent.
    /// E.g. <c>Field("theme:steel|title:Foo", "title")</c> → "Foo".
    /// </summary>
    public static string? Field(string? detail, string key)
    {
        if (string.IsNullOrWhiteSpace(detail) || string.IsNullOrEmpty(key)) return null;
        var d = detail.Trim();

        // Only the first match anywhere in the string counts, including a match inside another
        // key's value. "subtitle:x" also matches the key "title".
        var needle = key + ":";
        int found = d.IndexOf(needle, StringComparison.OrdinalIgnoreCase);
        if (found < 0) return null;

        // Everything up to the next '|' belongs to the value, so a value may itself contain ':'.
        var rest = d.Substring(found + needle.Length);
        int cut = rest.IndexOf('|');
        if (cut >= 0) rest = rest.Substring(0, cut);
        return rest.Trim();
    }

    /// <summary>The <c>title</c> value of a delimited detail string, or null when absent.</summary>
    public static string? TitleField(string? detail)
    {
        var value = Field(detail, "title");
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// The game's internal id for a MarkCompleted detail, or null when the detail isn't a game
    /// completion (caller treats null as "not a completion").
    ///
    /// A game completion detail is <c>game:&lt;internalId&gt;</c>, optionally followed by
    /// <c>:platform:&lt;code&gt;</c>, which is dropped.
    /// </summary>
    public static string? MarkCompleteGameId(string? detail)
    {
        if (string.IsNullOrWhiteSpace(detail)) return null;
        var d = detail!.Trim();
        // Any detail not starting with "game:" (ignoring case) is reported as not a completion.
        if (!d.StartsWith("game:", StringComparison.OrdinalIgnoreCase)) return null;

        var rest = d.Substring("game:".Length);
        // Drop an optional platform suffix rather than assuming the id's shape.
        int plat = rest.IndexOf(":platform:", StringComparison.OrdinalIgnoreCase);
        if (plat >= 0) rest = rest.Substring(0, plat);

        rest = rest.Trim();
        return string.IsNullOrEmpty(rest) ? null : rest;
    }

    /// <summary>
    /// Split an <c>activity:</c> detail into its verb and optional payload.
    ///  <c>activity:GameCompletedHistory</c>           → ("GameCompletedHistory", null)
    ///  <c>activity:BackgroundChanged:awakened</c>     → ("BackgroundChanged", "awakened")
    ///  <c>activity:Something:From:To</c>              → ("Something", "From:To")
    /// The payload stays RAW (not resolved). Both parts are null when the detail isn't an
    /// activity detail.
    /// </summary>
    public static (string Verb, string? Payload) ActivityParts(string? detail)
    {
        // The verb is null (behind null!) whenever the detail is blank or not an activity detail.
        // Callers must check it.
        if (string.IsNullOrWhiteSpace(detail)) return (null!, null);
        var d = detail!.Trim();
        if (!d.StartsWith("activity:", StringComparison.OrdinalIgnoreCase)) return (null!, null);

        var rest = d.Substring("activity:".Length);
        // Only the first colon splits, so "From:To" stays whole in the payload.
        int colon = rest.IndexOf(':');
        if (colon < 0) return (rest.Trim(), null);
        var verb = rest.Substring(0, colon).Trim();
        var payload = rest.Substring(colon + 1).Trim();
        // A payload that is empty after trimming, as in "activity:X:", becomes null.
        return (verb, string.IsNullOrEmpty(payload) ? null : payload);
    }

    /// <summary>
    /// The display NAME for a game's internal id, via <c>SessionDisplayResolver</c>, or null
    /// when no real title is available — the caller then keeps its id-based wording.
    /// </summary>
    /// <param name="internalId">The game's internal id.</param>
    public static string? GameNameOrNull(string? internalId)
    {
        if (string.IsNullOrWhiteSpace(internalId)) return null;
        try
        {
            var name = SessionDisplayResolver.ResolveName(internalId!.Trim());
            if (string.IsNullOrWhiteSpace(name)) return null;
            // "Unknown Game" (localized or literal) means "no real title".
            if (string.Equals(name, Localization.LocalizationManager.Tr("Unknown Game"), StringComparison.OrdinalIgnoreCase)) return null;
            if (string.Equals(name, "Unknown Game", StringComparison.OrdinalIgnoreCase)) return null;
            // The name is also passed through LooksLikeId, so a resolver result with an id shape
            // is treated as no title.
            if (LooksLikeId(name)) return null; // defensive — never echo an id back as the name
            return name;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A human PLATFORM display name for a ledger <c>:platform:</c> code ("steam"→"Steam", …),
    /// or null when the code is blank, "client" or unrecognised. Callers omit the "on …"
    /// clause rather than show a bare code.
    /// </summary>
    public static string? PlatformDisplay(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        var c = code!.Trim();
        // The lookup ignores case. Aliases point to one brand, for example "origin" and "ea" both
        // give "EA".
        if (Platforms.TryGetValue(c, out var name)) return name;
        if (string.Equals(c, "client", StringComparison.OrdinalIgnoreCase)) return null;
        return null;
    }

    private static readonly Dictionary<string, string> Platforms =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["steam"] = "Steam", ["xbox"] = "Xbox", ["microsoft"] = "Xbox",
            ["gog"] = "GOG", ["epic"] = "Epic", ["ea"] = "EA", ["origin"] = "EA",
            ["valdemex"] = "Valdemex", ["renvito"] = "Valdemex", ["itch"] = "itch.io",
            ["itch.io"] = "itch.io", ["battlenet"] = "Battle.net", ["blizzard"] = "Battle.net",
            ["riot"] = "Riot Games", ["psn"] = "PlayStation", ["playstation"] = "PlayStation",
            ["retro"] = "Retro", ["discord"] = "Discord"
        };

    /// <summary>
    /// Human PLATFORM display name for an internal id of the form
    /// <c>"&lt;platform&gt;:&lt;gameId&gt;"</c> (e.g. <c>"steam:65980"</c>), via the same
    /// <see cref="PlatformDisplay"/> map. Without a colon the whole id is looked up. Null when
    /// the prefix isn't a recognised platform.
    /// </summary>
    public static string? PlatformFromInternalId(string? internalId)
    {
        if (string.IsNullOrWhiteSpace(internalId)) return null;
        var id = internalId!.Trim();
        int colon = id.IndexOf(':');
        // A leading colon (colon == 0) sends the whole id to the lookup, which then fails.
        var prefix = colon > 0 ? id.Substring(0, colon) : id;
        return PlatformDisplay(prefix);
    }

    /// <summary>
    /// Normalise a ChallengeCompleted detail's leading difficulty prefix to Title Case.
    /// Detail is <c>"&lt;difficulty&gt;:&lt;title&gt;"</c>; maps easy/medium/hard (any case)
    /// → "Easy"/"Medium"/"Hard", anything else → null.
    /// </summary>
    public static string? ChallengeDifficulty(string? detail)
    {
        if (string.IsNullOrWhiteSpace(detail)) return null;
        var d = detail!.Trim();
        int colon = d.IndexOf(':');
        // For example, "HARD:Beat it" gives "Hard". Without a colon, the whole detail is treated
        // as the prefix.
        var prefix = (colon > 0 ? d.Substring(0, colon) : d).Trim().ToLowerInvariant();
        return prefix switch
        {
            "easy" => "Easy",
            "medium" => "Medium",
            "hard" => "Hard",
            _ => null
        };
    }

    /// <summary>
    /// A plain badge-award detail's optional operator note, from its
    /// <c>… reason:&lt;note&gt;</c> tail; null when there's no usable note.
    /// </summary>
    public static string? AdminNote(string? detail)
    {
        if (string.IsNullOrWhiteSpace(detail)) return null;
        const string key = "reason:";
        var d = detail!.Trim();
        // Everything after the first "reason:" is the note, including any later delimiters.
        int i = d.IndexOf(key, StringComparison.OrdinalIgnoreCase);
        if (i < 0) return null;

        var note = d.Substring(i + key.Length).Trim();
        if (string.IsNullOrEmpty(note)) return null;
        // A note shaped like an id is dropped, so it is not shown as operator text.
        return LooksLikeId(note) ? null : note;
    }

    /// <summary>
    /// True when <paramref name="s"/> looks like a raw id / token rather than a readable title:
    /// no spaces, and either a colon, 24+ characters, or an all-caps token with underscores.
    /// Public so tests can exercise the exact boundary the caller relies on.
    /// </summary>
    public static bool LooksLikeId(string? s)
    {
        // Blank counts as an id, so callers reject empty names.
        if (string.IsNullOrWhiteSpace(s)) return true;
        var t = s!.Trim();
        // Any space means a title, even a long one containing a colon.
        if (t.Contains(' ')) return false; // real titles have spaces
        if (t.Contains(':')) return true;  // "prefix:id" internal-id shape
        // The length limit is 24. "abcdefghijklmnopqrstuvwx" (24 characters) counts as an id, and
        // one character less does not.
        if (t.Length >= 24) return true;   // ids are long; titles are short
        bool hasLetter = false;
        foreach (var ch in t) { if (char.IsLetter(ch) && char.IsLower(ch)) { hasLetter = true; break; } }
        // A token with no lowercase letters and an underscore is an id. For example, "FIVE_EIGHT"
        // and "_" are ids, while "Five_eight" is not.
        if (!hasLetter && t.Contains('_')) return true; // all-caps snake token
        return false;
    }
}
