/*
 * Builds the fixed schematic diagrams shown by the help dialog and registers each one under a
 * string key. RegisterAll hands every builder to HelpDiagramRegistry as a method-group delegate,
 * so no drawing happens until the registry calls one. Each builder follows the same sequence: it
 * takes a blank canvas from HelpDiagramPrimitives.NewScreen, places boxes, pills, labels, bars and
 * numbered markers at hard-coded coordinates, and then passes the canvas to Frame with a title and
 * a legend of (number, text) pairs. Visible wording goes through T, which defers to
 * LocalizationManager.Tr, while sample figures, store names and short codes are passed in
 * unchanged. The builders keep no state of their own.
 */
using System.Windows;
using EvmeRen.Helpers.Help;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Controls.Help.Diagrams;

/// <summary>
/// Curated "how it looks" schematics for <see cref="HelpDialog"/>. Each builder draws a
/// <c>Canvas</c> of boxes, pills, labels and numbered markers at fixed positions.
/// </summary>
public static class HelpDiagramsPages
{
    /// <summary>
    /// Registers all twelve builders; each key pairs a help area with an anchor after the slash.
    /// Only delegates are stored here, so a builder's layout code runs when the registry invokes
    /// it. The builders are private, so a new diagram is reachable only once its builder gets a
    /// line in this method.
    /// </summary>
    public static void RegisterAll()
    {
        HelpDiagramRegistry.Register("getting-started.intro/overview", BuildGettingStartedOverview);
        HelpDiagramRegistry.Register("page.home/overview",            BuildHomeOverview);
        HelpDiagramRegistry.Register("page.pcgames/overview",         BuildPcGamesOverview);
        HelpDiagramRegistry.Register("page.pcgames/now-playing",      BuildPcGamesNowPlaying);
        HelpDiagramRegistry.Register("page.career/overview",          BuildCareerOverview);
        HelpDiagramRegistry.Register("page.rankings/overview",        BuildRankingsOverview);
        HelpDiagramRegistry.Register("page.backlog/detail-panel",     BuildBacklogDetailPanel);
        HelpDiagramRegistry.Register("page.retro/shelf-3d",           BuildRetroShelf3D);
        HelpDiagramRegistry.Register("page.history/overview-kpis",    BuildHistoryOverviewKpis);
        HelpDiagramRegistry.Register("page.store/card-anatomy",       BuildStoreCardAnatomy);
        HelpDiagramRegistry.Register("page.app-chrome/chrome-overview", BuildAppChromeOverview);
        HelpDiagramRegistry.Register("page.dialogs/dialogs-overview", BuildDialogsOverview);
    }

    /// <summary>Localize a diagram string through the app-wide language table so the drawings
    /// follow the user's selected language.</summary>
    private static string T(string s) => LocalizationManager.Tr(s);

    private static FrameworkElement BuildGettingStartedOverview()
    {
        // All x, y, width and height values in these builders are coordinates on this canvas. The
        // full-width boxes run from x 12 to 548.
        var canvas = HelpDiagramPrimitives.NewScreen();

        // Navbar strip with tab pills — generic "13 tabs" glance.
        HelpDiagramPrimitives.AddBox(canvas, 12, 10, 536, 36, null, emphasized: true);
        // Only HOME is passed isActive: true, which marks it as the selected tab; the other pills
        // use the default.
        HelpDiagramPrimitives.AddPill(canvas, 24, 16, T("HOME"), isActive: true);
        HelpDiagramPrimitives.AddPill(canvas, 78, 16, T("GAMES"));
        HelpDiagramPrimitives.AddPill(canvas, 150, 16, T("CAREER"));
        // The label text stands for the full tab count, so only three pills are drawn. The
        // trailing 11, false, true are the same positional arguments used by every small side note
        // in these diagrams.
        HelpDiagramPrimitives.AddLabel(canvas, 240, 20, T("13 tabs across the top"), 11, false, true);
        // Marker numbers are what tie a spot on the canvas to a legend line in Frame. This 1
        // matches the first tuple passed below.
        HelpDiagramPrimitives.AddMarker(canvas, 510, 14, 1);

        // Account bar chips.
        HelpDiagramPrimitives.AddBox(canvas, 12, 54, 536, 34);
        // The figures are sample values and are not passed through T, so they read the same in
        // every language.
        HelpDiagramPrimitives.AddLabel(canvas, 46, 62, "1,240 CR    8,900 GS    Lvl 5", fontSize: 11);
        HelpDiagramPrimitives.AddLabel(canvas, 300, 62, T("CR, GS, Level and rank chips"), 11, false, true);
        HelpDiagramPrimitives.AddMarker(canvas, 510, 58, 2);

        // Page area.
        HelpDiagramPrimitives.AddBox(canvas, 12, 96, 536, 214, T("The current page fills the rest of the window"));
        HelpDiagramPrimitives.AddMarker(canvas, 24, 102, 3);

        // Frame receives the translated title, the finished canvas and the legend. Each tuple's
        // number must match a marker drawn above, here 1 to 3, or the legend points at nothing.
        return HelpDiagramPrimitives.Frame(T("The EvmeRen main window"), canvas, new[]
        {
            (1, T("Navbar - jump between the 13 pages")),
            (2, T("Account bar - your CR, GS, Level and rank")),
            (3, T("Page area - whichever page you opened")),
        });
    }

