using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace EvmeRen.Models.Platform;

//
//   Centralised "things that are NOT a game" filter.
//
//   Anything that needs to decide "is this process / suggestion / backup a
//   *game* the user cares about" goes through here.
//
//   Layers checked, in order, by ShouldIgnore():
//
//     a) Path fragment match — wallpaper_engine, lossless
//        scaling, steamvr, git/cmd, etc., so a renamed binary
//        still gets caught                                      UtilityFolderFragments
//     b) Exact file name match (apps, utilities, launchers)    ExactNames
//     c) Our own process name                                   OwnProcessName
//     d) Substring match on the file stem                      SubstringPatterns
//
//   Further helpers:
//
//     - IsConsoleMediaApp / IsNonGameCategory — media / streaming apps and
//       store categories that label an install as an app rather than a game.
//     - IsNonGameUtility — Steam appid of a known non-game (431960 = Wallpaper
//       Engine), utility name tokens, or a utility install folder.
//     - IsNonGameContentType — DLC, soundtrack, demo and similar store types.
//     - IsNonGameByName — soundtrack, SDK, runtime and "Unreal Game" titles.
//     - IsNonGameByStoreId / IsNonGameBySignature — server-pushed and
//       user-marked blocklists.

public static class ProcessIgnoreList
{
    // -----------------------------------------------------------------------
    //   Console media / server apps. Microsoft Store, Xbox Live emulation,
    //   and PlayStation "Remote Play" clients all sit on the local app
    //   manifest with no real save story, so they'd otherwise flood the
    //   suggestion list and the auto-backup trigger. Lookups are
    //   case-insensitive and go through NormalizeAppName first.
    // -----------------------------------------------------------------------
    //
    //   Marketing punctuation — Microsoft Store sometimes labels apps with
    //   a registered-trademark superscript (`Plex®`). NormalizeAppName strips
    //   the glyph before lookup. Plus signs and ampersands are kept in the
    //   key (so "paramount+" and "paramountplus" stay distinct).
    //
    //   Add new entries by appending to the corresponding line — there is
    //   no auto-load from disk, the list is compiled in.

    private static readonly HashSet<string> ConsoleMediaAppNames = new(StringComparer.OrdinalIgnoreCase)
    {
        // Generic media shells
        "apple tv",
        "crackle - free movies and tv",
        "crackle",
        "disney+",
        "epix",
        "fandango at home",
        "headset companion",
        "hulu",
        "media player",
        "netflix",
        "paramount+",
        "plex",
        "pluto tv - free tv and movies",
        "pluto tv",
        "prime video",
        "spotify",
        "tubi: free movies & tv",
        "tubi",
        "youtube",
        "youtube tv",
        "amazon prime video",
        "amazon video",
        "hbo max",
        "max",
        "peacock",
        "peacock tv",
        "twitch",
        "crunchyroll",
        "funimation",
        "vudu",
        "redbox",
        "sling tv",
        "sling",
        "espn",
        "fubotv",
        "philo",
        "xumo",
        "dazn",
        "discovery+",
        "amc+",
        "shudder",
        "mubi",
        "starz",
        "showtime",
        "apple music",
        "deezer",
        "tidal",
        "soundcloud",
        "vevo",
        "bbc iplayer",
        "itv hub",
        "itvx",
        "all 4",
        "channel 4",
        "my5",
        "now tv",
        "britbox",
        "wwe network",
        "youtube vr",
        "littlstar",
        "kanopy",
        "hoopla",

        // PlayStation
        "playstation video",
        "playstation store",
        "playstation now",
        "playstation vue",
        "playstation plus",
        "ps plus",
        "playstation app",

        // Xbox / Microsoft utility apps
        "cinema",            // Movies & TV
        "media gallery",
        "web browser",
        "internet browser",
        "remote play",
        "ps remote play",
        "internet explorer",
        "microsoft edge",

        // Web-shell tiles that bundle a video player
        "smosh",
        "machinima",
        "gamespot",

        // Microsoft retail media apps and their older Zune branding
        "movies & tv and groove",
        "movies & tv",
        "groove music",
        "groove",
        "xbox video",
        "xbox music",
        "zune",
        "zune video",
        "zune marketplace",
        "video marketplace",
        "video kinect",
        "xbox smartglass",
        "smartglass",

        // Music streaming and internet radio
        "last.fm",
        "iheartradio",
        "slacker radio",
        "tunein",
        "tunein radio",
        "muzu tv",
        "dailymotion",
        "vimeo",
        "ustream",

        // Movie / TV streaming services
        "flixster",
        "cinemanow",
        "amazon instant video",
        "lovefilm",
        "blinkbox",
        "comedy central",
        "syfy",
        "fx now",
        "fox now",
        "univision",

        // News + sports tile apps that ship as Win32 MSIX packages
        "nbc news",
        "nbc sports live extra",
        "msnbc",
        "wall street journal live",
        "sky go",
        "sky sports",
        "sky news",
        "sky movies",
        "4od",
        "demand 5",
        "xfinity",
        "xfinity on demand",
        "verizon fios tv",
        "at&t u-verse",

        // Social / messaging surface apps
        "facebook",
        "twitter",

        // Microsoft cloud sync surface apps that get picked up as launchers
        "skydrive",
        "onedrive",
    };

    // Category-name segments that mean "this install is part of a media app,
    // not a game". Matching on segments rather than full ids keeps the
    // check working as stores ship new category ids.
    private static readonly HashSet<string> NonGameCategorySegments = new(StringComparer.OrdinalIgnoreCase)
    {
        "app",
        "apps",
        "application",
        "applications",
        "media",
        "video",
    };

