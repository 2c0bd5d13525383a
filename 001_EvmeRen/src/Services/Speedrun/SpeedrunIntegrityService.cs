/*
 * Decides whether a finished speedrun attempt should be flagged, writes a signed provenance record
 * for it, and triggers activity events and achievement checks for clean completed runs.
 * EvaluateAndRegisterAsync gathers the runtime tamper signals and the ROM identity, fills a
 * RunProvenanceRecord, signs it with ComputeHmac over the Canonicalize byte layout, saves it, and
 * then updates the attempt row before calling GrantAsync. VerifyProvenanceAsync reloads a saved
 * record and recomputes the same HMAC, so Canonicalize has to stay byte-for-byte stable for
 * records already stored.
 */
using System.Text;
using EvmeRen.Models.Speedrun;

namespace EvmeRen.Services.Speedrun;

public sealed class SpeedrunIntegrityService
{
    /// <summary>
    /// The same label is passed when signing in ComputeHmac and when verifying in
    /// VerifyProvenanceAsync, so both sides must use this value.
    /// </summary>
    private const string HmacPurpose = "SPEEDRUN-PROVENANCE";
    /// <summary>
    /// Unit separator control character, appended after every canonical field including the last
    /// one.
    /// </summary>
    private const char Sep = '\u001F';
    private readonly SpeedrunDataStore _dataStore;
    private readonly SpeedrunProvenanceStore _provenance;

    public SpeedrunIntegrityService(SpeedrunDataStore dataStore, SpeedrunProvenanceStore provenance)
    {
        _dataStore = dataStore;
        _provenance = provenance;
    }

    /// <summary>
    /// Result handed back to the run lifecycle; Provenance is null on the fail-closed path.
    /// </summary>
    public sealed class IntegrityOutcome
    {
        public bool IsFlagged { get; init; }
        public string? FlagReason { get; init; }
        public RunProvenanceRecord? Provenance { get; init; }
    }