    private static FrameworkElement BuildHomeOverview()
    {
        var canvas = HelpDiagramPrimitives.NewScreen();

        // One emphasized box covers nearly the whole canvas (536 by 300 from 12,10) to stand for
        // the page-wide background. Everything after it is placed inside this box.
        HelpDiagramPrimitives.AddBox(canvas, 12, 10, 536, 300, null, emphasized: true);
        HelpDiagramPrimitives.AddLabel(canvas, 24, 16, T("Animated background"), 11, false, true);
        HelpDiagramPrimitives.AddMarker(canvas, 140, 14, 1);

        // Hover-reactive heading.
        HelpDiagramPrimitives.AddLabel(canvas, 150, 52, "EvmeRen", bold: true, fontSize: 26);
        // The marker sits just left of the heading drawn at x 150.
        HelpDiagramPrimitives.AddMarker(canvas, 130, 54, 2);

        // Connect-store buttons grid.
        HelpDiagramPrimitives.AddBox(canvas, 70, 118, 130, 70, "Steam / GOG / Epic / Xbox");
        // The three store boxes sit at x 70, 215 and 360 with widths 130, 130 and 165, which
        // leaves 15-pixel gaps: 200 to 215 and 345 to 360. Their captions are store names and skip
        // T.
        HelpDiagramPrimitives.AddBox(canvas, 215, 118, 130, 70, "EA / Valdemex / itch.io");
        HelpDiagramPrimitives.AddBox(canvas, 360, 118, 165, 70, "Battle.net / Riot / PlayStation");
        // A single marker at 60,112, just outside the first box's top-left corner, labels the
        // whole grid as item 3.
        HelpDiagramPrimitives.AddMarker(canvas, 60, 112, 3);

        HelpDiagramPrimitives.AddPill(canvas, 215, 230, T("Scan for games (folder search)"));
        HelpDiagramPrimitives.AddMarker(canvas, 192, 226, 4);

        return HelpDiagramPrimitives.Frame(T("Home - connect your game stores"), canvas, new[]
        {
            (1, T("Animated background fills the page")),
            (2, T("Hover-reactive heading")),
            (3, T("Connect-store buttons (Steam, GOG, Epic, Xbox, EA, Valdemex, itch.io, Battle.net, Riot Games, PlayStation)")),
            (4, T("Scan for games on your folders")),
        });
    }

