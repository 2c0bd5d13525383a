using System;
using System.IO;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Where the embedded browsers keep their profile (cookies, cache): one shared folder under
    /// the user's local app data, or a separate one per sign-in flow so their sessions stay apart.
    /// </summary>
    public static class WebView2DataFolder
    {
        public static string GetPath(string? scope = null)
        {
            string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(root)) root = Path.GetTempPath();
            string path = Path.Combine(root, "EvmeRen", "WebView2");
            if (!string.IsNullOrWhiteSpace(scope))
            {
                foreach (char c in Path.GetInvalidFileNameChars()) scope = scope.Replace(c, '_');
                path = Path.Combine(path, scope.Trim());
            }
            try { Directory.CreateDirectory(path); } catch { }
            return path;
        }
    }
}
