/*
 * Shows a user's sticky notes as tilted, coloured cards grouped under game headings, with search,
 * a favourites filter and a cycling sort order. LoadNotesAsync is the single rebuild path: it
 * loads all notes from the note service, filters and sorts them by the current search, filter and
 * sort fields, and recreates every card from scratch. The search box, filter buttons, sort toggle,
 * font-scale changes and each context-menu action that changes a note all end by calling it.
 * Opening a note for editing or preview is handed to the host through the two events rather than
 * done here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using EvmeRen.Models;
using EvmeRen.Services;
using EvmeRen.Services.Social;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Controls
{
    public partial class StickyNotesShelf : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Both services are resolved once from the app container and may be null; every path that
        /// uses them checks first and does nothing when they are absent.
        /// </summary>
        private readonly StickyNoteService? _service;
        private readonly StickyNoteWindowManager? _windowManager;
        /// <summary>
        /// Count shown by the last rebuild, kept so a language change can re-format the count text
        /// without reloading the notes.
        /// </summary>
        private int _lastNoteCount;
        /// <summary>
        /// Order must match SortLabels index for index, because the toggle and the language refresh
        /// both map a mode to its label by position.
        /// </summary>
        private static readonly string[] _sortModes = { "recent", "alpha", "color", "game" };

        /// <summary>
        /// Raised by a double-click on a card, by the context menu's editor item, and after a new
        /// note is created.
        /// </summary>
        public event EventHandler<StickyNote>? EditNoteRequested;
        /// <summary>
        /// Raised on a single click; a double-click raises this first and then EditNoteRequested.
        /// </summary>
        public event EventHandler<StickyNote>? PreviewNoteRequested;

        /// <summary>
        /// Either "all" or "favorites"; any other value shows all notes.
        /// </summary>
        private string _filterMode = "all";
        private string _sortMode = "recent";
        private string _searchQuery = "";

        public StickyNotesShelf()
        {
            InitializeComponent();
            _service = App.Services.GetService<StickyNoteService>();
            _windowManager = App.Services.GetService<StickyNoteWindowManager>();
            // Subscription is tied to Loaded and removed on Unloaded, so the handler is attached
            // only while the control is in the visual tree.
            this.Loaded += (_, _) => EvmeRen.Services.Core.FontScaleService.Instance.ScaleChanged += OnScaleChanged;
            this.Unloaded += (_, _) => EvmeRen.Services.Core.FontScaleService.Instance.ScaleChanged -= OnScaleChanged;

            // Language refresh: re-resolve cached _Tr strings in this surface.
            LocalizationRefresh.OnLanguageChanged(this, () =>
            {
                NoteCountText.Text = string.Format(LocalizationManager.Tr("{0} {1}"), _lastNoteCount, _lastNoteCount == 1 ? LocalizationManager.Tr("note") : LocalizationManager.Tr("notes"));
                // IndexOf gives -1 for an unknown mode, and the check leaves the label unchanged
                // in that case.
                int labelIdx = Array.IndexOf(_sortModes, _sortMode);
                if (labelIdx >= 0) SortLabel.Text = SortLabels[labelIdx];
            });
        }

        private void OnScaleChanged()
        {
            // Card font sizes are computed with Scaled when each card is built, so a scale change
            // needs a full rebuild to take effect.
            LoadNotesAsync();
        }

        public async System.Threading.Tasks.Task LoadNotesAsync()
        {
            if (_service == null) return;

            // The full note set is loaded on every rebuild; filtering and sorting happen here, not
            // in the service.
            var data = await _service.LoadAsync();
            IEnumerable<StickyNote> notes = data.Notes;

            // An empty query skips the search filter entirely, so every note passes.
            var searchTerms = SearchTerms.Parse(_searchQuery);
            if (!searchTerms.IsEmpty)
                notes = notes.Where(n =>
                {
                    // Each note gets its own match state; title, game, plain body text and tags are
                    // fed in, and the note is kept when the state reports a match.
                    var state = searchTerms.Begin();
                    state.Add(n.Title);
                    state.Add(n.GameName);
                    state.Add(RtfToSearchText(n.ContentRtf));
                    state.AddRange(n.Tags);
                    return state.Matched;
                });

            if (_filterMode == "favorites")
                notes = notes.Where(n => n.IsFavorite);

            // Pinned notes come first in every mode; the mode only picks the secondary key. In
            // "game" mode a note without a game sorts under "ZZZZ", so it falls after most named
            // games, and the default "recent" mode shows the newest modification first.
            notes = _sortMode switch
            {
                "color" => notes.OrderByDescending(n => n.IsPinned).ThenBy(n => n.EffectiveColorHex),
                "game" => notes.OrderByDescending(n => n.IsPinned).ThenBy(n => string.IsNullOrEmpty(n.GameName) ? "ZZZZ" : n.GameName),
                "alpha" => notes.OrderByDescending(n => n.IsPinned).ThenBy(n => n.Title),
                _ => notes.OrderByDescending(n => n.IsPinned).ThenByDescending(n => n.ModifiedUtc)
            };

            // Materialising once matters: the filters are deferred, so enumerating the query twice
            // would parse every note's RTF twice.
            var noteList = notes.ToList();
            _lastNoteCount = noteList.Count;
            // Old cards are removed before rebuilding so repeated loads do not stack duplicates.
            GroupedNotesPanel.Children.Clear();

            NoteCountText.Text = string.Format(LocalizationManager.Tr("{0} {1}"), noteList.Count, noteList.Count == 1 ? LocalizationManager.Tr("note") : LocalizationManager.Tr("notes"));

            // Computed before the card build so the finally block can still set the empty state if
            // building throws.
            bool isEmpty = noteList.Count == 0;
            try
            {
                // Notes without a game are grouped under "General", which is ordered as "ZZZZ" to
                // put it last. GroupBy keeps the sorted order of notes inside each group, so
                // pinned-first ordering holds per heading.
                var grouped = noteList.GroupBy(n => string.IsNullOrEmpty(n.GameName) ? "General" : n.GameName)
                    .OrderBy(g => g.Key == "General" ? "ZZZZ" : g.Key);

                foreach (var group in grouped)
                {
                    var header = new TextBlock
                    {
                        Text = group.Key.ToUpperInvariant(),
                        FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                        FontSize = EvmeRen.Services.Core.FontScaleService.Scaled(11),
                        FontWeight = FontWeights.Bold,
                        Foreground = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55)),
                        Margin = new Thickness(8, 12, 0, 6)
                    };
                    GroupedNotesPanel.Children.Add(header);

                    var wrap = new WrapPanel();
                    foreach (var note in group)
                        wrap.Children.Add(CreateNoteCard(note));
                    GroupedNotesPanel.Children.Add(wrap);
                }
            }
            finally
            {
                // Runs whether or not the card build succeeds, so the empty-state panel always
                // reflects the filtered count.
                EmptyState.Visibility = isEmpty ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private Border CreateNoteCard(StickyNote note)
        {
            var bgColor = ParseColor(note.EffectiveColorHex);
            var textColor = ParseColor(note.EffectiveTextColorHex);
            // The folded-corner colour is the background darkened to 85 percent, truncated by the
            // byte cast; for #FFF176 that is 255→216, 241→204, 118→100.
            byte curlR = (byte)(bgColor.R * 0.85);
            byte curlG = (byte)(bgColor.G * 0.85);
            byte curlB = (byte)(bgColor.B * 0.85);

            // Tag holds the note so the click handler can recover it from the sender; the tilt
            // rotates the card about its centre.
            var card = new Border
            {
                Width = 160,
                Height = 120,
                Margin = new Thickness(6),
                CornerRadius = new CornerRadius(3),
                Background = new SolidColorBrush(bgColor),
                Cursor = Cursors.Hand,
                ClipToBounds = true,
                Tag = note,
                RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
                RenderTransform = new RotateTransform(note.TiltDegrees),
                Effect = new DropShadowEffect
                {
                    Direction = 315,
                    BlurRadius = 8,
                    ShadowDepth = 3,
                    Opacity = 0.35
                }
            };

            var grid = new Grid();

            // A 14 by 14 right triangle in the top-right corner, drawn in the darker colour to
            // look like a folded corner.
            var curl = new Polygon
            {
                Points = new PointCollection { new System.Windows.Point(0, 0), new System.Windows.Point(14, 0), new System.Windows.Point(14, 14) },
                Fill = new SolidColorBrush(Color.FromRgb(curlR, curlG, curlB)),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top
            };
            grid.Children.Add(curl);

            var stack = new StackPanel
            {
                Margin = new Thickness(10, 8, 10, 8)
            };

            if (!string.IsNullOrEmpty(note.Title))
            {
                stack.Children.Add(new TextBlock
                {
                    Text = note.Title,
                    FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                    FontSize = EvmeRen.Services.Core.FontScaleService.Scaled(11),
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(textColor),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(0, 0, 0, 4)
                });
            }

            // Preview is the note's plain text cut to 120 characters; an empty body adds no
            // preview line.
            string preview = ExtractPlainText(note.ContentRtf);
            if (!string.IsNullOrEmpty(preview))
            {
                stack.Children.Add(new TextBlock
                {
                    Text = preview,
                    FontFamily = new System.Windows.Media.FontFamily(note.FontFamily),
                    FontSize = EvmeRen.Services.Core.FontScaleService.Scaled(9),
                    Foreground = new SolidColorBrush(textColor),
                    TextWrapping = TextWrapping.Wrap,
                    MaxHeight = 50,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Opacity = 0.8
                });
            }

            grid.Children.Add(stack);

            // The game label sits at the bottom-left and is trimmed to 120 pixels so long names do
            // not overflow the 160-pixel card.
            if (!string.IsNullOrEmpty(note.GameName))
            {
                var tagBorder = new Border
                {
                    VerticalAlignment = VerticalAlignment.Bottom,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(6, 0, 0, 6),
                    Padding = new Thickness(4, 1, 4, 1),
                    CornerRadius = new CornerRadius(2),
                    Background = new SolidColorBrush(Color.FromArgb(0x28, 0x00, 0x00, 0x00)),
                    Child = new TextBlock
                    {
                        Text = note.GameName,
                        FontSize = EvmeRen.Services.Core.FontScaleService.Scaled(7),
                        FontWeight = FontWeights.SemiBold,
                        Foreground = new SolidColorBrush(textColor),
                        Opacity = 0.6,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        MaxWidth = 120
                    }
                };
                grid.Children.Add(tagBorder);
            }

            if (note.IsFavorite)
            {
                grid.Children.Add(new TextBlock
                {
                    Text = "★",
                    FontSize = EvmeRen.Services.Core.FontScaleService.Scaled(12),
                    Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xD7, 0x00)),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(4, 2, 0, 0)
                });
            }

            if (note.IsPinned)
            {
                // The right margin of 18 keeps the pin clear of the 14-pixel folded corner.
                grid.Children.Add(new TextBlock
                {
                    Text = "📌",
                    FontSize = EvmeRen.Services.Core.FontScaleService.Scaled(11),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 1, 18, 0)
                });
            }

            card.Child = grid;

            card.MouseLeftButtonDown += NoteCard_Click;

            // A new Separator is made each time because a WPF element can have only one parent, so
            // one instance cannot be added to the menu twice.
            Separator MakeSep() => new Separator { Style = (System.Windows.Style)System.Windows.Application.Current.FindResource("CtxSep") };

            var ctx = new ContextMenu();

            var openEditor = new MenuItem { Header = "✏  " + LocalizationManager.Tr("OPEN IN EDITOR"), Tag = note };
            openEditor.Click += (s, e) => EditNoteRequested?.Invoke(this, note);
            ctx.Items.Add(openEditor);

            var openFloating = new MenuItem { Header = "📌  " + LocalizationManager.Tr("OPEN FLOATING"), Tag = note };
            // Opens the note in its own window without bringing it to the front; any failure is
            // swallowed.
            openFloating.Click += async (s, e) =>
            {
                try
                {
                    if (_windowManager != null)
                        await _windowManager.OpenNoteAsync(note, bringToFront: false);
                }
                catch { }
            };
            ctx.Items.Add(openFloating);

            ctx.Items.Add(MakeSep());

            // The header is fixed when the card is built; it reflects the new state only because
            // the toggle ends with a full rebuild.
            var favItem = new MenuItem { Header = note.IsFavorite ? "⭐  " + LocalizationManager.Tr("UNFAVORITE") : "⭐  " + LocalizationManager.Tr("FAVORITE"), Tag = note };
            favItem.Click += async (s, e) =>
            {
                try
                {
                    if (_service != null)
                    {
                        await _service.ToggleFavoriteAsync(note.Id);
                        await LoadNotesAsync();
                    }
                }
                catch { }
            };
            ctx.Items.Add(favItem);

            var pinItem = new MenuItem { Header = note.IsPinned ? "📍  " + LocalizationManager.Tr("UNPIN") : "📍  " + LocalizationManager.Tr("PIN"), Tag = note };
            pinItem.Click += async (s, e) =>
            {
                try
                {
                    // The flag is flipped on the in-memory note before it is saved, so the object
                    // is already changed even if the save throws.
                    note.IsPinned = !note.IsPinned;
                    if (_service != null)
                    {
                        await _service.UpdateNoteAsync(note);
                        await LoadNotesAsync();
                    }
                }
                catch { }
            };
            ctx.Items.Add(pinItem);

            ctx.Items.Add(MakeSep());

            var colorMenu = new MenuItem { Header = "🎨  " + LocalizationManager.Tr("NOTE COLOR") };
            // Palette offered in the submenu; the names are shown as written and are not passed
            // through Tr.
            var colorOptions = new (string Name, string Hex)[] {
                ("DARK", "#424242"), ("YELLOW", "#FFF176"), ("ORANGE", "#FFB74D"), ("CORAL", "#FF8A80"),
                ("PINK", "#F48FB1"), ("MINT", "#A5D6A7"), ("SKY BLUE", "#81D4FA"), ("LAVENDER", "#CE93D8"),
                ("TEAL", "#4DB6AC") };
            foreach (var (name, hex) in colorOptions)
            {
                var colorItem = new MenuItem { Header = "■  " + name, Tag = hex };
                colorItem.Click += async (s, e) =>
                {
                    try
                    {
                        // Each item's handler captures its own hex value from the loop, then saves
                        // the note and rebuilds the shelf.
                        note.CustomColorHex = hex;
                        if (_service != null)
                        {
                            await _service.UpdateNoteAsync(note);
                            await LoadNotesAsync();
                        }
                    }
                    catch { }
                };
                colorMenu.Items.Add(colorItem);
            }
            ctx.Items.Add(colorMenu);

            ctx.Items.Add(MakeSep());

            var exportItem = new MenuItem { Header = "📋  " + LocalizationManager.Tr("COPY NOTE TEXT") };
            exportItem.Click += (s, e) =>
            {
                try
                {
                    // The title is the fallback: when the body loads from RTF, only the trimmed
                    // body text is copied; the title is copied only when there is no body or it
                    // fails to parse.
                    string text = note.Title ?? "";
                    if (!string.IsNullOrEmpty(note.ContentRtf))
                    {
                        try
                        {
                            var flowDoc = new System.Windows.Controls.RichTextBox();
                            using var ms = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(note.ContentRtf));
                            var range = new System.Windows.Documents.TextRange(flowDoc.Document.ContentStart, flowDoc.Document.ContentEnd);
                            range.Load(ms, System.Windows.DataFormats.Rtf);
                            text = range.Text.Trim();
                        }
                        catch { }
                    }
                    System.Windows.Clipboard.SetText(text);
                }
                catch { }
            };
            ctx.Items.Add(exportItem);

            ctx.Items.Add(MakeSep());

            var deleteItem = new MenuItem { Header = "✖  " + LocalizationManager.Tr("DELETE"), Foreground = new SolidColorBrush(Color.FromRgb(0xF4, 0x43, 0x36)), Tag = note };
            deleteItem.Click += async (s, e) =>
            {
                try
                {
                    // Deletion asks for confirmation first; anything other than Yes leaves the
                    // note untouched.
                    var result = EvmeRen.Views.Dialogs.DarkMessageBox.Show(
                        string.Format(LocalizationManager.Tr("Delete sticky note \"{0}\"?"), note.Title) + "\n\n" +
                        LocalizationManager.Tr("This cannot be undone."),
                        LocalizationManager.Tr("DELETE STICKY NOTE"), MessageBoxButton.YesNo, MessageBoxImage.None);
                    if (result == MessageBoxResult.Yes && _service != null)
                    {
                        // Close the floating window if the note is currently open.
                        if (_windowManager != null && _windowManager.IsNoteOpen(note.Id))
                            _windowManager.CloseNote(note.Id);
                        await _service.DeleteNoteAsync(note.Id);
                        await LoadNotesAsync();
                    }
                }
                catch { }
            };
            ctx.Items.Add(deleteItem);

            card.ContextMenu = ctx;

            return card;
        }

        private void NoteCard_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border border && border.Tag is StickyNote note)
            {
                // WPF reports ClickCount 1 on the first press of a double-click and 2 on the
                // second, so a double-click shows the preview and then opens the editor.
                if (e.ClickCount >= 2)
                    EditNoteRequested?.Invoke(this, note);
                else
                    PreviewNoteRequested?.Invoke(this, note);
            }
        }

        /// <summary>
        /// Checks the content limit against the current note count before charging the action fee,
        /// so a user already at the limit is never charged. The note is created with empty content,
        /// the shelf is rebuilt, and the editor is opened for it.
        /// </summary>
        private async void NewNote_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_service == null) return;
                var loaded = await _service.LoadAsync();
                if (!EvmeRen.Helpers.ProContentLimitGate.EnsureCanAdd(loaded.Notes.Count)) return;
                if (!await EvmeRen.Services.Economy.ActionFeeService.TryChargeAsync(
                        EvmeRen.Services.Economy.ActionFeeService.CreateStickyNote, "sticky_create", "Created sticky note")) return;
                var note = await _service.AddNoteAsync("");
                await LoadNotesAsync();
                EditNoteRequested?.Invoke(this, note);
            }
            catch { }
        }

        /// <summary>
        /// Example: a 200-character body becomes its first 120 characters plus "...", 123
        /// characters in all; text of 120 or fewer is returned as is.
        /// </summary>
        private static string ExtractPlainText(string rtf)
        {
            string text = RtfToSearchText(rtf);
            return text.Length > 120 ? text.Substring(0, 120) + "..." : text;
        }

        /// <summary>The note's whole plain text, for the preview and the search.</summary>
        private static string RtfToSearchText(string rtf)
        {
            // The RTF string is encoded as UTF-8 bytes and loaded into a detached FlowDocument, so
            // no visible control is involved.
            if (string.IsNullOrEmpty(rtf)) return string.Empty;
            try
            {
                var flowDoc = new FlowDocument();
                using var ms = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(rtf));
                var range = new System.Windows.Documents.TextRange(flowDoc.ContentStart, flowDoc.ContentEnd);
                range.Load(ms, System.Windows.DataFormats.Rtf);
                return range.Text.Trim();
            }
            catch
            {
                // If WPF cannot parse the RTF, a regex strips brace groups that contain no closing
                // brace and control words with their optional number and trailing space; for
                // example "\b bold\b0" becomes "bold".
                return System.Text.RegularExpressions.Regex.Replace(rtf, @"\{[^}]*\}|\\[a-z]+\d*\s?", "");
            }
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Every keystroke stores the query and triggers a full reload.
            _searchQuery = SearchBox.Text;
            LoadNotesAsync();
        }

        private void FilterAll_Click(object sender, MouseButtonEventArgs e)
        {
            _filterMode = "all";
            // The selected filter is highlighted with a dark background and the other is cleared.
            FilterAll.Background = new SolidColorBrush(Color.FromRgb(0x1A, 0x1A, 0x1A));
            FilterFav.Background = new SolidColorBrush(Colors.Transparent);
            LoadNotesAsync();
        }

        private void FilterFav_Click(object sender, MouseButtonEventArgs e)
        {
            _filterMode = "favorites";
            FilterFav.Background = new SolidColorBrush(Color.FromRgb(0x1A, 0x1A, 0x1A));
            FilterAll.Background = new SolidColorBrush(Colors.Transparent);
            LoadNotesAsync();
        }

        /// <summary>
        /// Rebuilt on each access so the labels use whatever language is current.
        /// </summary>
        private static string[] SortLabels => new[] { LocalizationManager.Tr("SORT: RECENT"), LocalizationManager.Tr("SORT: A-Z"), LocalizationManager.Tr("SORT: COLOR"), LocalizationManager.Tr("SORT: GAME") };

        private void SortToggle_Click(object sender, MouseButtonEventArgs e)
        {
            int idx = Array.IndexOf(_sortModes, _sortMode);
            // The modes cycle recent, alpha, color, game and back to recent; an unknown mode gives
            // index -1, which wraps to 0 and resets to recent.
            idx = (idx + 1) % _sortModes.Length;
            _sortMode = _sortModes[idx];
            SortLabel.Text = SortLabels[idx];
            LoadNotesAsync();
        }

        private static Color ParseColor(string hex)
        {
            // A colour string the converter cannot parse falls back to pale yellow instead of
            // failing the card build.
            try { return (Color)ColorConverter.ConvertFromString(hex); }
            catch { return Color.FromRgb(0xFF, 0xF9, 0xC4); }
        }
    }
}