    private static FrameworkElement BuildPcGamesOverview()
    {
        var canvas = HelpDiagramPrimitives.NewScreen();

        // Left: search + view dropdown above "Games" list.
        HelpDiagramPrimitives.AddBox(canvas, 12, 10, 178, 26, T("Search bar"));
        // The dropdown is narrower than the search bar (110 versus 178). Marker 1 at x 164 sits on
        // the search bar, so one marker covers both controls, matching the combined first legend
        // entry.
        HelpDiagramPrimitives.AddBox(canvas, 12, 42, 110, 22, T("View dropdown"));
        HelpDiagramPrimitives.AddMarker(canvas, 164, 12, 1);
        // The list is the only emphasized box on this page. It runs from y 70 to 310, the same
        // bottom edge as the other columns.
        HelpDiagramPrimitives.AddBox(canvas, 12, 70, 178, 240, T("Games list"), emphasized: true);
        HelpDiagramPrimitives.AddMarker(canvas, 18, 76, 2);

        // Middle: detail panel with video tabs.
        HelpDiagramPrimitives.AddBox(canvas, 198, 10, 200, 300, T("Game detail panel"));
        // Only three of the six video types named in legend 3 are drawn as pills, and COVER is the
        // active one.
        HelpDiagramPrimitives.AddPill(canvas, 204, 16, T("COVER"), isActive: true);
        HelpDiagramPrimitives.AddPill(canvas, 253, 16, T("GAMEPLAY"));
        HelpDiagramPrimitives.AddPill(canvas, 320, 16, T("TRAILER"));
        HelpDiagramPrimitives.AddMarker(canvas, 204, 40, 3);

        // Right column: connected accounts + insights stacked.
        HelpDiagramPrimitives.AddBox(canvas, 406, 10, 142, 150, T("Connected-account cards"));
        HelpDiagramPrimitives.AddMarker(canvas, 412, 16, 4);
        // The layout has three columns: the list at 12–190, the detail panel at 198–398 and the
        // right column at 406–548. The right column splits into 150- and 142-tall boxes with an
        // 8-pixel gap (160 to 168), so both columns end at y 310.
        HelpDiagramPrimitives.AddBox(canvas, 406, 168, 142, 142, T("Insights panel"));
        HelpDiagramPrimitives.AddMarker(canvas, 412, 174, 5);

        return HelpDiagramPrimitives.Frame(T("Games - your library"), canvas, new[]
        {
            (1, T("Search box, with the view dropdown under it — everything, installed, not installed, your backlog, or hidden — plus the sort control")),
            (2, T("Games list (left column)")),
            (3, T("Video type buttons over the big artwork - COVER, GAMEPLAY, TRAILER, REVIEW, WALKTHROUGH, SPEEDRUN")),
            (4, T("Connected-account cards (top right)")),
            (5, T("Insights panel (bottom right)")),
        });
    }

    private static FrameworkElement BuildPcGamesNowPlaying()
    {
        var canvas = HelpDiagramPrimitives.NewScreen();

        // The outer box gets no caption. The next line draws the panel's title as a small label at
        // its top-left instead.
        HelpDiagramPrimitives.AddBox(canvas, 12, 10, 536, 300);
        HelpDiagramPrimitives.AddLabel(canvas, 22, 16, T("Game detail panel"), 11, false, true);

        // Cover art + title.
        HelpDiagramPrimitives.AddBox(canvas, 30, 36, 90, 120, T("Cover"));
        HelpDiagramPrimitives.AddLabel(canvas, 136, 40, T("Your Game Title"), bold: true, fontSize: 15);

        // NOW PLAYING badge (green, active).
        HelpDiagramPrimitives.AddPill(canvas, 136, 70, T("NOW PLAYING"), isActive: true);
        // As elsewhere, the marker is placed a little left of and above its target: the pill is at
        // 136,70 and the marker at 116,66.
        HelpDiagramPrimitives.AddMarker(canvas, 116, 66, 1);

        // IDLE badge (amber, inactive — shown when the game isn't being played).
        HelpDiagramPrimitives.AddBox(canvas, 250, 68, 62, 22, T("IDLE"), emphasized: false, muted: true);
        HelpDiagramPrimitives.AddMarker(canvas, 228, 64, 2);

        // Active-play CR accrual.
        HelpDiagramPrimitives.AddLabel(canvas, 136, 108, T("Active-play CR earns while you actually play"));
        // The bar spans x 136 to 496, inside the 548 edge. The 0.62 is a fixed value used only for
        // this drawing.
        HelpDiagramPrimitives.AddBar(canvas, 136, 134, 360, 0.62);
        HelpDiagramPrimitives.AddMarker(canvas, 116, 128, 3);
        // The "+10 CR" figure is inside the translated string, so it reaches translators as part
        // of the text rather than as a separate value.
        HelpDiagramPrimitives.AddLabel(canvas, 136, 152, T("+10 CR earned this session"), fontSize: 11);

        // Play button.
        HelpDiagramPrimitives.AddPill(canvas, 30, 270, T("Play"), isActive: true);
        HelpDiagramPrimitives.AddMarker(canvas, 14, 266, 4);

        return HelpDiagramPrimitives.Frame(T("NOW PLAYING vs IDLE"), canvas, new[]
        {
            (1, T("Green NOW PLAYING badge - actively played")),
            (2, T("Amber IDLE badge - open but not active")),
            (3, T("Active-play CR accrues while playing")),
            (4, T("Play button launches the game")),
        });
    }

