/*
 * Searches one video per kind for a title while holding the resolver's gate for that title. Round
 * 0 tries all five kinds, with Gameplay first and alone. Only kinds whose search threw are
 * retried, in up to three more rounds after 4, 10 and 20 seconds. Each found video is merged into
 * the resolver before it is reported. Cancellation ends the run quietly and still releases the
 * gate.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models.Pulse;

namespace EvmeRen.Services.Pulse
{
    /// <summary>
    /// Searches one video per kind for a game, one kind after another. Kinds whose search fails are
    /// retried in later rounds after growing delays; found videos are merged into the resolver and
    /// reported.
    /// </summary>
    internal static class PulseGameVideoKindFiller
    {
        /// <summary>
        /// Gameplay must stay first, since round 0 pauses just once, before the first kind that is
        /// not Gameplay.
        /// </summary>
        private static readonly PulseVideoKind[] AllKinds =
        {
            PulseVideoKind.Gameplay,
            PulseVideoKind.Trailer,
            PulseVideoKind.Walkthrough,
            PulseVideoKind.Review,
            PulseVideoKind.Speedrun,
        };

        private static readonly TimeSpan RemainingKindsDelay = TimeSpan.FromMilliseconds(1500);

        /// <summary>
        /// Gives RetryDelays.Length + 1 = 4 rounds. Round r &gt; 0 first waits RetryDelays[r - 1],
        /// so a kind failing every time is tried at about 0, 4, 14 and 34 seconds.
        /// </summary>
        private static readonly TimeSpan[] RetryDelays =
        {
            TimeSpan.FromSeconds(4),
            TimeSpan.FromSeconds(10),
            TimeSpan.FromSeconds(20),
        };

        public static async Task RunAsync(
            PulseGameVideoResolver resolver,
            string gameTitle,
            IProgress<PulseGameVideo> onFound,
            CancellationToken ct)
        {
            string title = (gameTitle ?? string.Empty).Trim();
            if (title.Length == 0) return;

            var gate = resolver.GetKindFillGate(title);
            try
            {
                await gate.WaitAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The gate was never acquired here, so returning skips the Release in the finally
                // below.
                return;
            }

            try
            {
                var stillFailing = new List<PulseVideoKind>(AllKinds);
                for (int round = 0; round <= RetryDelays.Length; round++)
                {
                    ct.ThrowIfCancellationRequested();
                    if (round > 0)
                    {
                        await Task.Delay(RetryDelays[round - 1], ct).ConfigureAwait(false);
                        ct.ThrowIfCancellationRequested();
                    }

                    var retryNext = new List<PulseVideoKind>();
                    bool delayedRemainingKinds = false;
                    foreach (PulseVideoKind kind in stillFailing)
                    {
                        ct.ThrowIfCancellationRequested();
                        // Known kinds are read again for each kind, so a video merged since the
                        // loop began is not searched again.
                        var known = resolver.GetKnownKinds(title);
                        if (known.ContainsKey(kind))
                            continue;

                        // In the first round, wait once before the first non-Gameplay search so the
                        // Gameplay query goes out alone.
                        if (round == 0 && !delayedRemainingKinds && kind != PulseVideoKind.Gameplay)
                        {
                            delayedRemainingKinds = true;
                            await Task.Delay(RemainingKindsDelay, ct).ConfigureAwait(false);
                            ct.ThrowIfCancellationRequested();
                        }

                        PulseGameVideo? found;
                        try
                        {
                            found = await YouTubeVideoSearch
                                .FindForKindAsync(title, kind, ct)
                                .ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                            // Rethrown so a cancellation reaches the outer handler and is not
                            // queued as a retry.
                            throw;
                        }
                        catch
                        {
                            retryNext.Add(kind);
                            continue;
                        }

                        // A null result means the search finished with no hit, so the kind is
                        // dropped and not retried.
                        if (found == null)
                        {
                            continue;
                        }

                        // Merging before reporting means a listener that asks the resolver already
                        // sees this video.
                        resolver.MergeFoundVideo(title, found);
                        onFound.Report(found);
                    }

                    // Stops early once a round has no thrown searches.
                    if (retryNext.Count == 0)
                        break;

                    stillFailing = retryNext;
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // Runs on every path after the gate is acquired, including cancellation, so a
                // later run for the same title is not blocked.
                gate.Release();
            }
        }
    }
}
