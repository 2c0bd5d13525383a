using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using EvmeRen.Controls.Pulse;
using EvmeRen.Helpers.Animations;
using EvmeRen.Helpers.Pulse;
using EvmeRen.Models.Pulse;
using EvmeRen.Services.Core;
using EvmeRen.Services.Pulse;
using EvmeRen.Services.Server;

namespace EvmeRen.Views;

/// <summary>
/// The game-focus panel and game-sheet wiring for The Pulse: news lookups for
/// a focused game, price views, free-game claims, and the layout motion that
/// runs while the panel grows or collapses inside <see cref="FrontPageBoard"/>.
/// </summary>
public partial class PulsePage
{
    /// <summary>
    /// News for the game shown in the focus panel. Node-local stories are shown
    /// at once; when there are none, a deeper pass, then Steam news and finally
    /// a server search are tried. A newer request supersedes this one through
    /// <c>_gameFocusNewsTicket</c>.
    /// </summary>
    private async void OnGameFocusNewsRequested(object sender, PulseSearchResult game)
    {
        // Each request takes a new ticket; every await below compares it with the field and
        // returns when a newer request has taken over, so a slow lookup for an earlier game never
        // paints over the current one.
        var ticket = ++_gameFocusNewsTicket;
        // The previous request's Steam and server legs are cancelled and their source disposed
        // before a fresh one is armed, so at most one set of network lookups stays live per panel.
        if (_gameFocusNewsSteamCts != null)
        {
            try { _gameFocusNewsSteamCts.Cancel(); } catch { /* ignore */ }
            try { _gameFocusNewsSteamCts.Dispose(); } catch { /* ignore */ }
        }
        var steamCts = new CancellationTokenSource();
        _gameFocusNewsSteamCts = steamCts;

        // Instant pass — node-LOCAL stories first.
        var immediate = new List<PulseGameNewsRow>();
        try
        {
            // When the local lookup throws, immediate stays the empty list, which sends this
            // request down the fallback chain below.
            immediate = FindStoriesAbout(game);
            GameFocusPanel.ShowNews(immediate);
        }
        catch { /* the refresh finishes the job */ }

        // The deep pass runs while the offers half loads, and only when the
        // instant pass found nothing.
        var deepNewsTask = (immediate.Count == 0 && game != null)
            ? FindStoriesAboutDeepAsync(game)
            : Task.FromResult(new List<PulseGameNewsRow>());

        try
        {
            // The offer load has no cancellation token, so it runs to its end even when a newer
            // request has already superseded this one.
            await GameFocusPanel.LoadOffersAsync(_gameFocusOffersFinder, game?.Title,
                ReadLibrarySnapshots, CancellationToken.None).ConfigureAwait(true);
        }
        catch { /* the refresh finishes the job */ }

        // Fallbacks for a game nothing local knew: the deep pass, then Steam,
        // then the server search.
        if (immediate.Count == 0 && game != null)
        {
            try
            {
                var deeper = await deepNewsTask.ConfigureAwait(true);
                // Checked after the await: a newer focus request may have arrived while the deep
                // pass ran.
                if (ticket != _gameFocusNewsTicket) return;
                if (deeper.Count > 0)
                {
                    GameFocusPanel.ShowNews(deeper);
                    // Deep results end the chain; Steam and the server search are only asked when
                    // the deep pass found nothing.
                    return;
                }
            }
            catch { /* refresh */ }

            if (ticket != _gameFocusNewsTicket) return;
            // An empty string means the game carries no Steam app id, and the id is then resolved
            // from the title.
            string steamAppId = PulseGameSheet.SteamAppIdFor(game);
            if (steamAppId.Length == 0)
            {
                try
                {
                    steamAppId = await PulseGameSheetNewsFinder.ResolveSteamAppIdByTitleAsync(
                        game.Title,
                        steamCts.Token).ConfigureAwait(true);
                }
                catch { steamAppId = string.Empty; }

                // Resolution may take long enough for another game to be focused meanwhile.
                if (ticket != _gameFocusNewsTicket) return;
            }

            bool foundFromSteam = false;
            // Without an app id the Steam leg is skipped and the server search is tried directly.
            if (steamAppId.Length > 0)
            {
                try
                {
                    var fromSteam = await FindStoriesFromSteamNewsAsync(
                        game,
                        steamAppId,
                        steamCts.Token).ConfigureAwait(true);
                    if (ticket != _gameFocusNewsTicket) return;
                    if (fromSteam.Count > 0)
                    {
                        GameFocusPanel.ShowNews(fromSteam);
                        foundFromSteam = true;
                    }
                }
                catch { /* refresh */ }
            }

            // The server search runs only when Steam gave no rows and this request is still
            // current.
            if (foundFromSteam || ticket != _gameFocusNewsTicket) return;

            try
            {
                var fromServer = await FindStoriesFromServerNewsAsync(
                    game,
                    6,
                    steamCts.Token).ConfigureAwait(true);
                if (ticket != _gameFocusNewsTicket) return;
                if (fromServer.Count > 0)
                {
                    GameFocusPanel.ShowNews(fromServer);
                }
            }
            catch { /* refresh */ }
        }
    }

