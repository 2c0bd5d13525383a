/*
 * Builds the help diagrams for six pages and sections as fixed WPF layouts. RegisterAll gives each
 * builder to HelpDiagramRegistry under a key, so a diagram is drawn only when the registry calls
 * its builder. Every builder follows one pattern. It gets a blank canvas from
 * HelpDiagramPrimitives.NewScreen, places boxes, pills, labels and numbered markers at absolute
 * coordinates, then passes the canvas to Frame with a title and numbered captions. Each marker
 * number on the canvas matches a caption tuple's number, so the two must be changed together. All
 * visible text goes through T.
 */
using System.Windows;
using System.Windows.Controls;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Controls.Help.Diagrams;

/// <summary>
/// Schematic layouts for more pages - Completed, Journal, Spotlight and
/// Pulse and its sections. Drawn to suggest where things sit.
/// </summary>
public static class HelpDiagramsPagesMore
{
    /// <summary>
    /// Until this runs, the registry holds none of these six keys. The builders are passed as
    /// method groups, so registering draws nothing yet. The key strings are the only link between a
    /// help topic and its diagram, so renaming one here breaks lookup for any caller still using
    /// the old key.
    /// </summary>
    public static void RegisterAll()
    {
        EvmeRen.Helpers.Help.HelpDiagramRegistry.Register("page.completed/overview",   BuildCompleted);
        EvmeRen.Helpers.Help.HelpDiagramRegistry.Register("page.journal/overview",     BuildJournal);
        EvmeRen.Helpers.Help.HelpDiagramRegistry.Register("page.spotlight/overview",   BuildSpotlight);
        EvmeRen.Helpers.Help.HelpDiagramRegistry.Register("page.pulse/overview",       BuildPulse);
        EvmeRen.Helpers.Help.HelpDiagramRegistry.Register("pulse.deals/overview",      BuildPulseDeals);
        EvmeRen.Helpers.Help.HelpDiagramRegistry.Register("pulse.games/overview",      BuildPulseGames);
    }

    /// <summary>
    /// Every caption, label and pill passes its English literal through here as the text handed to
    /// LocalizationManager.Tr. Editing a literal therefore changes what is looked up, not just what
    /// is shown.
    /// </summary>
    private static string T(string s) => LocalizationManager.Tr(s);

    private static FrameworkElement BuildCompleted()
    {
        var c = HelpDiagramPrimitives.NewScreen();
        HelpDiagramPrimitives.AddBox(c, 14, 12, 532, 34, T("Tabs + filters (All / This Year / Years-late)"), hi: true);
        HelpDiagramPrimitives.AddMarker(c, 22, 16, 1);
        double top = 58;
        // Lays out a 2 by 3 grid. x = 14 + col * 178 gives columns at 14, 192 and 370, and at 162
        // wide each leaves a 16-unit gap, with the last ending at 532. top moves from 58 to 176,
        // leaving 22 between the 96-high rows.
        for (int row = 0; row < 2; row++)
        {
            for (int col = 0; col < 3; col++)
            {
                double x = 14 + col * 178;
                // Only the card at row 0, col 0 is highlighted, and marker 2 at (22, 64) sits
                // inside it.
                HelpDiagramPrimitives.AddBox(c, x, top, 162, 96, hi: row == 0 && col == 0);
                HelpDiagramPrimitives.AddPill(c, x + 8, top + 8, T("DONE"), accent: true);
                HelpDiagramPrimitives.AddLabel(c, x + 8, top + 70, T("Game title"), 11, muted: true);
            }
            top += 118;
        }
        HelpDiagramPrimitives.AddMarker(c, 22, 64, 2);
        // At y 158 this label falls in the gap between the first row, which ends at 154, and the
        // second, which starts at 176.
        HelpDiagramPrimitives.AddLabel(c, 196, 158, T("Green DONE tag = finished"), 11, muted: true);
        HelpDiagramPrimitives.AddMarker(c, 178, 64, 3);
        // The three captions are numbered to match markers 1, 2 and 3 placed above.
        return HelpDiagramPrimitives.Frame(T("Completed page"), c,
            (1, T("Tabs and filters across the top")),
            (2, T("Each card is a game you finished")),
            (3, T("Green DONE tag = finished")));
    }

