/*
 * Provides the view-model items and WPF value converters for the rankings page and its roadmap
 * poll cards. RankingsTabItem wraps a leaderboard catalog entry and raises change notifications
 * for the rank text and colour it shows. RankingsBoardGroup and RankingsSearchRow group or mix tab
 * items and player results for list rendering. The converters turn bound values into brushes,
 * localized labels, peak text, trend geometry or avatar images; the avatar converter fills a
 * shared cache through background loads that run one at a time. Poll view-models give each option
 * a vote delegate and, after a successful vote, push the server's tally back into every option.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using EvmeRen.Commands;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Core;
using EvmeRen.Services.Data;
using EvmeRen.Services.Server;

namespace EvmeRen.ViewModels.Pages;

internal static class RankingsLoc
{
    /// <summary>
    /// Null or empty input returns an empty string without a lookup, so null becomes ""; any other
    /// string is used as a key into the LocalizationManager indexer.
    /// </summary>
    public static string L(string s) => string.IsNullOrEmpty(s) ? (s ?? string.Empty) : LocalizationManager.Instance[s];
}

/// <summary>One leaderboard tab.</summary>
public sealed class RankingsTabItem : INotifyPropertyChanged
{
    public string Key { get; }
    public string Title { get; }
    public string Category { get; }
    public string Description { get; }  // per-board English blurb
    public IReadOnlyList<string> Periods { get; }
    public IReadOnlyList<string> Scopes { get; }
    public string? PlatformKey { get; }
    public BitmapImage? PlatformLogo { get; }
    public bool HasPlatformLogo => PlatformLogo != null;
    public bool IsSelfReported { get; }

    /// <summary>
    /// Missing values get defaults so the lists are never empty: an entry with no periods gets
    /// ["all"] and one with no scopes gets ["global"]. A blank title falls back to PrettyBoard of
    /// the key. The logo is only looked up when the board maps to a platform key.
    /// </summary>
    public RankingsTabItem(LeaderboardCatalogEntry e)
    {
        Key = e.Key;
        Title = string.IsNullOrWhiteSpace(e.Title) ? LeaderboardsClient.PrettyBoard(e.Key) : e.Title;
        Category = e.Category ?? "";
        // Blurb is always English.
        Description = LeaderboardDescriptions.GetEnglish(e.Key);
        Periods = e.Periods is { Count: > 0 } ? e.Periods : new[] { "all" };
        Scopes = e.Scopes is { Count: > 0 } ? e.Scopes : new[] { "global" };
        PlatformKey = LeaderboardPlatformIcons.PlatformKeyForBoard(e.Key);
        PlatformLogo = PlatformKey != null ? EvmeRen.Services.Platform.PlatformLogoCache.GetSmallButtonLogo(PlatformKey) : null;
        IsSelfReported = LeaderboardTrust.IsSelfReported(e.Key);
    }

    private long? _rank;
    /// <summary>
    /// Assigning the same value returns early with no events. Otherwise four notifications are
    /// raised, because RankDisplay, HasRank and DisplayedRankDisplay are all computed from _rank;
    /// leaving one out would leave that binding showing a stale value.
    /// </summary>
    public long? Rank
    {
        get => _rank;
        set
        {
            if (_rank == value) return;
            _rank = value;
            OnChanged(nameof(Rank));
            OnChanged(nameof(RankDisplay));
            OnChanged(nameof(HasRank));
            OnChanged(nameof(DisplayedRankDisplay));
        }
    }

    public bool HasRank => _rank.HasValue;

    /// <summary>
    /// Formats with group separators in the current culture, so 12345 becomes "#12,345" in en-US. A
    /// null rank shows a dash.
    /// </summary>
    public string RankDisplay => _rank.HasValue ? "#" + _rank.Value.ToString("N0", CultureInfo.CurrentCulture) : "—";

    // Alternate rank shown instead of Rank while ShowingViewedRank is set. Does NOT touch Rank.
    private long? _viewedRank;
    /// <summary>
    /// The brush does not depend on this value, so only the two text properties are raised here.
    /// </summary>
    public long? ViewedRank
    {
        get => _viewedRank;
        set
        {
            if (_viewedRank == value) return;
            _viewedRank = value;
            OnChanged(nameof(ViewedRank));
            OnChanged(nameof(DisplayedRankDisplay));
        }
    }

    private bool _showingViewedRank;
    /// <summary>
    /// This flag picks both the rank text and its colour, so DisplayedRankBrush is raised here too.
    /// </summary>
    public bool ShowingViewedRank
    {
        get => _showingViewedRank;
        set
        {
            if (_showingViewedRank == value) return;
            _showingViewedRank = value;
            OnChanged(nameof(ShowingViewedRank));
            OnChanged(nameof(DisplayedRankDisplay));
            OnChanged(nameof(DisplayedRankBrush));
        }
    }

    /// <summary>
    /// While the flag is set, a null ViewedRank shows a dash even if Rank has a value. Otherwise
    /// the text is the same as RankDisplay.
    /// </summary>
    public string DisplayedRankDisplay => _showingViewedRank
        ? (_viewedRank.HasValue ? "#" + _viewedRank.Value.ToString("N0", CultureInfo.CurrentCulture) : "—")
        : RankDisplay;

    /// <summary>
    /// Looks up the theme resource each time the property is read. It falls back to a built-in
    /// brush when no Application exists or the key is missing or is not a Brush.
    /// </summary>
    public Brush DisplayedRankBrush
    {
        get
        {
            return !_showingViewedRank
                ? Application.Current?.TryFindResource("CareerProfileGoldFlat") as Brush ?? Brushes.Gold
                : Application.Current?.TryFindResource("CareerProfileAccent") as Brush ?? Brushes.LimeGreen;
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>Boards grouped by category for the navigation list.</summary>
public sealed class RankingsBoardGroup
{
    public string Category { get; }
    public IReadOnlyList<RankingsTabItem> Items { get; }

    /// <summary>
    /// Normalizes the header, so "speed" becomes "SPEED" and a null or blank category becomes
    /// "OTHER".
    /// </summary>
    public RankingsBoardGroup(string category, IReadOnlyList<RankingsTabItem> items)
    {
        Category = string.IsNullOrWhiteSpace(category) ? "OTHER" : category.ToUpperInvariant();
        Items = items;
    }
}

public sealed class RigVendorBrushConverter : IValueConverter
{
    /// <summary>
    /// Shared stateless instance, so XAML can reference it statically instead of creating a new one
    /// each time.
    /// </summary>
    public static readonly RigVendorBrushConverter Instance = new();

    private static readonly Brush Nvidia = Freeze(118, 185, 0);   // NVIDIA green
    private static readonly Brush Amd = Freeze(237, 28, 36);      // AMD red
    private static readonly Brush Intel = Freeze(85, 192, 255);   // Intel blue (#55C0FF)
    private static readonly Brush Neutral = Freeze(220, 220, 226);

    // Freeze a solid-color brush so it can be shared across threads.
    private static Brush Freeze(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Upper-cases the value's text and checks keyword groups in a fixed order: the Amd group, then
    /// the Nvidia group, then the Intel group. The first match wins, so a string holding keywords
    /// from two groups gets the earlier group's brush. Matching is by substring, and "ARC " needs
    /// its trailing space. Null, blank or unmatched text gets Neutral.
    /// </summary>
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        var s = value?.ToString();
        if (string.IsNullOrWhiteSpace(s)) return Neutral;
        var up = s.ToUpperInvariant();
        if (up.Contains("AMD") || up.Contains("RADEON") || up.Contains("RYZEN") || up.Contains("THREADRIPPER") || up.Contains("ATHLON") || up.Contains("EPYC")) return Amd;
        if (up.Contains("NVIDIA") || up.Contains("GEFORCE") || up.Contains("RTX") || up.Contains("GTX") || up.Contains("QUADRO") || up.Contains("TITAN")) return Nvidia;
        if (up.Contains("INTEL") || up.Contains("XEON") || up.Contains("PENTIUM") || up.Contains("CELERON") || up.Contains("ARC ")) return Intel;
        return Neutral;
    }

    private static bool Has(string haystack, string needle) => haystack.IndexOf(needle, StringComparison.Ordinal) >= 0;

    /// <summary>
    /// Binding.DoNothing tells WPF to leave the source untouched on any target-to-source update.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}

/// <summary>A player hit in the rankings search.</summary>
public sealed class RankingsSearchResult
{
    public string PublicId { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public int Level { get; init; } = 1;
    public string? AvatarPath { get; init; }
    public string? CountryCode { get; init; }
    public bool IsOnThisBoard { get; init; }
    public long? Rank { get; init; }
    public string? ValueDisplay { get; init; }
    public int Prestige { get; init; }
    public bool IsPro { get; init; }
    public bool IsFounder { get; init; }
    public bool IsAdmin { get; init; }
    public bool IsModerator { get; init; }

    // Source leaderboard row for this result, if any.
    internal LeaderboardRow? SourceRow { get; init; }

    public string RankDisplay => Rank.HasValue ? "#" + Rank.Value.ToString("N0", CultureInfo.CurrentCulture) : "—";
    /// <summary>
    /// The board value is shown only when the player is on this board and the value is not blank.
    /// Otherwise the localized "Not on this board" caption is shown.
    /// </summary>
    public string SubCaption => (IsOnThisBoard && !string.IsNullOrWhiteSpace(ValueDisplay))
        ? ValueDisplay!
        : LocalizationManager.Tr("Not on this board");
}

/// <summary>Loads avatar images from URLs, caching them in memory and on disk.</summary>
public sealed class AvatarUrlToImageConverter : IValueConverter
{
    public static readonly AvatarUrlToImageConverter Instance = new();

    /// <summary>
    /// Recomputed on each access under the global data folder; the directory is only created just
    /// before a download is written.
    /// </summary>
    private static string CacheDir => Path.Combine(SettingsService.GetGlobalDataFolderPath(), "img", "avatars");
    /// <summary>
    /// Gate guards both Cache and InFlight. Both are keyed by the raw URL string with ordinal
    /// comparison, so URLs that differ only in case are cached separately.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly Dictionary<string, ImageSource> Cache = new(StringComparer.Ordinal);
    /// <summary>
    /// URLs whose load was started from Convert, so repeated binding passes do not start duplicate
    /// loads.
    /// </summary>
    private static readonly HashSet<string> InFlight = new(StringComparer.Ordinal);
    /// <summary>
    /// One slot shared by every URL, so download, disk write and decode run for only one avatar at
    /// a time.
    /// </summary>
    private static readonly SemaphoreSlim Throttle = new(1, 1);
    /// <summary>
    /// A single client is reused for all downloads. A request that exceeds the 15-second timeout
    /// counts as a failed fetch and ends the load silently.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// A cached image is returned at once. Otherwise the first call for a URL starts LoadAsync
    /// without awaiting it and returns null, as do any calls while that load is running. Nothing
    /// notifies the binding when the load finishes, so the image only appears when Convert runs
    /// again for that URL.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var url = value?.ToString();
        if (string.IsNullOrWhiteSpace(url))
            return null;

        lock (Gate)
        {
            if (Cache.TryGetValue(url, out var cached)) return cached;
            // HashSet.Add returns false when the URL is already present, so only the first caller
            // goes on to start a load.
            if (!InFlight.Add(url)) return null; // already loading
        }
        _ = LoadAsync(url);
        return null;
    }

    /// <summary>Memory → disk → network. Decodes at 96px wide. Returns
    /// null (never throws) if the URL can't be fetched or decoded.</summary>
    public static async Task<ImageSource?> GetOrLoadAsync(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        lock (Gate)
        {
            if (Cache.TryGetValue(url, out var cached)) return cached;
        }

        // Awaits a full load, then reads the cache again. It returns null when the load cached
        // nothing, for example after a bad URL or a failed download.
        try { await LoadAsync(url).ConfigureAwait(false); } catch { /* best-effort prefetch */ }

        lock (Gate)
            return Cache.TryGetValue(url, out var img) ? img : null;
    }

    private static async Task LoadAsync(string url)
    {
        // The wait comes before the try, so the Release in finally only runs for a slot that was
        // actually acquired.
        await Throttle.WaitAsync().ConfigureAwait(false);
        try
        {
            // A URL that is not absolute ends the load with nothing cached; finally still clears
            // it from InFlight, so a later Convert tries again.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return;

            // When the hashed file already exists on disk, the network is skipped entirely and
            // only decoding happens.
            var file = Path.Combine(CacheDir, HashName(url));
            if (!File.Exists(file))
            {
                byte[] bytes;
                try { bytes = await Http.GetByteArrayAsync(uri).ConfigureAwait(false); }
                catch { return; }
                // No file is written in this case, so the next load for this URL downloads again.
                if (bytes == null || bytes.Length < 64) return; // not an image / error page
                try
                {
                    Directory.CreateDirectory(CacheDir);
                    // If writing the file fails, the load ends without decoding, even though the
                    // bytes were downloaded.
                    await File.WriteAllBytesAsync(file, bytes).ConfigureAwait(false);
                }
                catch { return; }
            }

            ImageSource? image = null;
            try
            {
                // OnLoad reads the whole file during EndInit, so the file is not held open
                // afterwards. IgnoreImageCache makes WPF read the file now rather than reuse an
                // image cached for the same URI. DecodePixelWidth 96 decodes at 96 px wide and
                // scales the height to keep the aspect ratio. Freeze lets the image built on this
                // background thread be used by the UI thread.
                image = ImageDecodeGate.Run<ImageSource>(() =>
                {
                    var bi = new BitmapImage();
                    bi.BeginInit();
                    bi.UriSource = new Uri(file, UriKind.Absolute);
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.CreateOptions = BitmapCreateOptions.IgnoreColorProfile | BitmapCreateOptions.IgnoreImageCache;
                    bi.DecodePixelWidth = 96;
                    bi.EndInit();
                    bi.Freeze();
                    return bi;
                });
            }
            catch { image = null; }

            if (image != null)
            {
                lock (Gate)
                {
                    // Only decoded images enter the cache, so any failed URL can be tried again on
                    // a later call.
                    Cache[url] = image;
                }
            }
        }
        catch { /* never crash the UI over an avatar */ }
        finally
        {
            // InFlight is cleared before the slot is released, so whichever load waits next sees
            // an up-to-date set.
            lock (Gate) InFlight.Remove(url);
            Throttle.Release();
        }
    }

    /// <summary>
    /// The file name is the SHA-1 of the URL's UTF-8 bytes as 40 lowercase hex characters, plus an
    /// extension. The extension is taken from the last '.' only if at most five characters remain:
    /// "a.png" gives ".png" and "a.jpeg" gives ".jpeg", but "a.png?v=2" gives ".img".
    /// </summary>
    private static string HashName(string url)
    {
        try
        {
            var hash = SHA1.HashData(Encoding.UTF8.GetBytes(url));
            var sb = new StringBuilder(hash.Length * 2);
            foreach (var b in hash) sb.Append(b.ToString("x2"));
            // Keep a short extension from the URL when there is one.
            var ext = ".img";
            var q = url.LastIndexOf('.');
            if (q > 0 && url.Length - q <= 5) ext = url[q..];
            return sb.ToString() + ext;
        }
        catch { return Math.Abs(url.GetHashCode()).ToString() + ".img"; }
    }

    /// <summary>
    /// UnsetValue signals that there is no conversion back to a URL.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => DependencyProperty.UnsetValue;
}

