/*
 * Builds and opens the notification-area context menu for the main window, and handles what its
 * items trigger: restoring the window, going to pages, creating a sticky note and exiting. Each
 * Restore… entry point first calls RestoreFromSystemTray and then does one action, each in its own
 * try block, so a failure while restoring still lets the action run. The onboarding lock is read
 * every time the menu is built, so the items shown match the lock at that moment. Closing the
 * window releases the tray icon. The trophy reveal waits at idle priority for the career page to
 * appear.
 */
using System;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Services.Data;
using EvmeRen.Services.Core;
using EvmeRen.Services.Server;
using EvmeRen.Services.Social;
using EvmeRen.ViewModels;
using EvmeRen.ViewModels.Pages;
using EvmeRen.Views.Pages;
using EvmeRen.Views.Windows;
using System.Linq;

namespace EvmeRen
{
#nullable enable
    public partial class MainWindow
    {
        /// <summary>
        /// Builds a new ContextMenu on every call instead of reusing one, so the translated
        /// headers, the lock state and the sticky-note fee are read again each time it opens.
        /// </summary>
        private void ShowTrayContextMenu()
        {
            var menu = new ContextMenu();

            var openItem = new MenuItem { Header = "\uD83D\uDCBB  " + MTranslate("SHOW APP") };
            openItem.Click += (s, e) => RestoreFromSystemTray();
            menu.Items.Add(openItem);

            // While onboarding is locking the UI, keep ONLY "Show App" so the user
            // can't open anything else from the tray either.
            bool trayLocked = App.Services.GetService<EvmeRen.Services.Core.OnboardingLockService>()?.IsLocked == true;
            // Everything in this block is skipped while the lock is active; the sticky-note and
            // exit items added after it appear either way. A missing OnboardingLockService gives
            // null, which is not equal to true, so the menu counts as unlocked.
            if (!trayLocked)
            {
            menu.Items.Add(new Separator { Style = (Style)System.Windows.Application.Current.FindResource("CtxSep") });

            // GS Launcher overlay panel.
            var gsLauncherItem = new MenuItem { Header = MTranslate("OPEN GS LAUNCHER"), Icon = BuildGsLauncherMenuIcon() };
            // The toggle runs inside a try with an empty catch, so a missing controller or a
            // failing Toggle makes the click do nothing.
            gsLauncherItem.Click += (s, e) =>
            {
                try { App.Services.GetService<EvmeRen.Services.Core.GSLauncherWindowController>()?.Toggle(); }
                catch { }
            };
            menu.Items.Add(gsLauncherItem);

            TrayNav(menu, "\uD83C\uDFAE  " + MTranslate("GO TO GAMES"), NavigateToPCGamesSplitView);
            TrayNav(menu, "\uD83D\uDD79  " + MTranslate("OPEN RETRO"), Retro_Click);
            menu.Items.Add(new Separator { Style = (Style)System.Windows.Application.Current.FindResource("CtxSep") });
            TrayNav(menu, "\uD83D\uDCCB  " + MTranslate("OPEN BACKLOG"), () => Backlog_Click(this, null));
            TrayNav(menu, "\u2705  " + MTranslate("OPEN COMPLETED"), () => Completed_Click(this, null));
            TrayNav(menu, "\uD83D\uDCDA  " + MTranslate("OPEN HISTORY"), History_Click);
            TrayNav(menu, "\uD83D\uDCD3  " + MTranslate("OPEN JOURNAL"), () => Journal_Click(this, null));
            TrayNav(menu, "\uD83D\uDD26  " + MTranslate("OPEN SPOTLIGHT"), Spotlight_Click);
            menu.Items.Add(new Separator { Style = (Style)System.Windows.Application.Current.FindResource("CtxSep") });
            TrayNav(menu, "\uD83C\uDFC6  " + MTranslate("OPEN CAREER"), Career_Click);
            TrayNav(menu, "\uD83E\uDD47  " + MTranslate("OPEN RANKINGS"), () => OpenRankings(null));
            TrayNav(menu, "\uD83D\uDC65  " + MTranslate("OPEN FRIENDS"), () => OpenFriendsPage(tab: "All"));
            TrayNav(menu, "\uD83D\uDC93  " + MTranslate("OPEN PULSE"), Pulse_Click);
            TrayNav(menu, "\u23F1  " + MTranslate("OPEN SPEEDRUN"), Speedrun_Click);
            TrayNav(menu, "\uD83D\uDCF9  " + MTranslate("OPEN STREAM"), Stream_Click);
            menu.Items.Add(new Separator { Style = (Style)System.Windows.Application.Current.FindResource("CtxSep") });
            TrayNav(menu, "\uD83D\uDED2  " + MTranslate("OPEN STORE"), Store_Click);
            menu.Items.Add(new Separator { Style = (Style)System.Windows.Application.Current.FindResource("CtxSep") });

            var settingsItem = new MenuItem { Header = "\u2699  " + MTranslate("SETTINGS") };
            // Settings opens as the Settings section of the career page, not as the separate
            // SettingsWindow used by the update path further down.
            settingsItem.Click += (s, e) => OpenCareer("Settings");
            menu.Items.Add(settingsItem);
            }

            menu.Items.Add(new Separator { Style = (Style)System.Windows.Application.Current.FindResource("CtxSep") });

            // The header includes the fee read from ActionFeeService.CreateStickyNote, so the
            // price shown is the same value passed to TryChargeAsync on click.
            var stickyItem = new MenuItem { Header = $"📌  {MTranslate("CREATE STICKY NOTE")}  ·  {EvmeRen.Services.Economy.ActionFeeService.CreateStickyNote} CR" };
            stickyItem.Click += async (s, e) =>
            {
                var stickyService = App.Services.GetService<EvmeRen.Services.Social.StickyNoteService>();
                var windowManager = App.Services.GetService<EvmeRen.Services.Social.StickyNoteWindowManager>();
                if (stickyService != null && windowManager != null)
                {
                    var library = await stickyService.LoadAsync();
                    // The checks run in order: first the content limit against the current note
                    // count, then the fee charge. If either fails, the handler returns before any
                    // note exists, and the fee is only taken after the limit check has passed.
                    if (!EvmeRen.Helpers.ProContentLimitGate.EnsureCanAdd(library.Notes.Count)) return;
                    if (!await EvmeRen.Services.Economy.ActionFeeService.TryChargeAsync(
                            EvmeRen.Services.Economy.ActionFeeService.CreateStickyNote, "sticky_create", "Created sticky note"))
                        return;

                    // The note is created first, then positioned and saved, then opened, so its
                    // window opens at the saved position.
                    var note = await stickyService.AddNoteAsync("");
                    double screenW = SystemParameters.WorkArea.Width;
                    double screenH = SystemParameters.WorkArea.Height;
                    // Offsets are measured from the right and bottom edges of the work area; for a
                    // 1920 by 1040 work area the note lands at X 1670, Y 765.
                    note.X = screenW - 250;
                    note.Y = screenH - 275;
                    await stickyService.UpdateNoteAsync(note);
                    await windowManager.OpenNoteAsync(note, false);
                }
            };
            menu.Items.Add(stickyItem);

            menu.Items.Add(new Separator { Style = (Style)System.Windows.Application.Current.FindResource("CtxSep") });

            var exitItem = new MenuItem { Header = "\u2716  " + MTranslate("EXIT APP") };
            exitItem.Click += (s, e) => ExitApplication();
            menu.Items.Add(exitItem);

            try
            {
                // A pack URI loads the cursor from the application's embedded resources; any
                // failure here leaves the menu with its default cursor.
                var cursorUri = new Uri("pack://application:,,,/custom_cursors/LightGrayTriangle.cur", UriKind.Absolute);
                var cursorInfo = System.Windows.Application.GetResourceStream(cursorUri);
                if (cursorInfo != null)
                {
                    menu.Cursor = new Cursor(cursorInfo.Stream);
                }
            }
            catch { }

            // Placement is set before IsOpen because opening is what positions the popup at the
            // mouse pointer.
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Renders the GS Launcher glyph into a tray-menu-sized Viewbox.
        /// </summary>
        private static System.Windows.Controls.Viewbox BuildGsLauncherMenuIcon()
        {
            // Five squares sit at offsets that form a plus shape: one above, one left, one right
            // and one below the centre square. The Viewbox scales the canvas, whose side is
            // GroupByTitleIconGutter, to 16 by 16.
            var canvas = new Canvas { Width = GroupByTitleIconGutter, Height = GroupByTitleIconGutter };
            AddGsLauncherGlyphRect(canvas, 9, 1);
            AddGsLauncherGlyphRect(canvas, 1, 9);
            AddGsLauncherGlyphRect(canvas, 9, 9);
            AddGsLauncherGlyphRect(canvas, 17, 9);
            AddGsLauncherGlyphRect(canvas, 9, 17);
            return new Viewbox { Width = 16, Height = 16, Child = canvas };
        }

        private void ExitApplication()
        {
            // The flag is set before Close because Close raises Closing synchronously, so anything
            // reading _forceExit during that close already sees it set.
            _forceExit = true;
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            try
            {
                // Hiding the icon before Dispose removes it from the notification area, and
                // setting the field to null stops later code from using a disposed icon.
                if (_notifyIcon != null)
                {
                    _notifyIcon.Visible = false;
                    _notifyIcon.Dispose();
                    _notifyIcon = null;
                }
                base.OnClosed(e);
            }
            catch { }
        }

        public void UpdateBackgroundImage()
        {
            ViewModel.UpdateThemeBackgrounds();
        }

        /// <summary>
        /// Restores the window, then either brings forward an open SettingsWindow on its updates
        /// section or, if none is open, opens a new modal one owned by this window. That
        /// constructor call differs from the one in Settings_Click only in its second argument.
        /// </summary>
        internal void RestoreAndOpenUpdateSettings()
        {
            try { RestoreFromSystemTray(); } catch { }

            try
            {
                // Reusing ActiveInstance avoids a second settings window. Activate has its own
                // try, so if it throws the method still returns without opening another window.
                var existing = Views.Windows.SettingsWindow.ActiveInstance;
                if (existing != null)
                {
                    existing.NavigateToUpdates();
                    try { existing.Activate(); } catch { }
                    return;
                }

                var dialog = new Views.Windows.SettingsWindow(GameAddingInitiated, true, false)
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };

                // ShowDialog blocks this call until the dialog closes.
                dialog.ShowDialog();
            }
            catch { }
        }

