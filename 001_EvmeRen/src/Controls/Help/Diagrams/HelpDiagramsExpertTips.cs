/*
 * Registers diagram builders for expert-tips help topics with HelpDiagramRegistry under string
 * keys. Each builder draws a mock screen with HelpDiagramPrimitives and returns it framed with a
 * numbered legend. The builders are private, so they are reachable only through the delegates
 * RegisterAll hands over, and nothing is drawn during registration itself. Translated text goes
 * through T, while single letters, sample account names, "+" and score text are drawn as written.
 * Marker numbers on the canvas are matched to legend entries by hand, so moving an element means
 * moving its marker and keeping the legend number in step.
 */
using System.Windows;
using System.Windows.Controls;
using EvmeRen.Helpers.Help;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Controls.Help.Diagrams;

/// <summary>Expert Tips diagram builders: Edit Mode, the account filter, the image strip, the store logo.</summary>
public static class HelpDiagramsExpertTips
{
    public static void RegisterAll()
    {
        // Each key is a topic id, a slash and a diagram name. The method group is passed as a
        // delegate and is not called here.
        HelpDiagramRegistry.Register("expert-tips.navbar-rearrange/edit-mode", BuildNavbarEditMode);
        HelpDiagramRegistry.Register("expert-tips.per-account-filter/account-menu", BuildAccountMenu);
        HelpDiagramRegistry.Register("expert-tips.pcgames/images-menu", BuildImagesStripMenu);
        HelpDiagramRegistry.Register("expert-tips.pcgames/store-logo", BuildStoreLogoLink);
        HelpDiagramRegistry.Register("expert-tips.pcgames/metacritic-badge", BuildMetacriticBadge);
    }

    /// <summary>
    /// Shorthand for LocalizationManager.Tr. Strings that skip it appear in the diagram exactly as
    /// written.
    /// </summary>
    private static string T(string text) => LocalizationManager.Tr(text);

    /// <summary>
    /// The Metacritic badge on the game art and what clicking or right-clicking it does.
    /// </summary>
    private static FrameworkElement BuildMetacriticBadge()
    {
        var s = HelpDiagramPrimitives.NewScreen();
        HelpDiagramPrimitives.AddBox(s, 16, 12, 396, 132, T("Game artwork"));
        // The positional false, true means accent off and gold on, giving a gold box. It ends at x
        // = 398 and so sits inside the artwork box, which ends at 16 + 396 = 412.
        HelpDiagramPrimitives.AddBox(s, 286, 24, 112, 34, "metacritic  88", false, true);
        HelpDiagramPrimitives.AddLabel(s, 416, 32, T("pointer becomes a hand"), dim: true);
        HelpDiagramPrimitives.AddBox(s, 16, 150, 524, 28, T("Only games that have a score show it"));
        HelpDiagramPrimitives.AddLabel(s, 18, 184, T("CLICKING IT OPENS"), 10, true);
        // The positional true turns on accent, which marks this as the primary action against the
        // plain right-click rows.
        HelpDiagramPrimitives.AddBox(s, 16, 200, 254, 42, T("That game's page on Metacritic, inside Pulse"), true);
        HelpDiagramPrimitives.AddLabel(s, 288, 184, T("RIGHT-CLICK IT FOR"), 10, true);
        HelpDiagramPrimitives.AddBox(s, 286, 200, 254, 28, T("Open Metacritic page"));
        HelpDiagramPrimitives.AddBox(s, 286, 231, 254, 28, T("Hide for this game"));
        HelpDiagramPrimitives.AddBox(s, 286, 262, 254, 28, T("Hide for all games"));
        HelpDiagramPrimitives.AddBox(s, 16, 292, 524, 28, T("Settings > Basics switches it back on"));
        // Marker 1 at (394, 16) overlaps the badge's top-right corner at (398, 24). Marker 2 sits
        // at x = 246, just inside the left box's right edge at 270. Marker 3 sits on the last menu
        // row, which spans y 262 to 290.
        HelpDiagramPrimitives.AddMarker(s, 394, 16, 1);
        HelpDiagramPrimitives.AddMarker(s, 246, 204, 2);
        HelpDiagramPrimitives.AddMarker(s, 516, 266, 3);
        return HelpDiagramPrimitives.Frame(T("The Metacritic badge"), s,
            (1, T("The logo and score sit in the top corner of the artwork.")),
            (2, T("Clicking opens the reviews in Pulse, the built-in browser.")),
            (3, T("Right-click to hide it for one game or for all games.")));
    }

