/*
 * Shows a welcome overlay when an account becomes Pro and remembers, in an encrypted state file,
 * what was last shown: empty, pro, founder or suppressed. Each L6DB2Cache snapshot goes through
 * Evaluate on the UI thread. Evaluate clears the record when Pro lapses; otherwise it shows the
 * overlay once per membership kind, unless the user suppressed it or the membership already
 * existed at first sync. Nothing is shown until SettleInitialAccountSync has set the
 * device-initialized flag that Evaluate waits for.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using EvmeRen.Controls;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;
using EvmeRen.Services.Server;

namespace EvmeRen.Helpers
{
    public sealed class ProWelcomeWatcher
    {
        /// <summary>
        /// Used only by Trace, and only on development machines.
        /// </summary>
        private const string TracePath =
            @"P:\Windsurf Projects\DEBUG FILES\Pro-Celebration-Trace.txt";

        private readonly L6DB2Cache _cache;
        /// <summary>
        /// Stops re-evaluation within one run once a decision is made; it resets whenever Pro is
        /// not active.
        /// </summary>
        private bool _sessionHandled;

        private static string StateFile =>
            System.IO.Path.Combine(SettingsService.GetDataFolderPath(), "PW9QY.sysdat");

        public ProWelcomeWatcher(L6DB2Cache cache)
        {
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));

            // Subscribing before evaluating the current snapshot means none is missed between the
            // two steps.
            _cache.SnapshotChanged += OnSnapshotChanged;

            L6DB2Cache.Snapshot cur = _cache.Current;
            if (cur != null)
            {
                try { Evaluate(cur, "ctor"); }
                catch (Exception ex) { Trace("ctor Evaluate ex: " + ex.Message); }
            }
        }

        public void SettleInitialAccountSync(bool accountHadExistingGames)
        {
            try
            {
                // Long-term guard: baseline once, ever.
                if (SettingsService.GetProBaselineSettled()) return;
                // The flag is set before the remaining steps, so this method does its work at most
                // once even if a later step fails.
                SettingsService.SetProBaselineSettled(true);

                if (accountHadExistingGames)
                {
                    // An account that already had games counts as restoring an existing
                    // membership, so the next Pro evaluation records it without showing the
                    // overlay.
                    SettingsService.SetProCelebrationBaselinePending(true);
                }

                SettingsService.SetDeviceAccountInitialized(true);

                // Evaluate returned early while the device flag was unset, so it is rerun now with
                // the current snapshot.
                L6DB2Cache.Snapshot cur = _cache.Current;
                if (cur != null)
                {
                    try { Evaluate(cur, "settle"); } catch { }
                }
            }
            catch (Exception ex) { Trace("SettleInitialAccountSync ex: " + ex.Message); }
        }

        private void OnSnapshotChanged(L6DB2Cache.Snapshot snap)
        {
            try { Evaluate(snap, "snapshot"); }
            catch (Exception ex) { Trace("Evaluate ex: " + ex.Message); }
        }

        private void Evaluate(L6DB2Cache.Snapshot snap, string src)
        {
            Dispatcher disp = Application.Current?.Dispatcher;
            // Reruns itself on the UI thread and returns, so all state and overlay work happens
            // only there.
            if (disp != null && !disp.CheckAccess())
            {
                disp.BeginInvoke(new Action(() =>
                {
                    try { Evaluate(snap, src); } catch (Exception ex) { Trace("Evaluate(ui) ex: " + ex.Message); }
                }));
                return;
            }

            // Nothing is decided until a snapshot from the server is present.
            if (!_cache.HasServerSnapshot) return;

            bool isPro = snap.IsProActive;
            string lastShown = ReadState();

            bool haveUi = Application.Current?.MainWindow != null;

            if (!isPro)
            {
                // Losing Pro clears a pro or founder record, so a later renewal shows the overlay
                // again. A suppressed record is kept.
                if (lastShown == "pro" || lastShown == "founder") WriteState("");
                _sessionHandled = false;
                return;
            }

            if (_sessionHandled) return;
            // A suppressed record blocks the overlay for any later membership.
            if (lastShown == "suppressed") { _sessionHandled = true; return; }

            if (!SettingsService.GetDeviceAccountInitialized()) return;

            bool isFounder = IsFounderPlan(snap.ProPlan);
            string sig = isFounder ? "founder" : "pro";

            // The same kind was already shown, so there is nothing to do. A change from pro to
            // founder gives a different value and shows the overlay again.
            if (string.Equals(lastShown, sig, StringComparison.Ordinal))
            {
                _sessionHandled = true;
                return;
            }

            try
            {
                // The marker is used only once: the membership is recorded as shown without
                // showing the overlay.
                if (SettingsService.GetProCelebrationBaselinePending())
                {
                    SettingsService.SetProCelebrationBaselinePending(false);
                    WriteState(sig);
                    _sessionHandled = true;
                    Trace("baselined pre-existing membership from restore marker; no card shown");
                    return;
                }
            }
            catch (Exception ex) { Trace("baseline marker ex: " + ex.Message); }

            // Without a main window the session stays unhandled, so a later snapshot can still
            // show the overlay.
            if (!haveUi) return;
            _sessionHandled = true;
            _ = ShowCelebrationAsync(isFounder, sig);
        }

        /// <summary>
        /// Only the plans "lifetime" and "pro_lifetime", in any letter case, count as founder.
        /// </summary>
        private static bool IsFounderPlan(string plan)
            => !string.IsNullOrEmpty(plan) &&
               (plan.Equals("lifetime", StringComparison.OrdinalIgnoreCase) ||
                plan.Equals("pro_lifetime", StringComparison.OrdinalIgnoreCase));

        private async Task ShowCelebrationAsync(bool isFounder, string sig)
        {
            bool dontShowAgain = false;
            try
            {
                await ProWelcomeOverlay.PresentAsync(isFounder).ConfigureAwait(true);
                dontShowAgain = ProWelcomeOverlay.LastDontShowAgain;
            }
            catch (Exception ex)
            {
                Trace("  ProWelcomeOverlay ex: " + ex.Message);
            }
            finally
            {
                // Runs even if the overlay throws, so a failed presentation still records the kind
                // and is not retried. Ticking "don't show again" stores suppressed instead.
                WriteState(dontShowAgain ? "suppressed" : sig);
            }
        }

        private static string ReadState()
        {
            try
            {
                if (System.IO.File.Exists(StateFile))
                {
                    string json = EncryptionService
                        .DecryptString(System.IO.File.ReadAllText(StateFile));
                    // The decrypted text is trimmed; a missing file or any failure reads as empty,
                    // meaning nothing shown yet.
                    return (json ?? "").Trim();
                }
            }
            catch (Exception ex) { Trace("ReadState ex: " + ex.Message); }
            return "";
        }

        private static void WriteState(string value)
        {
            try
            {
                string dir = System.IO.Path.GetDirectoryName(StateFile);
                if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
                System.IO.File.WriteAllText(StateFile,
                    EncryptionService.EncryptString(value ?? ""));
            }
            catch (Exception ex) { Trace("WriteState ex: " + ex.Message); }
        }

        private static void Trace(string line)
        {
            // Writes only on development machines, and append failures are ignored.
            if (!DebugLog.IsDevMachine) return;
            try
            {
                System.IO.File.AppendAllText(TracePath,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + line + Environment.NewLine);
            }
            catch { }
        }
    }
}
