/*
 * Manages the collapsible News, Article and Images cards in the game detail panel and the lazy
 * filling of the images card. Each card is named by a string id ("news", "article" or "images")
 * that maps to its border, header row, body and toggle, plus an add button for images, and its
 * collapse state is read from and written to DetailCardCollapseService per game. The toggle flips
 * a card, a click on a collapsed card's surface expands it, and a press anywhere else in the
 * middle column collapses all three. Thumbnails are built only while the images section is visible
 * and expanded; fields record which game is loaded or still building so stale callbacks are
 * dropped, and a collapsed card only fetches a count.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Services.Data;
using EvmeRen.Services.Platform;
using EvmeRen.Views.Dialogs;

namespace EvmeRen;

public partial class MainWindow
{
    /// <summary>
    /// Applies each card's stored state for the game being shown, then loads thumbnails only when
    /// the images section is visible and expanded. The count refresh is forced so the label is
    /// rewritten even when the number equals the last one shown. All errors are swallowed.
    /// </summary>
    private void ApplyDetailCardCollapseState(GameData game)
    {
        try
        {
            // Installs the LayoutUpdated watcher once; later calls return early because of the
            // hooked flag.
            HookDetailImagesCountWatcher();
            ApplyDetailCardCollapsed(
                DetailNewsCard, DetailNewsHeaderRow, DetailNewsCardBody, DetailNewsCollapseToggle,
                DetailCardCollapseService.IsCollapsed(game, "news"));
            ApplyDetailCardCollapsed(
                DetailArticleCard, DetailArticleHeaderRow, DetailArticleCardBody, DetailArticleCollapseToggle,
                DetailCardCollapseService.IsCollapsed(game, "article"));
            ApplyDetailCardCollapsed(
                DetailImagesCard, DetailImagesHeaderRow, ThirdDetailImagesScrollViewer, DetailImagesCollapseToggle,
                DetailCardCollapseService.IsCollapsed(game, "images"), DetailImagesAddButton);
            if (game is not null
                && DetailSectionVisibilityService.IsVisible(game, "images")
                && !DetailCardCollapseService.IsCollapsed(game, "images"))
            {
                LoadPcImagesIfNeeded(game);
            }
            RefreshDetailImagesCount(force: true);
        }
        catch { }
    }

    private void DetailCardCollapseToggle_Click(object sender, RoutedEventArgs e)
    {
        // Passing null makes SetDetailCardCollapsed flip the card's current state.
        if (sender is Button b)
            SetDetailCardCollapsed((b.Tag as string) ?? string.Empty, null);
    }

    /// <summary>
    /// Expands only; with onlyIfCollapsed a click on an already expanded card does nothing.
    /// </summary>
    private void DetailCardSurface_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is Border b)
            SetDetailCardCollapsed((b.Tag as string) ?? string.Empty, false, onlyIfCollapsed: true);
    }

    private void DetailCardSurface_Press(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border b) return;
        // Presses that start inside any button, such as the toggle or the add button, are left to
        // that button so they are not also treated as a surface press.
        if (IsWithinButton(e.OriginalSource as DependencyObject)) return;
        SetDetailCardCollapsed((b.Tag as string) ?? string.Empty, false, onlyIfCollapsed: true);
    }

    /// <summary>
    /// As a preview handler it runs before the children see the press; a press outside all three
    /// cards collapses every card, while a press inside a card changes none.
    /// </summary>
    private void DetailMiddleColumn_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        try
        {
            if (IsWithinDetailInfoCard(e.OriginalSource as DependencyObject)) return;
            SetDetailCardCollapsed("news", true);
            SetDetailCardCollapsed("article", true);
            SetDetailCardCollapsed("images", true);
        }
        catch { }
    }

    /// <summary>
    /// Walks up from the hit element, using the visual parent when there is one and falling back to
    /// the logical parent for content elements that are not Visuals, until it meets a card or runs
    /// out of parents.
    /// </summary>
    private bool IsWithinDetailInfoCard(DependencyObject node)
    {
        while (node is not null)
        {
            if (node == DetailNewsCard || node == DetailArticleCard || node == DetailImagesCard) return true;
            DependencyObject? parent = null;
            if (node is Visual || node is System.Windows.Media.Media3D.Visual3D)
                parent = VisualTreeHelper.GetParent(node);
            parent ??= LogicalTreeHelper.GetParent(node);
            node = parent;
        }
        return false;
    }

    /// <summary>
    /// Same upward walk, but matches any ButtonBase, so toggle and repeat buttons count as well as
    /// plain buttons.
    /// </summary>
    private static bool IsWithinButton(DependencyObject node)
    {
        while (node is not null)
        {
            if (node is System.Windows.Controls.Primitives.ButtonBase) return true;
            DependencyObject? parent = null;
            if (node is Visual || node is System.Windows.Media.Media3D.Visual3D)
                parent = VisualTreeHelper.GetParent(node);
            parent ??= LogicalTreeHelper.GetParent(node);
            node = parent;
        }
        return false;
    }

    /// <summary>
    /// An unknown cardId leaves card null and returns without change.
    /// </summary>
    private void SetDetailCardCollapsed(string cardId, bool? collapse, bool onlyIfCollapsed = false)
    {
        try
        {
            if (string.IsNullOrEmpty(cardId)) return;
            Border? card = null;
            Grid? header = null;
            FrameworkElement? body = null;
            Button? toggle = null;
            FrameworkElement? action = null;
            if (cardId == "news")
            {
                card = DetailNewsCard; header = DetailNewsHeaderRow; body = DetailNewsCardBody; toggle = DetailNewsCollapseToggle;
            }
            else if (cardId == "article")
            {
                card = DetailArticleCard; header = DetailArticleHeaderRow; body = DetailArticleCardBody; toggle = DetailArticleCollapseToggle;
            }
            else if (cardId == "images")
            {
                card = DetailImagesCard; header = DetailImagesHeaderRow; body = ThirdDetailImagesScrollViewer; toggle = DetailImagesCollapseToggle;
                action = DetailImagesAddButton;
            }
            if (card is null || header is null || body is null) return;

            // The current state is taken from the body's visibility, i.e. what is on screen, not
            // from the stored service value.
            bool currentlyCollapsed = body.Visibility != Visibility.Visible;
            if (onlyIfCollapsed && !currentlyCollapsed) return;
            // Example: body visible and collapse null gives newState true, so the card collapses;
            // body visible and collapse false gives an equal state, so nothing is applied or
            // saved.
            bool newState = collapse ?? !currentlyCollapsed;
            if (newState == currentlyCollapsed) return;

            ApplyDetailCardCollapsed(card, header, body, toggle, newState, action);

            // Falls back to the last detail game when nothing is selected; the result may be null
            // and is still passed to the service.
            GameData? game = ViewModel?.SelectedGame ?? _lastDetailPanelGame;
            DetailCardCollapseService.SetCollapsed(game, cardId, newState);

            // Expanding the images card is what triggers the lazy thumbnail load.
            if (!newState && cardId == "images") LoadPcImagesIfNeeded(game);
        }
        catch { }
    }

    /// <summary>
    /// A collapsed card gets Height NaN, i.e. auto size, so it shrinks to its header, while
    /// expanded uses the fixed DetailCardExpandedHeight. The hand cursor marks a collapsed card as
    /// clickable to expand.
    /// </summary>
    private static void ApplyDetailCardCollapsed(Border card, Grid header, FrameworkElement body, Button? toggle, bool collapsed,
        FrameworkElement? headerAction = null)
    {
        if (card is null || header is null || body is null) return;
        // The header action (the images add button) is hidden while its card is collapsed.
        if (headerAction is not null) headerAction.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
        card.Height = collapsed ? double.NaN : DetailCardExpandedHeight;
        card.Padding = collapsed ? DetailCardCollapsedPadding : DetailCardExpandedPadding;
        header.Margin = collapsed ? new Thickness(0) : DetailCardHeaderExpandedMargin;
        body.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
        card.Cursor = collapsed ? Cursors.Hand : null;
        if (toggle is not null)
        {
            toggle.Content = collapsed ? "\uE70E" : "\uE70D";
            toggle.ToolTip = collapsed ? LocalizationManager.Tr("Expand") : LocalizationManager.Tr("Collapse");
        }
    }

    private void HookDetailImagesCountWatcher()
    {
        if (_detailImagesCountHooked || ThirdDetailGameThumbnails is null) return;
        _detailImagesCountHooked = true;
        // LayoutUpdated fires after every layout pass, so the non-forced refresh skips the write
        // when the count has not changed.
        ThirdDetailGameThumbnails.LayoutUpdated += (_, _) => RefreshDetailImagesCount(false);
    }

    /// <summary>
    /// Three outcomes: section hidden clears the panel and load markers; expanded loads thumbnails;
    /// collapsed clears the panel, sets the shown count to -1 so the next refresh differs, blanks
    /// the label and fetches the count in the background.
    /// </summary>
    internal void RefreshPcImagesForSelectedGame(GameData? game)
    {
        try
        {
            if (game is null) return;

            if (!DetailSectionVisibilityService.IsVisible(game, "images"))
            {
                ThirdDetailGameThumbnails?.Children.Clear();
                ForgetPcImagesPanelContents();
                return;
            }

            if (!DetailCardCollapseService.IsCollapsed(game, "images"))
            {
                LoadPcImagesIfNeeded(game);
                return;
            }
            ThirdDetailGameThumbnails?.Children.Clear();
            ForgetPcImagesPanelContents();
            _detailImagesShownCount = -1;
            if (DetailImagesCountText is not null) DetailImagesCountText.Text = string.Empty;
            // Fire-and-forget; the called method catches its own errors and discards its result if
            // the game changed.
            _ = ShowCollapsedImagesCountAsync(game);
        }
        catch { }
    }

    /// <summary>
    /// Returns when thumbnails are already loaded for, or being built for, this same game instance.
    /// Starting a build for another game overwrites _detailImagesBuildingFor, so an older build's
    /// callback sees a mismatch and returns.
    /// </summary>
    private void LoadPcImagesIfNeeded(GameData? game)
    {
        if (game is null) return;
        if (ReferenceEquals(_detailImagesLoadedFor, game)) return;
        if (ReferenceEquals(_detailImagesBuildingFor, game)) return;
        _detailImagesBuilding = true;
        _detailImagesBuildingFor = game;
        PopulatePcImagesContainer(game, (built) =>
        {
            if (!ReferenceEquals(_detailImagesBuildingFor, game)) return;
            _detailImagesBuilding = false;
            _detailImagesBuildingFor = null;
            // A negative built count is treated as failure: the loaded marker stays null, so the
            // next call tries again.
            _detailImagesLoadedFor = built >= 0 ? game : null;
            if (built >= 0)
            {
                _detailImagesShownCount = built;
                if (DetailImagesCountText is not null)
                    DetailImagesCountText.Text = built.ToString(CultureInfo.CurrentCulture);
            }
        });
    }

    /// <summary>
    /// Clearing these makes the next LoadPcImagesIfNeeded rebuild even for the same game, and an
    /// in-flight build callback is ignored because its game no longer matches.
    /// </summary>
    internal void ForgetPcImagesPanelContents()
    {
        _detailImagesLoadedFor = null;
        _detailImagesBuildingFor = null;
        _detailImagesBuilding = false;
    }

    private async Task ShowCollapsedImagesCountAsync(GameData game)
    {
        try
        {
            int count = await GameImageManager.CountImagesForGameAsync(game.Name, game);
            var current = ViewModel?.SelectedGame ?? _lastDetailPanelGame;
            // Drops the count if the selection moved to another game while it was being computed.
            if (!ReferenceEquals(current, game)) return;
            _detailImagesShownCount = count;
            if (DetailImagesCountText is not null)
                DetailImagesCountText.Text = count.ToString(CultureInfo.CurrentCulture);
        }
        catch { }
    }

    /// <summary>
    /// Counts the thumbnail panel's children. It does nothing while the scroll viewer is hidden
    /// (the label then holds the count from ShowCollapsedImagesCountAsync) or while a build runs,
    /// so a partial or zero count does not overwrite the label.
    /// </summary>
    private void RefreshDetailImagesCount(bool force)
    {
        try
        {
            if (DetailImagesCountText is null || ThirdDetailGameThumbnails is null) return;
            if (ThirdDetailImagesScrollViewer is not null
                && ThirdDetailImagesScrollViewer.Visibility != Visibility.Visible) return;
            if (_detailImagesBuilding) return;
            int count = ThirdDetailGameThumbnails.Children.Count;
            if (!force && count == _detailImagesShownCount) return;
            _detailImagesShownCount = count;
            DetailImagesCountText.Text = count.ToString(CultureInfo.CurrentCulture);
        }
        catch { }
    }
}