public sealed class ScopePeriodLabelConverter : IValueConverter
{
    public static readonly ScopePeriodLabelConverter Instance = new();

    /// <summary>
    /// Trims and lower-cases only for matching, so " All " maps to the localized "all" label.
    /// Unknown keys return the original text upper-cased without trimming, so "weekly" becomes
    /// "WEEKLY". Null or blank input gives an empty string.
    /// </summary>
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        var s = value?.ToString();
        if (string.IsNullOrWhiteSpace(s)) return string.Empty;
        var key = s.Trim().ToLowerInvariant();
        return key switch
        {
            "all" => LocalizationManager.Tr("Rankings_Filter_All"),
            "season" => LocalizationManager.Tr("Rankings_Filter_Season"),
            "global" => LocalizationManager.Tr("Rankings_Filter_Global"),
            "regional" => LocalizationManager.Tr("Rankings_Filter_Regional"),
            "friends" => LocalizationManager.Tr("Rankings_Filter_Friends"),
            _ => s.ToUpperInvariant(),
        };
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        => DependencyProperty.UnsetValue;
}

/// <summary>Peak value for an entry -> "Peak 12,345" (0 when the value is not a number).</summary>
public sealed class PeakValueToDisplayConverter : IValueConverter
{
    public static readonly PeakValueToDisplayConverter Instance = new();

    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only a boxed long or int is read; anything else, including null, a string or a double,
        // becomes 0. The number goes into {0} of the localized "Peak {0}" pattern, so 12345 gives
        // "Peak 12,345" in en-US.
        long peak = value is long l ? l : value is int i ? i : 0;
        return string.Format(LocalizationManager.Tr("Peak {0}"),
            peak.ToString("N0", CultureInfo.CurrentCulture));
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        => DependencyProperty.UnsetValue;
}