        internal void RestoreAndShowUpdateReadyModal()
        {
            try { RestoreFromSystemTray(); } catch { }
            // The null-conditional skips the modal when UpdateReadyModal is null.
            try { UpdateReadyModal?.Show(this); } catch { }
        }

        /// <summary>Tray: unhide, bring to front and open the games library.</summary>
        internal void RestoreAndOpenLibrary()
        {
            try { RestoreFromSystemTray(); } catch { }
            try { NavigateToPCGamesSplitView(); } catch { }
        }

        /// <summary>Tray: unhide, bring to front and open Retro.</summary>
        internal void RestoreAndOpenRetro()
        {
            try { RestoreFromSystemTray(); } catch { }
            try { Retro_Click(null, null); } catch { }
        }

        /// <summary>
        /// Opens the trophy case first and then queues the reveal, because the page the reveal
        /// targets may only exist after navigation has run.
        /// </summary>
        internal void RestoreAndRevealTrophyObject(string artKey)
        {
            try { RestoreFromSystemTray(); } catch { }
            try
            {
                OpenCareer("TrophyCase");
                QueueTrophyObjectReveal(artKey, attempt: 0);
            }
            catch { }
        }

        /// <summary>
        /// Each attempt runs at ApplicationIdle, after pending layout and render work. With attempt
        /// starting at 0, at most SettleTicksBeforePreload plus one checks run; after that the
        /// reveal is dropped without notice.
        /// </summary>
        private void QueueTrophyObjectReveal(string artKey, int attempt)
        {
            // The career page may not be mounted yet; retry at idle priority
            // until it exists or the attempts run out.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                try
                {
                    var page = this.CareerProfilePageContent;
                    if (page != null)
                    {
                        page.RevealTrophyObject(artKey, 0);
                        return;
                    }
                    if (attempt < SettleTicksBeforePreload)
                    {
                        QueueTrophyObjectReveal(artKey, attempt + 1);
                    }
                }
                catch { }
            }));
        }

        internal void RestoreAndOpenPlayToAdd()
        {
            try { RestoreFromSystemTray(); } catch { }
            try { GameAddToastNotifier.InvokePendingPlayToAdd(); } catch { }
        }

        private void GogAvatarImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // An empty profile URL makes the avatar click do nothing. Otherwise OpenInPulseBrowser
            // receives the URL and the translated "{0} Profile" text filled with the platform
            // name.
            if (string.IsNullOrEmpty(ViewModel.GogProfileUrl)) return;
            OpenInPulseBrowser(ViewModel.GogProfileUrl, string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("{0} Profile"), "GOG"));
        }

        private void SteamAvatarImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (string.IsNullOrEmpty(ViewModel.SteamProfileUrl)) return;
            OpenInPulseBrowser(ViewModel.SteamProfileUrl, string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("{0} Profile"), "Steam"));
        }
    }
}
