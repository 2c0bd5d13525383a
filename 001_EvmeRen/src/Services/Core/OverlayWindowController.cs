/*
 * Decides whether the in-game overlay may appear and which library entry it belongs to. It draws
 * on the session coordinator for running and foreground games, on overlay preferences and a remote
 * master flag, and on a games list supplied by the caller. A game id resolves either to a ROM from
 * the retro library (ids prefixed "retro:") or to a PC entry whose computed internal id matches,
 * and the last PC match is cached until the provider is replaced. It also keeps a per-game set of
 * muted launch toasts and forwards toggle requests to a handler installed by the host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Services.Data;
using EvmeRen.Services.Economy;
using EvmeRen.Services.Retro;

namespace EvmeRen.Services.Core
{

    public sealed class OverlayWindowController
    {
        /// <summary>
        /// Installed by the host; Toggle calls it and swallows any exception it throws.
        /// </summary>
        public Action? ToggleHandler { get; set; }

        /// <summary>
        /// Resolved once in the constructor; when no service container exists it stays null, and
        /// the spotlight and foreground checks then return false.
        /// </summary>
        private readonly GameSessionCoordinator? _coordinator;
        private Func<IEnumerable<GameData>>? _gamesProvider;

        /// <summary>
        /// Case-insensitive, so ids differing only in letter case share one entry; every read and
        /// write takes the set's lock so callers on different threads don't corrupt it.
        /// </summary>
        private readonly HashSet<string> _suppressedToastGameIds = new(StringComparer.OrdinalIgnoreCase);
        public void SetLaunchToastSuppressed(string? gameId, bool suppressed)
        {
            // Null or empty ids are ignored rather than stored, matching IsLaunchToastSuppressed,
            // which reports false for them.
            if (string.IsNullOrEmpty(gameId)) return;
            lock (_suppressedToastGameIds)
            {
                if (suppressed) _suppressedToastGameIds.Add(gameId);
                else _suppressedToastGameIds.Remove(gameId);
            }
        }
        public bool IsLaunchToastSuppressed(string? gameId)
        {
            if (string.IsNullOrEmpty(gameId)) return false;
            lock (_suppressedToastGameIds) return _suppressedToastGameIds.Contains(gameId);
        }

        /// <summary>
        /// One-entry cache for the last PC game found by TryResolveLibraryGame; retro ids are never
        /// stored here.
        /// </summary>
        private string _resolvedPcId = string.Empty;
        private GameData? _resolvedPcGame;

        public OverlayWindowController()
        {
            _coordinator = App.Services?.GetService<GameSessionCoordinator>();
        }
        public void SetGamesProvider(Func<IEnumerable<GameData>> provider)
        {
            _gamesProvider = provider;
            // A new provider may yield different objects, so the cached match is dropped rather
            // than returning an entry from the old list.
            _resolvedPcId = string.Empty;
            _resolvedPcGame = null;
        }

        public bool CanShowForSpotlight(out object? game)
        {
            game = null;
            if (!IsOverlayGloballyEnabled()) return false;
            var c = _coordinator;
            // With no running game there is nothing to spotlight, even when the overlay is
            // enabled.
            if (c is null || c.RunningCount <= 0) return false;
            return TryResolveLibraryGame(c.SpotlightGameId, out game);
        }

        public bool IsForegroundRunningGame()
        {
            try
            {
                var c = _coordinator;
                if (c is null) return false;
                // The coordinator reports whether the foreground game is retro; retro windows
                // count only while the overlay is enabled for retro games.
                if (!c.IsGameWindowForeground(out _, out bool isRetro)) return false;
                if (isRetro && !OverlayPreferences.ShowForRetro) return false;
                return true;
            }
            catch { return false; }
        }

        public static bool IsOverlayGloballyEnabled()
        {
            try
            {
                if (!OverlayPreferences.Enabled) return false;
                // The local preference must be on first; the remote flag can then turn it off, and
                // a missing provider or value defaults to true. If reading throws, the local
                // preference alone decides.
                var remote = App.Services?.GetService<EvmeRen.Services.Server.IRemoteConfigProvider>();
                return remote?.GetBool("ingameoverlay.master", true) ?? true;
            }
            catch { return OverlayPreferences.Enabled; }
        }
        public bool TryResolveLibraryGame(string? gameId, out object? game)
        {
            game = null;
            try
            {
                if (string.IsNullOrEmpty(gameId)) return false;
                // A cache hit avoids enumerating the whole library and recomputing every internal
                // id on each spotlight check.
                if (_resolvedPcGame is not null
                    && string.Equals(gameId, _resolvedPcId, StringComparison.OrdinalIgnoreCase))
                {
                    game = _resolvedPcGame;
                    return true;
                }
                if (gameId.StartsWith("retro:", StringComparison.OrdinalIgnoreCase))
                {
                    // The text after the prefix is matched against either the ROM id or its title,
                    // so "retro:Tetris" also matches a ROM titled "tetris".
                    var romKey = gameId.Substring("retro:".Length);
                    var rom = App.Services?.GetService<IRomLibraryService>()?.Games?
                        .FirstOrDefault(g => g is not null
                            && (string.Equals(g.Id, romKey, StringComparison.OrdinalIgnoreCase)
                                || string.Equals(g.Title, romKey, StringComparison.OrdinalIgnoreCase)));
                    if (rom is not null)
                    {
                        // A found ROM is still rejected while retro overlays are off, giving the
                        // caller the same result as for an unknown id.
                        if (!OverlayPreferences.ShowForRetro) return false;
                        game = rom;
                        return true;
                    }
                    return false;
                }
                var provider = _gamesProvider;
                if (provider is null) return false;
                IEnumerable<GameData> source;
                // A provider that throws makes the lookup fail with false instead of propagating;
                // a null result is treated as an empty library.
                try { source = provider() ?? System.Linq.Enumerable.Empty<GameData>(); }
                catch { return false; }
                foreach (GameData item in source)
                {
                    if (item is null) continue;
                    // The comparison uses the computed internal id, so callers must pass ids built
                    // by the same helper.
                    var id = InternalIdHelper.ComputeInternalId(item);
                    if (string.Equals(id, gameId, StringComparison.OrdinalIgnoreCase))
                    {
                        game = item;
                        _resolvedPcId = gameId!;
                        _resolvedPcGame = item;
                        return true;
                    }
                }
                return false;
            }
            catch { game = null; return false; }
        }

        public void Toggle()
        {
            try { ToggleHandler?.Invoke(); }
            catch { }
        }

        /// <summary>
        /// After another topmost window (the GS Launcher) shows or closes, put the in-game overlay
        /// back at the top of the topmost band and the crosshair windows directly below it.
        /// </summary>
        public static void RebindZOrder()
        {
            var app = Application.Current;
            if (app is null) return;
            // Local function so the same work runs inline on the UI thread, or is queued to the
            // dispatcher from any other thread.
            void Rebind()
            {
                try
                {
                    IntPtr hud = Views.Windows.OverlayWindow.CurrentHandle;
                    foreach (Window w in app.Windows)
                        if (w is Views.Windows.OverlayWindow) Helpers.Win32.OverlayWindowInterop.ReassertTopmost(w);
                    foreach (Window w in app.Windows)
                        if (w is Views.Windows.CrosshairOverlayWindow) Helpers.Win32.OverlayWindowInterop.ReassertBelow(w, hud);
                }
                catch { }
            }
            if (app.Dispatcher.CheckAccess()) Rebind();
            else app.Dispatcher.BeginInvoke(new Action(Rebind));
        }
    }
}