    // Exact process file names (case-insensitive), compared against the file
    // name including its extension ("EpicGamesLauncher.exe").
    private static readonly HashSet<string> ExactNames = new(StringComparer.OrdinalIgnoreCase)
    {
        // Steam
        "steam.exe", "steamwebhelper.exe", "steamservice.exe", "steamerrorreporter.exe",

        // Epic / GOG
        "EpicGamesLauncher.exe", "EpicWebHelper.exe",
        "GalaxyClient.exe", "GalaxyClientService.exe", "GOG Galaxy.exe", "GalaxyCommunication.exe",

        // Python hosts
        "python.exe", "pythonw.exe",

        // Battle.net
        "Battle.net.exe", "Battle.net Helper.exe", "Agent.exe", "AgentHelper.exe",
        "BlizzardError.exe", "Blizzard Error.exe", "BlizzardBrowser.exe",

        // Riot
        "RiotClientServices.exe", "Riot Client.exe", "RiotClientCrashHandler.exe",
        "RiotClientUx.exe", "RiotClientUxRender.exe",
        "LeagueClient.exe", "LeagueClientUx.exe", "LeagueClientUxRender.exe",
        "LeagueCrashHandler64.exe", "vgc.exe", "vgtray.exe",

        // EA
        "Origin.exe", "OriginWebHelperService.exe", "EADesktop.exe",
        "EABackgroundService.exe", "EALauncher.exe",

        // Xbox / Game Bar
        "XboxPcApp.exe", "GameBar.exe", "GameBarFTServer.exe",

        // Crash reporters / redistributable installers
        "CrashReportClient.exe", "CrashReportClientEditor.exe", "crashpad_handler.exe",
        "dxsetup.exe", "vc_redist.x64.exe", "vc_redist.x86.exe",

        // Ourselves
        "EvmeRen.exe",

        // Git
        "git.exe", "git-bash.exe", "git-cmd.exe", "git-gui.exe", "gitk.exe", "git-lfs.exe",
        "mintty.exe",

        // Wallpaper Engine / Lossless Scaling
        "wallpaper32.exe", "wallpaper64.exe", "LosslessScaling.exe",

        // Game streaming / remote desktop
        "parsecd.exe", "pservice.exe", "Moonlight.exe", "sunshine.exe",
        "TeamViewer.exe", "TeamViewer_Service.exe", "AnyDesk.exe", "remoting_host.exe",
        "Rainway.exe",
    };

    // Substrings — checked on the file stem AFTER the exact match. These
    // catch helper patterns like "_setup" / "_installer" / crash handlers.
    private static readonly string[] SubstringPatterns =
    [
        "unitycrashhandler",  // Unity Player / editor child processes
        "crashhandler",       // .NET / Crashpad helpers
        "crashreport",        // Electron CrashReport64 / CrashReportClientEditor
        "vcredist",           // Visual C++ redistributable installer
        "setup",              // Setup.exe / *.Setup.exe / HardwareSetup.exe / ...
        "unins",              // unins000.exe / UnInstall.exe / Uninstaller.exe
        "gamingservices",     // Microsoft Gaming Services child / updater
        "redist",             // *_Redist.exe / Foo_Redist64.exe (UE4 games)
        "dotnet",             // dotnet.exe host process
        "directx",            // DirectX redistributable patch installers
        "prereq",             // Epic "Prereq.exe" framework package
        "touchup",            // Wallpaper Engine "Touchup.exe"
        "easyanticheat_setup",// Easy Anti-Cheat installer (NOT EasyAntiCheat.exe the runtime)
        "battleye_setup",     // BattlEye installer (NOT BEService.exe the runtime)
        "ableton",            // Ableton Live (and Ableton Live Suite)
        "cubase",             // Steinberg Cubase
        "adobe",              // AdobeUpdateManager / AdobeIPCBroker /
                              //  AdobeReader_Start_Page + the entire Adobe
                              //  CC suite that's almost never a game title.
    ];

    // Directory-path fragments. Matched against the (normalized) exe path if
    // one is available — kills renamed wallpaper engines etc.
    private static readonly string[] UtilityFolderFragments =
    [
        @"\wallpaper_engine\",
        @"\wallpaper engine\",
        @"\lossless scaling\",
        @"\steamvr\",
        @"\battle.net\agent\",
        @"\program files\git\",
        @"\program files (x86)\git\",
        @"\programs\git\",
        @"\git\cmd\",
        @"\git\bin\",
        @"\git\usr\",
        @"\git\mingw64\",
        @"\git\mingw32\",
        @"\nvidia corporation\",
    ];

    // Steam AppIds we know are NOT games. The exe is sometimes inside a
    // launcher_*.exe wrapper folder, so a bare filename check misses it; the
    // appid is the unambiguous signal.
    private static readonly HashSet<int> KnownNonGameSteamAppIds = new()
    {
        431960, // Wallpaper Engine — exe is in steamapps/common/wallpaper_engine/
    };

    // Title / company substrings (letters and digits only, lower case) that
    // mark a utility even when the store tags it as a game.
    private static readonly string[] UtilityNameTokens =
    [
        "wallpaperengine",
        "losslessscaling",
        "steamvr",
    ];

    /// <summary>
    /// Lazy, because reading MainModule can throw or be slow. Any failure, or a null module, falls
    /// back to "EvmeRen.exe".
    /// </summary>
    private static readonly Lazy<string> OwnProcessName = new(() =>
    {
        try { return Process.GetCurrentProcess().MainModule?.ModuleName ?? "EvmeRen.exe"; }
        catch { return "EvmeRen.exe"; }
    });

