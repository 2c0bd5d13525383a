/*
 * Builds the WPF history view for game collections: a sidebar of shortcut buttons, plus a content
 * area with framed four-column grids of built-in collection cards, user collection cards and Hall
 * of Fame game cards. BuildAsync loads the list through HistoryDataService and hands it to
 * BuildFromCollections, which clears both panels and rebuilds everything from scratch on each
 * call. Sidebar and card clicks change no data here; they pass a filter key to onSwitchFilter or a
 * game to onSelectGame. The rename and delete handlers on user cards edit the shared collections
 * list in place, save the whole list, then await onCollectionsChanged so the caller can rebuild.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using EvmeRen.Controls.History;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Services.Data;
using EvmeRen.Views.Dialogs;

namespace EvmeRen.Helpers;

public static class HistoryCollectionsBuilder
{
    // ── Entry point ───────────────────────────────────────────────────────────

    /// <summary>
    /// Loads collections from disk and builds the sidebar shortcuts and the content
    /// area cards. Returns the loaded list so callers can use it after the build.
    /// </summary>
    public static async Task<List<HistoryCollection>> BuildAsync(
        StackPanel contentPanel,
        StackPanel sidebarPanel,
        ObservableCollection<GameData> games,
        Action<GameData>   onSelectGame,
        Action<string>     onSwitchFilter,
        Func<Task>         onCollectionsChanged)
    {
        // Neither panel is touched until the load finishes. The list returned here is the same
        // instance every card holds, so later rename and delete edits show up in the caller's copy
        // too.
        var collections = await HistoryDataService.LoadCollectionsAsync();
        BuildFromCollections(contentPanel, sidebarPanel, collections, games,
            onSelectGame, onSwitchFilter, onCollectionsChanged);
        return collections;
    }

    // ── Synchronous variant for callers that already have the list (post-add) ─

    public static void BuildFromCollections(
        StackPanel contentPanel,
        StackPanel sidebarPanel,
        List<HistoryCollection> collections,
        ObservableCollection<GameData> games,
        Action<GameData>   onSelectGame,
        Action<string>     onSwitchFilter,
        Func<Task>         onCollectionsChanged)
    {
        // Clearing happens before the guard below, so a call with null collections or no games
        // leaves both panels empty instead of showing stale cards.
        contentPanel.Children.Clear();
        sidebarPanel.Children.Clear();

        // With zero games nothing is shown at all, not even user collections that store ids,
        // because every count would be zero.
        if (collections is null || games is null || games.Count == 0)
            return;

        // ── Sidebar shortcuts ─────────────────────────────────────────────────
        foreach (var coll in collections)
            sidebarPanel.Children.Add(BuildSidebarButton(coll, games, onSwitchFilter));

        // ── Built-in section ──────────────────────────────────────────────────
        var builtInWrapper = MakeChromeBorder();
        var builtInStack   = new StackPanel();
        // MakeSectionHeader passes its text through Tr, so the English literal doubles as the
        // translation key.
        builtInStack.Children.Add(MakeSectionHeader("BUILT-IN COLLECTIONS"));

        // UniformGrid gives every cell the same size, so five built-in cards make two rows with
        // three empty cells in the second.
        var builtInGrid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 4 };
        // Each card gets the full collections list, not just this section's items, because a user
        // card's rename checks for name clashes across all collections and its delete removes from
        // that list.
        foreach (var coll in collections.Where(c => c.IsBuiltIn))
            builtInGrid.Children.Add(CreateCollectionCard(coll, games, collections, isBuiltIn: true,
                onSwitchFilter, onCollectionsChanged));
        builtInStack.Children.Add(builtInGrid);

        builtInWrapper.Child = builtInStack;
        // The built-in section is always added, even when no built-in collection exists; in that
        // case only the header and an empty grid appear.
        contentPanel.Children.Add(builtInWrapper);

        // ── User collections section ──────────────────────────────────────────
        var userCollections = collections.Where(c => !c.IsBuiltIn).ToList();
        // The user section is left out entirely when there are no user collections.
        if (userCollections.Count > 0)
        {
            var userWrapper   = MakeChromeBorder();
            var userStack     = new StackPanel();
            userStack.Children.Add(MakeSectionHeader("YOUR COLLECTIONS"));

            var userGrid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 4 };
            foreach (var coll in userCollections)
                userGrid.Children.Add(CreateCollectionCard(coll, games, collections, isBuiltIn: false,
                    onSwitchFilter, onCollectionsChanged));
            userStack.Children.Add(userGrid);

            userWrapper.Child = userStack;
            contentPanel.Children.Add(userWrapper);
        }

        // ── Hall of Fame section ──────────────────────────────────────────────
        var hofGames = games.Where(g => g.IsHallOfFame).ToList();
        // This section lists games flagged IsHallOfFame directly rather than a collection's ids,
        // and it only appears when at least one game is flagged.
        if (hofGames.Count > 0)
            contentPanel.Children.Add(BuildHallOfFameSection(hofGames, onSelectGame));
    }

    // ── Built-in collection name localization ─────────────────────────────────

    private static string LocalizedCollectionName(HistoryCollection? coll)
    {
        // Built-in names are translated and user names are shown verbatim. The built-in with Id
        // "builtin-hof" always uses the key "HALL OF FAME", whatever its stored Name, which
        // matches the Hall of Fame section header; other built-ins use their Name as the key.
        if (coll is null) return string.Empty;
        if (!coll.IsBuiltIn) return coll.Name ?? string.Empty;
        // Map the canonical English name back to a translation key.
        string key = coll.Id == "builtin-hof" ? "HALL OF FAME" : (coll.Name ?? string.Empty);
        return LocalizationManager.Tr(key);
    }

    // ── Count helper ──────────────────────────────────────────────────────────

    public static int GetCollectionCount(HistoryCollection coll, ObservableCollection<GameData> games)
    {
        // Built-ins are matched by Name, not Id, and their counts come from live game properties
        // rather than GameIds. Favorites needs a parsed rating of at least 8, so "8.5" counts but
        // "7.9" or an unparsable rating does not. To Play needs status INSTALLED (any case) and
        // under 60 minutes of play, so 59 counts and 60 does not. An unknown built-in name or a
        // null games list gives 0.
        if (coll.IsBuiltIn)
        {
            return coll.Name switch
            {
                "Hall of Fame"  => games?.Count(g => g.IsHallOfFame) ?? 0,
                "Favorites"     => games?.Count(g => RatingParser.TryParse(g.PersonalRating, out double r) && r >= 8) ?? 0,
                "To Play"       => games?.Count(g => string.Equals(g.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase) && g.EffectivePlaytimeMinutes < 60) ?? 0,
                "Completed"     => games?.Count(g => g.IsCompleted) ?? 0,
                "Abandoned"     => games?.Count(g => !string.IsNullOrEmpty(g.WhyUninstalled)) ?? 0,
                _               => 0
            };
        }

        // Only stored ids that match a loaded game's InternalHistoryId count, and a repeated id
        // counts each time: GameIds [a, b, a] with only game a present gives 2.
        return coll.GameIds.Count(id => games?.Any(g => g.InternalHistoryId == id) ?? false);
    }

    // ── Private helpers ───────────────────────────────────────────────────────

    private static string BuiltInFilterKey(string? name) => name switch
    {
        "Favorites"    => "Favorites",
        "To Play"      => "ToPlay",
        "Completed"    => "Completed",
        "Abandoned"    => "Abandoned",
        "Hall of Fame" => "HallOfFame",
        _              => "All"
    };

    /// <summary>
    /// Every call creates new brushes, so each section gets its own frame. The bottom margin of 12
    /// spaces out stacked sections.
    /// </summary>
    private static Border MakeChromeBorder() => new Border
    {
        Background      = new LinearGradientBrush(
            new GradientStopCollection
            {
                new GradientStop((Color)ColorConverter.ConvertFromString("#0F0F0F"), 0),
                new GradientStop((Color)ColorConverter.ConvertFromString("#0A0A0A"), 1)
            }, new System.Windows.Point(0, 0), new System.Windows.Point(0, 1)),
        BorderBrush     = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E1E1E")),
        BorderThickness = new Thickness(1),
        CornerRadius    = new CornerRadius(8),
        Padding         = new Thickness(16),
        Margin          = new Thickness(0, 0, 0, 12)
    };

    private static TextBlock MakeSectionHeader(string text) => new TextBlock
    {
        Text         = LocalizationManager.Tr(text),
        FontFamily   = new FontFamily("Segoe UI"),
        FontSize     = FontScaleService.Scaled(11),
        FontWeight   = FontWeights.SemiBold,
        Foreground   = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#5A5A5A")),
        Margin       = new Thickness(0, 0, 0, 12),
        TextWrapping = TextWrapping.Wrap
    };

    /// <summary>
    /// The count is worked out once, when the button is built. It only changes when the panels are
    /// rebuilt.
    /// </summary>
    private static Button BuildSidebarButton(
        HistoryCollection coll,
        ObservableCollection<GameData> games,
        Action<string>  onSwitchFilter)
    {
        int count = GetCollectionCount(coll, games);

        var btn = new Button();
        // Skipped silently if the shared style can't be found, leaving the default button look.
        TryApplyCentralButtonStyle(btn);

        var stack = new StackPanel { Margin = new Thickness(12, 6, 12, 6) };
        stack.Children.Add(new TextBlock
        {
            Text         = coll.Icon + " " + LocalizedCollectionName(coll),
            FontFamily   = new FontFamily("Segoe UI"),
            FontSize     = FontScaleService.Scaled(10),
            FontWeight   = FontWeights.SemiBold,
            Foreground   = new SolidColorBrush(Colors.White),
            TextWrapping = TextWrapping.Wrap
        });
        stack.Children.Add(new TextBlock
        {
            Text       = string.Format(LocalizationManager.Tr("{0} games"), count),
            FontFamily = new FontFamily("Segoe UI"),
            FontSize   = FontScaleService.Scaled(8),
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#555555"))
        });
        btn.Content = stack;

        var collRef = coll;
        // The handler reads IsBuiltIn, Name and Id at click time, not at build time.
        btn.Click += (s, args) =>
        {
            // Built-ins map to fixed keys through BuiltInFilterKey, and an unknown name falls back
            // to "All". User collections send "collection:" plus their Id, and that prefix is what
            // tells the two kinds of key apart.
            if (collRef.IsBuiltIn)
                onSwitchFilter(BuiltInFilterKey(collRef.Name));
            else
                onSwitchFilter("collection:" + collRef.Id);
        };

        return btn;
    }

    /// <summary>
    /// Applies the shared button style to <paramref name="btn"/>.
    /// Resolved via <see cref="Application.TryFindResource"/> — avoids <see cref="FrameworkElement.FindResource"/>,
    /// which can throw <see cref="InvalidOperationException"/> before the control is in a loaded tree.
    /// </summary>
    internal static void TryApplyCentralButtonStyle(Button? btn, string styleKey = "MiddleColumnButtonStyle")
    {
        if (btn is null) return;
        // Any exception while looking up or assigning the style is swallowed, so building the
        // button goes on regardless.
        try
        {
            // With no running Application, a missing key, or a resource that isn't a Style, the
            // method returns and leaves the button's style unchanged.
            if (Application.Current is not { } app) return;
            if (app.TryFindResource(styleKey) is not Style style) return;
            btn.Style = style;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Card layout matches the sidebar button but with larger text. Only the isBuiltIn argument,
    /// not coll.IsBuiltIn, decides the click mapping and whether the context menu is added.
    /// </summary>
    private static Border CreateCollectionCard(
        HistoryCollection coll,
        ObservableCollection<GameData> games,
        List<HistoryCollection> allCollections,
        bool         isBuiltIn,
        Action<string>     onSwitchFilter,
        Func<Task>    onCollectionsChanged)
    {
        var card = new Border
        {
            Background      = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0A0A0A")),
            BorderBrush     = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E1E1E")),
            BorderThickness = new Thickness(1),
            CornerRadius    = new CornerRadius(6),
            Padding         = new Thickness(12, 10, 12, 10),
            Margin          = new Thickness(0, 0, 8, 8)
        };

        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text         = coll.Icon + " " + LocalizedCollectionName(coll),
            FontFamily   = new FontFamily("Segoe UI"),
            FontSize     = FontScaleService.Scaled(11),
            FontWeight   = FontWeights.SemiBold,
            Foreground   = new SolidColorBrush(Colors.White)
        });
        // Uses the same count rules as the sidebar, so a card and its shortcut always show the
        // same number for one build.
        int count = GetCollectionCount(coll, games);
        stack.Children.Add(new TextBlock
        {
            Text       = string.Format(LocalizationManager.Tr("{0} games"), count),
            FontFamily = new FontFamily("Segoe UI"),
            FontSize   = FontScaleService.Scaled(9),
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#777777")),
            Margin     = new Thickness(0, 4, 0, 0)
        });
        card.Child  = stack;
        card.Cursor = System.Windows.Input.Cursors.Hand;

        // Card clicks use the same filter-key mapping as the sidebar buttons.
        ClickGuard.OnClick(card, () =>
        {
            if (isBuiltIn)
                onSwitchFilter(BuiltInFilterKey(coll.Name));
            else
                onSwitchFilter("collection:" + coll.Id);
        });

        // Only user collections get a Rename / Delete context menu.
        if (!isBuiltIn)
        {
            var ctx = new ContextMenu
            {
                Background      = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1C1C1C")),
                BorderBrush     = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3C3C3C")),
                BorderThickness = new Thickness(1),
                Padding         = new Thickness(2),
                HasDropShadow   = true
            };

            var renameItem = new MenuItem
            {
                Header     = LocalizationManager.Tr("RENAME"),
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1C1C1C")),
                Foreground = new SolidColorBrush(Colors.White),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize   = FontScaleService.Scaled(11),
                FontWeight = FontWeights.Bold,
                Padding    = new Thickness(10, 5, 10, 5)
            };
            renameItem.Click += async (s, e) =>
            {
                var owner   = Window.GetWindow(card);
                var newName = HistoryNewCollectionDialog.PromptForName(
                    owner,
                    coll.Name,
                    LocalizationManager.Tr("Rename Collection"));
                // Null, empty or whitespace input leaves the name unchanged. Otherwise the input
                // is trimmed, so "  Rpg " becomes "Rpg".
                if (string.IsNullOrWhiteSpace(newName)) return;
                newName = newName.Trim();
                // Only an exact ordinal match skips the save, so a change in case alone, such as
                // "rpg" to "RPG", goes ahead.
                if (string.Equals(newName, coll.Name, StringComparison.Ordinal)) return;

                // This collection is excluded by reference, and names are trimmed and compared
                // ignoring case. Renaming to "favorites" is rejected while a "Favorites"
                // collection exists, but changing only the case of this collection's own name is
                // allowed.
                bool clash = allCollections.Any(c =>
                    !ReferenceEquals(c, coll) &&
                    string.Equals(c.Name?.Trim(), newName, StringComparison.OrdinalIgnoreCase));
                if (clash)
                {
                    DarkMessageBox.Show(
                        LocalizationManager.Tr("A collection with that name already exists."),
                        LocalizationManager.Tr("Rename Collection"),
                        MessageBoxButton.OK,
                        MessageBoxImage.None);
                    return;
                }

                // The shared object is changed before the save, so the whole list, including this
                // edit, is written. The caller's callback then runs to rebuild the view.
                coll.Name = newName;
                await HistoryDataService.SaveCollectionsAsync(allCollections);
                await onCollectionsChanged();
            };
            ctx.Items.Add(renameItem);

            var separator = new Separator
            {
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3C3C3C")),
                Margin     = new Thickness(4, 2, 4, 2)
            };
            ctx.Items.Add(separator);

            var deleteItem = new MenuItem
            {
                Header     = LocalizationManager.Tr("DELETE COLLECTION"),
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1C1C1C")),
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF6B6B")),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize   = FontScaleService.Scaled(11),
                FontWeight = FontWeights.Bold,
                Padding    = new Thickness(10, 5, 10, 5)
            };
            deleteItem.Click += async (s, e) =>
            {
                // The prompt shows the raw collection name, which matches how user collections are
                // displayed.
                var confirm = DarkMessageBox.Show(
                    coll.Name + "\n\n" + LocalizationManager.Tr("This cannot be undone."),
                    LocalizationManager.Tr("Are you sure?"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.None);

                if (confirm != MessageBoxResult.Yes) return;

                // The collection is removed from the shared list before saving. The card itself
                // stays on screen until onCollectionsChanged leads to a rebuild.
                allCollections.Remove(coll);
                await HistoryDataService.SaveCollectionsAsync(allCollections);
                await onCollectionsChanged();
            };
            ctx.Items.Add(deleteItem);

            card.ContextMenu = ctx;
        }

        return card;
    }

    /// <summary>
    /// Each card shows one game, not a collection; clicking it sends that game to onSelectGame.
    /// </summary>
    private static Border BuildHallOfFameSection(List<GameData> hofGames, Action<GameData> onSelectGame)
    {
        var wrapper = MakeChromeBorder();
        var stack   = new StackPanel();

        stack.Children.Add(new TextBlock
        {
            Text         = "\U0001F3C6 " + LocalizationManager.Tr("HALL OF FAME"),
            FontFamily   = new FontFamily("Segoe UI"),
            FontSize     = FontScaleService.Scaled(13),
            FontWeight   = FontWeights.Bold,
            Foreground   = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFD700")),
            Margin       = new Thickness(0, 0, 0, 12),
            TextWrapping = TextWrapping.Wrap
        });

        var hofGrid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 4 };

        foreach (var game in hofGames)
        {
            var cardBorder = new Border
            {
                Background      = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0A0A0A")),
                BorderBrush     = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFD700")),
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(6),
                Padding         = new Thickness(12, 10, 12, 10),
                Margin          = new Thickness(0, 0, 8, 8)
            };

            var cardStack = new StackPanel();
            // Single line that scales to the card width instead of character-wrapping.
            cardStack.Children.Add(HistoryAutoFitText.Build(
                game.Name,
                new FontFamily("Segoe UI"),
                FontScaleService.Scaled(11),
                FontWeights.SemiBold,
                new SolidColorBrush(Colors.White),
                false,
                System.Windows.TextAlignment.Left,
                9d));

            // The rating is shown as stored, without parsing, so "9" becomes "⭐ 9/10" and a
            // non-numeric rating appears as it is.
            if (!string.IsNullOrEmpty(game.PersonalRating))
                cardStack.Children.Add(new TextBlock
                {
                    Text       = "⭐ " + game.PersonalRating + "/10",
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize   = FontScaleService.Scaled(9),
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFD700")),
                    Margin     = new Thickness(0, 4, 0, 0)
                });

            // Minutes become hours with one decimal in the current culture's format, so 90 minutes
            // shows as "1.5h played". A playtime of zero or less hides the line.
            if (game.EffectivePlaytimeMinutes > 0)
                cardStack.Children.Add(new TextBlock
                {
                    Text       = string.Format(LocalizationManager.Tr("{0}h played"), (game.EffectivePlaytimeMinutes / 60.0).ToString("0.0")),
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize   = FontScaleService.Scaled(9),
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#777777")),
                    Margin     = new Thickness(0, 2, 0, 0)
                });

            cardBorder.Child = cardStack;

            var capturedGame = game;
            // Each card's click handler passes the game it was built for.
            ClickGuard.OnClick(cardBorder, () => onSelectGame(capturedGame));

            hofGrid.Children.Add(cardBorder);
        }

        stack.Children.Add(hofGrid);
        wrapper.Child = stack;
        return wrapper;
    }
}