/// <summary>Series of values -> closed, filled PathGeometry in a unit box for a trend curve.
/// Empty geometry when fewer than two points or no positive value.</summary>
public sealed class TrendGeometryConverter : IValueConverter
{
    public static readonly TrendGeometryConverter Instance = new();

    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        try
        {
            // Only an IReadOnlyList<int>, such as an int[] or List<int>, is accepted. Any other
            // type, or fewer than two points, gives an empty geometry.
            if (value is not IReadOnlyList<int> pts || pts.Count < 2) return Geometry.Empty;
            // max starts at 0, so negative values never raise it, and a series with no positive
            // value returns empty rather than dividing by zero.
            var max = 0;
            for (int i = 0; i < pts.Count; i++) if (pts[i] > max) max = pts[i];
            if (max <= 0) return Geometry.Empty;

            // In the unit box x runs from 0 to 1 left to right and y from 0 at the top to 1 at the
            // bottom, so larger values sit higher. The figure starts at the bottom-left corner,
            // runs through each point, drops to the baseline at the last x, and IsClosed joins it
            // back to the start to make a filled area. For [0,5,10] the points are (0,1),
            // (0.5,0.5), (1,0), then (1,1).
            var fig = new PathFigure { StartPoint = new System.Windows.Point(0, 1), IsClosed = true, IsFilled = true };
            var line = new PolyLineSegment { IsStroked = true };
            double lastX = 1;
            for (int i = 0; i < pts.Count; i++)
            {
                double x = pts.Count == 1 ? 0 : (double)i / (pts.Count - 1);
                double y = 1 - (double)pts[i] / max;
                line.Points.Add(new System.Windows.Point(x, y));
                lastX = x;
            }
            line.Points.Add(new System.Windows.Point(lastX, 1));
            fig.Segments.Add(line);
            var geo = new PathGeometry();
            geo.Figures.Add(fig);
            // Freezing lets the shared geometry be used by any binding without change tracking;
            // any exception while building it yields an empty geometry.
            geo.Freeze();
            return geo;
        }
        catch { return Geometry.Empty; }
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>View-model for a single poll option: vote command, live tally, percent and
/// whether it is the user's vote.</summary>
public sealed class RoadmapOptionItemViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Called with this option's Index; in this file the poll view-model passes its own VoteAsync.
    /// </summary>
    private readonly Func<int, Task> _vote;
    private long _votes;
    private int _percent;
    private bool _isMyVote;

