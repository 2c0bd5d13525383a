using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Views.Dialogs
{
    /// <summary>
    /// The program's dark replacement for MessageBox: a borderless modal with a title, a message
    /// and the buttons of a <see cref="MessageBoxButton"/> set. Texts go through the localizer, so
    /// callers may pass English text or a localization key. Always built on the UI thread.
    /// </summary>
    public partial class DarkMessageBox : Window
    {
        private MessageBoxResult _result = MessageBoxResult.None;

        private DarkMessageBox()
        {
            InitializeComponent();
        }

        public static MessageBoxResult Show(string message, string title = "",
            MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None,
            Window? owner = null, string? yesButtonText = null, string? clickableLinkKeys = null)
        {
            var app = Application.Current;
            // Called from a worker thread: the box is built and shown on the UI thread.
            if (app != null && !app.Dispatcher.CheckAccess())
                return app.Dispatcher.Invoke(() => Show(message, title, button, icon, owner, yesButtonText, clickableLinkKeys));

            var box = new DarkMessageBox();
            box.Fill(LocalizationManager.Tr(message), LocalizationManager.Tr(title), button, yesButtonText, clickableLinkKeys);
            Window? resolvedOwner = owner ?? app?.MainWindow;
            if (resolvedOwner != null && !ReferenceEquals(resolvedOwner, box) && resolvedOwner.IsLoaded && resolvedOwner.IsVisible)
                box.Owner = resolvedOwner;
            else
                box.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            box.ShowDialog();
            return box._result;
        }

        private void Fill(string message, string title, MessageBoxButton button, string? yesButtonText, string? clickableLinkKeys)
        {
            TitleText.Text = title ?? string.Empty;
            TitleText.Visibility = string.IsNullOrEmpty(title) ? Visibility.Collapsed : Visibility.Visible;
            FillMessage(message ?? string.Empty, clickableLinkKeys);

            switch (button)
            {
                case MessageBoxButton.OKCancel:
                    AddButton(yesButtonText ?? LocalizationManager.Tr("OK"), MessageBoxResult.OK, isDefault: true);
                    AddButton(LocalizationManager.Tr("Cancel"), MessageBoxResult.Cancel, isCancel: true);
                    break;
                case MessageBoxButton.YesNo:
                    AddButton(yesButtonText ?? LocalizationManager.Tr("Yes"), MessageBoxResult.Yes, isDefault: true);
                    AddButton(LocalizationManager.Tr("No"), MessageBoxResult.No, isCancel: true);
                    break;
                case MessageBoxButton.YesNoCancel:
                    AddButton(yesButtonText ?? LocalizationManager.Tr("Yes"), MessageBoxResult.Yes, isDefault: true);
                    AddButton(LocalizationManager.Tr("No"), MessageBoxResult.No);
                    AddButton(LocalizationManager.Tr("Cancel"), MessageBoxResult.Cancel, isCancel: true);
                    break;
                default:
                    // With a link in the message the link is the action; the button only dismisses.
                    AddButton(yesButtonText ?? LocalizationManager.Tr("OK"),
                        _linkCount > 0 ? MessageBoxResult.None : MessageBoxResult.OK, isDefault: true, isCancel: true);
                    break;
            }
        }

        private int _linkCount;

        /// <summary>
        /// Writes the message; each comma-separated key in <paramref name="clickableLinkKeys"/> whose
        /// localized text appears in the message becomes a link that closes the box with OK.
        /// </summary>
        private void FillMessage(string message, string? clickableLinkKeys)
        {
            MessageText.Inlines.Clear();
            string rest = message;
            foreach (string key in (clickableLinkKeys ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                string linkText = LocalizationManager.Tr(key);
                int at = rest.IndexOf(linkText, StringComparison.Ordinal);
                if (at < 0)
                {
                    // The link text is not in the message: it is added on a line of its own.
                    MessageText.Inlines.Add(new Run(rest));
                    MessageText.Inlines.Add(new LineBreak());
                    rest = string.Empty;
                    AddLink(linkText);
                    continue;
                }
                if (at > 0) MessageText.Inlines.Add(new Run(rest.Substring(0, at)));
                AddLink(linkText);
                rest = rest.Substring(at + linkText.Length);
            }
            if (rest.Length > 0) MessageText.Inlines.Add(new Run(rest));
        }

        private void AddLink(string text)
        {
            var link = new Hyperlink(new Run(text)) { Foreground = System.Windows.Media.Brushes.DeepSkyBlue };
            link.Click += (_, _) => CloseWith(MessageBoxResult.OK);
            MessageText.Inlines.Add(link);
            _linkCount++;
        }

        private void AddButton(string text, MessageBoxResult result, bool isDefault = false, bool isCancel = false)
        {
            var b = new Button
            {
                Content = text,
                MinWidth = 84,
                Padding = new Thickness(16, 6, 16, 6),
                Margin = new Thickness(8, 0, 0, 0),
                IsDefault = isDefault,
                IsCancel = isCancel,
            };
            b.Click += (_, _) => CloseWith(result);
            ButtonRow.Children.Add(b);
        }

        private void CloseWith(MessageBoxResult result)
        {
            _result = result;
            try { DialogResult = result != MessageBoxResult.None && result != MessageBoxResult.Cancel && result != MessageBoxResult.No; }
            catch (InvalidOperationException) { Close(); }
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // No system chrome: the title row is the drag handle.
            try { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); } catch { }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape on a box without a cancel button still closes it, with no result.
            if (e.Key == Key.Escape && !e.Handled)
            {
                foreach (var child in ButtonRow.Children)
                    if (child is Button { IsCancel: true }) return;
                CloseWith(MessageBoxResult.None);
                e.Handled = true;
            }
        }
    }
}
