namespace EvmeRen.Models.Social;

/// <summary>
/// A link's unfurled preview as the server's proxy returns it: title, description, image and site
/// name. Any field may be empty.
/// </summary>
public class LinkPreview
{
    public string Url { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string ImageUrl { get; set; } = "";
    public string SiteName { get; set; } = "";

    /// <summary>True when there is a title or a description to show.</summary>
    public bool HasContent => !string.IsNullOrWhiteSpace(Title) || !string.IsNullOrWhiteSpace(Description);
}