    public int Index { get; }
    public string Text { get; }
    public bool CanVote { get; }
    public ICommand VoteCommand { get; }
    /// <summary>
    /// VotesText is formatted from _votes, so it is raised only when the count actually changes.
    /// </summary>
    public long Votes { get => _votes; private set { if (SetField(ref _votes, value)) OnPropertyChanged(nameof(VotesText)); } }
    public int Percent { get => _percent; private set => SetField(ref _percent, value); }
    public bool IsMyVote { get => _isMyVote; private set => SetField(ref _isMyVote, value); }
    public string VotesText => string.Format(LocalizationManager.Instance["Pro_Roadmap_Votes"], _votes);

    public RoadmapOptionItemViewModel(Models.Roadmap.RoadmapOption o, bool canVote, bool isMyVote, Func<int, Task> vote)
    {
        Index = o.Index;
        Text = o.Text;
        _votes = o.Votes;
        _percent = o.Percent;
        _isMyVote = isMyVote;
        CanVote = canVote;
        _vote = vote;
        // CanVote is fixed at construction, so the command's enabled state never changes during
        // this view-model's life.
        VoteCommand = new AsyncRelayCommand(_ => _vote(Index), _ => CanVote);
        // An empty property name tells WPF that every property changed, so VotesText re-reads the
        // localized format after a language switch.
        LanguageChangeListener.Attach(this, () => OnPropertyChanged(string.Empty));
    }

