/*
 * Code-behind for a WPF dialog that records a finished game, either as a new completion or as an
 * edit of a saved one. Each constructor builds a view model and makes it the DataContext; the
 * seeded constructors replace the one built by the parameterless constructor. On load it selects
 * the stored system, gates the price fetch, and subscribes to the view model's auto-lookup events,
 * which drive a status line until the dialog closes. Confirm may run a time-limited lookup,
 * commits money fields, computes years late, then exposes Result and Confirmed. Typing and paste
 * handlers filter money and whole-number fields, and code-set strings are repainted from stored
 * state kinds on a language change.
 */
using System.Windows;
using EvmeRen.Helpers;

namespace EvmeRen.Views.Dialogs
{
    using EvmeRen.Helpers.Localization;
    using EvmeRen.Models;
    using EvmeRen.ViewModels;
    using Microsoft.Win32;
    using System;
    using System.Globalization;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Windows.Controls;
    using System.Windows.Input;

    public partial class MarkCompleteDialog : Window
    {
        /// <summary>
        /// Seeded constructors replace this after the base constructor has run; lookup events are
        /// only attached in OnLoaded, so they bind to whichever instance is current at load time.
        /// </summary>
        private MarkCompleteDialogViewModel _viewModel;

        private static string Tr(string key) => LocalizationManager.Tr(key);

        /// <summary>
        /// Lets the user pick a cover image from disk and hands its path to the view model.
        /// </summary>
        private void CoverPick_Click(object sender, RoutedEventArgs e)
        {
            // Failures from the file dialog or ApplyChosenCover are only written as a breadcrumb;
            // the user sees nothing and the cover stays as it was.
            try
            {
                var dlg = new OpenFileDialog
                {
                    Filter = Tr("Image files") + " (*.jpg;*.jpeg;*.png;*.bmp;*.webp)|*.jpg;*.jpeg;*.png;*.bmp;*.webp",
                    Title = Tr("CHOOSE A COVER IMAGE"),
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)
                };
                // ShowDialog returns a nullable bool, so a cancel or a null result both leave the
                // cover untouched.
                if (dlg.ShowDialog(this) != true) return;
                _viewModel.ApplyChosenCover(dlg.FileName);
            }
            catch (Exception ex)
            {
                // The logger call has its own empty catch so a logging failure cannot escape the
                // click handler.
                try { Helpers.CrashLogger.Breadcrumb("MarkComplete CoverPick_Click failed: " + ex.Message); } catch { }
            }
        }

        // ---------------------------------------------------------------
        // Manual "LOOK UP" lookup and its visible status line: a "Looking up..."
        // state while it runs and an explicit result afterwards.
        // ---------------------------------------------------------------

        /// <summary>
        /// The states shown on the dialog's own lookup status line.
        /// </summary>
        private enum LookupStatusKind { None, Looking, Found, PartiallyFilled, NothingFound }

        /// <summary>
        /// The last shown state is kept so a language change can re-translate the status line; None
        /// means the line has never been shown.
        /// </summary>
        private LookupStatusKind _lookupStatusKind = LookupStatusKind.None;

        /// <summary>
        /// None, and any unlisted kind, yields an empty string.
        /// </summary>
        private static string TextForLookupStatus(LookupStatusKind kind)
        {
            return kind switch
            {
                LookupStatusKind.Looking => Tr("Looking up..."),
                LookupStatusKind.Found => Tr("Found it - details filled in below."),
                LookupStatusKind.PartiallyFilled => Tr("Filled in what we could find."),
                LookupStatusKind.NothingFound => Tr("No match found - you can still type the details in yourself."),
                _ => string.Empty,
            };
        }

        /// <summary>
        /// Every outcome other than Found and PartiallyFilled, including any value added later, is
        /// shown as NothingFound.
        /// </summary>
        private static LookupStatusKind KindFor(LookupOutcome outcome) => outcome switch
        {
            LookupOutcome.Found => LookupStatusKind.Found,
            LookupOutcome.PartiallyFilled => LookupStatusKind.PartiallyFilled,
            _ => LookupStatusKind.NothingFound,
        };

        private void RepaintLookupStatus()
        {
            // A status line that was never shown is left alone, so a language change does not fill
            // a hidden line with text.
            if (LookUpStatusText == null || _lookupStatusKind == LookupStatusKind.None) return;
            LookUpStatusText.Text = TextForLookupStatus(_lookupStatusKind);
        }