    private static FrameworkElement BuildJournal()
    {
        var c = HelpDiagramPrimitives.NewScreen();
        HelpDiagramPrimitives.AddLabel(c, 16, 8, T("Your journal bookshelf"), 12, bold: true);
        HelpDiagramPrimitives.AddBox(c, 14, 30, 250, 270, hi: true);
        // Six spines at x = 28 + i * 38 (28, 66, ... 218). Each is 30 wide, so the last ends at
        // 248, inside the shelf box that runs from 14 to 264.
        for (int i = 0; i < 6; i++)
        {
            // Book spines, taller than wide
            double x = 28 + i * 38;
            // The trailing flag is true only for i == 1, the spine at x 66 that marker 2 at (64,
            // 64) points to.
            HelpDiagramPrimitives.AddBox(c, x, 60, 30, 150, null, false, i == 1);
        }
        HelpDiagramPrimitives.AddMarker(c, 22, 38, 1);
        HelpDiagramPrimitives.AddMarker(c, 64, 64, 2);

        // The editor panel starts at 280, 16 units right of the shelf. Its width of 266 brings it
        // to 546, the same right edge the other diagrams use.
        HelpDiagramPrimitives.AddBox(c, 280, 30, 266, 270);
        HelpDiagramPrimitives.AddLabel(c, 294, 42, T("Entry editor"), 12, bold: true);
        HelpDiagramPrimitives.AddBox(c, 294, 66, 238, 150, T("Write your thoughts about a game..."));
        HelpDiagramPrimitives.AddPill(c, 294, 228, T("Save entry"), accent: true);
        HelpDiagramPrimitives.AddPill(c, 372, 228, T("Sticky note"), accent: false);
        HelpDiagramPrimitives.AddMarker(c, 288, 60, 3);
        return HelpDiagramPrimitives.Frame(T("Journal page"), c,
            (1, T("Your bookshelf of journal entries")),
            (2, T("One book = one game's entry (right-click for options)")),
            (3, T("The editor where you write and save")));
    }

    private static FrameworkElement BuildSpotlight()
    {
        var c = HelpDiagramPrimitives.NewScreen();
        HelpDiagramPrimitives.AddBox(c, 14, 14, 360, 210, T("Featured screenshot / clip"), hi: true);
        HelpDiagramPrimitives.AddMarker(c, 22, 20, 1);
        // The pill holds a single symbol placed near the featured box's bottom-right corner, since
        // that box ends at (374, 224). Marker 3 is added before marker 2, but the captions still
        // run in number order.
        HelpDiagramPrimitives.AddPill(c, 290, 190, T("⛶"), accent: true);
        HelpDiagramPrimitives.AddMarker(c, 270, 188, 3);
        HelpDiagramPrimitives.AddLabel(c, 388, 14, T("Gallery"), 12, bold: true);
        for (int i = 0; i < 4; i++)
        {
            // Thumbnails step 64 down from 36 (36, 100, 164, 228) and are 56 high, leaving 8
            // between them; the last ends at 284.
            double y = 36 + i * 64;
            // As with the other lists, only the first item (i == 0) gets the trailing true flag.
            HelpDiagramPrimitives.AddBox(c, 388, y, 158, 56, null, false, i == 0);
        }
        HelpDiagramPrimitives.AddMarker(c, 396, 42, 2);
        return HelpDiagramPrimitives.Frame(T("Spotlight page"), c,
            (1, T("The big featured image or clip")),
            (2, T("Thumbnail gallery - click one to feature it")),
            (3, T("Fullscreen button to fill the screen")));
    }

