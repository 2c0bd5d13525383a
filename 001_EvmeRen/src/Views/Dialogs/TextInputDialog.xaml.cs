/*
 * Shows a prompt with one text box and returns the typed text through InputValue when OK is
 * pressed; cancelling leaves it empty. The constructor fills the title, prompt and default text
 * and can switch the box to single-line mode.
 */
using System;
using System.Windows;
using System.Windows.Input;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Views.Dialogs;

public partial class TextInputDialog : Window
{
    public string InputValue { get; private set; } = string.Empty;

    public TextInputDialog(string title, string prompt, string defaultValue = "", bool multiline = true)
    {
        InitializeComponent();

        // A blank title falls back to the localized INPUT caption, and any other title is shown
        // upper-cased.
        TitleText.Text = string.IsNullOrWhiteSpace(title) ? LocalizationManager.Tr("INPUT") : title.ToUpperInvariant();
        PromptText.Text = prompt;
        InputTextBox.Text = defaultValue ?? string.Empty;

        if (!multiline)
        {
            // Single-line mode stops Return from inserting newlines, turns off wrapping and
            // shrinks the window to 240 high.
            InputTextBox.AcceptsReturn = false;
            InputTextBox.TextWrapping = TextWrapping.NoWrap;
            Height = 240;
        }

        // Only own the main window when it is loaded and visible.
        try
        {
            var mainWnd = Application.Current?.MainWindow;
            if (mainWnd != null && !ReferenceEquals(mainWnd, this)
                && mainWnd.IsLoaded && mainWnd.IsVisible)
            {
                Owner = mainWnd;
            }
        }
        catch { }

        // Focus input box when opened
        Loaded += (_, _) =>
        {
            InputTextBox.Focus();
            // Selecting all lets typing replace the default value at once.
            InputTextBox.SelectAll();
        };
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        InputValue = InputTextBox.Text ?? string.Empty;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            DragMove();
        }
    }
}
