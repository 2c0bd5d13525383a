using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Services.Career;

namespace EvmeRen.Views.Dialogs;

public partial class HistoryJournalDialog : Window
{
    private readonly GameData _game;

    public HistoryJournalDialog(GameData game)
    {
        InitializeComponent();
        _game = game;
        GameNameText.Text = game.Name;
        TitleBox.Text = game.Name + " — " + DateDisplayHelper.Date(DateTime.Now);

        ContentBox.TextChanged += (s, e) =>
        {
            // Words are counted by splitting on spaces and line breaks only, so tabs do not
            // separate words. For example, "a  b\r\nc" counts as 3.
            int words = string.IsNullOrWhiteSpace(ContentBox.Text) ? 0 : ContentBox.Text.Split(new[] { ' ', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Length;
            WordCountText.Text = string.Format(LocalizationManager.Tr("{0} words"), words);
        };

        MouseLeftButtonDown += (s, e) => { if (e.ChangedButton == MouseButton.Left) DragMove(); };
        // Existing entries are loaded once the window is shown, so the constructor never waits on
        // the journal service.
        Loaded += async (s, e) => await LoadExistingEntriesAsync();
    }

    private async System.Threading.Tasks.Task LoadExistingEntriesAsync()
    {
        var journalService = App.Services.GetService<JournalService>();
        if (journalService == null)
        {
            ExistingEntriesText.Text = LocalizationManager.Tr("Journal service unavailable");
            return;
        }

        var entries = await journalService.GetByGameAsync(_game.Name);
        // The built-in welcome entry is left out of the count, so it never makes a game look as if
        // it already has entries.
        int count = entries.Count(e => e.Id != "evmeren-welcome-entry");
        ExistingEntriesText.Text = count > 0
            ? string.Format(LocalizationManager.Tr(count == 1 ? "{0} existing journal entry for this game" : "{0} existing journal entries for this game"), count)
            : LocalizationManager.Tr("No journal entries yet for this game");
    }

    /// <summary>
    /// Saves a NEW journal entry for this game. Existing entries are left as
    /// they are; the new one is simply added alongside them.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(ContentBox.Text))
            {
                DarkMessageBox.Show(LocalizationManager.Tr("Please write something before saving."), LocalizationManager.Tr("Empty Entry"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var journalService = App.Services.GetService<JournalService>();
            if (journalService == null) return;

            // Gate behind the Journal lock if it is enabled, and do not load or
            // modify the journal at all unless it is unlocked.
            if (!await JournalAccessGate.EnsureUnlockedAsync()) return;

            // Check the entry cap against the freshly loaded journal.
            var existingJournal = await journalService.LoadAsync();
            // The cap is checked against the size of the whole journal, not against this game's
            // entries.
            if (!ProContentLimitGate.EnsureCanAdd(existingJournal.Entries.Count)) return;

            // The fee is charged before the entry is created. If adding or updating the entry
            // fails after this, the charge still stands and the error is only logged.
            if (!await EvmeRen.Services.Economy.ActionFeeService.TryChargeAsync(
                    EvmeRen.Services.Economy.ActionFeeService.CreateJournalEntry,
                    "create_journal_entry",
                    "New journal entry for " + _game.Name)) return;

            string coverPath = _game.CoverImagePath ?? string.Empty;
            // The entry is added first and then updated with its title and content. If the update
            // fails, a blank entry may already exist.
            var entry = await journalService.AddEntryAsync(_game.Name, coverPath);
            entry.Title = string.IsNullOrWhiteSpace(TitleBox.Text) ? _game.Name + " — " + DateDisplayHelper.Date(DateTime.Now) : TitleBox.Text.Trim();
            string plainContent = ContentBox.Text.Trim();
            // RtfEscape escapes backslashes and braces, and writes non-ASCII characters as \uN?
            // escapes, since the document is ANSI. CRLF is turned into LF first, so each line
            // break becomes exactly one \par.
            entry.Content = "{\\rtf1\\ansi\\deff0{\\fonttbl{\\f0 Segoe UI;}}{\\colortbl;\\red221\\green221\\blue221;}\\f0\\fs22\\cf1 " + EvmeRen.Services.Social.StickyNoteService.RtfEscape(plainContent).Replace("\r\n", "\n").Replace("\n", "\\par\r\n") + "}";
            // This uses the same word rule as the live counter, applied to the trimmed text.
            entry.WordCount = plainContent.Split(new[] { ' ', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Length;
            await journalService.UpdateEntryAsync(entry);

            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, which leaves the dialog open so the user can try
            // again.
            CrashLogger.Breadcrumb("HistoryJournalDialog.Save_Click (suppressed): " + ex.Message);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
