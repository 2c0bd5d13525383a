using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EvmeRen.Helpers.Speedrun;
using EvmeRen.Models.Speedrun;

namespace EvmeRen.ViewModels.Speedrun;

/// <summary>
/// An editor row over one custom stage element. Every edit is written straight into the wrapped
/// element and reported through the change callback, so the editor can persist and preview it.
/// </summary>
public sealed class StageCustomElementRowViewModel : INotifyPropertyChanged
{
    private readonly Action? _changed;

    public StageCustomElementRowViewModel(StageCustomElement element, Action? changed)
    {
        Element = element ?? throw new ArgumentNullException(nameof(element));
        _changed = changed;
    }

    public StageCustomElement Element { get; }

    public bool IsText => string.Equals(Element.Kind, "text", StringComparison.OrdinalIgnoreCase);
    public bool IsImage => string.Equals(Element.Kind, "image", StringComparison.OrdinalIgnoreCase);

    public string? Text { get => Element.Text; set => Set(() => Element.Text = value, Element.Text == value); }
    public string? TextColor { get => Element.TextColor; set => Set(() => Element.TextColor = value, Element.TextColor == value); }
    public string? FontFamily { get => Element.FontFamily; set => Set(() => Element.FontFamily = value, Element.FontFamily == value); }
    public double FontSize { get => Element.FontSize; set => Set(() => Element.FontSize = value, Element.FontSize == value); }
    public string? ImagePath => Element.ImagePath;
    public double X { get => Element.X; set => Set(() => Element.X = value, Element.X == value); }
    public double Y { get => Element.Y; set => Set(() => Element.Y = value, Element.Y == value); }
    public double Width { get => Element.Width; set => Set(() => Element.Width = value, Element.Width == value); }
    public double Height { get => Element.Height; set => Set(() => Element.Height = value, Element.Height == value); }
    public double Opacity { get => Element.Opacity; set => Set(() => Element.Opacity = Math.Clamp(value, 0d, 1d), Element.Opacity == value); }

    /// <summary>Moves the element (the preview's drag handle), raising one change for both axes.</summary>
    public void SetPosition(double x, double y)
    {
        if (Element.X == x && Element.Y == y) return;
        Element.X = x;
        Element.Y = y;
        OnPropertyChanged(nameof(X));
        OnPropertyChanged(nameof(Y));
        _changed?.Invoke();
    }

    private void Set(Action assign, bool same, [CallerMemberName] string? name = null)
    {
        if (same) return;
        assign();
        OnPropertyChanged(name);
        _changed?.Invoke();
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>
/// A read-only view of one custom element for the live stage: its place, its text with brush and
/// font, or its decoded image.
/// </summary>
public sealed class StageCustomElementViewModel
{
    private const int MaxImageDim = 1600;

    public StageCustomElementViewModel(StageCustomElement element)
    {
        Element = element ?? throw new ArgumentNullException(nameof(element));
        if (IsImage && !string.IsNullOrWhiteSpace(element.ImagePath))
        {
            try { Image = DecodedBitmapCache.Get(element.ImagePath, MaxImageDim); } catch { Image = null; }
        }
        if (!string.IsNullOrWhiteSpace(element.TextColor))
        {
            try
            {
                if (ColorConverter.ConvertFromString(element.TextColor) is Color c)
                {
                    var b = new SolidColorBrush(c);
                    b.Freeze();
                    TextBrush = b;
                }
            }
            catch { }
        }
        if (!string.IsNullOrWhiteSpace(element.FontFamily))
        {
            try { Font = new FontFamily(element.FontFamily); } catch { }
        }
    }

    public StageCustomElement Element { get; }

    public bool IsText => string.Equals(Element.Kind, "text", StringComparison.OrdinalIgnoreCase);
    public bool IsImage => string.Equals(Element.Kind, "image", StringComparison.OrdinalIgnoreCase);
    public string Text => Element.Text ?? string.Empty;
    public double X => Element.X;
    public double Y => Element.Y;
    /// <summary>Zero means "natural size"; bindings get NaN so WPF sizes the element itself.</summary>
    public double Width => Element.Width > 0 ? Element.Width : double.NaN;
    public double Height => Element.Height > 0 ? Element.Height : double.NaN;
    public double Opacity => Element.Opacity;
    public double FontSize => Element.FontSize > 0 ? Element.FontSize : 18d;
    public Brush TextBrush { get; } = Brushes.White;
    public FontFamily? Font { get; }
    public BitmapImage? Image { get; }
}
