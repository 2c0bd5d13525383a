namespace EvmeRen.Models.Social;

/// <summary>
/// Bag of data used to build the share card image + caption.
/// </summary>
public sealed class ShareContent
{
    /// <summary>
    /// Achievement is the default kind when none is set.
    /// </summary>
    public ShareCardKind Kind { get; set; } = ShareCardKind.Achievement;

    /// <summary>Headline (achievement name, game title, platform name, or profile name).</summary>
    public string Title { get; set; } = "";

    /// <summary>Sub-headline — description, playtime, or profile flavor.</summary>
    public string Subtitle { get; set; } = "";

    /// <summary>Accent color for the card.</summary>
    public string AccentColorHex { get; set; } = "#00C853";

    /// <summary>Key/value stats printed on the card.</summary>
    public List<ShareStatLine> Stats { get; set; } = new();

    /// <summary>
    /// Caption text is looked up by key and formatted with CaptionArgs in order.
    /// </summary>
    public string CaptionKey { get; set; } = "";
    /// <summary>
    /// Nullable though defaulted, so readers should tolerate null args.
    /// </summary>
    public List<string>? CaptionArgs { get; set; } = new();

    /// <summary>Path to an image to embed on the card. Optional.</summary>
    public string? ImagePath { get; set; }

    /// <summary>
    /// WPF resource key of a platform icon (e.g. "IconSteam", "IconXbox")
    /// to use as the card art when no on-disk image is available.
    /// </summary>
    public string? IconKey { get; set; }

    /// <summary>Optional EvmeRen player name for shared cards.</summary>
    public string? PlayerName { get; set; }
}

/// <summary>Single labelled stat on a share card.</summary>
public sealed class ShareStatLine
{
    public string Label { get; set; } = "";
    public string Value { get; set; } = "";

    /// <summary>
    /// Parameterless constructor kept for serializers and object initializers.
    /// </summary>
    public ShareStatLine()
    {
    }

    public ShareStatLine(string label, string value)
    {
        Label = label;
        Value = value;
    }
}