    /// <summary>
    /// Steam news rows for the focus panel: at most six, and only items with a link. Any failure or
    /// empty answer yields an empty list rather than an exception.
    /// </summary>
    private static async Task<List<PulseGameNewsRow>> FindStoriesFromSteamNewsAsync(
        PulseSearchResult game,
        string steamAppId,
        CancellationToken ct)
    {
        var rows = new List<PulseGameNewsRow>();
        if (game == null || string.IsNullOrWhiteSpace(steamAppId)) return rows;

        IReadOnlyList<PulseSteamNewsItem> items;
        try
        {
            items = await PulseSteamGameNewsClient
                .GetNewsForAppAsync(steamAppId, 6, ct)
                .ConfigureAwait(true);
        }
        catch { return rows; }
        // The catch above turns a failed or cancelled fetch into an empty list, so a superseded
        // request ends without an exception.
        if (items == null || items.Count == 0) return rows;

        string displayName = game.Title ?? string.Empty;
        foreach (var item in items)
        {
            // The client is asked for six items, but the cap is kept here too, so a longer answer
            // still gives at most six rows.
            if (rows.Count >= 6) break;
            if (item == null || string.IsNullOrWhiteSpace(item.Link)) continue;
            string source = item.SourceName ?? string.Empty;
            // Items without a publish date get no age, and the meta text is then the source alone.
            string age = item.HasPublishDate ? YourGamesAge(item.PublishedUtc) : string.Empty;
            rows.Add(new PulseGameNewsRow
            {
                Id = item.Id ?? string.Empty,
                Title = item.Title ?? string.Empty,
                MetaText = age.Length > 0 ? (source.Length > 0 ? source + " · " + age : age) : source,
                Link = item.Link,
                SourceName = source,
                GameName = displayName,
                ReadTimeText = PulseReadTimeFormatter.Estimate(item.Title, item.Contents),
            });
        }
        return rows;
    }

    /// <summary>
    /// Server-search rows for the focus panel: at most six no matter how large max is. A failed
    /// search throws up to the caller.
    /// </summary>
    private static async Task<List<PulseGameNewsRow>> FindStoriesFromServerNewsAsync(
        PulseSearchResult game,
        int max,
        CancellationToken ct)
    {
        var rows = new List<PulseGameNewsRow>();
        if (game == null || max <= 0) return rows;

        var items = await PulseGameSheetNewsFinder.FindFromServerSearchAsync(
            game.Title,
            max,
            ct).ConfigureAwait(true);
        // The search result is used without a null check, so this code relies on an empty list,
        // never null, for "no results".
        if (items.Count == 0) return rows;

        string displayName = game.Title ?? string.Empty;
        foreach (var item in items)
        {
            if (rows.Count >= 6) break;
            if (item == null || string.IsNullOrWhiteSpace(item.Link)) continue;

            string source = item.SourceName ?? string.Empty;
            // A default timestamp counts as "no date", and the age is left out of the meta text.
            string age = item.PublishedUtc != default
                ? YourGamesAge(item.PublishedUtc)
                : string.Empty;
            rows.Add(new PulseGameNewsRow
            {
                Id = item.Id ?? string.Empty,
                Title = item.Title ?? string.Empty,
                MetaText = age.Length > 0
                    ? (source.Length > 0 ? source + " · " + age : age)
                    : source,
                Link = item.Link,
                SourceName = source,
                GameName = displayName,
                ImagePath = item.ImageUrl ?? string.Empty,
                ReadTimeText = PulseReadTimeFormatter.Estimate(item.Title),
            });
        }
        return rows;
    }

