/*
 * Data types for the speedrun screens: library targets with run stats, display-bound option items,
 * hotkey bindings, game metadata with categories, platforms, variables and time rules, stream
 * alerts, split preset rows, stage geometry, webcam entries and a stream layout. The option types
 * override ToString so list controls show their Display text, WebcamDevice notifies bindings when
 * its selection changes, and SpeedrunStreamLayout can produce independent copies of itself,
 * including its decoration lists.
 */
namespace EvmeRen.Models.Speedrun;

using System.Text.Json.Serialization;
using System.Windows;

public sealed class SpeedrunTarget
{
    public string Id { get; set; } = string.Empty;

    public SpeedrunTargetKind Kind { get; set; }

    public string Title { get; set; } = string.Empty;

    public string PlatformKey { get; set; } = string.Empty;

    public string IdentityKey { get; set; } = string.Empty;

    public string? CoverPath { get; set; }
    public string? RowThumbPath { get; set; }
    public string? LogoPath { get; set; }
    public string? HeroPath { get; set; }

    public bool IsInstalled { get; set; }

    public int LaunchCount { get; set; }

    /// <summary>
    /// Marked JsonIgnore, so System.Text.Json leaves it out and it comes back null after a save and
    /// load round trip; it is typed object, so users must cast it.
    /// </summary>
    [JsonIgnore]
    public object? Source { get; set; }
    public bool IsFavorite { get; set; }
    public bool HasPb { get; set; }
    /// <summary>
    /// PbMs is nullable and set apart from HasPb; nothing in this type keeps the two in step.
    /// </summary>
    public long? PbMs { get; set; }
    public int AttemptCount { get; set; }
    public bool HasGold { get; set; }
    public bool InProgress { get; set; }
    public DateTime? LastRunUtc { get; set; }
}

/// <summary>
/// Being a record, two options with equal Display and Value compare equal; ToString returns Display
/// so a list control shows the display text while Value travels alongside it.
/// </summary>
public sealed record SpeedrunScopeOption(string Display, string Value)
{
    public override string ToString() => Display;
}

public sealed class SpeedrunEffectOption
{
    /// <summary>
    /// Token and Display are set only here and have no setter, so an option cannot change after
    /// construction.
    /// </summary>
    public SpeedrunEffectOption(string token, string display)
    {
        Token = token;
        Display = display;
    }

    public string Token { get; }

    public string Display { get; }

    public override string ToString() => Display;
}

public sealed class SpeedrunHotkeyBinding
{
    public SpeedrunHotkeyAction Action { get; set; }

    /// <summary>
    /// Modifiers and Vk are kept as raw integers; no range is checked here.
    /// </summary>
    public int Modifiers { get; set; }

    public int Vk { get; set; }
}

public sealed class SpeedrunComGameDetails
{
    public string GameId { get; set; } = string.Empty;

    public string GameName { get; set; } = string.Empty;

    public string? Abbreviation { get; set; }

    public string? WebLink { get; set; }

    public List<SpeedrunComCategory> Categories { get; set; } = new();

    public List<SpeedrunComPlatform> Platforms { get; set; } = new();

    public List<SpeedrunComVariable> Variables { get; set; } = new();

    /// <summary>
    /// Defaults to true, so details that never set it treat emulators as allowed.
    /// </summary>
    public bool EmulatorsAllowed { get; set; } = true;

    /// <summary>Allowed display times from game metadata (e.g. ["realtime","ingame","loadless"]).</summary>
    public List<string> RunTimes { get; set; } = new();

    /// <summary>Submitter must upload a proof video.</summary>
    public bool RequireVideo { get; set; }

    /// <summary>Game uses millisecond precision.</summary>
    public bool ShowMilliseconds { get; set; }

    /// <summary>Default time method: "realtime", "ingame", or "loadless".</summary>
    public string? DefaultTime { get; set; }
}

public sealed class StreamAlertInfo
{
    public StreamAlertKind Kind { get; set; }

    public string Name { get; set; } = "";

    public string? Detail { get; set; }
}