    /// <summary>The store logo at the top right of the game art is a button now.</summary>
    private static FrameworkElement BuildStoreLogoLink()
    {
        var s = HelpDiagramPrimitives.NewScreen();
        HelpDiagramPrimitives.AddBox(s, 16, 16, 396, 150, T("Game artwork"));
        // The store logo overlaying the art's top-right corner.
        HelpDiagramPrimitives.AddBox(s, 430, 22, 110, 44, T("STORE"), accent: true);
        HelpDiagramPrimitives.AddLabel(s, 428, 74, T("pointer turns"), dim: true);
        HelpDiagramPrimitives.AddLabel(s, 428, 88, T("into a hand"), dim: true);

        // One labelled box with spaced words stands in for the whole button row.
        HelpDiagramPrimitives.AddBox(s, 16, 176, 524, 34, T("PLAY      ADD TO BACKLOG      MARK AS COMPLETED"));

        HelpDiagramPrimitives.AddLabel(s, 18, 226, T("CLICKING IT OPENS"), 10, true);
        // The accented row is the first outcome. The plain rows below and beside it are the
        // alternatives.
        HelpDiagramPrimitives.AddBox(s, 16, 244, 254, 30, T("Steam installed -> the Steam app"), true);
        HelpDiagramPrimitives.AddBox(s, 16, 280, 254, 30, T("no Steam -> the store website"));
        HelpDiagramPrimitives.AddBox(s, 286, 226, 254, 52, T("GOG, Epic, Xbox, EA, Valdemex, itch, Battle.net, Riot, PlayStation"));
        HelpDiagramPrimitives.AddBox(s, 286, 280, 254, 30, T("added from a folder -> nothing opens"));

        // Marker 1 at (520, 12) overlaps the logo box's top-right corner, which ends at x = 430 +
        // 110 = 540.
        HelpDiagramPrimitives.AddMarker(s, 520, 12, 1);
        HelpDiagramPrimitives.AddMarker(s, 246, 248, 2);
        HelpDiagramPrimitives.AddMarker(s, 516, 284, 3);
        return HelpDiagramPrimitives.Frame(T("The store logo is a button"), s,
            (1, T("The logo sits in the top-right corner of the game's details.")),
            (2, T("A Steam game opens on its page inside Steam itself.")),
            (3, T("Games you added from a folder have no store page, so nothing happens.")));
    }

    /// <summary>The image strip's right-click menu.</summary>
    private static FrameworkElement BuildImagesStripMenu()
    {
        var s = HelpDiagramPrimitives.NewScreen();

        // The game art the strip sits under.
        HelpDiagramPrimitives.AddBox(s, 16, 14, 300, 120, T("Background art"));
        // The gold logo box is added after the art box, so it paints over the art's lower-left
        // area.
        HelpDiagramPrimitives.AddBox(s, 40, 92, 120, 26, T("game logo"), gold: true);

        // A row in your game list, showing its image next to the name.
        HelpDiagramPrimitives.AddLabel(s, 330, 16, T("YOUR GAMES LIST"), 10, true);
        // Only the first row is accented, marking it as the row whose image the menu changes.
        HelpDiagramPrimitives.AddBox(s, 328, 32, 216, 30, T("[  ] row image + game name"), accent: true);
        HelpDiagramPrimitives.AddBox(s, 328, 68, 216, 30, T("[  ] another game"));
        HelpDiagramPrimitives.AddBox(s, 328, 104, 216, 30, T("[  ] another game"));

        // The IMAGES strip of thumbnails, with the right-click menu open.
        HelpDiagramPrimitives.AddLabel(s, 18, 146, T("IMAGES"), 10, true);
        // Thumbnails are 68 wide with an 8 px gap, giving a step of 76 and x positions 16, 92, 168
        // and 244. Only the first, the picked picture, is accented.
        for (int i = 0; i < 4; i++)
            HelpDiagramPrimitives.AddBox(s, 16 + i * 76, 162, 68, 50, null, accent: i == 0);
        // This unlabelled box is the open menu's background. The labels below are added after it,
        // so they draw on top.
        HelpDiagramPrimitives.AddBox(s, 40, 218, 214, 96);
        HelpDiagramPrimitives.AddLabel(s, 52, 226, T("Set as row image"));
        HelpDiagramPrimitives.AddLabel(s, 52, 244, T("Set as background image"));
        HelpDiagramPrimitives.AddLabel(s, 52, 262, T("Set as logo image"));
        // These last two entries are dimmed to set them apart from the three "Set as" choices.
        HelpDiagramPrimitives.AddLabel(s, 52, 284, T("Add custom image"), dim: true);
        HelpDiagramPrimitives.AddLabel(s, 52, 300, T("Delete image"), dim: true);

        // Marker 1 at (22, 168) falls on the first thumbnail, which spans x 16 to 84 and y 162 to
        // 212.
        HelpDiagramPrimitives.AddMarker(s, 22, 168, 1);
        HelpDiagramPrimitives.AddMarker(s, 228, 222, 2);
        HelpDiagramPrimitives.AddMarker(s, 520, 36, 3);
        HelpDiagramPrimitives.AddMarker(s, 286, 18, 4);

        return HelpDiagramPrimitives.Frame(T("The IMAGES strip is not just a gallery"), s,
            (1, T("Left-click a picture to make it the background art straight away.")),
            (2, T("Right-click the same picture for the full menu.")),
            (3, T("\"Row image\" changes the small picture beside the game in your list.")),
            (4, T("\"Logo image\" changes the see-through game name over the art.")));
    }

