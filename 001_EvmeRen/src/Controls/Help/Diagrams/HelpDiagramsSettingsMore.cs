/*
 * Registers the remaining Settings help diagrams and builds them on the shared layout in
 * HelpDiagramsSettings. Most builders pass a row list and a numbered legend to
 * HelpDiagramsSettings.BuildSection. Theme and Membership instead call NewShell and place their
 * boxes, pills, markers and colour swatches directly, using the shared RowX, RowW, RowH and
 * FirstRowY so they line up with the standard sections. RegisterMore is called at the end of
 * HelpDiagramsSettings.RegisterAll, so the keys of both classes are registered in one pass.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using EvmeRen.Helpers.Help;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Controls.Help.Diagrams;

/// <summary>The remaining Settings sections (split out purely to keep files a manageable size).</summary>
public static class HelpDiagramsSettingsMore
{
    /// <summary>
    /// Twelve keys here plus the seven in RegisterAll cover 18 of the 26 sidebar sections; the
    /// other eight, such as Keyboard and Performance, have no diagram in these two classes.
    /// </summary>
    public static void RegisterMore()
    {
        HelpDiagramRegistry.Register("settings/connections", BuildConnections);
        HelpDiagramRegistry.Register("settings/friends", BuildFriends);
        HelpDiagramRegistry.Register("settings/overlay", BuildOverlay);
        HelpDiagramRegistry.Register("settings/speedrun", BuildSpeedrun);
        HelpDiagramRegistry.Register("settings/gs-launcher", BuildGsLauncher);
        HelpDiagramRegistry.Register("settings/theme", BuildTheme);
        HelpDiagramRegistry.Register("settings/sounds", BuildSounds);
        HelpDiagramRegistry.Register("settings/task-icon", BuildTaskIcon);
        HelpDiagramRegistry.Register("settings/membership", BuildMembership);
        HelpDiagramRegistry.Register("settings/backup", BuildBackup);
        HelpDiagramRegistry.Register("settings/reset", BuildReset);
        HelpDiagramRegistry.Register("settings/about", BuildAbout);
    }

    /// <summary>
    /// Same translation pass-through as HelpDiagramsSettings.T, repeated here because that one is
    /// private.
    /// </summary>
    private static string T(string t) => LocalizationManager.Tr(t);

    private static FrameworkElement BuildConnections()
    {
        // The third row takes R's defaults, a green pill and no marker, so the three legend
        // entries cover the other three rows.
        var rows = new List<HelpDiagramsSettings.Row>
        {
            HelpDiagramsSettings.R(T("Discord - linked account (avatar + handle)"), T("Connect"), true, 1),
            HelpDiagramsSettings.R(T("Enable Rich Presence (show current game)"), T("ON"), true, 2),
            HelpDiagramsSettings.R(T("Broadcast Completions to Discord"), T("ON")),
            HelpDiagramsSettings.R(T("PriceCharting API token"), T("Save"), true, 3),
        };
        // Index 17 lights the "Connections" sidebar entry.
        return HelpDiagramsSettings.BuildSection(17, T("Connections"), T("Connections"), rows,
            (1, T("Link or unlink your Discord account")),
            (2, T("Your Discord status shows what you're playing")),
            (3, T("Optional token for retro game price lookups")));
    }

    private static FrameworkElement BuildFriends()
    {
        // All four rows carry markers 1 to 4, one for each legend entry.
        var rows = new List<HelpDiagramsSettings.Row>
        {
            HelpDiagramsSettings.R(T("Default presence on launch"), T("Online"), true, 1),
            HelpDiagramsSettings.R(T("Who can send me friend requests"), T("Everyone"), true, 2),
            HelpDiagramsSettings.R(T("Show toast on new message / request"), T("ON"), true, 3),
            HelpDiagramsSettings.R(T("Read receipts & delivery indicators"), T("ON"), true, 4),
        };
        return HelpDiagramsSettings.BuildSection(18, T("Friends"), T("Friends"), rows,
            (1, T("The status you appear as each time the app starts")),
            (2, T("Enforced on the server - nobody can bypass it")),
            (3, T("Corner pop-ups for messages and requests")),
            (4, T("OFF genuinely stops the receipt being sent")));
    }

    private static FrameworkElement BuildOverlay()
    {
        // The shortcut pill skips T because key names stay the same in every language. Its 12
        // characters give a width of 8 + 12 × 6.2 = 82.4.
        var rows = new List<HelpDiagramsSettings.Row>
        {
            HelpDiagramsSettings.R(T("Enable overlay (master switch)"), T("ON"), true, 1),
            HelpDiagramsSettings.R(T("Panels: Timer, Records, Career, Friends..."), T("13 panels"), false, 2),
            HelpDiagramsSettings.R(T("Preferred corner"), T("Top-Left"), true, 3),
            HelpDiagramsSettings.R(T("Keyboard shortcut"), "Ctrl+Shift+G", false, 4),
        };
        return HelpDiagramsSettings.BuildSection(13, T("Overlay"), T("Overlay"), rows,
            (1, T("Turns the in-game overlay on or off entirely")),
            (2, T("Tick which info panels appear inside the overlay")),
            (3, T("Which screen corner the overlay sits in")),
            (4, T("The key combo to open and close it - rebindable")));
    }

    private static FrameworkElement BuildSpeedrun()
    {
        // "60 fps" is passed untranslated. The fourth row's marker 4 matches the fourth legend
        // line.
        var rows = new List<HelpDiagramsSettings.Row>
        {
            HelpDiagramsSettings.R(T("Show speedrun features (master)"), T("ON"), true, 1),
            HelpDiagramsSettings.R(T("Hotkeys: Split / Pause / Reset / Undo / Skip"), T("Rebind"), false, 2),
            HelpDiagramsSettings.R(T("Auto-record runs - engine, FPS, retention"), "60 fps", false, 3),
            HelpDiagramsSettings.R(T("speedrun.com / Twitch / YouTube / OBS"), T("Connect"), true, 4),
        };
        return HelpDiagramsSettings.BuildSection(14, T("Speedrun"), T("Speedrun"), rows,
            (1, T("Shows or hides all speedrun timers and buttons")),
            (2, T("Five rebindable timer keys")),
            (3, T("Record runs automatically and auto-clean old files")),
            (4, T("Link streaming and run-submission accounts")));
    }

    private static FrameworkElement BuildGsLauncher()
    {
        // The "Reset All Slots" row has no marker, so the legend stops at 3.
        var rows = new List<HelpDiagramsSettings.Row>
        {
            HelpDiagramsSettings.R(T("Enable GS Launcher (radial quick-launch)"), T("ON"), true, 1),
            HelpDiagramsSettings.R(T("Keyboard shortcut"), "Ctrl+Shift+L", false, 2),
            HelpDiagramsSettings.R(T("Slots: Up / Down / Left / Right games"), T("Change"), false, 3),
            HelpDiagramsSettings.R(T("Reset All Slots"), T("Reset"), false),
        };
        return HelpDiagramsSettings.BuildSection(16, T("GS Launcher"), T("GS Launcher"), rows,
            (1, T("Turns the radial quick-launcher on or off")),
            (2, T("The combo that summons the launch wheel")),
            (3, T("Assign a game .exe to each of the four directions")));
    }

    /// <summary>
    /// Built by hand because rows two and three need swatch strips, and BuildSection can only draw
    /// pills. Rows keep the standard pitch, landing at y = 50, 100, 150 and 200.
    /// </summary>
    private static FrameworkElement BuildTheme()
    {
        var c = HelpDiagramsSettings.NewShell(4, T("Theme"));
        double y = HelpDiagramsSettings.FirstRowY;
        HelpDiagramPrimitives.AddBox(c, HelpDiagramsSettings.RowX, y, HelpDiagramsSettings.RowW, HelpDiagramsSettings.RowH, T("Background: wallpaper image or solid color"), false, false);
        // Pill offsets here are fixed, not computed from text length: 540 − 78 = 462.
        HelpDiagramPrimitives.AddPill(c, HelpDiagramsSettings.RowX + HelpDiagramsSettings.RowW - 78, y + 10, T("Picker"), true);
        HelpDiagramPrimitives.AddMarker(c, HelpDiagramsSettings.RowX - 26, y + 10, 1);
        y += HelpDiagramsSettings.FirstRowY;
        HelpDiagramPrimitives.AddBox(c, HelpDiagramsSettings.RowX, y, HelpDiagramsSettings.RowW, HelpDiagramsSettings.RowH, T("Animated Background Color (aurora glow)"), false, false);
        // The strip starts at 540 − 120 = 420. Five 16-wide swatches 21 apart end at 420 + 4 × 21
        // + 16 = 520, 20 short of the row's right edge.
        DrawSwatchStrip(c, HelpDiagramsSettings.RowX + HelpDiagramsSettings.RowW - 120, y + 12);
        HelpDiagramPrimitives.AddMarker(c, HelpDiagramsSettings.RowX - 26, y + 10, 2);
        y += HelpDiagramsSettings.FirstRowY;
        HelpDiagramPrimitives.AddBox(c, HelpDiagramsSettings.RowX, y, HelpDiagramsSettings.RowW, HelpDiagramsSettings.RowH, T("Navbar Text / Mouseover / Background colors"), false, false);
        DrawSwatchStrip(c, HelpDiagramsSettings.RowX + HelpDiagramsSettings.RowW - 120, y + 12);
        HelpDiagramPrimitives.AddMarker(c, HelpDiagramsSettings.RowX - 26, y + 10, 3);
        y += HelpDiagramsSettings.FirstRowY;
        // The fourth row has a pill but no marker, and its pill text is not translated; the legend
        // has three entries.
        HelpDiagramPrimitives.AddBox(c, HelpDiagramsSettings.RowX, y, HelpDiagramsSettings.RowW, HelpDiagramsSettings.RowH, T("Loading screen background"), false, false);
        HelpDiagramPrimitives.AddPill(c, HelpDiagramsSettings.RowX + HelpDiagramsSettings.RowW - 70, y + 10, "GEAR", false);
        return HelpDiagramPrimitives.Frame(T("Theme"), c,
            (1, T("Pick a wallpaper image or a solid/gradient color background")),
            (2, T("Live swatch row - change the aurora glow color instantly")),
            (3, T("Three swatch rows recolor the top navigation bar")));
    }

    /// <summary>A row of small color swatches, drawn as a static strip.</summary>
    private static void DrawSwatchStrip(Canvas c, double x, double y)
    {
        // Five fixed colours, drawn the same in every strip; the strip does not reflect any saved
        // setting.
        var colors = new System.Windows.Media.Color[]
        {
            System.Windows.Media.Color.FromRgb(0, 200, 83), System.Windows.Media.Color.FromRgb(66, 165, 245),
            System.Windows.Media.Color.FromRgb(201, 168, 76), System.Windows.Media.Color.FromRgb(229, 115, 115),
            System.Windows.Media.Color.FromRgb(171, 71, 188),
        };
        double cx = x;
        foreach (var col in colors)
        {
            var brush = new System.Windows.Media.SolidColorBrush(col);
            // Freezing makes the brush read-only, so WPF does not track it for changes.
            brush.Freeze();
            // Each swatch is a 16 × 16 rounded Border with a thin, partly transparent white
            // outline.
            var dot = new Border { Width = 16, Height = 16, Background = brush, CornerRadius = new CornerRadius(3), BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(136, 255, 255, 255)), BorderThickness = new Thickness(0.8) };
            Canvas.SetLeft(dot, cx);
            Canvas.SetTop(dot, y);
            c.Children.Add(dot);
            // Each step is the 16-pixel swatch plus a 5-pixel gap.
            cx += 21;
        }
    }

    private static FrameworkElement BuildSounds()
    {
        // The volume pill "50" is untranslated, and the chimes row has no marker, which leaves
        // three legend entries.
        var rows = new List<HelpDiagramsSettings.Row>
        {
            HelpDiagramsSettings.R(T("Enable Sound Effects (master switch)"), T("ON"), true, 1),
            HelpDiagramsSettings.R(T("Navigation / popup / completion sounds"), T("Preview"), false, 2),
            HelpDiagramsSettings.R(T("New message & friend request chimes"), T("ON"), true),
            HelpDiagramsSettings.R(T("Volume slider (0-100) and Mute all"), "50", false, 3),
        };
        return HelpDiagramsSettings.BuildSection(6, T("Sounds"), T("Sounds"), rows,
            (1, T("Master on/off - silences everything when OFF")),
            (2, T("Pick a style; Preview auditions it before saving")),
            (3, T("Overall volume, plus a quick Ctrl+Shift+M mute")));
    }

    private static FrameworkElement BuildTaskIcon()
    {
        // Five rows is the most BuildSection fits: the last spans 250 to 290, inside the panel
        // bottom at 312.
        var rows = new List<HelpDiagramsSettings.Row>
        {
            HelpDiagramsSettings.R(T("Show tray icon"), T("ON"), true, 1),
            HelpDiagramsSettings.R(T("Launch with Windows"), T("ON"), true, 2),
            HelpDiagramsSettings.R(T("Minimize to tray on close (X button)"), T("OFF"), false, 3),
            HelpDiagramsSettings.R(T("Minimize button goes to tray"), T("OFF"), false),
            HelpDiagramsSettings.R(T("Start minimized to tray"), T("OFF"), false),
        };
        // Index 8 lights "Task Icon"; panel and frame share the longer title.
        return HelpDiagramsSettings.BuildSection(8, T("Task Icon (system tray)"), T("Task Icon (system tray)"), rows,
            (1, T("Show the EvmeRen icon near the Windows clock")),
            (2, T("Start EvmeRen automatically when Windows starts")),
            (3, T("Closing the window keeps it running in the tray")));
    }

    private static FrameworkElement BuildMembership()
    {
        // Built by hand so the status card can be taller and use a different box style (the last
        // flag passed as true).
        var c = HelpDiagramsSettings.NewShell(19, T("Membership (EvmeRen Pro)"));
        double y = HelpDiagramsSettings.FirstRowY;
        // The card is RowH + 8 = 48 tall, and its marker sits at y + 14 instead of y + 10 to
        // centre on the taller box.
        HelpDiagramPrimitives.AddBox(c, HelpDiagramsSettings.RowX, y, HelpDiagramsSettings.RowW, HelpDiagramsSettings.RowH + 8, T("EvmeRen Pro - Active, renews on 07/19/2026"), false, true);
        HelpDiagramPrimitives.AddMarker(c, HelpDiagramsSettings.RowX - 26, y + 14, 1);
        // Steps by 58 instead of 50 so the gap below the taller card stays 10; the next rows land
        // at 108 and 158.
        y += HelpDiagramsSettings.FirstRowY + 8;
        HelpDiagramPrimitives.AddBox(c, HelpDiagramsSettings.RowX, y, HelpDiagramsSettings.RowW, HelpDiagramsSettings.RowH, T("Manage subscription  /  Get Pro"), false, false);
        // The Manage pill sits at a fixed 540 − 80 = 460.
        HelpDiagramPrimitives.AddPill(c, HelpDiagramsSettings.RowX + HelpDiagramsSettings.RowW - 80, y + 10, T("Manage"), true);
        HelpDiagramPrimitives.AddMarker(c, HelpDiagramsSettings.RowX - 26, y + 10, 2);
        y += HelpDiagramsSettings.FirstRowY;
        HelpDiagramPrimitives.AddBox(c, HelpDiagramsSettings.RowX, y, HelpDiagramsSettings.RowW, HelpDiagramsSettings.RowH, T("Reads live from the server - updates if your status changes"), false, false);
        HelpDiagramPrimitives.AddMarker(c, HelpDiagramsSettings.RowX - 26, y + 10, 3);
        return HelpDiagramPrimitives.Frame(T("Membership (EvmeRen Pro)"), c,
            (1, T("Your live Pro status: Free, Founder, Active, or Canceled")),
            (2, T("Manage opens the Stripe portal; Get Pro opens the plans page")),
            (3, T("The panel refreshes live if your Pro state changes")));
    }

    private static FrameworkElement BuildBackup()
    {
        var rows = new List<HelpDiagramsSettings.Row>
        {
            HelpDiagramsSettings.R(T("Create Backup (encrypted .evmeren file)"), T("Create"), true, 1),
            HelpDiagramsSettings.R(T("Restore Backup (replaces data, restarts)"), T("Restore"), false, 2),
            HelpDiagramsSettings.R(T("Backup history - time, path, size, status"), T("List"), false, 3),
        };
        // Index 22 lights "Backup", not "Save Backups" at 21.
        return HelpDiagramsSettings.BuildSection(22, T("Backup"), T("Backup"), rows,
            (1, T("Saves your whole library + career to one file - no CR cost")),
            (2, T("Loads a backup, then restarts the app automatically")),
            (3, T("Every backup you've made; click an entry to restore it")));
    }

    private static FrameworkElement BuildReset()
    {
        var rows = new List<HelpDiagramsSettings.Row>
        {
            HelpDiagramsSettings.R(T("Reset to Factory Default (wipe everything)"), T("Reset"), false, 1),
            HelpDiagramsSettings.R(T("Reset settings only (keep games & history)"), T("Reset"), false, 2),
        };
        // Index 23 lights "Reset"; both rows use a non-accent pill.
        return HelpDiagramsSettings.BuildSection(23, T("Reset"), T("Reset"), rows,
            (1, T("Deletes all local data and restarts as fresh-installed")),
            (2, T("A lighter option - restores default settings only")));
    }

    private static FrameworkElement BuildAbout()
    {
        // The version pill is untranslated. The empty pill text on the second row makes
        // BuildSection skip its pill, so that row shows only its marker.
        var rows = new List<HelpDiagramsSettings.Row>
        {
            HelpDiagramsSettings.R(T("App logo, name, and installed version"), "v1.2.3", false, 1),
            HelpDiagramsSettings.R(T("What It Is + four-paragraph Origin Story"), "", false, 2),
            HelpDiagramsSettings.R(T("Official website link"), "productsite.example", true, 3),
        };
        // Index 25 is the last sidebar entry, "About".
        return HelpDiagramsSettings.BuildSection(25, T("About"), T("About"), rows,
            (1, T("Display-only - the version currently running")),
            (2, T("A description of the app and how it was made")),
            (3, T("Opens productsite.example in your browser")));
    }
}