    private static readonly string[] KnownNonGameAppNames =
    [
        // Browsers
        "chrome.exe", "firefox.exe", "msedge.exe", "brave.exe", "opera.exe",
        "opera_gx.exe", "vivaldi.exe", "iexplore.exe", "chromium.exe",
        "waterfox.exe", "librewolf.exe",

        // Chat / VoIP / Messaging
        "Discord.exe", "DiscordPTB.exe", "DiscordCanary.exe",
        "Slack.exe", "Teams.exe", "ms-teams.exe", "Zoom.exe", "Skype.exe",
        "Telegram.exe", "WhatsApp.exe", "Signal.exe", "Element.exe",
        "TeamSpeak3.exe", "ts3client_win64.exe", "Mumble.exe",
        "thunderbird.exe", "HexChat.exe", "Guilded.exe",

        // Media players / music
        "Spotify.exe", "iTunes.exe", "vlc.exe", "foobar2000.exe",
        "wmplayer.exe", "MusicBee.exe", "aimp.exe", "winamp.exe",
        "PotPlayerMini64.exe", "PotPlayer64.exe",
        "mpc-hc64.exe", "mpc-be64.exe",
        "Kodi.exe", "TIDAL.exe", "Deezer.exe",

        // Office / productivity
        "WINWORD.EXE", "EXCEL.EXE", "POWERPNT.EXE", "ONENOTE.EXE",
        "MSACCESS.EXE", "OUTLOOK.EXE", "MSPUB.EXE",
        "soffice.exe", "soffice.bin", "Notion.exe", "Obsidian.exe",
        "Evernote.exe", "Acrobat.exe", "AcroRd32.exe",
        "SumatraPDF.exe", "FoxitPDFReader.exe",

        // Code editors / dev tools
        "Code.exe", "devenv.exe", "rider64.exe", "idea64.exe",
        "pycharm64.exe", "webstorm64.exe", "clion64.exe",
        "goland64.exe", "phpstorm64.exe", "datagrip64.exe", "studio64.exe",
        "sublime_text.exe", "notepad++.exe",
        "GitHubDesktop.exe", "gitkraken.exe", "SourceTree.exe",
        "Postman.exe", "dbeaver.exe", "WindowsTerminal.exe",

        // Creative / editing
        "Photoshop.exe", "Illustrator.exe", "AfterFX.exe",
        "Lightroom.exe", "InDesign.exe", "Audition.exe",
        "gimp.exe", "krita.exe", "inkscape.exe", "blender.exe",

        // Streaming / capture
        "obs64.exe", "obs32.exe", "Streamlabs OBS.exe",
        "audacity.exe", "HandBrake.exe", "ShareX.exe", "Greenshot.exe",
        "Snagit32.exe",

        // Archive managers
        "7zFM.exe", "WinRAR.exe", "Bandizip.exe", "PeaZip.exe",

        // System tools
        "Everything.exe", "WinDirStat.exe", "ProcessHacker.exe",
        "SystemInformer.exe", "procexp64.exe",
        "CrystalDiskInfo.exe", "HWiNFO64.exe", "GPU-Z.exe", "CPU-Z.exe",
        "MSIAfterburner.exe", "RTSS.exe",
        "Rufus.exe", "CCleaner64.exe",
        "Rainmeter.exe", "PowerToys.exe", "KeePassXC.exe", "Bitwarden.exe",
        "1Password.exe",

        // Network / VPN / file sync tools
        "Wireshark.exe", "Dropbox.exe", "OneDrive.exe", "GoogleDriveFS.exe",
        "MEGAsync.exe", "pCloud.exe", "Nextcloud.exe",

        // Game platform launchers themselves (not the games they launch)
        "ValdemexConnect.exe", "Valdemex Connect.exe", "upc.exe", "RenvitoWebCore.exe",
        "RiotClientServices.exe", "RiotClientUx.exe", "RiotClientUxRender.exe",
        "RemotePlay.exe", "Battle.net Launcher.exe",
        "Rockstar Games Launcher.exe", "RockstarService.exe", "SocialClubHelper.exe",
        "Bethesda.net_Launcher.exe", "itch.exe", "Amazon Games.exe",
        "Amazon Games UI.exe",

        // Launcher frontends, vendor utilities and overlays
        "Playnite.DesktopApp.exe", "Playnite.FullscreenApp.exe",
        "GOG Galaxy Notifications Renderer.exe",
        "NVIDIA GeForce Experience.exe", "NVIDIA app.exe", "nvcontainer.exe",
        "RadeonSoftware.exe", "AMD Software.exe",
        "RazerCortex.exe", "RazerCortexWidget.exe", "Razer Synapse 3.exe",
        "RazerAppEngine.exe",
        "lghub.exe", "Logitech G HUB.exe",
        "iCUE.exe", "SteelSeries GG.exe",
        "Overwolf.exe", "OverwolfBrowser.exe",
        "MSI Center.exe", "Medal.exe",
        "EasyAntiCheat.exe", "BEService.exe", "vgtray.exe", "vgc.exe",

        // VPN / networking clients
        "NordVPN.exe", "openvpn-nordvpn.exe", "ProtonVPN.exe",
        "ProtonVPNService.exe", "ExpressVPN.exe", "Surfshark.exe",
        "Windscribe.exe", "Mullvad VPN.exe", "TunnelBear.exe",
        "pia-client.exe", "openvpn-gui.exe", "wireguard.exe",
        "Cloudflare WARP.exe", "hamachi-2-ui.exe", "RvControlPanel.exe",
        "zerotier_desktop_ui.exe",

        // Security suites
        "Malwarebytes.exe", "mbam.exe", "mbamtray.exe",
        "AvastUI.exe", "AvastSvc.exe", "AVGUI.exe", "AVGSvc.exe",
        "bdagent.exe", "Bitdefender.exe",
        "Norton.exe", "NortonSecurity.exe",
        "McUICnt.exe", "mcshield.exe",
        "avp.exe", "avpui.exe", "egui.exe", "ekrn.exe", "Avira.Systray.exe",
        "GlassWire.exe",

        // Download / torrent managers
        "qbittorrent.exe", "uTorrent.exe", "BitTorrent.exe",
        "deluge.exe", "deluge-gtk.exe", "transmission-qt.exe",
        "tixati.exe", "Azureus.exe",
        "JDownloader2.exe", "JDownloader.exe", "IDMan.exe", "fdm.exe",

        // Virtualization
        "VirtualBox.exe", "VirtualBoxVM.exe", "vmware.exe", "vmware-vmx.exe",
        "vmplayer.exe", "vmconnect.exe", "SandMan.exe", "SbieCtrl.exe",

        // Password managers
        "KeePass.exe", "LastPass.exe",
        "Dashlane.exe", "NordPass.exe", "Enpass.exe", "RoboForm.exe",

        // Peripheral / lighting software
        "ArmouryCrate.exe", "ArmouryCrate.UserSessionHelper.exe",
        "NZXT CAM.exe", "StreamDeck.exe", "WaveLink.exe", "NGenuity.exe",
        "OpenRGB.exe", "SignalRgb.exe", "SignalRgbLauncher.exe",
        "Corsair.Service.exe", "MasterPlus.exe", "RGBFusion.exe",
        "LightingService.exe", "wootility.exe", "Glorious CORE.exe",
        "LogiOptionsPlus.exe", "LCore.exe", "NVIDIA Broadcast.exe",
        "NVIDIA Broadcast UI.exe", "reWASD.exe", "reWASDService.exe",
        "reWASDEngine.exe", "DS4Windows.exe", "x360ce.exe", "x360ce_x64.exe",
        "voicemeeter.exe", "voicemeeter8.exe", "voicemeeter8x64.exe",
        "voicemeeterpro.exe", "EarTrumpet.exe", "krisp.exe",

        // Audio production
        "FL64.exe", "reaper.exe", "Studio One.exe", "Bitwig Studio.exe",
        "ProTools.exe", "Cakewalk.exe", "rekordbox.exe",
        "Traktor.exe", "Serato DJ Pro.exe",

        // More media players / library tools
        "Plex.exe", "PlexMediaServer.exe", "Plex Media Player.exe",
        "Amazon Music.exe", "QuickTimePlayer.exe",
        "GOM.exe", "KMPlayer.exe", "KMPlayer64.exe", "smplayer.exe",
        "mpv.exe", "clementine.exe", "audacious.exe",
        "Netflix.exe", "Jellyfin Media Player.exe",

        // More chat / communication apps
        "Viber.exe", "WeChat.exe", "KakaoTalk.exe",
        "Ventrilo.exe", "pidgin.exe", "trillian.exe", "Threema.exe",
        "Ferdium.exe", "Rambox.exe", "jitsi.exe",
        "CiscoCollabHost.exe", "webexmta.exe",

        // More office / productivity
        "wps.exe", "wpp.exe", "Scrivener.exe", "Trello.exe", "Todoist.exe",
        "Joplin.exe", "Logseq.exe", "zotero.exe", "Mendeley Desktop.exe",
        "Grammarly.exe", "calibre.exe", "Kindle.exe",
        "NitroPDF.exe", "PDFXEdit.exe", "anki.exe",
        "ClickUp.exe", "Miro.exe",

        // More dev tools / IDEs
        "Cursor.exe", "netbeans64.exe", "Unity Hub.exe",
        "UnrealEditor.exe", "UE4Editor.exe", "Docker Desktop.exe",
        "putty.exe", "WinSCP.exe", "filezilla.exe", "MobaXterm.exe",
        "gvim.exe", "emacs.exe",
        "rstudio.exe", "MATLAB.exe", "MySQLWorkbench.exe", "pgAdmin4.exe",
        "heidisql.exe", "Insomnia.exe",

        // More creative / media tools
        "Adobe Premiere Pro.exe", "Adobe Media Encoder.exe", "Figma.exe",
        "Resolve.exe", "CamtasiaStudio.exe", "Camtasia.exe",
        "bandicam.exe", "fraps.exe", "XSplit.Core.exe", "XSplit.Broadcaster.exe",
        "CLIPStudioPaint.exe", "paintdotnet.exe", "ZBrush.exe", "maya.exe",
        "3dsmax.exe", "SketchUp.exe", "acad.exe",
        "shotcut.exe",
        "kdenlive.exe", "Lightshot.exe", "picpick.exe", "flameshot.exe",
        "Filmora.exe",

        // More system utilities
        "winzip64.exe", "winzip32.exe", "TreeSizeFree.exe",
        "aida64.exe", "CoreTemp.exe", "HWMonitor.exe", "LibreHardwareMonitor.exe",
        "FanControl.exe", "AutoHotkey.exe", "AutoHotkeyU64.exe", "AutoHotkey64.exe",
        "DisplayFusion.exe", "TeraCopy.exe", "Ditto.exe", "Flow.Launcher.exe",
        "livelywpf.exe", "RevoUninstaller.exe", "BCUninstaller.exe", "balenaEtcher.exe",

        // More cloud / sync / download
        "iCloud.exe", "iCloudServices.exe", "Resilio Sync.exe",
        "syncthing.exe", "Proton Drive.exe",

        // More game launchers / platforms
        "Humble App.exe", "Paradox Launcher.exe", "wgc.exe",
        "wegame.exe", "Garena.exe", "CurseForge.exe",
        "ModOrganizer.exe", "r2modman.exe", "Wabbajack.exe", "LOOT.exe",
        "NexusClient.exe", "Twitch.exe", "Ledger Live.exe", "Binance.exe",
        "TradingView.exe",

        // AI assistants and local inference desktops
        "ChatGPT.exe", "Claude.exe", "Copilot.exe", "ollama.exe",
        "ollama app.exe", "LM Studio.exe", "GPT4All.exe", "Perplexity.exe",
        "Upscayl.exe",

        // Remote access / support
        "rustdesk.exe", "Splashtop.exe", "SRService.exe", "strwinclt.exe",
        "vncviewer.exe", "vncserver.exe", "winvnc.exe", "tvnserver.exe",
        "tvnviewer.exe", "nxplayer.exe", "nxservice64.exe",
        "LogMeIn.exe", "dwagent.exe", "Radmin.exe", "RServer3.exe",

        // More 3D / CAD
        "Cinema 4D.exe", "houdini.exe", "houdinifx.exe", "Rhino.exe",
        "Fusion360.exe", "SLDWORKS.exe", "Revit.exe", "Inventor.exe",
        "FreeCAD.exe", "kicad.exe", "pcbnew.exe", "eeschema.exe", "modo.exe",
        "MarvelousDesigner.exe", "toolbag.exe", "Substance Painter.exe",

        // Database / data tools
        "Ssms.exe", "azuredatastudio.exe", "TablePlus.exe", "navicat.exe",
        "sqldeveloper.exe", "RedisInsight.exe", "Studio 3T.exe", "Robo 3T.exe",

        // Disc burning / imaging
        "ImgBurn.exe", "DTLite.exe", "PowerISO.exe", "UltraISO.exe",
        "cdbxpp.exe", "NeroBurningRom.exe", "NeroStart.exe", "Alcohol.exe",

        // Backup / recovery
        "TrueImage.exe", "TrueImageHome.exe", "Backupper.exe",
        "partitionwizard.exe", "Recuva.exe", "Recuva64.exe",
        "Duplicati.GUI.TrayIcon.exe", "FreeFileSync.exe", "SyncBackFree.exe",

        // Image viewers
        "i_view64.exe", "i_view32.exe", "xnview.exe", "xnviewmp.exe",
        "FSViewer.exe", "FSCapture.exe", "ACDSee.exe", "ImageGlass.exe",
        "nomacs.exe", "honeyview.exe", "Honeyview32.exe", "digikam.exe",

        // Home media servers
        "Sonarr.exe", "Radarr.exe", "Lidarr.exe", "Prowlarr.exe",
        "EmbyServer.exe", "SABnzbd.exe", "nzbget.exe", "Tautulli.exe",

        // More email / communication
        "Mailbird.exe", "MailClient.exe", "Mailspring.exe", "postbox.exe",
        "Zoiper.exe", "Zoiper5.exe", "microsip.exe", "3CXDesktopApp.exe",
        "3CXPhone.exe", "Bria.exe", "linphone.exe",

        // VPN clients not already ignored (local manifest / desktop apps)
        "tailscale-ipn.exe", "Tailscale.exe", "Proxifier.exe",
        "Clash for Windows.exe", "clash-verge.exe", "v2rayN.exe",
        "Shadowsocks.exe",

        // Tunnel / development services
        "ngrok.exe", "cloudflared.exe",

        // Accounting / finance
        "QBW.exe", "QBW32.exe", "QuickBooks.exe", "Quicken.exe",
        "gnucash.exe", "TurboTax.exe", "YNAB.exe",

        // Window managers / productivity utilities
        "Fences.exe", "Start11.exe", "TranslucentTB.exe", "Listary.exe",
        "QuickLook.exe", "Wox.exe", "RocketDock.exe", "Asana.exe",
        "Basecamp.exe",

        // Design / UI
        "Adobe XD.exe", "Balsamiq Wireframes.exe", "Lunacy.exe",

        // Mod / overlay helpers
        "WeMod.exe", // Game trainer / mod manager — the game itself is separate
        "BorderlessGaming.exe", "Magpie.exe", "HidHideClient.exe",

        // Launchbox / home-theater frontends
        "LaunchBox.exe", "BigBox.exe",

        // Network / remote
        "Cyberduck.exe", "advanced_ip_scanner.exe", "ipscan.exe",
        "zenmap.exe", "Termius.exe", "SecureCRT.exe", "BvSsh.exe",
        "winbox.exe", "winbox64.exe", "g2mstart.exe", "g2mcomm.exe",
        "BlueJeans.exe", "RingCentral.exe",

        // Streaming consumer apps (media — see also ConsoleMediaAppNames)
        "TikTok.exe", "Snapchat.exe", "Disney+.exe", "Hulu.exe",
        "Crunchyroll.exe", "Qobuz.exe", "Plexamp.exe",

        // Notepad alternatives
        "Typora.exe", "MarkText.exe", "Zettlr.exe", "Standard Notes.exe",
        "Simplenote.exe", "focuswriter.exe",

        // E-reader
        "YACReader.exe", "DigitalEditions.exe",

        // Streaming toolkit / overlay
        "MixItUp.exe", "Streamer.bot.exe", "Firebot.exe",
        "Streamlabs Chatbot.exe", "AnkhBot.exe", "Botisimo.exe", "DeepBot.exe",
        "SAMMI.exe", "SAMMI Core.exe", "Chatterino.exe", "TouchPortal.exe",
        "Lumia Stream.exe", "Twitch Studio.exe", "PRISMLiveStudio.exe",
        "vMix.exe", "vMix64.exe", "CrowdControl.exe", "Wirecast.exe",
        "ManyCam.exe", "SplitCam.exe", "XSplit VCam.exe", "Snap Camera.exe",
        "LogiCapture.exe", "Loupedeck.exe", "Loupedeck2.exe", "Deckboard.exe",

        // Face-tracking / VTuber
        "VTube Studio.exe", "VSeeFace.exe", "Animaze.exe", "Warudo.exe",
        "VNyan.exe", "3tene.exe", "FaceRig.exe", "Live2D Cubism.exe",
        "VRoidStudio.exe",

        // Voice changers / soundboards
        "Voicemod.exe", "VoicemodDesktop.exe", "MorphVOX.exe",
        "MorphVOXPro.exe", "ClownfishVoiceChanger.exe", "Soundpad.exe",
        "Resanance.exe",

        // Video editing mobile / desktop
        "CapCut.exe", "Canva.exe", "Descript.exe", "Clipchamp.exe",
        "openshot-qt.exe", "Lightworks.exe", "Outplayed.exe",

        // Screenshot / screen recording
        "Gyazo.exe", "GyazoMenu.exe", "ScreenToGif.exe", "LICEcap.exe",

        // Stream extras
        "StreamAvatars.exe", "Pretzel.exe", "Pretzel Rocks.exe",

        // Microsoft Office adjacent / Windows shell apps
        "VISIO.EXE", "WINPROJ.EXE", "PBIDesktop.exe", "Microsoft.Photos.exe",
        "Todos.exe", "Microsoft Whiteboard.exe", "PhoneExperienceHost.exe",
        "WinStore.App.exe", "olk.exe", "XboxIdp.exe", "XboxInsiderHub.exe",

        // Adobe extras (creative suites are in the same bucket as above)
        "Animate.exe", "Dreamweaver.exe", "acrodist.exe", "PhotoshopElementsEditor.exe",
        "InCopy.exe",

        // Cloud gaming
        "GeForceNOW.exe",

        // Benchmarks / diagnostics
        "3DMark.exe", "Cinebench.exe", "FurMark.exe", "PCMark10.exe",
        "Superposition.exe", "novabench.exe", "PresentMon.exe",
        "CapFrameX.exe", "FrameView.exe", "LatencyMon.exe",

        // Input remapping
        "JoyToKey.exe", "antimicrox.exe", "Xpadder.exe", "NucleusCoop.exe",

        // ROM tooling that slips past detection
        "Steam ROM Manager.exe",

        // Activity / time tracking
        "SKIF.exe", "GlyphClient.exe", "TogglDesktop.exe",
        "RescueTime.exe", "Clockify.exe", "ManicTimeClient.exe",

        // Misc utilities
        "Cold Turkey Blocker.exe", "draw.io.exe", "yed.exe", "pdfsam.exe",
        "EndNote.exe", "DesktopEditors.exe",
    ];

