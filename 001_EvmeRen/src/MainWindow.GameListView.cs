/*
 * Tracks row presses in the games list and lets other code hold the list selection on one game for
 * a short time. A press records its border, and a release counts only when it lands on that same
 * border. A pin rejects selection changes to other games until ReleaseGameSelectionPinSoon lets
 * its 700 ms timer clear it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using EvmeRen.Helpers;
using EvmeRen.Helpers.UI;
using EvmeRen.ViewModels;
using EvmeRen.ViewModels.NowPlaying;
using EvmeRen.Models;
using EvmeRen.Services;
using EvmeRen.Services.Core;
using EvmeRen.Services.Data;
using EvmeRen.Services.Platform;
using EvmeRen.Services.GameAdding;
using EvmeRen.Services.Server;
using EvmeRen.Services.Social;
using EvmeRen.Services.Career;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Playtime;
using System.Windows.Interop;

namespace EvmeRen;

public partial class MainWindow
{
    private void GameGridItem_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Anything that is not a Border stores null, so the release that follows cannot pair.
        _rowPressBorder = sender as Border;
    }

    /// <summary>
    /// Returns true only when the release is on the border that was pressed. The stored border is
    /// cleared either way, so one press pairs with at most one release.
    /// </summary>
    private bool IsRowReleasePaired(Border border)
    {
        bool paired = _rowPressBorder != null && (object)_rowPressBorder == (object)border;
        _rowPressBorder = null;
        return paired;
    }

    /// <summary>
    /// Stops a pending release so that a fresh pin is not cleared by an older countdown.
    /// </summary>
    internal void PinGameSelection(GameData game)
    {
        if (game == null) return;
        try { _pinReleaseTimer?.Stop(); } catch { }
        _pinnedSelectionGame = game;
    }

    /// <summary>
    /// Calling this again restarts the 700 ms countdown rather than adding a second one. The timer
    /// is created once and then reused.
    /// </summary>
    internal void ReleaseGameSelectionPinSoon()
    {
        if (_pinnedSelectionGame == null) return;
        if (_pinReleaseTimer == null)
        {
            _pinReleaseTimer = new DispatcherTimer();
            _pinReleaseTimer.Tick += (s, e) => { try { _pinReleaseTimer?.Stop(); } catch { } _pinnedSelectionGame = null; };
        }
        _pinReleaseTimer.Stop();
        _pinReleaseTimer.Interval = TimeSpan.FromMilliseconds(700);
        _pinReleaseTimer.Start();
    }

    /// <summary>
    /// Returns true when a change away from the pinned game was seen. Deselection with no added
    /// item, and reselecting the pinned game, pass through.
    /// </summary>
    private bool RejectPinnedSelectionChange(SelectionChangedEventArgs e)
    {
        var pinned = _pinnedSelectionGame;
        if (pinned == null) return false;
        if (e.AddedItems.Count == 0) return false;
        if (e.AddedItems[0] == pinned) return false;
        // The selection is restored at Input priority after the current change finishes. It
        // rechecks the pin first, because the pin may have been released in the meantime.
        Dispatcher.BeginInvoke(() =>
        {
            var keep = _pinnedSelectionGame;
            if (keep == null) return;
            if (GamesListControl == null) return;
            if (GamesListControl.SelectedItem != keep)
                GamesListControl.SelectedItem = keep;
        }, DispatcherPriority.Input);
        return true;
    }
}
