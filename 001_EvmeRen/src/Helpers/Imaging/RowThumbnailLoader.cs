using System.Collections.Concurrent;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using EvmeRen.Models;

namespace EvmeRen.Helpers.Imaging;

/// <summary>
/// Fills a row's thumbnail from its stored thumbnail file in the background. A request for a row
/// that already has one, has no file, or is already loading does nothing; the bitmap is set on
/// the UI thread, where the row's change notification repaints whatever shows it.
/// </summary>
public static class RowThumbnailLoader
{
    private const int DecodeWidth = 320;
    private static readonly ConcurrentDictionary<GameData, byte> _inFlight = new();

    public static void Request(GameData? game)
    {
        if (game == null || game.RowThumbnail != null) return;
        string? path = game.RowThumbnailPath;
        if (string.IsNullOrWhiteSpace(path) || !_inFlight.TryAdd(game, 0)) return;
        _ = Task.Run(() =>
        {
            try
            {
                if (!File.Exists(path)) return;
                var bmp = ImageDecodeGate.Run(() =>
                {
                    var b = new BitmapImage();
                    b.BeginInit();
                    b.CacheOption = BitmapCacheOption.OnLoad;
                    b.DecodePixelWidth = DecodeWidth;
                    b.UriSource = new Uri(path, UriKind.Absolute);
                    b.EndInit();
                    b.Freeze();
                    return b;
                });
                Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (game.RowThumbnail == null) game.RowThumbnail = bmp;
                }));
            }
            catch { }
            finally { _inFlight.TryRemove(game, out _); }
        });
    }
}
