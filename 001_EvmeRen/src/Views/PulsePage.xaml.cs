/*
 * Builds the clickable news cards on the pulse page and drives the reader's claim flow.
 * BuildHeroCard makes the tall featured card and BuildGridCard makes the smaller tiles. Each card
 * gets a bookmark overlay, a context menu and, when the item has a link, a click that opens the
 * article in the reader. Each card records its headline and bookmark icon in dictionaries keyed by
 * the item. OpenAndTryClickAsync navigates the reader, waits for NavigationCompleted, checks the
 * HTTP status and then runs a script. ArmClaimAbandonmentWatchAsync cancels a claim once the
 * reader moves to a different domain.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using EvmeRen.Services.Core;
using EvmeRen.Services.Pulse;

namespace EvmeRen.Views;

public partial class PulsePage : UserControl
{
    #region Card builders

    /// <summary>
    /// Builds the 340-pixel-high featured card. The grid layers the background image or
    /// placeholder, a dark bottom fade, a light top fade, the text stack and the bookmark button,
    /// in that order. Later children draw on top, so the bookmark button is the topmost and
    /// receives its own clicks.
    /// </summary>
    private Border BuildHeroCard(PulseNewsItem item)
    {
        var card = new Border
        {
            CornerRadius = new CornerRadius(12),
            ClipToBounds = true,
            Cursor = string.IsNullOrWhiteSpace(item.Link) ? Cursors.Arrow : Cursors.Hand,
            Margin = new Thickness(0, 0, 0, 0),
            Height = 340
        };

        var grid = new Grid();

        // Background: image or gradient placeholder
        var imgUri = GetBestWideImage(item);
        // File.Exists is false for anything that is not an existing local path, such as a web URL,
        // so only cached files are drawn and every other case falls back to the placeholder brush.
        if (!string.IsNullOrWhiteSpace(imgUri) && File.Exists(imgUri))
        {
            try
            {
                // The height of 340 matches the card height.
                var bmp = Helpers.Imaging.GatedBitmap.FromUri(imgUri, decodePixelWidth: 0, decodePixelHeight: 340);
                if (bmp != null)
                {
                    var bg = new ImageBrush
                    {
                        ImageSource = bmp,
                        Stretch = Stretch.UniformToFill,
                        AlignmentY = AlignmentY.Top
                    };
                    // A frozen brush can no longer be modified, and WPF can share it without
                    // tracking changes.
                    bg.Freeze();
                    grid.Background = bg;
                }
                else
                {
                    // A decode that yields null, a decode that throws, and a missing file each end
                    // with the same placeholder brush.
                    grid.Background = BrushPlaceholder;
                }
            }
            catch
            {
                grid.Background = BrushPlaceholder;
            }
        }
        else
        {
            grid.Background = BrushPlaceholder;
        }

        // Bottom gradient overlay
        var overlay = new Border
        {
            Background = new LinearGradientBrush(
                Color.FromArgb(0x00, 0x05, 0x05, 0x05),
                Color.FromArgb(0xEE, 0x05, 0x05, 0x05), 90)
        };
        // At an angle of 90 the gradient runs from top to bottom, going from fully transparent to
        // alpha 0xEE near-black. This darkens the lower part so the white text stays readable over
        // any image.
        grid.Children.Add(overlay);

        // Top gradient for badge area
        var topGradient = new Border
        {
            VerticalAlignment = VerticalAlignment.Top,
            Height = 80,
            Background = new LinearGradientBrush(
                Color.FromArgb(0x66, 0x05, 0x05, 0x05),
                Color.FromArgb(0x00, 0x05, 0x05, 0x05), 90)
        };
        // This runs the opposite way, from alpha 0x66 at the top edge to transparent 80 pixels
        // down, behind the bookmark button.
        grid.Children.Add(topGradient);

        // Content stack at bottom
        var content = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(32, 0, 32, 28)
        };

        // Badge row
        var badgeRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 10)
        };

        // Source badge
        var sourceBadge = new Border
        {
            Background = BrushGreen,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(0, 0, 10, 0)
        };
        sourceBadge.Child = new TextBlock
        {
            Text = item.Source.ToUpperInvariant(),
            FontFamily = SegoeUI,
            FontSize = FontScaleService.Scaled(10),
            FontWeight = FontWeights.Bold,
            Foreground = BrushBg050
        };
        // The source badge is always present. The time and "updated" badges follow it only when
        // their conditions hold.
        badgeRow.Children.Add(sourceBadge);

        // Time
        if (item.HasPublishDate)
        {
            badgeRow.Children.Add(new TextBlock
            {
                Text = FormatTimeAgo(item.PublishedDate),
                FontFamily = SegoeUI,
                FontSize = FontScaleService.Scaled(12),
                Foreground = BrushDescB0,
                VerticalAlignment = VerticalAlignment.Center
            });
        }

        // Updated-since-last-played badge (hero gets it too)
        if (item.HasPublishDate && item.HasLastPlayed && item.PublishedDate > item.LastPlayedDate)
        {
            var updBadge = new Border
            {
                Background = BrushGreenDim,
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 3, 8, 3),
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            updBadge.Child = new TextBlock
            {
                Text = Tr("UPDATED SINCE LAST PLAYED"),
                FontFamily = SegoeUI,
                FontSize = FontScaleService.Scaled(10),
                FontWeight = FontWeights.SemiBold,
                Foreground = BrushGreen
            };
            badgeRow.Children.Add(updBadge);
        }

        content.Children.Add(badgeRow);

        // Headline
        var hlBlock = new TextBlock
        {
            Text = item.Headline,
            FontFamily = SegoeUI,
            FontSize = FontScaleService.Scaled(24),
            FontWeight = FontWeights.Bold,
            Foreground = item.IsRead ? BrushRead : BrushWhite,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        CapLines(hlBlock, 2);
        // The indexer overwrites any earlier entry, so when cards are rebuilt the dictionary holds
        // the headline of the most recently built card for each item.
        _headlineByItem[item] = hlBlock;
        content.Children.Add(hlBlock);

        // Game name
        var gameName = new TextBlock
        {
            Text = item.GameName,
            FontFamily = SegoeUI,
            FontSize = FontScaleService.Scaled(14),
            FontWeight = FontWeights.SemiBold,
            Foreground = BrushGreen,
            Margin = new Thickness(0, 6, 0, 0)
        };
        content.Children.Add(gameName);

        // Snippet
        if (!string.IsNullOrWhiteSpace(item.Description))
        {
            var snippet = new TextBlock
            {
                Text = TruncateDescription(item.Description, 260),
                FontFamily = SegoeUI,
                FontSize = FontScaleService.Scaled(13),
                Foreground = BrushDescB0,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 6, 0, 0)
            };
            CapLines(snippet, 3);
            content.Children.Add(snippet);
        }
        grid.Children.Add(content);
        // Added last, so the bookmark button sits above the text and the gradients.
        grid.Children.Add(BuildBookmarkOverlay(item));

        // Hover effects
        card.MouseEnter += (s, e) =>
        {
            // The scale is centred on the card's size at the moment of entry, so the 0.3 % grow
            // stays centred. A render transform does not change layout, so neighbouring cards do
            // not move.
            card.RenderTransform = new ScaleTransform(1.003, 1.003,
                card.ActualWidth / 2, card.ActualHeight / 2);
        };
        // Clearing the transform restores the original size instead of stacking scale factors.
        card.MouseLeave += (s, e) => { card.RenderTransform = null; };

        // Without a link no click handler is attached, which matches the arrow cursor chosen
        // above.
        WireCardClick(card, item);
        card.ContextMenu = BuildCardContextMenu(item);
        card.Child = grid;
        return card;
    }

    /// <summary>
    /// Builds a grid tile: a 180-pixel image area over a padded text panel, with the bookmark
    /// button overlaid in a Grid so it stays above the stack.
    /// </summary>
    private Border BuildGridCard(PulseNewsItem item)
    {
        var card = new Border
        {
            Background = BrushCard0A,
            BorderBrush = BrushBorder1E,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            ClipToBounds = true,
            Cursor = string.IsNullOrWhiteSpace(item.Link) ? Cursors.Arrow : Cursors.Hand
        };
        // Hover only swaps between the two preset background and border brush pairs. Leaving
        // restores the resting pair, so nothing accumulates.
        card.MouseEnter += (s, e) =>
        {
            card.Background = BrushCard0D;
            card.BorderBrush = BrushBorder2A;
        };
        card.MouseLeave += (s, e) =>
        {
            card.Background = BrushCard0A;
            card.BorderBrush = BrushBorder1E;
        };

        WireCardClick(card, item);

        var stack = new StackPanel();

        // Image area
        var imgArea = new Border
        {
            Height = 180,
            ClipToBounds = true,
            Background = BrushPlaceholder
        };

        // Uses GetBestImage rather than the wide-image picker used by the hero card.
        var imgUri = GetBestImage(item);
        if (!string.IsNullOrWhiteSpace(imgUri) && File.Exists(imgUri))
        {
            try
            {
                // A decode width of 500 is requested for a tile that is 180 pixels high.
                var bmp = Helpers.Imaging.GatedBitmap.FromUri(imgUri, decodePixelWidth: 500, decodePixelHeight: 0);
                if (bmp != null)
                {
                    var img = new Image
                    {
                        Source = bmp,
                        Stretch = Stretch.UniformToFill,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    imgArea.Child = img;
                }
                else
                {
                    // All three failure paths show the game-name placeholder. The area's own
                    // placeholder background stays behind it.
                    imgArea.Child = CreateLargePlaceholder(item.GameName);
                }
            }
            catch
            {
                imgArea.Child = CreateLargePlaceholder(item.GameName);
            }
        }
        else
        {
            imgArea.Child = CreateLargePlaceholder(item.GameName);
        }
        stack.Children.Add(imgArea);

        // Content area
        var contentPanel = new StackPanel { Margin = new Thickness(16, 14, 16, 16) };

        // Meta row
        var metaRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 8)
        };

        var srcBadge = new TextBlock
        {
            Text = item.Source.ToUpperInvariant(),
            FontFamily = SegoeUI,
            FontSize = FontScaleService.Scaled(10),
            FontWeight = FontWeights.Bold,
            Foreground = BrushGreen,
            VerticalAlignment = VerticalAlignment.Center
        };
        metaRow.Children.Add(srcBadge);

        // The dot separator is added only together with the time, so an undated item shows the
        // source alone.
        if (item.HasPublishDate)
        {
            metaRow.Children.Add(new TextBlock
            {
                Text = "  ·  ",
                FontFamily = SegoeUI,
                FontSize = FontScaleService.Scaled(10),
                Foreground = BrushMeta3A,
                VerticalAlignment = VerticalAlignment.Center
            });
            metaRow.Children.Add(new TextBlock
            {
                Text = FormatTimeAgo(item.PublishedDate),
                FontFamily = SegoeUI,
                FontSize = FontScaleService.Scaled(10),
                Foreground = BrushMeta5A,
                VerticalAlignment = VerticalAlignment.Center
            });
        }

        // Compares against local now minus 7 days. An item published 3 days ago gets the NEW
        // badge, while one published 8 days ago does not.
        if (item.HasPublishDate && item.PublishedDate > DateTime.Now.AddDays(-7))
        {
            metaRow.Children.Add(new TextBlock
            {
                Text = "  ·  ",
                FontFamily = SegoeUI,
                FontSize = FontScaleService.Scaled(10),
                Foreground = BrushMeta3A,
                VerticalAlignment = VerticalAlignment.Center
            });
            var newBadge = new Border
            {
                Background = BrushGreenDim,
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(5, 1, 5, 1)
            };
            newBadge.Child = new TextBlock
            {
                Text = Tr("NEW"),
                FontFamily = SegoeUI,
                FontSize = FontScaleService.Scaled(9),
                FontWeight = FontWeights.Bold,
                Foreground = BrushGreen
            };
            metaRow.Children.Add(newBadge);
        }

        contentPanel.Children.Add(metaRow);

        // Headline
        var hl = new TextBlock
        {
            Text = item.Headline,
            FontFamily = SegoeUI,
            FontSize = FontScaleService.Scaled(14),
            FontWeight = FontWeights.SemiBold,
            Foreground = item.IsRead ? BrushRead : BrushWhite,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        CapLines(hl, 2);
        // Registers this tile's headline, replacing any headline from an earlier card built for
        // the same item.
        _headlineByItem[item] = hl;
        contentPanel.Children.Add(hl);

        // Game name
        var gn = new TextBlock
        {
            Text = item.GameName,
            FontFamily = SegoeUI,
            FontSize = FontScaleService.Scaled(12),
            FontWeight = FontWeights.Medium,
            Foreground = BrushGreen,
            Margin = new Thickness(0, 6, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        contentPanel.Children.Add(gn);

        // Snippet
        if (!string.IsNullOrWhiteSpace(item.Description))
        {
            var snippet = new TextBlock
            {
                Text = TruncateDescription(item.Description, 120),
                FontFamily = SegoeUI,
                FontSize = FontScaleService.Scaled(12),
                Foreground = BrushDesc8A,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 6, 0, 0)
            };
            CapLines(snippet, 2);
            contentPanel.Children.Add(snippet);
        }

        stack.Children.Add(contentPanel);

        var cardGrid = new Grid();
        cardGrid.Children.Add(stack);
        cardGrid.Children.Add(BuildBookmarkOverlay(item));
        card.Child = cardGrid;
        card.ContextMenu = BuildCardContextMenu(item);
        return card;
    }
    /// <summary>
    /// Attaches the open-article handler on button release, and only when the item has a non-blank
    /// link.
    /// </summary>
    private void WireCardClick(Border card, PulseNewsItem item)
    {
        if (string.IsNullOrWhiteSpace(item.Link)) return;
        card.MouseLeftButtonUp += (s, e) => OpenArticleInReader(item);
    }

    /// <summary>Navigate the reader to <paramref name="url" />, wait for the page to load (up to a limit derived from
    /// <paramref name="giveUpMs" />), then run <paramref name="clickScript" /> in it. Returns true only when the
    /// script evaluates to true.</summary>
    public async Task<bool> OpenAndTryClickAsync(string url, string clickScript, int giveUpMs, System.Threading.CancellationToken ct)
    {
        // Nothing is navigated for a blank URL. The result is false, just as for a failed load.
        if (string.IsNullOrWhiteSpace(url)) return false;
        try
        {
            // Navigation starts before the WebView is ensured to be initialized. Both steps are
            // done before waiting for completion.
            NavigateToUrl(url, string.Empty);
            await EnsureWebViewInitializedAsync().ConfigureAwait(true);
            // Initialization may fail. In that case the flag stays false and the claim is reported
            // as not clicked.
            if (!_webViewInitialized) return false;
            var core = ArticleWebView?.CoreWebView2;
            if (core == null) return false;

            // If the wait times out or is cancelled, the default result comes back and the method
            // returns false here.
            var nav = await WaitForNavigationAsync(core, giveUpMs, ct).ConfigureAwait(true);
            if (!nav.Loaded) return false;

            // 429/5xx HTTP result: the store is rate limiting or is briefly down.
            // Skip the click, tell the user, and close the tab straight away.
            if (IsStoreErrorStatus(nav.HttpStatusCode))
            {
                // Rate limiting or a server error only ends this attempt. The toast is shown, the
                // tab is closed, and the script is never run.
                ShowClaimStoreUnavailableToast();
                await CloseClaimTabOnceAnimationSettlesAsync().ConfigureAwait(true);
                return false;
            }

            if (string.IsNullOrEmpty(clickScript)) return false;
            string raw = await core.ExecuteScriptAsync(clickScript).ConfigureAwait(true);
            // ExecuteScriptAsync returns the result serialized as JSON. A script that returns the
            // boolean true yields the text true and succeeds here. A script that returns the
            // string "true" yields it with quotes, which does not match.
            return string.Equals(raw?.Trim(), "true", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Any exception in the flow, including from navigation or the script, is turned into a
            // false result.
            return false;
        }
    }

    /// <summary>After a store error page: wait briefly for the reader animation if it is running, then close the
    /// active reader tab.</summary>
    private async Task CloseClaimTabOnceAnimationSettlesAsync()
    {
        // Polls at most 20 times, 50 ms apart, so it waits about one second at most. The tab is
        // closed whether or not the animation has finished.
        for (int i = 0; i < 20 && _readerAnimating; i++) await Task.Delay(50).ConfigureAwait(true);
        CloseActiveReaderTab();
    }

    /// <summary>True when the HTTP result means the store is rate limiting or briefly down
    /// rather than that this particular claim is impossible: 429, or any 5xx.</summary>
    private static bool IsStoreErrorStatus(int httpStatusCode)
        => httpStatusCode == 429 || (httpStatusCode >= 500 && httpStatusCode < 600);

    /// <summary>Resolves to the first NavigationCompleted payload, or a default result when the wait gives up or
    /// is cancelled.</summary>
    private static async Task<ClaimNavigationResult> WaitForNavigationAsync(Microsoft.Web.WebView2.Core.CoreWebView2 core, int giveUpMs, System.Threading.CancellationToken ct)
    {
        // Running continuations asynchronously keeps the awaiting code from running inline inside
        // the WebView2 event handler.
        var done = new System.Threading.Tasks.TaskCompletionSource<ClaimNavigationResult>(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler<Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs> nav = (_, e) =>
            done.TrySetResult(new ClaimNavigationResult(e.IsSuccess, e.HttpStatusCode));
        core.NavigationCompleted += nav;
        try
        {
            // The limit is twice giveUpMs, but never below 2000 ms. A giveUpMs of 500 waits 2000
            // ms, and 3000 waits 6000 ms. Cancelling ct ends this delay early.
            var timeout = System.Threading.Tasks.Task.Delay(Math.Max(2000, giveUpMs * 2), ct);
            var finished = await System.Threading.Tasks.Task.WhenAny(done.Task, timeout).ConfigureAwait(true);
            // A cancelled delay still completes the WhenAny without throwing, so both timeout and
            // cancellation reach this line and return default.
            if (finished != done.Task) return default;
            // done.Task has already completed here, so reading Result does not block.
            return done.Task.Result;
        }
        catch
        {
            return default;
        }
        finally
        {
            // The handler is detached on every exit path, so repeated claims do not keep adding
            // listeners to the same WebView.
            try { core.NavigationCompleted -= nav; } catch { /* ignore */ }
        }
    }

    /// <summary>Cancels <paramref name="cts" /> when the reader leaves the claim site for a different domain.
    /// Navigation within the same site is ignored.</summary>
    private async Task ArmClaimAbandonmentWatchAsync(string claimUrl, System.Threading.CancellationTokenSource cts)
    {
        if (string.IsNullOrWhiteSpace(claimUrl) || cts == null) return;
        try
        {
            await EnsureWebViewInitializedAsync().ConfigureAwait(true);
            // The check is repeated after the await because the claim may have been cancelled
            // while initialization was running.
            if (!_webViewInitialized || cts.IsCancellationRequested) return;
            var core = ArticleWebView?.CoreWebView2;
            if (core == null) return;

            EventHandler<Microsoft.Web.WebView2.Core.CoreWebView2SourceChangedEventArgs> handler = null;
            handler = (_, _) =>
            {
                try
                {
                    // Only navigation to another domain cancels the claim.
                    string current = ArticleWebView?.CoreWebView2?.Source ?? string.Empty;
                    // An empty or unparsable current source fails this test and so also cancels
                    // the claim.
                    if (!string.IsNullOrEmpty(current) && SameClaimSite(current, claimUrl)) return;
                    // The source may already be disposed when a late SourceChanged arrives. That
                    // exception is swallowed.
                    try { cts.Cancel(); } catch (ObjectDisposedException) { }
                }
                catch { }
            };
            core.SourceChanged += handler;

            // Cancellation detaches the handler. If the token is already cancelled, the
            // registration runs this callback straight away.
            cts.Token.Register(() =>
            {
                try { core.SourceChanged -= handler; } catch { }
            });
        }
        catch { }
    }

    /// <summary>
    /// Two URLs count as the same site when both parse as absolute URIs and their last two host
    /// labels match, ignoring case. If either URL fails to parse, the result is false.
    /// </summary>
    private static bool SameClaimSite(string a, string b)
    {
        try
        {
            if (!Uri.TryCreate(a, UriKind.Absolute, out var ua)) return false;
            if (!Uri.TryCreate(b, UriKind.Absolute, out var ub)) return false;
            return string.Equals(RegistrableDomain(ua.Host), RegistrableDomain(ub.Host), StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>if a host has at least 2 labels, return the last 2 joined by a dot. Otherwise, return whole host.</summary>
    private static string RegistrableDomain(string host)
    {
        // Empty labels are dropped, so a host with a doubled dot still yields its real labels. For
        // hosts with labels x, y and z, the result is y.z.
        var parts = (host ?? string.Empty).Split('.', StringSplitOptions.RemoveEmptyEntries);
        // A single-label host comes back unchanged, and a null host becomes an empty string.
        return parts.Length >= 2 ? parts[^2] + "." + parts[^1] : host ?? string.Empty;
    }

    #endregion

    #region Card context menu / bookmark

    /// <summary>
    /// The menu is built once per card. The link-dependent items are disabled when the link is
    /// blank, and their headers are filled again on every open.
    /// </summary>
    private ContextMenu BuildCardContextMenu(PulseNewsItem item)
    {
        var menu = new ContextMenu();
        bool hasLink = !string.IsNullOrWhiteSpace(item.Link);

        var open = new MenuItem { Header = "📖  " + Tr("Open article"), IsEnabled = hasLink };
        open.Click += (s, e) => OpenArticleInReader(item);
        menu.Items.Add(open);

        var openBrowser = new MenuItem { Header = "🌐  " + Tr("PulsePage_OpenInBrowser"), IsEnabled = hasLink };
        openBrowser.Click += (s, e) => OpenItemInBrowser(item);
        menu.Items.Add(openBrowser);

        menu.Items.Add(MakeSeparator());

        // The bookmark item has no header until the menu first opens, when the Opened handler sets
        // it from the current bookmark state.
        var bookmark = new MenuItem();
        bookmark.Click += (s, e) => ToggleBookmarkForItem(item);
        menu.Items.Add(bookmark);

        var markRead = new MenuItem { Header = "✅  " + Tr("Mark as read") };
        markRead.Click += (s, e) => MarkItemReadFromMenu(item);
        menu.Items.Add(markRead);

        menu.Items.Add(MakeSeparator());

        var copy = new MenuItem { Header = "🔗  " + Tr("Copy link"), IsEnabled = hasLink };
        copy.Click += (s, e) => CopyItemLink(item);
        menu.Items.Add(copy);

        menu.Items.Add(MakeSeparator());

        // Reset layout: enabled only when a custom layout has been saved. Headers are
        // refreshed on every open.
        var resetLayout = new MenuItem { Header = "🔄  " + Tr("Reset layout to default") };
        resetLayout.Click += (s, e) => ResetPulseLayout();
        menu.Items.Add(resetLayout);

        // Reading the item's state at open time keeps the bookmark label, the Mark-as-read
        // visibility and the reset option's enabled state current after changes made elsewhere.
        // Translated headers also pick up a language switch.
        menu.Opened += (s, e) =>
        {
            open.Header = "📖  " + Tr("Open article");
            openBrowser.Header = "🌐  " + Tr("PulsePage_OpenInBrowser");
            bookmark.Header = "⭐  " + (item.IsBookmarked ? Tr("Remove bookmark") : Tr("PulsePage_BookmarkArticle"));
            markRead.Header = "✅  " + Tr("Mark as read");
            markRead.Visibility = item.IsRead ? Visibility.Collapsed : Visibility.Visible;
            copy.Header = "🔗  " + Tr("Copy link");
            resetLayout.Header = "🔄  " + Tr("Reset layout to default");
            resetLayout.IsEnabled = HasCustomPulseLayout();
        };
        return menu;
    }

    private Separator MakeSeparator()
    {
        var sep = new Separator();
        // If the CtxSep resource is missing or is not a Style, the separator keeps its default
        // look.
        if (TryFindResource("CtxSep") is Style sepStyle) sep.Style = sepStyle;
        return sep;
    }

    /// <summary>
    /// Builds the 34x34 bookmark button in the card's top-right corner. One glyph is shown when the
    /// item is bookmarked and another when it is not.
    /// </summary>
    private Border BuildBookmarkOverlay(PulseNewsItem item)
    {
        var icon = new TextBlock
        {
            Text = item.IsBookmarked ? "\uE735" : "\uE734",
            FontFamily = SegoeMdl2,
            FontSize = FontScaleService.Scaled(15),
            Foreground = item.IsBookmarked ? BrushGold : BrushWhite,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The icon is recorded per item, overwriting the entry from any earlier card for that
        // item.
        _bookmarkIconByItem[item] = icon;

        var button = new Border
        {
            Width = 34,
            Height = 34,
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Color.FromArgb(0xB0, 0x0A, 0x0A, 0x0A)),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 12, 12, 0),
            Cursor = Cursors.Hand,
            Child = icon,
            ToolTip = item.IsBookmarked ? Tr("Remove bookmark") : Tr("PulsePage_BookmarkArticle")
        };
        // The tooltip is recomputed each time it opens, so it follows the bookmark state rather
        // than the state at build time.
        button.ToolTipOpening += (s, e) =>
            button.ToolTip = item.IsBookmarked ? Tr("Remove bookmark") : Tr("PulsePage_BookmarkArticle");

        button.MouseEnter += (s, e) =>
        {
            button.Background = new SolidColorBrush(Color.FromArgb(0xCC, 0x1A, 0x1A, 0x1A));
            // Hovering always turns the icon gold, whatever the state.
            icon.Foreground = BrushGold;
        };
        button.MouseLeave += (s, e) =>
        {
            button.Background = new SolidColorBrush(Color.FromArgb(0xB0, 0x0A, 0x0A, 0x0A));
            // On leave, the colour is taken from the current bookmark state, so a toggle made
            // while hovering is shown correctly.
            icon.Foreground = item.IsBookmarked ? BrushGold : BrushWhite;
        };

        button.MouseLeftButtonUp += (s, e) =>
        {
            // Marking the event handled stops it from bubbling to the card's own button-release
            // handler. Otherwise, bookmarking would also open the article.
            e.Handled = true;
            ToggleBookmarkForItem(item);
        };
        return button;
    }

    #endregion
}