public sealed class SpeedrunSplitPresetEntry
{
    public string Name { get; set; } = string.Empty;
    public long? PbSplitMs { get; set; }
    public long? BestSegmentMs { get; set; }
    public long? AverageSegmentMs { get; set; }
}

public sealed class StageArrangement
{
    public StageSide Side { get; init; }
    /// <summary>
    /// The pixel rectangles and StripRectDip are held side by side with DipScaleX and DipScaleY,
    /// which default to 1.0, the identity scale.
    /// </summary>
    public Rect MonitorWorkAreaPx { get; init; }
    public Rect GameRectPx { get; init; }
    public Rect StripRectPx { get; init; }
    public Rect StripRectDip { get; init; }
    public double DipScaleX { get; init; } = 1.0;
    public double DipScaleY { get; init; } = 1.0;
}

public sealed class WebcamDevice : System.ComponentModel.INotifyPropertyChanged
{
    private bool _isSelected;

    /// <summary>
    /// A null id becomes an empty string, and the display name is normalized against the raw id.
    /// </summary>
    public WebcamDevice(string id, string name)
    {
        Id = id ?? string.Empty;
        Name = NormalizeName(name, id);
    }

    /// <summary>
    /// Blank or null names fall back to the id, or to an empty string if that is null too.
    /// Otherwise the name is trimmed, and if it has letters but none upper case it is title-cased
    /// under the current culture: "  integrated camera " becomes "Integrated Camera", while "HD
    /// webcam" keeps its casing because it already has an upper-case letter, and a name with no
    /// letters is returned trimmed.
    /// </summary>
    private static string NormalizeName(string? name, string? id)
    {
        if (string.IsNullOrWhiteSpace(name)) return id ?? string.Empty;
        var trimmed = name.Trim();
        bool hasLetter = trimmed.Any(char.IsLetter);
        bool hasUpper = trimmed.Any(char.IsUpper);
        if (hasLetter && !hasUpper)
            return System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(trimmed.ToLowerInvariant());
        return trimmed;
    }

    public string Id { get; }
    public string Name { get; }
    /// <summary>
    /// Raises PropertyChanged only when the value actually changes, so setting the same value twice
    /// fires no second event.
    /// </summary>
    public bool IsSelected { get => _isSelected; set { if (_isSelected == value) return; _isSelected = value; OnPropertyChanged(nameof(IsSelected)); } }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged(string n) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
}

public sealed class SpeedrunStreamLayout
{
    /// <summary>
    /// Each new layout gets its own 32-hex-digit GUID; Clone copies it, so a clone shares the Id of
    /// its source.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";

    // Free-floating positions. -1 = auto.
    public double SplitsX { get; set; } = -1;
    public double SplitsY { get; set; } = -1;
    public double WebcamX { get; set; } = -1;
    public double WebcamY { get; set; } = -1;
    public double TwitchChatX { get; set; } = -1;
    public double TwitchChatY { get; set; } = -1;
    public double YouTubeChatX { get; set; } = -1;
    public double YouTubeChatY { get; set; } = -1;

    // Independent sizes
    public double SplitsWidth { get; set; } = 300;
    public double WebcamWidth { get; set; } = 300;
    public double TwitchChatWidth { get; set; } = 300;
    public double TwitchChatHeight { get; set; } = 320;
    public double YouTubeChatWidth { get; set; } = 300;
    public double YouTubeChatHeight { get; set; } = 320;

    public double LeftWidth { get; set; } = 320;
    public double RightWidth { get; set; } = 320;
    public double TopHeight { get; set; } = 320;
    public double BottomHeight { get; set; } = 320;

    public string LeftBg { get; set; } = "";
    public string RightBg { get; set; } = "";
    public string TopBg { get; set; } = "";
    public string BottomBg { get; set; } = "";

    public double LeftBgScale { get; set; } = 1.0;
    public double RightBgScale { get; set; } = 1.0;
    public double TopBgScale { get; set; } = 1.0;
    public double BottomBgScale { get; set; } = 1.0;

    public double LeftOpacity { get; set; } = 1.0;
    public double RightOpacity { get; set; } = 1.0;
    public double TopOpacity { get; set; } = 1.0;
    public double BottomOpacity { get; set; } = 1.0;