    private static FrameworkElement BuildCareerOverview()
    {
        // Avatar, KPI tiles and XP bar are all nested inside the profile card, which runs from y
        // 10 to 106.
        var canvas = HelpDiagramPrimitives.NewScreen();

        // Profile card.
        HelpDiagramPrimitives.AddBox(canvas, 12, 10, 536, 96, null, emphasized: true);
        // The 72-by-72 avatar starts at y 22 and ends at 94, which leaves 12 pixels above and
        // below it inside the 96-tall card.
        HelpDiagramPrimitives.AddBox(canvas, 26, 22, 72, 72, T("Avatar"));
        HelpDiagramPrimitives.AddMarker(canvas, 18, 16, 1);

        // KPI tiles row.
        HelpDiagramPrimitives.AddBox(canvas, 112, 22, 100, 30, "CR");
        // The tiles sit at x 112, 220 and 328, each 100 wide with 8-pixel gaps. "CR" and "GS" are
        // abbreviations passed as-is, while the level tile goes through T.
        HelpDiagramPrimitives.AddBox(canvas, 220, 22, 100, 30, "GS");
        HelpDiagramPrimitives.AddBox(canvas, 328, 22, 100, 30, T("Level 5"));
        HelpDiagramPrimitives.AddMarker(canvas, 196, 26, 2);

        // XP bar.
        HelpDiagramPrimitives.AddLabel(canvas, 112, 64, T("XP to next level"), fontSize: 11);
        // The bar spans 112 to 528. It shares the tiles' left edge and stops 20 pixels short of
        // the card's right edge at 548.
        HelpDiagramPrimitives.AddBar(canvas, 112, 84, 416, 0.45);
        HelpDiagramPrimitives.AddMarker(canvas, 90, 78, 3);

        // 13-tab row.
        HelpDiagramPrimitives.AddPill(canvas, 14, 116, T("Overview"), isActive: true);
        HelpDiagramPrimitives.AddPill(canvas, 100, 116, T("My Rig"));
        HelpDiagramPrimitives.AddPill(canvas, 176, 116, T("Prestige"));
        HelpDiagramPrimitives.AddPill(canvas, 256, 116, T("Platforms"));
        // Four pills plus the "+ 9 more" note add up to the 13 tabs named in legend 4.
        HelpDiagramPrimitives.AddLabel(canvas, 344, 120, T("+ 9 more"), 10, false, true);
        HelpDiagramPrimitives.AddMarker(canvas, 400, 112, 4);

        // Overview dashboard cards.
        HelpDiagramPrimitives.AddBox(canvas, 12, 150, 260, 160, T("Overview dashboard cards"));
        // The two dashboard boxes are 260 wide each, at 12–272 and 288–548, and fill the space
        // below the tab row down to y 310.
        HelpDiagramPrimitives.AddBox(canvas, 288, 150, 260, 160, T("Recent activity + milestones"));
        HelpDiagramPrimitives.AddMarker(canvas, 18, 156, 5);

        return HelpDiagramPrimitives.Frame(T("Career - profile & stats"), canvas, new[]
        {
            (1, T("Avatar with tier ring")),
            (2, T("KPI tiles (CR / GS / Level)")),
            (3, T("XP bar to the next level")),
            (4, T("The 13 tabs row (Overview, My PC, Prestige, Platforms, Achievements and more)")),
            (5, T("Overview dashboard cards")),
        });
    }