    /// <summary>
    /// Runs after every static field initializer above, so ExactNames already exists here. Names
    /// present in both lists, such as RiotClientServices.exe, are simply ignored by the HashSet.
    /// After this, ShouldIgnore's exact-name check covers both lists.
    /// </summary>
    static ProcessIgnoreList()
    {
        foreach (var name in KnownNonGameAppNames)
            ExactNames.Add(name);
    }

    /// <summary>
    /// True when the store category marks the install as a media / app entry,
    /// or the normalised name is a known console media / streaming app.
    /// </summary>
    public static bool IsConsoleMediaApp(string? name, string? storeCategory = null)
    {
        if (IsNonGameCategory(storeCategory)) return true;
        // The category is checked before the name, so a media category wins even when the name is
        // blank.
        var normalized = NormalizeAppName(name);
        if (normalized.Length == 0) return false;
        // Exact set lookup on the normalised name, not a substring search. "netflix" matches, but
        // "netflix kids" does not.
        return ConsoleMediaAppNames.Contains(normalized);
    }

    /// <summary>
    /// Category-id sniff. The category id is split on '_', '-', '.', ' ' and
    /// '/' and each segment is matched against NonGameCategorySegments, so a
    /// new category id that introduces a media app keeps working without
    /// code change.
    /// </summary>
    public static bool IsNonGameCategory(string? storeCategory)
    {
        if (string.IsNullOrWhiteSpace(storeCategory)) return false;
        // Example: "Apps_Media" splits into "Apps" and "Media", and both hit. "com.example.video"
        // hits on "video". Empty segments from doubled separators are dropped.
        var segments = storeCategory.Split(
            ['_', '-', '.', ' ', '/'],
            StringSplitOptions.RemoveEmptyEntries);
        foreach (var seg in segments)
        {
            // Segments are compared whole and case-insensitively, so "application" matches but
            // "applicationx" does not.
            if (NonGameCategorySegments.Contains(seg.Trim())) return true;
        }
        return false;
    }

