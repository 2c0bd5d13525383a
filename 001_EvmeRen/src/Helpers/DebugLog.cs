using System.IO;
using System.Text;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Developer-only debug log.
    ///
    ///   1. It writes ONLY when the developer's project file and debug folder are present. On any
    ///      other machine every call to <see cref="WriteToDebugFiles"/> is a silent no-op.
    ///   2. Content is appended to the target file.
    ///   3. Fully wrapped in try/catch — a user never sees a dialog or an exception from here.
    /// </summary>
    public static class DebugLog
    {
        public const string DebugFilesDir = @"P:\Windsurf Projects\DEBUG FILES";

        // The dev marker, evaluated once.
        private const string DevProjectFile = @"P:\Windsurf Projects\EvmeRen\EvmeRen.csproj";

        /// <summary>
        /// -1 means not yet checked, 0 means not a dev machine, and 1 means a dev machine. A race
        /// can only repeat the same file check, so it is harmless.
        /// </summary>
        private static int _isDev = -1;
        public static bool IsDevMachine
        {
            get
            {
                if (_isDev >= 0) return _isDev == 1;
                bool d = false;
                try
                {
                    // The result is cached for the life of the process. Creating the folder later
                    // does not turn on logging until a restart.
                    d = File.Exists(DevProjectFile) && Directory.Exists(DebugFilesDir);
                }
                catch { d = false; }
                _isDev = d ? 1 : 0;
                return d;
            }
        }

        // Serializes writes so concurrent callers don't interleave lines.
        private static readonly object _gate = new object();

        /// <summary>Append content to a file in the debug folder. No-op off the dev machine.</summary>
        public static void WriteToDebugFiles(string fileName, string content)
        {
            try
            {
                if (string.IsNullOrEmpty(fileName)) return;
                if (!IsDevMachine) return;

                string full = Path.Combine(DebugFilesDir, fileName);
                Write(full, content);
            }
            catch { /* logging must never affect the app */ }
        }

        /// <summary>
        /// Append content to a full path, creating the folder if needed. Fully try/caught.
        /// A failed open is retried briefly.
        /// </summary>
        public static void Write(string fullPath, string content)
        {
            try
            {
                // Empty content is skipped, so no empty files are created.
                if (string.IsNullOrEmpty(fullPath) || string.IsNullOrEmpty(content)) return;
                // The lock also covers the retry sleeps, so one failing file can hold up other
                // writers for up to about 90 ms.
                lock (_gate)
                {
                    try { string d = Path.GetDirectoryName(fullPath); if (!string.IsNullOrEmpty(d) && !Directory.Exists(d)) Directory.CreateDirectory(d); } catch { }

                    // Up to 3 attempts, 30ms apart.
                    for (int attempt = 0; attempt < 3; attempt++)
                    {
                        try
                        {
                            using FileStream fs = new FileStream(fullPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                            using StreamWriter sw = new StreamWriter(fs, new UTF8Encoding(false));
                            sw.Write(content); sw.Flush();
                            return;
                        }
                        catch
                        {
                            // After the third failed attempt the content is dropped without any
                            // report.
                            try { System.Threading.Thread.Sleep(30); } catch { }
                        }
                    }
                }
            }
            catch { /* never affect the app */ }
        }
    }
}
