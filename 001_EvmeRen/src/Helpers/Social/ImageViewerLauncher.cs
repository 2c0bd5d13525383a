/*
 * Shows a local image file in a maximised, borderless in-app window, and hands the path to the
 * operating system's default handler whenever that isn't possible. Open checks the path, moves
 * onto the WPF application dispatcher and calls ShowLightbox there. Each stage is wrapped so that
 * any exception ends in OpenWithShell and never reaches the caller. ShowLightbox decodes the file
 * through MessageImageLoader and builds the window in code; the window closes on a left click or
 * on Escape.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using EvmeRen.Helpers.Imaging;

namespace EvmeRen.Helpers.Social;

/// <summary>
/// Opens saved chat images without leaving the app. Uses a borderless WPF
/// lightbox (full screen, click anywhere or Escape to close) and falls back to
/// the shell viewer when the file is missing, there is no UI dispatcher, or the
/// bitmap can’t be decoded or shown.
/// </summary>
public static class ImageViewerLauncher
{
    public static void Open(string? localPath)
    {
        // A null or blank path does nothing at all, not even the shell fallback.
        if (string.IsNullOrWhiteSpace(localPath)) return;

        try
        {
            // A path that doesn't exist skips decoding and goes straight to the shell as it is.
            if (!File.Exists(localPath))
            {
                OpenWithShell(localPath);
                return;
            }

            // Without a current Application there is no dispatcher to build a window on.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                OpenWithShell(localPath);
                return;
            }

            // Invoke runs synchronously on the UI thread, so the window is built on the thread
            // that owns WPF objects even when Open is called from a worker; a failure inside the
            // lightbox falls back to the shell on that thread.
            dispatcher.Invoke(() =>
            {
                try { ShowLightbox(localPath); }
                catch { OpenWithShell(localPath); }
            });
        }
        catch
        {
            OpenWithShell(localPath);
        }
    }

    private static void ShowLightbox(string localPath)
    {
        // A null result means the file couldn't be decoded, and that case also goes to the shell
        // viewer.
        var bitmap = MessageImageLoader.LoadFromFile(localPath);
        if (bitmap == null)
        {
            OpenWithShell(localPath);
            return;
        }

        var image = new Image
        {
            Source = bitmap,
            Stretch = Stretch.Uniform,
            Margin = new Thickness(28),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        // An alpha of 242 out of 255 gives a near-opaque dark backdrop; because the window allows
        // transparency, whatever lies behind shows faintly through.
        var root = new Grid
        {
            Background = new SolidColorBrush(Color.FromArgb(242, 8, 8, 8))
        };
        root.Children.Add(image);

        var win = new Window
        {
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            WindowState = WindowState.Maximized,
            ShowInTaskbar = false,
            Title = "EvmeRen Photo",
            Content = root
        };

        var owner = Application.Current?.MainWindow;
        // WPF throws when Owner is set to a window that has not been shown, so the assignment is
        // guarded and the lightbox simply stays unowned.
        if (owner != null && !ReferenceEquals(owner, win))
        {
            try { win.Owner = owner; } catch { /* ignore */ }
        }

        // A click on the image bubbles up to the Grid, so a left click anywhere in the window
        // closes the lightbox.
        root.MouseLeftButtonDown += (_, _) =>
        {
            try { win.Close(); } catch { /* ignore */ }
        };
        win.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                try { win.Close(); } catch { /* ignore */ }
            }
        };

        // Show is non-modal, so Open returns while the lightbox stays up.
        win.Show();
    }

    private static void OpenWithShell(string localPath)
    {
        try
        {
            // UseShellExecute lets the operating system pick the registered viewer for the file
            // type; a failed launch is swallowed and leaves nothing open.
            Process.Start(new ProcessStartInfo(localPath) { UseShellExecute = true });
        }
        catch
        {
            // Best-effort only.
        }
    }
}
