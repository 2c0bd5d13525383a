using System.IO;
using System.Reflection;
using EvmeRen.Services.Core;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// The looping background video that celebration overlays play behind their cards. It ships as an
    /// embedded resource and is written once to the data folder, since a MediaElement plays files only.
    /// An empty path means the asset is not available; callers then collapse the video layer.
    /// </summary>
    public static class VideoBackgroundAsset
    {
        private const string FileName = "background-video.mp4";

        private static readonly object _lock = new();

        public static string EnsureExtracted()
        {
            lock (_lock)
            {
                try
                {
                    string? exeDir = System.AppDomain.CurrentDomain.BaseDirectory;
                    if (!string.IsNullOrWhiteSpace(exeDir) && File.Exists(Path.Combine(exeDir, FileName)))
                        return Path.Combine(exeDir, FileName);

                    string dataDir = SettingsService.GetGlobalDataFolderPath();
                    string target = Path.Combine(dataDir, FileName);
                    if (File.Exists(target)) return target;

                    using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(FileName);
                    if (stream == null) return string.Empty;
                    Directory.CreateDirectory(dataDir);
                    using (var file = File.Create(target))
                        stream.CopyTo(file);
                    return target;
                }
                catch
                {
                    return string.Empty;
                }
            }
        }
    }
}
