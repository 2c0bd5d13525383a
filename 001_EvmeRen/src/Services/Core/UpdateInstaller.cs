/*
 * Replaces the running executable with a downloaded one through a batch script written beside it.
 * StartUpdateScript writes and launches the script; SwapAndRelaunch then ends this process. The
 * script waits for this process ID to disappear, moves the old executable to a backup, moves the
 * new file in, starts it, then deletes the backup and itself.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using EvmeRen.Helpers;

namespace EvmeRen.Services.Core
{
    public static class UpdateInstaller
    {
        public static bool StartUpdateScript(string tempExePath)
        {
            // Without the running executable's path there is nothing to replace, so the update is
            // refused with false.
            string currentExePath = Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrEmpty(currentExePath))
            {
                return false;
            }

            string folder = Path.GetDirectoryName(currentExePath);
            if (string.IsNullOrEmpty(folder))
            {
                return false;
            }

            string batPath = Path.Combine(folder, "update.bat");
            string backupPath = Path.Combine(folder, "EvmeRen.backup.exe");
            // The script polls for this ID so the file moves run only after this process has
            // exited and released its executable.
            string pid = Environment.ProcessId.ToString();

            string batScript =
                "@echo off\r\n" +
                "chcp 65001 >NUL\r\n" +
                ":wait\r\n" +
                $"tasklist /FI \"PID eq {pid}\" 2>NUL | find /I \"{pid}\" >NUL\r\n" +
                "if not errorlevel 1 (\r\n" +
                "    ping 127.0.0.1 -n 2 -w 100 >NUL\r\n" +
                "    goto wait\r\n" +
                ")\r\n" +
                $"if exist \"{backupPath}\" del /F \"{backupPath}\"\r\n" +
                $"move /Y \"{currentExePath}\" \"{backupPath}\"\r\n" +
                $"move /Y \"{tempExePath}\" \"{currentExePath}\"\r\n" +
                $"start \"\" \"{currentExePath}\"\r\n" +
                $"if exist \"{backupPath}\" del /F \"{backupPath}\"\r\n" +
                "del \"%~f0\"\r\n";

            try
            {
                File.WriteAllText(batPath, batScript);
                Process.Start(new ProcessStartInfo
                {
                    FileName = batPath,
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                });

                // A failure here is ignored because the script is already running.
                try { WelcomeGateStore.SetForceShowAfterUpdate(); } catch { }

                return true;
            }
            catch
            {
                return false;
            }
        }

        public static void SwapAndRelaunch(string tempExePath)
        {
            if (StartUpdateScript(tempExePath))
            {
                try { Application.Current.Shutdown(); } catch { }
                // Exit ends the process even if Shutdown threw, which lets the script's wait loop
                // finish.
                Environment.Exit(0);
            }
        }
    }

}