    /// Evaluates the tamper heuristics and builds the provenance record for a
    /// just-finalized attempt, then persists both (flag folded in). Never throws
    /// onto the run lifecycle; fails closed with a neutral "could not be verified"
    /// flag on any internal error.
    public async Task<IntegrityOutcome> EvaluateAndRegisterAsync(
        SpeedrunAttempt attempt, SpeedrunTarget target, SpeedrunCategory category)
    {
        try
        {
            bool debugger = System.Diagnostics.Debugger.IsAttached;
            bool runtimeCompromised = EvmeRen.Services.Security.RuntimeProtectionService.RuntimeIntegrityCompromised;
            // A remembered sighting and a tool running right now both count as a cheat tool.
            bool cheatTool = EvmeRen.Services.Security.RuntimeProtectionService.SpeedrunCheatToolSeen
                             || EvmeRen.Services.Security.RuntimeProtectionService.AnySpeedrunCheatToolRunning();

            string? romSha1 = ExtractRomSha1(target);
            // Stays null (unknown) for PC targets, for a missing SHA-1, when no RomDatService is
            // registered, or when the lookup throws; it is true or false only when a DAT lookup
            // actually ran.
            bool? datMatched = null;
            if (target.Kind == SpeedrunTargetKind.Rom && !string.IsNullOrEmpty(romSha1))
            {
                try
                {
                    var dat = App.Services.GetService<EvmeRen.Services.Retro.RomDatService>();
                    if (dat != null) datMatched = dat.Match(null, null, romSha1) != null;
                }
                catch { datMatched = null; }
            }

            // A missing final RTA counts as 0 ms, and a missing end time makes wallMs equal to
            // rtaMs; either case passes the check below. Example: a run from 10:00:00 to 10:05:00
            // gives wallMs 300000, so an RTA of 301500 passes with the 2000 ms allowance and
            // 302001 fails.
            long rtaMs = attempt.FinalRtaMs ?? 0L;
            long wallMs = attempt.EndedUtc.HasValue
                ? (long)(attempt.EndedUtc.Value - attempt.StartedUtc).TotalMilliseconds
                : rtaMs;
            // A speedrun can only be faster than its wall clock; a modified clock or
            // a forged RTA can produce a run that believes it out-ran the real world.
            bool monotonicConsistent = wallMs + 2000L >= rtaMs;

            // MonotonicConsistent and DatMatched are only recorded; the debugger, runtime and
            // cheat-tool signals are the only ones that set the flag.
            bool flagged = debugger || runtimeCompromised || cheatTool;
            string? reason = flagged ? BuildReason(debugger, runtimeCompromised, cheatTool) : null;

            // EndedUtc and CreatedUtc fall back to StartedUtc, so Canonicalize always gets
            // concrete timestamps to format.
            var rec = new RunProvenanceRecord
            {
                AttemptId = attempt.Id,
                TargetId = target.Id,
                TargetTitle = target.Title,
                PlatformKey = target.PlatformKey,
                Kind = target.Kind == SpeedrunTargetKind.Rom ? "rom" : "pc",
                CategoryId = category.Id,
                CategoryName = category.Name,
                StartedUtc = attempt.StartedUtc,
                EndedUtc = attempt.EndedUtc ?? attempt.StartedUtc,
                RtaMs = rtaMs,
                IgtMs = attempt.FinalIgtMs,
                SplitTimestampsMs = attempt.SegmentTimesMs ?? Array.Empty<long>(),
                ExeSha256 = EvmeRen.Services.Security.RuntimeProtectionService.GetExeSha256Hex() ?? string.Empty,
                IdentityKey = target.IdentityKey,
                RomSha1 = romSha1,
                DatMatched = datMatched,
                MonotonicConsistent = monotonicConsistent,
                FlaggedProcessDetected = cheatTool,
                DebuggerDetected = debugger,
                RuntimeCompromised = runtimeCompromised,
                IsIntegrityFlagged = flagged,
                FlagReason = reason,
                RecordingPath = attempt.RecordingPath,
                RecordingSha256 = attempt.RecordingSha256,
                CreatedUtc = attempt.EndedUtc ?? attempt.StartedUtc,
            };
            // Runs after every other field is filled because Canonicalize reads them all; Hmac
            // itself is not part of the canonical bytes.
            rec.Hmac = ComputeHmac(rec);
            // The record is saved before the attempt row is touched, so the ProvenanceId written
            // below refers to a record that already exists.
            await _provenance.SaveAsync(rec).ConfigureAwait(false);

            // Only the first flagging writes a reason, so an attempt that is already flagged keeps
            // its earlier FlagReason. ProvenanceId is set to the attempt Id because the record is
            // keyed by AttemptId and VerifyProvenanceAsync loads it by that id.
            if (flagged && !attempt.IsIntegrityFlagged)
            {
                attempt.IsIntegrityFlagged = true;
                attempt.FlagReason = reason;
                attempt.ProvenanceId = attempt.Id;
                await _dataStore.UpdateAttemptAsync(attempt).ConfigureAwait(false);
            }
            else if (attempt.ProvenanceId != attempt.Id)
            {
                attempt.ProvenanceId = attempt.Id;
                await _dataStore.UpdateAttemptAsync(attempt).ConfigureAwait(false);
            }

            // Only unflagged runs that finished without a reset are rewarded; flagged or reset
            // attempts still get a provenance record but no events or achievements.
            if (!flagged && attempt.Completed && !attempt.Reset)
            {
                await GrantAsync(attempt, target, category).ConfigureAwait(false);
                // Tracking errors are swallowed here, because an exception reaching the outer
                // catch would turn a clean run into the fail-closed outcome.
                try { App.Services?.GetService<EvmeRen.Services.Career.ActivityTracker>()?.Track(EvmeRen.Models.ActivityType.SpeedrunRunCompleted, target?.IdentityKey); } catch { }
            }

            return new IntegrityOutcome { IsFlagged = flagged, FlagReason = reason, Provenance = rec };
        }
        catch (Exception ex)
        {
            // Logging is wrapped in its own try so that a logger failure cannot escape this catch.
            try { EvmeRen.Helpers.CrashLogger.Breadcrumb("[speedrun-integrity] evaluation failed, failing closed: " + ex.GetType().Name + ": " + ex.Message); } catch { }
            // Fail-closed result: flagged with a translated message and no Provenance record.
            return new IntegrityOutcome
            {
                IsFlagged = true,
                FlagReason = EvmeRen.Helpers.Localization.LocalizationManager.Tr("We couldn't finish verifying this run, so it wasn't submitted to the leaderboard."),
            };
        }
    }

    /// Re-derives this app's HMAC over a stored provenance record. False means the
    /// record was altered or signed by a different build.
    public async Task<bool?> VerifyProvenanceAsync(string attemptId)
    {
        // Returns null when no record exists for the attempt, and false when the stored hex is
        // malformed or verification throws.
        var rec = await _provenance.GetAsync(attemptId).ConfigureAwait(false);
        if (rec == null) return null;
        try
        {
            // A null or odd-length Hmac makes FromHexString throw, and that lands in the catch as
            // false.
            byte[] expected = Convert.FromHexString(rec.Hmac);
            var data = Canonicalize(rec);
            return EvmeRen.Services.Security.EncryptionService.VerifyHmacSha256(data, expected, HmacPurpose);
        }
        catch { return false; }
    }