    /// <summary>
    /// Drops the registered-trademark / trademark / copyright glyphs Microsoft
    /// Store sometimes appends to marketing names (`Plex®`, `Disney+™`),
    /// lower-cases the rest, collapses runs of whitespace to a single space
    /// and trims the ends. Returns an empty string for null or blank input.
    /// </summary>
    public static string NormalizeAppName(string? name)
    {
        // Null, empty and whitespace-only input all return an empty string, which callers treat as
        // "no name".
        if (string.IsNullOrWhiteSpace(name)) return string.Empty;
        var sb = new StringBuilder(name.Length);
        var sawGlyph = false;
        foreach (var ch in name)
        {
            // Trademark glyphs are dropped anywhere in the string, so "Disney+™" becomes
            // "disney+".
            if (ch is '®' or '™' or '©') continue;
            // Track whether we've already appended a space so a run of
            // whitespace in the source is only emitted once.
            if (char.IsWhiteSpace(ch))
            {
                // sawGlyph is true right after a space is emitted. Leading whitespace and repeated
                // whitespace are therefore skipped. Example: "Plex ® TV" gives "plex " after the
                // glyph is skipped, then the second space is ignored, producing "plex tv".
                if (sb.Length == 0 || sawGlyph) continue;
                sb.Append(' ');
                sawGlyph = true;
                continue;
            }
            sb.Append(char.ToLowerInvariant(ch));
            sawGlyph = false;
        }
        // Only a trailing space can remain here, since leading ones were never appended.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Single-string central check, suitable for either a process filename
    /// (e.g. "EpicGamesLauncher.exe") or an exe path. Returns true for blank
    /// input, a utility install folder, an exact known name, our own process,
    /// or a stem containing one of the substring patterns.
    /// </summary>
    public static bool ShouldIgnore(string exePathOrName)
    {
        // Blank input counts as ignore, so an unknown process is never offered as a game.
        if (string.IsNullOrWhiteSpace(exePathOrName)) return true;

        // Path-fragment match runs on the full path before we collapse to a
        // name. Wallpaper Engine / SteamVR / Git live under known parent
        // folders even when their exe basename is something neutral.
        if (PathContainsUtilityFolder(exePathOrName)) return true;

        string fileName;
        try { fileName = Path.GetFileName(exePathOrName); }
        catch { fileName = exePathOrName; }
        // GetFileName returns an empty string for a path ending in a separator, and may throw on
        // some inputs. In both cases the raw input is used as the name.
        if (string.IsNullOrEmpty(fileName)) fileName = exePathOrName;

        // Exact basename match (case-insensitive).
        if (ExactNames.Contains(fileName)) return true;

        // Never treat our own process as a game.
        if (string.Equals(fileName, OwnProcessName.Value, StringComparison.OrdinalIgnoreCase)) return true;

        // Stem for substring matching ("unins000.exe" -> "unins000").
        string stem;
        try { stem = Path.GetFileNameWithoutExtension(fileName); }
        catch { stem = fileName; }
        // Example: ".exe" has an empty stem, which is not ignored at this point.
        if (string.IsNullOrEmpty(stem)) return false;

        // These are plain substrings with no word boundary, so any stem containing one of them is
        // ignored. For example, "HardwareSetup" is caught by "setup".
        foreach (var pattern in SubstringPatterns)
        {
            if (stem.Contains(pattern, StringComparison.OrdinalIgnoreCase)) return true;
        }

        return false;
    }

    /// <summary>
    /// Utility signal that doesn't rely on the exe basename: a well-known
    /// non-game Steam App ID, a utility token in the name, or a utility
    /// install folder.
    /// </summary>
    public static bool IsNonGameUtility(string? appId, string? name, string? installPathOrExe = null)
    {
        // Non-numeric ids fail TryParse and simply skip this check. Surrounding spaces are trimmed
        // first.
        if (!string.IsNullOrWhiteSpace(appId) && int.TryParse(appId.Trim(), out var parsedId)
            && KnownNonGameSteamAppIds.Contains(parsedId))
            return true;

        if (!string.IsNullOrWhiteSpace(name))
        {
            // Letters and digits only, lower-cased. Example: "Wallpaper Engine: Extras" becomes
            // "wallpaperengineextras", which contains the token "wallpaperengine".
            var norm = NormalizeName(name);
            if (norm.Length > 0)
            {
                foreach (var token in UtilityNameTokens)
                    if (norm.Contains(token, StringComparison.Ordinal)) return true;
            }
        }

        // A null or blank install path returns false inside the helper.
        if (PathContainsUtilityFolder(installPathOrExe)) return true;

        return false;
    }

    // ---- path helpers -----------------------------------------------------

    private static bool PathContainsUtilityFolder(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;

        // Normalise to backslashes — some callers pass forward-slash paths
        // (manifest data, registry values) and the fragment list is
        // backslash-only.

        var normalized = path.Replace('/', '\\');
        // A trailing backslash is appended so a path that ends at the folder itself still matches.
        // Example: "C:/Program Files/Git" becomes "C:\Program Files\Git\", which contains
        // "\program files\git\".
        if (!normalized.EndsWith("\\", StringComparison.Ordinal))
            normalized += "\\";

        foreach (var fragment in UtilityFolderFragments)
        {
            // Case-insensitive containment. A fragment can match anywhere in the path, not only at
            // its start.
            if (normalized.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        }
        return false;
    }

    private static string NormalizeName(string? value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        var sb = new StringBuilder(value.Length);
        // Every non letter-or-digit character is dropped, including spaces and punctuation, so
        // tokens match across word breaks.
        foreach (var ch in value!)
        {
            if (char.IsLetterOrDigit(ch))
                sb.Append(char.ToLowerInvariant(ch));
        }
        return sb.ToString();
    }

    // -----------------------------------------------------------------------
    //   Store / source content types that say "not a title a user saves
    //   progress for". The check is a HashSet.Contains on the trimmed value.
    // -----------------------------------------------------------------------

    private static readonly HashSet<string> NonGameContentTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        // Add-ons, media and tooling
        "dlc",
        "music",
        "soundtrack",
        "demo",
        "video",
        "movie",
        "media",
        "series",
        "episode",
        "advertising",
        "application",
        "tool",
        "hardware",
        "mod",
        "addon",
        "add_on",
        "addons",
        "expansion",
        "extras",
        "extra_content",
        "digitalextras",
        "bonus_content",
        "assets",

        // Books, comics and other non-game catalog items
        "book",
        "comic",
        "physical_game",
        "game_mod",
    };

    /// <summary>
    /// True when the store/source content type indicates DLC, soundtrack,
    /// demo, or similar — not a main title the user plays and saves progress for.
    /// </summary>
    public static bool IsNonGameContentType(string? storeContentType)
    {
        if (string.IsNullOrWhiteSpace(storeContentType)) return false;
        // The value is trimmed and then matched exactly, case-insensitively. "DLC " matches, but
        // "dlc pack" does not.
        return NonGameContentTypes.Contains(storeContentType.Trim());
    }

    // -----------------------------------------------------------------------
    //   IsNonGameByName — display-name heuristic: soundtrack/OST words,
    //   Steamworks / Steam runtime / Proton runtime titles, and the generic
    //   "Unreal Game" title.
    // -----------------------------------------------------------------------

    private static readonly Regex SoundtrackName = new(
        @"\bsoundtrack\b|\boriginal\s+score\b|\bost\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Proton runtime titles — "Proton Experimental", "Proton Hotfix",
    // "Proton EasyAntiCheat Runtime", "Proton 3.7-8", etc.
    private static readonly Regex ProtonRuntimeName = new(
        @"^proton(\s+(experimental|hotfix|easyanticheat|battleye|[\d]))",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>True when <paramref name="name"/> looks like a soundtrack page, SDK stub, runtime, or generic UE title (not a main game name).</summary>
    public static bool IsNonGameByName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;

        // The patterns below are anchored or prefix-based, so leading spaces are removed before
        // matching.
        var trimmed = name.Trim();

        // Soundtrack / OST release pages.
        if (SoundtrackName.IsMatch(trimmed)) return true;

        // SDK stubs — "steamworks shared", "Steamworks API", etc.
        if (trimmed.StartsWith("steamworks", StringComparison.OrdinalIgnoreCase)) return true;

        // Steam runtime environments — "Steam Linux Runtime", "Steam Linux Runtime 3.0", etc.
        if (trimmed.StartsWith("steam linux runtime", StringComparison.OrdinalIgnoreCase)) return true;
        // This also covers "Steam Runtime" titles that lack the Linux word. It is a prefix test,
        // so any name beginning with it is caught.
        if (trimmed.StartsWith("steam runtime", StringComparison.OrdinalIgnoreCase)) return true;

        // Proton runtime — "Proton Experimental", "Proton Hotfix", "Proton EasyAntiCheat Runtime", "Proton 7.0", etc.
        if (ProtonRuntimeName.IsMatch(trimmed)) return true;

        // Generic UE cold-start title — blank executables leak as "Unreal Game".
        if (string.Equals(trimmed, "unreal game", StringComparison.OrdinalIgnoreCase)) return true;

        return false;
    }

    // -----------------------------------------------------------------------
    //   Server blocklist — entries are keyed by (platform, app_id) for store
    //   games, and by normalised product|company signature for everything
    //   else. SetServerBlocklist builds new sets and swaps the volatile
    //   references at the end, so a reader can never observe a half-built set.
    // -----------------------------------------------------------------------

    private static volatile HashSet<string> _serverStoreKeys = new(StringComparer.OrdinalIgnoreCase);
    private static volatile HashSet<string> _serverSignatureKeys = new(StringComparer.Ordinal);
    private static volatile Dictionary<string, string> _serverTitles = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Number of keys in the server-pushed blocklist (store ids plus signatures).
    /// </summary>
    public static int ServerBlocklistCount => _serverStoreKeys.Count + _serverSignatureKeys.Count;

    /// <summary>
    /// Count across the server-pushed blocklist AND the local user-marked
    /// store (<see cref="EvmeRen.Helpers.LocalNonGameStore"/>). Falls back
    /// to the server count when the local store can't be read.
    /// </summary>
    public static int BlocklistCount
    {
        get
        {
            // The local store may throw. In that case the count is the server part alone.
            try { return ServerBlocklistCount + EvmeRen.Helpers.LocalNonGameStore.Count; }
            catch { return ServerBlocklistCount; }
        }
    }

    /// <summary>
    /// Replaces the whole server blocklist with the given entries. A null or empty list clears it.
    /// Entries with an AppId go only into the store-id set. All others need both a product and a
    /// company to be kept.
    /// </summary>
    public static void SetServerBlocklist(IReadOnlyList<NonGameBlocklistEntry>? entries)
    {
        // Build new sets locally, swap atomically at the end so a caller
        // on another thread can never observe a half-populated set.
        var storeKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Signature keys are already lower-cased by Normalize, so an ordinal comparer matches them
        // case-insensitively.
        var sigKeys = new HashSet<string>(StringComparer.Ordinal);
        var titles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (entries is not null)
        {
            foreach (var e in entries)
            {
                // Null entries are skipped, and the try/catch below drops only the entry that
                // throws, so one bad entry can't cost the rest of the list.
                if (e is null) continue;
                try
                {
                    if (!string.IsNullOrWhiteSpace(e.AppId))
                    {
                        // Example: platform "Steam", AppId " 431960 " gives the key
                        // "steam|431960". This is the same form IsNonGameByStoreId and
                        // ServerBlocklistTitle build.
                        var key = StoreKey(e.Platform, e.AppId);
                        storeKeys.Add(key);
                        // A duplicate key adds nothing to the set. For its title, the last entry
                        // wins.
                        if (!string.IsNullOrWhiteSpace(e.Title))
                            titles[key] = e.Title.Trim();
                    }
                    else
                    {
                        var p = Normalize(e.NormProduct);
                        var c = Normalize(e.NormCompany);
                        // A half-empty signature would match too broadly, so it is dropped rather
                        // than stored as "product|" or "|company".
                        if (p.Length == 0 || c.Length == 0) continue;
                        var sig = p + "|" + c;
                        sigKeys.Add(sig);
                        if (!string.IsNullOrWhiteSpace(e.Title))
                            titles[sig] = e.Title.Trim();
                    }
                }
                catch { }
            }
        }
        // Each field is swapped on its own. A reader between these writes can see new store keys
        // alongside old signatures or titles, but never a set that is still being filled.
        _serverStoreKeys = storeKeys;
        _serverSignatureKeys = sigKeys;
        _serverTitles = titles;
    }

    public static bool IsNonGameByStoreId(string? platform, string? appId)
    {
        if (string.IsNullOrWhiteSpace(appId)) return false;
        // The volatile field is read once into a local, so Count and Contains below run against
        // the same instance even if SetServerBlocklist swaps it meanwhile.
        var set = _serverStoreKeys;
        // The server list is checked first. The local user-marked store is consulted only when
        // that misses.
        if (set.Count > 0 && set.Contains(StoreKey(platform, appId))) return true;
        // If the local store throws, the answer is "not blocked" rather than an exception.
        try { return EvmeRen.Helpers.LocalNonGameStore.IsBlockedByStoreId(platform, appId); }
        catch { return false; }
    }

    public static bool IsNonGameBySignature(string? productName, string? companyName)
    {
        // Both parts must be present after trimming. A product name alone never counts as a
        // signature match.
        var p = Normalize(productName);
        var c = Normalize(companyName);
        if (p.Length == 0 || c.Length == 0) return false;
        // One read of the volatile reference, for the same reason as in IsNonGameByStoreId.
        var set = _serverSignatureKeys;
        if (set.Count > 0 && set.Contains(p + "|" + c)) return true;
        try { return EvmeRen.Helpers.LocalNonGameStore.IsBlockedBySignature(productName, companyName); }
        catch { return false; }
    }

    /// <summary>
    /// Canonical non-game title for a would-be suggestion — prefers the
    /// server blocklist's declared name (by store id, then by product|company
    /// signature), then the local store's matched title.
    ///
    /// Returns fallbackTitle (trimmed) when no mapping exists; empty string
    /// when neither has a value.
    /// </summary>
    public static string ServerBlocklistTitle(string? platform, string? appId, string? productName, string? companyName, string? fallbackTitle)
    {
        try
        {
            // A single snapshot of the titles map is used for both lookups, so they see the same
            // blocklist version.
            var dict = _serverTitles;

            // Lookup order is store id, then product|company signature, then the local store, then
            // fallbackTitle.
            if (!string.IsNullOrWhiteSpace(appId))
            {
                var key = StoreKey(platform, appId);
                if (dict.TryGetValue(key, out var st) && !string.IsNullOrWhiteSpace(st))
                    return st;
            }

            var p = Normalize(productName);
            var c = Normalize(companyName);
            if (p.Length > 0 && c.Length > 0)
            {
                var sig = p + "|" + c;
                if (dict.TryGetValue(sig, out var ssig) && !string.IsNullOrWhiteSpace(ssig))
                    return ssig;
            }
            // Any exception here, including from the local store, falls through to the fallback
            // title below.
            var localTitle = EvmeRen.Helpers.LocalNonGameStore.MatchedTitle(
                platform, appId, productName, companyName, fallbackTitle);
            if (!string.IsNullOrWhiteSpace(localTitle)) return localTitle;
        }
        catch { }
        // Example: fallbackTitle "  Foo  " with no mapping gives "Foo". A null or blank fallback
        // gives an empty string.
        return string.IsNullOrWhiteSpace(fallbackTitle) ? string.Empty : fallbackTitle.Trim();
    }

    /// <summary>
    /// Both parts are trimmed and lower-cased, and a null platform becomes empty. A call without a
    /// platform therefore looks up "|appid", which is a different key from "steam|appid".
    /// </summary>
    private static string StoreKey(string? platform, string appId)
        => (platform ?? string.Empty).Trim().ToLowerInvariant() + "|" + (appId ?? string.Empty).Trim().ToLowerInvariant();

    /// <summary>
    /// Gives lower-case trimmed text, or an empty string for null or blank input. Callers test
    /// Length == 0 to reject missing parts.
    /// </summary>
    private static string Normalize(string? value)
        => string.IsNullOrWhiteSpace(value) ? string.Empty : value!.Trim().ToLowerInvariant();
}