    /// <summary>
    /// The deep news pass for the focus panel: the feed client's wider recent
    /// window (180 stories), matched against the game's title. Stories tagged
    /// with the game come first, then newest first; at most six rows.
    /// </summary>
    private static async Task<List<PulseGameNewsRow>> FindStoriesAboutDeepAsync(PulseSearchResult game)
    {
        var rows = new List<PulseGameNewsRow>();
        if (game == null) return rows;
        string key = PulseTitleKey.Normalize(game.Title);
        if (key.Length == 0) return rows;

        var client = PulseFeedClient.Current;
        if (client == null) return rows;

        IReadOnlyList<PulseWireStory> wire;
        // The wider window is fetched once per call; if the fetch fails or returns nothing, the
        // deep pass finds no stories.
        try { wire = await client.GetMoreStoriesAsync(180).ConfigureAwait(true); }
        catch { return rows; }
        if (wire == null || wire.Count == 0) return rows;

        // Stories are keyed by their invariant-culture id; when the same id repeats, the first
        // copy wins, so no story shows twice.
        var byId = new Dictionary<string, PulseWireStory>(StringComparer.Ordinal);
        foreach (var s in wire)
        {
            if (s == null) continue;
            string id = s.Id.ToString(CultureInfo.InvariantCulture);
            if (!byId.ContainsKey(id)) byId[id] = s;
        }

        var matched = new List<(PulseWireStory Story, bool Tagged)>();
        foreach (var story in byId.Values)
        {
            if (story == null || string.IsNullOrWhiteSpace(story.Link)) continue;
            var headline = PulseTitleKey.Normalize(story.Title);
            if (!PulseHeadlineMatch.NamesGame(headline, key)) continue;

            // The tag must equal the normalized title key exactly (ordinal). Tagged stories sort
            // ahead of headline-only matches.
            bool tagged = story.GameTags != null && story.GameTags.Exists(
                t => string.Equals(t, key, StringComparison.Ordinal));
            matched.Add((story, tagged));
        }

        if (matched.Count == 0) return rows;

        matched.Sort((a, b) =>
        {
            // Tagged stories first; within each group the newer PublishedUtc comes first.
            if (a.Tagged != b.Tagged) return a.Tagged ? -1 : 1;
            return b.Story.PublishedUtc.CompareTo(a.Story.PublishedUtc);
        });

        string displayName = game.Title ?? string.Empty;
        for (int i = 0; i < matched.Count && rows.Count < 6; i++)
        {
            var s = matched[i].Story;
            string source = s.SourceName ?? string.Empty;
            string age = YourGamesAge(s.PublishedUtc);
            rows.Add(new PulseGameNewsRow
            {
                Id = s.Id.ToString(CultureInfo.InvariantCulture),
                Title = s.Title ?? string.Empty,
                MetaText = source.Length > 0 ? $"{source} · {age}" : age,
                Link = s.Link ?? string.Empty,
                SourceName = source,
                GameName = displayName,
                ReadTimeText = PulseReadTimeFormatter.FormatWireStory(s.ReadMinutes, s.Title, s.Summary),
            });
        }
        return rows;
    }

