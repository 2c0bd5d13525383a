using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using EvmeRen.Helpers.Pulse;
using EvmeRen.Models;
using EvmeRen.Models.Pulse;
using EvmeRen.Services.Core;

namespace EvmeRen.Views;

/// <summary>
/// The classic (saved) list and its helpers, the
/// render of the front page's sections, the header filters, the reader's airspace and the deal
/// row's follow-ups.
/// </summary>
public partial class PulsePage
{
    private bool _frontPageRenderHooked;

    // ----- classic list (the Saved filter) ---------------------------------------------------

    /// <summary>Renders the view model's filtered stories: the first as the hero card, the rest as grid cards.</summary>
    private void ApplyFilter()
    {
        _currentFiltered = _vm.GetFiltered();
        _bookmarkIconByItem.Clear();
        _headlineByItem.Clear();
        ClassicFeedHost.Children.Clear();
        _gridList = _currentFiltered.Skip(1).ToList();
        if (_currentFiltered.Count > 0)
            ClassicFeedHost.Children.Add(BuildHeroCard(_currentFiltered[0]));
        var grid = new UniformGrid { Columns = 3, Margin = new Thickness(0, 12, 0, 0) };
        foreach (var item in _gridList)
        {
            var card = BuildGridCard(item);
            card.Margin = new Thickness(0, 0, 12, 12);
            grid.Children.Add(card);
        }
        ClassicFeedHost.Children.Add(grid);
        ClassicEmptyText.Visibility = _currentFiltered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateUnreadBadge();
    }

