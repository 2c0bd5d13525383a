using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EvmeRen.Models;
using EvmeRen.Services.Career;
using EvmeRen.Services.Social;

namespace EvmeRen.Helpers.Dev;

/// <summary>
/// Verify-time hooks for screenshot runs: each one is off unless the process was started with its
/// environment variable (EVMEREN_VERIFY_RETRO_ROM = a ROM title to select; EVMEREN_VERIFY_PRESTIGE,
/// EVMEREN_VERIFY_JOURNAL and EVMEREN_VERIFY_BACKLOG = 1). Seeding only fills what is empty, from
/// the user's own library.
/// </summary>
public static class VerifyDemoHooks
{
    private const int SeedCount = 3;

    private static string? Env(string name)
    {
        var v = Environment.GetEnvironmentVariable("EVMEREN_VERIFY_" + name);
        return string.IsNullOrWhiteSpace(v) ? null : v.Trim();
    }

    private static bool On(string name) => Env(name) == "1";

    /// <summary>The ROM title the retro page should select once its list has rows, or null.</summary>
    public static string? WantsRetroSelection() => Env("RETRO_ROM");

    public static bool WantsPrestigeShelf() => On("PRESTIGE");

    public static bool WantsJournalSeed() => On("JOURNAL");

    /// <summary>Adds a journal entry and a sticky note for the first library games when both are empty.</summary>
    public static async Task SeedJournalAsync(JournalService? journal, StickyNoteService? sticky, IEnumerable<GameData>? games)
    {
        if (!WantsJournalSeed() || games == null) return;
        var names = games.Where(g => g != null && !string.IsNullOrWhiteSpace(g.Name)).Take(SeedCount).ToList();
        if (journal != null && (await journal.LoadAsync()).Entries.Count == 0)
            foreach (var g in names) await journal.AddEntryAsync(g.Name, g.CoverImagePath ?? string.Empty);
        if (sticky != null && (await sticky.LoadAsync()).Notes.Count == 0)
            foreach (var g in names) await sticky.AddNoteAsync(g.Name);
    }

    /// <summary>Puts the first unfinished library games on an empty single-player backlog.</summary>
    public static void SeedBacklog(ICollection<GameData> singlePlayer, ICollection<GameData> multiPlayer, IEnumerable<GameData>? games)
    {
        if (!On("BACKLOG") || games == null || singlePlayer.Count > 0 || multiPlayer.Count > 0) return;
        foreach (var g in games.Where(g => g != null && !g.IsCompleted).Take(SeedCount)) singlePlayer.Add(g);
    }
}
