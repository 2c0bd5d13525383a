/*
 * Manages the media-type buttons in the game detail hero area and the alternatives picker attached
 * to them. The buttons are built lazily into DetailHeroVideoTypeRow and start disabled and dim.
 * Each one lights up once RegisterKnownVideoKind records a video of its kind, and
 * RefreshDetailHeroVideoButtonStyles gives the ON pill style to the active kind, or to COVER when
 * no kind is active. During playback every child of the row is moved into an auto-hiding popup
 * over the video frame, and later moved back. Right-click, long-press or menu keys open a shared
 * picker that lists saved videos first and search results after them; a cancellation token and the
 * recorded picker kind keep stale searches from overwriting it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvmeRen.Controls.PublicProfile;
using EvmeRen.Helpers.Diagnostics;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;

namespace EvmeRen;

public partial class MainWindow
{
    /// <summary>
    /// Reparents the media-type buttons (COVER / GAMEPLAY / TRAILER)
    /// into a small auto-hiding popup anchored to the video frame. A
    /// separate popup lets both the video and the buttons keep their
    /// own click ownership.
    /// </summary>
    private void ShowHeroVideoButtonsOverVideo()
    {
        // Both elements are required, since one is the source of the buttons and the other is the
        // popup's anchor; without them the call does nothing.
        if (DetailHeroVideoTypeRow == null || DetailHeroFrame == null) return;

        // The popup, pad and host are built once and reused, so later calls only move the buttons
        // across and reopen the popup.
        if (_heroVideoButtonPopup == null)
        {
            // The host starts at Opacity 0, so the buttons stay invisible until a peek or a hover
            // reveals them. WPF elements at zero opacity still take mouse input, so hovering still
            // works.
            _heroVideoPopupHost = new StackPanel { Orientation = Orientation.Horizontal, Opacity = 0 };
            // An alpha of 1 out of 255 is practically invisible, but unlike a null background it
            // makes the whole padded area hit-testable. MouseEnter therefore fires over the gaps
            // around the buttons and not only over the buttons themselves.
            var padFill = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(1, 0, 0, 0));
            // Freezing makes the brush read-only, so WPF can share it without tracking changes.
            padFill.Freeze();
            _heroVideoPopupPad = new Border
            {
                Background = padFill,
                Padding = new Thickness(10, 8, GroupByTitleIconGutter, 16),
                Child = _heroVideoPopupHost
            };
            // Hovering the pad keeps the buttons shown for as long as the mouse stays. Leaving
            // hides them at once. Both paths go through SetHeroVideoButtonsRevealed, which also
            // stops the peek timer.
            _heroVideoPopupPad.MouseEnter += (_, _) => SetHeroVideoButtonsRevealed(true);
            _heroVideoPopupPad.MouseLeave += (_, _) => SetHeroVideoButtonsRevealed(false);
            // StaysOpen keeps the popup from closing on outside clicks, so only
            // RestoreHeroVideoButtonsToPanel closes it. AllowsTransparency lets the opacity
            // changes show through. Relative placement positions it at the two offsets from
            // DetailHeroFrame's top-left corner.
            _heroVideoButtonPopup = new System.Windows.Controls.Primitives.Popup
            {
                Child = _heroVideoPopupPad,
                AllowsTransparency = true,
                StaysOpen = true,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Relative,
                PlacementTarget = DetailHeroFrame,
                HorizontalOffset = 10,
                VerticalOffset = NavLongPressMoveTolerance
            };
        }

        // Pull the buttons out of the title row and reparent them into the
        // popup host.
        var pulled = new List<UIElement>();
        // The children are copied out first because a collection can't be changed while it is
        // enumerated. An element also has to leave its old parent before another panel accepts it.
        // Every child moves, including the alternatives picker if EnsureHeroVideoPickerBuilt has
        // already added it to the row.
        foreach (UIElement child in DetailHeroVideoTypeRow.Children) pulled.Add(child);
        DetailHeroVideoTypeRow.Children.Clear();
        foreach (var child in pulled) _heroVideoPopupHost.Children.Add(child);

        _heroVideoButtonPopup.IsOpen = true;
        // Opening shows the buttons briefly so the user sees they exist; after that they fade out
        // unless hovered.
        PeekHeroVideoButtons();

        // Records the popup state, how many children were moved and how many remain in the row.
        // The last count is 0 right after the Clear above.
        UiStallProbe.Mark($"HeroVideo.ButtonsPopup open={_heroVideoButtonPopup.IsOpen} children={_heroVideoPopupHost.Children.Count} rowLeftBehind={DetailHeroVideoTypeRow.Children.Count}");
    }

    /// <summary>Explicit show/hide for the button popup. Cancels any
    /// pending timer so a hover reveal can't race a stale hide tick.</summary>
    private void SetHeroVideoButtonsRevealed(bool revealed)
    {
        // Does nothing until ShowHeroVideoButtonsOverVideo has built the host.
        if (_heroVideoPopupHost == null) return;
        // Stopping the timer here means a pending tick can't hide the buttons just after a hover
        // revealed them.
        _heroVideoButtonsPeekTimer?.Stop();
        _heroVideoPopupHost.Opacity = revealed ? 1 : 0;
    }

    /// <summary>Reveals the button popup for 3 seconds (or longer if the
    /// mouse parks on it).</summary>
    private void PeekHeroVideoButtons()
    {
        if (_heroVideoPopupHost == null) return;
        _heroVideoPopupHost.Opacity = 1;
        // The timer and its Tick handler are created once; later peeks reuse the same instance, so
        // the handler is never attached twice.
        if (_heroVideoButtonsPeekTimer == null)
        {
            _heroVideoButtonsPeekTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(3)
            };
            _heroVideoButtonsPeekTimer.Tick += (_, _) =>
            {
                // Stopping on the first tick makes the timer one-shot instead of firing every 3
                // seconds.
                _heroVideoButtonsPeekTimer.Stop();
                // If the mouse rests on the pad when time runs out, the buttons stay visible and
                // the pad's MouseLeave hides them later.
                if (_heroVideoPopupPad != null && _heroVideoPopupPad.IsMouseOver) return;
                if (_heroVideoPopupHost != null) _heroVideoPopupHost.Opacity = 0;
            };
        }
        // Stop followed by Start restarts the countdown. Peeks at 0 s and at 2 s therefore hide
        // the buttons at 5 s, not at 3 s.
        _heroVideoButtonsPeekTimer.Stop();
        _heroVideoButtonsPeekTimer.Start();
    }

    private void OnHeroVideoKeyDown(object? sender, KeyEventArgs e)
    {
        // The stage's Tag holds the inline player; without one, keys pass through unhandled.
        if ((DetailHeroVideoStage?.Tag) is not ProfileInlineVideo profileVideo) return;
        // In full screen only the player's own exit keys are handled, and they leave full screen
        // rather than stopping playback. Any other key is left alone.
        if (profileVideo.IsFullScreen)
        {
            if (!ProfileInlineVideo.IsFullScreenExitKey(e)) return;
            profileVideo.ExitFullScreen();
            e.Handled = true;
            return;
        }
        // Outside full screen, Escape stops playback, and it is marked handled so it doesn't reach
        // other window handlers.
        if (e.Key != Key.Escape) return;
        StopDetailHeroVideoPlayback();
        e.Handled = true;
    }

    /// <summary>
    /// Sends the buttons back to DetailHeroVideoTypeRow and closes the
    /// popup.
    /// </summary>
    private void RestoreHeroVideoButtonsToPanel()
    {
        // Nothing to restore if the popup was never built or the row is gone.
        if (_heroVideoButtonPopup == null || _heroVideoPopupHost == null) return;
        if (DetailHeroVideoTypeRow == null) return;
        var pulled = new List<UIElement>();
        // The same copy, clear and add sequence as when pulling the buttons out, run in the
        // opposite direction.
        foreach (UIElement child in _heroVideoPopupHost.Children) pulled.Add(child);
        _heroVideoPopupHost.Children.Clear();
        foreach (var child in pulled) DetailHeroVideoTypeRow.Children.Add(child);
        _heroVideoButtonsPeekTimer?.Stop();
        _heroVideoPopupHost.Opacity = 1;
        _heroVideoButtonPopup.IsOpen = false;
    }

    private void KeepHeroVideoButtonsAnchored()
    {
        // A WPF popup doesn't follow its placement target when the target moves, so this
        // re-anchors an open popup. A closed popup is skipped.
        if (_heroVideoButtonPopup == null || !_heroVideoButtonPopup.IsOpen) return;
        // Nudging the offset makes the popup re-evaluate its placement.
        double probe = _heroVideoButtonPopup.HorizontalOffset;
        // Changing the offset and then restoring it raises two property changes, which forces a
        // reposition but ends at the original value; the 0.01 step is never visible.
        _heroVideoButtonPopup.HorizontalOffset = probe + 0.01;
        _heroVideoButtonPopup.HorizontalOffset = probe;
    }

    /// <summary>
    /// Lower the popup-position clamp to the rendered top of an overlay
    /// element in the panel, but only when the element is visible and
    /// has measured content (ActualHeight > 0).
    /// </summary>
    private static void TryTightenHeroVideoClamp(FrameworkElement? element, FrameworkElement? panel, ref double clampTop)
    {
        // TransformToAncestor throws when the element is not a descendant of panel; the empty
        // catch leaves clampTop unchanged in that case.
        try
        {
            if (element == null || panel == null) return;
            if (element.Visibility != Visibility.Visible) return;
            // An unloaded or zero-height element has no meaningful rendered position.
            if (!element.IsLoaded || element.ActualHeight <= 0) return;
            // pt is the element's top-left corner in panel coordinates. With clampTop at 400 and
            // the element's top at 320, clampTop becomes 320. Repeated calls with several elements
            // leave the smallest top.
            var pt = element.TransformToAncestor(panel).Transform(new Point(0, 0));
            if (pt.Y < clampTop) clampTop = pt.Y;
        }
        catch { }
    }

    /// <summary>Wires the mouse, long-press and keyboard gestures that
    /// open the alternatives picker onto a media-type button.</summary>
    private void AttachHeroVideoPickerHandlers(
        Button button,
        EvmeRen.Models.Pulse.PulseVideoKind kind)
    {
        // Suppresses any context menu on the button, so a right-click only opens the alternatives
        // picker.
        button.ContextMenuOpening += (_, e) => e.Handled = true;

        button.PreviewMouseRightButtonUp += (_, e) =>
        {
            // The position is relative to the button. A press inside that is released after
            // dragging off the button falls outside the bounds and opens nothing.
            var pos = e.GetPosition(button);
            if (pos.X < 0 || pos.X > button.ActualWidth ||
                pos.Y < 0 || pos.Y > button.ActualHeight)
            {
                return;
            }
            // Clearing the long-press flag keeps a stale value from swallowing the next
            // left-button release.
            e.Handled = true;
            _heroVideoLongPressFired = false;
            // Deferred at Input priority, so the menu opens after the current mouse event has
            // finished routing.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input,
                new Action(() => OpenAlternativesContextMenu(button, kind)));
        };

        button.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // Every left press starts the long-press timer. A normal click's release cancels it
            // before it fires.
            BeginHeroVideoLongPress(button, kind);
        };

        button.PreviewMouseLeftButtonUp += (_, e) =>
        {
            // The flag is read before cancelling. If the timer already fired and opened the
            // picker, the release is marked handled so Click doesn't also start the video.
            bool keepLongPressSuppression = _heroVideoLongPressFired;
            CancelHeroVideoLongPress();
            if (keepLongPressSuppression)
            {
                e.Handled = true;
                _heroVideoLongPressFired = false;
            }
        };

        button.MouseLeave += (_, _) =>
        {
            // Leaving the button abandons a pending long press and removes the right-click
            // highlight.
            CancelHeroVideoLongPress();
            _heroVideoLongPressFired = false;
            SetRightClickMediaButtonHighlight(false);
        };

        button.KeyDown += (_, e) =>
        {
            // Tab is deliberately not consumed here so the standard focus
            // chain keeps working; only the menu gestures open the picker.
            bool tabGesture =
                e.Key == Key.Apps ||
                (e.Key == Key.F10 && (Keyboard.Modifiers & ModifierKeys.Shift) != 0);
            // Only the Apps key, or F10 with Shift held, gets past this check.
            if (!tabGesture) return;
            e.Handled = true;
            _heroVideoLongPressFired = false;
            OpenHeroVideoPickerByContextMenu(button, kind);
        };
    }

    /// <summary>Starts the long-press timer for the media buttons. When
    /// the timer fires, the alternatives picker opens. The flag is also
    /// set so the following MouseLeftButtonUp doesn't also toggle the
    /// video.</summary>
    private void BeginHeroVideoLongPress(Button button, EvmeRen.Models.Pulse.PulseVideoKind kind)
    {
        // Any earlier timer is stopped first, so only one long press can be pending at a time.
        CancelHeroVideoLongPress();
        _heroVideoLongPressFired = false;
        // A fresh timer is made for each press, and CancelHeroVideoLongPress discards it by
        // nulling the field.
        _heroVideoLongPressTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = HeroVideoLongPressDelay
        };
        _heroVideoLongPressTimer.Tick += (_, _) =>
        {
            // Cancelling inside the tick makes it fire once. The flag is set before the picker
            // opens so the coming button release sees it.
            CancelHeroVideoLongPress();
            _heroVideoLongPressFired = true;
            OpenHeroVideoPicker(button, kind);
        };
        _heroVideoLongPressTimer.Start();
    }

    private void CancelHeroVideoLongPress()
    {
        // With no pending press there is nothing to stop; afterwards a null field means no press
        // is pending.
        if (_heroVideoLongPressTimer == null) return;
        try { _heroVideoLongPressTimer.Stop(); } catch { }
        _heroVideoLongPressTimer = null;
    }

    private bool ConsumeHeroVideoLongPress()
    {
        // Read-and-clear: it returns true once after a long press fired, then false until another
        // one fires.
        bool v = _heroVideoLongPressFired;
        _heroVideoLongPressFired = false;
        return v;
    }

    /// <summary>Fetches fresh videos for the currently selected game.</summary>
    private void FetchVideos_Click(object sender, RoutedEventArgs e)
    {
        // Needs a selected GameData with a non-blank name; otherwise the click does nothing.
        if (GamesListControl?.SelectedItem is not GameData game) return;
        var title = (game.Name ?? string.Empty).Trim();
        if (title.Length == 0) return;
        ShowNotificationText(string.Format(LocalizationManager.Tr("Finding new videos for {0}..."), game.Name));
        // Fire-and-forget. FetchVideosForGameAsync catches its own failures and reports them as a
        // notification.
        _ = FetchVideosForGameAsync(game);
    }

    private async Task FetchVideosForGameAsync(EvmeRen.Models.GameData game)
    {
        var videoService = EvmeRen.Services.Platform.GameVideoMetadataService.Current;
        try
        {
            // force is set to true and the token never cancels. ConfigureAwait(true) resumes on
            // the UI thread, which the notification and button updates below require.
            await videoService.EnsureVideosAsync(game, force: true, onFound: null, ct: System.Threading.CancellationToken.None).ConfigureAwait(true);
            var saved = videoService.GetSaved(game);
            // The message depends on whether any saved video exists after the fetch, not on
            // whether this fetch added new ones.
            ShowNotificationText(saved.Count > 0
                ? string.Format(LocalizationManager.Tr("New videos found for {0}"), game.Name)
                : string.Format(LocalizationManager.Tr("No videos could be found for {0} right now - try again in a few minutes"), game.Name));
            // The hero may show a different game by now. Either the same instance or a
            // case-insensitive name match counts, so "Doom" matches "DOOM".
            var heroOnScreen = ReferenceEquals(game, _heroVideoGame)
                || (!string.IsNullOrWhiteSpace(game.Name)
                    && string.Equals(game.Name, _heroVideoGameTitle, StringComparison.OrdinalIgnoreCase));
            if (heroOnScreen)
            {
                // Known kinds are cleared and every button is dimmed before re-registering, so
                // kinds with no saved video stay disabled.
                _detailHeroKnownVideoKinds.Clear();
                ResetDetailHeroVideoButtonStyles();
                foreach (var kv in saved) RegisterKnownVideoKind(kv.Value);
            }
        }
        catch
        {
            // Any failure of the lookup gets one general message.
            ShowNotificationText(LocalizationManager.Tr("Could not find new videos right now"));
        }
    }

    private void OpenDownloadedVideos_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The folder lives under the app's base directory. CreateDirectory does nothing if it
            // already exists, so the shell open below has a folder to open on first use.
            var downloads = System.IO.Path.Combine(AppContext.BaseDirectory, "Downloaded Videos");
            System.IO.Directory.CreateDirectory(downloads);
            // With UseShellExecute, a folder path opens in the system's file browser.
            var opts = new System.Diagnostics.ProcessStartInfo
            {
                FileName = downloads,
                UseShellExecute = true
            };
            System.Diagnostics.Process.Start(opts);
        }
        catch { ShowNotificationText(LocalizationManager.Tr("Could not open the downloads folder")); }
    }

    /// <summary>
    /// Lowest-level picker open: anchors the shared popup at the given
    /// button and runs the search for alternatives of the given kind.
    /// </summary>
    private void OpenHeroVideoPicker(
        System.Windows.Controls.Button anchor,
        EvmeRen.Models.Pulse.PulseVideoKind kind)
    {
        // The picker works on the game shown in the hero, not on the list selection, and does
        // nothing if that game has no name.
        var game = _heroVideoGame;
        var title = (game?.Name ?? string.Empty).Trim();
        if (title.Length == 0) return;

        EnsureHeroVideoPickerBuilt();
        if (_heroVideoPicker == null) return;

        // The previous search is cancelled, so its late results can't fill the list for this kind.
        CancelHeroVideoPickerSearch();
        _heroVideoPickerCts = new System.Threading.CancellationTokenSource();
        var ct = _heroVideoPickerCts.Token;
        // The kind is recorded so FillHeroVideoPickerAsync can drop results for an older kind
        // after its await.
        _heroVideoPickerKind = kind;

        // The popup is shown with a loading state right away and filled once the search returns.
        _heroVideoPicker.ShowFor(anchor, HeroVideoPickerHeaderFor(kind));
        _heroVideoPicker.ShowLoading();
        _ = FillHeroVideoPickerAsync(title, kind, ct);
    }

    private static string HeroVideoPickerHeaderFor(EvmeRen.Models.Pulse.PulseVideoKind kind) => kind switch
    {
        EvmeRen.Models.Pulse.PulseVideoKind.Gameplay    => Tr("GAMEPLAY VIDEOS"),
        EvmeRen.Models.Pulse.PulseVideoKind.Trailer     => Tr("TRAILERS"),
        EvmeRen.Models.Pulse.PulseVideoKind.Review      => Tr("REVIEWS"),
        EvmeRen.Models.Pulse.PulseVideoKind.Walkthrough => Tr("WALKTHROUGHS"),
        EvmeRen.Models.Pulse.PulseVideoKind.Speedrun    => Tr("SPEEDRUNS"),
        _ => Tr("VIDEOS")
    };

    /// <summary>Lazily build the shared alternatives popup and add it
    /// to <c>DetailHeroVideoTypeRow</c>. Created on first use.</summary>
    private void EnsureHeroVideoPickerBuilt()
    {
        // Built once, and only if the row exists, since the picker is hosted as a child of that
        // row.
        if (_heroVideoPicker != null) return;
        if (DetailHeroVideoTypeRow == null) return;
        _heroVideoPicker = new EvmeRen.Controls.Games.HeroVideoAlternativesPopup();
        // These three handlers are wired once here, for the picker's whole lifetime.
        _heroVideoPicker.OptionChosen += OnHeroVideoPickerOptionChosen;
        _heroVideoPicker.OptionSetAsDefault += OnHeroVideoPickerSetAsDefault;
        _heroVideoPicker.FindDifferentRequested += OnHeroVideoFindDifferent;
        DetailHeroVideoTypeRow.Children.Add(_heroVideoPicker);
    }

    /// <summary>Fetch up to ten distinct videos that match the kind.
    /// The saved videos for the kind are placed at the top, search
    /// results fill the rest.</summary>
    private async Task FillHeroVideoPickerAsync(
        string title,
        EvmeRen.Models.Pulse.PulseVideoKind kind,
        System.Threading.CancellationToken ct)
    {
        var options = new List<EvmeRen.Models.Pulse.HeroVideoOption>();
        // Saved videos come first. The first one with an id is treated as the current default, and
        // blank ids are skipped.
        var saved = EvmeRen.Services.Platform.GameVideoMetadataService.Current.GetSavedList(_heroVideoGame, kind);
        string currentId = string.Empty;
        foreach (var video in saved)
        {
            if (video == null) continue;
            var id = video.YouTubeId ?? string.Empty;
            if (id.Length == 0) continue;
            var isDefault = options.Count == 0;
            // The default's id is kept so a search result with the same id isn't listed twice.
            if (isDefault) currentId = id;
            options.Add(ToHeroVideoOption(video, isDefault));
        }
        // With ten or more saved videos no search runs. The saved loop has no cap, so all of them
        // are shown; the limit of ten applies only while search results are being added.
        if (options.Count >= 10)
        {
            _heroVideoPickerOptions = options;
            _heroVideoPicker?.SetOptions(options);
            return;
        }

        try
        {
            var found = await EvmeRen.Services.Pulse.PulseGameVideoResolver.Current
                .GetAlternativesAsync(title, kind, ct).ConfigureAwait(true);
            // After the await, a newer open may have cancelled this token or switched the kind;
            // either way the results are dropped.
            if (ct.IsCancellationRequested) return;
            if (kind != _heroVideoPickerKind) return;

            foreach (var video in found)
            {
                // For example, 4 saved videos leave room for at most 6 search results.
                if (options.Count >= 10) break;
                if (video == null) continue;
                var id = video.YouTubeId ?? string.Empty;
                if (id.Length == 0) continue;
                if (string.Equals(id, currentId, StringComparison.Ordinal)) continue;
                options.Add(ToHeroVideoOption(video, isCurrent: false));
            }
        }
        catch (OperationCanceledException) { return; }
        catch { /* fine: keep whatever defaults are there */ }

        // Checked again because cancellation can happen right after a failed search.
        if (ct.IsCancellationRequested) return;
        if (_heroVideoPicker == null) return;
        _heroVideoPickerOptions = options;
        _heroVideoPicker.SetOptions(options);
    }

    private void OnHeroVideoPickerSetAsDefault(object? sender, EvmeRen.Models.Pulse.HeroVideoOption option)
    {
        if (option == null) return;
        var id = option.YouTubeId ?? string.Empty;
        if (id.Length == 0) return;

        // The kind comes from the last opened picker, so the default is saved under the kind whose
        // list is on screen.
        var kind = _heroVideoPickerKind;
        var currentGame = _heroVideoGame;
        var promotedVideo = new EvmeRen.Models.Pulse.PulseGameVideo
        {
            YouTubeId = id,
            Title = option.Title ?? string.Empty,
            Kind = kind,
            ChannelName = option.ChannelName,
            ThumbnailUrl = option.ThumbnailUrl,
            ViewCount = option.ViewCount
        };
        // Unlike RegisterKnownVideoKind, which keeps the first video it sees for a kind, this
        // overwrites the entry with the promoted video.
        _detailHeroKnownVideoKinds[kind] = promotedVideo;
        EvmeRen.Services.Platform.GameVideoMetadataService.Current.SetDefaultForKind(currentGame, promotedVideo);

        // The kind's button is enabled in case it was still dim because no video had been known
        // before.
        if (_detailHeroVideoButtons != null && _detailHeroVideoButtons.TryGetValue(kind, out var btn))
        {
            btn.IsEnabled = true;
            btn.Opacity = 1.0;
        }
        RefreshDetailHeroVideoButtonStyles();

        // Only the row with the promoted id is marked current, and the list is set again so the
        // picker redraws the marker.
        foreach (var o in _heroVideoPickerOptions)
        {
            bool isMatch = string.Equals(o.YouTubeId, id, StringComparison.Ordinal);
            o.IsCurrent = isMatch;
        }
        _heroVideoPicker?.SetOptions(_heroVideoPickerOptions);
        ShowNotificationText(string.Format(LocalizationManager.Tr("Set a default {0} video for {1}"), HeroVideoKindWordFor(kind), currentGame?.Name ?? string.Empty));
    }

    /// <summary>User clicked the "Find a different video" footer link.
    /// Run a fresh search for the kind and REPLACE the list.</summary>
    private async void OnHeroVideoFindDifferent(object? sender, EventArgs e)
    {
        // Kind and game are read before the await, so the results are stored under the values that
        // were on screen when the request began.
        var kind = _heroVideoPickerKind;
        var game = _heroVideoGame;
        var title = (game?.Name ?? string.Empty).Trim();
        if (title.Length == 0) return;
        if (_heroVideoPicker == null) return;

        // Exclude every currently-listed video ID so the freshly-fetched
        // page doesn't hand back the same ones.
        var excluded = new System.Collections.Generic.List<string>();
        foreach (var row in _heroVideoPickerOptions)
        {
            if (!string.IsNullOrWhiteSpace(row.YouTubeId)) excluded.Add(row.YouTubeId);
        }

        // The finally block turns the refreshing state off on every path, including the early
        // return for an empty result.
        _heroVideoPicker.SetRefreshing(true);
        try
        {
            var found = await EvmeRen.Services.Pulse.PulseGameVideoResolver.Current
                .GetDifferentAlternativesAsync(title, kind, excluded, System.Threading.CancellationToken.None).ConfigureAwait(true);
            // With no results, the current list and the saved videos stay as they are.
            if (found == null || found.Count == 0)
            {
                ShowNotificationText(LocalizationManager.Tr("No different videos found"));
                return;
            }
            // The kind's saved videos are replaced with the new results. The first valid one
            // becomes the current row, mirroring how saved lists are read.
            EvmeRen.Services.Platform.GameVideoMetadataService.Current.ReplaceKindVideos(game, kind, found);
            var newOptions = new System.Collections.Generic.List<EvmeRen.Models.Pulse.HeroVideoOption>();
            var first = true;
            foreach (var video in found)
            {
                if (video == null || string.IsNullOrWhiteSpace(video.YouTubeId)) continue;
                newOptions.Add(ToHeroVideoOption(video, first));
                first = false;
            }
            if (newOptions.Count > 0)
            {
                // The first result becomes the known video for this kind, and registering it
                // lights the kind's button.
                var primaryVideo = found[0];
                if (found.Count > 0)
                {
                    _detailHeroKnownVideoKinds[kind] = primaryVideo;
                    RegisterKnownVideoKind(primaryVideo);
                }
            }
            _heroVideoPickerOptions = newOptions;
            _heroVideoPicker.SetOptions(newOptions);
        }
        catch
        {
            ShowNotificationText(LocalizationManager.Tr("Could not find different videos right now"));
        }
        finally
        {
            _heroVideoPicker?.SetRefreshing(false);
        }
    }

    /// <summary>
    /// Used in the default-set notification; unknown kinds read as gameplay.
    /// </summary>
    private static string HeroVideoKindWordFor(EvmeRen.Models.Pulse.PulseVideoKind kind) => kind switch
    {
        EvmeRen.Models.Pulse.PulseVideoKind.Gameplay    => Tr("gameplay"),
        EvmeRen.Models.Pulse.PulseVideoKind.Trailer     => Tr("trailer"),
        EvmeRen.Models.Pulse.PulseVideoKind.Review      => Tr("review"),
        EvmeRen.Models.Pulse.PulseVideoKind.Walkthrough => Tr("walkthrough"),
        EvmeRen.Models.Pulse.PulseVideoKind.Speedrun    => Tr("speedrun"),
        _ => Tr("gameplay")
    };

    private static EvmeRen.Models.Pulse.HeroVideoOption ToHeroVideoOption(
        EvmeRen.Models.Pulse.PulseGameVideo video, bool isCurrent)
    {
        // When the video has no thumbnail, one is built from its id, so a row never shows an empty
        // thumbnail.
        var id = video.YouTubeId ?? string.Empty;
        return new EvmeRen.Models.Pulse.HeroVideoOption
        {
            YouTubeId = id,
            Title = video.Title ?? string.Empty,
            ChannelName = video.ChannelName ?? string.Empty,
            ThumbnailUrl = string.IsNullOrWhiteSpace(video.ThumbnailUrl)
                ? EvmeRen.Services.Platform.GameVideoMetadataService.ThumbnailUrlFor(id)
                : video.ThumbnailUrl,
            ViewCount = video.ViewCount,
            IsCurrent = isCurrent
        };
    }

    private void OnHeroVideoPickerOptionChosen(object? sender, EvmeRen.Models.Pulse.HeroVideoOption option)
    {
        if (option == null) return;
        var id = option.YouTubeId ?? string.Empty;
        if (id.Length == 0) return;

        // The chosen video is tagged with the picker's kind, so the active-kind highlight follows
        // the list the user picked from.
        var kind = _heroVideoPickerKind;
        var video = new EvmeRen.Models.Pulse.PulseGameVideo
        {
            YouTubeId = id,
            Title = option.Title ?? string.Empty,
            Kind = kind,
            ChannelName = option.ChannelName,
            ThumbnailUrl = option.ThumbnailUrl,
            ViewCountText = option.ViewCountText,
            ViewCount = option.ViewCount
        };

        // The current video stops before the switch. The active kind is set before the style
        // refresh so its pill shows ON when the new video starts.
        StopDetailHeroVideoPlayback();
        _detailHeroActiveVideoKind = kind;
        RefreshDetailHeroVideoButtonStyles();
        PlayDetailHeroVideo(video);
    }

    private void CancelHeroVideoPickerSearch()
    {
        // The field is cleared before cancelling, so nothing reaches the source after it is
        // disposed. Errors from Cancel and Dispose are ignored.
        var src = _heroVideoPickerCts;
        _heroVideoPickerCts = null;
        if (src == null) return;
        try { src.Cancel(); } catch { }
        try { src.Dispose(); } catch { }
    }

    private void CloseHeroVideoPicker()
    {
        // Cancelling first keeps a late search result from refilling the hidden picker.
        CancelHeroVideoPickerSearch();
        try { _heroVideoPicker?.Hide(); } catch { }
    }

    /// <summary>
    /// Lazily build the cover button and the per-kind media-type buttons.
    /// Each kind button is a regular WPF Button (IsEnabled=False + dim
    /// until a video exists for that kind) parented to
    /// <see cref="DetailHeroVideoTypeRow"/>. Tooltips describe what each
    /// media type is.
    /// </summary>
    private void EnsureDetailHeroVideoButtonsBuilt()
    {
        // Built once; later calls change only the state and style of the existing buttons.
        if (_detailHeroVideoButtons != null) return;
        if (DetailHeroVideoTypeRow == null) return;

        _detailHeroVideoButtons = new Dictionary<EvmeRen.Models.Pulse.PulseVideoKind, Button>();

        // The cover button uses the same pill styling as the per-kind
        // buttons next to it so it reads as part of the same group.
        _detailHeroCoverButton = new Button
        {
            Style = (Style)FindResource("PulseFilterPillOnStyle"),
            Content = Tr("COVER"),
            ToolTip = Tr("Show the cover art"),
            Padding = new Thickness(9, 4, 9, 4),
            FontSize = 11
        };
        // Marked handled so the click isn't routed further up the tree.
        _detailHeroCoverButton.Click += (_, ev) =>
        {
            ev.Handled = true;
            DetailHeroCoverButton_Click();
        };
        DetailHeroVideoTypeRow.Children.Add(_detailHeroCoverButton);

        // DetailHeroVideoTypeOrder sets the left-to-right order of the kind buttons after COVER.
        foreach (var kind in DetailHeroVideoTypeOrder)
        {
            var button = new Button
            {
                Style = (Style)FindResource("PulseFilterPillStyle"),
                Content = DetailHeroVideoLabelForKind(kind),
                ToolTip = DetailHeroVideoTooltipForKind(kind),
                Padding = new Thickness(9, 4, 9, 4),
                FontSize = 11
            };
            // Disabled and dimmed until a video of THIS kind is known.
            button.IsEnabled = false;
            button.Opacity = DetailHeroVideoDimOpacity;
            // Each closure captures the button and kind of its own loop pass.
            var capturedBtn = button;
            var capturedKind = kind;
            capturedBtn.Click += (_, e) =>
            {
                e.Handled = true;
                DetailHeroVideoButton_Click(capturedKind);
            };
            AttachHeroVideoPickerHandlers(capturedBtn, capturedKind);
            // The dictionary maps each kind to its button, for the enable and style updates.
            _detailHeroVideoButtons[kind] = capturedBtn;
            DetailHeroVideoTypeRow.Children.Add(capturedBtn);
        }
    }

    /// <summary>
    /// Unknown kinds fall back to the gameplay label, the same fallback as the tooltip below.
    /// </summary>
    private static string DetailHeroVideoLabelForKind(EvmeRen.Models.Pulse.PulseVideoKind kind) => kind switch
    {
        EvmeRen.Models.Pulse.PulseVideoKind.Gameplay     => Tr("GAMEPLAY"),
        EvmeRen.Models.Pulse.PulseVideoKind.Trailer      => Tr("TRAILER"),
        EvmeRen.Models.Pulse.PulseVideoKind.Review       => Tr("REVIEW"),
        EvmeRen.Models.Pulse.PulseVideoKind.Walkthrough => Tr("WALKTHROUGH"),
        EvmeRen.Models.Pulse.PulseVideoKind.Speedrun     => Tr("SPEEDRUN"),
        _ => Tr("GAMEPLAY")
    };

    private static string DetailHeroVideoTooltipForKind(EvmeRen.Models.Pulse.PulseVideoKind kind) => kind switch
    {
        EvmeRen.Models.Pulse.PulseVideoKind.Gameplay     => Tr("Show the gameplay video"),
        EvmeRen.Models.Pulse.PulseVideoKind.Trailer      => Tr("Show the official trailer"),
        EvmeRen.Models.Pulse.PulseVideoKind.Review       => Tr("Show a review of this game"),
        EvmeRen.Models.Pulse.PulseVideoKind.Walkthrough => Tr("Show a walkthrough of this game"),
        EvmeRen.Models.Pulse.PulseVideoKind.Speedrun     => Tr("Show a speedrun of this game"),
        _ => Tr("Show the gameplay video")
    };

    private void ResetDetailHeroVideoButtonStyles()
    {
        // Does nothing before the buttons are built. Otherwise every kind button goes back to
        // disabled, dim and OFF, and COVER goes back to ON.
        if (_detailHeroVideoButtons == null) return;
        foreach (var kv in _detailHeroVideoButtons)
        {
            var button = kv.Value;
            // Disabled + dim until a video of the kind is registered.
            button.IsEnabled = false;
            button.Opacity = DetailHeroVideoDimOpacity;
            button.Style = (Style)FindResource("PulseFilterPillStyle");
        }
        if (_detailHeroCoverButton != null)
            _detailHeroCoverButton.Style = (Style)FindResource("PulseFilterPillOnStyle");
    }

    /// <summary>
    /// Marks a given media kind as known/available for the loaded
    /// game and lights up its button (IsEnabled=True, opacity 1.0),
    /// then refreshes the button styles.
    /// </summary>
    private void RegisterKnownVideoKind(EvmeRen.Models.Pulse.PulseGameVideo video)
    {
        if (video == null) return;
        EnsureDetailHeroVideoButtonsBuilt();
        // Only the first video registered for a kind is kept. Later calls for that kind only
        // re-enable the button and restyle it.
        if (!_detailHeroKnownVideoKinds.ContainsKey(video.Kind))
            _detailHeroKnownVideoKinds[video.Kind] = video;

        if (_detailHeroVideoButtons != null &&
            _detailHeroVideoButtons.TryGetValue(video.Kind, out var btn))
        {
            btn.IsEnabled = true;
            btn.Opacity = 1.0;
        }
        RefreshDetailHeroVideoButtonStyles();
    }

    /// <summary>Swap style resource on each known button so the one
    /// matching the active kind shows the ON pill style — everyone else
    /// gets the OFF pill style. The cover button is ON while no video
    /// kind is active.
    /// </summary>
    private void RefreshDetailHeroVideoButtonStyles()
    {
        // COVER is ON only while no video kind is active.
        if (_detailHeroCoverButton != null)
            _detailHeroCoverButton.Style = (Style)FindResource(!_detailHeroActiveVideoKind.HasValue
                ? "PulseFilterPillOnStyle"
                : "PulseFilterPillStyle");

        if (_detailHeroVideoButtons == null) return;
        // Only known kinds are restyled. Buttons of unknown kinds keep the dim OFF look from build
        // or reset.
        foreach (var kind in _detailHeroKnownVideoKinds.Keys)
        {
            if (!_detailHeroVideoButtons.TryGetValue(kind, out var btn)) continue;
            bool isShowing = _detailHeroActiveVideoKind == kind;
            btn.Style = (Style)FindResource(isShowing ? "PulseFilterPillOnStyle" : "PulseFilterPillStyle");
        }
    }

    /// <summary>Refresh the per-kind button labels and the cover button
    /// content + tooltip when the app language changes.</summary>
    private void RefreshDetailHeroVideoButtonText()
    {
        // Any failure is swallowed, which leaves the earlier text on the buttons.
        try
        {
            if (_detailHeroCoverButton != null)
            {
                _detailHeroCoverButton.Content = Tr("COVER");
                _detailHeroCoverButton.ToolTip = Tr("Show the cover art");
            }
            if (_detailHeroVideoButtons == null) return;
            foreach (var kv in _detailHeroVideoButtons)
            {
                kv.Value.Content = DetailHeroVideoLabelForKind(kv.Key);
                kv.Value.ToolTip = DetailHeroVideoTooltipForKind(kv.Key);
            }
        }
        catch { }
    }
}
