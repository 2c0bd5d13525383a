using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Views.Dialogs;

/// <summary>
/// Compact themed prompt shown when the user removes a game image: hide it
/// from the app, delete it from disk, or cancel.
/// </summary>
public partial class RemoveImageDialog : Window
{
    private bool _isDisposed;

    /// <summary>Which action the user picked.</summary>
    public ImageRemovalChoice Choice { get; private set; } = ImageRemovalChoice.Cancel;

    public RemoveImageDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Shows the prompt centered on <paramref name="owner"/> and returns the
    /// user's choice. Defaults to Cancel (safe no-op) if the dialog is closed
    /// any other way — title bar X, Esc — without picking an option.
    /// </summary>
    public static ImageRemovalChoice Show(Window? owner = null)
    {
        var dialog = new RemoveImageDialog();
        try
        {
            if (owner != null && owner.IsLoaded && owner.IsVisible)
            {
                dialog.Owner = owner;
            }
            else
            {
                var main = System.Windows.Application.Current.MainWindow;
                if (main != null && main.IsLoaded && main.IsVisible)
                    dialog.Owner = main;
            }
        }
        catch
        {
            // Leave Owner unset if the window handle/state is unavailable.
        }

        // ShowDialog blocks until close, so Choice already holds the button pick or its Cancel
        // default here.
        dialog.ShowDialog();
        return dialog.Choice;
    }

    // Drop the visual tree explicitly on close.
    private void Window_Closed(object? sender, EventArgs e) => Dispose();

    /// <summary>
    /// Full teardown of the visual tree: clears the texts, the drop shadow on
    /// the border's host and the window content.
    /// </summary>
    private void Dispose()
    {
        // Guards against running teardown twice, since Closed handling and any later call share
        // this method.
        if (_isDisposed) return;
        _isDisposed = true;

        TitleText.Text = null;
        MessageText.Text = null;
        if (GradientBorder != null)
        {
            // The drop shadow sits on the outer Border that hosts GradientBorder, so it is reached
            // through Parent rather than by name.
            if (GradientBorder.Parent is Border shadowHost && shadowHost.Effect is DropShadowEffect)
                shadowHost.Effect = null;
            GradientBorder.BorderBrush = null;
        }
        // Runs after the named elements are cleared, because removing the content detaches them
        // from the window.
        Content = null;
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        => DragMove();

    private void Hide_Click(object sender, RoutedEventArgs e)
    {
        Choice = ImageRemovalChoice.HideFromApp;
        Close();
    }

    private void Disk_Click(object sender, RoutedEventArgs e)
    {
        Choice = ImageRemovalChoice.DeleteFromDisk;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Choice = ImageRemovalChoice.Cancel;
        Close();
    }

    // X button in the title bar — same as Cancel.
    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Choice = ImageRemovalChoice.Cancel;
        Close();
    }
}
