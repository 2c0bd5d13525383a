/*
 * Builds a submission package from a finished attempt, its target and its category, after waiting
 * for the submission store to load. Timing values, the game id and the scoping fields are each
 * picked from a fallback order. Scoping tokens depend on whether the target is a PC game or a ROM,
 * and NormalizeToken trims, lowercases and caps them. Only category variables that have a selected
 * value are copied into the package.
 */
using EvmeRen.Models;
using EvmeRen.Models.Retro;
using EvmeRen.Models.Speedrun;

namespace EvmeRen.Services.Speedrun;

/// <summary>Assembles SubmissionPackage from a completed attempt + target + category.</summary>
public sealed class SpeedrunSubmissionAssembler
{
    private readonly SpeedrunSubmissionStore _store;

    public SpeedrunSubmissionAssembler(SpeedrunSubmissionStore store) => _store = store;

    /// <summary>Awaits the store load, then assembles the package.</summary>
    public async Task<SubmissionPackage> BuildAsync(
        SpeedrunAttempt attempt,
        SpeedrunTarget target,
        SpeedrunCategory category)
    {
        await _store.EnsureLoadedAsync().ConfigureAwait(false);

        // Fallback order: the calculator's effective RTA first, then the attempt's FinalRtaMs,
        // then 0 when neither is set.
        var rta = SpeedrunStatsCalculator.EffectiveRtaMs(attempt) ?? attempt.FinalRtaMs ?? 0L;

        var gameId = category.SpeedrunComGameId;
        // The store's mapping for the target is used only when the category has no game id of its
        // own.
        if (String.IsNullOrEmpty(gameId))
            gameId = _store.GetMappedGame(target.Id);

        // A null gold-split array counts as 0 golds.
        var goldCount = attempt.GoldSplitOrders?.Length ?? 0;

        // Metadata scoping payload — authoritative, never client-typed.
        string? genre = null;
        string? scopeConsole = null;
        string? scopePlatform = null;
        // PC targets fill only ScopePlatform, plus a genre when the source is GameData. Every
        // other kind leaves ScopePlatform null.
        if (target.Kind == SpeedrunTargetKind.Pc)
        {
            scopePlatform = NormalizeToken(target.PlatformKey, 32);
            if (target.Source is GameData pc) genre = NormalizeToken(pc.Genre, 64);
        }
        else
        {
            // For a ROM, the console id becomes the scope and only the first listed genre is used.
            // An empty genre list gives a null genre.
            if (target.Source is RetroGame rom)
            {
                scopeConsole = NormalizeToken(rom.PlatformId, 48);
                genre = NormalizeToken(rom.Genres is { Count: > 0 } ? rom.Genres[0] : null, 64);
            }
        }

        // VerifyUrl is built only when an attestation run id exists, and Emulated is true only for
        // ROM targets.
        var package = new SubmissionPackage
        {
            AttemptId = attempt.Id,
            TargetId = target.Id,
            CategoryId = category.Id,
            CategoryName = category.Name,
            GameTitle = target.Title,
            FinalRtaMs = rta,
            FinalIgtMs = attempt.FinalIgtMs,
            SplitCumulativeMs = attempt.SegmentTimesMs?.ToList() ?? new List<long>(),
            RecordingPath = attempt.RecordingPath,
            RecordingSha256 = attempt.RecordingSha256,
            AttestationRunId = attempt.AttestationRunId,
            VerifyUrl = String.IsNullOrEmpty(attempt.AttestationRunId) ? null : $"https://speedrun-verify.example/verify/{Uri.EscapeDataString(attempt.AttestationRunId)}",
            IsIntegrityFlagged = attempt.IsIntegrityFlagged,
            FlagReason = attempt.FlagReason,
            VideoUrl = attempt.VideoUrl,
            SpeedrunComGameId = gameId,
            SpeedrunComCategoryId = category.SpeedrunComCategoryId,
            PlatformName = target.PlatformKey,
            Emulated = target.Kind == SpeedrunTargetKind.Rom,
            IncludeProvenanceNote = false,   // operator toggle; off by default
            GoldCount = goldCount,
            Genre = genre,
            ScopeConsole = scopeConsole,
            ScopePlatform = scopePlatform,
        };

        // Copy variable selections.
        foreach (var v in category.Variables.Where(v => !String.IsNullOrEmpty(v.SelectedValueId)))
            package.VariableValues[v.Id] = v.SelectedValueId!;

        return package;
    }

    /// <summary>
    /// Normalizes a free-form scoping token (platform key / console id / genre) to
    /// trimmed lowercase, capped at <paramref name="max"/> characters; blank input
    /// yields null.
    /// </summary>
    private static string? NormalizeToken(string? value, int max)
    {
        // Null, empty or whitespace-only input returns null rather than an empty token.
        if (String.IsNullOrWhiteSpace(value)) return null;
        var lower = value!.Trim().ToLowerInvariant();
        // Example: "  Action RPG " trims and lowercases to "action rpg". With max 4 it is cut to
        // "acti".
        if (lower.Length > max) lower = lower[..max];
        return lower.Length == 0 ? null : lower;
    }
}
