using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EvmeRen.Controls.Retro
{
    public partial class ConsoleInfoCard : UserControl
    {
        public bool IsContextMenuOpen => _contextMenuOpen;

        /// <summary>
        /// This flag is set and cleared by the card's context-menu opening and closing events, so
        /// it is true only while the card's own menu is showing.
        /// </summary>
        private bool _contextMenuOpen;

        // Select-all mode. Set by Select All.
        // While set, the next Copy copies the entire card (all text + all images) regardless
        // of any per-TextBox selection, and the multi-image highlight is shown.
        private bool _selectAllMode;

        // All the images in the current selection, in display order (console logo first, then
        // the flagship). Multi-image copy puts every one of these on the clipboard.
        private readonly List<BitmapSource> _selectedImages = new();
        // The text boxes the copy highlight has painted, with whatever foreground and
        // background each had set locally, so clearing the highlight puts them back.
        private readonly Dictionary<TextBox, (object Fore, object Back)> _paintedBoxes = new();

        public ConsoleInfoCard()
        {
            InitializeComponent();
            // The card takes keyboard focus whenever the mouse enters it, which is what lets the
            // Esc and Ctrl shortcuts reach it without a click first.
            MouseEnter += (_,_) => FocusCard();
            // Switching console entries swaps DataContext; drop any selection so the new image
            // isn't overlaid by the previous console's selection rectangle.
            DataContextChanged += (_,_) => ClearSelections();
        }
        // Focus the card (mouse is over it now, which is what the keyboard wants to be scoped
        // to) without yanking focus from a text box the user is typing in.
        private void FocusCard()
        {
            if (!CardRoot.IsKeyboardFocusWithin) CardRoot.Focus();
        }

        private static Brush CreateFrozen(Color c)
        {
            var brush = new SolidColorBrush(c);
            brush.Freeze();
            return brush;
        }

        private void Card_ContextMenuOpening(object sender, ContextMenuEventArgs e) => _contextMenuOpen = true;
        private void Card_ContextMenuClosing(object sender, ContextMenuEventArgs e) => _contextMenuOpen = false;

        // ---- selection highlight (click anywhere to drop it) ----

        // A left press anywhere on the card clears every selection. Preview so it runs before
        // a text box handles the press. Images set their own selection on the same click
        // (after this runs), so clicking an image still selects it.
        private void CardRoot_PreviewMouseDown(object sender, MouseButtonEventArgs e)
            => ClearSelections();

        // Both console logos (left and flagship) are clickable: clicking one selects it and
        // clears everything else.
        private void ConsoleImage_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ClearSelections();
            // An overlay's visibility and the image list are only set after ClearSelections has
            // run at the start of the handler, so a click shows exactly one image as selected.
            if (ImageSelectionOverlay != null) ImageSelectionOverlay.Visibility = Visibility.Visible;
            AddImage(ConsoleImageControl?.Source);
            FocusCard();
            // Handling the press stops it from bubbling further up the card.
            e.Handled = true;
        }

        private void FlagshipImage_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ClearSelections();
            if (FlagshipSelectionOverlay != null) FlagshipSelectionOverlay.Visibility = Visibility.Visible;
            AddImage(FlagshipImageControl?.Source);
            FocusCard();
            e.Handled = true;
        }

        // Keyboard shortcuts scoped to the card: Esc deselects, Ctrl+A selects all and Ctrl+C
        // copies, without click-drag or a right-click.
        private void CardRoot_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) { ClearSelections(); e.Handled = true; return; }
            // Ctrl must be held, and other modifiers held alongside it still count, so
            // Ctrl+Shift+C copies as well.
            if ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control) return;
            if (e.Key == Key.A) { SelectAllContent(); e.Handled = true; }
            else if (e.Key == Key.C) { CopySelection(); e.Handled = true; }
        }

        // ---- Select All / Copy (right-click menu) ----

        private void SelectAll_Click(object sender, RoutedEventArgs e) => SelectAllContent();

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            // Nothing selected yet -> copy everything.
            if (!HasAnySelection()) SelectAllContent();
            CopySelection();
        }

        // Enter select-all mode and light up everything: the text fields and both console
        // images on the right.
        private void SelectAllContent()
        {
            _selectAllMode = true;
            // The image list is rebuilt from scratch, so the logo comes first and the flagship
            // second whatever was clicked earlier.
            _selectedImages.Clear();
            if (ImageSelectionOverlay != null) ImageSelectionOverlay.Visibility = Visibility.Visible;
            if (FlagshipSelectionOverlay != null) FlagshipSelectionOverlay.Visibility = Visibility.Visible;
            AddImage(ConsoleImageControl?.Source);
            AddImage(FlagshipImageControl?.Source);
            // Paint every text box with the selection highlight, saving its local colours
            // first so ClearSelections can put them back.
            foreach (TextBox tb in Boxes())
            {
                // The original values are saved only the first time a box is painted. Running
                // Select All twice would otherwise save the highlight brushes as the box's own
                // colours.
                if (!_paintedBoxes.ContainsKey(tb))
                    _paintedBoxes[tb] = (tb.ReadLocalValue(Control.ForegroundProperty), tb.ReadLocalValue(Control.BackgroundProperty));
                tb.Foreground = SelectedTextBrush;
                tb.Background = SelectedFillBrush;
            }
        }

        // Queue an image for copy; same image clicked twice stays deduped.
        private void AddImage(ImageSource src)
        {
            // Only a BitmapSource can be encoded, so a null source or any other kind of
            // ImageSource is quietly left out of the copy.
            if (src is BitmapSource bmp && !_selectedImages.Contains(bmp)) _selectedImages.Add(bmp);
        }

        private void CopySelection()
        {
            // Build the text block: all text in select-all mode, else the selected slices.
            var lines = new List<string>();
            foreach (var tb in Boxes())
            {
                // In select-all mode the whole text of each box is copied, even where the box has
                // no selection of its own.
                var t = _selectAllMode ? tb.Text : tb.SelectedText;
                // Blank and whitespace-only pieces are skipped, and the rest are trimmed, so empty
                // fields add no blank lines.
                if (!string.IsNullOrWhiteSpace(t)) lines.Add(t.Trim());
            }
            bool hasText = lines.Count > 0;
            bool hasImage = _selectedImages.Count > 0;
            // With no text and no image, the clipboard is left as it was, not cleared.
            if (!hasText && !hasImage) return;

            try
            {
                // Put text, RTF (text + every selected image), and the first image on the
                // clipboard together. Word/Outlook/Slides read the rich formats; plain-text
                // targets get the text. Multiple images go into the RTF; only the first image
                // is set as a native CF_BITMAP fallback for targets that ignore RTF.
                var data = new DataObject();
                if (hasText)  data.SetText(string.Join(Environment.NewLine, lines));
                if (hasImage)
                {
                    // The RTF payload is only added when there is an image, so a text-only copy
                    // puts plain text alone on the clipboard.
                    data.SetData(DataFormats.Rtf, BuildRtf(lines));
                    // Only the first selected image is offered as a native bitmap. Any others
                    // reach the clipboard only through the RTF.
                    data.SetImage(_selectedImages[0]);
                }
                // The second argument, true, keeps the data on the clipboard after the application
                // exits.
                Clipboard.SetDataObject(data, true);
            }
            catch
            {
                // Clipboard contention is transient; silent failure is acceptable.
            }
        }

        private bool HasAnySelection()
        {
            if (_selectAllMode) return true;
            if (_selectedImages.Count > 0) return true;
            foreach (var tb in Boxes()) if (tb.SelectionLength > 0) return true;
            return false;
        }

        private void ClearSelections()
        {
            _selectAllMode = false;
            // Reset caret + selection offset on every text block so the highlight is gone.
            foreach (var tb in Boxes()) tb.Select(0, 0);
            foreach (var kv in _paintedBoxes)
            {
                RestoreValue(kv.Key, Control.ForegroundProperty, kv.Value.Fore);
                RestoreValue(kv.Key, Control.BackgroundProperty, kv.Value.Back);
            }
            _paintedBoxes.Clear();
            if (ImageSelectionOverlay != null) ImageSelectionOverlay.Visibility = Visibility.Collapsed;
            if (FlagshipSelectionOverlay != null) FlagshipSelectionOverlay.Visibility = Visibility.Collapsed;
            _selectedImages.Clear();
        }

        // Put back exactly what the box had: a saved UnsetValue means there was no local
        // value, so it is cleared instead of freezing a local.
        private static void RestoreValue(DependencyObject target, DependencyProperty prop, object saved)
        {
            // SetValue with the saved UnsetValue would not work as a reset, so the property is
            // cleared instead to give back the inherited or styled colour.
            if (saved == DependencyProperty.UnsetValue) target.ClearValue(prop);
            else target.SetValue(prop, saved);
        }

        // One rich-text clipboard payload: the copied lines as Segoe UI text, with each
        // selected logo embedded as an \pict picture. RTF is what rich-text targets
        // (Word, Outlook, Slides) read; text controls read the plain-text sibling
        // instead.
        private string BuildRtf(List<string> lines)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(@"{\rtf1\ansi\ansicpg1252\deff0{\fonttbl{\f0\fnil\fcharset0 Segoe UI;}}\viewkind4\uc1\f0\fs22 ");
            // Multiple images: each in turn, separated by paragraph breaks.
            foreach (var bmp in _selectedImages) sb.Append(ImagePict(bmp)).Append(@"\par ");
            foreach (var line in lines) sb.Append(RtfEscape(line)).Append(@"\par ");
            sb.Append('}');
            return sb.ToString();
        }

        // RTF special characters must travel as escapes; non-ASCII rides the \uN form
        // so accented card text is not lost when the target guesses a codepage.
        private static string RtfEscape(string s)
        {
            var sb = new System.Text.StringBuilder(s.Length);
            foreach (var ch in s)
            {
                switch (ch)
                {
                    // Backslash and braces are RTF control characters, and writing them bare would
                    // break the document's group structure.
                    case '\\': case '{': case '}': sb.Append('\\').Append(ch); break;
                    case '\n': sb.Append(@"\line "); break;
                    // A '\r' is dropped so that a CRLF pair turns into a single \line, not two.
                    case '\r': break;
                    default:
                        if (ch < 128) sb.Append(ch);
                        else sb.Append(@"\u").Append((int)ch).Append('?');
                        break;
                }
            }
            return sb.ToString();
        }

        // Embed a bitmap as an Office \pict PNG block. Sizes are carried twice: pixels, and
        // goals in twentieths of a point (the picwgoal convention) so Word and Slides pick up
        // the same footprint the logo has on screen rather than guessing a DPI.
        private static string ImagePict(BitmapSource bmp)
        {
            // The PNG encoding runs through ImageDecodeGate.Run, and its byte array is the only
            // thing used from the call.
            byte[] data = EvmeRen.Helpers.Imaging.ImageDecodeGate.Run(() =>
            {
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bmp));
                using var ms = new System.IO.MemoryStream();
                enc.Save(ms);
                return ms.ToArray();
            });
            var hex = new System.Text.StringBuilder(data.Length * 2);
            // RTF \pict data is hex text, two lowercase digits per byte, so the block is twice the
            // PNG's size: a 3000-byte PNG becomes 6000 characters.
            foreach (byte b in data) hex.Append(b.ToString("x2"));
            // picwgoal/pichgoal are in twips, 1440 per inch, against WPF's 96 pixels per inch, so
            // one pixel is 15 twips: a 64x48 logo gives goals of 960x720.
            int goalW = (int)(bmp.PixelWidth * 1440.0 / 96.0);
            int goalH = (int)(bmp.PixelHeight * 1440.0 / 96.0);
            return $@"{{\pict\pngblip\picw{bmp.PixelWidth}\pich{bmp.PixelHeight}\picwgoal{goalW}\pichgoal{goalH} {hex}}}";
        }

        // Every TextBox in the card, in visual order.
        private IEnumerable<TextBox> Boxes()
        {
            foreach (var d in Tree(CardRoot))
                if (d is TextBox tb) yield return tb;
        }

        /// <summary>
        /// This walks the visual tree depth-first, parent before children. It only sees elements
        /// that have already been realised, so templates that haven't loaded yet contribute no
        /// boxes.
        /// </summary>
        private static IEnumerable<DependencyObject> Tree(DependencyObject root)
        {
            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                var c = VisualTreeHelper.GetChild(root, i);
                yield return c;
                foreach (var d in Tree(c)) yield return d;
            }
        }

        // Dark selection highlight, used on the card only.
        private static readonly Brush SelectedFillBrush = CreateFrozen(Color.FromArgb(0xB3, 0x00, 0x00, 0x00));
        private static readonly Brush SelectedTextBrush = Brushes.White;
    }
}