    private async Task GrantAsync(SpeedrunAttempt attempt, SpeedrunTarget target, SpeedrunCategory category)
    {
        // Uses the effective RTA from the stats calculator first, then FinalRtaMs, then 0.
        long finalMs = SpeedrunStatsCalculator.EffectiveRtaMs(attempt).GetValueOrDefault(attempt.FinalRtaMs ?? 0L);
        // Any gold split in this attempt marks the whole run as gold.
        bool isGold = attempt.GoldSplitOrders != null && attempt.GoldSplitOrders.Length > 0;
        bool isFullCompletion = IsHundredPercentCategory(category);
        // Compares against prior attempts only, because IsNewPersonalBest excludes this attempt's
        // own Id.
        bool isPb = IsNewPersonalBest(attempt, target, category);

        EvmeRen.Services.Server.ActivityEvents.RecordSpeedrunRunCompleted(
            attempt.Id, finalMs, isGold, category.Id, isFullCompletion);
        if (isPb) EvmeRen.Services.Server.ActivityEvents.RecordSpeedrunPbSet(target.Id, category.Id);

        // Achievement checks are best effort; exceptions are swallowed so the run still counts as
        // clean.
        try
        {
            var engine = App.Services.GetService<EvmeRen.Services.Career.AchievementEngine>();
            if (engine != null)
            {
                var (totalGolds, distinctCategories, maxAttemptsOneCategory) = ComputeSpeedrunAggregates(attempt);
                await engine.CheckSpeedrunAchievementsAsync(
                    finalMs, isPb, isGold, isFullCompletion,
                    totalGolds, distinctCategories, maxAttemptsOneCategory).ConfigureAwait(false);
            }
        }
        catch { }
    }

    /// <summary>
    /// Trims and lower-cases the name, then looks for substrings. Example: "Any% Full Clear"
    /// matches on "full clear", while null or empty names return false.
    /// </summary>
    private static bool IsHundredPercentCategory(SpeedrunCategory category)
    {
        string n = (category?.Name ?? string.Empty).Trim().ToLowerInvariant();
        if (n.Length == 0) return false;
        return n.Contains("100%") || n.Contains("100 %") || n.Contains("hundred")
            || n.Contains("completion") || n.Contains("completionist")
            || n.Contains("full clear");
    }