        private void ShowLookupStatus(LookupStatusKind kind)
        {
            if (LookUpStatusText == null) return;
            // The kind is recorded before the text is written so RepaintLookupStatus later
            // re-translates the same state.
            _lookupStatusKind = kind;
            LookUpStatusText.Text = TextForLookupStatus(kind);
            LookUpStatusText.Visibility = Visibility.Visible;
        }

        private void OnAutoLookupStarted()
        {
            // Disabling the button while the view model's auto-lookup runs keeps a manual lookup
            // from overlapping it.
            if (LookUpButton != null) LookUpButton.IsEnabled = false;
            ShowLookupStatus(LookupStatusKind.Looking);
        }

        private void OnAutoLookupCompleted(LookupOutcome outcome)
        {
            ShowLookupStatus(KindFor(outcome));
            // The button is re-enabled only after the result text is shown, pairing with
            // OnAutoLookupStarted.
            if (LookUpButton != null) LookUpButton.IsEnabled = true;
        }

        /// <summary>
        /// Being async void, this handler catches its own exceptions so none reach the dispatcher.
        /// </summary>
        private async void LookUp_Click(object sender, RoutedEventArgs e)
        {
            // A lookup needs a title to search for, so a blank one stops here with a warning and
            // no status change.
            if (string.IsNullOrWhiteSpace(_viewModel.Game.GameTitle))
            {
                DarkMessageBox.Show(
                    Tr("Enter a game name first."),
                    Tr("NAME NEEDED"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The button is disabled before the await so repeated clicks cannot start parallel
            // lookups.
            LookUpButton.IsEnabled = false;
            ShowLookupStatus(LookupStatusKind.Looking);
            try
            {
                // The manual lookup has no timeout, unlike the 12-second limit used by
                // Confirm_Click.
                var outcome = await _viewModel.RunLookupAsync(CancellationToken.None);
                ShowLookupStatus(KindFor(outcome));
            }
            catch (Exception ex)
            {
                // Any failure is shown to the user as a plain "no match" result; the detail goes
                // only to the breadcrumb log.
                ShowLookupStatus(KindFor(LookupOutcome.NothingFound));
                try { Helpers.CrashLogger.Breadcrumb("MarkComplete LookUp_Click failed: " + ex.Message); } catch { }
            }
            finally
            {
                // The finally re-enables the button on success, on failure and on any exception.
                LookUpButton.IsEnabled = true;
            }
        }

        private void OnDialogClosed(object sender, EventArgs e)
        {
            // Stop an in-flight auto-lookup if the dialog closes mid-flight, and
            // stop routing into a completed auto-lookup once the dialog is gone.
            try
            {
                _viewModel.AutoLookupStarted -= OnAutoLookupStarted;
                _viewModel.AutoLookupCompleted -= OnAutoLookupCompleted;
                // The surrounding catch is empty, so a failure while detaching or stopping never
                // disturbs the close.
                _viewModel.StopAutoLookup();
            }
            catch { }
        }

        /// <summary>The final data to store - set when "MARK COMPLETE" is clicked.</summary>
        public CompletedGame Result { get; private set; }

        /// <summary>True if the user clicked MARK COMPLETE, false if cancelled.</summary>
        public bool Confirmed { get; private set; }

        /// <summary>
        /// The game found by this dialog's lookup, if any; null otherwise.
        /// </summary>
        public GameData LookedUpGame => _viewModel?.LookedUpGame;

        /// <summary>
        /// Loaded is attached here, before a seeded constructor swaps the view model, so OnLoaded
        /// always sees the final instance.
        /// </summary>
        public MarkCompleteDialog()
        {
            InitializeComponent();
            _viewModel = new MarkCompleteDialogViewModel();
            DataContext = _viewModel;
            Loaded += OnLoaded;
            // The callback repaints only strings set from code; XAML-bound strings update
            // themselves.
            LocalizationRefresh.OnLanguageChanged(this, RepaintLiveLocalizedText);
        }

        /// <summary>Repaints every string this dialog sets in code-behind, run on each language change. The dialog's XAML-bound strings already translate themselves.</summary>
        private void RepaintLiveLocalizedText()
        {
            RepaintModeText();
            RepaintLookupStatus();
            RepaintFetchPricesChrome();
        }

        /// <summary>
        /// Applies the dialog's current mode (create vs. edit) to its
        /// mode-dependent labels - titlebar and confirm button.
        /// </summary>
        private void RepaintModeText()
        {
            // Nothing is done before the view model and the named elements exist.
            if (_viewModel == null || ConfirmButton == null) return;
            // Edit mode changes both the title and the button, using the edit fee; create mode
            // only relabels the button and keeps the XAML title.
            if (_viewModel.IsEditMode)
            {
                DialogTitle.Text = LocalizationManager.Tr("EDIT COMPLETION");
                ConfirmButton.Content = string.Format(LocalizationManager.Tr("SAVE CHANGES  ·  {0} CR"), Services.Economy.ActionFeeService.EditCompletion);
            }
            else
            {
                // Upper-casing is applied to the format string before the fee is inserted; "{0}"
                // is unaffected, so the fee number comes through unchanged.
                ConfirmButton.Content = string.Format(LocalizationManager.Tr("Mark Complete  ·  {0} CR").ToUpperInvariant(), Services.Economy.ActionFeeService.MarkComplete);
            }
        }

        /// <summary>
        /// Edit-mode constructor: pre-fills every field from an existing
        /// <see cref="CompletedGame"/>.
        /// </summary>
        public MarkCompleteDialog(CompletedGame game) : this()
        {
            // The base constructor already ran its own parameterless
            // MarkCompleteDialogViewModel(); replace that instance with the
            // edit-mode (seeded) one rather than mutating the base-created one.
            _viewModel = new MarkCompleteDialogViewModel(game);
            // DataContext is reset so every binding moves to the seeded view model instead of the
            // discarded one.
            DataContext = _viewModel;
            // Whether this counts as an edit is decided by the seeded view model, not by this
            // constructor.
            if (_viewModel.IsEditMode) ApplyEditMode();
        }

        /// <summary>
        /// Seeds the dialog with a game; <paramref name="isNew"/> chooses create
        /// or edit mode.
        /// </summary>
        public MarkCompleteDialog(CompletedGame seededGame, bool isNew) : this()
        {
            _viewModel = new MarkCompleteDialogViewModel(seededGame);
            // isNew overrides whatever edit flag the seeded view model chose; isNew true gives a
            // create-mode dialog with pre-filled fields.
            _viewModel.IsEditMode = !isNew;
            DataContext = _viewModel;
            if (!isNew) ApplyEditMode();
        }

        private void ApplyEditMode()
        {
            RepaintModeText();
            // The fee banner is hidden in edit mode; edits show their own fee on the confirm
            // button instead.
            CompletionFeeBanner.Visibility = Visibility.Collapsed;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (!_viewModel.IsEditMode)
            {
                // The create-mode fee text and button label are set here, once the named elements
                // are loaded.
                CompletionFeeText.Text = $"{Services.Economy.ActionFeeService.MarkComplete} CR";
                RepaintModeText();
            }

            // The flag tells System_SelectionChanged that this selection comes from the stored
            // value, so it writes Game.System but keeps the saved Category; the finally clears the
            // flag even if selection throws.
            _applyingStoredSystem = true;
            try { SelectSystemInComboBox(_viewModel.Game.System); }
            finally { _applyingStoredSystem = false; }

            // Price fetching is only offered when the view model reports a PriceCharting token.
            if (FetchPricesButton != null)
                FetchPricesButton.IsEnabled = _viewModel.HasPriceChartingToken;

            // Subscribing on load, and unsubscribing in OnDialogClosed, keeps lookup callbacks
            // from reaching the dialog after it is closed.
            _viewModel.AutoLookupStarted += OnAutoLookupStarted;
            _viewModel.AutoLookupCompleted += OnAutoLookupCompleted;
            Closed += OnDialogClosed;
        }

        private async void FetchPrices_Click(object sender, RoutedEventArgs e)
        {
            FetchPricesButton.IsEnabled = false;
            // The flag lets RepaintFetchPricesChrome keep the "FETCHING..." label if the language
            // changes mid-fetch.
            _isFetchingPrices = true;
            FetchPricesButton.Content = LocalizationManager.Tr("FETCHING...");
            var (any, reached) = await _viewModel.FetchPricesFromPriceChartingAsync();
            _isFetchingPrices = false;
            // Not reaching the service wins over everything; reached with at least one field
            // filled gives AnyFilled; reached=true with any=false gives NoneFound.
            _fetchPricesNoteKind = !reached ? FetchPricesNoteKind.NotReached
                : any ? FetchPricesNoteKind.AnyFilled
                : FetchPricesNoteKind.NoneFound;
            FetchPricesNote.Visibility = Visibility.Visible;
            // Text is set through the same repaint method a language change uses, so both paths
            // show identical wording.
            RepaintFetchPricesChrome();
            FetchPricesButton.IsEnabled = true;
        }

        private enum FetchPricesNoteKind { None, NotReached, AnyFilled, NoneFound }
        /// <summary>
        /// None means no fetch has finished yet, and the note text is never written in that state.
        /// </summary>
        private FetchPricesNoteKind _fetchPricesNoteKind = FetchPricesNoteKind.None;

        private bool _isFetchingPrices = false;

        private void RepaintFetchPricesChrome()
        {
            if (FetchPricesButton != null)
            {
                // While fetching, the label comes from Tr; otherwise it comes from the resource
                // indexer key the idle button uses.
                FetchPricesButton.Content = _isFetchingPrices
                    ? LocalizationManager.Tr("FETCHING...")
                    : LocalizationManager.Instance["MarkCompleteDialog_FetchPrices"];
            }
            // The note is filled only after a fetch has completed and set a kind.
            if (FetchPricesNote != null && _fetchPricesNoteKind != FetchPricesNoteKind.None)
            {
                FetchPricesNote.Text = _fetchPricesNoteKind switch
                {
                    FetchPricesNoteKind.NotReached => LocalizationManager.Tr("Couldn't reach PriceCharting. Enter values manually."),
                    FetchPricesNoteKind.AnyFilled => LocalizationManager.Tr("Filled empty value fields from PriceCharting."),
                    _ => LocalizationManager.Tr("No PriceCharting prices found (or all fields already filled).")
                };
            }
        }

        /// <summary>
        /// Selects the item in the system dropdown that matches the given system
        /// name (ignoring case). If none matches, it inserts a new dropdown entry
        /// at the top of the list with the saved system name so previously-saved
        /// out-of-vocabulary systems still round-trip correctly.
        /// </summary>
        private void SelectSystemInComboBox(string system)
        {
            // A blank stored system leaves the current selection alone and adds no entry.
            if (string.IsNullOrWhiteSpace(system)) return;

            for (int i = 0; i < SystemComboBox.Items.Count; i++)
            {
                var item = SystemComboBox.Items[i];
                // Only string items are compared, so separator entries are skipped; "nes" matches
                // "NES" because the comparison ignores case.
                if (item is string text && string.Equals(text, system, StringComparison.OrdinalIgnoreCase))
                {
                    SystemComboBox.SelectedIndex = i;
                    return;
                }
            }

            // Unknown existing value – add it to the top of the dropdown.
            _viewModel.SystemOptions.Insert(0, system);
            // This runs while _applyingStoredSystem is true, so the resulting SelectionChanged
            // stores the name but does not recompute the category.
            SystemComboBox.SelectedIndex = 0;
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is only called for the left button, which must be pressed for the drag to
            // work.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Closing through the title-bar button is treated exactly like Cancel; Confirmed and
            // Result stay unset.
            DialogResult = false;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult false tells a ShowDialog caller the user backed out.
            DialogResult = false;
            Close();
        }

        // Writes a timestamped "[Confirm]" line to MarkComplete-Debug.txt.
        private static void DbgLog(string msg)
        {
            try
            {
                // Each entry reads like "14:03:07.125  [Confirm] message", followed by a newline;
                // any logging failure is swallowed.
                DebugLog.WriteToDebugFiles("MarkComplete-Debug.txt",
                    $"{DateTime.Now:HH:mm:ss.fff}  {"[Confirm] " + msg}{Environment.NewLine}");
            }
            catch { }
        }

        private async void Confirm_Click(object sender, RoutedEventArgs e)
        {
            // A title is the only field Confirm insists on.
            if (string.IsNullOrWhiteSpace(_viewModel.Game.GameTitle))
            {
                DarkMessageBox.Show(Helpers.Localization.LocalizationManager.Tr("Please enter a game title."), Helpers.Localization.LocalizationManager.Tr("Missing Title").ToUpperInvariant(), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The pre-commit lookup runs only when the game has neither a source id nor an earlier
            // lookup result, so a lookup already done is not repeated.
            if (string.IsNullOrWhiteSpace(_viewModel.Game.SourceGameId) && _viewModel.LookedUpGame == null)
            {
                // The confirm button is disabled during the lookup to prevent a second confirm
                // from starting while the first waits.
                ConfirmButton.IsEnabled = false;
                ShowLookupStatus(LookupStatusKind.Looking);
                try
                {
                    // The token cancels after 12 seconds; whatever RunLookupAsync throws then, or
                    // on any other failure, lands in the catch and confirm carries on.
                    using var lookupCts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
                    var outcome = await _viewModel.RunLookupAsync(lookupCts.Token);
                    ShowLookupStatus(KindFor(outcome));
                }
                catch (Exception ex)
                {
                    // Deliberately non-blocking: Confirm goes on if the lookup fails.
                    DbgLog("pre-commit lookup failed (continuing anyway): " + ex);
                }
                finally
                {
                    // The finally re-enables the button whether the lookup succeeded, failed or
                    // timed out.
                    ConfirmButton.IsEnabled = true;
                }
            }

            // Commit any in-flight (still-focused) money field exactly as the
            // user currently typed it BEFORE Game is read, so clicking Mark
            // Complete right after typing a new value saves that value.
            try { _viewModel.CommitMoneyFields(); } catch (Exception ex) { DbgLog("CommitMoneyFields threw: " + ex); }

            // Compute the years-late figure before the result is handed back.
            try { _viewModel.Game.ComputeYearsLate(); } catch (Exception ex) { DbgLog("ComputeYearsLate threw: " + ex); }

            // Hand the data back - the caller persists it.
            Result = _viewModel.Game;
            // Confirmed is set before closing so callers that read it after the window closes see
            // true.
            Confirmed = true;
            // The completion sound plays only for a new completion, not for an edit.
            if (!_viewModel.IsEditMode) { try { Sfx.Completion(); } catch (Exception ex) { DbgLog("Sfx threw: " + ex); } }
            try
            {
                // WPF throws InvalidOperationException when DialogResult is set on a window that
                // was not opened with ShowDialog; the catch covers that case.
                DialogResult = true; // triggers close
            }
            catch (Exception ex)
            {
                // If setting DialogResult fails, fall back to a plain Close() so
                // confirm still closes the dialog.
                DbgLog("DialogResult=true THREW: " + ex);
                try { Close(); } catch (Exception ex2) { DbgLog("Close() threw: " + ex2); }
            }
        }

        private void DateCalendar_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only a Calendar hosted directly in a Popup is closed; other senders are ignored.
            if (sender is System.Windows.Controls.Calendar calendar &&
                calendar.Parent is System.Windows.Controls.Primitives.Popup popup)
            {
                popup.IsOpen = false; // Auto-close the calendar after selection
            }
        }

        /// <summary>
        /// Set only around the stored-system selection in OnLoaded; see System_SelectionChanged.
        /// </summary>
        private bool _applyingStoredSystem;

        private void System_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SystemComboBox.SelectedItem is string systemName)
            {
                // Game.System follows every string selection, both stored and user-made.
                _viewModel.Game.System = systemName;
                if (!_applyingStoredSystem)
                {
                    // The category is derived from the system only for user choices, so a saved
                    // category survives opening the dialog.
                    _viewModel.Game.Category = Helpers.CompletionSystemOptions.CategoryFor(systemName);
                    _viewModel.UpdateCategoryVisibility();
                }
            }
            else if (SystemComboBox.SelectedItem is SystemSeparator)
            {
                // Separator rows cannot stay selected; clearing raises SelectionChanged again with
                // null, which matches neither branch, so Game.System keeps its previous value.
                SystemComboBox.SelectedItem = null;
            }
        }

        // ===============================================================
        // Input sanitizers
        // ===============================================================
        private static string PreviewResultingText(TextBox box, string insertText)
        {
            // Builds the text as it would look after insertion, without changing the box; "123"
            // with selection start 1, length 1 and insert "9" gives "193".
            string current = box.Text ?? string.Empty;
            int start = box.SelectionStart;
            int length = box.SelectionLength;

            if (start < 0) start = 0;
            if (start > current.Length) start = current.Length;
            if (length < 0) length = 0;
            // Clamping start and length keeps both Substring calls in range.
            if (start + length > current.Length) length = current.Length - start;

            return current.Substring(0, start) + insertText + current.Substring(start + length);
        }

        /// <summary>
        /// Does the same splice as PreviewResultingText but writes it back; after inserting "9" at
        /// start 1 the caret sits at index 2, just after the new text.
        /// </summary>
        private static void ReplaceSelection(TextBox box, string insertText)
        {
            string current = box.Text ?? string.Empty;
            int start = box.SelectionStart;
            int length = box.SelectionLength;

            if (start < 0) start = 0;
            if (start > current.Length) start = current.Length;
            if (length < 0) length = 0;
            if (start + length > current.Length) length = current.Length - start;

            box.Text = current.Substring(0, start) + insertText + current.Substring(start + length);
            box.CaretIndex = start + insertText.Length;
        }

        /// <summary>
        /// The whole content is replaced and the caret is moved to the end.
        /// </summary>
        private static void ReplaceAll(TextBox box, string text)
        {
            box.Text = text;
            box.CaretIndex = text.Length;
        }

        /// <summary>
        /// Free-form money text: digits, any currency symbol and the marks
        /// . , - ( ) and space are kept; everything else is dropped.
        /// </summary>
        private static string FilterMoneyText(string text)
        {
            // "$1,2a3.50€" becomes "$1,23.50€": the letter is dropped while "$" and "€" pass as
            // Unicode currency symbols.
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                bool keep = (c >= '0' && c <= '9')
                    || c == '.' || c == ',' || c == '-' || c == '(' || c == ')' || c == ' '
                    || CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.CurrencySymbol;
                if (keep) sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>Digits-only filter for the whole-number fields.</summary>
        private static string FilterTypedDigits(string text)
        {
            // Only ASCII digits pass, so other digit forms such as full-width digits are dropped.
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var sb = new StringBuilder(text.Length);
            foreach (char c in text)
                if (c >= '0' && c <= '9') sb.Append(c);
            return sb.ToString();
        }

        /// <summary>
        /// Matches one or more ASCII digits and nothing else.
        /// </summary>
        private static readonly Regex IntAllowedRegex = new Regex("^[0-9]+$", RegexOptions.Compiled);

        private void MoneyField_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox == null) return;

            string filtered = FilterMoneyText(e.Text);

            // Input that filters down to nothing is swallowed.
            if (filtered.Length == 0)
            {
                e.Handled = true;
                return;
            }

            // Input that passes unchanged is left for WPF to insert normally.
            if (string.Equals(filtered, e.Text, StringComparison.Ordinal))
                return;

            // Partly valid input is handled here and only its kept characters are inserted at the
            // selection.
            e.Handled = true;
            ReplaceSelection(textBox, filtered);
        }

        private void NumericInt_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox == null) return;

