using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Social;
using EvmeRen.Models.Social;
using EvmeRen.Services.Core;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Social;

/// <summary>
/// Share cards: any page hands its <see cref="ShareContent"/> to <see cref="RequestShare"/>, the
/// main window opens the share dialog on <see cref="ShareRequested"/>, and the dialog renders the
/// card and copies, saves, opens a site or posts it to Discord through this service.
/// </summary>
public sealed class ShareService
{
    public const int CardWidth = 1200;
    public const int CardHeight = 630;

    /// <summary>Raised for each share; the main window listens and shows the dialog.</summary>
    public event Action<ShareContent>? ShareRequested;

    public void RequestShare(ShareContent content)
    {
        if (content == null) return;
        try { ShareRequested?.Invoke(content); }
        catch (Exception ex) { CrashLogger.Breadcrumb("ShareService.RequestShare (suppressed): " + ex.Message); }
    }

    /// <summary>Draws the card and writes it as a PNG under the data folder's share folder.</summary>
    public ShareCardResult Render(ShareContent content)
    {
        var text = ShareCardText.From(content);
        var accent = (Color)ColorConverter.ConvertFromString(text.AccentHex);
        var card = BuildCard(text, accent, LoadArt(content));
        card.Measure(new Size(CardWidth, CardHeight));
        card.Arrange(new Rect(0, 0, CardWidth, CardHeight));
        card.UpdateLayout();

        var bitmap = new RenderTargetBitmap(CardWidth, CardHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(card);
        bitmap.Freeze();

        var dir = Path.Combine(SettingsService.GetDataFolderPath(), "share");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, $"card_{DateTime.UtcNow:yyyyMMdd_HHmmss_fff}.png");
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (var fs = File.Create(path)) encoder.Save(fs);
        return new ShareCardResult { PngPath = path, Image = bitmap };
    }

    public bool CopyImage(BitmapSource? image) => ImageClipboard.CopyImage(image);

    /// <summary>Copies the card into Pictures; the saved path, or null.</summary>
    public string? SaveImage(string? pngPath) => ShareImageSaver.SaveToPictures(pngPath);

    public void Reveal(string? path) => ShareImageSaver.RevealInExplorer(path);

    /// <summary>Puts the card on the clipboard (to paste into the post) and opens the site's
    /// compose page with the caption; Discord, which has no compose page, opens the app.</summary>
    public void OpenPlatform(SharePlatform platform, BitmapSource? image, string? caption)
    {
        CopyImage(image);
        var url = SharePlatformUrlBuilder.BuildComposeUrl(platform, caption ?? string.Empty)
                  ?? (platform == SharePlatform.Discord ? "discord://" : null);
        if (url == null) return;
        try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
        catch (Exception ex) { CrashLogger.Breadcrumb("ShareService.OpenPlatform (suppressed): " + ex.Message); }
    }

    /// <summary>Posts the card with its caption to the community Discord through the program's
    /// server. False when the service is missing, the image can't be read or the post is refused.</summary>
    public async Task<bool> ShareToDiscordAsync(string? pngPath, string? caption, string kind)
    {
        var client = App.Services?.GetService<OverlayBroadcastClient>();
        if (client == null || string.IsNullOrWhiteSpace(pngPath) || !File.Exists(pngPath)) return false;
        try
        {
            var image = Convert.ToBase64String(await File.ReadAllBytesAsync(pngPath).ConfigureAwait(false));
            var result = await client.BroadcastAsync("bragging", caption ?? string.Empty, string.Empty, image,
                default, (kind ?? string.Empty).ToLowerInvariant()).ConfigureAwait(false);
            return result.Posted;
        }
        catch { return false; }
    }

    private static ImageSource? LoadArt(ShareContent content)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(content.ImagePath) && File.Exists(content.ImagePath))
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(content.ImagePath, UriKind.Absolute);
                bmp.DecodePixelWidth = 520;
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
            if (!string.IsNullOrWhiteSpace(content.IconKey))
                return Application.Current?.TryFindResource(content.IconKey) as ImageSource;
        }
        catch { /* the card goes out without art */ }
        return null;
    }

    private static FrameworkElement BuildCard(ShareCardText text, Color accent, ImageSource? art)
    {
        var root = new Grid
        {
            Width = CardWidth,
            Height = CardHeight,
            Background = new LinearGradientBrush(Color.FromRgb(0x12, 0x14, 0x18), Color.FromRgb(0x1E, 0x22, 0x2A), 45),
        };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        root.Children.Add(new Border { Width = 14, HorizontalAlignment = HorizontalAlignment.Left, Background = new SolidColorBrush(accent) });

        var body = new StackPanel { Margin = new Thickness(72, 64, 48, 48) };
        body.Children.Add(Line(text.Banner, 26, new SolidColorBrush(accent), FontWeights.Bold));
        body.Children.Add(Line(text.Title, 64, Brushes.White, FontWeights.Bold, new Thickness(0, 18, 0, 0)));
        if (text.Subtitle.Length > 0)
            body.Children.Add(Line(text.Subtitle, 30, new SolidColorBrush(Color.FromRgb(0xB8, 0xC0, 0xCC)), FontWeights.Normal, new Thickness(0, 12, 0, 0)));
        var stats = new WrapPanel { Margin = new Thickness(0, 36, 0, 0) };
        foreach (var s in text.Stats)
        {
            var cell = new StackPanel { Margin = new Thickness(0, 0, 48, 16) };
            cell.Children.Add(Line(s.Label, 18, new SolidColorBrush(Color.FromRgb(0x8A, 0x93, 0xA0)), FontWeights.SemiBold));
            cell.Children.Add(Line(s.Value, 32, Brushes.White, FontWeights.Bold));
            stats.Children.Add(cell);
        }
        body.Children.Add(stats);
        root.Children.Add(body);

        var footer = Line(text.Footer, 22, new SolidColorBrush(Color.FromRgb(0x8A, 0x93, 0xA0)), FontWeights.SemiBold, new Thickness(72, 0, 0, 36));
        footer.VerticalAlignment = VerticalAlignment.Bottom;
        root.Children.Add(footer);

        if (art != null)
        {
            var image = new Image { Source = art, Width = 420, Height = 420, Stretch = Stretch.UniformToFill, Margin = new Thickness(0, 0, 72, 0), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(image, 1);
            root.Children.Add(image);
        }
        return root;
    }

    private static TextBlock Line(string text, double size, Brush brush, FontWeight weight, Thickness margin = default) => new()
    {
        Text = text,
        FontSize = size,
        Foreground = brush,
        FontWeight = weight,
        Margin = margin,
        TextWrapping = TextWrapping.Wrap,
        TextTrimming = TextTrimming.CharacterEllipsis,
        MaxHeight = size * 2.6,
    };
}
