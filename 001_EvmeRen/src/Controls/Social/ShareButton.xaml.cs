/*
 * Provides a share button whose Command, CommandParameter, AccentBrush and HoverBrush are
 * dependency properties for XAML to bind. Click events from inner buttons are marked handled at
 * this control, so they stop bubbling to ancestors. Both brushes default to one shared frozen
 * green brush.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace EvmeRen.Controls.Social;

public partial class ShareButton : System.Windows.Controls.UserControl
{
    public static readonly DependencyProperty CommandProperty =
        DependencyProperty.Register(nameof(Command), typeof(ICommand), typeof(ShareButton), new PropertyMetadata(null));

    public static readonly DependencyProperty CommandParameterProperty =
        DependencyProperty.Register(nameof(CommandParameter), typeof(object), typeof(ShareButton), new PropertyMetadata(null));

    public ShareButton()
    {
        InitializeComponent();
        // The handler is registered for ButtonBase.ClickEvent, so it catches clicks bubbling from
        // any inner button. Setting Handled stops ordinary ancestor Click handlers.
        AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler(OnShareClicked));
    }

    private static void OnShareClicked(object sender, RoutedEventArgs e)
        => e.Handled = true;

    public ICommand? Command
    {
        get => (ICommand?)GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    public object? CommandParameter
    {
        get => GetValue(CommandParameterProperty);
        set => SetValue(CommandParameterProperty, value);
    }

    private static Brush CreateDefaultAccentBrush()
    {
        var b = new SolidColorBrush(Color.FromRgb(0x00, 0xC8, 0x53));
        // Freezing makes the brush immutable, so one instance can serve as the default for every
        // ShareButton.
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Must stay above the Register calls that use it, because static initializers run in textual
    /// order. Moved below them, those calls would get a null default.
    /// </summary>
    private static readonly Brush _defaultAccentBrush = CreateDefaultAccentBrush();

    public static readonly DependencyProperty AccentBrushProperty =
        DependencyProperty.Register(nameof(AccentBrush), typeof(Brush), typeof(ShareButton),
            new PropertyMetadata(_defaultAccentBrush));

    public static readonly DependencyProperty HoverBrushProperty =
        DependencyProperty.Register(nameof(HoverBrush), typeof(Brush), typeof(ShareButton),
            new PropertyMetadata(_defaultAccentBrush));

    public Brush AccentBrush
    {
        get => (Brush)GetValue(AccentBrushProperty);
        set => SetValue(AccentBrushProperty, value);
    }

    public Brush HoverBrush
    {
        get => (Brush)GetValue(HoverBrushProperty);
        set => SetValue(HoverBrushProperty, value);
    }
}