    private static FrameworkElement BuildRankingsOverview()
    {
        var canvas = HelpDiagramPrimitives.NewScreen();

        // Board-selector rail on the left.
        HelpDiagramPrimitives.AddBox(canvas, 12, 10, 110, 256, T("Board selector rail"));
        HelpDiagramPrimitives.AddMarker(canvas, 18, 16, 1);

        // Middle table with medals + flair.
        HelpDiagramPrimitives.AddBox(canvas, 132, 10, 280, 256, T("Top-50 table (medals + flair badges)"));
        HelpDiagramPrimitives.AddMarker(canvas, 138, 16, 2);

        // Scope toggles top-right.
        HelpDiagramPrimitives.AddPill(canvas, 264, 16, T("Global"));
        // The scope pills fall inside the table box's top edge (x 264 and 330, within 132–412), so
        // they read as controls of the table. They get no marker or legend line.
        HelpDiagramPrimitives.AddPill(canvas, 330, 16, T("All-Time"));

        // Player profile card on the right.
        HelpDiagramPrimitives.AddBox(canvas, 422, 10, 126, 256, T("Player profile card"));
        HelpDiagramPrimitives.AddMarker(canvas, 428, 16, 3);

        // YOUR POSITION strip at the bottom.
        HelpDiagramPrimitives.AddBox(canvas, 12, 276, 536, 34, T("YOUR POSITION") + "  -  #128 / 5,400", emphasized: false, muted: true);
        HelpDiagramPrimitives.AddMarker(canvas, 18, 280, 4);

        return HelpDiagramPrimitives.Frame(T("Rankings - worldwide boards"), canvas, new[]
        {
            (1, T("Board-selector rail (left)")),
            (2, T("Top-50 table with medals + flair")),
            (3, T("Your player profile card (right)")),
            (4, T("YOUR POSITION strip")),
        });
    }

    private static FrameworkElement BuildBacklogDetailPanel()
    {
        var canvas = HelpDiagramPrimitives.NewScreen();

        // The outer frame comes first. The hero band after it is inset by 4 pixels on each side
        // (16,14, 528 by 140).
        HelpDiagramPrimitives.AddBox(canvas, 12, 10, 536, 300);

        // Hero artwork band.
        HelpDiagramPrimitives.AddBox(canvas, 16, 14, 528, 140);
        HelpDiagramPrimitives.AddLabel(canvas, 24, 20, T("Full-bleed hero artwork"), 11, false, true);

        // Game logo overlaid on the artwork.
        HelpDiagramPrimitives.AddBox(canvas, 212, 60, 136, 54, T("Game logo"));
        HelpDiagramPrimitives.AddMarker(canvas, 200, 54, 1);

        // Priority dot + label.
        HelpDiagramPrimitives.AddBox(canvas, 30, 176, 10, 10, null, emphasized: true);
        // The caption-less 10-by-10 emphasized box added just before this line stands for the
        // priority dot, and this label sits 18 pixels to its right.
        HelpDiagramPrimitives.AddLabel(canvas, 48, 172, T("High priority"), fontSize: 12);
        HelpDiagramPrimitives.AddMarker(canvas, 130, 168, 2);

        // Detail chips row.
        HelpDiagramPrimitives.AddPill(canvas, 30, 200, T("MAIN STORY"));
        HelpDiagramPrimitives.AddPill(canvas, 140, 200, T("COMPLETIONIST"));
        HelpDiagramPrimitives.AddPill(canvas, 276, 200, T("PROGRESS"));
        HelpDiagramPrimitives.AddMarker(canvas, 368, 196, 3);

        // MARK AS PLAYED bottom button.
        HelpDiagramPrimitives.AddPill(canvas, 30, 240, string.Format(T("MARK AS PLAYED  -  {0} CR"), "250"), isActive: true);
        HelpDiagramPrimitives.AddMarker(canvas, 240, 236, 4);

        return HelpDiagramPrimitives.Frame(T("Backlog - game detail panel"), canvas, new[]
        {
            (1, T("Full-bleed hero artwork with the game's logo over it")),
            (2, T("Priority dot and its label")),
            (3, T("Detail chips - main story, completionist, progress, deadline")),
            (4, T("MARK AS PLAYED button - it costs CR")),
        });
    }

