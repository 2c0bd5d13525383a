using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using EvmeRen.Helpers.DeepLink;
using EvmeRen.ViewModels.Windows;
using QRCoder;

namespace EvmeRen.Views.Windows
{
    /// <summary>
    /// The donation window over <see cref="DonationWindowViewModel"/>: amount presets, card or
    /// Bitcoin checkout (address with its QR code), and the thank-you screen.
    /// </summary>
    public partial class DonationWindow : Window
    {
        private readonly DonationWindowViewModel _vm;

        public DonationWindow()
        {
            InitializeComponent();
            _vm = new DonationWindowViewModel();
            DataContext = _vm;
            _vm.InfoMessageRequested += ShowInfo;
            _vm.BitcoinMinimumRequested += OnBitcoinMinimum;
            _vm.BrowserOpenRequested += OpenInBrowser;
            _vm.CloseRequested += Close;
            _vm.PropertyChanged += OnViewModelPropertyChanged;
            Closed += (_, _) =>
            {
                _vm.InfoMessageRequested -= ShowInfo;
                _vm.BitcoinMinimumRequested -= OnBitcoinMinimum;
                _vm.BrowserOpenRequested -= OpenInBrowser;
                _vm.CloseRequested -= Close;
                _vm.PropertyChanged -= OnViewModelPropertyChanged;
                _vm.Dispose();
            };
        }

        private void ShowInfo(string message)
        {
            InfoText.Text = message ?? string.Empty;
            InfoText.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void OnBitcoinMinimum() => ShowInfo(_vm.BtcMinimumNote);

        // Card checkout opens in the system browser; only web links are handed on.
        private static void OpenInBrowser(string url)
        {
            if (!EvmeRenUri.IsShareableWebUrl(url)) return;
            try { Process.Start(new ProcessStartInfo(url.Trim()) { UseShellExecute = true }); } catch { }
        }

        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(DonationWindowViewModel.BitcoinUri)) QrImage.Source = BuildQr(_vm.BitcoinUri);
            if (e.PropertyName == nameof(DonationWindowViewModel.CurrentStage)) ShowInfo(string.Empty);
        }

        private static BitmapImage? BuildQr(string? text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            try
            {
                using var generator = new QRCodeGenerator();
                using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
                var png = new PngByteQRCode(data).GetGraphic(8);
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = new MemoryStream(png);
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch { return null; }
        }

        private void CopyAddress_Click(object sender, RoutedEventArgs e)
        {
            try { if (!string.IsNullOrEmpty(_vm.PayAddress)) Clipboard.SetText(_vm.PayAddress); } catch { }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
