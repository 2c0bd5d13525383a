using System;
using System.Collections.Generic;
using System.Linq;
using EvmeRen.Helpers;
using EvmeRen.Models;

namespace EvmeRen.Services.Career;

public static partial class PermanentChallengeCatalog
{
    // Lazy singleton: built on first All access.
    private static IReadOnlyList<PermanentChallenge>? _all;

    /// <summary>
    /// Family order here is the order of All; the breadcrumb logs the total, 0 when every family is
    /// empty.
    /// </summary>
    private static IReadOnlyList<PermanentChallenge> BuildAll()
    {
        var list = new List<PermanentChallenge>();
        AddFamily(list, PlayAndSession);
        AddFamily(list, CompletionAndBacklog);
        AddFamily(list, LibraryAndCollection);
        AddFamily(list, CurateAndCreate);
        AddFamily(list, CompeteAndEngage);
        AddFamily(list, AchievementsAndMastery);
        CrashLogger.Breadcrumb($"PermanentChallengeCatalog built: {list.Count} challenges");
        return list;
    }

    private static void AddFamily(List<PermanentChallenge> list, IReadOnlyList<PermanentChallenge>? family)
    {
        // A null or empty family is skipped and adds nothing.
        if (family is not null && family.Count > 0) list.AddRange(family);
    }

    // ——— Public surface ———

    /// <summary>All catalog entries across all families. Built lazily on first access.</summary>
    public static IReadOnlyList<PermanentChallenge> All
    {
        get
        {
            // Read the field once into a local so the null check and the return use the same
            // reference; after the first build this path takes no lock.
            var existing = _all;
            if (existing is not null) return existing;
            lock (_allLock)
            {
                // Second check under the lock: a thread that waited here sees the list another
                // thread just built, so BuildAll runs only once.
                return _all ??= BuildAll();
            }
        }
    }

    /// <summary>Total challenge count. Reads from the built list — O(1).</summary>
    public static int Count => All.Count;
}