    /// <summary>
    /// Each setter raises events only when its value changes, so an unchanged tally causes no
    /// rebinding.
    /// </summary>
    public void Update(long votes, int percent, bool isMyVote)
    {
        Votes = votes;
        Percent = percent;
        IsMyVote = isMyVote;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Returns whether the field changed, so a caller can also raise properties derived from it.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>View-model for a poll card.</summary>
public sealed class RoadmapPollItemViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Called with the poll Id and the chosen option index, and returns the server's updated tally.
    /// </summary>
    private readonly Func<long, int, Task<EvmeRen.Services.Server.ServerRoadmapClient.RoadmapVoteResult>> _voteFunc;
    private long _totalVotes;
    public long Id { get; }
    public string Question { get; }
    public bool Closed { get; }
    public bool CanVote { get; }
    public ObservableCollection<RoadmapOptionItemViewModel> Options { get; } = new();
    public long TotalVotes { get => _totalVotes; private set { if (SetField(ref _totalVotes, value)) OnPropertyChanged(nameof(TotalVotesText)); } }
    public string TotalVotesText => string.Format(LocalizationManager.Instance["Pro_Roadmap_Votes"], _totalVotes);
    public string ClosedText => LocalizationManager.Instance["Pro_Roadmap_Closed"];

    public RoadmapPollItemViewModel(Models.Roadmap.RoadmapPoll poll, bool canVote,
        Func<long, int, Task<EvmeRen.Services.Server.ServerRoadmapClient.RoadmapVoteResult>> voteFunc)
    {
        Id = poll.Id;
        Question = poll.Question;
        Closed = poll.Closed;
        // A closed poll disables voting whatever the caller passes, and this combined flag is
        // given to every option.
        CanVote = canVote && !poll.Closed;
        _totalVotes = poll.TotalVotes;
        _voteFunc = voteFunc;
        foreach (var o in poll.Options)
            Options.Add(new RoadmapOptionItemViewModel(o, CanVote, poll.MyVote == o.Index, idx => VoteAsync(idx)));
        LanguageChangeListener.Attach(this, () => OnPropertyChanged(string.Empty));
    }

    private async Task VoteAsync(int optionIndex)
    {
        // A result that is not Ok leaves every count unchanged. An exception from _voteFunc is not
        // caught here and reaches the command that ran the vote.
        var res = await _voteFunc(Id, optionIndex);
        if (!res.Ok) return;
        TotalVotes = res.TotalVotes;
        foreach (var optVm in Options)
        {
            // Options missing from the response keep their current counts, but IsMyVote is
            // recomputed for every option. If the server returns MyVote = 2, only option 2 stays
            // marked.
            var match = res.Options.FirstOrDefault(o => o.Index == optVm.Index);
            long votes = match?.Votes ?? optVm.Votes;
            int percent = match?.Percent ?? optVm.Percent;
            optVm.Update(votes, percent, res.MyVote == optVm.Index);
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private bool SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>One sidebar search row. Wraps a player result or a board hit for mixed list rendering.</summary>
public sealed class RankingsSearchRow
{
    /// <summary>
    /// Each constructor sets only one of Player and Board, and Section holds the matching list
    /// header.
    /// </summary>
    public string Section { get; } // PLAYERS | BOARDS
    public RankingsSearchResult? Player { get; }
    public RankingsTabItem? Board { get; }

    public bool IsPlayer => Player != null;
    public bool IsBoard => Board != null;

    public RankingsSearchRow(RankingsSearchResult player)
    {
        Section = "PLAYERS";
        Player = player;
    }

    public RankingsSearchRow(RankingsTabItem board)
    {
        Section = "BOARDS";
        Board = board;
    }
}
