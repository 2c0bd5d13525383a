/*
 * Handles the main window's backlog and career-screen actions: reopening and clearing beaten
 * backlog games, cycling the hero background image in the backlog drawer, and linking or unlinking
 * gaming platforms. A backlog edit changes the game's fields, moves it among the backlog view
 * model's single- and multi-player lists, notifies stats and saves. Image cycling keeps its state
 * in _backlogImageGame, _backlogImageCandidates and _backlogImageIndex. SetupBacklogImageCycling
 * resets that state, a background task builds the candidate list, and the click handler advances
 * the index, repaints and persists the pick. Platform link methods pass PlatformSignInGate, show a
 * sign-in window, store credentials on AuthViewModel, then try a server-side link whose failure is
 * ignored.
 */
using System;
using System.Linq;
using System.Windows;

namespace EvmeRen;

    public partial class MainWindow : Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        // Clears the backlog-completed flag on a single tracked game (PC or retro) and re-files it into its
        // appropriate single-/multi-player backlog list, landing on the targetCode status (default: WANT).
        private void ReopenBeatenBacklogGame(EvmeRen.Models.GameData? game, string targetCode)
        {
            // A null game is a no-op, so callers can pass a possibly empty selection without
            // checking it.
            if (game == null) return;
            game.BacklogCompleted = false;
            // A known code is trimmed and upper-cased before it is stored. An unknown code falls
            // back to WANT instead of failing.
            game.BacklogStatus = EvmeRen.Helpers.BacklogStatusCatalog.IsKnown(targetCode) ? targetCode.Trim().ToUpperInvariant() : "WANT";
            // The old progress is cleared so a reopened game does not show the percentage it had
            // when it was beaten.
            game.BacklogProgressPercent = (int?)null;
            if (string.IsNullOrEmpty(game.BacklogType)) game.BacklogType = "SINGLE-PLAYER"; // sane default
            // Only a case-insensitive match on "MULTIPLAYER" picks the multi-player list. Every
            // other type, including the default set just above, goes to the single-player list.
            var target = string.Equals(game.BacklogType, "MULTIPLAYER", System.StringComparison.OrdinalIgnoreCase) ? _backlogViewModel.MultiPlayerBacklogGames : _backlogViewModel.SinglePlayerBacklogGames;
            // The Contains check keeps a game that is already listed from being added twice.
            if (!target.Contains(game)) target.Add(game);
            // Stats are notified before the save starts, so the counters update without waiting
            // for the save to finish.
            _backlogViewModel.NotifyStatsChanged();
            SaveGamesAsync();
        }

        // "Re-open" in the board drawer brings a beaten game back to WANT.
        private void BoardDrawerReopen_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // A missing board view model or an empty selection both give null here, and the
            // handler then exits.
            var game = _backlogBoardViewModel?.SelectedBoardGame;
            // Only games flagged as completed can be reopened. Pressing the button on any other
            // game does nothing.
            if (game == null || !game.BacklogCompleted) return;
            ReopenBeatenBacklogGame(game, "WANT");
            // The board is rebuilt so it shows the game's new WANT status.
            RefreshBacklogBoard();
        }
        private async void BacklogClearCompleted_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Completed games are gathered first, so the backlog lists can be changed later
            // without touching a collection that is being enumerated.
            var completed = new System.Collections.Generic.List<EvmeRen.Models.GameData>();
            foreach (var g in ViewModel.Games) if (g != null && g.BacklogCompleted) completed.Add(g);
            var completedRoms = new System.Collections.Generic.List<EvmeRen.Models.Retro.RetroGame>();
            var romLib = RomLib;
            // A retro ROM counts only when it is both completed and has a backlog type. Completed
            // ROMs with no type are left alone.
            if (romLib != null) foreach (var rom in romLib.Games) if (rom != null && rom.BacklogCompleted && !string.IsNullOrEmpty(rom.BacklogType)) completedRoms.Add(rom);
            // Example: 3 completed PC games and 2 completed ROMs give a total of 5, and that
            // number appears in the confirmation text.
            int total = completed.Count + completedRoms.Count;
            // With nothing to clear, an informational dialog is shown and the handler returns
            // without changing anything.
            if (total == 0) { new EvmeRen.Views.Dialogs.ConfirmationDialog("CLEAR COMPLETED", () => EvmeRen.Helpers.Localization.LocalizationManager.Tr("There are no completed backlog games to clear."), false).ShowDialog(); return; }
            var confirm = new EvmeRen.Views.Dialogs.ConfirmationDialog("CLEAR COMPLETED", () => string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("Clear {0} completed backlog game(s)? This will reset their backlog state."), total), true);
            // Clearing goes ahead only when the dialog returns true and its Result is set. Any
            // other way of closing the dialog cancels.
            if (!confirm.ShowDialog().GetValueOrDefault() || !confirm.Result) return;
            // Each game is removed from both lists, which covers either placement without reading
            // BacklogType. Its backlog fields are then reset.
            foreach (var g in completed) { _backlogViewModel.SinglePlayerBacklogGames.Remove(g); _backlogViewModel.MultiPlayerBacklogGames.Remove(g); ResetBacklogFields(g); }
            foreach (var rom in completedRoms)
            {
                // ROMs are removed one at a time and each removal is awaited. A failure is logged
                // as a breadcrumb and the loop moves on to the next ROM.
                try { await RemoveRetroGameFromBacklogAsync(rom); }
                catch (System.Exception ex) { EvmeRen.Helpers.CrashLogger.Breadcrumb("BacklogClearCompleted retro (suppressed): " + ex.Message); }
            }
            // Stats are notified once and the save runs once, after all removals are done.
            _backlogViewModel.NotifyStatsChanged();
            // The board is rebuilt only when it is the active view.
            if (ViewModel.IsBacklogBoardView) RefreshBacklogBoard();
            SaveGamesAsync();
        }
        // Wires the small ⟳ chip on the backlog drawer hero. Builds the candidate list (retro media
        // or the game's local image cache) in the background and seeds the index at the stored pick.
        private void SetupBacklogImageCycling(EvmeRen.Models.GameData? game)
        {
            // This reference is checked again after the background build, to tell whether a newer
            // selection has replaced this game.
            _backlogImageGame = game;
            _backlogImageCandidates = new System.Collections.Generic.List<string>();
            // An index of -1 means no image is shown yet. ShowBacklogImageAt rejects negative
            // indexes.
            _backlogImageIndex = -1;
            // Hide the chip until candidates land — the async group reveals it again.
            if (BacklogImageCycleOverlay != null) BacklogImageCycleOverlay.Visibility = System.Windows.Visibility.Collapsed;
            if (BacklogImageCounterChip != null) BacklogImageCounterChip.Visibility = System.Windows.Visibility.Collapsed;
            // A null game leaves the candidate list empty and the chip hidden.
            if (game == null) return;
            // Only retro games pass a ROM id. PC games build their candidates from the local image
            // cache.
            string? retroRomId = game.IsRetro ? game.RetroId : null;
            // The task is not awaited. The async method catches its own exceptions.
            _ = SetupBacklogImageCyclingAsync(game, retroRomId);
        }
        private async System.Threading.Tasks.Task SetupBacklogImageCyclingAsync(EvmeRen.Models.GameData game, string? retroRomId)
        {
            try
            {
                // ROM media and the game's properties are read before the Task.Run hop, so the
                // background work only receives plain strings and lists.
                System.Collections.Generic.List<string>? retroMedia = null;
                if (retroRomId != null)
                {
                    // ROM ids are compared ordinally. If no ROM matches, retroMedia stays null and
                    // a retro game gets no candidates.
                    var rom = RomLib?.Games?.FirstOrDefault(r => string.Equals(r.Id, retroRomId, System.StringComparison.Ordinal));
                    if (rom != null) retroMedia = CollectRetroMediaPaths(rom.Media);
                }
                string? storedPick = game.CustomBackgroundImagePath;
                // Hidden hashes are copied into a new list, so the background build works on a
                // snapshot.
                var hiddenHashes = game.HiddenImageHashes != null && game.HiddenImageHashes.Count > 0
                    ? new System.Collections.Generic.List<string>(game.HiddenImageHashes) : null;
                var result = await System.Threading.Tasks.Task.Run(() => BuildCandidateList(game.Name, game.IsRetro, retroMedia, hiddenHashes));
                if (!ReferenceEquals(_backlogImageGame, game)) return; // user moved on
                _backlogImageCandidates = result;
                // With no candidates the index stays -1 and the chip stays hidden.
                if (_backlogImageCandidates.Count == 0) return;
                int startIndex = 0;
                // Gives null for URLs, pack URIs, blank values and files that do not exist, so
                // only an existing local pick can set the start.
                string? pickFull = ResolveExistingFullPath(storedPick);
                if (pickFull != null)
                {
                    // Paths are matched case-insensitively.
                    int found = _backlogImageCandidates.FindIndex(p => string.Equals(p, pickFull, System.StringComparison.OrdinalIgnoreCase));
                    // When the stored pick is not among the candidates, it is put first. Example:
                    // 3 candidates become 4, and the pick is at index 0.
                    if (found >= 0) startIndex = found;
                    else { _backlogImageCandidates.Insert(0, pickFull); startIndex = 0; }
                }
                _backlogImageIndex = startIndex;
                // persist: false shows the starting image without saving it again or syncing it.
                ShowBacklogImageAt(startIndex, persist: false);
                // The chip appears only when there are at least two images to cycle through.
                UpdateBacklogImageChrome();
            }
            catch (System.Exception ex) { EvmeRen.Helpers.CrashLogger.Breadcrumb("SetupBacklogImageCycling (suppressed): " + ex.Message); }
        }
        // Click handler: advance to the next candidate, repaint, persist.
        private void BacklogImageCycle_Click(object? sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Cycling needs at least two candidates. With one or none there is nothing to switch
            // to.
            if (_backlogImageGame == null || _backlogImageCandidates.Count < 2) return;
            // The index wraps around. With 4 candidates, index 3 moves to 0.
            _backlogImageIndex = (_backlogImageIndex + 1) % _backlogImageCandidates.Count;
            ShowBacklogImageAt(_backlogImageIndex, persist: true);
            UpdateBacklogImageChrome();
        }
        /// <summary>
        /// Paints one candidate into the drawer background. When persist is set, it also records
        /// that path as the game's chosen background.
        /// </summary>
        private void ShowBacklogImageAt(int index, bool persist)
        {
            var game = _backlogImageGame;
            // An index out of range, or no current game, leaves the view and the stored choice
            // unchanged.
            if (game == null || index < 0 || index >= _backlogImageCandidates.Count) return;
            var fullPath = _backlogImageCandidates[index];
            // The image is decoded at HeroReelDecodeWidth, not at full size.
            var bmp = TryLoadBitmap(fullPath, HeroReelDecodeWidth);
            // If the load fails or the image element is missing, the current picture and fallback
            // stay as they are.
            if (bmp != null && BacklogDetailBackgroundImage != null)
            {
                BacklogDetailBackgroundImage.Source = bmp;
                BacklogDetailBackgroundImage.Visibility = System.Windows.Visibility.Visible;
                if (BacklogDetailBackgroundFallback != null) BacklogDetailBackgroundFallback.Visibility = System.Windows.Visibility.Collapsed;
            }
            // The initial display stops here, so the saved pick is only rewritten by a real user
            // cycle.
            if (!persist) return;
            // Paths under the app base directory are stored relative. ResolveExistingFullPath
            // turns them back into full paths by combining them with that base.
            var rel = ToRelativeIfUnderBase(fullPath);
            game.ApplyUserChosenBackground(rel);
            _ = SaveGamesAsync();
            // Retro games also start a retro backlog sync, so the new background reaches the retro
            // side.
            if (game.IsRetro) _ = SyncRetroBacklogAsync(game);
        }
        private void UpdateBacklogImageChrome()
        {
            // Uses the same rule as the click handler: the chrome shows only with two or more
            // candidates.
            bool visible = _backlogImageCandidates.Count >= 2;
            if (BacklogImageCycleOverlay != null) BacklogImageCycleOverlay.Visibility = visible ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            if (BacklogImageCounterChip != null) BacklogImageCounterChip.Visibility = visible ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            // The counter is 1-based. Index 0 of 3 candidates reads "⟳ 1/3".
            if (visible && BacklogImageCounterText != null) BacklogImageCounterText.Text = $"⟳ {_backlogImageIndex + 1}/{_backlogImageCandidates.Count}";
        }
        // Sync, background-thread-safe. For retro: caller supplies already-collected media paths,
        // sorted by pixel area. For PC: scans per-game cache and filters hidden-hash files.
        private static System.Collections.Generic.List<string> BuildCandidateList(string gameName, bool isRetro, System.Collections.Generic.List<string>? retroMedia, System.Collections.Generic.List<string>? hiddenHashes)
        {
            var result = new System.Collections.Generic.List<string>();
            if (isRetro)
            {
                // Each retro media path goes through AddIfFile in the order the collector
                // produced.
                if (retroMedia != null) foreach (var p in retroMedia) AddIfFile(result, p);
                // Retro candidates are sorted by largest pixel area first. Unreadable images score
                // 0 and sink to the end, and ties keep their media order.
                return result.OrderByDescending(ProbePixelArea).ToList();
            }
            // Splitting on invalid filename characters and joining with "_" turns "A:B" into
            // "A_B". A null name becomes empty, so the folder is data/img itself.
            var safeName = string.Join("_", (gameName ?? string.Empty).Split(System.IO.Path.GetInvalidFileNameChars()));
            var dir = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "data", "img", safeName);
            // Named art is probed first in a fixed order, each name with five extensions, so these
            // files lead the list. The hidden-hash filter is not applied to them.
            foreach (var baseName in new[] { "background", "wide", "hero", "header", "landscape", "portrait", "cover" })
                foreach (var ext in new[] { ".jpg",".png",".jpeg",".webp",".bmp" }) AddIfFile(result, System.IO.Path.Combine(dir, baseName + ext));
            // The set is case-insensitive. It is null when nothing is hidden, so no file hashes
            // are computed at all.
            var hSet = hiddenHashes != null && hiddenHashes.Count > 0
                ? new System.Collections.Generic.HashSet<string>(hiddenHashes, System.StringComparer.OrdinalIgnoreCase) : null;
            // Any IO failure during the scan is swallowed, and the candidates gathered so far are
            // returned.
            try
            {
                if (System.IO.Directory.Exists(dir))
                {
                    // The scan is recursive and keeps only the five image extensions. It skips
                    // files inside achievements folders and files named logo, then stops after 60
                    // files. The limit applies before hidden files are filtered out.
                    var files = System.IO.Directory.GetFiles(dir, "*.*", System.IO.SearchOption.AllDirectories)
                        .Where(f => f.EndsWith(".jpg",StringComparison.OrdinalIgnoreCase)||f.EndsWith(".jpeg",StringComparison.OrdinalIgnoreCase)||f.EndsWith(".png",StringComparison.OrdinalIgnoreCase)||f.EndsWith(".webp",StringComparison.OrdinalIgnoreCase)||f.EndsWith(".bmp",StringComparison.OrdinalIgnoreCase))
                        .Where(f => !IsUnderAchievementsFolder(dir, f)).Where(f => !string.Equals(System.IO.Path.GetFileNameWithoutExtension(f), "logo", StringComparison.OrdinalIgnoreCase)).Take(60);
                    // A file whose MD5 is in the hidden set is skipped. If the hash cannot be
                    // computed (null), the file is kept.
                    foreach (var f in files) { if (hSet != null) { var md5 = Services.Platform.ImageStorageService.ComputeFileMd5(f); if (md5 != null && hSet.Contains(md5)) continue; } AddIfFile(result, f); }
                }
            } catch { }
            return result;
        }
        /// <summary>
        /// Collects retro art in a fixed order: box and art slots first, then screenshots. A null
        /// media set gives an empty list.
        /// </summary>
        private static System.Collections.Generic.List<string> CollectRetroMediaPaths(EvmeRen.Models.Retro.RetroMediaSet? m)
        {
            var list = new System.Collections.Generic.List<string>();
            if (m == null) return list;
            // A local helper, so every slot goes through AddIfFile the same way.
            void Add(string? p) => AddIfFile(list, p);
            Add(m.BoxFront); Add(m.Box3DRender); Add(m.Fanart); Add(m.BannerWide);
            Add(m.Marquee); Add(m.TitleSnap); Add(m.GameplaySnap); Add(m.ClearLogo);
            Add(m.BoxBack); Add(m.Cartridge); Add(m.Disc);
            // Screenshots come last, after all single-slot art.
            if (m.Screenshots != null) foreach (var s in m.Screenshots) Add(s);
            return list;
        }
        private static bool IsUnderAchievementsFolder(string root, string file)
        {
            try
            {
                // The path is made relative to the game folder and split on both separator kinds,
                // so mixed separators are handled.
                var rel = System.IO.Path.GetRelativePath(root, file);
                var parts = rel.Split([System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar]);
                // Only folder parts are checked, since the last part is the file name.
                // "sub/Achievements/x.png" returns true, while a file named achievements.png does
                // not.
                for (int i = 0; i < parts.Length - 1; i++) if (string.Equals(parts[i], "achievements", StringComparison.OrdinalIgnoreCase)) return true;
            } catch { }
            return false;
        }
        private static long ProbePixelArea(string path)
        {
            // Any failure to open or decode the file yields 0 instead of an exception, which keeps
            // the sort in BuildCandidateList running.
            try { using var fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                // CacheOption None reads the first frame's size without keeping the pixels cached.
                return EvmeRen.Helpers.Imaging.ImageDecodeGate.Run(() => { var d = System.Windows.Media.Imaging.BitmapDecoder.Create(fs, System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreColorProfile, System.Windows.Media.Imaging.BitmapCacheOption.None);
                    // The area is multiplied as long so large images cannot overflow int. Example:
                    // 1920×1080 gives 2073600.
                    return d.Frames.Count > 0 ? (long)d.Frames[0].PixelWidth * d.Frames[0].PixelHeight : 0L; }); }
            catch { return 0L; }
        }
        private static string? ResolveExistingFullPath(string? stored)
        {
            if (string.IsNullOrWhiteSpace(stored)) return null;
            // The "http" prefix catches https as well. Web URLs are never treated as local
            // candidates.
            if (stored.StartsWith("http", System.StringComparison.OrdinalIgnoreCase)) return null;
            if (stored.StartsWith("pack://", System.StringComparison.OrdinalIgnoreCase)) return null;
            // A relative value is resolved against the app base directory, the same base that
            // ToRelativeIfUnderBase strips.
            var full = System.IO.Path.IsPathRooted(stored) ? stored : System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, stored);
            return System.IO.File.Exists(full) ? full : null;
        }
        private static string ToRelativeIfUnderBase(string full)
        {
            var baseDir = System.AppDomain.CurrentDomain.BaseDirectory;
            // The prefix check is case-insensitive. A path outside the base is returned unchanged.
            if (full.StartsWith(baseDir, System.StringComparison.OrdinalIgnoreCase))
            {
                var rel = full.Substring(baseDir.Length);
                // A leftover leading separator is dropped. Example: base "C:\App" and
                // "C:\App\data\x.png" gives "data\x.png".
                if (rel.StartsWith("\\") || rel.StartsWith("/")) rel = rel.Substring(1);
                return rel;
            }
            return full;
        }
        private void BugReportButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The bug report dialog is modal and owned by the main window.
            var dlg = new EvmeRen.Views.Dialogs.BugReportDialog
            {
                Owner = this,
            };
            dlg.ShowDialog();
        }

        /// <summary>Public entry point for the per-platform sign-in buttons. Dispatches on the
        /// provider key and returns whether the platform ended up linked.</summary>
        public async System.Threading.Tasks.Task<bool> LinkPlatformFromCareerAsync(string providerKey, bool addAnother = false)
        {
            // Blank or whitespace keys are rejected before the switch.
            if (string.IsNullOrWhiteSpace(providerKey)) return false;
            // Keys are trimmed and compared in lower case. Unknown keys return false without any
            // sign-in. Valdemex and Riot take no addAnother argument.
            switch (providerKey.Trim().ToLowerInvariant())
            {
                case "steam":   return await LinkSteamFromCareerAsync(addAnother);
                case "gog":     return await LinkGogFromCareerAsync(addAnother);
                case "epic":    return await LinkEpicFromCareerAsync(addAnother);
                case "xbox":    return await LinkXboxFromCareerAsync(addAnother);
                case "ea":      return await LinkEaFromCareerAsync(addAnother);
                case "battlenet": return await LinkBattlenetFromCareerAsync(addAnother);
                case "itch":    return await LinkItchFromCareerAsync(addAnother);
                case "psn":     return await LinkPsnFromCareerAsync(addAnother);
                case "valdemex": return await LinkValdemexFromCareerAsync();
                case "riot":    return await LinkRiotFromCareerAsync();
                // For Discord, addAnother is passed as the forceReauth argument, so true forces a
                // fresh consent.
                case "discord": return await LinkDiscordFromCareerAsync(addAnother);
                default: return false;
            }
        }

        /// <summary>
        /// Resolves the PlatformLinkClient from the service provider, or null when unavailable.
        /// </summary>
        private static EvmeRen.Services.Server.PlatformLinkClient? ResolvePlatformLinkClient() =>
            App.Services?.GetService<EvmeRen.Services.Server.PlatformLinkClient>();

        public async System.Threading.Tasks.Task<bool> LinkRetroAchievementsFromCareerAsync()
        {
            // There is no other await here. The dialog runs synchronously and the result comes
            // back as an already completed task.
            await System.Threading.Tasks.Task.CompletedTask;
            try
            {
                // If the gate refuses, false is returned without opening a dialog.
                if (!EvmeRen.Helpers.PlatformSignInGate.TryStartSignIn("retroachievements", "RetroAchievements", this)) return false;
                var raService = App.Services?.GetService<EvmeRen.Services.Retro.IRetroAchievementsService>();
                var libraryService = App.Services?.GetService<EvmeRen.Services.Retro.IRomLibraryService>();
                var catalog = App.Services?.GetService<EvmeRen.Services.Retro.RetroPlatformCatalog>();
                // If any of the three services is missing, the method returns false before any UI
                // is built.
                if (raService == null || libraryService == null || catalog == null) return false;
                var vm = new EvmeRen.ViewModels.Retro.RetroAchievementsViewModel(raService, libraryService, catalog);
                var dialog = new EvmeRen.Views.Dialogs.RetroAchievementsSignInDialog(vm)
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                };
                dialog.ShowDialog();
                // Success is read from the service's sign-in state after the dialog closes, not
                // from the dialog's result.
                return raService.IsSignedIn;
            }
            catch (Exception ex)
            {
                EvmeRen.Helpers.CrashLogger.Breadcrumb("LinkRetroAchievementsFromCareerAsync (suppressed): " + ex.Message);
                // Any exception is logged and reported as not linked.
                return false;
            }
        }

        /// <summary>
        /// Undoes one provider's local sign-in. Unknown keys change nothing except the
        /// continue-button refresh.
        /// </summary>
        public void ClearPlatformLocalSignInFromCareer(string providerKey)
        {
            if (string.IsNullOrWhiteSpace(providerKey)) return;
            try
            {
                switch (providerKey.Trim().ToLowerInvariant())
                {
                    // Each library provider follows the same steps: auth flag off, credentials
                    // null, added-games marker cleared, session-clear flag set, stored credentials
                    // removed, login button reset. Riot skips the session flag, and PSN sets
                    // _clearPsnSession directly.
                    case "steam": AuthViewModel.IsSteamAuthenticated = false; AuthViewModel.SteamCredentials = null; AuthViewModel.ClearGamesAdded("Steam"); SetClearSessionFlag("Steam"); EvmeRen.Services.Platform.PlatformCredentialStore.Remove("Steam"); ResetSingleLoginButton(AddSteamLibrariesButton, AddSteamLibrariesButtonBorder, "Steam"); break;
                    case "epic": AuthViewModel.IsEpicAuthenticated = false; AuthViewModel.EpicCredentials = null; AuthViewModel.ClearGamesAdded("Epic"); SetClearSessionFlag("Epic"); EvmeRen.Services.Platform.PlatformCredentialStore.Remove("Epic"); ResetSingleLoginButton(LoginToEpicButton, LoginToEpicButtonBorder, "Epic"); break;
                    case "gog":  AuthViewModel.IsGogAuthenticated = false; AuthViewModel.GogCredentials = null; AuthViewModel.ClearGamesAdded("GOG"); SetClearSessionFlag("GOG"); EvmeRen.Services.Platform.PlatformCredentialStore.Remove("GOG"); ResetSingleLoginButton(LoginToGogButton, LoginToGogButtonBorder, "GOG"); break;
                    case "xbox": AuthViewModel.IsXboxAuthenticated = false; AuthViewModel.XboxCredentials = null; AuthViewModel.ClearGamesAdded("Xbox"); SetClearSessionFlag("Xbox"); EvmeRen.Services.Platform.PlatformCredentialStore.Remove("Xbox"); ResetSingleLoginButton(LoginToXboxButton, LoginToXboxButtonBorder, "Xbox"); break;
                    case "ea":     AuthViewModel.IsEaAuthenticated = false; AuthViewModel.EaCredentials = null; AuthViewModel.ClearGamesAdded("EA"); SetClearSessionFlag("EA"); EvmeRen.Services.Platform.PlatformCredentialStore.Remove("EA"); ResetSingleLoginButton(LoginToEaButton, LoginToEaButtonBorder, "EA"); break;
                    case "battlenet": AuthViewModel.IsBattlenetAuthenticated = false; AuthViewModel.BattlenetCredentials = null; AuthViewModel.ClearGamesAdded("Battlenet"); SetClearSessionFlag("Battlenet"); EvmeRen.Services.Platform.PlatformCredentialStore.Remove("Battlenet"); ResetSingleLoginButton(LoginToBattlenetButton, LoginToBattlenetButtonBorder, "Battlenet"); break;
                    case "itch":   AuthViewModel.IsItchAuthenticated = false; AuthViewModel.ItchCredentials = null; AuthViewModel.ClearGamesAdded("Itch"); SetClearSessionFlag("Itch"); EvmeRen.Services.Platform.PlatformCredentialStore.Remove("Itch"); ResetSingleLoginButton(LoginToItchButton, LoginToItchButtonBorder, "Itch"); break;
                    case "valdemex":AuthViewModel.IsValdemexAuthenticated = false; AuthViewModel.ValdemexCredentials = null; AuthViewModel.ClearGamesAdded("Valdemex"); SetClearSessionFlag("Valdemex"); EvmeRen.Services.Platform.PlatformCredentialStore.Remove("Valdemex"); ResetSingleLoginButton(ScanValdemexButton, ScanValdemexButtonBorder, "Valdemex"); break;
                    case "riot":   AuthViewModel.IsRiotAuthenticated = false; AuthViewModel.RiotCredentials = null; AuthViewModel.ClearGamesAdded("Riot"); EvmeRen.Services.Platform.PlatformCredentialStore.Remove("Riot"); ResetSingleLoginButton(ConnectRiotButton, ConnectRiotButtonBorder, "Riot"); break;
                    // PSN also rebuilds the platform filter toggles, and a failure there is
                    // ignored on its own.
                    case "psn":    AuthViewModel.IsPsnAuthenticated = false; AuthViewModel.PsnCredentials = null; AuthViewModel.ClearGamesAdded("PSN"); _clearPsnSession = true; EvmeRen.Services.Platform.PlatformCredentialStore.Remove("PSN"); ResetSingleLoginButton(ConnectPsnButton, ConnectPsnButtonBorder, "PSN"); try { RebuildPlatformFilterToggles(); } catch { } break;
                    // Discord is a rich-presence provider, not a library scanner: no games, no
                    // ClearGamesAdded, no chip/filter rebuild.
                    case "discord": AuthViewModel.IsDiscordAuthenticated = false; AuthViewModel.DiscordCredentials = null; break;
                }
                // Runs after every key that reaches the switch, including unknown ones.
                UpdateContinueButtonState();
            } catch (Exception e) { EvmeRen.Helpers.CrashLogger.Breadcrumb("ClearPlatformLocalSignInFromCareer(" + providerKey + ") suppressed: " + e.Message); }
        }

        // GOG signs in through GogLoginWindow, then stamps the link on the server (best-effort).
        private async System.Threading.Tasks.Task<bool> LinkGogFromCareerAsync(bool addAnother = false)
        {
            // If already linked and not adding another account, the method returns true without
            // opening a window.
            if (!addAnother && AuthViewModel.IsGogAuthenticated && AuthViewModel.GogCredentials != null) return true;
            if (!EvmeRen.Helpers.PlatformSignInGate.TryStartSignIn("gog", "GOG", this)) return false;
            // When adding another account, the added-games marker is cleared before the window
            // opens.
            if (addAnother) AuthViewModel.ClearGamesAdded("GOG");
            try
            {
                var win = new EvmeRen.Views.Windows.GogLoginWindow(addAnother) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
                bool? result = win.ShowDialog();
                // A cancelled window or an empty access token returns false, and the existing
                // credentials are left untouched.
                if (!result.GetValueOrDefault() || string.IsNullOrEmpty(win.AccessToken)) return false;
                // Optional profile fields default to empty strings so the credentials never hold
                // null for them.
                AuthViewModel.GogCredentials = new EvmeRen.Services.GameAdding.PlatformCredentials
                {
                    Platform = "GOG",
                    AccessToken = win.AccessToken,
                    UserId = win.UserId ?? "",
                    RefreshToken = win.RefreshToken ?? "",
                    ProfileName = win.GogProfileName ?? "",
                    CountryCode = win.GogCountryCode ?? "",
                    MemberSince = win.GogMemberSince ?? "",
                    AvatarUrl = win.GogAvatarUrl ?? "",
                };
                AuthViewModel.IsGogAuthenticated = true;
                // Stamp the server-side account connection. Failures are non-fatal (the desktop-side
                // link is already complete via GogCredentials).
                var linkClient = ResolvePlatformLinkClient();
                // The server link is tried only when a client exists and a user id came back.
                if (linkClient != null && !string.IsNullOrEmpty(win.UserId))
                {
                    try
                    {
                        // Server exceptions are swallowed, and the method still returns true.
                        await linkClient.LinkGogAsync(win.UserId, win.AccessToken, win.RefreshToken);
                    }
                    catch
                    {
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // FriendlyError turns the exception into a message for the notification.
                ShowNotificationText(string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("Error linking GOG: {0}."), EvmeRen.Helpers.FriendlyError.For(ex)));
                return false;
            }
        }

        // itch.io signs in through ItchLoginWindow; the credentials are stored and stamped on the server.
        private async System.Threading.Tasks.Task<bool> LinkItchFromCareerAsync(bool addAnother = false)
        {
            if (!addAnother && AuthViewModel.IsItchAuthenticated && AuthViewModel.ItchCredentials != null) return true;
            if (!EvmeRen.Helpers.PlatformSignInGate.TryStartSignIn("itch", "itch.io", this)) return false;
            if (addAnother) AuthViewModel.ClearGamesAdded("Itch");
            try
            {
                var win = new EvmeRen.Views.Windows.ItchLoginWindow(addAnother) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
                // The dialog's return value is ignored. Success is decided from Credentials alone.
                win.ShowDialog();
                var creds = win.Credentials;
                // Missing credentials or an empty access token count as a cancelled sign-in.
                if (creds == null || string.IsNullOrEmpty(creds.AccessToken)) return false;
                AuthViewModel.ItchCredentials = creds;
                AuthViewModel.IsItchAuthenticated = true;
                // The whole AuthViewModel is passed to the credential store after the itch.io
                // credentials are set on it.
                EvmeRen.Services.Platform.PlatformCredentialStore.Save(AuthViewModel);
                // Stamp the server-side link record.
                var linkClient = ResolvePlatformLinkClient();
                if (linkClient != null)
                {
                    // The user id and token are sent to the server. A failure does not undo the
                    // local link.
                    try { await linkClient.LinkItchAsync(creds.UserId, creds.AccessToken); }
                    catch { /* best-effort: the desktop scan still works without the stamp. */ }
                }
                return true;
            }
            catch (Exception ex)
            {
                ShowNotificationText(string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("Error linking itch.io: {0}."), EvmeRen.Helpers.FriendlyError.For(ex)));
                return false;
            }
        }

        /// <summary>
        /// Clears the local Discord link and runs a fresh authorization with re-consent forced.
        /// </summary>
        public System.Threading.Tasks.Task<bool> ReconnectDiscordWithFreshSessionAsync()
        {
            // Local state is cleared first, so a failed reauthorization leaves Discord
            // disconnected.
            AuthViewModel.IsDiscordAuthenticated = false;
            AuthViewModel.DiscordCredentials = null;
            return LinkDiscordFromCareerAsync(forceReauth: true);
        }

        // Discord: in-app OAuth via DiscordLoginWindow, started from a server link session.
        private async System.Threading.Tasks.Task<bool> LinkDiscordFromCareerAsync(bool forceReauth = false)
        {
            // forceReauth bypasses the already-linked short-circuit.
            if (!forceReauth && AuthViewModel.IsDiscordAuthenticated && AuthViewModel.DiscordCredentials != null) return true;
            if (!EvmeRen.Helpers.PlatformSignInGate.TryStartSignIn("discord", "Discord", this)) return false;
            try
            {
                var linkClient = ResolvePlatformLinkClient();
                // Without a link client, the user is told to sign in to their account first, and
                // the method returns false.
                if (linkClient == null)
                {
                    EvmeRen.Views.Dialogs.DarkMessageBox.Show(
                        EvmeRen.Helpers.Localization.LocalizationManager.Tr("Sign in to your EvmeRen account first to connect Discord."),
                        EvmeRen.Helpers.Localization.LocalizationManager.Tr("Connect Discord"),
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information, this);
                    return false;
                }
                // Open a server link session and get its Discord authorize URL.
                string? authorizeUrl = await linkClient.StartDiscordLinkAsync();
                if (string.IsNullOrEmpty(authorizeUrl))
                {
                    EvmeRen.Views.Dialogs.DarkMessageBox.Show(
                        EvmeRen.Helpers.Localization.LocalizationManager.Tr("Could not start Discord authorization. Please try again."),
                        EvmeRen.Helpers.Localization.LocalizationManager.Tr("Connect Discord"),
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning, this);
                    return false;
                }
                var win = new EvmeRen.Views.Windows.DiscordLoginWindow(authorizeUrl, forceReauth)
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                };
                win.ShowDialog();
                // Only the window's Success flag counts as a completed link.
                if (!win.Success) return false;
                // The stored Discord credentials hold only the platform name. No tokens are kept
                // on the desktop side.
                AuthViewModel.DiscordCredentials = new EvmeRen.Services.GameAdding.PlatformCredentials { Platform = "Discord" };
                AuthViewModel.IsDiscordAuthenticated = true;
                ShowNotificationText(EvmeRen.Helpers.Localization.LocalizationManager.Tr("Discord connected!"));
                return true;
            }
            catch (Exception ex)
            {
                ShowNotificationText(string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("Error linking Discord: {0}."), EvmeRen.Helpers.FriendlyError.For(ex)));
                return false;
            }
        }
    }
