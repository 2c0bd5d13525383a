using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EvmeRen.Helpers.Rig
{
    /// <summary>
    /// Turns the rig photo a quarter turn and writes the result as a new managed PNG (the source
    /// stays untouched; <see cref="RigPhotoPreferences.SetPhotoPath"/> removes it once replaced).
    /// </summary>
    public static class RigPhotoRotator
    {
        /// <summary>The rotated copy's path, or null when the photo can't be read or written.</summary>
        public static string? Rotate(string path, bool clockwise)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
                var source = new BitmapImage();
                using (var fs = File.OpenRead(path))
                {
                    source.BeginInit();
                    source.CacheOption = BitmapCacheOption.OnLoad;
                    source.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                    source.StreamSource = fs;
                    source.EndInit();
                }
                source.Freeze();

                var rotated = new TransformedBitmap(source, new RotateTransform(clockwise ? 90 : -90));
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(rotated));
                var dest = RigPhotoPreferences.NewManagedPath(".png");
                using (var output = new FileStream(dest, FileMode.CreateNew, FileAccess.Write))
                    encoder.Save(output);
                return dest;
            }
            catch { return null; }
        }
    }
}