    private static FrameworkElement BuildNavbarEditMode()
    {
        var s = HelpDiagramPrimitives.NewScreen();
        // The top navigation row, in wobble.
        HelpDiagramPrimitives.AddBox(s, 16, 26, 34, 34, "+");                       // pinned, no wobble
        // Alternating tilts of about two degrees make the row look like it is wobbling. Tab
        // rotates each box about its centre.
        Tab(s, 60, 26, 96, T("GAMES"), angle: -2.2);
        Tab(s, 164, 26, 84, T("RETRO"), angle: 2.0);
        Tab(s, 256, 26, 92, T("CAREER"), angle: -1.8);
        Tab(s, 356, 26, 84, T("STORE"), angle: 2.2);

        // The tab being dragged, lifted above its slot.
        var held = HelpDiagramPrimitives.AddBox(s, 232, 74, 96, 34, T("CAREER"), accent: true);
        held.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
        held.RenderTransform = new System.Windows.Media.ScaleTransform(1.06, 1.06);
        HelpDiagramPrimitives.AddLabel(s, 150, 84, T("<--  drag it anywhere in the row"), 11, dim: true);

        // The bubble, with its controls down the right.
        HelpDiagramPrimitives.AddBox(s, 118, 132, 322, 40);
        HelpDiagramPrimitives.AddLabel(s, 134, 145, T("Drag to reorder your tabs"));
        // With accent false the pill gets the plain surface fill. With true it gets the filled
        // accent look that marks DONE as the main action.
        HelpDiagramPrimitives.AddPill(s, 292, 142, T("RESET"), accent: false);
        HelpDiagramPrimitives.AddPill(s, 358, 142, T("DONE"), accent: true);

        HelpDiagramPrimitives.AddBox(s, 16, 196, 528, 104,
            T("Clicking a tab while it wobbles moves it - it does not open the page"));

        // Markers 3 and 4 sit at y = 112, just above the bubble at y = 132, at roughly the x
        // positions of the RESET and DONE pills.
        HelpDiagramPrimitives.AddMarker(s, 24, 6, 1);
        HelpDiagramPrimitives.AddMarker(s, 336, 78, 2);
        HelpDiagramPrimitives.AddMarker(s, 286, 112, 3);
        HelpDiagramPrimitives.AddMarker(s, 396, 112, 4);

        return HelpDiagramPrimitives.Frame(T("Top navigation - Edit Mode"), s,
            (1, T("The \"+\" stays first and can never be moved.")),
            (2, T("Press and hold (or right-click) a tab, then drag it left or right.")),
            (3, T("RESET puts the original order back and keeps Edit Mode on.")),
            (4, T("DONE stops the wobble and keeps your order.")));
    }