    /// <summary>
    /// A related-news card in the focus panel opens the story in the reader;
    /// a row without a link opens nothing.
    /// </summary>
    private void OnGameFocusNewsStoryRequested(object sender, PulseGameNewsRow row)
    {
        try
        {
            if (row == null || string.IsNullOrWhiteSpace(row.Link)) return;
            OpenArticleInReader(new PulseNewsItem
            {
                ArticleId = row.Id,
                Headline = row.Title,
                GameName = row.GameName,
                Source = row.SourceName,
                Link = row.Link,
            });
        }
        catch { /* best-effort open */ }
    }

    /// <summary>
    /// A price offer opens its page through <see cref="NavigateToUrl"/>.
    /// </summary>
    private void OnGameFocusPriceViewRequested(object sender, string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        NavigateToUrl(url, "");
    }

    /// <summary>
    /// Free-game claim from the focus panel: replaces any earlier watch for the
    /// same tile, arms the abandonment watch on the claim page, then lets the
    /// view model watch the library until the game shows up (confirmed with a
    /// toast). The watch is released however the claim ends.
    /// </summary>
    private async void OnGameFocusClaimRequested(object? sender, PulseFreeGameTile? tile)
    {
        // The claim watch is keyed by tile id, so a second claim on the same tile replaces the
        // first.
        if (tile == null) return;

        // An earlier watch for this tile is taken out of the map before it is cancelled, so its
        // own finally does not find and remove the new entry.
        if (_freeClaimWatches.TryGetValue(tile.Id, out var stale))
        {
            _freeClaimWatches.Remove(tile.Id);
            try { stale.Cancel(); } catch { /* ignore */ }
            try { stale.Dispose(); } catch { /* ignore */ }
        }

        var cts = new CancellationTokenSource();
        _freeClaimWatches[tile.Id] = cts;
        // The abandonment watch is armed before the claim starts and shares the same CTS, so
        // cancelling one stops both.
        await ArmClaimAbandonmentWatchAsync(tile.ClaimUrl, cts).ConfigureAwait(true);
        try
        {
            await _vm.ClaimFreeGameAsync(
                tile,
                ReadLibrarySnapshots,
                ShowClaimConfirmedToast,
                cts.Token).ConfigureAwait(true);
        }
        finally
        {
            // Runs however the claim ends (success, failure or cancellation), so no watch is left
            // live for the tile.
            _freeClaimWatches.Remove(tile.Id);
            try { cts.Cancel(); } catch { /* ignore */ }
            try { cts.Dispose(); } catch { /* ignore */ }
        }
    }

    private void OnGameFocusHeightMotionStarting(object? sender, PulseGameFocusMotion m)
    {
        // The layout transaction opens first, so the rows follow the panel
        // instead of snapping into place when it finishes.
        BeginGameFocusLayoutMotion();

        var sv = GameFocusScroller;
        if (sv == null) return;

        // Opening scrolls the feed to its top; closing clamps the offset to
        // what the collapsed content still allows. Either way the scroll is
        // animated with the panel's own duration and easing.
        double to;
        if (m.Opening)
        {
            to = 0;
        }
        else
        {
            // Example: extent 2000, collapsed target 300 and viewport 800 give a limit of 900. An
            // offset of 1200 is clamped to 900; an offset of 400 stays as it is. The result is
            // never below zero.
            to = System.Math.Max(0, System.Math.Min(
                sv.VerticalOffset, sv.ExtentHeight - m.TargetHeight - sv.ViewportHeight));
            // A change under half a pixel is not animated.
            if (System.Math.Abs(to - sv.VerticalOffset) < 0.5) return;
        }
        ScrollOffsetAnimator.AnimateTo(sv, to, m.Duration, m.Ease);
    }

    private void OnGameFocusHeightMotionEnded(object? sender, EventArgs e)
    {
        // The transaction closes when the panel's motion does.
        EndGameFocusLayoutMotion();
    }

    private ScrollViewer? GameFocusScroller => FrontPageScroll;

