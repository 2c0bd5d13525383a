/*
 * Handles four jobs for the main window: navbar position math and drag reordering, hover
 * animations that reveal nav pill labels, the "not a game" report flow, and the short-lived
 * notification banner. A report starts at ReportNotAGame_Click, which opens an overlay with a
 * callback. The callback leads to HandleNotAGameReportAsync, which submits to the server client.
 * On success it records the entry in LocalNonGameStore, removes matching library rows and saves.
 * RestoreReportedNonGameAsync reverses that from the stored JSON snapshot. Every notification goes
 * through ApplyNotification, which keeps one shared timer in NotificationTimerService so that the
 * newest banner replaces any older one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.ViewModels.Dialogs;
using EvmeRen.Controls.NowPlaying;

namespace EvmeRen
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Treats the children as laid out left to right and adds up each one's left margin, width
        /// and right margin until the target is reached. It returns the target's left edge after
        /// its own left margin. Example: child A has margins 4/4 and width 40, and target B has a
        /// left margin of 4, so the result is 4+40+4+4 = 52. If the target is not found, the result
        /// is the full run width. With no panel it returns 0. Children that are not
        /// FrameworkElements add nothing.
        /// </summary>
        private double LayoutLeftOf(FrameworkElement target)
        {
            double x = 0;
            if (NavbarButtonsStackPanel == null) return x;
            foreach (var child in NavbarButtonsStackPanel.Children)
            {
                if (child is not FrameworkElement fe) continue;
                x += fe.Margin.Left;
                if (ReferenceEquals(fe, target)) return x;
                x += fe.ActualWidth + fe.Margin.Right;
            }
            return x;
        }
        /// <summary>
        /// Midpoint of a button in panel coordinates. For example, a left edge of 52 and a width of
        /// 40 give 72.
        /// </summary>
        private double CenterOf(Button b) => LayoutLeftOf(b) + b.ActualWidth / 2.0;

                /// <summary>
                /// Moves the dragged button past its right neighbour, but only when that neighbour
                /// is a Button with a string Tag. Other children act as fixed stops. After
                /// RemoveAt(i) the neighbour slides to index i, so inserting at i+1 places the
                /// dragged button just after it.
                /// </summary>
                private void MoveDraggedRightOne()
        {
            if (_dragButton == null || NavbarButtonsStackPanel == null) return;
            var kids = NavbarButtonsStackPanel.Children;
            int i = kids.IndexOf(_dragButton);
            if (i < 0 || i + 1 >= kids.Count) return;
            if (kids[i + 1] is not Button nb || nb.Tag is not string) return;
            kids.RemoveAt(i);
            kids.Insert(i + 1, _dragButton);
        }
        /// <summary>
        /// Mirror of the right move. The i &lt;= 0 test covers both "not in the panel" (-1) and
        /// "already first". Inserting at i-1 after removal puts the button just before its former
        /// left neighbour.
        /// </summary>
        private void MoveDraggedLeftOne()
        {
            if (_dragButton == null || NavbarButtonsStackPanel == null) return;
            var kids = NavbarButtonsStackPanel.Children;
            int i = kids.IndexOf(_dragButton);
            if (i <= 0) return;
            if (kids[i - 1] is not Button nb || nb.Tag is not string) return;
            kids.RemoveAt(i);
            kids.Insert(i - 1, _dragButton);
        }


        /// <summary>
        /// Hovering expands this button's label pill.
        /// </summary>
        private void NavRevealButton_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is Button btn) AnimateNavReveal(btn, true);
        }

        /// <summary>
        /// Leaving collapses the pill back to zero width.
        /// </summary>
        private void NavRevealButton_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender is Button btn) AnimateNavReveal(btn, false);
        }

        /// <summary>
        /// Looks up three named template parts and does nothing unless all three exist. It animates
        /// the label host's width, an 8px gap and the label's opacity. Showing is slightly slower
        /// than hiding: 0.15s versus 0.13s for width, and 0.17s versus 0.10s for fade. Sibling
        /// buttons to the left in the same grid row are then slid left so the widened pill does not
        /// cover them.
        /// </summary>
        private void AnimateNavReveal(Button btn, bool show)
        {
            try
            {
                var template = btn.Template;
                if (template == null) return;
                var host = template.FindName("NavPillLabelHost", btn) as Border;
                var gap = template.FindName("NavPillLeftGap", btn) as Border;
                var label = template.FindName("NavPillLabel", btn) as TextBlock;
                if (host == null || gap == null || label == null) return;
                // The hovered button gets a Z-index one above the resting value, so its expanding
                // pill draws over neighbours.
                Panel.SetZIndex(btn, show ? 100003 : 100002);

                double targetWidth = 0;
                if (show)
                {
                    // Measures with unlimited space to get the label's natural text width, even
                    // while its host is still at zero width. If that width comes back as zero, 100
                    // is used instead.
                    label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    targetWidth = label.DesiredSize.Width;
                    if (targetWidth <= 0) targetWidth = 100;
                }
                var dur = new Duration(TimeSpan.FromSeconds(show ? 0.15 : 0.13));
                host.BeginAnimation(FrameworkElement.WidthProperty,
                    new DoubleAnimation(targetWidth, dur));
                gap.BeginAnimation(FrameworkElement.WidthProperty,
                    new DoubleAnimation(show ? 8 : 0, dur));
                label.BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation(show ? 1 : 0, new Duration(TimeSpan.FromSeconds(show ? 0.17 : 0.10))));

                // Step is the width of the first other child in the host's StackPanel, with a
                // fallback of 20. The loop breaks on the first such child even when its width is
                // zero.
                double step = 20;
                if (host.Parent is StackPanel sp)
                {
                    foreach (UIElement kid in sp.Children)
                    {
                        if (kid is not FrameworkElement fe || ReferenceEquals(fe, host) || ReferenceEquals(fe, gap)) continue;
                        if (fe.ActualWidth > 0) step = fe.ActualWidth;
                        break;
                    }
                }
                // The leftward shift grows with the label width. With a label width of 80 and a
                // step of 24, shift = -(80 + 12 - 20) = -72. A label of 10 with a step of 20 gives
                // max(0, 0) = 0, so there is no shift. When hiding, the shift is always 0, which
                // slides the siblings back.
                double shift = show ? -System.Math.Max(0, targetWidth + step / 2 - 20) : 0;

                if (btn.Parent is Grid grid)
                {
                    // Only siblings in the same row and a lower column that already have a
                    // TranslateTransform are moved. All of them share one animation instance.
                    int row = Grid.GetRow(btn), col = Grid.GetColumn(btn);
                    var shiftAnim = new DoubleAnimation(shift, dur);
                    foreach (UIElement kid in grid.Children)
                    {
                        if (kid is UIElement ue && !ReferenceEquals(ue, btn)
                            && Grid.GetRow(ue) == row && Grid.GetColumn(ue) < col
                            && ue.RenderTransform is TranslateTransform tt)
                            tt.BeginAnimation(TranslateTransform.XProperty, shiftAnim);
                    }
                }
            }
            catch (Exception ex)
            {
                // Hover failures are only logged, so a bad template never interrupts mouse
                // handling.
                CrashLogger.Breadcrumb("AnimateNavReveal (suppressed): " + ex.Message);
            }
        }

                /// <summary>
                /// Short alias for the localisation lookup used by every user-facing string below.
                /// </summary>
                private static string TrNag(string s) => EvmeRen.Helpers.Localization.LocalizationManager.Tr(s);

                /// <summary>
                /// Requires a GameData selected in the games list, otherwise it returns silently.
                /// The identity signature is captured before the overlay opens. The callback closes
                /// over this game object, so a later submission acts on the game selected at click
                /// time, not on whatever is selected then.
                /// </summary>
                private void ReportNotAGame_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var gamesList = GamesListControl;
                var game = gamesList?.SelectedItem as GameData;
                if (game == null) return;

                var identity = ExeIdentitySignature.Capture(game);

                var vm = new NotAGameReportViewModel(game, identity, v => OnNotAGameReportSubmitted(game, v));
                var overlay = NotAGameReportOverlay;
                overlay.Show(vm);
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("ReportNotAGame_Click (suppressed): " + ex.Message);
            }
        }

        /// <summary>
        /// The returned task is discarded. HandleNotAGameReportAsync wraps each of its stages in
        /// its own try/catch.
        /// </summary>
        private void OnNotAGameReportSubmitted(GameData game, NotAGameReportViewModel vm)
        {
            if (vm == null) return;

            _ = HandleNotAGameReportAsync(game, vm);
        }

                /// <summary>
                /// Runs in three stages, each guarded separately: submit, then local removal, then
                /// notification. A missing client, a thrown exception or a non-Ok result all
                /// produce an error code ("server_error" when none is given). The method then
                /// returns before any local change, so the game stays in the library.
                /// ConfigureAwait(true) keeps the continuation on the UI thread, which the later
                /// edits to ViewModel.Games and controls rely on.
                /// </summary>
                private async Task HandleNotAGameReportAsync(GameData game, NotAGameReportViewModel vm)
        {
            string error = null;
            int retryHours = 0;
            int dailyLimit = 0;
            try
            {
                var client = App.Services?.GetService<EvmeRen.Services.Server.NonGameReportClient>();
                if (client == null)
                {
                    error = "server_error";
                }
                else
                {
                    var result = await client.SubmitAsync(vm.GameTitle, vm.Platform, vm.AppId, vm.Identity).ConfigureAwait(true);
                    if (!result.Ok)
                    {
                        error = result.Error ?? "server_error";
                        retryHours = result.RetryAfterHours;
                        dailyLimit = result.DailyLimit;
                    }
                }
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("HandleNotAGameReportAsync/submit (suppressed): " + ex.Message);
                error = "server_error";
            }

            if (error != null)
            {
                ShowNotAGameReportFailed(vm.GameTitle, error, retryHours, dailyLimit);
                return;
            }

            // The game is serialized as a snapshot for a later restore. If serialization fails, an
            // empty snapshot is stored and the restore path then has nothing to deserialize.
            bool removedNow = false;
            try
            {
                if (game != null)
                {
                    string snapshot = string.Empty;
                    try { snapshot = JsonSerializer.Serialize(game); }
                    catch (Exception ex) { CrashLogger.Breadcrumb("NotAGame snapshot (suppressed): " + ex.Message); }
                    LocalNonGameStore.Add(game.Platform, game.AppId, vm.Identity, game.Name, vm.GameTitle, snapshot);

                    removedNow = RemoveEntryFromLibraryCompletely(game);
                    if (removedNow)
                    {
                        // Passes the title through the same TakeUnannounced filter that
                        // ReportNonGameEntriesRemoved uses, and discards the result. That way the
                        // explicit message below is the one shown for this title.
                        NonGameRemovalAnnouncements.TakeUnannounced(new List<string> { vm.GameTitle });
                        // Both the games list and the historical list are saved before the view is
                        // re-filtered and the search placeholder refreshed.
                        await SaveGamesAsync();
                        await SaveHistoricalGamesAsync();
                        ApplyGamesFilter();
                        UpdateSearchPlaceholders();
                    }
                }
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("HandleNotAGameReportAsync/remove (suppressed): " + ex.Message); }
            try
            {
                // The report counts as sent either way. The wording only changes with whether any
                // library row actually matched and was removed.
                ShowNotificationText(removedNow
                    ? string.Format(TrNag("Removed {0} from your library and sent it to staff for review."), vm.GameTitle)
                    : string.Format(TrNag("Thanks — {0} was sent to staff for review."), vm.GameTitle));
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("HandleNotAGameReportAsync/notify (suppressed): " + ex.Message); }
        }

                /// <summary>
                /// A "rate_limited" error gets its own dialog with three paragraphs. The daily
                /// limit count and retry hours are only included when they are positive; zero falls
                /// back to the general wording. Every other code is mapped through
                /// FriendlyReportError. Both variants tell the user the game is still in the
                /// library.
                /// </summary>
                private void ShowNotAGameReportFailed(string title, string error, int retryHours, int dailyLimit)
        {
            try
            {
                string heading;
                string message;
                if (error == "rate_limited")
                {
                    heading = TrNag("Daily report limit reached");
                    string limitPart = dailyLimit > 0
                        ? string.Format(TrNag("You have sent the most reports allowed in one day ({0})."), dailyLimit)
                        : TrNag("You have sent the most reports allowed in one day.");
                    string retryPart = retryHours > 0
                        ? string.Format(TrNag("You can report this again in about {0} hours. The limit covers a rolling 24 hours rather than resetting at midnight, so it frees up gradually."), retryHours)
                        : TrNag("The limit covers a rolling 24 hours rather than resetting at midnight, so it frees up gradually.");
                    message = limitPart + "\n\n"
                        + string.Format(TrNag("{0} was NOT sent and is still in your library, so nothing has been lost."), title) + "\n\n"
                        + retryPart;
                }
                else
                {
                    heading = TrNag("Report not sent");
                    message = FriendlyReportError(error) + "\n\n"
                        + string.Format(TrNag("{0} is still in your library, so you can try again."), title);
                }
                EvmeRen.Views.Dialogs.DarkMessageBox.Show(message, heading,
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("ShowNotAGameReportFailed (suppressed): " + ex.Message); }
        }

        /// <summary>
        /// Collects matches first and removes them afterwards, because removing from
        /// ViewModel.Games while enumerating it would break the enumeration. Matches include the
        /// same object plus any duplicate that IsSameLibraryEntry accepts, so every copy goes at
        /// once. Returns true when at least one removal succeeded, and false on null input or
        /// failure.
        /// </summary>
        private bool RemoveEntryFromLibraryCompletely(GameData game)
        {

            bool anyRemoved = false;
            try
            {
                if (game == null || ViewModel?.Games == null) return false;

                var matches = new System.Collections.Generic.List<GameData>();
                foreach (var existing in ViewModel.Games)
                {
                    if (existing == null) continue;
                    if (ReferenceEquals(existing, game)) { matches.Add(existing); continue; }
                    if (IsSameLibraryEntry(existing, game)) matches.Add(existing);
                }

                foreach (var m in matches)
                    if (ViewModel.Games.Remove(m)) anyRemoved = true;
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("RemoveEntryFromLibraryCompletely (suppressed): " + ex.Message); }
            return anyRemoved;
        }

                /// <summary>
                /// When both entries have an AppId, only platform and AppId are compared,
                /// case-insensitively, and names are ignored. For example, "Steam"/"123" matches
                /// "steam"/"123". Otherwise platform and name decide. Entries whose first name is
                /// blank never match by name.
                /// </summary>
                private static bool IsSameLibraryEntry(GameData a, GameData b)
        {
            if (a == null || b == null) return false;

            if (!string.IsNullOrWhiteSpace(a.AppId) && !string.IsNullOrWhiteSpace(b.AppId))
                return string.Equals(a.Platform, b.Platform, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(a.AppId, b.AppId, StringComparison.OrdinalIgnoreCase);

            return string.Equals(a.Platform, b.Platform, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(a.Name) && string.Equals(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
        }

                /// <summary>
                /// A null code is treated as empty and falls to the default text. Codes not listed
                /// here also get the generic "try again later" message.
                /// </summary>
                private static string FriendlyReportError(string error)
        {
            switch (error ?? string.Empty)
            {
                case "not_signed_in": return TrNag("Sign in to EvmeRen to send a report.");
                case "rate_limited": return TrNag("You have reached the daily limit for reports. Please try again later.");
                case "not_identifiable": return TrNag("EvmeRen could not identify this program well enough to report it.");
                default: return TrNag("Could not send that right now. Please try again later.");
            }
        }

                        /// <summary>
                        /// Passes the titles through TakeUnannounced so that only titles not yet
                        /// announced produce a notification. If every title was already announced,
                        /// nothing is shown.
                        /// </summary>
                        private void ReportNonGameEntriesRemoved(List<string> removedTitles)
        {
            try
            {
                if (removedTitles == null || removedTitles.Count == 0) return;
                var newOnes = NonGameRemovalAnnouncements.TakeUnannounced(removedTitles);
                if (newOnes.Count == 0) return; NotifyNonGameEntriesRemoved(newOnes);
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("ReportNonGameEntriesRemoved (suppressed): " + ex.Message); }
        }

        /// <summary>
        /// A single title is named in the message, while two or more are reported only as a count.
        /// Showing is queued at Background priority so it runs after pending higher-priority
        /// dispatcher work. Any failure inside the queued call is swallowed.
        /// </summary>
        private void NotifyNonGameEntriesRemoved(List<string> removedTitles)
        {
            try
            {
                if (removedTitles == null || removedTitles.Count == 0) return;
                var message = removedTitles.Count == 1
                    ? string.Format(TrNag("{0} was removed from your library — it's an app, not a game."), removedTitles[0])
                    : string.Format(TrNag("{0} entries were removed from your library — they're apps, not games."), removedTitles.Count);

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try { ShowNotificationText(message); } catch { }
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("NotifyNonGameEntriesRemoved (suppressed): " + ex.Message); }
        }

                /// <summary>
                /// Order matters. The store entry is removed first, and if that fails nothing else
                /// happens and the result is false. Then the snapshot is deserialized, and a null
                /// or nameless result returns false. Duplicates are detected by comparing
                /// ComputeInternalId values case-insensitively. If the game is already present it
                /// is not added again, but the method still returns true.
                /// </summary>
                internal async Task<bool> RestoreReportedNonGameAsync(EvmeRen.Helpers.LocalNonGameStore.Entry entry)
        {
            if (entry == null) return false;

            bool unblocked = false;
            try { unblocked = EvmeRen.Helpers.LocalNonGameStore.Remove(entry); } catch { }
            if (!unblocked) return false;

            GameData restored = null;
            try
            {
                if (!string.IsNullOrWhiteSpace(entry.GameJson))
                    restored = JsonSerializer.Deserialize<GameData>(entry.GameJson);
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("RestoreReportedNonGame/deserialize (suppressed): " + ex.Message); }

            if (restored == null || string.IsNullOrWhiteSpace(restored.Name)) return false;

            try
            {
                bool alreadyPresent = ViewModel.Games.Any(g =>
                    g != null && string.Equals(EvmeRen.Services.Economy.InternalIdHelper.ComputeInternalId(g),
                        EvmeRen.Services.Economy.InternalIdHelper.ComputeInternalId(restored), StringComparison.OrdinalIgnoreCase));

                if (!alreadyPresent)
                {
                    // Clears both flags so the restored row is not filtered out by
                    // ApplyGamesFilter.
                    restored.IsHidden = false;
                    restored.IsRemovedFromLibrary = false;
                    ViewModel.Games.Add(restored);
                    await SaveGamesAsync();
                    ApplyGamesFilter();
                    UpdateSearchPlaceholders();
                    EvmeRen.Services.Platform.ImageStorageService.LoadCoverImageForRow(restored);
                }
                return true;
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("RestoreReportedNonGame/add (suppressed): " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Opens a re-authentication window owned by this window. Closing it in any way queues an
        /// automatic Steam authentication attempt. Errors while opening are ignored.
        /// </summary>
        public void ShowSteamReAuthNotification()
        {
            try
            {
                var win = new EvmeRen.Views.Windows.SteamReAuthNotificationWindow { Owner = this };
                win.Closed += (_, _) => Dispatcher.BeginInvoke(new Action(async () => await _steamManager.AutoAuthenticateSteamAsync(this)));
                win.Show();
            }
            catch { }
        }
        /// <summary>
        /// Repaints the search box border's background as a gradient driven by
        /// ViewModel.ProgressPercentage; no width is set.
        /// </summary>
        internal void UpdateProgressBarWidth()
        {
            if (SplitDetailSearchBoxBorder != null)
                SplitDetailSearchBoxBorder.Background = ThemeService.CreateProgressGradient(ViewModel.ProgressPercentage);
        }
        /// <summary>
        /// Defaults: fullscreen offset on, no extra horizontal offset.
        /// </summary>
        public void ShowNotificationText(string message)
            => ShowNotificationText(message, true, 0);
        public void ShowNotificationText(string message, bool useFullscreenOffset)
            => ShowNotificationText(message, useFullscreenOffset, 0);
        /// <summary>
        /// Calls from other threads are re-posted to the UI thread with the same arguments. The
        /// left margin is the centred position shifted by a constant 650. Example: a canvas of 1600
        /// and a text width of 200 give 800-100-650 = 50. The top sits 8px below PulseButton's
        /// bottom-right corner in window coordinates, at least 8, or 90 if that lookup throws. The
        /// banner then stays for 5 seconds.
        /// </summary>
        public void ShowNotificationText(string message, bool useFullscreenOffset,
                                         double extraOffsetX)
        {
            if (!Dispatcher.CheckAccess())
            {
                try { Dispatcher.BeginInvoke(new Action(() =>
                    ShowNotificationText(message, useFullscreenOffset, extraOffsetX))); }
                catch { }
                return;
            }
            try
            {
                var translatedMessage = EvmeRen.Helpers.Localization.LocalizationManager.Tr(message);
                NotificationTextInner.Text = translatedMessage;
                NotificationText.Visibility = Visibility.Visible;
                // Forces layout so ActualWidth reflects the new text. If it is still zero, an
                // unconstrained Measure supplies the width instead.
                NotificationText.UpdateLayout();
                var width = NotificationText.ActualWidth;
                if (width <= 0) { NotificationText.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity)); width = NotificationText.DesiredSize.Width; }

                double canvasWidth = (RootCanvas != null && RootCanvas.ActualWidth > 0)
                                     ? RootCanvas.ActualWidth : this.ActualWidth;
                double marginLeft = canvasWidth / 2 - width / 2 - 650;
                double marginTop = 90;
                try
                {
                    PulseButton.UpdateLayout();
                    var btnTop = PulseButton.TranslatePoint(
                        new System.Windows.Point(PulseButton.ActualWidth, PulseButton.ActualHeight),
                        this);
                    marginTop = btnTop.Y + 8; if (marginTop < 8) marginTop = 8;
                }
                catch { }

                // A visible status label pushes the banner past its right edge plus 10. Example: a
                // margin of 600 and a width of 150 give 600+150+10-650 = 110, which is greater
                // than 50, so 110 is used.
                if (ViewModel.IsStatusLabelVisible)
                {
                    AddingGamesStatusTextLabel.UpdateLayout();
                    var statusRight = AddingGamesStatusTextLabel.Margin.Left
                                      + AddingGamesStatusTextLabel.ActualWidth + 10 - 650;
                    if (statusRight > marginLeft) marginLeft = statusRight;
                }
                marginLeft += extraOffsetX;

                // The clamp at -650 is a zero left edge before the shared 650 offset.
                if (marginLeft < -650) marginLeft = -650;

                ApplyNotification(translatedMessage, marginLeft, marginTop, 5);
            }
            catch (Exception ex)
            {
                EvmeRen.Helpers.CrashLogger.Breadcrumb($"ShowNotificationText (suppressed): {ex.Message}");
            }
        }
        /// <summary>
        /// Uses the same UI-thread hop and horizontal centring as ShowNotificationText. It sits 5px
        /// above the top margin of AccountDisplayContainer, or above 110 when there is none.
        /// Example: 110 - 30 - 5 = 75, with a floor of 8. The caller chooses how long it stays.
        /// </summary>
        public void ShowFullscreenHint(string message, double holdSeconds)
        {
            if (!Dispatcher.CheckAccess())
            {
                try { Dispatcher.BeginInvoke(new Action(() =>
                    ShowFullscreenHint(message, holdSeconds))); }
                catch { }
                return;
            }
            try
            {
                var translatedMessage = EvmeRen.Helpers.Localization.LocalizationManager.Tr(message);
                NotificationTextInner.Text = translatedMessage;
                NotificationText.Visibility = Visibility.Visible;
                NotificationText.UpdateLayout();
                var width = NotificationText.ActualWidth;
                var height = NotificationText.ActualHeight;
                if (width <= 0 || height <= 0)
                {
                    NotificationText.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    width = NotificationText.DesiredSize.Width;
                    height = NotificationText.DesiredSize.Height;
                }

                double canvasWidth = (RootCanvas != null && RootCanvas.ActualWidth > 0)
                                     ? RootCanvas.ActualWidth : this.ActualWidth;
                double marginLeft = canvasWidth / 2 - width / 2 - 650;
                double btnTop = AccountDisplayContainer != null ? AccountDisplayContainer.Margin.Top : 110;
                double marginTop = btnTop - height - 5;
                if (marginTop < 8) marginTop = 8;

                ApplyNotification(translatedMessage, marginLeft, marginTop, holdSeconds);
            }
            catch (Exception ex)
            {
                EvmeRen.Helpers.CrashLogger.Breadcrumb($"ShowFullscreenHint (suppressed): {ex.Message}");
            }
        }
        /// <summary>
        /// Stops and clears the previous timer first, so an older banner's timer cannot hide this
        /// one. Passing null to BeginAnimation drops any running fade so the local Opacity of 1
        /// takes effect. The same RenderTransform is reset: X to 0 and Y to -50. It then slides in
        /// from -50 to 0 over ProviderBuildRingShare seconds.
        /// </summary>
        private void ApplyNotification(string translatedText, double marginLeft,
                                       double marginTop, double holdSeconds)
        {
            NotificationTimerService.FullscreenNotificationTextTimer?.Stop();
            NotificationTimerService.FullscreenNotificationTextTimer = null;

            NotificationText.HorizontalAlignment = HorizontalAlignment.Left;
            NotificationText.VerticalAlignment = VerticalAlignment.Top;
            NotificationText.Margin = new System.Windows.Thickness(marginLeft, marginTop, 0, 0);
            var marginTT = NotificationText.RenderTransform as TranslateTransform;
            if (marginTT != null) { marginTT.X = 0; }

            NotificationTextInner.Text = translatedText;
            NotificationText.BeginAnimation(UIElement.OpacityProperty, null);
            NotificationText.Opacity = 1;
            var oldTT = NotificationText.RenderTransform as TranslateTransform;
            if (oldTT != null)
            {
                oldTT.BeginAnimation(TranslateTransform.YProperty, null);
                oldTT.Y = -50;
            }

            ViewModel.IsNotificationVisible = true;
            NotificationText.Visibility = Visibility.Visible;

            var tt = NotificationText.RenderTransform as TranslateTransform;
            if (tt != null)
            {
                tt.Y = 0;
                var sb = new Storyboard();
                var slideIn = new DoubleAnimation { From = -50, To = 0, Duration = TimeSpan.FromSeconds(ProviderBuildRingShare) };
                Storyboard.SetTarget(slideIn, tt);
                Storyboard.SetTargetProperty(slideIn, new PropertyPath(TranslateTransform.YProperty));
                sb.Children.Add(slideIn);
                sb.Begin();
            }

            // Fires once: the tick starts a 0.5s fade and then stops the timer.
            var timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(holdSeconds)
            };
            timer.Tick += (_, _) =>
            {
                try
                {
                    var fadeOutSb = new Storyboard();
                    var fadeOut = new DoubleAnimation { From = 1, To = 0, Duration = TimeSpan.FromSeconds(0.5) };
                    Storyboard.SetTarget(fadeOut, NotificationText);
                    Storyboard.SetTargetProperty(fadeOut, new PropertyPath(UIElement.OpacityProperty));
                    fadeOutSb.Children.Add(fadeOut);
                    fadeOutSb.Completed += (_, _) =>
                    {
                        // If a newer notification has replaced this timer in the shared field, the
                        // fade's completion leaves the newer banner alone. Otherwise it hides the
                        // banner and resets opacity and offset for the next one.
                        if (!ReferenceEquals(NotificationTimerService.FullscreenNotificationTextTimer, timer)) return;
                        ViewModel.IsNotificationVisible = false;
                        NotificationText.Visibility = Visibility.Collapsed;
                        NotificationText.Opacity = 1;
                        var t = NotificationText.RenderTransform as TranslateTransform;
                        if (t != null) t.Y = -50;
                    };
                    fadeOutSb.Begin();
                }
                catch { }
                timer.Stop();
            };
            // Stored before starting so the next ApplyNotification can find and stop it.
            NotificationTimerService.FullscreenNotificationTextTimer = timer;
            timer.Start();
        }
        /// <summary>
        /// Dispatcher.Invoke makes this callable from any thread, blocking the caller until the
        /// text is set. Errors are ignored.
        /// </summary>
        public void UpdateSearchPlaceholders()
        {
            try
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    if (SplitDetailSearchPlaceholder != null)
                        SplitDetailSearchPlaceholder.Text = ViewModel.GetSearchPlaceholderText();
                }));
            }
            catch { }
        }
        /// <summary>
        /// When refresh is not allowed, the button is disabled and dimmed to 0.3 opacity.
        /// </summary>
        internal void UpdateRefreshButtonState()
        {
            try
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    RefreshLibraryButton.IsEnabled = ViewModel.CanRefreshLibrary;
                    RefreshLibraryButton.Opacity = ViewModel.CanRefreshLibrary ? 1.0 : 0.3;
                }));
            }
            catch { }
        }
                /// <summary>
                /// Only opens when a game is running or a console session is active, and only when
                /// MainContentGrid exists to host the overlay.
                /// </summary>
                public void ShowNowPlayingOverlay()
        {
            if (NowPlayingVm == null) return;
            if (!NowPlayingVm.IsAnyGameRunning && !NowPlayingVm.IsConsoleSessionActive) return;

            var host = MainContentGrid;
            if (host == null) return;
            NowPlayingOverlay.Show(host, NowPlayingVm);
        }

                /// <summary>
                /// The click is marked handled so it does not bubble further. Scrolling the running
                /// game into view is queued at Background priority, so it runs after the overlay is
                /// shown and pending layout work is done.
                /// </summary>
                private void NowPlayingAccountRegion_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            ShowNowPlayingOverlay();
            Dispatcher.BeginInvoke(new Action(ScrollNowPlayingGameIntoView),
                System.Windows.Threading.DispatcherPriority.Background);
        }
    }
}
