using System;
using System.IO;
using System.Resources;
using System.Windows;

namespace EvmeRen.Services.Core;

/// <summary>
/// Hands Windows a Blended-alpha copy of the app logo for toast notifications.
///
/// The PNG is copied out of the application's pack resources to
/// <c>data/img/png/ssbuttonlogo_blended.png</c> next to the executable, and toasts
/// reference that file directly by path.
///
/// The cached path is kept for the whole session; the file is never deleted here.
/// </summary>
public static class ToastImageProvider
{
    private static readonly object _logoLock = new object();
    private static string _cachedLogoPath;

    /// <summary>
    /// Returns an absolute path to a Blended-alpha PNG of the app logo on disk.
    /// Extracts the bytes from WPF's pack-URI resources and caches them
    /// to <c>data/img/png/ssbuttonlogo_blended.png</c> on first call. Returns null on any
    /// failure — caller is expected to <c>AddAppLogoOverride</c> only when non-null.
    /// </summary>
    public static string EnsureBlendedLogoOnDisk()
    {
        try
        {
            lock (_logoLock)
            {
                if (!string.IsNullOrEmpty(_cachedLogoPath) && File.Exists(_cachedLogoPath))
                    return _cachedLogoPath;

                string dataPath = System.IO.Path.Combine(AppContext.BaseDirectory, "data", "img", "png");
                Directory.CreateDirectory(dataPath);

                string cachePath = System.IO.Path.Combine(dataPath, "ssbuttonlogo_blended.png");
                if (!File.Exists(cachePath))
                {
                    // Copy the logo out of the application's pack resources.
                    var info = Application.GetResourceStream(new Uri("pack://application:,,,/img/ssbuttonlogo_blended.png"));
                    if (info?.Stream == null)
                        return null;

                    using (var src = info.Stream)
                    using (var dst = File.Create(cachePath))
                        src.CopyTo(dst);
                }

                _cachedLogoPath = File.Exists(cachePath) ? cachePath : null;
                return _cachedLogoPath;
            }
        }
        catch
        {
            return null;
        }
    }
}