            string filtered = FilterTypedDigits(e.Text);

            if (filtered.Length == 0)
            {
                e.Handled = true;
                return;
            }

            // The check looks at the text after insertion, so a keystroke is refused if the box
            // already holds any non-digit text; "12" plus a typed "3" gives "123" and passes.
            string resulting = PreviewResultingText(textBox, filtered);
            if (resulting.Length > 0 && !IntAllowedRegex.IsMatch(resulting))
            {
                e.Handled = true;
                return;
            }

            if (string.Equals(filtered, e.Text, StringComparison.Ordinal))
                return;

            e.Handled = true;
            ReplaceSelection(textBox, filtered);
        }

        private void Numeric_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // A space typed into a WPF TextBox does not raise PreviewTextInput, so it is blocked
            // here.
            if (e.Key == Key.Space) e.Handled = true;
        }

        private void MoneyField_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // The default paste is cancelled first, so only the filtered text below can ever reach
            // the box.
            e.CancelCommand();

            var textBox = sender as TextBox;
            if (textBox == null) return;

            if (!e.DataObject.GetDataPresent(DataFormats.UnicodeText)) return;

            string pasted = e.DataObject.GetData(DataFormats.UnicodeText) as string ?? string.Empty;
            string filtered = FilterMoneyText(pasted);
            // A paste with no usable characters changes nothing.
            if (filtered.Length == 0) return;

            // Kept characters replace only the selection, like typed input.
            ReplaceSelection(textBox, filtered);
        }

        private void NumericInt_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            e.CancelCommand();

            var textBox = sender as TextBox;
            if (textBox == null) return;

            if (!e.DataObject.GetDataPresent(DataFormats.UnicodeText)) return;

            string pasted = e.DataObject.GetData(DataFormats.UnicodeText) as string ?? string.Empty;
            // Leading zeros are trimmed: "00a12" gives "12".
            string digits = FilterTypedDigits(pasted).TrimStart('0');
            // An all-zero paste such as "000" would trim to empty, so it is kept as a single "0";
            // a paste with no digits at all still returns below.
            if (digits.Length == 0 && FilterTypedDigits(pasted).Length > 0) digits = "0";
            if (digits.Length == 0) return;

            // Unlike a money paste, an integer paste replaces the whole field rather than the
            // selection.
            ReplaceAll(textBox, digits);
        }
    }
}
