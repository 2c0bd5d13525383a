using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using EvmeRen.Models;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Career;
using EvmeRen.Services.Data;
using EvmeRen.Services.Economy;
using EvmeRen.Services.Platform.Executables;
using EvmeRen.Services.Platform.Launching;
using EvmeRen.Views.Dialogs;

namespace EvmeRen.Services.Core;

/// <summary>
/// Starts a game without the person ever opening the Library.
///
/// Order matters and is deliberate. A game that is already in the library is
/// launched through the library's own route, because that is what tracks the
/// session. Only when that fails does it fall back to the slot's exe, and then
/// to the protocol the game registered.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class GSLauncherLaunchService
{
    public async Task<bool> LaunchAsync(GSLauncherSlot slot)
    {
        // A null slot still tells the user something failed, using the generic name.
        if (slot is null) { ShowMissing(null); return false; }

        // 1) Prefer the real library launch path whenever the library still has
        //    the game — this is the session-tracked one.
        if (string.Equals(slot.SourceKind, "library", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrEmpty(slot.GameId))
        {
            // Resolve the LIVE library entry, not the cached shelf slot. The shelf
            // snapshot's ExecutablePath is captured when a game is pinned and goes
            // stale once the game is renamed, moved, or its exe re-picked.
            var game = FindLiveGame(slot.GameId);
            // If the library entry is gone or its launch fails, fall through to the slot's own exe
            // and URI.
            if (game is not null && await TryLaunchLibraryGameAsync(game))
            {
                RecordLaunch(slot);
                return true;
            }
        }

        // 2) Direct exe launch — the game is not in the library (or its library
        //    route failed). StartExe still tracks the session when the library
        //    knows the game.
        if (!string.IsNullOrWhiteSpace(slot.ExePath) && File.Exists(slot.ExePath))
        {
            // Looks the game up again so a direct exe launch is still tracked whenever the library
            // still knows the id.
            if (StartExe(slot.ExePath, FindLiveGame(slot.GameId)))
            {
                RecordLaunch(slot);
                return true;
            }
        }

        // 3) Protocol the game registered (steam://, epicgames://, ms-xbl-…).
        if (!string.IsNullOrWhiteSpace(slot.LaunchUri) && StartUri(slot.LaunchUri))
        {
            RecordLaunch(slot);
            return true;
        }

        ShowMissing(slot.DisplayName);
        return false;
    }

    /// <summary>Current library entry by id — the source of truth for platform and exe.</summary>
    private static GameData? FindLiveGame(string? gameId)
    {
        if (string.IsNullOrWhiteSpace(gameId)) return null;
        try
        {
            // Resolved per call; null when the controller isn't registered, which disables both
            // live lookup and tracking.
            var ctrl = App.Services.GetService<GSLauncherWindowController>();
            return ctrl?.GetLibrarySnapshot()
                .FirstOrDefault(g => g is not null && string.Equals(g.ID, gameId, StringComparison.OrdinalIgnoreCase));
        }
        catch { return null; }
    }

    // ------------------------------------------------------------------
    // Library launch.
    // ------------------------------------------------------------------
    private static async Task<bool> TryLaunchLibraryGameAsync(GameData game)
    {
        // Games installed through Steam go through the Steam protocol first.
        if (game.IsSteamGame
            && !string.IsNullOrWhiteSpace(game.AppId)
            && SteamHelper.IsAppInstalledBySteam(game.AppId))
        {
            // If the Steam URI fails, the exe route below is tried before the Steam URI is tried
            // again.
            if (StartUri("steam://rungameid/" + game.AppId)) return true;
        }

        // Registered exe next — it is the most likely to still exist.
        string? exe = !string.IsNullOrWhiteSpace(game.ExecutablePath) && File.Exists(game.ExecutablePath)
            ? game.ExecutablePath
            : FirstExeIn(game.Path);
        if (exe is not null) return StartExe(exe, game);

        // Fall back to the platform launcher/protocol.
        if (game.IsSteamGame && !string.IsNullOrWhiteSpace(game.AppId))
            return StartUri("steam://rungameid/" + game.AppId);

        var launcher = PlatformLauncherFactory.Get(game);
        if (launcher is not null)
        {
            try { return await launcher.TryLaunchAsync(game); }
            catch { return false; }
        }
        return false;
    }

    private static string? FirstExeIn(string? folder)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return null;
            // Uninstallers, setups and other tools are left out; with more than one exe left the
            // game is not guessed, and the platform launcher is tried instead.
            var exes = Directory.GetFiles(folder, "*.exe").Where(e => !ExecutableScanHeuristics.IsExcluded(e)).ToArray();
            return exes.Length == 1 ? exes[0] : null;
        }
        catch { return null; }
    }

    private static bool StartExe(string exe, GameData? game)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = exe,
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(exe) ?? string.Empty,
            };
            if (game is not null && game.RunAsAdmin) psi.Verb = "runas";

            var proc = Process.Start(psi);
            if (proc is not null && game is not null)
            {
                // Track it like a library launch so playtime + tracking are real.
                try
                {
                    var monitor = App.Services.GetService<ModernGameSessionMonitor>();
                    if (monitor is not null)
                    {
                        var internalId = InternalIdHelper.ComputeInternalId(game);
                        // When no internal id can be computed, a name-based id keeps tracking
                        // alive. Two games with the same name then share one id.
                        if (string.IsNullOrEmpty(internalId)) internalId = "modern:" + (game.Name ?? "unknown");
                        monitor.BeginTracking(proc, internalId, game.Name ?? string.Empty, game?.Platform);
                    }
                    // Tracking failures are swallowed. The launch still counts as a success.
                    LaunchCaptureHelper.CaptureFromProcess(game, proc);
                }
                catch { }
            }
            // Process.Start with shell execute can return null when an existing process handles
            // the request; that counts as a failure here.
            return proc is not null;
        }
        catch (Exception ex)
        {
            try { CrashLogger.Breadcrumb("GSLauncher StartExe failed: " + ex.Message); } catch { }
            return false;
        }
    }

    private static bool StartUri(string uri)
    {
        try
        {
            // The OS picks the handler for the URI. Success means only that the URI was handed
            // off, not that the game started.
            Process.Start(new ProcessStartInfo { FileName = uri, UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            try { CrashLogger.Breadcrumb("GSLauncher StartUri failed: " + ex.Message); } catch { }
            return false;
        }
    }

    private static void RecordLaunch(GSLauncherSlot slot)
    {
        // Only library slots with an id are recorded; exe and URI launches of non-library slots
        // leave no record.
        if (string.Equals(slot.SourceKind, "library", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrEmpty(slot.GameId))
        {
            try { GameLaunchRecorder.RecordLaunch(slot.GameId, slot.DisplayName ?? string.Empty, slot.Platform, true); }
            catch { }
        }
    }

    private static void ShowMissing(string? name)
    {
        try
        {
            // Name shown as stored, not localized; only the fallback is translated.
            string what = string.IsNullOrWhiteSpace(name) ? LocalizationManager.Tr("this game") : name!;
            DarkMessageBox.Show(
                string.Format(LocalizationManager.Tr("Could not launch {0} — its program file was not found. Open GS Launcher and re-add this game."), what),
                LocalizationManager.Tr("GS Launcher"),
                MessageBoxButton.OK,
                MessageBoxImage.None);
        }
        catch { }
    }
}