    private static FrameworkElement BuildAccountMenu()
    {
        var s = HelpDiagramPrimitives.NewScreen();
        // Platform tab row up top.
        HelpDiagramPrimitives.AddLabel(s, 18, 12, T("GAMES"), 12, true);
        // The letters are drawn untranslated. Only the first logo is accented, matching the
        // account strip and the selected menu row.
        HelpDiagramPrimitives.AddBox(s, 16, 34, 34, 30, "S", accent: true);
        HelpDiagramPrimitives.AddBox(s, 56, 34, 34, 30, "E");
        HelpDiagramPrimitives.AddBox(s, 96, 34, 34, 30, "G");
        HelpDiagramPrimitives.AddBox(s, 136, 34, 34, 30, "X");
        HelpDiagramPrimitives.AddBox(s, 176, 34, 34, 30, "EA");
        HelpDiagramPrimitives.AddBox(s, 216, 34, 34, 30, "U");
        HelpDiagramPrimitives.AddBox(s, 256, 34, 34, 30, "it");
        // The accented strip is the reminder that marker 3 and legend entry 3 describe.
        HelpDiagramPrimitives.AddBox(s, 306, 34, 238, 30, T("STEAM: PLAYERONE'S 42 GAMES      X"), accent: true);

        // The dropdown list under Steam (the held account).
        HelpDiagramPrimitives.AddBox(s, 16, 74, 232, 116);
        HelpDiagramPrimitives.AddLabel(s, 28, 84, T("FILTER STEAM BY ACCOUNT"), 10, true);
        HelpDiagramPrimitives.AddBox(s, 26, 102, 212, 24, T("All Steam Games              68"));
        // Sample names are not translated. Their counts, 42 + 26, add up to the 68 shown on the
        // All row.
        HelpDiagramPrimitives.AddBox(s, 26, 130, 212, 24, "PlayerOne                        42", accent: true);
        HelpDiagramPrimitives.AddBox(s, 26, 158, 212, 24, "SecondAccount                26");

        // The page beneath, now filtered, with the reminder strip showing.
        HelpDiagramPrimitives.AddBox(s, 260, 74, 284, 26, T("Only PlayerOne's games from here down"));
        // Label-less boxes stand in for filtered game rows.
        HelpDiagramPrimitives.AddBox(s, 260, 106, 284, 26);
        HelpDiagramPrimitives.AddBox(s, 260, 138, 284, 26);
        HelpDiagramPrimitives.AddBox(s, 260, 170, 284, 26);

        // The card version.
        HelpDiagramPrimitives.AddBox(s, 306, 210, 238, 76);
        HelpDiagramPrimitives.AddLabel(s, 318, 218, T("ACCOUNT"), 10, true);
        HelpDiagramPrimitives.AddLabel(s, 318, 236, "PlayerOne", 12, true);
        HelpDiagramPrimitives.AddLabel(s, 318, 256, T("Click the card to see only"), 11, dim: true);
        HelpDiagramPrimitives.AddLabel(s, 318, 270, T("this account's games"), 11, dim: true);

        // Marker 2 at x = 216 overlaps the right end of the selected menu row, which spans 26 to
        // 238 at y 130.
        HelpDiagramPrimitives.AddMarker(s, 22, 42, 1);
        HelpDiagramPrimitives.AddMarker(s, 216, 130, 2);
        HelpDiagramPrimitives.AddMarker(s, 516, 38, 3);
        HelpDiagramPrimitives.AddMarker(s, 516, 214, 4);

        return HelpDiagramPrimitives.Frame(T("Filtering by one account"), s,
            (1, T("Press and hold a platform logo to drop this menu down.")),
            (2, T("Pick a username to see only that account's games.")),
            (3, T("The green reminder shows which account you are viewing. Its X clears it.")),
            (4, T("Or just click the ACCOUNT card to do the same thing.")));
    }

    /// <summary>
    /// RenderTransformOrigin 0.5, 0.5 makes the rotation pivot on the box's centre. As a render
    /// transform, it tilts the drawing without changing the box's Canvas position or layout size.
    /// </summary>
    private static void Tab(Canvas c, double x, double y, double w, string label, double angle)
    {
        var b = HelpDiagramPrimitives.AddBox(c, x, y, w, 34, label);
        b.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
        b.RenderTransform = new System.Windows.Media.RotateTransform(angle);
    }
}