    private static FrameworkElement BuildRetroShelf3D()
    {
        var canvas = HelpDiagramPrimitives.NewScreen();

        // Sidebar shelves list on the left.
        HelpDiagramPrimitives.AddBox(canvas, 12, 10, 120, 300, T("Sidebar shelves"));
        // The marker and the "3D Boxes" pill both sit inside the 120-wide sidebar box.
        HelpDiagramPrimitives.AddMarker(canvas, 18, 16, 1);
        HelpDiagramPrimitives.AddPill(canvas, 22, 44, T("3D Boxes"));

        // Three tilted 3D box-art tiles, each with RA badges beneath.
        for (int i = 0; i < 3; i++)
        {
            // Tiles step 130 pixels from x 156, giving left edges of 156, 286 and 416. At 100 wide
            // they end at 256, 386 and 516, which leaves 30-pixel gaps. The pills inside each tile
            // are offset 6 pixels from its left edge.
            double x = 156 + i * 130;
            HelpDiagramPrimitives.AddBox(canvas, x, 50, 100, 140, T("Box art"));
            HelpDiagramPrimitives.AddPill(canvas, x + 6, 56, "NES");
            // Every tile repeats the same literal "NES" and "RA 12/40" pills; neither goes through
            // T.
            HelpDiagramPrimitives.AddPill(canvas, x + 6, 162, "RA 12/40", isActive: true);
        }
        // Markers 2 and 3 are placed once, after the loop and on the first tile only, so the
        // legend refers to the row as a whole rather than numbering each tile.
        HelpDiagramPrimitives.AddMarker(canvas, 148, 46, 2);
        HelpDiagramPrimitives.AddMarker(canvas, 168, 152, 3);
        // The heading is added after the tiles, at y 26 just above them.
        HelpDiagramPrimitives.AddLabel(canvas, 156, 26, T("Tilted 3D box-art shelf"), bold: true);

        // Console badge row.
        HelpDiagramPrimitives.AddBox(canvas, 156, 256, 380, 50, T("Console badges identify each system"));
        // The console badge box spans 156 to 536, lining up with the tile row above it.
        HelpDiagramPrimitives.AddMarker(canvas, 162, 262, 4);

        return HelpDiagramPrimitives.Frame(T("Retro - 3D Boxes shelf"), canvas, new[]
        {
            (1, T("Sidebar - shelves you browse by")),
            (2, T("Tilted 3D box art tiles")),
            (3, T("RA achievement badges per tile")),
            (4, T("Console badges name the system")),
        });
    }

    private static FrameworkElement BuildHistoryOverviewKpis()
    {
        var canvas = HelpDiagramPrimitives.NewScreen();

        // History tab strip along the top.
        HelpDiagramPrimitives.AddPill(canvas, 14, 12, T("OVERVIEW"), isActive: true);
        // The strip's pills sit at y 12, above the KPI row that starts at y 40.
        HelpDiagramPrimitives.AddPill(canvas, 100, 12, T("ANALYTICS"));
        HelpDiagramPrimitives.AddPill(canvas, 194, 12, T("INSIGHTS"));
        HelpDiagramPrimitives.AddPill(canvas, 280, 12, T("COLLECTIONS"));
        // Four pills plus "+ 3 more" make seven History tabs in this drawing.
        HelpDiagramPrimitives.AddLabel(canvas, 390, 16, T("+ 3 more"), 10, false, true);

        // KPI strip - small tiles in one row.
        for (int i = 0; i < 9; i++)
        {
            // Tiles step 59 pixels from x 12 with a width of 53, leaving a 6-pixel gap between
            // tiles. For i = 0 to 8 the left edges run 12, 71 … 484, and the last tile ends at
            // 537, inside the 548 edge. The count of 9 matches legend 1.
            HelpDiagramPrimitives.AddBox(canvas, 12 + i * 59, 40, 53, 54, T("KPI"));
        }
        // One marker at 2,32, outside the row's top-left corner, labels the whole strip rather
        // than a single tile.
        HelpDiagramPrimitives.AddMarker(canvas, 2, 32, 1);

        // Personal Records strip under the KPI row.
        HelpDiagramPrimitives.AddBox(canvas, 12, 104, 536, 40, T("Personal Records strip"), muted: true);
        // The records strip starts at y 104, 10 pixels below the KPI tiles, which end at 94.
        HelpDiagramPrimitives.AddMarker(canvas, 18, 108, 2);

        // Games DataGrid + search box below.
        HelpDiagramPrimitives.AddBox(canvas, 12, 154, 410, 156, T("Sortable game table"), emphasized: false);
        HelpDiagramPrimitives.AddMarker(canvas, 18, 158, 3);
        // The 410-wide table runs from 12 to 422, and the search box starts 8 pixels later at 430
        // and ends at 548.
        HelpDiagramPrimitives.AddBox(canvas, 430, 154, 118, 156, T("Search box"));
        HelpDiagramPrimitives.AddMarker(canvas, 436, 158, 4);

        return HelpDiagramPrimitives.Frame(T("History - Overview tab"), canvas, new[]
        {
            (1, T("9 KPI cards in a single row")),
            (2, T("Personal Records strip")),
            (3, T("Sortable game table")),
            (4, T("Search box (power syntax)")),
        });
    }

