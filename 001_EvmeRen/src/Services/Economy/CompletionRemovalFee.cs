/*
 * Decides the credit fee for removing a completion record. Records the app added itself, through
 * the auto-detected or crowd-verified source, are free. Every other record, null included, costs
 * ActionFeeService.RemoveCompletion. The batch helpers apply that rule across a list, and the
 * lookup methods find a record in the completed-game catalog by source id, charging the full fee
 * whenever the lookup fails.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Services.Completion;

namespace EvmeRen.Services.Economy;

public static class CompletionRemovalFee
{
    public const string CrowdVerifiedSourceName = "CrowdVerified";
    public static long Standard => ActionFeeService.RemoveCompletion;
    public static bool IsAppAdded(CompletedGame record)
    {
        if (record == null)
            return false;
        if (record.Source == CompletionSource.AutoDetected)
            return true;
        // Compares the enum's name with the same text CrowdVerifiedSourceName holds, ordinally and
        // case-sensitively.
        return string.Equals(record.Source.ToString(), "CrowdVerified", StringComparison.Ordinal);
    }
    public static bool IsFree(CompletedGame record)
    {
        return For(record) <= 0L;
    }
    public static long For(CompletedGame record)
    {
        if (IsAppAdded(record))
            return 0L;
        return ActionFeeService.RemoveCompletion;
    }
    /// <summary>
    /// Charges one flat fee for the whole batch, not one per record. Three records with two manual
    /// ones cost 50 at the fallback price, not 100. A null list, or one where every record is free
    /// or null, costs 0.
    /// </summary>
    public static long ForBatch(IEnumerable<CompletedGame> records)
    {
        if (records == null)
            return 0L;
        foreach (CompletedGame record in records)
        {
            if (record != null && For(record) > 0L)
                return ActionFeeService.RemoveCompletion;
        }
        return 0L;
    }
    public static int FreeCount(IEnumerable<CompletedGame> records)
    {
        if (records == null)
            return 0;
        int n = 0;
        foreach (CompletedGame record in records)
        {
            if (IsAppAdded(record))
                n++;
        }
        return n;
    }
    /// <summary>
    /// An empty or all-null list returns false, not the vacuous true, so nothing counts as all
    /// app-added.
    /// </summary>
    public static bool AllAppAdded(IEnumerable<CompletedGame> records)
    {
        if (records == null)
            return false;
        bool any = false;
        foreach (CompletedGame record in records)
        {
            if (record == null)
                continue;
            any = true;
            if (!IsAppAdded(record))
                return false;
        }
        return any;
    }
    /// <summary>
    /// A missing catalog yields a null record, which For prices at the full fee. Any exception is
    /// logged as a breadcrumb and also returns the full fee, so an error never waives it.
    /// </summary>
    public static long ForSourceGameId(string sourceGameId)
    {
        try
        {
            CompletedGameService catalog = App.Services.GetService<CompletedGameService>();
            CompletedGame record = catalog?.FindBySourceGameId(sourceGameId);
            return For(record);
        }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb("CompletionRemovalFee.ForSourceGameId (suppressed): " + ex.Message);
            return ActionFeeService.RemoveCompletion;
        }
    }
    public static async Task<long> ForSourceGameIdAsync(string sourceGameId)
    {
        try
        {
            CompletedGameService catalog = App.Services.GetService<CompletedGameService>();
            if (catalog == null)
                return ActionFeeService.RemoveCompletion;
            CompletedGame record = await catalog.FindBySourceGameIdAsync(sourceGameId);
            return For(record);
        }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb("CompletionRemovalFee.ForSourceGameIdAsync (suppressed): " + ex.Message);
            return ActionFeeService.RemoveCompletion;
        }
    }
}
