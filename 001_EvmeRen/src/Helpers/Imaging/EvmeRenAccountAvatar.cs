using System;
using System.IO;
using System.Windows.Media;
using EvmeRen.Services.Core;
using EvmeRen.Services.Profile;

namespace EvmeRen.Helpers.Imaging;

/// <summary>
/// The signed-in account's own avatar, read from the local avatar cache
/// (<see cref="AvatarUploadService.LocalCachePathFor"/>) and kept in memory until
/// <see cref="Invalidate"/>, which also tells every avatar on screen to repaint.
/// </summary>
public static class EvmeRenAccountAvatar
{
    private static readonly object _gate = new();
    private static ImageSource? _image;
    private static long? _loadedFor;
    private static bool _loaded;

    public static event EventHandler? Changed;

    /// <summary>The avatar of the current account, or null when signed out or nothing is cached.</summary>
    public static ImageSource? Image
    {
        get
        {
            long? userId = SettingsService.GetCurrentAccountUserId();
            lock (_gate)
            {
                if (_loaded && _loadedFor == userId) return _image;
                _image = null;
                if (userId.HasValue)
                {
                    string path = AvatarUploadService.LocalCachePathFor(userId.Value);
                    if (File.Exists(path)) _image = GatedBitmap.FromFile(path, 256);
                }
                _loadedFor = userId;
                _loaded = true;
                return _image;
            }
        }
    }

    public static void Invalidate()
    {
        lock (_gate)
        {
            _image = null;
            _loaded = false;
        }
        Changed?.Invoke(null, EventArgs.Empty);
    }
}
