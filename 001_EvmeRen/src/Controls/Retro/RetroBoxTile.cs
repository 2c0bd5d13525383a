namespace EvmeRen.Controls.Retro;

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Helpers.Retro;
using EvmeRen.Models.Retro;

/// <summary>
/// The Retro library cover. Hosts a 3D box view built from the game's box art,
/// or the console art as a flat billboard when there is no front cover. The
/// angle the user drags the box to is stored on the game and saved after a
/// short delay.
/// </summary>
public sealed class RetroBoxTile : ContentControl
{
    /// <summary>Angle the tile rests at when no rotation is stored (0 = flat).</summary>
    public const double RestingAngle = 0d;

    /// <summary>The game whose cover this tile shows.</summary>
    public static readonly DependencyProperty GameProperty =
        DependencyProperty.Register(nameof(Game), typeof(RetroGame), typeof(RetroBoxTile),
            new PropertyMetadata(null, OnGameChanged));

    /// <summary>Raised when the tile is clicked (not dragged).</summary>
    public static readonly RoutedEvent TileClickedEvent =
        EventManager.RegisterRoutedEvent(nameof(TileClicked), RoutingStrategy.Bubble,
            typeof(RoutedEventHandler), typeof(RetroBoxTile));

    /// <summary>
    /// Shared by all tiles, with console art decoded at a width of 400.
    /// </summary>
    private static readonly BoxArtConverter ConsoleArtConverter = new() { DecodeWidth = 400 };

    private readonly Box3DView _box;

    /// <summary>The game whose cover this tile shows.</summary>
    public RetroGame? Game
    {
        get => (RetroGame?)GetValue(GameProperty);
        set => SetValue(GameProperty, value);
    }

    /// <summary>Raised when the tile is clicked (not dragged).</summary>
    public event RoutedEventHandler TileClicked
    {
        add => AddHandler(TileClickedEvent, value);
        remove => RemoveHandler(TileClickedEvent, value);
    }

    /// <summary>The click count of the last click on the box view.</summary>
    public int LastClickCount => _box.LastClickCount;

    public RetroBoxTile()
    {
        _box = new Box3DView();
        _box.RotationCommitted += OnRotationCommitted;
        _box.Clicked += (_, _) => RaiseEvent(new RoutedEventArgs(TileClickedEvent, this));
        Content = _box;
        Focusable = false;
        DataContextChanged += (_, _) => Apply();
    }

    private static void OnGameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        (d as RetroBoxTile)?.Apply();
    }

    private void Apply()
    {
        // An explicit Game takes precedence. Otherwise a RetroGame data context is used, so the
        // tile works both when bound and when templated.
        var game = Game ?? DataContext as RetroGame;
        if (game == null) return;

        try
        {
            var front = RetroBoxFaceLoader.Front(game.Media?.BoxFront);
            if (front != null)
            {
                var aspect = RetroCoverAspectConverter.GetAspect(game);
                _box.SetShape(aspect, RetroBoxDepth.ForGame(game, aspect));
                _box.SetTextures(front, RetroBoxFaceLoader.Back(game.Media?.BoxBack),
                    RetroBoxFaceLoader.Spine(game.Media?.BoxSpine));
            }
            else
            {
                // No box art: show the console art as a flat billboard.
                _box.SetBillboard(ConsoleArt(game));
            }

            // A game with no stored angle rests flat. The angle is applied to both the boxed and
            // the billboard form.
            _box.SetAngle(game.Box3DAngle ?? RestingAngle);
        }
        catch { /* ignore */ }
    }

    private static ImageSource? ConsoleArt(RetroGame game)
    {
        try
        {
            return ConsoleArtConverter.Convert(game, typeof(ImageSource), null,
                System.Globalization.CultureInfo.InvariantCulture) as ImageSource;
        }
        catch
        {
            return null;
        }
    }

    private void OnRotationCommitted(object? sender, double angle)
    {
        var game = Game ?? DataContext as RetroGame;
        if (game == null) return;
        try
        {
            // Kept in the model immediately — it is what the next Apply() and
            // the debounced save read.
            game.Box3DAngle = angle;
            // Restarting the timer pushes the save back, so only a pause of 1.5 seconds with no
            // further commits triggers it.
            SaveTimer.Stop();
            SaveTimer.Start();
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// One static timer is shared by all tiles, so drags across different tiles fold into a single
    /// save 1.5 seconds after the last commit.
    /// </summary>
    private static readonly System.Windows.Threading.DispatcherTimer SaveTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(1500)
    };

    static RetroBoxTile()
    {
        SaveTimer.Tick += (_, _) =>
        {
            // Stopped first so that each burst of commits saves once, not every 1.5 seconds.
            SaveTimer.Stop();
            try
            {
                // The library service is resolved at tick time, and if none is registered the save
                // is skipped.
                var library = App.Services.GetService<EvmeRen.Services.Retro.IRomLibraryService>();
                // The save task is not awaited, so a failure inside it is not caught by this try.
                if (library != null) _ = library.SaveAsync();
            }
            catch { /* ignore */ }
        };
    }
}
