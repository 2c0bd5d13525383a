using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using EvmeRen.Models;

namespace EvmeRen.Services.GameAdding
{
    /// <summary>
    /// Platforms whose scans can resume partway.
    /// </summary>
    public enum ResumePlatform { Steam, GOG, Epic, Xbox, EA, Battlenet, Riot }

    /// <summary>
    /// Iterates a platform's owned game catalog for "Add All New",
    /// one candidate per <see cref="GetNextGameAsync"/> call.
    /// </summary>
    public interface IPlatformGameProvider
    {
        /// <summary>Display name of the source platform, for user-facing labels.</summary>
        string PlatformName { get; }

        /// <summary>Set by the caller before the scan runs; reports a live scan-step label.</summary>
        Action<string>? OnStep { get; set; }

        /// <summary>The credentials this provider uses.</summary>
        PlatformCredentials Credentials { get; }

        /// <summary>Fetches the platform's owned-game list.</summary>
        Task<PlatformGameList> FetchGameListAsync(PlatformResumeState? resumeState);

        /// <summary>Evaluates the next candidate.</summary>
        Task<GameAddResult> GetNextGameAsync();

        /// <summary>How many candidates are left to evaluate, for the progress label.</summary>
        int RemainingCount { get; }

        /// <summary>False once every candidate has been evaluated.</summary>
        bool HasMore { get; }

        /// <summary>Every platform id and name captured during FetchGameListAsync.</summary>
        IReadOnlyList<(string Name, string Id)> FetchedIdentities { get; }

    }
}