    private static FrameworkElement BuildStoreCardAnatomy()
    {
        var canvas = HelpDiagramPrimitives.NewScreen();

        // Full card.
        HelpDiagramPrimitives.AddBox(canvas, 150, 18, 260, 284, null, emphasized: true);

        // Ribbon badge top-left.
        HelpDiagramPrimitives.AddPill(canvas, 162, 28, T("NEW"));
        // Markers here are placed out of numeric order: from top to bottom they read 1, 3, 2, 4,
        // 5, while Frame lists 1 to 5. Readers match items by number, not by position.
        HelpDiagramPrimitives.AddMarker(canvas, 142, 24, 1);

        // Preview image.
        HelpDiagramPrimitives.AddBox(canvas, 162, 62, 236, 130, T("Preview"));
        // The preview spans 162–398, which keeps a 12-pixel inset from both sides of the card
        // (150–410).
        HelpDiagramPrimitives.AddMarker(canvas, 152, 56, 3);

        // Item name.
        HelpDiagramPrimitives.AddLabel(canvas, 162, 200, T("Item name"), bold: true);

        // Category badge.
        HelpDiagramPrimitives.AddPill(canvas, 162, 222, T("THEME"));
        // The marker sits to the right of the THEME pill, not to its left as with most markers.
        HelpDiagramPrimitives.AddMarker(canvas, 226, 218, 2);

        // Price.
        HelpDiagramPrimitives.AddLabel(canvas, 162, 250, "250 CR", bold: true, fontSize: 16);
        // The price is a literal sample and skips T.
        HelpDiagramPrimitives.AddMarker(canvas, 142, 246, 4);

        // Status button bottom-right of card.
        HelpDiagramPrimitives.AddPill(canvas, 300, 252, T("BUY"), isActive: true);
        // The BUY pill shares the price row at the card's right side, and marker 5 sits on top of
        // it.
        HelpDiagramPrimitives.AddMarker(canvas, 340, 248, 5);

        // The legend is listed in numeric order, independent of the drawing order above.
        return HelpDiagramPrimitives.Frame(T("Store - card anatomy"), canvas, new[]
        {
            (1, T("Ribbon badge (top-left of the preview)")),
            (2, T("Category badge (under the item name)")),
            (3, T("Preview image")),
            (4, T("Price in CR")),
            (5, T("Status button - BUY, or BUY TO OWN / SOLD OUT / COMING SOON. It disappears once you own the item.")),
        });
    }