    /// <summary>
    /// True when the page has a reflow host for the focus panel.
    /// </summary>
    private bool GameFocusHostIsReflow => FrontPageBoard != null;

    /// <summary>The reflow host the panel lives in (null when there is none).</summary>
    private PulseReflowPanel? GameFocusHost => FrontPageBoard;

    // The element the direct reposition acts on: the panel, looked up by name
    // once and then kept.
    private UIElement? GameFocusOccupant =>
        _gameFocusOccupant ??= FindName(GameFocusPanelName) as UIElement;

    /// <summary>
    /// Puts the reflow host into direct-reposition mode around the panel for
    /// the length of the height motion. Runs once until ended.
    /// </summary>
    private void BeginGameFocusLayoutMotion()
    {
        // Guard: a second begin without an end would enter direct mode twice.
        if (_gameFocusDirectModeOn) return;
        var host = GameFocusHost;
        var occupant = GameFocusOccupant;
        if (host == null || occupant == null) return;
        // The flag is set only after the host and occupant are both found, so an end never runs
        // without a matching begin.
        _gameFocusDirectModeOn = true;
        host.BeginDirectReposition(occupant);
    }

    private void EndGameFocusLayoutMotion()
    {
        if (!_gameFocusDirectModeOn) return;
        // The flag is cleared before the host lookup, so a missing host or occupant still resets
        // the state.
        _gameFocusDirectModeOn = false;
        var host = GameFocusHost;
        var occupant = GameFocusOccupant;
        if (host == null || occupant == null) return;
        host.EndDirectReposition(occupant);
    }

    /// <summary>The panel left the tree — make sure the direct-reposition mode
    /// doesn't outlive it.</summary>
    private void OnGameFocusLayoutUnloaded(object? sender, RoutedEventArgs e)
    {
        EndGameFocusLayoutMotion();
    }

    private void InitializeGameSheetNews()
    {
        GameSheet.NewsRequested += OnGameSheetNewsRequested;
        GameSheet.NewsStoryRequested += OnGameSheetNewsStoryRequested;
        GameSheet.Closed += OnGameSheetNewsClosed;
    }

    /// <summary>
    /// Game sheet closed: invalidate the pending news request (a request from
    /// the previous open must never paint into the next one) and cancel its
    /// Steam leg. Any new open arms a fresh CTS in <see cref="OnGameSheetNewsRequested"/>.
    /// </summary>
    private void OnGameSheetNewsClosed(object? sender, EventArgs e)
    {
        // Bumping the ticket makes every in-flight request drop its result at its next check.
        _gameSheetNewsTicket++;
        if (_gameSheetNewsSteamCts != null)
        {
            try { _gameSheetNewsSteamCts.Cancel(); } catch { /* ignore */ }
            try { _gameSheetNewsSteamCts.Dispose(); } catch { /* ignore */ }
            // Cleared to null so a later close or open does not cancel or dispose this source a
            // second time.
            _gameSheetNewsSteamCts = null;
        }
    }

