using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Core;
using EvmeRen.ViewModels.Pages;

namespace EvmeRen.Helpers.Rig
{
    /// <summary>
    /// Draws the shareable PC card from the My Rig view model (title, Rig Score, CPU, GPU, RAM,
    /// storage, display, rank, the photo when there is one) as a PNG, and puts that PNG on the
    /// clipboard, in the Pictures folder and in the app's own image folder. Dark card, green accent.
    /// </summary>
    public static class RigShareCardRenderer
    {
        private const double CardW = 560;
        private const string Accent = "#00C853";

        /// <summary>The card as PNG bytes, or null when it can't be drawn. Runs on the UI thread.</summary>
        public static byte[]? Render(MyRigViewModel vm)
        {
            if (vm == null) return null;
            try
            {
                var card = BuildCard(vm);
                card.Measure(new Size(CardW, double.PositiveInfinity));
                double h = Math.Ceiling(Math.Max(200, card.DesiredSize.Height));
                card.Arrange(new Rect(0, 0, CardW, h));
                card.UpdateLayout();

                var target = new RenderTargetBitmap((int)CardW, (int)h, 96, 96, PixelFormats.Pbgra32);
                target.Render(card);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(target));
                using var ms = new MemoryStream();
                encoder.Save(ms);
                return ms.ToArray();
            }
            catch { return null; }
        }

        /// <summary>Puts the card on the clipboard as an image; false when the clipboard refuses.</summary>
        public static bool CopyToClipboard(byte[] png)
        {
            try
            {
                var img = Decode(png);
                if (img == null) return false;
                Clipboard.SetImage(img);
                return true;
            }
            catch { return false; }
        }

        /// <summary>Saves the card into Pictures\EvmeRen; the file's path, or null on failure.</summary>
        public static string? Save(byte[] png, DateTime stamp)
            => WriteCard(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "EvmeRen"), png, stamp);

        /// <summary>Saves the card into the data folder's img\png; the file's path, or null on failure.</summary>
        public static string? SaveToApp(byte[] png, DateTime stamp)
            => WriteCard(Path.Combine(SettingsService.GetDataFolderPath(), "img", "png"), png, stamp);

        private static string? WriteCard(string folder, byte[] png, DateTime stamp)
        {
            try
            {
                if (png == null || png.Length == 0 || string.IsNullOrWhiteSpace(folder)) return null;
                Directory.CreateDirectory(folder);
                var path = Path.Combine(folder, "pc-card-" + stamp.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".png");
                File.WriteAllBytes(path, png);
                return path;
            }
            catch { return null; }
        }

        private static BitmapSource? Decode(byte[] png)
        {
            if (png == null || png.Length == 0) return null;
            using var ms = new MemoryStream(png);
            var img = new BitmapImage();
            img.BeginInit();
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.StreamSource = ms;
            img.EndInit();
            img.Freeze();
            return img;
        }

        private static Border BuildCard(MyRigViewModel vm)
        {
            var body = new StackPanel { Margin = new Thickness(30, 26, 30, 24) };
            body.Children.Add(Text(vm.RigTitle.ToUpperInvariant(), 22, FontWeights.Bold, "#FFFFFF"));

            var score = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 16) };
            score.Children.Add(Text(LocalizationManager.Tr("RIG SCORE"), 12, FontWeights.SemiBold, "#8A8A8A", new Thickness(0, 8, 10, 0)));
            score.Children.Add(Text(vm.RigScore, 28, FontWeights.Bold, Accent));
            if (!string.IsNullOrEmpty(vm.PcRankDisplay))
                score.Children.Add(Text(vm.PcRankDisplay, 14, FontWeights.SemiBold, "#FFD24A", new Thickness(14, 10, 0, 0)));
            body.Children.Add(score);

            if (vm.PhotoSource != null)
                body.Children.Add(new Image { Source = vm.PhotoSource, Stretch = Stretch.UniformToFill, Height = 220, Margin = new Thickness(0, 0, 0, 16) });

            body.Children.Add(Row("CPU", vm.CpuName, vm.CpuTopology));
            body.Children.Add(Row("GPU", vm.GpuName, vm.GpuVram));
            body.Children.Add(Row("RAM", vm.RamSummary, vm.RamSpeed));
            body.Children.Add(Row(LocalizationManager.Tr("Storage"), vm.StorageTotal, vm.DriveCount));
            body.Children.Add(Row(LocalizationManager.Tr("Display"), vm.Display, ""));
            body.Children.Add(Row("OS", vm.Windows, ""));

            body.Children.Add(new Border { Height = 1, Background = Brush("#242424"), Margin = new Thickness(0, 14, 0, 10) });
            body.Children.Add(Text("EVMEREN", 11, FontWeights.SemiBold, "#5A5A5A"));

            return new Border
            {
                Width = CardW,
                Background = new LinearGradientBrush(Color("#171717"), Color("#0A0A0A"), new Point(0, 0), new Point(0, 1)),
                BorderBrush = Brush(Accent),
                BorderThickness = new Thickness(0, 6, 0, 0),
                Child = body
            };
        }

        private static UIElement Row(string label, string value, string detail)
        {
            var grid = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.Children.Add(Text(label.ToUpperInvariant(), 11, FontWeights.SemiBold, "#8A8A8A", new Thickness(0, 2, 0, 0)));
            var text = string.IsNullOrWhiteSpace(detail) || detail == "—" ? value : value + "  ·  " + detail;
            var v = Text(text, 14, FontWeights.Normal, "#EDEDED");
            Grid.SetColumn(v, 1);
            grid.Children.Add(v);
            return grid;
        }

        private static TextBlock Text(string text, double size, FontWeight weight, string hex, Thickness? margin = null)
            => new TextBlock
            {
                Text = text ?? string.Empty,
                FontSize = size,
                FontWeight = weight,
                Foreground = Brush(hex),
                TextWrapping = TextWrapping.Wrap,
                Margin = margin ?? new Thickness(0)
            };

        private static Color Color(string hex) => (Color)ColorConverter.ConvertFromString(hex);

        private static SolidColorBrush Brush(string hex) => new(Color(hex));
    }
}
