/*
 * Fills a Shape with an avatar image. Setting ProviderUrl first paints the signed-in account
 * image, or a default brush resource if there is none. It then loads the URL's image, taking
 * http(s) addresses through the shared converter cache and treating any other string as a local
 * art path. The loaded image replaces the fill only if the property still holds the same URL. Each
 * shape is subscribed once to the account avatar's Changed event so it repaints when the account
 * image changes. That subscription is dropped on Unloaded and restored on Loaded.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using EvmeRen.ViewModels.Pages;

namespace EvmeRen.Helpers.Imaging;

/// <summary>
/// Paints an Ellipse/Shape with the signed-in local account avatar, a cached
/// provider image, or a local art path.
/// </summary>
public static class AccountAvatarBrush
{
    /// <summary>
    /// Default value that marks a property as never set; Apply treats it like a blank URL and
    /// leaves only the account or default brush.
    /// </summary>
    private const string Unset = "\0__gs_avatar_unset__";

    public static readonly DependencyProperty ProviderUrlProperty =
        DependencyProperty.RegisterAttached(
            "ProviderUrl", typeof(string), typeof(AccountAvatarBrush),
            new PropertyMetadata(Unset, OnProviderUrlChanged));

    public static string GetProviderUrl(DependencyObject o) => (string)o.GetValue(ProviderUrlProperty);
    public static void SetProviderUrl(DependencyObject o, string value) => o.SetValue(ProviderUrlProperty, value);

    /// <summary>
    /// Per-shape flag recording that the Changed subscription exists, so later URL changes on the
    /// same shape do not add further handlers.
    /// </summary>
    private static readonly DependencyProperty WiredProperty =
        DependencyProperty.RegisterAttached(
            "Wired", typeof(bool), typeof(AccountAvatarBrush), new PropertyMetadata(false));

    /// <summary>
    /// Targets that are not a Shape are ignored, since only a Shape has a Fill to paint.
    /// </summary>
    private static void OnProviderUrlChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Shape shape) return;
        EnsureWired(shape);
        Apply(shape);
    }

    private static void EnsureWired(Shape shape)
    {
        if ((bool)shape.GetValue(WiredProperty)) return;
        shape.SetValue(WiredProperty, true);
        // Errors from repainting one shape are swallowed so they do not escape into whatever
        // raised the account avatar's Changed event.
        EventHandler onAvatarChanged = (_, __) =>
        {
            try { Apply(shape); } catch { }
        };
        EvmeRenAccountAvatar.Changed += onAvatarChanged;
        // Removing the handler while the shape is out of the tree keeps the static event from
        // calling it. Loaded removes and re-adds the handler, and removing one that is not
        // subscribed has no effect, so the shape ends with exactly one subscription. Loaded then
        // repaints to catch account changes made while the shape was unloaded.
        shape.Unloaded += (_, __) => EvmeRenAccountAvatar.Changed -= onAvatarChanged;
        shape.Loaded += (_, __) =>
        {
            EvmeRenAccountAvatar.Changed -= onAvatarChanged;
            EvmeRenAccountAvatar.Changed += onAvatarChanged;
            try { Apply(shape); } catch { }
        };
    }

    /// <summary>
    /// Async void because it is started from property and event callbacks that do not await it. The
    /// account or default brush goes in first as a placeholder until the provider image arrives.
    /// </summary>
    private static async void Apply(Shape shape)
    {
        string url = GetProviderUrl(shape);
        shape.Fill = AccountOrDefaultBrush();
        if (string.IsNullOrWhiteSpace(url) || string.Equals(url, Unset, StringComparison.Ordinal))
            return;

        ImageSource? img = null;
        try
        {
            bool remote = url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                          url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
            img = remote
                ? await AvatarUrlToImageConverter.GetOrLoadAsync(url)
                : SocialArtLoader.LoadSmall(url);
        }
        catch { img = null; }
        if (img == null) return;
        // Stale-result guard: if ProviderUrl changed during the await, a newer Apply owns the
        // fill. For example, if URL A is set, then B, and A finishes loading last, A's image is
        // dropped.
        if (!string.Equals(GetProviderUrl(shape), url, StringComparison.Ordinal)) return;
        shape.Fill = new ImageBrush(img) { Stretch = Stretch.UniformToFill };
    }

    /// <summary>
    /// The account image is preferred. Any failure reading it falls back to the default disc.
    /// </summary>
    private static Brush AccountOrDefaultBrush()
    {
        try
        {
            var acct = EvmeRenAccountAvatar.Image;
            if (acct != null)
                return new ImageBrush(acct) { Stretch = Stretch.UniformToFill };
        }
        catch { }
        return DefaultDisc();
    }

    /// <summary>
    /// Looks up the application resource "DefaultAvatarBrush", and returns Transparent when there
    /// is no Application, the resource is missing, or it is not a Brush.
    /// </summary>
    private static Brush DefaultDisc()
    {
        try
        {
            if (Application.Current?.TryFindResource("DefaultAvatarBrush") is Brush b) return b;
        }
        catch { }
        return Brushes.Transparent;
    }
}