    private async void OnGameSheetNewsRequested(object? sender, PulseSearchResult? game)
    {
        // Same ticket scheme as the focus panel, with its own counter, so the sheet and the panel
        // never supersede each other.
        var ticket = ++_gameSheetNewsTicket;
        // A re-open supersedes any Steam leg still in flight for the previous game.
        if (_gameSheetNewsSteamCts != null)
        {
            try { _gameSheetNewsSteamCts.Cancel(); } catch { /* ignore */ }
            try { _gameSheetNewsSteamCts.Dispose(); } catch { /* ignore */ }
            _gameSheetNewsSteamCts = null;
        }

        // Instant pass — node-LOCAL stories first.
        System.Collections.Generic.List<PulseGameNewsRow> immediate = new();
        try
        {
            immediate = FindStoriesAbout(game);
            GameSheet.ShowNews(immediate);
        }
        catch { /* refresh finishes the job */ }

        // A null game shows the empty local result and stops; only an empty local result for a
        // real game goes deeper.
        if (immediate.Count > 0 || game == null) return;

        // The deep pass over the node's wider window.
        try
        {
            var deeper = await FindGameSheetStoriesDeepAsync(game).ConfigureAwait(true);
            if (ticket != _gameSheetNewsTicket) return;
            if (deeper.Count > 0)
            {
                GameSheet.ShowNews(deeper);
                return;
            }
        }
        catch { /* refresh finishes the job */ }

        // Direct legs (Steam news by app id, then the server search) — only
        // reached when the node knows nothing.
        if (ticket != _gameSheetNewsTicket) return;
        // The Steam CTS is created only once the direct legs are reached, so a sheet satisfied
        // from local or deep results holds no source.
        var steamCts = new CancellationTokenSource();
        _gameSheetNewsSteamCts = steamCts;

        string steamAppId = PulseGameSheet.SteamAppIdFor(game);

        if (steamAppId.Length == 0)
        {
            try
            {
                steamAppId = await PulseGameSheetNewsFinder.ResolveSteamAppIdByTitleAsync(
                    game.Title, steamCts.Token).ConfigureAwait(true);
            }
            catch { steamAppId = string.Empty; }
            // A close or re-open during resolution bumps the ticket, and the result is then
            // dropped.
            if (ticket != _gameSheetNewsTicket) return;
        }

        bool foundFromSteam = false;
        if (steamAppId.Length > 0)
        {
            try
            {
                var fromSteam = await FindGameSheetStoriesFromSteamAsync(
                    game,
                    steamAppId,
                    steamCts.Token).ConfigureAwait(true);
                if (ticket != _gameSheetNewsTicket) return;
                if (fromSteam.Count > 0)
                {
                    GameSheet.ShowNews(fromSteam);
                    foundFromSteam = true;
                }
            }
            catch { /* refresh finishes the job */ }
        }

        // Steam rows, or a superseded request, end the chain before the server search.
        if (foundFromSteam || ticket != _gameSheetNewsTicket) return;

        try
        {
            var fromServer = await FindGameSheetStoriesFromServerAsync(
                game,
                6,
                steamCts.Token).ConfigureAwait(true);
            if (ticket != _gameSheetNewsTicket) return;
            if (fromServer.Count > 0) GameSheet.ShowNews(fromServer);
        }
        catch { /* refresh finishes the job */ }
    }

    /// <summary>
    /// The game sheet's deep pass: up to 180 stories found for the title by
    /// <see cref="PulseGameSheetNewsFinder.FindDeepAsync"/>, turned into at most
    /// six rows with their cover images.
    /// </summary>
    private async Task<List<PulseGameNewsRow>> FindGameSheetStoriesDeepAsync(PulseSearchResult game)
    {
        var rows = new List<PulseGameNewsRow>();
        if (game == null) return rows;

        // Up to 180 stories come back, but only the first six usable ones become rows.
        var wire = await PulseGameSheetNewsFinder.FindDeepAsync(game.Title, 180).ConfigureAwait(true);
        if (wire.Count == 0) return rows;

        string displayName = game.Title ?? string.Empty;
        foreach (var s in wire)
        {
            // Only null entries are skipped here; stories without a link still become rows, with
            // an empty link.
            if (rows.Count >= 6) break;
            if (s == null) continue;

            string source = s.SourceName ?? string.Empty;
            string age = YourGamesAge(s.PublishedUtc);
            rows.Add(new PulseGameNewsRow
            {
                Id = s.Id.ToString(CultureInfo.InvariantCulture),
                Title = s.Title ?? string.Empty,
                MetaText = source.Length > 0 ? $"{source} · {age}" : age,
                Link = s.Link ?? string.Empty,
                SourceName = source,
                GameName = displayName,
                ImagePath = s.ImageUrl ?? string.Empty,
                ReadTimeText = PulseReadTimeFormatter.FormatWireStory(s.ReadMinutes, s.Title, s.Summary),
            });
        }
        return rows;
    }