    public List<SideDecoration> LeftDecor { get; set; } = new();
    public List<SideDecoration> RightDecor { get; set; } = new();
    public List<SideDecoration> TopDecor { get; set; } = new();
    public List<SideDecoration> BottomDecor { get; set; } = new();

    /// <summary>
    /// A blank name shows as "Default" in lists without changing Name itself.
    /// </summary>
    public override string ToString() => string.IsNullOrWhiteSpace(Name) ? "Default" : Name;

    public bool SplitsTransparent { get; set; }
    public bool ShowLeftSide { get; set; }
    /// <summary>
    /// A new layout shows the right side, splits, webcam and Twitch chat; the left, top and bottom
    /// sides and YouTube chat start hidden.
    /// </summary>
    public bool ShowRightSide { get; set; } = true;
    public bool ShowTopSide { get; set; }
    public bool ShowBottomSide { get; set; }
    public bool ShowSplits { get; set; } = true;
    public bool ShowWebcam { get; set; } = true;
    public bool ShowTwitchChat { get; set; } = true;
    public bool ShowYouTubeChat { get; set; }

    /// <summary>
    /// Copies every property into a new layout; the four decoration lists are rebuilt through
    /// CloneDecorations so editing a clone's decorations leaves the source untouched, while strings
    /// can be shared because they are immutable.
    /// </summary>
    public SpeedrunStreamLayout Clone() => new()
    {
        Id = Id, Name = Name,
        SplitsX = SplitsX, SplitsY = SplitsY, WebcamX = WebcamX, WebcamY = WebcamY,
        TwitchChatX = TwitchChatX, TwitchChatY = TwitchChatY,
        YouTubeChatX = YouTubeChatX, YouTubeChatY = YouTubeChatY,
        SplitsWidth = SplitsWidth, WebcamWidth = WebcamWidth,
        TwitchChatWidth = TwitchChatWidth, TwitchChatHeight = TwitchChatHeight,
        YouTubeChatWidth = YouTubeChatWidth, YouTubeChatHeight = YouTubeChatHeight,
        LeftWidth = LeftWidth, RightWidth = RightWidth, TopHeight = TopHeight, BottomHeight = BottomHeight,
        LeftBg = LeftBg, RightBg = RightBg, TopBg = TopBg, BottomBg = BottomBg,
        LeftBgScale = LeftBgScale, RightBgScale = RightBgScale, TopBgScale = TopBgScale, BottomBgScale = BottomBgScale,
        LeftOpacity = LeftOpacity, RightOpacity = RightOpacity, TopOpacity = TopOpacity, BottomOpacity = BottomOpacity,
        LeftDecor = CloneDecorations(LeftDecor), RightDecor = CloneDecorations(RightDecor),
        TopDecor = CloneDecorations(TopDecor), BottomDecor = CloneDecorations(BottomDecor),
        SplitsTransparent = SplitsTransparent,
        ShowLeftSide = ShowLeftSide, ShowRightSide = ShowRightSide, ShowTopSide = ShowTopSide, ShowBottomSide = ShowBottomSide,
        ShowSplits = ShowSplits, ShowWebcam = ShowWebcam, ShowTwitchChat = ShowTwitchChat, ShowYouTubeChat = ShowYouTubeChat,
    };

    /// <summary>
    /// Returns a new list even for a null source, skips null entries, and copies each decoration
    /// field by field: a source of [A, null, B] yields two fresh objects whose fields match A and
    /// B.
    /// </summary>
    public static List<SideDecoration> CloneDecorations(List<SideDecoration>? source)
    {
        var result = new List<SideDecoration>();
        if (source is null) return result;
        foreach (var d in source)
        {
            if (d is null) continue;
            result.Add(new SideDecoration
            {
                Id = d.Id, Kind = d.Kind, X = d.X, Y = d.Y, Scale = d.Scale,
                ImagePath = d.ImagePath, Text = d.Text,
                FontFamily = d.FontFamily, ColorHex = d.ColorHex,
                Effect = d.Effect, FontSize = d.FontSize,
            });
        }
        return result;
    }
}
