using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EvmeRen.Helpers.Imaging;

namespace EvmeRen.Helpers;

public static class RichTextFormatter
{
    /// <summary>
    /// Load plain text or RTF content into a RichTextBox.
    /// </summary>
    public static void LoadRtf(RichTextBox rtb, string? content)
    {
        // Clearing first means both the empty path and a failed RTF load start from a blank
        // document.
        rtb.Document.Blocks.Clear();

        if (string.IsNullOrEmpty(content))
        {
            // An empty document still gets one paragraph so the caret has somewhere to go.
            rtb.Document.Blocks.Add(new Paragraph());
            return;
        }

        try
        {
            using var stream = new MemoryStream(Encoding.UTF8.GetBytes(content));
            var range = new TextRange(rtb.Document.ContentStart, rtb.Document.ContentEnd);
            // Plain text is not valid RTF and throws here; the catch then shows the content as one
            // plain paragraph.
            range.Load(stream, DataFormats.Rtf);
        }
        catch
        {
            // If RTF loading fails, treat as plain text
            rtb.Document.Blocks.Clear();
            // Cleared again because a failed Load may leave partial content behind.
            rtb.Document.Blocks.Add(new Paragraph(new Run(content)));
        }
    }

    /// <summary>
    /// Save the current document content as RTF.
    /// </summary>
    public static string GetRtf(RichTextBox rtb)
    {
        try
        {
            var range = new TextRange(rtb.Document.ContentStart, rtb.Document.ContentEnd);
            using var stream = new MemoryStream();
            range.Save(stream, DataFormats.Rtf);
            // RTF output is ASCII with escapes, so UTF-8 decoding returns it unchanged.
            return Encoding.UTF8.GetString(stream.ToArray());
        }
        catch
        {
            // On failure the plain text is returned, losing formatting but not the words.
            return new TextRange(rtb.Document.ContentStart, rtb.Document.ContentEnd).Text;
        }
    }

    /// <summary>
    /// Get word count from the current document.
    /// </summary>
    public static int CountWords(RichTextBox rtb)
    {
        var text = new TextRange(rtb.Document.ContentStart, rtb.Document.ContentEnd).Text;
        // Only spaces, tabs and line breaks separate words; "one,two" counts as 1, and an empty
        // document counts 0.
        return text.Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries).Length;
    }

    /// <summary>
    /// Insert an image at the current caret position in the RichTextBox.
    /// </summary>
    public static void InsertImage(RichTextBox rtb, string imagePath, int decodePixelWidth = 400, double maxWidth = 500)
    {
        try
        {
            var bmp = GatedBitmap.FromUri(imagePath, decodePixelWidth);
            if (bmp == null) return; // loader found it unreadable
            var image = new Image
            {
                Source = bmp,
                MaxWidth = maxWidth,
                Stretch = Stretch.Uniform,
                Margin = new Thickness(0, 4, 0, 4)
            };
            var container = new InlineUIContainer(image, rtb.CaretPosition);
            // Moving the caret past the image lets the next insert or typing follow it instead of
            // landing before it.
            rtb.CaretPosition = container.ElementEnd;
        }
        catch
        {
            // Image insert failed silently — non-critical UI operation
        }
    }

    /// <summary>
    /// Returns true if the file path has an image extension.
    /// </summary>
    public static bool IsSupportedImagePath(string path)
    {
        // Lowercased so ".PNG" and ".png" both match.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext is ".png" or ".jpg" or ".jpeg" or ".bmp" or ".webp";
    }

    /// <summary>
    /// Save the image currently in the clipboard to a PNG file in the given directory.
    /// Returns the saved file path or null if the clipboard has no image.
    /// </summary>
    public static string? SaveClipboardImageToFile(string destDir)
    {
        try
        {
            if (!Clipboard.ContainsImage()) return null;

            var bmpSource = Clipboard.GetImage();
            if (bmpSource == null) return null;

            if (!Directory.Exists(destDir)) Directory.CreateDirectory(destDir);

            // A GUID name avoids collisions between repeated pastes in the same folder.
            var fileName = $"{Guid.NewGuid()}.png";
            var destPath = Path.Combine(destDir, fileName);

            // The encode runs inside the image decode gate along with other image work.
            ImageDecodeGate.Run(() =>
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bmpSource));
                using var fs = new FileStream(destPath, FileMode.Create);
                encoder.Save(fs);
            });

            return destPath;
        }
        catch
        {
            return null;
        }
    }
}
