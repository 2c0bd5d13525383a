/*
 * Shows one sticky note as its own desktop window and keeps the note model in step with what the
 * user does there. The constructor applies the note's colors, font, paper and flags. It then fills
 * an inner canvas with movable, resizable text and image elements and places the window from the
 * saved bounds. Each edit writes into the StickyNote object and marks either content or position
 * dirty. Both kinds of edit restart one shared one-shot timer, so a burst of edits collapses into
 * a single DebouncedSave on the UI thread, which sends bounds to StickyNoteWindowManager and text
 * to StickyNoteService. Closing and deleting also go through the manager, which looks windows up
 * by note id.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Services.Social;
using StickyNoteType = EvmeRen.Models.StickyNoteType;

namespace EvmeRen.Views.Windows;

/// <summary>
/// Standalone floating window that visually matches a sticky note.
/// </summary>
public partial class FloatingStickyNoteWindow : Window
{
    /// <summary>
    /// The note model this window edits in place; handlers write changes straight into it before
    /// scheduling a save, and DebouncedSave hands this same object to UpdateNoteAsync.
    /// </summary>
    private readonly StickyNote _note;
    /// <summary>
    /// Used to persist window bounds and to close this window by note id, so the manager's own
    /// tracking stays in step.
    /// </summary>
    private readonly StickyNoteWindowManager _manager;

    /// <summary>
    /// Id the manager uses to tell this window apart from other open note windows.
    /// </summary>
    public string NoteId => _note.Id;
    /// <summary>
    /// One-shot debounce timer shared by content and position saves. Each Change call restarts the
    /// countdown, so only the last edit in a burst triggers DebouncedSave. Its callback runs on a
    /// thread-pool thread, not the UI thread.
    /// </summary>
    private readonly System.Threading.Timer _saveTimer;
    /// <summary>
    /// Set by window moves and resizes; DebouncedSave clears it just before sending the bounds to
    /// the manager.
    /// </summary>
    private bool _positionDirty;
    /// <summary>
    /// Set by text, element, color and flag changes; DebouncedSave clears it before rebuilding and
    /// saving the note content.
    /// </summary>
    private bool _contentDirty;
    /// <summary>
    /// True only between a press and a release on the close button; leaving the button clears it,
    /// so a press dragged off and released elsewhere does not close.
    /// </summary>
    private bool _closePressed;

    // ── Color presets ──────────────────────────────────────────
    private static readonly string[] _presetHexes = StickyNoteColor.GetPresets().Select(c => c.HexColor).ToArray();

    // ── Ghost mode P/Invoke ────────────────────────────────────
    [DllImport("user32.dll")]
    private static extern int GetWindowLong(nint h, int i);

    /// <summary>
    /// Paired with GetWindowLong above: ghost mode reads the extended style, ORs in extra bits and
    /// writes the result back.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern int SetWindowLong(nint h, int i, int v);

    /// <summary>
    /// Standard Win32 index of the extended window style; with WS_EX_TRANSPARENT and WS_EX_LAYERED
    /// both set, mouse input passes through the window to whatever lies below.
    /// </summary>
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 0x20;
    private const int WS_EX_LAYERED = 0x00080000;

    public FloatingStickyNoteWindow(StickyNote note, StickyNoteWindowManager manager)
    {
        // Must run first so the named XAML elements used by every method below exist.
        InitializeComponent();

        // A null note or manager fails fast here, since nearly every handler dereferences both.
        _note = note ?? throw new ArgumentNullException(nameof(note));
        _manager = manager ?? throw new ArgumentNullException(nameof(manager));
        // Both times Infinite create the timer disabled; the first MarkContentDirty or
        // ScheduleSave arms it.
        _saveTimer = new System.Threading.Timer(_ => DebouncedSave(), null, Timeout.Infinite, Timeout.Infinite);

        // Visuals first, then content: LoadContent clears and refills the canvas, LoadChecklist
        // may then hide the rich text box for checklist notes, and only then is the window placed.
        ApplyVisuals();
        LoadContent();
        LoadChecklist();
        ApplyPosition();
    }

    // ── Visual application ─────────────────────────────────────

    private void ApplyVisuals()
    {
        // Pushes the stored appearance onto the controls: paper and text colors, tilt, opacity,
        // font, paper overlay, title, game badge, favorite and pin markers, and ghost mode. Colors
        // that fail to parse fall back to ParseColor's fixed color.
        var bg = ParseColor(_note.EffectiveColorHex);
        var fg = ParseColor(_note.EffectiveTextColorHex);

        PaperFill.Background = new SolidColorBrush(bg);
        ColorDotFill.Color = bg;
        NoteContent.Foreground = new SolidColorBrush(fg);
        NoteContent.CaretBrush = new SolidColorBrush(fg);
        PaperTilt.Angle = _note.TiltDegrees;
        Opacity = _note.Opacity;

        // Slightly darker fold corner
        byte fr = (byte)(bg.R * 0.85), fg2 = (byte)(bg.G * 0.85), fb = (byte)(bg.B * 0.85);
        // The fold corner is the paper color scaled by 0.85 per channel and truncated by the byte
        // cast; for example (200, 100, 50) becomes (170, 85, 42).
        FoldBrush.Color = Color.FromRgb(fr, fg2, fb);

        // Font
        NoteContent.FontFamily = new FontFamily(_note.FontFamily);
        // Content width is 300 times the font scale clamped to 0.5–3.0, so a stored scale of 4
        // gives 900 and 0.2 gives 150.
        double scaledW = 300 * Math.Max(0.5, Math.Min(3.0, _note.FontScale));
        ContentContainer.Width = scaledW;

        // Canvas text elements font
        ApplyFontToCanvasElements();

        // Paper backing
        LinedOverlay.Visibility = _note.Paper == PaperStyle.Lined
            ? Visibility.Visible : Visibility.Collapsed;
        // Paper styles other than Lined and Grid leave both overlays collapsed.
        GridOverlay.Visibility = _note.Paper == PaperStyle.Grid
            ? Visibility.Visible : Visibility.Collapsed;

        // Title bar + game badge
        if (!string.IsNullOrEmpty(_note.Title))
        {
            // The title bar is only made visible here when a title exists; this method never
            // collapses it.
            TitleBar.Visibility = Visibility.Visible;
            TitleText.Text = _note.Title;
            TitleText.Foreground = new SolidColorBrush(fg);
        }
        if (!string.IsNullOrEmpty(_note.GameName))
        {
            // Same rule for the game badge: shown only when a game name is stored.
            GameBadge.Visibility = Visibility.Visible;
            GameBadgeText.Text = _note.GameName;
        }

        // Favorite star
        FavStar.Visibility = _note.IsFavorite ? Visibility.Visible : Visibility.Collapsed;

        // Pin indicator & topmost
        PinIndicator.Visibility = _note.IsPinned ? Visibility.Visible : Visibility.Collapsed;
        // A pinned note stays above other windows; CtxPin_Click toggles this flag and the
        // indicator together.
        Topmost = _note.IsPinned;

        // Ghost mode
        GhostIndicator.Visibility = _note.IsGhost ? Visibility.Visible : Visibility.Collapsed;
        if (_note.IsGhost)
        {
            // The native handle may not exist yet when this runs from the constructor, so the
            // style change is queued at Loaded priority and skipped if the handle is still zero.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var hwnd = new WindowInteropHelper(this).Handle;
                if (hwnd != nint.Zero)
                {
                    int style = GetWindowLong(hwnd, GWL_EXSTYLE);
                    // ORing keeps every existing extended style and only adds the click-through
                    // bits.
                    SetWindowLong(hwnd, GWL_EXSTYLE, style | WS_EX_TRANSPARENT | WS_EX_LAYERED);
                }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        // Shows the formatting tools only when some canvas text box holds non-blank text.
        UpdateTextToolsVisibility();
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // Accepts only file drops, showing a copy cursor; any other data shows the no-drop cursor.
        if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            e.Effects = System.Windows.DragDropEffects.Copy;
        else
            e.Effects = System.Windows.DragDropEffects.None;
        // Handling here stops the drag-over event from routing further.
        e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
        {
            // Only the first file with a supported image extension is used. Unlike Canvas_Drop, it
            // is linked from its original location rather than copied into the app's image folder.
            var files = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
            foreach (var file in files)
            {
                // The extension is lower-cased first, so ".PNG" matches as well.
                var ext = Path.GetExtension(file).ToLowerInvariant();
                if (ext is ".png" or ".jpg" or ".jpeg" or ".bmp" or ".webp")
                {
                    LoadImageToNote(file);
                    break;
                }
            }
        }
    }

    // ── Content loading ────────────────────────────────────────

    private void LoadContent()
    {
        // Rebuilds the canvas from the model: a text element from the stored content, an image
        // element from ImagePath, and an empty text element if neither produced anything. Clearing
        // first means a second call does not duplicate elements.
        NoteCanvas.Children.Clear();

        // RTF text (top-left element)
        if (!string.IsNullOrEmpty(_note.ContentRtf))
        {
            string plainText = "";
            try
            {
                // Parses the stored content as RTF through the rich text box's document, then
                // keeps only its trimmed plain text for the canvas element.
                NoteContent.Document.Blocks.Clear();
                using var ms = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(_note.ContentRtf));
                var tr = new System.Windows.Documents.TextRange(
                    NoteContent.Document.ContentStart, NoteContent.Document.ContentEnd);
                tr.Load(ms, System.Windows.DataFormats.Rtf);
                plainText = tr.Text.Trim();
            }
            catch { plainText = _note.ContentRtf; }

            // If RTF loading throws, the raw stored string is used as the text instead; a blank
            // result adds no element.
            if (!string.IsNullOrEmpty(plainText))
                AddTextElement(plainText, 8, 8, 280, 200);
        }

        // Legacy image path → create image element
        if (!string.IsNullOrEmpty(_note.ImagePath))
        {
            try
            {
                // A local file is placed below the text (y 100) when stored content exists, else
                // at the top. A pack URI always goes top left. A path that is neither is skipped
                // silently.
                if (File.Exists(_note.ImagePath))
                    AddImageElement(_note.ImagePath, 8, string.IsNullOrEmpty(_note.ContentRtf) ? 8 : 100, 200, 150);
                else if (_note.ImagePath.StartsWith("pack://"))
                    AddImageElement(_note.ImagePath, 8, 8, 200, 150);
            }
            catch { }
        }

        // Ensure at least one default text element for empty notes
        if (NoteCanvas.Children.Count == 0)
            AddTextElement("", 8, 8, 280, 200);
    }

    /// <summary>
    /// Creates a transparent multi-line text box styled from the note and wraps it so it can be
    /// moved and resized on the canvas.
    /// </summary>
    private void AddTextElement(string text, double x, double y, double w, double h)
    {
        var fgColor = ParseColor(_note.EffectiveTextColorHex);

        var tb = new TextBox
        {
            Text = text,
            Background = System.Windows.Media.Brushes.Transparent,
            Foreground = new SolidColorBrush(fgColor),
            CaretBrush = new SolidColorBrush(fgColor),
            BorderThickness = new Thickness(0),
            FontFamily = new FontFamily(_note.FontFamily),
            FontSize = FontScaleService.Scaled(13.0) * _note.FontScale,
            AcceptsReturn = true,
            AcceptsTab = true,
            TextWrapping = TextWrapping.Wrap,
            Width = w,
            Height = h,
            Padding = new Thickness(4),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };

        // Typing marks content dirty, and Ctrl+V goes through the same image-aware paste handler
        // as the main editor.
        tb.TextChanged += (_, _) => MarkContentDirty();
        tb.PreviewKeyDown += NoteContent_PreviewKeyDown;

        var wrapper = CreateDraggableWrapper(tb, x, y, w, h);
        NoteCanvas.Children.Add(wrapper);
    }

    /// <summary>
    /// Loads the bitmap through GatedBitmap and adds it as a uniformly stretched image, wrapped
    /// like text elements. A null bitmap or any exception adds nothing.
    /// </summary>
    private void AddImageElement(string imagePath, double x, double y, double w, double h)
    {
        try
        {
            // Pack URIs pass 0 as the second argument where file paths pass 600.
            var bmp = imagePath.StartsWith("pack://")
                ? GatedBitmap.FromUri(imagePath, 0, 0)
                : GatedBitmap.FromUri(imagePath, 600, 0);
            if (bmp == null) return;

            var img = new System.Windows.Controls.Image
            {
                Source = bmp,
                Stretch = System.Windows.Media.Stretch.Uniform,
                Width = w, Height = h
            };

            var wrapper = CreateDraggableWrapper(img, x, y, w, h);
            NoteCanvas.Children.Add(wrapper);
        }
        catch { }
    }

    // ── Canvas drag & resize helpers ──────────────────────────

    private Border CreateDraggableWrapper(UIElement child, double x, double y, double w, double h)
    {
        // These locals are captured by the handlers below, so each wrapper keeps its own drag
        // state.
        bool isDragging = false;
        Point dragStart = new();
        double startLeft = 0, startTop = 0;

        // The border is 2 units larger than its content to fit its 1-unit edge on each side.
        var border = new Border
        {
            BorderBrush = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(1),
            Background = System.Windows.Media.Brushes.Transparent,
            Width = w + 2,
            Height = h + 2,
            Child = child,
            Cursor = System.Windows.Input.Cursors.SizeAll
        };

        // Position lives in the attached Canvas properties, which the drag handlers read and
        // write.
        Canvas.SetLeft(border, x);
        Canvas.SetTop(border, y);

        border.MouseLeftButtonDown += (s, e) =>
        {
            // If clicking into a TextBox, let it handle normally
            if (child is TextBox textBox && textBox.IsFocused) return;
            // A press starts a drag unless it lands on a focused text box, so clicking into text
            // that already has focus still edits normally.
            isDragging = true;
            dragStart = e.GetPosition(NoteCanvas);
            startLeft = Canvas.GetLeft(border);
            startTop = Canvas.GetTop(border);
            // Capture keeps MouseMove events coming when the pointer leaves the border during a
            // fast drag.
            border.CaptureMouse();
            // Translucent highlight marks the element being dragged until release.
            border.BorderBrush = new SolidColorBrush(Color.FromArgb(0x50, 0x4C, 0xAF, 0x50));
            e.Handled = true;
        };

        border.MouseMove += (s, e) =>
        {
            if (!isDragging) return;
            var pos = e.GetPosition(NoteCanvas);
            double dx = pos.X - dragStart.X;
            double dy = pos.Y - dragStart.Y;
            // The new position is the start position plus the pointer offset in canvas
            // coordinates, floored at 0. Starting at left 10 and moving 30 left gives -20, stored
            // as 0. Right and bottom are not limited here.
            double newLeft = startLeft + dx;
            double newTop = startTop + dy;
            Canvas.SetLeft(border, Math.Max(0, newLeft));
            Canvas.SetTop(border, Math.Max(0, newTop));
        };

        border.MouseLeftButtonUp += (s, e) =>
        {
            if (!isDragging) return;
            isDragging = false;
            border.ReleaseMouseCapture();
            border.BorderBrush = System.Windows.Media.Brushes.Transparent;
            // A finished drag counts as a content change and restarts the 800 ms save delay.
            MarkContentDirty();
        };

        border.MouseEnter += (s, e) =>
        {
            // The hover outline is skipped while dragging so it does not replace the drag
            // highlight.
            if (!isDragging)
                border.BorderBrush = new SolidColorBrush(Color.FromArgb(0x28, 0xFF, 0xFF, 0xFF));
        };
        border.MouseLeave += (s, e) =>
        {
            if (!isDragging)
                border.BorderBrush = System.Windows.Media.Brushes.Transparent;
        };

        // Resize thumb (bottom-right corner)
        var resizeThumb = new Thumb
        {
            Width = 10, Height = 10,
            Cursor = System.Windows.Input.Cursors.SizeNWSE,
            Opacity = 0
        };
        // The template draws the thumb as a transparent border, so it stays hit-testable while
        // showing only through its opacity.
        resizeThumb.Template = new ControlTemplate(typeof(Thumb))
        {
            VisualTree = CreateTransparentBorderFactory()
        };
        resizeThumb.DragDelta += (s, e) =>
        {
            // Resizing keeps the wrapper at least 40 by 20 and the child 2 smaller; a border of
            // width 182 dragged by 10 becomes 192 with a child of 190.
            double nw = Math.Max(40, border.Width + e.HorizontalChange);
            double nh = Math.Max(20, border.Height + e.VerticalChange);
            border.Width = nw;
            border.Height = nh;
            if (child is FrameworkElement fe)
            {
                fe.Width = nw - 2;
                fe.Height = nh - 2;
            }
            MarkContentDirty();
        };
        // Initial spot near the bottom-right corner; the SizeChanged handler below moves it to 10
        // from each edge whenever the border resizes.
        Canvas.SetLeft(resizeThumb, w - 8);
        Canvas.SetTop(resizeThumb, h - 8);

        border.SizeChanged += (s, e) =>
        {
            Canvas.SetLeft(resizeThumb, border.Width - 10);
            Canvas.SetTop(resizeThumb, border.Height - 10);
        };

        // Show resize thumb only on hover (relative to the outer border)
        var wrapper = new Canvas { Width = w + 2, Height = h + 2 };
        // The child was set as the border's content above, and an element can have only one
        // parent, so it is detached before moving into the inner canvas.
        border.Child = null;
        wrapper.Children.Add(child);           // content first (lower z)
        wrapper.Children.Add(resizeThumb);     // thumb last (higher z, receives mouse)
        // The result is Border, then Canvas holding child and thumb. ApplyFontToCanvasElements,
        // UpdateTextToolsVisibility, the text color and image opacity handlers and DebouncedSave
        // all find text boxes and images by walking exactly this shape.
        border.Child = wrapper;

        // These add to the earlier MouseEnter and MouseLeave handlers; both run, so hover shows
        // the outline and the half-opaque thumb together.
        border.MouseEnter += (s2, e2) => resizeThumb.Opacity = 0.5;
        border.MouseLeave += (s2, e2) => resizeThumb.Opacity = 0;

        return border;
    }

    /// <summary>
    /// A ControlTemplate needs a factory tree; this one builds a single Border with a transparent
    /// background.
    /// </summary>
    private static System.Windows.FrameworkElementFactory CreateTransparentBorderFactory()
    {
        var f = new System.Windows.FrameworkElementFactory(typeof(Border));
        f.SetValue(Border.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
        return f;
    }

    // ── Canvas context menu handlers ──────────────────────────

    private void CanvasAddText_Click(object sender, RoutedEventArgs e)
    {
        // Adds a new empty text element near the top left, smaller than the default one
        // LoadContent creates.
        AddTextElement("", 20, 20, 200, 100);
        MarkContentDirty();
    }

    private void CanvasAddImage_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = EvmeRen.Helpers.Localization.LocalizationManager.Tr("Add Image"),
            Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.webp",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)
        };
        if (dlg.ShowDialog() == true)
        {
            // Picked images are copied into data/img/sticky-note-images under the app folder,
            // named by note id and local time to the second. A second copy within the same second
            // gets the same name and replaces the file, since Copy is called with overwrite true.
            var destDir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "data", "img", "sticky-note-images");
            var destPath = System.IO.Path.Combine(destDir,
                $"{_note.Id}_{DateTime.Now:yyyyMMddHHmmss}.png");
            try
            {
                if (!System.IO.Directory.Exists(destDir))
                    System.IO.Directory.CreateDirectory(destDir);
                File.Copy(dlg.FileName, destPath, true);
                AddImageElement(destPath, 20, 20, 180, 140);
                // ImagePath is replaced by the newest image each time one is added.
                _note.ImagePath = destPath;
                MarkContentDirty();
            }
            catch { }
        }
    }

    private void CanvasPaste_Click(object sender, RoutedEventArgs e)
    {
        // Same clipboard logic as Ctrl+V; nothing is added if the clipboard holds no usable image.
        HandleClipboardPaste();
    }

    private void Canvas_DragOver(object sender, DragEventArgs e)
    {
        // Same rule as Window_DragOver, applied to drags over the canvas.
        if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            e.Effects = System.Windows.DragDropEffects.Copy;
        else
            e.Effects = System.Windows.DragDropEffects.None;
        e.Handled = true;
    }

    private void Canvas_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
        {
            // Copies the first image file into the app's image folder and places it where it was
            // dropped, with negative coordinates floored to 0. The loop stops after that file even
            // if the copy failed.
            var files = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
            foreach (var file in files)
            {
                var ext = Path.GetExtension(file).ToLowerInvariant();
                if (ext is ".png" or ".jpg" or ".jpeg" or ".bmp" or ".webp")
                {
                    var destDir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                        "data", "img", "sticky-note-images");
                    if (!System.IO.Directory.Exists(destDir))
                        System.IO.Directory.CreateDirectory(destDir);
                    var destPath = System.IO.Path.Combine(destDir,
                        $"{_note.Id}_{DateTime.Now:yyyyMMddHHmmss}.png");
                    try
                    {
                        File.Copy(file, destPath, true);
                        var pos = e.GetPosition(NoteCanvas);
                        AddImageElement(destPath, Math.Max(0, pos.X), Math.Max(0, pos.Y), 180, 140);
                        _note.ImagePath = destPath;
                        MarkContentDirty();
                    }
                    catch { }
                    break;
                }
            }
        }
    }

    private void ApplyPosition()
    {
        // Saved bounds describe the paper; ClampToScreen returns them adjusted to the screen, and
        // 28 is added to each dimension for the shadow margin and toolbar. DebouncedSave subtracts
        // the same 28, so a 250-wide note gives a 278-wide window and saves back as 250.
        var (x, y, maxW, maxH) = StickyNoteWindowManager.ClampToScreen(
            _note.X, _note.Y, _note.Width, _note.Height);
        Left = x;
        Top = y;
        // Account for chrome (drop shadow margin + toolbar)
        Width = maxW + 28;
        Height = maxH + 28;
    }

    // ── Window-level dragging ──────────────────────────────────

    private void Paper_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Ignore clicks on buttons
        if (e.OriginalSource is FrameworkElement fe)
        {
            // Presses that start on the close button, the resize grip or a part of a thumb's
            // template are left to those controls.
            if (fe.Name is "CloseButton" or "ResizeGrip") return;
            if (fe.Parent is Thumb) return;
        }

        // Don't hijack clicks inside the RichTextBox — let the user type & select
        if (IsInRichTextBox(e.OriginalSource as DependencyObject)) return;

        // DragMove runs the move loop until the button is released, so the save scheduled next
        // records the final position.
        DragMove();
        ScheduleSave();
    }

    /// <summary>
    /// Walks visual parents from the clicked element upward; returns true as soon as any ancestor
    /// is a RichTextBox.
    /// </summary>
    private static bool IsInRichTextBox(DependencyObject? source)
    {
        while (source != null)
        {
            if (source is RichTextBox) return true;
            source = VisualTreeHelper.GetParent(source);
        }
        return false;
    }

    // ── Resize ─────────────────────────────────────────────────

    private void ResizeGrip_DragDelta(object sender, DragDeltaEventArgs e)
    {
        // The window never drops below 100 by 50; this grip moves only the right and bottom edges.
        Width = Math.Max(100, Width + e.HorizontalChange);
        Height = Math.Max(50, Height + e.VerticalChange);
        ScheduleSave();
    }

    private void ResizeRight_DragDelta(object sender, DragDeltaEventArgs e)
    {
        Width = Math.Max(100, Width + e.HorizontalChange);
        ScheduleSave();
    }

    private void ResizeBottom_DragDelta(object sender, DragDeltaEventArgs e)
    {
        Height = Math.Max(50, Height + e.VerticalChange);
        ScheduleSave();
    }

    private void ResizeLeft_DragDelta(object sender, DragDeltaEventArgs e)
    {
        // Dragging the left edge shifts Left by the width change, so the right edge stays put.
        // With Width 300 and a change of -20, the width becomes 320 and Left moves 20 left; with
        // Width 110 and +30, the width stops at 100 and Left moves only 10.
        double newWidth = Math.Max(100, Width - e.HorizontalChange);
        double diff = Width - newWidth;
        if (diff != 0) { Left += diff; Width = newWidth; }
        ScheduleSave();
    }

    private void ResizeTop_DragDelta(object sender, DragDeltaEventArgs e)
    {
        // Same rule for the top edge: the bottom stays fixed and height stays at least 50.
        double newHeight = Math.Max(50, Height - e.VerticalChange);
        double diff = Height - newHeight;
        if (diff != 0) { Top += diff; Height = newHeight; }
        ScheduleSave();
    }

    private void ResizeBL_DragDelta(object sender, DragDeltaEventArgs e)
    {
        // Bottom-left combines the left-edge rule with plain bottom growth.
        double newWidth = Math.Max(100, Width - e.HorizontalChange);
        double diff = Width - newWidth;
        if (diff != 0) { Left += diff; Width = newWidth; }
        Height = Math.Max(50, Height + e.VerticalChange);
        ScheduleSave();
    }

    private void ResizeTR_DragDelta(object sender, DragDeltaEventArgs e)
    {
        // Top-right combines plain right growth with the top-edge rule.
        Width = Math.Max(100, Width + e.HorizontalChange);
        double newHeight = Math.Max(50, Height - e.VerticalChange);
        double diff = Height - newHeight;
        if (diff != 0) { Top += diff; Height = newHeight; }
        ScheduleSave();
    }

    private void ResizeTL_DragDelta(object sender, DragDeltaEventArgs e)
    {
        // Applies the left rule and then the top rule, so the right and bottom edges both stay in
        // place.
        double newWidth = Math.Max(100, Width - e.HorizontalChange);
        double wDiff = Width - newWidth;
        if (wDiff != 0) { Left += wDiff; Width = newWidth; }

        double newHeight = Math.Max(50, Height - e.VerticalChange);
        double hDiff = Height - newHeight;
        if (hDiff != 0) { Top += hDiff; Height = newHeight; }
        ScheduleSave();
    }

    // ── Close ──────────────────────────────────────────────────

    private void CloseButton_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Handling the press stops it from reaching Paper_MouseLeftButtonDown, which would start a
        // window drag.
        e.Handled = true;
        _closePressed = true;
    }

    private void CloseButton_MouseUp(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (!_closePressed) return;
        _closePressed = false;
        // The manager does the closing so it can drop this window from its own tracking.
        _manager.CloseNote(_note.Id);
    }

    private void CloseButton_MouseLeave(object sender, MouseEventArgs e)
    {
        _closePressed = false;
    }

    private void Window_MouseEnter(object sender, MouseEventArgs e)
    {
        // Toolbar and close button fade in over 0.12 s and fade out over 0.18 s.
        AnimateOpacity(CloseButton, 1.0, 0.12);
        AnimateOpacity(HoverToolbar, 1.0, 0.12);
    }

    private void Window_MouseLeave(object sender, MouseEventArgs e)
    {
        AnimateOpacity(CloseButton, 0, 0.18);
        AnimateOpacity(HoverToolbar, 0, 0.18);
    }

    // ── Text formatting toolbar ────────────────────────────────

    private void ToolBold_Click(object sender, MouseButtonEventArgs e)
    {
        // Toggles formatting on the current selection of the rich text box, not on canvas text
        // boxes.
        EditingCommands.ToggleBold.Execute(null, NoteContent);
        e.Handled = true;
    }

    private void ToolItalic_Click(object sender, MouseButtonEventArgs e)
    {
        EditingCommands.ToggleItalic.Execute(null, NoteContent);
        e.Handled = true;
    }

    private void ToolUnderline_Click(object sender, MouseButtonEventArgs e)
    {
        EditingCommands.ToggleUnderline.Execute(null, NoteContent);
        e.Handled = true;
    }

    private void QuickColor_Click(object sender, MouseButtonEventArgs e)
    {
        // The border's Tag carries the hex color; a border without a string tag leaves the click
        // unhandled.
        if (sender is Border b && b.Tag is string hex)
        {
            ApplyNoteColor(hex);
            e.Handled = true;
        }
    }

    private void ToolFontUp_Click(object sender, MouseButtonEventArgs e)
    {
        // Each step adds 0.15, capped at 3.0; from 1.0 one step gives 1.15 and a content width of
        // 345.
        _note.FontScale = Math.Min(_note.FontScale + 0.15, 3.0);
        ContentContainer.Width = 300 * _note.FontScale;
        ApplyFontToCanvasElements();
        MarkContentDirty();
        e.Handled = true;
    }

    private void ToolFontDown_Click(object sender, MouseButtonEventArgs e)
    {
        // Floor of 0.5, so the content width never goes below 150.
        _note.FontScale = Math.Max(_note.FontScale - 0.15, 0.5);
        ContentContainer.Width = 300 * _note.FontScale;
        ApplyFontToCanvasElements();
        MarkContentDirty();
        e.Handled = true;
    }

    // ── Quick color palette ────────────────────────────────────

    private void ColorDot_RightClick(object sender, MouseButtonEventArgs e)
    {
        // The palette is rebuilt from the presets each time it opens.
        BuildFloatingPalette();
        ColorPalettePopup.IsOpen = true;
        e.Handled = true;
    }

    private void BuildFloatingPalette()
    {
        FloatingColorPalette.Children.Clear();
        foreach (var color in StickyNoteColor.GetPresets())
        {
            var sw = new Border
            {
                Width = 22, Height = 22,
                CornerRadius = new CornerRadius(3),
                Margin = new Thickness(2),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            // A preset that fails to parse gets a fixed grey swatch, while clicking it still
            // passes its original hex to ApplyNoteColor.
            try { sw.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color.HexColor)); }
            catch { sw.Background = new SolidColorBrush(Color.FromRgb(0x42, 0x42, 0x42)); }

            // Local copy for the closure, so each swatch applies its own color.
            string hex = color.HexColor;
            sw.MouseLeftButtonDown += (_, ev) =>
            {
                ApplyNoteColor(hex);
                ColorPalettePopup.IsOpen = false;
                ev.Handled = true;
            };
            FloatingColorPalette.Children.Add(sw);
        }
    }

    private void ApplyNoteColor(string hex)
    {
        try
        {
            // An invalid hex throws here, and the catch leaves the paper and the model unchanged.
            var c = (Color)ColorConverter.ConvertFromString(hex);
            PaperFill.Background = new SolidColorBrush(c);
            ColorDotFill.Color = c;

            byte fr = (byte)(c.R * 0.85), fg = (byte)(c.G * 0.85), fb = (byte)(c.B * 0.85);
            FoldBrush.Color = Color.FromRgb(fr, fg, fb);

            // Text color is derived from the new background through ContrastTextHex and applied to
            // the rich text box; clearing TextColorHex drops any stored text color from the model.
            string contrastHex = StickyNoteColor.ContrastTextHex(hex);
            var textCol = (Color)ColorConverter.ConvertFromString(contrastHex);
            NoteContent.Foreground = new SolidColorBrush(textCol);

            _note.CustomColorHex = hex;
            _note.TextColorHex = "";
            _contentDirty = true;
            // Color changes restart the timer with the shorter 500 ms delay.
            _saveTimer.Change(500, Timeout.Infinite);
        }
        catch { }
    }

    private void ToolImage_Click(object sender, MouseButtonEventArgs e)
    {
        // e is null when this is called from the context menu handler.
        if (e != null) e.Handled = true;
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = EvmeRen.Helpers.Localization.LocalizationManager.Tr("Add Image to Sticky Note"),
            Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.webp",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)
        };
        if (dlg.ShowDialog() == true)
        {
            try
            {
                var destDir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                    "data", "img", "sticky-note-images");
                if (!System.IO.Directory.Exists(destDir))
                    System.IO.Directory.CreateDirectory(destDir);

                var destPath = System.IO.Path.Combine(destDir,
                    $"{_note.Id}_{DateTime.Now:yyyyMMddHHmmss}.png");
                // Same copy and naming rule as CanvasAddImage_Click; the model points at the copy,
                // not the picked file.
                File.Copy(dlg.FileName, destPath, true);

                _note.ImagePath = destPath;
                AddImageElement(destPath, 20, 20, 180, 140);
                MarkContentDirty();
            }
            catch { }
        }
    }

    // ── Animation helper ──────────────────────────────────────

    private static void AnimateOpacity(UIElement element, double to, double seconds)
    {
        // BeginAnimation replaces any running animation on Opacity, so a quick enter then leave
        // fades from the current value.
        var anim = new System.Windows.Media.Animation.DoubleAnimation(to,
            TimeSpan.FromSeconds(seconds));
        element.BeginAnimation(UIElement.OpacityProperty, anim);
    }

    // ── Content persistence ────────────────────────────────────

    private void NoteContent_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Edits in the rich text box restart the 800 ms delay and re-check whether the formatting
        // tools should show.
        _contentDirty = true;
        _saveTimer.Change(800, Timeout.Infinite);
        UpdateTextToolsVisibility();
    }

    // ── Canvas font / tools ─────────────────────────────────────

    private void ApplyFontToCanvasElements()
    {
        // Sets every canvas text box to the note's font and 13 times the font scale, e.g. 19.5 at
        // scale 1.5.
        var fontFamily = new System.Windows.Media.FontFamily(_note.FontFamily);
        double fontSize = 13.0 * _note.FontScale;
        foreach (UIElement child in NoteCanvas.Children)
        {
            if (child is Border wrapper && wrapper.Child is Canvas innerCanvas)
            {
                foreach (UIElement el in innerCanvas.Children)
                {
                    if (el is TextBox tb)
                    {
                        tb.FontFamily = fontFamily;
                        tb.FontSize = fontSize;
                    }
                }
            }
        }
    }

    private void UpdateTextToolsVisibility()
    {
        // Stops at the first non-blank text box found; an empty canvas or only blank boxes hide
        // the panel.
        bool hasText = false;
        foreach (UIElement child in NoteCanvas.Children)
        {
            if (child is Border wrapper && wrapper.Child is Canvas innerCanvas)
            {
                foreach (UIElement el in innerCanvas.Children)
                {
                    if (el is TextBox tb && !string.IsNullOrWhiteSpace(tb.Text))
                    {
                        hasText = true;
                        break;
                    }
                }
            }
            if (hasText) break;
        }
        TextToolsPanel.Visibility = hasText ? Visibility.Visible : Visibility.Collapsed;
    }

    // ── Paste support ──────────────────────────────────────────

    private void NoteContent_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+V — check for image or file path in clipboard first
        if (e.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
        {
            // The modifier test only requires Ctrl among the held keys, so Ctrl+Shift+V comes here
            // too.
            if (HandleClipboardPaste())
                e.Handled = true;  // consume if we handled an image/file paste
            // Otherwise let the text box handle text paste normally
        }
    }

    /// <summary>
    /// Tries three sources in order (bitmap, copied files, text that is a path to an image file)
    /// and stops at the first that yields an image. That image is stored in
    /// data/img/sticky-note-images and added to the canvas. Returns true only then; any exception
    /// returns false.
    /// </summary>
    private bool HandleClipboardPaste()
    {
        try
        {
            // 1. Image on clipboard (screenshot, "Copy Image" from browser, etc.)
            if (System.Windows.Clipboard.ContainsImage())
            {
                var bmpSource = System.Windows.Clipboard.GetImage();
                if (bmpSource != null)
                {
                    var destDir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                        "data", "img", "sticky-note-images");
                    if (!System.IO.Directory.Exists(destDir))
                        System.IO.Directory.CreateDirectory(destDir);

                    var destPath = System.IO.Path.Combine(destDir,
                        $"{_note.Id}_{DateTime.Now:yyyyMMddHHmmss}.png");

                    // The bitmap is encoded to PNG and written inside ImageDecodeGate.Run before
                    // the file is loaded back through LoadImageToNote.
                    ImageDecodeGate.Run(() =>
                    {
                        var png = new System.Windows.Media.Imaging.PngBitmapEncoder();
                        png.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmpSource));
                        using var fs = new FileStream(destPath, System.IO.FileMode.Create);
                        png.Save(fs);
                    });

                    LoadImageToNote(destPath);
                    return true;
                }
            }

            // 2. File drop list on clipboard (Copy File from Explorer)
            if (System.Windows.Clipboard.ContainsFileDropList())
            {
                var files = System.Windows.Clipboard.GetFileDropList();
                if (files != null)
                {
                    foreach (var file in files)
                    {
                        // Null entries are skipped; the first file with a supported extension wins
                        // and the rest are ignored.
                        if (file == null) continue;
                        var ext = Path.GetExtension(file).ToLowerInvariant();
                        if (ext is ".png" or ".jpg" or ".jpeg" or ".bmp" or ".webp")
                        {
                            var destDir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                                "data", "img", "sticky-note-images");
                            if (!System.IO.Directory.Exists(destDir))
                                System.IO.Directory.CreateDirectory(destDir);

                            var destPath = System.IO.Path.Combine(destDir,
                                $"{_note.Id}_{DateTime.Now:yyyyMMddHHmmss}.png");
                            File.Copy(file, destPath, true);
                            LoadImageToNote(destPath);
                            return true;
                        }
                    }
                }
            }

            // 3. Text on clipboard that is a file path (e.g. "D:\image.png")
            if (System.Windows.Clipboard.ContainsText())
            {
                string text = System.Windows.Clipboard.GetText();
                if (!string.IsNullOrEmpty(text))
                {
                    var ext = Path.GetExtension(text).ToLowerInvariant();
                    // The text must name an existing file with a supported image extension; other
                    // text falls through to return false.
                    if (File.Exists(text) && ext is ".png" or ".jpg" or ".jpeg" or ".bmp" or ".webp")
                    {
                        var destDir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                            "data", "img", "sticky-note-images");
                        if (!System.IO.Directory.Exists(destDir))
                            System.IO.Directory.CreateDirectory(destDir);

                        var destPath = System.IO.Path.Combine(destDir,
                            $"{_note.Id}_{DateTime.Now:yyyyMMddHHmmss}.png");
                        File.Copy(text, destPath, true);
                        LoadImageToNote(destPath);
                        return true;
                    }
                }
            }
        }
        catch { }

        return false;
    }

    /// <summary>
    /// Records the path as the note's image, then adds it at 20,20 with size 180 by 140.
    /// </summary>
    private void LoadImageToNote(string path)
    {
        try
        {
            _note.ImagePath = path;
            AddImageElement(path, 20, 20, 180, 140);
            MarkContentDirty();
        }
        catch { }
    }

    // ── Context menu ───────────────────────────────────────────

    private void CtxAddImage_Click(object sender, RoutedEventArgs e)
    {
        // Passes null arguments; ToolImage_Click checks for null before marking the event handled.
        ToolImage_Click(sender, null!);
    }

    private void CtxPaste_Click(object sender, RoutedEventArgs e)
    {
        // Text is pasted only when no image was taken from the clipboard, and it goes into a new
        // canvas element rather than into an existing one.
        if (!HandleClipboardPaste())
        {
            // Fallback: paste text at caret
            if (System.Windows.Clipboard.ContainsText())
            {
                var text = System.Windows.Clipboard.GetText();
                // Used only when no image was pasted. The text is added as a new canvas text
                // element.
                AddTextElement(text, 20, 20, 200, 100);
                _contentDirty = true;
                _saveTimer.Change(800, Timeout.Infinite);
            }
        }
    }

    /// <summary>
    /// Raised with this note when the context menu asks to open it in an editor; the subscriber
    /// decides what that does.
    /// </summary>
    public event EventHandler<StickyNote>? OpenInEditorRequested;

    private void CtxOpenInEditor_Click(object sender, RoutedEventArgs e)
    {
        OpenInEditorRequested?.Invoke(this, _note);
    }

    private void CtxColor_Click(object sender, RoutedEventArgs e)
    {
        // The menu item's Tag holds the hex color; items without a string tag do nothing.
        if (sender is MenuItem mi && mi.Tag is string hex)
            ApplyNoteColor(hex);
    }

    private void CtxPaper_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem mi && mi.Tag is string paperName)
        {
            // The Tag must match a PaperStyle name; unmatched tags change nothing.
            if (Enum.TryParse<PaperStyle>(paperName, out var paper))
            {
                _note.Paper = paper;
                LinedOverlay.Visibility = paper == PaperStyle.Lined
                    ? Visibility.Visible : Visibility.Collapsed;
                GridOverlay.Visibility = paper == PaperStyle.Grid
                    ? Visibility.Visible : Visibility.Collapsed;
                _contentDirty = true;
                _saveTimer.Change(500, Timeout.Infinite);
            }
        }
    }

    private void CtxTextColor_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem mi && mi.Tag is string color)
        {
            // Stores the chosen color, reads back EffectiveTextColorHex and repaints every canvas
            // text box with it.
            _note.TextColorHex = color;
            var fg = ParseColor(_note.EffectiveTextColorHex);
            foreach (UIElement child in NoteCanvas.Children)
            {
                if (child is Border wrapper && wrapper.Child is Canvas innerCanvas)
                    foreach (UIElement el in innerCanvas.Children)
                        if (el is TextBox tb)
                        {
                            tb.Foreground = new SolidColorBrush(fg);
                            tb.CaretBrush = new SolidColorBrush(fg);
                        }
            }
            MarkContentDirty();
        }
    }

    private void CtxImageOpacity_Click(object sender, RoutedEventArgs e)
    {
        // The Tag is parsed with invariant culture, so "0.5" reads the same on systems using a
        // decimal comma; unparsable tags do nothing.
        if (sender is MenuItem mi && mi.Tag is string val
            && double.TryParse(val, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double op))
        {
            _note.ImageOpacity = op;
            foreach (UIElement child in NoteCanvas.Children)
            {
                if (child is Border wrapper && wrapper.Child is Canvas innerCanvas)
                    foreach (UIElement el in innerCanvas.Children)
                        if (el is System.Windows.Controls.Image img)
                            img.Opacity = op;
            }
            MarkContentDirty();
        }
    }
    private void CtxFavorite_Click(object sender, RoutedEventArgs e)
    {
        // Toggles the flag and mirrors it on the star marker.
        _note.IsFavorite = !_note.IsFavorite;
        FavStar.Visibility = _note.IsFavorite ? Visibility.Visible : Visibility.Collapsed;

        _contentDirty = true;
        _saveTimer.Change(500, Timeout.Infinite);
    }

    private void CtxPin_Click(object sender, RoutedEventArgs e)
    {
        // Toggles pinning; Topmost and the indicator follow the new value.
        _note.IsPinned = !_note.IsPinned;
        Topmost = _note.IsPinned;
        PinIndicator.Visibility = _note.IsPinned ? Visibility.Visible : Visibility.Collapsed;

        _contentDirty = true;
        _saveTimer.Change(500, Timeout.Infinite);
    }

    private void CtxOpacity_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem mi && mi.Tag is string val
            && double.TryParse(val, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double op))
        {
            // The window's opacity mirrors the stored value directly.
            _note.Opacity = op;
            Opacity = op;

            _contentDirty = true;
            _saveTimer.Change(500, Timeout.Infinite);
        }
    }

    private void CtxGhost_Click(object sender, RoutedEventArgs e)
    {
        // Ghost mode is only switched on here. The handle already exists because the menu was
        // opened on the shown window, and afterwards mouse clicks pass through the window.
        _note.IsGhost = true;
        GhostIndicator.Visibility = Visibility.Visible;

        var hwnd = new WindowInteropHelper(this).Handle;
        int style = GetWindowLong(hwnd, GWL_EXSTYLE);
        SetWindowLong(hwnd, GWL_EXSTYLE, style | WS_EX_TRANSPARENT | WS_EX_LAYERED);

        _contentDirty = true;
        _saveTimer.Change(500, Timeout.Infinite);
    }

    /// <summary>
    /// async void because it is an event handler; every exception is caught and recorded as a
    /// breadcrumb.
    /// </summary>
    private async void CtxDelete_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The dialog blocks until answered; anything but Yes leaves the note alone.
            var result = Views.Dialogs.DarkMessageBox.Show(
                string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("Delete sticky note \"{0}\"?"), _note.Title) +
                "\n\n" + EvmeRen.Helpers.Localization.LocalizationManager.Tr("This cannot be undone."),
                EvmeRen.Helpers.Localization.LocalizationManager.Tr("DELETE STICKY NOTE"), MessageBoxButton.YesNo, MessageBoxImage.None);

            if (result == MessageBoxResult.Yes)
            {
                // If the service is not registered, the stored note is not deleted, but the window
                // still closes.
                var svc = App.Services.GetService<StickyNoteService>();
                if (svc != null)
                    await svc.DeleteNoteAsync(_note.Id);

                _manager.CloseNote(_note.Id);
            }
        }
        catch (Exception ex)
        {
            Helpers.CrashLogger.Breadcrumb($"CtxDelete_Click (suppressed): {ex.Message}");
        }
    }

    // ── Checklist ──────────────────────────────────────────────

    private void LoadChecklist()
    {
        // Only checklist notes switch views, hiding the rich text box and showing the list.
        if (_note.Type != StickyNoteType.Checklist) return;
        NoteContent.Visibility = Visibility.Collapsed;
        ChecklistPanel.Visibility = Visibility.Visible;
        RebuildChecklistUI();
    }

    private void RebuildChecklistUI()
    {
        // Clears and recreates every row, so any change to the list's length needs this call.
        ChecklistItems.Items.Clear();
        for (int i = 0; i < _note.Checklist.Count; i++)
        {
            var item = _note.Checklist[i];
            // Copy of the index for the closures; each row writes back to its own item.
            int idx = i;

            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 1, 0, 1) };

            var cb = new CheckBox { IsChecked = item.IsDone, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
            // These update the model and restart the save delay; the handlers added below also
            // toggle the strikethrough.
            cb.Checked += (_, _) => { _note.Checklist[idx].IsDone = true; MarkContentDirty(); };
            cb.Unchecked += (_, _) => { _note.Checklist[idx].IsDone = false; MarkContentDirty(); };

            var tb = new TextBox
            {
                Text = item.Text,
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = new SolidColorBrush(ParseColor(_note.EffectiveTextColorHex)),
                FontFamily = new FontFamily(_note.FontFamily),
                FontSize = FontScaleService.Scaled(12.0),
                Width = 160,
                CaretBrush = new SolidColorBrush(ParseColor(_note.EffectiveTextColorHex)),
                TextDecorations = item.IsDone ? System.Windows.TextDecorations.Strikethrough : null
            };
            tb.TextChanged += (_, _) => { _note.Checklist[idx].Text = tb.Text; MarkContentDirty(); };
            cb.Checked += (_, _) => tb.TextDecorations = System.Windows.TextDecorations.Strikethrough;
            cb.Unchecked += (_, _) => tb.TextDecorations = null;

            row.Children.Add(cb);
            row.Children.Add(tb);
            ChecklistItems.Items.Add(row);
        }
    }

    private void AddChecklistItem_Click(object sender, MouseButtonEventArgs e)
    {
        // New items start empty and are appended at the end.
        _note.Checklist.Add(new ChecklistItem { Text = "" });
        RebuildChecklistUI();
        MarkContentDirty();
        e.Handled = true;
    }

    // ── Persistence ────────────────────────────────────────────

    private void MarkContentDirty()
    {
        // Content changes wait 800 ms. Because one timer serves both flags, the latest Change call
        // sets the delay: a move (500 ms) right after an edit fires sooner, and one DebouncedSave
        // then handles both flags.
        _contentDirty = true;
        _saveTimer.Change(800, Timeout.Infinite);
    }

    private void ScheduleSave()
    {
        // Moves and resizes use the shorter 500 ms delay.
        _positionDirty = true;
        _saveTimer.Change(500, Timeout.Infinite);
    }

    /// <summary>
    /// Runs on the timer thread, so all work is queued onto the UI dispatcher where the window's
    /// properties and controls can be read.
    /// </summary>
    private void DebouncedSave()
    {
        try
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_positionDirty)
                {
                    _positionDirty = false;
                    // Removes the 28 of chrome added in ApplyPosition, floored at 100 by 50.
                    double w = Math.Max(100, Width - 28);
                    double h = Math.Max(50, Height - 28);
                    // The returned task is not awaited; the dispatcher action continues straight
                    // to the content check.
                    _manager.PersistPositionAsync(_note.Id, Left, Top, w, h);
                }

                if (_contentDirty)
                {
                    _contentDirty = false;
                    // Build text from canvas elements and save
                    try
                    {
                        // The content saved is plain text: each canvas text box with non-blank
                        // text goes on its own line in canvas order, trimmed at the ends, so boxes
                        // "a", "  ", "b" give "a", a newline, then "b". Image positions and sizes
                        // are not part of it.
                        var sb = new System.Text.StringBuilder();
                        foreach (UIElement child in NoteCanvas.Children)
                        {
                            if (child is Border wrapper && wrapper.Child is Canvas innerCanvas)
                            {
                                foreach (UIElement el in innerCanvas.Children)
                                {
                                    if (el is TextBox tb && !string.IsNullOrWhiteSpace(tb.Text))
                                        sb.AppendLine(tb.Text);
                                }
                            }
                        }
                        _note.ContentRtf = sb.ToString().Trim();
                        _note.ModifiedUtc = DateTime.UtcNow;
                        var svc = App.Services.GetService<StickyNoteService>();
                        // The update is started without waiting; nothing is saved if the service
                        // is not registered.
                        if (svc != null) _ = svc.UpdateNoteAsync(_note);
                    }
                    catch { }
                }
            }));
        }
        catch (Exception ex)
        {
            Helpers.CrashLogger.Breadcrumb($"DebouncedSave (suppressed): {ex.Message}");
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // The timer is disposed first so no further callbacks fire; pending changes are then
        // queued through DebouncedSave, whose dispatcher work runs afterwards.
        _saveTimer.Dispose();
        if (_positionDirty || _contentDirty) DebouncedSave();
        base.OnClosed(e);
    }

    // ── Color parsing ──────────────────────────────────────────

    private static Color ParseColor(string hex)
    {
        // Any string ColorConverter cannot parse yields the fixed fallback color instead of
        // throwing.
        try { return (Color)ColorConverter.ConvertFromString(hex); }
        catch { return Color.FromRgb(0xFF, 0xF9, 0xC4); }
    }
}
