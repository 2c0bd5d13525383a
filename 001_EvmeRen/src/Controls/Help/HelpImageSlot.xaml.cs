/*
 * Displays the media for one help block and opens an enlarged modal viewer on click. Render tries
 * three sources in order: a screenshot file resolved through the screenshot manifest, a bundled
 * image registered for the block's diagram id, then a vector diagram from the diagram registry.
 * Raster images are loaded through GatedBitmap with 1000 for inline display and 2400 for the
 * enlarged view, and CreateEnlargedVisual repeats the same order for the viewer window. When the
 * language changes, only vector content is rendered again.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using EvmeRen.Controls.Help.Diagrams;
using EvmeRen.Helpers.Help;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Help;
using EvmeRen.Views.Windows;

namespace EvmeRen.Controls.Help;

public partial class HelpImageSlot : UserControl {
    public static readonly DependencyProperty BlockProperty =
        DependencyProperty.Register(nameof(Block), typeof(HelpBlock), typeof(HelpImageSlot), new PropertyMetadata(null, OnBlockChanged));

    /// <summary>
    /// Gates MediaButton_Click; it is true only while a screenshot, bundled image or registered
    /// diagram is shown.
    /// </summary>
    private bool _clickable;
    /// <summary>
    /// True when the content came from the diagram registry; the language-change handler re-renders
    /// only in that case.
    /// </summary>
    private bool _showingVectorContent;

    public HelpBlock Block {
        get => (HelpBlock)GetValue(BlockProperty);
        set => SetValue(BlockProperty, value);
    }

    public HelpImageSlot() {
        InitializeComponent();
        LocalizationRefresh.OnLanguageChanged(this, () => {
            if (_showingVectorContent)
                Render();
        });
    }

    private static void OnBlockChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
        (d as HelpImageSlot)?.Render();
    }

    private void Render() {
        var block = Block;
        // Both flags are reset first so every return path leaves them matching the content it
        // sets.
        _clickable = false;
        _showingVectorContent = false;

        if (block == null) {
            MediaButton.Content = null;
            MediaButton.Cursor = null;
            CaptionText.Visibility = Visibility.Collapsed;
            return;
        }

        HelpScreenshotManifest.EnsureFolder();

        var caption = block.Caption;

        var full = HelpScreenshotManifest.ResolveScreenshotFullPath(block.ScreenshotRelPath);
        // A missing file or a null bitmap falls through to the bundled image.
        if (!string.IsNullOrEmpty(full) && File.Exists(full)) {
            var shotBmp = GatedBitmap.FromFile(full, 1000);
            if (shotBmp != null) {
                // DownOnly keeps a small image at its natural size while a larger one shrinks to
                // fit MaxHeight 340.
                var shotImg = new Image {
                    Source = shotBmp,
                    Stretch = Stretch.Uniform,
                    StretchDirection = StretchDirection.DownOnly,
                    MaxHeight = 340,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                RenderOptions.SetBitmapScalingMode(shotImg, BitmapScalingMode.Fant);
                MediaButton.Content = shotImg;
                SetCaption(caption, show: true);
                SetClickAffordance(true);
                return;
            }
        }

        var bundledRel = HelpBundledImageRegistry.Resolve(block.DiagramId);
        if (!string.IsNullOrEmpty(bundledRel)) {
            var bmp = GatedBitmap.FromUri("pack://application:,,,/" + bundledRel.Replace('\\', '/'), 1000);
            if (bmp != null) {
                var img = new Image {
                    Source = bmp,
                    Stretch = Stretch.Uniform,
                    StretchDirection = StretchDirection.DownOnly,
                    MaxHeight = 340,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.Fant);
                MediaButton.Content = img;
                SetCaption(caption, show: true);
                SetClickAffordance(true);
                return;
            }
        }

        // Registration runs only once, so calling it on every render costs a flag check after the
        // first time.
        HelpDiagramCatalog.RegisterAll();
        var hasDiagram = HelpDiagramRegistry.HasDiagram(block.DiagramId);
        // Resolve is called even when HasDiagram is false; that result is shown unwrapped, without
        // caption and not clickable.
        var diagram = HelpDiagramRegistry.Resolve(block.DiagramId, caption);
        _showingVectorContent = true;

        // A registered diagram is wrapped in a Viewbox so it scales down to at most 380 high while
        // staying left-aligned.
        if (hasDiagram) {
            MediaButton.Content = new Viewbox {
                Child = diagram,
                Stretch = Stretch.Uniform,
                StretchDirection = StretchDirection.DownOnly,
                HorizontalAlignment = HorizontalAlignment.Left,
                MaxHeight = 380
            };
        } else {
            MediaButton.Content = diagram;
        }

        SetCaption(caption, hasDiagram);
        SetClickAffordance(hasDiagram);
    }

    private void SetCaption(string caption, bool show) {
        // A blank caption stays hidden even when show is true.
        if (show && !string.IsNullOrWhiteSpace(caption)) {
            CaptionText.Text = caption;
            CaptionText.Visibility = Visibility.Visible;
        } else {
            CaptionText.Visibility = Visibility.Collapsed;
        }
    }

    private void SetClickAffordance(bool clickable) {
        _clickable = clickable;
        MediaButton.Cursor = clickable ? Cursors.Hand : null;
    }

    private void MediaButton_Click(object sender, RoutedEventArgs e) {
        // Clicks on an empty slot or on unregistered-diagram content do nothing.
        if (!_clickable)
            return;
        var block = Block;
        if (block == null)
            return;
        try {
            // The viewer is owned by this control's window; any failure opening it is ignored.
            var owner = Window.GetWindow(this);
            var viewer = new HelpImageViewerWindow(block, owner);
            viewer.ShowDialog();
        } catch {
        }
    }

    /// <summary>拡大表示用の WPF ビジュアルとキャプションを返す。</summary>
    public static FrameworkElement CreateEnlargedVisual(HelpBlock block, out string caption) {
        // Caption stays null unless a screenshot, bundled image or registered diagram is found.
        caption = null;
        if (block == null)
            return null;
        HelpScreenshotManifest.EnsureFolder();

        var full = HelpScreenshotManifest.ResolveScreenshotFullPath(block.ScreenshotRelPath);
        if (!string.IsNullOrEmpty(full) && File.Exists(full)) {
            var shotBmp = GatedBitmap.FromFile(full, 2400);
            if (shotBmp != null) {
                var img = new Image {
                    Source = shotBmp,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch
                };
                RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.Fant);
                caption = block.Caption;
                return img;
            }
        }

        var bundledRel = HelpBundledImageRegistry.Resolve(block.DiagramId);
        if (!string.IsNullOrEmpty(bundledRel)) {
            var bmp = GatedBitmap.FromUri("pack://application:,,,/" + bundledRel.Replace('\\', '/'), 2400);
            if (bmp != null) {
                var img = new Image {
                    Source = bmp,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch
                };
                RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.Fant);
                caption = block.Caption;
                return img;
            }
        }

        HelpDiagramCatalog.RegisterAll();
        var hasDiagram = HelpDiagramRegistry.HasDiagram(block.DiagramId);
        var diagram = HelpDiagramRegistry.Resolve(block.DiagramId, block.Caption);
        if (hasDiagram)
            caption = block.Caption;
        // Unlike Render, the resolved diagram is always wrapped in a stretching Viewbox here,
        // registered or not.
        return new Viewbox {
            Child = diagram,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
    }
}