    /// <summary>
    /// The game sheet's Steam leg: news for the resolved app id, at most six rows.
    /// </summary>
    private static async Task<List<PulseGameNewsRow>> FindGameSheetStoriesFromSteamAsync(
        PulseSearchResult game,
        string steamAppId,
        CancellationToken ct)
    {
        var rows = new List<PulseGameNewsRow>();
        // An empty app id means there is nothing to ask Steam for.
        if (game == null || steamAppId.Length == 0) return rows;

        var items = await PulseGameSheetNewsFinder.FindFromSteamAsync(
            steamAppId,
            6,
            ct).ConfigureAwait(true);
        if (items.Count == 0) return rows;

        string displayName = game.Title ?? string.Empty;
        foreach (var item in items)
        {
            if (rows.Count >= 6) break;
            // Rows without a link are dropped, because a link-less row opens nothing in the
            // reader.
            if (item == null || string.IsNullOrWhiteSpace(item.Link)) continue;

            string source = item.SourceName ?? string.Empty;
            string age = item.HasPublishDate ? YourGamesAge(item.PublishedUtc) : string.Empty;
            rows.Add(new PulseGameNewsRow
            {
                Id = item.Id ?? string.Empty,
                Title = item.Title ?? string.Empty,
                MetaText = age.Length > 0
                    ? (source.Length > 0 ? source + " · " + age : age)
                    : source,
                Link = item.Link,
                SourceName = source,
                GameName = displayName,
                ReadTimeText = PulseReadTimeFormatter.Estimate(item.Title, item.Contents),
            });
        }
        return rows;
    }

    /// <summary>
    /// The game sheet's last resort: the server search by title, at most six rows.
    /// </summary>
    private static async Task<List<PulseGameNewsRow>> FindGameSheetStoriesFromServerAsync(
        PulseSearchResult game,
        int max,
        CancellationToken ct)
    {
        var rows = new List<PulseGameNewsRow>();
        if (game == null || max <= 0) return rows;

        var items = await PulseGameSheetNewsFinder.FindFromServerSearchAsync(
            game.Title,
            max,
            ct).ConfigureAwait(true);
        // The result is used without a null check, so this code relies on an empty list, never
        // null, for "no results".
        if (items.Count == 0) return rows;

        string displayName = game.Title ?? string.Empty;
        foreach (var item in items)
        {
            if (rows.Count >= 6) break;
            if (item == null || string.IsNullOrWhiteSpace(item.Link)) continue;

            string source = item.SourceName ?? string.Empty;
            string age = item.PublishedUtc != default
                ? YourGamesAge(item.PublishedUtc)
                : string.Empty;
            rows.Add(new PulseGameNewsRow
            {
                Id = item.Id ?? string.Empty,
                Title = item.Title ?? string.Empty,
                MetaText = age.Length > 0
                    ? (source.Length > 0 ? source + " · " + age : age)
                    : source,
                Link = item.Link,
                SourceName = source,
                GameName = displayName,
                ImagePath = item.ImageUrl ?? string.Empty,
                ReadTimeText = PulseReadTimeFormatter.Estimate(item.Title),
            });
        }
        return rows;
    }

    /// <summary>
    /// A news row in the game sheet: hide the sheet, then open the story in
    /// the reader. A row without a link opens nothing.
    /// </summary>
    private void OnGameSheetNewsStoryRequested(object? sender, PulseGameNewsRow? row)
    {
        try
        {
            if (row == null || string.IsNullOrWhiteSpace(row.Link)) return;
            // The sheet is hidden before the reader opens.
            HideGameSheetForReader();
            OpenArticleInReader(new PulseNewsItem
            {
                ArticleId = row.Id,
                Headline = row.Title,
                GameName = row.GameName,
                Source = row.SourceName,
                Link = row.Link,
            });
        }
        catch { /* best-effort open */ }
    }

