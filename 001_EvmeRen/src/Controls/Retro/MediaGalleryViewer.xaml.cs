/*
 * Shows a game's media files as a strip of thumbnails, plus a fullscreen overlay that views one
 * file at a time. SetMedia rebuilds the item list, keeping only paths that exist on disk, and
 * makes one clickable thumbnail per item; a click opens the overlay at that item's index.
 * Navigation, zoom, pixel-perfect toggling and drag panning all share _currentIndex, _zoomLevel
 * and _pixelPerfect, and all of them write to the same ImageScale transform. Opening the overlay
 * resets zoom and the mode. Moving to another image applies the current mode's scaling again,
 * which drops any manual zoom.
 */
using System.IO;
namespace EvmeRen.Controls.Retro;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Models.Retro;

public partial class MediaGalleryViewer : UserControl
{
    private readonly List<GalleryItem> _items = [];
    private int _currentIndex;
    private bool _pixelPerfect;
    private double _zoomLevel = 1.0;
    private Point _dragStart;
    private bool _isDragging;

    public MediaGalleryViewer()
    {
        InitializeComponent();
        // The label is refreshed here only while the overlay is visible, because OpenFullscreen
        // refreshes it on every open anyway.
        EvmeRen.Helpers.Localization.LocalizationRefresh.OnLanguageChanged(this, () =>
        {
            if (FullscreenOverlay.Visibility == Visibility.Visible)
                UpdatePixelPerfectLabel();
        });
    }

    public void SetMedia(RetroMediaSet? media)
    {
        // Both collections are cleared before the null check, so passing null leaves an empty
        // gallery.
        _items.Clear();
        ThumbPanel.Children.Clear();

        if (media == null) return;

        AddItem("Box Front", media.BoxFront);
        AddItem("Box Back", media.BoxBack);
        AddItem("Box Spine", media.BoxSpine);
        AddItem("Box 3D", media.Box3DRender);
        AddItem("Cartridge", media.Cartridge);
        AddItem("Disc", media.Disc);
        AddItem("Clear Logo", media.ClearLogo);
        AddItem("Title Snap", media.TitleSnap);
        AddItem("Gameplay Snap", media.GameplaySnap);
        AddItem("Fanart", media.Fanart);
        AddItem("Marquee", media.Marquee);
        AddItem("Banner", media.BannerWide);
        // Screenshot labels follow their position in the source list, not in the gallery: if the
        // first screenshot file is missing, the first screenshot thumbnail reads "Screenshot 2".
        if (media.Screenshots != null)
            for (var i = 0; i < media.Screenshots.Count; i++)
                AddItem($"Screenshot {i + 1}", media.Screenshots[i]);

        for (var i = 0; i < _items.Count; i++)
        {
            var index = i;
            var thumb = CreateThumbnail(_items[i], index);
            ThumbPanel.Children.Add(thumb);
        }
    }

    private void AddItem(string label, string? path)
    {
        // Empty paths and files absent when the media is loaded are dropped, so the indices in
        // _items and the thumbnail order cover only these entries.
        if (!string.IsNullOrEmpty(path) && File.Exists(path))
            _items.Add(new GalleryItem { Label = label, FilePath = path });
    }

    private Border CreateThumbnail(GalleryItem item, int index)
    {
        var container = new Border();
        container.Style = (Style)FindResource("ThumbBorderStyle");
        var img = new Image
        {
            Stretch = System.Windows.Media.Stretch.Uniform,
            Source = GatedBitmap.FromUri(item.FilePath, 120),
        };
        container.Child = img;

        var tooltip = new ToolTip
        {
            Content = item.Label,
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1A1A1A")),
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#AAAAAA")),
            BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2A2A2A")),
        };
        container.ToolTip = tooltip;

        // The index is captured when the thumbnail is built; it stays valid because SetMedia
        // rebuilds every thumbnail whenever _items changes.
        container.MouseLeftButtonDown += (s, e) => OpenFullscreen(index);
        container.MouseEnter += (s, e) => container.BorderBrush =
            new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00C853"));
        container.MouseLeave += (s, e) => container.BorderBrush =
            new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2A2A2A"));

        return container;
    }

    public void OpenFullscreen(int index)
    {
        if (_items.Count == 0) return;
        // Out-of-range indices are pulled into range: 7 with five items opens item 4, and -1 opens
        // item 0.
        _currentIndex = Math.Clamp(index, 0, _items.Count - 1);
        _zoomLevel = 1.0;
        _pixelPerfect = false;
        UpdatePixelPerfectLabel();
        ShowFullscreenImage();
        FullscreenOverlay.Visibility = Visibility.Visible;
        // Focus moves to the overlay so that key presses reach it.
        FullscreenOverlay.Focus();
    }

    public void CloseFullscreen()
    {
        FullscreenOverlay.Visibility = Visibility.Collapsed;
    }

    private void ShowFullscreenImage()
    {
        if (_currentIndex < 0 || _currentIndex >= _items.Count) return;
        var item = _items[_currentIndex];
        var bmp = GatedBitmap.FromUri(item.FilePath);
        if (bmp != null)
        {
            FullscreenImage.Source = bmp;
            if (_pixelPerfect)
                ApplyPixelPerfectScaling(bmp);
            else
                ApplyFitScaling();
        }
        else FullscreenImage.Source = null;
        ImageTitle.Text = item.Label;
        ImageCounter.Text = $"{_currentIndex + 1} / {_items.Count}";
    }