    /// <summary>The unread count of the shown list; hidden at zero.</summary>
    private void UpdateUnreadBadge()
    {
        int unread = _vm.UnreadCount(_currentFiltered);
        UnreadBadgeText.Text = string.Format(Tr("{0} unread"), unread);
        UnreadBadgeText.Visibility = unread > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Caps a wrapping text block at a number of lines; the trimming marks the cut.</summary>
    private static void CapLines(TextBlock block, int lines)
    {
        double lineHeight = double.IsNaN(block.LineHeight)
            ? block.FontSize * block.FontFamily.LineSpacing
            : block.LineHeight;
        block.MaxHeight = Math.Ceiling(lineHeight * lines);
    }

    /// <summary>The text with runs of whitespace folded, cut at a word before <paramref name="max"/> characters with an ellipsis.</summary>
    internal static string TruncateDescription(string text, int max)
    {
        string flat = string.Join(" ", (text ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (flat.Length <= max) return flat;
        int cut = flat.LastIndexOf(' ', Math.Max(0, max - 1));
        if (cut < max / 2) cut = max - 1;
        return flat.Substring(0, cut).TrimEnd(' ', ',', ';', ':', '.') + "…";
    }

    /// <summary>"just now", "5m ago", "3h ago", "2d ago", else the short date.</summary>
    internal static string FormatTimeAgo(DateTime published)
    {
        var age = DateTime.Now - published;
        if (age.TotalMinutes < 1) return Tr("just now");
        if (age.TotalHours < 1) return string.Format(Tr("{0}m ago"), (int)age.TotalMinutes);
        if (age.TotalDays < 1) return string.Format(Tr("{0}h ago"), (int)age.TotalHours);
        if (age.TotalDays < 7) return string.Format(Tr("{0}d ago"), (int)age.TotalDays);
        return published.ToString("MMM d", System.Globalization.CultureInfo.CurrentUICulture);
    }

    /// <summary>A grid card's picture: the wide header art first, the cover last.</summary>
    private static string GetBestImage(PulseNewsItem item) =>
        FirstPath(item.HeaderImagePath, item.LandscapeImagePath, item.HeroImagePath, item.CoverImagePath);

    /// <summary>The hero card's picture: the hero art first, the cover last.</summary>
    private static string GetBestWideImage(PulseNewsItem item) =>
        FirstPath(item.HeroImagePath, item.LandscapeImagePath, item.HeaderImagePath, item.CoverImagePath);

    private static string FirstPath(params string[] paths) =>
        paths.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p)) ?? string.Empty;

    /// <summary>The stand-in for a card without a picture: the game's initial over its name.</summary>
    private static UIElement CreateLargePlaceholder(string gameName)
    {
        string name = (gameName ?? string.Empty).Trim();
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(new TextBlock
        {
            Text = name.Length > 0 ? name.Substring(0, 1).ToUpperInvariant() : "?",
            FontFamily = SegoeUI,
            FontSize = 48,
            FontWeight = FontWeights.Bold,
            Foreground = BrushMeta5A,
            HorizontalAlignment = HorizontalAlignment.Center
        });
        stack.Children.Add(new TextBlock
        {
            Text = name,
            FontFamily = SegoeUI,
            FontSize = 12,
            Foreground = BrushMeta5A,
            TextTrimming = TextTrimming.CharacterEllipsis,
            HorizontalAlignment = HorizontalAlignment.Center
        });
        return new Grid { Background = BrushPlaceholder, Children = { stack } };
    }

    // ----- the front page's sections ---------------------------------------------------------

    /// <summary>
    /// Puts the current front page into its sections: the ticker, the lead story, the top stories,
    /// your games, the latest grid and the digest; the deal row and the free games follow their
    /// own fills. Later front pages render the same way.
    /// </summary>
    private void RenderSectionsFromCurrentPage()
    {
        if (!_frontPageRenderHooked)
        {
            _frontPageRenderHooked = true;
            _vm.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(_vm.FrontPage))
                    Dispatcher.BeginInvoke(new Action(RenderSectionsFromCurrentPage));
            };
        }
        var page = _vm.FrontPage;
        if (page == null) return;
        if (_currentPageIndex == 0)
        {
            PulseTicker.Items = page.Ticker;
            if (page.Hero != null) HeroStory.Story = page.Hero;
            TopStoriesRail.Items = page.TopStories;
            YourGamesList.Items = page.YourGames;
        }
        else
        {
            var (hero, top, rows) = BuildYourGamesPage();
            if (hero != null) HeroStory.Story = hero;
            TopStoriesRail.Items = top;
            YourGamesList.Items = rows;
        }
        LatestGrid.Items = page.Latest;
        DigestStack.ShowPage(page);
        DealStrip.TitleText = page.DealsTitle;
        DealStrip.SavedThisYearText = page.SavedThisYearText;
        UpdateCollapsedDealsLabel();
        RefreshFreeGamesCountLine();
        ApplyPersonalizationLabels();
        _initialFeedRenderDone = true;
    }

    /// <summary>
    /// The header's pills: Saved shows the saved stories in the classic list; Reviews and Guides
    /// narrow the latest grid to that kind; the others go back to the board and bring their
    /// section into view.
    /// </summary>
    private void InitializeFilters()
    {
        PulseHeader.FilterChanged += (s, e) =>
        {
            try { ApplyFilterToken(e.NewValue ?? string.Empty); }
            catch { }
        };
    }

    private void ApplyFilterToken(string token)
    {
        bool saved = string.Equals(token, TokenSaved, StringComparison.OrdinalIgnoreCase);
        _vm.ActiveFilter = saved ? "bookmarked" : "all";
        ClassicFeedPanel.Visibility = saved ? Visibility.Visible : Visibility.Collapsed;
        FrontPageBoard.Visibility = saved ? Visibility.Collapsed : Visibility.Visible;
        if (saved)
        {
            ApplyFilter();
            FrontPageScroll.ScrollToTop();
            return;
        }

        var latest = _vm.FrontPage?.Latest ?? new List<PulseStoryCard>();
        string? category = token switch
        {
            TokenReviews => "Review",
            TokenGuides => "Guide",
            _ => null,
        };
        LatestGrid.Items = category == null
            ? latest
            : latest.Where(c => string.Equals(c.CategoryToken, category, StringComparison.OrdinalIgnoreCase)).ToList();

        FrameworkElement? target = token switch
        {
            TokenTopNews => TopStoriesRail,
            TokenDeals => DealStrip,
            TokenFreeGames => FreeGamesStrip,
            TokenYourGames => LeadYourGamesScroller,
            TokenReviews or TokenGuides => LatestGrid,
            _ => null,
        };
        if (target == null) { FrontPageScroll.ScrollToTop(); return; }
        Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                var at = target.TransformToAncestor(FrontPageScroll).Transform(new Point(0, 0));
                FrontPageScroll.ScrollToVerticalOffset(FrontPageScroll.VerticalOffset + at.Y);
            }
            catch { }
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// The reader's web view draws above every WPF element over it, so while the search dropdown
    /// is open the web view steps aside and comes back as it was when the dropdown closes.
    /// </summary>
    private void InitializeAirspace()
    {
        SearchResultsPanel.IsVisibleChanged += (s, e) =>
        {
            try
            {
                if (e.NewValue is true)
                {
                    _browserVisibilityBeforeModal = ArticleWebView.Visibility;
                    ArticleWebView.Visibility = Visibility.Hidden;
                }
                else if (ArticleWebView.Visibility == Visibility.Hidden)
                {
                    ArticleWebView.Visibility = _browserVisibilityBeforeModal;
                }
            }
            catch { }
        };
    }

    /// <summary>While the page is hidden the wide recommendation candidates are let go; the next show fetches them again.</summary>
    private void ReleaseListsForMono()
    {
        _wideCandidatesCache = null;
        _wideCandidatesFetchedUtc = DateTime.MinValue;
    }

    /// <summary>Rebinds the text blocks under <paramref name="root"/> whose text is bound to one of the paths.</summary>
    private static void RepaintBoundTextBlocks(DependencyObject root, params string[] paths)
    {
        if (root == null || paths == null || paths.Length == 0) return;
        var wanted = new HashSet<string>(paths, StringComparer.Ordinal);
        var stack = new Stack<DependencyObject>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            if (node is TextBlock tb)
            {
                var binding = BindingOperations.GetBindingExpression(tb, TextBlock.TextProperty);
                string path = binding?.ParentBinding?.Path?.Path ?? string.Empty;
                string last = path.Contains('.') ? path.Substring(path.LastIndexOf('.') + 1) : path;
                if (binding != null && wanted.Contains(last)) binding.UpdateTarget();
            }
            int n = VisualTreeHelper.GetChildrenCount(node);
            for (int i = 0; i < n; i++) stack.Push(VisualTreeHelper.GetChild(node, i));
        }
    }

    /// <summary>
    /// A seed game under its title key: the first one wins unless the later one was played more
    /// recently.
    /// </summary>
    private static void MergeSeed(Dictionary<string, GameData> byKey, GameData game)
    {
        if (game == null) return;
        string key = PulseTitleKey.Normalize(game.Name);
        if (key.Length == 0) return;
        if (!byKey.TryGetValue(key, out var kept)
            || (game.LastPlayedUtcResolved ?? DateTime.MinValue) > (kept.LastPlayedUtcResolved ?? DateTime.MinValue))
            byKey[key] = game;
    }

    // ----- deal row follow-ups -----------------------------------------------------------------

    /// <summary>Keeps the collapsed row's set, so a collapse after an expand returns to it.</summary>
    private void CacheIdleCards()
    {
        if (_showingAllDeals || DealStrip.IsExpanded || DealStrip.Items == null) return;
        _collapsedDeals = DealStrip.Items.ToList();
    }

    /// <summary>Marks the shown deals that are on the wishlist and repaints their seen state.</summary>
    private void ApplyDealMarks()
    {
        try
        {
            var items = DealStrip.Items;
            if (items == null) return;
            foreach (var tile in items)
            {
                if (tile != null) tile.OnYourWishlist = _vm.IsWishlisted(tile.Title);
            }
            DealStrip.RefreshSeenState();
        }
        catch { }
    }

    private static void ApplyDealsSortInPlace(List<PulseDealTile> deals, string sortId) =>
        PulseDealRowRules.SortInPlace(deals, sortId);
}
