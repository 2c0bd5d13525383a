/*
 * Collects a title, platform, store link and notes for a new wishlist entry. It returns them in
 * Result, along with whether the FetchHours box was ticked. Result stays null unless OK succeeds.
 */
using System;
using System.Windows;
using System.Windows.Input;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;

namespace EvmeRen.Views.Dialogs;

public partial class WishlistAddDialog : Window
{
    public WishlistGame? Result { get; private set; }
    public bool FetchHours { get; private set; }

    public WishlistAddDialog()
    {
        InitializeComponent();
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
        // Focus goes to the title box once the window has loaded.
        Loaded += (_, _) => TitleBox.Focus();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var title = (TitleBox.Text ?? "").Trim();
        // A blank title shows a notice and keeps the dialog open, so Result and DialogResult stay
        // unset.
        if (string.IsNullOrWhiteSpace(title))
        {
            DarkMessageBox.Show(LocalizationManager.Tr("Please enter a title."), LocalizationManager.Tr("WISHLIST"),
                MessageBoxButton.OK, MessageBoxImage.Information, this);
            return;
        }
        // The other fields are trimmed but may be empty.
        Result = new WishlistGame
        {
            Title = title,
            Platform = (PlatformBox.Text ?? "").Trim(),
            StoreUrl = (UrlBox.Text ?? "").Trim(),
            Notes = (NotesBox.Text ?? "").Trim()
        };
        // IsChecked is nullable, so an indeterminate box counts as false.
        FetchHours = FetchHoursCheck.IsChecked == true;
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
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }
}
