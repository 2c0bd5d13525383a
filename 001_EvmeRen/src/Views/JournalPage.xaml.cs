/*
 * Runs the journal page: a bookshelf of long-form entries, a read-only reader panel, and one
 * rich-text editor that serves both journal entries and sticky notes, behind an entitlement
 * overlay. The view model holds the page state: the open entry, the open sticky note and the
 * IsStickyMode flag. OpenEditor and OpenStickyEditor set that state and switch panels, and save,
 * delete and favourite use it to choose between their sticky branch and their journal branch.
 * Actions that cost credits call ActionFeeService.TryChargeAsync before changing anything and stop
 * when it returns false. After a save or delete, the panels switch back to the shelf and
 * RefreshBookshelfAsync reloads the list and the statistics. Shelf and cache handlers attached in
 * the constructor are detached again on Unloaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using EvmeRen.Models;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Achievements;
using EvmeRen.Helpers.Dev;
using EvmeRen.Helpers.Ledger;
using EvmeRen.Helpers.Localization;
using EvmeRen.Controls;
using EvmeRen.ViewModels;
using EvmeRen.Services.Economy;
using EvmeRen.Views.Dialogs;
using System.Threading.Tasks;

namespace EvmeRen.Views
{
    /// <summary>
    /// Code-behind for JournalPage — rich text editor gated by the
    /// "journal_page_unlocked" server entitlement.
    /// </summary>
    public partial class JournalPage : UserControl
    {
        /// <summary>
        /// Set the first time ShowInReader runs, so the reader title's language-change callback is
        /// registered once per page instance and not again on every reader open.
        /// </summary>
        private bool _readerTitleLanguageHookAttached;
        /// <summary>
        /// Raw title last passed to ShowInReader. The language callback uses it to tell whether the
        /// reader shows the localized fallback heading, which has to be translated again.
        /// </summary>
        private string _readerLastRawTitle;
        /// <summary>
        /// True while the reader shows the welcome entry, whose heading is a translated word and
        /// not the entry's stored title.
        /// </summary>
        private bool _readerShowingWelcome;
        /// <summary>
        /// True when the open entry had no title and the editor shows the translated placeholder.
        /// SaveCurrentEntry then stores an empty title if the placeholder text was left unchanged.
        /// </summary>
        private bool _editorTitleIsPlaceholder;
        // Spine colours cycled through by clicking the spine preview.
        private static readonly string[] _spineColors =
        {
            "#4CAF50", "#2196F3", "#FF9800", "#9C27B0", "#F44336",
            "#00BCD4", "#CDDC39", "#E91E63", "#3F51B5", "#FF5722",
            "#009688", "#FFC107", "#673AB7", "#795548", "#607D8B"
        };
        /// <summary>
        /// Index into _spineColors of the colour last applied by SpineColor_Click. It starts at 0,
        /// so the first click moves to the second colour. The index belongs to the page, so the
        /// next entry edited continues from where the last one stopped.
        /// </summary>
        private int _spineColorIndex = 0;
        /// <summary>
        /// Re-entry guard. It is set while Editor_SelectionChanged copies the selection's
        /// formatting into the toolbar combos, so FontSize_Changed and StickyFontCombo_Changed do
        /// not write those synced values back onto the selection.
        /// </summary>
        private bool _suppressToolbarUpdate = false;
        /// <summary>
        /// Set by OpenEditor while it preselects the entry's game, so
        /// EditorGameCombo_SelectionChanged does not overwrite the entry's cover and spine colour
        /// just because an entry was opened.
        /// </summary>
        private bool _suppressGameComboSync = false;

        /// <summary>
        /// The view model is created in the constructor and, being readonly, is never replaced for
        /// the life of the page.
        /// </summary>
        public JournalPageViewModel ViewModel => _viewModel;

        // Sticky-notes typeface options (display name doubles as the font family source).
        private static readonly string[] _stickyFonts =
        {
            "Segoe UI", "Segoe Print", "Segoe Script", "Ink Free",
            "Consolas", "Cambria", "Courier New", "Comic Sans MS",
            "Georgia", "Verdana", "Trebuchet MS", "Arial"
        };
        /// <summary>
        /// Hex string that the apply-last swatch reapplies and that the text-colour popup shows
        /// when opened. ApplyTextColor replaces it on each call.
        /// </summary>
        private string _lastTextColor = "#F5F5F5";
        private readonly JournalPageViewModel _viewModel;
        /// <summary>
        /// Store catalog key of the journal unlock. It is used to find the unlock price in the
        /// catalog and to tell the main window which store item to open.
        /// </summary>
        private const string JournalEntitlementKey = "page.journal";
        /// <summary>
        /// The three server services below are resolved in the constructor and can be null. Every
        /// use in this class checks for null first and skips its work in that case.
        /// </summary>
        private readonly Services.Server.L6DB2Cache _l6db2Cache;
        private readonly Services.Server.ServerStoreClient _serverStoreClient;
        private readonly Services.Economy.EntitlementsService _entitlements;
        /// <summary>
        /// Keeps the unlock-price catalog fetch to at most one per page instance, although
        /// ApplyGateFromCache runs again on every snapshot change.
        /// </summary>
        private bool _unlockPriceFetched;

        // =====================================================================
        //  CONSTRUCTION / LIFECYCLE
        // =====================================================================

        public JournalPage()
        {
            WriteDebug("Constructor START");
            try
            {
                // Must run before anything else, because the following lines reach named XAML
                // controls such as StickyNotesShelfControl.
                InitializeComponent();
                WriteDebug("InitializeComponent done");

                _viewModel = new JournalPageViewModel();
                WriteDebug($"JournalService resolved: {_viewModel.JournalService != null}");

                // GetService returns null when App.Services is missing or the type is not
                // registered. The gate, price and revalidation features then quietly do nothing.
                _l6db2Cache = App.Services?.GetService<Services.Server.L6DB2Cache>();
                _serverStoreClient = App.Services?.GetService<Services.Server.ServerStoreClient>();
                _entitlements = App.Services?.GetService<Services.Economy.EntitlementsService>();

                // These subscriptions are paired with the removals in OnPageUnloaded. A handler
                // added here needs a matching removal there.
                StickyNotesShelfControl.EditNoteRequested += OnStickyEditRequested;
                StickyNotesShelfControl.PreviewNoteRequested += OnStickyPreviewRequested;
                if (_viewModel.StickyWindowManager != null)
                    _viewModel.StickyWindowManager.OpenInEditorRequested += OnStickyOpenInEditorRequested;
                // Every cache snapshot change re-evaluates the lock overlay. The handler marshals
                // onto the UI thread itself.
                if (_l6db2Cache != null)
                    _l6db2Cache.SnapshotChanged += OnEntitlementSnapshotChanged;

                Unloaded += OnPageUnloaded;

                // Re-applies on a language change the texts that are built in code rather than
                // bound in XAML. All steps share one try block, so an exception silently skips the
                // steps after it.
                LocalizationRefresh.OnLanguageChanged(this, async () =>
                {
                    try
                    {
                        ApplyFeeLabels();
                        RepaintGameFilterSentinel();

                        // Only an editor that is on screen needs its word-count text and welcome
                        // title translated again.
                        if (EditorPanel != null && EditorPanel.Visibility == Visibility.Visible)
                        {
                            RefreshEditorWordCount();
                            // The welcome entry's title is a translated word, so it is rewritten.
                            // Titles the user typed stay as they are.
                            if (EditorTitle != null && _viewModel.CurrentEntry != null
                                && _viewModel.CurrentEntry.Id == "evmeren-welcome-entry")
                                EditorTitle.Text = LocalizationManager.Tr("Welcome");
                        }

                        // The bookshelf title comes from the view model. An empty result keeps the
                        // text already shown.
                        string title = await _viewModel.ResolveBookshelfTitleAsync();
                        if (!string.IsNullOrEmpty(title) && BookshelfTitle != null)
                            BookshelfTitle.Text = title;

                        // The shelf list is reloaded only while it is visible. A hidden shelf is
                        // reloaded anyway by the save, delete and back paths that show it again.
                        if (BookshelfPanel != null && BookshelfPanel.Visibility == Visibility.Visible)
                            await RefreshBookshelfAsync();
                    }
                    catch { }
                });

                WriteDebug("Constructor DONE");
            }
            catch (Exception ex)
            {
                // Construction failures are logged and rethrown so the code creating the page sees
                // them.
                WriteDebug($"Constructor EXCEPTION: {ex}");
                throw;
            }
        }

        /// <summary>
        /// Detaches the shelf, sticky-window and cache handlers that the constructor attached.
        /// </summary>
        private void OnPageUnloaded(object sender, RoutedEventArgs e)
        {
            StickyNotesShelfControl.EditNoteRequested -= OnStickyEditRequested;
            StickyNotesShelfControl.PreviewNoteRequested -= OnStickyPreviewRequested;
            if (_viewModel.StickyWindowManager != null)
                _viewModel.StickyWindowManager.OpenInEditorRequested -= OnStickyOpenInEditorRequested;
            if (_l6db2Cache != null)
                _l6db2Cache.SnapshotChanged -= OnEntitlementSnapshotChanged;
        }

        private void OnStickyPreviewRequested(object sender, StickyNote note)
        {
            // A single click on a sticky note previews its title and RTF content in the reader.
            // Sticky notes never get the welcome-entry heading.
            ShowInReader(note.Title, note.ContentRtf, false);
        }

        private void OnStickyOpenInEditorRequested(object sender, StickyNote note)
        {
            // Dispatcher.Invoke runs the body on the page's UI thread, which the editor controls
            // need, whichever thread raised the event.
            Dispatcher.Invoke(() =>
            {
                // The floating window for the note is closed before the note is loaded into the
                // embedded editor, so the note is open in one place at a time.
                _viewModel.StickyWindowManager?.CloseNote(note.Id);
                OpenStickyEditor(note);
            });
        }

        private async void JournalPage_Loaded(object sender, RoutedEventArgs e)
        {
            WriteDebug("Loaded START");
            try
            {
                // The overlay is set from cached state first, so the page shows the right lock
                // state at once without waiting for the server.
                ApplyGateFromCache();
                // Not awaited: loading the shelf does not wait for the network. Failures inside
                // are swallowed, and the result goes into the cache snapshot rather than straight
                // to the overlay.
                _ = RevalidateEntitlementFromServerAsync();
                ApplyFeeLabels();

                // The shelf is loaded before the game combo is filled. Both read the view model
                // but not each other, so this order only sets what appears first.
                await RefreshBookshelfAsync();
                WriteDebug("RefreshBookshelf done");
                // Returns without changing the combos when the main window or its game list is not
                // available.
                PopulateGameCombo();

                string title = await _viewModel.ResolveBookshelfTitleAsync();
                if (!string.IsNullOrEmpty(title))
                    BookshelfTitle.Text = title;

                // The sticky notes shelf loads its own notes. This call comes after the journal
                // shelf, so a failure here leaves the journal shelf already filled.
                await StickyNotesShelfControl.LoadNotesAsync();

                // When the demo hook asks for it, sample data is written. Both service caches are
                // then invalidated so the next load reads storage again, and the two shelves are
                // reloaded to show the seeded items.
                if (VerifyDemoHooks.WantsJournalSeed())
                {
                    var mw = Application.Current.MainWindow as MainWindow;
                    await VerifyDemoHooks.SeedJournalAsync(_viewModel.JournalService, _viewModel.StickyService, mw?.ViewModel?.Games);
                    _viewModel.JournalService?.InvalidateCache();
                    _viewModel.StickyService?.InvalidateCache();
                    await RefreshBookshelfAsync();
                    await StickyNotesShelfControl.LoadNotesAsync();
                }

                WriteDebug("Loaded DONE");
            }
            catch (Exception ex)
            {
                // A load failure is only logged. Parts that loaded before the exception stay on
                // screen and the rest stay empty.
                WriteDebug($"Loaded EXCEPTION: {ex}");
            }
        }

        // =====================================================================
        //  ENTITLEMENT GATE
        // =====================================================================

        private void OnEntitlementSnapshotChanged(Services.Server.L6DB2Cache.Snapshot snap)
        {
            // The snapshot argument is not used; ApplyGateFromCache reads the state again through
            // the entitlements service. Invoke blocks the raising thread until the overlay is
            // updated, and any dispatcher exception is swallowed.
            try { Dispatcher.Invoke(new Action(ApplyGateFromCache)); }
            catch { }
        }

        private void ApplyGateFromCache()
        {
            // Returns when the named overlay element does not exist yet, for example if the cache
            // raises before the XAML tree is built.
            if (JournalEntitlementGate == null) return;

            // Unlocked until a loaded snapshot says otherwise.
            bool owned = true;
            // The lookup key here is the entitlement name, not the catalog key in
            // JournalEntitlementKey. Without the entitlements service the default set just above
            // stands.
            if (_entitlements != null && _entitlements.IsSnapshotLoaded)
                owned = _entitlements.IsOwned("journal_page_unlocked");

            // Owned collapses the overlay; not owned shows it over the journal.
            JournalEntitlementGate.Visibility = owned ? Visibility.Collapsed : Visibility.Visible;

            // The first time the page is found locked, the price fetch starts. The flag is set
            // before the call, so a second snapshot arriving during the fetch does not start
            // another.
            if (!owned && !_unlockPriceFetched)
            {
                _unlockPriceFetched = true;
                _ = UpdateUnlockPriceFromCatalogAsync();
            }
        }

        /// <summary>
        /// Finds the unlock item in the store catalog by JournalEntitlementKey, ignoring case. The
        /// price is written only when it is positive, for example 2500 shows as "2,500 CR" under an
        /// English culture. Otherwise the overlay keeps the text it already had. Network or parse
        /// errors are swallowed.
        /// </summary>
        private async Task UpdateUnlockPriceFromCatalogAsync()
        {
            if (_serverStoreClient == null || JournalUnlockPriceText == null) return;
            try
            {
                var catalog = await _serverStoreClient.FetchCatalogAsync(default);
                var item = catalog.FirstOrDefault(i => string.Equals(i.Key, JournalEntitlementKey, StringComparison.OrdinalIgnoreCase));
                if (item != null && item.PriceCr > 0)
                    JournalUnlockPriceText.Text = $"{item.PriceCr:N0} CR";
            }
            catch { }
        }

        /// <summary>
        /// Refreshes the entitlement keys from the server and writes them into the current cache
        /// snapshot. Nothing changes when the response is not Ok or no snapshot exists yet.
        /// </summary>
        private async Task RevalidateEntitlementFromServerAsync()
        {
            if (_serverStoreClient == null || _l6db2Cache == null) return;
            try
            {
                var bundle = await _serverStoreClient.GetEntitlementsAsync(default);
                if (!bundle.Ok) return;

                var snap = _l6db2Cache.Current;
                if (snap == null) return;

                // A null key list becomes an empty array, so a successful response without keys
                // reads as owning nothing.
                snap.EntitlementKeys = bundle.Keys ?? Array.Empty<string>();
                snap.EntitlementToken = bundle.Token;
                snap.EntitlementTokenExpiresUtc = bundle.ExpiresUtc;
                // The snapshot object is edited in place and then handed back through Update. The
                // meaning of the two false arguments is defined by L6DB2Cache.
                _l6db2Cache.Update(snap, false, false);
            }
            catch { }
        }

        private void JournalGoToStoreButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Passes the catalog key so the store page can open on the journal unlock. Nothing
                // happens when the main window is not a MainWindow.
                if (Application.Current?.MainWindow is MainWindow mw)
                    mw.NavigateToStorePage(JournalEntitlementKey);
            }
            catch { }
        }

        private void ApplyFeeLabels()
        {
            try
            {
                // Button captions include the action fee through ActionFeeService.Label. They are
                // rebuilt at load and on every language change, so the fee text follows the
                // current language.
                if (NewEntryButton != null)
                    NewEntryButton.Content = ActionFeeService.Label("NEW ENTRY", ActionFeeService.CreateJournalEntry);
                if (PopOutBtn != null)
                    PopOutBtn.Content = ActionFeeService.Label("POP OUT", ActionFeeService.PopOutStickyNote);
            }
            catch { }
        }

        private static void WriteDebug(string message)
        {
        }

        // =====================================================================
        //  REFRESH
        // =====================================================================

        internal async Task RefreshBookshelfAsync()
        {
            // The tab and game-filter handlers set view-model state and then call this method.
            // RefreshAsync returns the entries to show, and the statistics strings read by
            // ApplyStats are taken after it completes.
            List<JournalEntry> entries = await _viewModel.RefreshAsync();

            // Reset ItemsSource so the ItemsControl rebuilds its containers.
            BookshelfItemsControl.ItemsSource = null;
            BookshelfItemsControl.ItemsSource = entries;

            // Statistics are copied after the list is bound, so both describe the same refresh.
            ApplyStats();
        }

        private void ApplyStats()
        {
            // Copies five strings the view model has already formatted; no counting happens here.
            EntryCountText.Text = _viewModel.EntryCountText;
            StatTotalEntries.Text = _viewModel.StatTotalEntries;
            StatTotalWords.Text = _viewModel.StatTotalWords;
            StatGamesCovered.Text = _viewModel.StatGamesCovered;
            StatFavorites.Text = _viewModel.StatFavorites;
        }

        // =====================================================================
        //  GAME COMBO
        // =====================================================================
        // Populates the editor's combo with the user's library, grouped by
        // platform (Steam → Epic → Battle.net → …) and sorted alphabetically
        // within each group, then pre-selects the currently-edited entry's game.

        private void PopulateGameCombo()
        {
            // The combos are filled only when the main window is a MainWindow with a non-null
            // Games list. Their items themselves come from LibraryGames.
            var mainWindow = Application.Current.MainWindow as MainWindow;
            var games = mainWindow?.ViewModel?.Games;
            if (games == null) return;

            // Platform display order; unknown platforms drop to the bottom
            // alphabetically.
            var platformOrder = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
            {
                { "Steam",     0 },
                { "Epic",      1 },
                { "Battlenet", 2 },
                { "GOG",       3 },
                { "Xbox",      4 },
                { "EA",        5 },
                { "Valdemex",   6 },
                { "itch",      7 },
                { "Riot",      8 },
                { "PSN",       9 },
            };

            // Filter out games without a name, bucket by platform, sort
            // each group by name and the groups by platform-order.
            var grouped = mainWindow.ViewModel.LibraryGames
                .Where(g => !string.IsNullOrEmpty(g.Name))
                .GroupBy(g => string.IsNullOrEmpty(g.Platform) ? "Other" : g.Platform)
                .OrderBy(g => platformOrder.TryGetValue(g.Key, out int p) ? p : 99)
                .ThenBy(g => g.Key);

            // Items are cleared and rebuilt on each call, which drops the current selection. That
            // is why the current entry's game is selected again further down.
            EditorGameCombo.Items.Clear();
            foreach (var group in grouped)
            {
                // Display name of the platform for the section header.
                string platform = LedgerDetailParser.PlatformDisplay(group.Key) ?? group.Key;
                // Section header — disabled, dimmed, gold. Picking it is a no-op.
                var header = new ComboBoxItem
                {
                    Content = "— " + platform.ToUpperInvariant() + " —",
                    IsEnabled = false,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50))
                };
                // The header has no GameData tag, so the save path, the selection handler and
                // SelectGameInCombo, which all look for that tag, pass over it.
                header.FontWeight = System.Windows.FontWeights.Bold;
                header.FontSize = Services.Core.FontScaleService.Scaled(9);
                EditorGameCombo.Items.Add(header);

                // Each game item carries its GameData in Tag. SaveCurrentEntry,
                // EditorGameCombo_SelectionChanged and SelectGameInCombo read the game from there
                // rather than from the display text.
                foreach (var game in group.OrderBy(g => g.Name))
                {
                    EditorGameCombo.Items.Add(new ComboBoxItem
                    {
                        Content = game.Name,
                        Tag     = game
                    });
                }
            }

            // Pre-select the current entry's game. Source it from the
            // longform entry first (when in journal mode) or sticky (when
            // in sticky mode), and match case-insensitively.
            string selectName = _viewModel?.CurrentEntry?.GameName
                             ?? _viewModel?.CurrentStickyNote?.GameName;
            // A blank name leaves the combo with no selection after the rebuild.
            if (!string.IsNullOrWhiteSpace(selectName))
                SelectGameInCombo(selectName);

            // Game filter — distinct game names from the same library
            // alphabetised (no platform grouping for a typeahead).
            var distinct = mainWindow.ViewModel.LibraryGames
                .Select(g => g.Name)
                .Where(n => !string.IsNullOrEmpty(n))
                .Distinct()
                .OrderBy(n => n)
                .ToList();
            // The filter combo is rebuilt with the uppercase "All Games" sentinel at index 0 and
            // the game names after it. Setting SelectedIndex to 0 raises
            // GameFilterCombo_SelectionChanged, which clears any game filter and reloads the
            // shelf.
            GameFilterCombo.Items.Clear();
            GameFilterCombo.Items.Add(LocalizationManager.Tr("All Games").ToUpperInvariant());
            foreach (var n in distinct) GameFilterCombo.Items.Add(n);
            GameFilterCombo.SelectedIndex = 0;
        }

        /// <summary>
        /// The game-filter sentinel ("All Games") is stored in capitals. Re-localise it
        /// on a language change while keeping the combo's current selection.
        /// </summary>
        private void RepaintGameFilterSentinel()
        {
            try
            {
                // Nothing to repaint before PopulateGameCombo has filled the combo.
                if (GameFilterCombo == null || GameFilterCombo.Items.Count == 0) return;
                // Only a plain string at index 0 is taken to be the sentinel.
                if (GameFilterCombo.Items[0] is not string) return;
                // The index is saved because replacing the selected item can clear the selection.
                int sel = GameFilterCombo.SelectedIndex;
                GameFilterCombo.Items[0] = LocalizationManager.Tr("All Games").ToUpperInvariant();
                // Restores the saved index, so a chosen game filter, or the sentinel itself, stays
                // selected.
                GameFilterCombo.SelectedIndex = sel;
            }
            catch { }
        }

        // =====================================================================
        //  BOOK CLICK
        // =====================================================================

        /// <summary>Single-click = read (reader panel). Double-click = edit (editor panel).</summary>
        private void Book_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The clicked element's DataContext is the bound JournalEntry. Clicks on anything else
            // are ignored.
            if (sender is FrameworkElement fe && fe.DataContext is JournalEntry entry)
            {
                // ClickCount comes from the mouse event. The first click of a double-click has
                // already shown the reader, and the second click then opens the editor.
                if (e.ClickCount >= 2)
                    OpenEditor(entry);
                else
                    ShowInReader(entry.Title, entry.Content, isWelcomeEntry: entry.Id == "evmeren-welcome-entry");
            }
        }

        private void Book_RightClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A fresh menu is built on each right-click, so the favourite label and the fee shown
            // are current when it opens.
            if (sender is not FrameworkElement fe || fe.DataContext is not JournalEntry entry) return;

            // Separators use the application-level "CtxSep" style, looked up each time one is
            // added.
            Func<Separator> sep = () => new Separator { Style = (Style)Application.Current.FindResource("CtxSep") };
            var contextMenu = new ContextMenu();

            var openMenuItem = new MenuItem { Header = "✏  " + LocalizationManager.Tr("OPEN IN EDITOR") };
            openMenuItem.Click += (s, ea) => OpenEditor(entry);
            contextMenu.Items.Add(openMenuItem);

            var readMenuItem = new MenuItem { Header = "📖  " + LocalizationManager.Tr("READ") };
            readMenuItem.Click += (s, ea) => ShowInReader(entry.Title, entry.Content, isWelcomeEntry: entry.Id == "evmeren-welcome-entry");
            contextMenu.Items.Add(readMenuItem);

            contextMenu.Items.Add(sep());

            // The label shows the action the click will perform, based on the entry's favourite
            // state when the menu was built.
            var favMenuItem = new MenuItem { Header = "⭐  " + (entry.IsFavorite ? LocalizationManager.Tr("UNFAVORITE") : LocalizationManager.Tr("FAVORITE")) };
            favMenuItem.Click += async (s, ea) =>
            {
                // Toggles through the view model and reloads the shelf so the favourite marker and
                // the favourites tab update. Errors are swallowed.
                try { await _viewModel.ToggleFavoriteAsync(entry.Id); await RefreshBookshelfAsync(); }
                catch { }
            };
            contextMenu.Items.Add(favMenuItem);

            contextMenu.Items.Add(sep());

            var dupMenuItem = new MenuItem
            {
                Header = "📋  " + LocalizationManager.Tr("DUPLICATE ENTRY") + "  ·  " + ActionFeeService.Format(ActionFeeService.DuplicateJournalEntry)
            };
            // The order is content cap, then fee, then duplicate. When the cap refuses, no fee is
            // charged. When the journal service is not registered, the cap check is skipped.
            dupMenuItem.Click += async (s, ea) =>
            {
                try
                {
                    // Free-tier cap on total journal entries.
                    var jsvcCap = App.Services?.GetService<Services.Career.JournalService>();
                    if (jsvcCap != null
                        && !ProContentLimitGate.EnsureCanAdd((await jsvcCap.LoadAsync()).Entries.Count)) return;
                    if (!await ActionFeeService.TryChargeAsync(
                        ActionFeeService.DuplicateJournalEntry,
                        "duplicate_journal_entry",
                        "Duplicate journal entry: " + entry.DisplayTitle)) return;
                    await _viewModel.DuplicateEntryAsync(entry);
                    await RefreshBookshelfAsync();
                }
                catch { }
            };
            contextMenu.Items.Add(dupMenuItem);

            var copyTextMenuItem = new MenuItem { Header = "📄  " + LocalizationManager.Tr("COPY TEXT") };
            copyTextMenuItem.Click += (s, ea) =>
            {
                try
                {
                    if (!string.IsNullOrEmpty(entry.Content))
                    {
                        // A throwaway RichTextBox is used only to parse the stored RTF, read as
                        // UTF-8 bytes, into plain text. Trim removes the trailing paragraph break
                        // the document adds. Empty content copies nothing.
                        var rtb = new RichTextBox();
                        using (var ms = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(entry.Content)))
                        {
                            var textRange = new TextRange(rtb.Document.ContentStart, rtb.Document.ContentEnd);
                            textRange.Load(ms, DataFormats.Rtf);
                            Clipboard.SetText(textRange.Text.Trim());
                        }
                    }
                }
                catch { }
            };
            contextMenu.Items.Add(copyTextMenuItem);

            var copyTitleMenuItem = new MenuItem { Header = "📋  " + LocalizationManager.Tr("COPY TITLE") };
            copyTitleMenuItem.Click += (s, ea) =>
            {
                // A null DisplayTitle copies an empty string rather than throwing.
                try { Clipboard.SetText(entry.DisplayTitle ?? ""); }
                catch { }
            };
            contextMenu.Items.Add(copyTitleMenuItem);

            contextMenu.Items.Add(sep());

            var deleteMenuItem = new MenuItem
            {
                Header = "✖  " + LocalizationManager.Tr("DELETE"),
                Foreground = new SolidColorBrush(Color.FromRgb(0xF4, 0x43, 0x36))
            };
            deleteMenuItem.Click += async (s, ea) =>
            {
                try
                {
                    // Only an explicit Yes deletes; any other answer leaves the entry untouched.
                    var res = DarkMessageBox.Show(
                        string.Format(LocalizationManager.Tr("Delete \"{0}\"?"), entry.DisplayTitle) + "\n\n" +
                        LocalizationManager.Tr("This cannot be undone."),
                        LocalizationManager.Tr("DELETE JOURNAL ENTRY"),
                        MessageBoxButton.YesNo,
                        MessageBoxImage.None);

                    if (res == MessageBoxResult.Yes)
                    {
                        await _viewModel.DeleteEntryAsync(entry.Id);
                        await RefreshBookshelfAsync();
                    }
                }
                catch { }
            };
            contextMenu.Items.Add(deleteMenuItem);

            // The menu is attached to the clicked book and opened at once. Handled stops the
            // right-click from routing any further.
            fe.ContextMenu = contextMenu;
            contextMenu.IsOpen = true;
            e.Handled = true;
        }

        // =====================================================================
        //  READER
        // =====================================================================

        private void ShowInReader(string title, string rtfContent, bool isWelcomeEntry = false)
        {
            // Both values are kept for the language callback registered below.
            _readerLastRawTitle = title;
            _readerShowingWelcome = isWelcomeEntry;

            // Heading precedence: the welcome entry shows the translated "Welcome" in capitals, an
            // empty title shows the "JournalPage_Reader" resource as is, and any other title is
            // shown upper-cased, so "my run" becomes "MY RUN".
            ReaderTitle.Text = isWelcomeEntry
                ? LocalizationManager.Tr("Welcome").ToUpperInvariant()
                : string.IsNullOrEmpty(title)
                    ? LocalizationManager.Instance["JournalPage_Reader"]
                    : title.ToUpperInvariant();

            // The callback is registered once per page. It rewrites the heading only in the two
            // translated cases, so a user's title is left as it is.
            if (!_readerTitleLanguageHookAttached)
            {
                _readerTitleLanguageHookAttached = true;
                LocalizationRefresh.OnLanguageChanged(ReaderTitle, () =>
                {
                    if (_readerShowingWelcome)
                        ReaderTitle.Text = LocalizationManager.Tr("Welcome").ToUpperInvariant();
                    else if (string.IsNullOrEmpty(_readerLastRawTitle))
                        ReaderTitle.Text = LocalizationManager.Instance["JournalPage_Reader"];
                });
            }

            // The previous document is cleared and the empty-state text hidden before the new
            // content is loaded.
            ReaderContent.Document.Blocks.Clear();
            ReaderEmpty.Visibility = Visibility.Collapsed;

            // Empty content shows the empty-state text instead of a blank page.
            if (string.IsNullOrEmpty(rtfContent))
            {
                ReaderEmpty.Visibility = Visibility.Visible;
                return;
            }

            try
            {
                // The RTF string is turned into UTF-8 bytes and loaded into the reader document as
                // RTF.
                using (var ms = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(rtfContent)))
                {
                    var textRange = new TextRange(ReaderContent.Document.ContentStart, ReaderContent.Document.ContentEnd);
                    textRange.Load(ms, System.Windows.DataFormats.Rtf);
                }
            }
            catch
            {
                // If the text does not parse as RTF, the raw string is shown as one plain
                // paragraph so the entry is still readable.
                ReaderContent.Document.Blocks.Clear();
                ReaderContent.Document.Blocks.Add(new Paragraph(new Run(rtfContent)));
            }
        }

        // =====================================================================
        //  IMAGE HANDLING
        // =====================================================================

        private async void AddImageToEditor_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The dialog opens in the user's Pictures folder and lists five image extensions.
                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Title = LocalizationManager.Tr("Add Image"),
                    Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.webp",
                    InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures)
                };

                if (dlg.ShowDialog() == true)
                {
                    // The fee is charged inside InsertImageIntoEditorAsync, after a file is
                    // chosen, so cancelling the dialog costs nothing.
                    await InsertImageIntoEditorAsync(dlg.FileName);
                }
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("AddImageToEditor_Click (suppressed): " + ex.Message); }
        }

        private async void Editor_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Modifiers is tested as a bit, so Ctrl+V also matches when Shift or Alt is held.
            if (e.Key == System.Windows.Input.Key.V && (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) != 0)
            {
                // When the clipboard holds no image, Handled stays false and the editor's normal
                // text paste runs.
                if (!ClipboardHasPasteableImage())
                    return;

                // Handled must be set before the await. After the first await the event has
                // finished routing and the editor would already have pasted.
                e.Handled = true;
                await ChargeAndPasteClipboardImageAsync();
            }
        }

        private void Editor_DragOver(object sender, System.Windows.DragEventArgs e)
        {
            // Only file drops are accepted; the editor's own handling of text drags is replaced by
            // this refusal.
            e.Effects = e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop)
                ? System.Windows.DragDropEffects.Copy
                : System.Windows.DragDropEffects.None;
            e.Handled = true;
        }

        private async void Editor_Drop(object sender, System.Windows.DragEventArgs e)
        {
            try
            {
                if (!e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
                    return;

                // Only the first file with a supported image extension is inserted and charged
                // for; the remaining files are ignored.
                string[] files = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
                foreach (string file in files)
                {
                    if (RichTextFormatter.IsSupportedImagePath(file))
                    {
                        await InsertImageIntoEditorAsync(file);
                        break;
                    }
                }
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("Editor_Drop (suppressed): " + ex.Message); }
        }

        /// <summary>
        /// Checks three clipboard sources in the same order ChargeAndPasteClipboardImageAsync uses
        /// them: bitmap data, a file list with a supported image, then text that is the path of an
        /// existing image file. A clipboard access error counts as no image.
        /// </summary>
        private bool ClipboardHasPasteableImage()
        {
            try
            {
                if (Clipboard.ContainsImage())
                    return true;

                if (Clipboard.ContainsFileDropList())
                {
                    var files = Clipboard.GetFileDropList();
                    if (files != null)
                    {
                        foreach (string file in files)
                        {
                            if (file != null && RichTextFormatter.IsSupportedImagePath(file))
                                return true;
                        }
                    }
                }

                if (Clipboard.ContainsText())
                {
                    string text = Clipboard.GetText();
                    if (!string.IsNullOrEmpty(text) && System.IO.File.Exists(text) && RichTextFormatter.IsSupportedImagePath(text))
                        return true;
                }
            }
            catch { }

            return false;
        }

        private async Task ChargeAndPasteClipboardImageAsync()
        {
            try
            {
                // The fee is charged once before any source is tried. A refused charge leaves both
                // the clipboard and the editor unchanged.
                if (!await ActionFeeService.TryChargeAsync(
                    ActionFeeService.AddImageToJournal,
                    "add_image_journal",
                    "Add image to journal"))
                    return;

                if (Clipboard.ContainsImage())
                {
                    // Bitmap data is first written as a file into the journal image folder, and
                    // that file's path is inserted.
                    string destDir = Services.Career.JournalService.JournalImageDirPath;
                    string saved = RichTextFormatter.SaveClipboardImageToFile(destDir);
                    // An empty path from the save falls through to the file-list and text sources
                    // below.
                    if (!string.IsNullOrEmpty(saved))
                    {
                        InsertImageIntoEditor(saved);
                        return;
                    }
                }

                if (Clipboard.ContainsFileDropList())
                {
                    var files = Clipboard.GetFileDropList();
                    if (files != null)
                    {
                        foreach (string file in files)
                        {
                            // The first supported image in the file list is inserted from its
                            // original location.
                            if (file != null && RichTextFormatter.IsSupportedImagePath(file))
                            {
                                InsertImageIntoEditor(file);
                                return;
                            }
                        }
                    }
                }

                if (Clipboard.ContainsText())
                {
                    string text = Clipboard.GetText();
                    // Text counts only when it is the path of an existing file with a supported
                    // image extension.
                    if (!string.IsNullOrEmpty(text)
                        && System.IO.File.Exists(text)
                        && RichTextFormatter.IsSupportedImagePath(text))
                    {
                        InsertImageIntoEditor(text);
                        return;
                    }
                }
            }
            catch { }
        }

        private async Task InsertImageIntoEditorAsync(string imagePath)
        {
            // All charged insert paths outside the clipboard paste go through here. A refused
            // charge inserts nothing.
            if (!await ActionFeeService.TryChargeAsync(
                ActionFeeService.AddImageToJournal,
                "add_image_journal",
                "Add image to journal"))
                return;

            InsertImageIntoEditor(imagePath);
        }

        private void InsertImageIntoEditor(string imagePath)
        {
            // The image goes into the editor content at the caret; it is stored with the entry
            // only when the RTF is saved.
            RichTextFormatter.InsertImage(Editor, imagePath, 400, 500d);

            // In sticky mode the note's ImagePath becomes the newest image, replacing any earlier
            // one, and the preview is redrawn. Journal entries are not changed here.
            if (_viewModel.IsStickyMode && _viewModel.CurrentStickyNote != null)
            {
                _viewModel.CurrentStickyNote.ImagePath = imagePath;
                UpdateStickyPreview();
            }
        }

        // =====================================================================
        //  EDITOR OPERATIONS
        // =====================================================================

        private void OpenEditor(JournalEntry entry)
        {
            // Switches the view model to journal mode. Clearing the sticky note matters because
            // save, delete and favourite test the sticky branch first.
            _viewModel.CurrentEntry = entry;
            _viewModel.IsStickyMode = false;
            _viewModel.CurrentStickyNote = null;

            // The welcome entry opens read-only: its title is translated, and every input below is
            // locked.
            _viewModel.IsReadOnly = entry.Id == "evmeren-welcome-entry";

            // The placeholder flag is set only for an editable entry with an empty title.
            _editorTitleIsPlaceholder = !_viewModel.IsReadOnly && string.IsNullOrEmpty(entry.Title);
            EditorTitle.Text = _viewModel.IsReadOnly ? LocalizationManager.Tr("Welcome") : (_editorTitleIsPlaceholder ? LocalizationManager.Tr("Untitled Entry") : entry.Title);
            EditorTags.Text = entry.Tags;
            UpdateRatingDisplay(entry.Rating);
            UpdateFavoriteButton(entry.IsFavorite);

            // Suppression is reset in finally, so a throwing selection cannot leave the selection
            // handler switched off for later user picks.
            _suppressGameComboSync = true;
            try { SelectGameInCombo(entry.GameName); }
            finally { _suppressGameComboSync = false; }
            UpdateEditorGameThumb(entry.CoverImagePath);

            // A spine colour that cannot be converted is ignored, and the preview keeps its
            // current brush.
            if (!string.IsNullOrEmpty(entry.SpineColor))
            {
                try { SpineColorPreview.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(entry.SpineColor)); }
                catch { }
            }

            SelectMood(entry.Mood);

            // Content is loaded after the side fields so the editor shows the new entry's text
            // last.
            RichTextFormatter.LoadRtf(Editor, entry.Content);

            // Apply ReadOnly state to inputs
            EditorTitle.IsReadOnly = _viewModel.IsReadOnly;
            EditorTags.IsReadOnly = _viewModel.IsReadOnly;
            EditorGameCombo.IsEnabled = !_viewModel.IsReadOnly;
            EditorMoodCombo.IsEnabled = !_viewModel.IsReadOnly;
            Editor.IsReadOnly = _viewModel.IsReadOnly;

            // Show editor, hide bookshelf
            BookshelfPanel.Visibility = Visibility.Collapsed;
            EditorPanel.Visibility = Visibility.Visible;

            // Read-only entries do not take keyboard focus, so the caret does not appear in text
            // that cannot change.
            if (!_viewModel.IsReadOnly)
            {
                Editor.Focus();
            }
        }

        private async void NewEntry_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Free-tier cap on total journal entries.
                var jsvcCap = App.Services?.GetService<Services.Career.JournalService>();
                // The order is content cap, then fee, then create. When the cap refuses, no fee is
                // charged.
                if (jsvcCap != null
                    && !ProContentLimitGate.EnsureCanAdd((await jsvcCap.LoadAsync()).Entries.Count)) return;
                if (!await ActionFeeService.TryChargeAsync(
                    ActionFeeService.CreateJournalEntry,
                    "create_journal_entry",
                    "New journal entry"))
                    return;

                var entry = await _viewModel.CreateNewEntryAsync();
                // A null result from the view model opens no editor even though the fee was
                // charged.
                if (entry != null)
                    OpenEditor(entry);
            }
            catch { }
        }

        private async void SaveEntry_Click(object sender, RoutedEventArgs e)
        {
            // SaveCurrentEntry logs and rethrows. This click handler swallows the exception so the
            // UI stays up.
            try { await SaveCurrentEntry(); }
            catch { }
        }

        private async Task SaveCurrentEntry()
        {
            try
            {
                // Sticky note mode
                if (_viewModel.IsStickyMode && _viewModel.CurrentStickyNote != null)
                {
                    // Sticky mode: the editor fields are copied into the note, saved, and the page
                    // returns to the shelf.
                    var note = _viewModel.CurrentStickyNote;
                    note.Title = EditorTitle.Text;
                    // Tags are split on commas with empty parts removed and each part trimmed, so
                    // "a, b,,c " becomes a, b and c.
                    note.Tags = EditorTags.Text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
                    note.ContentRtf = RichTextFormatter.GetRtf(Editor);

                    // The note's game changes only when a real game item is selected. A header
                    // item or no selection keeps the previous game.
                    if (EditorGameCombo.SelectedItem is ComboBoxItem gameItem && gameItem.Tag is GameData g)
                        note.GameName = g.Name;

                    await _viewModel.UpdateStickyAsync(note);

                    string title = note.Title; // Capture BEFORE reset
                    // The title is read before this reset, which is what the capture above
                    // protects.
                    _viewModel.ResetEditorState(); // Reset for next note

                    // Hide editor chrome again (to match initial sticky state)
                    PopOutBtn.Visibility = Visibility.Collapsed;
                    StickyColorBar.Visibility = Visibility.Collapsed;
                    StickyPreviewPanel.Visibility = Visibility.Collapsed;
                    ReaderPanel.Visibility = Visibility.Visible;

                    EditorPanel.Visibility = Visibility.Collapsed;
                    BookshelfPanel.Visibility = Visibility.Visible;

                    // Both shelves are reloaded so the saved note shows the same on the sticky
                    // shelf as on the journal shelf.
                    await RefreshBookshelfAsync();
                    await StickyNotesShelfControl.LoadNotesAsync();

                    var mwSticky = System.Windows.Application.Current.MainWindow as MainWindow;
                    if (mwSticky != null)
                    {
                        AchievementToast.ShowAchievementToast(
                            mwSticky.MainContentGrid,
                            "📌", title,
                            LocalizationManager.Tr("Sticky note saved"),
                            "#4CAF50", 0, 0, LocalizationManager.Tr("SAVED"), 0, "", "EVMEREN");
                    }
                    return;
                }

                // Journal mode
                var entry = _viewModel.CurrentEntry;
                if (entry == null) return;
                // The read-only welcome entry is never written; saving only closes the editor and
                // goes back to the shelf.
                if (_viewModel.IsReadOnly)
                {
                    EditorPanel.Visibility = Visibility.Collapsed;
                    BookshelfPanel.Visibility = Visibility.Visible;
                    _viewModel.CurrentEntry = null;
                    await RefreshBookshelfAsync();
                    return;
                }
                // The stored title is empty only when the placeholder was shown and its text left
                // unchanged. An untitled entry left as "Untitled Entry" saves an empty title,
                // while "Day 1" typed over it saves "Day 1".
                entry.Title = (_editorTitleIsPlaceholder && EditorTitle.Text == LocalizationManager.Tr("Untitled Entry")) ? string.Empty : EditorTitle.Text;
                entry.Tags = EditorTags.Text;
                // Mood is taken from the selected item's Tag. No selection stores an empty string.
                entry.Mood = (EditorMoodCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";
                entry.Content = RichTextFormatter.GetRtf(Editor);
                // The word count is stored with the entry so the statistics do not have to parse
                // the RTF again.
                entry.WordCount = RichTextFormatter.CountWords(Editor);

                if (EditorGameCombo.SelectedItem is ComboBoxItem journalGameItem && journalGameItem.Tag is GameData gameData)
                {
                    // The game's cover is taken only when the game changed, so an uploaded cover stays.
                    if (!string.IsNullOrEmpty(gameData.CoverImagePath) && !string.Equals(entry.GameName, gameData.Name, StringComparison.OrdinalIgnoreCase))
                        entry.CoverImagePath = gameData.CoverImagePath;
                    // The game name is set after the cover check, because that check compares
                    // against the old name.
                    entry.GameName = gameData.Name;
                }

                // The entry is persisted before the economy hooks and the toast, so a failed write
                // stops them.
                await _viewModel.UpdateEntryAsync(entry);

                // The hook fires when the word count times 5 reaches 100, which is 20 words or
                // more, or when the stored content reaches 100 characters. With 19 words the
                // product is 95, so only the content length can qualify.
                int creditWords = RichTextFormatter.CountWords(Editor) * 5;
                if (creditWords >= 100 || (entry.Content?.Length ?? 0) >= 100)
                    EconomyHooks.JournalEntryWritten(entry.GameName);
                // Any non-blank mood is reported on every save, including saves that did not
                // change it.
                if (!string.IsNullOrWhiteSpace(entry.Mood))
                    EconomyHooks.MoodLogged(entry.Mood);

                string entryTitle = entry.DisplayTitle; // Capture BEFORE deselecting

                // The editor is closed and the entry cleared before the shelf reload, so the shelf
                // is not left showing an open entry.
                EditorPanel.Visibility = Visibility.Collapsed;
                BookshelfPanel.Visibility = Visibility.Visible;
                _viewModel.CurrentEntry = null;
                await RefreshBookshelfAsync();

                // The toast subtitle names the game when the entry has one and uses the plain
                // message otherwise.
                string gameContext = !string.IsNullOrEmpty(entry.GameName)
                    ? string.Format(LocalizationManager.Tr("{0} — Journal entry saved"), entry.GameName)
                    : LocalizationManager.Tr("Journal entry saved");

                var mw = System.Windows.Application.Current.MainWindow as MainWindow;
                if (mw != null)
                {
                    // FirstUsableCover picks the icon for the toast from the entry's cover path.
                    EvmeRen.Controls.AchievementToast.ShowAchievementToast(
                        mw.MainContentGrid,
                        "📖", entryTitle,
                        gameContext,
                        "#4CAF50", 0, 0, LocalizationManager.Tr("SAVED"), 0, "", "EVMEREN",
                        EvmeRen.Helpers.Achievements.AchievementIconMapper.FirstUsableCover(entry.CoverImagePath));
                }
            }
            catch (Exception ex)
            {
                // Logged and rethrown so callers can react. BackToShelf_Click then skips its own
                // panel switching, and the editor stays open.
                CrashLogger.Breadcrumb("SaveCurrentEntry failed: " + ex.Message);
                throw;
            }
        }

        private async void DeleteEntry_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Sticky branch. The method returns after it whether or not the user confirmed, so
                // the journal branch never runs for a sticky note.
                if (_viewModel.IsStickyMode && _viewModel.CurrentStickyNote != null)
                {
                    var note = _viewModel.CurrentStickyNote;
                    var result = DarkMessageBox.Show(
                        string.Format(LocalizationManager.Tr("Delete sticky note \"{0}\"?"), note.Title) + "\n\n" +
                        LocalizationManager.Tr("This cannot be undone."),
                        LocalizationManager.Tr("DELETE STICKY NOTE"),
                        MessageBoxButton.YesNo,
                        MessageBoxImage.None);

                    if (result == MessageBoxResult.Yes)
                    {
                        await _viewModel.DeleteStickyAsync(note.Id);
                        // The editor state is reset only after the delete has completed, so a
                        // failed delete leaves the note open in the editor.
                        _viewModel.ResetEditorState();
                        
                        // Hide editor chrome again
                        PopOutBtn.Visibility = Visibility.Collapsed;
                        StickyColorBar.Visibility = Visibility.Collapsed;
                        StickyPreviewPanel.Visibility = Visibility.Collapsed;
                        ReaderPanel.Visibility = Visibility.Visible;
                        
                        EditorPanel.Visibility = Visibility.Collapsed;
                        BookshelfPanel.Visibility = Visibility.Visible;
                        await RefreshBookshelfAsync();
                        await StickyNotesShelfControl.LoadNotesAsync();
                    }
                    return;
                }

                // Journal branch: confirm, delete through the view model, then close the editor
                // and reload the shelf.
                var entry = _viewModel.CurrentEntry;
                if (entry == null) return;

                var res = DarkMessageBox.Show(
                    string.Format(LocalizationManager.Tr("Delete \"{0}\"?"), entry.DisplayTitle) + "\n\n" +
                    LocalizationManager.Tr("This cannot be undone."),
                    LocalizationManager.Tr("DELETE JOURNAL ENTRY"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.None);

                if (res == MessageBoxResult.Yes)
                {
                    await _viewModel.DeleteEntryAsync(entry.Id);
                    EditorPanel.Visibility = Visibility.Collapsed;
                    BookshelfPanel.Visibility = Visibility.Visible;
                    // The current entry is cleared so the next editor action cannot target the
                    // deleted entry.
                    _viewModel.CurrentEntry = null;
                    await RefreshBookshelfAsync();
                }
            }
            catch { }
        }

        private async void ToggleFavorite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_viewModel.IsStickyMode && _viewModel.CurrentStickyNote != null)
                {
                    // The favourite flag is flipped and saved at once, unlike the other editor
                    // fields, which wait for Save.
                    var note = _viewModel.CurrentStickyNote;
                    note.IsFavorite = !note.IsFavorite;
                    // The button is updated before the await so the star changes immediately even
                    // if the write is slow.
                    UpdateFavoriteButton(note.IsFavorite);
                    await _viewModel.UpdateStickyAsync(note);
                    return;
                }

                var entry = _viewModel.CurrentEntry;
                if (entry == null) return;

                entry.IsFavorite = !entry.IsFavorite;
                UpdateFavoriteButton(entry.IsFavorite);
                await _viewModel.UpdateEntryAsync(entry);
            }
            catch { }
        }

        private void UpdateFavoriteButton(bool isFav)
        {
            // Filled star for a favourite, hollow star otherwise, each in its own colour.
            FavoriteBtn.Content = isFav ? "★" : "☆";
            FavoriteBtn.Foreground = isFav
                ? new SolidColorBrush(Color.FromRgb(0xFF, 0xD7, 0x00))
                : new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88));
        }

        private async void BackToShelf_Click(object sender, RoutedEventArgs e)
        {
            // Leaving the editor always saves first. If SaveCurrentEntry throws, the lines below
            // are skipped and the editor stays open with the edits.
            try
            {
                // Auto-save before going back
                await SaveCurrentEntry();

                // SaveCurrentEntry already switches panels on its success paths. These lines also
                // cover its early return when no entry is open.
                EditorPanel.Visibility = Visibility.Collapsed;
                BookshelfPanel.Visibility = Visibility.Visible;

                // In sticky mode the sticky chrome is hidden, the reader shown again, and the
                // sticky shelf reloaded.
                if (_viewModel.IsStickyMode)
                {
                    _viewModel.CurrentStickyNote = null;
                    _viewModel.IsStickyMode = false;
                    PopOutBtn.Visibility = Visibility.Collapsed;
                    StickyColorBar.Visibility = Visibility.Collapsed;
                    StickyPreviewPanel.Visibility = Visibility.Collapsed;
                    ReaderPanel.Visibility = Visibility.Visible;
                    await StickyNotesShelfControl.LoadNotesAsync();
                }
                else
                {
                    _viewModel.CurrentEntry = null;
                }

                await RefreshBookshelfAsync();
            }
            catch { }
        }

        private async void PopOut_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The note is held in a local, so the same object is handed to the floating window
                // after SaveCurrentEntry has run ResetEditorState.
                var note = _viewModel.CurrentStickyNote;
                var mgr = _viewModel.StickyWindowManager;
                // Without an open note or a window manager nothing happens and no fee is charged.
                if (note == null || mgr == null) return;

                if (!await ActionFeeService.TryChargeAsync(
                    ActionFeeService.PopOutStickyNote,
                    "sticky_popout",
                    "Popped out sticky note"))
                    return;

                // Save current changes first. The fee is already paid, so a failed save still
                // opens the note, with the edits it holds in memory.
                try { await SaveCurrentEntry(); } catch { }

                // Open floating window
                await mgr.OpenNoteAsync(note, false);

                // Return to shelf view
                EditorPanel.Visibility = Visibility.Collapsed;
                // After the note opens in its own window, the page returns to the shelf layout
                // used outside sticky mode.
                BookshelfPanel.Visibility = Visibility.Visible;
                StickyPreviewPanel.Visibility = Visibility.Collapsed;
                ReaderPanel.Visibility = Visibility.Visible;
                
                _viewModel.CurrentStickyNote = null;
                _viewModel.IsStickyMode = false;
                PopOutBtn.Visibility = Visibility.Collapsed;
                StickyColorBar.Visibility = Visibility.Collapsed;
                
                // Both shelves are reloaded so the popped-out note's saved state is shown.
                await RefreshBookshelfAsync();
                await StickyNotesShelfControl.LoadNotesAsync();
            }
            catch { }
        }

        private void Editor_TextChanged(object sender, TextChangedEventArgs e)
        {
            // TextChanged can fire while InitializeComponent builds the tree, before the view
            // model field is assigned, so missing pieces end the handler.
            if (_viewModel == null || Editor == null || EditorWordCount == null) return;
            RefreshEditorWordCount();

            // The sticky preview follows every keystroke, copying the editor's RTF into the
            // preview each time.
            if (_viewModel.IsStickyMode) UpdateStickyPreview();
        }

        /// <summary>
        /// Updates the footer word counter from <see cref="RichTextFormatter.CountWords"/>.
        /// </summary>
        private void RefreshEditorWordCount()
        {
            if (Editor == null || EditorWordCount == null) return;
            // Counts words through RichTextFormatter, the same counter SaveCurrentEntry stores,
            // and formats with group separators, so 1234 shows as "1,234 words" under an English
            // culture.
            int words = RichTextFormatter.CountWords(Editor);
            EditorWordCount.Text = string.Format(LocalizationManager.Tr("{0} words"), words.ToString("N0"));
        }

        private void EditorGameCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignored while OpenEditor preselects the stored game, so opening an entry does not
            // rewrite its cover or spine colour.
            if (_suppressGameComboSync) return;
            if (EditorGameCombo.SelectedItem is ComboBoxItem item && item.Tag is GameData g)
            {
                // The thumbnail follows the pick in both modes. Entry fields change only in
                // journal mode, because CurrentEntry is null for stickies.
                UpdateEditorGameThumb(g.CoverImagePath);

                var currentEntry = _viewModel.CurrentEntry;
                if (currentEntry != null)
                {
                    currentEntry.GameName = g.Name;
                    // A game without a cover clears the entry's cover path to an empty string
                    // rather than null.
                    currentEntry.CoverImagePath = g.CoverImagePath ?? "";
                    // Re-pick the spine colour from the new cover.
                    AutoPickSpineColor(g.CoverImagePath);
                }
            }
        }

        /// <summary>
        /// Shows a cover in the editor header. pack URIs are loaded directly, existing files are
        /// decoded at 180 pixels wide through GatedBitmap, and anything else shows the default
        /// placeholder.
        /// </summary>
        private void UpdateEditorGameThumb(string imagePath)
        {
            if (!string.IsNullOrEmpty(imagePath))
            {
                try
                {
                    System.Windows.Media.Imaging.BitmapSource loadedBmp;

                    if (imagePath.StartsWith("pack://"))
                    {
                        loadedBmp = new System.Windows.Media.Imaging.BitmapImage(new Uri(imagePath));
                    }
                    else if (System.IO.File.Exists(imagePath))
                    {
                        loadedBmp = Helpers.Imaging.GatedBitmap.FromFile(imagePath, decodePixelWidth: 180);
                        // A null result from the gated loader counts as no image.
                        if (loadedBmp == null) { ShowDefaultThumb(); return; }
                    }
                    else
                    {
                        ShowDefaultThumb();
                        return;
                    }

                    // Freezing makes the bitmap immutable before it is assigned; pack-URI images
                    // may still be unfrozen at this point.
                    if (!loadedBmp.IsFrozen) loadedBmp.Freeze();
                    EditorGameThumb.Source = loadedBmp;
                    EditorGameThumbDefault.Visibility = Visibility.Collapsed;
                    return;
                }
                catch { }
            }
            // Reached for an empty path and after any load exception.
            ShowDefaultThumb();
        }

        private void ShowDefaultThumb()
        {
            EditorGameThumb.Source = null;
            EditorGameThumbDefault.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Re-picks the editor's spine colour from the supplied cover path, unconditionally
        /// (no manual-edit guard — caller decides whether a re-pick is appropriate). Mutates
        /// only the in-memory CurrentEntry.SpineColor; the brush preview updates synchronously
        /// and the change writes through to storage on the next Save. No-op when the picker
        /// returns no colour.
        /// </summary>
        private void AutoPickSpineColor(string coverPath)
        {
            var entry = _viewModel.CurrentEntry;
            if (entry == null) return;
            var picked = Helpers.JournalSpineColorPicker.PickSpineHex(coverPath);
            if (picked == null) return;
            try
            {
                entry.SpineColor = picked;
                var col = (Color)ColorConverter.ConvertFromString(picked);
                SpineColorPreview.Background = new SolidColorBrush(col);
            }
            catch { }
        }

        private async void SpineColor_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                var entry = _viewModel.CurrentEntry;
                // Changes are refused for no open entry and for the read-only welcome entry,
                // before any fee is charged.
                if (entry == null || _viewModel.IsReadOnly) return;

                // Each click is charged separately, and a refused charge leaves the colour
                // unchanged.
                if (!await ActionFeeService.TryChargeAsync(
                    ActionFeeService.ChangeSpineColor,
                    "spine_color_change",
                    "Changed journal spine color"))
                    return;

                // Cycles through the 15 colours. From index 14 the next click wraps back to index
                // 0.
                _spineColorIndex = (_spineColorIndex + 1) % _spineColors.Length;
                // Only the in-memory entry changes; the colour is stored on the next save.
                entry.SpineColor = _spineColors[_spineColorIndex];
                SpineColorPreview.Background = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString(entry.SpineColor));
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("SpineColor_Click (suppressed): " + ex.Message); }
        }

        private void UploadCover_Click(object sender, RoutedEventArgs e)
        {
            var entry = _viewModel.CurrentEntry;
            // No cover can be uploaded for the welcome entry or when no entry is open.
            if (entry == null || _viewModel.IsReadOnly) return;

            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = LocalizationManager.Tr("Select Book Cover Image"),
                Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.webp",
                InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures)
            };

            if (dlg.ShowDialog() == true)
            {
                try
                {
                    string destDir = Services.Career.JournalService.JournalImageDirPath;
                    // The journal image folder is created on first use.
                    if (!System.IO.Directory.Exists(destDir))
                        System.IO.Directory.CreateDirectory(destDir);

                    // The file name comes from the entry id, so uploading again overwrites the
                    // entry's previous uploaded cover.
                    string targetPath = System.IO.Path.Combine(destDir, entry.Id + ".png");
                    System.IO.File.Copy(dlg.FileName, targetPath, true);

                    // The new cover path is kept in memory and written on the next save. The
                    // game-change check in SaveCurrentEntry then leaves it in place as long as the
                    // game stays the same.
                    entry.CoverImagePath = targetPath;
                    UpdateEditorGameThumb(targetPath);
                }
                catch { }
            }
        }

        private void Star_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Each star's Tag holds its number as a string; stars with a non-numeric Tag are
            // ignored.
            if (sender is TextBlock tb && tb.Tag is string tagStr && int.TryParse(tagStr, out int rating))
            {
                var entry = _viewModel.CurrentEntry;
                // In sticky mode there is no current entry, so only the star display changes.
                if (entry != null) entry.Rating = rating;
                UpdateRatingDisplay(rating);
            }
        }

        /// <summary>
        /// Fills every star whose Tag number is at or below the rating. With rating 3, stars 1 to 3
        /// are filled and the higher ones hollow; 0 leaves all hollow.
        /// </summary>
        private void UpdateRatingDisplay(int rating)
        {
            foreach (var child in RatingPanel.Children)
            {
                if (child is TextBlock tb && tb.Tag is string tagStr && int.TryParse(tagStr, out int val))
                {
                    tb.Text = val <= rating ? "★" : "☆";
                    tb.Foreground = val <= rating
                        ? new SolidColorBrush(Color.FromRgb(0xFF, 0xD7, 0x00))
                        : new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55));
                }
            }
        }

        private void SelectMood(string mood)
        {
            // The selection is cleared first, so an empty or unknown mood leaves nothing selected
            // rather than the previous entry's mood.
            EditorMoodCombo.SelectedIndex = -1;
            if (string.IsNullOrEmpty(mood)) return;

            // Moods are matched by Tag first, the value SaveCurrentEntry writes.
            foreach (ComboBoxItem item in EditorMoodCombo.Items)
            {
                if (item.Tag?.ToString() == mood)
                {
                    EditorMoodCombo.SelectedItem = item;
                    return;
                }
            }
            // Fallback: try matching content
            foreach (ComboBoxItem item in EditorMoodCombo.Items)
            {
                // A mood stored as the item's display text is still matched through Content.
                if (item.Content?.ToString() == mood)
                {
                    EditorMoodCombo.SelectedItem = item;
                    return;
                }
            }
        }

        // =====================================================================
        //  FILTER TABS
        // =====================================================================

        private void TabAll_Click(object sender, RoutedEventArgs e)
        {
            // Each tab sets the view model's tab string, styles the buttons, and reloads the shelf
            // without awaiting it.
            _viewModel.ActiveTab = "all";
            SetActiveTab(TabAll, TabFavorites, TabByGame);
            GameFilterPanel.Visibility = Visibility.Collapsed;
            _ = RefreshBookshelfAsync();
        }

        private void TabFavorites_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.ActiveTab = "favorites";
            SetActiveTab(TabFavorites, TabAll, TabByGame);
            GameFilterPanel.Visibility = Visibility.Collapsed;
            _ = RefreshBookshelfAsync();
        }

        private void TabByGame_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.ActiveTab = "bygame";
            SetActiveTab(TabByGame, TabAll, TabFavorites);
            // Only the by-game tab shows the game filter. The other two tabs hide it, but the
            // filter value stays set in the view model.
            GameFilterPanel.Visibility = Visibility.Visible;
            _ = RefreshBookshelfAsync();
        }

        private void SetActiveTab(Button active, params Button[] inactive)
        {
            // Styles are looked up in the page's own resource dictionary.
            active.Style = (Style)Resources["JrnSidebarTabActive"];
            foreach (var btn in inactive)
                btn.Style = (Style)Resources["JrnSidebarTab"];
        }

        private void GameFilterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index 0 is the localized "All Games" sentinel; any later
            // selection is a game name.
            _viewModel.GameFilter = GameFilterCombo.SelectedIndex > 0
                ? GameFilterCombo.SelectedItem as string ?? ""
                : "";
            // Not awaited; a slow reload does not block the combo.
            _ = RefreshBookshelfAsync();
        }

        private void JournalSearchClear_Click(object sender, RoutedEventArgs e)
        {
            if (SearchBox == null) return;
            // Clearing the text raises SearchBox_TextChanged, which reloads the full list and the
            // statistics.
            SearchBox.Text = string.Empty;
            SearchBox.Focus();
        }

        private async void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                string query = SearchBox.Text;
                bool hasText = !string.IsNullOrEmpty(query);
                // The placeholder and clear button swap with each other as the box empties or
                // fills.
                if (SearchPlaceholder != null)
                    SearchPlaceholder.Visibility = hasText ? Visibility.Collapsed : Visibility.Visible;
                if (JournalSearchClearButton != null)
                    JournalSearchClearButton.Visibility = hasText ? Visibility.Visible : Visibility.Collapsed;

                // Each change of the box is reported, including the change to an empty query.
                Services.Career.SearchActivityReporter.Report("journal", query);
                // The view model runs the search. An empty query returns the unfiltered list that
                // the statistics below describe.
                var entries = await _viewModel.SearchAsync(query);

                // Empty query also refreshes the stats.
                if (string.IsNullOrWhiteSpace(query))
                {
                    BookshelfItemsControl.ItemsSource = null;
                    BookshelfItemsControl.ItemsSource = entries;
                    ApplyStats();
                    return;
                }

                // Reset ItemsSource so the ItemsControl rebuilds its containers.
                BookshelfItemsControl.ItemsSource = null;
                // A non-empty query leaves the statistics of the unfiltered shelf in place.
                BookshelfItemsControl.ItemsSource = entries;
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("JournalPage SearchBox_TextChanged (suppressed): " + ex.Message); }
        }

        /// <summary>
        /// Selects the first game item whose name matches, ignoring case, and returns true. Header
        /// items have no GameData tag and are skipped. A blank or unknown name clears the selection
        /// and returns false.
        /// </summary>
        internal bool SelectGameInCombo(string gameName)
        {
            if (EditorGameCombo == null) return false;
            if (!string.IsNullOrWhiteSpace(gameName))
            {
                foreach (var item in EditorGameCombo.Items)
                {
                    if (item is ComboBoxItem cbi
                        && cbi.Tag is GameData gd
                        && !string.IsNullOrEmpty(gd.Name)
                        && gd.Name.Equals(gameName, StringComparison.OrdinalIgnoreCase))
                    {
                        EditorGameCombo.SelectedItem = cbi;
                        return true;
                    }
                }
            }
            EditorGameCombo.SelectedIndex = -1;
            return false;
        }

        private void FocusTitleForTyping()
        {
            // Queued at Input priority, below Loaded and Render, so focus moves after the editor
            // panel made visible by OpenEditor has been laid out. SelectAll lets typing replace
            // the placeholder title.
            _ = Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // A read-only title, as on the welcome entry, does not take focus.
                    if (EditorTitle == null || EditorTitle.IsReadOnly) return;
                    EditorTitle.Focus();
                    Keyboard.Focus(EditorTitle);
                    EditorTitle.SelectAll();
                }
                catch { }
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// Library "Add new" → blank journal: refresh shelf + combo, open editor, title focused.
        /// </summary>
        internal async Task OpenNewEntryFromLibraryAsync(JournalEntry entry)
        {
            if (entry == null) return;
            try
            {
                // The shelf is reloaded first so the new entry is listed, then the combo is
                // rebuilt so its game can be preselected when the editor opens.
                await RefreshBookshelfAsync();
                PopulateGameCombo();
                OpenEditor(entry);
                FocusTitleForTyping();
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("OpenNewEntryFromLibraryAsync (suppressed): " + ex.Message); }
        }

        /// <summary>
        /// Library "Add new" → fresh sticky: reload the sticky shelf + combo, open in editor,
        /// title focused.
        /// </summary>
        internal async Task OpenNewStickyFromLibraryAsync(StickyNote note)
        {
            if (note == null) return;
            try
            {
                // The sticky shelf is reloaded first so the new note appears, then the combo is
                // rebuilt before the editor opens.
                await StickyNotesShelfControl.LoadNotesAsync();
                PopulateGameCombo();
                OpenStickyEditor(note);
                FocusTitleForTyping();
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("OpenNewStickyFromLibraryAsync (suppressed): " + ex.Message); }
        }

        // =====================================================================
        //  RICH TEXT FORMATTING
        // =====================================================================

        private void Bold_Click(object sender, RoutedEventArgs e) => EditingCommands.ToggleBold.Execute(null, Editor);
        /// <summary>
        /// Each formatting button runs the matching WPF editing command against the editor's
        /// current selection.
        /// </summary>
        private void Italic_Click(object sender, RoutedEventArgs e) => EditingCommands.ToggleItalic.Execute(null, Editor);
        private void Underline_Click(object sender, RoutedEventArgs e) => EditingCommands.ToggleUnderline.Execute(null, Editor);
        private void BulletList_Click(object sender, RoutedEventArgs e) => EditingCommands.ToggleBullets.Execute(null, Editor);
        private void NumberList_Click(object sender, RoutedEventArgs e) => EditingCommands.ToggleNumbering.Execute(null, Editor);

        /// <summary>
        /// After aligning, the indicators are refreshed and focus returns to the editor, which the
        /// button click had taken.
        /// </summary>
        private void AlignLeft_Click(object sender, RoutedEventArgs e) { EditingCommands.AlignLeft.Execute(null, Editor); UpdateAlignmentIndicators(); Editor.Focus(); }
        private void AlignCenter_Click(object sender, RoutedEventArgs e) { EditingCommands.AlignCenter.Execute(null, Editor); UpdateAlignmentIndicators(); Editor.Focus(); }
        private void AlignRight_Click(object sender, RoutedEventArgs e) { EditingCommands.AlignRight.Execute(null, Editor); UpdateAlignmentIndicators(); Editor.Focus(); }

        private void UpdateAlignmentIndicators()
        {
            // A selection with mixed alignment does not return a TextAlignment, so the indicators
            // keep their previous colours.
            var val = Editor.Selection.GetPropertyValue(System.Windows.Documents.Block.TextAlignmentProperty);
            if (val is System.Windows.TextAlignment alignment)
            {
                // The active alignment gets the accent colour and the other two a neutral grey.
                AlignLeftBtn.Foreground = new SolidColorBrush(alignment == System.Windows.TextAlignment.Left ? Color.FromRgb(0x4C, 0xAF, 0x50) : Color.FromRgb(0xAA, 0xAA, 0xAA));
                AlignCenterBtn.Foreground = new SolidColorBrush(alignment == System.Windows.TextAlignment.Center ? Color.FromRgb(0x4C, 0xAF, 0x50) : Color.FromRgb(0xAA, 0xAA, 0xAA));
                AlignRightBtn.Foreground = new SolidColorBrush(alignment == System.Windows.TextAlignment.Right ? Color.FromRgb(0x4C, 0xAF, 0x50) : Color.FromRgb(0xAA, 0xAA, 0xAA));
            }
        }

        private void FontSize_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Skipped while Editor_SelectionChanged is syncing the combo, so reading a size never
            // rewrites it.
            if (Editor == null || _suppressToolbarUpdate) return;
            // Item text is parsed as a number, so "14" gives 14.0. Non-numeric or non-positive
            // items are ignored.
            if (FontSizeCombo.SelectedItem is ComboBoxItem item && double.TryParse(item.Content?.ToString(), out double size) && size > 0)
            {
                Editor.Selection.ApplyPropertyValue(TextElement.FontSizeProperty, size);
                Editor.Focus();
            }
        }

        private void InsertTimestamp_Click(object sender, RoutedEventArgs e)
        {
            // Bracketed local date and time to the minute, followed by a space.
            string stamp = $"[{DateTime.Now:yyyy-MM-dd HH:mm}] ";
            // Inserted at the caret within the current run, so it takes that run's formatting.
            Editor.CaretPosition.InsertTextInRun(stamp);
        }

        private void Editor_SelectionChanged(object sender, RoutedEventArgs e)
        {
            // The flag both blocks re-entry here and silences the combo change handlers while
            // their selections are set below.
            if (_suppressToolbarUpdate) return;
            _suppressToolbarUpdate = true;

            try
            {
                var sel = Editor.Selection;
                // The finally below still clears the flag on this early return.
                if (sel == null) return;

                // Update sticky toolbar controls based on selection
                if (_viewModel.IsStickyMode && StickyFontCombo.Items.Count > 0)
                {
                    // Font
                    var fontProp = sel.GetPropertyValue(TextElement.FontFamilyProperty);
                    // Mixed fonts do not return a FontFamily, and the sticky font combo keeps its
                    // selection.
                    if (fontProp is FontFamily ff)
                    {
                        string fontName = ff.Source;
                        foreach (var item in StickyFontCombo.Items)
                        {
                            // Fonts are matched by the family Source string against each item's
                            // Tag.
                            if (item is ComboBoxItem cbi && cbi.Tag is string tag && tag == fontName)
                            {
                                StickyFontCombo.SelectedItem = cbi;
                                break;
                            }
                        }
                    }
                }

                // Font size
                var sizeProp = sel.GetPropertyValue(TextElement.FontSizeProperty);
                // Mixed sizes do not return a double, and the size combo keeps its selection.
                if (sizeProp is double sizeVal && !double.IsNaN(sizeVal))
                {
                    // The size is truncated before matching, so 13.5 matches the item "13". A size
                    // with no item leaves the combo unchanged.
                    string target = ((int)sizeVal).ToString();
                    foreach (var item in FontSizeCombo.Items)
                    {
                        if (item is ComboBoxItem cbi && cbi.Content?.ToString() == target)
                        {
                            FontSizeCombo.SelectedItem = cbi;
                            break;
                        }
                    }
                }

                UpdateAlignmentIndicators();
            }
            finally
            {
                _suppressToolbarUpdate = false;
            }
        }

        // =====================================================================
        //  STICKY NOTE HANDLERS
        // =====================================================================

        private void OnStickyEditRequested(object sender, StickyNote note)
        {
            OpenStickyEditor(note);
        }

        private void OpenStickyEditor(StickyNote note)
        {
            // Switches the view model to sticky mode. CurrentEntry is cleared so journal-only
            // handlers such as the spine, cover and star changes find no entry.
            _viewModel.IsStickyMode = true;
            _viewModel.CurrentStickyNote = note;
            _viewModel.CurrentEntry = null;

            EditorTitle.Text = note.Title;
            // Tags are joined with ", ", the same separator SaveCurrentEntry splits on.
            EditorTags.Text = string.Join(", ", note.Tags);
            UpdateRatingDisplay(0); // stickies don't have ratings
            UpdateFavoriteButton(note.IsFavorite);

            // Load RTF content into editor
            RichTextFormatter.LoadRtf(Editor, note.ContentRtf);

            // Game
            SelectGameInCombo(note.GameName);

            // Show popout + color bar + toolbar
            PopOutBtn.Visibility = Visibility.Visible;
            StickyColorBar.Visibility = Visibility.Visible;

            // Build color palette swatches
            BuildStickyColorPalette(note);

            // Set current color indicator
            try
            {
                // A colour that cannot be converted leaves the indicator as it was.
                StickyColorIndicator.Background = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString(note.EffectiveColorHex));
            }
            catch { }

            // Font picker
            PopulateStickyFontCombo(note.FontFamily);

            // Paper selection
            SelectStickyPaper(note.Paper);

            // Sliders
            StickyOpacitySlider.Value = note.Opacity;
            // The sliders' change handlers write these values back into the note; the values are
            // the same, so the note is unchanged.
            StickyImageOpacitySlider.Value = note.ImageOpacity;

            // Hex input
            StickyHexInput.Text = note.CustomColorHex;

            // Every input is unlocked, since the previous entry may have been the read-only
            // welcome entry.
            EditorTitle.IsReadOnly = false;
            EditorTags.IsReadOnly = false;
            EditorGameCombo.IsEnabled = true;
            EditorMoodCombo.IsEnabled = true;
            Editor.IsReadOnly = false;

            // Show editor panel
            BookshelfPanel.Visibility = Visibility.Collapsed;

            EditorPanel.Visibility = Visibility.Visible;

            // Show sticky preview, hide reader panel for stickies but keep editor chrome
            StickyPreviewPanel.Visibility = Visibility.Visible;
            // The sticky preview takes the reader's place while a note is edited. Save, delete,
            // back and pop-out restore the reader.
            ReaderPanel.Visibility = Visibility.Collapsed;

            UpdateStickyPreview();

            Editor.Focus();
        }

        /// <summary>
        /// Redraws the sticky preview from the note and the editor. All steps share one try block,
        /// so a bad colour string skips the rest of the redraw silently.
        /// </summary>
        private void UpdateStickyPreview()
        {
            var note = _viewModel.CurrentStickyNote;
            if (note == null) return;

            try
            {
                var noteColor = (Color)ColorConverter.ConvertFromString(note.EffectiveColorHex);
                var textColor = (Color)ColorConverter.ConvertFromString(note.EffectiveTextColorHex);

                PreviewFill.Background = new SolidColorBrush(noteColor);
                PreviewContent.Foreground = new SolidColorBrush(textColor);
                // The preview is tilted by the note's own angle.
                PreviewTilt.Angle = note.TiltDegrees;

                // Darker fold color
                PreviewFoldBrush.Color = Color.FromRgb(
                    (byte)(noteColor.R * 0.85),
                    (byte)(noteColor.G * 0.85),
                    (byte)(noteColor.B * 0.85));

                // Lined paper visibility
                PreviewLined.Visibility = note.Paper == PaperStyle.Lined
                    ? Visibility.Visible : Visibility.Collapsed;

                // Image
                if (!string.IsNullOrEmpty(note.ImagePath) && System.IO.File.Exists(note.ImagePath))
                {
                    // The image is decoded at 220 pixels wide. A null result from the gated loader
                    // hides the image.
                    var loadedBmp = Helpers.Imaging.GatedBitmap.FromFile(note.ImagePath, decodePixelWidth: 220);
                    if (loadedBmp != null)
                    {
                        PreviewImage.Source = loadedBmp;
                        PreviewImage.Visibility = Visibility.Visible;
                    }
                    else
                        PreviewImage.Visibility = Visibility.Collapsed;
                }
                else
                {
                    PreviewImage.Visibility = Visibility.Collapsed;
                }

                // Load RTF content into preview
                string rtfContent = RichTextFormatter.GetRtf(Editor);
                if (!string.IsNullOrEmpty(rtfContent))
                {
                    var previewRtb = PreviewContent;
                    previewRtb.Document.Blocks.Clear();
                    using (var ms = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(rtfContent)))
                    {
                        var textRange = new TextRange(previewRtb.Document.ContentStart, previewRtb.Document.ContentEnd);
                        textRange.Load(ms, System.Windows.DataFormats.Rtf);
                    }
                }
            }
            catch { }
        }

        private void BuildStickyColorPalette(StickyNote note)
        {
            // The builder fills the palette and calls the callback with the preset picked.
            Helpers.JournalStickyColorPaletteBuilder.Build(
                StickyColorPalette,
                note,
                async (preset) =>
                {
                    // The callback reads the open note when a swatch is clicked, not the note
                    // passed in when the palette was built.
                    var current = _viewModel.CurrentStickyNote;
                    if (current == null) return;
                    // A refused charge leaves the colour, the popup and the preview unchanged.
                    if (!await ActionFeeService.TryChargeAsync(
                        ActionFeeService.ChangeStickyColor,
                        "sticky_color_change",
                        "Changed sticky note color"))
                        return;
                    current.ColorPresetName = preset.Name;
                    // The custom hex is cleared so the preset decides the note's colour.
                    current.CustomColorHex = "";
                    StickyHexInput.Text = preset.HexColor;
        
                    try
                    {
                        StickyColorIndicator.Background = new SolidColorBrush(
                            (Color)ColorConverter.ConvertFromString(preset.HexColor));
                    }
                    catch { }
        
                    // The popup closes only after a successful charge.
                    StickyColorPopup.IsOpen = false;
                    UpdateStickyPreview();
                });
        }

        private void StickyColorDropdown_Click(object sender, RoutedEventArgs e)
        {
            var note = _viewModel.CurrentStickyNote;
            if (note != null)
            {
                // The palette is rebuilt on each open, so its marks match the open note, and the
                // hex box shows the colour in effect.
                BuildStickyColorPalette(note);
                StickyHexInput.Text = note.EffectiveColorHex;
            }
            // The same button opens and closes the popup.
            StickyColorPopup.IsOpen = !StickyColorPopup.IsOpen;
        }

        private void PopulateStickyFontCombo(string currentFont)
        {
            // Rebuilt on each sticky open; each item renders its name in its own typeface.
            StickyFontCombo.Items.Clear();
            foreach (var font in _stickyFonts)
            {
                var item = new ComboBoxItem
                {
                    Content = font,
                    FontFamily = new FontFamily(font),
                    Tag = font
                };
                StickyFontCombo.Items.Add(item);
            }

            // Select current
            foreach (ComboBoxItem item in StickyFontCombo.Items)
            {
                // A font that is not in the list leaves the combo with no selection.
                if (item.Tag is string tag && tag == currentFont)
                {
                    StickyFontCombo.SelectedItem = item;
                    break;
                }
            }
        }

        private void StickyFontCombo_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Ignored while the toolbar is being synced from the selection.
            if (_suppressToolbarUpdate) return;
            var note = _viewModel.CurrentStickyNote;
            if (note == null) return;
            if (StickyFontCombo.SelectedItem is ComboBoxItem item && item.Tag is string font)
            {
                // The note's default font changes, and the same font is also applied to the
                // selected text.
                note.FontFamily = font;
                // Also apply to selected text
                var ff = new FontFamily(font);
                Editor.Selection.ApplyPropertyValue(TextElement.FontFamilyProperty, ff);
                UpdateStickyPreview();
                Editor.Focus();
            }
        }

        private void SelectStickyPaper(PaperStyle paper)
        {
            foreach (ComboBoxItem item in StickyPaperCombo.Items)
            {
                // Items are matched by the enum name stored in their Tag.
                if (item.Tag is string tag && tag == paper.ToString())
                {
                    StickyPaperCombo.SelectedItem = item;
                    return;
                }
            }
            StickyPaperCombo.SelectedIndex = 0; // Default to Plain
        }

        private void StickyPaperCombo_Changed(object sender, SelectionChangedEventArgs e)
        {
            var note = _viewModel.CurrentStickyNote;
            if (note == null) return;
            if (StickyPaperCombo.SelectedItem is ComboBoxItem item && item.Tag is string tag)
            {
                // A Tag that is not a PaperStyle name changes nothing.
                if (Enum.TryParse<PaperStyle>(tag, out var paper))
                {
                    note.Paper = paper;
                    UpdateStickyPreview();
                }
            }
        }

        private void StickyOpacity_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Slider change events can fire during InitializeComponent, before the view model
            // field is set.
            if (_viewModel == null) return;
            var note = _viewModel.CurrentStickyNote;
            if (note == null) return;
            note.Opacity = e.NewValue;
            UpdateStickyPreview();
        }

        private void StickyImageOpacity_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Same early-event guard as the note opacity handler.
            if (_viewModel == null) return;
            var note = _viewModel.CurrentStickyNote;
            if (note == null) return;
            note.ImageOpacity = e.NewValue;
            UpdateStickyPreview();
        }

        private async void StickyHexInput_LostFocus(object sender, RoutedEventArgs e)
        {
            var note = _viewModel.CurrentStickyNote;
            if (note == null) return;

            // Also run from StickyHexInput_KeyDown on Enter.
            string hex = StickyHexInput.Text.Trim();
            if (string.IsNullOrEmpty(hex))
            {
                // Clearing the box removes the custom colour so the preset applies again. No fee
                // is charged for this.
                if (!string.IsNullOrEmpty(note.CustomColorHex))
                {
                    note.CustomColorHex = "";
                    UpdateStickyPreview();
                }
                return;
            }

            // A missing '#' is added, so "abc" is tried as "#abc".
            if (!hex.StartsWith("#")) hex = "#" + hex;

            Color color;
            try
            {
                // Input that is not a colour is ignored, and the text stays as typed.
                color = (Color)ColorConverter.ConvertFromString(hex);
            }
            catch { return; }

            try
            {
                // Entering the colour already in effect returns before any fee is charged.
                var current = (Color)ColorConverter.ConvertFromString(note.EffectiveColorHex);
                if (color == current)
                    return;
            }
            catch { }

            // A refused charge restores the colour in effect to the box.
            if (!await ActionFeeService.TryChargeAsync(
                ActionFeeService.ChangeStickyColor,
                "sticky_color_change",
                "Changed sticky note color"))
            {
                StickyHexInput.Text = note.EffectiveColorHex;
                return;
            }

            // Stored as the note's custom colour, the field that clearing the box or picking a
            // preset resets.
            note.CustomColorHex = hex;
            StickyColorIndicator.Background = new SolidColorBrush(color);
            UpdateStickyPreview();
        }

        private void StickyHexInput_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                // Enter reuses the focus-loss handler. That handler is async and not awaited, so
                // the popup closes before a fee prompt finishes.
                StickyHexInput_LostFocus(sender, e);
                StickyColorPopup.IsOpen = false;
                e.Handled = true;
            }
        }

        private void BuildTextColorGrid()
        {
            // The grid is rebuilt on each open. Picking a swatch applies it, shows its hex, and
            // closes the popup.
            Helpers.JournalTextColorGridBuilder.Build(TextColorGrid, hex =>
            {
                ApplyTextColor(hex);
                TextColorHexInput.Text = hex;
                TextColorPopup.IsOpen = false;
            });
        }

        private void ApplyTextColor(string hex)
        {
            try
            {
                // The hex is stored before it is converted, so the apply-last swatch uses whatever
                // was last passed in.
                _lastTextColor = hex;
                var col = (Color)ColorConverter.ConvertFromString(hex);
                var brush = new SolidColorBrush(col);
                // Colours the selected text. An empty selection only affects text typed next at
                // the caret.
                Editor.Selection.ApplyPropertyValue(TextElement.ForegroundProperty, brush);
                // The apply-last swatch reflects the most recent pick.
                TextColorIndicator.Background = brush;

                // For stickies, also update preview
                if (_viewModel.IsStickyMode && _viewModel.CurrentStickyNote != null)
                {
                    _viewModel.CurrentStickyNote.TextColorHex = hex;
                    UpdateStickyPreview();
                }

                Editor.Focus();
            }
            catch { }
        }

        private void TextColorApplyLast_Click(object sender, MouseButtonEventArgs e)
        {
            // Handled keeps the click from reaching the dropdown button behind the swatch.
            ApplyTextColor(_lastTextColor);
            e.Handled = true;
        }

        private void TextColorDropdown_Click(object sender, RoutedEventArgs e)
        {
            BuildTextColorGrid();
            // The hex box starts from the last colour applied.
            TextColorHexInput.Text = _lastTextColor;
            TextColorPopup.IsOpen = !TextColorPopup.IsOpen;
        }

        private void TextColorHex_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                string hex = TextColorHexInput.Text.Trim();
                // A missing '#' is added before validation.
                if (!hex.StartsWith("#")) hex = "#" + hex;
                try
                {
                    // Validates first: input that is not a colour throws here, so nothing is
                    // applied and the popup stays open.
                    ColorConverter.ConvertFromString(hex);
                    ApplyTextColor(hex);
                    TextColorPopup.IsOpen = false;
                }
                catch { }
                // Enter is consumed whether or not the colour was valid.
                e.Handled = true;
            }
        }
    }
}