    /// <summary>
    /// Node-local stories about a game: the current feed snapshot's latest and
    /// top stories whose headline names the game. Tagged stories first, then
    /// newest first; at most six rows.
    /// </summary>
    private List<PulseGameNewsRow> FindStoriesAbout(PulseSearchResult? game)
    {
        var rows = new List<PulseGameNewsRow>();
        if (game == null) return rows;
        string key = PulseTitleKey.Normalize(game.Title);
        // Titles whose key is shorter than three characters are skipped, both before and after
        // canonicalizing the numerals, so very short titles get no local news.
        if (key.Length < 3) return rows;
        string canonicalKey = PulseNumeralKey.Canonicalize(key);
        if (canonicalKey.Length < 3) return rows;

        var snapshot = PulseFeedClient.Current?.Snapshot;
        if (snapshot == null) return rows;

        var byId = new Dictionary<string, PulseWireStory>(StringComparer.Ordinal);
        // Latest is collected before Top, so for an id found in both lists the entry from Latest
        // is the one kept.
        CollectYourGamesStories(snapshot.Latest, byId);
        CollectYourGamesStories(snapshot.Top, byId);

        var matched = new List<(PulseWireStory Story, bool Tagged)>();
        foreach (var story in byId.Values)
        {
            if (story == null || string.IsNullOrWhiteSpace(story.Link)) continue;
            // Headline and key go through the same normalization and numeral canonicalization, so
            // both sides are compared in the same form.
            string headline = PulseNumeralKey.Canonicalize(PulseTitleKey.Normalize(story.Title));
            if (!HeadlineNamesGame(headline, canonicalKey)) continue;
            // The tag check uses the normalized key before numeral canonicalization, unlike the
            // headline match.
            matched.Add((story, StoryIsTaggedWith(story, key)));
        }

        if (matched.Count == 0) return rows;

        matched.Sort((a, b) =>
        {
            if (a.Tagged != b.Tagged) return a.Tagged ? -1 : 1;
            return b.Story.PublishedUtc.CompareTo(a.Story.PublishedUtc);
        });

        string displayName = game.Title ?? string.Empty;
        for (int i = 0; i < matched.Count && rows.Count < 6; i++)
        {
            var s = matched[i].Story;
            string source = s.SourceName ?? string.Empty;
            string age = YourGamesAge(s.PublishedUtc);
            rows.Add(new PulseGameNewsRow
            {
                Id = s.Id.ToString(CultureInfo.InvariantCulture),
                Title = s.Title ?? string.Empty,
                MetaText = source.Length > 0 ? $"{source} · {age}" : age,
                Link = s.Link ?? string.Empty,
                SourceName = source,
                GameName = displayName,
                ImagePath = s.ImageUrl ?? string.Empty,
                ReadTimeText = PulseReadTimeFormatter.FormatWireStory(s.ReadMinutes, s.Title, s.Summary),
            });
        }
        return rows;
    }

    private static bool StoryIsTaggedWith(PulseWireStory story, string key)
    {
        if (story.GameTags == null || story.GameTags.Count == 0) return false;
        foreach (var tag in story.GameTags)
        {
            if (string.Equals(tag, key, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>
    /// The element a section of the feed renders into.
    /// </summary>
    private UIElement? ElementFor(PulseLayoutSection section) => section switch
    {
        PulseLayoutSection.YourGames => LeadYourGamesScroller,
        PulseLayoutSection.Hero => HeroStory,
        PulseLayoutSection.TopStories => TopStoriesRail,
        PulseLayoutSection.Latest => LatestGrid,
        PulseLayoutSection.TopSellers => TopSellersRail,
        PulseLayoutSection.Deals => DealStrip,
        PulseLayoutSection.FreeGames => FreeGamesStrip,
        PulseLayoutSection.CheckItOut => CheckItOut,
        PulseLayoutSection.SimilarGames => SimilarGames,
        PulseLayoutSection.Wishlist => WishlistCard,
        PulseLayoutSection.Digest => DigestStack,
        _ => null,
    };
}
