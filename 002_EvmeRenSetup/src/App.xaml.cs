/*
 * Picks the setup's start mode from its command-line switches: the uninstall switch opens the
 * uninstall window, or with the silent switch wipes without UI. The silent switch alone runs an
 * unattended install, and no switch opens the wizard. Unattended runs report only through the exit
 * code that InstallExitCodes.FromException maps from any exception.
 */
using System.Linq;
using System.Windows;
using EvmeRenSetup.Localization;
using EvmeRenSetup.Services;
using EvmeRenSetup.Views;

namespace EvmeRenSetup;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Localization is initialized first because every window built below reads its
        // FlowDirection from it.
        InstallerLoc.Instance.Initialize();

        // A switch matches only as a whole argument, case-insensitively, so --SILENT counts but
        // --silent=1 does not.
        bool Has(string flag) => e.Args.Any(a => string.Equals(a, flag, System.StringComparison.OrdinalIgnoreCase));
        bool uninstall = Has(InstallConstants.UninstallSwitch);
        bool silent = Has(InstallConstants.SilentSwitch);

        // Uninstall is tested first, so --uninstall --silent is a silent uninstall and never a
        // silent install.
        if (uninstall)
        {
            if (silent)
            {
                // Headless uninstall: wipe and exit without UI.
                int uninstallCode = 0;
                try { new UninstallService().WipeEverything(null); } catch (System.Exception ex) { uninstallCode = InstallExitCodes.FromException(ex); }
                Shutdown(uninstallCode);
                return;
            }

            var w = new UninstallWindow { FlowDirection = InstallerLoc.Instance.FlowDirection };
            MainWindow = w;
            w.Show();
            return;
        }

        if (silent)
        {
            RunSilentInstall(e.Args);
            return;
        }

        var win = new MainWindow { FlowDirection = InstallerLoc.Instance.FlowDirection };
        MainWindow = win;
        win.Show();
    }

    private void RunSilentInstall(string[] args)
    {
        // Single-instance guard: only one unattended install at a time.
        System.Threading.Mutex? gate = null;
        bool owned = false;
        try
        {
            gate = new System.Threading.Mutex(false, InstallExitCodes.InstallMutexName);
            try
            {
                // The zero timeout makes this an immediate test: if another run holds the mutex,
                // the process exits with AlreadyInProgress instead of waiting.
                owned = gate.WaitOne(System.TimeSpan.Zero);
            }
            catch (System.Threading.AbandonedMutexException)
            {
                // A previous run died mid-install — ownership still passes.
                owned = true;
            }

            if (!owned)
            {
                Shutdown(InstallExitCodes.AlreadyInProgress);
                return;
            }

            int code = 0;
            try
            {
                var options = new InstallService.Options();
                int dirIdx = System.Array.FindIndex(args, a => string.Equals(a, "--dir", System.StringComparison.OrdinalIgnoreCase));
                // For args --silent --dir X, dirIdx is 1 and 2 < 3, so X becomes InstallDir; a
                // trailing --dir with nothing after it is ignored.
                if (dirIdx >= 0 && dirIdx + 1 < args.Length) options.InstallDir = args[dirIdx + 1];
                if (args.Any(a => string.Equals(a, "--no-desktop", System.StringComparison.OrdinalIgnoreCase))) options.CreateDesktopShortcut = false;
                if (args.Any(a => string.Equals(a, "--no-startup", System.StringComparison.OrdinalIgnoreCase))) options.LaunchWithWindows = false;
                var svc = new InstallService();
                // Progress reports are discarded and the install cannot be cancelled.
                svc.Install(options, (_, _) => { }, System.Threading.CancellationToken.None);
            }
            catch (System.Exception ex)
            {
                // Surface the result code to the caller instead of
                // exiting 0 on a failed install.
                code = InstallExitCodes.FromException(ex);
            }
            Shutdown(code);
        }
        catch (System.Exception ex)
        {
            // Reached when creating or waiting on the mutex throws, so even that yields a nonzero
            // exit code.
            Shutdown(InstallExitCodes.FromException(ex));
        }
        finally
        {
            if (gate is not null)
            {
                // Only a run that acquired the mutex releases it, since releasing an unowned mutex
                // throws.
                if (owned)
                {
                    try { gate.ReleaseMutex(); } catch { }
                }
                try { gate.Dispose(); } catch { }
            }
        }
    }
}