    private static FrameworkElement BuildPulse()
    {
        var c = HelpDiagramPrimitives.NewScreen();
        // One search box at the top, the filter pills under it, a scrolling headline
        // strip, then two rows of cards.
        HelpDiagramPrimitives.AddBox(c, 14, 10, 532, 24, T("Search games, news, deals or type a web address"), hi: true);
        HelpDiagramPrimitives.AddMarker(c, 20, 12, 1);
        // The five pills are positioned by hand rather than in a loop, so each x has to be moved
        // by hand if a pill's width changes. The "+ 3 more" label stands for the rest, which is
        // why caption 2 speaks of eight.
        HelpDiagramPrimitives.AddPill(c, 14, 44, T("FOR YOU"), accent: false);
        HelpDiagramPrimitives.AddPill(c, 76, 44, T("TOP NEWS"), accent: false);
        HelpDiagramPrimitives.AddPill(c, 148, 44, T("DEALS"), accent: false);
        HelpDiagramPrimitives.AddPill(c, 202, 44, T("FREE GAMES"), accent: false);
        HelpDiagramPrimitives.AddPill(c, 284, 44, T("YOUR GAMES"), accent: false);
        HelpDiagramPrimitives.AddLabel(c, 368, 47, T("+ 3 more"), 10, muted: true);
        HelpDiagramPrimitives.AddMarker(c, 18, 42, 2);
        HelpDiagramPrimitives.AddBox(c, 14, 72, 532, 20, T("BREAKING - headlines scroll across here"));
        // Two rows of three cards at x 14, 194 and 374, each 172 wide with 8 between. Only the
        // middle top card is highlighted, and it carries marker 3.
        HelpDiagramPrimitives.AddBox(c, 14, 100, 172, 96, T("Best Sellers"));
        HelpDiagramPrimitives.AddBox(c, 194, 100, 172, 96, T("The lead story"), hi: true);
        HelpDiagramPrimitives.AddBox(c, 374, 100, 172, 96, T("Top stories"));
        HelpDiagramPrimitives.AddMarker(c, 200, 104, 3);
        HelpDiagramPrimitives.AddBox(c, 14, 206, 172, 96, T("Free Right Now"));
        HelpDiagramPrimitives.AddBox(c, 194, 206, 172, 96, T("Deals"));
        HelpDiagramPrimitives.AddBox(c, 374, 206, 172, 96, T("Your Wishlist"));
        // Marker 4 sits on the first card of the second row and illustrates caption 4 about
        // dragging cards.
        HelpDiagramPrimitives.AddMarker(c, 20, 210, 4);
        return HelpDiagramPrimitives.Frame(T("Pulse page"), c,
            (1, T("One box: search any game, story or deal - or type a web address")),
            (2, T("Eight pills switch whole sections on and off")),
            (3, T("The lead story, with top stories beside it")),
            (4, T("Drag any card to rearrange the page - it is saved for you")));
    }

    private static FrameworkElement BuildPulseDeals()
    {
        var c = HelpDiagramPrimitives.NewScreen();
        // A status line that includes how much you've saved, a card per deal, and
        // free games that need no buying at all
        HelpDiagramPrimitives.AddLabel(c, 14, 8, T("Deals picked for your library"), 12, bold: true);
        // The saved amount is fixed sample text inside the translated string, not a computed
        // figure.
        HelpDiagramPrimitives.AddLabel(c, 372, 10, T("You have saved $128 this year"), 11, muted: true);
        for (int i = 0; i < 4; i++)
        {
            // Cards at x 14, 150, 286 and 422, each 126 wide, with only the first highlighted.
            double x = 14 + i * 136;
            HelpDiagramPrimitives.AddBox(c, x, 28, 126, 84, hi: i == 0);
            // The third card (i == 2) shows the all-time-low pill instead of a percentage, so both
            // pill kinds appear in one row.
            HelpDiagramPrimitives.AddPill(c, x + 8, 36, i == 2 ? T("all-time low") : T("-50%"), accent: true);
            HelpDiagramPrimitives.AddLabel(c, x + 8, 74, T("Game title"), 11, muted: true);
            HelpDiagramPrimitives.AddPill(c, x + 8, 90, T("BUY"), accent: false);
        }
        HelpDiagramPrimitives.AddMarker(c, 20, 32, 1);
        // Free games sit in their own shelf
        HelpDiagramPrimitives.AddLabel(c, 14, 122, T("Free Right Now"), 12, bold: true);
        for (int i = 0; i < 3; i++)
        {
            // Free cards step 182 from 14 (14, 196, 378) and are 170 wide, one fewer than the deal
            // cards above.
            double x = 14 + i * 182;
            HelpDiagramPrimitives.AddBox(c, x, 142, 170, 76, null, false, i == 0);
            HelpDiagramPrimitives.AddLabel(c, x + 8, 150, T("Free to keep"), 11, muted: true);
            HelpDiagramPrimitives.AddPill(c, x + 8, 190, T("CLAIM"), accent: true);
        }
        HelpDiagramPrimitives.AddMarker(c, 20, 146, 2);
        // The cheapest store is marked, so you don't have to compare prices yourself
        HelpDiagramPrimitives.AddBox(c, 14, 232, 532, 76);
        // The column headings are one string spaced out with blanks, so the spacing is part of the
        // text passed to T.
        HelpDiagramPrimitives.AddLabel(c, 26, 240, T("STORE          PRICE          WAS          OFF"), 11, bold: true);
        HelpDiagramPrimitives.AddLabel(c, 26, 262, T("Cheapest store is shown in green"), 11, muted: true);
        HelpDiagramPrimitives.AddLabel(c, 26, 282, T("All-time low: $2.99   -   prices checked just now"), 11, muted: true);
        HelpDiagramPrimitives.AddMarker(c, 20, 236, 3);
        return HelpDiagramPrimitives.Frame(T("Deals and free games"), c,
            (1, T("Discounts, with BUY taking you to the cheapest store")),
            (2, T("Games that are free to keep right now")),
            (3, T("Every store's price, side by side")));
    }

