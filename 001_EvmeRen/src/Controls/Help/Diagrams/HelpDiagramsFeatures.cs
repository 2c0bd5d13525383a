/*
 * Builds the static mock-up screens that the help system shows for five features: the Pro page,
 * the quick-launch cross, the armed speedrun dashboard, the Friends page and the in-game overlay.
 * RegisterAll maps a string key to each builder in HelpDiagramRegistry. Each builder starts a
 * fresh canvas from HelpDiagramPrimitives.NewScreen and places boxes, labels, pills, bars and
 * numbered markers at fixed coordinates. It then passes the canvas, a title and numbered legend
 * entries to Frame, and returns Frame's element. Interface text goes through T, while sample data
 * such as prices, player names and times is drawn as written.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using EvmeRen.Helpers.Help;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Controls.Help.Diagrams;

/// <summary>
/// Has no state. Every builder makes a new canvas, so diagrams share no elements with each other.
/// </summary>
public static class HelpDiagramsFeatures
{
    /// <summary>
    /// Passes each builder as a method group rather than as a built element. The registry holds a
    /// delegate, and these key strings are what lookups use to find a diagram, so renaming a key
    /// changes which help topic reaches the builder.
    /// </summary>
    public static void RegisterAll()
    {
        HelpDiagramRegistry.Register("feature.pro/overview", BuildProOverview);
        HelpDiagramRegistry.Register("feature.gs-launcher/overview", BuildGsLauncherOverview);
        HelpDiagramRegistry.Register("feature.speedrun/dashboard-armed", BuildSpeedrunDashboardArmed);
        HelpDiagramRegistry.Register("feature.friends/page-overview", BuildFriendsPageOverview);
        HelpDiagramRegistry.Register("feature.overlay/overlay-open", BuildOverlayOpen);
    }

    /// <summary>
    /// Short alias so that every user-facing caption goes through LocalizationManager.Tr. Any
    /// string not wrapped in T stays the same in every language.
    /// </summary>
    private static string T(string s) => LocalizationManager.Tr(s);

    // ── Pro page ───────────────────────────────────────────────────────────

    private static FrameworkElement BuildProOverview()
    {
        // The layouts keep a 12-unit margin. Full-width bars run from x 12 to 548 (12 + 536), and
        // the other panels stay inside that span.
        var c = HelpDiagramPrimitives.NewScreen();

        // Top bar: wordmark, PRO pill, membership status
        HelpDiagramPrimitives.AddBox(c, 12, 10, 536, 38, null, false, true);
        HelpDiagramPrimitives.AddLabel(c, 24, 20, "EVMEREN", 14d, bold: true);
        // PRO pill next to wordmark
        HelpDiagramPrimitives.AddPill(c, 122, 20, "PRO", raised: false);
        HelpDiagramPrimitives.AddLabel(c, 372, 21,
            T("Membership: ACTIVE"), 11d, bold: true, muted: true);
        // Marker numbers pair with the legend tuples given to Frame at the end. This marker sits
        // at the right end of the top bar, next to the membership status, and matches legend entry
        // 4.
        HelpDiagramPrimitives.AddMarker(c, 514, 14, 4);

        // Four plan tier cards in a row
        HelpDiagramPrimitives.AddBox(c, 12, 60, 128, 116, null, false, true);
        // The four cards are 128 wide and step 136 apart (12, 148, 284, 420), which leaves an
        // 8-unit gutter. The last card ends at 420 + 128 = 548, flush with the top bar.
        HelpDiagramPrimitives.AddBox(c, 148, 60, 128, 116, null, false, true);
        HelpDiagramPrimitives.AddBox(c, 284, 60, 128, 116, null, false, true);
        HelpDiagramPrimitives.AddBox(c, 420, 60, 128, 116, null, false, true);

        HelpDiagramPrimitives.AddLabel(c, 22, 68, T("1 MONTH"), 11d, bold: true);
        // Prices are not passed to T, so they show as written in every language. Only the tier
        // names above them are translated.
        HelpDiagramPrimitives.AddLabel(c, 22, 86, "$9.99", 13d, bold: true);
        HelpDiagramPrimitives.AddLabel(c, 158, 68, T("3 MONTHS"), 11d, bold: true);
        HelpDiagramPrimitives.AddLabel(c, 158, 86, "$24.99", 13d, bold: true);
        HelpDiagramPrimitives.AddLabel(c, 294, 68, T("12 MONTHS"), 11d, bold: true);
        HelpDiagramPrimitives.AddLabel(c, 294, 86, "$89.99", 13d, bold: true);
        HelpDiagramPrimitives.AddLabel(c, 430, 68, T("LIFETIME"), 11d, bold: true);
        HelpDiagramPrimitives.AddLabel(c, 430, 86, "$149.99", 13d, bold: true);

        // Each CHOOSE pill reuses its card's x plus 10, the same inset as the card labels, so it
        // lines up under the tier name and price.
        HelpDiagramPrimitives.AddPill(c, 22, 142, T("CHOOSE"), raised: true);
        HelpDiagramPrimitives.AddPill(c, 158, 142, T("CHOOSE"), raised: true);
        HelpDiagramPrimitives.AddPill(c, 294, 142, T("CHOOSE"), raised: true);
        HelpDiagramPrimitives.AddPill(c, 430, 142, T("CHOOSE"), raised: true);
        // Placed at x 118, just inside the first card's right edge at 140. This one marker stands
        // for all four tier cards in legend entry 1.
        HelpDiagramPrimitives.AddMarker(c, 118, 64, 1);

        // Perk list
        HelpDiagramPrimitives.AddBox(c, 12, 188, 392, 122);
        // The heading says 11 perks, but only four sample lines follow, at y 218 to 278 in 20-unit
        // steps inside the 122-high box.
        HelpDiagramPrimitives.AddLabel(c, 22, 196, T("ALL 11 PRO PERKS"), 11d, bold: true);
        HelpDiagramPrimitives.AddLabel(c, 26, 218, T("+ All sealed pages unlocked while subscribed"), 11d, muted: true);
        HelpDiagramPrimitives.AddLabel(c, 26, 238, T("+ 15% off CR purchases of cosmetics"), 11d, muted: true);
        HelpDiagramPrimitives.AddLabel(c, 26, 258, T("+ Buy-to-own any Pro page at the discount"), 11d, muted: true);
        HelpDiagramPrimitives.AddLabel(c, 26, 278, T("+ Pro Discord role + theme upgrade"), 11d, muted: true);
        HelpDiagramPrimitives.AddMarker(c, 382, 192, 2);

        // Buy-to-own callout panel
        HelpDiagramPrimitives.AddBox(c, 416, 188, 132, 122, null, false, true);
        HelpDiagramPrimitives.AddLabel(c, 426, 196, T("BUY TO OWN"), 11d, bold: true);
        HelpDiagramPrimitives.AddLabel(c, 426, 220, T("Own a page"), 10d, muted: true);
        HelpDiagramPrimitives.AddLabel(c, 426, 236, T("forever with CR"), 10d, muted: true);
        HelpDiagramPrimitives.AddPill(c, 426, 268, T("OWN PAGE"), raised: false);
        HelpDiagramPrimitives.AddMarker(c, 522, 192, 3);

        // Frame receives the legend as (number, text) tuples. When a marker is added, moved or
        // renumbered above, the matching tuple here must change with it, or the legend will
        // describe the wrong spot.
        return HelpDiagramPrimitives.Frame(
            T("EvmeRen Pro page"),
            c,
            (1, T("Plan tier cards (1 month / 3 months / 12 months / Lifetime)")),
            (2, T("The 11 Pro perks you get while subscribed")),
            (3, T("BUY TO OWN — keep a Pro page forever with CR (15% off)")),
            (4, T("Your current membership status (Active / Lapsed)")));
    }

    // ── GS Launcher ────────────────────────────────────────────────────────

    private static FrameworkElement BuildGsLauncherOverview()
    {
        var c = HelpDiagramPrimitives.NewScreen();

        // The four arms form a cross around the hub. Up and down share x 195, and left and right
        // share y 128, with a 150 by 64 box for each arm.
        HelpDiagramPrimitives.AddBox(c, 195, 14, 150, 64, T("Up arm game"), true, false);
        HelpDiagramPrimitives.AddBox(c, 195, 220, 150, 64, T("Down arm game"), true, false);
        HelpDiagramPrimitives.AddBox(c, 18, 128, 150, 64, T("Left arm game"), true, false);
        HelpDiagramPrimitives.AddBox(c, 392, 128, 150, 64, T("Right arm game"), true, false);

        // Center hub — launcher home
        HelpDiagramPrimitives.AddBox(c, 206, 120, 128, 80, null, false, true);
        // The hub box spans x 206 to 334 and y 120 to 200. These two labels, 20 units apart, and
        // the hint line at y 178 all fit inside it.
        HelpDiagramPrimitives.AddLabel(c, 220, 136,
            T("QUICK"), 13d, bold: true);
        HelpDiagramPrimitives.AddLabel(c, 220, 156,
            T("LAUNCH"), 13d, bold: true);

        HelpDiagramPrimitives.AddLabel(c, 218, 178, T("press to play"), 10d, muted: true);

        // Marker near center
        HelpDiagramPrimitives.AddMarker(c, 260, 100, 1);
        // Markers 2 to 5 each sit at an outer corner of their arm: up (330, 18), left (142, 110),
        // right (500, 110) and down (330, 220). Their order follows legend entries 2 to 5.
        HelpDiagramPrimitives.AddMarker(c, 330, 18, 2);
        HelpDiagramPrimitives.AddMarker(c, 142, 110, 3);
        HelpDiagramPrimitives.AddMarker(c, 500, 110, 4);
        HelpDiagramPrimitives.AddMarker(c, 330, 220, 5);

        // The legend order is hub, up, left, right, down. This follows the marker numbers, not the
        // order in which the arm boxes were drawn.
        return HelpDiagramPrimitives.Frame(
            T("Quick-launch cross"),
            c,
            (1, T("Center hub — the launcher's home / press to play")),
            (2, T("Up arm — pinned game slot")),
            (3, T("Left arm — pinned game slot")),
            (4, T("Right arm — pinned game slot")),
            (5, T("Down arm — pinned game slot")));
    }

    // ── Speedrun ───────────────────────────────────────────────────────────

    private static FrameworkElement BuildSpeedrunDashboardArmed()
    {
        var c = HelpDiagramPrimitives.NewScreen();

        // Header bar — Run in progress banner + REC chip
        HelpDiagramPrimitives.AddBox(c, 12, 10, 536, 34, highlight: true);
        // This header uses named highlight: true on AddBox, unlike the positional calls elsewhere.
        HelpDiagramPrimitives.AddLabel(c, 24, 18, T("SPEEDRUN — ARMED"), 12d, bold: true);
        // REC is not passed to T, so it reads the same in every language.
        HelpDiagramPrimitives.AddPill(c, 472, 16, "REC", raised: true);
        HelpDiagramPrimitives.AddMarker(c, 448, 12, 4);

        // Splits list (left column)
        HelpDiagramPrimitives.AddBox(c, 12, 56, 300, 196);
        HelpDiagramPrimitives.AddLabel(c, 22, 64, T("SPLITS"), 11d, bold: true);
        // Only the stage name is translated. The run of spaces and the time are added after
        // translation, so the time column lines up by spacing, and a translated name of a
        // different length will shift it.
        HelpDiagramPrimitives.AddLabel(c, 26, 90, T("Stage 1") + "            0:42.1", 11d, muted: true);
        HelpDiagramPrimitives.AddLabel(c, 26, 116, T("Stage 2") + "            1:31.5", 11d, muted: true);
        // The highlight box is drawn before the current-split label at y 143 so the text lies on
        // top of it. The box spans y 138 to 164, which fits between the Stage 2 and Stage 4 rows.
        HelpDiagramPrimitives.AddBox(c, 22, 138, 282, 26, highlight: true);
        HelpDiagramPrimitives.AddLabel(c, 28, 143,
            T("Stage 3  (current)") + " 2:08.9", 11d, bold: true);
        HelpDiagramPrimitives.AddLabel(c, 26, 176, T("Stage 4") + "            --:--.-", 11d, muted: true);
        HelpDiagramPrimitives.AddLabel(c, 26, 202, T("Stage 5") + "            --:--.-", 11d, muted: true);
        HelpDiagramPrimitives.AddMarker(c, 286, 60, 1);

        // Big timer panel
        HelpDiagramPrimitives.AddBox(c, 324, 56, 224, 96, null, false, true);
        // The large 26-point sample time matches the current split, 2:08.9, shown in the list.
        HelpDiagramPrimitives.AddLabel(c, 344, 78, "02:08.93", 26d, bold: true);
        HelpDiagramPrimitives.AddLabel(c, 344, 120, T("live run time"), 10d, muted: true);
        HelpDiagramPrimitives.AddMarker(c, 522, 60, 2);

        // Mini-panel — delta vs PB
        HelpDiagramPrimitives.AddBox(c, 324, 164, 224, 88);
        HelpDiagramPrimitives.AddLabel(c, 344, 174, T("DELTA vs PB"), 11d, bold: true);
        // The sign and number are drawn as written, and only the ahead/behind word goes through T.
        HelpDiagramPrimitives.AddLabel(c, 344, 198, "-3.41  " + T("(ahead)"), 16d, bold: true);
        HelpDiagramPrimitives.AddBar(c, 344, 232, 184, 0.62, useAccent: true);
        HelpDiagramPrimitives.AddMarker(c, 522, 168, 3);

        // Marker 1 is on the splits box, 2 on the timer, 3 on the delta panel and 4 beside REC,
        // which matches these four entries.
        return HelpDiagramPrimitives.Frame(
            T("Speedrun dashboard (armed)"),
            c,
            (1, T("Splits list — the current segment is highlighted")),
            (2, T("Big live timer — your running time")),
            (3, T("Delta vs PB — ahead / behind your personal best")),
            (4, T("REC indicator — the run is being recorded")));
    }

    // ── Friends page ───────────────────────────────────────────────────────

    private static FrameworkElement BuildFriendsPageOverview()
    {
        var c = HelpDiagramPrimitives.NewScreen();

        // Top bar
        HelpDiagramPrimitives.AddBox(c, 12, 10, 536, 32, highlight: true);
        HelpDiagramPrimitives.AddLabel(c, 24, 17, T("FRIENDS"), 12d, bold: true);
        // The pill starts at x 446, near the right end of the 536-wide bar, which ends at 548.
        HelpDiagramPrimitives.AddPill(c, 446, 14, T("ADD FRIEND"), raised: true);

        // Friends list (left)
        HelpDiagramPrimitives.AddBox(c, 12, 52, 220, 256);
        HelpDiagramPrimitives.AddLabel(c, 22, 60, T("YOUR FRIENDS"), 11d, bold: true);
        // Rows step 40 apart, which is a 32-high row plus an 8-unit gap. The fourth row at y 206
        // ends at 238, inside the list box that runs to 308. Away is drawn with online true, so it
        // gets the same green dot as Online.
        AddFriendRow(c, 22, 86, "Nova", T("Online"), true);
        AddFriendRow(c, 22, 126, "ButterCup", T("Away"), true);
        AddFriendRow(c, 22, 166, "Wolfen", T("Offline"), false);
        AddFriendRow(c, 22, 206, "SuperZoom", T("Online"), true);
        // Placed at x 2, left of the list box, aimed at the first row's presence dot, which
        // AddFriendRow puts at (32, 98).
        HelpDiagramPrimitives.AddMarker(c, 2, 92, 1);
        HelpDiagramPrimitives.AddMarker(c, 206, 56, 2);

        // Conversation pane (right)
        HelpDiagramPrimitives.AddBox(c, 244, 52, 304, 256);
        HelpDiagramPrimitives.AddLabel(c, 254, 60, "Nova — " + T("Online"), 11d, bold: true);
        // Incoming bubbles start at x 254, and the reply below starts at 360 to sit on the right
        // side of the pane. Each takes the opposite pair of flags.
        HelpDiagramPrimitives.AddBox(c, 254, 86, 180, 30, T("Hey, good run!"), true, false);
        HelpDiagramPrimitives.AddBox(c, 360, 124, 178, 30, T("Thanks! New PB."), false, true);
        HelpDiagramPrimitives.AddBox(c, 254, 162, 168, 30, T("Rematch tonight?"), true, false);
        HelpDiagramPrimitives.AddLabel(c, 360, 198, T("Delivered - Read"), 9d, muted: true);
        HelpDiagramPrimitives.AddMarker(c, 522, 56, 3);

        // Composer (bottom row of conv pane)
        HelpDiagramPrimitives.AddBox(c, 254, 268, 224, 30, T("Type a message..."), false, false);
        HelpDiagramPrimitives.AddPill(c, 486, 273, T("SEND"), raised: true);
        HelpDiagramPrimitives.AddMarker(c, 466, 264, 4);

        // Legend 1 names four presence states, but the rows above use only Online, Away and
        // Offline. AddFriendRow draws a dot in just two colours.
        return HelpDiagramPrimitives.Frame(
            T("Friends page"),
            c,
            (1, T("Presence dot — Online / Away / Invisible / Offline")),
            (2, T("Friends list — your social graph with live presence")),
            (3, T("Conversation pane — the open 1:1 thread with receipts")),
            (4, T("Composer — type and Send a direct message")));
    }

    /// <summary>
    /// Draws one 200 by 32 friend row, with its top-left corner at (x, y). The dot is green when
    /// online is true and grey when it is false, whatever the status text says.
    /// </summary>
    private static void AddFriendRow(Canvas c, double x, double y, string name, string status, bool online)
    {
        // The row box is added first, so the dot and labels added after it are drawn on top of it.
        HelpDiagramPrimitives.AddBox(c, x, y, 200, 32);

        // Presence dot
        var dot = new Ellipse
        {
            Width = 9,
            Height = 9,
            Fill = new SolidColorBrush(online
                ? Color.FromRgb(0, 200, 83)        // green
                : Color.FromRgb(90, 96, 90)),      // grey
        };
        // The 9-unit dot at y + 12 has its centre at y + 16.5, about the middle of the 32-high
        // row.
        Canvas.SetLeft(dot, x + 10);
        Canvas.SetTop(dot, y + 12);
        // The dot is added straight to the canvas with Canvas.SetLeft and SetTop, the only element
        // in this file not made through HelpDiagramPrimitives.
        c.Children.Add(dot);

        // Text starts at x + 28, past the dot's right edge at x + 19. The name sits at y + 4 and
        // the smaller status line at y + 18, so both fit in the 32-unit row.
        HelpDiagramPrimitives.AddLabel(c, x + 28, y + 4, name, 11d, bold: true);
        HelpDiagramPrimitives.AddLabel(c, x + 28, y + 18, status, 9d, muted: true);
    }

    // ── Overlay ────────────────────────────────────────────────────────────

    private static FrameworkElement BuildOverlayOpen()
    {
        var c = HelpDiagramPrimitives.NewScreen();

        // Top header bar
        HelpDiagramPrimitives.AddBox(c, 12, 10, 536, 34, highlight: true);
        HelpDiagramPrimitives.AddLabel(c, 22, 18, T("EVMEREN OVERLAY"), 12d, bold: true);
        // The three chips sit on the header's right side, from x 320. Marker 4 at x 296 points at
        // them as the restore chips in the legend.
        HelpDiagramPrimitives.AddPill(c, 320, 15, T("Daily"), raised: false);
        HelpDiagramPrimitives.AddPill(c, 372, 15, T("Activity"), raised: false);
        HelpDiagramPrimitives.AddPill(c, 444, 15, T("Fun Fact"), raised: false);
        HelpDiagramPrimitives.AddMarker(c, 296, 12, 4);

        // Stacked stat panels on the left
        HelpDiagramPrimitives.AddBox(c, 12, 56, 168, 252);
        HelpDiagramPrimitives.AddLabel(c, 22, 64, T("CAREER"), 11d, bold: true);
        // A plain x glyph after the CAREER heading, not translated. Marker 5 at (96, 58) points at
        // it as the per-panel hide control.
        HelpDiagramPrimitives.AddLabel(c, 86, 64, "x", 11d, muted: true);
        HelpDiagramPrimitives.AddLabel(c, 22, 90, T("Level 12"), 11d, muted: true);
        HelpDiagramPrimitives.AddBar(c, 22, 112, 146, 0.55, useAccent: false);
        HelpDiagramPrimitives.AddLabel(c, 22, 130, "4,000 CR", 11d, muted: true);
        HelpDiagramPrimitives.AddBox(c, 22, 154, 146, 64, T("Records panel"));
        HelpDiagramPrimitives.AddBox(c, 22, 226, 146, 70, T("Achievements panel"));
        // Marker 1 for the stat column is placed at (154, 60), inside the left box's right edge at
        // 180, directly below this block.
        HelpDiagramPrimitives.AddMarker(c, 96, 58, 5);

        // Game spotlight in the middle
        HelpDiagramPrimitives.AddMarker(c, 154, 60, 1);
        // The middle column starts at x 192 and the right one at 380. The three 252-high columns
        // have 12-unit gaps and end at 548.
        HelpDiagramPrimitives.AddBox(c, 192, 56, 176, 252, null, false, true);
        HelpDiagramPrimitives.AddLabel(c, 202, 64, T("NOW PLAYING"), 11d, bold: true);
        HelpDiagramPrimitives.AddBox(c, 202, 90, 156, 96, T("Game cover"));
        HelpDiagramPrimitives.AddLabel(c, 202, 196, T("Session") + " 0:42", 11d, muted: true);
        HelpDiagramPrimitives.AddPill(c, 202, 220, T("QUICK ACTIONS"), raised: true);
        HelpDiagramPrimitives.AddMarker(c, 342, 60, 2);

        // Friends panel on the right
        HelpDiagramPrimitives.AddBox(c, 380, 56, 168, 252);
        HelpDiagramPrimitives.AddLabel(c, 390, 64, T("FRIENDS"), 11d, bold: true);
        // The player name is added outside T, and only the status word is translated.
        HelpDiagramPrimitives.AddBox(c, 390, 90, 148, 28, "Nova  - " + T("Online"), true, false);
        HelpDiagramPrimitives.AddBox(c, 390, 124, 148, 28, "ButterCup - " + T("Away"));
        HelpDiagramPrimitives.AddBox(c, 390, 158, 148, 110, T("Conversation"));
        HelpDiagramPrimitives.AddPill(c, 390, 276, T("SEND"), raised: false);
        HelpDiagramPrimitives.AddMarker(c, 522, 60, 3);

        // The five entries match the markers on the stat column (1), spotlight (2), friends panel
        // (3), header chips (4) and the x glyph (5).
        return HelpDiagramPrimitives.Frame(
            T("In-game overlay (open)"),
            c,
            (1, T("Stacked stat panels — Career, Records, Achievements, etc.")),
            (2, T("Game spotlight — what you're playing now + quick actions")),
            (3, T("Friends panel — read and send messages without leaving the game")),
            (4, T("Restore chips — bring back panels you hid")),
            (5, T("Per-panel X — hide a panel to a restore chip")));
    }
}
