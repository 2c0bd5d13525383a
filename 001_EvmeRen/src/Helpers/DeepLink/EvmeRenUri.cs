namespace EvmeRen.Helpers.DeepLink;

/// <summary>
/// The program's link shapes: evmeren:// deep links and the plain web links it shares or records.
/// </summary>
public static class EvmeRenUri
{
    public const string Scheme = "evmeren";

    /// <summary>True for an absolute evmeren:// link.</summary>
    public static bool IsDeepLink(string? url)
        => Uri.TryCreate((url ?? string.Empty).Trim(), UriKind.Absolute, out var uri)
           && string.Equals(uri.Scheme, Scheme, StringComparison.OrdinalIgnoreCase);

    /// <summary>True for an absolute http or https link with a host: the only kind handed to a browser.</summary>
    public static bool IsShareableWebUrl(string? url)
        => Uri.TryCreate((url ?? string.Empty).Trim(), UriKind.Absolute, out var uri)
           && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
           && !string.IsNullOrEmpty(uri.Host);

    /// <summary>
    /// The web link of a URL without its query, fragment or user info (scheme, host, port and
    /// path only); empty when the URL is not a shareable web link.
    /// </summary>
    public static string BuildWebLink(string? url)
    {
        if (!IsShareableWebUrl(url)) return string.Empty;
        var uri = new Uri(url!.Trim());
        return uri.GetComponents(UriComponents.SchemeAndServer | UriComponents.Path, UriFormat.UriEscaped);
    }
}
