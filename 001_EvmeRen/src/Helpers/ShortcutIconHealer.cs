/*
 * Gives the installed app's shortcuts their own icon file, on a background thread so startup is
 * not held up. Heal first makes sure the icon file exists in the install folder, copying it out of
 * the embedded WPF resource if needed. It then collects .lnk files from the Start menu programs
 * folder and its subfolders, the top level of the desktop, and the pinned-taskbar folder. Each
 * shortcut whose target is this exe and whose icon does not yet name the icon file is rewritten
 * and saved. If at least one shortcut changed, the shell is told to refresh its icons. Every
 * failure is caught and ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Resources;

namespace EvmeRen.Helpers
{
    public static class ShortcutIconHealer
    {
        /// <summary>
        /// Used both as the file written into the install folder and as the substring that marks a
        /// shortcut as already repaired.
        /// </summary>
        private const string IconFile = "EvmeRen.ico";

        private const string EmbeddedIcoPackUri = "pack://application:,,,/img/sslogobutton.ico";

        /// <summary>
        /// Shell notification values passed to SHChangeNotify; an association-change event with
        /// null items asks Explorer to refresh the icons it has cached.
        /// </summary>
        private const int SHCNE_ASSOCCHANGED = 0x08000000;
        private const uint SHCNF_IDLIST = 0;
        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(int wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

        /// <summary>
        /// Returns at once; the work runs on its own thread, and any failure to create or start
        /// that thread is ignored.
        /// </summary>
        public static void HealInBackground()
        {
            try
            {
                // A background thread does not keep the process alive at exit, so an unfinished
                // scan is simply abandoned.
                var t = new System.Threading.Thread(HealSafely)
                {
                    IsBackground = true,
                    Name = "ShortcutIconHeal"
                };
                // STA is set before Start because the apartment cannot be changed once the thread
                // runs, and the WScript.Shell COM object is created on this thread.
                t.SetApartmentState(System.Threading.ApartmentState.STA);
                t.Start();
            }
            catch { }
        }

        /// <summary>
        /// Catches everything so an exception cannot escape the worker thread, where an unhandled
        /// exception would end the process.
        /// </summary>
        private static void HealSafely()
        {
            try { Heal(); }
            catch { }
        }

        private static void Heal()
        {
            // Without an installation there is no install folder or exe path to match shortcuts
            // against, so nothing is done.
            if (!InstallationRegistrar.IsInstalled) return;

            var installDir = InstallationRegistrar.InstallDir;
            var exePath = InstallationRegistrar.ExePath;
            var icoPath = Path.Combine(installDir, IconFile);

            // Stops before touching any shortcut if the icon file is absent and cannot be written,
            // so no shortcut is pointed at a missing file.
            if (!File.Exists(icoPath) && !TryWriteEmbeddedIcon(icoPath)) return;

            int repaired = 0;
            foreach (var lnkPath in EnumerateCandidateShortcuts())
            {
                if (RepointShortcutIcon(lnkPath, exePath, icoPath)) repaired++;
            }

            // The shell refresh is sent only when a shortcut was actually saved.
            if (repaired > 0)
            {
                try { SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero); }
                catch { }
            }
        }

        
        /// <summary>
        /// Returns true only if the file exists after the copy; a missing resource or any I/O error
        /// returns false.
        /// </summary>
        private static bool TryWriteEmbeddedIcon(string icoPath)
        {
            try
            {
                StreamResourceInfo? info = Application.GetResourceStream(new Uri(EmbeddedIcoPackUri, UriKind.Absolute));
                if (info?.Stream == null) return false;

                using (var src = info.Stream)
                {
                    var dir = Path.GetDirectoryName(icoPath);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                    // Clears attributes such as read-only on an existing file so FileMode.Create
                    // can overwrite it; a failure here is ignored and left to the open below.
                    try { if (File.Exists(icoPath)) File.SetAttributes(icoPath, FileAttributes.Normal); } catch { }
                    using (var fs = new FileStream(icoPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        src.CopyTo(fs);
                    }
                }
                return File.Exists(icoPath);
            }
            catch { return false; }
        }

        /// <summary>
        /// Each source folder sits in its own try, so an error in one still lets the others be
        /// scanned.
        /// </summary>
        private static IEnumerable<string> EnumerateCandidateShortcuts()
        {
            var results = new List<string>();
            try { AddLnkFiles(Environment.GetFolderPath(Environment.SpecialFolder.Programs), recurse: true, results); } catch { }
            try { AddLnkFiles(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), recurse: false, results); } catch { }
            try
            {
                var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                var taskbar = Path.Combine(appData,
                    @"Microsoft\Internet Explorer\Quick Launch\User Pinned\TaskBar");
                AddLnkFiles(taskbar, recurse: false, results);
            }
            catch { }
            return results;
        }

        private static void AddLnkFiles(string folder, bool recurse, List<string> into)
        {
            try
            {
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
                into.AddRange(Directory.EnumerateFiles(folder, "*.lnk",
                    recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly));
            }
            catch { }
        }

        /// <summary>
        /// Returns true only when the shortcut was changed and saved; a shortcut that is not this
        /// app's, that already uses the icon file, or that fails to load returns false.
        /// </summary>
        private static bool RepointShortcutIcon(string lnkPath, string exePath, string icoPath)
        {
            // Declared outside the try so the finally block can release the COM object on every
            // exit path.
            dynamic shell = null;
            try
            {
                var shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null) return false;
                shell = Activator.CreateInstance(shellType);
                if (shell == null) return false;

                object sc = shell.CreateShortcut(lnkPath);
                if (sc == null) return false;
                dynamic s = sc;

                // A null or non-string target becomes empty, which TargetsThisExe rejects.
                string target = s.TargetPath as string ?? string.Empty;
                if (!TargetsThisExe(target, exePath)) return false;

                string existingIcon = s.IconLocation as string ?? string.Empty;
                // Skipping shortcuts that already name the icon file keeps repeated runs from
                // saving them again and triggering a needless shell refresh.
                if (existingIcon.IndexOf(IconFile, StringComparison.OrdinalIgnoreCase) >= 0) return false;

                // The ",0" suffix selects the first icon inside the .ico file.
                s.IconLocation = icoPath + ",0";
                s.Save();
                return true;
            }
            catch { return false; }
            finally
            {
                try
                {
                    if (shell != null && Marshal.IsComObject(shell))
                        Marshal.FinalReleaseComObject(shell);
                }
                catch { }
            }
        }

        /// <summary>
        /// A shortcut counts as this app's if its full path equals the exe path. Failing that, it
        /// counts if it is named EvmeRen.exe and sits directly in the install folder. The second
        /// test still matches when the two paths are written differently.
        /// </summary>
        private static bool TargetsThisExe(string target, string exePath)
        {
            // Each test sits in its own try, so a path that GetFullPath cannot parse still gets
            // the file-name and folder test.
            if (string.IsNullOrWhiteSpace(target)) return false;
            try
            {
                if (string.Equals(Path.GetFullPath(target), Path.GetFullPath(exePath),
                        StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            catch { }
            try
            {
                return string.Equals(Path.GetFileName(target), "EvmeRen.exe",
                           StringComparison.OrdinalIgnoreCase)
                    && string.Equals(Path.GetDirectoryName(target)?.TrimEnd('\\'),
                           InstallationRegistrar.InstallDir, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }
    }
}
