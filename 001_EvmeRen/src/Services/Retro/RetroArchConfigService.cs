/*
 * Edits RetroArch's retroarch.cfg, kept in the folder holding the executable, by passing small
 * dictionaries of setting names and string values to RetroArchCfgWriter.MergeKeys. Every public
 * method first checks that the emulator is a RetroArch entry with an executable path and otherwise
 * does nothing, then derives the config path through GetCfgPath. WritePortableConfig is the full
 * setup: it backs up the current file, writes relative folder settings plus display, input and
 * audio drivers, and creates the matching folders beside the executable. The other methods set
 * narrower groups of keys, and WriteOverlayOverrideConfig writes a separate override file instead
 * of touching retroarch.cfg.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EvmeRen.Helpers;
using EvmeRen.Models.Retro;

namespace EvmeRen.Services.Retro
{
    public class RetroArchConfigService : IRetroArchConfigService
    {
        public void WritePortableConfig(EmulatorConfig emulator)
        {
            // Non-RetroArch entries and entries without an executable are left alone, so
            // GetCfgPath below never returns an empty path here.
            if (emulator.Type != EmulatorType.RetroArch || string.IsNullOrEmpty(emulator.ExecutablePath))
                return;

            string cfgPath = GetCfgPath(emulator);

            // Back up the existing config before editing it.
            RetroArchCfgWriter.BackupIfExists(cfgPath);

            // PORTABLE paths — RetroArch resolves ':\' to the directory holding retroarch.cfg,
            // so the emulator uses only its own cores/, info/, system/ etc. next to the exe.
            // Keys are merged into the EXISTING retroarch.cfg rather than replacing it wholesale.
            var values = new Dictionary<string, string>
            {
                ["system_directory"]        = ":\\system",
                ["savefile_directory"]      = ":\\saves",
                ["savestate_directory"]     = ":\\states",
                ["libretro_directory"]      = ":\\cores",
                ["libretro_info_path"]      = ":\\info",
                ["joypad_autoconfig_dir"]   = ":\\autoconfig",
                ["input_autodetect_enable"] = "true",
                ["input_joypad_driver"]     = "xinput",
                ["input_driver"]            = "winraw",
                ["input_nowinkey_enable"]   = "false",
                ["video_fullscreen"]        = "true",
                ["video_windowed_fullscreen"] = "true",
                ["pause_nonactive"]         = "false",
                ["audio_driver"]            = "xaudio",
                ["menu_driver"]             = "ozone",
                ["video_driver"]            = "d3d11",
                ["rgui_browser_directory"]  = ":\\",
                ["content_database_path"]   = ":\\database\\rdb",
                ["cursor_directory"]        = ":\\database\\cursors",
                ["assets_directory"]        = ":\\assets",
                ["overlay_directory"]       = ":\\overlays",
                ["cheat_database_path"]     = ":\\cheats",
                ["recording_output_directory"] = ":\\recordings",
                ["screenshot_directory"]    = ":\\screenshots",
                ["playlist_directory"]      = ":\\playlists",
                ["log_dir"]                 = ":\\logs",
            };

            // Order matters: the backup above is taken before this merge, and the folders are
            // created only after the config refers to them.
            RetroArchCfgWriter.MergeKeys(cfgPath, values);
            // Creates the folders the relative paths point at, so they exist when RetroArch first
            // reads the config.
            EnsureRetroArchDirs(emulator);
            LogDebug("Portable RetroArch config written to " + cfgPath);
        }

        public void EnableControllerAutoconfig(EmulatorConfig emulator)
        {
            if (emulator.Type != EmulatorType.RetroArch || string.IsNullOrEmpty(emulator.ExecutablePath))
                return;

            string cfgPath = GetCfgPath(emulator);
            // A subset of the portable keys plus a gamepad menu-toggle combo and an exit key, so
            // reapplying this touches only these five keys.
            var values = new Dictionary<string, string>
            {
                ["input_autodetect_enable"]  = "true",
                ["input_joypad_driver"]      = "xinput",
                ["joypad_autoconfig_dir"]    = ":\\autoconfig",
                ["input_menu_toggle_gamepad_combo"] = "6",
                ["input_exit_emulator"]      = "escape",
            };
            RetroArchCfgWriter.MergeKeys(cfgPath, values);
            LogDebug("Controller autoconfig enabled in " + cfgPath);
        }

        public string GetCfgPath(EmulatorConfig emulator)
        {
            // Returns an empty string rather than throwing for an entry with no executable; the
            // public methods in this class rule that case out first.
            if (string.IsNullOrEmpty(emulator.ExecutablePath)) return string.Empty;
            string dir = Path.GetDirectoryName(emulator.ExecutablePath) ?? "";
            // E.g. C:\RetroArch\retroarch.exe gives C:\RetroArch\retroarch.cfg, the same folder
            // the portable relative paths resolve from.
            return Path.Combine(dir, "retroarch.cfg");
        }

        public void SetJoypadDriver(EmulatorConfig emulator, string driver)
        {
            if (emulator.Type != EmulatorType.RetroArch || string.IsNullOrEmpty(emulator.ExecutablePath))
                return;
            string cfgPath = GetCfgPath(emulator);
            // The driver name is written exactly as passed, without any check.
            RetroArchCfgWriter.MergeKeys(cfgPath, new Dictionary<string, string> { ["input_joypad_driver"] = driver });
        }

        public void SetFullscreen(EmulatorConfig emulator, bool fullscreen)
        {
            if (emulator.Type != EmulatorType.RetroArch || string.IsNullOrEmpty(emulator.ExecutablePath))
                return;
            string cfgPath = GetCfgPath(emulator);
            RetroArchCfgWriter.MergeKeys(cfgPath, new Dictionary<string, string>
            {
                ["video_fullscreen"] = fullscreen ? "true" : "false",
            });
        }

        public void EnsureBorderlessFullscreen(EmulatorConfig emulator)
        {
            if (emulator.Type != EmulatorType.RetroArch || string.IsNullOrEmpty(emulator.ExecutablePath))
                return;
            string cfgPath = GetCfgPath(emulator);
            // Turns both keys on, giving fullscreen in a borderless window; nothing is switched
            // off here.
            RetroArchCfgWriter.MergeKeys(cfgPath, new Dictionary<string, string>
            {
                ["video_fullscreen"]         = "true",
                ["video_windowed_fullscreen"] = "true",
            });
        }

        public void EnsureKeyboardSafety(EmulatorConfig emulator)
        {
            if (emulator.Type != EmulatorType.RetroArch || string.IsNullOrEmpty(emulator.ExecutablePath))
                return;
            string cfgPath = GetCfgPath(emulator);
            // Same input-driver and Windows-key settings as the portable config, plus logging to a
            // file.
            RetroArchCfgWriter.MergeKeys(cfgPath, new Dictionary<string, string>
            {
                ["input_driver"]            = "winraw",
                ["input_nowinkey_enable"]   = "false",
                ["log_to_file"]             = "true",
            });
        }

        public string WriteOverlayOverrideConfig(EmulatorConfig emulator)
        {
            if (emulator.Type != EmulatorType.RetroArch || string.IsNullOrEmpty(emulator.ExecutablePath))
                return string.Empty;
            // Unlike the merge-based methods, any failure here is caught and reported as an empty
            // string instead of a path.
            try
            {
                var dir = Path.GetDirectoryName(emulator.ExecutablePath);
                if (string.IsNullOrEmpty(dir)) return string.Empty;
                // A separate file beside the executable, so this method does not edit
                // retroarch.cfg itself.
                var path = Path.Combine(dir, "evmeren_overlay.cfg");
                // Small override config with display, audio, input and logging keys.
                var text =
                    "video_driver = \"d3d11\"\n" +
                    "video_fullscreen = \"true\"\n" +
                    "video_windowed_fullscreen = \"true\"\n" +
                    "pause_nonactive = \"false\"\n" +
                    "audio_driver = \"xaudio\"\n" +
                    "audio_enable = \"true\"\n" +
                    "audio_mute_enable = \"false\"\n" +
                    "audio_volume = \"0.000000\"\n" +
                    "input_driver = \"winraw\"\n" +
                    "input_nowinkey_enable = \"false\"\n" +
                    "log_to_file = \"true\"\n" +
                    "log_verbosity = \"true\"\n";
                // Replaces the whole file on every call, so any manual edits to it are lost.
                File.WriteAllText(path, text);
                // Callers get the full path of the file just written.
                return path;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Called only after the portable keys are merged, and uses the same executable folder as
        /// GetCfgPath.
        /// </summary>
        private static void EnsureRetroArchDirs(EmulatorConfig emulator)
        {
            var dir = Path.GetDirectoryName(emulator.ExecutablePath) ?? "";
            var portableDirs = new[]
            {
                "cores", "info", "system", "saves", "states", "autoconfig",
                "assets", "thumbnails", "config", "database", "overlays",
                "cheats", "recordings", "screenshots", "playlists", "logs",
            };
            // CreateDirectory does nothing for folders that already exist, so calling this again
            // only creates the missing ones.
            foreach (var d in portableDirs)
                Directory.CreateDirectory(Path.Combine(dir, d));

            // ??= fills only null properties, so folders already set on the entry are kept; these
            // changes stay on the object and are not saved here.
            emulator.RetroArchCoresDir     ??= Path.Combine(dir, "cores");
            emulator.RetroArchSystemDir    ??= Path.Combine(dir, "system");
            emulator.RetroArchSavesDir     ??= Path.Combine(dir, "saves");
            emulator.RetroArchStatesDir    ??= Path.Combine(dir, "states");
            emulator.RetroArchAutoconfigDir ??= Path.Combine(dir, "autoconfig");
        }

        private static void LogDebug(string message)
        {
            // Debug.WriteLine is compiled only into debug builds, so release builds log nothing
            // from this class.
            System.Diagnostics.Debug.WriteLine("[RetroArchConfig] " + message);
        }
    }
}