    private void ApplyPixelPerfectScaling(BitmapImage bmp)
    {
        FullscreenImage.Stretch = System.Windows.Media.Stretch.None;
        RenderOptions.SetBitmapScalingMode(FullscreenImage, System.Windows.Media.BitmapScalingMode.NearestNeighbor);
        // The scale is the largest whole factor that keeps the image within 85% of the primary
        // screen's height, and never less than 1. On a 1080-pixel screen, a 224-pixel-high image
        // gets 918 / 224 = 4.09, so the scale is 4. Whole factors together with nearest-neighbour
        // sampling make every source pixel the same size on screen.
        var screenH = SystemParameters.PrimaryScreenHeight * 0.85;
        var scale = Math.Max(1, (int)(screenH / bmp.PixelHeight));
        ImageScale.ScaleX = scale;
        ImageScale.ScaleY = scale;
        // Storing the factor means the next ZoomIn or ZoomOut starts from it rather than from 1.
        _zoomLevel = scale;
    }

    private void ApplyFitScaling()
    {
        FullscreenImage.Stretch = System.Windows.Media.Stretch.Uniform;
        RenderOptions.SetBitmapScalingMode(FullscreenImage, System.Windows.Media.BitmapScalingMode.HighQuality);
        ImageScale.ScaleX = 1.0;
        ImageScale.ScaleY = 1.0;
        _zoomLevel = 1.0;
    }

    private void FullscreenClose_Click(object sender, RoutedEventArgs e) => CloseFullscreen();

    private void FullscreenPrev_Click(object sender, RoutedEventArgs e)
    {
        // Previous and Next stop at the ends instead of wrapping around.
        if (_currentIndex > 0) { _currentIndex--; ShowFullscreenImage(); }
    }

    private void FullscreenNext_Click(object sender, RoutedEventArgs e)
    {
        if (_currentIndex < _items.Count - 1) { _currentIndex++; ShowFullscreenImage(); }
    }

    private void Fullscreen_KeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape: CloseFullscreen(); e.Handled = true; break;
            case Key.Left: if (_currentIndex > 0) { _currentIndex--; ShowFullscreenImage(); } e.Handled = true; break;
            case Key.Right: if (_currentIndex < _items.Count - 1) { _currentIndex++; ShowFullscreenImage(); } e.Handled = true; break;
            case Key.OemPlus: case Key.Add: ZoomIn(); e.Handled = true; break;
            case Key.OemMinus: case Key.Subtract: ZoomOut(); e.Handled = true; break;
        }
    }

    private void Fullscreen_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.Delta > 0) ZoomIn(); else ZoomOut();
        e.Handled = true;
    }

    private void ZoomIn()
    {
        // Each step multiplies by 1.25, up to a cap of 16. From 1.0, twelve steps reach about
        // 14.55 and the thirteenth hits the cap. Zooming in pixel-perfect mode gives up the
        // whole-number pixel size.
        _zoomLevel = Math.Min(_zoomLevel * 1.25, 16.0);
        ImageScale.ScaleX = _zoomLevel;
        ImageScale.ScaleY = _zoomLevel;
    }

    private void ZoomOut()
    {
        // From 1.0, six steps reach about 0.26 and the seventh stops at the 0.25 floor.
        _zoomLevel = Math.Max(_zoomLevel / 1.25, 0.25);
        ImageScale.ScaleX = _zoomLevel;
        ImageScale.ScaleY = _zoomLevel;
    }

    private void PixelPerfect_Click(object sender, RoutedEventArgs e)
    {
        _pixelPerfect = !_pixelPerfect;
        UpdatePixelPerfectLabel();
        // With no image loaded, only the flag flips; the next ShowFullscreenImage applies it.
        if (FullscreenImage.Source is BitmapImage bmp)
        {
            if (_pixelPerfect) ApplyPixelPerfectScaling(bmp);
            else ApplyFitScaling();
        }
    }

    private void UpdatePixelPerfectLabel()
    {
        PixelPerfectLabel.Text = EvmeRen.Helpers.Localization.LocalizationManager.Tr(
            _pixelPerfect ? "PIXEL PERFECT: ON" : "PIXEL PERFECT: OFF");
    }

    private void FullscreenImage_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            _isDragging = true;
            // Positions are measured against the scroller rather than the image, because the image
            // moves as the view scrolls.
            _dragStart = e.GetPosition(FullscreenScroller);
            // Mouse capture keeps move and release events coming to the image while the pointer is
            // outside it.
            FullscreenImage.CaptureMouse();
        }
    }

    private void FullscreenImage_MouseUp(object sender, MouseButtonEventArgs e)
    {
        _isDragging = false;
        FullscreenImage.ReleaseMouseCapture();
    }

    private void FullscreenImage_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDragging) return;
        var pos = e.GetPosition(FullscreenScroller);
        // The delta is start minus current, so the content follows the pointer: moving 30 px right
        // lowers the horizontal offset by 30.
        var dx = _dragStart.X - pos.X;
        var dy = _dragStart.Y - pos.Y;
        FullscreenScroller.ScrollToHorizontalOffset(FullscreenScroller.HorizontalOffset + dx);
        FullscreenScroller.ScrollToVerticalOffset(FullscreenScroller.VerticalOffset + dy);
        // Resetting the start point means each move applies only the distance travelled since the
        // previous event.
        _dragStart = pos;
    }

    private class GalleryItem
    {
        public string Label { get; set; } = string.Empty;
        public string FilePath { get; set; } = string.Empty;
    }
}
