/*
 * Loads an image for a direct-message draft from a file picker or the clipboard, checks its byte
 * size, reads its pixel size and passes bytes, extension, width and height to the conversation's
 * AttachImage. Both public attach methods do their work synchronously and return an already
 * completed Task. Failures are logged as breadcrumbs or swallowed, so nothing is attached. The
 * clipboard is tried in a fixed order: a bitmap first, then the first supported path in a file
 * drop list, then text naming an existing supported file. ClipboardHasImage checks the same
 * sources without reading any file contents.
 */
using System.IO;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Media.Imaging;
using EvmeRen.ViewModels.Social;

namespace EvmeRen.Helpers.Social;

/// <summary>Attach images from the file picker or clipboard into a DM draft (does not auto-send).</summary>
public static class DmImageComposer
{
    /// <summary>
    /// 20 MiB, that is 20,971,520 bytes; the same cap applies to read files and to PNGs encoded
    /// from clipboard bitmaps.
    /// </summary>
    private const long MaxImageBytes = 20 * 1024 * 1024;

    public static Task PickAndSendAsync(ConversationViewModel? convo)
    {
        // A null conversation or one with CanAttachImage false returns before any dialog is shown.
        if (convo is not { CanAttachImage: true }) return Task.CompletedTask;
        try
        {
            OpenFileDialog dialog = new()
            {
                Title = Localization.LocalizationManager.Tr("Send a photo"),
                Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.webp;*.gif",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            };
            // ShowDialog returns a nullable bool; cancelling gives false, so nothing is attached.
            if (dialog.ShowDialog() != true) return Task.CompletedTask;
            if (TryReadImageFile(dialog.FileName, out byte[] bytes, out string ext, out int w, out int h))
                convo.AttachImage(bytes, ext, w, h);
        }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb("DmImageComposer.Pick (suppressed): " + ex.Message);
        }
        return Task.CompletedTask;
    }

    public static bool ClipboardHasImage()
    {
        try
        {
            // Returns true as soon as any source the paste path looks at seems usable; clipboard
            // errors fall through to false.
            if (Clipboard.ContainsImage()) return true;
            if (Clipboard.ContainsFileDropList())
            {
                System.Collections.Specialized.StringCollection? files = Clipboard.GetFileDropList();
                if (files != null)
                {
                    foreach (string? path in files)
                        if (path != null && RichTextFormatter.IsSupportedImagePath(path)) return true;
                }
            }
            if (Clipboard.ContainsText())
            {
                string? text = Clipboard.GetText();
                if (!string.IsNullOrEmpty(text) && File.Exists(text)
                    && RichTextFormatter.IsSupportedImagePath(text)) return true;
            }
        }
        catch { }
        return false;
    }

    /// <summary>Attach from the system clipboard. Does not auto-send.</summary>
    public static Task PasteAndSendAsync(ConversationViewModel? convo)
    {
        if (convo is not { CanAttachImage: true }) return Task.CompletedTask;
        try
        {
            // A raw clipboard bitmap is preferred and re-encoded as PNG; if encoding fails or
            // exceeds the cap, the file sources below are still tried.
            if (Clipboard.ContainsImage())
            {
                BitmapSource? src = Clipboard.GetImage();
                if (src != null && TryEncodeBitmap(src, out byte[] pngBytes, out int pw, out int ph))
                {
                    convo.AttachImage(pngBytes, "png", pw, ph);
                    return Task.CompletedTask;
                }
            }

            string? path = null;
            if (Clipboard.ContainsFileDropList())
            {
                System.Collections.Specialized.StringCollection? files = Clipboard.GetFileDropList();
                if (files != null)
                {
                    foreach (string? f in files)
                    {
                        // Only the first supported path in the drop list is used.
                        if (f != null && RichTextFormatter.IsSupportedImagePath(f)) { path = f; break; }
                    }
                }
            }
            // Text is considered only when the drop list gave no path, and it must be the path of
            // an existing file.
            if (path == null && Clipboard.ContainsText())
            {
                string? text = Clipboard.GetText();
                if (!string.IsNullOrEmpty(text) && File.Exists(text)
                    && RichTextFormatter.IsSupportedImagePath(text))
                    path = text;
            }

            if (path != null && TryReadImageFile(path, out byte[] bytes, out string ext, out int w, out int h))
                convo.AttachImage(bytes, ext, w, h);
        }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb("DmImageComposer.Paste (suppressed): " + ex.Message);
        }
        return Task.CompletedTask;
    }

    private static bool TryReadImageFile(string path, out byte[] bytes, out string ext, out int w, out int h)
    {
        // Outputs get defaults first, so every false return leaves empty bytes, "png" and 0 by 0.
        bytes = Array.Empty<byte>();
        ext = "png";
        w = 0; h = 0;
        try
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
            byte[] raw = File.ReadAllBytes(path);
            // Empty files and files over the cap are rejected before any decoding.
            if (raw.Length == 0 || raw.Length > MaxImageBytes) return false;
            bytes = raw;
            // The extension comes from the file name, not its contents: "Photo.JPG" gives "jpg",
            // and a name without an extension falls back to "png".
            string lower = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
            ext = string.IsNullOrEmpty(lower) ? "png" : lower;
            int pw = 0, ph = 0;
            Imaging.ImageDecodeGate.Run(() =>
            {
                using MemoryStream ms = new(raw);
                // OnLoad decodes while the stream is still open, before the using block disposes
                // it.
                BitmapFrame frame = BitmapFrame.Create(ms, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                pw = frame.PixelWidth;
                ph = frame.PixelHeight;
            });
            // The sizes are written inside the lambda and copied out here.
            w = pw; h = ph;
            return true;
        }
        catch { return false; }
    }

    private static bool TryEncodeBitmap(BitmapSource src, out byte[] bytes, out int w, out int h)
    {
        bytes = Array.Empty<byte>();
        w = 0; h = 0;
        try
        {
            // Pixel size is read from the source before encoding, not from the PNG.
            int pw = src.PixelWidth;
            int ph = src.PixelHeight;
            byte[]? outBytes = null;
            Imaging.ImageDecodeGate.Run(() =>
            {
                PngBitmapEncoder encoder = new();
                // A single-frame PNG wrapping the clipboard bitmap.
                encoder.Frames.Add(BitmapFrame.Create(src));
                using MemoryStream ms = new();
                encoder.Save(ms);
                outBytes = ms.ToArray();
            });
            // The encoded result must be non-empty and within the same cap as file reads.
            if (outBytes == null || outBytes.Length == 0 || outBytes.Length > MaxImageBytes)
                return false;
            bytes = outBytes;
            w = pw;
            h = ph;
            return true;
        }
        catch { return false; }
    }
}
