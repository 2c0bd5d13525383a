/*
 * Reports whether an image file shows essentially nothing: either no visible pixels, or visible
 * pixels that all share nearly one colour. A thumbnail 32 pixels wide is decoded inside
 * ImageDecodeGate.Run and converted to Bgra32. The min and max of each colour channel are then
 * taken over non-transparent pixels. Results are cached per path and last-write time, and any
 * failure yields false, so an unreadable image is never reported blank.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Windows.Media.Imaging;

namespace EvmeRen.Helpers.Imaging
{
    public static class ImageBlankDetector
    {
        private static readonly ConcurrentDictionary<string, bool> _cache =
            new ConcurrentDictionary<string, bool>();

        //  under this and its a flat field stop using it
        private const int FlatSpreadThreshold = 10;

        // FAST
        private const int SampleDecodeWidth = 32;

        public static bool IsBlank(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                    return false;
                string key;
                try
                {
                    // Including the last-write ticks makes a rewritten file get a fresh result. If
                    // the timestamp cannot be read, the bare path is used as the key.
                    key = path + "|" + File.GetLastWriteTimeUtc(path).Ticks;
                }
                catch { key = path; }

                bool cached;
                if (_cache.TryGetValue(key, out cached))
                    return cached;
                bool blank = ComputeIsBlank(path);

                _cache[key] = blank;
                return blank;
            }
            catch
            {
                return false;
            }
        }

        private static bool ComputeIsBlank(string path)
        {
            try
            {
                BitmapSource sample = Imaging.ImageDecodeGate.Run(delegate
                {
                    try
                    {
                        var bmp = new BitmapImage();
                        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                        {
                            bmp.BeginInit();
                            bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                            // OnLoad reads the whole stream during EndInit, so closing the
                            // FileStream afterwards is fine.
                            bmp.CacheOption = BitmapCacheOption.OnLoad;
                            bmp.DecodePixelWidth = SampleDecodeWidth;
                            bmp.StreamSource = fs;
                            bmp.EndInit();
                        }
                        bmp.Freeze();
                        // Converting to Bgra32 fixes the byte order as blue, green, red, alpha,
                        // which the loop below relies on.
                        var bgra = new FormatConvertedBitmap(bmp, System.Windows.Media.PixelFormats.Bgra32, null, 0);
                        bgra.Freeze();
                        return (BitmapSource)bgra;
                    }
                    catch
                    {
                        return null;
                    }
                });
                if (sample == null)
                    return false;

                int w = sample.PixelWidth, h = sample.PixelHeight;
                if (w <= 0 || h <= 0)
                    return false;
                int stride = w * 4;
                byte[] pixels = new byte[stride * h];
                sample.CopyPixels(pixels, stride, 0);

                // SKIP FULLY TRANSPARENT PIXELS
                byte minB = 255, minG = 255, minR = 255;
                byte maxB = 0, maxG = 0, maxR = 0;
                // Pixels with alpha 0 are skipped. If every pixel is transparent, the mins stay
                // 255 and the maxes stay 0, so max < min marks the image blank. Otherwise, a
                // widest channel spread of 8 (for example red 120 to 128) is 10 or less and counts
                // as blank, while a spread of 11 does not.
                for (int i = 0; i < pixels.Length; i += 4)
                {
                    byte b = pixels[i], g = pixels[i + 1], r = pixels[i + 2], a = pixels[i + 3];
                    if (a == 0)
                        continue;   // fully transparent
                    if (b < minB) minB = b; if (b > maxB) maxB = b;
                    if (g < minG) minG = g; if (g > maxG) maxG = g;
                    if (r < minR) minR = r; if (r > maxR) maxR = r;
                }

                // NO VISIBLE PIXELS AT ALL
                if (maxB < minB || maxG < minG || maxR < minR)
                    return true;

                // WIDEST CHANNEL SPREAD
                int spread = Math.Max(maxB - minB, Math.Max(maxG - minG, maxR - minR));

                // SMALL CHANGES = ARTIFACT -- NOT CONTENT
                return spread <= FlatSpreadThreshold;
            }
            catch
            {
                return false;
            }
        }
    }
}