    private static FrameworkElement BuildPulseGames()
    {
        var c = HelpDiagramPrimitives.NewScreen();
        // Search at the top; everything lines up once you pick a game: the grouped
        // results, what you own, every store's price, and the game's own news and deals
        HelpDiagramPrimitives.AddBox(c, 14, 8, 532, 22, T("Search games, news, deals or type a web address"), hi: true);
        HelpDiagramPrimitives.AddMarker(c, 20, 9, 1);
        // The layout runs in three bands: search and results from 36, media and news at 138, and
        // deals at 244. Markers 1 to 7 follow that reading order and match the seven captions.
        HelpDiagramPrimitives.AddBox(c, 14, 36, 156, 60);
        HelpDiagramPrimitives.AddLabel(c, 22, 42, T("GAMES"), 10, bold: true);
        HelpDiagramPrimitives.AddLabel(c, 22, 58, T("A game you own"), 9, muted: true);
        HelpDiagramPrimitives.AddPill(c, 22, 74, T("IN LIBRARY"), accent: false);
        HelpDiagramPrimitives.AddMarker(c, 18, 40, 2);

        HelpDiagramPrimitives.AddBox(c, 180, 36, 232, 92, hi: true);
        HelpDiagramPrimitives.AddLabel(c, 192, 44, T("The game you picked"), 11, bold: true);
        HelpDiagramPrimitives.AddPill(c, 192, 64, T("You own this"), accent: true);
        HelpDiagramPrimitives.AddLabel(c, 192, 90, T("YOUR COPY"), 10, bold: true);
        HelpDiagramPrimitives.AddLabel(c, 192, 106, T("Playtime, last played, achievements"), 9, muted: true);
        HelpDiagramPrimitives.AddMarker(c, 186, 40, 3);

        // The price box reuses the card pattern with its label and flags passed positionally, and
        // its trailing flag is true.
        HelpDiagramPrimitives.AddBox(c, 420, 36, 126, 92, T("PRICE COMPARISON"), false, true);
        HelpDiagramPrimitives.AddMarker(c, 424, 40, 4);

        HelpDiagramPrimitives.AddBox(c, 14, 138, 172, 96, T("VIDEO"), hi: true);
        HelpDiagramPrimitives.AddLabel(c, 22, 194, T("Gameplay first, then trailer"), 9, muted: true);
        HelpDiagramPrimitives.AddMarker(c, 20, 142, 5);
        HelpDiagramPrimitives.AddBox(c, 194, 138, 172, 96, T("FEATURED STORY"));
        HelpDiagramPrimitives.AddBox(c, 374, 138, 172, 96, T("LATEST NEWS"));
        HelpDiagramPrimitives.AddMarker(c, 380, 142, 6);

        // The bottom band splits the width into 266 and 258 with an 8-unit gap: 14 + 266 = 280,
        // then 288 + 258 = 546.
        HelpDiagramPrimitives.AddBox(c, 14, 244, 266, 66, T("DEALS RIGHT NOW"));
        HelpDiagramPrimitives.AddBox(c, 288, 244, 258, 66, T("FREE RIGHT NOW"));
        HelpDiagramPrimitives.AddMarker(c, 20, 248, 7);
        // Seven captions, one for each marker number 1 to 7 placed on the canvas.
        return HelpDiagramPrimitives.Frame(T("Finding a game"), c,
            (1, T("One box searches games, news, deals and the web")),
            (2, T("Results grouped by kind, yours marked IN LIBRARY")),
            (3, T("The game you picked, with your own copy's stats")),
            (4, T("Prices from every store, lined up beside it")),
            (5, T("A video for the game - gameplay first, then trailer, review or walkthrough")),
            (6, T("Its own top story, and more news beside it")),
            (7, T("Deals and giveaways for that game")));
    }
}