    private static FrameworkElement BuildAppChromeOverview()
    {
        var canvas = HelpDiagramPrimitives.NewScreen();

        // Navigation bar on top.
        HelpDiagramPrimitives.AddBox(canvas, 12, 14, 380, 38, null, emphasized: true);
        // This navbar is 380 wide, which leaves 402–548 for the separate top-right buttons box.
        HelpDiagramPrimitives.AddMarker(canvas, 2, 18, 1);
        HelpDiagramPrimitives.AddPill(canvas, 24, 22, T("HOME"), isActive: true);
        HelpDiagramPrimitives.AddPill(canvas, 78, 22, T("GAMES"));
        HelpDiagramPrimitives.AddPill(canvas, 150, 22, T("CAREER"));
        HelpDiagramPrimitives.AddPill(canvas, 226, 22, T("STORE"));
        HelpDiagramPrimitives.AddLabel(canvas, 292, 26, T("13 tabs"), 10, false, true);

        // Top-right buttons in the navbar.
        HelpDiagramPrimitives.AddBox(canvas, 402, 14, 146, 38, T("Top-right buttons"));
        // A single box stands for the whole group of buttons listed in legend 2.
        HelpDiagramPrimitives.AddMarker(canvas, 394, 16, 2);

        // Account bar under the navbar.
        HelpDiagramPrimitives.AddBox(canvas, 12, 64, 536, 40);
        // The sample chips add a "#128" rank next to CR, GS and level; like the other figures,
        // they are not translated.
        HelpDiagramPrimitives.AddLabel(canvas, 46, 76, "1,240 CR    8,900 GS    Lvl 5    #128", fontSize: 11);
        HelpDiagramPrimitives.AddLabel(canvas, 300, 76, T("CR, GS, Level and your rank chips"), 11, false, true);
        HelpDiagramPrimitives.AddMarker(canvas, 18, 70, 3);

        // Toasts / notification banners stack bottom-right.
        HelpDiagramPrimitives.AddBox(canvas, 360, 250, 188, 56, T("Toast / notification banner"));
        // The toast box ends at 548 and 306, in the canvas's bottom-right corner.
        HelpDiagramPrimitives.AddMarker(canvas, 350, 246, 4);

        return HelpDiagramPrimitives.Frame(T("App chrome - navbar & account bar"), canvas, new[]
        {
            (1, T("Navigation bar (13 tabs)")),
            (2, T("Top-right buttons - Help, Messages, Social, Bug Report, Fullscreen, PRO, GS Focus, Crosshair, Invite A Friend, GS Launcher, Refresh, Settings and DONATE, plus the window buttons")),
            (3, T("Account bar - CR / GS / Level / rank")),
            (4, T("Toasts & notification banners")),
        });
    }

    private static FrameworkElement BuildDialogsOverview()
    {
        var canvas = HelpDiagramPrimitives.NewScreen();

        // Game Details card.
        HelpDiagramPrimitives.AddBox(canvas, 16, 28, 168, 240, T("Game Details card"));
        // The cover box is nested inside the Game Details card, inset 16 pixels from its left and
        // top.
        HelpDiagramPrimitives.AddBox(canvas, 32, 44, 60, 80, T("Cover"));
        HelpDiagramPrimitives.AddLabel(canvas, 32, 200, T("Game Details"), bold: true, fontSize: 11);
        HelpDiagramPrimitives.AddMarker(canvas, 8, 22, 1);

        // Library Sync Complete post-add results.
        HelpDiagramPrimitives.AddBox(canvas, 196, 28, 184, 240, T("Library Sync Complete\n(post-add results)"));
        // The caption on the preceding box contains a line break, which is passed to T as part of
        // the text.
        HelpDiagramPrimitives.AddMarker(canvas, 188, 22, 2);

        // DarkMessageBox confirmation/alert.
        HelpDiagramPrimitives.AddBox(canvas, 392, 90, 156, 116, T("DarkMessageBox"), emphasized: true);
        // The message box spans 392–548 and 90–206. Its title and its OK and Cancel pills are
        // placed inside it, OK being the active one.
        HelpDiagramPrimitives.AddLabel(canvas, 404, 102, T("Are you sure?"), bold: true, fontSize: 12);
        HelpDiagramPrimitives.AddPill(canvas, 404, 168, T("OK"), isActive: true);
        HelpDiagramPrimitives.AddPill(canvas, 448, 168, T("Cancel"));
        HelpDiagramPrimitives.AddMarker(canvas, 384, 84, 3);

        // This footnote label has no marker and no legend entry.
        HelpDiagramPrimitives.AddLabel(canvas, 16, 282, T("All dialogs use the dark theme - never a plain Windows box"), 11, false, true);

        // Only three markers are drawn, so the legend has exactly three entries.
        return HelpDiagramPrimitives.Frame(T("Common windows & dialogs"), canvas, new[]
        {
            (1, T("Game Details card")),
            (2, T("Library Sync Complete (post-add results)")),
            (3, T("DarkMessageBox - confirms & alerts")),
        });
    }
}
