using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using EvmeRen.Views.Dialogs;

namespace EvmeRen.Services.Platform.Steam
{
    /// <summary>
    /// Keeps Steam imports behind a public profile: at link time the account must be public (the
    /// gate dialog walks the user through it), and a watchdog re-checks the linked account and
    /// says so once when it has gone private.
    /// </summary>
    public static class SteamPrivacyGate
    {
        /// <summary>True when the profile is public (or can't be checked); otherwise the gate dialog decides.</summary>
        public static async Task<bool> EnsurePublicAsync(MainWindow owner, string steamId64)
        {
            if (string.IsNullOrWhiteSpace(steamId64)) return false;
            var result = await SteamPrivacyChecker.CheckAsync(steamId64).ConfigureAwait(true);
            if (result.AllPublic || !result.Determined) return true;
            var dialog = new SteamPrivacyGateDialog(steamId64, result, SteamPrivacyGateDialog.GateMode.BlockingAdd);
            if (owner != null && owner.IsLoaded) dialog.Owner = owner;
            dialog.ShowDialog();
            return dialog.Verified;
        }
    }

    /// <summary>Re-checks the linked Steam account's privacy every few hours and warns once per change to private.</summary>
    public static class SteamPrivacyWatchdog
    {
        private static readonly TimeSpan Interval = TimeSpan.FromHours(6);
        private static Timer? _timer;
        private static int _running;

        public static void Start(Func<string> readBaseDir, MainWindow mainWindow)
        {
            if (mainWindow == null || _timer != null) return;
            _timer = new Timer(_ => _ = CheckOnceAsync(readBaseDir, mainWindow), null, TimeSpan.FromMinutes(2), Interval);
        }

        private static async Task CheckOnceAsync(Func<string> readBaseDir, MainWindow mw)
        {
            if (Interlocked.Exchange(ref _running, 1) == 1) return;
            try
            {
                string? steamId = await mw.Dispatcher.InvokeAsync(() => mw.AuthViewModel?.SteamCredentials?.UserId);
                if (string.IsNullOrWhiteSpace(steamId)) return;
                var result = await SteamPrivacyChecker.CheckAsync(steamId).ConfigureAwait(false);
                if (!result.Determined) return;

                string marker = Path.Combine(readBaseDir?.Invoke() ?? AppContext.BaseDirectory, "SteamPrivacyWarned.txt");
                if (result.AllPublic)
                {
                    try { if (File.Exists(marker)) File.Delete(marker); } catch { }
                    return;
                }
                if (File.Exists(marker)) return;
                try { File.WriteAllText(marker, steamId); } catch { }
                await mw.Dispatcher.InvokeAsync(() =>
                {
                    var dialog = new SteamPrivacyGateDialog(steamId, result, SteamPrivacyGateDialog.GateMode.WentPrivate) { Owner = mw };
                    dialog.Show();
                });
            }
            catch { }
            finally { Interlocked.Exchange(ref _running, 0); }
        }
    }
}
