using System;
using EvmeRen.Models;

namespace EvmeRen.Services.Platform
{
    /// <summary>
    /// Caps how many times a metadata fill is retried for a game that still
    /// comes back missing developer/genre/modes/description.
    ///
    /// Consecutive attempts that leave something missing are counted per game,
    /// and retrying stops after <see cref="MaxAttemptsPerVersion"/>.
    ///
    /// The counter is stamped with the app version at first use. A new app
    /// build implicitly rearms any game that hit the cap under an older build,
    /// so every stuck game gets a fresh set of attempts after an update.
    ///
    /// An attempt after which nothing is missing any more clears the counter.
    /// </summary>
    public static class MetadataFillGiveUpPolicy
    {
        /// <summary>
        /// Stops retrying a game after this many consecutive attempts that
        /// left a field missing within the same app version.
        /// </summary>
        public const int MaxAttemptsPerVersion = 3;

        private static readonly string CurrentStamp = ReadVersionStamp();

        private static string ReadVersionStamp()
        {
            try
            {
                return System.Reflection.Assembly.GetExecutingAssembly()
                    .GetName().Version?.ToString() ?? "0.0.0.0";
            }
            catch
            {
                return "0.0.0.0";
            }
        }

        /// <summary>
        /// True while the counter is stamped with THIS version and has
        /// reached the cap — the caller should stop retrying this game.
        /// A counter stamped with another version (or unstamped) never
        /// counts as given up, so a new build rearms everything.
        /// </summary>
        public static bool HasGivenUp(GameData? game)
        {
            if (game is null)
                return false;
            try
            {
                // The count is checked first; the stamp matters only once the cap is reached.
                if (game.MetadataFillFailures < MaxAttemptsPerVersion)
                    return false;
                return string.Equals(
                    game.MetadataFillFailureStamp,
                    CurrentStamp,
                    StringComparison.Ordinal);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Records one attempt's outcome for <paramref name="game"/>.
        ///
        /// Nothing missing any more → rearm: clear the counter and its stamp.
        ///
        /// Still missing something → if the stored stamp is from this same
        /// version, increment; otherwise (stamp from another build, or no
        /// stamp yet) start at 1 under the current version.
        /// </summary>
        public static void RecordAttemptOutcome(GameData? game)
        {
            if (game is null)
                return;
            try
            {
                // Any one of the four fields still missing counts the attempt as a failure.
                bool stillMissing =
                    InstalledGamesMetadataEnricher.NeedsGenre(game)
                    || InstalledGamesMetadataEnricher.NeedsGameModes(game)
                    || InstalledGamesMetadataEnricher.NeedsDescription(game)
                    || InstalledGamesMetadataEnricher.NeedsDeveloper(game);

                if (!stillMissing)
                {
                    Rearm(game);
                    return;
                }

                if (!string.Equals(
                    game.MetadataFillFailureStamp,
                    CurrentStamp,
                    StringComparison.Ordinal))
                {
                    // Different (or absent) version → fresh start under this
                    // version, not a continuation of a stale count.
                    game.MetadataFillFailureStamp = CurrentStamp;
                    // The count restarts at 1, not 0, because this attempt already failed.
                    game.MetadataFillFailures = 1;
                    return;
                }

                // Guard against overflow; the count stops at int.MaxValue.
                if (game.MetadataFillFailures < int.MaxValue)
                    game.MetadataFillFailures++;
            }
            catch
            {
                // Never let a failure to record the counter break a metadata fill.
            }
        }

        /// <summary>
        /// Clears the counter and its stamp, as if the game had never given up.
        /// </summary>
        public static void Rearm(GameData? game)
        {
            if (game is null)
                return;
            try
            {
                game.MetadataFillFailures = 0;
                game.MetadataFillFailureStamp = string.Empty;
            }
            catch
            {
            }
        }
    }
}
