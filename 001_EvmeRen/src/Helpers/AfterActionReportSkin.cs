/*
 * Immutable set of visual settings for an after-action report view. It holds colors as hex strings
 * (arrays where a value has several color stops), corner radii, font families, weights and sizes,
 * and a few on/off flags. Every property is init-only with a default, so a variant is an object
 * initializer that overrides only what differs. The class does no validation and has no logic.
 * FontWeight is its only WPF type.
 */
#nullable enable
using System.Windows;

namespace EvmeRen.Helpers;

public sealed class AfterActionReportSkin
{
    /// <summary>
    /// The eight-digit form puts alpha first, so the scrim is translucent black, while the
    /// six-digit colors are opaque.
    /// </summary>
    public string      Scrim       { get; init; } = "#C4000000";
    public string      Surface     { get; init; } = "#08090A";
    public string      Panel       { get; init; } = "#101215";
    public string      PanelBorder { get; init; } = "#1C2024";
    public string      Rule        { get; init; } = "#191D21";
    public string      Footer      { get; init; } = "#0B0D10";

    /// <summary>
    /// Array properties hold ordered color stops, and their lengths differ: three here, one in
    /// CrFill, four in MeterFill.
    /// </summary>
    public string[]    CardBorder  { get; init; } = new[] { "#12181C", "#2E4A38", "#12181C" };

    /// <summary>
    /// No initializer, so this flag is false by default.
    /// </summary>
    public bool        ShowHeaderRule    { get; init; }
    public string      HeaderRule        { get; init; } = "#191D21";

    public string      Title       { get; init; } = "#F2F4F5";
    public string      Label       { get; init; } = "#69717A";
    public string      Value       { get; init; } = "#FFFFFF";
    public string      Muted       { get; init; } = "#8A9298";
    public string      Name        { get; init; } = "#EDEFF0";
    public string      Tick        { get; init; } = "#00C853";

    /// <summary>
    /// Both metal options default to true, unlike ShowHeaderRule.
    /// </summary>
    public bool        UseMetalNumerals { get; init; } = true;
    public bool        UseMetalName     { get; init; } = true;
    /// <summary>
    /// Cr, Gs and Xp each get Fill, Soft and Line colors. Xp also has Gold alternatives, as does
    /// the meter below.
    /// </summary>
    public string[]    CrFill      { get; init; } = new[] { "#00E676" };
    public string[]    GsFill      { get; init; } = new[] { "#FFC53D" };
    public string[]    XpFill      { get; init; } = new[] { "#35D9F5" };
    public string      CrSoft      { get; init; } = "#7DF7A8";
    public string      GsSoft      { get; init; } = "#FFE9AF";
    public string      XpSoft      { get; init; } = "#B8F5FD";
    public string      XpSoftGold  { get; init; } = "#FFE9A8";
    public string      CrLine      { get; init; } = "#00C853";
    public string      GsLine      { get; init; } = "#E0A62A";
    public string      XpLine      { get; init; } = "#22B8D6";
    public string      XpLineGold  { get; init; } = "#E0A62A";

    public string      ArtWell        { get; init; } = "#0A0B0D";
    public string      Chip           { get; init; } = "#161616";
    public string      ChipBorder     { get; init; } = "#2A2A2A";
    public string      AccentChip     { get; init; } = "#242428";
    public string      AccentChipBorder { get; init; } = "#9C9CA8";
    public string      MeterTrack     { get; init; } = "#0B1114";
    public string      MeterTrackBorder { get; init; } = "#1C262B";
    public string[]    MeterFill      { get; init; } = new[] { "#B8F5FD", "#22D3EE", "#12A0BC", "#0A5A6B" };
    /// <summary>
    /// Gold counterpart to MeterFill, with the same four-stop length.
    /// </summary>
    public string[]    MeterFillGold  { get; init; } = new[] { "#FFE9A8", "#FFD54A", "#E6A81E", "#A9741A" };
    public string      MeterCap       { get; init; } = "#EAFEFF";
    public string      MeterCapGold   { get; init; } = "#FFF6DC";
    public bool        MeterLeadCap   { get; init; } = true;
    /// <summary>
    /// No initializer, so this count is 0 by default.
    /// </summary>
    public int         MeterSegments  { get; init; }

    public string      AchTrack       { get; init; } = "#0B0D0F";
    public string      AchTrackBorder { get; init; } = "#252119";
    public string[]    AchFill        { get; init; } = new[] { "#FFD54A", "#E0A62A" };

    public string      Button           { get; init; } = "#101315";
    public string      ButtonBorder     { get; init; } = "#242A2E";
    public string      ButtonForeground { get; init; } = "#FFFFFF";
    public string[]    ButtonHover      { get; init; } = new[] { "#3A4046", "#22282C" };
    public string      ButtonHoverBorder     { get; init; } = "#4A525A";
    public string      ButtonHoverForeground { get; init; } = "#FFFFFF";

    /// <summary>
    /// Radii and thicknesses are plain doubles, so callers must pass non-negative values.
    /// </summary>
    public double      CardRadius            { get; init; } = 6;
    public double      PanelRadius           { get; init; } = 4;
    public double      ChipRadius            { get; init; } = 3;
    public double      ButtonRadius          { get; init; } = 3;
    public double      PanelBorderThickness  { get; init; } = 1;
    public double      MeterHeight           { get; init; } = 9;
    public double      MeterRadius           { get; init; } = 3;
    public double      MeterFillRadius       { get; init; } = 2;

    /// <summary>
    /// Font and NumeralFont are family names and share the same default.
    /// </summary>
    public string      Font              { get; init; } = "Segoe UI";
    public string      NumeralFont       { get; init; } = "Segoe UI";
    public FontWeight  TitleWeight       { get; init; } = FontWeights.SemiBold;
    public FontWeight  NumeralWeight     { get; init; } = FontWeights.Black;
    public FontWeight  LabelWeight       { get; init; } = FontWeights.SemiBold;
    public FontWeight  ValueWeight       { get; init; } = FontWeights.SemiBold;
    public FontWeight  NameWeight        { get; init; } = FontWeights.Bold;
    public FontWeight  LevelWeight       { get; init; } = FontWeights.SemiBold;

    public double      TitleSize         { get; init; } = 19;
    public double      MicroSize         { get; init; } = 10.5;
    public double      LabelSize         { get; init; } = 12;
    public double      ValueSize         { get; init; } = 17;
    public double      TileValueSize     { get; init; } = 21;
    public double      LevelSize         { get; init; } = 13;
    public double      ReadoutSize       { get; init; } = 13;
    public double      EarnedSize        { get; init; } = 17;
    public double      EarnedRestSize    { get; init; } = 12.5;
    public double      AchPercentSize    { get; init; } = 21;
    /// <summary>
    /// The numerals and the name use the largest default sizes, 43 and 33.
    /// </summary>
    public double      NumeralSize       { get; init; } = 43;
    public double      NameSize          { get; init; } = 33;
}
