/*
 * Draws help-diagram copies of the Settings window and registers them with HelpDiagramRegistry
 * under "settings/..." keys, then hands the remaining keys to HelpDiagramsSettingsMore. NewShell
 * draws the shared frame: a sidebar listing every section name with one entry highlighted, plus a
 * titled content panel. BuildSection fills that panel with evenly spaced option rows, each with an
 * optional pill and numbered marker, and wraps the canvas in a frame with a legend. Row, R,
 * NewShell, BuildSection and the row geometry constants are internal so the companion class can
 * build sections on the same layout. Display strings are translated through T when each diagram is
 * built.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using EvmeRen.Helpers.Help;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Controls.Help.Diagrams;

/// <summary>
/// Diagrams for Settings, in the same style as every other section: an accurate replica of
/// the Settings window (what's on each page, and what a few of the items do).
/// </summary>
public static class HelpDiagramsSettings
{
    // Left sidebar entries, in order.
    private static readonly string[] Sections =
    {
        "Basics",       "Updates",     "Language",   "Keyboard",           "Theme",
        "Performance",  "Sounds",      "Toasts",     "Task Icon",          "Library",
        "Directories",  "Retro",       "Not a Game", "Overlay",            "Speedrun",
        "GS Focus",     "GS Launcher", "Connections", "Friends",           "Membership",
        "Pro Tips",     "Save Backups","Backup",     "Reset",              "Security",
        "About"
    };

    // Geometry. The diagram is 540 wide.
    private const double SideX = 8, SideY = 8, SideW = 150, SideH = 304;
    /// <summary>
    /// The content panel starts 12 to the right of the sidebar's right edge (8 + 150 = 158) and
    /// shares its top and height, so both boxes end at y = 312.
    /// </summary>
    private const double PanelX = 170, PanelW = 382;
    internal const double PanelY = SideY;
    /// <summary>
    /// Rows sit 12 inside the panel's left edge and end at 182 + 358 = 540, the stated diagram
    /// width. RowGap is both the pill's right inset and its top offset within a row.
    /// </summary>
    internal const double RowX = 182, RowW = 358, RowH = 40, RowGap = 10;
    /// <summary>
    /// Also serves as the row pitch, since RowH + RowGap = 40 + 10 = 50. Rows land at 50, 100, 150,
    /// 200 and 250, and a fifth ends at 290, inside the panel bottom at 312; a sixth would start at
    /// 300 and run past it.
    /// </summary>
    internal const double FirstRowY = 50;
    /// <summary>
    /// The 26 sidebar names start at 32 and step 10.6, so the last sits at 32 + 25 × 10.6 = 297 and
    /// ends near 307.6, just inside the sidebar bottom at 312. More names would need a smaller
    /// step.
    /// </summary>
    private const double EntryStep = 10.6;      // sidebar entry height
    private const double EntryFont = 8.5;       // sidebar entry font size
    private const double EntryTop = 32;         // sidebar starting y

    /// <summary>
    /// Each key is paired with a builder method group, so registering stores the methods and draws
    /// nothing yet.
    /// </summary>
    public static void RegisterAll()
    {
        HelpDiagramRegistry.Register("settings/overview",        BuildOverview);
        HelpDiagramRegistry.Register("settings/general",         BuildGeneral);
        HelpDiagramRegistry.Register("settings/privacy-security",BuildPrivacySecurity);
        HelpDiagramRegistry.Register("settings/library",         BuildLibrary);
        HelpDiagramRegistry.Register("settings/directories",     BuildDirectories);
        HelpDiagramRegistry.Register("settings/updates",         BuildUpdates);
        HelpDiagramRegistry.Register("settings/language",        BuildLanguage);
        // The rest live in HelpDiagramsSettingsMore.
        HelpDiagramsSettingsMore.RegisterMore();
    }

    /// <summary>
    /// Every translatable label passes through here. Strings passed without it, such as version
    /// numbers and language names, show as written in every language.
    /// </summary>
    private static string T(string text) => LocalizationManager.Tr(text);

    // ---- shared shell: sidebar (with one entry lit) + a panel title + rows ----------------
    internal struct Row
    {
        public string Label;        // text on the left
        /// <summary>
        /// BuildSection skips the pill both for null and for an empty string.
        /// </summary>
        public string? Pill;        // badge on the right (null = none)
        public bool PillAccent;     // green when true
        public int Marker;          // 1..n callout number drawn over the row's left edge (0 = none)
    }

    /// <summary>
    /// Accent defaults to true here, unlike the struct field's default of false, so a row made with
    /// R and no third argument gets a green pill.
    /// </summary>
    internal static Row R(string label, string? pill, bool pillAccent = true, int marker = 0) =>
        new() { Label = label, Pill = pill, PillAccent = pillAccent, Marker = marker };

    /// <summary>
    /// activeIndex is a position in the sidebar name list, for example 0 Basics, 4 Theme, 24
    /// Security and 25 About; a value outside 0 to 25 lights no entry. Callers add content from
    /// FirstRowY downward, below the title drawn 12 under the panel top.
    /// </summary>
    internal static Canvas NewShell(int activeIndex, string panelTitle)
    {
        Canvas canvas = HelpDiagramPrimitives.NewScreen();

        // Sidebar
        HelpDiagramPrimitives.AddBox(canvas, SideX, SideY, SideW, SideH, null, false, false);
        HelpDiagramPrimitives.AddLabel(canvas, SideX + 12, SideY + 8, T("SETTINGS"), 10, true, true);
        DrawSidebarEntries(canvas, activeIndex);

        // Content panel
        HelpDiagramPrimitives.AddBox(canvas, PanelX, PanelY, PanelW, SideH, null, false, false);
        HelpDiagramPrimitives.AddLabel(canvas, RowX, PanelY + 12, panelTitle, 13, true, false);
        return canvas;
    }

    private static void DrawSidebarEntries(Canvas c, int activeIndex)
    {
        double y = EntryTop;
        for (int i = 0; i < Sections.Length; i++)
        {
            bool active = i == activeIndex;
            if (active)
            {
                // The highlight starts 1.2 above its label and is EntryStep + 0.6 = 11.2 tall.
                // Only the one entry matching activeIndex gets it.
                HelpDiagramPrimitives.AddBox(c, SideX + 8, y - 1.2, SideW - 16, EntryStep + 0.6, null, true, false);
            }
            // The two style flags flip between the lit entry (true, false) and every other entry
            // (false, true).
            HelpDiagramPrimitives.AddLabel(c, SideX + 12, y, T(Sections[i]), EntryFont, active, !active);
            y += EntryStep;
        }
    }

    /// <summary>Builds one section diagram: the given rows on that section's panel.</summary>
    internal static FrameworkElement BuildSection(int activeIndex, string panelTitle, string frameTitle, IList<Row> rows, params (int marker, string text)[] legend)
    {
        // Rows are drawn in list order. panelTitle goes on the panel and frameTitle on the
        // surrounding frame; every caller here passes the same text for both.
        Canvas canvas = NewShell(activeIndex, panelTitle);
        double y = FirstRowY;
        foreach (Row row in rows)
        {
            HelpDiagramPrimitives.AddBox(canvas, RowX, y, RowW, RowH, row.Label, false, false);
            if (!string.IsNullOrEmpty(row.Pill))
            {
                // Width is estimated from character count, not measured text. "Delete" (6
                // characters) gives 8 + 6 × 6.2 = 45.2, which puts the pill at 540 − 45.2 − 10 =
                // 484.8. Most pill text is translated, so its length in the active language sets
                // the width.
                double pillW = 8 + row.Pill.Length * 6.2;
                HelpDiagramPrimitives.AddPill(canvas, RowX + RowW - pillW - RowGap, y + RowGap, row.Pill, row.PillAccent);
            }
            if (row.Marker > 0)
            {
                // The marker goes at x = 156, just left of the panel edge at 170, so it sits over
                // the row's left edge from outside instead of covering the label.
                HelpDiagramPrimitives.AddMarker(canvas, RowX - 26, y + RowGap, row.Marker);
            }
            y += FirstRowY;
        }
        // Legend pairs pass through unchanged; each legend number refers to the row marker with
        // the same number.
        return HelpDiagramPrimitives.Frame(frameTitle, canvas, legend);
    }

    // ---- The window overall: sidebar + panel + OK / Cancel --------------------------------
    private static FrameworkElement BuildOverview()
    {
        // Built by hand rather than through NewShell so it can add markers and a footer. Its
        // sidebar box passes true where NewShell passes false, and the panel holds one tall
        // placeholder box instead of rows.
        Canvas c = HelpDiagramPrimitives.NewScreen();
        HelpDiagramPrimitives.AddBox(c, SideX, SideY, SideW, SideH, null, true, false);
        HelpDiagramPrimitives.AddLabel(c, SideX + 12, SideY + 8, T("SETTINGS"), 10, true, true);
        DrawSidebarEntries(c, 0);
        // Marker 1 sits in the sidebar's top-right corner at x = 8 + 150 − 18 = 140.
        HelpDiagramPrimitives.AddMarker(c, SideX + SideW - 18, SideY + 4, 1);

        HelpDiagramPrimitives.AddBox(c, PanelX, PanelY, PanelW, SideH, null, false, false);
        HelpDiagramPrimitives.AddLabel(c, RowX, PanelY + 12, T("Section content"), 13, true, false);
        HelpDiagramPrimitives.AddBox(c, RowX, FirstRowY + 2, RowW, 120, T("The options for whichever section you click appear here."), false, false);
        HelpDiagramPrimitives.AddMarker(c, RowX - 26, FirstRowY + 52, 2);

        // OK / Cancel inside the content panel footer
        HelpDiagramPrimitives.AddPill(c, PanelX + PanelW - 64, PanelY + SideH - 30, T("OK"), true);
        // The buttons sit at y = 312 − 30 = 282, counted from the right: OK at 488, Cancel 62 to
        // its left at 426, and marker 3 left of Cancel at 402.
        HelpDiagramPrimitives.AddPill(c, PanelX + PanelW - 126, PanelY + SideH - 30, T("Cancel"), false);
        HelpDiagramPrimitives.AddMarker(c, PanelX + PanelW - 150, PanelY + SideH - 32, 3);

        return HelpDiagramPrimitives.Frame(T("The Settings window"), c,
            (1, T("Left sidebar - every settings section; click any to jump to it")),
            (2, T("Right content area - shows that section's options")),
            (3, T("OK / Cancel - some sections (Basics, Directories, Task Icon, background) only save on OK")));
    }

    // ---- Basics ---------------------------------------------------------------------------
    private static FrameworkElement BuildGeneral()
    {
        var rows = new List<Row>
        {
            R(T("Default Page on Launch"), T("Games"), true, 1),
            R(T("Do Not Ask Before Exiting"), T("OFF"), false, 2),
            R(T("Time Zone"), T("System"), false, 3),
        };
        return BuildSection(0, T("Basics"), T("Basics"), rows,
            (1, T("Which page EvmeRen opens to on startup")),
            (2, T("Skip the 'are you sure?' prompt when closing")),
            (3, T("Time zone used for activity, history, and charts")));
    }

    // ---- Privacy & Security ---------------------------------------------------------------
    private static FrameworkElement BuildPrivacySecurity()
    {
        var rows = new List<Row>
        {
            R(T("App-wide privacy mode (hide CR, GameScore, ID)"), T("OFF"), false, 1),
            R(T("Auto-privacy while a game is running"), T("OFF"), false),
            R(T("Hide Credits / GameScore / Level in top bar"), T("OFF"), false, 2),
            R(T("Your Devices - up to 3 signed-in machines"), T("Manage"), false, 3),
        };
        // Index 24 lights the "Security" sidebar entry, although the panel title reads
        // differently.
        return BuildSection(24, T("Privacy & Security"), T("Privacy & Security"), rows,
            (1, T("Hides your balances everywhere - great for streaming")),
            (2, T("Permanently hide items from the account bar")),
            (3, T("See and remove machines signed in to your account")));
    }

    // ---- Library --------------------------------------------------------------------------
    private static FrameworkElement BuildLibrary()
    {
        var rows = new List<Row>
        {
            R(T("Delete All Cover Art (re-downloads later)"), T("Delete"), false, 1),
            R(T("Delete All Games (full library wipe)"), T("Delete"), false, 2),
        };
        return BuildSection(9, T("Library"), T("Library"), rows,
            (1, T("Wipes only artwork; games stay and covers re-download")),
            (2, T("Removes every game - cannot be undone after confirm")));
    }

    // ---- Directories (the scanned folder list) --------------------------------------------
    private static FrameworkElement BuildDirectories()
    {
        var rows = new List<Row>
        {
            R(T("Scanned folder list (Steam / GOG / Epic roots)"), T("12 paths"), false, 1),
            R(T("Type or paste a folder path..."), T("Add +"), true, 2),
            R(T("Rescan drives for game folders"), T("Rescan"), true, 3),
            R(T("Remove selected folder"), T("Remove -"), false),
        };
        return BuildSection(10, T("Directories"), T("Directories"), rows,
            (1, T("Every folder EvmeRen scans for installed games. PlayStation games stay on your console, so none are found here.")),
            (2, T("Add a folder by typing a path or browsing")),
            (3, T("Auto-finds launcher install roots (merge-safe)")));
    }

    // ---- Updates --------------------------------------------------------------------------
    private static FrameworkElement BuildUpdates()
    {
        // The version text is passed without T, so it is not translated.
        var rows = new List<Row>
        {
            R(T("Current installed version"), "v1.2.3", false, 1),
            R(T("Check for Updates (asks the server)"), T("Check"), true, 2),
            R(T("Download and Install the new version"), T("Download"), true, 3),
            R(T("Skipped duplicate games (display only)"), T("List"), false),
        };
        return BuildSection(1, T("Updates"), T("Updates"), rows,
            (1, T("The version you are running right now")),
            (2, T("Asks the server whether a newer build exists")),
            (3, T("Downloads, then relaunches into the new version")));
    }

    // ---- Language -------------------------------------------------------------------------
    private static FrameworkElement BuildLanguage()
    {
        // The native language names and the short codes skip T so each stays in its own script.
        // Only the first row is accented, which matches the legend's green active chip.
        var rows = new List<Row>
        {
            R(T("English (active)"), "EN", true, 1),
            R("Español / Français / Deutsch", "ES", false, 2),
            R("日本語 / 한국어 / 中文", "JA", false),
            R(T("Switching applies instantly - no restart"), T("Instant"), false, 3),
        };
        return BuildSection(2, T("Language"), T("Language"), rows,
            (1, T("The active language chip is highlighted green")),
            (2, T("~39 languages, each shown in its own script")),
            (3, T("The language changes everywhere the moment you pick it")));
    }
}