    /// <summary>
    /// Counts over every stored attempt, plus the current one if it is not yet persisted. Flagged
    /// attempts are skipped entirely. Per-category attempt counts include resets and unfinished
    /// runs, while golds and distinct categories count only completed, non-reset runs. Any error
    /// yields (0, 0, 0).
    /// </summary>
    private (int golds, int categories, int maxAttempts) ComputeSpeedrunAggregates(SpeedrunAttempt? current)
    {
        try
        {
            var all = _dataStore.GetAllAttempts().ToList();
            // The current attempt is added only when the store does not already hold it, so it is
            // never counted twice.
            if (current != null && all.All(a => a.Id != current.Id)) all.Add(current);

            int totalGolds = 0;
            var distinctCategories = new HashSet<string>(StringComparer.Ordinal);
            var attemptsPerCategory = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var a in all)
            {
                if (a == null || a.IsIntegrityFlagged) continue;
                // The key joins target and category ids, so the same category id under two targets
                // is counted separately. Example: three attempts on T1|any and one on T2|any give
                // maxAttempts 3.
                string key = a.TargetId + "|" + a.CategoryId;
                attemptsPerCategory[key] = attemptsPerCategory.TryGetValue(key, out var c) ? c + 1 : 1;
                if (a.Completed && !a.Reset)
                {
                    if (a.GoldSplitOrders != null) totalGolds += a.GoldSplitOrders.Length;
                    // Distinct categories are keyed by CategoryId alone, so the same category id
                    // used under two targets counts once.
                    if (!string.IsNullOrEmpty(a.CategoryId)) distinctCategories.Add(a.CategoryId);
                }
            }
            int maxAttemptsPerCategory = 0;
            foreach (var v in attemptsPerCategory.Values) if (v > maxAttemptsPerCategory) maxAttemptsPerCategory = v;
            return (totalGolds, distinctCategories.Count, maxAttemptsPerCategory);
        }
        catch { return (0, 0, 0); }
    }

    /// <summary>
    /// A run is a new PB when it has an effective RTA and either no prior attempt yields a PB or it
    /// is strictly faster; an equal time is not a PB.
    /// </summary>
    private bool IsNewPersonalBest(SpeedrunAttempt attempt, SpeedrunTarget target, SpeedrunCategory category)
    {
        long? finalMs = SpeedrunStatsCalculator.EffectiveRtaMs(attempt);
        if (finalMs == null) return false;
        var prior = _dataStore.GetAttempts(target.Id, category.Id).Where(a => a.Id != attempt.Id).ToList();
        long? pb = SpeedrunStatsCalculator.PersonalBestMs(prior);
        return pb == null || finalMs.Value < pb.Value;
    }

    /// <summary>
    /// Only ROM targets whose identity key starts with "rom:sha1:" (in any case) yield a hash, and
    /// the rest of the key is returned as-is. Example: "ROM:SHA1:abc" gives "abc".
    /// </summary>
    private static string? ExtractRomSha1(SpeedrunTarget target)
    {
        if (target.Kind != SpeedrunTargetKind.Rom) return null;
        const string prefix = "rom:sha1:";
        var id = target.IdentityKey;
        if (id != null && id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            return id.Substring(prefix.Length);
        return null;
    }

    /// <summary>
    /// Picks a single reason by priority: debugger first, then runtime, then cheat tool. The
    /// generic key is reached only when all three are false, and EvaluateAndRegisterAsync never
    /// calls it that way.
    /// </summary>
    private static string BuildReason(bool debugger, bool runtimeCompromised, bool cheatTool)
    {
        if (debugger) return L("Speedrun_Integrity_Reason_Debugger");
        if (runtimeCompromised) return L("Speedrun_Integrity_Reason_Runtime");
        if (cheatTool) return L("Speedrun_Integrity_Reason_CheatTool");
        return L("Speedrun_Integrity_Reason_Generic");
    }

    /// <summary>
    /// Lower-case hex of the HMAC over the canonical bytes; VerifyProvenanceAsync decodes this same
    /// string.
    /// </summary>
    private static string ComputeHmac(RunProvenanceRecord record)
        => Convert.ToHexString(EvmeRen.Services.Security.EncryptionService.ComputeHmacSha256(Canonicalize(record), HmacPurpose)).ToLowerInvariant();

    /// <summary>
    /// Writes every field in a fixed order, each followed by the separator, with nulls written as
    /// empty text. Dates are converted to UTC round-trip format and numbers use the invariant
    /// culture, so the bytes do not depend on the local time zone or culture. Reordering, adding or
    /// reformatting a field changes the bytes and makes existing records fail
    /// VerifyProvenanceAsync.
    /// </summary>
    private static byte[] Canonicalize(RunProvenanceRecord r)
    {
        // Join with an unambiguous separator so no field mapping can map to a
        // clean record by swapping which numeric slot a value occupies.
        var sb = new StringBuilder();
        void S(string? s) { sb.Append(s ?? string.Empty).Append(Sep); }
        void L(long? n) => sb.Append(n.HasValue ? n.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty).Append(Sep);
        // Booleans become "1" or "0", and a null bool? such as an unknown DatMatched becomes empty
        // text, which stays distinct from false.
        void B(bool? b) => sb.Append(b.HasValue ? (b.Value ? "1" : "0") : string.Empty).Append(Sep);

        S(r.AttemptId); S(r.TargetId); S(r.TargetTitle); S(r.PlatformKey);
        S(r.Kind); S(r.CategoryId); S(r.CategoryName);
        S(r.StartedUtc.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        S(r.EndedUtc.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        L(r.RtaMs); L(r.IgtMs);
        // All split times share one field, joined by commas: [1000, 2500] becomes "1000,2500".
        S(string.Join(",", (r.SplitTimestampsMs ?? Array.Empty<long>()).Select(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture))));
        S(r.ExeSha256); S(r.IdentityKey); S(r.RomSha1);
        B(r.DatMatched); B(r.MonotonicConsistent);
        B(r.FlaggedProcessDetected); B(r.DebuggerDetected); B(r.RuntimeCompromised);
        B(r.IsIntegrityFlagged);
        S(r.FlagReason); S(r.RecordingPath); S(r.RecordingSha256);
        S(r.CreatedUtc.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>
    /// Localised lookup by resource key; inside Canonicalize, the local L(long?) function hides
    /// this method.
    /// </summary>
    private static string L(string key) => EvmeRen.Helpers.Localization.LocalizationManager.Instance[key];
}
