/*
 * Shows a small modal, borderless window that asks for a collection name and returns it. The
 * window is built entirely in code: a title, a label, a text box preset to the initial name, and
 * Cancel and Create buttons styled through ApplyEditorsChoiceButtonStyle. The button handlers
 * record the outcome in a local flag and close the window. After ShowDialog returns, the flag and
 * the trimmed text decide the result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Helpers;

public static class HistoryNewCollectionDialog
{
    /// <summary>
    /// Overload for creating a new collection, starting with an empty name and the localized NEW
    /// COLLECTION title.
    /// </summary>
    public static string PromptForName(Window? owner)
    {
        return PromptForName(owner, string.Empty, LocalizationManager.Tr("NEW COLLECTION"));
    }

    public static string PromptForName(Window? owner, string initialName, string title)
    {
        // Stays null if the window closes any way other than the two buttons, and the return
        // statement treats that like Cancel.
        bool? dialogResult = null;
        var input = new TextBox
        {
            Text = initialName ?? string.Empty,
            Width = 280,
            Height = 28,
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0A0A0A")),
            Foreground = new SolidColorBrush(Colors.White),
            CaretBrush = new SolidColorBrush(Colors.White),
            BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2A2A2A")),
            BorderThickness = new Thickness(1),
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = EvmeRen.Services.Core.FontScaleService.Scaled(12),
            Padding = new Thickness(8, 4, 8, 4),
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 16)
        };

        var btnCreate = new Button { Content = LocalizationManager.Tr("CREATE"), Width = 90, Height = 30 };
        var btnCancel = new Button { Content = LocalizationManager.Tr("CANCEL"), Width = 90, Height = 30 };
        ApplyEditorsChoiceButtonStyle(btnCreate);
        // Create gets a right margin so it sits 8 units apart from Cancel in the right-aligned
        // button row.
        btnCreate.Margin = new Thickness(0, 0, 8, 0);
        ApplyEditorsChoiceButtonStyle(btnCancel);

        // WPF requires WindowStyle.None whenever AllowsTransparency is true, which also leaves the
        // window without a title bar.
        var dialog = new Window
        {
            Width = 380,
            Height = 180,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = owner,
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#111111")),
            ResizeMode = ResizeMode.NoResize,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Content = new Border
            {
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#111111")),
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2A2A2A")),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Child = new StackPanel
                {
                    Margin = new Thickness(24),
                    Children =
                    {
                        new TextBlock
                        {
                            Text = title,
                            FontFamily = new FontFamily("Segoe UI"),
                            FontSize = EvmeRen.Services.Core.FontScaleService.Scaled(11),
                            FontWeight = FontWeights.Bold,
                            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#5A5A5A")),
                            Margin = new Thickness(0, 0, 0, 12)
                        },
                        new TextBlock
                        {
                            Text = LocalizationManager.Tr("Collection Name"),
                            FontFamily = new FontFamily("Segoe UI"),
                            FontSize = EvmeRen.Services.Core.FontScaleService.Scaled(10),
                            Foreground = new SolidColorBrush(Colors.White),
                            Margin = new Thickness(0, 0, 0, 4)
                        },
                        input,
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            HorizontalAlignment = HorizontalAlignment.Right,
                            Children = { btnCancel, btnCreate }
                        }
                    }
                }
            }
        };

        // The window has no title bar, so let the user drag it by its body.
        dialog.MouseLeftButtonDown += (s, args) =>
        {
            // DragMove is only valid while the left mouse button is held down, hence the
            // ChangedButton check.
            if (args.ChangedButton == MouseButton.Left) dialog.DragMove();
        };

        // Focusing the box and selecting its text on load lets typing replace the initial name
        // immediately.
        dialog.Loaded += (_, _) =>
        {
            input.Focus();
            input.SelectAll();
        };

        btnCreate.Click += (_, _) =>
        {
            dialogResult = true;
            dialog.Close();
        };

        btnCancel.Click += (_, _) =>
        {
            dialogResult = false;
            dialog.Close();
        };

        // ShowDialog blocks until a handler calls Close. The trimmed name comes back only after
        // Create with non-blank text. Cancel, any other close and blank input all return null.
        dialog.ShowDialog();
        return dialogResult == true && !string.IsNullOrWhiteSpace(input.Text)
            ? input.Text.Trim()
            : null;
    }

    /// <summary>
    /// Leaves the button's default style when there is no current Application or no
    /// MiddleColumnButtonStyle resource can be found.
    /// </summary>
    internal static void ApplyEditorsChoiceButtonStyle(Button button)
    {
        // Use the application's shared button style when it is available.
        if (Application.Current?.TryFindResource("MiddleColumnButtonStyle") is Style editorsStyle)
            button.Style = editorsStyle;
    }
}
