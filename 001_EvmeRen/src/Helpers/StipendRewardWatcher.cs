using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Controls;
using EvmeRen.Services.Career;
using EvmeRen.Services.Server;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Shows the Pro stipend reward card for each stipend the server grants. The grant is stored as owed before
    /// the event (PendingStipendStore); an owed stipend is forgotten only once its card was shown, so a card
    /// the app quit before showing is replayed on the next start.
    /// </summary>
    public sealed class StipendRewardWatcher
    {
        private static readonly SemaphoreSlim Gate = new(1, 1);

        public StipendRewardWatcher(PendingActionsApplier applier)
        {
            if (applier == null) throw new ArgumentNullException(nameof(applier));
            applier.ProStipendGranted += payload => _ = ShowOwedAsync(Read(payload, "cr", "amount"), (int)Read(payload, "months"));
        }

        /// <summary>Shows the cards of the stipends still owed from an earlier run.</summary>
        public static Task RestoreOwedAsync() => ShowOwedAsync(0, 0);

        // One card each owed stipend, one run at a time; an amount of 0 shows the fixed stipend.
        private static async Task ShowOwedAsync(long creditAmount, int months)
        {
            await Gate.WaitAsync().ConfigureAwait(false);
            try
            {
                foreach (var owed in await PendingStipendStore.GetOwedAsync().ConfigureAwait(false))
                {
                    var dispatcher = System.Windows.Application.Current?.Dispatcher;
                    if (dispatcher == null) break;
                    // The overlay takes its popup turn on the UI thread.
                    var shown = await dispatcher.InvokeAsync(() => StipendRewardOverlay.PresentAsync(creditAmount, months)).Task.Unwrap().ConfigureAwait(false);
                    if (!shown) break;
                    await PendingStipendStore.RemoveAsync(owed.Id).ConfigureAwait(false);
                }
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("stipend card (suppressed): " + ex.Message); }
            finally { Gate.Release(); }
        }

        private static long Read(JsonElement payload, params string[] names)
        {
            try
            {
                foreach (var name in names)
                    if (payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty(name, out var v) && v.TryGetInt64(out var n))
                        return n;
            }
            catch { }
            return 0;
        }
    }
}
