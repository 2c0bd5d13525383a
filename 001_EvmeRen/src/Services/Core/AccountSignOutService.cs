using System.Diagnostics;
using System.IO;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Core;

/// <summary>
/// Full sign-out that returns the app to a clean first-run state:
/// clears the local auth/session state and cached L6DB2 files, then relaunches a fresh process
/// so no in-memory cache from the previous account survives into the next session.
/// </summary>
public static class AccountSignOutService
{
    /// <summary>Single-shot guard so a remote wipe can't fire a relaunch+shutdown twice.</summary>
    static int _wipeInitiated;

    /// <summary>Diagnostic log line (account-wipe-diag.txt). Never throws.</summary>
    static void WipeLog(string msg)
    {
        try
        {
            EvmeRen.Helpers.DebugLog.WriteToDebugFiles(
                "account-wipe-diag.txt",
                $"{DateTime.Now:HH:mm:ss.fff} {msg}{Environment.NewLine}");
        }
        catch { }
    }

    /// <summary>Signs the user out and restarts the app. Returns true if the restart process
    /// was launched.</summary>
    public static bool SignOutAndRelaunch()
    {
        // Every step is wrapped separately so one failing store never stops the rest from being
        // cleared before relaunch.
        try { new SignInService().Clear(); } catch { }
        // Drop the server connection with the user.
        try { App.Services?.GetService<EvmeRen.Services.Server.ServerAuthBridge>()?.Clear(); } catch { }
        // Keys held for this account go with it.
        try { App.Services?.GetService<EvmeRen.Services.Security.VaultKeyService>()?.ClearAll(); } catch { }
        // Cached L6DB2 file in the account's data folder.
        try { System.IO.File.Delete(System.IO.Path.Combine(SettingsService.GetDataFolderPath(), "L6DB2.sysdat")); } catch { }
        // Pending stipends must not carry over to the next account.
        try { EvmeRen.Services.Career.PendingStipendStore.ClearAll(); } catch { }

        try { App.Services?.GetService<EvmeRen.Services.Server.L6DB2Cache>()?.Clear(); } catch { }

        try { EvmeRen.Services.Social.ReportGate.Instance.Reset(); } catch { }

        // Cached L6DB2 file in the global data folder.
        try
        {
            // Both the account folder's and the global folder's copy of L6DB2.sysdat are deleted,
            // since either could be read on next launch.
            System.IO.File.Delete(System.IO.Path.Combine(SettingsService.GetGlobalDataFolderPath(), "L6DB2.sysdat"));
        }
        catch { }

        // Durable account pointer must go too: the fresh process re-resolves via /me.
        try { new AccountPointerStore().Clear(); } catch { }

        // Returns false when no new process could be started; the current process is then not shut
        // down.
        return RelaunchAndShutdown();
    }

    /// <summary>Applies a remote account wipe: records the wipe id, marks the data folder for a
    /// startup sweep, deletes it inline, clears the session state and relaunches. Runs once per
    /// process.</summary>
    public static bool WipeLocalAccountAndRelaunch(string wipeId)
    {
        // The first caller sets the flag to 1; any later caller sees 1 and returns true without
        // clearing or relaunching again.
        if (Interlocked.Exchange(ref _wipeInitiated, 1) == 1) return true;

        var coordinator = new AccountWipeCoordinator();
        // Recorded before anything is deleted, so the same wipe id can be recognised as already
        // applied after relaunch.
        try { coordinator.RecordAppliedWipe(wipeId); } catch { }

        // Mark the data folder for the startup sweep first, so an interrupted or partial
        // delete is retried on the next launch.
        string? folder = null;
        try { folder = SettingsService.GetDataFolderPath(); } catch { }
        // A null or out-of-Users folder is ignored by the coordinator, so nothing is queued for
        // it.
        try { coordinator.MarkFolderForDeletion(folder); }
        catch (Exception ex) { WipeLog("MarkFolderForDeletion FAILED: " + ex.Message); }

        // Inline delete; a locked file leaves the rest to the startup sweep.
        try
        {
            // The global data root (session never switched to an account folder) is never deleted.
            var globalFolder = SettingsService.GetGlobalDataFolderPath();
            if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder)
                && !string.IsNullOrEmpty(globalFolder)
                && !string.Equals(
                    Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    Path.GetFullPath(globalFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase))
            {
                // A partial recursive delete throws on the first locked file; whatever remains is
                // left to the queued sweep.
                Directory.Delete(folder, recursive: true);
            }
        }
        catch (Exception ex) { WipeLog("inline delete PARTIAL/locked (" + ex.Message + ") -> startup sweep will finish it"); }

        // Stores outside the deleted folder.
        try { new SignInService().Clear(); } catch { }
        try { App.Services?.GetService<EvmeRen.Services.Server.ServerAuthBridge>()?.Clear(); } catch { }
        try { App.Services?.GetService<EvmeRen.Services.Security.VaultKeyService>()?.ClearAll(); } catch { }
        try { new AccountPointerStore().Clear(); } catch { }
        try { App.Services?.GetService<EvmeRen.Services.Server.L6DB2Cache>()?.Clear(); } catch { }
        try { EvmeRen.Services.Social.ReportGate.Instance.Reset(); } catch { }

        // Same relaunch as sign-out; the single-shot flag is never reset, so this process can't
        // trigger a second relaunch.
        return RelaunchAndShutdown();
    }

    /// <summary>Launches a fresh process (falling back to the main module's path when
    /// Environment.ProcessPath is null), then shuts the current process down.</summary>
    static bool RelaunchAndShutdown()
    {
        try
        {
            // ProcessPath can be null in some hosting modes, so the main module's file name is
            // tried next.
            var exePath = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exePath))
                exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrEmpty(exePath)) return false;

            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = exePath,
                UseShellExecute = true,
            });
        }
        catch { return false; }

        // Shutdown only after Process.Start succeeded, so a failed launch never leaves the user
        // with no running app.
        try { System.Windows.Application.Current?.Shutdown(); } catch { /* best-effort */ }
        return true;
    }
}
